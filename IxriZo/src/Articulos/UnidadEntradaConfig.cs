using IxriZo.Configuracion;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;

namespace IxriZo.Articulos;

/// <summary>
/// Si se ofrece la unidad de entrada en cada ámbito, según la configuración.
/// </summary>
public static class UnidadEntradaConfig
{
    /// <summary>
    /// Una lectura de la configuración por ámbito, guardada en caché.
    /// </summary>
    private static readonly Dictionary<AmbitoUnidadEntrada, bool> _cache = new();
    private static readonly object _lock = new();

    public static bool Habilitada(AmbitoUnidadEntrada ambito)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(ambito, out var c)) return c;
            // A failed read defaults to enabled, and that value is cached per scope until
            // Refrescar.
            var v = true;
            try { v = UnidadEntradaPolitica.Habilitada(new ConfigService().Get(UnidadEntradaPolitica.Clave(ambito))); }
            catch (Exception ex) { AppLogger.Debug("[UnidadEntradaConfig] " + ex.Message); }
            // Each scope is cached separately, so reading one scope never fills in another.
            _cache[ambito] = v;
            return v;
        }
    }

    /// <summary>Después de cambiar el interruptor en la pantalla, elimina el caché.</summary>
    public static void Refrescar()
    {
        lock (_lock) _cache.Clear();
    }

    public static bool Ofrecer(AmbitoUnidadEntrada ambito, decimal factor, string nombreEntrada,
        bool codigoYaConvierte = false)
        => UnidadEntradaPolitica.Ofrecer(Habilitada(ambito), factor, nombreEntrada, codigoYaConvierte);

    public static bool Ofrecer(AmbitoUnidadEntrada ambito, UnidadesDeArticulo unidades,
        bool codigoYaConvierte = false)
        => Ofrecer(ambito, unidades.Factor, unidades.Entrada, codigoYaConvierte);
}

/// <summary>
/// El factor, la unidad de salida y la de entrada de un artículo.
/// </summary>
public readonly struct UnidadesDeArticulo
{
    public decimal Factor { get; init; }

    public string Salida { get; init; }

    public string Entrada { get; init; }

    public bool HayEntrada => UnidadEntradaCalculo.HayEntrada(Factor, Entrada);

    public string EtiquetaEntrada => UnidadEntradaCalculo.Etiqueta(Entrada, Factor);

    /// <summary>
    /// A factor of 1 with empty names stands for an article with no separate entry unit.
    /// </summary>
    public static UnidadesDeArticulo Vacia
        => new() { Factor = 1m, Salida = string.Empty, Entrada = string.Empty };
}
