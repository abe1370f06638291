/*
 * Reads and maintains accounts receivable for customers: statements, balance aging, credit limits
 * and blocks, exchange rates and credit notes, plus sending or exporting statements. Most public
 * methods run their blocking ADO.NET work inside Task.Run, each on a connection opened just for
 * that call. Balance, overdue amount and days overdue come from the customer ledger through
 * LibroClientesSql, and CarteraDeUnCliente is the single-customer path that the statement, credit
 * lookup and block history all share. Writes to credit control and exchange rates first pass
 * SoloEnLaCentral, so a store database throws before touching data. Bulk mailing chains the aging
 * list or ledger portfolio into GenerarEstadoCuentaAsync and then EnviarEstadoCuentaAsync for each
 * customer.
 */
using System.Data;
using System.Net;
using System.Net.Mail;
using System.Text;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Helpers;

namespace IxriZo.Cobranza;

/// <summary>
/// Holds no fields, so instances share no state; every call opens and disposes its own connections,
/// and the private static helpers take whatever connection they are handed or open one of their
/// own.
/// </summary>
public sealed class CobranzaService
{
    // ── Estado de Cuenta del cliente ──────────────────────────────────────
    public async Task<EstadoCuentaCliente> GenerarEstadoCuentaAsync(
        int idCliente, DateTime? desde = null, DateTime? hasta = null)
    {
        // The synchronous reader work runs on the thread pool, so awaiting callers are not blocked
        // by the several round trips this statement needs.
        return await Task.Run(() =>
        {
            // Header, previous balance and period movements are all read over this one connection,
            // one command after another; each reader is disposed before the next command runs.
            using var cnn = SqlConnectionFactory.OpenNew();
            // With no cut-off date the statement runs to the current system day, and that value
            // also becomes FechaCorte.
            hasta ??= HorarioSistema.Ahora().Date;

            // Cabecera del cliente
            EstadoCuentaCliente edo;
            using (SqlCommand cmd = new(@"
                    SELECT c.IdCliente, ISNULL(c.Nombre,'') Nombre,
                           ISNULL(c.RFC,'') RFC,
                           ISNULL(c.Email,'') Email,
                           ISNULL(c.Telefono,'') Telefono" + TipoClienteReporte.SelectComa("c.TipoCliente", "TipoCliente") + @"
                    FROM dbo.Clientes c WHERE c.IdCliente = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idCliente);
                using var rd = cmd.ExecuteReader();
                // An unknown customer yields null even though the return type is not nullable;
                // EnvioMasivoAsync and EnviarRecordatoriosVencidosAsync check for it and skip that
                // customer.
                if (!rd.Read()) return null!;
                // Columns are read by position, so the order must match the SELECT above;
                // TipoCliente is read from position 5 only when the report helper reports the
                // column as available, otherwise it stays empty.
                edo = new EstadoCuentaCliente
                {
                    IdCliente = rd.GetInt32(0),
                    NombreCliente = rd.GetString(1),
                    RFC = rd.GetString(2),
                    Email = rd.GetString(3),
                    Telefono = rd.GetString(4),
                    TipoCliente = TipoClienteReporte.Disponible && !rd.IsDBNull(5)
                                  ? rd.GetString(5) : "",
                    FechaCorte = hasta.Value
                };
            }

            // Saldo anterior (antes de desde)
            if (desde.HasValue)
            {
                using SqlCommand cmd = new(@"
                        SELECT ISNULL(SUM(m.Cargo) - SUM(m.Abono), 0)
                        FROM dbo.VW_MovimientosCliente m
                        WHERE m.IdCliente = @id AND m.Fecha < @desde", cnn);
                cmd.Parameters.AddWithValue("@id", idCliente);
                cmd.Parameters.AddWithValue("@desde", desde.Value);
                // The ISNULL around the difference turns "no movements before desde" into 0; with
                // no desde the previous balance is never queried and keeps its default.
                var r = cmd.ExecuteScalar();
                edo.SaldoAnterior = r is null or DBNull ? 0m : Convert.ToDecimal(r);
            }

            // Movimientos del periodo
            var where = new StringBuilder("WHERE m.IdCliente = @id");
            // Only fixed SQL text goes into the builder, and the dates travel as parameters, so
            // the filter changes shape without concatenating values.
            if (desde.HasValue) where.Append(" AND m.Fecha >= @desde");
            where.Append(" AND m.Fecha <= @hasta");

            // Ordering by date and then TipoDoc fixes the order in which the running balance below
            // accumulates, so movements on the same day always add up in the same sequence.
            var sql = $@"
                    SELECT m.IdMovimiento, m.IdCliente, m.NombreCliente, m.RFC,
                           m.Fecha, m.TipoDoc, m.SubTipo, m.Folio,
                           m.Cargo, m.Abono, m.SaldoDocumento,
                           m.Moneda, m.TipoCambio, m.ImporteMXN,
                           m.UUID, m.NumeroParcialidad
                    FROM dbo.VW_MovimientosCliente m
                    {where}
                    ORDER BY m.Fecha, m.TipoDoc";

            // Running balance seeded from the previous balance, for example 1,000 before the
            // period, then a charge of 500 gives 1,500 and a payment of 300 gives 1,200, each
            // value stored on its movement.
            decimal saldoAcum = edo.SaldoAnterior;
            using (SqlCommand cmd = new(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@id", idCliente);
                if (desde.HasValue) cmd.Parameters.AddWithValue("@desde", desde.Value);
                // The cut-off is widened to the last second of its day, so a movement stamped at
                // any hour of day D is inside when hasta is D; the time of day in hasta itself is
                // discarded first.
                cmd.Parameters.AddWithValue("@hasta", hasta.Value.Date.AddDays(1).AddSeconds(-1));
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var m = LeerMovimiento(rd);
                    // Charges add and payments subtract, the same sign rule used for the
                    // previous-balance query, so the last SaldoAcumulado equals previous balance
                    // plus period charges minus period payments.
                    saldoAcum += m.Cargo - m.Abono;
                    m.SaldoAcumulado = saldoAcum;
                    edo.Movimientos.Add(m);
                    edo.TotalCargos += m.Cargo;
                    edo.TotalAbonos += m.Abono;
                }
            }

            // Saldo vencido: la fuente única de la cartera.
            edo.SaldoVencido = CarteraDeUnCliente(cnn, idCliente).Vencido;

            // The overdue figure comes from CarteraDeUnCliente, which measures at the current
            // system time rather than at hasta, so a past cut-off still shows today's overdue
            // amount.
            return edo;
        });
    }

    // ── Antigüedad de saldos ──────────────────────────────────────────────
    public async Task<List<AntiguedadSaldos>> ObtenerAntiguedadSaldosAsync(FiltroEstadoCuenta filtro)
    {
        // Builds the aging report for every ledger customer, or one customer, with buckets
        // computed by LibroClientesSql.CarteraPorCliente at the filter's cut-off date.
        return await Task.Run(() =>
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();

            // La antigüedad sale del libro de clientes.
            var esquema = LibroClientesSql.Detectar(cnn);
            // Detecting the schema first decides both whether there is anything to read and
            // whether the credit-control table can be joined further down.
            if (!esquema.Existe)
                return new List<AntiguedadSaldos>();    // sin libro no hay cifra que mostrar

            // hoy is the report's cut-off day and tecEq the system's current day; comparing them
            // decides whether later movements must be filtered out.
            var hoy    = filtro.FechaCorte.Date;
            var tecEq  = HorarioSistema.Ahora().Date;

            var predicadoPorFila = new System.Text.StringBuilder();
            if (filtro.IdCliente.HasValue)
                predicadoPorFila.Append(" AND m.IdCliente = @idCli");
            // Only a cut-off in the past adds the date limit; for today or a future cut-off every
            // movement counts, so the same @Hoy parameter is bound either way.
            if (hoy < tecEq)
                // Una antigüedad al pasado no consume abonos que el cliente hizo después.
                predicadoPorFila.Append(" AND CAST(m.Fecha AS DATE) <= @Hoy");

            // Customer-type filter and the optional "only overdue" condition apply to the outer
            // query over the per-customer totals, not to individual ledger rows.
            var condClte    = TipoClienteReporte.Where("c.TipoCliente", filtro.TipoCliente)
                            + (filtro.SoloVencidos ? " AND k.Vencido > 0" : "");

            // When the schema has no ControlCredito table, the blocked flag and limit are typed
            // constants of 0, so the reader below can read them with the same GetBoolean and
            // GetDecimal calls in both cases; rows are ordered by total balance, highest first.
            var sql = $@"
                    SELECT
                        k.IdCliente,
                        ISNULL(c.Nombre,'')   AS Cliente,
                        ISNULL(c.Clave,'')    AS Clave,
                        ISNULL(c.RFC,'')      AS RFC,
                        ISNULL(c.Telefono,'') AS Telefono,
                        k.Corriente, k.Dias1_30, k.Dias31_60, k.Dias61_90, k.Mas90,
                        {(esquema.ControlCredito ? "ISNULL(cc.Bloqueado,0)" : "CAST(0 AS BIT)")}     AS Bloqueado,
                        {(esquema.ControlCredito ? "ISNULL(cc.LimiteCredito,0)" : "CAST(0 AS DECIMAL(18,2))")} AS LimiteCredito{TipoClienteReporte.SelectComa("c.TipoCliente", "TipoCliente")}
                    FROM (" + LibroClientesSql.CarteraPorCliente(esquema, predicadoPorFila.ToString()) + $@"
                    ) k
                    JOIN dbo.Clientes c ON c.IdCliente = k.IdCliente
                    {(esquema.ControlCredito ? "LEFT JOIN dbo.ControlCredito cc ON cc.IdCliente = k.IdCliente" : "")}
                    WHERE 1 = 1{condClte}
                    ORDER BY k.Saldo DESC";

            using SqlCommand cmd = new(sql, cnn) { CommandTimeout = 180 };
            // @Hoy is typed as DATE so the day comparison against CAST(m.Fecha AS DATE) carries no
            // time part; @DiasGlobal gives the ledger query the default credit days for customers
            // without their own.
            cmd.Parameters.Add(new SqlParameter("@Hoy", SqlDbType.Date) { Value = hoy });
            // The global credit days are read for this call and bound alongside the cut-off; the
            // optional @idCli and the customer-type parameter are added only when their SQL text
            // was added.
            cmd.Parameters.AddWithValue("@DiasGlobal", DiasCreditoRepo.GlobalDeLaCaja());
            if (filtro.IdCliente.HasValue)
                cmd.Parameters.AddWithValue("@idCli", filtro.IdCliente.Value);
            TipoClienteReporte.AgregarParametro(cmd, filtro.TipoCliente);

            var list = new List<AntiguedadSaldos>();
            using (var rd = cmd.ExecuteReader())
            {
                // Ordinals are looked up once by column name before the loop; the TipoCliente
                // ordinal is -1 when the column is not selected, which the per-row read uses to
                // fall back to an empty string.
                int oId = rd.GetOrdinal("IdCliente"), oCli = rd.GetOrdinal("Cliente"),
                    oClv = rd.GetOrdinal("Clave"), oRfc = rd.GetOrdinal("RFC"),
                    oTel = rd.GetOrdinal("Telefono"),
                    oC0 = rd.GetOrdinal("Corriente"), oD30 = rd.GetOrdinal("Dias1_30"),
                    oD60 = rd.GetOrdinal("Dias31_60"), oD90 = rd.GetOrdinal("Dias61_90"),
                    oM90 = rd.GetOrdinal("Mas90"), oBlq = rd.GetOrdinal("Bloqueado"),
                    oLim = rd.GetOrdinal("LimiteCredito"),
                    oTipoCli = TipoClienteReporte.Disponible ? rd.GetOrdinal("TipoCliente") : -1;
                while (rd.Read())
                {
                    list.Add(new AntiguedadSaldos
                    {
                        IdCliente   = rd.GetInt32(oId),
                        Cliente     = rd.GetString(oCli),
                        Clave       = rd.GetString(oClv),
                        RFC         = rd.GetString(oRfc),
                        Telefono    = rd.GetString(oTel),
                        Corriente   = rd.GetDecimal(oC0),
                        Dias1_30    = rd.GetDecimal(oD30),
                        Dias31_60   = rd.GetDecimal(oD60),
                        Dias61_90   = rd.GetDecimal(oD90),
                        Mas90       = rd.GetDecimal(oM90),
                        Bloqueado   = rd.GetBoolean(oBlq),
                        LimiteCredito = rd.GetDecimal(oLim),
                        TipoCliente = oTipoCli >= 0 && !rd.IsDBNull(oTipoCli) ? rd.GetString(oTipoCli) : ""
                    });
                }
            }
            // Type names are normalised after the reader is closed, so every row carries the
            // canonical form that the mail results and other listings also use.
            foreach (var a in list)
                a.TipoCliente = IxriZo.Consultas.TipoClienteReporte.Canonico(a.TipoCliente);

            return list;
        });
    }

