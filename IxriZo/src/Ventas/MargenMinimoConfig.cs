using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Piso de ganancia con el que se cobra una línea.
/// </summary>
/// <remarks>
/// <para>
/// <b>0, apagado, por defecto.</b>
/// </para>
/// <para>
/// El valor se captura como PORCENTAJE —35, no 0.35— y se usa tal cual.
/// </para>
/// </remarks>
public static class MargenMinimoConfig
{
    public const string ClaveMargenMinimo = "PRECIO_MARGEN_MINIMO_PCT";

    /// <summary>
    /// Qué hacer con una oferta que baja del piso.
    /// </summary>
    public const string ClaveModoOferta = "OFERTA_BAJO_COSTO_MODO";

    private static readonly object _lock = new();
    private static decimal? _margen;
    private static Core.Ventas.ModoOfertaBajoCosto? _modo;

    /// <summary>Piso en PORCENTAJE (35 = 35 %). 0, o negativo, lo apaga.</summary>
    public static decimal MargenMinimoPct
    {
        get
        {
            lock (_lock)
            {
                // Read once and kept until Refrescar; a failed read caches 0, which turns the
                // floor off.
                if (_margen.HasValue) return _margen.Value;
                decimal v = 0m;
                try { v = DescuentoPoliticaConfig.Porcentaje(new ConfigService().Get(ClaveMargenMinimo)); }
                catch (Exception ex) { AppLogger.Debug("[MargenMinimoConfig] " + ex.Message); }
                _margen = v;
                return v;
            }
        }
    }

    /// <summary>Que haya un piso mayor que cero.</summary>
    public static bool HayPiso => MargenMinimoPct > 0;

    public static Core.Ventas.ModoOfertaBajoCosto ModoOferta
    {
        get
        {
            lock (_lock)
            {
                if (_modo.HasValue) return _modo.Value;
                // Apagado is the value kept if reading the mode throws.
                Core.Ventas.ModoOfertaBajoCosto v = Core.Ventas.ModoOfertaBajoCosto.Avisar;
                try { v = Core.Ventas.MargenMinimoRegla.ModoDesdeConfig(new ConfigService().Get(ClaveModoOferta)); }
                catch (Exception ex) { AppLogger.Debug("[MargenMinimoConfig] " + ex.Message); }
                _modo = v;
                return v;
            }
        }
    }

    /// <summary>Olvida el valor para que el siguiente cobro lo vuelva a leer.</summary>
    public static void Refrescar()
    {
        // Both values are forgotten together so the floor and the offer mode are always re-read
        // from the same configuration.
        lock (_lock) { _margen = null; _modo = null; }
    }
}
