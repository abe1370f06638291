using System.Globalization;
using System.Text;

namespace IxriZo.Fiscal;

/// <summary>
/// Resuelve la clave de unidad SAT para un renglón de CFDI (<c>ConceptoClaveUnidad</c>).
/// <para>
/// La unidad del <b>sistema</b> (<c>ARTICULOS.UNIDAD</c>) no es la unidad del SAT: el catálogo es
/// c_ClaveUnidad y solo acepta sus propias claves (KGM, XBX, H87, ...), de modo que <c>HUR</c> es
/// válida y <c>Hora</c> no.
/// </para>
/// <para>
/// Es lógica pura sobre strings.
/// </para>
/// </summary>
public static class ClaveUnidadSat
{
    /// <summary>
    /// Por omisión genérica, cuando ni el artículo ni la unidad aportan clave: "Pieza".
    /// </summary>
    public const string PorOmision = "H87";

    /// <param name="claveArticulo">
    /// <c>ARTICULOS.CLAVEUNIDAD</c>: captura directa sobre el artículo.
    /// </param>
    /// <param name="claveUnidad">
    /// La clave SAT de la unidad del renglón.
    /// </param>
    public static string Resolver(string? claveArticulo, string? claveUnidad)
        => Resolver(claveArticulo, claveUnidad, out _);

    /// <summary>
    /// Igual que <see cref="Resolver(string,string)"/> pero dice <b>de dónde</b> salió la clave.
    /// </summary>
    public static string Resolver(string? claveArticulo, string? claveUnidad, out ClaveUnidadOrigen origen)
    {
        // An article key wins whenever it has any non-blank text; it is trimmed but not checked
        // against the catalogue nor upper-cased.
        var art = Limpiar(claveArticulo);
        if (art.Length > 0)
        {
            origen = ClaveUnidadOrigen.Articulo;
            return art;
        }

        // Blank or whitespace-only values count as absent, so "  " falls through to the next
        // source.
        var uni = Limpiar(claveUnidad);
        if (uni.Length > 0)
        {
            origen = ClaveUnidadOrigen.Unidad;
            return uni;
        }

        // The default is only reached when both inputs are blank after trimming.
        origen = ClaveUnidadOrigen.PorOmision;
        return PorOmision;
    }

    /// <summary>
    /// Diagnóstico del CRUCE entre la clave capturada sobre el artículo y la clave de la unidad del
    /// renglón, para mostrarlo en la pantalla de la factura antes de emitir.
    /// <para>Recordar: <c>ARTICULOS.CLAVEUNIDAD</c> gana siempre si traen las dos — es
    /// <see cref="Resolver(string,string)"/>.</para>
    /// </summary>
    public static ClaveUnidadCaso Clasificar(string? claveArticulo, string? claveUnidad)
    {
        // The unit is checked first, so a blank unit gives SinDato even when the article has a
        // key.
        var uni = Limpiar(claveUnidad);
        if (uni.Length == 0)
        {
            // La unidad no trae clave: no hay nada que comparar ni que adoptar.
            return ClaveUnidadCaso.SinDato;
        }

        var art = Limpiar(claveArticulo);
        if (art.Length == 0)
        {
            return ClaveUnidadCaso.Adoptable;
        }

        // The comparison ignores case, so "kgm" on the article matches "KGM" on the unit.
        if (string.Equals(art, uni, StringComparison.OrdinalIgnoreCase))
        {
            return ClaveUnidadCaso.Igual;
        }

        // El artículo trae la clave por omisión: va aparte de una captura distinta deliberada.
        if (string.Equals(art, PorOmision, StringComparison.OrdinalIgnoreCase))
        {
            // Only reached when the keys differ; an article with H87 and a unit with H87 is Igual,
            // not DefaultH87.
            return ClaveUnidadCaso.DefaultH87;
        }

        return ClaveUnidadCaso.Divergente;
    }

    /// <summary>
    /// Adopción de un renglón: se sube la clave de la unidad a <c>ARTICULOS.CLAVEUNIDAD</c>, para que
    /// la siguiente factura salga bien a la primera.
    /// <para>
    /// Solo es adoptable el caso en que la unidad aporta clave y el artículo no la trae; el caso
    /// <see cref="ClaveUnidadCaso.DefaultH87"/> solo si se pide expresamente.
    /// </para>
    /// </summary>
    public static bool EsAdoptable(ClaveUnidadCaso caso, bool incluirDefaultH87)
        => caso == ClaveUnidadCaso.Adoptable
           || (caso == ClaveUnidadCaso.DefaultH87 && incluirDefaultH87);

    /// <summary>
    /// Sugiere la clave SAT a partir del nombre de la unidad del sistema (p. ej. <c>KG</c> →
    /// <c>KGM</c>). Devuelve null si el nombre no se reconoce.
    /// </summary>
    public static string? Sugerir(string? nombreUnidad)
    {
        var clave = Normalizar(nombreUnidad);
        // A name that normalizes to empty returns null without a dictionary lookup.
        return clave.Length == 0 ? null : (_porNombre.TryGetValue(clave, out var c) ? c : null);
    }

    private static string Limpiar(string? clave) => (clave ?? string.Empty).Trim();

