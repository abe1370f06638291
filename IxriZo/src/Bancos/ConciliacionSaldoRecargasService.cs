/*
 * Reconciles the top-up balance reported by the provider against the ledger and stores each
 * reconciliation. Leer gathers the inputs without writing anything: the ledger balance of the
 * top-up accounts, purchases with no registered voucher, pending drafts, per-sale and per-period
 * amounts, and provider account counts. It passes the raw top-up rows to
 * ConciliacionSaldoRecargas.Agrupar. Guardar inserts a computed result, LeerGuardada and Historial
 * read results back, and GenerarPreliminar turns the newest conclusive result into a draft voucher
 * and marks it in one transaction. Most readers probe for tables and columns first, so an older
 * schema yields empty or null figures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;

namespace IxriZo.Bancos;

/// <summary>
/// Conciliación del saldo de recargas: compara el saldo que reporta el proveedor con lo asentado en el libro
/// y guarda cada conciliación con su historial.
///
/// La póliza preliminar es opcional y nace SÓLO cuando se pide y la última conciliación concluyó: es un
/// BORRADOR del ajuste del libro al proveedor, que entra a los libros cuando el contador lo aprueba.
/// </summary>
public static class ConciliacionSaldoRecargasService
{
    /// <summary>
    /// User-facing text to show when EsquemaDisponible returns false, because the reconciliation
    /// table is not there yet.
    /// </summary>
    public const string MotivoEsquema =
        "Esta base todavía no tiene dónde guardar las conciliaciones del saldo de recargas: falta aplicarle " +
        "la actualización de la base (V716). Se aplica sola al entrar a Administración con esta versión, o " +
        "con «Verificar/Reparar tablas».";

    /// <summary>
    /// Value of Polizas.Origen that Periodos filters on to find the vouchers of posted sales
    /// periods.
    /// </summary>
    internal const string OrigenPeriodoVentas = "PeriodoVentas";

    /// <summary>
    /// SQL fragment for voucher alias p: its status is Registrada, or null and treated as
    /// Registrada, plus whatever condition PolizaLibroSql.SinContraAsiento builds.
    /// ComprasSinPoliza, LigasDeVentas and Periodos all reuse it, so changing it changes all three.
    /// </summary>
    static readonly string Registrada = "ISNULL(p.Estatus, N'Registrada') = N'Registrada' AND "
        + IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p");

    /// <summary>
    /// Only checks that dbo.ConciliacionesSaldoRecargas exists as a user table. Columns added
    /// later, such as IdPolizaPreliminar, are not checked.
    /// </summary>
    public static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction trx = null)
        => Escalar(cnn, trx, "SELECT CASE WHEN OBJECT_ID(N'dbo.ConciliacionesSaldoRecargas', N'U') IS NULL THEN 0 ELSE 1 END") == 1;

    /// <summary>
    /// Runs the same existence check through SondaEsquema under this class's name, on a connection
    /// that SondaEsquema supplies.
    /// </summary>
    internal static Helpers.ResultadoSonda SondearEsquema() => SondaEsquema.Preguntar(
        nameof(ConciliacionSaldoRecargasService), cnn => EsquemaDisponible(cnn));

    /// <summary>Hora de la base: los datos se escriben y se entienden en su propia zona, no en la del equipo.</summary>
    public static DateTime AhoraBase(SqlConnection cnn, SqlTransaction trx = null)
    {
        // The current time is taken from the database's own clock expression, so it is independent
        // of the workstation's clock and time zone.
        using var cmd = new SqlCommand("SELECT " + Configuracion.HorarioSistema.SqlAhora(), cnn, trx);
        return Convert.ToDateTime(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // --------------------------------------------------------------------- lectura

    /// <summary>
    /// Reúne lo asentado del centro de recargas para compararlo con el saldo del proveedor. Sólo lectura.
    /// </summary>
    public static EntradaConciliacion Leer(SqlConnection cnn, SqlTransaction? trx,
        decimal saldoProveedor, DateTime instante, string? merchantEstaCaja)
    {
        // The account set decides whether there is a ledger to compare against. With no account
        // assigned to the role, no ledger figure is read at all.
        var cuentas = CuentasDelSaldo(cnn, trx);
        // hayLibro requires at least one account plus both voucher tables. When it is false,
        // saldoLibro stays null, the purchase and draft figures are zero, and AgruparRecargas
        // skips the voucher links and periods.
        var hayLibro = cuentas.Count > 0 && Tabla(cnn, trx, "Polizas") && Tabla(cnn, trx, "PolizaPartidas");

        var recargas = AgruparRecargas(cnn, trx, instante, hayLibro);
        // Uses a tuple default so the result has the same shape whether or not the ledger exists.
        var (comprasSinPoliza, importeSinPoliza) = hayLibro ? ComprasSinPoliza(cnn, trx) : (0, 0m);
        decimal? saldoLibro = hayLibro ? SaldoLibro(cnn, trx, cuentas) : null;
        var preliminaresPendientes = hayLibro ? PreliminaresPendientes(cnn, trx, cuentas) : 0m;

        // Provider accounts are counted even without a ledger, because they depend only on
        // configuration.
        var (cuentasProveedor, cuentasIlegibles) = CuentasDelProveedor(cnn, trx, merchantEstaCaja);
        return new EntradaConciliacion(saldoProveedor, saldoLibro, recargas.Grupos,
            comprasSinPoliza, importeSinPoliza, recargas.EnDudaCuantas, recargas.EnDuda, recargas.EnCurso,
            preliminaresPendientes, cuentasProveedor, cuentasIlegibles);
    }

    /// <summary>
    /// La cuenta asignada al rol del saldo de recargas y las que las categorías de tienda tengan con ese mismo rol.
    /// </summary>
    internal static HashSet<string> CuentasDelSaldo(SqlConnection cnn, SqlTransaction? trx)
    {
        // Case-insensitive set: the role account and the category accounts are both trimmed, so
        // the same code written in a different case or with spaces counts once.
        var cuentas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The role map entry SALDO_RECARGAS is used only when present and non-blank.
        if (PolizaPeriodoService.LeerCuentasPorRol(cnn, trx).TryGetValue(
            "SALDO_RECARGAS", out var asignada) && !string.IsNullOrWhiteSpace(asignada))
            cuentas.Add(asignada.Trim());
        // Store categories may also map the same role to their own accounts. The table is
        // optional, so it is probed first.
        if (Tabla(cnn, trx, "CategoriaTiendaCuenta"))
        {
            using var cmd = new SqlCommand(
                "SELECT DISTINCT LTRIM(RTRIM(Codigo)) FROM dbo.CategoriaTiendaCuenta WHERE Rol = @r AND ISNULL(Codigo, N'') <> N''",
                cnn, trx);
            cmd.Parameters.AddWithValue("@r", "SALDO_RECARGAS");
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) cuentas.Add(rd.GetString(0));
        }
        // May be empty. Callers treat an empty set as "no ledger".
        return cuentas;
    }

    /// <summary>
    /// Saldo que el libro le da a las cuentas del saldo: cargos menos abonos de las pólizas registradas.
    /// </summary>
    static decimal SaldoLibro(SqlConnection cnn, SqlTransaction? trx, HashSet<string> cuentas)
    {
        // The command is created with empty text because EnLista must add its parameters to this
        // same command before the SQL that names them is built.
        using var cmd = new SqlCommand("", cnn, trx);
        var lista = EnLista(cmd, "@c", cuentas);
        // Sign is debit minus credit. Only the voucher status is filtered here; it does not use
        // the Registrada fragment. Drafts are excluded because their status is not Registrada.
        cmd.CommandText = @"
SELECT ISNULL(SUM(ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0)), 0)
  FROM dbo.PolizaPartidas d INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE ISNULL(p.Estatus, N'Registrada') = N'Registrada' AND LTRIM(RTRIM(d.Cuenta)) IN (" + lista + ")";
        // ISNULL around the SUM makes an empty set read as 0 instead of DBNull.
        return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Importe (firmado igual que el libro) de las pólizas preliminares que siguen en borrador.
    /// </summary>
    static decimal PreliminaresPendientes(SqlConnection cnn, SqlTransaction? trx, HashSet<string> cuentas)
    {
        using var cmd = new SqlCommand("", cnn, trx);
        var lista = EnLista(cmd, "@c", cuentas);
        // Same debit-minus-credit sign as SaldoLibro, so the two figures can be added or compared
        // directly. Only drafts whose origin is this reconciliation are counted.
        cmd.CommandText = @"
SELECT ISNULL(SUM(ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0)), 0)
  FROM dbo.PolizaPartidas d INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE p.Origen = @o AND p.Estatus = @bor AND LTRIM(RTRIM(d.Cuenta)) IN (" + lista + ")";
        cmd.Parameters.AddWithValue("@o", "ConciliacionSaldoRecargas");
        cmd.Parameters.AddWithValue("@bor", "Borrador");
        return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts non-cancelled provider balance purchases that have no registered Bancos voucher of
    /// origin CompraSaldoRecargas pointing at them by IdDocumento. Returns (0, 0) if the purchases
    /// table is missing.
    /// </summary>
    static (int Cuantas, decimal Importe) ComprasSinPoliza(SqlConnection cnn, SqlTransaction? trx)
    {
        if (!Tabla(cnn, trx, "ComprasSaldoRecargas")) return (0, 0m);
        // The existence test uses the Registrada fragment, so a purchase whose only voucher is a
        // draft or fails that fragment still counts as without voucher.
        using var cmd = new SqlCommand(
            "\r\nSELECT COUNT(*), ISNULL(SUM(x.Importe), 0)\r\n  FROM dbo.ComprasSaldoRecargas x\r\n WHERE x.Cancelado = 0\r\n   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p\r\n                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = x.IdCompraSaldo AND " + Registrada + ")",
            cnn, trx);
        cmd.Parameters.AddWithValue("@m", "Bancos");
        cmd.Parameters.AddWithValue("@o", "CompraSaldoRecargas");
        using var rd = cmd.ExecuteReader();
        // An aggregate always returns one row, so the fallback only covers an unexpected empty
        // reader.
        return rd.Read() ? (rd.GetInt32(0), rd.GetDecimal(1)) : (0, 0m);
    }

    /// <summary>
    /// Reads every top-up row, then enriches the linked sales. Sales that have a registered voucher
    /// are valued from that voucher; the rest are valued from the sale row itself.
    /// </summary>
    static RecargasAgrupadas AgruparRecargas(SqlConnection cnn, SqlTransaction? trx,
        DateTime instante, bool libro)
    {
        // Empty result returned when the top-up table does not exist.
        var sin = new RecargasAgrupadas(Array.Empty<GrupoRecargas>(), 0, 0m, 0);
        if (!Tabla(cnn, trx, "RecargasEmida")) return sin;

        // Each optional column is probed, and a missing one is replaced in the SELECT by a typed
        // NULL or 0. The reader can then use the same ordinals on old and new schemas.
        var colVenta = Columna(cnn, trx, "RecargasEmida", "IdVenta");
        var colPS = Columna(cnn, trx, "RecargasEmida", "EsPagoServicio");
        var colRegistro = Columna(cnn, trx, "RecargasEmida", "FechaRegistro");
        var colActualizacion = Columna(cnn, trx, "RecargasEmida", "FechaActualizacion");

        var todas = new List<RecargaLeida>();
        using (var cmd = new SqlCommand($@"
SELECT r.IdRecargaEmida, {(colVenta ? "r.IdVenta" : "CAST(NULL AS INT)")} AS IdVenta, ISNULL(r.Monto, 0) AS Monto,
       {(colPS ? "CAST(ISNULL(r.EsPagoServicio, 0) AS BIT)" : "CAST(0 AS BIT)")} AS EsPagoServicio, r.Estatus,
       {(colRegistro ? "r.FechaRegistro" : "CAST(NULL AS DATETIME)")} AS FechaRegistro,
       {(colActualizacion ? "r.FechaActualizacion" : "CAST(NULL AS DATETIME)")} AS FechaActualizacion
  FROM dbo.RecargasEmida r", cnn, trx))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
                todas.Add(new RecargaLeida(rd.GetInt32(0), rd.IsDBNull(1) ? null : rd.GetInt32(1),
                    rd.GetDecimal(2), rd.GetBoolean(3), rd.IsDBNull(4) ? null : rd.GetString(4),
                    rd.IsDBNull(5) ? null : rd.GetDateTime(5), rd.IsDBNull(6) ? null : rd.GetDateTime(6)));

        // Only positive sale ids are considered, and duplicates are removed so each sale is
        // queried once.
        var idsVenta = todas.Where(r => r.IdVenta is > 0).Select(r => r.IdVenta!.Value).Distinct().ToList();
        // Las ventas con póliza vigente se miran por lo que su póliza anotó; las demás, por la venta misma.
        var ligas = libro ? LigasDeVentas(cnn, trx, idsVenta) : new Dictionary<int, decimal>();
        // Sales that got an amount from a voucher are not read again from Ventas. With no ledger,
        // every id falls through to Ventas.
        var idsSinLiga = idsVenta.Where(id => !ligas.ContainsKey(id)).ToList();
        var ventas = Ventas(cnn, trx, idsSinLiga);
        // Sales period vouchers are read only when there is a ledger; otherwise an empty list is
        // passed on.
        var periodos = libro ? Periodos(cnn, trx) : new List<PeriodoAsentado>();

        // All matching and classification happens in Agrupar, which also receives the
        // reconciliation instant.
        return ConciliacionSaldoRecargas.Agrupar(todas, ligas, ventas, periodos, instante);
    }

    /// <summary>
    /// Por cada venta con póliza vigente, lo que SUS partidas anotaron de recargas y pagos de servicio, con el
    /// signo del libro (abono menos cargo).
    /// </summary>
    static Dictionary<int, decimal> LigasDeVentas(SqlConnection cnn, SqlTransaction? trx, List<int> ids)
    {
        // Returns an empty map when there are no ids, or when PolizaDocumentos or its Asiento
        // column is missing.
        var ligas = new Dictionary<int, decimal>();
        if (ids.Count == 0 || !Tabla(cnn, trx, "PolizaDocumentos") || !Columna(cnn, trx, "PolizaDocumentos", "Asiento")) return ligas;
        // Ids are inlined in batches of 500. For example, 1,200 ids become three queries of 500,
        // 500 and 200. Only integers formatted with the invariant culture are ever concatenated
        // into the SQL.
        for (var i = 0; i < ids.Count; i += 500)
        {
            var lote = string.Join(",", ids.Skip(i).Take(500).Select(x => x.ToString(CultureInfo.InvariantCulture)));
            using var cmd = new SqlCommand($@"
SELECT pd.IdDocumento, pd.Asiento
  FROM dbo.PolizaDocumentos pd INNER JOIN dbo.Polizas p ON p.IdPoliza = pd.IdPoliza
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND pd.IdDocumento IN ({lote}) AND {Registrada}", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "Venta");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var id = rd.GetInt32(0);
                // Asiento holds the serialized entry lines. ContabilizacionAutomatica.Deserializar
                // rebuilds them, and it receives null when the column is null.
                var partidas = ContabilizacionAutomatica.Deserializar(rd.IsDBNull(1) ? null : rd.GetString(1));
                // Only lines whose concept matches this exact text contribute. Renaming that
                // concept where the lines are produced would make every sale read as 0 here.
                var d = partidas.Where(p => p.Concepto == "Recargas y pagos de servicio entregados (saldo del proveedor)")
                    .Sum(p => p.Abono - p.Cargo);
                // A sale can have several current document rows, so amounts accumulate per id
                // instead of overwriting.
                ligas[id] = (ligas.TryGetValue(id, out var hay) ? hay : 0m) + d;
            }
        }
        return ligas;
    }

    static Dictionary<int, VentaLeida> Ventas(SqlConnection cnn, SqlTransaction? trx, List<int> ids)
    {
        var ventas = new Dictionary<int, VentaLeida>();
        // Returns an empty map when there are no ids or no Ventas table.
        if (ids.Count == 0 || !Tabla(cnn, trx, "Ventas")) return ventas;
        var colCancelada = Columna(cnn, trx, "Ventas", "Cancelada");
        for (var i = 0; i < ids.Count; i += 500)
        {
            var lote = string.Join(",", ids.Skip(i).Take(500).Select(x => x.ToString(CultureInfo.InvariantCulture)));
            // Same 500-id batching as LigasDeVentas. The date is cast to DATE so only the day is
            // kept.
            using var cmd = new SqlCommand($@"
SELECT v.IdVenta, CAST(v.Fecha AS DATE), {(colCancelada ? "CAST(ISNULL(v.Cancelada, 0) AS BIT)" : "CAST(0 AS BIT)")}
  FROM dbo.Ventas v WHERE v.IdVenta IN ({lote})", cnn, trx);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                ventas[rd.GetInt32(0)] = new VentaLeida(rd.IsDBNull(1) ? DateTime.MinValue : rd.GetDateTime(1), rd.GetBoolean(2));
        }
        return ventas;
    }

    /// <summary>
    /// Periodos de ventas asentados, con lo que su PARTIDA de recargas y pagos de servicio asentó y no la
    /// cifra total de la póliza.
    /// </summary>
    static List<PeriodoAsentado> Periodos(SqlConnection cnn, SqlTransaction? trx)
    {
        var periodos = new List<PeriodoAsentado>();
        // For each registered period voucher, the subquery adds credit minus debit over only the
        // lines with the top-up concept, so other lines of the voucher are ignored.
        using var cmd = new SqlCommand(
            "\r\nSELECT p.IdPoliza, p.IdDocumento, CAST(p.Fecha AS DATE),\r\n       ISNULL((SELECT SUM(ISNULL(d.Abono, 0) - ISNULL(d.Cargo, 0)) FROM dbo.PolizaPartidas d\r\n                WHERE d.IdPoliza = p.IdPoliza AND d.Concepto = @concepto), 0)\r\n  FROM dbo.Polizas p\r\n WHERE p.Origen = @o AND " + Registrada, cnn, trx);
        cmd.Parameters.AddWithValue("@o", OrigenPeriodoVentas);
        cmd.Parameters.AddWithValue("@concepto", "Recargas y pagos de servicio entregados (saldo del proveedor)");
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // El IdDocumento del periodo es su día, AAAAMMDD.
            if (rd.IsDBNull(1) || rd.IsDBNull(2)) continue;
            // IdDocumento is read as an object and converted with the invariant culture, so it
            // works whether the column is numeric or text.
            var folio = Convert.ToString(rd.GetValue(1), CultureInfo.InvariantCulture) ?? "";
            // Rows whose document id is not exactly eight digits in year-month-day form are
            // skipped silently, as are rows with a null id or date.
            if (!DateTime.TryParseExact(folio, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dia)) continue;
            periodos.Add(new PeriodoAsentado(rd.GetInt32(0), dia, rd.GetDateTime(2), rd.GetDecimal(3)));
        }
        return periodos;
    }

    /// <summary>
    /// Cuentas por las que se lee el proveedor: el MerchantID de esta caja y los guardados en la configuración,
    /// con cuántos de éstos no se pudieron descifrar.
    /// </summary>
    internal static (int Cuantas, int Ilegibles) CuentasDelProveedor(SqlConnection cnn, SqlTransaction trx,
        string? merchantEstaCaja)
    {
        // Case-insensitive set, so the same merchant id saved in several places counts as one
        // account.
        var cuentas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(merchantEstaCaja)) cuentas.Add(merchantEstaCaja.Trim());
        var ilegibles = 0;
        // Both the scoped and the global configuration tables are searched, each only if it
        // exists, and every row of each is read.
        foreach (var tabla in new[] { "ConfiguracionSistemaScope", "ConfiguracionSistema" })
        {
            if (!Tabla(cnn, trx, tabla)) continue;
            using var cmd = new SqlCommand(
                "SELECT Valor FROM dbo." + tabla + " WHERE Clave = @c AND ISNULL(Valor, N'') <> N''", cnn, trx);
            cmd.Parameters.AddWithValue("@c", "EmidaMerchantId");
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Values are stored protected. Any value that fails to unprotect adds to the
                // unreadable count and is left out of the account set.
                if (!SecretProtector.TryUnprotect(rd.IsDBNull(0) ? "" : rd.GetString(0), out var texto, out _))
                {
                    ilegibles++;
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(texto))
                    cuentas.Add(texto.Trim());
            }
        }
        // Only the number of distinct readable accounts is returned, not the ids themselves.
        return (cuentas.Count, ilegibles);
    }

    // --------------------------------------------------------------------- guardar y leer

    public static int Guardar(SqlConnection cnn, SqlTransaction trx, DateTime instante, string terminalEnmascarada,
        EntradaConciliacion e, ResultadoConciliacion r, int? idUsuario, int? idCaja, int? idTienda)
    {
        // Inserts the result and returns the new id through SCOPE_IDENTITY in the same batch.
        // Voucher columns are left unset here; GenerarPreliminarEnTx fills them later.
        using var cmd = new SqlCommand(@"
INSERT INTO dbo.ConciliacionesSaldoRecargas
    (Fecha, IdUsuario, IdCaja, IdTienda, Terminal, SaldoProveedor, SaldoLibro, SaldoEsperado, Diferencia, AjusteSugerido,
     Concluyente, Conclusion, Detalle)
VALUES (@f, @u, @caja, @t, @term, @prov, @libro, @esp, @dif, @aj, @conc, @texto, @det);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
        cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = instante;
        cmd.Parameters.Add("@u", SqlDbType.Int).Value = (object?)idUsuario ?? DBNull.Value;
        cmd.Parameters.Add("@caja", SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
        cmd.Parameters.Add("@t", SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
        // Terminal is cut to 20 characters and Conclusion to 2000, matching the declared parameter
        // sizes.
        cmd.Parameters.Add("@term", SqlDbType.NVarChar, 20).Value = Recortar(terminalEnmascarada, 20);
        Dinero(cmd, "@prov", e.SaldoProveedor);
        // SaldoLibro can be null when there was no ledger; Dinero stores it as DBNull.
        Dinero(cmd, "@libro", e.SaldoLibro);
        Dinero(cmd, "@esp", r.SaldoEsperado);
        Dinero(cmd, "@dif", r.Diferencia);
        Dinero(cmd, "@aj", r.AjusteSugerido);
        cmd.Parameters.Add("@conc", SqlDbType.Bit).Value = r.Concluyente;
        cmd.Parameters.Add("@texto", SqlDbType.NVarChar, 2000).Value = Recortar(r.Conclusion, 2000);
        // Size -1 declares nvarchar(max), so the serialized lines are not truncated.
        cmd.Parameters.Add("@det", SqlDbType.NVarChar, -1).Value = ConciliacionSaldoRecargas.Serializar(r.Renglones);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// EsLaUltima is computed when the record is read: true when no reconciliation with a higher id
    /// exists.
    /// </summary>
    public sealed record Guardada(int IdConciliacion, DateTime Fecha, decimal SaldoProveedor,
        decimal? Diferencia, decimal AjusteSugerido, bool Concluyente, string Conclusion,
        IReadOnlyList<RenglonConciliacion> Renglones, int? IdPolizaPreliminar, bool EsLaUltima);

    /// <summary>
    /// Convenience overload: opens its own connection, uses no transaction and takes no lock.
    /// </summary>
    public static Guardada? LeerGuardada(int idConciliacion)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return LeerGuardada(cnn, null, idConciliacion, false);
    }

    /// <summary>
    /// With bloquear set, the read of the row takes UPDLOCK and HOLDLOCK. The lock is held until
    /// the caller's transaction ends, so another writer cannot mark the same row meanwhile. Returns
    /// null when the id does not exist.
    /// </summary>
    internal static Guardada? LeerGuardada(SqlConnection cnn, SqlTransaction? trx, int idConciliacion, bool bloquear)
    {
        using var cmd = new SqlCommand(@"
SELECT c.IdConciliacion, c.Fecha, c.SaldoProveedor, c.Diferencia, c.AjusteSugerido, c.Concluyente, ISNULL(c.Conclusion, N''),
       c.Detalle, c.IdPolizaPreliminar,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.ConciliacionesSaldoRecargas n WHERE n.IdConciliacion > c.IdConciliacion) THEN 0 ELSE 1 END
  FROM dbo.ConciliacionesSaldoRecargas c " + (bloquear ? "WITH (UPDLOCK, HOLDLOCK)" : "") + @"
 WHERE c.IdConciliacion = @id", cnn, trx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idConciliacion;
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;
        return new Guardada(
            rd.GetInt32(0), rd.GetDateTime(1), rd.GetDecimal(2),
            rd.IsDBNull(3) ? null : rd.GetDecimal(3), rd.GetDecimal(4), rd.GetBoolean(5), rd.GetString(6),
            ConciliacionSaldoRecargas.Leer(rd.IsDBNull(7) ? null : rd.GetString(7)),
            rd.IsDBNull(8) ? null : rd.GetInt32(8),
            rd.GetInt32(9) == 1);
    }

    /// <summary>Las conciliaciones hechas en un rango de fechas, con quién las hizo y lo que se escribió.</summary>
    public static DataTable Historial(DateTime desde, DateTime hasta)
    {
        // Opens its own connection for the read.
        using var cnn = SqlConnectionFactory.OpenNew();
        return Historial(cnn, null, desde, hasta);
    }

    internal static DataTable Historial(SqlConnection cnn, SqlTransaction? trx, DateTime desde, DateTime hasta)
    {
        // The user name is joined only when the Usuarios table exists; otherwise ConcilioPor is an
        // empty string of the same type.
        var usuarios = Tabla(cnn, trx, "Usuarios");
        using var cmd = new SqlCommand($@"
SELECT c.IdConciliacion AS Numero, c.Fecha, c.SaldoProveedor, c.SaldoLibro, c.SaldoEsperado, c.Diferencia,
       CASE WHEN c.Concluyente = 1 THEN N'Sí' ELSE N'No' END AS Concluyente,
       ISNULL(c.Terminal, N'') AS Terminal, c.IdCaja AS Caja,
       {(usuarios ? "ISNULL(u.Usuario, N'')" : "CAST(N'' AS NVARCHAR(50))")} AS ConcilioPor,
       CASE WHEN c.IdPolizaPreliminar IS NULL THEN N'' ELSE N'CSR-' + CAST(c.IdConciliacion AS NVARCHAR(12)) END AS PolizaPreliminar,
       c.ImportePoliza, ISNULL(c.MotivoPoliza, N'') AS MotivoPoliza, ISNULL(c.Conclusion, N'') AS Conclusion
  FROM dbo.ConciliacionesSaldoRecargas c
  {(usuarios ? "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = c.IdUsuario" : "")}
 WHERE c.Fecha >= @desde AND c.Fecha < @hasta
 ORDER BY c.IdConciliacion DESC", cnn, trx);
        cmd.Parameters.Add("@desde", SqlDbType.DateTime).Value = desde.Date;
        // Half-open range on whole days. When desde and hasta fall on the same day, the result
        // covers that day from midnight up to, but not including, the next midnight. Newest
        // reconciliations come first.
        cmd.Parameters.Add("@hasta", SqlDbType.DateTime).Value = hasta.Date.AddDays(1);
        var tabla = new DataTable();
        using (var rd = cmd.ExecuteReader()) tabla.Load(rd);
        return tabla;
    }

    /// <summary>
    /// Guarda la póliza preliminar de una conciliación. Todo o nada: la póliza y la marca de la conciliación
    /// van juntas, y se revalida bajo UPDLOCK que la última siga siéndolo y que nadie más le haya puesto la suya.
    /// </summary>
    public static int? GenerarPreliminar(int idConciliacion, decimal importe, string motivoUsuario,
        int? idRazonSocial, out string motivo)
    {
        // Owns the connection and transaction, so the draft voucher and the mark on the
        // reconciliation are committed together or not at all.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            var id = GenerarPreliminarEnTx(cnn, trx, idConciliacion, importe, motivoUsuario, idRazonSocial,
                Program.UsuarioActual?.IdUsuario, out motivo);
            // A refusal returns null with the reason in motivo. The rollback also discards any
            // draft voucher already written in this transaction.
            if (id == null) { trx.Rollback(); return null; }
            trx.Commit();
            return id;
        }
        catch { try { trx.Rollback(); } catch { } throw; }
    }

    internal static int? GenerarPreliminarEnTx(SqlConnection cnn, SqlTransaction trx, int idConciliacion,
        decimal importe, string motivoUsuario, int? idRazonSocial, int? idUsuario, out string motivo)
    {
        // Re-reads the row under lock inside the transaction, so the following checks still hold
        // when the UPDATE runs.
        var c = LeerGuardada(cnn, trx, idConciliacion, true);
        if (c == null) { motivo = "La conciliación ya no existe."; return null; }
        // Checks run in this order: the row exists, it has no voucher yet, it is the newest, and
        // it was conclusive. The first failed check sets the reason.
        if (c.IdPolizaPreliminar != null)
        { motivo = $"Esta conciliación ya tiene su póliza preliminar ({ConciliacionSaldoRecargas.FolioPoliza(c.IdConciliacion)})."; return null; }
        if (!c.EsLaUltima)
        { motivo = "Hay una conciliación más reciente que ésta: la póliza preliminar se propone desde la última, que es la que tiene el saldo de hoy."; return null; }
        if (!c.Concluyente)
        { motivo = $"Esta conciliación no pudo concluir ({c.Conclusion}), así que su diferencia no se ajusta."; return null; }

        var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
        // Local helper that turns a missing or blank role account into null, so PlanearAjuste can
        // tell which accounts are absent.
        string? Irs(string r) => roles.TryGetValue(r, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        // The plan compares the suggested adjustment with the amount the user entered, and decides
        // whether to emit, with which lines, or why not.
        var plan = ConciliacionSaldoRecargas.PlanearAjuste(c.AjusteSugerido, importe,
            Irs("SALDO_RECARGAS"),
            Irs("BONIFICACION_RECARGAS"),
            Irs("DIFERENCIA_RECARGAS"),
            motivoUsuario);
        if (!plan.Emite) { motivo = plan.Motivo; return null; }

        var folio = ConciliacionSaldoRecargas.FolioPoliza(c.IdConciliacion);
        // The voucher is registered as a draft, module Bancos, with the reconciliation folio as
        // document. Its header concept is the first line's concept, and its date comes from the
        // system clock helper.
        var id = PolizaLibro.RegistrarBorradorEnTrx(cnn, trx,
            "Bancos", "ConciliacionSaldoRecargas", folio,
            plan.Partidas[0].Concepto,
            plan.Partidas.Select(p => new PolizaLibro.Partida(p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList(),
            out motivo,
            idTienda: null, fecha: Configuracion.HorarioSistema.Ahora(),
            tipo: TipoPoliza.Diario, idRazonSocial: idRazonSocial);
        // When registration refuses, motivo already carries its reason and the caller rolls back.
        if (id == null) return null;

        // The IS NULL condition is a second guard on top of the lock. If the row already has a
        // voucher, zero rows change and the exception below makes the caller roll everything back.
        using (var cmd = new SqlCommand($@"
UPDATE dbo.ConciliacionesSaldoRecargas
   SET IdPolizaPreliminar = @pol, ImportePoliza = @imp, MotivoPoliza = @mot,
       FechaPoliza = {Configuracion.HorarioSistema.SqlAhora()}, IdUsuarioPoliza = @u
 WHERE IdConciliacion = @id AND IdPolizaPreliminar IS NULL", cnn, trx))
        {
            cmd.Parameters.Add("@pol", SqlDbType.Int).Value = id.Value;
            // The stored amount is the user's value rounded to cents away from zero, not the
            // plan's line amount.
            Dinero(cmd, "@imp", Math.Round(importe, 2, MidpointRounding.AwayFromZero));
            // The reason is trimmed and then cut to 250 characters.
            cmd.Parameters.Add("@mot", SqlDbType.NVarChar, 250).Value = Recortar(motivoUsuario.Trim(), 250);
            cmd.Parameters.Add("@u", SqlDbType.Int).Value = (object?)idUsuario ?? DBNull.Value;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = c.IdConciliacion;
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("La conciliación cambió mientras se guardaba su póliza preliminar.");
        }

        // The message shows the absolute value of the first line's debit.
        motivo = $"Quedó la póliza preliminar {folio} por {ConciliacionSaldoRecargas.Pesos(Math.Abs(plan.Partidas[0].Cargo))}: "
            + "entra a los libros cuando el contador la aprueba en Contabilidad → Pólizas en borrador.";
        return id;
    }

    // --------------------------------------------------------------------- piezas

    /// <summary>
    /// Agrega un parámetro por valor y devuelve la lista de sus nombres para un IN; «NULL» si no hay valores.
    /// </summary>
    static string EnLista(SqlCommand cmd, string prefijo, IEnumerable<string> valores)
    {
        // Parameter names are the prefix plus a counter. For example, two accounts with prefix @c
        // yield "@c0, @c1", each an nvarchar(60) parameter.
        var lista = new List<string>();
        var i = 0;
        foreach (var v in valores)
        {
            var p = prefijo + i.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.Add(p, SqlDbType.NVarChar, 60).Value = v;
            lista.Add(p);
            i++;
        }
        // With no values the list is NULL, so the query reads IN (NULL), matches nothing, and the
        // sums fall back to 0.
        return lista.Count == 0 ? "NULL" : string.Join(", ", lista);
    }

    /// <summary>
    /// Decimal(18,2) parameter. Values are rounded away from zero, so 1.005 becomes 1.01 and -1.005
    /// becomes -1.01. A null value becomes DBNull.
    /// </summary>
    static void Dinero(SqlCommand cmd, string nombre, decimal? v)
    {
        var p = cmd.Parameters.Add(nombre, SqlDbType.Decimal);
        p.Precision = 18; p.Scale = 2;
        p.Value = v.HasValue ? Math.Round(v.Value, 2, MidpointRounding.AwayFromZero) : DBNull.Value;
    }

    /// <summary>
    /// Null becomes an empty string. Longer text keeps only its first max characters.
    /// </summary>
    static string? Recortar(string? s, int max) => (s ?? "").Length > max ? (s ?? "")[..max] : s ?? "";

    // --------------------------------------------------------------------- esquema

    static bool Tabla(SqlConnection cnn, SqlTransaction trx, string tabla)
        => Escalar(cnn, trx, "SELECT CASE WHEN OBJECT_ID(N'dbo." + tabla + "', N'U') IS NULL THEN 0 ELSE 1 END") == 1;

    /// <summary>
    /// COL_LENGTH is null when either the table or the column is missing, so both cases read as
    /// false.
    /// </summary>
    static bool Columna(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", columna);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
    }

    static int Escalar(SqlConnection cnn, SqlTransaction trx, string sql)
    {
        using var cmd = new SqlCommand(sql, cnn, trx);
        // A null scalar is converted as 0, so a missing result counts as "does not exist".
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0, CultureInfo.InvariantCulture);
    }
}
