/*
 * Reads and writes price rows in dbo.Precios, whose column names vary between databases. Resolver
 * probes the table through ReporteFiltros.ColExiste and returns an Esquema that records which
 * candidate names exist. The price-row methods take that Esquema and build their SQL from it, so
 * Resolver must run first. LeerPrecioYMargen fetches one row, Upsert updates matching rows or
 * inserts one, and MaxNivel reports the highest level. The rounding helpers re-read the
 * PRECIOS_REDONDEO_* settings on every call, and most errors fall back to default values.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Repositorio de precios con resolución dinámica de nombres de
    /// columna, reutilizando ReporteFiltros.ColExiste (anti inyección SQL vía
    /// whitelist de columnas).
    /// </summary>
    internal static class PreciosRepo
    {
        /// <summary>
        /// Column names found in dbo.Precios, where an empty string means the column is absent.
        /// Only names from the fixed candidate lists in Resolver ever reach the bracketed SQL
        /// fragments.
        /// </summary>
        internal sealed class Esquema
        {
            /// <summary>
            /// May hold several names when the table has more than one alias. Queries then match
            /// any of them, and inserts fill all of them with the same id.
            /// </summary>
            public List<string> ColsArt = new() { "ArticuloId" };
            public List<string> ColsLista = new() { "ListaPrecioId" };
            public string ColNivel = "";
            public string ColMargen = "";
            public string ColFecha = "";
            public bool HayActivo;
            public bool HayCantMin;
            public bool TieneNivel => !string.IsNullOrEmpty(ColNivel);
        }

        public static Esquema Resolver(SqlConnection cnn)
        {
            var e = new Esquema();
            try
            {
                // The lists are cleared and refilled. If ColExiste throws, the catch returns the
                // schema filled so far, and the later fields keep their initial values.
                e.ColsArt.Clear();
                foreach (var c in new[] { "ArticuloId", "IdArticulo", "articulo_id" })
                    if (Consultas.ReporteFiltros.ColExiste(cnn, "Precios", c)) e.ColsArt.Add(c);
                // This fallback keeps the list non-empty, so MatchAny never yields "()" even when
                // no alias is found.
                if (e.ColsArt.Count == 0) e.ColsArt.Add("ArticuloId");

                e.ColsLista.Clear();
                foreach (var c in new[] { "ListaPrecioId", "IdListaPrecio", "lista_precio_id" })
                    if (Consultas.ReporteFiltros.ColExiste(cnn, "Precios", c)) e.ColsLista.Add(c);
                if (e.ColsLista.Count == 0) e.ColsLista.Add("ListaPrecioId");

                // Candidates are checked in priority order, and the first existing name wins. If
                // none exist, the value stays empty and TieneNivel is false.
                e.ColNivel = Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "NivelPrecio") ? "NivelPrecio"
                    : Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "nivel_precio") ? "nivel_precio"
                    : Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "nivel") ? "nivel" : "";
                e.ColMargen = Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "Margen") ? "Margen" : "";
                e.ColFecha = Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "FechaUltimaModificacion") ? "FechaUltimaModificacion"
                    : Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "FechaActualizacion") ? "FechaActualizacion" : "";
                e.HayActivo = Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "Activo");
                e.HayCantMin = Consultas.ReporteFiltros.ColExiste(cnn, "Precios", "CantidadMinima");
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[PreciosRepo.Resolver] " + ex.Message); }
            return e;
        }

        private static string MatchAny(List<string> cols, string param)
            => "(" + string.Join(" OR ", cols.ConvertAll(c => "[" + c + "] = " + param)) + ")";

        /// <summary>Base del renglón artículo+lista+nivel, 0 si no existe.</summary>
        public static decimal LeerBase(SqlConnection cnn, SqlTransaction? trx, Esquema e,
                                       int idArticulo, int idLista, int nivel)
            => LeerPrecioYMargen(cnn, trx, e, idArticulo, idLista, nivel).Base;

        /// <summary>
        /// Base y margen de utilidad sugerido de ese renglón (columna
        /// dbo.Precios.Margen). Margen null si la columna no existe o el
        /// valor viene vacío.
        /// </summary>
        public static (decimal Base, decimal? Margen) LeerPrecioYMargen(
            SqlConnection cnn, SqlTransaction? trx, Esquema e,
            int idArticulo, int idLista, int nivel)
        {
            // A missing row and any exception both return (0, null), so callers cannot tell a
            // missing price from a zero price.
            try
            {
                // A NULL level is treated as level 1 for matching.
                string nivelFiltro = e.TieneNivel ? $"AND ISNULL([{e.ColNivel}],1) = @n" : "";
                string activo = e.HayActivo ? "AND ISNULL(Activo,1) = 1" : "";
                // Prefers the row whose CantidadMinima is 1 (or NULL, which counts as 1), then the
                // closest one, then the smallest. For example, with rows 5 and 10 the differences
                // are 4 and 9, so 5 is chosen.
                string orden = e.HayCantMin ? "ORDER BY ABS(ISNULL(CantidadMinima,1) - 1), CantidadMinima" : "";
                // Still selects a Margen column when none exists, so the reader below can always
                // read rs["Margen"].
                string selMargen = string.IsNullOrEmpty(e.ColMargen) ? "CAST(NULL AS DECIMAL(9,4))" : $"[{e.ColMargen}]";

                string sql = $@"
SELECT TOP 1 Precio, {selMargen} AS Margen FROM dbo.Precios
WHERE {MatchAny(e.ColsArt, "@a")} AND {MatchAny(e.ColsLista, "@l")} {nivelFiltro} {activo}
{orden}";
                using var cmd = new SqlCommand(sql, cnn, trx);
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@l", idLista);
                if (e.TieneNivel) cmd.Parameters.AddWithValue("@n", nivel);
                using var rs = cmd.ExecuteReader();
                if (!rs.Read()) return (0m, null);
                decimal @base = rs["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(rs["Precio"]);
                decimal? margen = rs["Margen"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(rs["Margen"]);
                return (@base, margen);
            }
            catch { return (0m, null); }
        }

        /// <summary>
        /// Actualiza la base (y opcionalmente el margen) del renglón
        /// artículo+lista+nivel; si no existe inserta uno nuevo.
        /// </summary>
        public static void Upsert(SqlConnection cnn, SqlTransaction? trx, Esquema e,
                                  int idArticulo, int idLista, int nivel, decimal baseNueva,
                                  decimal? margen, bool vaciarMargen = false)
        {
            // The margin has three outcomes. A value writes it, null with vaciarMargen sets it to
            // NULL, and null without the flag leaves it unchanged.
            bool conNivel = e.TieneNivel;
            bool conMargen = !string.IsNullOrEmpty(e.ColMargen) && margen.HasValue;
            bool vaciaMargen = !string.IsNullOrEmpty(e.ColMargen) && !margen.HasValue && vaciarMargen;
            bool conFecha = !string.IsNullOrEmpty(e.ColFecha);

            // Matches the read filter, so a NULL level updates the level-1 row.
            string nivelFiltro = conNivel ? $"AND ISNULL([{e.ColNivel}],1) = @n" : "";
            var sets = new List<string> { "Precio = @p" };
            if (conMargen) sets.Add($"[{e.ColMargen}] = @mg");
            if (vaciaMargen) sets.Add($"[{e.ColMargen}] = NULL");
            if (e.HayActivo) sets.Add("Activo = 1");
            // SqlAhora returns SQL text that is placed directly into the statement rather than
            // passed as a parameter.
            if (conFecha) sets.Add($"[{e.ColFecha}] = {Configuracion.HorarioSistema.SqlAhora()}");

            using (var upd = new SqlCommand($@"
UPDATE dbo.Precios SET {string.Join(", ", sets)}
WHERE {MatchAny(e.ColsArt, "@a")} AND {MatchAny(e.ColsLista, "@l")} {nivelFiltro}", cnn, trx))
            {
                upd.Parameters.AddWithValue("@p", baseNueva);
                upd.Parameters.AddWithValue("@a", idArticulo);
                upd.Parameters.AddWithValue("@l", idLista);
                if (conNivel) upd.Parameters.AddWithValue("@n", nivel);
                if (conMargen) upd.Parameters.AddWithValue("@mg", margen!.Value);
                // Any affected row ends the method, and every row matching the filter gets the new
                // values. The insert below runs only when nothing matched.
                if (upd.ExecuteNonQuery() > 0) return;
            }

            // Each column pair is added in the same order, so column and value lists stay aligned.
            // Every article alias receives @a and every list alias receives @l.
            var cols = new List<string>();
            var vals = new List<string>();
            foreach (var c in e.ColsArt) { cols.Add("[" + c + "]"); vals.Add("@a"); }
            foreach (var c in e.ColsLista) { cols.Add("[" + c + "]"); vals.Add("@l"); }
            cols.Add("Precio"); vals.Add("@p");
            // The insert stores CantidadMinima 1, which is the row LeerPrecioYMargen's ordering
            // picks first.
            if (e.HayCantMin) { cols.Add("CantidadMinima"); vals.Add("1"); }
            if (conNivel) { cols.Add("[" + e.ColNivel + "]"); vals.Add("@n"); }
            // The insert never writes an explicit NULL margin, so vaciarMargen only affects the
            // update path.
            if (conMargen) { cols.Add("[" + e.ColMargen + "]"); vals.Add("@mg"); }
            if (e.HayActivo) { cols.Add("Activo"); vals.Add("1"); }
            if (conFecha) { cols.Add("[" + e.ColFecha + "]"); vals.Add(Configuracion.HorarioSistema.SqlAhora() ?? ""); }

            using var ins = new SqlCommand(
                $"INSERT INTO dbo.Precios ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})", cnn, trx);
            ins.Parameters.AddWithValue("@p", baseNueva);
            ins.Parameters.AddWithValue("@a", idArticulo);
            ins.Parameters.AddWithValue("@l", idLista);
            if (conNivel) ins.Parameters.AddWithValue("@n", nivel);
            if (conMargen) ins.Parameters.AddWithValue("@mg", margen!.Value);
            ins.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns active price lists sorted by name, or an empty table on error. It uses the fixed
        /// column IdListaPrecio, not the resolved aliases.
        /// </summary>
        public static System.Data.DataTable ListasPrecios(SqlConnection cnn)
        {
            var dt = new System.Data.DataTable();
            try
            {
                using var da = new SqlDataAdapter("SELECT IdListaPrecio, ISNULL(Nombre,'') AS Nombre FROM dbo.ListasPrecios WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);
                da.Fill(dt);
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[PreciosRepo.ListasPrecios] " + ex.Message); }
            return dt;
        }

        /// <summary>Config de redondeo de precios/utilidades leída de las
        /// claves PRECIOS_REDONDEO_* de la configuración.</summary>
        public static (bool Activo, decimal Factor, ModoRedondeo Modo) ConfigRedondeo()
        {
            // Defaults are used when a key is missing or reading fails: rounding on, factor 0.10,
            // round to nearest.
            bool activo = true;
            decimal factor = 0.10m;
            ModoRedondeo modo = ModoRedondeo.Cercano;
            try
            {
                // A new ConfigService is created on each call, so setting changes take effect on
                // the next rounding.
                var cs = new Configuracion.ConfigService();
                var sAct = (cs.Get("PRECIOS_REDONDEO_ACTIVO") ?? "").Trim();
                // Any non-empty value other than TRUE, 1 or SI disables rounding. For example,
                // "no" gives false.
                if (!string.IsNullOrEmpty(sAct))
                    activo = sAct.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || sAct == "1" || sAct.Equals("SI", StringComparison.OrdinalIgnoreCase);
                // A comma is turned into a dot before parsing, so "0,5" parses as 0.5. Zero,
                // negative or unparsable values keep 0.10.
                if (decimal.TryParse((cs.Get("PRECIOS_REDONDEO_FACTOR") ?? "").Trim().Replace(',', '.'),
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var f) && f > 0m)
                    factor = f;
                var sModo = (cs.Get("PRECIOS_REDONDEO_MODO") ?? "").Trim();
                if (!string.IsNullOrEmpty(sModo))
                {
                    // The order of checks matters. A value starting with "Arriba" wins, then one
                    // containing "90", then "99", and anything else means nearest.
                    if (sModo.StartsWith("Arriba", StringComparison.OrdinalIgnoreCase)) modo = ModoRedondeo.Arriba;
                    else if (sModo.Contains("90")) modo = ModoRedondeo.Terminacion90;
                    else if (sModo.Contains("99")) modo = ModoRedondeo.Terminacion99;
                    else modo = ModoRedondeo.Cercano;
                }
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[PreciosRepo.ConfigRedondeo] " + ex.Message); }
            return (activo, factor, modo);
        }

        /// <summary>Redondea NETO según la config de redondeo; con el redondeo
        /// desactivado solo deja 2 decimales.</summary>
        public static decimal RedondearSegunConfig(decimal neto)
        {
            var (activo, factor, modo) = ConfigRedondeo();
            // With rounding disabled, the value rounds to 2 decimals with midpoints away from
            // zero, so 12.345 becomes 12.35.
            if (!activo) return Math.Round(neto, 2, MidpointRounding.AwayFromZero);
            return CalculosPrecio.RedondearAFactor(neto, factor, modo);
        }

        public static string DescripcionRedondeo()
        {
            var (activo, factor, modo) = ConfigRedondeo();
            if (!activo) return "redondeo desactivado (2 decimales)";
            // Builds a readable label from the same settings RedondearSegunConfig uses. The factor
            // is shown only for the multiple-based modes.
            string etiq = modo switch
            {
                ModoRedondeo.Terminacion90 => "terminación .90",
                ModoRedondeo.Terminacion99 => "terminación .99",
                ModoRedondeo.Arriba => $"múltiplo de {factor:N2} hacia arriba",
                _ => $"múltiplo de {factor:N2} más cercano",
            };
            return etiq;
        }

        /// <summary>Máximo nivel de precio existente en dbo.Precios, como
        /// mínimo 5.</summary>
        public static int MaxNivel(SqlConnection cnn, Esquema e)
        {
            // Five is the floor, and it is also the answer when the table has no level column.
            int max = 5;
            if (!e.TieneNivel) return max;
            try
            {
                using var cmd = new SqlCommand("SELECT ISNULL(MAX([" + e.ColNivel + "]),1) FROM dbo.Precios", cnn);
                // An empty table or all-NULL levels gives 1, so the result stays 5. A maximum of 8
                // returns 8.
                max = Math.Max(max, Convert.ToInt32(cmd.ExecuteScalar() ?? 1));
            }
            catch (Exception ex) { Helpers.AppLogger.Debug("[PreciosRepo.MaxNivel] " + ex.Message); }
            return max;
        }
    }
}
