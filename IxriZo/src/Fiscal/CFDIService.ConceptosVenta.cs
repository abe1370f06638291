/*
 * Reads sale lines, related UUIDs and earlier cancelled invoices from SQL Server so that a CFDI
 * can be built, then logs each stamping attempt and copies the stamped totals back onto the
 * invoice row. Before every read the code probes the schema through TablaExiste and ColumnaExiste,
 * so one build can run against databases with differently named or missing tables and columns.
 * LeerConceptosDesdeVentaCore composes its SELECT from those probes and maps each row to a
 * ConceptoFiscalData. ConceptosComoSeTimbroElOrigen calls a caller-supplied reader twice, once per
 * source, and keeps whichever list matches the ticket total. Each helper opens its own connection
 * through SqlConnectionFactory.OpenNew, so the helpers share no connection or transaction.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Net.Http;

using IxriZo.Helpers;
using IxriZo.Configuracion;
using IxriZo.CFDI;

namespace IxriZo.Fiscal
{
    internal sealed partial class CFDIService
    {
        /// <summary>
        /// Lee el ORIGEN del ticket tal como quedó grabado (partidas → IVA desde línea;
        /// o catálogo legacy). Nunca recalcula: elige la vía cuyo total CUADRA con el ticket.
        /// Así el CFDI refleja el ticket, no una re-deducción de impuestos.
        /// </summary>
        private static List<ConceptoFiscalData> ConceptosComoSeTimbroElOrigen(
            Func<bool, List<ConceptoFiscalData>> leer, decimal totalOrigen)
        {
            // The partidas source (argument true) is always read first. Its concept sum, Importe
            // plus IVA, is the first candidate for matching the ticket.
            var conPartidas = leer(true);
            decimal sumPart = conPartidas.Sum(c => c.Importe + c.IVA);
            // The ticket total is compared by absolute value, so a total of -116.00 against a
            // concept sum of 116.00 (difference 0) is accepted and the partidas list is returned
            // without ever running the legacy read.
            if (Math.Abs(sumPart - Math.Abs(totalOrigen)) < 0.01m)
                return conPartidas;
            var legacy = leer(false);
            decimal sumLeg = legacy.Sum(c => c.Importe + c.IVA);
            // The legacy list wins only when FacturaRecarga.OrigenLlevabaElMonto accepts it for
            // both sums and the absolute total. Otherwise the partidas list is returned even
            // though it did not match within one cent.
            if (!Core.Recargas.FacturaRecarga.OrigenLlevabaElMonto(sumPart, sumLeg, Math.Abs(totalOrigen)))
                return conPartidas;
            return legacy;
        }

        /// <summary>
        /// Indica si la venta tiene renglones registrados en FacturasVentasDetalle.
        /// </summary>
        private static bool TicketTieneRenglonesFacturadosEnPartidas(int idVenta)
        {
            // A non-positive id or a database without the detail table gives false without running
            // any query.
            if (idVenta <= 0 || !TablaExiste("dbo.FacturasVentasDetalle")) return false;
            using (var conn = Helpers.SqlConnectionFactory.OpenNew("TicketTieneRenglonesFacturadosEnPartidas"))
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle WHERE IdVenta = @v) THEN 1 ELSE 0 END",
                conn))
            {
                cmd.Parameters.AddWithValue("@v", idVenta);
                // A null scalar is treated as 0, so only an explicit 1 from the EXISTS test counts
                // as true.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        /// <summary>
        /// Builds one SELECT for either a partial invoice (idFacturaParcial set) or a whole sale.
        /// Which columns and tax sources feed it is decided by schema probes. Every row becomes one
        /// ConceptoFiscalData, in line order.
        /// </summary>
        private static List<ConceptoFiscalData> LeerConceptosDesdeVentaCore(
            int? idVenta, int? idFacturaParcial, bool excluirMontoProveedor = true)
        {
            // Each flag below decides whether a column is named in the SQL, so the query never
            // refers to a column that the probe did not find.
            bool tieneDescripcion = ColumnaExiste("dbo.DetalleVentas", "Descripcion");
            bool tieneConcepto = ColumnaExiste("dbo.DetalleVentas", "Concepto");
            bool tieneNombre = ColumnaExiste("dbo.Articulos", "Nombre");
            bool tieneDescArt = ColumnaExiste("dbo.Articulos", "Descripcion");

            // Tax values are taken from the scheme only when the table and both ends of the key
            // exist. The per-column Fk flags below depend on this one, so no ei column is used
            // without the join.
            bool tieneEsquemaFk = TablaExiste("dbo.EsquemasImpuesto")
                && ColumnaExiste("dbo.Articulos", "IdEsquemaImpuesto")
                && ColumnaExiste("dbo.EsquemasImpuesto", "IdEsquemaImpuesto");
            // Two spellings are accepted for each catalog column. Where both exist, the ternaries
            // below prefer the first spelling (for example ObjetoImpCFDI over ObjetoImp).
            bool tieneObjetoImpCfdi = ColumnaExiste("dbo.Articulos", "ObjetoImpCFDI")
                || ColumnaExiste("dbo.Articulos", "ObjetoImp");
            bool tieneTasaIVA = ColumnaExiste("dbo.Articulos", "TasaIVA") || ColumnaExiste("dbo.Articulos", "TasaIva");
            bool tieneTasaIEPS = ColumnaExiste("dbo.Articulos", "TasaIEPS") || ColumnaExiste("dbo.Articulos", "TasaIeps");
            bool tieneTasaRetISR = ColumnaExiste("dbo.Articulos", "TasaRetencionISR") || ColumnaExiste("dbo.Articulos", "TasaRetISR");
            bool tieneTasaRetIVA = ColumnaExiste("dbo.Articulos", "TasaRetencionIVA") || ColumnaExiste("dbo.Articulos", "TasaRetIVA");
            bool tieneFkObjeto = tieneEsquemaFk && ColumnaExiste("dbo.EsquemasImpuesto", "ObjetoImp");
            bool tieneFkIva = tieneEsquemaFk && ColumnaExiste("dbo.EsquemasImpuesto", "TasaIVA");
            bool tieneFkIeps = tieneEsquemaFk && ColumnaExiste("dbo.EsquemasImpuesto", "TasaIEPS");
            bool tieneFkRetIsr = tieneEsquemaFk && ColumnaExiste("dbo.EsquemasImpuesto", "TasaRetencionISR");
            bool tieneFkRetIva = tieneEsquemaFk && ColumnaExiste("dbo.EsquemasImpuesto", "TasaRetencionIVA");

            // NULLIF turns blank or whitespace-only text into NULL, so the COALESCE chains below
            // skip it and fall through to the next source.
            string exprObjCatalogo = tieneObjetoImpCfdi
                ? (ColumnaExiste("dbo.Articulos", "ObjetoImpCFDI")
                    ? "NULLIF(LTRIM(RTRIM(a.ObjetoImpCFDI)) COLLATE DATABASE_DEFAULT, '')"
                    : "NULLIF(LTRIM(RTRIM(a.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')")
                : "NULL";
            string exprObjFk = tieneFkObjeto
                ? "NULLIF(LTRIM(RTRIM(ei.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')"
                : "NULL";
            // TRY_CONVERT yields NULL for a value that does not convert to decimal(18,6), so a bad
            // rate leaves the field null instead of failing the whole query.
            string exprTIVACatalogo = tieneTasaIVA
                ? (ColumnaExiste("dbo.Articulos", "TasaIVA") ? "TRY_CONVERT(decimal(18,6), a.TasaIVA)" : "TRY_CONVERT(decimal(18,6), a.TasaIva)")
                : "NULL";
            string exprTIEPSCatalogo = tieneTasaIEPS
                ? (ColumnaExiste("dbo.Articulos", "TasaIEPS") ? "TRY_CONVERT(decimal(18,6), a.TasaIEPS)" : "TRY_CONVERT(decimal(18,6), a.TasaIeps)")
                : "NULL";
            string exprTRetIsrCatalogo = tieneTasaRetISR
                ? (ColumnaExiste("dbo.Articulos", "TasaRetencionISR") ? "TRY_CONVERT(decimal(18,6), a.TasaRetencionISR)" : "TRY_CONVERT(decimal(18,6), a.TasaRetISR)")
                : "NULL";
            string exprTRetIvaCatalogo = tieneTasaRetIVA
                ? (ColumnaExiste("dbo.Articulos", "TasaRetencionIVA") ? "TRY_CONVERT(decimal(18,6), a.TasaRetencionIVA)" : "TRY_CONVERT(decimal(18,6), a.TasaRetIVA)")
                : "NULL";
            string exprTIVAFk = tieneFkIva ? "TRY_CONVERT(decimal(18,6), ei.TasaIVA)" : "NULL";
            string exprTIEPSFk = tieneFkIeps ? "TRY_CONVERT(decimal(18,6), ei.TasaIEPS)" : "NULL";
            string exprTRetIsrFk = tieneFkRetIsr ? "TRY_CONVERT(decimal(18,6), ei.TasaRetencionISR)" : "NULL";
            string exprTRetIvaFk = tieneFkRetIva ? "TRY_CONVERT(decimal(18,6), ei.TasaRetencionIVA)" : "NULL";

            // An article linked to a scheme takes the scheme value first and its own catalog value
            // as fallback. An unlinked article uses the reverse order. For example, a linked
            // article with scheme TasaIVA 0.16 and catalog TasaIVA 0.08 gets 0.16.
            string exprObj = tieneEsquemaFk
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprObjFk}, {exprObjCatalogo}) ELSE COALESCE({exprObjCatalogo}, {exprObjFk}) END"
                : exprObjCatalogo;
            string exprTIva = tieneEsquemaFk
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprTIVAFk}, {exprTIVACatalogo}) ELSE COALESCE({exprTIVACatalogo}, {exprTIVAFk}) END"
                : exprTIVACatalogo;
            string exprTIeps = tieneEsquemaFk
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprTIEPSFk}, {exprTIEPSCatalogo}) ELSE COALESCE({exprTIEPSCatalogo}, {exprTIEPSFk}) END"
                : exprTIEPSCatalogo;
            string exprTRetIsr = tieneEsquemaFk
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprTRetIsrFk}, {exprTRetIsrCatalogo}) ELSE COALESCE({exprTRetIsrCatalogo}, {exprTRetIsrFk}) END"
                : exprTRetIsrCatalogo;
            string exprTRetIva = tieneEsquemaFk
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprTRetIvaFk}, {exprTRetIvaCatalogo}) ELSE COALESCE({exprTRetIvaCatalogo}, {exprTRetIvaFk}) END"
                : exprTRetIvaCatalogo;

            // The line's own text is preferred. Concepto is used only when the Descripcion column
            // does not exist at all, not when it exists but is blank.
            string exprDescLinea = tieneDescripcion
                ? "NULLIF(LTRIM(RTRIM(dv.Descripcion)) COLLATE DATABASE_DEFAULT, '')"
                : (tieneConcepto ? "NULLIF(LTRIM(RTRIM(dv.Concepto)) COLLATE DATABASE_DEFAULT, '')" : "NULL");
            string exprNombreArt =
                (tieneNombre && tieneDescArt)
                    ? "COALESCE(NULLIF(LTRIM(RTRIM(a.Nombre)) COLLATE DATABASE_DEFAULT, ''), NULLIF(LTRIM(RTRIM(a.Descripcion)) COLLATE DATABASE_DEFAULT, ''))"
                    : tieneNombre ? "NULLIF(LTRIM(RTRIM(a.Nombre)) COLLATE DATABASE_DEFAULT, '')"
                    : tieneDescArt ? "NULLIF(LTRIM(RTRIM(a.Descripcion)) COLLATE DATABASE_DEFAULT, '')"
                    : "NULL";
            // Fallback order is line text, then article name, then article description, then the
            // literal 'Concepto', so Descripcion is never NULL in the result.
            string exprDescripcion = $"COALESCE({exprDescLinea}, {exprNombreArt}, 'Concepto')";
            // The join is added only under the same flag that lets the ei expressions into the
            // SELECT, which keeps the alias defined whenever it is referenced.
            string joinEsquema = tieneEsquemaFk ? " LEFT JOIN EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto " : string.Empty;

            // These helpers return SQL fragments, not values. They are pasted into the SELECT text
            // under the aliases read further down.
            var (exprExento, exprIncluyeIva) = ExprFiscalExtraArticulo();
            var (exprIepsTipoFactor, exprIepsCuota) = ExprIepsCuotaArticulo(tieneEsquemaFk);

            // The unit-key expression is resolved against alias "a", which must match the
            // Articulos alias in both FROM clauses below.
            string exprClaveUnidad = IxriZo.CFDI.CfdiSchemaResolver.ObtenerExpresionClaveUnidad("a");

            // The AS aliases here are the exact names the reader loop looks up. Renaming one on
            // either side breaks the mapping at run time.
            string select =
                $"SELECT {exprDescripcion} AS Descripcion, dv.Cantidad, dv.PrecioUnitario, " +
                $"      dv.Descuento, dv.Subtotal, dv.IVA, " +
                $"      ISNULL(a.ClaveProdServSAT, '01010101') AS ClaveProdServ, " +
                $"      {exprClaveUnidad}                       AS ClaveUnidad, " +
                $"      {exprObj} AS ObjetoImp, " +
                $"      {exprTIva} AS TasaTrasladoIva, " +
                $"      {exprTIeps} AS TasaTrasladoIeps, " +
                $"      {exprIepsTipoFactor} AS IepsTipoFactor, " +
                $"      {exprIepsCuota} AS IepsCuota, " +
                $"      {exprTRetIsr} AS TasaRetencionIsr, " +
                $"      {exprTRetIva} AS TasaRetencionIva, " +
                $"      {exprExento} AS EsExento, " +
                $"      {exprIncluyeIva} AS PrecioIncluyeImpuesto, " +
                $"      {ExprTasaIvaCobrada()} AS TasaIvaCobrada";

            string qId;
            // In partial mode, @id is an invoice id. The mapping table pairs that invoice with
            // (IdVenta, LineaVenta), so lines can come from several sales; they are ordered by
            // sale, then by line.
            if (idFacturaParcial.HasValue)
            {
                qId = select +
                      " FROM dbo.FacturasVentasDetalle m " +
                      " INNER JOIN DetalleVentas dv ON dv.IdVenta = m.IdVenta AND dv.Linea = m.LineaVenta " +
                      " LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo" + joinEsquema +
                      " WHERE m.IdFactura = @id" +
                      (excluirMontoProveedor ? " AND " + Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a") : string.Empty) +
                      " ORDER BY m.IdVenta, dv.Linea";
            }
            else
            {
                // In whole-sale mode, @id is the sale id and every detail line of that sale is
                // read.
                qId = select +
                      " FROM DetalleVentas dv LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo" + joinEsquema +
                      " WHERE dv.IdVenta = @id" +
                      (excluirMontoProveedor ? " AND " + Core.Recargas.FacturaRecarga.CondicionSeFacturaSql("a") : string.Empty) +
                      " ORDER BY dv.Linea";
            }

            using var conn = Helpers.SqlConnectionFactory.OpenNew("LeerConceptosDesdeVentaCore");
            using var cmd = new SqlCommand(qId, conn);
            // The invoice id takes priority over the sale id. With neither given, the parameter is
            // 0.
            cmd.Parameters.AddWithValue("@id", idFacturaParcial ?? idVenta ?? 0);
            using var reader = cmd.ExecuteReader();

            var lista = new List<ConceptoFiscalData>();
            while (reader.Read())
            {
                // Quantities and amounts pass through Math.Abs, so lines stored with negative sign
                // come out positive and the list carries no sign. A null Descuento becomes 0. The
                // rates stay null when the column is NULL. EsExento and PrecioIncluyeImpuesto are
                // true only for the value 1. A NULL IepsTipoFactor becomes "Tasa".
                lista.Add(new ConceptoFiscalData
                {
                    ClaveProdServ = reader["ClaveProdServ"].ToString() ?? "01010101",
                    ClaveUnidad   = reader["ClaveUnidad"].ToString() ?? "H87",
                    Descripcion   = reader["Descripcion"].ToString() ?? string.Empty,
                    Cantidad      = Math.Abs(Convert.ToDecimal(reader["Cantidad"])),
                    ValorUnitario = Math.Abs(Convert.ToDecimal(reader["PrecioUnitario"])),
                    Descuento     = reader["Descuento"] != DBNull.Value ? Math.Abs(Convert.ToDecimal(reader["Descuento"])) : 0m,
                    Importe       = Math.Abs(Convert.ToDecimal(reader["Subtotal"])),
                    IVA           = Math.Abs(Convert.ToDecimal(reader["IVA"])),
                    ObjetoImp     = reader["ObjetoImp"]?.ToString() ?? string.Empty,
                    TasaTrasladoIva = reader["TasaTrasladoIva"] != DBNull.Value ? Convert.ToDecimal(reader["TasaTrasladoIva"]) : (decimal?)null,
                    TasaTrasladoIeps= reader["TasaTrasladoIeps"] != DBNull.Value ? Convert.ToDecimal(reader["TasaTrasladoIeps"]) : (decimal?)null,
                    TasaRetencionIsr= reader["TasaRetencionIsr"] != DBNull.Value ? Convert.ToDecimal(reader["TasaRetencionIsr"]) : (decimal?)null,
                    TasaRetencionIva= reader["TasaRetencionIva"] != DBNull.Value ? Convert.ToDecimal(reader["TasaRetencionIva"]) : (decimal?)null,
                    EsExento = reader["EsExento"] != DBNull.Value && Convert.ToInt32(reader["EsExento"]) == 1,
                    PrecioIncluyeImpuesto = reader["PrecioIncluyeImpuesto"] != DBNull.Value && Convert.ToInt32(reader["PrecioIncluyeImpuesto"]) == 1,
                    IepsTipoFactor = reader["IepsTipoFactor"] != DBNull.Value ? (reader["IepsTipoFactor"].ToString() ?? "Tasa") : "Tasa",
                    IepsCuota = reader["IepsCuota"] != DBNull.Value ? Convert.ToDecimal(reader["IepsCuota"]) : (decimal?)null,
                    TasaIvaCobrada = reader["TasaIvaCobrada"] != DBNull.Value ? Convert.ToDecimal(reader["TasaIvaCobrada"]) : (decimal?)null
                });
            }
            return lista;
        }

        /// <summary>Tasa de IVA cobrada en la línea de venta, si la columna existe.</summary>
        private static string ExprTasaIvaCobrada()
        {
            // The NULL branch is cast to decimal(18,6), so the TasaIvaCobrada column keeps a
            // decimal type whether or not the source column exists.
            return ColumnaExiste("dbo.DetalleVentas", "TasaIvaLinea")
                ? "TRY_CONVERT(decimal(18,6), dv.TasaIvaLinea)"
                : "CAST(NULL AS decimal(18,6))";
        }

        /// <summary>Indica si una tabla de usuario existe.</summary>
        private static bool TablaExiste(string tablaCompleta)
        {
            using var conn = Helpers.SqlConnectionFactory.OpenNew("TablaExiste");
            // OBJECT_ID with type 'U' matches only user tables, so a view with the given name
            // counts as missing.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@tabla, 'U') IS NULL THEN 0 ELSE 1 END", conn);
            cmd.Parameters.AddWithValue("@tabla", tablaCompleta);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>UUIDs referenciados (origen) para CFDI tipo E.</summary>
        private static List<string> LeerUuidsRelacionados(int idFactura, string tipoComprobante)
        {
            var lista = new List<string>();
            // Only type "E" (compared case-insensitively) looks up related UUIDs. Every other type
            // gets an empty list without touching the database.
            if (!string.Equals(tipoComprobante, "E", StringComparison.OrdinalIgnoreCase))
                return lista;
            try
            {
                // A missing table yields an empty list; any read failure is logged and rethrown
                // by the catch below.
                if (!TablaExiste("dbo.RelacionCFDI")) return lista;
                using var conn = Helpers.SqlConnectionFactory.OpenNew("LeerUuidsRelacionados");
                // Each relation row yields its stored UUIDOrigen when that is non-empty, otherwise
                // the UUID of the linked origin invoice. Rows with neither value, or whose only
                // UUID starts with 'PEND-', are dropped. IdRelacionCFDI order keeps the relations
                // in insertion order.
                using var cmd = new SqlCommand(@"
SELECT ISNULL(NULLIF(rc.UUIDOrigen,''), ISNULL(fo.UUID,'')) AS UUIDOrigen
FROM dbo.RelacionCFDI rc
LEFT JOIN dbo.Facturas fo ON fo.IdFactura = rc.IdFacturaOrigen
WHERE rc.IdFacturaRelacionada = @id
  AND (ISNULL(rc.UUIDOrigen,'') <> '' OR (ISNULL(fo.UUID,'') <> '' AND fo.UUID NOT LIKE 'PEND-%'))
ORDER BY rc.IdRelacionCFDI", conn);
                cmd.Parameters.AddWithValue("@id", idFactura);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Blank values are skipped and the rest are trimmed, so the list holds only
                    // non-empty UUID strings.
                    var u = reader["UUIDOrigen"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(u))
                        lista.Add(u.Trim());
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[CFDIService.LeerUuidsRelacionados] factura {idFactura}: no se leyeron los UUID relacionados", ex);
                throw;
            }
            return lista;
        }

        /// <summary>UUID del CFDI al que sustituye la factura.</summary>
        private static string LeerUuidSustituye(int idFactura)
        {
            try
            {
                // Like the related-UUID reader, this one logs and rethrows failures, so a read
                // error stops the caller instead of silently dropping the substitution.
                if (!ColumnaExiste("Facturas", "UuidSustituye")) return string.Empty;
                using var conn = Helpers.SqlConnectionFactory.OpenNew("LeerUuidSustituye");
                using var cmd = new SqlCommand(
                    "EXEC sp_executesql N'SELECT ISNULL(UuidSustituye, N'''') FROM dbo.Facturas WHERE IdFactura = @f', N'@f INT', @f = @f", conn);
                cmd.Parameters.AddWithValue("@f", idFactura);
                string v = (cmd.ExecuteScalar()?.ToString() ?? string.Empty).Trim();
                // Only a value that parses as a Guid is returned. Anything else stored in the
                // column, such as free text, yields an empty string.
                return Guid.TryParse(v, out _) ? v : string.Empty;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Error($"[CFDIService.LeerUuidSustituye] factura {idFactura}: no se leyó el UUID que sustituye", ex);
                throw;
            }
        }

        /// <summary>
        /// Looks for the most recent cancelled, already stamped invoice of the same sale, other
        /// than the new one, whose UUID the new invoice can substitute. Any exception is swallowed
        /// and yields an empty string.
        /// </summary>
        private static string BuscarUuidCanceladoParaSustitucion(int idFacturaNueva, int idVenta)
        {
            try
            {
                // When the column exists, invoices of type E are left out, so only non-E invoices
                // are candidates. A NULL type is treated as 'I' and kept.
                string flt = ColumnaExiste("Facturas", "TipoComprobante") ? "\n  AND ISNULL(TipoComprobante, 'I') <> 'E'" : string.Empty;
                // The first attempt uses the sale id stored directly on Facturas. An empty or null
                // result falls through to the link-table attempt below.
                if (ColumnaExiste("Facturas", "IdVenta") && ColumnaExiste("Facturas", "Cancelada"))
                {
                    string q = @"
SELECT TOP 1 UUID
FROM dbo.Facturas
WHERE IdVenta = @IdVenta
  AND IdFactura <> @IdFacturaNueva
  AND ISNULL(Cancelada, 0) = 1
  AND UUID NOT LIKE 'PEND-%'
  AND UUID <> ''" + flt + @"
ORDER BY IdFactura DESC";
                    using var conn = Helpers.SqlConnectionFactory.OpenNew("BuscarUuidCanceladoParaSustitucion");
                    using var cmd = new SqlCommand(q, conn);
                    cmd.Parameters.AddWithValue("@IdVenta", idVenta);
                    cmd.Parameters.AddWithValue("@IdFacturaNueva", idFacturaNueva);
                    string? r = cmd.ExecuteScalar()?.ToString();
                    if (!string.IsNullOrEmpty(r))
                        return r;
                }
                // The second attempt reaches the sale through the FacturasVentas link table and,
                // when the column exists, skips global invoices. The type filter is rewritten to
                // use alias f because this query joins two tables.
                if (TablaExiste("dbo.FacturasVentas") && ColumnaExiste("Facturas", "Cancelada"))
                {
                    string filtroNoGlobal = ColumnaExiste("Facturas", "EsFacturaGlobal") ? "\n  AND ISNULL(f.EsFacturaGlobal, 0) = 0" : string.Empty;
                    string qFv = @"
SELECT TOP 1 f.UUID
FROM dbo.Facturas f
INNER JOIN dbo.FacturasVentas fv ON fv.IdFactura = f.IdFactura
WHERE fv.IdVenta = @IdVenta
  AND f.IdFactura <> @IdFacturaNueva
  AND ISNULL(f.Cancelada, 0) = 1
  AND f.UUID NOT LIKE 'PEND-%'
  AND f.UUID <> ''" + filtroNoGlobal + flt.Replace("TipoComprobante", "f.TipoComprobante") + @"
ORDER BY f.IdFactura DESC";
                    using var c2 = Helpers.SqlConnectionFactory.OpenNew("BuscarUuidCanceladoParaSustitucion");
                    using var cm2 = new SqlCommand(qFv, c2);
                    cm2.Parameters.AddWithValue("@IdVenta", idVenta);
                    cm2.Parameters.AddWithValue("@IdFacturaNueva", idFacturaNueva);
                    // The result of this attempt is returned as is, so no match here gives an
                    // empty string without reaching the final return.
                    return cm2.ExecuteScalar()?.ToString() ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>Graba un intento de timbrado en CFDILog para auditoría. No lanza excepción si la tabla no existe.</summary>
        private static void InsertarCFDILog(
            string tipoDocumento, int idDocumento, string folioDocumento,
            string xmlEnviado, bool exitoso, string uuid,
            string xmlTimbrado, string error, long tiempoMs, string? codigoError = null)
        {
            try
            {
                // A missing log table makes the call a no-op. Any other failure in the insert is
                // also swallowed by the empty catch, so logging never interrupts stamping.
                if (!TablaExiste("dbo.CFDILog")) return;
                // Both timestamps come from the SQL expression supplied by HorarioSistema, and
                // FechaTimbrado is filled only for a successful attempt. NULLIF stores empty
                // strings as NULL.
                string sql = $@"
INSERT INTO dbo.CFDILog
    (TipoDocumento, IdDocumento, FolioDocumento, FechaPeticion,
     XmlEnviado, Exitoso, UUID, FechaTimbrado, XmlTimbrado,
     CodigoError, MensajeError, TiempoRespuestaMs)
VALUES
    (@tipo, @id, @folio, {IxriZo.Configuracion.HorarioSistema.SqlAhora()},
     @xml, @exitoso, NULLIF(@uuid,''), CASE WHEN @exitoso=1 THEN {IxriZo.Configuracion.HorarioSistema.SqlAhora()} ELSE NULL END,
     NULLIF(@xmlTimbrado,''),
     NULLIF(@codigo,''), NULLIF(@error,''), @tiempoMs)";
                using var conn = Helpers.SqlConnectionFactory.OpenNew("InsertarCFDILog");
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@tipo", tipoDocumento);
                cmd.Parameters.AddWithValue("@id", idDocumento);
                cmd.Parameters.AddWithValue("@folio", folioDocumento);
                // An empty XML string is sent as DBNull rather than as an empty string.
                cmd.Parameters.AddWithValue("@xml", xmlEnviado.Length > 0 ? xmlEnviado : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@exitoso", exitoso ? 1 : 0);
                cmd.Parameters.AddWithValue("@uuid", uuid);
                cmd.Parameters.AddWithValue("@xmlTimbrado", xmlTimbrado.Length > 0 ? xmlTimbrado : (object)DBNull.Value);
                // Errors longer than 500 characters are cut to 497 characters plus "...", so a
                // 600-character message is stored as exactly 500 characters.
                cmd.Parameters.AddWithValue("@error", error.Length > 500 ? error.Substring(0, 497) + "..." : error);
                // Elapsed milliseconds are capped at int.MaxValue before the narrowing cast, so a
                // very large long cannot wrap around to a negative value.
                cmd.Parameters.AddWithValue("@tiempoMs", (int)Math.Min(tiempoMs, int.MaxValue));
                cmd.Parameters.AddWithValue("@codigo", codigoError ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>Alinea Subtotal/Total/IVA de la factura con el XML sellado para que imprimir sea idéntico a PDF/SAT.</summary>
        private static void ReconciliarTotalesDesdeXmlSellado(string xmlTimbrado, int idFactura)
        {
            try
            {
                // A blank XML returns before parsing, leaving the invoice row untouched.
                if (string.IsNullOrWhiteSpace(xmlTimbrado)) return;
                // SubTotal and Total are read as unqualified attributes of the root. Impuestos,
                // Traslados and Traslado are looked up in this namespace, so XML in another
                // namespace finds no transfers and yields IVA 0.
                XNamespace ns = "http://www.sat.gob.mx/cfd/4";
                var root = XDocument.Parse(xmlTimbrado).Root;
                if (root == null) return;
                var sub = ParsearDecimal((string)root.Attribute("SubTotal"));
                var tot = ParsearDecimal((string)root.Attribute("Total"));
                // Only the root-level Impuestos block is summed, filtered to Impuesto "002". For
                // example, two such Traslado elements with Importe 16.00 and 8.00 give 24.00. A
                // missing block or an unparsable Importe contributes 0.
                var ivaTras = root.Element(ns + "Impuestos")?.Element(ns + "Traslados")?.Elements(ns + "Traslado")
                    .Where(t => (string)t.Attribute("Impuesto") == "002")
                    .Sum(t => ParsearDecimal((string)t.Attribute("Importe")) ?? 0m) ?? 0m;
                // Subtotal and Total are written only when they parse. IVA is always written, so
                // an XML without matching transfers sets it to 0.
                if (sub.HasValue) ActualizarColumnaOpcionalFactura("Subtotal", sub.Value, idFactura);
                if (tot.HasValue) ActualizarColumnaOpcionalFactura("Total", tot.Value, idFactura);
                ActualizarColumnaOpcionalFactura("IVA", ivaTras, idFactura);
            }
            catch (Exception ex)
            {
                // Parse and update failures are logged at debug level only and never reach the
                // caller.
                IxriZo.Helpers.AppLogger.Debug("[CFDIService] reconciliar totales: " + ex.Message);
            }
        }
    }
}
