namespace IxriZo.Core.Articulos;

/// <summary>
/// Qué texto se le muestra al cajero como el del artículo, cuando un nombre corto y
/// una descripción comercial coexisten.
///
/// Lo decide la configuración <c>POS_TEXTO_DESCRIPCION</c>. Un cálculo puro: no produce IO
/// ni mensajes, se prueba en la suite y lo comparten todos los sitios que jalan texto.
/// </summary>
public static class TextoArticulo
{
    /// <summary>Clave de <c>CONFIG_SISTEMA</c> —misma que el editor.</summary>
    public const string ClaveConfig = "POS_TEXTO_DESCRIPCION";

    /// <summary>
    /// Fragmento SQL —va entre paréntesis en el SELECT— que aplica la misma regla que
    /// <see cref="Resolver"/>. <paramref name="prefijo"/> es alias de tabla (<c>"P."</c>).
    /// Se duplica a propósito: el jalador de la venta filtra y ordena en SQL por nombre.
    /// </summary>
    public static string ExpresionSql(bool prefiereDescripcion, string prefijo = "")
    {
        // Un prefijo nulo se trata como vacío.
        string pref = prefijo ?? string.Empty;
        // Swapping only the order of the two columns keeps the SQL fallback identical to Resolver
        // in both directions.
        string primero = prefiereDescripcion ? "Descripcion" : "Nombre";
        string segundo = prefiereDescripcion ? "Nombre" : "Descripcion";
        // NULLIF(LTRIM(RTRIM()),'') convierte el blanco en NULL, y COALESCE recae al campo de
        // respaldo. Un COALESCE(Descripcion, Nombre) deja pasar el "   ".
        return $"COALESCE(NULLIF(LTRIM(RTRIM({pref}{primero})),''), NULLIF(LTRIM(RTRIM({pref}{segundo})),''), '')";
    }

    /// <summary>
    /// El texto que manda el artículo. Si el campo preferido es NULL, vacío o solo blancos,
    /// sale del otro. Lo devuelto NUNCA es null.
    /// </summary>
    public static string Resolver(string? nombre, string? descripcion, bool prefiereDescripcion)
    {
        // Both fields are trimmed before choosing, so a preferred field holding only blanks falls
        // through to the other one, as the SQL NULLIF does.
        string n = (nombre ?? string.Empty).Trim();
        string d = (descripcion ?? string.Empty).Trim();
        string primero = prefiereDescripcion ? d : n;
        string segundo = prefiereDescripcion ? n : d;
        // When both fields are blank the result is an empty string, never null.
        return primero.Length > 0 ? primero : segundo;
    }

    /// <summary>
    /// Lee el valor de la configuración. Solo se prefiere la descripción cuando es
    /// explícito; ausente o vacío cae al nombre.
    /// </summary>
    public static bool PrefiereDescripcion(string? valorConfig)
    {
        // Any value other than TRUE, 1, SI or SÍ, including "false", "no" or a typo, means the
        // name is preferred.
        string v = (valorConfig ?? string.Empty).Trim();
        return v.Equals("TRUE", System.StringComparison.OrdinalIgnoreCase)
            || v.Equals("1", System.StringComparison.Ordinal)
            || v.Equals("SI", System.StringComparison.OrdinalIgnoreCase)
            || v.Equals("SÍ", System.StringComparison.OrdinalIgnoreCase);
    }
}
