/*
 * Ranks help sections against a free-text question by matching words after both sides are
 * lowercased and stripped of accents. Terminos turns the question into distinct search words. It
 * drops short and filler words and adds manual vocabulary from the colloquial glossary. Buscar
 * scores every section on title, chapter and body hits plus how much of the question it covers,
 * then sorts and trims the list. Analizar turns Buscar's output into a verdict and a user message,
 * so callers never read raw scores.
 */
using System.Globalization;
using System.Text;

namespace IxriZo.Core.Ayuda
{
    /// <summary>
    /// Busca en el índice de ayuda por palabras, no por ideas: guarda todo en minúsculas y sin acentos,
    /// pesa mucho el título de la sección y lo que reparte sobre cuántas palabras de la pregunta acierta.
    /// </summary>
    public static class AyudaBusqueda
    {
        /// <summary>
        /// Weights per matched question term: a whole-word title hit outweighs a title hit by
        /// five-letter root, and both outweigh a chapter hit. PesoFraseTitulo rewards the whole
        /// question appearing inside the title. TopeCuerpo caps the summed body contribution, so a
        /// long section cannot win on repetition alone.
        /// </summary>
        private const int PesoTitulo = 10;
        private const int PesoTituloRaiz = 7;
        private const int PesoCapitulo = 3;
        private const int PesoFraseTitulo = 25;
        private const int TopeCuerpo = 8;

        /// <summary>Por debajo de este puntaje el resultado se marca como débil.</summary>
        public const int UmbralDebil = 12;
        /// <summary>Cobertura mínima de términos antes de confiar en el resultado.</summary>
        private const double CoberturaMinima = 0.34;

        /// <summary>
        /// Checked after Normalizar, so entries are written lowercase and without accents; an
        /// accented entry here could never match.
        /// </summary>
        private static readonly HashSet<string> Vacias = new(StringComparer.Ordinal)
        {
            "a", "al", "algo", "algun", "alguna", "ante", "aqui", "asi", "aun", "cada", "con", "contra",
            "cual", "cuales", "de", "del", "desde", "donde", "dos", "el", "ella", "ellos", "en", "entre",
            "era", "es", "esa", "ese", "eso", "esta", "estan", "este", "esto", "estoy", "hace", "hacer",
            "hay", "la", "las", "le", "les", "lo", "los", "mas", "me", "mi", "mis", "muy", "nos", "o",
            "otra", "otro", "para", "pero", "poder", "por", "porque", "que", "quiero", "se", "sea", "ser",
            "si", "sin", "sobre", "solo", "son", "su", "sus", "tambien", "te", "tengo", "tiene", "todo",
            "todos", "un", "una", "uno", "unos", "y", "ya", "yo"
        };

