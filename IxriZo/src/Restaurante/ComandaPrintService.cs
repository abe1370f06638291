using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;
using IxriZo.Impresion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Imprime comandas (envíos a cocina) y la cuenta del cliente en impresoras RAW ESC/POS.
    /// </summary>
    public sealed partial class ComandaPrintService
    {
        /// <summary>
        /// ESC/POS control bytes. ESC starts initialize, alignment, bold and code-page commands; GS
        /// starts character-size and paper-cut commands.
        /// </summary>
        private const byte ESC = 27;
        private const byte GS = 29;

        /// <summary>
        /// Quantities and amounts are formatted with the invariant culture, so the decimal point
        /// and thousands separator do not depend on the Windows regional settings of the register.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Columnas («tabla.columna») que ya se sabe que existen en la base.</summary>
        private static readonly HashSet<string> _columnasVistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly string _cs;

        public ComandaPrintService()
        {
            // The connection string is read once, when the service is constructed. Every later
            // Abrir call on this instance uses it, even if the active route changes afterwards.
            _cs = IxriZo.Sincronizacion.ConexionRouter.CadenaActiva();
        }

        // Una columna es estructural y no cambia con el uso, así que preguntarle a la tabla en cada
        // comanda era un viaje de más. Solo se recuerdan los «sí existen»; un «no» pudo conocerse
        // antes de aplicar la actualización.
        private bool ColumnaExisteRuteo(string tabla, string columna)
        {
            // The key is "table.column". The set ignores case, so "Articulos.NotaPreparacion" and
            // "articulos.notapreparacion" count as the same entry.
            string clave = tabla + "." + columna;
            // The lock is released before the query runs, so the database round trip never holds
            // the lock. Two threads may both query the same column, and adding it twice to the set
            // does no harm.
            lock (_columnasVistas) { if (_columnasVistas.Contains(clave)) return true; }

            try
            {
                using (var cnn = Abrir())
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END;", cnn))
                {
                    // COL_LENGTH takes the table name with its schema. The "dbo." prefix is added
                    // here, so callers pass only the bare table name.
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    object o = cmd.ExecuteScalar();
                    // COL_LENGTH returns NULL when the table or the column does not exist. The
                    // CASE turns that into 0 or 1, and the null and DBNull checks keep the
                    // conversion from failing.
                    bool existe = o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
                    // Only a positive answer is cached. A "no" is checked again on the next call,
                    // so a column added later is picked up without restarting.
                    if (existe) lock (_columnasVistas) { _columnasVistas.Add(clave); }
                    return existe;
                }
            }
            catch (Exception ex)
            {
                // On any error the column is reported as missing. Callers then fall back to a
                // constant such as CAST(NULL ...) in place of the column, so the ticket still
                // prints.
                IxriZo.Helpers.AppLogger.Debug("[ComandaPrintService] " + ex.Message);
                return false;
            }
        }

        private Microsoft.Data.SqlClient.SqlConnection Abrir()
        {
            // The connection is returned already open, and the caller owns it and must dispose it.
            // If Open throws, the connection object is lost without being disposed.
            var cnn = new Microsoft.Data.SqlClient.SqlConnection(_cs);
            cnn.Open();
            return cnn;
        }

        /// <summary>Texto a la izquierda y a la derecha en un renglón de <paramref name="w"/> columnas;
        /// si no caben juntos, cada parte se envuelve por su cuenta y la derecha queda alineada a la derecha.</summary>
        internal static string Fila(string l, string r, int w)
        {
            // The one extra column reserves at least one space between the two parts. Example with
            // w=32: "Mesa 5" (6) and "Mesero: Ana" (11) fit on one line with 15 spaces between
            // them.
            if (l.Length + r.Length + 1 > w)
            {
                // When the parts do not fit, the left part is wrapped first and the right part
                // follows on its own lines. Right-part lines shorter than w are padded to end at
                // the right margin.
                return string.Join(Environment.NewLine,
                    Envolver(l, w, "  ").Concat(
                        Envolver(r, w, "  ").Select(x => x.Length < w && l.Length > 0 && r.Length <= w ? x.PadLeft(w) : x)));
            }
            // This is reached only when l.Length + r.Length <= w - 1, so the padding is always at
            // least one space.
            return l + new string(' ', w - l.Length - r.Length) + r;
        }

        /// <summary>Parte el texto en renglones de <paramref name="w"/> columnas por palabras; los renglones
        /// siguientes llevan la sangría y una palabra más larga que el renglón se corta.</summary>
        internal static List<string> Envolver(string s, int w, string sangria = "")
        {
            var salida = new List<string>();
            // An empty string, or a width of zero or less, returns an empty list. Callers that
            // loop over the result then print nothing.
            if (string.IsNullOrEmpty(s) || w <= 0) return salida;
            // Short text is returned unchanged, so leading spaces and double spaces in it are
            // kept. Longer text is split on single spaces.
            if (s.Length <= w)
            {
                salida.Add(s);
                return salida;
            }

            string actual = string.Empty;
            bool primera = true;

            void Cerrar()
            {
                // Closing an empty line adds nothing, so consecutive spaces never produce blank
                // lines.
                if (actual.Length == 0) return;
                salida.Add(actual);
                actual = string.Empty;
                primera = false;
            }

            foreach (string palabra in s.Split(' '))
            {
                // Only lines after the first get the indent. Example with w=7: "uno dos tres"
                // becomes "uno dos" and "  tres".
                string inicio = actual.Length == 0 ? (primera ? string.Empty : sangria) : actual + " ";
                if (inicio.Length + palabra.Length <= w)
                {
                    actual = inicio + palabra;
                    continue;
                }

                // A word that does not fit closes the current line and starts a new one.
                Cerrar();
                string prefijo = primera ? string.Empty : sangria;
                string resto = palabra;
                // A word longer than the available width is cut into pieces of w minus the prefix
                // length. The last piece becomes the start of the next line.
                for (; prefijo.Length + resto.Length > w; prefijo = sangria)
                {
                    int cabe = w - prefijo.Length;
                    // If the indent alone fills or exceeds the width, cutting stops. The rest of
                    // the word is then kept in one line that runs past w, rather than looping
                    // forever.
                    if (cabe <= 0) break;
                    salida.Add(prefijo + resto.Substring(0, cabe));
                    resto = resto.Substring(cabe);
                    primera = false;
                }
                actual = prefijo + resto;
            }
            Cerrar();
            return salida;
        }

        private static string RotuloFolioMesero(int idComanda, string mesero)
        {
            try
            {
                // With the REST_FOLIO_MESERO option off, the label is empty, and callers leave its
                // line out.
                if (!OpcionesRestauranteConfig.Casilla("REST_FOLIO_MESERO")) return "";
                return FolioMesero.Rotulo(new ComandaService().ObtenerFolioMesero(idComanda), mesero);
            }
            catch (Exception ex)
            {
                // Any error while reading the waiter's folio leaves the ticket without that label
                // instead of stopping the print.
                IxriZo.Helpers.AppLogger.Debug("[ComandaPrintService] folio del mesero: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Lee una opción booleana de la configuración: «TRUE» o «1» es sí; cualquier otro valor,
        /// o un error al leerla, es no.
        /// </summary>
        private static bool OpcionCuenta(string clave)
        {
            try
            {
                string valor = (new IxriZo.Configuracion.ConfigService().Get(clave) ?? "").Trim();
                // Only "TRUE" (in any case) and "1" count as on. "yes", "on" and an empty value
                // count as off.
                return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || valor == "1";
            }
            catch
            {
                return false;
            }
        }

        // Nombres de parámetro para una lista IN (@det0,@det1,...), para no pegar valores en el SQL.
        private static string NombresIn(string prefijo, int cuantos) =>
            string.Join(",", Enumerable.Range(0, cuantos).Select(i => "@" + prefijo + i));

        /// <summary>
        /// The prefix and the order of the values must match the NombresIn call that built the SQL.
        /// The i-th value is bound to "@" + prefix + i.
        /// </summary>
        private static void ValoresIn(SqlCommand cmd, string prefijo, IEnumerable<int> ids)
        {
            int i = 0;
            foreach (int id in ids)
                cmd.Parameters.AddWithValue("@" + prefijo + i++, id);
        }

        /// <summary>
        /// Maps DBNull to null. Any other value goes through Convert.ToInt32.
        /// </summary>
        private static int? EnteroNulo(object valor) =>
            valor == DBNull.Value ? (int?)null : Convert.ToInt32(valor);
    }
}
