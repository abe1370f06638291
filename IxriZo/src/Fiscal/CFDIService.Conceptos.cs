/*
 * Reads the line items (conceptos) of an invoice from SQL Server into lists of ConceptoFiscalData,
 * either from the invoice's own FacturasDetalle rows or from the sale tickets linked to it through
 * FacturasVentas. Each SELECT is assembled at run time from schema probes made with ColumnaExiste
 * and TablaExiste, so every optional column becomes either a real column reference or a typed NULL
 * or default, and one reader loop fits every schema variant. Quantities, prices, discounts,
 * amounts and IVA are stored as absolute values, and blank SAT keys or IEPS factor types fall back
 * to fixed defaults. The sales path can filter out provider amounts and consolidate rows per
 * ticket. Small helpers report whether an invoice is partial, stamps with its own detail or covers
 * a provider amount, and parse yes/no configuration strings.
 */
using System;
using System.Collections.Generic;
using IxriZo.Core.Recargas;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using IxriZo.CFDI;
using IxriZo.Helpers;

namespace IxriZo.Fiscal
{
    internal sealed partial class CFDIService
    {
        // ==========================================================
        // LEER CONCEPTOS: SUCURSAL (FacturasDetalle)
        // ==========================================================
        static List<ConceptoFiscalData> LeerConceptosDesdeFactura(int idFactura)
        {
            // All probes run before the query text is built, so the SELECT never names a column
            // the database lacks; each flag picks between a column reference and a placeholder of
            // the same shape.
            bool tieneDescripcion = ColumnaExiste("dbo.FacturasDetalle", "Descripcion");
            bool tieneConcepto = ColumnaExiste("dbo.FacturasDetalle", "Concepto");
            bool tieneIdArticulo = ColumnaExiste("dbo.FacturasDetalle", "IdArticulo");
            bool tieneNoIdentificacion = ColumnaExiste("dbo.FacturasDetalle", "NoIdentificacion");
            bool tieneArtNombre = ColumnaExiste("dbo.Articulos", "Nombre");
            bool tieneArtDescripcion = ColumnaExiste("dbo.Articulos", "Descripcion");

            bool detTieneObjetoImp = ColumnaExiste("dbo.FacturasDetalle", "ObjetoImp");
            // Either spelling of the column counts as present; the expression at the next step
            // prefers the first spelling when both exist.
            bool detTieneTasaTrasIva = ColumnaExiste("dbo.FacturasDetalle", "TasaTrasladoIva") || ColumnaExiste("dbo.FacturasDetalle", "TasaIVA");
            bool detTieneTasaTrasIeps = ColumnaExiste("dbo.FacturasDetalle", "TasaTrasladoIeps") || ColumnaExiste("dbo.FacturasDetalle", "TasaIEPS");
            bool detTieneRetIsr = ColumnaExiste("dbo.FacturasDetalle", "TasaRetencionIsr") || ColumnaExiste("dbo.FacturasDetalle", "TasaRetencionISR");
            bool detTieneRetIva = ColumnaExiste("dbo.FacturasDetalle", "TasaRetencionIva") || ColumnaExiste("dbo.FacturasDetalle", "TasaRetencionIVA");
            bool detTieneIepsTipoFactor = ColumnaExiste("dbo.FacturasDetalle", "IepsTipoFactor");
            bool detTieneIepsCuota = ColumnaExiste("dbo.FacturasDetalle", "IepsCuota");
            bool detTieneExento = ColumnaExiste("dbo.FacturasDetalle", "Exento");

            // With no ObjetoImp column an empty NVARCHAR is selected instead of NULL, so the
            // reader gets an empty string for that field.
            string exprObjetoImp = detTieneObjetoImp
                ? "fd.ObjetoImp"
                : "CAST('' AS NVARCHAR(2))";

            // TRY_CONVERT to decimal(18,6) yields NULL instead of failing on a value that cannot
            // convert, and the reader turns that NULL into a null rate. Example: only TasaIVA
            // exists, so the flag is true and fd.TasaIVA is converted.
            string exprTasaTrasIva = detTieneTasaTrasIva
                ? (ColumnaExiste("dbo.FacturasDetalle", "TasaTrasladoIva") ? "TRY_CONVERT(decimal(18,6), fd.TasaTrasladoIva)" : "TRY_CONVERT(decimal(18,6), fd.TasaIVA)")
                : "NULL";
            string exprTasaTrasIeps = detTieneTasaTrasIeps
                ? (ColumnaExiste("dbo.FacturasDetalle", "TasaTrasladoIeps") ? "TRY_CONVERT(decimal(18,6), fd.TasaTrasladoIeps)" : "TRY_CONVERT(decimal(18,6), fd.TasaIEPS)")
                : "NULL";
            string exprTasaRetIsr = detTieneRetIsr
                ? (ColumnaExiste("dbo.FacturasDetalle", "TasaRetencionIsr") ? "TRY_CONVERT(decimal(18,6), fd.TasaRetencionIsr)" : "TRY_CONVERT(decimal(18,6), fd.TasaRetencionISR)")
                : "NULL";
            string exprTasaRetIva = detTieneRetIva
                ? (ColumnaExiste("dbo.FacturasDetalle", "TasaRetencionIva") ? "TRY_CONVERT(decimal(18,6), fd.TasaRetencionIva)" : "TRY_CONVERT(decimal(18,6), fd.TasaRetencionIVA)")
                : "NULL";

            // The detail text is trimmed and a blank value becomes NULL, so the COALESCE below
            // falls through to the article text; Descripcion is preferred over Concepto. The
            // COLLATE clause gives every COALESCE operand the same collation.
            string exprDescBase = tieneDescripcion
                ? "NULLIF(LTRIM(RTRIM(fd.Descripcion)) COLLATE DATABASE_DEFAULT, '')"
                : tieneConcepto
                    ? "NULLIF(LTRIM(RTRIM(fd.Concepto)) COLLATE DATABASE_DEFAULT, '')"
                    : "NULL";

            // Article text is used only when the detail row carries IdArticulo; Nombre wins over
            // Descripcion when both columns exist and are filled.
            string exprDescDesdeArticulo = (tieneIdArticulo && tieneArtNombre && tieneArtDescripcion)
                ? "COALESCE(NULLIF(LTRIM(RTRIM(a.Nombre)) COLLATE DATABASE_DEFAULT, ''), NULLIF(LTRIM(RTRIM(a.Descripcion)) COLLATE DATABASE_DEFAULT, ''))"
                : (tieneIdArticulo && tieneArtNombre)
                    ? "NULLIF(LTRIM(RTRIM(a.Nombre)) COLLATE DATABASE_DEFAULT, '')"
                    : (tieneIdArticulo && tieneArtDescripcion)
                        ? "NULLIF(LTRIM(RTRIM(a.Descripcion)) COLLATE DATABASE_DEFAULT, '')"
                        : "NULL";

            // The literal 'Concepto' is the last fallback, so Descripcion is never NULL. Example:
            // detail Descripcion is '  ', article Nombre is NULL and article Descripcion is
            // 'Tornillo', which gives 'Tornillo'.
            string exprDescripcion = $"COALESCE({exprDescBase}, {exprDescDesdeArticulo}, 'Concepto')";

            // The join is added under the same conditions that make exprDescDesdeArticulo
            // reference alias a, so the alias is present whenever the query uses it.
            string joinArticulo = (tieneIdArticulo && (tieneArtNombre || tieneArtDescripcion))
                ? " LEFT JOIN Articulos a ON a.IdArticulo = fd.IdArticulo"
                : string.Empty;

            // A typed NULL keeps a consistent column type for the reader when NoIdentificacion is
            // absent.
            string exprNoId = tieneNoIdentificacion
                ? "fd.NoIdentificacion"
                : "CAST(NULL AS NVARCHAR(100))";

            // Cantidad, ValorUnitario, Descuento, Importe, IVA, ClaveProdServ and ClaveUnidad are
            // selected without probing, so those columns must exist. Only schema-derived fragments
            // are concatenated; the invoice id travels as @id. Rows come back in IdFacturaDetalle
            // order.
            string q =
                "SELECT " + exprDescripcion + " AS Descripcion, fd.Cantidad, fd.ValorUnitario, " +
                "       fd.Descuento, fd.Importe, fd.IVA, " +
                "       fd.ClaveProdServ, fd.ClaveUnidad, " +
                "       " + exprNoId + " AS NoIdentificacion, " +
                "       " + exprObjetoImp + " AS ObjetoImp, " +
                "       " + exprTasaTrasIva + " AS TasaTrasladoIva, " +
                "       " + exprTasaTrasIeps + " AS TasaTrasladoIeps, " +
                "       " + exprTasaRetIsr + " AS TasaRetencionIsr, " +
                "       " + exprTasaRetIva + " AS TasaRetencionIva, " +
                "       " + (detTieneIepsTipoFactor ? "fd.IepsTipoFactor" : "CAST(NULL AS NVARCHAR(10))") + " AS IepsTipoFactor, " +
                "       " + (detTieneIepsCuota ? "TRY_CONVERT(decimal(18,6), fd.IepsCuota)" : "NULL") + " AS IepsCuota, " +
                "       " + (detTieneExento ? "ISNULL(fd.Exento, 0)" : "CAST(0 AS BIT)") + " AS Exento " +
                "FROM FacturasDetalle fd" + joinArticulo + " WHERE fd.IdFactura = @id ORDER BY fd.IdFacturaDetalle";

            // The connection, command and reader are disposed when the method returns, including
            // when an exception escapes.
            using var con = SqlConnectionFactory.OpenNew("LeerConceptosDesdeFactura");
            using var cmd = new SqlCommand(q, con);
            cmd.Parameters.AddWithValue("@id", idFactura);

            using var dr = cmd.ExecuteReader();
            var list = new List<ConceptoFiscalData>();

            while (dr.Read())
            {
                // Convert.ToDecimal throws on DBNull, so a NULL Cantidad, ValorUnitario, Importe
                // or IVA aborts the read; only Descuento falls back to 0. Math.Abs turns a stored
                // -2 into 2. NULL keys become '01010101' and 'H87', and a blank IepsTipoFactor
                // becomes 'Tasa'.
                list.Add(new ConceptoFiscalData
                {
                    Descripcion = dr["Descripcion"].ToString() ?? string.Empty,
                    Cantidad = Math.Abs(Convert.ToDecimal(dr["Cantidad"])),
                    ValorUnitario = Math.Abs(Convert.ToDecimal(dr["ValorUnitario"])),
                    Descuento = dr["Descuento"] != DBNull.Value ? Math.Abs(Convert.ToDecimal(dr["Descuento"])) : 0m,
                    Importe = Math.Abs(Convert.ToDecimal(dr["Importe"])),
                    IVA = Math.Abs(Convert.ToDecimal(dr["IVA"])),
                    ClaveProdServ = dr["ClaveProdServ"] != DBNull.Value ? dr["ClaveProdServ"].ToString() ?? "01010101" : "01010101",
                    ClaveUnidad = dr["ClaveUnidad"] != DBNull.Value ? dr["ClaveUnidad"].ToString() ?? "H87" : "H87",
                    NoIdentificacion = dr["NoIdentificacion"] != DBNull.Value ? dr["NoIdentificacion"].ToString() ?? string.Empty : string.Empty,
                    ObjetoImp = dr["ObjetoImp"]?.ToString() ?? string.Empty,
                    TasaTrasladoIva = dr["TasaTrasladoIva"] != DBNull.Value ? Convert.ToDecimal(dr["TasaTrasladoIva"]) : null,
                    TasaTrasladoIeps = dr["TasaTrasladoIeps"] != DBNull.Value ? Convert.ToDecimal(dr["TasaTrasladoIeps"]) : null,
                    TasaRetencionIsr = dr["TasaRetencionIsr"] != DBNull.Value ? Convert.ToDecimal(dr["TasaRetencionIsr"]) : null,
                    TasaRetencionIva = dr["TasaRetencionIva"] != DBNull.Value ? Convert.ToDecimal(dr["TasaRetencionIva"]) : null,
                    IepsTipoFactor = dr["IepsTipoFactor"] == DBNull.Value || string.IsNullOrWhiteSpace(dr["IepsTipoFactor"].ToString()) ? "Tasa" : dr["IepsTipoFactor"].ToString()!.Trim(),
                    IepsCuota = dr["IepsCuota"] != DBNull.Value ? Convert.ToDecimal(dr["IepsCuota"]) : null,
                    EsExento = dr["Exento"] != DBNull.Value && Convert.ToBoolean(dr["Exento"])
                });
            }

            // An invoice with no detail rows yields an empty list; unlike the sales reader, errors
            // here reach the caller.
            return list;
        }

