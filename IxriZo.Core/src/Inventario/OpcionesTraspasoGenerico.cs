namespace IxriZo.Core.Inventario;

/// <summary>
/// Opciones del traspaso por artículo genérico.
/// </summary>
public sealed class OpcionesTraspasoGenerico
{
    /// <summary>El traspaso por artículo genérico está encendido.</summary>
    public bool Activo { get; set; } = true;

    /// <summary>Sólo entran artículos de las categorías ligadas.</summary>
    public bool ExigeCategoria { get; set; } = true;

    /// <summary>Lo escaneado de más se recorta a lo disponible en vez de descartarse.</summary>
    public bool RecortaADisponible { get; set; } = true;

    /// <summary>Tope de renglones del traspaso; cero o menos, sin tope.</summary>
    public int MaxRenglones { get; set; }
}