        // Glosario coloquial: la pregunta llega con las palabras del usuario y el manual usa otras.
        // Cada palabra de la pregunta que esté aquí añade los términos del manual que le corresponden.
        private static readonly Dictionary<string, string[]> Coloquial = new(StringComparer.Ordinal)
        {
            ["fiado"]     = new[] { "credito", "fiar" },        ["fio"]        = new[] { "credito", "fiar" },
            ["fiar"]      = new[] { "credito" },
            ["cajon"]     = new[] { "efectivo", "caja" },
            ["cuadra"]    = new[] { "corte", "arqueo", "diferencia", "esperado" },
            ["cuadrar"]   = new[] { "corte", "arqueo", "diferencia", "esperado" },
            ["descuadre"] = new[] { "corte", "arqueo", "diferencia" },
            ["falta"]     = new[] { "faltante", "diferencia" },  ["faltante"]  = new[] { "diferencia", "arqueo" },
            ["sobra"]     = new[] { "sobrante", "diferencia" },  ["sobrante"]  = new[] { "diferencia", "arqueo" },
            ["cerrar"]    = new[] { "corte", "cierre" },         ["cierro"]    = new[] { "corte", "cierre" },
            ["abrir"]     = new[] { "habilitar", "apertura" },   ["abro"]      = new[] { "habilitar", "apertura" },
            ["sacar"]     = new[] { "retiro" },                  ["saco"]      = new[] { "retiro" },
            ["meter"]     = new[] { "incremento" },
            ["prestamo"]  = new[] { "retiro", "gasto" },       ["deja"]      = new[] { "permiso", "autorizacion", "rol" },
            ["dejo"]      = new[] { "permiso", "autorizacion", "rol" },
            ["puedo"]     = new[] { "permiso", "autorizacion" },
            ["bloquea"] = new[] { "permiso", "autorizacion" }, ["bloqueado"] = new[] { "permiso", "autorizacion" },
            ["contrasena"] = new[] { "usuario", "permiso" },   ["clave"]     = new[] { "usuario", "permiso" },
            ["producto"]  = new[] { "articulo" },                ["productos"] = new[] { "articulo" },
            ["mercancia"] = new[] { "articulo", "inventario", "existencia" },
            ["codigo"]    = new[] { "barras", "clave", "equivalente" },
            ["escanear"]  = new[] { "barras", "lector" },        ["escaneo"]   = new[] { "barras", "lector" },
            ["pistola"]   = new[] { "barras", "lector" },
            ["dar"]       = new[] { "alta" },                    ["capturar"]  = new[] { "alta", "captura" },
            ["registrar"] = new[] { "alta", "captura" },
            ["caro"]      = new[] { "precio" },                  ["barato"]    = new[] { "precio", "descuento" },
            ["rebaja"]    = new[] { "descuento", "oferta" },     ["rebajar"]   = new[] { "descuento", "oferta" },
            ["promocion"] = new[] { "oferta", "promocion" },
            ["mayoreo"]   = new[] { "nivel", "precio" },         ["menudeo"]   = new[] { "nivel", "precio" },
            ["existencia"]= new[] { "inventario", "almacen" },   ["bodega"]    = new[] { "almacen" },
            ["conteo"]    = new[] { "inventario", "fisico" },    ["contar"]    = new[] { "conteo", "fisico" },
            ["caduco"]    = new[] { "caducidad", "merma" },      ["echo"]      = new[] { "merma" },
            ["perdio"]    = new[] { "merma" },                   ["robo"]      = new[] { "merma", "ajuste" },
            ["debe"]      = new[] { "saldo", "credito", "cobranza" },
            ["deben"]     = new[] { "saldo", "credito", "cobranza" },
            ["debo"]      = new[] { "proveedor", "pagar" },
            ["cobrarle"]  = new[] { "cobranza", "abono" },       ["abono"]     = new[] { "cobranza", "pago" },
            ["factura"]   = new[] { "cfdi", "facturar", "timbrar" }, ["facturar"] = new[] { "cfdi", "timbrar" },
            ["timbrar"]   = new[] { "cfdi" },
            ["sat"]       = new[] { "cfdi", "fiscal" },
            ["sello"]     = new[] { "csd", "certificado" },      ["sellos"]    = new[] { "csd", "certificado" },
            ["complemento"] = new[] { "rep", "pago", "ppd" },
            ["ticket"]    = new[] { "nota", "venta", "folio" },  ["nota"]      = new[] { "ticket", "venta" },
            ["reimprimir"]= new[] { "reimpresion", "ticket" },
            ["papel"]     = new[] { "impresion", "impresora", "ticket" },
            ["imprime"]   = new[] { "impresion", "impresora" },
            ["devolver"]  = new[] { "devolucion" },              ["devolvio"]  = new[] { "devolucion" },
            ["devuelvo"] = new[] { "devolucion", "devolver" }, ["devuelve"] = new[] { "devolucion", "devolver" },
            ["devuelven"]= new[] { "devolucion", "devolver" },
            ["regresa"]  = new[] { "devolucion" },             ["regreso"]  = new[] { "devolucion" },
            ["cancelo"]   = new[] { "cancelar", "cancelacion" },
            ["renta"]     = new[] { "gasto" },                   ["luz"]       = new[] { "gasto" },
            ["agua"]      = new[] { "gasto" },                   ["sueldo"]    = new[] { "gasto", "nomina" },
            ["sueldos"]   = new[] { "gasto", "nomina" },         ["flete"]     = new[] { "gasto" },
            ["fletes"]    = new[] { "gasto" },                   ["telefono"]  = new[] { "gasto" },
            ["pague"]     = new[] { "gasto", "pago" },
            ["llego"]     = new[] { "compra", "entrada", "recibir" },
            ["llegaron"]  = new[] { "compra", "entrada", "recibir" },
            ["recibi"]    = new[] { "compra", "entrada" },       ["recibir"]   = new[] { "compra", "entrada" },
            ["surtir"]    = new[] { "compra", "inventario" },    ["surtido"]   = new[] { "compra", "inventario" }
        };

