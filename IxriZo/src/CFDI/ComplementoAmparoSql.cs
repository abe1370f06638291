using Microsoft.Data.SqlClient;

namespace IxriZo.CFDI {
    /// <summary>
    /// El SQL de la mecánica que amparan los complementos de pago. Vive aparte de <c>ComplementoPago</c> y
    /// de <c>ComplementoLocalDb</c> para escribir UNA vez los tres fragmentos que se repiten en todo el
    /// sistema:
    ///
    /// <list type="bullet">
    ///   <item><description>cuánto y cuántas parcialidades amparan una factura (<see cref="AmparadoDeUnaFactura"/>);</description></item>
    ///   <item><description>qué aplicaciones tiene un complemento, <b>sus dos generaciones juntas</b>
    ///     (<see cref="Aplicaciones"/>: el detalle capturado y la línea antigua sin detalle);</description></item>
    ///   <item><description>las facturas amparadas que nombra el PDF (<see cref="IdsFacturasDelComplemento"/> y
    ///     <see cref="AplicarFacturasDelComplemento"/>).</description></item>
    /// </list>
    /// </summary>
    internal static class ComplementoAmparoSql {
        /// <summary>
        /// The value is compared with the trimmed EstatusCancelacion, so it has to match the stored
        /// text exactly apart from surrounding spaces.
        /// </summary>
        private const string CancelacionComplementoPlanEnProceso = "EnProceso";

