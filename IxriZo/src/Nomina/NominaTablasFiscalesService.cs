/*
 * Reads and writes the payroll tax tables in SQL Server (ISR rate brackets, employment subsidy
 * brackets and IMSS risk percentages per position class) and the global UMA and minimum wage
 * values. Every public method opens its own connection through SqlConnectionFactory.OpenNew, and
 * no state is shared between calls apart from the ClaveUma constant. DiagnosticoVigencia first
 * calls PeriodicidadesEnUso and then checks each returned frequency against the ISR and subsidy
 * tables. ParsearCsvTarifa returns tuples in the same shape that GuardarTablaIsr accepts. The
 * bracket saves and the UMA save run inside transactions, so a failure leaves the earlier rows in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Nomina;
using IxriZo.Helpers;

namespace IxriZo.Nomina
{
    /// <summary>
    /// Acceso a las tablas fiscales de nómina de la base (NominaTablaIsr, NominaTablaSubsidioEmpleo,
    /// NominaTablaRiesgoImss) y a los parámetros globales de UMA y salario mínimo.
    /// Sin la interfaz de usuario: la capa de presentación (WinForms) usa estos métodos.
    /// </summary>
    public static class NominaTablasFiscalesService
    {
        /// <summary>
        /// Listados de las tablas.
        /// </summary>
        public static DataTable ListarTablaIsr()
        {
            // The connection is disposed when the method returns, but the filled DataTable is
            // detached from it and stays usable afterwards.
            using var conn = SqlConnectionFactory.OpenNew("ListarTablaIsr");
            var dt = new DataTable();
            // Ordering by Vigencia, then Periodicidad, then LimiteInferior lists each period's
            // table as one contiguous block of ascending brackets.
            using var adapter = new SqlDataAdapter(
                @"SELECT IdRango, Vigencia, Periodicidad, LimiteInferior, LimiteSuperior,
                        CuotaFija, PorcentajeExcedente
                  FROM dbo.NominaTablaIsr ORDER BY Vigencia, Periodicidad, LimiteInferior", conn);
            adapter.Fill(dt);
            return dt;
        }

        public static DataTable ListarTablaSubsidio()
        {
            using var conn = SqlConnectionFactory.OpenNew("ListarTablaSubsidio");
            var dt = new DataTable();
            using var adapter = new SqlDataAdapter(
                @"SELECT IdRango, Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, Subsidio
                  FROM dbo.NominaTablaSubsidioEmpleo ORDER BY Vigencia, Periodicidad, LimiteInferior", conn);
            adapter.Fill(dt);
            return dt;
        }

        public static DataTable ListarRiesgoImss()
        {
            using var conn = SqlConnectionFactory.OpenNew("ListarRiesgoImss");
            var dt = new DataTable();
            // The RIGHT JOIN keeps every catalog clave, including those with no saved percentage.
            // For those rows PorcentajeCuotaPatronal comes back as DBNull, while Descripcion and
            // Notas are coalesced to empty strings.
            using var adapter = new SqlDataAdapter(
                @"SELECT c.clave AS Clave, ISNULL(c.descripcion,'') AS Descripcion,
                        r.PorcentajeCuotaPatronal, ISNULL(r.Notas,'') AS Notas
                  FROM dbo.NominaTablaRiesgoImss r
                  RIGHT JOIN dbo.sat_nom_riesgo_puesto c ON c.clave = r.Clave
                  ORDER BY c.clave", conn);
            adapter.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Periodicidades SAT que aparecen en al menos un empleado activo del catálogo. Sirve para
        /// mostrar advertencias tipo "ningún empleado activo está en quincena, así que la tarifa
        /// quincenal te queda vacía y vas a tener errores silenciosos en la nómina".
        /// </summary>
        public static List<string> PeriodicidadesEnUso()
        {
            var resultado = new List<string>();
            using var conn = SqlConnectionFactory.OpenNew("PeriodicidadesEnUso");
            // A NULL Activo counts as active, rows without a frequency are excluded, and DISTINCT
            // returns each frequency code once.
            using var cmd = new SqlCommand(
                @"SELECT DISTINCT IdPeriodicidadPago FROM dbo.Empleados
                  WHERE ISNULL(Activo,1)=1 AND IdPeriodicidadPago IS NOT NULL", conn);
            // The values are returned as strings exactly as the database stores them, so callers
            // compare them against the Periodicidad columns verbatim.
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) resultado.Add(rd["IdPeriodicidadPago"].ToString() ?? "");
            return resultado;
        }

        /// <summary>
        /// One result row per frequency in use. The two flags report whether at least one bracket
        /// exists for the requested vigencia.
        /// </summary>
        public sealed class DiagnosticoPeriodicidad
        {
            public string Periodicidad { get; set; } = "";
            public string Descripcion { get; set; } = "";
            public bool TieneTarifaIsr { get; set; }
            public bool TieneSubsidio { get; set; }
        }

        /// <summary>
        /// Para cada periodicidad en uso (la que tienen los empleados activos), revisa que en la
        /// vigencia indicada haya tarifa de ISR y rangos de subsidio cargados. Detecta el error
        /// más común: empleados pagados por ejemplo "quincenal" pero las tablas están cargadas en
        /// "mensual", lo que devuelve 0 ISR y 0 subsidio sin mensaje alguno.
        /// </summary>
        public static List<DiagnosticoPeriodicidad> DiagnosticoVigencia(string vigencia)
        {
            // PeriodicidadesEnUso opens and closes its own connection before this one is opened.
            // When no active employee has a frequency, an empty list is returned without querying
            // the tables.
            var enUso = PeriodicidadesEnUso();
            if (enUso.Count == 0) return new List<DiagnosticoPeriodicidad>();
            using var conn = SqlConnectionFactory.OpenNew("DiagnosticoVigencia");
            var resultado = new List<DiagnosticoPeriodicidad>();
            foreach (var p in enUso)
            {
                // The description falls back to the raw code when the SAT catalog has no row for
                // it, because ExecuteScalar returns null when there is no row.
                string descripcion = p;
                using (var cmd = new SqlCommand("SELECT descripcion FROM dbo.sat_nom_periodicidad_pago WHERE clave=@c", conn))
                {
                    cmd.Parameters.AddWithValue("@c", p);
                    var r = cmd.ExecuteScalar();
                    if (r != null) descripcion = r.ToString() ?? p;
                }
                bool isr;
                // The three queries run one after another on the same open connection. For
                // example, two frequencies in use cost six round trips. A count above zero means
                // at least one bracket row exists for that exact vigencia and frequency pair.
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.NominaTablaIsr WHERE Vigencia=@v AND Periodicidad=@p", conn))
                {
                    cmd.Parameters.AddWithValue("@v", vigencia);
                    cmd.Parameters.AddWithValue("@p", p);
                    isr = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
                bool sub;
                using (var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.NominaTablaSubsidioEmpleo WHERE Vigencia=@v AND Periodicidad=@p", conn))
                {
                    cmd.Parameters.AddWithValue("@v", vigencia);
                    cmd.Parameters.AddWithValue("@p", p);
                    sub = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
                resultado.Add(new DiagnosticoPeriodicidad
                {
                    Periodicidad = p, Descripcion = descripcion, TieneTarifaIsr = isr, TieneSubsidio = sub
                });
            }
            return resultado;
        }

        /// <summary>Borra y reemplaza la tabla de ISR para una vigencia + periodicidad.</summary>
        public static void GuardarTablaIsr(string vigencia, string periodicidad, IEnumerable<(decimal limiteInferior, decimal? limiteSuperior, decimal cuotaFija, decimal porcentajeExcedente)> rangos)
        {
            // The delete and the inserts share one transaction. If any insert throws, or if
            // enumerating rangos throws, Commit is never reached and disposing the uncommitted
            // transaction rolls it back, so the old table survives. An empty rangos commits the
            // delete alone and leaves that vigencia and frequency with no brackets.
            using var conn = SqlConnectionFactory.OpenNew("GuardarTablaIsr");
            using var trx = conn.BeginTransaction();
            using (var del = new SqlCommand("DELETE FROM dbo.NominaTablaIsr WHERE Vigencia=@v AND Periodicidad=@p", conn, trx))
            {
                del.Parameters.AddWithValue("@v", vigencia);
                del.Parameters.AddWithValue("@p", periodicidad);
                del.ExecuteNonQuery();
            }
            foreach (var r in rangos)
            {
                // Each bracket is written with its own INSERT command and round trip.
                using var ins = new SqlCommand(
                    @"
                    INSERT INTO dbo.NominaTablaIsr (Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, CuotaFija, PorcentajeExcedente)
                    VALUES (@v, @p, @li, @ls, @cf, @pe)", conn, trx);
                ins.Parameters.AddWithValue("@v", vigencia);
                ins.Parameters.AddWithValue("@p", periodicidad);
                ins.Parameters.AddWithValue("@li", r.limiteInferior);
                // A null upper limit is stored as SQL NULL to mark an open-ended top bracket. The
                // cast to object is needed so that both branches of the conditional have the same
                // type.
                ins.Parameters.AddWithValue("@ls", r.limiteSuperior.HasValue ? r.limiteSuperior.Value : (object)DBNull.Value);
                ins.Parameters.AddWithValue("@cf", r.cuotaFija);
                ins.Parameters.AddWithValue("@pe", r.porcentajeExcedente);
                ins.ExecuteNonQuery();
            }
            trx.Commit();
        }

        /// <summary>
        /// Same replace-all-in-one-transaction pattern as GuardarTablaIsr, applied to the subsidy
        /// table, with the subsidy amount in place of the fixed fee and percentage.
        /// </summary>
        public static void GuardarTablaSubsidio(string vigencia, string periodicidad, IEnumerable<(decimal limiteInferior, decimal? limiteSuperior, decimal subsidio)> rangos)
        {
            using var conn = SqlConnectionFactory.OpenNew("GuardarTablaSubsidio");
            using var trx = conn.BeginTransaction();
            using (var del = new SqlCommand("DELETE FROM dbo.NominaTablaSubsidioEmpleo WHERE Vigencia=@v AND Periodicidad=@p", conn, trx))
            {
                del.Parameters.AddWithValue("@v", vigencia);
                del.Parameters.AddWithValue("@p", periodicidad);
                del.ExecuteNonQuery();
            }
            foreach (var r in rangos)
            {
                using var ins = new SqlCommand(
                    @"
                    INSERT INTO dbo.NominaTablaSubsidioEmpleo (Vigencia, Periodicidad, LimiteInferior, LimiteSuperior, Subsidio)
                    VALUES (@v, @p, @li, @ls, @s)", conn, trx);
                ins.Parameters.AddWithValue("@v", vigencia);
                ins.Parameters.AddWithValue("@p", periodicidad);
                ins.Parameters.AddWithValue("@li", r.limiteInferior);
                ins.Parameters.AddWithValue("@ls", r.limiteSuperior.HasValue ? r.limiteSuperior.Value : (object)DBNull.Value);
                ins.Parameters.AddWithValue("@s", r.subsidio);
                ins.ExecuteNonQuery();
            }
            trx.Commit();
        }

        public static void GuardarRiesgoImss(string clave, decimal porcentajeCuotaPatronal, string? notas)
        {
            using var conn = SqlConnectionFactory.OpenNew("GuardarRiesgoImss");
            // A single batch that updates the row when the clave already exists and inserts it
            // otherwise. It runs without an explicit transaction.
            using var cmd = new SqlCommand(
                @"
                IF EXISTS (SELECT 1 FROM dbo.NominaTablaRiesgoImss WHERE Clave=@c)
                    UPDATE dbo.NominaTablaRiesgoImss SET PorcentajeCuotaPatronal=@p, Notas=@n WHERE Clave=@c
                ELSE
                    INSERT INTO dbo.NominaTablaRiesgoImss (Clave, PorcentajeCuotaPatronal, Notas) VALUES (@c, @p, @n)", conn);
            cmd.Parameters.AddWithValue("@c", clave);
            cmd.Parameters.AddWithValue("@p", porcentajeCuotaPatronal);
            // A null notas writes SQL NULL, so an update replaces any previous notes instead of
            // keeping them.
            cmd.Parameters.AddWithValue("@n", notas ?? (object)DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // ----- UMA y salario mínimo -----
        // Se persisten en ConfiguracionSistemaScope bajo claves propias del subsistema de Nómina.
        public const string ClaveUma = "NOMINA_UMA_VIGENTE";

        /// <summary>
        /// The value from ConfigService wins. Only when it is blank is a SystemConfigService
        /// created and loaded on each call and asked for the same key. The text is parsed with the
        /// invariant culture, so "1234.50" gives 1234.50, while missing or non-numeric text such as
        /// "abc" returns valorDefecto.
        /// </summary>
        public static decimal ObtenerValorNumerico(string clave, decimal valorDefecto = 0m)
        {
            var cfg = new ConfigService().Get(clave);
            if (string.IsNullOrWhiteSpace(cfg)) { var sys = new SystemConfigService(); sys.Load(); cfg = sys.Get(clave); }
            if (!decimal.TryParse(cfg, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return valorDefecto;
            return v;
        }

        public static void GuardarUmaYSalarioMinimo(decimal uma, decimal salarioMinimo)
        {
            // Validation happens before any connection is opened, so non-positive input writes
            // nothing.
            if (uma <= 0m) throw new InvalidOperationException("La UMA tiene que ser mayor que cero.");
            if (salarioMinimo <= 0m) throw new InvalidOperationException("El salario mínimo tiene que ser mayor que cero.");
            new ConfigService();
            string claveSMG = "NOMINA_SALARIO_MINIMO_GENERAL";
            // Both values are written with the invariant culture ('.' as the decimal point),
            // matching how ObtenerValorNumerico parses them back.
            var cfg = CultureInfo.InvariantCulture;

            using var conn = SqlConnectionFactory.OpenNew("GuardarUmaYSalarioMinimo");
            using var trx = conn.BeginTransaction();
            try
            {
                var anteriores = new List<BitacoraNomina.ValorAnterior>();
                // UPDLOCK with HOLDLOCK keeps the rows read here, and the key range, locked until
                // the commit, so a concurrent save cannot change them between this read and the
                // write. One row may exist per store and register scope, and every scope's old
                // value is captured for the audit entry.
                using (var leer = new SqlCommand(@"
                    SELECT Clave, IdTienda, IdCaja, Valor FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)
                    WHERE Clave IN (@u, @s)", conn, trx))
                {
                    leer.Parameters.AddWithValue("@u", ClaveUma);
                    leer.Parameters.AddWithValue("@s", claveSMG);
                    using var rd = leer.ExecuteReader();
                    while (rd.Read())
                        anteriores.Add(new BitacoraNomina.ValorAnterior(rd.GetString(0), rd.IsDBNull(1) ? null : rd.GetInt32(1), rd.IsDBNull(2) ? null : rd.GetInt32(2), rd.IsDBNull(3) ? null : rd.GetString(3)));
                }

                // Both keys are written through the same connection and transaction, so they
                // commit together or not at all.
                ConfigAlcanceService.AplicarGlobales(conn, trx,
                    new[]
                    {
                        new ConfigAlcanceService.EscrituraGlobal(ClaveUma, uma.ToString(cfg), ConfigAlcanceService.ModoGlobal.TablaBase),
                        new ConfigAlcanceService.EscrituraGlobal(claveSMG, salarioMinimo.ToString(cfg), ConfigAlcanceService.ModoGlobal.TablaBase)
                    },
                    nombreDestino: "NominaTablasFiscalesService.GuardarUmaYSalarioMinimo");

                // The audit entry is written inside the same transaction, so it exists only if the
                // value change is committed.
                AuditLogService.LogEnTrx(conn, trx,
                    "Nomina",
                    "NominaUmaSalarioMinimoGlobal",
                    BitacoraNomina.DetalleUmaSalarioMinimo(uma, salarioMinimo, anteriores),
                    "NominaTablasFiscales", ClaveUma,
                    "Info", "NominaTablasFiscalesService.GuardarUmaYSalarioMinimo");

                trx.Commit();
            }
            catch { try { trx.Rollback(); } catch { } throw; }
            // This line is reached only after a successful commit, because the catch always
            // rethrows. A failed save therefore leaves the caches untouched.
            ConfigAlcanceService.InvalidarCaches();
        }

        /// <summary>
        /// Acepta CSV con cabecera opcional. Columnas: LimiteInferior,LimiteSuperior,CuotaFija,PorcentajeExcedente
        /// (separador ',' o ';'). El límite superior puede dejarse vacío para indicar "en adelante".
        /// </summary>
        public static List<(decimal limiteInferior, decimal? limiteSuperior, decimal cuotaFija, decimal porcentajeExcedente)> ParsearCsvTarifa(string contenidoCsv)
        {
            // Windows line endings are normalised to '\n' before splitting. The separator is
            // chosen per line: ';' if the line contains one, otherwise ','. So
            // "0,01;644,58;0;1,92" splits on ';' and keeps its decimal commas.
            var resultado = new List<(decimal, decimal?, decimal, decimal)>();
            var lineas = contenidoCsv.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lineas.Length; i++)
            {
                var l = lineas[i].Trim();
                if (l.Length == 0) continue;
                var sep = l.Contains(';') ? ';' : ',';
                var partes = l.Split(sep);
                // Only raw line index 0 may be skipped as a header, which covers a header with too
                // few columns or a non-numeric first column. The same problem on any later line
                // throws. Reported line numbers are 1-based and count blank lines.
                if (partes.Length < 3)
                {
                    if (i == 0) continue; // probablemente cabecera
                    throw new InvalidOperationException($"Línea {i+1}: se esperaban al menos 3 columnas (LimiteInferior, LimiteSuperior, CuotaFija[, PorcentajeExcedente]).");
                }
                if (!TryParseDecimalFlexible(partes[0], out var li)) { if (i == 0) continue; throw new InvalidOperationException($"Línea {i+1}: '{partes[0]}' no es un número válido para Límite inferior."); }
                decimal? ls = null;
                // A blank second column becomes null, meaning an open-ended bracket.
                if (!string.IsNullOrWhiteSpace(partes[1]))
                {
                    if (!TryParseDecimalFlexible(partes[1], out var lsV)) throw new InvalidOperationException($"Línea {i+1}: '{partes[1]}' no es un número válido para Límite superior (déjelo vacío para 'en adelante').");
                    ls = lsV;
                }
                if (!TryParseDecimalFlexible(partes[2], out var cf)) throw new InvalidOperationException($"Línea {i+1}: '{partes[2]}' no es un número válido para Cuota fija.");
                // The percentage defaults to 0 when the fourth column is missing or blank, and any
                // columns after the fourth are ignored.
                decimal pe = 0m;
                if (partes.Length >= 4 && !string.IsNullOrWhiteSpace(partes[3]) && !TryParseDecimalFlexible(partes[3], out pe)) throw new InvalidOperationException($"Línea {i+1}: '{partes[3]}' no es un número válido para % sobre excedente.");
                resultado.Add((li, ls, cf, pe));
            }
            // The rows are returned sorted ascending by lower limit. OrderBy is stable, so rows
            // with the same lower limit keep their file order.
            return resultado.OrderBy(r => r.Item1).ToList();
        }

        /// <summary>
        /// Text with a comma and no dot skips the invariant attempt and goes straight to the retry,
        /// so "12,5" becomes "12.5", which is 12.5. "1.234,56" fails the invariant parse because a
        /// comma cannot follow the decimal point, and the retry turns it into "1234.56".
        /// </summary>
        private static bool TryParseDecimalFlexible(string texto, out decimal valor)
        {
            texto = texto.Trim();
            // Unless the text has a ',' and no '.', this is tried first with the invariant culture,
            // where '.' is the decimal point and ',' groups thousands, so "1,234.56" gives 1234.56.
            if (!(texto.Contains(',') && !texto.Contains('.')) && decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out valor)) return true;
            // Reintento: si trae coma como separador decimal y punto como separador de miles.
            return decimal.TryParse(texto.Replace(".", "").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }
    }
}