    // ── Pagos y notas de crédito ──────────────────────────────────────────
    /// <summary>
    /// Retirado: el abono se asienta en el libro con MovimientosClientesService.RegistrarMovimiento.
    /// </summary>
    [Obsolete("Mueve dinero fuera del libro (no asienta en MovimientosClientes). Use MovimientosClientesService.RegistrarMovimiento (ver FrmCobranzaCliente).", true)]
    public Task<ResultadoOperacion> AplicarPagoAsync(AplicarPagoDto dto)
        => throw new NotSupportedException(
            "AplicarPagoAsync registraría el pago fuera del libro de cuentas por cobrar. El abono debe asentarse con MovimientosClientesService.RegistrarMovimiento.");

    /// <summary>
    /// Retirado: la nota de crédito se asienta en el libro con CfdiService.GenerarNotaCredito.
    /// </summary>
    [Obsolete("Mueve dinero fuera del libro (no asienta en MovimientosClientes). Use CfdiService.GenerarNotaCredito (ver FrmNotaCredito).", true)]
    public Task<ResultadoOperacion> AplicarNotaCreditoAsync(AplicarNotaCreditoDto dto)
        => throw new NotSupportedException(
            "AplicarNotaCreditoAsync aplicaría la nota fuera del libro de cuentas por cobrar. El abono debe asentarse con CfdiService.GenerarNotaCredito.");

