namespace IxriZo.Core.Inventario;

/// <summary>De dónde salió el costo con que se valuó un renglón.</summary>
public enum FuenteCosto
{
    Promedio,
    Ultimo,
    Catalogo,
    SinCosto,
}
