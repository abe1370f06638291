namespace IxriZo.Core.Ventas;

/// <summary>Sobre qué se calcula una comisión (se guarda como número).</summary>
public enum BaseComision
{
    /// <summary>Porcentaje del importe cobrado.</summary>
    PorcentajeVenta,
    /// <summary>Porcentaje de la utilidad (importe menos costo).</summary>
    PorcentajeUtilidad,
    /// <summary>Monto fijo por unidad vendida.</summary>
    MontoPorUnidad,
}
