namespace IxriZo.Core.Inventario;

/// <summary>
/// Un renglón de receta: cuánto del componente pide una unidad del padre.
/// </summary>
public readonly record struct ComponenteReceta(
    int IdArticuloPadre,
    int IdArticuloComponente,
    decimal Cantidad);
