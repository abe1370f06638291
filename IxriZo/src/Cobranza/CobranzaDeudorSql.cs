namespace IxriZo.Cobranza;

using Microsoft.Data.SqlClient;

/// <summary>
/// La regla "un documento responde por su cliente deudor, y si lo tiene, manda sobre el
/// cliente de la venta", como cláusula SQL para consultas que filtran por @clienteId.
/// </summary>
internal static class CobranzaDeudorSql
{
    /// <summary>
    /// Predicado de "este documento le toca a este cliente", para una consulta que ya trae
    /// la venta con el alias `v`; <paramref name="ligaFactura"/> liga Facturas (alias `f`) con ella.
    ///
    /// Devuelve:
    ///  - sin columna de deudor o sin liga → solo el cliente de la venta.
    ///  - con columna de deudor            → igual cuando no hay marca; si la hay, la marca
    ///    del documento manda sobre el cliente de la venta.
    /// </summary>
    public static string Clausula(bool tieneColumnaDeudor, string ligaFactura)
    {
        // With no deductor column or no link, only the sale's client is filtered.
        if (!tieneColumnaDeudor || string.IsNullOrWhiteSpace(ligaFactura))
            return " AND v.IdCliente = @clienteId";

        // The sale's client keeps the document only if no invoice carries a different positive
        // mark. Any invoice marked with @clienteId gives it to that client even if the sale
        // belongs to someone else.
        return $@"
                             AND ( ( v.IdCliente = @clienteId
                                     AND NOT EXISTS (SELECT 1 FROM Facturas f
                                                     WHERE {ligaFactura}
                                                       AND ISNULL(f.IdClienteDeudor, 0) > 0
                                                       AND f.IdClienteDeudor <> @clienteId) )
                                OR EXISTS (SELECT 1 FROM Facturas f
                                           WHERE {ligaFactura}
                                             AND f.IdClienteDeudor = @clienteId) )";
    }

    /// <summary>Atajo: detecta cómo se liga la factura con la venta y arma la cláusula correlacionada (alias f y v).</summary>
    public static string ResolverLiga(SqlConnection cnn, SqlTransaction? trx = null)
        => FacturaVentaLiga.ClausulaCorrelacionada(FacturaVentaLiga.Detectar(cnn, trx), "f", "v");
}