    // ── Crédito del cliente ───────────────────────────────────────────────
    public async Task<ControlCredito?> ObtenerCreditoAsync(int idCliente)
    {
        // Returns null when the customer has no ControlCredito row, even though the ledger
        // portfolio has already been read.
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // Vencido y días de la MISMA fuente que el Estado de Cuenta: el libro.
            var c = CarteraDeUnCliente(cnn, idCliente);
            // The credit settings come from dbo.ControlCredito, while balance, overdue and maximum
            // days overdue are filled in afterwards from the ledger, so the two sources never mix
            // in one column.
            ControlCredito ctl;
            using (SqlCommand cmd = new(@"
                    SELECT cc.IdControlCredito, cc.IdCliente,
                           ISNULL(c.Nombre,'') NombreCliente,
                           cc.LimiteCredito, cc.DiasCredito,
                           cc.BloqueoAutomatico, cc.DiasVencidoBloqueo, cc.MontoVencidoBloqueo,
                           cc.Bloqueado, cc.FechaBloqueo, ISNULL(cc.MotivoBloqueo,''),
                           ISNULL(cc.UsuarioBloqueo,'')
                    FROM dbo.ControlCredito cc
                    LEFT JOIN dbo.Clientes c ON c.IdCliente = cc.IdCliente
                    WHERE cc.IdCliente = @id", cnn))
            {
                cmd.Parameters.AddWithValue("@id", idCliente);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return null;
                ctl = new ControlCredito
                {
                    IdControlCredito = rd.GetInt32(0),
                    IdCliente = rd.GetInt32(1),
                    NombreCliente = rd.GetString(2),
                    LimiteCredito = rd.GetDecimal(3),
                    DiasCredito = rd.GetInt32(4),
                    BloqueoAutomatico = rd.GetBoolean(5),
                    DiasVencidoBloqueo = rd.GetInt32(6),
                    MontoVencidoBloqueo = rd.GetDecimal(7),
                    Bloqueado = rd.GetBoolean(8),
                    FechaBloqueo = rd.IsDBNull(9) ? null : rd.GetDateTime(9),
                    MotivoBloqueo = rd.GetString(10),
                    UsuarioBloqueo = rd.GetString(11)
                };
            }
            // These three values replace anything stored with the ledger figures measured at the
            // current system time, the same figures the statement shows as overdue.
            ctl.SaldoActual     = c.Saldo;
            ctl.SaldoVencido    = c.Vencido;
            ctl.DiasVencidoMax  = c.DiasVencidoMax;
            return ctl;
        });
    }

    /// <summary>
    /// El límite, el plazo y el bloqueo viven en la central: desde una tienda solo se consultan.
    /// </summary>
    private static void SoloEnLaCentral(string aviso)
    {
        // Throws with the caller's message when the current database is a store's, so every
        // guarded method stops before opening a connection or writing.
        if (Sincronizacion.SiempreLocalTienda.EstaBaseLoEs())
            throw new InvalidOperationException(aviso);
    }

