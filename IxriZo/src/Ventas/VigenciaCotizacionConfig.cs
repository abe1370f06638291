using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Parámetro <c>COTIZACION_VIGENCIA_DIAS</c>: días que vale una cotización; 0 (o sin valor) = no vence.
/// </summary>
public static class VigenciaCotizacionConfig
{
    public const string Clave = "COTIZACION_VIGENCIA_DIAS";

    /// <summary>Los días de vigencia; un valor ilegible o negativo cuenta como 0 (no vence).</summary>
    public static int Dias
    {
        get
        {
            try
            {
                string valor = (new ConfigService().Get(Clave) ?? string.Empty).Trim();
                return int.TryParse(valor, out int dias) && dias > 0 ? dias : 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VigenciaCotizacionConfig] " + ex.Message);
                return 0;
            }
        }
    }
}