        // ==========================================================
        // LEER CONCEPTOS: VENTA (FacturasVentas -> DetalleVentas + Articulos)
        // ==========================================================
        private static List<ConceptoFiscalData> LeerConceptosDesdeFacturasVentas(int idFactura, bool consolidarPorTicketGlobal = false, bool excluirMontoProveedor = true)
        {
            // Sin tabla FacturasVentas no hay conceptos de venta que leer.
            if (!TablaExiste("dbo.FacturasVentas"))
                return new List<ConceptoFiscalData>();

            // Same probing pattern as the invoice reader, but tax data comes from the article and,
            // when it exists, from its tax scheme.
            bool dvTieneDescripcion = ColumnaExiste("dbo.DetalleVentas", "Descripcion");
            bool dvTieneConcepto = ColumnaExiste("dbo.DetalleVentas", "Concepto");

            bool artTieneNombre = ColumnaExiste("dbo.Articulos", "Nombre");
            bool artTieneDescripcion = ColumnaExiste("dbo.Articulos", "Descripcion");
            // The scheme table counts only when it exists and both sides of the join key exist;
            // every schemaTiene flag below depends on this one.
            bool articulosTieneEsquemaImpuesto = TablaExiste("dbo.EsquemasImpuesto")
                && ColumnaExiste("dbo.Articulos", "IdEsquemaImpuesto")
                && ColumnaExiste("dbo.EsquemasImpuesto", "IdEsquemaImpuesto");

            // Each tax attribute accepts two column spellings; the expressions below prefer the
            // first.
            bool artTieneObjetoImp = ColumnaExiste("dbo.Articulos", "ObjetoImpCFDI") || ColumnaExiste("dbo.Articulos", "ObjetoImp");
            bool artTieneTasaIva = ColumnaExiste("dbo.Articulos", "TasaIVA") || ColumnaExiste("dbo.Articulos", "TasaIva");
            bool artTieneTasaIeps = ColumnaExiste("dbo.Articulos", "TasaIEPS") || ColumnaExiste("dbo.Articulos", "TasaIeps");
            bool artTieneRetIsr = ColumnaExiste("dbo.Articulos", "TasaRetencionISR") || ColumnaExiste("dbo.Articulos", "TasaRetISR");
            bool artTieneRetIva = ColumnaExiste("dbo.Articulos", "TasaRetencionIVA") || ColumnaExiste("dbo.Articulos", "TasaRetIVA");
            bool schemaTieneObjetoImp = articulosTieneEsquemaImpuesto && ColumnaExiste("dbo.EsquemasImpuesto", "ObjetoImp");
            bool schemaTieneTasaIva = articulosTieneEsquemaImpuesto && ColumnaExiste("dbo.EsquemasImpuesto", "TasaIVA");
            bool schemaTieneTasaIeps = articulosTieneEsquemaImpuesto && ColumnaExiste("dbo.EsquemasImpuesto", "TasaIEPS");
            bool schemaTieneRetIsr = articulosTieneEsquemaImpuesto && ColumnaExiste("dbo.EsquemasImpuesto", "TasaRetencionISR");
            bool schemaTieneRetIva = articulosTieneEsquemaImpuesto && ColumnaExiste("dbo.EsquemasImpuesto", "TasaRetencionIVA");

            // ObjetoImpCFDI is used when present, otherwise ObjetoImp; the value is trimmed and a
            // blank becomes NULL so it can fall back to the scheme value.
            string exprArtObjetoImp = artTieneObjetoImp
                ? (ColumnaExiste("dbo.Articulos", "ObjetoImpCFDI") ? "NULLIF(LTRIM(RTRIM(a.ObjetoImpCFDI)) COLLATE DATABASE_DEFAULT, '')" : "NULLIF(LTRIM(RTRIM(a.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')")
                : "NULL";
            string exprSchemaObjetoImp = schemaTieneObjetoImp
                ? "NULLIF(LTRIM(RTRIM(ei.ObjetoImp)) COLLATE DATABASE_DEFAULT, '')"
                : "NULL";
            string exprArtTasaIva = artTieneTasaIva
                ? (ColumnaExiste("dbo.Articulos", "TasaIVA") ? "TRY_CONVERT(decimal(18,6), a.TasaIVA)" : "TRY_CONVERT(decimal(18,6), a.TasaIva)")
                : "NULL";
            string exprArtTasaIeps = artTieneTasaIeps
                ? (ColumnaExiste("dbo.Articulos", "TasaIEPS") ? "TRY_CONVERT(decimal(18,6), a.TasaIEPS)" : "TRY_CONVERT(decimal(18,6), a.TasaIeps)")
                : "NULL";
            string exprArtRetIsr = artTieneRetIsr
                ? (ColumnaExiste("dbo.Articulos", "TasaRetencionISR") ? "TRY_CONVERT(decimal(18,6), a.TasaRetencionISR)" : "TRY_CONVERT(decimal(18,6), a.TasaRetISR)")
                : "NULL";
            string exprArtRetIva = artTieneRetIva
                ? (ColumnaExiste("dbo.Articulos", "TasaRetencionIVA") ? "TRY_CONVERT(decimal(18,6), a.TasaRetencionIVA)" : "TRY_CONVERT(decimal(18,6), a.TasaRetIVA)")
                : "NULL";
            string exprSchemaTasaIva = schemaTieneTasaIva
                ? "TRY_CONVERT(decimal(18,6), ei.TasaIVA)"
                : "NULL";
            string exprSchemaTasaIeps = schemaTieneTasaIeps
                ? "TRY_CONVERT(decimal(18,6), ei.TasaIEPS)"
                : "NULL";
            string exprSchemaRetIsr = schemaTieneRetIsr
                ? "TRY_CONVERT(decimal(18,6), ei.TasaRetencionISR)"
                : "NULL";
            string exprSchemaRetIva = schemaTieneRetIva
                ? "TRY_CONVERT(decimal(18,6), ei.TasaRetencionIVA)"
                : "NULL";
            // When the article has an IdEsquemaImpuesto the scheme value wins and the article
            // value is the fallback; otherwise the article comes first. Example: article TasaIVA
            // 0.16 and scheme TasaIVA 0.08 with the id set gives 0.08; with the id NULL the LEFT
            // JOIN finds no scheme row and gives 0.16.
            string exprFiscalObjetoImp = articulosTieneEsquemaImpuesto
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprSchemaObjetoImp}, {exprArtObjetoImp}) ELSE COALESCE({exprArtObjetoImp}, {exprSchemaObjetoImp}) END"
                : exprArtObjetoImp;
            string exprFiscalTasaIva = articulosTieneEsquemaImpuesto
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprSchemaTasaIva}, {exprArtTasaIva}) ELSE COALESCE({exprArtTasaIva}, {exprSchemaTasaIva}) END"
                : exprArtTasaIva;
            string exprFiscalTasaIeps = articulosTieneEsquemaImpuesto
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprSchemaTasaIeps}, {exprArtTasaIeps}) ELSE COALESCE({exprArtTasaIeps}, {exprSchemaTasaIeps}) END"
                : exprArtTasaIeps;
            string exprFiscalRetIsr = articulosTieneEsquemaImpuesto
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprSchemaRetIsr}, {exprArtRetIsr}) ELSE COALESCE({exprArtRetIsr}, {exprSchemaRetIsr}) END"
                : exprArtRetIsr;
            string exprFiscalRetIva = articulosTieneEsquemaImpuesto
                ? $"CASE WHEN a.IdEsquemaImpuesto IS NOT NULL THEN COALESCE({exprSchemaRetIva}, {exprArtRetIva}) ELSE COALESCE({exprArtRetIva}, {exprSchemaRetIva}) END"
                : exprArtRetIva;

            // Descripción: priorizar columna de detalle de venta y resolver contra catálogo de artículos,
            // incluso cuando la columna existe pero viene NULL.
            string exprDescBase = dvTieneDescripcion
                ? "NULLIF(LTRIM(RTRIM(dv.Descripcion)) COLLATE DATABASE_DEFAULT, '')"
                : (dvTieneConcepto ? "NULLIF(LTRIM(RTRIM(dv.Concepto)) COLLATE DATABASE_DEFAULT, '')" : "NULL");

            // No IdArticulo probe is needed here because the join to Articulos below is
            // unconditional.
            string exprDescDesdeArticulo = (artTieneNombre && artTieneDescripcion)
                ? "COALESCE(NULLIF(LTRIM(RTRIM(a.Nombre)) COLLATE DATABASE_DEFAULT, ''), NULLIF(LTRIM(RTRIM(a.Descripcion)) COLLATE DATABASE_DEFAULT, ''))"
                : (artTieneNombre
                    ? "NULLIF(LTRIM(RTRIM(a.Nombre)) COLLATE DATABASE_DEFAULT, '')"
                    : (artTieneDescripcion ? "NULLIF(LTRIM(RTRIM(a.Descripcion)) COLLATE DATABASE_DEFAULT, '')" : "NULL"));
            string exprDescripcion = $"COALESCE({exprDescBase}, {exprDescDesdeArticulo}, 'Concepto')";
            // A LEFT JOIN keeps detail rows whose article has no scheme; their ei columns are
            // simply NULL.
            string joinEsquemaImpuesto = articulosTieneEsquemaImpuesto
                ? " LEFT JOIN EsquemasImpuesto ei ON ei.IdEsquemaImpuesto = a.IdEsquemaImpuesto "
                : string.Empty;
            // The first tuple supplies the EsExento and PrecioIncluyeImpuesto expressions, and the
            // second supplies IepsTipoFactor and IepsCuota, taking the scheme flag into account.
            var exprArtFiscalExtra = ExprFiscalExtraArticulo();
            var exprIepsCuotaArtDto = ExprIepsCuotaArticulo(articulosTieneEsquemaImpuesto);

            // El folio del ticket identifica cada renglón; sin columna Folio se usa el IdVenta.
            bool ventasTieneFolio = ColumnaExiste("dbo.Ventas", "Folio");
            // Ventas is joined only when its Folio column is used, so the query does not depend on
            // that table otherwise.
            string exprNoId = ventasTieneFolio ? "v.Folio" : "CAST(fv.IdVenta AS NVARCHAR(50))";
            string joinVenta = ventasTieneFolio ? " INNER JOIN Ventas v ON v.IdVenta = fv.IdVenta" : string.Empty;

            // The unit key expression is built against alias a, which matches the Articulos join
            // in the query.
            string exprClaveUnidadArtFv = CfdiSchemaResolver.ObtenerExpresionClaveUnidad("a");

            // Detail rows join with INNER, so only sales that have detail lines appear. Articulos
            // joins with LEFT, so lines without an article still return with NULL article data.
            // ClaveProdServ gets its default in SQL through ISNULL. When excluirMontoProveedor is
            // true, the FacturaRecarga condition on alias a filters the lines. Rows are ordered by
            // sale and then by line.
            string q =
                "SELECT " + exprDescripcion + " AS Descripcion, dv.Cantidad, dv.PrecioUnitario, " +
                "       dv.Descuento, dv.Subtotal, dv.IVA, " +
                "       " + exprNoId + " AS TicketFolio, " +
                "       ISNULL(a.ClaveProdServSAT, '01010101') AS ClaveProdServ, " +
                "       " + exprClaveUnidadArtFv + "                       AS ClaveUnidad, " +
                "       " + exprFiscalObjetoImp + " AS ObjetoImp, " +
                "       " + exprFiscalTasaIva + " AS TasaTrasladoIva, " +
                "       " + exprFiscalTasaIeps + " AS TasaTrasladoIeps, " +
                "       " + exprIepsCuotaArtDto.Item1 + " AS IepsTipoFactor, " +
                "       " + exprIepsCuotaArtDto.Item2 + " AS IepsCuota, " +
                "       " + exprFiscalRetIsr + " AS TasaRetencionIsr, " +
                "       " + exprFiscalRetIva + " AS TasaRetencionIva, " +
                "       " + exprArtFiscalExtra.Item1 + " AS EsExento, " +
                "       " + exprArtFiscalExtra.Item2 + " AS PrecioIncluyeImpuesto, " +
                "       " + ExprTasaIvaCobrada() + " AS TasaIvaCobrada " +
                "FROM FacturasVentas fv " +
                "INNER JOIN DetalleVentas dv ON dv.IdVenta = fv.IdVenta" +
                " LEFT JOIN Articulos a ON dv.IdArticulo = a.IdArticulo" + joinVenta + joinEsquemaImpuesto +
                " WHERE fv.IdFactura = @id" +
                (excluirMontoProveedor ? " AND " + FacturaRecarga.CondicionSeFacturaSql("a") : string.Empty) +
                " ORDER BY fv.IdVenta, dv.Linea";

            // Evita reventar el flujo legacy por esquemas heterogéneos.
            try
            {
                // Everything up to the return sits inside the try, so a missing column, a failed
                // conversion or a connection error all end in the empty list below.
                using var con = SqlConnectionFactory.OpenNew("LeerConceptosDesdeFacturasVentas");
                using var cmd = new SqlCommand(q, con);
                cmd.Parameters.AddWithValue("@id", idFactura);

                using var dr = cmd.ExecuteReader();
                var list = new List<ConceptoFiscalData>();

                while (dr.Read())
                {
                    // EsExento and PrecioIncluyeImpuesto are true only when the value converts to
                    // exactly 1. The ticket folio goes into NoIdentificacion only when
                    // consolidating; otherwise the field stays empty.
                    var concepto = new ConceptoFiscalData
                    {
                        Descripcion = dr["Descripcion"].ToString() ?? string.Empty,
                        Cantidad = Math.Abs(Convert.ToDecimal(dr["Cantidad"])),
                        ValorUnitario = Math.Abs(Convert.ToDecimal(dr["PrecioUnitario"])),
                        Descuento = dr["Descuento"] != DBNull.Value ? Math.Abs(Convert.ToDecimal(dr["Descuento"])) : 0m,
                        Importe = Math.Abs(Convert.ToDecimal(dr["Subtotal"])),
                        IVA = Math.Abs(Convert.ToDecimal(dr["IVA"])),
                        ClaveProdServ = dr["ClaveProdServ"].ToString() ?? "01010101",
                        ClaveUnidad = dr["ClaveUnidad"].ToString() ?? "H87",
                        ObjetoImp = dr["ObjetoImp"]?.ToString() ?? string.Empty,
                        TasaTrasladoIva = dr["TasaTrasladoIva"] != DBNull.Value ? Convert.ToDecimal(dr["TasaTrasladoIva"]) : null,
                        TasaTrasladoIeps = dr["TasaTrasladoIeps"] != DBNull.Value ? Convert.ToDecimal(dr["TasaTrasladoIeps"]) : null,
                        IepsTipoFactor = dr["IepsTipoFactor"] == DBNull.Value || string.IsNullOrWhiteSpace(dr["IepsTipoFactor"].ToString()) ? "Tasa" : dr["IepsTipoFactor"].ToString()!,
                        IepsCuota = dr["IepsCuota"] != DBNull.Value ? Convert.ToDecimal(dr["IepsCuota"]) : null,
                        TasaRetencionIsr = dr["TasaRetencionIsr"] != DBNull.Value ? Convert.ToDecimal(dr["TasaRetencionIsr"]) : null,
                        TasaRetencionIva = dr["TasaRetencionIva"] != DBNull.Value ? Convert.ToDecimal(dr["TasaRetencionIva"]) : null,
                        EsExento = dr["EsExento"] != DBNull.Value && Convert.ToInt32(dr["EsExento"]) == 1,
                        PrecioIncluyeImpuesto = dr["PrecioIncluyeImpuesto"] != DBNull.Value && Convert.ToInt32(dr["PrecioIncluyeImpuesto"]) == 1,
                        TasaIvaCobrada = dr["TasaIvaCobrada"] != DBNull.Value ? Convert.ToDecimal(dr["TasaIvaCobrada"]) : null,
                        NoIdentificacion = consolidarPorTicketGlobal && dr["TicketFolio"] != DBNull.Value ? dr["TicketFolio"].ToString() ?? string.Empty : string.Empty
                    };
                    list.Add(concepto);
                }

                // Consolidation uses the per-row ticket folio set above, which is why
                // NoIdentificacion is filled only in that mode.
                return consolidarPorTicketGlobal
                    ? ConsolidarConceptosGlobalPorTicket(list)
                    : list;
            }
            catch
            {
                // The caller receives the same empty list for an error as for an invoice without
                // sales, so an empty result does not prove that no sales are linked.
                return new List<ConceptoFiscalData>();
            }
        }

        internal static List<ConceptoFiscalData> ConsolidarConceptosGlobalPorTicket(List<ConceptoFiscalData> renglones)
        {
            // Forwards the rows unchanged to CfdiAgregacion and exposes its result internally.
            return CfdiAgregacion.ConsolidarConceptosGlobalPorTicket(renglones);
        }
        /// <summary>
        /// Blank or null is false. A bool parse is tried first, then an integer, where any nonzero
        /// value is true, then the words SI, YES or TRUE. Examples: '1' and 'si' give true; '0' and
        /// 'abc' give false.
        /// </summary>
        private static bool EsVerdaderoConfig(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            var v = valor.Trim();
            if (bool.TryParse(v, out var bl)) return bl;
            if (int.TryParse(v, out var n)) return n != 0;
            return v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || v.Equals("YES", StringComparison.OrdinalIgnoreCase)
                || v.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Mirrors EsVerdaderoConfig but answers whether the value explicitly means false, so null,
        /// blank or unrecognized text such as 'abc' is false in both helpers. Examples: '0',
        /// 'False' and 'no' give true; '5' gives false.
        /// </summary>
        private static bool EsFalsoConfig(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            var v = valor.Trim();
            if (bool.TryParse(v, out var bl)) return !bl;
            if (int.TryParse(v, out var n)) return n == 0;
            return v.Equals("NO", StringComparison.OrdinalIgnoreCase)
                || v.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
        }
        // ==========================================================
        // LECTURA DE CONCEPTOS — DIRECTO DESDE VENTA/DETALLEVENTAS
        // ==========================================================
        private static List<ConceptoFiscalData> LeerConceptosDesdeVenta(int idVenta, bool excluirMontoProveedor = true)
            => LeerConceptosDesdeVentaCore(idVenta, null, excluirMontoProveedor);

        // Parcial: renglones del detalle EXPLÍCITO de la factura. Devuelve la
        // lista VACÍA si no existe FacturasVentasDetalle.
        private static List<ConceptoFiscalData> LeerConceptosDesdeVentaParcial(int idFactura, bool excluirMontoProveedor = true)
        {
            // The partial reader calls the core with no sale id and the invoice id, so its rows
            // come from the detail declared for that invoice.
            if (!TablaExiste("dbo.FacturasVentasDetalle")) return new List<ConceptoFiscalData>();
            return LeerConceptosDesdeVentaCore(null, idFactura, excluirMontoProveedor);
        }

        private static bool EsFacturaParcial(int idFactura)
        {
            // Una factura es PARCIAL solo si declaró su subconjunto en
            // FacturasVentasDetalle. Ausente (o 0 renglones) ⇒ comportamiento histórico.
            if (idFactura <= 0 || !TablaExiste("dbo.FacturasVentasDetalle")) return false;
            // The EXISTS query always returns 1 or 0; the ?? 0 only guards against a null scalar.
            using var c = SqlConnectionFactory.OpenNew("EsFacturaParcial");
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle WHERE IdFactura = @f) THEN 1 ELSE 0 END", c);
            cmd.Parameters.AddWithValue("@f", idFactura);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // ¿La factura se timbra con su DetalleDocumento (.dcto)?
        private static bool TimbraConSuDetalle(int idFactura)
        {
            // A nonpositive invoice id returns false without opening a connection.
            if (idFactura <= 0) return false;
            using var c = SqlConnectionFactory.OpenNew("TimbraConSuDetalle");
            // The check runs on a fresh connection, with null passed as the second argument.
            return IxriZo.CFDI.DescuentoPactadoService.SeTimbraConElDetalle(c, null, idFactura);
        }

        /// <summary>
        /// Returns true when at least one sale line whose article meets the provider-amount
        /// predicate belongs either to the given sale or, when FacturasVentas exists, to any sale
        /// linked to the invoice.
        /// </summary>
        private static bool FacturaAmparaMontoDeProveedor(int idFactura, int? idVenta)
        {
            string predicadoMontoDeProveedor =
                IxriZo.Core.Recargas.FacturaRecarga.CondicionMontoProveedorSql("a");

            // Without FacturasVentas only the @v branch remains, so only the given sale is
            // checked.
            bool tieneFacturasVentas = TablaExiste("dbo.FacturasVentas");
            string reglaFiscalFactura = tieneFacturasVentas
                ? " OR dv.IdVenta IN (SELECT fv.IdVenta FROM dbo.FacturasVentas fv WHERE fv.IdFactura = @f)"
                : string.Empty;
            string sqlMarca =
                "SELECT CASE WHEN EXISTS (" +
                "SELECT 1 FROM dbo.DetalleVentas dv JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo WHERE " +
                predicadoMontoDeProveedor +
                " AND (dv.IdVenta = @v" + reglaFiscalFactura + ")) THEN 1 ELSE 0 END";

            using var c = SqlConnectionFactory.OpenNew("FacturaAmparaMontoDeProveedor");
            using var cmd = new SqlCommand(sqlMarca, c);
            // A null idVenta is sent as 0, so that branch then matches only lines whose IdVenta is
            // 0.
            cmd.Parameters.AddWithValue("@v", idVenta ?? 0);
            cmd.Parameters.AddWithValue("@f", idFactura);

            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