        /// <summary>Estado de la búsqueda, para que la UI no diga "no sé" cuando sí encontró algo débil.</summary>
        public enum Veredicto
        {
            /// <summary>
            /// The top result is not weak.
            /// </summary>
            Encontrado,
            /// <summary>
            /// There are results, but the top one is flagged weak.
            /// </summary>
            Dudoso,
            /// <summary>
            /// The question had terms, yet no section scored above zero.
            /// </summary>
            SinResultados,
            /// <summary>
            /// After dropping short and filler words, nothing was left to search.
            /// </summary>
            PreguntaVacia,
            /// <summary>
            /// The index was null or empty.
            /// </summary>
            SinIndice
        }

        // ---- Búsqueda ------------------------------------------------------------------------

        public static List<ResultadoAyuda> Buscar(IReadOnlyList<SeccionAyuda> indice, string pregunta, int tope = 5)
        {
            // The same empty list comes back for a missing index and for a question without usable
            // terms; Analizar tells them apart by testing both conditions before calling.
            List<ResultadoAyuda> resultados = new List<ResultadoAyuda>();
            if (indice == null || indice.Count == 0) { return resultados; }
            List<string> terminos = Terminos(pregunta);
            if (terminos.Count == 0) { return resultados; }
            // The whole normalized question, filler words included, used only for the
            // phrase-in-title bonus.
            string normalizada = Normalizar(pregunta);

            foreach (SeccionAyuda seccion in indice)
            {
                // Sections are normalized on every call, so their text has the same lowercase,
                // accent-free, single-spaced form as the terms.
                string titulo = Normalizar(seccion.Titulo);
                string capitulo = Normalizar(seccion.Capitulo);
                string cuerpo = Normalizar(seccion.Cuerpo);
                // Si el título es el mismo que el capítulo, el título no suma peso propio: dejaría ganar
                // cualquier consulta que mencione la zona.
                bool encabezado = string.Equals(seccion.Titulo, seccion.Capitulo, StringComparison.Ordinal);
                int puntaje = 0;
                int palabrasEnCuerpo = 0;
                // Qué términos de la pregunta respalda la sección.
                List<string> acertados = new List<string>();

                // A plain substring test, not a whole-word one. The 8-character floor keeps a very
                // short question such as "caja" out of the 25-point bonus.
                if (!encabezado && normalizada.Length >= 8 && titulo.Contains(normalizada, StringComparison.Ordinal))
                {
                    puntaje += PesoFraseTitulo;
                }

                foreach (string termino in terminos)
                {
                    bool hubo = false;
                    // Raíz de cinco letras para alcanzar las variantes de la misma palabra.
                    string raiz = Raiz(termino);
                    // The title counts only when the raw title differs from the chapter. That
                    // comparison uses the unnormalized strings, so a difference in case or accents
                    // alone is enough.
                    if (!encabezado)
                    {
                        // A whole-word title hit gives 10 points. Only when it fails is the root
                        // tried, for 7 points, so one term never collects both. Roots exist only
                        // for terms of six or more letters: "cierre" tries "cierr", which also
                        // reaches "cierres".
                        if (Veces(titulo, termino) > 0) { puntaje += PesoTitulo; hubo = true; }
                        else if (raiz.Length > 0 && VecesPrefijo(titulo, raiz) > 0) { puntaje += PesoTituloRaiz; hubo = true; }
                    }
                    // The chapter adds a flat 3 per term, whether matched as a word or by root,
                    // however often it appears.
                    if (Veces(capitulo, termino) > 0 || (raiz.Length > 0 && VecesPrefijo(capitulo, raiz) > 0)) { puntaje += PesoCapitulo; hubo = true; }
                    int enCuerpo = Veces(cuerpo, termino);
                    // Root hits in the body are counted only when the exact word is absent, so
                    // exact and root occurrences are never added together.
                    if (enCuerpo == 0 && raiz.Length > 0) { enCuerpo = VecesPrefijo(cuerpo, raiz); }
                    if (enCuerpo > 0)
                    {
                        // Each term adds at most 3 body hits, and the summed total is capped again
                        // at TopeCuerpo below.
                        palabrasEnCuerpo += Math.Min(enCuerpo, 3);
                        hubo = true;
                    }
                    // A term counts as supported if it hit title, chapter or body. This list
                    // drives coverage and is returned as Coincidencias.
                    if (hubo) { acertados.Add(termino); }
                }
                puntaje += Math.Min(palabrasEnCuerpo, TopeCuerpo);

                // Every supported term adds at least one point, so a zero score means nothing
                // matched and the section is left out.
                if (puntaje > 0)
                {
                    List<string> distintos = acertados.Distinct(StringComparer.Ordinal).ToList();
                    int unicos = terminos.Distinct(StringComparer.Ordinal).Count();
                    // Example: "como cierro la caja" gives the terms como, cierro, corte, cierre
                    // and caja. Take a section titled "Corte de caja" in chapter "Caja" whose body
                    // has "corte" twice and "caja" five times. It scores 10+10 for the title, 3
                    // for the chapter and 2+3 for the body, so 28. Coverage is 2/5 = 0.4, which
                    // adds 4 for 32, not weak.
                    double cobertura = unicos > 0 ? (double)distintos.Count / unicos : 0;
                    // Al peso bruto se suma la cobertura de la pregunta, hasta 10 puntos.
                    puntaje += (int)Math.Round(10 * cobertura);
                    // A coverage of one term in three (0.333) is below the minimum, so such a
                    // section is weak whatever its score.
                    bool debil = puntaje < UmbralDebil || cobertura < CoberturaMinima;
                    resultados.Add(new ResultadoAyuda { Seccion = seccion, Puntaje = puntaje, Coincidencias = distintos, EsDebil = debil });
                }
            }

            // Equal scores are ordered by file, then by title, ordinally, so ties come back in a
            // stable order. A tope of zero or less still returns up to one result.
            return resultados
                .OrderByDescending(r => r.Puntaje)
                .ThenBy(r => r.Seccion.Archivo, StringComparer.Ordinal)
                .ThenBy(r => r.Seccion.Titulo, StringComparer.Ordinal)
                .Take(Math.Max(1, tope))
                .ToList();
        }

