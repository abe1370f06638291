using System.Globalization;
using IxriZo.Core.Nomina;
using Microsoft.Data.SqlClient;

namespace IxriZo.Nomina;

/// <summary>
/// Reparto de la Participación de los Trabajadores en las Utilidades: una fila
/// de PTU por cada trabajador, con sus días trabajados en el año, su salario
/// devengado, lo que le corresponde por días y lo que le corresponde por
/// salario, con su tope.
///
/// Las reglas de negocio son del mismo tamaño aquí y en el PDF firmado por la
/// razón social: que un cambio en una no deje la otra hablando de cosas
/// distintas.
///   * El salario del ejercicio SON los sueldos y salarios CAPTURADOS en
///     NominaRecibos (TotalPercepciones), 1/ene..31/dic del ejercicio.
///   * Quiénes entran y con cuántos días se decide aquí; la fórmula y el tope, del Core.
/// </summary>
public static class NominaPtuService
{
    public const string ClavePercepcionPtu = "003";

    private static readonly System.Globalization.CultureInfo Mx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Mientras falte la migración V698 los repartos se pueden consultar, pero
    /// no crear ni recalcular.</summary>
    private const string SinReglas =
        "Esta base todavía no tiene las reglas de la PTU (falta la migración V698: la razón " +
        "social del registro patronal, quién no participa y el tope). Corra Verificar/Reparar tablas.";

