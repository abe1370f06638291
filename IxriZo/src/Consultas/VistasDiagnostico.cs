using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Validación de vistas personalizadas.
    /// - ObjetoSqlExiste: una llamada por objeto (sigue siendo útil para tests o un objeto suelto).
    /// - Diagnosticar: *todas* las filas de VistasPersonalizadas en una sola query (OBJECT_ID por nombre vía VALUES).
    /// </summary>
    internal static class VistasDiagnostico
    {
        public static bool ObjetoSqlExiste(SqlConnection cnn, string nombre)
        {
            // Strips surrounding brackets so "[dbo.v]" and "dbo.v" resolve the same way. Blank
            // input returns false without touching the server.
            string nom = (nombre ?? string.Empty).Trim().Trim('[', ']');
            if (nom.Length == 0) return false;

            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@n", nom);
                // Any error is logged and reported as "does not exist", so a dropped connection
                // looks the same as a missing object.
                int r = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                return r == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VistasDiagnostico] OBJECT_ID({nom}): {ex.Message}");
                return false;
            }
        }

        // ─── Batch: una sola query para muchos nombres ────────────
        /// <summary>
        /// Evalúa la existencia de N objetos SQL en una sola ida-vuelta de red.
        /// Retorna un diccionario nombre-normalizado → true/false.
        /// </summary>
        public static Dictionary<string, bool> ObjetosSqlExistenBatch(
            SqlConnection cnn,
            IEnumerable<string> nombres)
        {
            // Normalizar y deduplicar
            var lista = nombres
                .Select(n => (n ?? string.Empty).Trim().Trim('[', ']'))
                .Where(n => n.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var resultado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // An empty VALUES list is not valid SQL, so the query is never sent when no names are
            // left.
            if (lista.Count == 0) return resultado;

            // Cada fila: SELECT n, CASE WHEN OBJECT_ID(n) IS NULL THEN 0 ELSE 1 END FROM (VALUES (@n0),(@n1),…) AS v(n)
            string placeholders = string.Join(", ", lista.Select((_, i) => $"(@n{i})"));
            // The names go in only as parameters, one @nX per row of the VALUES list. A very long
            // list could exceed the parameter limit of SQL Server, and then the whole batch fails.
            string sql = $"SELECT v.n AS Nombre, CASE WHEN OBJECT_ID(v.n) IS NULL THEN 0 ELSE 1 END AS Existe " +
                         $"FROM (VALUES {placeholders}) AS v(n)";

            try
            {
                using var cmd = new SqlCommand(sql, cnn);
                for (int i = 0; i < lista.Count; i++)
                    cmd.Parameters.AddWithValue($"@n{i}", lista[i]);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    resultado[reader.GetString(0)] = reader.GetInt32(1) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VistasDiagnostico] ObjetosSqlExistenBatch: {ex.Message}");
                // Los nombres que falten en el diccionario se marcarán como no encontrados
            }

            return resultado;
        }

        /// <summary>
        /// ¿Existe en el ensamblado actual un Form con ese nombre de tipo (o IxriZo.Consultas.Personalizadas.NombreClase)?
        /// </summary>
        public static bool FormularioExiste(string nombreClase)
        {
            string nom = (nombreClase ?? string.Empty).Trim();
            if (nom.Length == 0) return false;

            var asm = typeof(VistasDiagnostico).Assembly;
            // Probes three namespaces in order, then scans every Form type by simple name; lookups
            // ignore case, so the first match wins when two Forms share a name.
            Type? t =
                asm.GetType("IxriZo.Consultas.Personalizadas." + nom, false, true)
                ?? asm.GetType("IxriZo.Consultas." + nom, false, true)
                ?? asm.GetType("IxriZo." + nom, false, true)
                ?? asm.GetTypes().FirstOrDefault(x =>
                        typeof(Form).IsAssignableFrom(x)
                        && x.Name.Equals(nom, StringComparison.OrdinalIgnoreCase));

            // Abstract Forms and types that are not Forms are rejected even if the name matches.
            return t != null
                && typeof(Form).IsAssignableFrom(t)
                && !t.IsAbstract;
        }

        /// <summary>
        /// Diagnóstico de un ítem suelto (para tests o llamadas individuales).
        /// Consulta el objeto SQL con una llamada individual.
        /// Retorna null si está OK; descripción del error si no.
        /// </summary>
        public static string? EvaluarItem(
            SqlConnection cnn,
            string? formConsulta,
            string? formEdicion,
            string? nombreVista,
            bool esLibre,
            string? consultaSql)
        {
            string fc = (formConsulta ?? string.Empty).Trim();
            string fe = (formEdicion ?? string.Empty).Trim();

            if (fc.Length > 0 && !FormularioExiste(fc))
                return $"formulario_consulta «{fc}» no existe";
            if (fe.Length > 0 && !FormularioExiste(fe))
                return $"formulario_edicion «{fe}» no existe";

            // The SQL object is checked only when there is no query form. With a form, the form is
            // in charge of the data, even if nombre_vista is set.
            if (fc.Length == 0)
            {
                if (esLibre)
                {
                    if (string.IsNullOrWhiteSpace(consultaSql))
                        return "vista libre sin consulta_sql";
                }
                else if (!ObjetoSqlExiste(cnn, nombreVista ?? string.Empty))
                {
                    return $"objeto SQL «{(nombreVista ?? string.Empty).Trim()}» no existe";
                }
            }

            return null;
        }

        /// <summary>
        /// Evalúa un ítem contra un cache de objetos SQL pre-cargado (versión batch-optimizada).
        /// </summary>
        private static string? EvaluarItemConCache(
            Dictionary<string, bool> objetosSql,
            string? formConsulta,
            string? formEdicion,
            string? nombreVista,
            bool esLibre,
            string? consultaSql)
        {
            string fc = (formConsulta ?? string.Empty).Trim();
            string fe = (formEdicion ?? string.Empty).Trim();

            // Form checks come before the SQL check, so a row with several problems reports only
            // the first one.
            if (fc.Length > 0 && !FormularioExiste(fc))
                return $"formulario_consulta «{fc}» no existe";
            if (fe.Length > 0 && !FormularioExiste(fe))
                return $"formulario_edicion «{fe}» no existe";

            if (fc.Length == 0)
            {
                if (esLibre)
                {
                    if (string.IsNullOrWhiteSpace(consultaSql))
                        return "vista libre sin consulta_sql";
                }
                else
                {
                    string nombre = (nombreVista ?? string.Empty).Trim().Trim('[', ']');
                    // A name that is blank, absent from the cache or marked false counts as
                    // missing. The trimming matches the batch normalisation; without it, "[v]"
                    // would never find the key "v".
                    if (nombre.Length == 0 || !objetosSql.TryGetValue(nombre, out bool existe) || !existe)
                        return $"objeto SQL «{(nombreVista ?? string.Empty).Trim()}» no existe";
                }
            }

            return null;
        }

        /// <summary>
        /// Recorre todas las filas activas de VistasPersonalizadas y devuelve las rotas.
        /// Usa batch OBJECT_ID (1 query) en lugar de N queries individuales, y carga todas
        /// las filas en un único DataTable con Fill para evitar múltiples roundtrips.
        /// </summary>
        public static List<VistaRota> Diagnosticar(SqlConnection cnn)
        {
            var rotas = new List<VistaRota>();

            // ── Cargar todos los ítems en un solo DataTable ──────────
            DataTable tablaItems = new DataTable();
            try
            {
                using (var cmd = new SqlCommand(@"
SELECT id, modulo, nombre_item, nombre_vista,
       ISNULL(formulario_consulta,'') AS fc,
       ISNULL(formulario_edicion,'')  AS fe,
       ISNULL(es_libre,0)             AS es_libre,
       ISNULL(consulta_sql,'')        AS consulta_sql
FROM VistasPersonalizadas
WHERE ISNULL(activo,1) = 1
ORDER BY modulo, nombre_item;", cnn))
                using (var da = new SqlDataAdapter(cmd))
                {
                    da.Fill(tablaItems);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VistasDiagnostico] consulta: {ex.Message}");
                // If the item query fails, an empty list is returned, which callers cannot tell
                // apart from "nothing broken".
                return rotas;
            }

            // ── Pre-validación batch de todos los objetos SQL requeridos ──
            // Recoger nombres de vistas que no están en formulario
            var nombresSqlRequeridos = tablaItems.Rows
                .Cast<DataRow>()
                .Where(r => string.IsNullOrWhiteSpace(r["fc"]?.ToString())
                         && (r["es_libre"] == DBNull.Value || Convert.ToInt32(r["es_libre"]) != 1))
                .Select(r => r["nombre_vista"]?.ToString())
                .ToList();

            // Empty, null and duplicate names are dropped inside the batch call, so the list can
            // be passed as is. If the batch fails, the cache comes back empty and every required
            // view is reported as missing.
            var cacheObjetos = ObjetosSqlExistenBatch(cnn, nombresSqlRequeridos!);

            // ── Evaluar cada ítem usando el cache ─────────────────────
            foreach (DataRow r in tablaItems.Rows)
            {
                bool esLibre = r["es_libre"] != DBNull.Value && Convert.ToInt32(r["es_libre"]) == 1;
                var err = EvaluarItemConCache(
                    cacheObjetos,
                    r["fc"]?.ToString(),
                    r["fe"]?.ToString(),
                    r["nombre_vista"]?.ToString(),
                    esLibre,
                    r["consulta_sql"]?.ToString());

                if (err != null)
                    rotas.Add(new VistaRota(
                        Convert.ToInt32(r["id"]),
                        r["modulo"]?.ToString() ?? string.Empty,
                        r["nombre_item"]?.ToString() ?? string.Empty,
                        err));
            }

            return rotas;
        }

        /// <summary>Versión "en línea" para ejecutar al arrancar: loguea al Bitácora y no interrumpe el login.</summary>
        public static void DiagnosticarEnBitacora(SqlConnection cnn)
        {
            List<VistaRota> rotas;
            // Any error is only logged, so startup and login always go on.
            try { rotas = Diagnosticar(cnn); }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VistasDiagnostico] {ex.Message}");
                return;
            }

            if (rotas.Count == 0) return;

            // Writes a header with the count, then one line per broken item in module/item order.
            AppLogger.Warn($"[VistasDiagnostico] {rotas.Count} ítem(s) de menú con enlace roto:");
            foreach (var x in rotas)
                AppLogger.Warn($"  · [{x.Modulo} → {x.NombreItem}] (id {x.Id}): {x.Problema}");
        }

        /// <summary>Fila rota detectada por <see cref="VistasDiagnostico"/>.</summary>
        public sealed record VistaRota(int Id, string Modulo, string NombreItem, string Problema);
    }
}
