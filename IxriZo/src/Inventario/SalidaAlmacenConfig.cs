using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Parámetros de la salida de almacén: cuánto sale sin autorizar y el máximo que no sale ni
/// autorizando. Se guardan en cultura invariante; 0 (o vacío) apaga cada uno.
/// </summary>
public static class SalidaAlmacenConfig
{
    public const string ClaveSinAutorizacion = "INV_SALIDA_SIN_AUTORIZACION";
    public const string ClaveMaximo = "INV_SALIDA_MAXIMO";

    public static PoliticaSalida Politica
    {
        get
        {
            try
            {
                var cfg = new ConfigService();
                return new PoliticaSalida(Leer(cfg.Get(ClaveSinAutorizacion)), Leer(cfg.Get(ClaveMaximo)));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[SalidaAlmacenConfig] " + ex.Message);
                return new PoliticaSalida();
            }
        }
    }

    private static decimal Leer(string? raw) =>
        decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0m ? v : 0m;
}
