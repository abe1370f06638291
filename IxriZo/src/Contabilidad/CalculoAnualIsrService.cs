/*
 * Works out a legal entity's annual income tax and the annual inflation adjustment, then stores
 * the result. PrepararAjuste builds signed month-end balances per account and passes them to
 * AjusteAnualInflacion.Calcular. Preparar gathers ledger results, payroll exemptions,
 * non-deductible expenses, depreciation, manual reconciliation items and saved provisional
 * payments, and passes them to CalculoAnualIsr.Calcular. GuardarEnTrx runs Preparar again inside
 * its own transaction and refuses to save if the key figures moved. It then marks the prior
 * current calculation as replaced, inserts the new one and leaves a draft journal entry holding
 * only the difference against entries already approved. Most public methods open their own
 * connection and transaction and hand off to an internal variant that takes the caller's
 * connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>Cálculo anual del ISR de las personas morales y físicas (artículo 9 de la Ley del ISR; Título IV Capítulo II para el RESICO).</summary>
public static class CalculoAnualIsrService
{
    /// <summary>Origen de la póliza que deja el contador al aprobar (constante del programa).</summary>
    public const string OrigenPoliza = "CalculoAnualIsr";

    /// <summary>Folio del documento provisional: uno por ejercicio.</summary>
    public static string FolioPoliza(int ejercicio) => $"ISRA-{ejercicio:0000}";

    /// <summary>
    /// Mexican Spanish culture used only for display text: N2, N0 and C2 amounts and month names in
    /// warnings and audit descriptions. Stored values and identifiers use InvariantCulture instead.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// Message returned as a rejection, or thrown, whenever EsquemaDisponible reports that any of
    /// the required tables or the catalogue column is absent.
    /// </summary>
    private static readonly string SinEsquema = "Esta base todavía no tiene el cálculo anual del ISR (faltan las migraciones V694 y V697). Corra Verificar/Reparar tablas.";

    // ── Base ─────────────────────────────────────────────────────────────────

    internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction trx = null)
    {
        // A single round trip checks four tables and one catalogue column. The CASE yields 1 only
        // when every object exists, so a partly migrated base still counts as unavailable and
        // callers stop before touching any of them.
        using var c = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.CalculosAnualesIsr', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.ConciliacionFiscalPartidas', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.TarifaResicoPfAnual', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.IsrEjercicioDatos', N'U') IS NOT NULL
             AND COL_LENGTH('dbo.CuentasContables', 'AjusteInflacion') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
        // The CASE always returns exactly one row holding 0 or 1, so ExecuteScalar never yields
        // null here.
        return Convert.ToInt32(c.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Hands SondaEsquema a probe name and the check above. The lambda passes no transaction, so
    /// the check runs on whatever connection the probe supplies.
    /// </summary>
    internal static ResultadoSonda SondearEsquema() =>
        SondaEsquema.Preguntar("CalculoAnualIsrService", cnn => EsquemaDisponible(cnn), null);

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is missing, so any non-null
    /// result means the column exists. The table name is prefixed with dbo. and sent as a parameter
    /// rather than spliced into the SQL.
    /// </summary>
    private static bool Col(SqlConnection cnn, SqlTransaction trx, string tabla, string col)
    {
        using var c = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn, trx);
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        c.Parameters.AddWithValue("@c", col);
        var v = c.ExecuteScalar();
        return v != null && v != DBNull.Value;
    }

    /// <summary>
    /// OBJECT_ID with type 'U' matches only user tables, so a view or synonym with the same name
    /// reports false. Callers use this to skip optional modules such as payroll or expenses.
    /// </summary>
    private static bool Tabla(SqlConnection cnn, SqlTransaction trx, string tabla)
    {
        using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(c.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Reads all legal entities once and returns two things: the requested one, null when the id is
    /// unknown, and the principal. The principal is the first entity with EsPrincipal set; when
    /// several are set or none is, the lowest id wins. With ids 1 and 3 where only 3 is flagged,
    /// principal is 3; with none flagged it is 1; with no entities it is null.
    /// </summary>
    private static (RazonSocial? razon, int? principal) Razon(SqlConnection cnn, SqlTransaction trx, int idRazonSocial)
    {
        var razones = RazonesSocialesService.Leer(cnn, trx);
        // The cast to the nullable type makes FirstOrDefault give null for an unknown id instead
        // of a default struct, which is what the null checks in the callers rely on.
        var razon = razones.Where(r => r.IdRazonSocial == idRazonSocial).Select(r => (RazonSocial?)r).FirstOrDefault();
        var principal = razones.OrderByDescending(r => r.EsPrincipal).ThenBy(r => r.IdRazonSocial)
                               .Select(r => (int?)r.IdRazonSocial).FirstOrDefault();
        return (razon, principal);
    }

    /// <summary>Texto de la clase anotada en la casilla de una cuenta.</summary>
    internal static string TextoDeCasilla(string x) => AjusteAnualInflacion.ClaseDeCasilla(x) is { } c
        ? AjusteAnualInflacion.Texto(c)
        : "lo que diga el código agrupador";

    // ── Ajuste anual por inflación (art. 44 y 44-Bis) ───────────────────────

    /// <summary>Calcula el ajuste. No escribe nada.</summary>
    public static AjusteInflacionPreparado PrepararAjuste(int idRazonSocial, int ejercicio, int mesInicio)
    {
        // Uses a fresh connection with no transaction, so the preview reads committed data and
        // leaves nothing behind. The connection is disposed when the method returns.
        using var cnn = SqlConnectionFactory.OpenNew();
        return PrepararAjuste(cnn, null, idRazonSocial, ejercicio, mesInicio);
    }

    internal static AjusteInflacionPreparado PrepararAjuste(SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int ejercicio, int mesInicio)
    {
        // Warnings collected while preparing. They are returned both with a rejection and with a
        // successful result, so the user sees everything noticed up to the point of failure.
        var avisos  = new List<string>();
        var (razon, _) = Razon(cnn, trx, idRazonSocial);
        string nombre = razon?.Nombre ?? "";
        // Rejection helper: no result and an empty account list, but the entity name, year, start
        // month and warnings gathered so far are kept.
        AjusteInflacionPreparado Rechazar(string m) => new(idRazonSocial, nombre, ejercicio, mesInicio, null, [], avisos, m);
        if (!EsquemaDisponible(cnn, trx)) return Rechazar(SinEsquema);
        if (razon == null) return Rechazar("La razón social elegida no existe en Contabilidad → Razones sociales.");
        // Checking the month here keeps the DateTime constructors below from throwing for 0 or 13.
        if (mesInicio is < 1 or > 12) return Rechazar("El ejercicio empieza en un mes de enero a diciembre.");

        // 1) Casillas capturadas (gana a todo).
        var casillas = new Dictionary<string, ClaseAjusteInflacion>(StringComparer.Ordinal);
        // Manual classes override everything else. A stored value that ClaseDeCasilla does not
        // recognise is skipped, as if the account had no manual class. Codes are trimmed before
        // being used as keys.
        using (var c = new SqlCommand("SELECT Codigo, AjusteInflacion FROM dbo.CuentasContables WHERE AjusteInflacion IS NOT NULL", cnn, trx))
        using (var r = c.ExecuteReader())
            while (r.Read()) if (AjusteAnualInflacion.ClaseDeCasilla(r.GetString(1)) is { } cl) casillas[r.GetString(0).Trim()] = cl;

        // 2) Saldo de cada cuenta al cierre de cada mes del ejercicio, sin los asientos de cierre.
        int n = 12 - mesInicio + 1;
        // Per account: name, grouping code, nature and one balance per month from mesInicio
        // through December. The array length is 12 − mesInicio + 1, so a year starting in April
        // has 9 slots (April through December).
        var meses    = new Dictionary<string, (string nombre, string agrupador, NaturalezaCuenta naturaleza, decimal[] saldos)>(StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            int mes = mesInicio + i;
            // Last day of the month. For February 2024, the first of the month plus one month
            // minus one day gives 29 February. Every balance accumulates from 1 January of the
            // year even when mesInicio is later, and closing entries are always excluded.
            var hasta = new DateTime(ejercicio, mes, 1).AddMonths(1).AddDays(-1);
            var b = ContabilidadService.ArmarBalanza(cnn, trx, ejercicio, new DateTime(ejercicio, 1, 1), hasta,
                                                    CierreEnBalanza.Excluir, idRazonSocial);
            // The empty-ledger warning is added once, only on the last month's balance and only
            // when that balance reports a reason. This avoids repeating it for every month.
            if (b.Renglones.Count == 0 && b.Motivo.Length > 0 && i == n - 1)
                avisos.Add("El libro no tiene saldos en el ejercicio: " + b.Motivo);
            // Only rows not flagged Acumulada enter, so each account is counted once per month.
            foreach (var x in b.Renglones.Where(r => !r.Acumulada))
            {
                // The first time an account appears it gets a zeroed array, so months with no row
                // for that account stay at 0. The tuple is copied, but the array inside it is
                // shared, so writing m.saldos[i] updates the stored entry.
                if (!meses.TryGetValue(x.Cuenta, out var m)) meses[x.Cuenta] = m = (x.Nombre, x.CodigoAgrupador, x.Naturaleza, new decimal[n]);
                m.saldos[i] = x.SaldoFinal;
            }
        }

        // 3) Clase de cada cuenta: la casilla gana al código agrupador; sin casilla solo entran
        //    las cuentas de balance (agrupador que empieza con 1 o 2). El saldo va firmado según
        //    la clase y la naturaleza de la cuenta.
        var cuentas = new List<SaldosCuentaAjuste>();
        // Display rows that keep both sources of the class: the one from the grouping code, with
        // its porDato text, and the manual one. This lets the user see which one the engine used.
        var vistas  = new List<(string cuenta, string nombre, string agrupador, ClaseAjusteInflacion clase, string porDato, ClaseAjusteInflacion? casilla, ClaseAjusteInflacion motor)>();
        // Ordinal key order makes the account list, and the order sent to the engine, the same on
        // every run.
        foreach (var (cuenta, (nombreCuenta, agr, nat, saldos)) in meses.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var (clasePorAgrupador, porDato) = AjusteAnualInflacion.ClasePorAgrupador(agr);
            ClaseAjusteInflacion? casilla = casillas.TryGetValue(cuenta, out var capturada) ? capturada : null;
            var clase = casilla ?? clasePorAgrupador;
            char primero = (agr ?? "").Trim().FirstOrDefault();
            // Without a manual class, only accounts whose grouping code starts with 1 or 2 enter.
            // A missing or blank code gives '\0' and is left out. With a manual class, any account
            // enters, including a results account.
            if (casilla == null && primero is not ('1' or '2')) continue;
            bool deudora = nat == NaturalezaCuenta.Deudora;
            // Signs each monthly balance by class and nature. In the Credito class, debit-nature
            // balances keep their sign and credit-nature balances are negated. In any other class
            // it is the reverse. A credit-nature account with 1,000 every month therefore goes in
            // as −1,000 under Credito and as +1,000 otherwise.
            var promedios = saldos.Select(x => clase == ClaseAjusteInflacion.Credito ? (deudora ? x : -x) : (deudora ? -x : x)).ToList();
            cuentas.Add(new(cuenta, nombreCuenta, agr, clase, casilla.HasValue, promedios));
            vistas.Add((cuenta, nombreCuenta, agr, clasePorAgrupador, porDato, casilla, clase));
        }

        // 4) El cálculo con el INPC capturado.
        var inpc = ActivosFijosService.LeerInpc(cnn, trx);
        // Runs the engine from mesInicio to month 12 with the captured INPC table. The engine's
        // own warnings are appended, and its rejection becomes this method's rejection at the
        // return.
        var res = AjusteAnualInflacion.Calcular(ejercicio, mesInicio, 12, cuentas, inpc);
        avisos.AddRange(res.Avisos);
        // Average per account from the engine detail, used only for display. An account missing
        // from the detail shows 0.
        var prom = res.Detalle.ToDictionary(d => d.Cuenta, d => d.Promedio, StringComparer.Ordinal);

        // Vista is a local function declared below the return. It reads prom, so prom must be
        // built before this line.
        var muestra = vistas.Select(Vista).ToList();
        return new(idRazonSocial, nombre, ejercicio, mesInicio, res, muestra, avisos, res.Rechazo);

        // Builds a display row from the classification tuple plus the engine's average for that
        // account.
        CuentaAjusteVista Vista((string cuenta, string nombre, string agrupador, ClaseAjusteInflacion clase, string porDato, ClaseAjusteInflacion? casilla, ClaseAjusteInflacion motor) x)
            => new(x.cuenta, x.nombre, x.agrupador, x.clase, x.porDato, x.casilla, x.motor,
                prom.TryGetValue(x.cuenta, out var p) ? p : 0m);
    }

    /// <summary>Anota a mano la clase de una cuenta (o la quita, con <c>null</c>). La audita.</summary>
    public static void GuardarCasilla(string cuenta, ClaseAjusteInflacion? clase, string motivo)
    {
        // Runs in its own transaction. Commit is reached only when the update and the audit both
        // succeed; an exception disposes the transaction uncommitted, so neither is kept.
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        GuardarCasillaEnTrx(cnn, trx, cuenta, clase, motivo);
        trx.Commit();
    }

    internal static void GuardarCasillaEnTrx(SqlConnection cnn, SqlTransaction trx, string cuenta, ClaseAjusteInflacion? clase, string motivo)
    {
        // The schema check comes before the reason check, so on an unmigrated base the schema
        // message wins.
        if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);
        if (string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Escriba el motivo: el cambio queda en la bitácora de la cuenta.");

        // UPDLOCK: dos operadores pueden tener abierta la misma casilla.
        const string SelUpd = "SELECT AjusteInflacion FROM dbo.CuentasContables WITH (UPDLOCK) WHERE Codigo = @c";
        // Class text stored before the change. It is null when the account has no manual class.
        string antes;
        using (var c = new SqlCommand(SelUpd, cnn, trx))
        {
            // The code is trimmed and sent as NVarChar(30). The UPDLOCK in the query keeps the row
            // locked until the transaction ends, so two concurrent edits of the same account run
            // one after the other.
            c.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 30).Value = cuenta.Trim();
            var v = c.ExecuteScalar();
            // ExecuteScalar gives null only when no row matches. A row with a NULL column comes
            // back as DBNull, which the `as string` turns into null.
            if (v == null) throw new InvalidOperationException($"La cuenta {cuenta} no existe en el catálogo.");
            antes = v as string;
        }
        // Text to store for the chosen class; for a null class it is written to the column as
        // NULL.
        string despues = AjusteAnualInflacion.ValorDeCasilla(clase);
        // Compares ordinally, and null equals null. When nothing changes there is no update and no
        // audit entry.
        if (string.Equals(antes, despues, StringComparison.Ordinal)) return;   // mismo valor: sin bitácora

        using (var c = new SqlCommand("UPDATE dbo.CuentasContables SET AjusteInflacion = @v WHERE Codigo = @c", cnn, trx))
        {
            // A null value is sent as DBNull, which clears the manual class so the grouping code
            // decides again.
            c.Parameters.Add("@v", System.Data.SqlDbType.NVarChar, 10).Value = (object)despues ?? DBNull.Value;
            c.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 30).Value = cuenta.Trim();
            c.ExecuteNonQuery();
        }
        // Both sides go through TextoDeCasilla, so a cleared or unrecognised value reads as the
        // grouping-code fallback text rather than an empty string.
        string desc = $"Cuenta {cuenta.Trim()} en el ajuste anual por inflación: " +
                      $"{TextoDeCasilla(antes)} → {TextoDeCasilla(despues)}. Motivo: {motivo.Trim()}";
        // The description is cut to 1,000 characters before logging, and the log runs inside the
        // same transaction as the update.
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Cuenta en el ajuste anual por inflación",
            desc.Length > 1000 ? desc[..1000] : desc, "CuentaContable", cuenta.Trim(), "Info", nameof(CalculoAnualIsrService));
    }

    // ── Partidas a mano de la conciliación ───────────────────────────────────

    /// <summary>Las partidas a mano activas del ejercicio.</summary>
    public static List<PartidaConciliacionManual> Partidas(int idRazonSocial, int ejercicio)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // The public read checks the schema; the internal overload does not, so its callers must
        // check first.
        if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);
        return Partidas(cnn, null, idRazonSocial, ejercicio);
    }

    /// <summary>
    /// Returns only active items of one entity and year, in id order. Deactivated items remain in
    /// the table but never appear here, so they never enter Preparar.
    /// </summary>
    internal static List<PartidaConciliacionManual> Partidas(SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int ejercicio)
    {
        var r = new List<PartidaConciliacionManual>();
        using var c = new SqlCommand(@"
SELECT IdPartida, Concepto, Importe, EsIngreso, Motivo, Fecha FROM dbo.ConciliacionFiscalPartidas
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej AND Activa = 1 ORDER BY IdPartida", cnn, trx);
        c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = idRazonSocial;
        c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio;
        using var rd = c.ExecuteReader();
        while (rd.Read())
            r.Add(new PartidaConciliacionManual(rd.GetInt32(0), rd.GetString(1), rd.GetDecimal(2),
                                                rd.GetBoolean(3), rd.GetString(4), rd.GetDateTime(5)));
        return r;
    }

    /// <summary>Alta con su motivo: queda en la bitácora.</summary>
    public static int AgregarPartida(int idRazonSocial, int ejercicio, string concepto, decimal importe, bool esIngreso, string motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        // Records the signed-in user's id, or 1 when there is no current user.
        int id = AgregarPartidaEnTrx(cnn, trx, idRazonSocial, ejercicio, concepto, importe, esIngreso, motivo,
                                     Program.UsuarioActual?.IdUsuario ?? 1);
        trx.Commit();
        return id;
    }

    internal static int AgregarPartidaEnTrx(SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int ejercicio,
        string concepto, decimal importe, bool esIngreso, string motivo, int idUsuario)
    {
        if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);
        if (string.IsNullOrWhiteSpace(concepto)) throw new InvalidOperationException("Escriba el concepto de la partida.");
        if (string.IsNullOrWhiteSpace(motivo))   throw new InvalidOperationException("Escriba el motivo: la partida queda en la bitácora.");
        // Rounds to cents away from zero before the zero test, so 0.004 becomes 0 and is rejected,
        // while 0.005 becomes 0.01 and is accepted. A positive amount raises fiscal profit and a
        // negative one lowers it.
        importe = Math.Round(importe, 2, MidpointRounding.AwayFromZero);
        if (importe == 0) throw new InvalidOperationException("La partida lleva un importe distinto de cero: positivo si aumenta la utilidad fiscal, negativo si la disminuye.");

        int id;
        // The timestamp is an SQL expression from HorarioSistema spliced into the statement.
        // SCOPE_IDENTITY in the same batch returns the id of this insert, not one made by a
        // trigger.
        using (var c = new SqlCommand(@"
INSERT INTO dbo.ConciliacionFiscalPartidas (IdRazonSocial, Ejercicio, Concepto, Importe, EsIngreso, Motivo, IdUsuario, Fecha)
VALUES (@rz, @ej, @c, @i, @ing, @m, @u, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
        {
            c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = idRazonSocial;
            c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio;
            // Concept trimmed and cut to 200 characters to fit its column. The audit text below
            // uses the full trimmed concept.
            c.Parameters.Add("@c", System.Data.SqlDbType.NVarChar, 200).Value = concepto.Trim().Length > 200 ? concepto.Trim()[..200] : concepto.Trim();
            c.Parameters.Add("@i", System.Data.SqlDbType.Decimal).Value = importe;
            // Precision 18 and scale 2 match the cent rounding applied above.
            c.Parameters["@i"].Precision = 18; c.Parameters["@i"].Scale = 2;
            c.Parameters.Add("@ing", System.Data.SqlDbType.Bit).Value = esIngreso;
            c.Parameters.Add("@m", System.Data.SqlDbType.NVarChar, 300).Value = motivo.Trim().Length > 300 ? motivo.Trim()[..300] : motivo.Trim();
            c.Parameters.Add("@u", System.Data.SqlDbType.Int).Value = idUsuario;
            id = Convert.ToInt32(c.ExecuteScalar());
        }
        // Amount formatted with the Mexican culture, for example 1,234.50. Income items get a
        // suffix so the audit log shows which side they fall on.
        string desc = $"Partida a mano {id} de la conciliación {ejercicio} (razón social {idRazonSocial}): «{concepto.Trim()}» por {importe.ToString("N2", Mx)}" +
                      $"{(esIngreso ? " (ingreso acumulable)" : "")}. Motivo: {motivo.Trim()}";
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Partida de la conciliación fiscal",
            desc.Length > 1000 ? desc[..1000] : desc, "ConciliacionFiscalPartida", id.ToString(CultureInfo.InvariantCulture),
            "Info", nameof(CalculoAnualIsrService));
        return id;
    }

    /// <summary>Baja con su motivo: la partida deja de contar en el cálculo del ejercicio.</summary>
    public static void DarDeBajaPartida(int idPartida, string motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        DarDeBajaPartidaEnTrx(cnn, trx, idPartida, motivo, Program.UsuarioActual?.IdUsuario ?? 1);
        trx.Commit();
    }

    /// <summary>
    /// Takes no schema check. The row filter alone decides whether the deactivation applies.
    /// </summary>
    internal static void DarDeBajaPartidaEnTrx(SqlConnection cnn, SqlTransaction trx, int idPartida, string motivo, int idUsuario)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new InvalidOperationException("Escriba el motivo de la baja: queda en la bitácora.");
        // The Activa = 1 condition means a second deactivation touches no rows. The row is kept,
        // with who, why and when it was deactivated.
        using (var c = new SqlCommand(@"
UPDATE dbo.ConciliacionFiscalPartidas SET Activa = 0, IdUsuarioBaja = @u, MotivoBaja = @m, FechaBaja = " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @"
 WHERE IdPartida = @id AND Activa = 1", cnn, trx))
        {
            c.Parameters.Add("@u", System.Data.SqlDbType.Int).Value = idUsuario;
            c.Parameters.Add("@m", System.Data.SqlDbType.NVarChar, 300).Value = motivo.Trim().Length > 300 ? motivo.Trim()[..300] : motivo.Trim();
            c.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idPartida;
            // Anything other than one affected row, whether an unknown id or an item already
            // deactivated, throws. The audit entry is therefore written only for a real change.
            if (c.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("La partida ya estaba dada de baja o no existe.");
        }
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Baja de partida de la conciliación fiscal",
            $"Partida {idPartida} dada de baja. Motivo: {motivo.Trim()}", "ConciliacionFiscalPartida",
            idPartida.ToString(CultureInfo.InvariantCulture), "Info", nameof(CalculoAnualIsrService));
    }

    // ── Tablas anuales ───────────────────────────────────────────────────────

    /// <summary>Tarifa anual del art. 152 de la Ley del ISR del ejercicio, o vacía si la base no la tiene.</summary>
    internal static List<IsrCalculo.Rango> TarifaAnual(SqlConnection cnn, SqlTransaction trx, int ejercicio)
    {
        // Returns an empty list when the payroll tax table is absent. Otherwise it returns the
        // year's ANUAL rows sorted by lower limit, with a NULL upper limit read as an open top
        // bracket.
        var r = new List<IsrCalculo.Rango>();
        if (!Tabla(cnn, trx, "NominaTablaIsr")) return r;
        using var c = new SqlCommand(@"
SELECT LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente FROM dbo.NominaTablaIsr
 WHERE Vigencia = @v AND Periodicidad = @p ORDER BY LimiteInferior", cnn, trx);
        // The year is matched as invariant text in Vigencia, for example "2024".
        c.Parameters.Add("@v", System.Data.SqlDbType.NVarChar, 10).Value = ejercicio.ToString(CultureInfo.InvariantCulture);
        c.Parameters.Add("@p", System.Data.SqlDbType.NVarChar, 10).Value = "ANUAL";
        using var rd = c.ExecuteReader();
        while (rd.Read())
            r.Add(new IsrCalculo.Rango(rd.GetDecimal(0),
                            rd.IsDBNull(1) ? null : rd.GetDecimal(1),
                            rd.GetDecimal(2), rd.GetDecimal(3)));
        return r;
    }

    /// <summary>Tabla anual RESICO del art. 113-E. <paramref name="deEjercicio"/> dice de qué ejercicio es
    /// la que se aplicó cuando el del cálculo todavía no trae la suya.</summary>
    internal static List<TramoResico> TablaResicoAnual(SqlConnection cnn, SqlTransaction trx, int ejercicio, out int? deEjercicio)
    {
        // Uses the latest year up to and including the requested one that has rows. With tables
        // for 2022 and 2024, asking for 2023 gives the 2022 rows and deEjercicio 2022. Asking for
        // 2021 gives an empty list and deEjercicio null.
        var r = new List<TramoResico>();
        deEjercicio = null;
        using var c = new SqlCommand(@"
SELECT t.Ejercicio, t.LimiteSuperior, t.Tasa FROM dbo.TarifaResicoPfAnual t
 WHERE t.Ejercicio = (SELECT MAX(Ejercicio) FROM dbo.TarifaResicoPfAnual WHERE Ejercicio <= @ej)
 ORDER BY t.LimiteSuperior", cnn, trx);
        c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio;
        using var rd = c.ExecuteReader();
        // deEjercicio is set from each row; since all rows come from the same year, the last
        // assignment equals the first.
        while (rd.Read()) { deEjercicio = rd.GetInt32(0); r.Add(new TramoResico(rd.GetDecimal(1), rd.GetDecimal(2))); }
        return r;
    }

    /// <summary>La tabla anual del RESICO de un ejercicio: la cargada ese año o, si no, la más
    /// reciente anterior.</summary>
    public static List<TramoResico> TablaResicoAnual(int ejercicio, out int? deEjercicio)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);
        return TablaResicoAnual(cnn, null, ejercicio, out deEjercicio);
    }

    /// <summary>
    /// Replaces the RESICO annual table of one year. Every check runs before a connection is
    /// opened, so invalid input leaves the database untouched.
    /// </summary>
    public static void GuardarTablaResicoAnual(int ejercicio, IReadOnlyList<TramoResico> tramos, string motivo)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Escriba el motivo del cambio: queda en la bitácora.");
        if (tramos.Count == 0) throw new InvalidOperationException("La tabla necesita al menos un tramo.");
        // Rates are fractions in [0, 1), so 1.25 % is entered as 0.0125. A rate of 1 or more, or a
        // limit of zero or less, rejects the whole table.
        if (tramos.Any(t => t.LimiteSuperior <= 0 || t.Tasa < 0 || t.Tasa >= 1))
            throw new InvalidOperationException("Cada tramo lleva un límite mayor que cero y una tasa entre 0 y 1 (1 % = 0.01).");
        // Upper limits must all differ. Two brackets ending at the same amount are rejected.
        if (tramos.Select(t => t.LimiteSuperior).Distinct().Count() != tramos.Count)
            throw new InvalidOperationException("Dos tramos no pueden tener el mismo límite.");

        // Audit text formatter. A bracket with limit 25000 and rate 0.01 reads "hasta 25,000.00 al
        // 1 %", because 0.01 × 100 formatted with 0.### drops the trailing zeros.
        string Txt(IEnumerable<TramoResico> x) => string.Join("; ",
            x.Select(t => $"hasta {t.LimiteSuperior.ToString("N2", Mx)} al {(t.Tasa * 100m).ToString("0.###", CultureInfo.InvariantCulture)} %"));

        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        // Reads the table in force before the delete and inside the same transaction. When it came
        // from an earlier year, the audit says the year had no table of its own instead of listing
        // borrowed rows.
        var antes = TablaResicoAnual(cnn, trx, ejercicio, out int? deEj);
        // Deletes every row of the year, then inserts the new brackets sorted by limit, so the
        // year's table is replaced as a whole.
        using (var c = new SqlCommand("DELETE FROM dbo.TarifaResicoPfAnual WHERE Ejercicio = @ej", cnn, trx))
        { c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio; c.ExecuteNonQuery(); }
        foreach (var t in tramos.OrderBy(t => t.LimiteSuperior))
            using (var c = new SqlCommand("INSERT INTO dbo.TarifaResicoPfAnual (Ejercicio, LimiteSuperior, Tasa) VALUES (@ej, @li, @ta)", cnn, trx))
            {
                c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio;
                c.Parameters.Add("@li", System.Data.SqlDbType.Decimal).Value = t.LimiteSuperior; c.Parameters["@li"].Precision = 18; c.Parameters["@li"].Scale = 2;
                // Rate precision 9 and scale 6 keep up to six decimals of the fraction.
                c.Parameters.Add("@ta", System.Data.SqlDbType.Decimal).Value = t.Tasa;           c.Parameters["@ta"].Precision = 9;  c.Parameters["@ta"].Scale = 6;
                c.ExecuteNonQuery();
            }
        string desc = $"Tabla anual del RESICO de {ejercicio}: {(deEj == ejercicio ? Txt(antes) : "(sin tabla propia)")} → {Txt(tramos)}. Motivo: {motivo.Trim()}";
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Tabla anual del RESICO de personas físicas",
            desc.Length > 1000 ? desc[..1000] : desc, "TarifaResicoPfAnual", ejercicio.ToString(CultureInfo.InvariantCulture),
            "Info", nameof(CalculoAnualIsrService));
        // Commit comes after the audit entry, so the new table and its log entry are saved
        // together or not at all.
        trx.Commit();
    }

    // ── Conciliación fiscal ──────────────────────────────────────────────────

    /// <summary>Exentos pagados por la razón social en su nómina del ejercicio; <c>null</c> si la base
    /// no tiene las tablas de nómina.</summary>
    internal static decimal? ExentosNomina(SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int? principal, int ejercicio)
    {
        // La nómina se reparte entre razones sociales por el registro patronal del empleado: el
        // recibo no trae la razón social. Sin registros patronales, todo queda en la principal.
        if (!Tabla(cnn, trx, "NominaReciboDetalle") || !Tabla(cnn, trx, "NominaRecibos") ||
            !Tabla(cnn, trx, "NominaPeriodos") || !Tabla(cnn, trx, "Empleados")) return null;
        // When employees have an employer registration that points to an entity, receipts are
        // assigned through it. Employees with no registration, or a registration with no entity,
        // fall to the principal through ISNULL. Without that link, all payroll counts only when
        // the requested entity is the principal.
        string filtroRazon = Col(cnn, trx, "Empleados", "IdRegistroPatronal") && Tabla(cnn, trx, "NominaRegistrosPatronales")
                          && Col(cnn, trx, "NominaRegistrosPatronales", "IdRazonSocial")
            ? "LEFT JOIN dbo.NominaRegistrosPatronales rp ON rp.IdRegistroPatronal = e.IdRegistroPatronal WHERE ISNULL(rp.IdRazonSocial, @pr) = @rz AND"
            : "WHERE @pr = @rz AND";   // sin repartir, el total queda en la principal
        // Sums exempt amounts of receipts whose period was paid in the calendar year, from 1
        // January up to but not including 1 January of the next year. Cancelled receipts are
        // skipped; a NULL status counts as not cancelled.
        using var c = new SqlCommand(@"
SELECT SUM(ISNULL(d.ImporteExento, 0))
  FROM dbo.NominaReciboDetalle d
 INNER JOIN dbo.NominaRecibos r ON r.IdRecibo = d.IdRecibo
 INNER JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
 INNER JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
 " + filtroRazon + @" p.FechaPago >= @d AND p.FechaPago < @h AND ISNULL(r.Estado, N'') <> N'Cancelado'", cnn, trx);
        c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = idRazonSocial;
        // A null principal is sent as DBNull. Unassigned receipts then match no entity, and in the
        // fallback filter the NULL comparison is never true.
        c.Parameters.Add("@pr", System.Data.SqlDbType.Int).Value = (object)principal ?? DBNull.Value;
        c.Parameters.Add("@d", System.Data.SqlDbType.Date).Value = new DateTime(ejercicio, 1, 1);
        c.Parameters.Add("@h", System.Data.SqlDbType.Date).Value = new DateTime(ejercicio + 1, 1, 1);
        var v = c.ExecuteScalar();
        // SUM over no rows returns NULL, so "no matching receipts" and "no payroll tables" both
        // come back as null.
        return v is DBNull or null ? null : Convert.ToDecimal(v);
    }

    /// <summary>
    /// Returns the total and count of active, non-deductible expenses for the calendar year. NULL
    /// Activo counts as active and NULL Deducible as not deductible. The pair is (0, 0) when the
    /// expense table or its Deducible column is missing.
    /// </summary>
    internal static ValueTuple<decimal, int> GastosNoDeducibles(SqlConnection cnn, SqlTransaction trx, ResolutorRazonSocial res, int idRazonSocial, int ejercicio)
    {
        if (!Tabla(cnn, trx, "Gastos") || !Col(cnn, trx, "Gastos", "Deducible")) return (0m, 0);
        // When credit notes exist, active notes are subtracted from each expense's subtotal plus
        // VAT inside the same SELECT.
        string notas = Tabla(cnn, trx, "GastosNotasCredito")
            ? "- ISNULL((SELECT SUM(n.Subtotal + n.Iva) FROM dbo.GastosNotasCredito n WHERE n.IdGasto = g.IdGasto AND n.Activo = 1), 0)"
            : "";
        using var c = new SqlCommand(@"
SELECT g.Fecha, g.IdTienda, g.IdCaja, ISNULL(g.Subtotal, 0) + ISNULL(g.Iva, 0) " + notas + @" AS Importe
  FROM dbo.Gastos g
 WHERE g.Fecha >= @d AND g.Fecha < @h AND ISNULL(g.Activo, 1) = 1 AND ISNULL(g.Deducible, 0) = 0", cnn, trx);
        c.Parameters.Add("@d", System.Data.SqlDbType.Date).Value = new DateTime(ejercicio, 1, 1);
        c.Parameters.Add("@h", System.Data.SqlDbType.Date).Value = new DateTime(ejercicio + 1, 1, 1);
        decimal total = 0m; int n = 0;
        using var rd = c.ExecuteReader();
        while (rd.Read())
        {
            // Entity assignment happens per row in C#. The resolver maps cash box, store and date
            // to an entity, and EsDe decides whether that matches the requested one, with the
            // principal as fallback.
            if (PagosProvisionalesService.EsDe(res.DeDocumento(
                    rd["IdCaja"] is DBNull ? null : Convert.ToInt32(rd["IdCaja"]), null,
                    rd["IdTienda"] is DBNull ? null : Convert.ToInt32(rd["IdTienda"]),
                    Convert.ToDateTime(rd["Fecha"])), idRazonSocial, res.Principal))
            {
                total += Convert.ToDecimal(rd["Importe"]);
                n++;
            }
        }
        // Math.Round with no mode rounds a half cent to even, unlike the away-from-zero rounding
        // used elsewhere in this class.
        return (Math.Round(total, 2), n);
    }

    /// <summary>
    /// Matches a grouping code or any of its children: "611" and "611.01" match root 611, while
    /// "6110" does not, because a child must follow a dot.
    /// </summary>
    private static bool Es(string agrupador, string raiz)
    {
        string t = (agrupador ?? "").Trim();
        return t == raiz || t.StartsWith(raiz + ".", StringComparison.Ordinal);
    }

    // ── Preparación ──────────────────────────────────────────────────────────

    /// <param name="otrosIngresosPersona">Solo persona física con actividad empresarial: los ingresos de
    /// otros capítulos.</param>
    /// <param name="deduccionesPersonales">Solo persona física con actividad empresarial: sus deducciones
    /// personales.</param>
    public static CalculoAnualPreparado Preparar(int idRazonSocial, int ejercicio, int mesInicio,
        decimal otrosIngresosPersona, decimal deduccionesPersonales, decimal retencionesAdicionales)
    {
        // Fresh connection and no transaction, so this preview reads committed data only.
        using var cnn = SqlConnectionFactory.OpenNew();
        return Preparar(cnn, null, idRazonSocial, ejercicio, mesInicio,
                        otrosIngresosPersona, deduccionesPersonales, retencionesAdicionales);
    }

    internal static CalculoAnualPreparado Preparar(SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int ejercicio, int mesInicio,
        decimal otrosIngresosPersona, decimal deduccionesPersonales, decimal retencionesAdicionales)
    {
        var avisos = new List<string>();
        var (razon, principal) = Razon(cnn, trx, idRazonSocial);
        string nombre = razon?.Nombre ?? "";
        // Empty manual-item list used by every rejection, so a rejected result never shows items.
        IReadOnlyList<PartidaConciliacionManual> sinPartidas = [];
        // Rejection helper. It can carry the year data and regime already read, so the screen can
        // show them beside the reason.
        CalculoAnualPreparado Rechazar(string m, DatosEjercicioIsr d = null, RegimenPagoProvisional? reg = null)
            => new(idRazonSocial, nombre, ejercicio, mesInicio, d, reg, null, null, null, sinPartidas,
                   retencionesAdicionales, avisos, m);
        if (!EsquemaDisponible(cnn, trx)) return Rechazar(SinEsquema);
        if (razon == null)               return Rechazar("La razón social elegida no existe en Contabilidad → Razones sociales.");
        if (mesInicio is < 1 or > 12)    return Rechazar("El ejercicio empieza en un mes de enero a diciembre.");
        // Negative personal inputs are refused here rather than clamped.
        if (otrosIngresosPersona < 0 || deduccionesPersonales < 0 || retencionesAdicionales < 0)
            return Rechazar("Los ingresos de otros capítulos, las deducciones personales y el ISR retenido no pueden ser negativos.");

        // The year data holds the regime, the income source, losses and PTU paid. Without it
        // nothing can be computed, and the message sends the user to where it is captured.
        var datos = PagosProvisionalesService.LeerDatos(cnn, trx, idRazonSocial, ejercicio);
        if (datos == null) return Rechazar($"Capture primero los datos del ejercicio {ejercicio} de esta razón social (régimen, fuente de los ingresos, pérdidas y " +
                       "PTU pagada) en Contabilidad → Cierre → Pagos provisionales de ISR → «Datos del ejercicio…».");
        // The regime is derived from the stored regime code and the entity's RFC. When it cannot
        // be derived, the warning text becomes the rejection.
        var reg = PagoProvisionalIsr.RegimenDe(datos.RegimenFiscal, razon.Value.Rfc, out var avisoReg);
        if (reg == null) return Rechazar(avisoReg, datos);

        // The period runs from the first day of mesInicio to 31 December. The inflation-adjustment
        // balances still accumulate from 1 January.
        var desde = new DateTime(ejercicio, mesInicio, 1);
        var hasta = new DateTime(ejercicio, 12, 31);
        // Entity resolver for documents, used by GastosNoDeducibles.
        var res   = PagosProvisionalesService.ResolutorDe(cnn, trx);

        // ── Partidas ─────────────────────────────────────────────────────────
        var partidas = Partidas(cnn, trx, idRazonSocial, ejercicio);
        // Reconciliation items sent to the engine: items this method derives and, appended later,
        // the manual ones.
        var lista    = new List<PartidaConciliacion>();
        decimal utilidadContable = 0m, ingresos = 0m, deducciones = 0m;
        ResultadoAjusteInflacion ajuste = null;
        // Only provisional payments in force count. Their ISR due is credited as paid, and their
        // monthly withholdings plus retencionesAdicionales form the withholdings credited.
        var pagos          = PagosProvisionalesService.PagosVigentes(cnn, trx, idRazonSocial, ejercicio);
        var pagosEnterados = pagos.Sum(p => p.IsrACargo);
        var retenciones    = pagos.Sum(p => p.RetencionMes) + retencionesAdicionales;
        // Months from mesInicio to December with no saved payment. With mesInicio 1 and payments
        // for January through October, the warning lists noviembre and diciembre.
        var sinPago = Enumerable.Range(mesInicio, 12 - mesInicio + 1).Where(m => pagos.All(p => p.Mes != m)).ToList();
        if (sinPago.Count > 0)
            avisos.Add("No hay pago provisional guardado de " + string.Join(", ", sinPago.Select(m => Mx.DateTimeFormat.GetMonthName(m)))
                + ": lo que se haya pagado esos meses no se acredita. Guárdelos en «Pagos provisionales de ISR».");

        decimal noDeducibleExentos = 0m;
        // RESICO individuals skip the payroll exemption rule entirely.
        if (reg != RegimenPagoProvisional.ResicoPersonaFisica)
        {
            // Runs only when this year's exemptions are known and positive. The previous year is
            // read too and passed only when it is above zero; a null never passes the > 0 test.
            if (ExentosNomina(cnn, trx, idRazonSocial, principal, ejercicio) is { } exentosEj and > 0)
            {
                var retro = ExentosNomina(cnn, trx, idRazonSocial, principal, ejercicio - 1);
                noDeducibleExentos = CalculoAnualIsr.NoDeducibleExentos(exentosEj, retro > 0 ? retro : null, out _, out var avisoEx);
                avisos.Add("No deducible de los exentos de la nómina: " + avisoEx);
            }
        }

        // General-regime companies start from book profit; every other regime starts from income
        // and deductions.
        if (reg == RegimenPagoProvisional.PersonaMoralGeneral)
        {
            // Utilidad contable del libro: cuentas de resultados (agrupador 4 a 7), antes del ISR.
            var bal = ContabilidadService.ArmarBalanza(cnn, trx, ejercicio, desde, hasta,
                                                       CierreEnBalanza.Excluir, idRazonSocial);
            if (bal.Renglones.Count == 0)
                avisos.Add("El libro no tiene pólizas en el ejercicio" + (bal.Motivo.Length > 0 ? ": " + bal.Motivo : "."));

            decimal isrContableGasto = 0m, ptuCausada = 0m, ptuDevengada = 0m, anticiposCliente = 0m, gastosCufin = 0m;
            // Saldo is credit minus debit, so income adds to profit and expenses subtract. Only
            // rows not flagged Acumulada are used.
            foreach (var r in bal.Renglones.Where(r => !r.Acumulada))
            {
                char primero = (r.CodigoAgrupador ?? "").Trim().FirstOrDefault();
                decimal saldo = r.Haber - r.Debe;
                if (primero is '4' or '5' or '6' or '7')
                {
                    // ISR expense accounts (611) are kept out of book profit entirely and only
                    // totalled for the warning below, because profit is taken before income tax.
                    if (Es(r.CodigoAgrupador, "611")) isrContableGasto += -saldo;
                    else
                    {
                        // PTU accounts (610, 607, or codes starting with 60 and ending in .21) and
                        // account 612 still count in book profit. They are totalled separately so
                        // they can be added back or warned about.
                        if (Es(r.CodigoAgrupador, "610")) ptuDevengada += -saldo;
                        else if (Es(r.CodigoAgrupador, "607")
                                 || ((r.CodigoAgrupador ?? "").Trim().EndsWith(".21", StringComparison.Ordinal)
                                     && (r.CodigoAgrupador ?? "").StartsWith("60", StringComparison.Ordinal))) ptuCausada += -saldo;

                        if (Es(r.CodigoAgrupador, "612")) gastosCufin += -saldo;

                        // Every other results account with a grouping code from 4 to 7 adds its
                        // signed saldo to book profit.
                        utilidadContable += saldo;
                        // Nominal income sums only codes 401, 402, 403, 702 and 704 with their
                        // children, not every credit in the results accounts.
                        if (Es(r.CodigoAgrupador, "401") || Es(r.CodigoAgrupador, "402") || Es(r.CodigoAgrupador, "403")
                            || Es(r.CodigoAgrupador, "702") || Es(r.CodigoAgrupador, "704")) ingresos += saldo;
                    }
                }
                // Anticipos de clientes: pasivo cuyo saldo neto del ejercicio es acumulable al recibirse.
                else if (Es(r.CodigoAgrupador, "206")) anticiposCliente += saldo;
            }
            // Book profit is rounded to cents once the whole balance has been summed.
            utilidadContable = Math.Round(utilidadContable, 2);

            // Accounts with movement but no grouping code get '\0' as first character and miss
            // every sum above. They are only listed in a warning, at most six shown.
            var sinAgrupador = bal.Renglones.Where(r => !r.Acumulada && string.IsNullOrWhiteSpace(r.CodigoAgrupador)
                                                        && (r.Debe != 0 || r.Haber != 0)).Select(r => r.Cuenta).ToList();
            if (sinAgrupador.Count > 0)
                avisos.Add($"{sinAgrupador.Count} cuenta(s) con movimientos en el ejercicio no tienen código agrupador y NO entran a la utilidad: "
                         + string.Join(", ", sinAgrupador.Take(6)) + (sinAgrupador.Count > 6 ? "…" : "")
                         + ". Asígneles su código agrupador en el Catálogo de cuentas y vuelva a calcular.");
            ingresos = Math.Round(ingresos, 2);

            // Only warns. The ISR was already kept out of profit above.
            if (isrContableGasto != 0)
                avisos.Add($"El ISR registrado en el libro (611) por {isrContableGasto.ToString("N2", Mx)} no se resta: la utilidad contable se toma antes del ISR.");
            // Derived items are added with true as third argument, while manual items use false.
            // The fourth argument is the income flag, which only the client-advance item sets.
            if (ptuCausada != 0) lista.Add(new("PTU registrada como gasto (se resta abajo la PAGADA)", Math.Round(ptuCausada, 2), true, false));
            if (ptuDevengada != 0) lista.Add(new("PTU diferida (no es deducible)", Math.Round(ptuDevengada, 2), true, false));
            if (anticiposCliente != 0) lista.Add(new("Anticipos de clientes netos del ejercicio (acumulables al recibirse)", Math.Round(anticiposCliente, 2), true, true));
            // Account 612 only produces a warning, because expenses flagged non-deductible are
            // added as their own item just below.
            if (gastosCufin != 0) avisos.Add("La cuenta de gastos no deducibles para CUFIN (612) tiene " + gastosCufin.ToString("N2", Mx)
                + ": no se suma sola, porque los gastos marcados como no deducibles ya se suman abajo. Si es otra cosa, agréguelo como partida a mano.");

            // Non-deductible expenses are added back as one item, with their count in the concept.
            var (sinDed, sdN) = GastosNoDeducibles(cnn, trx, res, idRazonSocial, ejercicio);
            if (sinDed != 0)
                lista.Add(new($"Gastos marcados como no deducibles ({sdN})", sinDed, true, false));

            // Inversiones: la depreciación contable se suma y la deducción fiscal actualizada se resta.
            var (depContable, depFiscal, sinActualizar) = ActivosFijosService.DelEjercicioPorRazon(cnn, trx, ejercicio, idRazonSocial, principal, out bool conModulo);
            if (depContable != 0) lista.Add(new("Depreciación contable del ejercicio (activos fijos)", depContable, true, false));
            if (depFiscal != 0) lista.Add(new("Deducción fiscal de inversiones, actualizada (art. 31)", -depFiscal, true, false));
            if (sinActualizar > 0)
                avisos.Add($"{sinActualizar} activo(s) se dedujeron SIN ACTUALIZAR porque falta el INPC de su mes: capture el INPC en Activos fijos.");
            if (!conModulo)
                avisos.Add("La base no tiene el módulo de activos fijos: si el libro lleva depreciación, concíliela con partidas a mano.");

            // The inflation adjustment runs on the same connection and transaction. A rejection
            // there rejects the whole calculation; otherwise its cumulative and deductible amounts
            // feed the engine.
            var ai = PrepararAjuste(cnn, trx, idRazonSocial, ejercicio, mesInicio);
            ajuste = ai.Resultado;
            if (ai.Rechazo != null)
                return Rechazar("El ajuste anual por inflación no se pudo calcular: " + ai.Rechazo, datos, reg);
        }
        else
        {
            // Other regimes take income from the chosen source over the period, floored at zero.
            // The source's warnings are appended directly.
            var f = PagosProvisionalesService.Ingresos(cnn, trx, idRazonSocial, ejercicio, datos.Fuente, desde, hasta, true, avisos);
            ingresos = Math.Max(0m, f.Ingresos);

            // Only regimes for which Deduce is true subtract deductions. For the others,
            // deducciones stays 0.
            if (PagoProvisionalIsr.Deduce(reg.Value))
            {
                var ded   = PagosProvisionalesService.DeduccionesPagadas(cnn, trx, idRazonSocial, desde, hasta, avisos);
                var otras = pagos.Sum(p => p.OtrasDeducciones);
                // Paid deductions plus the "other deductions" typed into the provisional payments,
                // floored at zero.
                deducciones = Math.Max(0m, ded.Deducciones + otras);
                if (otras > 0) avisos.Add("Se incluyen " + otras.ToString("N2", Mx) + " de «otras deducciones» capturadas en los pagos provisionales.");
            }
        }

        // Partidas a mano: cada una lleva su motivo.
        foreach (var p in partidas) lista.Add(new(p.Concepto, p.Importe, false, p.EsIngreso));

        // ── Tarifas ──────────────────────────────────────────────────────────
        IReadOnlyList<IsrCalculo.Rango> tarifa = reg == RegimenPagoProvisional.PersonaFisicaEmpresarial
            ? TarifaAnual(cnn, trx, ejercicio) : new List<IsrCalculo.Rango>();
        int? dePorTabla = null;
        IReadOnlyList<TramoResico> tablaResico = reg == RegimenPagoProvisional.ResicoPersonaFisica
            ? TablaResicoAnual(cnn, trx, ejercicio, out dePorTabla) : new List<TramoResico>();
        // Warns when the RESICO table was borrowed from an earlier year. No warning appears when
        // the table is empty; that case is left to the engine.
        if (reg == RegimenPagoProvisional.ResicoPersonaFisica && tablaResico.Count > 0 && dePorTabla != ejercicio)
            avisos.Add($"El ejercicio {ejercicio} no tiene tabla anual propia del RESICO: se usó la de {dePorTabla}.");
        // Personal income and deductions apply only to individuals with business activity. For
        // other regimes they are reported as unused and sent as 0 below.
        if (reg != RegimenPagoProvisional.PersonaFisicaEmpresarial)
        {
            if (otrosIngresosPersona > 0 || deduccionesPersonales > 0)
                avisos.Add("Los ingresos de otros capítulos y las deducciones personales son de la persona física con actividad empresarial: no se usan.");
        }

        // Gathers all inputs in one record. A missing adjustment sends 0 for both of its amounts,
        // and only the tariff that matches the regime is non-empty.
        var entrada = new EntradaCalculoAnual(reg.Value, utilidadContable, ingresos, deducciones, lista,
            ajuste?.AjusteAcumulable ?? 0m, ajuste?.AjusteDeducible ?? 0m, noDeducibleExentos,
            datos.PtuPagada, datos.PerdidasPorAmortizar, pagosEnterados, retenciones,
            reg == RegimenPagoProvisional.PersonaFisicaEmpresarial ? otrosIngresosPersona : 0m,
            reg == RegimenPagoProvisional.PersonaFisicaEmpresarial ? deduccionesPersonales : 0m,
            tarifa, tablaResico, 0.30m);

        // Runs the tax engine. Its warnings follow this method's own, and its rejection is passed
        // through to the result.
        var resC = CalculoAnualIsr.Calcular(entrada);
        avisos.AddRange(resC.Avisos);

        // For irregular years, meaning those starting after January, the proposed profit
        // coefficient carries a warning for general-regime companies.
        if (mesInicio > 1 && reg == RegimenPagoProvisional.PersonaMoralGeneral)
            avisos.Add("Ejercicio irregular: el coeficiente de utilidad que propone solo vale si el ejercicio fue de doce meses; con uno irregular, su contador decide cuál usar.");

        // The result keeps the inputs and the manual items so GuardarEnTrx can run the same
        // calculation again.
        return new(idRazonSocial, nombre, ejercicio, mesInicio, datos, reg, entrada, resC, ajuste, partidas, retencionesAdicionales, avisos, resC.Rechazo);
    }

    // ── Historial ────────────────────────────────────────────────────────────

    public static System.Data.DataTable Historial(int idRazonSocial, int ejercicio)
    {
        // Lists every calculation of the year, current first and then newest first. The Poliza
        // column is empty with no linked draft; otherwise it shows the draft's status, or
        // "Registrada" when that status is NULL.
        using var cnn = SqlConnectionFactory.OpenNew();
        if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);
        using var da = new SqlDataAdapter(@"
SELECT c.IdCalculoAnual, c.Estatus, c.RegimenFiscal AS Regimen, c.UtilidadFiscal, c.ResultadoFiscal, c.IsrCausado, c.PagosProvisionales,
       c.Retenciones, c.IsrACargo, c.IsrAFavor, c.PtuARepartir, c.CoeficienteUtilidad, c.FechaPresentacion, c.NumeroOperacion,
       CASE WHEN po.IdPoliza IS NULL THEN N'' ELSE ISNULL(po.Estatus, N'Registrada') END AS Poliza, c.Fecha, c.Motivo
  FROM dbo.CalculosAnualesIsr c
  LEFT JOIN dbo.Polizas po ON po.IdPoliza = c.IdPolizaBorrador
 WHERE c.IdRazonSocial = @rz AND c.Ejercicio = @ej
 ORDER BY CASE WHEN c.Estatus = N'Vigente' THEN 0 ELSE 1 END, c.IdCalculoAnual DESC", cnn);
        da.SelectCommand.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = idRazonSocial;
        da.SelectCommand.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio;
        var t = new System.Data.DataTable();
        da.Fill(t);
        return t;
    }

    /// <summary>Vigente del ejercicio, si lo hay.</summary>
    internal static (int id, decimal? ptu, decimal? coef)? Vigente(SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int ejercicio)
    {
        // Returns the first row read with status Vigente, or null when none exists, along with its
        // PTU and coefficient, which may be null.
        using var c = new SqlCommand(@"
SELECT IdCalculoAnual, PtuARepartir, CoeficienteUtilidad FROM dbo.CalculosAnualesIsr
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej AND Estatus = N'Vigente'", cnn, trx);
        c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = idRazonSocial;
        c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = ejercicio;
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        int id = r.GetInt32(0);
        decimal? ptu  = r.IsDBNull(1) ? null : r.GetDecimal(1);
        decimal? coef = r.IsDBNull(2) ? null : r.GetDecimal(2);
        return (id, ptu, coef);
    }

    public static CalculoAnualGuardado Guardar(CalculoAnualPreparado calc, string motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // ReadCommitted is stated explicitly. Serialization of concurrent saves comes from the
        // lock hints in GuardarEnTrx.
        using var trx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        var r = GuardarEnTrx(cnn, trx, calc, motivo, Program.UsuarioActual?.IdUsuario ?? 1);
        trx.Commit();
        return r;
    }

    internal static CalculoAnualGuardado GuardarEnTrx(SqlConnection cnn, SqlTransaction trx, CalculoAnualPreparado calc,
                                                      string motivo, int idUsuario)
    {
        // Saving needs SePuedeGuardar not false and a result, year data and input record all
        // present. Otherwise it throws with the calculation's own reason, or a generic message
        // when there is none.
        if (calc.SePuedeGuardar is false || calc.Resultado is not { } res || calc.Datos is not { } d || calc.Entrada is not { } e)
            throw new InvalidOperationException(calc.Rechazo ?? "El cálculo no se puede guardar.");

        int? idAnterior = null;
        // UPDLOCK with HOLDLOCK locks the current row, or the empty key range when there is none,
        // until commit. Two concurrent saves for the same entity and year therefore run one after
        // the other, and only one ends as Vigente.
        using (var c = new SqlCommand(@"
SELECT IdCalculoAnual FROM dbo.CalculosAnualesIsr WITH (UPDLOCK, HOLDLOCK)
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej AND Estatus = N'Vigente'", cnn, trx))
        {
            c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = calc.IdRazonSocial;
            c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = calc.Ejercicio;
            // No row gives null, so idAnterior stays null and this is the first save of the year.
            if (c.ExecuteScalar() is int o) idAnterior = o;
        }
        // A reason is required only when a current calculation is being replaced.
        if (idAnterior != null && string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException(
                $"El ejercicio {calc.Ejercicio} ya tiene un cálculo anual guardado: el nuevo lo sustituye (en el SAT, " +
                "una declaración complementaria). Escriba el motivo.");

        // Si algo cambió entre el Calcular y el Guardar, el cálculo que se muestra ya no
        // corresponde a lo que se está guardando: se le manda a volver a calcular.
        if (PagosProvisionalesService.LeerDatos(cnn, trx, calc.IdRazonSocial, calc.Ejercicio) != d)
            throw new InvalidOperationException("Los datos del ejercicio cambiaron desde que se calculó. Vuelva a calcular.");
        // After the year data is checked against a fresh read (a value comparison of the record),
        // the calculation runs again with the same inputs inside this transaction. Only ISR
        // caused, ISR due, ISR in favour and PTU are compared. The figures stored below come from
        // calc, not from this rerun.
        var recalculado = Preparar(cnn, trx, calc.IdRazonSocial, calc.Ejercicio, calc.MesInicio,
                e.OtrosIngresosPersona, e.DeduccionesPersonales, calc.RetencionesAdicionales).Resultado;
        if (recalculado == null || recalculado.IsrCausado != res.IsrCausado || recalculado.IsrACargo != res.IsrACargo
            || recalculado.IsrAFavor != res.IsrAFavor || recalculado.PtuARepartir != res.PtuARepartir)
            throw new InvalidOperationException("El libro, las partidas o los pagos cambiaron desde que se calculó. Vuelva a calcular antes de guardar.");

        // The previous calculation is marked Sustituido before the insert, so at most one Vigente
        // row exists once the transaction commits.
        if (idAnterior != null)
            using (var c = new SqlCommand("UPDATE dbo.CalculosAnualesIsr SET Estatus = N'Sustituido' WHERE IdCalculoAnual = @id", cnn, trx))
            {
                c.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idAnterior.Value;
                c.ExecuteNonQuery();
            }

        // Detail lines of the form concept, tab, amount, in invariant format. 1234.5 becomes
        // "1234.50" and 0.123456 keeps all six decimals.
        string det = string.Join("\n", res.Renglones.Select(x => x.Concepto + "\t" + x.Importe.ToString("0.00####", CultureInfo.InvariantCulture)));
        int idCalc;
        // Inserts the new calculation as Vigente with the system timestamp, and SCOPE_IDENTITY
        // returns its id.
        using (var c = new SqlCommand(@"
INSERT INTO dbo.CalculosAnualesIsr
    (IdRazonSocial, Ejercicio, RegimenFiscal, UtilidadContable, IngresosNominales, Deducciones, AjusteAcumulable, AjusteDeducible,
     NoDeducibleExentos, UtilidadFiscal, PerdidaFiscal, PtuPagada, PerdidaAplicada, ResultadoFiscal, IsrCausado, PagosProvisionales,
     Retenciones, IsrACargo, IsrAFavor, RentaGravablePtu, PtuARepartir, CoeficienteUtilidad, OtrosIngresosPersona, DeduccionesPersonales,
     Detalle, Estatus, Motivo, IdUsuario, Fecha)
VALUES (@rz, @ej, @reg, @uc, @nom, @ded, @aa, @ad, @xxx, @uf, @pf, @ptu, @pa, @rf, @isr, @pp, @ret, @cargo, @favor, @rg, @ptur, @cu,
        @otros, @pers, @det, N'Vigente', @mot, @u, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
        {
            c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = calc.IdRazonSocial;
            c.Parameters.Add("@ej", System.Data.SqlDbType.Int).Value = calc.Ejercicio;
            // The regime code is stored as given in the year data, up to five characters.
            c.Parameters.Add("@reg", System.Data.SqlDbType.NVarChar, 5).Value = d.RegimenFiscal;
            Dec(c, "@uc", e.UtilidadContable); Dec(c, "@nom", e.IngresosNominales); Dec(c, "@ded", e.Deducciones);
            Dec(c, "@aa", e.AjusteInflacionAcumulable); Dec(c, "@ad", e.AjusteInflacionDeducible); Dec(c, "@xxx", e.NoDeducibleExentos);
            Dec(c, "@uf", res.UtilidadFiscal); Dec(c, "@pf", res.PerdidaFiscal); Dec(c, "@ptu", e.PtuPagada);
            Dec(c, "@pa", res.PerdidaAplicada); Dec(c, "@rf", res.ResultadoFiscal); Dec(c, "@isr", res.IsrCausado);
            Dec(c, "@pp", e.PagosProvisionales); Dec(c, "@ret", e.Retenciones);
            Dec(c, "@cargo", res.IsrACargo); Dec(c, "@favor", res.IsrAFavor);
            DecN(c, "@rg", res.RentaGravablePtu); DecN(c, "@ptur", res.PtuARepartir);
            // The coefficient may be null and keeps four decimals. The amounts go through Dec or
            // DecN, which round to cents.
            c.Parameters.Add("@cu", System.Data.SqlDbType.Decimal).Value = (object)res.CoeficienteUtilidad ?? DBNull.Value;
            c.Parameters["@cu"].Precision = 9; c.Parameters["@cu"].Scale = 4;
            Dec(c, "@otros", e.OtrosIngresosPersona); Dec(c, "@pers", e.DeduccionesPersonales);
            c.Parameters.Add("@det", System.Data.SqlDbType.NVarChar, -1).Value = det;
            // A blank reason is stored as NULL, which happens only on a first save.
            c.Parameters.Add("@mot", System.Data.SqlDbType.NVarChar, 300).Value = string.IsNullOrWhiteSpace(motivo) ? (object)DBNull.Value : motivo.Trim();
            c.Parameters.Add("@u", System.Data.SqlDbType.Int).Value = idUsuario;
            idCalc = Convert.ToInt32(c.ExecuteScalar());
        }

        // ── Documento preliminar ─────────────────────────────────────────────
        var (idPoliza, avisoPoliza) = PolizaPreliminar(cnn, trx, calc, res, e, idCalc);

        // The summary shows "a favor" with its amount when IsrAFavor is positive, otherwise "a
        // cargo", both with no decimals. PTU and the replaced id are added only when present.
        string desc = $"Cálculo anual del ISR {calc.Ejercicio} de {calc.RazonSocial}: resultado {res.ResultadoFiscal.ToString("N2", Mx)}, " +
                      $"ISR {res.IsrCausado.ToString("N2", Mx)}, " +
                      (res.IsrAFavor > 0 ? "a favor " + res.IsrAFavor.ToString("N0", Mx) : "a cargo " + res.IsrACargo.ToString("N0", Mx)) +
                      (res.PtuARepartir is { } ptu ? ", PTU " + ptu.ToString("N2", Mx) : "") +
                      (idAnterior is { } anterior ? $"; sustituye al cálculo {anterior}" : "") +
                      (string.IsNullOrWhiteSpace(motivo) ? "" : ". Motivo: " + motivo.Trim());
        // The audit entity type is the journal origin constant and the entity id is the new
        // calculation id.
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Cálculo anual del ISR",
            desc.Length > 1000 ? desc[..1000] : desc, OrigenPoliza, idCalc.ToString(CultureInfo.InvariantCulture),
            "Info", nameof(CalculoAnualIsrService));
        return new(idCalc, idPoliza, avisoPoliza);
    }

    /// <summary>
    /// Adds a decimal(18,2) parameter rounded to cents away from zero: 10.125 becomes 10.13 and
    /// −10.125 becomes −10.13.
    /// </summary>
    private static void Dec(SqlCommand c, string n, decimal v)
    {
        c.Parameters.Add(n, System.Data.SqlDbType.Decimal).Value = Math.Round(v, 2, MidpointRounding.AwayFromZero);
        c.Parameters[n].Precision = 18; c.Parameters[n].Scale = 2;
    }
    /// <summary>
    /// Same as Dec, but a null value is sent as DBNull.
    /// </summary>
    private static void DecN(SqlCommand c, string n, decimal? v)
    {
        var p = c.Parameters.Add(n, System.Data.SqlDbType.Decimal);
        p.Value = v is { } x ? Math.Round(x, 2, MidpointRounding.AwayFromZero) : DBNull.Value;
        c.Parameters[n].Precision = 18; c.Parameters[n].Scale = 2;
    }

    /// <summary>
    /// Leaves a draft journal entry that brings the books to the saved calculation. It returns the
    /// draft id or null, plus a message for the user. All of it runs inside the caller's
    /// transaction.
    /// </summary>
    private static (int? idPoliza, string aviso) PolizaPreliminar(SqlConnection cnn, SqlTransaction trx,
        CalculoAnualPreparado calc, ResultadoCalculoAnual res, EntradaCalculoAnual e, int idCalc)
    {
        // One folio per year: 2024 gives "ISRA-2024", because the 0000 format pads years shorter
        // than four digits.
        string folio = FolioPoliza(calc.Ejercicio);
        // When Polizas has no entity column, the filter and the @rz parameter are both left out,
        // so entries from every entity are considered.
        bool tieneIdRazonSocial = Col(cnn, trx, "Polizas", "IdRazonSocial");
        string filtroRazon = IxriZo.Core.Contabilidad.PolizaLibroSql.FiltroRazon("p", tieneIdRazonSocial);
        int? idRazonSocial = calc.IdRazonSocial;

        // Las preliminares anteriores del ejercicio (que se descartan).
        var previas = new List<int>();
        // Finds earlier drafts of this year with the same origin, folio, entity and Borrador
        // status.
        using (var c = new SqlCommand(@"
SELECT p.IdPoliza FROM dbo.Polizas p WHERE p.Origen = N'" + OrigenPoliza + @"' AND p.Folio = @folio AND p.Estatus = @bor" + filtroRazon, cnn, trx))
        { c.Parameters.AddWithValue("@folio", folio); c.Parameters.AddWithValue("@bor", "Borrador");
          if (tieneIdRazonSocial)
              c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object)idRazonSocial ?? DBNull.Value;
          using var r = c.ExecuteReader(); while (r.Read()) previas.Add(r.GetInt32(0)); }
        // Each earlier draft is discarded. If any discard fails, the exception rolls back the
        // whole save, including the calculation just inserted.
        foreach (var id in previas)
            if (!PolizaLibro.DescartarBorradorEnTrx(cnn, trx, id, $"el cálculo anual de {calc.Ejercicio} se volvió a calcular", out var whyPrev,
                                                    nameof(CalculoAnualIsrService)))
                throw new InvalidOperationException($"No se pudo descartar el documento preliminar anterior ({id}): {whyPrev}");
        // Prefix kept on every message this method returns, so the user learns that a draft was
        // discarded.
        string antes = previas.Count > 0 ? "Se descartó el documento preliminar anterior del ejercicio. " : "";

        // ── El documento deseado vs. lo ya registrado ────────────────────────
        // La póliza preliminar lleva solo la diferencia contra lo que ya asienta el libro.
        var resueltos = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);

        // Maps a role to its account code, with "" when the catalogue has no account for that
        // role.
        string Cta(string rol) => resueltos.TryGetValue(rol, out var n) ? n : "";
        string cIsr = Cta("ISR_DEL_EJERCICIO"), cPp = Cta("ISR_PAGOS_PROVISIONALES"),
            cPor = Cta("ISR_POR_PAGAR"), cFav = Cta("ISR_A_FAVOR");
        // The provisional-payments account is required only when provisional payments exist. The
        // other three roles are always required.
        var rolesFaltan = new List<string>();
        if (cIsr == "") rolesFaltan.Add("«ISR del ejercicio» (611.01)");
        if (cPp == ""  && e.PagosProvisionales > 0) rolesFaltan.Add("«Pagos provisionales de ISR» (114.01)");
        if (cPor == "") rolesFaltan.Add("«ISR por pagar» (213.03)");
        if (cFav == "") rolesFaltan.Add("«ISR a favor» (113.02)");
        // With roles missing, the calculation stays saved and no draft is created. The message
        // tells the user how to map the accounts and save again.
        if (rolesFaltan.Count > 0)
            return (null, antes + "El cálculo se guardó sin su póliza: el catálogo no tiene la cuenta de "
                    + string.Join(", ", rolesFaltan) + ". Presione «Sembrar catálogo base…» en Catálogo de cuentas, "
                    + "o asígneles el rol, y vuelva a guardar.");

        var causado     = Math.Round(res.IsrCausado, 2);
        var provisional = Math.Round(e.PagosProvisionales, 2);
        var retenido    = Math.Round(e.Retenciones, 2);
        // Net balance of the year. With ISR caused 100,000, provisional 70,000 and withheld 5,000,
        // the balance is 25,000 payable. The wanted lines then become ISR +100,000, provisional
        // −70,000, in favour −5,000 and payable −25,000, which nets to zero. With ISR caused
        // 60,000, the balance is −15,000 and the in-favour account nets to +10,000.
        var saldo       = causado - provisional - retenido;

        // Lo que el documento debe llevar, rol por rol.
        var deseado = new Dictionary<string, decimal>(StringComparer.Ordinal);      // cuenta → cargo − abono
        // Accumulates debit minus credit per account and skips zeros. When two roles map to the
        // same account, their amounts net into a single figure.
        void Sumar(string cta, decimal v) { if (v != 0) { deseado[cta] = (deseado.TryGetValue(cta, out var cur) ? cur : 0m) + v; } }

        Sumar(cIsr, causado);
        Sumar(cPp, -provisional);
        Sumar(cFav, -retenido);

        // El saldo queda por pagar o, si es negativo, a favor.
        if (saldo > 0) Sumar(cPor, -saldo);
        else Sumar(cFav, -saldo);

        // Lo que ya asientan las pólizas registradas del ejercicio.
        var registrado = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Net debit minus credit per account, taken from approved entries (Registrada, or NULL
        // status) with this origin, folio and entity, excluding reversals.
        using (var c = new SqlCommand(@"
SELECT d.Cuenta, SUM(ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0))
  FROM dbo.PolizaPartidas d INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE p.Origen = N'" + OrigenPoliza + @"' AND p.Folio = @folio AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND " + IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p") + filtroRazon + @"
 GROUP BY d.Cuenta", cnn, trx))
        { c.Parameters.AddWithValue("@folio", folio);
          if (tieneIdRazonSocial)
              c.Parameters.Add("@rz", System.Data.SqlDbType.Int).Value = (object)idRazonSocial ?? DBNull.Value;
          using var r = c.ExecuteReader(); while (r.Read()) registrado[r.GetString(0)] = r.GetDecimal(1); }

        // Lo que falta por registrar.
        bool yaHabia = registrado.Count > 0;
        // The concept notes when this is a difference against entries already approved.
        string concepto = $"ISR del ejercicio {calc.Ejercicio}" + (yaHabia ? " (diferencia contra lo aprobado)" : "");
        var partidas = new List<PolizaLibro.Partida>();
        // Walks every account that is wanted or already booked. The gap, wanted minus booked and
        // rounded to cents, becomes a debit when positive and a credit when negative. Wanted
        // +100,000 with +90,000 booked gives a 10,000 debit; an account booked at +5,000 and not
        // wanted gives a 5,000 credit.
        foreach (var cta in deseado.Keys.Union(registrado.Keys).OrderBy(c => c, StringComparer.Ordinal))
        {
            decimal por           = Math.Round((deseado.TryGetValue(cta, out var d) ? d : 0m)
                                               - (registrado.TryGetValue(cta, out var r) ? r : 0m), 2);
            if (por > 0)      partidas.Add(new(cta, concepto, por, 0, null));
            else if (por < 0) partidas.Add(new(cta, concepto, 0, -por, null));
        }
        // No lines means either everything is zero or the approved entries already match, so no
        // draft is created.
        if (partidas.Count == 0)
            return (null, antes + (causado == 0 && provisional == 0 && retenido == 0
                ? "El ejercicio no tiene ISR ni pagos: no lleva póliza."
                : "Las pólizas aprobadas del ejercicio ya asientan este cálculo: no " +
                  "hace falta otro preliminar."));
        // The draft is dated 31 December of the year and is posted as a Normal type for the
        // entity.
        int? idPol = PolizaLibro.RegistrarBorradorEnTrx(cnn, trx, "Manual", OrigenPoliza, folio, concepto,
                           partidas, out string whyPol, null,
                           new DateTime(calc.Ejercicio, 12, 31), TipoPoliza.Normal, idRazonSocial);
        // A failed draft throws with its reason, which rolls back the calculation insert as well.
        if (idPol == null) throw new InvalidOperationException("No se pudo dejar el documento preliminar del cálculo anual: " + whyPol);
        // Links the draft to the calculation, so the history can show the draft's status.
        using (var c = new SqlCommand("UPDATE dbo.CalculosAnualesIsr SET IdPolizaBorrador = @pol WHERE IdCalculoAnual = @id", cnn, trx))
        { c.Parameters.Add("@pol", System.Data.SqlDbType.Int).Value = idPol.Value; c.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idCalc; c.ExecuteNonQuery(); }

        // The extra note appears only when tax was withheld.
        string nota = retenido > 0 ? $" El ISR retenido ({retenido.ToString("C2", Mx)}) se acredita contra «ISR a favor»: regístrelo ahí cuando se lo retengan." : "";
        return (idPol, antes + $"Quedó el documento preliminar {folio}: entra a los libros cuando el contador lo aprueba en Pólizas en borrador.{nota}");
    }

    // ── Presentación y coeficiente ───────────────────────────────────────────

    /// <summary>Anota el acuse en el cálculo vigente del ejercicio.</summary>
    public static void RegistrarPresentacion(int idCalculoAnual, DateTime fecha, string numeroOperacion)
    {
        // The operation number is checked before any connection is opened.
        if (string.IsNullOrWhiteSpace(numeroOperacion))
            throw new InvalidOperationException("Capture el número de operación del acuse.");
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        // Only the Vigente calculation can take the filing data. Passing a replaced or unknown id
        // affects no rows and throws.
        using (var c = new SqlCommand(@"
UPDATE dbo.CalculosAnualesIsr SET FechaPresentacion = @f, NumeroOperacion = @n WHERE IdCalculoAnual = @id AND Estatus = N'Vigente'", cnn, trx))
        {
            // Only the date part is stored.
            c.Parameters.Add("@f", System.Data.SqlDbType.Date).Value = fecha.Date;
            c.Parameters.Add("@n", System.Data.SqlDbType.NVarChar, 40).Value = numeroOperacion.Trim();
            c.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = idCalculoAnual;
            if (c.ExecuteNonQuery() != 1) throw new InvalidOperationException("Solo se anota la presentación del cálculo vigente del ejercicio.");
        }
        // The log shows the receipt and the date formatted dd/MM/yyyy; the commit comes after it.
        AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Declaración anual de ISR presentada",
            $"Acuse {numeroOperacion.Trim()} del {fecha:dd/MM/yyyy}", OrigenPoliza,
            idCalculoAnual.ToString(CultureInfo.InvariantCulture), "Info", nameof(CalculoAnualIsrService));
        trx.Commit();
    }

    /// <summary>Lleva el coeficiente del ejercicio a los datos del siguiente.</summary>
    public static string LlevarCoeficiente(int idRazonSocial, int ejercicio, string motivo)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        string msg = LlevarCoeficienteEnTrx(cnn, trx, idRazonSocial, ejercicio, motivo,
                                            Program.UsuarioActual?.IdUsuario ?? 1);
        trx.Commit();
        return msg;
    }

    internal static string LlevarCoeficienteEnTrx(SqlConnection cnn, SqlTransaction trx, int idRazonSocial,
                                                  int ejercicio, string motivo, int idUsuario)
    {
        // Requires a current calculation that has a coefficient, plus the year's own data. Each
        // missing piece throws with its own message.
        var vigente = Vigente(cnn, trx, idRazonSocial, ejercicio)
            ?? throw new InvalidOperationException($"El ejercicio {ejercicio} no tiene un cálculo anual guardado.");
        var coef = vigente.coef ?? throw new InvalidOperationException(
            "El cálculo vigente no dejó coeficiente de utilidad (sin utilidad fiscal o sin ingresos): " +
            "el del ejercicio siguiente lo decide su contador con el del último ejercicio que sí lo tuvo.");
        var datos = PagosProvisionalesService.LeerDatos(cnn, trx, idRazonSocial, ejercicio)
                 ?? throw new InvalidOperationException("El ejercicio no tiene datos capturados.");
        // When next year's data exists, only its coefficient is replaced. Otherwise a new record
        // is made with this year's regime and source, the coefficient and the remaining fields
        // zero or null.
        var siguiente = PagosProvisionalesService.LeerDatos(cnn, trx, idRazonSocial, ejercicio + 1);
        var nuevo = siguiente is { }
            ? siguiente with { CoeficienteUtilidad = coef }
            : new DatosEjercicioIsr(idRazonSocial, ejercicio + 1, datos.RegimenFiscal, datos.Fuente, coef, 0m, 0m, null);
        // The log reason names the source year and calculation. Trim removes the trailing space
        // when motivo is empty.
        PagosProvisionalesService.GuardarDatosEnTrx(cnn, trx, nuevo,
            $"Coeficiente de utilidad del cálculo anual {ejercicio} ({vigente.id}). {motivo}".Trim(), idUsuario);
        // The coefficient is shown with four invariant decimals, for example 0.1234. When the next
        // year's data was created here, the message asks the user to review losses and PTU there.
        return $"El coeficiente {coef.ToString("0.0000", CultureInfo.InvariantCulture)} quedó en los datos del " +
               $"ejercicio {ejercicio + 1}" + (siguiente is null
                   ? $", que se crearon con el régimen {datos.RegimenFiscal}. Revise ahí las pérdidas por amortizar y la PTU." : ".");
    }
}
