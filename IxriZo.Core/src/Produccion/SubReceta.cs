using System.Collections.Generic;

namespace IxriZo.Core.Produccion;

// Requerimientos de insumos por receta (directos y sub-receta)

/// <summary>
/// Requerimiento de un insumo: artículo y cantidad requerida.
/// </summary>
public readonly record struct InsumoRequerido(int IdArticulo, decimal CantidadRequerida);

/// <summary>
/// Nodo de receta (insumos directos + sub-recetas).
/// </summary>
public sealed record RecetaNodo(
    decimal RendimientoBase,
    IReadOnlyList<InsumoReceta> Insumos,
    IReadOnlyList<SubReceta> SubRecetas);

/// <summary>
/// Sub-receta: receta anidada con su cantidad base y porcentaje de merma.
/// </summary>
public readonly record struct SubReceta(decimal CantidadBase, decimal MermaPct, RecetaNodo Receta);