    /// <summary>
    /// Upsert keyed by IdCliente: an existing row gets new limit, days and automatic-block settings
    /// plus a modification stamp, a missing row is inserted; the blocked flag and its reason are
    /// never touched here.
    /// </summary>
    public async Task GuardarControlCreditoAsync(ControlCredito cc)
    {
        await Task.Run(() =>
        {
            // The store check comes before the connection is opened, so a store call fails without
            // any database work.
            SoloEnLaCentral("El límite, el plazo y el bloqueo del crédito de los clientes los administra la oficina central. " +
                            "Desde esta tienda se consultan; el cambio se hace en la oficina y llega con la siguiente sincronización.");
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(@"
                    MERGE dbo.ControlCredito AS tgt
                    USING (SELECT @id AS IdCliente) AS src ON tgt.IdCliente = src.IdCliente
                    WHEN MATCHED THEN
                        UPDATE SET LimiteCredito=@lim, DiasCredito=@dias,
                                   BloqueoAutomatico=@bauto, DiasVencidoBloqueo=@dvb,
                                   MontoVencidoBloqueo=@mvb,
                                   FechaModificacion=" + HorarioSistema.SqlAhora() + @", UsuarioModificacion=@usr
                    WHEN NOT MATCHED THEN
                        INSERT (IdCliente,LimiteCredito,DiasCredito,BloqueoAutomatico,
                                DiasVencidoBloqueo,MontoVencidoBloqueo,UsuarioModificacion)
                        VALUES (@id,@lim,@dias,@bauto,@dvb,@mvb,@usr);", cnn);
            // Each value is bound as a parameter; only the server-side current-time expression
            // from HorarioSistema.SqlAhora is placed into the SQL text.
            cmd.Parameters.AddWithValue("@id", cc.IdCliente);
            cmd.Parameters.AddWithValue("@lim", cc.LimiteCredito);
            cmd.Parameters.AddWithValue("@dias", cc.DiasCredito);
            cmd.Parameters.AddWithValue("@bauto", cc.BloqueoAutomatico);
            cmd.Parameters.AddWithValue("@dvb", cc.DiasVencidoBloqueo);
            cmd.Parameters.AddWithValue("@mvb", cc.MontoVencidoBloqueo);
            // With no logged-in user the modification is recorded with an empty user name rather
            // than NULL.
            cmd.Parameters.AddWithValue("@usr", Program.UsuarioActual?.Usuario ?? "");
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Marks the customer as blocked and writes a BLOQUEO history row with the overdue amount and
    /// days at that moment, both in one transaction.
    /// </summary>
    public async Task BloquearClienteAsync(int idCliente, string motivo)
    {
        await Task.Run(() =>
        {
            SoloEnLaCentral("El límite, el plazo y el bloqueo del crédito de los clientes los administra la oficina central. " +
                            "Desde esta tienda se consultan; el cambio se hace en la oficina y llega con la siguiente sincronización.");
            using var cnn  = SqlConnectionFactory.OpenNew();
            var usuarioNom = Program.UsuarioActual?.Usuario ?? "";

            // Creates the ControlCredito row first if it is missing, so the UPDATE below always
            // finds a row to flag.
            AsegurarControlCredito(idCliente);
            // The portfolio snapshot is taken before the transaction starts, so the history
            // records the overdue values as they were when the block was requested.
            var cart = CarteraDeUnCliente(cnn, idCliente);

            // UPDATE and history INSERT run as one batch inside this transaction, so either both
            // the flag and its history row are stored or neither is.
            using var tx = cnn.BeginTransaction();
            try
            {
                using var cmd = new SqlCommand($@"UPDATE dbo.ControlCredito
                          SET Bloqueado=1, FechaBloqueo={HorarioSistema.SqlAhora()}, MotivoBloqueo=@mot, UsuarioBloqueo=@usr
                          WHERE IdCliente=@id;
                          INSERT INTO dbo.HistorialBloqueos (IdCliente,TipoAccion,Fecha,Motivo,Usuario,SaldoVencido,DiasVencido)
                          VALUES (@id,'BLOQUEO',{HorarioSistema.SqlAhora()},@mot,@usr,@sv,@dv);", cnn, tx);
                cmd.Parameters.AddWithValue("@id", idCliente);
                cmd.Parameters.AddWithValue("@mot", motivo);
                cmd.Parameters.AddWithValue("@usr", usuarioNom);
                // Rounded to cents with midpoint away from zero, for example 10.125 becomes 10.13,
                // where the default banker's rounding would give 10.12.
                cmd.Parameters.Add("@sv", SqlDbType.Decimal).Value = Math.Round(cart.Vencido, 2, MidpointRounding.AwayFromZero);
                cmd.Parameters.AddWithValue("@dv", cart.DiasVencidoMax);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch
            {
                // Rollback failures are swallowed so that the original exception, not a secondary
                // one, reaches the caller.
                try { tx.Rollback(); } catch { }
                throw;
            }
        });
    }

    /// <summary>
    /// Clears the block, its date and reason, records who released it and writes a DESBLOQUEO
    /// history row with the current overdue figures.
    /// </summary>
    public async Task DesbloquearClienteAsync(int idCliente, string motivo)
    {
        await Task.Run(() =>
        {
            SoloEnLaCentral("El límite, el plazo y el bloqueo del crédito de los clientes los administra la oficina central. " +
                            "Desde esta tienda se consultan; el cambio se hace en la oficina y llega con la siguiente sincronización.");
            using var cnn = SqlConnectionFactory.OpenNew();
            var usuarioNom = Program.UsuarioActual?.Usuario ?? "";
            // This path does not create a missing ControlCredito row; when none exists the UPDATE
            // changes nothing and the history row is still written.
            var cart = CarteraDeUnCliente(cnn, idCliente);

            using var tx = cnn.BeginTransaction();
            try
            {
                // MotivoBloqueo and FechaBloqueo are set to NULL while UsuarioBloqueo keeps the
                // releasing user, and the reason passed in goes only to the history row.
                using var cmd = new SqlCommand(@"UPDATE dbo.ControlCredito
                          SET Bloqueado=0, MotivoBloqueo=NULL, FechaBloqueo=NULL, UsuarioBloqueo=@usr
                          WHERE IdCliente=@id;
                          INSERT INTO dbo.HistorialBloqueos (IdCliente,TipoAccion,Fecha,Motivo,Usuario,SaldoVencido,DiasVencido)
                          VALUES (@id,'DESBLOQUEO'," + HorarioSistema.SqlAhora() + @",@mot,@usr,@sv,@dv);", cnn, tx);
                cmd.Parameters.AddWithValue("@id", idCliente);
                cmd.Parameters.AddWithValue("@mot", motivo);
                cmd.Parameters.AddWithValue("@usr", usuarioNom);
                cmd.Parameters.Add("@sv", SqlDbType.Decimal).Value = Math.Round(cart.Vencido, 2, MidpointRounding.AwayFromZero);
                cmd.Parameters.AddWithValue("@dv", cart.DiasVencidoMax);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        });
    }

    public async Task VerificarBloqueosAsync(int? idCliente = null)
    {
        await Task.Run(() =>
        {
            // El SP escribe ControlCredito/HistorialBloqueos; eso solo se hace en la central.
            SoloEnLaCentral("El límite, el plazo y el bloqueo del crédito de los clientes los administra la oficina central. " +
                            "Desde esta tienda se consultan; el cambio se hace en la oficina y llega con la siguiente sincronización.");
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("dbo.SP_VerificarBloqueoCredito", cnn)
                { CommandType = CommandType.StoredProcedure };
            // A missing id is sent as DBNull so that the procedure receives a SQL NULL instead of
            // the parameter being left out.
            cmd.Parameters.AddWithValue("@IdCliente", idCliente.HasValue ? (object)idCliente.Value : DBNull.Value);

            // Los días de crédito globales se pasan solo si el SP los recibe.
            if (SpRecibeParametro(cnn, "dbo.SP_VerificarBloqueoCredito", "@DiasGlobal"))
                cmd.Parameters.AddWithValue("@DiasGlobal", DiasCreditoRepo.GlobalDeLaCaja());

            // El usuario se pasa solo si el SP ya lo recibe.
            if (SpRecibeParametro(cnn, "dbo.SP_VerificarBloqueoCredito", "@Usuario"))
                cmd.Parameters.AddWithValue("@Usuario", (object?)Program.UsuarioActual?.Usuario ?? DBNull.Value);

            // The optional parameters are bound only after probing the catalog, because passing a
            // parameter that the procedure does not declare makes the call fail.
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>Consulta el catálogo por si el SP aún viene de una versión vieja.</summary>
    private static bool SpRecibeParametro(SqlConnection cnn, string procedimiento, string parametro)
    {
        // Any error in the catalog query, such as a missing object or no permission, counts as
        // "parameter not accepted", so the caller simply omits it.
        try
        {
            using var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM sys.parameters WHERE object_id = OBJECT_ID(@sp) AND name = @p", cnn);
            cmd.Parameters.AddWithValue("@sp", procedimiento);
            cmd.Parameters.AddWithValue("@p", parametro);
            // COUNT(*) is 1 when the procedure declares a parameter with that exact name
            // (including the @) and 0 otherwise; a null scalar is treated as 0.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// History rows come newest first; text columns are wrapped in ISNULL so GetString never meets
    /// a NULL, while the amount and days columns are read as-is.
    /// </summary>
    public async Task<List<HistorialBloqueo>> ObtenerHistorialBloqueosAsync(int idCliente)
    {
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(@"
                    SELECT IdHistorial,IdCliente,TipoAccion,Fecha,
                           ISNULL(Motivo,''),ISNULL(Usuario,''),SaldoVencido,DiasVencido
                    FROM dbo.HistorialBloqueos WHERE IdCliente=@id ORDER BY Fecha DESC", cnn);
            cmd.Parameters.AddWithValue("@id", idCliente);
            var list = new List<HistorialBloqueo>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                list.Add(new HistorialBloqueo
                {
                    IdHistorial = rd.GetInt32(0),
                    IdCliente = rd.GetInt32(1),
                    TipoAccion = rd.GetString(2),
                    Fecha = rd.GetDateTime(3),
                    Motivo = rd.GetString(4),
                    Usuario = rd.GetString(5),
                    SaldoVencido = rd.GetDecimal(6),
                    DiasVencido = rd.GetInt32(7)
                });
            return list;
        });
    }

    /// <summary>
    /// Lists every active customer with its credit settings, falling back to defaults for customers
    /// without a ControlCredito row, and merges in ledger balances by IdCliente.
    /// </summary>
    public async Task<List<ControlCredito>> ObtenerListaControlCreditoAsync(
        bool soloConSaldo = true, string? tipoCliente = null)
    {
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // Saldo actual y vencido de la MISMA fuente que el panel y el estado de cuenta: la cartera del
            // libro de clientes, unida en memoria por IdCliente.
            var esquema = LibroClientesSql.Detectar(cnn);
            // The whole portfolio is read once with an empty predicate and kept as a dictionary
            // keyed by customer, so each row below is matched in memory instead of querying per
            // customer.
            var cartera = LibroClientesSql.LeerCarteraPorCliente(cnn, esquema, HorarioSistema.Ahora(), "");

            // Todos los clientes, con o sin fila en dbo.ControlCredito (LEFT JOIN). Sin fila, el límite sale
            // del cliente (si la columna existe) y los días del global de la caja.
            bool hayLimiteCliente;
            // COL_LENGTH returns NULL when dbo.Clientes has no LimiteCredito column, so the query
            // below refers to that column only when it exists.
            using (SqlCommand chk = new(
                "SELECT CASE WHEN COL_LENGTH('dbo.Clientes','LimiteCredito') IS NULL THEN 0 ELSE 1 END", cnn))
                hayLimiteCliente = Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
            var limiteSinControl = hayLimiteCliente
                ? "CAST(ISNULL(c.LimiteCredito,0) AS DECIMAL(18,2))"
                : "CAST(0 AS DECIMAL(18,2))";
            // The global days value is written into the SQL text as an integer literal and becomes
            // DiasCredito for customers with no row of their own.
            int diasGlobal = DiasCreditoRepo.GlobalDeLaCaja();

            // For a customer without a ControlCredito row, IdControlCredito reads as 0, automatic
            // block as on, blocked as off and the overdue amount threshold as 0; inactive
            // customers (Activo = 0) are excluded, and a NULL Activo counts as active.
            using (SqlCommand cmd = new($@"
                    SELECT
                        ISNULL(cc.IdControlCredito,0),
                        c.IdCliente,
                        ISNULL(c.Nombre,'') NombreCliente,
                        CASE WHEN cc.IdControlCredito IS NULL THEN {limiteSinControl} ELSE ISNULL(cc.LimiteCredito,0) END,
                        ISNULL(cc.DiasCredito,{diasGlobal}),
                        ISNULL(cc.BloqueoAutomatico,1),
                        ISNULL(cc.DiasVencidoBloqueo,60),
                        ISNULL(cc.MontoVencidoBloqueo,0),
                        ISNULL(cc.Bloqueado,0),
                        cc.FechaBloqueo,
                        ISNULL(cc.MotivoBloqueo,''){TipoClienteReporte.SelectComa("c.TipoCliente", "TipoCliente")}
                    FROM dbo.Clientes c
                    LEFT JOIN dbo.ControlCredito cc ON cc.IdCliente = c.IdCliente
                    WHERE ISNULL(c.Activo,1) = 1{TipoClienteReporte.Where("c.TipoCliente", tipoCliente)}
                    ORDER BY c.Nombre", cnn))
            {
                TipoClienteReporte.AgregarParametro(cmd, tipoCliente);
                var list = new List<ControlCredito>();
                using (SqlDataReader rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        // A customer missing from the ledger leaves cart null; the row then
                        // carries zero balance, overdue and days.
                        cartera.TryGetValue(rd.GetInt32(1), out var cart);
                        // With soloConSaldo, customers with no ledger entry or with a balance of
                        // zero or less are skipped, so a credit balance is dropped too.
                        if (soloConSaldo && (cart is null || cart.Saldo <= 0)) continue;
                        list.Add(new ControlCredito
                        {
                            IdControlCredito = rd.GetInt32(0),
                            IdCliente = rd.GetInt32(1),
                            NombreCliente = rd.GetString(2),
                            LimiteCredito = rd.GetDecimal(3),
                            DiasCredito = rd.GetInt32(4),
                            BloqueoAutomatico = rd.GetBoolean(5),
                            DiasVencidoBloqueo = rd.GetInt32(6),
                            MontoVencidoBloqueo = rd.GetDecimal(7),
                            Bloqueado = rd.GetBoolean(8),
                            FechaBloqueo = rd.IsDBNull(9) ? null : rd.GetDateTime(9),
                            MotivoBloqueo = rd.GetString(10),
                            SaldoActual     = cart?.Saldo   ?? 0,
                            SaldoVencido    = cart?.Vencido ?? 0,
                            DiasVencidoMax  = cart?.DiasVencidoMax ?? 0,
                            TipoCliente = TipoClienteReporte.Disponible && !rd.IsDBNull(11) ? rd.GetString(11) : ""
                        });
                    }

                // Mayor saldo primero; a igual saldo, por nombre.
                list.Sort((a, b) =>
                {
                    // Descending by balance: a customer owing 500 comes before one owing 200;
                    // equal balances fall through to the name comparison.
                    if (b.SaldoActual != a.SaldoActual) return b.SaldoActual.CompareTo(a.SaldoActual);
                    return string.Compare(a.NombreCliente, b.NombreCliente, StringComparison.CurrentCultureIgnoreCase);
                });
                // Type names are normalised after sorting; the sort does not depend on them.
                foreach (var cc in list)
                    cc.TipoCliente = IxriZo.Consultas.TipoClienteReporte.Canonico(cc.TipoCliente);
                return list;
            }
        });
    }

    // ── Tipo de cambio ────────────────────────────────────────────────────
    public async Task<List<TipoCambio>> ObtenerTiposCambioAsync(int top = 100)
    {
        // Returns the most recent rates, up to top rows, newest date first and then by currency
        // code; NULL sources read as MANUAL.
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new($@"
                    SELECT TOP {top} IdTipoCambio, Moneda, Fecha, ValorCambio,
                           ISNULL(Fuente,'MANUAL'), ISNULL(Usuario,'')
                    FROM dbo.TiposCambio ORDER BY Fecha DESC, Moneda", cnn);
            var list = new List<TipoCambio>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                list.Add(new TipoCambio
                {
                    IdTipoCambio = rd.GetInt32(0),
                    Moneda = rd.GetString(1).Trim(),
                    Fecha = rd.GetDateTime(2),
                    ValorCambio = rd.GetDecimal(3),
                    Fuente = rd.GetString(4),
                    Usuario = rd.GetString(5)
                });
            return list;
        });
    }

    /// <summary>
    /// Upsert keyed by currency and day, so saving the same currency for the same date twice
    /// replaces the value, source and user instead of adding a row.
    /// </summary>
    public async Task GuardarTipoCambioAsync(TipoCambio tc)
    {
        await Task.Run(() =>
        {
            // El tipo de cambio lo administra la central y baja a las tiendas.
            SoloEnLaCentral("El tipo de cambio lo administra la oficina central. Desde esta tienda se consulta; " +
                            "se captura u obtiene de Banxico en la oficina y llega con la siguiente sincronización.");
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(@"
                    MERGE dbo.TiposCambio AS tgt
                    USING (SELECT @mon AS Moneda, @fecha AS Fecha) AS src
                        ON tgt.Moneda = src.Moneda AND tgt.Fecha = src.Fecha
                    WHEN MATCHED THEN
                        UPDATE SET ValorCambio=@val, Fuente=@fuente, Usuario=@usr
                    WHEN NOT MATCHED THEN
                        INSERT (Moneda,Fecha,ValorCambio,Fuente,Usuario)
                        VALUES (@mon,@fecha,@val,@fuente,@usr);", cnn);
            // The currency is trimmed and upper-cased, so "usd " and "USD" land on the same row
            // and match the lookup in ObtenerTipoCambioDelDiaAsync.
            cmd.Parameters.AddWithValue("@mon", tc.Moneda.Trim().ToUpper());
            // Only the date part is stored, which keeps the (Moneda, Fecha) key free of times that
            // would make every save a new row.
            cmd.Parameters.AddWithValue("@fecha", tc.Fecha.Date);
            cmd.Parameters.AddWithValue("@val", tc.ValorCambio);
            cmd.Parameters.AddWithValue("@fuente", tc.Fuente);
            cmd.Parameters.AddWithValue("@usr", Program.UsuarioActual?.Usuario ?? "");
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Returns null when there is no rate for that currency and day; no earlier day is used in its
    /// place.
    /// </summary>
    public async Task<TipoCambio?> ObtenerTipoCambioDelDiaAsync(string moneda, DateTime fecha)
    {
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(@"
                    SELECT TOP 1 IdTipoCambio, Moneda, Fecha, ValorCambio, ISNULL(Fuente,'MANUAL'), ISNULL(Usuario,'')
                    FROM dbo.TiposCambio WHERE Moneda = @mon AND Fecha = @fecha", cnn);
            // Normalised the same way as when saving and sent as a 3-character fixed-width value;
            // on reading, Trim drops any trailing blanks from the code.
            cmd.Parameters.Add("@mon", SqlDbType.NChar, 3).Value = moneda.Trim().ToUpper();
            cmd.Parameters.Add("@fecha", SqlDbType.Date).Value = fecha.Date;
            using var rd = cmd.ExecuteReader();
            // No row for that exact currency and date means null, leaving the fallback decision to
            // the caller.
            if (!rd.Read()) return null;
            return new TipoCambio
            {
                IdTipoCambio = rd.GetInt32(0),
                Moneda = rd.GetString(1).Trim(),
                Fecha = rd.GetDateTime(2),
                ValorCambio = rd.GetDecimal(3),
                Fuente = rd.GetString(4),
                Usuario = rd.GetString(5)
            };
        });
    }

    // ── Notas de crédito ──────────────────────────────────────────────────
    public async Task<List<NotaCredito>> ObtenerNotasCreditoClienteAsync(int idCliente, bool soloPendientes = false)
    {
        // Cancelled notes are always excluded; soloPendientes adds the PENDIENTE state filter as
        // fixed SQL text, and results come newest first.
        return await Task.Run(() =>
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(@"
                    SELECT nc.IdNotaCredito, nc.Folio, nc.IdCliente,
                           ISNULL(c.Nombre,''), nc.Fecha, nc.Importe,
                           ISNULL(nc.ImporteAplicado,0), nc.SubTipo,
                           ISNULL(nc.Concepto,''), ISNULL(nc.UUID,''), nc.Estado
                    FROM dbo.NotasCredito nc
                    LEFT JOIN dbo.Clientes c ON c.IdCliente = nc.IdCliente
                    WHERE nc.IdCliente = @id AND nc.Cancelado = 0
                    " + (soloPendientes ? "AND nc.Estado = 'PENDIENTE'" : "") + @"
                    ORDER BY nc.Fecha DESC", cnn);
            cmd.Parameters.AddWithValue("@id", idCliente);
            var list = new List<NotaCredito>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                list.Add(new NotaCredito
                {
                    IdNotaCredito = rd.GetInt32(0),
                    Folio = rd.GetString(1),
                    IdCliente = rd.GetInt32(2),
                    NombreCliente = rd.GetString(3),
                    Fecha = rd.GetDateTime(4),
                    Importe = rd.GetDecimal(5),
                    ImporteAplicado = rd.GetDecimal(6),
                    SubTipo = rd.GetString(7),
                    Concepto = rd.GetString(8),
                    UUID = rd.GetString(9),
                    Estado = rd.GetString(10),
                    Usuario = ""
                });
            return list;
        });
    }

    /// <summary>
    /// Builds the HTML statement and sends it, always returning a result object instead of
    /// throwing, with Enviado and Error telling the caller what happened.
    /// </summary>
    public async Task<ResultadoEnvioCorreo> EnviarEstadoCuentaAsync(
        EstadoCuentaCliente edo, ConfigCorreo config, string? asunto = null, string? mensajeExtra = null)
    {
        return await Task.Run(() =>
        {
            // A blank e-mail short-circuits before any body is built or any mail configuration is
            // read.
            if (string.IsNullOrWhiteSpace(edo.Email))
                return new ResultadoEnvioCorreo
                {
                    IdCliente = edo.IdCliente,
                    NombreCliente = edo.NombreCliente,
                    TipoCliente = IxriZo.Consultas.TipoClienteReporte.Canonico(edo.TipoCliente),
                    Email = edo.Email,
                    Enviado = false,
                    Error = "El cliente no tiene correo electrónico registrado."
                };
            try
            {
                // The default subject shows the current month and year in the current culture's
                // month name.
                var subject = asunto ?? $"Estado de Cuenta – {edo.NombreCliente} – {HorarioSistema.Ahora().Date:MMMM yyyy}";
                var body = GenerarCuerpoCorreo(edo, mensajeExtra);

                // El envío usa la configuración y el motor de CorreoService; el parámetro config no se usa.
                var cfg = CorreoService.ObtenerConfig()
                          ?? throw new InvalidOperationException("No hay configuración de correo.");
                if (!cfg.EsValido) throw new InvalidOperationException(cfg.QueFalta);
                // The send is awaited synchronously here because the whole method already runs on
                // a thread-pool thread.
                CorreoService.EnviarConAsync(cfg, edo.Email, subject, body).GetAwaiter().GetResult();

                return new ResultadoEnvioCorreo
                {
                    IdCliente = edo.IdCliente,
                    NombreCliente = edo.NombreCliente,
                    TipoCliente = IxriZo.Consultas.TipoClienteReporte.Canonico(edo.TipoCliente),
                    Email = edo.Email,
                    Enviado = true
                };
            }
            catch (Exception ex)
            {
                // Any failure while building or sending is logged, and only the returned log folio
                // goes into the user-facing error text.
                var folio = IxriZo.Diagnostico.ErroresUi.Registrar(
                    "CobranzaService.EnviarEstadoCuenta", ex, $"IdCliente={edo.IdCliente}");
                return new ResultadoEnvioCorreo
                {
                    IdCliente = edo.IdCliente,
                    NombreCliente = edo.NombreCliente,
                    TipoCliente = IxriZo.Consultas.TipoClienteReporte.Canonico(edo.TipoCliente),
                    Email = edo.Email,
                    Enviado = false,
                    Error = "No se pudo enviar (folio " + folio + ")."
                };
            }
        });
    }

    /// <summary>
    /// Sends statements to the customers of the aging report, one after another, reporting progress
    /// and honouring cancellation.
    /// </summary>
    public async Task<List<ResultadoEnvioCorreo>> EnvioMasivoAsync(
        FiltroEstadoCuenta filtro, ConfigCorreo config,
        IProgress<(int actual, int total, string msg)>? progreso = null,
        CancellationToken cancellationToken = default)
    {
        var resultados = new List<ResultadoEnvioCorreo>();
        // The aging filter (customer, type, only overdue, cut-off) selects who receives mail,
        // while Desde and Hasta of the same filter set each statement's period.
        var lista = await ObtenerAntiguedadSaldosAsync(filtro);
        int total = lista.Count, i = 0;

        foreach (var a in lista)
        {
            // Cancellation is checked at the top of each customer, and the pause below also
            // listens to the token, so a cancel takes effect between sends.
            cancellationToken.ThrowIfCancellationRequested();
            i++;
            // Progress is reported for every aging row, including those skipped below, so actual
            // reaches total even when few mails are sent.
            progreso?.Report((i, total, $"Enviando a {a.Cliente}…"));

            // Customers whose aging total is zero or negative are skipped without a result entry.
            if (a.Total <= 0) continue;

            var edo = await GenerarEstadoCuentaAsync(a.IdCliente, filtro.Desde, filtro.Hasta);
            // A customer that no longer exists gives a null statement and is skipped without a
            // result entry.
            if (edo is null) continue;

            var res = await EnviarEstadoCuentaAsync(edo, config);
            resultados.Add(res);
            // A fixed pause between sends spaces the mails out; after it, ConfigureAwait(false)
            // lets the loop continue on a pool thread.
            await Task.Delay(400, cancellationToken).ConfigureAwait(false); // pausa anti-spam
        }
        return resultados;
    }

    /// <summary>
    /// Writes the statement as a comma-separated text file in the given folder and returns the full
    /// path.
    /// </summary>
    public async Task<string> ExportarEstadoCuentaExcelAsync(EstadoCuentaCliente edo, string carpeta)
    {
        return await Task.Run(() =>
        {
            // The file name uses the customer's name with spaces turned into underscores plus the
            // current system day, so a second export the same day overwrites the first.
            var archivo = Path.Combine(
                carpeta, $"EdoCta_{edo.NombreCliente.Replace(" ", "_")}_{HorarioSistema.Ahora().Date:yyyyMMdd}.csv");

            // append is false, so an existing file of that name is replaced.
            using var sw = new StreamWriter(archivo, false, Encoding.UTF8);
            sw.WriteLine("ESTADO DE CUENTA");
            sw.WriteLine("Cliente:," + edo.NombreCliente);
            sw.WriteLine("RFC:," + edo.RFC);
            if (!string.IsNullOrEmpty(edo.TipoCliente)) sw.WriteLine("Tipo de cliente:," + edo.TipoCliente);
            sw.WriteLine($"Fecha de Corte:,{edo.FechaCorte:dd/MM/yyyy}");
            sw.WriteLine($"Saldo Anterior:,{edo.SaldoAnterior:F2}");
            sw.WriteLine();
            sw.WriteLine("Fecha,Tipo,Folio,Cargo,Abono,Saldo Acumulado,Moneda,Referencia");
            foreach (var m in edo.Movimientos)
                sw.WriteLine($"{m.Fecha:dd/MM/yyyy},{m.TipoDoc},{m.Folio},{m.Cargo:F2},{m.Abono:F2},{m.SaldoAcumulado:F2},{m.Moneda},{m.Referencia}");
            sw.WriteLine();
            sw.WriteLine($"Total Cargos:,{edo.TotalCargos:F2}");
            sw.WriteLine($"Total Abonos:,{edo.TotalAbonos:F2}");
            sw.WriteLine($"Saldo Actual:,{edo.SaldoActual:F2}");

            return archivo;
        });
    }

    // ── Configuración de correo ───────────────────────────────────────────
    public ConfigCorreo? ObtenerConfigCorreo()
    {
        // Any failure, including a missing table, ends in null, the same value returned when the
        // table has no rows.
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new(
                "SELECT TOP 1 Smtp,Puerto,Usuario,Password,Ssl,NombreRemitente FROM dbo.ConfigCorreo ORDER BY IdConfigCorreo DESC", cnn);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            // The newest row wins; NULL columns become empty strings, the port falls back to 587
            // and a NULL SSL flag counts as enabled.
            return new ConfigCorreo
            {
                Smtp = rd.IsDBNull(0) ? "" : rd.GetString(0),
                Puerto = rd.IsDBNull(1) ? 587 : rd.GetInt32(1),
                Usuario = rd.IsDBNull(2) ? "" : rd.GetString(2),
                Password = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Ssl = rd.IsDBNull(4) || rd.GetBoolean(4),
                NombreRemitente = rd.IsDBNull(5) ? "" : rd.GetString(5),
            };
        }
        catch { return null; }
    }

    // ── Recordatorios masivos de saldos vencidos ──────────────────────────

    public async Task<List<ResultadoEnvioCorreo>> EnviarRecordatoriosVencidosAsync(
        ConfigCorreo config,
        IProgress<(int actual, int total)>? progreso = null)
    {
        // Los clientes con saldo vencido salen de la cartera del libro, la misma que usa el Estado de Cuenta.
        var idsVencidos = await Task.Run(() =>
        {
            // Only customers with a positive overdue amount in the ledger portfolio, measured at
            // the current system time, are reminded.
            var ids = new List<int>();
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            var esq = LibroClientesSql.Detectar(cnn);
            foreach (var kv in LibroClientesSql.LeerCarteraPorCliente(cnn, esq, HorarioSistema.Ahora(), ""))
                if (kv.Value.Vencido > 0) ids.Add(kv.Key);
            // Sorting by id gives a stable sending order, since the portfolio dictionary does not
            // promise one.
            ids.Sort();
            return ids;
        });

        var resultados = new List<ResultadoEnvioCorreo>();
        // Progress counts from 1, so the last report is (Count, Count).
        for (int i = 0; i < idsVencidos.Count; i++)
        {
            progreso?.Report((i + 1, idsVencidos.Count));
            // No period is passed, so each reminder's statement runs from the start of the history
            // to today with a previous balance of 0.
            var edo = await GenerarEstadoCuentaAsync(idsVencidos[i]);
            if (edo is null) continue;
            var asunto = $"Recordatorio de pago – Saldo vencido – {edo.NombreCliente}";
            var msg = "Le recordamos que registra saldo vencido pendiente de pago. " +
                      "A continuación encontrará su estado de cuenta. " +
                      "Si ya realizó el pago, por favor haga caso omiso de este aviso.";
            // The fixed reminder text goes in as the extra message and appears above the balance
            // boxes in the HTML body.
            resultados.Add(await EnviarEstadoCuentaAsync(edo, config, asunto, msg));
        }
        return resultados;
    }

    // ── Cartera — una sola función para todo el módulo ────────────────────

    /// <summary>
    /// Saldo, vencido y días vencidos de UN cliente desde el libro, a la fecha actual del sistema.
    /// Si el cliente no está entre los que clasifica el libro, es un cliente sin saldo.
    /// </summary>
    private static IxriZo.Core.Cobranza.CarteraVencida.Resultado CarteraDeUnCliente(SqlConnection cnn, int idCliente)
    {
        // Each call detects the ledger schema again on the supplied connection, so callers need
        // not pass it in.
        var esq = LibroClientesSql.Detectar(cnn);
        // The predicate limits the ledger rows to this customer, and the callback binds @idCli on
        // the command the helper builds, so only one customer is computed.
        var porCliente = LibroClientesSql.LeerCarteraPorCliente(
            cnn, esq,
            IxriZo.Configuracion.HorarioSistema.Ahora(),
            " AND m.IdCliente = @idCli",
            cmd => cmd.Parameters.AddWithValue("@idCli", idCliente));
        // A customer with no ledger rows is not in the dictionary and gets a new,
        // default-constructed result instead of null, so callers can read its fields directly.
        return porCliente.TryGetValue(idCliente, out var c)
            ? c
            : new IxriZo.Core.Cobranza.CarteraVencida.Resultado();
    }

    /// <summary>
    /// Maps one row of the period query in GenerarEstadoCuentaAsync by position, so the column
    /// order here must match that SELECT.
    /// </summary>
    private static MovimientoCliente LeerMovimiento(SqlDataReader rd)
    {
        // NumeroParcialidad is read with GetInt16, which works only while the view returns that
        // column as smallint; a NULL maps to a null int.
        var m = new MovimientoCliente
        {
            IdMovimiento  = rd.GetInt32(0),
            IdCliente     = rd.GetInt32(1),
            NombreCliente = rd.GetString(2),
            RFC           = rd.GetString(3),
            Fecha         = rd.GetDateTime(4),
            TipoDoc       = rd.GetString(5),
            SubTipo       = rd.GetString(6),
            Folio         = rd.GetString(7),
            Cargo         = rd.GetDecimal(8),
            Abono         = rd.GetDecimal(9),
            Moneda        = rd.GetString(11),
            TipoCambio    = rd.GetDecimal(12),
            ImporteMXN    = rd.GetDecimal(13),
            UUID          = rd.GetString(14),
            NumeroParcialidad = rd.IsDBNull(15) ? (int?)null : rd.GetInt16(15)
        };
        return m;
    }

    /// <summary>
    /// Creates a ControlCredito row for the customer only when none exists, on its own connection
    /// rather than the caller's.
    /// </summary>
    private static void AsegurarControlCredito(int idCliente)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using (SqlCommand chk = new(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.ControlCredito WHERE IdCliente=@id) THEN 1 ELSE 0 END", cnn))
        {
            chk.Parameters.AddWithValue("@id", idCliente);
            // An existing row ends the method before the limit and credit days are looked up.
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1) return;
        }

        // El alta toma el límite del cliente y los días de crédito resueltos para él, con el global de respaldo.
        var limite = IxriZo.Clientes.LimiteCreditoCliente.Obtener(idCliente);
        // The customer's own credit days are resolved with the caja's global value as the
        // fallback, and only the resulting Dias is stored.
        var dias   = DiasCreditoRepo.Resolver(idCliente,
            DiasCreditoRepo
                   .GlobalDeLaCaja()).Dias;
        using SqlCommand ins = new(
            "IF NOT EXISTS (SELECT 1 FROM dbo.ControlCredito WHERE IdCliente=@id)\r\n" +
            "                  INSERT INTO dbo.ControlCredito (IdCliente, LimiteCredito, DiasCredito) VALUES (@id, @lim, @dias);", cnn);
        // The INSERT repeats the existence check inside the same statement, so a row created after
        // the first check is not inserted a second time.
        ins.Parameters.AddWithValue("@id", idCliente);
        ins.Parameters.AddWithValue("@lim", limite);
        ins.Parameters.AddWithValue("@dias", dias);
        ins.ExecuteNonQuery();
    }

    // ── Cuerpo HTML del Estado de Cuenta ─────────────────────────────────
    private static string GenerarCuerpoCorreo(EstadoCuentaCliente edo, string? mensajeExtra)
    {
        // The mail body is one self-contained HTML string with an inline style block, since mail
        // clients do not load outside style sheets.
        var sb = new StringBuilder();
        sb.Append("<html><head><style>body{font-family:Arial,sans-serif;font-size:12px;}")
          .Append("table{border-collapse:collapse;width:100%}")
          .Append("th{background:#1a4b7a;color:#fff;padding:6px;text-align:left}")
          .Append("td{padding:5px;border-bottom:1px solid #ddd}")
          .Append(".vencido{color:#c00;font-weight:bold}")
          .Append(".caja{display:inline-block;background:#f0f4ff;border:1px solid #1a4b7a;border-radius:6px;padding:12px 20px;margin:8px}")
          .Append("</style></head><body>");

        sb.Append($"<h2 style='color:#1a4b7a'>Estado de Cuenta — {edo.NombreCliente}</h2>");
        // The customer type is HTML-encoded before it is placed inside the paragraph.
        if (!string.IsNullOrEmpty(edo.TipoCliente))
            sb.Append($"<p style='color:#555;margin:0 0 8px 0'>Tipo de cliente: <b>{WebUtility.HtmlEncode(edo.TipoCliente)}</b></p>");
        if (!string.IsNullOrEmpty(mensajeExtra))
            sb.Append($"<p>{mensajeExtra}</p>");

        // Balances use the C2 currency format of the current culture, while the table rows below
        // use N2 plain numbers.
        sb.Append("<div>")
          .Append($"<span class='caja'><b>Saldo Actual</b><br/><big>{edo.SaldoActual:C2}</big></span>")
          .Append($"<span class='caja'><b>Vencido</b><br/><big style='color:#c00'>{edo.SaldoVencido:C2}</big></span>")
          .Append($"<span class='caja'><b>Vigente</b><br/><big>{edo.SaldoVigente:C2}</big></span>")
          .Append("</div><br/>");

        sb.Append("<table><tr><th>Fecha</th><th>Tipo</th><th>Folio</th><th>Cargo</th><th>Abono</th><th>Saldo</th></tr>");
        foreach (var m in edo.Movimientos)
        {
            // Rows whose movement counts as overdue get the vencido class, shown bold and coloured
            // by the style block above.
            var cls = m.EsVencido ? " class='vencido'" : "";
            sb.Append($"<tr{cls}><td>{m.Fecha:dd/MM/yyyy}</td><td>{m.TipoDoc}</td><td>{m.Folio}</td>")
              .Append($"<td>{m.Cargo:N2}</td><td>{m.Abono:N2}</td><td>{m.SaldoAcumulado:N2}</td></tr>");
        }
        sb.Append("</table>");
        // The footer shows the system time when the body was built, not the statement's cut-off
        // date.
        sb.Append($"<p style='color:#666;font-size:10px'>Generado el {HorarioSistema.Ahora():dd/MM/yyyy HH:mm}</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }
}
