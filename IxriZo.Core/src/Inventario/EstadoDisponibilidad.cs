namespace IxriZo.Core.Inventario;

/// <summary>Cuánto queda de un platillo según la existencia de sus insumos.</summary>
public enum EstadoDisponibilidad
{
    Indeterminado,
    SinReceta,
    Disponible,
    PorAgotarse,
    Agotado,
}
