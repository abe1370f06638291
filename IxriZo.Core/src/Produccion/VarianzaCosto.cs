namespace IxriZo.Core.Produccion;

/// <summary>
/// Varianza de costo estándar vs. real (precio, cantidad y total).
/// </summary>
public readonly record struct VarianzaCosto(decimal Precio, decimal Cantidad, decimal Total);

/// <summary>
/// Consumo de un insumo en una línea de producción: cantidad y costo unitario.
/// </summary>
public readonly record struct ConsumoInsumo(int IdArticulo, decimal Cantidad, decimal CostoUnitario);

/// <summary>
/// Mano de obra (horas y costo por hora).
/// </summary>
public readonly record struct ManoObra(decimal Horas, decimal CostoHora);

/// <summary>
/// Resultado del cálculo de costo de una línea de producción.
/// </summary>
public readonly record struct CostoProduccion(decimal Material, decimal ManoObra, decimal Indirectos,
    decimal Total, decimal CostoUnitario);
