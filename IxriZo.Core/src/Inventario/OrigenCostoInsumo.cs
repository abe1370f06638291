namespace IxriZo.Core.Inventario;

/// <summary>De qué costo salió el de un insumo.</summary>
public enum OrigenCostoInsumo
{
    SinCosto,
    /// <summary>Último costo.</summary>
    Ultimo,
    /// <summary>Costo promedio.</summary>
    Promedio,
    /// <summary>PEPS.</summary>
    Peps,
}
