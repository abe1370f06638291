namespace IxriZo.Ventas;

/// <summary>
/// Configuración para exigir cliente en cotizaciones.
/// </summary>
public static class ClienteCotizacionConfig
{
    /// <summary>
    /// Setting key; changing this text stops lookups of values saved under the old key.
    /// </summary>
    public const string Clave = "COTIZACION_EXIGE_CLIENTE";
}
