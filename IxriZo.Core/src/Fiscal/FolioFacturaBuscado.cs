using System.Text;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Entiende identificaciones de una <b>factura</b> que busca el operador: el folio tal cual
/// figura en el CFDI («A 846», «A846»), solo el folio («846»), su folio fiscal (UUID) o
/// «la factura 846».
///
/// Aquí se reacomoda lo que escribio el operador en la forma en que se puede buscar, y se dice
/// por qué no se puede buscar con lo que se escribio.
/// </summary>
public static class FolioFacturaBuscado
{
    /// <summary>
    /// Lo más largo que puede ser el folio, SIN contar los ceros de adelante. Un folio con más
    /// cifras no se manda a buscar.
    /// </summary>
    public const int MaximoCifras = 18;

    /// <summary>
    /// Cómo se le indica al operador que escriba la factura; va al final de cada motivo.
    /// </summary>
    public const string ComoEscribirlo =
        "Escriba la serie y el folio de la factura (por ejemplo «A 846» o «A846»), "
        + "solo el folio (846) o su folio fiscal (UUID).";

    /// <summary>UUID con o sin guiones, en mayúsculas o minúsculas.</summary>
    static readonly Regex FormaUuid = new(
        @"^[0-9A-Fa-f]{8}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{12}$",
        RegexOptions.CultureInvariant);

    /// <summary>Lo que se lee antes del número: «factura», «folio», «serie», preposiciones.</summary>
    static readonly HashSet<string> Relleno = new(StringComparer.Ordinal)
    {
        "FACTURA", "FACTURAS", "FOLIO", "FOLIOS", "SERIE",
        "LA", "EL", "DE", "DEL", "NUMERO", "NO", "NUM", "NRO", "N", "CFDI", "UUID",
    };

    /// <summary>Una lectura posible de lo que escribio el operador: serie y folio.</summary>
    public sealed record Candidato(string Serie, long Numero);

    /// <summary>Lo que se logro identificar y, si <see cref="Motivo"/> viene lleno, lo que NO se pudo.</summary>
    public sealed class Resultado
    {
        /// <summary>Lo que escribio el operador, tal cual (sin comillas de más), para mostrarlo.</summary>
        public string Texto { get; init; } = string.Empty;

        /// <summary>Identificación por folio fiscal: no hay nada que interpretar.</summary>
        public string? Uuid { get; init; }

        /// <summary>Cuando el operador indicó el folio sin la serie: el folio.</summary>
        public long? SoloNumero { get; init; }

        /// <summary>
        /// Las lecturas posibles, en el orden que las encontró (de la serie más corta a la más
        /// larga).
        /// </summary>
        public IReadOnlyList<Candidato> Candidatos { get; init; } = Array.Empty<Candidato>();

        /// <summary>
        /// Por qué no se va a poder buscar con lo que se escribio; con la forma que sí sirve.
        /// Nulo cuando <see cref="SePuedeBuscar"/> es cierto. Redactado para decírselo al
        /// operador tal cual, así que dice lo que el operador escribio y cómo corregirlo.
        /// </summary>
        public string? Motivo { get; init; }

        /// <summary>
        /// ¿Se puede ir a buscar la factura con esto? Cierto cuando no hay <see cref="Motivo"/>.
        /// </summary>
        public bool SePuedeBuscar => Motivo == null;
    }

