using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// A qué fecha se sella una póliza, y si su fecha no corresponde a cuando
/// sucedió el hecho.
/// </summary>
public readonly record struct FechaAsiento(
    DateTime Fecha,
    bool Movida,
    bool SinDonde,
    PeriodoContable PeriodoDelHecho,
    PeriodoContable PeriodoDeHoy);
