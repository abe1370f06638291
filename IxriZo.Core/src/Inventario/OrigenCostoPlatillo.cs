namespace IxriZo.Core.Inventario;

/// <summary>De dónde salió el costo de un platillo.</summary>
public enum OrigenCostoPlatillo
{
    /// <summary>El costo guardado del artículo.</summary>
    Columna,
    /// <summary>Derivado de la receta con todos sus costos.</summary>
    RecetaCompleta,
    /// <summary>Derivado de la receta con insumos sin costo.</summary>
    RecetaIncompleta,
}
