/*
 * Builds the accounts-payable SQL for suppliers that covers both purchases and credit expenses,
 * and runs three reports: the payable-documents list, the due-date agenda and the aging by
 * supplier. SondearGastos probes the schema, so the expense fragments for balance and due date
 * only name columns the base has. When the expense columns are missing, the expense half is
 * dropped and only purchases are reported. Each report opens its own connection inside Task.Run,
 * resolves the CandadoCxP clauses, writes the purchase SELECT and appends expenses with UNION ALL,
 * then maps rows by column position. RevisarTopeGasto and PagadoDelGasto instead run on the
 * caller's connection and transaction.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.CuentasPorPagar;

public sealed partial class CuentasPorPagarService
{
    /// <summary>
    /// Lo que esta base tiene de los gastos a crédito: la tabla con sus columnas, las aplicaciones de
    /// pagos, la cancelación de pagos, las condiciones de pago, las notas de gasto y las retenciones.
    /// </summary>
    internal sealed record SondaGastosCxP(bool Hay, bool Aplicaciones, bool PagoCancelado, bool Condiciones,
                                          bool NotasGasto = false, bool IvaRetenido = false, bool IsrRetenido = false,
                                          bool LocalRetenido = false, bool NotaRetenciones = false);

    /// <summary>
    /// Sondea la forma de Gastos y de sus tablas vecinas en una sola consulta, sobre la misma conexión
    /// (y transacción, si la hay) que la va a usar.
    /// </summary>
    internal static SondaGastosCxP SondearGastos(SqlConnection cnn, SqlTransaction? trx = null)
    {
        // A single row of nine 0/1 flags, in the same order as the record's parameters. OBJECT_ID
        // and COL_LENGTH return NULL for an absent object or column, so an older schema yields 0
        // instead of an error. Hay needs the table plus all five listed Gastos columns.
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.Gastos','U') IS NOT NULL AND COL_LENGTH('dbo.Gastos','EsCredito') IS NOT NULL
             AND COL_LENGTH('dbo.Gastos','IdProveedor') IS NOT NULL AND COL_LENGTH('dbo.Gastos','Activo') IS NOT NULL
             AND COL_LENGTH('dbo.Gastos','Folio') IS NOT NULL AND COL_LENGTH('dbo.Gastos','Total') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN OBJECT_ID('dbo.PagosProveedoresAplicaciones','U') IS NOT NULL AND OBJECT_ID('dbo.PagosProveedores','U') IS NOT NULL
             AND COL_LENGTH('dbo.PagosProveedoresAplicaciones','TipoDocumento') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Cancelado') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.CondicionesPagoProveedor','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.GastosNotasCredito','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Gastos','IvaRetenido') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Gastos','IsrRetenido') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Gastos','LocalRetenido') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.GastosNotasCredito','IvaRetenido') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        // Read() is not checked because a SELECT with no FROM returns exactly one row.
        using var r = cmd.ExecuteReader(); r.Read();
        // Positions 0 to 8 map to Hay, Aplicaciones, PagoCancelado, Condiciones, NotasGasto,
        // IvaRetenido, IsrRetenido, LocalRetenido and NotaRetenciones, so a new flag needs a new
        // column at the matching position.
        return new SondaGastosCxP(r.GetInt32(0) == 1, r.GetInt32(1) == 1, r.GetInt32(2) == 1, r.GetInt32(3) == 1,
                                  r.GetInt32(4) == 1, r.GetInt32(5) == 1, r.GetInt32(6) == 1, r.GetInt32(7) == 1,
                                  r.GetInt32(8) == 1);
    }

    /// <summary>
    /// Lo que se DEBE del gasto: su total menos la parte retenida, menos lo aplicado por pagos (si la
    /// base tiene aplicaciones) y menos las notas que lo abaten.
    /// </summary>
    internal static string SaldoGastoSql(SondaGastosCxP s)
    {
        // Only the retention columns the probe found enter the expression, and it can be an empty
        // string when none exist.
        string ret = GastoPorPagar.RetencionesSql("g", s.IvaRetenido, s.IsrRetenido, s.LocalRetenido);
        // With payment applications, GastoPorPagar.SaldoSql builds the balance from the total, the
        // retentions and the live applications. Without them, the balance is the total minus
        // retentions, or just ISNULL(g.Total, 0) when the retention text is empty.
        string aPesos = s.Aplicaciones
            ? GastoPorPagar.SaldoSql("g", s.PagoCancelado, ret)
            : (ret.Length == 0 ? "ISNULL(g.Total, 0)" : "(ISNULL(g.Total, 0) - " + ret + ")");
        // Notes are subtracted only when GastosNotasCredito exists. Every fragment refers to alias
        // g, so callers must alias dbo.Gastos as g.
        return aPesos + (s.NotasGasto ? " - " + GastoPorPagar.NotasDeudaSql("g", s.NotaRetenciones) : "");
    }

    /// <summary>Vencimiento de un gasto a crédito: su fecha con el plazo del proveedor, si hay condiciones de pago.</summary>
    internal static string VenceGastoSql(SondaGastosCxP s)
        => VencimientoDocumento.VencimientoCompraSql(null, "g.Fecha", "g.IdProveedor", s.Condiciones);

    /// <summary>
    /// Ninguna ruta de pago acredita más de lo que el gasto a crédito sigue debiendo. Lee el saldo
    /// dentro de la misma transacción y con el gasto bloqueado, así que dos pagos lanzados al mismo
    /// tiempo no pasan los dos contra un saldo que quedó corto.
    /// </summary>
    internal static void RevisarTopeGasto(int idProveedor, int idGasto, decimal importe, SqlConnection cnn, SqlTransaction trx)
    {
        // The probe runs inside the same transaction as the locking read that follows.
        SondaGastosCxP s = SondearGastos(cnn, trx);
        if (!s.Hay)
            throw new PagoProveedorRechazadoException("No se registró el pago: esta base no tiene las columnas del gasto a crédito. Corra Verificar/Reparar tablas.");

        // UPDLOCK with HOLDLOCK keeps the expense row locked until the transaction ends, so a
        // concurrent payment on the same expense waits and then reads the reduced balance. An
        // empty folio falls back to "G-" plus the id.
        using var cmd = new SqlCommand(@"
SELECT ISNULL(g.Activo, 1), ISNULL(g.EsCredito, 0), ISNULL(g.IdProveedor, 0),
       ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)), CAST(" + SaldoGastoSql(s) + @" AS DECIMAL(18,4))
  FROM dbo.Gastos g WITH (UPDLOCK, HOLDLOCK)
 WHERE g.IdGasto = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idGasto);
        using var r = cmd.ExecuteReader();
        // No row means the expense id does not exist when the lock is taken.
        if (!r.Read()) throw new PagoProveedorRechazadoException($"No se registró el pago: el gasto {idGasto} ya no existe.");
        // ISNULL defaults mean a NULL Activo counts as active, a NULL EsCredito as not on credit,
        // and a NULL supplier as 0, which never equals a positive idProveedor.
        TopePagoProveedor.Veredicto v = GastoPorPagar.Evaluar(
            importe, r.GetDecimal(4), Convert.ToBoolean(r.GetValue(0)), Convert.ToBoolean(r.GetValue(1)),
            Convert.ToInt32(r.GetValue(2)) == idProveedor, r.GetString(3));
        // The exception carries the verdict's reason. RegistrarPagoAsync catches it, rolls back
        // and returns it as the message.
        if (!v.Procede) throw new PagoProveedorRechazadoException(v.Motivo);
    }

    /// <summary>Lo aplicado a pesos de este gasto por pagos vivos.</summary>
    internal static decimal PagadoDelGasto(SqlConnection cnn, SqlTransaction? trx, int idGasto)
    {
        // Without the expense columns or the applications tables, nothing can have been applied,
        // so the result is 0.
        SondaGastosCxP s = SondearGastos(cnn, trx);
        if (!s.Hay || !s.Aplicaciones) return 0m;
        using var cmd = new SqlCommand("SELECT CAST(" + GastoPorPagar.PagadoSql("g", s.PagoCancelado)
                                      + @" AS DECIMAL(18,4)) FROM dbo.Gastos g WHERE g.IdGasto = @id", cnn, trx);
        cmd.Parameters.AddWithValue("@id", idGasto);
        // ExecuteScalar returns null when no expense has that id, which also yields 0.
        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
    }

    /// <summary>
    /// Lists purchases with a balance and credit expenses with a balance, filtered by supplier and
    /// due-date range. The SoloVencidos filter is applied in memory after each row is classified.
    /// </summary>
    public Task<List<DocumentoPorPagar>> ObtenerDocumentosPorPagarAsync(FiltroCxP filtro, CandadoCxP candado) =>
        Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            ClausulasCxP cl = candado.Resolver(cnn);
            // vw is a SQL expression for a purchase's due date, reused in the filters and in the
            // selected column.
            string vw = VenceCompra(cnn);
            // Currency and exchange rate are read only when both columns exist; otherwise every
            // purchase is reported as MXN at rate 1.
            bool conTCs = ReporteFiltros.ColExiste(cnn, "Compras", "Moneda")
                       && ReporteFiltros.ColExiste(cnn, "Compras", "TipoCambio");
            string monSel = conTCs ? "CASE WHEN c.Moneda IS NULL THEN N'MXN' ELSE RTRIM(c.Moneda) END" : "N'MXN'";
            // A NULL currency, or a rate that is missing, zero or negative, forces rate 1.
            string tcSel  = conTCs ? "CAST(CASE WHEN c.Moneda IS NULL OR ISNULL(c.TipoCambio, 0) <= 0 THEN 1 ELSE c.TipoCambio END AS DECIMAL(18,6))"
                                   : "CAST(1 AS DECIMAL(18,6))";
            // The UUID is trimmed, and a blank value becomes an empty string.
            string uuidSel = ReporteFiltros.ColExiste(cnn, "Compras", "UUID_CFDI") ? "ISNULL(NULLIF(LTRIM(RTRIM(c.UUID_CFDI)), N''), N'')" : "N''";

            // Las compras vivas con saldo salen de acá; los gastos a crédito se pegan debajo con
            // UNION ALL, para que el proveedor con gastos a crédito también aparezca en la lista.
            var whereC = new StringBuilder(@"
                    WHERE ISNULL(c.Cancelada,0) = 0
                      AND ISNULL(c.SaldoPendiente, c.Total) > 0
                      AND c.IdProveedor IS NOT NULL");
            // Each optional filter adds a placeholder here, and its parameter is added further
            // down under the same HasValue check.
            if (filtro.IdProveedor.HasValue) whereC.Append(" AND c.IdProveedor = @idProv");
            if (filtro.VenceDesde.HasValue)  whereC.Append($" AND {vw} >= @vdesde");
            // The upper bound is exclusive on the next day, so the whole VenceHasta day is
            // included: VenceHasta on the 10th keeps due dates before the 11th.
            if (filtro.VenceHasta.HasValue)  whereC.Append($" AND {vw} < DATEADD(DAY, 1, @vhasta)");
            // The lock clause is appended as is after the filters.
            whereC.Append(cl.Compras);

            SondaGastosCxP sg = SondearGastos(cnn);
            string uniGastos = "";
            // When Hay is false, uniGastos stays empty and only purchases are returned.
            if (sg.Hay)
            {
                string vwGasto = VenceGastoSql(sg);
                string saldoGasto = SaldoGastoSql(sg);
                string ret = GastoPorPagar.RetencionesSql("g", sg.IvaRetenido, sg.IsrRetenido, sg.LocalRetenido);
                // Expenses are listed only above 0.005, half a centavo, so rounding leftovers do
                // not show. Purchases use > 0 instead.
                var wg = new StringBuilder("\r\n                    WHERE " + GastoPorPagar.VivoSql("g")
                                         + "\r\n                      AND g.IdProveedor IS NOT NULL"
                                         + $"\r\n                      AND {saldoGasto} > 0.005");
                if (filtro.IdProveedor.HasValue) wg.Append(" AND g.IdProveedor = @idProv");
                if (filtro.VenceDesde.HasValue)  wg.Append($" AND {vwGasto} >= @vdesde");
                if (filtro.VenceHasta.HasValue)  wg.Append($" AND {vwGasto} < DATEADD(DAY, 1, @vhasta)");
                wg.Append(cl.Gastos);

                // El saldo del gasto se calcula al momento con lo aplicado por pagos y notas.
                uniGastos = $@"
                    UNION ALL
                    SELECT
                        g.IdGasto,
                        'GASTO',
                        g.IdProveedor,
                        ISNULL(p.Nombre,''),
                        ISNULL(p.RFC,''),
                        ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)),
                        CAST(g.Fecha AS DATE),
                        {vwGasto},
                        -- El importe del documento es lo que se le debe al proveedor: el gasto menos sus retenciones (F9-3).
                        CAST(ISNULL(g.Total,0){(ret.Length > 0 ? " - " + ret : "")} AS DECIMAL(18,4)),
                        CAST({saldoGasto} AS DECIMAL(18,4)),
                        CAST({HorarioSistema.SqlAhora()} AS DATE),
                        'MXN',
                        CAST(1 AS DECIMAL(18,6)),
                        {(ReporteFiltros.ColExiste(cnn, "Gastos", "Uuid") ? "ISNULL(NULLIF(LTRIM(RTRIM(g.Uuid)), N''), N'')" : "N''")}
                    FROM dbo.Gastos g
                    LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
                    {wg}";
            }

            // The ORDER BY sorts the combined rows by due date, then by document date.
            string sql = $@"
                    SELECT
                        c.IdCompra,
                        'COMPRA'            AS TipoDoc,
                        c.IdProveedor,
                        ISNULL(p.Nombre,'') AS NombreProveedor,
                        ISNULL(p.RFC,'')    AS RFC,
                        ISNULL(c.Folio,'')  AS Folio,
                        CAST(c.Fecha AS DATE) AS Fecha,
                        {vw} AS FechaVencimiento,
                        ISNULL(c.Total,0)   AS Total,
                        ISNULL(c.SaldoPendiente, c.Total) AS SaldoPendiente,
                        CAST({HorarioSistema.SqlAhora()} AS DATE) AS Hoy,
                        {monSel}         AS Moneda,
                        {tcSel}             AS TipoCambio,
                        {uuidSel}        AS UUID
                    FROM dbo.Compras c
                    LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                    {whereC}{uniGastos}
                    ORDER BY FechaVencimiento, Fecha";

            using var cmd = new SqlCommand(sql, cnn);
            if (filtro.IdProveedor.HasValue) cmd.Parameters.AddWithValue("@idProv", filtro.IdProveedor.Value);
            // Both dates are sent as SqlDbType.Date with the time dropped.
            if (filtro.VenceDesde.HasValue)  cmd.Parameters.Add("@vdesde", System.Data.SqlDbType.Date).Value = filtro.VenceDesde.Value.Date;
            if (filtro.VenceHasta.HasValue)  cmd.Parameters.Add("@vhasta", System.Data.SqlDbType.Date).Value = filtro.VenceHasta.Value.Date;
            var lista = new List<DocumentoPorPagar>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Column 7 can be NULL, for example a purchase with no due date and no term. The
                // helpers below take the nullable value.
                DateTime? venc = r.IsDBNull(7) ? null : r.GetDateTime(7);
                // Hoy comes from the server clock through SqlAhora, so every row is classified
                // against the same date.
                DateTime hoy = r.GetDateTime(10);
                // La misma clasificación de vencimiento que el resto de las listas (VencimientoDocumento en Core).
                bool vencido = VencimientoDocumento.EsVencido(venc, hoy);
                // SoloVencidos is filtered here, after the query, using the same classification
                // stored in EsVencido.
                if (filtro.SoloVencidos && !vencido) continue;
                lista.Add(new DocumentoPorPagar
                {
                    IdDocumento      = r.GetInt32(0),
                    TipoDoc          = r.GetString(1),
                    IdProveedor      = r.GetInt32(2),
                    NombreProveedor  = r.GetString(3),
                    RFC              = r.GetString(4),
                    Folio            = r.GetString(5),
                    Fecha            = r.GetDateTime(6),
                    FechaVencimiento = venc,
                    Total            = r.GetDecimal(8),
                    SaldoPendiente   = r.GetDecimal(9),
                    EsVencido        = vencido,
                    DiasRestantes    = VencimientoDocumento.DiasRestantes(venc, hoy) ?? 0,
                    Estado           = VencimientoDocumento.Texto(venc, hoy),
                    Hoy              = hoy,
                    Moneda           = MonedaProveedor.Normalizar(r.GetString(11)),
                    TipoCambio       = r.GetDecimal(12),
                    UUID             = r.IsDBNull(13) ? "" : r.GetString(13)
                });
            }
            return lista;
        });

    /// <summary>
    /// Lists documents due within diasHorizonte days from today. Documents already overdue are
    /// included because there is no lower bound, and documents with no due date are left out.
    /// </summary>
    public async Task<List<ProximoVencimiento>> ObtenerProximosVencimientosAsync(
        CandadoCxP candado, int diasHorizonte = 30, int? idProveedor = null)
    {
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            ClausulasCxP cl = candado.Resolver(cnn);
            string vw = VenceCompra(cnn);
            var whereExtra = idProveedor.HasValue ? "AND c.IdProveedor = @idProv" : "";

            // The bound is before today plus diasHorizonte + 1 days. With 30 days and today on the
            // 1st, due dates through the 31st qualify. GastosProximos appends the expense half
            // after the supplier filter and the lock clause.
            string sql = $@"
                    SELECT
                        c.IdCompra,
                        'COMPRA' AS TipoDoc,
                        c.IdProveedor,
                        ISNULL(p.Nombre,'') AS Proveedor,
                        ISNULL(c.Folio,'')  AS Folio,
                        CAST(c.Fecha AS DATE) AS Fecha,
                        {vw} AS FechaVencimiento,
                        ISNULL(c.SaldoPendiente, c.Total) AS SaldoPendiente,
                        CAST({HorarioSistema.SqlAhora()} AS DATE) AS Hoy
                    FROM dbo.Compras c
                    LEFT JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                    WHERE ISNULL(c.Cancelada,0) = 0
                      AND ISNULL(c.SaldoPendiente, c.Total) > 0
                      AND c.IdProveedor IS NOT NULL
                      AND {vw} IS NOT NULL
                      AND {vw} < DATEADD(DAY, @dias + 1, CAST({HorarioSistema.SqlAhora()} AS DATE))
                      {whereExtra}{cl.Compras}{GastosProximos(cnn, cl, idProveedor.HasValue)}
                    ORDER BY FechaVencimiento";

            using var cmd = new SqlCommand(sql, cnn);
            // @dias is always added because both halves of the union use it.
            cmd.Parameters.AddWithValue("@dias", diasHorizonte);
            // @idProv is needed only when idProveedor is set, and then both halves reference it.
            if (idProveedor.HasValue) cmd.Parameters.AddWithValue("@idProv", idProveedor.Value);
            var lista = new List<ProximoVencimiento>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Both halves exclude NULL due dates, so column 6 is read without a null check.
                DateTime vence = r.GetDateTime(6);
                DateTime hoy = r.GetDateTime(8);
                // La misma clasificación que el estado de cuenta y la lista de pagos.
                var sit = VencimientoDocumento.Clasificar(vence, hoy, diasHorizonte);
                lista.Add(new ProximoVencimiento
                {
                    IdDocumento      = r.GetInt32(0),
                    TipoDoc          = r.GetString(1),
                    IdProveedor      = r.GetInt32(2),
                    NombreProveedor  = r.GetString(3),
                    Folio            = r.GetString(4),
                    Fecha            = r.GetDateTime(5),
                    FechaVencimiento = vence,
                    SaldoPendiente   = r.GetDecimal(7),
                    DiasRestantes    = VencimientoDocumento.DiasRestantes(vence, hoy) ?? 0,
                    EsVencido        = sit == SituacionVencimiento.Vencido,
                    EsUrgente        = VencimientoDocumento.EsUrgente(vence, hoy),
                    Situacion        = VencimientoDocumento.Texto(vence, hoy),
                    Hoy              = hoy
                });
            }
            return lista;
        });
    }

    /// <summary>
    /// El mismo SELECT de los gastos a crédito que <see cref="ObtenerDocumentosPorPagarAsync"/> pega
    /// debajo del de compras: la agenda de vencimientos tiene que ver lo mismo que la lista de pagos,
    /// y la guarda de vencimiento es la misma que en compras.
    /// </summary>
    private static string GastosProximos(SqlConnection cnn, ClausulasCxP cl, bool porProveedor)
    {
        // Probes again on the same connection and returns an empty string when the base lacks the
        // expense columns.
        SondaGastosCxP sg = SondearGastos(cnn);
        if (!sg.Hay) return "";
        string vw = VenceGastoSql(sg);
        string saldo = SaldoGastoSql(sg);
        // Its nine columns must line up with the purchase SELECT it is appended to. It relies on
        // that query's @dias parameter and, when porProveedor is true, on @idProv.
        return $@"
                    UNION ALL
                    SELECT g.IdGasto, 'GASTO', g.IdProveedor, ISNULL(p.Nombre,''),
                           ISNULL(NULLIF(g.Folio, N''), CONCAT(N'G-', g.IdGasto)), CAST(g.Fecha AS DATE), {vw},
                           CAST({saldo} AS DECIMAL(18,4)), CAST({HorarioSistema.SqlAhora()} AS DATE)
                    FROM dbo.Gastos g
                    LEFT JOIN dbo.Proveedores p ON p.IdProveedor = g.IdProveedor
                    WHERE {GastoPorPagar.VivoSql("g")} AND g.IdProveedor IS NOT NULL AND {saldo} > 0.005
                      AND {vw} IS NOT NULL
                      AND {vw} < DATEADD(DAY, @dias + 1, CAST({HorarioSistema.SqlAhora()} AS DATE))
                      {(porProveedor ? "AND g.IdProveedor = @idProv" : "")}{cl.Gastos}";
    }

    /// <summary>
    /// Sums each supplier's open balance into aging buckets, combining purchases and credit
    /// expenses.
    /// </summary>
    public Task<List<AntiguedadSaldosProveedor>> ObtenerAntiguedadSaldosAsync(FiltroCxP filtro, CandadoCxP candado) =>
        Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            ClausulasCxP cl = candado.Resolver(cnn);
            // Antigüedad por proveedor agrupada en buckets 0-30, 31-60, 61-90, 90+. El bucket va por
            // FECHA DE VENCIMIENTO (lo pactado) y no por la fecha del documento: una compra a 30 días
            // se hace vieja cuando vence, no cuando se captura.
            string filtroCompras = (filtro.IdProveedor.HasValue ? "AND c.IdProveedor = @idProv" : "") + cl.Compras;
            string venceSql = VenceCompra(cnn);
            // The purchase balance comes from VencimientoDocumento.SaldoCompraSql rather than
            // ISNULL(SaldoPendiente, Total).
            string saldoSql = VencimientoDocumento.SaldoCompraSql("c");

            // Age is DATEDIFF(DAY, Vence, @corte). A value of zero or less, or a NULL Vence, goes
            // to Corriente; a NULL Vence falls only there because DATEDIFF is NULL. Example: due
            // on the 1st of a month and cut on the 15th of the next gives about 45 days, so the
            // row lands in Dias31_60. The derived table d unions three columns from purchases and
            // from GastosAntiguedad. Suppliers are sorted by total balance, largest first.
            var sql = $@"
                    SELECT
                        d.IdProveedor,
                        ISNULL(p.Nombre,'') AS Proveedor,
                        ISNULL(p.RFC,'')    AS RFC,
                        SUM(CASE WHEN v.Vence IS NULL OR DATEDIFF(DAY, v.Vence, @corte) <= 0
                                 THEN d.Saldo ELSE 0 END) AS Corriente,
                        SUM(CASE WHEN DATEDIFF(DAY, v.Vence, @corte) BETWEEN 1  AND 30
                                 THEN d.Saldo ELSE 0 END) AS Dias1_30,
                        SUM(CASE WHEN DATEDIFF(DAY, v.Vence, @corte) BETWEEN 31 AND 60
                                 THEN d.Saldo ELSE 0 END) AS Dias31_60,
                        SUM(CASE WHEN DATEDIFF(DAY, v.Vence, @corte) BETWEEN 61 AND 90
                                 THEN d.Saldo ELSE 0 END) AS Dias61_90,
                        SUM(CASE WHEN DATEDIFF(DAY, v.Vence, @corte) > 90
                                 THEN d.Saldo ELSE 0 END) AS Mas90
                    FROM (SELECT c.IdProveedor, {saldoSql} AS Saldo, {venceSql} AS Vence
                            FROM dbo.Compras c
                           WHERE ISNULL(c.Cancelada,0) = 0
                             AND {saldoSql} > 0
                             AND c.IdProveedor IS NOT NULL
                             {filtroCompras}{GastosAntiguedad(cnn, cl, filtro.IdProveedor.HasValue)}) d
                    CROSS APPLY (SELECT d.Vence AS Vence) v
                    LEFT JOIN dbo.Proveedores p ON p.IdProveedor = d.IdProveedor
                    GROUP BY d.IdProveedor, p.Nombre, p.RFC
                    ORDER BY SUM(d.Saldo) DESC";
            using var cmd = new SqlCommand(sql, cnn);
            // Age is measured against the cut date with the time dropped, not against today.
            cmd.Parameters.AddWithValue("@corte", filtro.FechaCorte.Date);
            if (filtro.IdProveedor.HasValue) cmd.Parameters.AddWithValue("@idProv", filtro.IdProveedor.Value);
            var lista = new List<AntiguedadSaldosProveedor>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new AntiguedadSaldosProveedor
                {
                    IdProveedor = r.GetInt32(0),
                    Proveedor   = r.GetString(1),
                    RFC         = r.GetString(2),
                    Corriente   = r.GetDecimal(3),
                    Dias1_30    = r.GetDecimal(4),
                    Dias31_60   = r.GetDecimal(5),
                    Dias61_90   = r.GetDecimal(6),
                    Mas90       = r.GetDecimal(7)
                });
            return lista;
        });
}
