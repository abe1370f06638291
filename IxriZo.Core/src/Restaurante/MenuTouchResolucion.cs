using System;
using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// La resolución PURA de un botón del TouchScreen según la capa por caja: la CONFIGURACIÓN
/// global manda la forma del menú y esto solo la excepciona POR CAJA. Los repositorios arman
/// sus consultas con los fragmentos SQL de aquí, para que la regla se pruebe sin base de datos.
///
/// - Sin fila para esa caja, el botón sigue el global: visible si el global lo muestra, sin
///   orden propio, con el color global.
/// - Con fila para la caja, cada capa gana ÚNICAMENTE si trae un valor capturado:
///   Visible si no es nulo (la caja nunca muestra lo que el global oculta), Orden si no es
///   nulo, Color si no está en blanco. Una capa en blanco cae a la global de ese botón.
/// </summary>
public static class MenuTouchResolucion
{
    /// <summary>
    /// El orden de un botón sin orden propio en la caja: lo deja después de los que sí lo tienen.
    /// </summary>
    public const int OrdenSinConfigurar = 999999;

    /// <summary>Las capas de la caja de UN botón, con la MISMA semántica de nulos que el renglón
    /// persistido: <c>Visible</c> nulo = «no configurado, sigue el global»; <c>Orden</c> nulo =
    /// sin opinión; <c>Color</c> en blanco = sigue el global.</summary>
    public readonly struct ConfigCaja(bool? visible, int? orden, string color)
    {
        public bool? Visible { get; } = visible;
        public int? Orden { get; } = orden;
        public string Color { get; } = color;
    }

    /// <summary>La línea FINAL de un botón en una caja: qué se dibuja y en qué lugar.</summary>
    public readonly struct Resuelto
    {
        public Resuelto(bool visible, int orden, string color)
        {
            Visible = visible;
            Orden = orden;
            Color = color ?? string.Empty;
        }
        public bool Visible { get; }
        public int Orden { get; }
        public string Color { get; }
    }

    /// <summary>
    /// Resuelve un botón: sin <paramref name="cfg"/> sigue el global; con ella, cada capa
    /// capturada gana y las vacías caen al global.
    /// </summary>
    public static Resuelto Resolver(bool visibleGlobal, string colorGlobal, ConfigCaja? cfg)
    {
        if (!cfg.HasValue)
            return new Resuelto(visibleGlobal, OrdenSinConfigurar, colorGlobal ?? string.Empty);

        var c = cfg.Value;
        // AND with the global value: a till can hide a button but can never show one that the
        // global setting hides. A null Visible keeps the global value.
        bool visible = visibleGlobal && c.Visible.GetValueOrDefault(true);
        int orden = c.Orden.GetValueOrDefault(OrdenSinConfigurar);
        // A blank till colour falls back to the global one, and a null global colour becomes an
        // empty string.
        string color = !string.IsNullOrWhiteSpace(c.Color) ? c.Color : colorGlobal ?? string.Empty;
        return new Resuelto(visible, orden, color);
    }

    ///<summary>JOIN del renglón del botón contra la tabla de config POR CAJA:
    ///«<c>LEFT JOIN dbo.{tabla} {aliasConfig} ON {aliasConfig}.{columnaLlave} =
    ///{aliasBase}.{columnaLlave} AND {aliasConfig}.IdCaja = idCaja</c>».</summary>
    public static string JoinSql(string tablaConfig, string aliasConfig,
        string columnaLlave, string aliasBase, int idCaja)
    {
        // The alias may be given with or without a trailing dot. When it is blank, the key column
        // is used without a prefix.
        string b = string.IsNullOrWhiteSpace(aliasBase) ? "" : aliasBase.Trim().TrimEnd('.') + ".";
        // The table, alias and key are interpolated with no validation, so only fixed names from
        // code should be passed.
        return $"LEFT JOIN dbo.{tablaConfig} {aliasConfig} " +
               $"ON {aliasConfig}.{columnaLlave} = {b}{columnaLlave} AND {aliasConfig}.IdCaja = {idCaja}";
    }

    ///<summary>«<c>ISNULL({cfg}.Visible, 1) = 1</c>» — sin renglón o sin opinión el botón sigue
    ///visible; la caja solo puede ocultarlo.</summary>
    public static string VisibleSql(string aliasConfig) => $"ISNULL({aliasConfig}.Visible, 1) = 1";

    ///<summary>«<c>ISNULL({cfg}.Orden, 999999), {desempate}</c>». OJO: el desempate es UNA sola
    ///columna SIN prefijo de alias (p.ex. <c>"Nombre"</c> o <c>"Descripcion"</c>).</summary>
    public static string OrdenSql(string aliasConfig, string desempate = "Nombre")
        => $"ISNULL({aliasConfig}.Orden, {OrdenSinConfigurar}), {desempate}";

    ///<summary><c>{alias}.ColorBoton</c> trae entero o «#RRGGBB». Vacío (o sin renglón) cae al
    /// global. «#RRGGBB» se convierte a entero con alfa FF; otra cosa, con TRY_CONVERT(INT).</summary>
    public static string ColorSql(string aliasConfig, string colorGlobal)
    {
        // Blank text turns into NULL, so COALESCE falls through to the global colour.
        string cte = "NULLIF(LTRIM(RTRIM(" + aliasConfig + ".ColorBoton)),'')";
        // Only "#"+6 characters is read as hex. The style-1 conversion reads '0xFFRRGGBB' as
        // binary, so alpha is FF, as in LeerColorCaja.
        return $"COALESCE(CASE WHEN LEFT({cte},1) = '#' AND LEN({cte}) = 7 " +
               $"THEN TRY_CONVERT(INT, TRY_CONVERT(VARBINARY(4), '0xFF' + SUBSTRING({cte},2,6), 1)) " +
               $"ELSE TRY_CONVERT(INT, {cte}) END, {colorGlobal})";
    }

    /// <summary>El texto «#RRGGBB» con el que se captura un color propio (el alfa se descarta).</summary>
    public static string ColorCajaTexto(int argb)
    {
        // The alpha byte is dropped. LeerColorCaja reads this text back with alpha FF.
        return "#" +
               ((argb >> 16) & 0xFF).ToString("X2") +
               ((argb >> 8) & 0xFF).ToString("X2") +
               (argb & 0xFF).ToString("X2");
    }

    /// <summary>
    /// El texto de color de una caja → el argb, o <c>null</c> si está vacío o no es legible:
    /// «#RRGGBB» da el color con alfa FF; un entero se toma tal cual.
    /// </summary>
    public static int? LeerColorCaja(string? texto)
    {
        string t = (texto ?? string.Empty).Trim();
        if (t.Length == 0) return null;
        // «#RRGGBB» SIN alfa → alfa FF (opaco).
        if (t[0] == '#')
        {
            // Forms like "#RGB" or "#AARRGGBB" are rejected and return null.
            if (t.Length != 7) return null;
            if (!int.TryParse(t.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgbHex)) return null;
            // unchecked is needed because 0xFF000000 is larger than int.MaxValue. The result is
            // negative as an int, which is the normal form for an opaque ARGB value.
            return unchecked((int)0xFF000000 | rgbHex);
        }
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int argbEntero)) return null;
        return argbEntero;
    }
}
