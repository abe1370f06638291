using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Core;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal;

namespace IxriZo.CFDI;

/// <summary>
/// Lectura, revisión y guardado del receptor de un complemento DESDE EL FORMULARIO, antes de
/// que esté timbrado.
///
/// <para>A diferencia de <see cref="ReceptorFacturaService"/>, aquí el CFDI todavía no se ha
/// creado: la fuente es la ficha MAESTRA del cliente, porque es de ahí de donde saldrá el
/// receptor del complemento.</para>
///
/// <para>Se lee también el receptor de cada factura a la que se le aplica un pago, para
/// mostrarlo aparte y advertirle al cajero en vez de dejar que se entere del rechazo.</para>
/// </summary>
internal static class ReceptorComplementoService
{
    /// <summary>
    /// Holds the master record together with the receptor taken from each invoice being paid. The
    /// list keeps the order of the ids it was given, after duplicates and non-positive ids are
    /// dropped.
    /// </summary>
    internal sealed record Lectura(ReceptorComplementoPago.Ficha Ficha,
                                   IReadOnlyList<ReceptorComplementoPago.ReceptorAceptado> Facturas);

    /// <summary>
    /// Todo junto, de una sola conexión. Devuelve <see langword="null"/> si no se pudo leer,
    /// y quien llama debe entenderlo como «NO SE SABE», no como «está bien»: un dato que no se
    /// pudo mirar no es un dato mirado.
    /// </summary>
    internal static Lectura? Leer(int idCliente, IEnumerable<int> idFacturas)
    {
        // A non-positive id is treated as unreadable rather than as an empty record, so the caller
        // gets the same "unknown" answer as when a read fails.
        if (idCliente <= 0) return null;
        try
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            // The customer record and every invoice are read over this one connection with no
            // transaction, so they are not a single snapshot.
            var ficha = LeerFicha(cnn, null, idCliente);
            if (ficha is null) return null;

            var facturas = new List<ReceptorComplementoPago.ReceptorAceptado>();
            // A null list is read as no invoices. Ids of zero or less are skipped, and a repeated
            // id is read once, so { 5, 5, 0, 7 } reads invoices 5 and 7.
            foreach (int id in (idFacturas ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct())
                facturas.Add(LeerReceptorDeFactura(cnn, null, id));
            return new Lectura(ficha, facturas);
        }
        catch (Exception ex)
        {
            // El complemento sigue por lo que ya se sabía: un fallo de lectura no le puede
            // impedir timbrar una factura de pago que estaba bien.
            Helpers.AppLogger.Warn("[ReceptorComplementoService.Leer] No se pudo revisar el " +
                                   $"receptor del complemento (IdCliente={idCliente}): {ex.Message}", ex);
            // The null here means "unknown", the same as an unreadable customer record. It does
            // not mean the data checked out.
            return null;
        }
    }

    /// <summary>
    /// Builds the SELECT from the columns that actually exist in dbo.Clientes, so the query still
    /// runs when a column is missing. A missing column comes back as an empty string. Returns null
    /// if the customer row is absent.
    /// </summary>
    internal static ReceptorComplementoPago.Ficha? LeerFicha(Microsoft.Data.SqlClient.SqlConnection cnn,
                                                            Microsoft.Data.SqlClient.SqlTransaction? trx,
                                                            int idCliente)
    {
        // The column list is read again on every call. Only the expression text is built from
        // column names; the customer id always goes in as a parameter.
        var cols = ColumnasClientes(cnn, trx);
        string cp  = CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente("c", trx);
        // El alias «Nombre» en la misma lista del SELECT no se puede reutilizar dentro de un
        // ISNULL hermano, así que el coalescing se hace con las columnas directas.
        string nom = cols.Contains("RazonSocial")
            ? (cols.Contains("Nombre") ? "ISNULL(NULLIF(c.RazonSocial,''), ISNULL(c.Nombre,''))" : "ISNULL(c.RazonSocial,'')")
            : (cols.Contains("Nombre") ? "ISNULL(c.Nombre,'')" : "''");
        // With no RFC column the RFC comes back empty. Callers cannot tell that apart from a
        // customer who has no RFC.
        string rfc = cols.Contains("RFC")
            ? "ISNULL(c.RFC,'')" : "''";
        // RegimenFiscalReceptor is preferred, and RegimenFiscal is used only when the first column
        // does not exist.
        string reg = cols.Contains("RegimenFiscalReceptor")
            ? "ISNULL(c.RegimenFiscalReceptor,'')"
            : (cols.Contains("RegimenFiscal") ? "ISNULL(c.RegimenFiscal,'')" : "''");

        // La columna DE DONDE VIENE el CP se excluye de las copias: repetirla a ella misma
        // no aporta nada salvo hacerla aparecer dos veces.
        string fuente = CfdiSchemaResolver.ColumnaCodigoPostalCliente(trx);
        // After the source column is removed, each remaining copy gets the alias Copia0, Copia1
        // and so on, in this order. The read loop below depends on that same order.
        var copias = CfdiSchemaResolver.ColumnasCodigoPostalClienteParaEscribir(trx)
                                       .Where(c => !string.Equals(c, fuente, StringComparison.OrdinalIgnoreCase))
                                       .ToList();
        // Each copy is cast to varchar(20) and trimmed, so the copies compare as text no matter
        // what the column type is. With no copies nothing is added to the SELECT.
        string extra = copias.Count == 0
            ? string.Empty
            : ", " + string.Join(", ",
                copias.Select((c, i) =>
                    $"ISNULL(LTRIM(RTRIM(CAST(c.[{c}] AS varchar(20)))),'') AS Copia{i}"));

        // La tabla va CALIFICADA con «dbo.» para no depender del esquema predeterminado del usuario.
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand($@"
SELECT {rfc} AS Rfc, {nom} AS Nombre, {cp} AS CodigoPostal, {reg} AS Regimen{extra}
FROM dbo.Clientes c
WHERE c.IdCliente = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idCliente);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        var copiasCp = new List<string?>();
        // The names Copia{i} here must line up with the aliases built above. Both loops go over
        // the same copias list.
        for (int i = 0; i < copias.Count; i++) copiasCp.Add(r[$"Copia{i}"]?.ToString());

        return new ReceptorComplementoPago.Ficha(
            r["Rfc"]?.ToString(), r["Nombre"]?.ToString(),
            r["CodigoPostal"]?.ToString(), r["Regimen"]?.ToString(),
            copiasCp);
    }

