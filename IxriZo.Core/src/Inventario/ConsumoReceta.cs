namespace IxriZo.Core.Inventario;

/// <summary>
/// Lo que se descuenta de un insumo al explotar una receta.
/// </summary>
/// <param name="Nivel">Profundidad más cercana a la que apareció.</param>
/// <param name="Motivo">Por qué ahí se dejó de bajar.</param>
public readonly record struct ConsumoReceta(
    int IdArticulo,
    decimal Cantidad,
    int Nivel,
    MotivoHoja Motivo);
