using System;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Qué hace la caja cuando un precio pasa del máximo al público impreso en el empaque
/// (llave <c>POS_PRECIO_MAXIMO_MODO</c>): vacío = apagado, <c>AVISAR</c> o <c>RECORTAR</c>.
/// </summary>
public static class PrecioMaximoConfig
{
    public const string Clave = "POS_PRECIO_MAXIMO_MODO";

    /// <summary>El modo configurado; si la lectura falla, apagado.</summary>
    public static ModoPrecioMaximo Modo
    {
        get
        {
            try { return PrecioMaximoRegla.LeerModo(new ConfigService().Get(Clave)); }
            catch (Exception ex)
            {
                AppLogger.Debug("[PrecioMaximoConfig] " + ex.Message);
                return ModoPrecioMaximo.Apagado;
            }
        }
    }
}