    /// <summary>
    /// Interpreta lo que escribio el operador y devuelve con qué se puede ir a buscar la factura.
    /// </summary>
    public static Resultado Interpretar(string? texto)
    {
        // FormKC folds compatibility forms, such as full-width digits, before the ASCII-only
        // checks below.
        string entrada = (texto ?? string.Empty).Normalize(NormalizationForm.FormKC).Trim();
        string lo = QuitarComillas(entrada);

        if (lo.Length == 0)
            return new Resultado { Texto = lo, Motivo = "No me indicó qué factura. "
                      + ComoEscribirlo };

        // Spaces are removed before testing for a UUID, so a pasted UUID with spaces still
        // matches. This must run before Palabras, which would split it at the hyphens.
        string junto = new(lo.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (FormaUuid.IsMatch(junto))
            return new Resultado { Texto = lo, Uuid = NormalizarUuid(junto) };

        // Palabra por palabra, sin tildes ni puntuación. Las palabras que solo indican el número
        // («FACTURA», «SERIE», «FOLIO», «NUM»...) se quitan de adelante, y también la que va justo
        // antes de un folio de puras cifras: «FACTURA A846» queda como «A846» y
        // «SERIE A FOLIO 846» como «A 846».
        var palabras = Palabras(lo);
        // Keep at least one word, so «FACTURA» alone reaches the "no folio number" message instead
        // of the empty-input one.
        while (palabras.Count > 1 && Relleno.Contains(palabras[0]))
            palabras.RemoveAt(0);

        // Only the word right before a final all-digit word is dropped. «SERIE A FOLIO 846»
        // becomes «A FOLIO 846» after the leading filler goes, then «A 846».
        if (palabras.Count > 1
            && Relleno.Contains(palabras[^2])
            && TodoCifras(palabras[^1]))
            palabras.RemoveAt(palabras.Count - 2);

        // This is reached when the text had only punctuation or signs, so Palabras returned no
        // words.
        if (palabras.Count == 0)
            return new Resultado { Texto = lo, Motivo = $"No reconozco «{lo}» como una factura. {ComoEscribirlo}" };

        // Una sola palabra.
        if (palabras.Count == 1)
        {
            string solo = palabras[0];

            // Solo el folio («846», «00846»): se manda sin serie; los ceros de adelante no cuentan.
            if (TodoCifras(solo))
            {
                return Numero(solo) is long n
                    ? new Resultado { Texto = lo, SoloNumero = n }
                    : new Resultado { Texto = lo, Motivo = DemasiadoLargo(lo) };
            }

            // Pegados («A846»): el folio es lo que va al final. Se busca dónde empiezan las
            // cifras del final.
            int d = palabras[0].Length;
            // An all-digit word has already returned, so here d stops above 0. It ends at the
            // index of the first digit in the trailing run.
            while (d > 0 && EsCifra(palabras[0][d - 1]))
                d--;

            if (d == palabras[0].Length)
            {
                // Sin cifras al final: el operador se quedo en «A» (o en «FACTURA» a secas) o
                // puso el número antes de la letra. No hay folio que mandar.
                string siCifras = solo.Any(EsCifra)
                    ? $"No reconozco «{lo}» como una factura: el folio va al final."
                    : $"«{lo}» no trae el número del folio.";

                return new Resultado { Texto = lo, Motivo = $"{siCifras} {ComoEscribirlo}" };
            }

            // Cada punto donde se puede partir la cola de cifras da una lectura, de la serie más
            // corta a la más larga. Un folio que no cabe en MaximoCifras no aparece entre ellas.
            List<Candidato> todos = new();
            string cola = palabras[0][d..];
            // Every split of the trailing digits is one reading. «A846» has d = 1 and tail «846»,
            // giving (A, 846), (A8, 46) and (A84, 6). «A0846» gives both (A, 846) and (A0, 846),
            // because the leading zero is dropped from the number.
            for (int pos = 0; pos < cola.Length; pos++)
            {
                // A split is skipped only when its number has more than MaximoCifras digits.
                // Longer series leave shorter numbers, so later splits can still fit.
                if (Numero(cola[pos..]) is not long n) continue;

                string serieC = palabras[0][..(d + pos)];
                todos.Add(new Candidato(serieC, n));
            }

            // This is empty only when even the shortest series leaves too many digits.
            return todos.Count == 0
                ? new Resultado { Texto = lo, Motivo = DemasiadoLargo(lo) }
                : new Resultado { Texto = lo, Candidatos = todos };
        }

        // Dos palabras: serie y folio.
        if (palabras.Count == 2 && TodoCifras(palabras[1]))
        {
            // With two words, the series is used exactly as written and gives a single reading.
            return Numero(palabras[1]) is long n
                ? new Resultado { Texto = lo, Candidatos = new[] { new Candidato(palabras[0], n) } }
                : new Resultado { Texto = lo, Motivo = DemasiadoLargo(lo) };
        }

        // This is reached with three or more words left, or with two words where the second is not
        // all digits.
        return new Resultado { Texto = lo, Motivo = $"No reconozco «{lo}» como una factura. {ComoEscribirlo}" };
    }

    /// <summary>
    /// El número en la forma en que va en el CFDI: la serie (si tiene) y el folio, sin relleno.
    /// </summary>
    public static string Documento(string serie, long numero)
        => (serie ?? string.Empty).Trim() + numero.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Las palabras en mayúsculas y sin ningún otro signo: «º», «(», «-», «.» y los demás
    /// separan palabras al igual que los espacios, y las tildes se quitan.
    /// </summary>
    static List<string> Palabras(string t)
    {
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (char c0 in t.ToUpperInvariant())
        {
            // Accents are removed after upper-casing, so the table only needs upper-case letters.
            // Characters not in the table, such as «Ñ», pass through unchanged.
            char c = SinAcento(c0);
            // «º» and «ª» count as letters for char.IsLetterOrDigit, so they are caught
            // explicitly; otherwise «Nº846» would stay one word.
            sb.Append(c == 'º' || c == 'ª' || !char.IsLetterOrDigit(c) ? ' ' : c);
        }
        return sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    static char SinAcento(char c) => c switch
    {
        'À' or 'Á' or 'Â' or 'Ä' => 'A',
        'È' or 'É' or 'Ê' or 'Ë' => 'E',
        'Ì' or 'Í' or 'Î' or 'Ï' => 'I',
        'Ò' or 'Ó' or 'Ô' or 'Ö' => 'O',
        'Ù' or 'Ú' or 'Û' or 'Ü' => 'U',
        _ => c,
    };

    static bool EsCifra(char c) => c is >= '0' and <= '9';

    static bool TodoCifras(string s)
        => s.Length > 0 && s.All(EsCifra);

    /// <summary>
    /// El folio sin los ceros de adelante, o nulo si tiene más de <see cref="MaximoCifras"/> cifras.
    /// </summary>
    static long? Numero(string cifras)
    {
        string sinCeros = cifras.TrimStart('0');
        // A folio made only of zeros, such as «000», reads as 0 instead of failing.
        if (sinCeros.Length == 0)
            return 0;

        // This cap also keeps long.Parse from overflowing: 18 digits top out at
        // 999,999,999,999,999,999, below long.MaxValue, which has 19 digits. It counts digits
        // after the leading zeros are trimmed, so «000846» counts as 3.
        if (sinCeros.Length > MaximoCifras)
            return null;

        return long.Parse(sinCeros, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Aviso del folio que no cabe en lo que se puede mandar a buscar.
    /// </summary>
    static string DemasiadoLargo(string lo)
        => $"«{lo}» es demasiado largo para ser un folio. {ComoEscribirlo}";

    static string QuitarComillas(string t)
        => t.Trim('«', '»', '"', '\'', '“', '”', '‘', '’').Trim();

    static string NormalizarUuid(string u)
    {
        // Only hex digits are kept, so input with or without hyphens gives the same lowercase
        // 8-4-4-4-12 form. The regex has already ensured there are exactly 32 of them.
        string h = new string(u.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }
}
