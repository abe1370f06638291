/*
 * Reads the report header, format and watermark settings from the configuration service into a
 * ReporteConfig. Every property starts at its default, and Cargar overwrites it key by key. If a
 * read throws, the error is logged and the object is returned anyway: keys already read keep their
 * values and the rest stay at their defaults. The PDF, Excel and print code call Cargar on every
 * export, so each export sees the current values.
 */
using System;
using System.Drawing;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Reportes;

/// <summary>
/// Configuración de encabezado y formato leída de GEN_CONFIG para usarse
/// al exportar a PDF/Excel/CSV y al imprimir.
/// </summary>
internal sealed class ReporteConfig
{
    public string NombreEmpresa { get; set; } = string.Empty;
    public string Subtitulo { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    public string PiePagina { get; set; } = string.Empty;
    public bool IncluirCajaTienda { get; set; } = true;
    public bool IncluirUsuario { get; set; } = true;
    public bool IncluirFecha { get; set; } = true;
    public string Orientacion { get; set; } = "Vertical";
    /// <summary>
    /// This blue is the default header fill. It also colours the report title and the rule under
    /// the letterhead in the PDF.
    /// </summary>
    public Color ColorCabeceraFondo { get; set; } = Color.FromArgb(46, 95, 163);
    public Color ColorCabeceraTexto { get; set; } = Color.White;

    // ── Impresión ────────────────────────────────────────────────────
    /// <summary>Familia tipográfica del PDF/vista previa (RPT_FUENTE).</summary>
    public string Fuente { get; set; } = string.Empty;
    /// <summary>Tipo de marca de agua (RPT_MARCA_AGUA_TIPO).</summary>
    public string MarcaAguaTipo { get; set; } = string.Empty;
    /// <summary>Texto de la marca de agua (RPT_MARCA_AGUA_TEXTO).</summary>
    public string MarcaAguaTexto { get; set; } = string.Empty;
    /// <summary>Intensidad de la marca de agua (RPT_MARCA_AGUA_INTENSIDAD).</summary>
    public string MarcaAguaIntensidad { get; set; } = string.Empty;

    public static ReporteConfig Cargar()
    {
        ReporteConfig result = new();
        try
        {
            ConfigService svc = new();
            result.NombreEmpresa   = svc.Get("RPT_NOMBRE_EMPRESA");
            result.Subtitulo       = svc.Get("RPT_SUBTITULO");
            result.Direccion       = svc.Get("RPT_DIRECCION");
            result.Telefono        = svc.Get("RPT_TELEFONO");
            result.PiePagina       = svc.Get("RPT_PIE_PAGINA");
            result.LogoPath        = svc.Get("RPT_LOGO_PATH");

            string caja = svc.Get("RPT_INCLUIR_CAJA_TIENDA");
            // Only the exact value "0" turns the option off. Missing, empty, "1" or any other text
            // leaves it on. The same rule applies to the user and date flags below.
            result.IncluirCajaTienda = string.IsNullOrEmpty(caja) || caja != "0";

            string usr = svc.Get("RPT_INCLUIR_USUARIO");
            result.IncluirUsuario = string.IsNullOrEmpty(usr) || usr != "0";

            string fecha = svc.Get("RPT_INCLUIR_FECHA_EXPORTACION");
            result.IncluirFecha = string.IsNullOrEmpty(fecha) || fecha != "0";

            string orient = svc.Get("RPT_ORIENTACION");
            // An empty value keeps "Vertical". Any value other than "Horizontal", compared
            // ignoring case, prints in portrait.
            if (!string.IsNullOrEmpty(orient)) result.Orientacion = orient;

            // The current default is passed as the fallback, so a missing or unparsable colour
            // keeps the built-in one.
            result.ColorCabeceraFondo = ParseColor(svc.Get("RPT_COLOR_CABECERA_FONDO"), result.ColorCabeceraFondo);
            result.ColorCabeceraTexto = ParseColor(svc.Get("RPT_COLOR_CABECERA_TEXTO"), result.ColorCabeceraTexto);

            // If Get returns null, these properties become empty strings.
            result.Fuente                 = svc.Get("RPT_FUENTE") ?? string.Empty;
            result.MarcaAguaTipo          = svc.Get("RPT_MARCA_AGUA_TIPO") ?? string.Empty;
            result.MarcaAguaTexto         = svc.Get("RPT_MARCA_AGUA_TEXTO") ?? string.Empty;
            result.MarcaAguaIntensidad    = svc.Get("RPT_MARCA_AGUA_INTENSIDAD") ?? string.Empty;
        }
        catch (Exception ex) { AppLogger.Debug("[ReporteConfig] " + ex.Message); }
        return result;
    }

    private static Color ParseColor(string? hex, Color fallback)
    {
        try
        {
            // ColorTranslator.FromHtml accepts forms such as "#2E5FA3" or a named colour like
            // "Red". Text it cannot parse throws, and the catch below returns the fallback.
            if (!string.IsNullOrWhiteSpace(hex))
                return ColorTranslator.FromHtml(hex.Trim());
        }
        catch (Exception ex) { AppLogger.Debug("[ReporteConfig] " + ex.Message); }
        return fallback;
    }
}