    private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string col)
    {
        // COL_LENGTH returns NULL both when the table does not exist and when the column does not
        // exist. Either case reads as "column missing".
        using var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn, trx);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        cmd.Parameters.AddWithValue("@c", col);
        var v = cmd.ExecuteScalar();
        return v is not DBNull && v is not null;
    }

    /// <summary>
    /// All four columns must be present. If any one is missing, the repartos run read-only: they
    /// can be listed and viewed, but not created, recalculated or changed.
    /// </summary>
    internal static bool ConReglas(SqlConnection cnn, SqlTransaction? trx = null) =>
        Col(cnn, trx, "NominaPtuRepartos", "IdRazonSocial")
        && Col(cnn, trx, "NominaPtuDetalle", "Excluido")
        && Col(cnn, trx, "Empleados", "NoParticipaPtu")
        && Col(cnn, trx, "NominaRegistrosPatronales", "IdRazonSocial");

    /// <summary>
    /// La razón social "de la empresa misma" (matriz, "es principal"). A falta de
    /// un indicador explícito se toma la que sea principal, y, si ninguna lo es,
    /// la primera que se registró.
    /// </summary>
    private static int? Principal(SqlConnection cnn, SqlTransaction? trx)
    {
        try
        {
            // True sorts before false under OrderByDescending, so a principal razón social wins.
            // Ties, or no principal at all, fall back to the lowest IdRazonSocial.
            return IxriZo.Contabilidad.RazonesSocialesService.Leer(cnn, trx)
                .OrderByDescending(r => r.EsPrincipal)
                .ThenBy(r => r.IdRazonSocial)
                .Select(r => (int?)r.IdRazonSocial)
                .FirstOrDefault();
        }
        catch (SqlException)
        {
            // Only SqlException is swallowed. Any other error from Leer propagates to the caller.
            return null; // todavía no existe la tabla (migración pendiente)
        }
    }

    /// <summary>
    /// Lo que un trabajador debe llevar de base para el reparto de la PTU, leído de
    /// su fecha de ingreso y de baja y de lo que lleva capturado en nómina: las
    /// faltas y los permisos sin goce le bajan los días.
    /// </summary>
    /// <returns>Días trabajados en el ejercicio y sueldo y salarios devengados.</returns>
    public static (int Dias, decimal Salario) SugerirBase(int idEmpleado, int ejercicio)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        // An unknown employee returns (0, 0) instead of throwing. The (false) passed to Listar
        // decides which employees can be found here.
        var e = EmpleadosService.Listar(false).Find(x => x.IdEmpleado == idEmpleado);
        return e is null ? (0, 0m) : SugerirBase(cnn, null, e.IdEmpleado, e.FechaIngreso, e.FechaBaja, ejercicio);
    }

    internal static (int Dias, decimal Salario) SugerirBase(
        SqlConnection cnn, SqlTransaction? trx,
        int idEmpleado, DateTime fechaIngreso, DateTime? fechaBaja, int ejercicio)
    {
        var inicio = new DateTime(ejercicio, 1, 1);
        var fin = new DateTime(ejercicio, 12, 31);
        // Dates before 1 ene or after 31 dic of the ejercicio are clamped into the year.
        // Time-of-day parts are assumed to be midnight; otherwise .Days truncates.
        var desde = fechaIngreso > inicio ? fechaIngreso : inicio;
        var hasta = fechaBaja.HasValue && fechaBaja.Value < fin ? fechaBaja.Value : fin;
        // Both ends count as worked days. Ingreso on 1 dic with no baja gives 31 days. A baja
        // before the ingreso, or outside the year, gives 0.
        var dias = hasta >= desde ? (hasta - desde).Days + 1 : 0;

        int sinLaborar;
        // Faltas and permisos sin goce are counted by the FechaPago of the recibo's period, not by
        // the date of the absence. A falta in late December paid in January lowers the next year's
        // days.
        using (var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(fp.Dias), 0)
                FROM dbo.NominaFaltasPermisos fp
                JOIN dbo.NominaRecibos r ON r.IdRecibo = fp.IdRecibo
                JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdEmpleado=@e AND YEAR(p.FechaPago)=@a AND fp.Tipo IN (N'Falta', N'PermisoSinGoce')", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            sinLaborar = Convert.ToInt32(cmd.ExecuteScalar());
        }

        decimal salario;
        // TotalPercepciones is summed over every recibo paid in the year, whatever its Estado.
        // This includes any PTU recibos already paid in that year.
        using (var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(r.TotalPercepciones), 0)
                FROM dbo.NominaRecibos r JOIN dbo.NominaPeriodos p ON p.IdPeriodo = r.IdPeriodo
                WHERE r.IdEmpleado=@e AND YEAR(p.FechaPago)=@a", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            salario = Convert.ToDecimal(cmd.ExecuteScalar());
        }

        // Absences are never allowed to push the day count below zero. For example, 10 days of
        // employment with 15 days of faltas gives 0.
        return (Math.Max(0, dias - sinLaborar), salario);
    }

    /// <summary>
    /// Una ficha por trabajador del reparto, con lo que el Core necesita para
    /// decidir: su registro patronal y, de él, su razón social.
    /// </summary>
    private static List<FichaPtu> Fichas(SqlConnection cnn, SqlTransaction? trx, int? principal)
    {
        var lista = new List<FichaPtu>();
        using (var cmd = new SqlCommand(@"
SELECT e.IdEmpleado, e.Nombre + N' ' + ISNULL(e.Apellidos, N'') AS Nombre, e.FechaIngreso, e.FechaBaja, ISNULL(e.Activo, 1) AS Activo,
       rp.IdRazonSocial, ISNULL(e.NoParticipaPtu, 0) AS NoParticipa, ISNULL(e.TrabajadorConfianza, 0) AS Confianza, e.IdTipoContrato,
       CASE WHEN ISNULL(e.SalarioBaseCotiz, 0) > 0 THEN e.SalarioBaseCotiz ELSE ISNULL(e.SalarioDiarioIntegrado, 0) END AS SalarioDiario
  FROM dbo.Empleados e
  LEFT JOIN dbo.NominaRegistrosPatronales rp ON rp.IdRegistroPatronal = e.IdRegistroPatronal", cnn, trx))
        using (var dr = cmd.ExecuteReader())
        {
            while (dr.Read())
                lista.Add(new FichaPtu(
                    dr.GetInt32(0),
                    Convert.ToString(dr["Nombre"]) ?? "",
                    Convert.ToDateTime(dr[2]),
                    dr.IsDBNull(3) ? null : Convert.ToDateTime(dr[3]),
                    Convert.ToBoolean(dr[4]),
                    // Sin registro patronal, la del trabajador es la de la empresa.
                    dr.IsDBNull(5) ? principal ?? 0 : dr.GetInt32(5),
                    Convert.ToBoolean(dr[6]),
                    Convert.ToBoolean(dr[7]),
                    dr.IsDBNull(8) ? null : Convert.ToString(dr[8]),
                    Convert.ToDecimal(dr[9])));
        }
        return lista;
    }

    /// <summary>
    /// Crea un reparto de PTU para una razón social y un ejercicio, guarda lo que
    /// se le reparte y genera una línea por cada trabajador de ELLA (los de sus
    /// registros patronales) que haya estado trabajando aunque sea un día. Los
    /// trabajadores de OTRAS razones sociales no entran: la base legal elige los
    /// empleados de la empresa, no los de su grupo.
    /// </summary>
    public static int CrearReparto(int ejercicio, decimal montoTotalARepartir)
        => CrearReparto(ejercicio, montoTotalARepartir, null, null);

    /// <param name="idRazonSocial">La razón social a la que se le reparte. <c>null</c>,
    /// la de la empresa misma.</param>
    /// <param name="idCalculoAnual">El cálculo de ISR que fijó el monto, si es que lo
    /// hay.</param>
    public static int CrearReparto(
        int ejercicio, decimal montoTotalARepartir, int? idRazonSocial, int? idCalculoAnual)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        var id = CrearRepartoEnTrx(cnn, trx, ejercicio, montoTotalARepartir, idRazonSocial, idCalculoAnual);
        trx.Commit();
        return id;
    }

    internal static int CrearRepartoEnTrx(
        SqlConnection cnn, SqlTransaction trx, int ejercicio, decimal montoTotalARepartir, int? idRazonSocial,
        int? idCalculoAnual)
    {
        // Zero or negative amounts are rejected before anything is written.
        if (montoTotalARepartir <= 0m)
            throw new InvalidOperationException("El monto total a repartir debe ser mayor a cero.");
        if (!ConReglas(cnn, trx))
            throw new InvalidOperationException(SinReglas);

        var principal = Principal(cnn, trx);
        // An explicit razón social wins; otherwise the principal one is used. Zero means neither
        // exists, because 0 never names a real razón social here.
        var rz = idRazonSocial ?? principal ?? 0;
        if (rz == 0)
            throw new InvalidOperationException(
                "No hay ninguna razón social dada de alta. Dé de alta la de la empresa en " +
                "Contabilidad → Razones sociales.");

        // un reparto al año por razón social: dos repartos del mismo año le pagarían
        // dos veces a los mismos trabajadores, cada uno con su tope aparte. Se
        // cuentan sólo los que no están cancelados, y bajo UPDLOCK + HOLDLOCK: dos
        // estaciones mirando a la vez las dos justo antes del INSERT son dos PTU al
        // mismo año.
        using (var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.NominaPtuRepartos WITH (UPDLOCK, HOLDLOCK)
 WHERE Ejercicio = @e AND ISNULL(IdRazonSocial, @pr) = @rz AND ISNULL(Estado, N'Borrador') <> N'Cancelado'", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@e", ejercicio);
            cmd.Parameters.Add("@pr", System.Data.SqlDbType.Int).Value = (object?)principal ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@rz", rz);
            if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                throw new InvalidOperationException(
                    $"La razón social ya tiene un reparto de PTU del ejercicio {ejercicio}. Ajuste ése: " +
                    "dos repartos del mismo año le pagarían dos veces a los mismos trabajadores.");
        }

        int idReparto;
        using (var cmd = new SqlCommand(@"
INSERT INTO dbo.NominaPtuRepartos (Ejercicio, MontoTotalARepartir, Estado, IdRazonSocial, IdCalculoAnual)
OUTPUT INSERTED.IdReparto VALUES (@e, @m, N'Borrador', @rz, @ca)", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@e", ejercicio);
            cmd.Parameters.AddWithValue("@m", montoTotalARepartir);
            cmd.Parameters.AddWithValue("@rz", rz);
            cmd.Parameters.Add("@ca", System.Data.SqlDbType.Int).Value = (object?)idCalculoAnual ?? DBNull.Value;
            idReparto = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Employees are filtered here in C# after reading all of them. An employee with no
        // registro patronal was given the principal's id in Fichas, so they join the principal's
        // reparto.
        foreach (var e in Fichas(cnn, trx, principal)
            .Where(f => f.RazonSocial == rz //  SÓLO los de su empresa
                && (f.Activo || (f.FechaBaja.HasValue && f.FechaBaja.Value.Year >= ejercicio))
                && f.FechaIngreso.Year <= ejercicio))
        {
            var (dias, salario) = SugerirBase(cnn, trx, e.IdEmpleado, e.FechaIngreso, e.FechaBaja, ejercicio);
            // Someone with 0 days but some salary, for example pay for a prior period with
            // FechaPago in this year, still gets a line. Only "no days and no salary" is skipped.
            if (dias == 0 && salario <= 0m) continue; // no estuvo trabajando el ejercicio

            using var cmd = new SqlCommand(@"
INSERT INTO dbo.NominaPtuDetalle (IdReparto, IdEmpleado, DiasTrabajadosEjercicio, SalarioDevengadoEjercicio, SalarioDiarioTope)
VALUES (@r, @e, @d, @s, @sd)", cnn, trx);
            cmd.Parameters.AddWithValue("@r", idReparto);
            cmd.Parameters.AddWithValue("@e", e.IdEmpleado);
            cmd.Parameters.AddWithValue("@d", dias);
            cmd.Parameters.AddWithValue("@s", salario);
            // A zero or unknown daily wage is stored as NULL, not 0. Recalcular then falls back to
            // the employee's current wage from Fichas.
            cmd.Parameters.Add("@sd", System.Data.SqlDbType.Decimal).Value =
                e.SalarioDiario > 0m ? (object)e.SalarioDiario : DBNull.Value;
            cmd.Parameters["@sd"].Precision = 18;
            cmd.Parameters["@sd"].Scale = 2;
            cmd.ExecuteNonQuery();
        }

        // The lines are inserted with no amounts. This recalculation fills them in, inside the
        // same transaction, before the commit.
        RecalcularEnTrx(cnn, trx, idReparto);
        IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Nomina", "Reparto de PTU",
            $"Reparto {idReparto} del ejercicio {ejercicio}, razón social {rz}: " +
            $"{montoTotalARepartir.ToString("C2", Mx)}" +
            (idCalculoAnual is not null ? $" (del cálculo anual {idCalculoAnual})" : " (capturado)"),
            "NominaPtuReparto", idReparto.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Info", "NominaPtuService");
        return idReparto;
    }

    /// <summary>
    /// Arma la PTU de la razón social desde su cálculo ANUAL guardado, que es el que
    /// el contador transcribe a ISR: lo que la empresa VA A PAGAR.
    /// </summary>
    /// <remarks>
    /// Si todavía no hay un reparto suyo de ese año, lo crea con el monto del
    /// cálculo. Si ya lo hay y todavía no tiene recibos, lo ACTUALIZA: cambiar el
    /// cálculo después de armar el reparto no debe dejar a cada uno mirando una
    /// PTU distinta.
    /// </remarks>
    public static string ProponerDesdeCalculoAnual(int idRazonSocial, int ejercicio)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        var r = ProponerDesdeCalculoAnualEnTrx(cnn, trx, idRazonSocial, ejercicio);
        trx.Commit();
        return r;
    }

    internal static string ProponerDesdeCalculoAnualEnTrx(
        SqlConnection cnn, SqlTransaction trx, int idRazonSocial, int ejercicio)
    {
        if (!ConReglas(cnn, trx))
            throw new InvalidOperationException(SinReglas);

        var vigente = IxriZo.Contabilidad.CalculoAnualIsrService.Vigente(cnn, trx, idRazonSocial, ejercicio)
            ?? throw new InvalidOperationException(
                $"El ejercicio {ejercicio} no tiene un cálculo anual guardado: guárdelo primero.");
        // A missing PtuAPagar is treated the same as zero.
        if (vigente.ptu is not { } monto || monto <= 0m)
            throw new InvalidOperationException(
                "El cálculo anual vigente no deja PTU a repartir.");

        var principal = Principal(cnn, trx);
        int? idReparto = null;
        var bloqueado = false;
        decimal montoViejo = 0m;
        using (var cmd = new SqlCommand(@"
SELECT TOP 1 r.IdReparto, r.MontoTotalARepartir,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.NominaPtuDetalle d WHERE d.IdReparto = r.IdReparto AND d.IdRecibo IS NOT NULL) THEN 1 ELSE 0 END
  FROM dbo.NominaPtuRepartos r WITH (UPDLOCK, HOLDLOCK)
 WHERE r.Ejercicio = @e AND ISNULL(r.IdRazonSocial, @pr) = @rz AND ISNULL(r.Estado, N'Borrador') <> N'Cancelado'
 ORDER BY r.IdReparto DESC", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@e", ejercicio);
            cmd.Parameters.Add("@pr", System.Data.SqlDbType.Int).Value = (object?)principal ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@rz", idRazonSocial);
            using var dr = cmd.ExecuteReader();
            if (dr.Read())
            {
                idReparto = dr.GetInt32(0);
                montoViejo = dr.GetDecimal(1);
                bloqueado = dr.GetInt32(2) == 1;
            }
        }

        // No reparto for that year yet. It is created through the same path as a manual capture,
        // so the duplicate check and the Recalcular step run here too.
        if (idReparto is null)
        {
            // se crea igual que uno capturado a mano: con los trabajadores de la razón social.
            var creado = CrearRepartoEnTrx(
                cnn, trx, ejercicio, monto, idRazonSocial, vigente.id);
            return $"Quedó el reparto de PTU {ejercicio} por {monto.ToString("C2", Mx)} en Nómina → Reparto de PTU (reparto {creado}). Revise los días, " +
                   "el salario y las exclusiones de cada trabajador antes de generar los recibos.";
        }

        if (bloqueado)
            throw new InvalidOperationException(
                $"El reparto de PTU {ejercicio} ya tiene recibos generados con {montoViejo.ToString("C2", Mx)}: no se " +
                "le cambia el monto. Si el cálculo anual cambió la PTU, la diferencia se paga o se recupera con su contador.");

        // An unchanged amount is reported and nothing is written, so the audit log gets no entry
        // with identical before and after values.
        if (montoViejo == monto)
            return $"El reparto de PTU {ejercicio} ya tiene {monto.ToString("C2", Mx)}: no hubo nada que cambiar.";

        // The reparto now points to the cálculo anual that set the new amount. Recalcular then
        // spreads that amount over the existing lines without re-reading who takes part.
        using (var cmd = new SqlCommand(
            "UPDATE dbo.NominaPtuRepartos SET MontoTotalARepartir = @m, IdCalculoAnual = @ca WHERE IdReparto = @id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@m", monto);
            cmd.Parameters.AddWithValue("@ca", vigente.id);
            cmd.Parameters.AddWithValue("@id", idReparto.Value);
            cmd.ExecuteNonQuery();
        }
        RecalcularEnTrx(cnn, trx, idReparto.Value);
        IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Nomina", "Reparto de PTU",
            $"Reparto {idReparto} del ejercicio {ejercicio}: {montoViejo.ToString("C2", Mx)} → {monto.ToString("C2", Mx)} " +
            $"(del cálculo anual {vigente.id})",
            "NominaPtuReparto", idReparto.Value.ToString(CultureInfo.InvariantCulture), "Info", "NominaPtuService");
        return $"El reparto de PTU {ejercicio} pasó de {montoViejo.ToString("C2", Mx)} a {monto.ToString("C2", Mx)} y se recalculó.";
    }

    public sealed class Reparto
    {
        public int IdReparto { get; set; }
        public int Ejercicio { get; set; }
        public decimal MontoTotalARepartir { get; set; }
        public DateTime FechaCalculo { get; set; }
        public string Estado { get; set; } = "Borrador";
        public int? IdRazonSocial { get; set; }
        public string RazonSocial { get; set; } = "";
        public decimal NoRepartidoPorTope { get; set; }
        public bool ConRecibos { get; set; }
    }

    public static List<Reparto> ListarRepartos()
    {
        var lista = new List<Reparto>();
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        var conReglas = ConReglas(cnn, null);
        var principal = conReglas ? Principal(cnn, null) : null;
        // los de razones sociales viejas, ya borradas: se entienden, o no se leen
        var nombres = new Dictionary<int, string>();
        // Without the rules columns there is no razón social to show, and RazonSocial stays empty.
        if (conReglas)
            try
            {
                foreach (var r in IxriZo.Contabilidad.RazonesSocialesService.Leer(cnn, null))
                    nombres[r.IdRazonSocial] = r.Nombre;
            }
            catch (SqlException) { /* la tabla todavía no existe */ }

        using var cmd = new SqlCommand(@"
SELECT r.IdReparto, r.Ejercicio, r.MontoTotalARepartir, r.FechaCalculo, r.Estado, "
            + (conReglas ? "r.IdRazonSocial, r.NoRepartidoPorTope" : "CAST(NULL AS INT) AS IdRazonSocial, CAST(0 AS DECIMAL(18,2)) AS NoRepartidoPorTope") + @",
       CASE WHEN EXISTS (SELECT 1 FROM dbo.NominaPtuDetalle d WHERE d.IdReparto = r.IdReparto AND d.IdRecibo IS NOT NULL) THEN 1 ELSE 0 END AS ConRecibos
  FROM dbo.NominaPtuRepartos r ORDER BY r.Ejercicio DESC, r.IdReparto DESC", cnn);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            // A reparto saved before the razón social column existed is shown as belonging to the
            // principal.
            int? idRz = dr["IdRazonSocial"] == DBNull.Value ? principal : Convert.ToInt32(dr["IdRazonSocial"]);
            lista.Add(new Reparto
            {
                IdReparto = Convert.ToInt32(dr["IdReparto"]),
                Ejercicio = Convert.ToInt32(dr["Ejercicio"]),
                MontoTotalARepartir = Convert.ToDecimal(dr["MontoTotalARepartir"]),
                FechaCalculo = Convert.ToDateTime(dr["FechaCalculo"]),
                Estado = dr["Estado"]?.ToString() ?? "Borrador",
                IdRazonSocial = idRz,
                RazonSocial = idRz is { } k && nombres.TryGetValue(k, out var n) ? n : "",
                NoRepartidoPorTope = Convert.ToDecimal(dr["NoRepartidoPorTope"]),
                ConRecibos = Convert.ToInt32(dr["ConRecibos"]) == 1,
            });
        }
        return lista;
    }

    public sealed class DetallePtu
    {
        public int IdDetallePtu { get; set; }
        public int IdReparto { get; set; }
        public int IdEmpleado { get; set; }
        public string EmpleadoNombre { get; set; } = "";
        public int DiasTrabajadosEjercicio { get; set; }
        public decimal SalarioDevengadoEjercicio { get; set; }
        /// <summary>El salario diario del trabajador, para el tope del salario.</summary>
        public decimal? SalarioDiarioTope { get; set; }
        public decimal? SalarioBase { get; set; }
        public decimal MontoPorDias { get; set; }
        public decimal MontoPorSalario { get; set; }
        public decimal? MontoCalculado { get; set; }
        public decimal? Tope { get; set; }
        public string TopeOrigen { get; set; } = "";
        public decimal Excedente { get; set; }
        public bool Excluido { get; set; }
        public string MotivoExclusion { get; set; } = "";
        public decimal MontoTotal { get; set; }
        public int? IdRecibo { get; set; }

        /// <summary>
        /// Lo que le tocó en los tres ejercicios anteriores al del reparto, se lea de
        /// IxriZo o se haya capturado. Sin dato, null.
        /// </summary>
        public decimal?[] PtuAnteriores { get; set; } = new decimal?[3];
        /// <summary>Si cada uno de los de arriba salió de un recibo de IxriZo y no de una captura.</summary>
        public bool[] AnteriorDeZaltanex { get; set; } = new bool[3];
    }

    /// <summary>
    /// PTU de los tres ejercicios anteriores de cada trabajador, en las dos
    /// formas en que puede estar: la de sus repartos de IxriZo, con su recibo,
    /// o la que se capturó a mano porque se pagó fuera de aquí. Los de
    /// IxriZo ganan al mismo tiempo, pues un monto capturado no debe opacar un
    /// recibo real. Se leen juntos para el cálculo y para el trabajador: la misma
    /// cifra en los dos lados.
    /// </summary>
    private static Dictionary<(int Emp, int Ejercicio), (decimal Monto, bool DeZaltanex)> Anteriores(
        SqlConnection cnn, SqlTransaction? trx, int ejercicio)
    {
        var d = new Dictionary<(int Emp, int Ejercicio), (decimal Monto, bool DeZaltanex)>();
        using (var cmd = new SqlCommand(@"
SELECT d.IdEmpleado, r.Ejercicio, SUM(d.MontoTotal)
  FROM dbo.NominaPtuDetalle d INNER JOIN dbo.NominaPtuRepartos r ON r.IdReparto = d.IdReparto
 WHERE d.IdRecibo IS NOT NULL AND r.Ejercicio BETWEEN @a AND @b
 GROUP BY d.IdEmpleado, r.Ejercicio", cnn, trx))
        {
            // The window is the three years before the reparto's ejercicio. For ejercicio 2024,
            // that is 2021 through 2023.
            cmd.Parameters.AddWithValue("@a", ejercicio - 3);
            cmd.Parameters.AddWithValue("@b", ejercicio - 1);
            using var dr = cmd.ExecuteReader();
            while (dr.Read()) d[(dr.GetInt32(0), dr.GetInt32(1))] = (dr.GetDecimal(2), true);
        }
        using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.NominaPtuHistorial', N'U') IS NOT NULL
    SELECT IdEmpleado, Ejercicio, Monto FROM dbo.NominaPtuHistorial WHERE Ejercicio BETWEEN @a AND @b", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@a", ejercicio - 3);
            cmd.Parameters.AddWithValue("@b", ejercicio - 1);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                if (!d.ContainsKey((dr.GetInt32(0), dr.GetInt32(1))))
                    d[(dr.GetInt32(0), dr.GetInt32(1))] = (dr.GetDecimal(2), false);
        }
        return d;
    }

    public static List<DetallePtu> ListarDetalle(int idReparto)
    {
        var lista = new List<DetallePtu>();
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        var conReglas = ConReglas(cnn);
        int ejercicio;
        using (var cmdEj = new SqlCommand("SELECT Ejercicio FROM dbo.NominaPtuRepartos WHERE IdReparto = @r", cnn))
        {
            cmdEj.Parameters.AddWithValue("@r", idReparto);
            // ExecuteScalar returns null when the reparto row does not exist, so a missing reparto
            // throws here.
            ejercicio = Convert.ToInt32(cmdEj.ExecuteScalar() ?? throw new InvalidOperationException("Reparto no encontrado."));
        }
        var anteriores = conReglas ? Anteriores(cnn, null, ejercicio)
            : new Dictionary<(int Emp, int Ejercicio), (decimal Monto, bool DeZaltanex)>();

        // Before the migration, every missing column comes back as NULL or 0 under its own name.
        var extra = conReglas
            ? "d.SalarioDiarioTope, d.SalarioBase, d.MontoCalculado, d.Tope, d.TopeOrigen, d.Excedente, d.Excluido, d.MotivoExclusion"
            : "CAST(NULL AS DECIMAL(18,2)) AS SalarioDiarioTope, CAST(NULL AS DECIMAL(18,2)) AS SalarioBase, CAST(NULL AS DECIMAL(18,2)) AS MontoCalculado, CAST(NULL AS DECIMAL(18,2)) AS Tope, CAST(NULL AS NVARCHAR(60)) AS TopeOrigen, CAST(0 AS DECIMAL(18,2)) AS Excedente, CAST(0 AS BIT) AS Excluido, CAST(NULL AS NVARCHAR(200)) AS MotivoExclusion";
        using var cmd = new SqlCommand($@"
                SELECT d.IdDetallePtu, d.IdReparto, d.IdEmpleado, e.Nombre + ' ' + ISNULL(e.Apellidos,'') AS EmpleadoNombre,
                       d.DiasTrabajadosEjercicio, d.SalarioDevengadoEjercicio, d.MontoPorDias, d.MontoPorSalario, d.MontoTotal, d.IdRecibo, {extra}
                FROM dbo.NominaPtuDetalle d JOIN dbo.Empleados e ON e.IdEmpleado = d.IdEmpleado
                WHERE d.IdReparto=@r ORDER BY EmpleadoNombre", cnn);
        cmd.Parameters.AddWithValue("@r", idReparto);
        using var dr = cmd.ExecuteReader();
        decimal? LeerD(string col) => dr[col] == DBNull.Value ? null : Convert.ToDecimal(dr[col]);
        while (dr.Read())
        {
            var d = new DetallePtu
            {
                IdDetallePtu = Convert.ToInt32(dr["IdDetallePtu"]),
                IdReparto = Convert.ToInt32(dr["IdReparto"]),
                IdEmpleado = Convert.ToInt32(dr["IdEmpleado"]),
                EmpleadoNombre = dr["EmpleadoNombre"]?.ToString() ?? "",
                DiasTrabajadosEjercicio = Convert.ToInt32(dr["DiasTrabajadosEjercicio"]),
                SalarioDevengadoEjercicio = Convert.ToDecimal(dr["SalarioDevengadoEjercicio"]),
                SalarioDiarioTope = LeerD("SalarioDiarioTope"),
                SalarioBase = LeerD("SalarioBase"),
                MontoPorDias = Convert.ToDecimal(dr["MontoPorDias"]),
                MontoPorSalario = Convert.ToDecimal(dr["MontoPorSalario"]),
                MontoCalculado = LeerD("MontoCalculado"),
                Tope = LeerD("Tope"),
                TopeOrigen = dr["TopeOrigen"]?.ToString() ?? "",
                Excedente = Convert.ToDecimal(dr["Excedente"]),
                Excluido = Convert.ToBoolean(dr["Excluido"]),
                MotivoExclusion = dr["MotivoExclusion"]?.ToString() ?? "",
                MontoTotal = Convert.ToDecimal(dr["MontoTotal"]),
                IdRecibo = dr["IdRecibo"] == DBNull.Value ? null : Convert.ToInt32(dr["IdRecibo"]),
            };
            // los tres ejercicios anteriores al del reparto
            for (var i = 0; i < 3; i++)
                if (anteriores.TryGetValue((d.IdEmpleado, ejercicio - 1 - i), out var a))
                {
                    d.PtuAnteriores[i] = a.Monto;
                    d.AnteriorDeZaltanex[i] = a.DeZaltanex;
                }
            lista.Add(d);
        }
        return lista;
    }

    public static void ActualizarBaseLinea(int idDetallePtu, int dias, decimal salario) =>
        ActualizarBaseLinea(idDetallePtu, dias, salario, null, false);

    public static void ActualizarBaseLinea(
        int idDetallePtu, int dias, decimal salario, decimal? salarioDiarioTope, bool conSalarioDiario)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        // The daily wage is only written when the caller asks for it and the SalarioDiarioTope
        // column exists. The short overload never touches it.
        var conTope = conSalarioDiario && ConReglas(cnn);
        using var cmd = new SqlCommand(@"
UPDATE dbo.NominaPtuDetalle SET DiasTrabajadosEjercicio=@d, SalarioDevengadoEjercicio=@s" +
            (conTope ? ", SalarioDiarioTope=@sd" : "") + @"
 WHERE IdDetallePtu=@id AND IdRecibo IS NULL", cnn);
        cmd.Parameters.AddWithValue("@d", dias);
        cmd.Parameters.AddWithValue("@s", salario);
        if (conTope)
        {
            var p = cmd.Parameters.Add("@sd", System.Data.SqlDbType.Decimal);
            // Zero or a negative value clears the stored wage, as does null, so Recalcular uses
            // the employee's current wage.
            p.Value = salarioDiarioTope is > 0m ? (object)salarioDiarioTope.Value : DBNull.Value;
            cmd.Parameters["@sd"].Precision = 18;
            cmd.Parameters["@sd"].Scale = 2;
        }
        cmd.Parameters.AddWithValue("@id", idDetallePtu);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// La PTU de un año anterior de un trabajador, traída de la empresa donde se le
    /// pagó a mano, para el tope de los "últimos tres ejercicios" del reparto.
    /// <paramref name="monto"/> en null lo borra (y entonces vuelve a contar sólo lo
    /// que haya en IxriZo).
    /// </summary>
    /// <remarks>
    /// Manda lo de IxriZo: si ese año ya tiene un recibo de PTU en IxriZo, no se
    /// captura.
    /// </remarks>
    public static void GuardarAnterior(int idEmpleado, int ejercicio, decimal? monto, string motivo)
    {
        // A motive is required even when deleting, because every change is written to the audit
        // log.
        if (string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Escriba el motivo: la PTU de años anteriores queda en la bitácora.");
        if (monto is < 0)
            throw new InvalidOperationException("La PTU de un año anterior no puede ser negativa.");
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        if (!ConReglas(cnn, trx))
            throw new InvalidOperationException(SinReglas);

        decimal? prev = null;
        // Passing ejercicio + 1 makes Anteriores cover ejercicio-2 through ejercicio, so the year
        // being captured is included in the lookup.
        if (Anteriores(cnn, trx, ejercicio + 1).TryGetValue((idEmpleado, ejercicio), out var hoy))
        {
            // A year already paid through a IxriZo recibo cannot be overwritten or deleted here.
            if (hoy.DeZaltanex)
                throw new InvalidOperationException(
                    $"La PTU de {ejercicio} de este trabajador ya está en IxriZo " +
                    $"({hoy.Monto.ToString("C2", Mx)}, con su recibo): no se captura.");
            // prev is only the existing captured amount, kept for the audit text. It is null if
            // nothing had been captured.
            prev = hoy.Monto;
        }

        // A null monto deletes the capture. Otherwise MERGE with HOLDLOCK upserts it, so two saves
        // for the same employee and year cannot both insert.
        using (var cmd = new SqlCommand(monto is null
            ? "DELETE FROM dbo.NominaPtuHistorial WHERE IdEmpleado = @e AND Ejercicio = @a"
            : $@"
MERGE dbo.NominaPtuHistorial WITH (HOLDLOCK) AS t
USING (SELECT @e AS IdEmpleado, @a AS Ejercicio) AS s ON t.IdEmpleado = s.IdEmpleado AND t.Ejercicio = s.Ejercicio
 WHEN MATCHED THEN UPDATE SET Monto = @m, Motivo = @mot, IdUsuario = @u, Fecha = {IxriZo.Configuracion.HorarioSistema.SqlAhora()}
 WHEN NOT MATCHED THEN INSERT (IdEmpleado, Ejercicio, Monto, Motivo, IdUsuario, Fecha)
      VALUES (@e, @a, @m, @mot, @u, {IxriZo.Configuracion.HorarioSistema.SqlAhora()});", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            cmd.Parameters.AddWithValue("@a", ejercicio);
            if (monto is not null)
            {
                cmd.Parameters.Add("@m", System.Data.SqlDbType.Decimal).Value =
                    Math.Round(monto.Value, 2, MidpointRounding.AwayFromZero);
                cmd.Parameters["@m"].Precision = 18;
                cmd.Parameters["@m"].Scale = 2;
                cmd.Parameters.Add("@mot", System.Data.SqlDbType.NVarChar, 300).Value =
                    motivo.Trim().Length > 300 ? motivo.Trim()[..300] : motivo.Trim();
                cmd.Parameters.Add("@u", System.Data.SqlDbType.Int).Value =
                    Program.UsuarioActual?.IdUsuario ?? 1;
            }
            cmd.ExecuteNonQuery();
        }
        IxriZo.Helpers.AuditLogService.LogEnTrx(cnn, trx, "Nomina", "PTU de años anteriores",
            $"Empleado {idEmpleado}, PTU de {ejercicio}: {Txt(prev)} → {Txt(monto)}. Motivo: {motivo.Trim()}",
            "Empleado", idEmpleado.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Info", "NominaPtuService");
        trx.Commit();

        static string Txt(decimal? v) => v is null ? "(sin dato)" : v.Value.ToString("C2", Mx);
    }

    /// <summary>Recalcula montos y exclusiones del reparto a partir de lo capturado.</summary>
    public static void Recalcular(int idReparto)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        RecalcularEnTrx(cnn, trx, idReparto);
        trx.Commit();
    }

    /// <summary>
    /// Recalcula el reparto junto con la transacción que lo invocó. Si el reparto
    /// ya tiene recibos generados, no se recalcula: habría que regenerárselos a
    /// quienes ya salieron pagados, y dejaría los recibos sin cambiar.
    /// </summary>
    /// <remarks>Devuelve el detalle del cálculo, para que el PDF que se firma salga
    /// de los mismos números y no se calcule dos veces de manera distinta.</remarks>
    internal static IxriZo.Core.Nomina.ResultadoRepartoPtu RecalcularEnTrx(
        SqlConnection cnn, SqlTransaction trx, int idReparto)
    {
        if (!ConReglas(cnn, trx))
            throw new InvalidOperationException(SinReglas);

        int ejercicio;
        decimal monto;
        using (var cmd = new SqlCommand(
            "SELECT MontoTotalARepartir, Ejercicio FROM dbo.NominaPtuRepartos WITH (UPDLOCK) WHERE IdReparto=@r", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@r", idReparto);
            using var dr = cmd.ExecuteReader();
            if (!dr.Read())
                throw new InvalidOperationException("Reparto no encontrado.");
            monto = dr.GetDecimal(0);
            ejercicio = dr.GetInt32(1);
        }

        // Any single line with a recibo blocks the whole recalculation.
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM dbo.NominaPtuDetalle WHERE IdReparto = @r AND IdRecibo IS NOT NULL", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@r", idReparto);
            if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                throw new InvalidOperationException(
                    "Este reparto ya tiene recibos generados: no se recalcula, porque cambiaría " +
                    "lo que ya se les pagó a unos trabajadores sin cambiarlo en sus recibos.");
        }

        var fichas = Fichas(cnn, trx, Principal(cnn, trx)).ToDictionary(f => f.IdEmpleado);
        var anteriores = Anteriores(cnn, trx, ejercicio);
        var filas = new List<(int Id, int Emp, int Dias, decimal Salario, decimal? Diario)>();
        using (var cmd = new SqlCommand(@"
SELECT IdDetallePtu, IdEmpleado, DiasTrabajadosEjercicio, SalarioDevengadoEjercicio, SalarioDiarioTope
  FROM dbo.NominaPtuDetalle WHERE IdReparto = @r ORDER BY IdDetallePtu", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@r", idReparto);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                filas.Add((dr.GetInt32(0), dr.GetInt32(1), dr.GetInt32(2), dr.GetDecimal(3),
                    dr.IsDBNull(4) ? null : dr.GetDecimal(4)));
        }

        var entrada = filas.Select(l =>
        {
            // If the employee is missing from Fichas, f is null and the line is treated as
            // participating, not of confianza, and with no contract type.
            fichas.TryGetValue(l.Emp, out var f);
            // Only years that have data are passed on. The list can hold 0 to 3 values, with no
            // marker of which year is missing.
            var previos = Enumerable.Range(1, 3)
                .Select(i => anteriores.TryGetValue((l.Emp, ejercicio - i), out var a) ? (decimal?)a.Monto : null)
                .Where(v => v is not null).Select(v => v!.Value).ToList();
            return new TrabajadorPtu(l.Id, l.Dias, l.Salario,
                l.Diario ?? f?.SalarioDiario ?? 0m,
                f?.NoParticipa ?? false, f?.Confianza ?? false,
                PtuReparto.EsEventual(f?.TipoContrato), previos);
        }).ToList();

        var resultado = PtuReparto.Repartir(monto, entrada);
        foreach (var l in resultado.Lineas)
        {
            using var upd = new SqlCommand(@"
UPDATE dbo.NominaPtuDetalle SET MontoPorDias=@pd, MontoPorSalario=@ps, MontoTotal=@t, MontoCalculado=@c, Tope=@tope, TopeOrigen=@to,
       Excedente=@ex, Excluido=@exc, MotivoExclusion=@mot, SalarioBase=@sb
 WHERE IdDetallePtu=@id", cnn, trx);
            void D(string cn, decimal? v)
            {
                upd.Parameters.Add(cn, System.Data.SqlDbType.Decimal).Value = (object?)v ?? DBNull.Value;
                upd.Parameters[cn].Precision = 18;
                upd.Parameters[cn].Scale = 2;
            }
            D("@pd", l.PorDias); D("@ps", l.PorSalario); D("@t", l.Monto);
            // Excluded lines store NULL for the calculated amount and the salary base. Their
            // MontoTotal is still written from l.Monto.
            D("@c", l.Excluido ? null : l.Calculado);
            D("@tope", l.Tope); D("@ex", l.Excedente);
            D("@sb", l.Excluido ? null : l.SalarioBase);
            upd.Parameters.Add("@to", System.Data.SqlDbType.NVarChar, 60).Value =
                l.TopeOrigen.Length == 0 ? DBNull.Value : l.TopeOrigen;
            upd.Parameters.Add("@exc", System.Data.SqlDbType.Bit).Value = l.Excluido;
            upd.Parameters.Add("@mot", System.Data.SqlDbType.NVarChar, 200).Value =
                l.MotivoExclusion is null ? DBNull.Value : l.MotivoExclusion;
            upd.Parameters.AddWithValue("@id", l.Id);
            upd.ExecuteNonQuery();
        }

        // This keeps the amount that the topes left undistributed on the reparto itself, so
        // ListarRepartos can show it without recalculating.
        using (var cmd = new SqlCommand(
            "UPDATE dbo.NominaPtuRepartos SET NoRepartidoPorTope = @n WHERE IdReparto = @r", cnn, trx))
        {
            cmd.Parameters.Add("@n", System.Data.SqlDbType.Decimal).Value = resultado.NoRepartidoPorTope;
            cmd.Parameters["@n"].Precision = 18;
            cmd.Parameters["@n"].Scale = 2;
            cmd.Parameters.AddWithValue("@r", idReparto);
            cmd.ExecuteNonQuery();
        }

        return resultado;
    }

    /// <summary>Genera el recibo de nómina (percepción 003 con EXENTO hasta 15 UMA) de un trabajador.</summary>
    public static int AplicarLineaARecibo(int idDetallePtu, DateTime fechaPago)
    {
        using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
        // Period, recibo, detail and link are written in one transaction. UPDLOCK holds the line
        // until commit, so a second station applying it at the same time waits and then gets
        // the recibo created by the first.
        using var trx = cnn.BeginTransaction();

        int idEmpleado;
        decimal montoTotal;
        int? idReciboExistente;
        using (var cmd = new SqlCommand("SELECT IdEmpleado, MontoTotal, IdRecibo FROM dbo.NominaPtuDetalle WITH (UPDLOCK, ROWLOCK) WHERE IdDetallePtu=@id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@id", idDetallePtu);
            using var dr = cmd.ExecuteReader();
            if (!dr.Read()) throw new InvalidOperationException("Línea de PTU no encontrada.");
            idEmpleado = Convert.ToInt32(dr["IdEmpleado"]);
            montoTotal = Convert.ToDecimal(dr["MontoTotal"]);
            idReciboExistente = dr["IdRecibo"] == DBNull.Value ? null : Convert.ToInt32(dr["IdRecibo"]);
        }
        // A line that already has a recibo returns that recibo instead of creating a second one.
        if (idReciboExistente.HasValue) return idReciboExistente.Value;
        if (montoTotal <= 0m) throw new InvalidOperationException("Esta línea no tiene monto de PTU que aplicar (recalcula el reparto primero).");

        var uma = NominaTablasFiscalesService.ObtenerValorNumerico("NOMINA_UMA_VIGENTE");
        // Up to 15 UMA is exempt, and the rest is taxable. With UMA at 100 and a PTU of 2,000,
        // exento is 1,500 and gravado is 500. A negative UMA is treated as 0, which makes
        // everything taxable.
        var exentoLimite = 15m * uma;
        var exento = Math.Min(montoTotal, Math.Max(0m, exentoLimite));
        var gravado = montoTotal - exento;

        int idReciboNuevo;
        // Each PTU recibo gets its own period, with start, end and payment all on fechaPago.
        int idPeriodo = NominaPeriodoService.CrearPeriodo(cnn, trx, fechaPago, fechaPago, fechaPago, "99");
        using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.NominaRecibos (IdPeriodo, IdEmpleado, Estado)
                OUTPUT INSERTED.IdRecibo VALUES (@p, @e, N'Borrador')", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@p", idPeriodo);
            cmd.Parameters.AddWithValue("@e", idEmpleado);
            idReciboNuevo = Convert.ToInt32(cmd.ExecuteScalar());
        }

        var idConceptoPtu = ObtenerOCrearConceptoPtu();
        NominaPeriodoService.GuardarDetalle(cnn, trx, idReciboNuevo, new[]
        {
            new NominaPeriodoService.LineaDetalle
            {
                IdConcepto = idConceptoPtu,
                EsPercepcion = true,
                ImporteGravado = gravado,
                ImporteExento = exento,
            }
        });

        // The link to the recibo is written last. From then on the line, and with it the whole
        // reparto, counts as having recibos.
        using (var cmd = new SqlCommand("UPDATE dbo.NominaPtuDetalle SET IdRecibo=@r WHERE IdDetallePtu=@id", cnn, trx))
        {
            cmd.Parameters.AddWithValue("@r", idReciboNuevo);
            cmd.Parameters.AddWithValue("@id", idDetallePtu);
            cmd.ExecuteNonQuery();
        }
        trx.Commit();
        return idReciboNuevo;
    }

    private static int ObtenerOCrearConceptoPtu()
    {
        // The PTU concept is found by its SAT percepción key, 003. It is created once, as a manual
        // concept, if no concept has that key.
        var existente = NominaConceptosService.Listar(true).Find(c => c.EsPercepcion && c.IdTipoPercepcionSat == ClavePercepcionPtu);
        if (existente is not null) return existente.IdConcepto;
        return NominaConceptosService.Guardar(new NominaConceptosService.Concepto
        {
            Nombre = "PTU (Participación de los Trabajadores en las Utilidades)",
            EsPercepcion = true,
            IdTipoPercepcionSat = ClavePercepcionPtu,
            FormulaTipo = "Manual",
        });
    }

    private sealed record FichaPtu(
        int IdEmpleado,
        string Nombre,
        DateTime FechaIngreso,
        DateTime? FechaBaja,
        bool Activo,
        int RazonSocial,
        bool NoParticipa,
        bool Confianza,
        string? TipoContrato,
        decimal SalarioDiario);
}
