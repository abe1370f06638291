/*
 * Immutable record holding two read-only integer lists, Orden and Ciclo.
 */
using System.Collections.Generic;
namespace IxriZo.Core.Produccion;
public sealed record OrdenDocumento(IReadOnlyList<int> Orden, IReadOnlyList<int> Ciclo);