    /// <summary>
    /// Mayúsculas sin letra acentuada, que es como la tabla de abajo guarda los nombres. Los puntos
    /// (<c>PZA.</c>, <c>KG.</c>) se vuelven espacios y los espacios repetidos se reducen a uno:
    /// <c>Metro cúbico</c> sigue siendo una sola clave.
    /// </summary>
    private static string Normalizar(string? texto)
    {
        var s = (texto ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return string.Empty;
        }

        // FormD splits an accented letter into base letter plus combining mark, so dropping
        // NonSpacingMark leaves the plain letter: "Cúbico" becomes "CUBICO".
        var quitados = new StringBuilder(s.Normalize(NormalizationForm.FormD).Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                quitados.Append(c);
            }
        }

        var sinAcentos = quitados.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        // Dots become spaces before collapsing, so "KG." gives "KG" and "M.2" gives "M 2", which
        // does not match "M2".
        sinAcentos = sinAcentos.Replace('.', ' ');
        // Only spaces are split on; tabs or other whitespace inside the name stay and the lookup
        // then misses.
        return string.Join(" ", sinAcentos.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Las unidades que el sistema ofrece, con su clave SAT.
    /// </summary>
    public static IReadOnlyList<(string Nombre, string Clave)> UnidadesDelSistema { get; } =
    [
        ("Pieza", "H87"), ("Kilogramo", "KGM"), ("Gramo", "GRM"), ("Litro", "LTR"),
        ("Mililitro", "MLT"), ("Caja", "XBX"), ("Paquete", "XPK"), ("Metro", "MTR"),
        ("Servicio", "E48"), ("Docena", "DPC"),
    ];

    /// <summary>
    /// Alias de nombres de unidad con su clave SAT. Llave = <see cref="Normalizar"/>, o sea en
    /// mayúsculas y sin acentos.
    /// </summary>
    private static readonly Dictionary<string, string> _porNombre = new(StringComparer.Ordinal)
    {
        // pieza
        ["PIEZA"] = "H87", ["PIEZAS"] = "H87", ["PZA"] = "H87", ["PZ"] = "H87", ["PIEZ"] = "H87",
        ["UNIDAD"] = "H87", ["UNIDADES"] = "H87",

        // kilogramo
        ["KILOGRAMO"] = "KGM", ["KILOGRAMOS"] = "KGM", ["KILO"] = "KGM", ["KILOS"] = "KGM", ["KG"] = "KGM",

        // gramo
        ["GRAMO"] = "GRM", ["GRAMOS"] = "GRM", ["GR"] = "GRM", ["G"] = "GRM", ["MILIGRAMO"] = "MGM", ["MG"] = "MGM",
        ["TONELADA"] = "TNE", ["TONELADAS"] = "TNE", ["TON"] = "TNE",

        // libra
        ["LIBRA"] = "LBR", ["LIBRAS"] = "LBR", ["LB"] = "LBR",

        // onza
        ["ONZA"] = "ONZ", ["ONZAS"] = "ONZ", ["OZ"] = "ONZ",

        // litro
        ["LITRO"] = "LTR", ["LITROS"] = "LTR", ["LT"] = "LTR", ["L"] = "LTR",
        ["MILILITRO"] = "MLT", ["MILILITROS"] = "MLT", ["ML"] = "MLT", ["GALON"] = "GLL", ["GALONES"] = "GLL",

        // metro
        ["METRO"] = "MTR", ["METROS"] = "MTR", ["MT"] = "MTR", ["M"] = "MTR",
        ["CENTIMETRO"] = "CMT", ["CM"] = "CMT", ["MILIMETRO"] = "MMT", ["MM"] = "MMT",
        ["PULGADA"] = "INH", ["PULGADAS"] = "INH",
        ["METRO CUADRADO"] = "MTK", ["M2"] = "MTK", ["METRO CUBICO"] = "MTQ", ["M3"] = "MTQ",

        // caja
        ["CAJA"] = "XBX", ["CAJAS"] = "XBX",

        // paquete y envases
        ["PAQUETE"] = "XPK", ["PAQUETES"] = "XPK", ["PAQ"] = "XPK",
        ["BOLSA"] = "XBG", ["BOLSAS"] = "XBG",
        ["BOTELLA"] = "XBO", ["BOTELLAS"] = "XBO",
        ["SACO"] = "XSA", ["SACOS"] = "XSA", ["COSTAL"] = "XSA", ["COSTALES"] = "XSA",
        ["ROLLO"] = "XRO", ["ROLLOS"] = "XRO",
        ["LATA"] = "XCA", ["LATAS"] = "XCA",
        ["TAMBOR"] = "XDR", ["TAMBORES"] = "XDR",
        ["CUBETA"] = "XBJ", ["CUBETAS"] = "XBJ",
        ["CHAROLA"] = "XPU", ["CHAROLAS"] = "XPU",

        // docena, par y juego
        ["DOCENA"] = "DPC", ["DOCENAS"] = "DPC", ["DOC"] = "DPC",
        ["PAR"] = "PR", ["PARES"] = "PR",
        ["JUEGO"] = "KT", ["JUEGOS"] = "KT", ["KIT"] = "KT", ["KITS"] = "KT",

        // servicio
        ["SERVICIO"] = "E48", ["SERVICIOS"] = "E48", ["TRABAJO"] = "E48", ["MANO DE OBRA"] = "E48",
        ["ACTIVIDAD"] = "ACT", ["ACTIVIDADES"] = "ACT",

        // tiempo
        ["HORA"] = "HUR", ["HORAS"] = "HUR", ["HR"] = "HUR",
        ["DIA"] = "DAY", ["DIAS"] = "DAY", ["MES"] = "MON", ["MESES"] = "MON",

        // tarima
        ["TARIMA"] = "XPX", ["TARIMAS"] = "XPX", ["PALLET"] = "XPX",
    };
}
