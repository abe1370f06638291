using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion;

/// <summary>
/// Geometría del ticket según el ancho de papel de la terminal.
///
/// El ancho es un valor por terminal (<c>POS_ANCHO_PAPEL_MM</c>), nunca una constante.
/// Cualquier valor distinto de 58 se trata como 80 mm.
///
/// Los márgenes de la página los resuelve <see cref="GeometriaDocumento"/> a partir de un
/// margen lateral fijo y de los márgenes configurados en el sistema.
///
/// Datos:
///   * 80 mm → papel 280; márgenes 8+8; útil 264; columna de títulos 164; 43 guiones.
///   * 58 mm → papel 190; márgenes 8+8; útil 174; columna de títulos 108; 28 guiones.
/// </summary>
internal sealed class PapelTicket
{
    /// <summary>
    /// Clave de la tabla <c>Configuracion</c> con el ancho de papel de la terminal.
    /// </summary>
    public const string ClaveConfig = "POS_ANCHO_PAPEL_MM";

    /// <summary>Margen lateral fijo de cada lado.</summary>
    private const int MargenLateral = 8;

    /// <summary>Ancho del papel en milímetros.</summary>
    public int AnchoMm { get; }

    /// <summary>Ancho de la página.</summary>
    public int PageWidth { get; }

    /// <summary>Margen de cada lado, izquierdo y derecho. Es FIJO: vale igual en
    /// las dos medidas de papel y no depende del ancho de la página.</summary>
    public int Margen => MargenLateral;

    /// <summary>Margen izquierdo de la <b>página</b>.</summary>
    public int MargenIzquierdo { get; }

    /// <summary>Margen derecho de la <b>página</b>.</summary>
    public int MargenDerecho { get; }

    /// <summary>Ancho útil total.</summary>
    public int Util { get; }

    /// <summary>Ancho de la columna de títulos.</summary>
    public int AnchoCaption { get; }

    /// <summary>Ancho de la columna de valores.</summary>
    public int AnchoValor => Util - AnchoCaption;

    /// <summary>Renglón separador en CARACTERES, para la columna que pinta en texto plano.</summary>
    public int Guiones { get; }

    /// <summary>
    /// Any width other than 58 becomes 80, so an unknown or mistyped value still yields a valid
    /// ticket. For example, 57 prints at 80 mm.
    /// </summary>
    public PapelTicket(int anchoMm)
    {
        AnchoMm = anchoMm == 58 ? 58 : 80;

        // These preset values are provisional. Lines 92 to 94 overwrite Util, AnchoCaption and
        // Guiones with what GeometriaDocumento resolves, so only PageWidth stays as set here.
        if (AnchoMm == 58)
        {
            PageWidth    = 190;
            Util         = 174;   // 190 − 8×2
            AnchoCaption = 108;
            Guiones      = 28;
        }
        else
        {
            PageWidth    = 280;
            Util         = 264;   // 280 − 8×2
            AnchoCaption = 164;
            Guiones      = 43;
        }

        // LeerMargen returns null for an absent or invalid margin, and GeometriaDocumento gets
        // that null as is. The resolved margins and widths replace the presets.
        var geo = GeometriaDocumento.Resolver(
            PageWidth,
            MargenLateral,
            AnchoCaption,
            Util,
            true,
            LeerMargen("RPT_MARGEN_IZQUIERDO"),
            LeerMargen("RPT_MARGEN_DERECHO"));

        MargenIzquierdo = geo.MargenIzquierdo;
        MargenDerecho   = geo.MargenDerecho;
        Util            = geo.Util;
        AnchoCaption    = geo.AnchoCaption;
        Guiones         = geo.Guiones;
    }

    /// <summary>
    /// Lee del ConfigService un margen lateral de papel. Regresa null si no hay valor,
    /// si no es un entero o si la lectura falla.
    /// </summary>
    private static int? LeerMargen(string clave)
    {
        try
        {
            // A null from the config read becomes an empty string, so an empty or blank key gives
            // null and not a parse failure.
            var raw = (new ConfigService().Get(clave) ?? string.Empty).Trim();
            return raw.Length > 0
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                    ? v : (int?)null;
        }
        catch { return null; }
    }

    /// <summary>Geometría de la terminal leída del ConfigService; 80 mm si no hay valor.</summary>
    public static PapelTicket Actual()
    {
        // Only here, a value that does not parse falls back to 80. Parsing uses the current
        // culture, unlike LeerMargen, which uses the invariant culture.
        try
        {
            var raw = (new ConfigService().Get(ClaveConfig) ?? string.Empty).Trim();
            return new PapelTicket(
                int.TryParse(raw, out var mm) ? mm : 80);
        }
        catch
        {
            // Un fallo al leer no debe detener la impresión: se usa el ancho de 80 mm.
            return new PapelTicket(80);
        }
    }
}