    /// <summary>
    /// El receptor de la factura original, sacado del XML timbrado (que es lo que el SAT
    /// revisa).
    /// </summary>
    internal static ReceptorComplementoPago.ReceptorAceptado LeerReceptorDeFactura(
        Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction? trx, int idFactura)
    {
        string documento = string.Empty;
        DateTime? fecha = null;
        using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(20), f.Serie),'') + ISNULL(CONVERT(NVARCHAR(30), f.Folio),''))) AS Documento,
       f.Fecha
FROM dbo.Facturas f
WHERE f.IdFactura = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idFactura);
            using var r = cmd.ExecuteReader();
            // When the invoice row is missing this returns null even though the return type is
            // non-nullable, so callers have to check for null.
            if (!r.Read()) return null!;
            documento = r["Documento"]?.ToString() ?? string.Empty;
            // Fecha is stored only when it is not DBNull. Otherwise the date goes to DelXml as
            // null.
            if (r["Fecha"] != DBNull.Value) fecha = Convert.ToDateTime(r["Fecha"]);
        }

        // The receptor comes from the stamped XML and not from the invoice row. Serie, Folio and
        // Fecha above only label the document.
        string? xml = Fiscal.EmisorFacturaRepo.LeerXmlTimbrado(cnn, trx, idFactura);
        return ReceptorComplementoPago.DelXml(documento, fecha, xml);
    }

    /// <summary>
    /// Guarda las correcciones del receptor en la ficha MAESTRA del cliente, en una sola
    /// transacción. El RFC no entra: solo se guardan nombre, código postal y régimen.
    /// </summary>
    internal static IReadOnlyList<ReceptorFactura.Cambio> GuardarEnFicha(
        int idCliente, ReceptorComplementoPago.Ficha anterior,
        string? nombre, string? codigoPostal, string? regimen, string? referencia)
    {
        // The RFC is copied unchanged from the previous record into both the old and the new data.
        // Because of that, Comparar can never report an RFC change.
        var antes = new ReceptorFactura.Datos(anterior.Nombre, anterior.Rfc, anterior.CodigoPostal,
                                              anterior.Regimen, null, null, null);
        var nuevos = ReceptorFactura.Normalizar(new ReceptorFactura.Datos(
            nombre, anterior.Rfc, codigoPostal, regimen, null, null, null));

        // Only Nombre, CodigoPostal and Regimen changes are kept, even if Normalizar changes other
        // fields.
        var edicion = ReceptorFactura.Comparar(antes, nuevos)
            .Where(c => c.Campo is ReceptorFactura.Campo.Nombre or ReceptorFactura.Campo.CodigoPostal
                                or ReceptorFactura.Campo.Regimen)
            .ToList();
        // When nothing changed the method returns without opening a connection, and the empty list
        // tells the caller there is nothing to save.
        if (edicion.Count == 0) return edicion;

        using var cnn = Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        FichaReceptorService.EscribirEnTx(cnn, trx, idCliente, nuevos, edicion,
                                          referencia, "FrmPagosCFDI");
        // If EscribirEnTx throws, Commit is never reached. Disposing the transaction then rolls
        // the write back.
        trx.Commit();
        return edicion;
    }

    /// <summary>
    /// ¿Este complemento ya tiene un CFDI REAL? Se mira el UUID guardado: vacío o provisional
    /// («PEND-…») no cuenta como timbrado.
    ///
    /// <para>Ante un fallo de lectura se devuelve <c>true</c>: mejor avisarle al usuario que
    /// reemitir a ciegas.</para>
    /// </summary>
    internal static bool YaTimbrado(int idPagoCfdi)
    {
        try
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            // COL_LENGTH guards a database where PagosCFDI has no UUID column, which is read as
            // "not stamped". A row that does not exist gives NULL, which also ends up as an empty
            // string.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF COL_LENGTH('dbo.PagosCFDI','UUID') IS NULL SELECT ''
ELSE EXEC sp_executesql N'SELECT TOP 1 ISNULL(UUID,'''') FROM dbo.PagosCFDI WHERE IdPagoCFDI = @id', N'@id int', @id = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idPagoCfdi);
            string uuid = (cmd.ExecuteScalar()?.ToString() ?? string.Empty).Trim();
            // The PEND- prefix is compared without regard to case. For example "pend-123" counts
            // as not stamped, and so does a UUID made only of spaces.
            return uuid.Length > 0 && !uuid.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Warn($"[ReceptorComplementoService.YaTimbrado] complemento {idPagoCfdi}: {ex.Message}", null);
            return true;   // ante la duda NO se timbra: mejor avisarle al usuario que reemitir a ciegas
        }
    }

    private static HashSet<string> ColumnasClientes(Microsoft.Data.SqlClient.SqlConnection cnn,
                                                   Microsoft.Data.SqlClient.SqlTransaction? trx)
    {
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.Clientes', 'U')", cnn, trx);
        using var r = cmd.ExecuteReader();
        while (r.Read()) cols.Add(r.GetString(0));
        return cols;
    }
}
