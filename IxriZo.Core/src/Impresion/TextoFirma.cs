#nullable enable
using System.Text.RegularExpressions;

namespace IxriZo.Core.Impresion;

/// <summary>
/// La FIRMA del producto al pie de la hoja y de cada página.
/// </summary>
/// <remarks>
/// Una sola forma de decirla, de acomodarla a un ancho y de saber si un texto ya la trae.
/// </remarks>
public static class FirmaProducto
{
    /// <summary>La firma SIN número de versión.</summary>
    public const string SinVersion = "IxriZo® de Zenlabex.mx®";

    /// <summary>
    /// Igual que <see cref="SinVersion"/> pero con «(R)» en lugar de «®», para las fuentes de impresora que no
    /// dibujan la «®».
    /// </summary>
    public const string SinVersionAscii = "IxriZo(R) de Zenlabex.mx(R)";

    public static string Texto(string? version) => Texto(version, ascii: false);

    /// <summary>Igual que <see cref="Texto(string?)"/> pero, si se pide, con «(R)» en lugar de las marcas registradas.</summary>
    public static string Texto(string? version, bool ascii)
    {
        var d = ascii ? "(R)" : "®";
        var numero = Limpiar(version);
        if (numero.Length > 0)
        {
            return $"IxriZo{d} Ver. {numero} de Zenlabex.mx{d}";
        }

        return ascii ? SinVersionAscii : SinVersion;
    }

    /// <summary>
    /// Cómo acomodar la firma a <paramref name="columnas"/>. Entera si cabe; si no, en dos líneas partida antes de
    /// «de»; si tampoco, sin versión; y si ni así cabe, nada, nunca una línea cortada.
    /// </summary>
    public static IReadOnlyList<string> Lineas(string? version, int columnas) => Lineas(version, columnas, ascii: false);

    public static IReadOnlyList<string> Lineas(string? version, int columnas, bool ascii)
    {
        var d = ascii ? "(R)" : "®";
        var completa = Texto(version, ascii);
        // Zero or negative columns mean no limit, so the full signature always comes back as one
        // line.
        if (columnas <= 0 || completa.Length <= columnas)
        {
            return new[] { completa };
        }

        var numero = Limpiar(version);
        if (numero.Length > 0)
        {
            var tira = $"IxriZo{d} Ver. {numero}";
            var firma = $"de Zenlabex.mx{d}";
            // The two-line form is used only when both halves fit; otherwise it drops the version
            // rather than cutting a line.
            if (tira.Length <= columnas && firma.Length <= columnas)
            {
                return new[] { tira, firma };
            }
        }

        var largas = ascii ? SinVersionAscii : SinVersion;
        // An empty list means no signature at all, even when the unversioned text is only slightly
        // too long.
        return largas.Length <= columnas ? new[] { largas } : Array.Empty<string>();
    }

    /// <summary>Las líneas de <see cref="Lineas(string?,int)"/> con un salto entre ellas.</summary>
    public static string TextoLineas(string? version, int columnas) => string.Join(Environment.NewLine, Lineas(version, columnas));

    /// <summary><see cref="TextoLineas(string?,int)"/> pero, si se pide, con «(R)».</summary>
    public static string TextoLineas(string? version, int columnas, bool ascii) => string.Join(Environment.NewLine, Lineas(version, columnas, ascii));

