/*
 * Builds a sorted map from each form name seeded into the custom-views table to the first file and
 * line that seeds it, by scanning setup and migration sources as plain text with regular
 * expressions. Formularios first collects literals from INSERT tuples and from SET
 * formulario_consulta assignments. It then follows INSERTs that take a parameter back through the
 * enclosing method, its callers and the fields they name. It drops every name that a deactivation
 * or DELETE mentions last, so a removal wins over any seeding found earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxriZo.Tests.App
{
    /// <summary>
    /// Los valores de <c>formulario_consulta</c> que el código de IxriZo siembra en dbo.VistasPersonalizadas
    /// (DatabaseSetup*.cs y Configuracion/Migrations*.cs), leídos del texto fuente: el literal en la
    /// posición de la columna de cada INSERT (sin los que entran con activo 0), el de cada
    /// <c>SET formulario_consulta = N'…'</c>, y, donde el INSERT lo toma de un parámetro, las cadenas C#
    /// con forma de formulario de ese método, de los que lo llaman y de los campos que nombran. Quedan
    /// fuera los que un UPDATE … SET activo = 0 o un DELETE nombran en su condición.
    /// </summary>
    internal static class MenuSembrado
    {
        /// <summary>
        /// A seeded value is either a possibly dotted identifier containing "Frm" or an ACCION:
        /// key.
        /// </summary>
        private const string Forma = @"(?:[A-Za-z]\w*\.)*\w*Frm\w*|ACCION:\w+";
        private static readonly Regex Insert = new(@"INSERT\s+(?:INTO\s+)?(?:dbo\.)?VistasPersonalizadas\s*\(", RegexOptions.IgnoreCase);
        /// <summary>
        /// Repeated quotes are allowed because the SQL sits inside C# strings, where a quote may be
        /// doubled. The second alternative accepts an interpolated {"..."} holding the name.
        /// </summary>
        private static readonly Regex Literal = new(@"^\s*N?'+(" + Forma + @")'+\s*$|^\s*N?'+\{""(" + Forma + @")""\}'+\s*$");
        /// <summary>
        /// A value starting with @ or {, optionally after N and quotes, is treated as a parameter
        /// rather than a literal.
        /// </summary>
        private static readonly Regex Parametro = new(@"^(N?'*)?[@{]");
        private static readonly Regex Set = new(@"formulario_consulta\s*=\s*N?'+(" + Forma + ")'", RegexOptions.IgnoreCase);
        /// <summary>
        /// Used to find the nearest keyword before a match, so an assignment is taken only when it
        /// belongs to a SET clause.
        /// </summary>
        private static readonly Regex Clave = new(@"\b(SET|WHERE|AND|OR|WHEN|ON|IF|EXISTS|SELECT)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// The body of each method is taken as the text from this header to the next header, so the
        /// spans are approximate but never overlap.
        /// </summary>
        private static readonly Regex Metodo = new(@"^[ \t]*(?:(?:internal|private|public|protected|static|async)\s+)+(?:[\w<>\[\],?. ()]+?\s+)?(\w+)\s*\(", RegexOptions.Multiline);
        private static readonly Regex Campo = new(@"^[ \t]*(?:internal|private|public)\s+(?:static\s+readonly|const)\s+[^=;]+?\s(\w+)\s*=", RegexOptions.Multiline);
        /// <summary>
        /// The lookbehind skips quote characters that are escaped or doubled inside another string.
        /// </summary>
        private static readonly Regex CadenaCs = new(@"(?<![\\""])""(" + Forma + @")""");
        /// <summary>
        /// The condition text is capped at 600 characters and ends at a semicolon, a closing C#
        /// quote or the end of the text.
        /// </summary>
        private static readonly Regex Baja = new(@"(SET\s+(?:\w+\.)?activo\s*=\s*0|DELETE\s+(?:\w+\s+)?FROM\s+(?:dbo\.)?VistasPersonalizadas)(.{0,600}?)(;|""|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>Cada valor sembrado y activo, con el primer lugar (archivo:línea) que lo siembra.</summary>
        public static SortedDictionary<string, string> Formularios()
        {
            // Walks up from the test assembly's folder until a folder holding IxriZo/src is found.
            string raiz = Path.GetDirectoryName(typeof(MenuSembrado).Assembly.Location);
            while (!Directory.Exists(Path.Combine(raiz, "IxriZo", "src"))) raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
            string src = Path.Combine(raiz, "IxriZo", "src");
            // The ordinal sort keeps "first place" stable. Keys are paths relative to src, and
            // texts are stored with comments already stripped.
            var textos = Directory.GetFiles(src, "DatabaseSetup*.cs").Concat(Directory.GetFiles(Path.Combine(src, "Configuracion"), "Migrations*.cs"))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToDictionary(f => f.Substring(src.Length + 1), f => SinComentarios(File.ReadAllText(f)));

            var sembrados = new SortedDictionary<string, string>(StringComparer.Ordinal);
            void Anotar(string valor, string archivo, string texto, int pos)
            {
                // Only the first sighting is kept. The line number counts newlines before pos in
                // the stripped text, which still matches the file because comment lines are
                // blanked rather than removed.
                if (!sembrados.ContainsKey(valor)) sembrados[valor] = archivo + ":" + (texto.Take(pos).Count(c => c == '\n') + 1);
            }

            var metodos = textos.SelectMany(t =>
            {
                var ms = Metodo.Matches(t.Value).Cast<Match>().ToList();
                // Each header's span ends where the next header starts, or at the end of the file.
                return ms.Select((m, i) => (Nombre: m.Groups[1].Value, Archivo: t.Key, Inicio: m.Index, Fin: i + 1 < ms.Count ? ms[i + 1].Index : t.Value.Length));
            }).ToList();
            string Cuerpo((string Nombre, string Archivo, int Inicio, int Fin) m) => textos[m.Archivo].Substring(m.Inicio, m.Fin - m.Inicio);

            // INSERT … (columnas) VALUES (…)[, (…)] | SELECT …
            var conParametro = new HashSet<string>();
            foreach (var t in textos)
                foreach (Match m in Insert.Matches(t.Value))
                {
                    // After this call, fin points at the ')' that closes the column list.
                    var columnas = Partes(t.Value, m.Index + m.Length, out int fin).Select(c => c.Trim().ToLowerInvariant()).ToList();
                    // A tuple lacks an activo value when ka is -1, and then it is never filtered
                    // out.
                    int k = columnas.IndexOf("formulario_consulta"), ka = columnas.IndexOf("activo");
                    if (k < 0) continue;
                    var resto = Regex.Match(t.Value.Substring(fin + 1), @"^\s*(VALUES|SELECT)\s*", RegexOptions.IgnoreCase);
                    if (!resto.Success) continue;
                    int pos = fin + 1 + resto.Length;
                    var tuplas = new List<List<string>>();
                    // A SELECT supplies a single row, read up to the first unmatched closing
                    // parenthesis.
                    if (resto.Groups[1].Value.Equals("SELECT", StringComparison.OrdinalIgnoreCase)) tuplas.Add(Partes(t.Value, pos, out _));
                    else
                        while (pos < t.Value.Length && t.Value[pos] == '(')
                        {
                            tuplas.Add(Partes(t.Value, pos + 1, out int cierre));
                            // VALUES (...), (...) is read tuple by tuple; the loop stops at the
                            // first tuple not followed by a comma.
                            var coma = Regex.Match(t.Value.Substring(cierre + 1), @"^\s*,\s*");
                            if (!coma.Success) break;
                            pos = cierre + 1 + coma.Length;
                        }
                    // Tuples too short to reach the column are skipped, as are rows whose activo
                    // value is exactly "0".
                    foreach (var valores in tuplas.Where(v => k < v.Count && !(ka >= 0 && ka < v.Count && v[ka].Trim() == "0")))
                    {
                        // Group 1 holds the plain quoted form and group 2 the interpolated form.
                        var lit = Literal.Match(valores[k]);
                        if (lit.Success) Anotar(lit.Groups[1].Success ? lit.Groups[1].Value : lit.Groups[2].Value, t.Key, t.Value, m.Index);
                        else if (Parametro.IsMatch(valores[k].Trim())
                                 && metodos.FirstOrDefault(x => x.Archivo == t.Key && x.Inicio <= m.Index && m.Index < x.Fin).Nombre is string dueno)
                            conParametro.Add(dueno);
                    }
                }

            // UPDATE … SET formulario_consulta = N'…'
            foreach (var t in textos)
                foreach (Match m in Set.Matches(t.Value))
                {
                    // Looks back at most 400 characters. For example, "SET x = 1 WHERE
                    // formulario_consulta = N'FrmA'" ends in WHERE and is ignored.
                    var claves = Clave.Matches(t.Value.Substring(Math.Max(0, m.Index - 400), Math.Min(400, m.Index)));
                    if (claves.Count > 0 && claves[claves.Count - 1].Value.Equals("SET", StringComparison.OrdinalIgnoreCase))
                        Anotar(m.Groups[1].Value, t.Key, t.Value, m.Index);
                }

            // El INSERT con parámetro: las cadenas C# de su método, de quienes lo llaman (y de quienes llaman a estos) y de los campos que nombran.
            var fuentes = new HashSet<string>(conParametro);
            // Widens the set of methods to their callers, round by round, until a round adds
            // nothing. Because methods are matched by name, overloads are merged.
            for (var nuevos = conParametro.ToList(); nuevos.Count > 0;)
            {
                var llamados = nuevos;
                nuevos = metodos.Where(x => !fuentes.Contains(x.Nombre) && llamados.Any(n => Regex.IsMatch(Cuerpo(x), @"\b" + n + @"\s*\(")))
                    .Select(x => x.Nombre).Distinct().ToList();
                fuentes.UnionWith(nuevos);
            }
            var campos = new Dictionary<string, (string Archivo, int Inicio, string Texto)>();
            foreach (var t in textos)
                foreach (Match m in Campo.Matches(t.Value))
                {
                    // Scans to the first ';' outside brackets, so array and collection
                    // initializers are captured whole.
                    int j = m.Index + m.Length, nivel = 0;
                    for (; j < t.Value.Length && !(t.Value[j] == ';' && nivel <= 0); j++)
                        nivel += "([{".IndexOf(t.Value[j]) >= 0 ? 1 : ")]}".IndexOf(t.Value[j]) >= 0 ? -1 : 0;
                    campos[m.Groups[1].Value] = (t.Key, m.Index, t.Value.Substring(m.Index, j - m.Index));
                }
            foreach (var x in metodos.Where(x => fuentes.Contains(x.Nombre)))
            {
                string cuerpo = Cuerpo(x);
                foreach (Match m in CadenaCs.Matches(cuerpo)) Anotar(m.Groups[1].Value, x.Archivo, textos[x.Archivo], x.Inicio + m.Index);
                // Capitalised identifiers in a source method's body are looked up as fields, and
                // the form-shaped strings in those fields' initializers are recorded too.
                foreach (var nombre in Regex.Matches(cuerpo, @"\b[A-Z]\w+\b").Cast<Match>().Select(m => m.Value).Distinct().Where(campos.ContainsKey))
                    foreach (Match m in CadenaCs.Matches(campos[nombre].Texto))
                        Anotar(m.Groups[1].Value, campos[nombre].Archivo, textos[campos[nombre].Archivo], campos[nombre].Inicio + m.Index);
            }

            // Los que una baja (SET activo = 0 o DELETE) nombra en su condición.
            foreach (var t in textos)
                foreach (Match m in Baja.Matches(t.Value))
                    foreach (Match f in Regex.Matches(m.Groups[2].Value, @"'(?:%\.)?(" + Forma + ")'"))
                        sembrados.Remove(f.Groups[1].Value);
            // The optional "%." prefix also catches LIKE patterns in the removal conditions.
            return sembrados;
        }

        /// <summary>Sin las líneas de comentario de C# ni los comentarios «--» de SQL.</summary>
        private static string SinComentarios(string texto) => string.Join("\n", texto.Replace("\r", string.Empty).Split('\n')
            .Select(l => l.TrimStart().StartsWith("//") ? string.Empty : Regex.Replace(l, @"(^|\s)--.*$", "$1")));

        /// <summary>Las partes separadas por coma desde <paramref name="inicio"/> hasta el paréntesis que cierra, respetando comillas y paréntesis.</summary>
        private static List<string> Partes(string s, int inicio, out int fin)
        {
            var partes = new List<string>();
            var actual = new System.Text.StringBuilder();
            bool comilla = false;
            int nivel = 0;
            // A quote toggles the in-string state, so a doubled quote leaves it unchanged. Braces
            // nest like parentheses, so commas inside interpolations do not split. For example,
            // "a, 'x,y', f(b,c))" gives three parts and fin stops at the final ')'.
            for (fin = inicio; fin < s.Length; fin++)
            {
                char c = s[fin];
                if (c == '\'') comilla = !comilla;
                else if (!comilla && (c == '(' || c == '{')) nivel++;
                else if (!comilla && (c == ')' || c == '}') && nivel-- == 0) break;
                else if (!comilla && c == ',' && nivel == 0) { partes.Add(actual.ToString()); actual.Clear(); continue; }
                actual.Append(c);
            }
            // The text after the last comma is always added, so empty input still gives one empty
            // part.
            partes.Add(actual.ToString());
            return partes;
        }
    }
}
