using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Orquestador de los pagos provisionales de ISR: lee los datos fiscales del ejercicio, saca los ingresos del libro
    /// contable o de los CFDI según la fuente elegida, arma el cálculo y lo guarda con su póliza en borrador. La
    /// aritmética está en «IxriZo.Core.Contabilidad.PagoProvisionalIsr» y «PagoProvisionalFuentes».
    /// </summary>
    public static class PagosProvisionalesService
    {
        /// <summary>
        /// Amounts shown to the user use Mexican number and currency formatting. Values stored or
        /// logged as data use the invariant culture.
        /// </summary>
        private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
        private static readonly string SinEsquema =
            "Esta base todavía no tiene los pagos provisionales de ISR (falta la migración V694). Corra Verificar/Reparar tablas.";

        /// <summary>Origen con que el cálculo pasa por pólizas en borrador: el contador aprueba, edita o descarta.</summary>
        public const string OrigenPoliza = "PagoProvisionalIsr";

        /// <summary>Folio del cálculo de un mes de un ejercicio: «ISR-2025-03». Ordena igual que el calendario.</summary>
        public static string FolioPoliza(int ejercicio, int mes) => $"ISR-{ejercicio:0000}-{mes:00}";

        // ------------------------------------------------------------------ esquema

        /// <summary>¿Están las tablas nuevas? Convive hasta verificar/reparar, como el resto de las migraciones.</summary>
        internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // The three tables are checked together. If any one is missing, the whole feature is
            // treated as unavailable.
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.IsrEjercicioDatos', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.PagosProvisionalesIsr', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.TarifaResicoPf', N'U') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
            // The CASE always yields 0 or 1, so ExecuteScalar is never null here.
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>Sondea con la sonda compartida si el esquema está disponible.</summary>
        internal static ResultadoSonda SondearEsquema()
            => SondaEsquema.Preguntar(nameof(PagosProvisionalesService), cnx => EsquemaDisponible(cnx), null);

        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so one call
        /// covers both cases.
        /// </summary>
        private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string col)
        {
            using var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            object? r = cmd.ExecuteScalar();
            return r is not DBNull && r != null;
        }

        // ------------------------------------------------------------------ razón social y datos del ejercicio

        /// <summary>
        /// Resuelve la razón social de la que va el pago y sus datos de identidad (RFC y nombre). «null» elige la
        /// principal.
        /// </summary>
        public static (int? id, string rfc, string nombre) ResolverRazonSocial(int? elegida)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var lista = RazonesSocialesService.Leer(cnn, null);
            var r = elegida.HasValue
                ? lista.FirstOrDefault(x => x.IdRazonSocial == elegida.Value)
                : lista.OrderByDescending(x => x.EsPrincipal).ThenBy(x => x.IdRazonSocial).FirstOrDefault();
            // An empty list, or an id that isn't there, yields the default value whose
            // IdRazonSocial is 0. Any id of 0 or less is therefore reported as "none", with empty
            // RFC and name.
            return r.IdRazonSocial <= 0
                ? (null, "", "")
                : (r.IdRazonSocial, RazonSocialContable.NormalizarRfc(r.Rfc), r.Nombre);
        }

        /// <summary>Los datos fiscales del ejercicio de una razón social, o «null» si nunca se capturaron.</summary>
        public static DatosEjercicioIsr? LeerDatos(int idRazonSocial, int ejercicio)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return LeerDatos(cnn, null, idRazonSocial, ejercicio);
        }

        internal static DatosEjercicioIsr? LeerDatos(SqlConnection cnn, SqlTransaction? trx, int idRazonSocial, int ejercicio)
        {
            if (!EsquemaDisponible(cnn, trx))
                throw new InvalidOperationException(SinEsquema);
            using var cmd = new SqlCommand(@"
SELECT RegimenFiscal, Fuente, CoeficienteUtilidad, PerdidasPorAmortizar, PtuPagada, MesPagoPtu
  FROM dbo.IsrEjercicioDatos WHERE IdRazonSocial = @rz AND Ejercicio = @ej", cnn, trx);
            cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial;
            cmd.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            // Any Fuente text other than "Libro" (case-insensitive), including an unexpected
            // value, is read as Cfdi.
            return new DatosEjercicioIsr(idRazonSocial, ejercicio, rd.GetString(0).Trim(),
                string.Equals(rd.GetString(1), "Libro", StringComparison.OrdinalIgnoreCase)
                    ? FuentePagoProvisional.Libro : FuentePagoProvisional.Cfdi,
                rd.IsDBNull(2) ? null : rd.GetDecimal(2),
                rd.GetDecimal(3),
                rd.GetDecimal(4),
                rd.IsDBNull(5) ? null : Convert.ToInt32(rd[5]));
        }

        /// <summary>
        /// Guarda (crea o actualiza) los datos fiscales del ejercicio, con nota de cambios en la bitácora. Un dato que
        /// cambia a media presentación es problema del contador; aquí se registra quién lo cambió y por qué.
        /// </summary>
        public static void GuardarDatos(DatosEjercicioIsr d, string motivo)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            // With no logged-in user, the change is attributed to user id 1.
            GuardarDatosEnTrx(cnn, trx, d, motivo, Program.UsuarioActual?.IdUsuario ?? 1);
            trx.Commit();
        }

        internal static void GuardarDatosEnTrx(SqlConnection cnn, SqlTransaction trx, DatosEjercicioIsr d, string motivo, int idUsuario)
        {
            if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Escriba el motivo del cambio: queda en la bitácora.");
            string regimen = (d.RegimenFiscal ?? "").Trim();
            if (regimen.Length == 0)
                throw new InvalidOperationException("Elija el régimen fiscal del ejercicio.");
            // The coefficient is optional. When given it must lie within 0 and 1 inclusive.
            if (d.CoeficienteUtilidad is { } co && (co < 0m || co > 1m))
                throw new InvalidOperationException("El coeficiente de utilidad va entre 0 y 1 (por ejemplo, 0.0823).");
            if (d.PerdidasPorAmortizar < 0m || d.PtuPagada < 0m)
                throw new InvalidOperationException("Las pérdidas y la PTU no pueden ser negativas.");
            // Any PTU amount needs the month it was paid, which the calculation uses.
            if (d.PtuPagada > 0m && d.MesPagoPtu is null)
                throw new InvalidOperationException("Capture el mes en que se pagó la PTU.");

            // Cambiar el régimen o la fuente a media presentación descuadraría los acumulados de los meses ya guardados.
            var actual = LeerDatos(cnn, trx, d.IdRazonSocial, d.Ejercicio);
            // The stored regime is compared with the trimmed new value. Whitespace alone does not
            // count as a change, and both sides are trimmed before comparing.
            if (actual != null && (actual.RegimenFiscal != regimen || actual.Fuente != d.Fuente))
            {
                // The count takes UPDLOCK/HOLDLOCK so that no payment can be saved between this
                // check and the MERGE below. Otherwise a regime or source change could slip in
                // beside a freshly saved month.
                using var hay = new SqlCommand(@"
SELECT COUNT(*) FROM dbo.PagosProvisionalesIsr WITH (UPDLOCK, HOLDLOCK)
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej AND Estatus = N'Vigente'", cnn, trx);
                hay.Parameters.Add("@rz", SqlDbType.Int).Value = d.IdRazonSocial;
                hay.Parameters.Add("@ej", SqlDbType.Int).Value = d.Ejercicio;
                if (Convert.ToInt32(hay.ExecuteScalar()) > 0)
                    throw new InvalidOperationException(
                        $"El ejercicio {d.Ejercicio} ya tiene pagos provisionales guardados con el régimen {actual.RegimenFiscal} y la fuente " +
                        $"«{TextoFuente(actual.Fuente)}». El régimen y la fuente no se cambian a medio ejercicio: los acumulados de los meses " +
                        "siguientes partirían de una base distinta a la de los pagos ya presentados. Si de verdad cambió, consúltelo con su contador.");
            }

            // HOLDLOCK on the MERGE serializes the existence check and the insert. Two first-time
            // saves of the same razón social and year then cannot both take the NOT MATCHED
            // branch.
            using (var up = new SqlCommand(@"
MERGE dbo.IsrEjercicioDatos WITH (HOLDLOCK) AS t
USING (SELECT @rz AS IdRazonSocial, @ej AS Ejercicio) AS s
   ON t.IdRazonSocial = s.IdRazonSocial AND t.Ejercicio = s.Ejercicio
 WHEN MATCHED THEN UPDATE SET RegimenFiscal = @reg, Fuente = @fu, CoeficienteUtilidad = @cu, PerdidasPorAmortizar = @pe,
                              PtuPagada = @ptu, MesPagoPtu = @mp, IdUsuario = @u, FechaModificacion = " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @"
 WHEN NOT MATCHED THEN INSERT (IdRazonSocial, Ejercicio, RegimenFiscal, Fuente, CoeficienteUtilidad, PerdidasPorAmortizar, PtuPagada,
                              MesPagoPtu, IdUsuario, FechaModificacion)
      VALUES (@rz, @ej, @reg, @fu, @cu, @pe, @ptu, @mp, @u, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + ");", cnn, trx))
            {
                up.Parameters.Add("@rz", SqlDbType.Int).Value = d.IdRazonSocial;
                up.Parameters.Add("@ej", SqlDbType.Int).Value = d.Ejercicio;
                up.Parameters.Add("@reg", SqlDbType.NVarChar, 5).Value = regimen;
                up.Parameters.Add("@fu", SqlDbType.NVarChar, 10).Value = d.Fuente == FuentePagoProvisional.Libro ? "Libro" : "Cfdi";
                up.Parameters.Add("@cu", SqlDbType.Decimal).Value = (object?)d.CoeficienteUtilidad ?? DBNull.Value;
                up.Parameters["@cu"].Precision = 9; up.Parameters["@cu"].Scale = 4;
                up.Parameters.Add("@pe", SqlDbType.Decimal).Value = d.PerdidasPorAmortizar;
                up.Parameters["@pe"].Precision = 18; up.Parameters["@pe"].Scale = 2;
                up.Parameters.Add("@ptu", SqlDbType.Decimal).Value = d.PtuPagada;
                up.Parameters["@ptu"].Precision = 18; up.Parameters["@ptu"].Scale = 2;
                up.Parameters.Add("@mp", SqlDbType.TinyInt).Value = (object?)d.MesPagoPtu ?? DBNull.Value;
                up.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
                up.ExecuteNonQuery();
            }
            // La nota de cambios: el antes y el después, y el motivo. Queda en la bitácora de la base.
            string nota = $"Datos del ejercicio {d.Ejercicio} de la razón social {d.IdRazonSocial}: {TextoDatos(actual)} → {TextoDatos(d with { RegimenFiscal = regimen })}. Motivo: {motivo.Trim()}";
            // The note is cut to its first 1000 characters to fit the log entry. The motive at the
            // end is what gets lost first.
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Datos del ejercicio para pagos provisionales",
                nota.Length > 1000 ? nota[..1000] : nota, "RazonSocial", d.IdRazonSocial.ToString(CultureInfo.InvariantCulture),
                "Info", nameof(PagosProvisionalesService));
        }

        internal static string TextoDatos(DatosEjercicioIsr? x) => x == null
            ? "(sin datos)"
            : $"régimen {x.RegimenFiscal}, fuente {TextoFuente(x.Fuente)}, coeficiente " +
              $"{x.CoeficienteUtilidad?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "—"}, " +
              $"pérdidas {x.PerdidasPorAmortizar.ToString("N2", Mx)}, PTU {x.PtuPagada.ToString("N2", Mx)}" +
              (x.MesPagoPtu is { } m ? $" (mes {m})" : "");

        public static string TextoFuente(FuentePagoProvisional f)
            => f == FuentePagoProvisional.Libro ? "Libro contable" : "CFDI emitidos y recibidos";

        // ------------------------------------------------------------------ tabla del RESICO (por ejercicio)

        /// <summary>
        /// La tabla del RESICO del ejercicio, con el ejercicio de donde salió (la última que exista sin pasarse del
        /// pedido). NO se copia hacia delante ni se la inventa: si no hay tabla, la lista viene vacía.
        /// </summary>
        internal static List<TramoResico> TablaResico(SqlConnection cnn, SqlTransaction? trx, int ejercicio,
            out int? deEjercicio)
        {
            var lista = new List<TramoResico>();
            deEjercicio = null;
            // Only the latest year at or before the requested one is read, never a mix of years.
            // With no year at or below it, no rows come back and deEjercicio stays null.
            using var cmd = new SqlCommand(@"
SELECT t.Ejercicio, t.LimiteSuperior, t.Tasa FROM dbo.TarifaResicoPf t
 WHERE t.Ejercicio = (SELECT MAX(Ejercicio) FROM dbo.TarifaResicoPf WHERE Ejercicio <= @ej)
 ORDER BY t.LimiteSuperior", cnn, trx);
            cmd.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Every row carries the same year from the subquery, so the last value written is
                // the table's year.
                deEjercicio = rd.GetInt32(0);
                lista.Add(new TramoResico(rd.GetDecimal(1), rd.GetDecimal(2)));
            }
            return lista;
        }

        public static List<TramoResico> TablaResico(int ejercicio, out int? deEjercicio)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return TablaResico(cnn, null, ejercicio, out deEjercicio);
        }

        /// <summary>Guarda la tabla del RESICO de un ejercicio, con nota de cambios. Reemplaza lo que hubiera.</summary>
        public static void GuardarTablaResico(int ejercicio, IReadOnlyList<TramoResico> tramos, string motivo)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Escriba el motivo del cambio: queda en la bitácora.");
            if (tramos.Count == 0) throw new InvalidOperationException("La tabla necesita al menos un tramo.");
            // Tasa is a fraction below 1: 1 % is 0.01 and 100 % is rejected. Limits must be
            // positive.
            if (tramos.Any(t => t.LimiteSuperior <= 0m || t.Tasa < 0m || t.Tasa >= 1m))
                throw new InvalidOperationException("Cada tramo lleva un límite mayor que cero y una tasa entre 0 y 1 (1 % = 0.01).");
            // Two tramos with equal limits would leave the lookup ambiguous, so duplicates are
            // rejected before anything is deleted.
            if (tramos.Select(t => t.LimiteSuperior).Distinct().Count() != tramos.Count)
                throw new InvalidOperationException("Dos tramos no pueden tener el mismo límite.");
            string Txt(IEnumerable<TramoResico> x) => string.Join("; ", x.Select(t
                => $"hasta {t.LimiteSuperior.ToString("N2", Mx)} al {(t.Tasa * 100m).ToString("0.###", CultureInfo.InvariantCulture)} %"));
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            var previa = TablaResico(cnn, trx, ejercicio, out int? deEjercicio);
            // The previous table was read above, before this delete, so the audit note can show
            // the before and after. The delete and the inserts share the transaction, so a failed
            // insert leaves the old table in place.
            using (var del = new SqlCommand("DELETE FROM dbo.TarifaResicoPf WHERE Ejercicio = @ej", cnn, trx))
            {
                del.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
                del.ExecuteNonQuery();
            }
            foreach (var t in tramos.OrderBy(x => x.LimiteSuperior))
            {
                using var ins = new SqlCommand(
                    "INSERT INTO dbo.TarifaResicoPf (Ejercicio, LimiteSuperior, Tasa) VALUES (@ej, @li, @ta)", cnn, trx);
                ins.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
                ins.Parameters.Add("@li", SqlDbType.Decimal).Value = t.LimiteSuperior; ins.Parameters["@li"].Precision = 18; ins.Parameters["@li"].Scale = 2;
                ins.Parameters.Add("@ta", SqlDbType.Decimal).Value = t.Tasa; ins.Parameters["@ta"].Precision = 9; ins.Parameters["@ta"].Scale = 6;
                ins.ExecuteNonQuery();
            }
            // The previous table is reported only when it belonged to this very year. One taken
            // from an earlier year is written as "(sin tabla propia)".
            string nota = $"Tabla del RESICO de {ejercicio}: " + (deEjercicio == ejercicio ? Txt(previa) : "(sin tabla propia)") +
                          " → " + Txt(tramos) + ". Motivo: " + motivo.Trim();
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Tabla del RESICO de personas físicas",
                nota.Length > 1000 ? nota[..1000] : nota, "TarifaResicoPf", ejercicio.ToString(CultureInfo.InvariantCulture),
                "Info", nameof(PagosProvisionalesService));
            trx.Commit();
        }

        // ------------------------------------------------------------------ tabla mensual (régimen 612)

        internal static List<IsrCalculo.Rango> TarifaMensual(SqlConnection cnn, SqlTransaction? trx, int ejercicio)
        {
            var lista = new List<IsrCalculo.Rango>();
            // NominaTablaIsr puede no existir todavía: si falta, la lista queda vacía.
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.NominaTablaIsr', N'U') IS NOT NULL
    SELECT LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente FROM dbo.NominaTablaIsr
     WHERE Vigencia = @v AND Periodicidad = N'05' ORDER BY LimiteInferior", cnn, trx);
            // Vigencia is stored as text, so the year is sent as its invariant digits.
            cmd.Parameters.Add("@v", SqlDbType.NVarChar, 10).Value = ejercicio.ToString(CultureInfo.InvariantCulture);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new IsrCalculo.Rango(rd.GetDecimal(0), rd.IsDBNull(1) ? null : rd.GetDecimal(1),
                    rd.GetDecimal(2), rd.GetDecimal(3)));
            return lista;
        }

        // ------------------------------------------------------------------ preparación (aún no se guarda nada)

        /// <summary>
        /// Arma el cálculo de un mes — ingresos, deducciones, coeficiente, pérdidas, PTU, pagos anteriores del ejercicio
        /// — sin tocar nada. El ISR a cargo de los meses anteriores se da por presentado tal cual se guardó.
        /// </summary>
        public static CalculoPagoProvisional Preparar(int idRazonSocial, int ejercicio, int mes,
            decimal otrasDeduccionesMes, decimal retencionMes)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return Preparar(cnn, null, idRazonSocial, ejercicio, mes, otrasDeduccionesMes, retencionMes);
        }

        internal static CalculoPagoProvisional Preparar(SqlConnection cnn, SqlTransaction? trx, int idRazonSocial,
            int ejercicio, int mes, decimal otrasDeduccionesMes, decimal retencionMes)
        {
            var avisos = new List<string>();
            var vacio = Array.Empty<RenglonPagoProvisional>();
            var rz = RazonesSocialesService.Leer(cnn, trx).Where(x => x.IdRazonSocial == idRazonSocial)
                .Select(x => (RazonSocial?)x).FirstOrDefault();
            string nombre = rz?.Nombre ?? "";

            if (!EsquemaDisponible(cnn, trx))
                return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, null, null, otrasDeduccionesMes, retencionMes,
                    vacio, vacio, null, avisos, SinEsquema);
            if (rz == null)
                return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, null, null, otrasDeduccionesMes, retencionMes,
                    vacio, vacio, null, avisos, "La razón social elegida no existe en Contabilidad → Razones sociales.");
            // Input is checked before any year data is read, so an invalid month or a negative
            // amount never reaches the database queries below. Every rejection returns a
            // calculation carrying a Rechazo instead of throwing.
            if (mes is < 1 or > 12)
                return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, null, null, otrasDeduccionesMes, retencionMes,
                    vacio, vacio, null, avisos, "Elija un mes de enero a diciembre.");
            if (otrasDeduccionesMes < 0m || retencionMes < 0m)
                return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, null, null, otrasDeduccionesMes, retencionMes,
                    vacio, vacio, null, avisos, "Las otras deducciones y el ISR retenido no pueden ser negativos.");
            var datos = LeerDatos(cnn, trx, idRazonSocial, ejercicio);
            if (datos == null)
                return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, null, null, otrasDeduccionesMes, retencionMes,
                    vacio, vacio, null, avisos,
                    $"Capture primero los datos del ejercicio {ejercicio} de esta razón social (régimen, de dónde salen los ingresos, " +
                    "coeficiente de utilidad, pérdidas y PTU) con «Datos del ejercicio…».");

            // RegimenDe can reject the combination of regime and RFC. The returned calculation
            // then carries the year's data but no regime.
            var regimen = PagoProvisionalIsr.RegimenDe(datos.RegimenFiscal, rz.Value.Rfc, out var motivoRegimen);
            if (regimen == null)
                return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, datos, null, otrasDeduccionesMes, retencionMes,
                    vacio, vacio, null, avisos, motivoRegimen!);

            var periodo = new DateTime(ejercicio, mes, 1);
            // Last day of the month, from the first of the next month minus one day. February 2024
            // gives the 29th.
            var hasta = periodo.AddMonths(1).AddDays(-1);
            // Regimes that accumulate take income and deductions from January 1 to the end of the
            // month; the others take the month alone. Example: March 2025 reads 1 Jan–31 Mar when
            // accumulating, otherwise 1–31 Mar.
            var desde = PagoProvisionalIsr.Acumula(regimen.Value) ? new DateTime(ejercicio, 1, 1) : periodo;
            // Every regime except PersonaMoral takes income only when collected. PersonaMoral
            // counts it when issued.
            bool cobrado = regimen.Value != RegimenPagoProvisional.PersonaMoralGeneral;

            var ingresos = Ingresos(cnn, trx, idRazonSocial, ejercicio, datos.Fuente, desde, hasta, cobrado, avisos);
            // Only earlier months of the same year count as previous payments. A stored Vigente
            // row for this month or a later one is ignored here.
            var previos = PagosVigentes(cnn, trx, idRazonSocial, ejercicio).Where(p => p.Mes < mes).ToList();

            FuentesPeriodo? deducciones = null;
            decimal previasDeducciones = 0m;
            var renglonesDeduccion = new List<RenglonPagoProvisional>();
            if (PagoProvisionalIsr.Deduce(regimen.Value))
            {
                deducciones = DeduccionesPagadas(cnn, trx, idRazonSocial, desde, hasta, avisos);
                renglonesDeduccion.AddRange(deducciones.Desglose);
                // Captured other deductions accumulate across the year: every earlier saved
                // month's amount plus this month's input. A month that was never saved contributes
                // nothing.
                previasDeducciones = previos.Sum(p => p.OtrasDeducciones) + otrasDeduccionesMes;
                renglonesDeduccion.Add(new RenglonPagoProvisional(
                    "Otras deducciones capturadas (nómina, cuotas, inversiones…)" + (previos.Count > 0 ? ", acumuladas" : ""),
                    previasDeducciones));
            }
            else if (otrasDeduccionesMes > 0m)
                avisos.Add($"El régimen {datos.RegimenFiscal} no resta deducciones en el pago provisional: las otras deducciones capturadas no se usan.");

            // Los pagos y las retenciones de meses anteriores sólo cuentan en los regímenes que acumulan el ejercicio.
            decimal previoAntAcum = PagoProvisionalIsr.Acumula(regimen.Value)
                ? previos.Sum(p => p.IsrACargo) : 0m;
            // Only this month's retention counts in non-accumulating regimes. Accumulating ones
            // add every earlier saved month's retention.
            decimal previasRetenciones = (PagoProvisionalIsr.Acumula(regimen.Value) ? previos.Sum(p => p.RetencionMes) : 0m)
                + retencionMes;

            var tarifa = regimen == RegimenPagoProvisional.PersonaFisicaEmpresarial
                ? TarifaMensual(cnn, trx, ejercicio) : new List<IsrCalculo.Rango>();
            int? deTabla = null;
            var tabla = regimen == RegimenPagoProvisional.ResicoPersonaFisica
                ? TablaResico(cnn, trx, ejercicio, out deTabla) : new List<TramoResico>();

            if (PagoProvisionalIsr.Acumula(regimen.Value))
            {
                // Range(1, mes - 1) is empty for January, so January never warns about missing
                // months. Missing months are warned about, not blocked.
                var faltan = Enumerable.Range(1, mes - 1).Where(m => previos.All(p => p.Mes != m)).ToList();
                if (faltan.Count > 0)
                    avisos.Add($"No hay pago guardado de {string.Join(", ", faltan.Select(NombreMes))}: su ISR no se acredita como pago anterior. Calcule y guarde esos meses primero.");
            }
            // TablaResico may return an earlier year's table. deTabla tells which one, and the
            // warning fires only when it is not this year's.
            if (regimen == RegimenPagoProvisional.ResicoPersonaFisica && tabla.Count > 0 && deTabla != ejercicio)
                avisos.Add($"El ejercicio {ejercicio} no tiene tabla propia del RESICO: se usó la de {deTabla}.");

            // Negative income is clamped to zero before calculating, and the warning below reports
            // the original figure.
            var entrada = new EntradaPagoProvisional(regimen.Value, mes, Math.Max(0m, ingresos.Ingresos),
                (deducciones?.Deducciones ?? 0m) + previasDeducciones, datos.CoeficienteUtilidad,
                datos.PtuPagada, datos.MesPagoPtu, datos.PerdidasPorAmortizar, previoAntAcum,
                previasRetenciones, tarifa, tabla, 0.30m);

            if (ingresos.Ingresos < 0m) avisos.Add($"Los ingresos del periodo salieron negativos ({ingresos.Ingresos.ToString("N2", Mx)}): se tomaron como cero. Revise las notas de crédito o el libro.");

            var resultado = PagoProvisionalIsr.Calcular(entrada);
            avisos.AddRange(resultado.Avisos);
            if (regimen == RegimenPagoProvisional.ResicoPersonaFisica)
            {
                // The year-to-date figure is earlier saved months' income plus this month's.
                // Unsaved months are missing from it, so the total can fall short.
                decimal enAno = previos.Sum(p => p.Ingresos) + entrada.Ingresos;
                if (enAno > 3_500_000m)
                    avisos.Add($"En el ejercicio ya van {enAno.ToString("N2", Mx)} de ingresos: pasan de 3.5 millones y dejan de tributar en el RESICO a partir del mes siguiente. Revise el régimen con su contador.");
            }
            return new CalculoPagoProvisional(idRazonSocial, nombre, ejercicio, mes, datos, regimen.Value,
                otrasDeduccionesMes, retencionMes, ingresos.Desglose, renglonesDeduccion, resultado, avisos, resultado.Rechazo);
        }

        // ------------------------------------------------------------------ fuentes de la declaración

        /// <summary>Los ingresos del periodo, de la fuente elegida: el libro contable o los CFDI emitidos y timbrados.</summary>
        internal static FuentesPeriodo Ingresos(SqlConnection cnn, SqlTransaction? trx, int idRazonSocial, int ejercicio,
            FuentePagoProvisional fuente, DateTime desde, DateTime hasta, bool cobrado, List<string> avisos)
        {
            FuentesPeriodo f;
            if (fuente == FuentePagoProvisional.Libro)
            {
                var balanza = ContabilidadService.ArmarBalanza(cnn, trx, ejercicio, desde, hasta, CierreEnBalanza.Excluir, idRazonSocial);
                // A warning is raised only when the balance produced nothing at all and gave a
                // reason. A balance whose rows were all discarded does not trigger it.
                if (!balanza.Emite && balanza.Motivo.Length > 0 && balanza.Renglones.Count == 0 && balanza.Descartes.Count == 0)
                    avisos.Add($"El libro no tiene pólizas en el periodo: {balanza.Motivo}");
                // Rows flagged Acumulada are skipped, so only the movements within the period feed
                // the income.
                f = PagoProvisionalFuentes.IngresosDelLibro(balanza.Renglones.Where(r => !r.Acumulada)
                    .Select(r => new MovimientoAgrupador(r.CodigoAgrupador, r.Debe, r.Haber)), cobrado);
            }
            else
            {
                var res = ResolutorDe(cnn, trx);
                LeerCfdiEmitidos(cnn, trx, res, idRazonSocial, desde, hasta, out var cfdi, out var pagos, avisos);
                f = PagoProvisionalFuentes.IngresosDeCfdi(cfdi, pagos, desde, hasta, cobrado);
                // Los tickets que no están en ningún CFDI no se suman: sólo se avisa.
                VentasSinFactura(cnn, trx, res, idRazonSocial, desde, hasta, avisos);
            }
            avisos.AddRange(f.Avisos);
            return f;
        }

        /// <summary>Las deducciones pagadas en el periodo: las compras con factura y las devoluciones recibidas, que las
        /// restan.</summary>
        internal static FuentesPeriodo DeduccionesPagadas(SqlConnection cnn, SqlTransaction? trx, int idRazonSocial,
            DateTime desde, DateTime hasta, List<string> avisos)
        {
            var lec = ContabilidadDiotService.Leer(cnn, trx, desde, hasta, idRazonSocial);
            var f = PagoProvisionalFuentes.Deducciones(lec.Documentos, lec.Devoluciones);
            avisos.AddRange(f.Avisos);
            return f;
        }

        private static string NombreMes(int m) => Mx.DateTimeFormat.GetMonthName(m);

        /// <summary>Resolutor de razones sociales; sin el catálogo (migración ausente) los documentos no se asignan.</summary>
        internal static ResolutorRazonSocial ResolutorDe(SqlConnection cnn, SqlTransaction? trx)
        {
            // A SqlException while building the resolver, as when the catalog table is missing,
            // falls back to a resolver with no catalog rather than failing the calculation.
            try { return RazonesSocialesService.Resolutor(cnn, trx, false); }
            catch (SqlException) { return ResolutorRazonSocial.SinCatalogo(); }
        }

        /// <summary>
        /// A document resolved without a specific razón social is attributed to the principal one.
        /// An unresolved document belongs to none.
        /// </summary>
        internal static bool EsDe(ResolucionRazonSocial r, int idRazonSocial, int? principal)
            => r.Resuelta && (r.IdRazonSocial ?? principal) == idRazonSocial;

        /// <summary>
        /// Lee de «Facturas» los CFDI emitidos por esta razón social en el periodo y sus complementos de pago timbrados.
        /// Los que no se pueden asignar a ninguna razón social se cuentan y se avisa.
        /// </summary>
        internal static void LeerCfdiEmitidos(SqlConnection cnn, SqlTransaction? trx, ResolutorRazonSocial res, int idRazonSocial,
            DateTime desde, DateTime hasta, out List<CfdiEmitidoIsr> cfdi, out List<PagoRepIsr> pagos, List<string> avisos)
        {
            cfdi = new List<CfdiEmitidoIsr>();
            pagos = new List<PagoRepIsr>();

            // Las columnas pueden no existir en una instalación sin migrar: el tipo sale entonces de la serie.
            bool hayTipo = Col(cnn, trx, "Facturas", "TipoComprobante");
            bool hayCancelada = Col(cnn, trx, "Facturas", "Cancelada");
            bool hayEmisor = Col(cnn, trx, "Facturas", "EmisorRfc");
            bool hayTienda = Col(cnn, trx, "Facturas", "IdTienda");
            bool hayTc = Col(cnn, trx, "Facturas", "TipoCambio");
            // Only invoices with a UUID and no cancelled status count. The Cancelada flag is added
            // only where that column exists.
            string filtroUuid = @"ISNULL(f.UUID, N'') <> N'' AND ISNULL(f.Estatus, N'') NOT LIKE N'Cancel%'"
                                + (hayCancelada ? " AND ISNULL(f.Cancelada, 0) = 0" : "");
            // An empty or missing TipoComprobante is inferred from the series: a series starting
            // with NC is taken as E, anything else as I.
            string tipo = hayTipo
                ? "ISNULL(NULLIF(LTRIM(RTRIM(f.TipoComprobante)), N''), CASE WHEN f.Serie LIKE N'NC%' THEN N'E' ELSE N'I' END)"
                : "CASE WHEN f.Serie LIKE N'NC%' THEN N'E' ELSE N'I' END";
            // Amounts are multiplied by TipoCambio only when it is positive. A zero or NULL rate,
            // or no such column, multiplies by 1.
            string tc = hayTc ? "CASE WHEN ISNULL(f.TipoCambio, 0) > 0 THEN f.TipoCambio ELSE 1 END" : "1";
            int sinResolver = 0;

            using (var cmd = new SqlCommand($@"
SELECT f.IdFactura, ISNULL(f.Serie, N'') + CAST(ISNULL(f.Folio, 0) AS NVARCHAR(20)) AS Doc, f.Fecha, {tipo} AS Tipo,
       ISNULL(f.MetodoPago, N'PUE') AS MetodoPago, ISNULL(f.Subtotal, 0) * {tc} AS SinIva,
       {(hayEmisor ? "f.EmisorRfc" : "CAST(NULL AS NVARCHAR(13))")} AS EmisorRfc, {(hayTienda ? "f.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda
  FROM dbo.Facturas f
 WHERE CAST(f.Fecha AS DATE) BETWEEN @d AND @h AND {filtroUuid}", cnn, trx))
            {
                cmd.Parameters.Add("@d", SqlDbType.Date).Value = desde.Date;
                cmd.Parameters.Add("@h", SqlDbType.Date).Value = hasta.Date;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var fecha = Convert.ToDateTime(rd["Fecha"]);
                    var r = Resolver(res, rd["EmisorRfc"] as string, rd["IdTienda"] is DBNull ? null : Convert.ToInt32(rd["IdTienda"]),
                        fecha, "La factura " + rd["Doc"]);
                    // Unresolvable invoices are counted for the warning at the end. Ones that
                    // resolve to another razón social are skipped without a count.
                    if (!r.Resuelta) { sinResolver++; continue; }
                    if (!EsDe(r, idRazonSocial, res.Principal)) continue;
                    cfdi.Add(new CfdiEmitidoIsr(rd["Tipo"]?.ToString() ?? "I", rd["MetodoPago"]?.ToString() ?? "PUE",
                        fecha, Convert.ToDecimal(rd["SinIva"])));
                }
            }

            // Los pagos recibidos: complementos timbrados y no cancelados. La fecha sale de la tabla nueva de pagos si
            // existe, y si no de la antigua.
            if (Col(cnn, trx, "PagosCFDIDetalle", "IdFactura") && Col(cnn, trx, "PagosCFDI", "FechaPago"))
            {
                bool hayPagoNuevo = Col(cnn, trx, "PagosCFDIDetalle", "IdPagoCFDIPago") && Col(cnn, trx, "PagosCFDIPago", "FechaPago");
                bool hayCancel = Col(cnn, trx, "PagosCFDI", "Cancelada");
                // Where the newer payment table exists, its date wins and the older header date is
                // only a fallback.
                string fechaPago = hayPagoNuevo ? "COALESCE(pp.FechaPago, p.FechaPago)" : "p.FechaPago";
                using var cmd = new SqlCommand($@"
SELECT {fechaPago} AS FechaPago, ISNULL(d.Monto, 0) * {tc} AS Pagado, ISNULL(f.Subtotal, 0) AS Subtotal, ISNULL(f.Total, 0) AS Total,
       ISNULL(f.Serie, N'') + CAST(ISNULL(f.Folio, 0) AS NVARCHAR(20)) AS Doc,
       {(hayEmisor ? "f.EmisorRfc" : "CAST(NULL AS NVARCHAR(13))")} AS EmisorRfc, {(hayTienda ? "f.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda
  FROM dbo.PagosCFDIDetalle d
 INNER JOIN dbo.PagosCFDI p ON p.IdPagoCFDI = d.IdPagoCFDI
 INNER JOIN dbo.Facturas f ON f.IdFactura = d.IdFactura
 {(hayPagoNuevo ? "LEFT JOIN dbo.PagosCFDIPago pp ON pp.IdPagoCFDIPago = d.IdPagoCFDIPago" : "")}
 WHERE CAST({fechaPago} AS DATE) BETWEEN @d AND @h
   AND ISNULL(p.UUID, N'') <> N'' AND ISNULL(p.Estatus, N'') NOT LIKE N'Cancel%'{(hayCancel ? " AND ISNULL(p.Cancelada, 0) = 0" : "")}", cnn, trx);
                cmd.Parameters.Add("@d", SqlDbType.Date).Value = desde.Date;
                cmd.Parameters.Add("@h", SqlDbType.Date).Value = hasta.Date;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var fechaPagoCfdi = Convert.ToDateTime(rd["FechaPago"]);
                    var r = Resolver(res, rd["EmisorRfc"] as string, rd["IdTienda"] is DBNull ? null : Convert.ToInt32(rd["IdTienda"]),
                        fechaPagoCfdi, "El complemento de la factura " + rd["Doc"]);
                    if (!r.Resuelta) { sinResolver++; continue; }
                    if (!EsDe(r, idRazonSocial, res.Principal)) continue;
                    pagos.Add(new PagoRepIsr(fechaPagoCfdi, Convert.ToDecimal(rd["Pagado"]),
                        Convert.ToDecimal(rd["Subtotal"]), Convert.ToDecimal(rd["Total"])));
                }
            }
            if (sinResolver > 0)
                avisos.Add($"{sinResolver} CFDI del periodo se timbraron con un RFC que no está en Contabilidad → Razones sociales y no se sumaron a ninguna.");
        }

        /// <summary>
        /// A non-blank emitter RFC decides the razón social. Without one it falls back to the store
        /// of the document.
        /// </summary>
        private static ResolucionRazonSocial Resolver(ResolutorRazonSocial res, string? rfc, int? idTienda, DateTime fecha, string quien)
            => !string.IsNullOrWhiteSpace(rfc)
                ? res.DeRfc(rfc!, fecha, quien)
                : res.DeDocumento(null, null, idTienda, fecha);

        /// <summary>Avisa de los tickets sin factura (ni individual ni global) en el periodo, que no se incluyen solos.</summary>
        internal static void VentasSinFactura(SqlConnection cnn, SqlTransaction? trx, ResolutorRazonSocial res, int idRazonSocial,
            DateTime desde, DateTime hasta, List<string> avisos)
        {
            if (!Col(cnn, trx, "Ventas", "IdVenta")) return;
            bool hayCaja = Col(cnn, trx, "Ventas", "IdCaja");
            bool hayPuente = Col(cnn, trx, "FacturasVentas", "IdVenta");
            bool hayDirecta = Col(cnn, trx, "Facturas", "IdVenta");
            bool cancelacion = Col(cnn, trx, "Facturas", "Cancelada");
            string activa = "ISNULL(f.UUID, N'') <> N'' AND ISNULL(f.Estatus, N'') NOT LIKE N'Cancel%'"
                            + (cancelacion ? " AND ISNULL(f.Cancelada, 0) = 0" : "");
            var sql = new System.Text.StringBuilder(@"
SELECT v.Fecha, v.IdTienda, " + (hayCaja ? "v.IdCaja" : "CAST(NULL AS INT)") + @" AS IdCaja, ISNULL(v.Total, 0) - ISNULL(v.IVA, 0) AS SinIva
  FROM dbo.Ventas v
 WHERE CAST(v.Fecha AS DATE) BETWEEN @d AND @h AND ISNULL(v.Cancelada, 0) = 0");
            // Each NOT EXISTS is added only when its link column exists. With neither present,
            // every non-cancelled ticket in the period is counted as without an invoice.
            if (hayPuente)
                sql.Append($@"
   AND NOT EXISTS (SELECT 1 FROM dbo.FacturasVentas x INNER JOIN dbo.Facturas f ON f.IdFactura = x.IdFactura WHERE x.IdVenta = v.IdVenta AND {activa})");
            if (hayDirecta)
                sql.Append($@"
   AND NOT EXISTS (SELECT 1 FROM dbo.Facturas f WHERE f.IdVenta = v.IdVenta AND {activa})");
            int n = 0; decimal totSinIva = 0m;
            using (var cmd = new SqlCommand(sql.ToString(), cnn, trx))
            {
                cmd.Parameters.Add("@d", SqlDbType.Date).Value = desde.Date;
                cmd.Parameters.Add("@h", SqlDbType.Date).Value = hasta.Date;
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var fecha = Convert.ToDateTime(rd["Fecha"]);
                    int? caja = rd["IdCaja"] is DBNull ? null : Convert.ToInt32(rd["IdCaja"]);
                    int? tienda = rd["IdTienda"] is DBNull ? null : Convert.ToInt32(rd["IdTienda"]);
                    // Tickets are resolved by register and store. Only those that fall on this
                    // razón social are counted and totalled.
                    if (EsDe(res.DeDocumento(caja, null, tienda, fecha), idRazonSocial, res.Principal)) { n++; totSinIva += Convert.ToDecimal(rd["SinIva"]); }
                }
                if (n > 0)
                    avisos.Add(
                        $"{n} ticket(s) del periodo por {totSinIva.ToString("C2", Mx)} sin IVA no están en ninguna factura (ni en la global): " +
                        "con la fuente de CFDI no se sumaron a los ingresos. Si ya se cobraron, timbre su factura global y vuelva a calcular.");
            }
        }

        // ------------------------------------------------------------------ pagos anteriores del ejercicio

        internal sealed record PagoVigente(int IdPagoProvisional, int Mes, decimal Ingresos, decimal OtrasDeducciones,
                                           decimal RetencionMes, decimal IsrACargo);

        internal static List<PagoVigente> PagosVigentes(SqlConnection cnn, SqlTransaction? trx, int idRazonSocial, int ejercicio)
        {
            var lista = new List<PagoVigente>();
            using var cmd = new SqlCommand(@"
SELECT IdPagoProvisional, Mes, Ingresos, OtrasDeducciones, RetencionMes, IsrACargo FROM dbo.PagosProvisionalesIsr
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej AND Estatus = N'Vigente' ORDER BY Mes", cnn, trx);
            cmd.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial;
            cmd.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new PagoVigente(rd.GetInt32(0), Convert.ToInt32(rd[1]), rd.GetDecimal(2), rd.GetDecimal(3),
                    rd.GetDecimal(4), rd.GetDecimal(5)));
            return lista;
        }

        // ------------------------------------------------------------------ historial del ejercicio

        /// <summary>Todos los cálculos guardados del ejercicio (vigentes y sustituidos), para la tabla de la ventana.</summary>
        public static DataTable Historial(int idRazonSocial, int ejercicio)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!EsquemaDisponible(cnn))
                throw new InvalidOperationException(SinEsquema);
            using var da = new SqlDataAdapter(@"
SELECT p.IdPagoProvisional, p.Mes, p.Estatus, p.RegimenFiscal AS Regimen, p.Fuente, p.Ingresos, p.Deducciones + p.OtrasDeducciones AS Deducciones,
       p.BaseGravable, p.IsrCausado, p.PagosAnteriores, p.Retenciones, p.IsrACargo, p.FechaPresentacion, p.NumeroOperacion,
       CASE WHEN po.IdPoliza IS NULL THEN N'' ELSE ISNULL(po.Estatus, N'Registrada') END AS Poliza, p.Fecha, p.Motivo
  FROM dbo.PagosProvisionalesIsr p
  LEFT JOIN dbo.Polizas po ON po.IdPoliza = p.IdPolizaBorrador
 WHERE p.IdRazonSocial = @rz AND p.Ejercicio = @ej
 ORDER BY p.Mes, CASE WHEN p.Estatus = N'Vigente' THEN 0 ELSE 1 END, p.IdPagoProvisional DESC", cnn);
            da.SelectCommand.Parameters.Add("@rz", SqlDbType.Int).Value = idRazonSocial;
            da.SelectCommand.Parameters.Add("@ej", SqlDbType.Int).Value = ejercicio;
            var dt = new DataTable();
            da.Fill(dt);
            return dt;
        }

        // ------------------------------------------------------------------ guardado

        /// <summary>
        /// Guarda el cálculo vigente (el que estaba se marca «Sustituido») y le anexa una póliza preliminar en borrador
        /// con lo que el mes deja a cargo, en la misma transacción. Sin motivo, sólo se guarda un mes sin cálculo antes.
        /// </summary>
        public static PagoProvisionalGuardado Guardar(CalculoPagoProvisional calc, string? motivo)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Read committed is enough because the month row is locked explicitly with
            // UPDLOCK/HOLDLOCK below.
            using var trx = cnn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            var guardado = GuardarEnTrx(cnn, trx, calc, motivo, Program.UsuarioActual?.IdUsuario ?? 1);
            trx.Commit();
            return guardado;
        }

        internal static PagoProvisionalGuardado GuardarEnTrx(SqlConnection cnn, SqlTransaction trx, CalculoPagoProvisional calc, string? motivo, int idUsuario)
        {
            if (!calc.SePuedeGuardar || calc.Resultado == null || calc.Datos == null)
                throw new InvalidOperationException(calc.Rechazo ?? "El cálculo no se puede guardar.");
            // El cálculo vigente del mes, bloqueado hasta el final de la transacción.
            int? idPrevio = null;
            // UPDLOCK with HOLDLOCK keeps the key range locked until the transaction ends. Two
            // concurrent saves of the same month therefore cannot both see "no previous row" and
            // insert two Vigente rows.
            using (var hay = new SqlCommand(@"
SELECT IdPagoProvisional FROM dbo.PagosProvisionalesIsr WITH (UPDLOCK, HOLDLOCK)
 WHERE IdRazonSocial = @rz AND Ejercicio = @ej AND Mes = @mes AND Estatus = N'Vigente'", cnn, trx))
            {
                hay.Parameters.Add("@rz", SqlDbType.Int).Value = calc.IdRazonSocial;
                hay.Parameters.Add("@ej", SqlDbType.Int).Value = calc.Ejercicio;
                hay.Parameters.Add("@mes", SqlDbType.TinyInt).Value = calc.Mes;
                // With no current row ExecuteScalar returns null, the pattern does not match, and
                // idPrevio stays null, which means a first save.
                if (hay.ExecuteScalar() is int u) idPrevio = u;
            }
            // Re-saving a month replaces a stored calculation, so a reason is required. A first
            // save may go without one and stores NULL in Motivo.
            if (idPrevio != null && string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException(
                    $"{Mayus(NombreMes(calc.Mes))} ya tiene un pago guardado: el nuevo cálculo lo sustituye (en el SAT, una declaración complementaria). Escriba el motivo.");
            // La declaración se hizo sobre los datos que se acaban de leer; si se cambiaron al mismo tiempo, se rehace.
            var datos = LeerDatos(cnn, trx, calc.IdRazonSocial, calc.Ejercicio);
            // DatosEjercicioIsr is a record, so this compares every field by value. A change to
            // any field of the year's data since Preparar aborts the save, including rows that
            // appeared or disappeared (null against non-null). The UPDLOCK on the month row does
            // not cover IsrEjercicioDatos, so this recheck is what keeps the saved figures tied to
            // the data they were computed from.
            if (datos != calc.Datos)
                throw new InvalidOperationException("Los datos del ejercicio cambiaron desde que se calculó. Vuelva a calcular.");

            if (idPrevio != null)
            {
                int prev = idPrevio.Value;
                // The previous Vigente row is marked Sustituido before the insert, so the month
                // keeps a single Vigente row. That row was locked by the UPDLOCK/HOLDLOCK select
                // above until commit.
                using var marca = new SqlCommand("UPDATE dbo.PagosProvisionalesIsr SET Estatus = N'Sustituido' WHERE IdPagoProvisional = @id", cnn, trx);
                marca.Parameters.Add("@id", SqlDbType.Int).Value = prev;
                marca.ExecuteNonQuery();
            }
            // The "Otras deducciones" row holds the accumulated captured deductions (earlier saved
            // months plus this month). It is left out here because the month's own captured amount
            // is stored separately in OtrasDeducciones. Historial adds the two columns back
            // together, so keeping the accumulated row in this sum would count it twice.
            decimal deducciones = calc.Deducciones.Where(d => !d.Concepto.StartsWith("Otras deducciones", StringComparison.Ordinal))
                                  .Sum(d => d.Importe);
            // One line per concept, tab-separated, with amounts in invariant format up to six
            // decimals. The result is readable the same way whatever the machine's culture.
            string detalle = string.Join("\n", calc.Ingresos.Concat(calc.Deducciones).Concat(calc.Resultado.Renglones)
                .Select(x => x.Concepto + "\t" + x.Importe.ToString("0.00####", CultureInfo.InvariantCulture)));
            int id;
            using (var ins = new SqlCommand(@"
INSERT INTO dbo.PagosProvisionalesIsr
    (IdRazonSocial, Ejercicio, Mes, RegimenFiscal, Fuente, Ingresos, Deducciones, OtrasDeducciones, RetencionMes, CoeficienteUtilidad,
     PtuAplicada, PerdidaAplicada, BaseGravable, IsrCausado, PagosAnteriores, Retenciones, IsrACargo, Detalle, Estatus, Motivo, IdUsuario, Fecha)
VALUES (@rz, @ej, @mes, @reg, @fu, @ing, @ded, @otras, @ret, @cu, @ptu, @per, @base, @isr, @ant, @rets, @cargo, @det, N'Vigente', @mot, @u, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx))
            {
                var d = calc.Datos;
                ins.Parameters.Add("@rz", SqlDbType.Int).Value = calc.IdRazonSocial;
                ins.Parameters.Add("@ej", SqlDbType.Int).Value = calc.Ejercicio;
                ins.Parameters.Add("@mes", SqlDbType.TinyInt).Value = calc.Mes;
                ins.Parameters.Add("@reg", SqlDbType.NVarChar, 5).Value = d.RegimenFiscal;
                ins.Parameters.Add("@fu", SqlDbType.NVarChar, 10).Value = d.Fuente == FuentePagoProvisional.Libro ? "Libro" : "Cfdi";
                Dec(ins, "@ing", Ingreso(calc));
                Dec(ins, "@ded", deducciones);
                Dec(ins, "@otras", calc.OtrasDeduccionesMes);
                Dec(ins, "@ret", calc.RetencionMes);
                ins.Parameters.Add("@cu", SqlDbType.Decimal).Value = (object?)d.CoeficienteUtilidad ?? DBNull.Value;
                ins.Parameters["@cu"].Precision = 9; ins.Parameters["@cu"].Scale = 4;
                Dec(ins, "@ptu", calc.Resultado.PtuAplicada);
                Dec(ins, "@per", calc.Resultado.PerdidaAplicada);
                Dec(ins, "@base", calc.Resultado.BaseGravable);
                Dec(ins, "@isr", calc.Resultado.IsrCausado);
                // Earlier payments and retentions appear in the result rows as negative amounts,
                // because they are subtracted. They are negated so the stored columns are
                // positive. These rows are matched by their text prefix, so renaming a concept in
                // PagoProvisionalIsr silently stores zero.
                Dec(ins, "@ant", calc.Resultado.Renglones.Where(x => x.Concepto.StartsWith("Pagos provisionales anteriores", StringComparison.Ordinal)).Sum(x => -x.Importe));
                Dec(ins, "@rets", calc.Resultado.Renglones.Where(x => x.Concepto.StartsWith("ISR retenido", StringComparison.Ordinal)).Sum(x => -x.Importe));
                Dec(ins, "@cargo", calc.Resultado.IsrACargo);
                ins.Parameters.Add("@det", SqlDbType.NVarChar, -1).Value = detalle;
                ins.Parameters.Add("@mot", SqlDbType.NVarChar, 300).Value = string.IsNullOrWhiteSpace(motivo) ? DBNull.Value : motivo!.Trim();
                ins.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
                id = Convert.ToInt32(ins.ExecuteScalar());
            }
            // Póliza preliminar en borrador: no entra a los libros hasta que el contador la aprueba.
            var poliza = PolizaPreliminar(cnn, trx, calc, calc.Resultado.IsrACargo, id);
            // The amount due is shown with no decimals, while base and ISR keep two.
            string? resumen = $"Pago provisional de ISR {calc.Mes:00}/{calc.Ejercicio} de {calc.RazonSocial}: base {calc.Resultado.BaseGravable.ToString("N2", Mx)}, " +
                              $"ISR {calc.Resultado.IsrCausado.ToString("N2", Mx)}, a cargo {calc.Resultado.IsrACargo.ToString("N0", Mx)}";
            // A re-save names the id of the calculation it replaces.
            if (idPrevio is { } p0) resumen += $"; sustituye al cálculo {p0}";
            resumen += string.IsNullOrWhiteSpace(motivo) ? "" : ". Motivo: " + motivo!.Trim();
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Pago provisional de ISR",
                resumen.Length > 1000 ? resumen[..1000] : resumen, OrigenPoliza, id.ToString(CultureInfo.InvariantCulture),
                "Info", nameof(PagosProvisionalesService));
            return new PagoProvisionalGuardado(id, calc.Resultado.IsrACargo, poliza.idPoliza, poliza.mensaje);
        }

        /// <summary>
        /// This takes the first result row as the income figure. It depends on
        /// PagoProvisionalIsr.Calcular always putting income first; with no rows it stores 0.
        /// </summary>
        private static decimal Ingreso(CalculoPagoProvisional calc) => calc.Resultado.Renglones.Count > 0 ? calc.Resultado.Renglones[0].Importe : 0m;
        private static void Dec(SqlCommand c, string n, decimal v)
        {
            // Amounts are rounded half away from zero to cents before storage. 10.005 is stored as
            // 10.01.
            c.Parameters.Add(n, SqlDbType.Decimal).Value = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            c.Parameters[n].Precision = 18; c.Parameters[n].Scale = 2;
        }

        /// <summary>
        /// Capitalizes the first letter with Mexican casing rules. An empty string comes back as
        /// is.
        /// </summary>
        private static string Mayus(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Mx) + s.Substring(1);

        /// <summary>
        /// Deja el pago provisional en el libro como póliza preliminar en borrador. Si el mes se vuelve a guardar, se
        /// descartan los preliminares anteriores y queda uno nuevo por la diferencia contra lo ya aprobado. Sin las
        /// cuentas de los roles de ISR el pago se guarda igual, sin póliza, y se avisa.
        /// </summary>
        private static (int? idPoliza, string? mensaje) PolizaPreliminar(SqlConnection cnn, SqlTransaction trx,
            CalculoPagoProvisional calc, decimal aCargo, int idPago)
        {
            string folio = FolioPoliza(calc.Ejercicio, calc.Mes);
            bool hayRz = Col(cnn, trx, "Polizas", "IdRazonSocial");
            // The razón social filter is added only where Polizas has that column. @rz is bound
            // under the same condition, so the two must stay in step.
            string filtroRz = Core.Contabilidad.PolizaLibroSql.FiltroRazon("p", hayRz);
            int? idRz = calc.IdRazonSocial;
            var previas = new List<int>();
            using (var buscaPrevia = new SqlCommand(@"
SELECT p.IdPoliza FROM dbo.Polizas p WHERE p.Origen = N'PagoProvisionalIsr' AND p.Folio = @folio AND p.Estatus = @bor" + filtroRz, cnn, trx))
            {
                buscaPrevia.Parameters.AddWithValue("@folio", folio);
                buscaPrevia.Parameters.AddWithValue("@bor", "Borrador");
                if (hayRz) buscaPrevia.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRz ?? DBNull.Value;
                using var rd = buscaPrevia.ExecuteReader();
                while (rd.Read()) previas.Add(rd.GetInt32(0));
            }
            // Earlier drafts of the same folio are discarded before the new one is created. If any
            // discard fails, the exception rolls back the whole save, including the Sustituido
            // mark and the new payment row.
            foreach (int idPreliminar in previas)
            {
                if (!PolizaLibro.DescartarBorradorEnTrx(cnn, trx, idPreliminar, $"el pago provisional de {calc.Mes:00}/{calc.Ejercicio} se volvió a calcular",
                        out string motivoDescarte, "PagosProvisionalesService"))
                    throw new InvalidOperationException($"No se pudo descartar el documento preliminar anterior ({idPreliminar}): {motivoDescarte}");
            }
            var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
            string Cta(string rol) => roles.TryGetValue(rol, out var c) ? c : "";
            string provisionales = Cta("ISR_PAGOS_PROVISIONALES"), porPagar = Cta("ISR_POR_PAGAR");
            // When either role account is missing, the method returns without a policy and the
            // payment still commits. The message tells the user to save again once the accounts
            // exist.
            if (provisionales.Length == 0 || porPagar.Length == 0)
                return (null, "El cálculo se guardó sin su póliza: el catálogo no tiene las cuentas de «Pagos provisionales de ISR» (114.01) y de «ISR por pagar» (213.03). Presione «Sembrar catálogo base…» en Catálogo de cuentas, o asígneles el rol, y vuelva a guardar.");
            // Lo ya asentado en la cuenta de pagos provisionales por las pólizas aprobadas del mes (sin contra-asientos)
            // decide si hace falta un preliminar y por cuánto.
            decimal aprobado = 0m;
            // Only approved (Registrada or NULL status) policies of this folio count, on the
            // provisional-payments account, and without counter-entries. Cargo minus abono is what
            // was actually posted.
            using (var leeAprobado = new SqlCommand($@"
SELECT ISNULL(SUM(ISNULL(d.Cargo, 0) - ISNULL(d.Abono, 0)), 0)
  FROM dbo.PolizaPartidas d INNER JOIN dbo.Polizas p ON p.IdPoliza = d.IdPoliza
 WHERE p.Origen = N'{OrigenPoliza}' AND p.Folio = @folio AND ISNULL(p.Estatus, N'Registrada') = N'Registrada'
   AND d.Cuenta = @cta AND {Core.Contabilidad.PolizaLibroSql.SinContraAsiento("p")}{filtroRz}", cnn, trx))
            {
                leeAprobado.Parameters.AddWithValue("@folio", folio);
                leeAprobado.Parameters.AddWithValue("@cta", provisionales);
                if (hayRz) leeAprobado.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRz ?? DBNull.Value;
                aprobado = Convert.ToDecimal(leeAprobado.ExecuteScalar());
            }
            // Only the difference against what approved policies already posted goes into the new
            // draft. Example: 12,000 due and 10,000 already approved gives a 2,000 draft. 12,000
            // due and 13,000 approved gives -1,000, which is booked with the accounts reversed for
            // 1,000.
            decimal neto = aCargo - aprobado;
            string previoMensaje = previas.Count > 0 ? "Se descartó el documento preliminar anterior del mes. " : "";
            // A zero difference leaves no draft, whether the month is zero or already fully
            // posted.
            if (neto == 0m)
                return (null, previoMensaje + (aCargo == 0m
                    ? "El pago del mes es cero: no lleva póliza."
                    : "Las pólizas aprobadas del mes ya asientan este importe: no hace falta otro preliminar."));
            string leyenda = $"Pago provisional de ISR {calc.Mes:00}/{calc.Ejercicio}" + (aprobado != 0m ? " (diferencia contra lo aprobado)" : "");
            decimal importe = Math.Abs(neto);
            // Neto positivo: cargo a pagos provisionales y abono a ISR por pagar; negativo, al revés.
            var partidas = neto > 0m
                ? new List<PolizaLibro.Partida> { new(provisionales, leyenda, importe, 0m, null), new(porPagar, leyenda, 0m, importe, null) }
                : new List<PolizaLibro.Partida> { new(porPagar, leyenda, importe, 0m, null), new(provisionales, leyenda, 0m, importe, null) };
            var (y, m) = (calc.Ejercicio, calc.Mes);
            // The draft is dated on the last day of the calculated month.
            DateTime hasta = new DateTime(y, m, 1).AddMonths(1).AddDays(-1);
            int? idNueva = PolizaLibro.RegistrarBorradorEnTrx(cnn, trx, "Manual", OrigenPoliza, folio,
                leyenda, partidas, out string motivo, null, hasta, Core.Contabilidad.TipoPoliza.Diario, idRz);
            if (idNueva == null)
                throw new InvalidOperationException("No se pudo dejar el documento preliminar del pago provisional: " + motivo);
            // The payment is linked to its draft so that Historial can show the policy status.
            using (var marca = new SqlCommand("UPDATE dbo.PagosProvisionalesIsr SET IdPolizaBorrador = @pol WHERE IdPagoProvisional = @id", cnn, trx))
            {
                marca.Parameters.Add("@pol", SqlDbType.Int).Value = idNueva.Value;
                marca.Parameters.Add("@id", SqlDbType.Int).Value = idPago;
                marca.ExecuteNonQuery();
            }
            return (idNueva, previoMensaje + $"Quedó el documento preliminar {folio} por {importe.ToString("C2", Mx)}: entra a los libros cuando el " +
                             "contador lo aprueba en Pólizas en borrador.");
        }

        // ------------------------------------------------------------------ acuse de presentación

        /// <summary>Anota la fecha y el número de operación del acuse de la presentación del pago.</summary>
        public static void RegistrarPresentacion(int idPagoProvisional, DateTime fecha, string numeroOperacion)
        {
            if (string.IsNullOrWhiteSpace(numeroOperacion))
                throw new InvalidOperationException("Capture el número de operación del acuse.");
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            using (var cmd = new SqlCommand(@"
UPDATE dbo.PagosProvisionalesIsr SET FechaPresentacion = @f, NumeroOperacion = @n
 WHERE IdPagoProvisional = @id AND Estatus = N'Vigente'", cnn, trx))
            {
                cmd.Parameters.Add("@f", SqlDbType.Date).Value = fecha.Date;
                cmd.Parameters.Add("@n", SqlDbType.NVarChar, 40).Value = numeroOperacion.Trim();
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idPagoProvisional;
                // Zero rows means the id does not exist or was substituted. An acknowledgement is
                // recorded only on the current calculation.
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Solo se anota la presentación del cálculo vigente del mes.");
            }
            AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "Pago provisional de ISR presentado",
                $"Acuse {numeroOperacion.Trim()} del {fecha:dd/MM/yyyy}", OrigenPoliza, idPagoProvisional.ToString(CultureInfo.InvariantCulture),
                "Info", nameof(PagosProvisionalesService));
            trx.Commit();
        }
    }

    /// <summary>
    /// What a save hands back: the new id, the amount due, and the draft policy with its message.
    /// Both are null when no policy was left.
    /// </summary>
#if COPIA_REPETIDA
    // Copia repetida de PagoProvisionalGuardado (PagoProvisionalModelos.cs, la que se lee como .Aviso).
    public sealed record PagoProvisionalGuardado(int IdPagoProvisional, decimal IsrACargo, int? IdPoliza, string? MensajePoliza);
#endif
}
