using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cobranza
{
    // Cómo enlaza una factura con la venta que la origina, en ESTA base.
    //
    // La liga puede existir por las columnas de la factura (IdVenta, DocumentoOrigenId) o por la
    // tabla puente dbo.FacturasVentas; se usan las vías que la base tenga.
    internal static class FacturaVentaLiga
    {
        // OUTER APPLY con los tickets que soportan la factura del alias dado: cuántos son, la
        // lista acotada de sus folios, cuántas tiendas y la primera de ellas.
        internal static string? AplicarTickets(Vias vias, string aliasFactura, string aliasApply,
            bool ventasFolio, bool ventasTienda, int maximoFolios = 20)
        {
            return AplicarTicketsDe(vias, "ltk.IdFactura = " + aliasFactura + ".IdFactura",
                aliasApply, ventasFolio, ventasTienda, maximoFolios);
        }

        // Igual, pero recibe la condición sobre la liga en lugar del alias de la factura.
        internal static string? AplicarTicketsDe(Vias vias, string condicionFactura, string aliasApply,
            bool ventasFolio, bool ventasTienda, int maximoFolios = 20)
        {
            // This is null when no route exists. Callers must treat that as "cannot tell", not as
            // "no tickets".
            string? union = TablaLigas(vias);
            if (union == null) return null;

            // Se deduplica (IdVenta, Folio) antes de contar: una venta ligada por más de una vía
            // cuenta una sola vez.
            string fds = ventasFolio
                ? "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(vtk.Folio, N''))), N''), N'#' + CONVERT(NVARCHAR(12), vtk.IdVenta))"
                : "N'#' + CONVERT(NVARCHAR(12), vtk.IdVenta)";

            // Without a store column every IdTienda is NULL, so NTiendas comes out 0 and IdTienda
            // comes out NULL.
            string fIdTienda = ventasTienda ? "vtk.IdTienda" : "CAST(NULL AS INT)";

            // La lista de folios se acota a `maximo`, en orden estable; la tienda expuesta es la menor.
            int maximo = System.Math.Max(1, maximoFolios);

            // Rows are deduplicated on sale, folio and store before counting. NTickets counts
            // every distinct ticket, while Folios lists only the first maximo, ordered by folio
            // then sale id. A blank folio shows as "#" plus the sale id, e.g. "#512".
            return
$@"
 OUTER APPLY (SELECT COUNT(*) AS NTickets,
                     STRING_AGG(CASE WHEN xtk.Rn <= {maximo} THEN CONVERT(NVARCHAR(MAX), xtk.Folio) END, N', ')
                         WITHIN GROUP (ORDER BY xtk.Rn) AS Folios,
                     COUNT(DISTINCT xtk.IdTienda) AS NTiendas,
                     MIN(xtk.IdTienda) AS IdTienda
                FROM (SELECT ytk.Folio, ytk.IdTienda, ROW_NUMBER() OVER (ORDER BY ytk.Folio, ytk.IdVenta) AS Rn
                        FROM (SELECT DISTINCT vtk.IdVenta, {fds} AS Folio, {fIdTienda} AS IdTienda
                                FROM {union} ltk
                               INNER JOIN dbo.Ventas vtk ON vtk.IdVenta = ltk.IdVenta
                               WHERE {condicionFactura}) ytk) xtk) {aliasApply}";
        }

        // El texto visible de los tickets: los folios listados y, si hay más, cuántos restan.
        internal static string TextoTicketsSql(string aliasApply, int maximoFolios = 20)
        {
            // This must receive the same maximoFolios given to AplicarTickets. With 23 tickets and
            // a limit of 20 the text ends "(+3 más)"; a different limit miscounts the remainder.
            // The limit is clamped to at least 1.
            int maximo = System.Math.Max(1, maximoFolios);
            return
$@"(CASE WHEN ISNULL({aliasApply}.NTickets, 0) > {maximo} THEN ISNULL({aliasApply}.Folios, N'') + N' (+' + CONVERT(NVARCHAR(12), {aliasApply}.NTickets - {maximo}) + N' más)' ELSE ISNULL({aliasApply}.Folios, N'') END)";
        }

        /// <summary>
        /// The parameter defaults repeat 20 as a literal and do not follow this constant.
        /// </summary>
        internal const int MaximoFoliosTicket = 20;

        // Las tres vías por las que una factura puede enlazarse con su venta, unidas en una tabla
        // derivada de DOS columnas: la factura y su ticket.
        internal static string? TablaLigas(Vias vias)
        {
            var partes = new List<string>(3);
            // UNION ALL keeps a sale reached by two routes twice. AplicarTicketsDe removes the
            // repeat with DISTINCT.
            if (vias.IdVenta) partes.Add(
                "SELECT lf1.IdFactura AS IdFactura, lf1.IdVenta AS IdVenta FROM dbo.Facturas lf1 WHERE lf1.IdVenta IS NOT NULL");
            // Only origins typed VENTA count, case-insensitively. A NULL type never matches.
            if (vias.DocumentoOrigen) partes.Add(
                "SELECT lf2.IdFactura AS IdFactura, lf2.DocumentoOrigenId AS IdVenta FROM dbo.Facturas lf2 WHERE lf2.DocumentoOrigenId IS NOT NULL AND UPPER(ISNULL(lf2.TipoDocumentoOrigen,'')) = 'VENTA'");
            if (vias.TablaPuente) partes.Add(
                "SELECT lf3.IdFactura AS IdFactura, lf3.IdVenta AS IdVenta FROM dbo.FacturasVentas lf3 WHERE lf3.IdVenta IS NOT NULL");
            return partes.Count == 0 ? null : "(" + string.Join(" UNION ALL ", partes) + ")";
        }

        // Por dónde puede llegar a encontrarse la venta de una factura. El `Ninguna` no es pesimismo:
        // sin ninguna vía se afirmaría que ninguna factura tiene ticket, y eso son dos hechos distintos.
        internal readonly struct Vias
        {
            public Vias(bool idVenta, bool documentoOrigen, bool tablaPuente)
            {
                IdVenta = idVenta;
                DocumentoOrigen = documentoOrigen;
                TablaPuente = tablaPuente;
            }
            public bool IdVenta { get; }
            public bool DocumentoOrigen { get; }
            public bool TablaPuente { get; }
            public bool Ninguna => !IdVenta && !DocumentoOrigen && !TablaPuente;
            public override string ToString()
            {
                var p = new List<string>(3);
                if (IdVenta) p.Add("Facturas.IdVenta");
                if (DocumentoOrigen) p.Add("Facturas.DocumentoOrigenId");
                if (TablaPuente) p.Add("FacturasVentas");
                return p.Count == 0 ? "(ninguna)" : string.Join(" + ", p);
            }
        }

        // Condición reutilizable que responde "esta factura corresponde a esta venta", por las vías
        // en que existe el vínculo.
        internal static string? Clausula(Vias vias, string alias, string parametroVenta)
        {
            var p = new List<string>(3);
            // The alias and parametroVenta are spliced in as SQL text, so they must be an alias
            // and a parameter name or column.
            if (vias.IdVenta) p.Add(alias + ".IdVenta = " + parametroVenta);
            if (vias.DocumentoOrigen) p.Add(
                $"(UPPER(ISNULL({alias}.TipoDocumentoOrigen,'')) = 'VENTA' AND {alias}.DocumentoOrigenId = {parametroVenta})");
            if (vias.TablaPuente) p.Add(
                $"EXISTS (SELECT 1 FROM dbo.FacturasVentas fv WHERE fv.IdFactura = {alias}.IdFactura AND fv.IdVenta = {parametroVenta})");
            return p.Count == 0 ? null : "(" + string.Join(" OR ", p) + ")";
        }

        // Igual, pero la venta es una columna correlacionada de otra tabla en lugar de un parámetro.
        internal static string? ClausulaCorrelacionada(Vias vias, string aliasFactura, string aliasVenta)
        {
            return Clausula(vias, aliasFactura, aliasVenta + ".IdVenta");
        }

        // Qué vías existen en la base: las columnas de dbo.Facturas y la tabla puente.
        internal static Vias Detectar(SqlConnection cnn, SqlTransaction? trx = null)
        {
            bool ventaFolio = Columna(cnn, trx, "Facturas", "IdVenta");
            // The origin route needs both columns because TablaLigas and Clausula read both of
            // them.
            bool origen = Columna(cnn, trx, "Facturas", "DocumentoOrigenId")
                       && Columna(cnn, trx, "Facturas", "TipoDocumentoOrigen");
            bool puente = Tabla(cnn, trx, "FacturasVentas");
            return new Vias(ventaFolio, origen, puente);
        }

        private static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
        {
            // The 'U' type recognises only a user table, so a view with that name counts as
            // absent.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Columna(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, so both
            // cases read as absent.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
