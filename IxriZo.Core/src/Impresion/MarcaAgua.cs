#nullable enable

namespace IxriZo.Core.Impresion;

/// <summary>
/// La marca de agua que le toca a UN documento al imprimirse: la de la configuración mezclada con
/// el estado del documento.
/// </summary>
/// <param name="Texto">El texto de la marca; vacío cuando la marca es un logo o no hay marca.</param>
/// <param name="Transparencia">
/// De 0 a 255. Cuanto más alta, más se desvanece la marca.
/// </param>
/// <param name="EsEstado">
/// Que la marca es la de un estado del documento —CANCELADA, SIN TIMBRAR— y no una que puso alguien
/// en la configuración.
/// </param>
public readonly record struct MarcaAguaDecidida(TipoMarcaAgua Tipo, string Texto, int Transparencia, bool EsEstado)
{
    /// <summary>Ninguna marca: se imprime limpio.</summary>
    public static MarcaAguaDecidida Ninguna => new(TipoMarcaAgua.Ninguna, string.Empty, 255, false);

    /// <summary>
    /// An empty Texto with Tipo Texto still counts as a mark here; Decidir never builds one,
    /// returning Ninguna instead.
    /// </summary>
    public bool Hay => Tipo != TipoMarcaAgua.Ninguna;
}

/// <summary>
/// Cómo se LEE y se decide la marca de agua al imprimir: la transparencia que va en cada intensidad
/// y lo que se reconoce de lo guardado.
/// </summary>
/// <remarks>
/// Lo que se guarda es texto y aquí se traduce con un «empieza con», sin acentos ni mayúsculas, y no
/// con Enum.Parse.
/// </remarks>
public static class MarcaAguaImpresa
{
    public const string ClaveTipo = "RPT_MARCA_AGUA_TIPO";
    public const string ClaveTexto = "RPT_MARCA_AGUA_TEXTO";
    public const string ClaveIntensidad = "RPT_MARCA_AGUA_INTENSIDAD";

    /// <summary>
    /// Largo máximo del texto de la marca.
    /// </summary>
    public const int LargoMaximoTexto = 40;

    /// <summary>La del estado —CANCELADA, SIN TIMBRAR—: fija, no depende de la intensidad configurada.</summary>
    public const int TransparenciaEstado = 200;

    /// <summary>
    /// El gris de la marca sobre el papel blanco.
    /// </summary>
    public const int GrisMarca = 192;

    /// <summary>Cómo se guarda el tipo.</summary>
    public static string Guardar(TipoMarcaAgua t) => t switch
    {
        TipoMarcaAgua.Texto => "Texto",
        TipoMarcaAgua.Logo => "Logo",
        _ => "Ninguna"
    };

    public static string Guardar(IntensidadMarcaAgua i) => i switch
    {
        IntensidadMarcaAgua.Media => "Media",
        IntensidadMarcaAgua.Marcada => "Marcada",
        _ => "Tenue"
    };

    /// <summary>
    /// Ninguna ante lo que no se reconoce: mejor un documento sin marca que con una que nadie pidió.
    /// </summary>
    public static TipoMarcaAgua LeerTipo(string? valor)
    {
        // Normalizing first lets "Texto", " TEXTO " and "textos" all read as Texto; comparison is
        // ordinal on the already lowered, unaccented text.
        var s = SinAcentos(valor);
        if (s.StartsWith("texto", StringComparison.Ordinal)) return TipoMarcaAgua.Texto;
        if (s.StartsWith("logo", StringComparison.Ordinal)) return TipoMarcaAgua.Logo;
        return TipoMarcaAgua.Ninguna;
    }

    /// <summary>
    /// Tenue ante lo que no se reconoce.
    /// </summary>
    public static IntensidadMarcaAgua LeerIntensidad(string? valor)
    {
        var s = SinAcentos(valor);
        if (s.StartsWith("media", StringComparison.Ordinal)) return IntensidadMarcaAgua.Media;
        // "fuerte" is accepted as another word for Marcada.
        if (s.StartsWith("marcada", StringComparison.Ordinal) || s.StartsWith("fuerte", StringComparison.Ordinal)) return IntensidadMarcaAgua.Marcada;
        return IntensidadMarcaAgua.Tenue;
    }

