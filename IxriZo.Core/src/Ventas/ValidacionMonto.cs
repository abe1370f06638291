namespace IxriZo.Core.Ventas;

/// <summary>
/// Veredicto de la validación clásica del monto de la línea contra el precio.
/// </summary>
public enum ValidacionMonto
{
    /// <summary>El monto es válido: la venta sigue.</summary>
    Ok,

    /// <summary>El monto es igual al precio.</summary>
    IgualAlPrecio,

    /// <summary>El monto excede el precio.</summary>
    ExcedePrecio,

    /// <summary>Sin precio definido (precio cero).</summary>
    SinPrecio,
}