        /// <summary>
        /// Una búsqueda ya resuelta en un veredicto, para que el adaptador no tenga que interpretar el
        /// puntaje. Un respaldo débil no se oculta: viaja marcado como dudoso.
        /// </summary>
        public static (Veredicto Estado, List<ResultadoAyuda> Resultados, string Mensaje) Analizar(IReadOnlyList<SeccionAyuda> indice, string pregunta, int tope = 5)
        {
            // This check runs first, so a missing manual is reported before anything is said about
            // the question.
            if (indice == null || indice.Count == 0)
            {
                return (Veredicto.SinIndice, new List<ResultadoAyuda>(), "No se pudo cargar el manual en esta caja.");
            }
            // Terminos runs here and again inside Buscar; here only the empty case is decided.
            if (Terminos(pregunta).Count == 0)
            {
                return (Veredicto.PreguntaVacia, new List<ResultadoAyuda>(), "Escriba qué necesita hacer, con dos o tres palabras.");
            }
            List<ResultadoAyuda> resultados = Buscar(indice, pregunta, tope);
            if (resultados.Count == 0)
            {
                return (Veredicto.SinResultados, resultados, "No encontré nada del manual sobre eso.");
            }
            // Only the top result decides the verdict. When it is weak, the whole list travels as
            // Dudoso, and lower entries keep their own weak flags. Encontrado carries an empty
            // message.
            if (!resultados[0].EsDebil)
            {
                return (Veredicto.Encontrado, resultados, "");
            }
            return (Veredicto.Dudoso, resultados, "No estoy seguro; esto es lo más parecido que encontré.");
        }

