using System.Collections.Generic;
using IxriZo.Core.Recargas;

namespace IxriZo.Recargas;

/// <summary>
/// Resultado de una pasada del procesador de recargas pendientes: cuántas procesó y cuáles confirmó el
/// proveedor como entregadas sin que se hayan cobrado.
/// </summary>
public sealed record ResultadoColaRecargas(
    int Procesadas,
    IReadOnlyList<RecargaAprobadaSinCobrar> AprobadasSinCobrar);