    /// <summary>¿El texto ya menciona la firma? Quien ya la escribió en el pie no necesita que le peguen otra.</summary>
    public static bool YaLaTrae(string? pie)
    {
        // Both words must appear, case-insensitively, anywhere in the text; either alone does not
        // count.
        return !string.IsNullOrWhiteSpace(pie)
            && pie.IndexOf("IxriZo", StringComparison.OrdinalIgnoreCase) >= 0
            && pie.IndexOf("Zenlabex", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Si el texto ES la firma, con o sin versión y de extremo a extremo, y no sólo la menciona como
    /// <see cref="YaLaTrae"/>.
    /// </summary>
    public static bool EsFirma(string? texto) => !string.IsNullOrWhiteSpace(texto) && ReFirma.IsMatch(texto.Trim());

    private static string Limpiar(string? version)
    {
        var v = (version ?? string.Empty).Trim();
        if (v.Length == 0)
        {
            return string.Empty;
        }

        // De la versión se conservan a lo más sus tres primeras partes.
        var partes = v.Split('.');
        return partes.Length > 3 ? string.Join('.', partes[0], partes[1], partes[2]) : v;
    }

    private static readonly Regex ReFirma = new(
        @"^IxriZo(®|\(R\))?(\s+Ver\.\s*\d+(\.\d+)*)?\s+de\s+Zenlabex\.mx(®|\(R\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>Un bloque de firma, con su columna y su renglón.</summary>
/// <param name="Columna">0-basada.</param>
/// <param name="Renglon">0-basado; cada renglón de más va debajo.</param>
public readonly record struct BloqueFirma(string Etiqueta, int Columna, int Renglon);

/// <summary>
/// Las FIRMAS al pie de un documento: qué etiquetas se imprimen y cómo se reparten en renglones y columnas.
/// </summary>
public static class FirmasDocumento
{
    /// <summary>El separador de las etiquetas en la cadena que guarda la configuración.</summary>
    public const char Separador = '|';

    /// <summary>Cuántos bloques caben a lo más en un renglón.</summary>
    public const int MaximoPorRenglon = 4;

    /// <summary>Cada etiqueta se recorta a esto.</summary>
    public const int LargoMaximoEtiqueta = 40;

    /// <summary>Lo que se captura para decir que el documento no lleva firmas.</summary>
    public const string SinFirmas = "-";

    /// <summary>Reparte las firmas en renglones y columnas, hasta <see cref="MaximoPorRenglon"/> por renglón.</summary>
    /// <remarks>
    /// Orden fila por fila, de izquierda a derecha. Por renglón van las que quepan en <paramref name="anchoUtil"/> a
    /// <paramref name="anchoMinimoBloque"/> cada una, y al menos una.
    /// </remarks>
    public static IReadOnlyList<BloqueFirma> Bloques(string? capturado, int anchoUtil, int anchoMinimoBloque)
    {
        var etiquetas = Etiquetas(capturado);
        var bloques = new List<BloqueFirma>();
        if (etiquetas.Count == 0) return bloques;

        // Without positive widths capacity falls back to the maximum of 4. Example: 700 usable at
        // 200 per block gives 3 per row, so 5 labels fill row 0 with columns 0–2 and row 1 with
        // columns 0–1.
        var capacidad = anchoMinimoBloque > 0 && anchoUtil > 0 ? anchoUtil / anchoMinimoBloque : MaximoPorRenglon;
        // At least one per row even when one block is wider than the usable width, so no label is
        // ever dropped.
        var porRenglon = Math.Max(1, Math.Min(MaximoPorRenglon, capacidad));
        for (var i = 0; i < etiquetas.Count; i++)
        {
            bloques.Add(new BloqueFirma(etiquetas[i], i % porRenglon, i / porRenglon));
        }

        return bloques;
    }

    /// <summary>
    /// Las etiquetas que SÍ se imprimen, en el orden capturado: limpias, sin las vacías y recortadas a <see cref="LargoMaximoEtiqueta"/>.
    /// </summary>
    public static IReadOnlyList<string> Etiquetas(string? capturado)
    {
        if (string.IsNullOrWhiteSpace(capturado)) return Array.Empty<string>();

        var salida = new List<string>();
        foreach (var trozo in capturado.Split(Separador))
        {
            var etiqueta = Limpiar(trozo);
            if (etiqueta.Length == 0) continue;
            // Labels are trimmed after cleaning, so the length limit counts collapsed spaces, and
            // the trimmed end may leave fewer than 40 characters.
            if (etiqueta.Length > LargoMaximoEtiqueta) etiqueta = etiqueta[..LargoMaximoEtiqueta].TrimEnd();
            salida.Add(etiqueta);
        }
        return salida;
    }

    /// <summary>
    /// Lo que lleva el documento: lo capturado o, si no se capturó nada, lo de fábrica.
    /// </summary>
    public static string Resolver(string? capturado, string? deFabrica)
    {
        // Only a blank entry falls back to the factory value; a null factory value yields empty.
        if (string.IsNullOrWhiteSpace(capturado)) return deFabrica ?? string.Empty;

        // Puros guiones y separadores es «sin firmas»: queda vacío.
        var limpio = capturado.Trim();
        // Something like "-", "--" or "| - |" means no signatures, while any real label keeps the
        // whole string trimmed but otherwise as entered.
        return limpio.Trim(Separador, '-', ' ').Length > 0 ? limpio : string.Empty;
    }

    /// <summary>Cuántos renglones ocupan los bloques.</summary>
    public static int Renglones(IReadOnlyList<BloqueFirma> bloques)
    {
        // Row numbers come from the blocks themselves, so this relies on them starting at 0 as
        // Bloques builds them.
        return bloques is null || bloques.Count == 0 ? 0 : bloques.Max(b => b.Renglon) + 1;
    }

    /// <summary>Cuántos bloques cayeron en el renglón indicado.</summary>
    public static int EnRenglon(IReadOnlyList<BloqueFirma> bloques, int renglon)
    {
        return bloques is null ? 0 : bloques.Count(b => b.Renglon == renglon);
    }

    // ── Privado ────────────────────────────────────────────────────────────────

    private static string Limpiar(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            sb.Append(char.IsControl(c) ? ' ' : c);
        }

        var t = sb.ToString().Trim();
        while (t.Contains("  ", StringComparison.Ordinal))
        {
            t = t.Replace("  ", " ", StringComparison.Ordinal);
        }

        return t;
    }
}

/// <summary>
/// Si el folio de un ticket cabe entero en el código de barras del pie.
/// </summary>
/// <remarks>
/// Un folio recortado o sustituido es peor que ninguno: escanearía como otro folio. Lo que no cabe entero se imprime
/// sin código y se dice por qué.
/// </remarks>
public static class FolioCodigoBarras
{
    /// <summary>Cuántos caracteres caben en un rollo angosto.</summary>
    public const int MaxAngosto = 14;

    /// <summary>Cuántos caracteres caben en un rollo ancho.</summary>
    public const int MaxAncho = 22;

    /// <summary>Abajo de estas columnas el rollo es angosto.</summary>
    public const int ColumnasAngosto = 36;

    /// <summary>
    /// Qué caracteres puede llevar: de <c>0x20</c> a <c>0x7E</c> y nada más.
    /// </summary>
    public static bool CaracterCodificable(char c) => c >= ' ' && c <= '~';

    /// <summary>
    /// Qué se imprime y qué no. <paramref name="columnas"/> es la del rollo: abajo de <see cref="ColumnasAngosto"/>
    /// caben <see cref="MaxAngosto"/> caracteres, y si no, <see cref="MaxAncho"/>. Lo que no cabe entero no se codifica.
    /// </summary>
    public static Plan Planear(string? folio, int columnas)
    {
        // Whitespace at the ends is trimmed before checking, so a blank folio is treated as no
        // folio.
        var f = (folio ?? string.Empty).Trim();
        if (f.Length == 0)
        {
            return Plan.No("El ticket no tiene folio: no hay qué codificar.");
        }

        foreach (var c in f)
        {
            // Any character outside printable ASCII, accented letters included, rejects the whole
            // folio instead of being replaced.
            if (!CaracterCodificable(c))
            {
                return Plan.No($"El folio «{f}» tiene un carácter que un código de barras no puede llevar " +
                               $"(«{c}»). Se imprime el ticket sin código: uno truncado o sustituido " +
                               "escanearía a otro folio.");
            }
        }

        // The width switches at exactly 36: 35 columns allow 14 characters, 36 allow 22.
        var max = columnas < ColumnasAngosto ? MaxAngosto : MaxAncho;
        if (f.Length > max)
        {
            return Plan.No($"El folio «{f}» tiene {f.Length} caracteres y en este rollo caben {max}. " +
                           "Se imprime sin código: uno recortado puede escanear como OTRO folio y abrir el " +
                           "ticket de alguien más.");
        }

        // Datos is the trimmed folio, unchanged, so a scan read back through Leer should match it.
        return new Plan(true, f, string.Empty);
    }

    /// <summary>
    /// Lo que entregó el lector de barras, sin los saltos de línea, tabuladores ni espacios que agrega al inicio o al final.
    /// </summary>
    public static string Leer(string? escaneado) => (escaneado ?? string.Empty).Trim('\r', '\n', '\t', ' ');

    /// <summary>
    /// Si el código se imprime, con qué datos y, si no, por qué.
    /// </summary>
    public readonly record struct Plan(bool Imprime, string Datos, string Motivo)
    {
        public static Plan No(string motivo) => new(false, string.Empty, motivo);
    }

}