    /// <summary>
    /// Higher intensity means lower transparency: Tenue 225, Media 200, Marcada 170, and anything
    /// else falls to the Tenue value.
    /// </summary>
    public static int Transparencia(IntensidadMarcaAgua i) => i switch
    {
        IntensidadMarcaAgua.Media => 200,
        IntensidadMarcaAgua.Marcada => 170,
        _ => 225
    };

    /// <summary>
    /// El tono que queda sobre el papel blanco con esta transparencia: <see cref="GrisMarca"/> con 0 y blanco con 255.
    /// </summary>
    public static double FondoResultante(int transparencia)
    {
        // Values outside 0–255 are clamped first. Example: transparency 200 gives veil 55/255 ≈
        // 0.216, so 255·0.784 + 192·0.216 ≈ 241.4.
        var veloDeTinta = (255 - Math.Clamp(transparencia, 0, 255)) / 255.0;
        return 255.0 * (1 - veloDeTinta) + GrisMarca * veloDeTinta;
    }

    /// <summary>
    /// Lo que quedará en la hoja, no lo que se capturó. Se cambian los controles por espacios, se colapsan los
    /// espacios dobles y se recorta a <see cref="LargoMaximoTexto"/>.
    /// </summary>
    public static string LimpiarTexto(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return string.Empty;

        var sb = new System.Text.StringBuilder(texto.Length);
        foreach (var c in texto)
            sb.Append(char.IsControl(c) ? ' ' : c);

        var s = sb.ToString().Trim();
        // A single Replace pass can leave doubles behind (four spaces become two), so it repeats
        // until none remain.
        while (s.Contains("  ", StringComparison.Ordinal))
            s = s.Replace("  ", " ", StringComparison.Ordinal);

        // Cutting at 40 can land right after a space, so the end is trimmed again and the result
        // may be shorter than 40.
        if (s.Length > LargoMaximoTexto)
            s = s[..LargoMaximoTexto].TrimEnd();

        return s;
    }

    /// <summary>
    /// La marca que le toca a UN documento: el estado le gana a la configuración y, sin estado, manda la configuración.
    /// </summary>
    /// <remarks>
    /// La marca de estado va con <see cref="TransparenciaEstado"/>; la de la configuración, con la transparencia de la
    /// intensidad elegida. Un texto vacío o un logo que no hay no llevan marca.
    /// </remarks>
    public static MarcaAguaDecidida Decidir(string? tipo, string? texto, string? intensidad, bool hayLogo, string? estado = null)
    {
        // A status text, cleaned the same way, overrides any configured mark, including Ninguna,
        // and ignores the configured intensity.
        var marcaEstado = LimpiarTexto(estado);
        if (marcaEstado.Length > 0)
            return new MarcaAguaDecidida(TipoMarcaAgua.Texto, marcaEstado, TransparenciaEstado, EsEstado: true);

        // Intensity is read even when the type ends up Ninguna; unreadable intensity falls back to
        // Tenue (225).
        var t = Transparencia(LeerIntensidad(intensidad));
        switch (LeerTipo(tipo))
        {
            case TipoMarcaAgua.Texto:
                var leido = LimpiarTexto(texto);
                return leido.Length > 0
                    ? new MarcaAguaDecidida(TipoMarcaAgua.Texto, leido, t, EsEstado: false)
                    : MarcaAguaDecidida.Ninguna;
            case TipoMarcaAgua.Logo:
                return hayLogo
                    ? new MarcaAguaDecidida(TipoMarcaAgua.Logo, string.Empty, t, EsEstado: false)
                    : MarcaAguaDecidida.Ninguna;
            default:
                return MarcaAguaDecidida.Ninguna;
        }
    }

    internal static string SinAcentos(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // FormD splits accented letters into base plus combining mark, so dropping NonSpacingMark
        // turns "Tenué" into "tenue".
        var t = s.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (var c in t)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }
}