        /// <summary>Términos útiles de la pregunta, ya normalizados y con su ampliación de glosario.</summary>
        public static List<string> Terminos(string pregunta)
        {
            List<string> salida = new List<string>();
            if (string.IsNullOrWhiteSpace(pregunta)) { return salida; }
            foreach (string palabra in Normalizar(pregunta).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The length test runs before the filler lookup. Glossary expansions added below
                // skip both checks.
                if (palabra.Length < 3 || Vacias.Contains(palabra)) { continue; }
                salida.Add(palabra);
                // The lookup uses the normalized word, so "cajón" finds the key "cajon".
                // Expansions are inserted right after the word that triggered them.
                if (Coloquial.TryGetValue(palabra, out string[] extra))
                {
                    foreach (string e in extra) { salida.Add(e); }
                }
            }
            // Distinct keeps each word's first occurrence, so the order follows the question; a
            // word repeated by the glossary appears once.
            return salida.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>Minúsculas, sin acentos, y el resto convertido en separadores de palabra.</summary>
        public static string Normalizar(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            // Lowercasing and then decomposing to FormD splits accented letters into a base letter
            // plus a combining mark, which the loop drops: "Cómo" becomes "como" and "ñ" becomes
            // "n".
            string plana = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(plana.Length);
            bool separador = false;
            foreach (char c in plana)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) { continue; }
                if (char.IsLetterOrDigit(c))
                {
                    // Any run of non-letter, non-digit characters becomes one space. The space is
                    // written only before the next letter or digit and never at the start, so the
                    // result has no leading, trailing or doubled spaces: "¿Cómo  cierro?" gives
                    // "como cierro". This lets Veces and VecesPrefijo treat neighbouring
                    // characters as word boundaries.
                    if (separador && sb.Length > 0) { sb.Append(' '); }
                    separador = false;
                    sb.Append(c);
                }
                else
                {
                    separador = true;
                }
            }
            return sb.ToString();
        }

        /// <summary>Raíz de 5 para palabras largas; para las cortas no hay raíz y se busca la palabra entera.</summary>
        private static string Raiz(string termino) => termino.Length >= 6 ? termino.Substring(0, 5) : "";

        private static int Veces(string textoNorm, string termino)
        {
            // An empty text or term counts as zero occurrences.
            if (textoNorm.Length == 0 || termino.Length == 0) { return 0; }
            int total = 0, desde = 0, i;
            while ((i = textoNorm.IndexOf(termino, desde, StringComparison.Ordinal)) >= 0)
            {
                // Both edges must be the text boundary or a non-letter, non-digit character, so
                // "caja" counts in "la caja" but not in "cajas". The search resumes one character
                // after each hit.
                bool izquierda = i == 0 || !char.IsLetterOrDigit(textoNorm[i - 1]);
                int fin = i + termino.Length;
                bool derecha = fin >= textoNorm.Length || !char.IsLetterOrDigit(textoNorm[fin]);
                if (izquierda && derecha) { total++; }
                desde = i + 1;
            }
            return total;
        }

        /// <summary>Cuenta las palabras que <em>comienzan</em> por la raíz.</summary>
        private static int VecesPrefijo(string textoNorm, string raiz)
        {
            if (textoNorm.Length == 0 || raiz.Length == 0) { return 0; }
            int total = 0, desde = 0, i;
            while ((i = textoNorm.IndexOf(raiz, desde, StringComparison.Ordinal)) >= 0)
            {
                // Only the left edge is checked, so the root "cierr" counts in "cierre" and
                // "cierres" but not inside a longer word that merely contains it.
                if (i == 0 || !char.IsLetterOrDigit(textoNorm[i - 1])) { total++; }
                desde = i + 1;
            }
            return total;
        }
    }
}
