namespace IxriZo.Core.Compras;

/// <summary>Sobre qué monto se saca el porcentaje de utilidad.</summary>
public enum BaseMargen
{
    /// <summary>Mark up: la utilidad entre el costo.</summary>
    SobreCosto,
    /// <summary>Mark down: la utilidad entre el precio de venta.</summary>
    SobreVenta,
}
