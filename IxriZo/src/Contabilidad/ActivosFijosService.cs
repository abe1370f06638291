using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// La aplicación contable de la depreciación de activos fijos: toma el plan que arma
    /// <see cref="DepreciacionCalculo"/> y lo baja a las tablas, a la póliza y al libro. Es la
    /// contraparte con estado de
    /// <see cref="PolizaDepreciacionPlan"/>: aquél es la aritmética sin base de datos, éste guarda.
    /// </summary>
    /// <remarks>
    /// La misma función y el mismo mes dan siempre el mismo plan, así que asentar dos veces no
    /// duplica nada: la póliza lleva como ANCLA <c>ActivosFijos</c> / <c>Depreciacion</c> / su
    /// periodo, y el libro la reconoce como ya asentada.
    /// </remarks>
    public static partial class ActivosFijosService
    {
        /// <summary>El resultado de preparar un mes: el plan y si ese mes YA se corrió.</summary>
        public sealed class ResultadoMes
        {
            /// <summary>
            /// Plan is null when the schema is missing or the calculation threw. Aviso then carries
            /// the reason.
            /// </summary>
            public PlanPolizaDepreciacion? Plan { get; init; }
            public int Ejercicio { get; init; }
            public int Mes { get; init; }

            /// <summary>Renglones que ese mes YA dejó asentados (0 = nunca se corrió).</summary>
            public int YaCorrido { get; init; }

            public string Aviso { get; init; } = "";
        }

        /// <summary>
        /// Arma el mes <paramref name="mes"/> del <paramref name="ejercicio"/> SIN escribir nada: el
        /// plan de la póliza y los renglones por activo, para revisarlos antes de asentar. Si el mes
        /// ya se corrió, lo dice en el aviso.
        /// </summary>
        public static ResultadoMes Preparar(int ejercicio, int mes)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The four tables are checked before any query, so a database without the module
                // gets a notice instead of an SQL error.
                if (!Sondear(cnn))
                {
                    return new ResultadoMes
                    {
                        Ejercicio = ejercicio, Mes = mes,
                        Aviso = "Esta base todavía no tiene el módulo de activos fijos. Se crea al arrancar la aplicación (migración V637) o desde Verificar/Reparar tablas."
                    };
                }

                int ya;
                // Any row for the month marks it as already run, whichever asset or entity it
                // belongs to.
                using (var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.DepreciacionActivo WHERE Ejercicio = @e AND Mes = @m", cnn))
                {
                    cmd.Parameters.AddWithValue("@e", ejercicio);
                    cmd.Parameters.AddWithValue("@m", mes);
                    ya = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }

                // The plan is always built, even for a month already run, so the screen can show
                // what it would produce.
                var plan = DepreciacionCalculo.PolizaDelMes(LeerActivos(cnn, ejercicio, mes), ejercicio, mes);

                string aviso = "";
                // Runs are detected by existing rows. If a month has rows, the "N of M
                // depreciated" message is not shown.
                if (ya > 0)
                {
                    aviso = $"La depreciación de {mes:00}/{ejercicio} YA se corrió: dejó {ya} " +
                            "renglón(es). Volver a asentarla no la duplica —el índice único por activo y " +
                            "mes lo impide, y el del libro impide la segunda póliza—, pero tampoco hace " +
                            "nada. Para rehacerla hay que quitar primero los renglones de ese mes.";
                }
                else if (plan.Emite)
                {
                    aviso = $"{plan.Detalle.Count(d => d.Deprecia)} de {plan.Detalle.Count} activo(s) " +
                            $"depreciaron en {mes:00}/{ejercicio}. Revise el detalle y presione Asentar.";
                }

                return new ResultadoMes { Plan = plan, Ejercicio = ejercicio, Mes = mes, YaCorrido = ya, Aviso = aviso };
            }
            catch (Exception ex)
            {
                AppLogger.Error("[ActivosFijosService] preparar: " + ex.Message, ex);
                return new ResultadoMes
                {
                    Ejercicio = ejercicio, Mes = mes,
                    Aviso = "No se pudo calcular la depreciación del mes.\n" + ex.Message
                };
            }
        }

        /// <summary>
        /// Asienta el mes: escribe los renglones <c>DepreciacionActivo</c>, refresca el acumulado de
        /// cada activo y registra la póliza en <c>Polizas</c>, todo en UNA transacción. Devuelve el id
        /// de la (primera) póliza, o null si no pudo —con el motivo en <paramref name="motivo"/>—; si
        /// el mes ya estaba asentado no duplica nada.
        /// </summary>
        public static int? Asentar(int ejercicio, int mes, out string motivo)
        {
            motivo = "";
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The whole month is one transaction across every entity. If one entity's entry
                // fails, none of them is settled.
                using var trx = cnn.BeginTransaction();
                try
                {
                    if (!Sondear(cnn, trx))
                    {
                        motivo = "Esta base todavía no tiene el módulo de activos fijos.";
                        try { trx.Rollback(); } catch { }
                        return null;
                    }

                    var activos = LeerActivos(cnn, ejercicio, mes, trx);
                    var plan = DepreciacionCalculo.PolizaDelMes(activos, ejercicio, mes);
                    // The consolidated plan decides first whether there is anything to settle. Its
                    // Motivo is also the message used when no group emits an entry.
                    if (!plan.Emite)
                    {
                        motivo = plan.Motivo;
                        try { trx.Rollback(); } catch { }
                        return null;
                    }

                    // UNA póliza POR RAZÓN SOCIAL, no una consolidada: cada empresa lleva su propia
                    // contabilidad. Los activos sin razón fijada forman su propio grupo, sin razón.
                    var razonDe = RazonesDeActivos(cnn, trx);
                    // Assets with no entity, or absent from the dictionary, fall into the group
                    // with key null. Because of ?? 0, that group is ordered first, assuming real
                    // ids are positive.
                    var grupos = activos.GroupBy(a => razonDe.TryGetValue(a.Activo.IdActivo, out var r) ? r : null)
                                        .OrderBy(g => g.Key ?? 0)
                                        .ToList();

                    int? primero = null;
                    var ids = new List<string>();
                    foreach (var grupo in grupos)
                    {
                        // Each group is calculated again with only its own assets, so every
                        // entity's entry balances on its own.
                        var planGrupo = DepreciacionCalculo.PolizaDelMes(grupo.ToList(), ejercicio, mes);
                        if (!planGrupo.Emite)
                        {
                            // Un grupo sin depreciación en este mes (todos recién adquiridos, o ya al
                            // 100%) NO es fallo: la razón social sigue teniendo otros bienes.
                            if (planGrupo.Detalle.Any(d => d.Deprecia)) { motivo = planGrupo.Motivo; try { trx.Rollback(); } catch { } return null; }
                            continue;
                        }

                        int? p = AsentarGrupo(cnn, trx, ejercicio, mes, planGrupo, grupo.Key, grupos.Count > 1, out motivo);
                        // An entry that already existed also rolls back, and returns the existing
                        // entry's id rather than null.
                        if (p == null || PolizaLibro.YaEstaba(motivo))
                        {
                            if (PolizaLibro.YaEstaba(motivo))
                                motivo = $"La depreciación de {mes:00}/{ejercicio} ya estaba asentada en la " +
                                         $"póliza {p}. No se asienta dos veces.";
                            try { trx.Rollback(); } catch { }
                            return p;
                        }

                        // The first entry id is the one returned. The rest only appear in the
                        // message.
                        primero ??= p;
                        ids.Add($"{p}");
                    }

                    if (primero == null)
                    {
                        motivo = plan.Motivo;
                        try { trx.Rollback(); } catch { }
                        return null;
                    }

                    // AL CERRAR este mes, a cada bien le toca su acumulado completo —este periodo y los
                    // anteriores.
                    using (var upd = new SqlCommand(@"
UPDATE a
   SET a.DepreciacionAcumulada =
       ISNULL((SELECT SUM(d.Importe) FROM dbo.DepreciacionActivo d WHERE d.IdActivo = a.IdActivo), 0)
  FROM dbo.ActivosFijos a
 WHERE a.IdActivo IN (SELECT IdActivo FROM dbo.DepreciacionActivo WHERE Ejercicio = @e AND Mes = @m)", cnn, trx))
                    {
                        upd.Parameters.AddWithValue("@e", ejercicio);
                        upd.Parameters.AddWithValue("@m", mes);
                        upd.ExecuteNonQuery();
                    }

                    trx.Commit();
                    var etq = ids.Count == 1 ? "la póliza " + ids[0] : "las pólizas " + string.Join(", ", ids) + " (una por razón social)";
                    motivo = $"Asentada la depreciación de {mes:00}/{ejercicio} en {etq}: " +
                             $"{plan.TotalCargos:N2}, con el detalle de {plan.Detalle.Count(d => d.Deprecia)} activo(s).";
                    return primero;
                }
                catch
                {
                    // If the rollback fails because the connection is gone, that is ignored and
                    // the original exception is the one rethrown.
                    try { trx.Rollback(); } catch { /* la conexión ya no existe: el ROLLBACK lo hace el motor */ }
                    throw;
                }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo asentar la depreciación: " + ex.Message;
                AppLogger.Error($"[ActivosFijosService] asentar {mes:00}/{ejercicio}: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// El ID de la razón social de cada activo (idActivo → id), para agruparlos. Vacío si la
        /// columna todavía no existe.
        /// </summary>
        private static Dictionary<int, int?> RazonesDeActivos(SqlConnection cnn, SqlTransaction trx)
        {
            var d = new Dictionary<int, int?>();
            using (var chk = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return d;

            using (var cmd = new SqlCommand("SELECT IdActivo, IdRazonSocial FROM dbo.ActivosFijos", cnn, trx))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) d[rd.GetInt32(0)] = rd.IsDBNull(1) ? null : rd.GetInt32(1);
            return d;
        }

        /// <summary>Asienta ya filtrado por razón: una póliza con UN ancla (ActivosFijos/Depreciacion/periodo) y sus renglones.</summary>
        private static int? AsentarGrupo(SqlConnection cnn, SqlTransaction trx, int ejercicio, int mes,
            PlanPolizaDepreciacion plan, int? idRazonSocial, bool varias, out string motivo)
        {
            var partidas = plan.Partidas.Select(p => new PolizaLibro.Partida(
                p.Cuenta, p.Concepto, p.Cargo, p.Abono)).ToList();

            // The entry is dated on the last day of the month. For example, 02/2024 → 29/02/2024.
            DateTime ultimoDia = new DateTime(ejercicio, mes, 1).AddMonths(1).AddDays(-1);
            int? v = PolizaLibro.RegistrarEnTrx(cnn, trx, "ActivosFijos", "Depreciacion",
                ejercicio * 100 + mes, $"DEP-{ejercicio:0000}{mes:00}{(varias && idRazonSocial != null ? $"-RS{idRazonSocial}" : "")}",
                $"Depreciación de {mes:00}/{ejercicio}", partidas, out motivo, fecha: ultimoDia,
                tipo: TipoPoliza.Diario, idRazonSocial: idRazonSocial);
            // When the ledger reports the entry as already there, no rows are written. The unique
            // index on asset and month would reject them anyway.
            if (v == null || PolizaLibro.YaEstaba(motivo)) return v;

            // Only assets that actually depreciated get a row. Each row records the entry that
            // settled it.
            foreach (var d in plan.Detalle.Where(x => x.Deprecia))
            {
                using var cmd = new SqlCommand(@"
INSERT INTO dbo.DepreciacionActivo (IdActivo, Ejercicio, Mes, Importe, AcumuladaAlCierre, IdPoliza)
VALUES (@a, @e, @m, @imp, @acum, @pol)", cnn, trx);
                cmd.Parameters.AddWithValue("@a", d.IdActivo);
                cmd.Parameters.AddWithValue("@e", ejercicio);
                cmd.Parameters.AddWithValue("@m", mes);
                cmd.Parameters.AddWithValue("@imp", d.Importe);
                cmd.Parameters.AddWithValue("@acum", d.AcumuladaAlCierre);
                cmd.Parameters.AddWithValue("@pol", v.Value);
                cmd.ExecuteNonQuery();
            }
            return v;
        }

        // =====================================================================================
        //   LA DEDUCCIÓN FISCAL ANUAL: NO se asienta nunca.
        // =====================================================================================

        /// <summary>Un renglón de la deducción fiscal del año: histórica, actualizada con INPC y factor.</summary>
        public readonly record struct RenglonFiscal(
            int IdActivo, string Descripcion, string Tipo, decimal Moi, DateTime Adquisicion,
            decimal Historica, decimal Actualizada, decimal Factor, string Motivo);

        /// <summary>
        /// Arma la deducción fiscal del <paramref name="ejercicio"/>, renglón por renglón. <b>No
        /// escribe nada</b>: es el cálculo que va a la declaración del ISR, no una póliza, y asentarlo
        /// además de la depreciación contable duplicaría el gasto del año.
        /// </summary>
        public static (List<RenglonFiscal> Renglones, string Aviso) Fiscal(int ejercicio)
        {
            var renglones = new List<RenglonFiscal>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (!Sondear(cnn))
                    return (renglones, "Esta base todavía no tiene el módulo de activos fijos.");

                // The INPC table is read once and shared by every asset.
                var inpc = LeerInpc(cnn);
                // Mes 13: el acumulado previo abarca los doce meses del ejercicio.
                foreach (var (activo, tipo) in LeerActivos(cnn, ejercicio, 13))
                {
                    var f = DepreciacionCalculo.Fiscal(activo, tipo, ejercicio, inpc);
                    renglones.Add(new RenglonFiscal(activo.IdActivo, activo.Descripcion, tipo.Nombre,
                        activo.Moi, activo.FechaAdquisicion, f.Ejercicio, f.Actualizada, f.Factor, f.Motivo));
                }
                // Factor 0 with a positive historical amount means the adjustment was missing. A
                // zero historical amount with factor 0 does not count.
                int sinFactor = renglones.Count(r => r.Factor == 0m && r.Historica > 0m);
                string aviso = renglones.Count == 0
                    ? "No hay activos fijos capturados, así que no hay deducción que calcular."
                    : $"{renglones.Count} activo(s). Deducción histórica {renglones.Sum(r => r.Historica):N2}, " +
                      $"actualizada {renglones.Sum(r => r.Actualizada):N2}.";
                if (sinFactor > 0)
                    aviso += $" ATENCIÓN: {sinFactor} activo(s) salen SIN ACTUALIZAR porque falta el " +
                             "INPC de su mes de adquisición o del mes de la mitad del periodo. No se inventa " +
                             "un factor —inventarlo sería inventar la deducción—: capture el INPC o actualice " +
                             "esos renglones a mano.";
                aviso += " ESTA CIFRA NO VA AL LIBRO: es la deducción del cálculo del ISR, y asentarla " +
                         "además de la depreciación contable duplicaría el gasto del ejercicio.";
                return (renglones, aviso);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ActivosFijosService] fiscal {ejercicio}: {ex.Message}", ex);
                return (renglones, "No se pudo calcular la deducción fiscal.\n" + ex.Message);
            }
        }

        /// <summary>
        /// Lo que ya se depreció y la deducción fiscal de UN ejercicio DE UNA RAZÓN SOCIAL:
        /// la depreciación contable (ya asentada, <c>IdPoliza</c> no nulo), la deducción fiscal
        /// actualizada y el número de activos SIN actualizar.
        /// </summary>
        /// <remarks>
        /// Cada activo cuenta para la razón social a la que está asignado; el que todavía no tiene
        /// razón fijada cuenta para la principal.
        /// </remarks>
        internal static (decimal Depreciado, decimal Fiscal, int SinActualizar)
            DelEjercicioPorRazon(SqlConnection cnn, SqlTransaction? trx, int ejercicio, int idRazonSocial, int? principal, out bool hayModulo)
        {
            hayModulo = Sondear(cnn, trx);
            if (!hayModulo) return (0m, 0m, 0);

            // If principal is null, no entity is the principal, and assets with no entity count
            // for none.
            bool esPrincipal = principal == idRazonSocial;
            var razones = new Dictionary<int, int?>();
            // An asset with a non-null entity counts only for that entity. One with no entity, or
            // absent from the map, counts only for the principal.
            bool Es(int idActivo) => razones.TryGetValue(idActivo, out int? r) && r != null
                ? r == idRazonSocial
                : esPrincipal;

            using (var chk = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.ActivosFijos','IdRazonSocial') IS NULL THEN 0 ELSE 1 END", cnn, trx))
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1)
                {
                    using var cmd = new SqlCommand("SELECT IdActivo, IdRazonSocial FROM dbo.ActivosFijos", cnn, trx);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) razones[rd.GetInt32(0)] = rd.IsDBNull(1) ? null : rd.GetInt32(1);
                }

            decimal dep = 0m;
            using (var cmd = new SqlCommand(@"
SELECT d.IdActivo, SUM(d.Importe) FROM dbo.DepreciacionActivo d
 WHERE d.Ejercicio = @e AND d.IdPoliza IS NOT NULL GROUP BY d.IdActivo", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@e", ejercicio);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) if (Es(rd.GetInt32(0))) dep += rd.GetDecimal(1);
            }

            var inpc = LeerInpc(cnn, trx);
            decimal fiscal = 0m; int sin = 0;
            // This uses the same period 13 as Fiscal, so both figures agree for the same assets.
            foreach (var (activo, tipo) in LeerActivos(cnn, ejercicio, 13, trx))
            {
                if (!Es(activo.IdActivo)) continue;
                var f = DepreciacionCalculo.Fiscal(activo, tipo, ejercicio, inpc);
                fiscal += f.Actualizada;
                if (f.Factor == 0m && f.Ejercicio > 0m) sin++;
            }
            // Both sums are rounded to 2 decimals only at the end, not asset by asset.
            return (Math.Round(dep, 2), Math.Round(fiscal, 2), sin);
        }

        // =====================================================================================
        //   Detalle para la pantalla de correr el mes (sin cálculo: revisar lo ya asentado).
        // =====================================================================================

        /// <summary>
        /// Los renglones de depreciación de un ejercicio/mes ya corridos, con el contexto listo para
        /// mostrar: descripción, tipo, MOI, acumulada al cierre y lo que queda por depreciar.
        /// </summary>
        public static DataTable DetalleDelMes(int ejercicio, int mes)
        {
            var dt = new DataTable();
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(@"
SELECT d.IdDepreciacion, d.IdActivo,
       ISNULL(a.Descripcion, N'') AS Descripcion,
       ISNULL(t.Nombre, N'')      AS Tipo,
       ISNULL(a.Moi, 0)           AS Moi,
       a.FechaAdquisicion,
       d.Ejercicio, d.Mes,
       d.Importe, d.AcumuladaAlCierre,
       ISNULL(a.Moi, 0) - d.AcumuladaAlCierre AS ValorNeto,
       d.IdPoliza
  FROM dbo.DepreciacionActivo d
  INNER JOIN dbo.ActivosFijos a   ON a.IdActivo = d.IdActivo
  LEFT  JOIN dbo.TiposBienActivo t ON t.IdTipo  = a.IdTipo
 WHERE d.Ejercicio = @e AND d.Mes = @m
 ORDER BY t.Nombre, a.Descripcion", cnn))
            {
                cmd.Parameters.AddWithValue("@e", ejercicio);
                cmd.Parameters.AddWithValue("@m", mes);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                return dt;
            }
        }

        // =====================================================================================
        //   El esquema y los lectores.
        // =====================================================================================

        internal static ResultadoSonda SondearEsquema() =>
            SondaEsquema.Preguntar("ActivosFijosService", cnn => Sondear(cnn, null), null);

        /// <summary>Si la base ya tiene las cuatro tablas del módulo de activos fijos.</summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>Las cuatro tablas del módulo: tipos, activos, depreciación e INPC.</summary>
        private static bool Sondear(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // OBJECT_ID with 'U' only counts user tables. A view with the same name does not
            // count.
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.TiposBienActivo','U')   IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN OBJECT_ID('dbo.ActivosFijos','U')      IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID('dbo.DepreciacionActivo','U') IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN OBJECT_ID('dbo.Inpc','U')              IS NULL THEN 0 ELSE 1 END AS I", cnn, trx);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return false;
            // All four tables must exist. If any is missing, the module is treated as absent.
            return rd.GetInt32(0) == 1 && rd.GetInt32(1) == 1 && rd.GetInt32(2) == 1 && rd.GetInt32(3) == 1;
        }

        /// <summary>Los tipos de bien activos, en el orden del catálogo.</summary>
        public static List<TipoBien> LeerTipos(SqlConnection cnn, SqlTransaction? trx = null)
        {
            var lista = new List<TipoBien>();
            using var cmd = new SqlCommand(@"
SELECT t.IdTipo,
       ISNULL(t.Nombre, N'')                      AS Nombre,
       ISNULL(t.TasaFiscalAnual, 0)               AS TasaFiscalAnual,
       ISNULL(t.MesesVidaUtil, 0)                 AS MesesVidaUtil,
       ISNULL(t.CuentaActivo, N'')                AS CuentaActivo,
       ISNULL(t.CuentaDepreciacionAcumulada, N'') AS CuentaDepreciacionAcumulada,
       ISNULL(t.CuentaGasto, N'')                 AS CuentaGasto,
       CAST(CASE WHEN ISNULL(t.Deprecia, 1) = 0 THEN 0 ELSE 1 END AS BIT) AS Deprecia
  FROM dbo.TiposBienActivo t
 WHERE ISNULL(t.Activo, 1) = 1
 ORDER BY ISNULL(t.Orden, 0), t.IdTipo", cnn, trx);
            // Only active types are returned. A deactivated type drops out of depreciation through
            // LeerActivos.
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                lista.Add(new TipoBien(Convert.ToInt32(rd["IdTipo"]), rd["Nombre"]?.ToString() ?? "",
                    Convert.ToDecimal(rd["TasaFiscalAnual"]), Convert.ToInt32(rd["MesesVidaUtil"]),
                    rd["CuentaActivo"]?.ToString() ?? "", rd["CuentaDepreciacionAcumulada"]?.ToString() ?? "",
                    rd["CuentaGasto"]?.ToString() ?? "", Convert.ToBoolean(rd["Deprecia"])));
            }
            return lista;
        }

        /// <summary>
        /// Los activos activos de un tipo vigente, con la depreciación acumulada ANTES del periodo
        /// <paramref name="ejercicio"/>/<paramref name="mes"/>.
        /// </summary>
        public static List<(ActivoFijo Activo, TipoBien Tipo)> LeerActivos(SqlConnection cnn, int ejercicio, int mes, SqlTransaction? trx = null)
        {
            var tipos = LeerTipos(cnn, trx).ToDictionary(t => t.IdTipo);
            var lista = new List<(ActivoFijo Activo, TipoBien Tipo)>();
            // The asset's state and disposal date are read, not filtered. Whether a disposed asset
            // depreciates in the period is left to DepreciacionCalculo.
            using var cmd = new SqlCommand(@"
SELECT a.IdActivo,
       ISNULL(a.Descripcion, N'') AS Descripcion,
       a.IdTipo,
       ISNULL(a.Moi, 0)           AS Moi,
       a.FechaAdquisicion,
       ISNULL(a.Estado, 0)        AS Estado,
       a.FechaBaja,
       a.IdTienda,
       ISNULL((SELECT SUM(d.Importe) FROM dbo.DepreciacionActivo d
                WHERE d.IdActivo = a.IdActivo
                  AND (d.Ejercicio * 100 + d.Mes) < @periodo), 0) AS AcumuladaPrevia
  FROM dbo.ActivosFijos a
 WHERE ISNULL(a.Activo, 1) = 1
 ORDER BY a.IdTipo, a.IdActivo", cnn, trx);
            cmd.Parameters.AddWithValue("@periodo", ejercicio * 100 + mes);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int idTipo = Convert.ToInt32(rd["IdTipo"]);
                // Assets whose type is deactivated or deleted are skipped, so they do not
                // depreciate and do not count in the tax deduction.
                if (!tipos.TryGetValue(idTipo, out var tipo)) continue;

                DateTime? fechaBaja = rd["FechaBaja"] == DBNull.Value ? null : Convert.ToDateTime(rd["FechaBaja"]);
                var activo = new ActivoFijo(Convert.ToInt32(rd["IdActivo"]), rd["Descripcion"]?.ToString() ?? "",
                    idTipo, Convert.ToDecimal(rd["Moi"]), Convert.ToDateTime(rd["FechaAdquisicion"]),
                    (EstadoActivo)Convert.ToInt32(rd["Estado"]), fechaBaja, Convert.ToDecimal(rd["AcumuladaPrevia"]));
                lista.Add((activo, tipo));
            }
            return lista;
        }

        /// <summary>El INPC capturado, por (ejercicio, mes).</summary>
        public static Dictionary<(int, int), decimal> LeerInpc(SqlConnection cnn, SqlTransaction? trx = null)
        {
            var inpc = new Dictionary<(int, int), decimal>();
            using var cmd = new SqlCommand(@"
SELECT i.Ejercicio, i.Mes, i.Valor FROM dbo.Inpc i ORDER BY i.Ejercicio, i.Mes", cnn, trx);
            using var rd = cmd.ExecuteReader();
            // One value per (year, month). The ORDER BY does not matter for the dictionary.
            while (rd.Read())
                inpc[(Convert.ToInt32(rd["Ejercicio"]), Convert.ToInt32(rd["Mes"]))] = Convert.ToDecimal(rd["Valor"]);
            return inpc;
        }

        /// <summary>Una cuenta vacía cuenta como ninguna: null.</summary>
        internal static string? gts(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;
    }
}
