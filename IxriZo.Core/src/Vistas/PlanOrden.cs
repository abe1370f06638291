using System.Collections.Generic;

namespace IxriZo.Core.Vistas;

/// <summary>
/// Plan de corrimiento del orden de las filas
/// a partir de un OrdenItem dado.
/// </summary>
public sealed record PlanOrden(
    int OrdenItem,
    IReadOnlyList<(int Id, int NuevoOrden)> Corrimientos);