        /// <summary>
        /// Detecta, con UNA consulta, qué esquema hay — sólo <c>PagosCFDI</c> o <c>PagosCFDI</c> +
        /// <c>PagosCFDIDetalle</c> — y qué columnas opcionales trae: la cancelación, la tabla de pagos, la
        /// parcialidad y los datos del documento. Una columna que falta no rompe la consulta.
        /// </summary>
        internal static Esquema Detectar(SqlConnection cnn, SqlTransaction trx = null) {
            // COL_LENGTH and OBJECT_ID return NULL for a missing table or column instead of
            // raising an error, so this one SELECT works on every schema generation. There is no
            // FROM, so it always yields exactly one row.
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.PagosCFDI','U') IS NOT NULL
             AND COL_LENGTH('dbo.PagosCFDI','IdFactura') IS NOT NULL
             AND COL_LENGTH('dbo.PagosCFDI','UUID') IS NOT NULL
             AND COL_LENGTH('dbo.PagosCFDI','Monto') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN OBJECT_ID('dbo.PagosCFDIDetalle','U') IS NOT NULL
             AND COL_LENGTH('dbo.PagosCFDIDetalle','IdFactura') IS NOT NULL
             AND COL_LENGTH('dbo.PagosCFDIDetalle','Monto') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','Cancelada') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','FechaCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','EstatusCancelacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.PagosCFDIPago','U') IS NOT NULL
             AND COL_LENGTH('dbo.PagosCFDIDetalle','IdPagoCFDIPago') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDIDetalle','NumParcialidad') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','NumOperacion') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','Serie') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','Folio') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','FormaPago') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.PagosCFDI','Estatus') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            using var rd = cmd.ExecuteReader();
            rd.Read();
            // The ordinals must follow the positional order of the Esquema constructor. Adding a
            // CASE column means adding its bool at the same position here and in the record.
            return new Esquema(
                rd.GetInt32(0) == 1,
                rd.GetInt32(1) == 1,
                rd.GetInt32(2) == 1,
                rd.GetInt32(3) == 1,
                rd.GetInt32(4) == 1,
                rd.GetInt32(5) == 1,
                rd.GetInt32(6) == 1,
                rd.GetInt32(7) == 1,
                rd.GetInt32(8) == 1,
                rd.GetInt32(9) == 1,
                rd.GetInt32(10) == 1,
                rd.GetInt32(11) == 1);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Consulta 1 — cuánto lleva amparado UNA factura: (0) Pagado, (1) parcialidades.
        //
        // Dos generaciones de línea, las mismas que <see cref="Aplicaciones"/> junta: una factura lo mismo
        // está amparada por una línea con detalle que por una sin él.
        //
        // <paramref name="soloAnterioresA"/> limita a lo que amparan los complementos ANTERIORES
        // (Id menor que <c>@IdPagoCFDI</c>).
        // ─────────────────────────────────────────────────────────────────────────
        internal static string AmparadoDeUnaFactura(Esquema e, bool soloAnterioresA) {
            if (!e.Complementos)
                return "SELECT CAST(0 AS DECIMAL(18,2)) AS Pagado, 0 AS Parcialidades";
            string vigente = IxriZo.Core.Fiscal.ComplementoVigente.CondicionSql("p", e.Cancelada);
            // With soloAnterioresA the caller must also bind @IdPagoCFDI, not only @IdFactura. The
            // comparison is strict, so the complement itself is excluded.
            string anteriores = soloAnterioresA ? " AND p.IdPagoCFDI < @IdPagoCFDI" : string.Empty;
            // UNION ALL rather than UNION, because two lines with the same amount are separate
            // payments. UNION would merge them and undercount.
            string lineasDetalle = e.Detalle
                ? $@"
    SELECT CONVERT(DECIMAL(18,2), ISNULL(d.Monto, 0)) AS Monto
      FROM dbo.PagosCFDIDetalle d
      INNER JOIN dbo.PagosCFDI p ON p.IdPagoCFDI = d.IdPagoCFDI
     WHERE d.IdFactura = @IdFactura AND {vigente}{anteriores}
    UNION ALL"
                : string.Empty;
            // When detail lines exist, the header's own IdFactura/Monto line is dropped for any
            // complement that has detail rows. Without this NOT EXISTS, a complement captured in
            // both generations would be counted twice in Pagado and in Parcialidades.
            string antiguaExcluida = e.Detalle
                ? " AND NOT EXISTS (SELECT 1 FROM dbo.PagosCFDIDetalle d2 WHERE d2.IdPagoCFDI = p.IdPagoCFDI)"
                : string.Empty;
            // When no line matches, SUM gives NULL and ISNULL turns it into 0, while COUNT(*)
            // gives 0. For example, two detail lines of 100.00 and 50.00 give Pagado 150.00 and
            // Parcialidades 2.
            return $@"
SELECT ISNULL(SUM(x.Monto), 0) AS Pagado, COUNT(*) AS Parcialidades
  FROM ({lineasDetalle}
    SELECT CONVERT(DECIMAL(18,2), ISNULL(p.Monto, 0)) AS Monto
      FROM dbo.PagosCFDI p
     WHERE p.IdFactura = @IdFactura AND {vigente}{anteriores}{antiguaExcluida}
  ) AS x";
        }

        /// <summary>
        /// El mismo SQL como ESCALAR CORRELACIONADO, para una consulta de fila-por-factura.
        ///
        /// <paramref name="aliasFactura"/> es el alias de la tabla externa, que debe traer <c>IdFactura</c>.
        /// </summary>
        internal static string PagadoExpr(Esquema e, string aliasFactura) =>
            Escalar(e, aliasFactura, "ISNULL(SUM(x.Monto), 0)", "CAST(0 AS DECIMAL(18,2))");

        /// <summary>La misma subconsulta, contando las parcialidades.</summary>
        internal static string ParcialidadesExpr(Esquema e, string aliasFactura) =>
            Escalar(e, aliasFactura, "COUNT(*)", "0");

        /// <summary>
        /// aliasFactura is spliced verbatim into the SQL text. It must be an alias of the outer
        /// query that exposes IdFactura.
        /// </summary>
        private static string Escalar(Esquema e, string aliasFactura, string agregado, string sinTabla) {
            if (!e.Complementos)
                return sinTabla;
            string a = aliasFactura;
            string vigente = IxriZo.Core.Fiscal.ComplementoVigente.CondicionSql("pa", e.Cancelada);
            string lineasDetalle = e.Detalle
                ? $@"SELECT CONVERT(DECIMAL(18,2), ISNULL(da.Monto, 0)) AS Monto
                       FROM dbo.PagosCFDIDetalle da
                       INNER JOIN dbo.PagosCFDI pa ON pa.IdPagoCFDI = da.IdPagoCFDI
                      WHERE da.IdFactura = {a}.IdFactura AND {vigente}
                     UNION ALL "
                : string.Empty;
            // Same rule against double counting as in AmparadoDeUnaFactura. The alias db keeps it
            // apart from da/pa inside the correlated subquery.
            string antiguaExcluida = e.Detalle
                ? " AND NOT EXISTS (SELECT 1 FROM dbo.PagosCFDIDetalle db WHERE db.IdPagoCFDI = pa.IdPagoCFDI)"
                : string.Empty;
            return $@"(SELECT {agregado} FROM ({lineasDetalle}SELECT CONVERT(DECIMAL(18,2), ISNULL(pa.Monto, 0)) AS Monto
                       FROM dbo.PagosCFDI pa
                      WHERE pa.IdFactura = {a}.IdFactura AND {vigente}{antiguaExcluida}) AS x)";
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Consulta 2 — las APLICACIONES de un complemento: una fila por factura que ampara.
        //
        // <paramref name="subconsultaIdFacturas"/> es la subconsulta de las facturas que se miran.
        // ─────────────────────────────────────────────────────────────────────────
        internal static string Aplicaciones(Esquema e, string subconsultaIdFacturas) =>
            AplicacionesDe(e, subconsultaIdFacturas, soloTimbrados: true);

        /// <summary>
        /// Todos los complementos de una factura, timbrados o no, más el ESTATUS del complemento: una
        /// aplicación pagada, cancelada y en cancelación no son lo mismo.
        /// </summary>
        internal static string TodosDeUnaFactura(Esquema e) =>
            AplicacionesDe(e, "SELECT @IdFactura", soloTimbrados: false);

        private static string AplicacionesDe(Esquema e, string subconsultaIdFacturas, bool soloTimbrados) {
            if (!e.Complementos)
                return string.Empty;
            // Con soloTimbrados se filtra a los complementos timbrados; sin él se agrega la columna Estatus.
            string timbrado = soloTimbrados ? IxriZo.Core.Fiscal.ComplementoVigente.CondicionTimbradoSql("p") + " AND " : string.Empty;
            // Both branches of the UNION ALL receive the same suffix, so they always have the same
            // column count. Estatus only exists when soloTimbrados is false.
            string estatus = soloTimbrados ? string.Empty
                : e.Estatus ? ", LTRIM(RTRIM(ISNULL(p.Estatus, N''))) AS Estatus" : ", CONVERT(NVARCHAR(60), N'') AS Estatus";
            string docBase = e.Folio ? "LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(40), p.Folio), N'')))" : "CONVERT(NVARCHAR(40), p.IdPagoCFDI)";
            // Serie "A" with folio "123" gives "A123", and Serie "A" with folio "A123" stays
            // "A123". An empty or blank Serie leaves the folio unchanged.
            string documento = e.Serie
                // El folio puede traer ya la serie adelante; sólo se antepone cuando no la trae.
                ? $@"CASE WHEN LTRIM(RTRIM(ISNULL(p.Serie, N''))) <> N''
                          AND LEFT({docBase}, LEN(LTRIM(RTRIM(p.Serie)))) <> LTRIM(RTRIM(p.Serie))
                         THEN LTRIM(RTRIM(p.Serie)) + {docBase} ELSE {docBase} END"
                : docBase;
            // Las columnas que el esquema no trae salen con su valor neutro, con el mismo tipo en las dos
            // ramas de la unión.
            string estaCancelado = e.Cancelada ? "CONVERT(BIT, ISNULL(p.Cancelada, 0))" : "CONVERT(BIT, 0)";
            string cuandoSeCancelo = e.FechaCancelacion ? "p.FechaCancelacion" : "CAST(NULL AS DATETIME)";
            string enCancelacionSat = e.EstatusCancelacion
                ? $"CONVERT(BIT, CASE WHEN LTRIM(RTRIM(ISNULL(p.EstatusCancelacion, N''))) = N'{CancelacionComplementoPlanEnProceso}' THEN 1 ELSE 0 END)"
                : "CONVERT(BIT, 0)";
            string formaPagoP = e.FormaPago ? "LTRIM(RTRIM(ISNULL(p.FormaPago, N'')))" : "N''";
            string operacionP = e.NumOperacion ? "LTRIM(RTRIM(ISNULL(p.NumOperacion, N'')))" : "N''";
            string detalle = string.Empty;
            string antiguaExcluida;
            if (e.Detalle) {
                // LEFT JOIN keeps detail lines with no matching PagosCFDIPago row. The COALESCE
                // calls below then fall back to the header's date, payment form and operation
                // number.
                string join = e.TablaPagos ? " LEFT JOIN dbo.PagosCFDIPago pg ON pg.IdPagoCFDIPago = d.IdPagoCFDIPago" : string.Empty;
                string fechaLinea = e.TablaPagos ? "COALESCE(pg.FechaPago, p.FechaPago)" : "p.FechaPago";
                // NULLIF turns a blank line value into NULL, so a blank line value also falls back
                // to the header value, not only a missing one.
                string formaLinea = e.TablaPagos ? $"COALESCE(NULLIF(LTRIM(RTRIM(pg.FormaPago)), N''), {formaPagoP})" : formaPagoP;
                string operacionLinea = e.TablaPagos ? $"COALESCE(NULLIF(LTRIM(RTRIM(pg.NumOperacion)), N''), {operacionP})" : operacionP;
                // The old-style branch has no per-line installment, so both branches send NULL as
                // INT when the column is absent.
                string parcialidadLinea = e.Parcialidad ? "d.NumParcialidad" : "CAST(NULL AS INT)";
                detalle = $@"
SELECT d.IdFactura, p.IdPagoCFDI, {documento} AS Documento, {fechaLinea} AS FechaPago, {formaLinea} AS FormaPago,
       {operacionLinea} AS Referencia, {parcialidadLinea} AS Parcialidad, CONVERT(DECIMAL(18,2), ISNULL(d.Monto, 0)) AS Importe,
       ISNULL(p.UUID, N'') AS Uuid, {estaCancelado} AS Cancelada, {cuandoSeCancelo} AS FechaCancelacion, {enCancelacionSat} AS EnProceso{estatus}
  FROM dbo.PagosCFDIDetalle d
 INNER JOIN dbo.PagosCFDI p ON p.IdPagoCFDI = d.IdPagoCFDI{join}
 WHERE {timbrado}d.IdFactura IN ({subconsultaIdFacturas})
UNION ALL";
            }

            // The same exclusion as in the sums, so an old-style line never shows up next to the
            // detail lines of the same complement.
            antiguaExcluida = e.Detalle ? " AND NOT EXISTS (SELECT 1 FROM dbo.PagosCFDIDetalle d2 WHERE d2.IdPagoCFDI = p.IdPagoCFDI)" : string.Empty;
            return $@"{detalle}
SELECT p.IdFactura, p.IdPagoCFDI, {documento} AS Documento, p.FechaPago AS FechaPago, {formaPagoP} AS FormaPago,
       {operacionP} AS Referencia, CAST(NULL AS INT) AS Parcialidad, CONVERT(DECIMAL(18,2), ISNULL(p.Monto, 0)) AS Importe,
       ISNULL(p.UUID, N'') AS Uuid, {estaCancelado} AS Cancelada, {cuandoSeCancelo} AS FechaCancelacion, {enCancelacionSat} AS EnProceso{estatus}
  FROM dbo.PagosCFDI p
 WHERE {timbrado}p.IdFactura IN ({subconsultaIdFacturas}){antiguaExcluida}";
        }

        // ─────────────────────────────────────────────────────────────────────────
        // El BUSCADOR: un complemento se halla por el UUID que ampara y por su folio.
        // ─────────────────────────────────────────────────────────────────────────
        internal static string BuscarEnComplementos(Esquema e, string aliasFactura, string paramBuscar, string paramBuscarFolio) {
            string CondAmpara(string p) {
                string folio = e.Folio ? $"ISNULL(CONVERT(NVARCHAR(40), {p}.Folio), N'')" : "N''";
                string serie = e.Serie ? $"ISNULL({p}.Serie, N'')" : "N''";
                // The haystack is Serie concatenated with Folio, with hyphens and spaces removed.
                // For example, Serie "A-" and Folio 12 are searched as "A12", so paramBuscarFolio
                // only matches text in that compacted form. UUID is searched as stored.
                return $"(CHARINDEX({paramBuscar}, ISNULL({p}.UUID, N'')) > 0" +
                       $" OR CHARINDEX({paramBuscarFolio}, REPLACE(REPLACE(CONCAT({serie}, {folio}), N'-', N''), N' ', N'')) > 0)";
            }
            // Callers get null, not an empty condition, when no complements table exists, and must
            // leave the filter out.
            if (!e.Complementos)
                return null;          // sin esquema no hay donde buscar — y el buscador NO se cae por eso.

            string perAntiguo = $"EXISTS (SELECT 1 FROM dbo.PagosCFDI pbq WHERE pbq.IdFactura = {aliasFactura}.IdFactura AND {CondAmpara("pbq")})";
            if (!e.Detalle)
                return perAntiguo;
            // A match is looked for on both generations. Either the header names the invoice, or a
            // detail line of a matching complement does.
            return $"({perAntiguo} OR EXISTS (SELECT 1 FROM dbo.PagosCFDIDetalle dbq INNER JOIN dbo.PagosCFDI pbd ON pbd.IdPagoCFDI = dbq.IdPagoCFDI" +
                   $" WHERE dbq.IdFactura = {aliasFactura}.IdFactura AND {CondAmpara("pbd")}))";
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Las facturas que un complemento enumera en su PDF.
        //
        // Con detalle, la relación vive en las líneas de <c>PagosCFDIDetalle</c>; el antiguo la guarda en su
        // misma tabla. Se toman las facturas de AMBOS lados.
        // ─────────────────────────────────────────────────────────────────────────
        internal static string IdsFacturasDelComplemento(Esquema e, string aliasPago) =>
            IdsFacturasDelComplemento(e.Detalle, aliasPago);

        internal static string IdsFacturasDelComplemento(bool hayDetalle, string aliasPago) =>
            hayDetalle
                ? $"SELECT dfc.IdFactura FROM dbo.PagosCFDIDetalle dfc WHERE dfc.IdPagoCFDI = {aliasPago}.IdPagoCFDI UNION SELECT {aliasPago}.IdFactura"
                : $"SELECT {aliasPago}.IdFactura";

        /// <summary>
        /// <paramref name="facturasUuid"/> pide también la lista de los UUID de cada factura nombrada.
        ///
        /// <paramref name="documentoFactura"/> arma, a partir del alias de <c>Facturas</c>, la expresión del
        /// documento con que se nombra cada factura.
        /// </summary>
        internal static string AplicarFacturasDelComplemento(Esquema e, string aliasPago, string aliasApply,
            System.Func<string, string> documentoFactura, bool facturasUuid) =>
            AplicarFacturasDelComplemento(e.Detalle, aliasPago, aliasApply, documentoFactura, facturasUuid);

        internal static string AplicarFacturasDelComplemento(bool hayDetalle, string aliasPago, string aliasApply,
            System.Func<string, string> documentoFactura, bool facturasUuid) {
            // When facturasUuid is false, every Uuid is blank. NULLIF below then makes Uuids NULL,
            // because STRING_AGG skips NULL inputs.
            string uuid = facturasUuid ? "ISNULL(LTRIM(RTRIM(fcx.UUID)), N'')" : "N''";
            // OUTER APPLY always returns one row per payment, even when it names no invoice. In
            // that case NFacturas is 0 and Facturas and Uuids are NULL. DISTINCT removes repeated
            // invoices, and converting to NVARCHAR(MAX) keeps STRING_AGG from being limited to a
            // non-MAX result length. Ordering by Documento and then IdFactura makes the list
            // deterministic when documents repeat.
            return $@"
 OUTER APPLY (SELECT COUNT(*) AS NFacturas,
                     STRING_AGG(CONVERT(NVARCHAR(MAX), yfc.Documento), N', ') WITHIN GROUP (ORDER BY yfc.Documento, yfc.IdFactura) AS Facturas,
                     STRING_AGG(CONVERT(NVARCHAR(MAX), NULLIF(yfc.Uuid, N'')), N', ') WITHIN GROUP (ORDER BY yfc.Documento, yfc.IdFactura) AS Uuids
                FROM (SELECT DISTINCT fcx.IdFactura, {documentoFactura("fcx")} AS Documento, {uuid} AS Uuid
                        FROM dbo.Facturas fcx
                       WHERE fcx.IdFactura IN ({IdsFacturasDelComplemento(hayDetalle, aliasPago)})) yfc) {aliasApply}";
        }

        /// <summary>Qué columnas hay — y lo que cada una cambia en el SQL de arriba: una columna que no está se SUSTITUYE por su valor neutro.</summary>
        internal readonly record struct Esquema(
            bool Complementos,
            bool Detalle,
            bool Cancelada,
            bool FechaCancelacion,
            bool EstatusCancelacion,
            bool TablaPagos,
            bool Parcialidad,
            bool NumOperacion,
            bool Serie,
            bool Folio,
            bool FormaPago,
            // El Estatus del complemento; donde la columna no existe, la consulta lo manda en blanco.
            bool Estatus = false);
    }
}
