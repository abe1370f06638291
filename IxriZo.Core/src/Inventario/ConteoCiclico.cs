using System;

namespace IxriZo.Core.Inventario;

/// <summary>Clase ABC de un artículo para el conteo cíclico.</summary>
public enum ClaseAbc { A, B, C, SinClasificar }

/// <param name="IdArticulo">El artículo.</param>
/// <param name="Clase">Su clase ABC.</param>
/// <param name="UltimoConteo">Fecha de su último conteo físico; null si no se
/// tiene registro.</param>
/// <param name="Existencia">La existencia del artículo.</param>
/// <param name="TuvoMovimiento">Si tuvo movimiento.</param>
public readonly record struct ArticuloCiclo(
    int IdArticulo, ClaseAbc Clase, DateTime? UltimoConteo, decimal Existencia, bool TuvoMovimiento);
