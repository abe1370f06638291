using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Activo fijo. MOI NO incluye IVA:
/// el IVA es acreditable (IVA pagado en adquisiciones) y no es parte del costo
/// del bien.
/// </summary>
/// <param name="Moi">
/// Monto Original de la Inversión: lo que costó el bien, SIN IVA.
/// </param>
/// <param name="FechaAdquisicion">
/// El mes de la adquisición no cuenta como mes de uso: la depreciación empieza al mes SIGUIENTE.
/// </param>
/// <param name="FechaBaja">
/// Venta o baja del activo. Si el activo ya no está en uso, deja de depreciar
/// desde ese mes; sin fecha, no deja de depreciar.
/// </param>
/// <param name="DepreciacionAcumuladaPrevia">
/// La depreciación acumulada hasta antes de usar esta herramienta. Sin este valor,
/// la cuota mensual y el último mes (el que ajusta al centavo) se calcularían mal.
/// </param>
public sealed record ActivoFijo(
    int IdActivo, string Descripcion, int IdTipo, decimal Moi,
    DateTime FechaAdquisicion, EstadoActivo Estado = EstadoActivo.EnUso,
    DateTime? FechaBaja = null, decimal DepreciacionAcumuladaPrevia = 0m);
