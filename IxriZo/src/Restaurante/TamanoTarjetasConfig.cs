using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Clave de config y lectura del tamaño de tarjetas. Vive aparte de
/// RepartoPantallaComanda para no mezclar lectura de BD con la lógica pura.
/// </summary>
public static class TamanoTarjetasConfig
{
    public const string Clave = "REST_TAMANO_TARJETAS";

    /// <summary>Tamaño de tarjetas configurado ("REST_TAMANO_TARJETAS"); default si falla la lectura.</summary>
    public static TamanoTarjetasComanda Leer()
    {
        // Any error while reading or parsing the setting is logged at debug level and falls back
        // to Normal, so the screen always gets a size.
        try { return RepartoPantallaComanda.LeerTamano(new ConfigService().Get(Clave)); }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[TamanoTarjetas] " + ex.Message); return TamanoTarjetasComanda.Normal; }
    }
}
