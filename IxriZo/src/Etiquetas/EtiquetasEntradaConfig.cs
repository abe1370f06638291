using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Etiquetas;

/// <summary>
/// Parámetros: si al guardar una entrada al almacén se ofrece imprimir las etiquetas de las
/// piezas recibidas, y el tope de etiquetas por movimiento (0 = sin tope).
/// </summary>
public static class EtiquetasEntradaConfig
{
    public const string Clave = "INV_ETIQUETAS_ENTRADA";
    public const string ClaveTope = "INV_ETIQUETAS_TOPE";

    /// <summary>Apagado salvo TRUE/1/SI.</summary>
    public static bool Activo
    {
        get
        {
            try
            {
                string raw = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                return raw == "1" || raw.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                       || raw.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[EtiquetasEntradaConfig] " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>El tope guardado (en cultura invariante); vacío o ilegible = 0, sin tope.</summary>
    public static int Tope
    {
        get
        {
            try
            {
                return decimal.TryParse(new ConfigService().Get(ClaveTope), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0m
                    ? (int)v : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[EtiquetasEntradaConfig] " + ex.Message);
                return 0;
            }
        }
    }
}
