/*
 * Resolves a typed code to an article id and supplies schema-tolerant helpers for reading tables
 * whose column names can vary. BuscarArticuloPorCodigo picks the id, key and barcode columns from
 * the column map _colsArticulos and queries Articulos, then falls back to three equivalence tables
 * in a fixed order. Each fallback table is first checked with TablaExiste and its columns are
 * loaded with CargarColumnas. Those helpers, and ObtenerIdentityColumna, run either inside the
 * caller's transaction or on a connection of their own. The DataRow readers choose a column by
 * exact name, then by substring, and turn DBNull into defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        // ---------------------------
        // B√öSQUEDAS (controlador de c√≥digos)
        // ---------------------------

        // Busca por clave o codigo de barras; si no lo encuentra, busca en equivalencias
        private int? BuscarArticuloPorCodigo(string valor)
        {
            // Blank input returns null before any connection is opened. The column side is trimmed
            // with LTRIM/RTRIM, but valor is passed exactly as given.
            if (string.IsNullOrWhiteSpace(valor)) return null;

            // Col returns the first candidate found in _colsArticulos, ignoring case, and returns
            // the key's own spelling. It gives null when no candidate matches.
            string colId = Col(_colsArticulos, "IdArticulo", "id_articulo", "id");
            string colClave = Col(_colsArticulos, "Clave", "clave", "Codigo", "codigo");
            string colBarras = Col(_colsArticulos, "CodigoBarras", "codigo_barras", "CodBarra", "cod_barra", "CodigoDeBarras");

            // Without an id column there is nothing to return, so the equivalence tables are not
            // searched either.
            if (string.IsNullOrWhiteSpace(colId)) return null;

            // This connection is passed on to BuscarArticuloEnEquivalencias, so it stays open
            // through the whole fallback chain.
            using (var cnn = SqlConnectionFactory.OpenNew("BuscarArticuloPorCodigo", @"C:\ixrizo-inst\IxriZo\Articulos\AltaRapidaArticuloFrm.cs"))
            {
                var condiciones = new List<string>();
                // Each discovered column adds one condition, and both conditions compare against
                // the same @valor parameter. With Clave and CodigoBarras present, the WHERE clause
                // becomes "LTRIM(RTRIM([Clave])) = @valor OR LTRIM(RTRIM([CodigoBarras])) =
                // @valor".
                if (!string.IsNullOrWhiteSpace(colClave))
                    condiciones.Add($"LTRIM(RTRIM([{colClave}])) = @valor");
                if (!string.IsNullOrWhiteSpace(colBarras))
                    condiciones.Add($"LTRIM(RTRIM([{colBarras}])) = @valor");

                // If neither a key nor a barcode column exists, the direct query is skipped and
                // only the equivalence tables are searched.
                if (condiciones.Count > 0)
                {
                    // Column names come from the discovered schema and are bracketed, while the
                    // searched value travels as a parameter. TOP 1 has no ORDER BY, so when
                    // several rows match, which id comes back is not fixed.
                    string sql = $"SELECT TOP 1 [{colId}] FROM Articulos WHERE {string.Join(" OR ", condiciones)}";

                    using (var cmd = new SqlCommand(sql, cnn))
                    {
                        cmd.Parameters.AddWithValue("@valor", valor);
                        object res = cmd.ExecuteScalar();
                        // A null or DBNull scalar means no row matched. A returned id must be
                        // convertible by Convert.ToInt32.
                        if (res != null && res != DBNull.Value) return Convert.ToInt32(res);
                    }
                }

                // Reached when the direct query found nothing or could not be built.
                return BuscarArticuloEnEquivalencias(cnn, valor);
            }
        }

        /// <summary>
        /// Tries three tables in a fixed order and returns the first hit. A step is skipped when
        /// its table is absent or usable columns are not found. TablaExiste and CargarColumnas are
        /// called without a transaction here, so they open their own connections rather than using
        /// cnn.
        /// </summary>
        private int? BuscarArticuloEnEquivalencias(SqlConnection cnn, string valor)
        {
            // 1) Esquema real actual: ArticulosCodigosEquivalentes
            if (TablaExiste("ArticulosCodigosEquivalentes", null))
            {
                // Column names are fixed for this table. A NULL in Activo counts as active through
                // ISNULL(Activo,1).
                const string sqlEquivActual = @"
SELECT TOP 1 IdArticulo
FROM ArticulosCodigosEquivalentes
WHERE LTRIM(RTRIM(CodigoEquivalente)) = @valor
  AND ISNULL(Activo,1) = 1;";

                using (var cmd = new SqlCommand(sqlEquivActual, cnn))
                {
                    cmd.Parameters.AddWithValue("@valor", valor);
                    object res = cmd.ExecuteScalar();
                    if (res != null && res != DBNull.Value)
                        return Convert.ToInt32(res);
                }
            }

            // 2) Compatibilidad legacy: ArticulosEquivalentes
            if (TablaExiste("ArticulosEquivalentes", null))
            {
                // The map ignores case so that the later Col and ColContiene lookups match
                // regardless of casing. CargarColumnas clears the map before filling it.
                var equivColsLegacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                CargarColumnas("ArticulosEquivalentes", equivColsLegacy, null);

                // When none of the exact names exists, the first key containing "articulo" but not
                // "equival" is used. For example, "ArticuloRef" qualifies while
                // "ArticuloEquivalente" is excluded.
                string colArtLegacy = Col(equivColsLegacy, "IdArticulo", "id_articulo", "ArticuloId", "articulo_id")
                                     ?? equivColsLegacy.Keys.FirstOrDefault(c => c.IndexOf("articulo", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                                                              c.IndexOf("equival", StringComparison.OrdinalIgnoreCase) < 0);

                // Exact names are tried in the listed order. After that comes the first column
                // containing "equival", then "codigo", then "clave".
                string colValLegacy = Col(equivColsLegacy, "CodigoEquivalente", "codigo_equivalente", "Codigo", "codigo", "Equivalente", "equivalente", "CodigoBarras", "codigo_barras", "Clave", "clave")
                                       ?? ColContiene(equivColsLegacy, "equival")
                                       ?? ColContiene(equivColsLegacy, "codigo")
                                       ?? ColContiene(equivColsLegacy, "clave");

                // A chosen value column whose name contains "id" is dropped. For example,
                // "IdEquivalente", found through "equival", would be an identifier rather than a
                // code; dropping it disables this step.
                if (!string.IsNullOrWhiteSpace(colValLegacy) &&
                    colValLegacy.IndexOf("id", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    colValLegacy = null;
                }

                // Both an article column and a value column are needed; otherwise the search moves
                // on to the Equivalentes table.
                if (!string.IsNullOrWhiteSpace(colArtLegacy) && !string.IsNullOrWhiteSpace(colValLegacy))
                {
                    string sqlEquivLegacy = $@"
SELECT TOP 1 [{colArtLegacy}]
FROM ArticulosEquivalentes
WHERE LTRIM(RTRIM([{colValLegacy}])) = @valor;";

                    using (var cmd = new SqlCommand(sqlEquivLegacy, cnn))
                    {
                        cmd.Parameters.AddWithValue("@valor", valor);
                        object res = cmd.ExecuteScalar();
                        if (res != null && res != DBNull.Value)
                            return Convert.ToInt32(res);
                    }
                }
            }

            // 3) Compatibilidad extra: Equivalentes
            if (TablaExiste("Equivalentes", null))
            {
                var equivCols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                CargarColumnas("Equivalentes", equivCols, null);

                // Only exact names are accepted here, with no substring fallback and no "id"
                // filter.
                string colArt = Col(equivCols, "IdArticulo", "id_articulo", "ArticuloId", "articulo_id");
                string colVal = Col(equivCols, "Codigo", "codigo", "Equivalente", "equivalente", "CodigoBarras", "codigo_barras", "Clave", "clave");

                if (!string.IsNullOrWhiteSpace(colArt) && !string.IsNullOrWhiteSpace(colVal))
                {
                    string sqlEquiv = $@"
SELECT TOP 1 [{colArt}]
FROM Equivalentes
WHERE LTRIM(RTRIM([{colVal}])) = @valor;";

                    using (var cmd = new SqlCommand(sqlEquiv, cnn))
                    {
                        cmd.Parameters.AddWithValue("@valor", valor);
                        object res = cmd.ExecuteScalar();
                        if (res != null && res != DBNull.Value)
                            return Convert.ToInt32(res);
                    }
                }
            }

            // null means the code matched nothing in any of the tables that were checked.
            return null;
        }

        // ---------------------------
        // UI helpers
        // ---------------------------
        private void ActualizarEstadosCamposAuxiliares()
        {
            // Each label is enabled together with its editor, following the checkbox for the
            // auxiliary unit and the checkbox for tara.
            bool usaUnidadAux = chkManejaUnidadAuxiliar.Checked;
            this.lblUnidadAuxiliar.Enabled = usaUnidadAux;
            this.lkpUnidadAuxiliar.Enabled = usaUnidadAux;

            bool usaTara = chkManejaTara.Checked;
            this.lblTaraDefault.Enabled = usaTara;
            this.txtTaraDefault.Enabled = usaTara;
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Cancel is set before Close, but OnFormClosing can still turn it into OK when
            // ArticuloId is positive.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // When closing is not cancelled and the result is not already OK, an ArticuloId
            // greater than zero forces OK. The caller therefore sees success even after Cancel or
            // closing the window.
            if (!e.Cancel && DialogResult != DialogResult.OK)
            {
                if (ArticuloId > 0)
                    DialogResult = DialogResult.OK;
            }

            base.OnFormClosing(e);
        }

        private static string EncontrarColumna(DataTable dt, params string[] candidates)
        {
            // The cast selects the IEnumerable overload; without it, the call would bind back to
            // this params overload and recurse.
            return EncontrarColumna(dt, (IEnumerable<string>)candidates);
        }

        private static string EncontrarColumna(DataTable dt, IEnumerable<string> candidates)
        {
            // Column names are copied once so that both passes scan the same list.
            var cols = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

            // First pass: exact matches, ignoring case, with candidate order taking priority over
            // column order.
            foreach (var candidate in candidates)
            {
                var exact = cols.FirstOrDefault(c => string.Equals(c, candidate, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(exact))
                    return exact;
            }

            // The second pass runs only when no exact match was found, and takes the first column
            // containing any candidate. With candidate "Precio" and columns "Id" and
            // "PrecioVenta", the result is "PrecioVenta".
            foreach (var candidate in candidates)
            {
                var contains = cols.FirstOrDefault(c => c.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!string.IsNullOrWhiteSpace(contains))
                    return contains;
            }

            return null;
        }

        /// <summary>
        /// Runs each query in turn on a fresh connection. The first one that executes returns its
        /// table, even if the table has no rows. A failure is logged at debug level and the next
        /// query is tried; if every query fails, the result is an empty DataTable with no columns.
        /// </summary>
        private DataTable ConsultarConFallback(params string[] consultas)
        {
            foreach (var sql in consultas)
            {
                try
                {
                    using (var cnn = SqlConnectionFactory.OpenNew("ConsultarConFallback", @"C:\ixrizo-inst\IxriZo\Articulos\AltaRapidaArticuloFrm.cs"))
                    using (var cmd = new SqlCommand(sql, cnn))
                    {
                        var dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);
                        return dt;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[AltaRapidaArticuloFrm] {ex.Message}");
                }
            }

            return new DataTable();
        }

        private void CargarColumnas(string tabla, Dictionary<string, string> target, SqlTransaction trx = null)
        {
            // The map is cleared first, so an absent table leaves it empty rather than holding
            // stale names.
            target.Clear();

            if (!TablaExiste(tabla, trx))
                return;

            // Inside a transaction, the command must use the transaction's connection and carry
            // the transaction itself, which is why both are passed.
            if (trx != null)
            {
                using (var cmd = new SqlCommand(@"
SELECT name
FROM sys.columns
WHERE object_id = OBJECT_ID(@tabla)", trx.Connection, trx))
                {
                    // The name is qualified with dbo, so OBJECT_ID finds only tables in that
                    // schema. Any other name yields no rows.
                    cmd.Parameters.AddWithValue("@tabla", $"dbo.{tabla}");
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string col = dr.GetString(0);
                            // Key and value are both the column name. The caller's comparer
                            // decides whether later lookups ignore case.
                            target[col] = col;
                        }
                    }
                }

                return;
            }

            // Without a transaction, a separate connection is opened and disposed for this read
            // alone.
            using (var cnn = SqlConnectionFactory.OpenNew("CargarColumnas", @"C:\ixrizo-inst\IxriZo\Articulos\AltaRapidaArticuloFrm.cs"))
            using (var cmd = new SqlCommand(@"
SELECT name
FROM sys.columns
WHERE object_id = OBJECT_ID(@tabla)", cnn))
            {
                cmd.Parameters.AddWithValue("@tabla", $"dbo.{tabla}");
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string col = dr.GetString(0);
                        target[col] = col;
                    }
                }
            }
        }

        private bool TablaExiste(string tabla, SqlTransaction trx = null)
        {
            // Returns 1 or 0. The 'U' type limits the check to user tables, so a view with the
            // same name counts as missing.
            string sql = @"SELECT CASE WHEN OBJECT_ID(@tabla, 'U') IS NULL THEN 0 ELSE 1 END";

            if (trx != null)
            {
                using (var cmd = new SqlCommand(sql, trx.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@tabla", $"dbo.{tabla}");
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }
            }

            using (var cnn = SqlConnectionFactory.OpenNew("TablaExiste", @"C:\ixrizo-inst\IxriZo\Articulos\AltaRapidaArticuloFrm.cs"))
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.Parameters.AddWithValue("@tabla", $"dbo.{tabla}");
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// Only exact, case-insensitive matches count, and candidate order wins over dictionary
        /// order. Unlike EncontrarColumna, there is no substring fallback.
        /// </summary>
        private static string Col(Dictionary<string, string> columns, params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                var exact = columns.Keys.FirstOrDefault(k => string.Equals(k, candidate, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(exact))
                    return exact;
            }

            return null;
        }

        /// <summary>
        /// Returns the first key in enumeration order whose name contains the fragment, ignoring
        /// case.
        /// </summary>
        private static string ColContiene(Dictionary<string, string> columns, string fragmento)
        {
            if (string.IsNullOrWhiteSpace(fragmento)) return null;

            return columns.Keys.FirstOrDefault(k =>
                k.IndexOf(fragmento, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Writes only when one of the candidate columns exists, keyed by the real column name. A
        /// null value is stored as DBNull.Value.
        /// </summary>
        private static void SetIfExists(Dictionary<string, object> target,
                                        Dictionary<string, string> columns,
                                        string[] candidates,
                                        object value)
        {
            string col = Col(columns, candidates);
            if (!string.IsNullOrWhiteSpace(col))
                target[col] = value ?? DBNull.Value;
        }

        /// <summary>
        /// Matches the bare table name in sys.objects without a schema, and takes the first row if
        /// several objects share the name. Unlike the other helpers, trx must not be null.
        /// </summary>
        private string ObtenerIdentityColumna(string tabla, SqlTransaction trx)
        {
            const string sql = @"
SELECT c.name
FROM sys.identity_columns c
INNER JOIN sys.objects o ON o.object_id = c.object_id
WHERE o.name = @tabla;";

            using (var cmd = new SqlCommand(sql, trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@tabla", tabla);
                object res = cmd.ExecuteScalar();
                return res == null || res == DBNull.Value ? null : res.ToString();
            }
        }

        /// <summary>
        /// The column is chosen by EncontrarColumna, so substring matches count here as well.
        /// DBNull becomes null.
        /// </summary>
        private static object GetValue(DataRow row, params string[] candidates)
        {
            string col = EncontrarColumna(row.Table, candidates);
            if (string.IsNullOrWhiteSpace(col)) return null;

            object value = row[col];
            return value == DBNull.Value ? null : value;
        }

        private static string GetString(DataRow row, params string[] candidates)
        {
            var value = GetValue(row, candidates);
            // A missing column or DBNull gives an empty string, never null.
            return value?.ToString() ?? string.Empty;
        }

        private static decimal GetDecimal(DataRow row, decimal defaultValue, params string[] candidates)
        {
            var value = GetValue(row, candidates);
            if (value == null) return defaultValue;
            // The value is parsed from its ToString text with decimal.TryParse. Text that does not
            // parse returns defaultValue, just as a missing column does.
            if (!decimal.TryParse(value.ToString(), out var d)) return defaultValue;
            return d;
        }

        /// <summary>
        /// Takes up to four candidates; c3 and c4 are ignored when blank.
        /// </summary>
        private static bool GetBool(DataRow row, string c1, string c2, string c3 = null, string c4 = null, bool defaultValue = false)
        {
            var candidates = new List<string> { c1, c2 };
            if (!string.IsNullOrWhiteSpace(c3)) candidates.Add(c3);
            if (!string.IsNullOrWhiteSpace(c4)) candidates.Add(c4);

            var value = GetValue(row, candidates.ToArray());
            if (value == null) return defaultValue;

            // Tried in order: a real bool, then "true"/"false" text, then an integer where nonzero
            // means true. So 1 gives true, "0" gives false, and "si" gives defaultValue.
            if (value is bool b) return b;
            if (bool.TryParse(value.ToString(), out var parsedBool)) return parsedBool;
            if (int.TryParse(value.ToString(), out var parsedInt)) return parsedInt != 0;
            return defaultValue;
        }

        /// <summary>
        /// Normalizes the value to a two-digit code from a fixed set. The value is trimmed and read
        /// as an integer, so 3 or " 03 " both give "03", while 5, 9 or non-numeric text give null.
        /// </summary>
        private static string ObtenerObjetoImpuestoNormalizado(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            string raw = (value.ToString() ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            if (int.TryParse(raw, out int n))
            {
                switch (n)
                {
                    case 1: return "01";
                    case 2: return "02";
                    case 3: return "03";
                    case 4: return "04";
                    case 6: return "06";
                    case 7: return "07";
                    case 8: return "08";
                }
            }

            if (string.Equals(raw, "01", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "02", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "03", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "04", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "06", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "07", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "08", StringComparison.OrdinalIgnoreCase))
            {
                return raw;
            }

            return null;
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit dispose, and the base form is
            // always disposed afterwards.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
