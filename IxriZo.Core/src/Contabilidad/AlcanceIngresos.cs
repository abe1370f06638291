namespace IxriZo.Core.Contabilidad;

/// <summary>Qué ventas entran a la póliza de ingresos del periodo.</summary>
public enum AlcanceIngresos
{
    /// <summary>Todas las ventas del periodo.</summary>
    TodoElPeriodo,
    /// <summary>Solo las ventas que no se facturaron.</summary>
    SoloNoFacturado,
    TodasLasVentasDelPeriodo = TodoElPeriodo
}
