/*
 * Caches and queries how articles are classified by type, family, subfamily and category in
 * dbo.Articulos. Columnas resolves the physical column names once and caches them; both
 * Clasificacion overloads build their per-article SELECT from those names. ArticulosDe turns rule
 * lists into one OR query of article ids. TiposCapturados and Nombres supply the type values and
 * the id-to-name texts that rules display. All cached state is static, shared under one lock and
 * emptied by Invalidar or when the article cache generation changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
    /// <summary>
    /// Acceso a datos de la agrupación por Tipo/Familia/SubFamilia/Categoría.
    /// Lo reusan el volumen y la imputación de descuento comercial: la lógica que importa
    /// queda en el Core y aquí sólo va el SQL. Las columnas de
    /// clasificación las resuelve <see cref="AgrupacionCatalogoRepo.ColumnaEnArticulos"/> (NO se
    /// duplica el mapeo) y se cachean con el mismo ciclo de vida que el catálogo.
    /// </summary>
    public static class AgrupadorArticulosRepo
    {
        /// <summary>
        /// Guards _clas, _generacion and _cols. It is never held while SQL runs, so concurrent
        /// first calls may each query, and the last result written is kept.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Per-article classifications, valid only for the article cache generation stored in
        /// _generacion.
        /// </summary>
        private static readonly Dictionary<int, VolumenAgrupado.Clasificacion> _clas = new();
        /// <summary>
        /// Starts at -1 so that the first Clasificacion call compares it against
        /// ArticuloCache.Generacion and resets the dictionary.
        /// </summary>
        private static long _generacion = -1;
        private static AgrupadorSql.Columnas? _cols;

        /// <summary>
        /// Drops both caches but leaves _generacion as it is, so the next calls reread the columns
        /// and classifications from the server.
        /// </summary>
        public static void Invalidar()
        {
            lock (_lock) { _clas.Clear(); _cols = null; }
        }

        // ── Columnas ─────────────────────────────────────────────────────────
        public static AgrupadorSql.Columnas Columnas(SqlConnection cnn, SqlTransaction? tx = null)
        {
            // A cached value returns at once. Otherwise the lock is released before the queries
            // run.
            lock (_lock) { if (_cols is { } cc) return cc; }
            var fam = AgrupacionCatalogoRepo.ColumnaEnArticulos(cnn, tx, AgrupacionBusqueda.Familia);
            var sub = AgrupacionCatalogoRepo.ColumnaEnArticulos(cnn, tx, AgrupacionBusqueda.Subfamilia);
            var cat = AgrupacionCatalogoRepo.ColumnaEnArticulos(cnn, tx, AgrupacionBusqueda.Categoria);
            // No hay mapeo de UI para el Tipo → columna canónica "Tipo" si existe.
            string tipo = string.Empty;
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos','Tipo') IS NULL THEN 0 ELSE 1 END", cnn, tx);
                // COL_LENGTH returns NULL when the column is missing, which the CASE maps to 0. A
                // failed query also leaves tipo empty.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1) tipo = "Tipo";
            }
            catch (Exception ex) { AppLogger.Debug("[AgrupadorArticulosRepo] tipo: " + ex.Message); }
            var cols = new AgrupadorSql.Columnas(fam, sub, cat, tipo);
            lock (_lock) { _cols = cols; }
            return cols;
        }

        // ── Clasificación por artículo ───────────────────────────────────────
        /// <summary>Clasificación de un artículo con su propia conexión.</summary>
        public static VolumenAgrupado.Clasificacion Clasificacion(int idArticulo)
        {
            // Ids of zero or below get an all-null classification without touching the cache or
            // the database.
            if (idArticulo <= 0) return new VolumenAgrupado.Clasificacion(idArticulo, null, null, null, null);
            var gen = ArticuloCache.Generacion;
            lock (_lock)
            {
                // A new article cache generation makes every stored classification stale, so the
                // dictionary is emptied before the lookup.
                if (gen != _generacion) { _clas.Clear(); _generacion = gen; }
                if (_clas.TryGetValue(idArticulo, out var hit)) return hit;
            }
            // Starts from an all-null result so that a failed connection or query still produces a
            // value. That value is cached like a real one until the next invalidation.
            var c = new VolumenAgrupado.Clasificacion(idArticulo, null, null, null, null);
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("Clasificacion");
                c = Clasificacion(cn, null, idArticulo);
            }
            catch (Exception ex) { AppLogger.Debug("[AgrupadorArticulosRepo] " + ex.Message); }
            lock (_lock) { _clas[idArticulo] = c; }
            return c;
        }

        /// <summary>Clasificación con la conexión/transacción llamante (cálculo dentro de la venta).</summary>
        public static VolumenAgrupado.Clasificacion Clasificacion(SqlConnection cnn, SqlTransaction? tx, int idArticulo)
        {
            // Unlike the other overload, this one does not use or fill _clas, so it reads from the
            // caller's transaction every time.
            var cols = Columnas(cnn, tx);
            // cols.Tipo can only be "Tipo" or empty, since Columnas sets no other value, so it is
            // bracketed without the identifier check that ColumnaSegura applies.
            string tipoSel = string.IsNullOrWhiteSpace(cols.Tipo) ? "CAST(NULL AS NVARCHAR(30))" : $"[{cols.Tipo}]";
            using var cmd = new SqlCommand(
                $"SELECT {ColumnaSegura(cols.Familia)}, {ColumnaSegura(cols.Subfamilia)}, {ColumnaSegura(cols.Categoria)}, {tipoSel} " +
                $"FROM dbo.Articulos WHERE IdArticulo = @id", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            using var dr = cmd.ExecuteReader();
            // An id with no row gets the same all-null classification as an invalid one.
            if (!dr.Read()) return new VolumenAgrupado.Clasificacion(idArticulo, null, null, null, null);
            // Columns 0 to 2 are the family, subfamily and category ids. Column 3 is the Tipo
            // text, kept as a string.
            int? I(int i) => dr.IsDBNull(i) ? (int?)null : Convert.ToInt32(dr.GetValue(i));
            return new VolumenAgrupado.Clasificacion(
                idArticulo, I(0), I(1), I(2), dr.IsDBNull(3) ? null : Convert.ToString(dr.GetValue(3)));
        }

        // ── Resolución de la base de una tabla de reglas ─────────────────────
        /// <summary>
        /// Artículos resueltos de una lista de reglas (Ámbito/Id), leyendo Articulos
        /// del servidor. <paramref name="falloConsulta"/> se pone a true si la consulta
        /// del servidor falló.
        /// </summary>
        public static List<int> ArticulosDe(IEnumerable<VolumenAgrupado.Miembro> reglas, out bool falloConsulta)
        {
            falloConsulta = false;
            var res = new List<int>();
            // A null rule list is treated as empty, and an empty list returns before any
            // connection is opened.
            var lst = (reglas ?? System.Linq.Enumerable.Empty<VolumenAgrupado.Miembro>()).ToList();
            if (lst.Count == 0) return res;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ArticulosDe");
                var cols = Columnas(cnn);

                var preds = new List<string>();
                using var cmd = new SqlCommand { Connection = cnn };
                int pn = 0;
                foreach (var m in lst)
                {
                    // Scope names are trimmed and then matched case-sensitively. Unknown scopes
                    // map to null and add no predicate.
                    string ambito = (m.Ambito ?? "").Trim();
                    string? col = ambito switch
                    {
                        "Familia" => cols.Familia,
                        "Subfamilia" => cols.Subfamilia,
                        "Categoria" => cols.Categoria,
                        "Articulo" => "IdArticulo",
                        _ => null
                    };
                    // Tipo rules match on text and not on an id. For example, " Gorra " becomes a
                    // trimmed, upper-cased comparison with @p0 = "Gorra". The rule is dropped when
                    // the Tipo column or the text is missing.
                    if (ambito == "Tipo")
                    {
                        if (!string.IsNullOrWhiteSpace(cols.Tipo) && !string.IsNullOrWhiteSpace(m.Texto))
                        {
                            preds.Add($"UPPER(LTRIM(RTRIM(a.[{cols.Tipo}]))) = UPPER(LTRIM(RTRIM(@p{pn})))");
                            cmd.Parameters.AddWithValue("@p" + pn, m.Texto.Trim()); pn++;
                        }
                        continue;
                    }
                    // Id rules need a column name that passes EsIdentificador and a positive
                    // IdAmbito. For example, Familia with id 3 adds "a.[col] = @p0" with @p0 = 3.
                    if (!string.IsNullOrWhiteSpace(col) && AgrupadorSql.EsIdentificador(col) && m.IdAmbito is int idA && idA > 0)
                    {
                        // Each rule gets its own numbered parameter, and the predicates are OR-ed,
                        // so an article matching any rule is returned.
                        preds.Add($"a.[{col}] = @p{pn}");
                        cmd.Parameters.AddWithValue("@p" + pn, idA); pn++;
                    }
                }
                if (preds.Count == 0) return res; // reglas sin predicado resoluble
                cmd.CommandText = "SELECT a.IdArticulo FROM dbo.Articulos a WHERE " +
                    string.Join(" OR ", preds);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) if (!dr.IsDBNull(0)) res.Add(Convert.ToInt32(dr.GetValue(0)));
            }
            catch (Exception ex)
            {
                // Ids read before the error are still returned, so callers must check this flag to
                // tell a partial result from a complete one.
                falloConsulta = true;
                AppLogger.Debug("[AgrupadorArticulosRepo.ArticulosDe] " + ex.Message);
            }
            // An article matching several rules appears only once.
            return res.Distinct().ToList();
        }

        /// <summary>Valores DISTINTOS del Tipo capturado en el catálogo (para el combo de Precios).</summary>
        public static List<string> TiposCapturados()
        {
            var lst = new List<string>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("TiposCapturados");
                var cols = Columnas(cnn);
                // Without a Tipo column there is nothing to list, so the result is an empty list.
                if (string.IsNullOrWhiteSpace(cols.Tipo)) return lst;
                using var cmd = new SqlCommand(
                    $"SELECT DISTINCT LTRIM(RTRIM(a.[{cols.Tipo}])) FROM dbo.Articulos a " +
                    $"WHERE LEN(LTRIM(RTRIM(ISNULL(a.[{cols.Tipo}],'')))) > 0 ORDER BY 1", cnn);
                using var dr = cmd.ExecuteReader();
                // The SQL DISTINCT follows the column collation. This set also drops entries that
                // differ only in letter case, keeping the first one in ORDER BY order.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (dr.Read())
                {
                    string t = Convert.ToString(dr.GetValue(0)) ?? "";
                    if (t.Length > 0 && seen.Add(t)) lst.Add(t);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[AgrupadorArticulosRepo.Tipos] " + ex.Message); }
            return lst;
        }

        /// <summary>Id → Nombre por ámbito funcional (Familia/Subfamilia/Categoria) para el texto de regla.</summary>
        public static Dictionary<(string, int), string> Nombres()
        {
            var d = new Dictionary<(string, int), string>();
            var map = new (string Ambito, AgrupacionBusqueda Busq)[]
            {
                ("Familia", AgrupacionBusqueda.Familia),
                ("Subfamilia", AgrupacionBusqueda.Subfamilia),
                ("Categoria", AgrupacionBusqueda.Categoria),
            };
            // Each scope has its own try block, so a failed listing loses only that scope's names.
            foreach (var (ambito, busq) in map)
            {
                try
                {
                    var dt = AgrupacionCatalogoRepo.Listar(busq);
                    foreach (DataRow r in dt.Rows)
                    {
                        int id = Convert.ToInt32(r["Id"]);
                        // Keys combine the scope name with the id, because families, subfamilies
                        // and categories can share numeric ids. A repeated key keeps the last name
                        // read.
                        d[(ambito, id)] = r["Nombre"]?.ToString() ?? string.Empty;
                    }
                }
                catch (Exception ex) { AppLogger.Debug("[AgrupadorArticulosRepo.Nombres] " + ex.Message); }
            }
            return d;
        }

        /// <summary>
        /// A blank or invalid name becomes CAST(NULL AS INT), so the SELECT keeps four columns and
        /// that field reads as null.
        /// </summary>
        internal static string ColumnaSegura(string n) => !string.IsNullOrWhiteSpace(n) && AgrupadorSql.EsIdentificador(n)
            ? "[" + n + "]" : "CAST(NULL AS INT)";
    }
}
