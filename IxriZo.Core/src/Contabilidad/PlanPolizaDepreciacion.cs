/*
 * Planned depreciation entry that derives, from its lines and totals, whether it has lines to post
 * and whether it balances.
 */
using System;
using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

public sealed record PlanPolizaDepreciacion(
    IReadOnlyList<PartidaIngreso> Partidas, decimal TotalCargos, decimal TotalAbonos,
    IReadOnlyList<DepreciacionMensual> Detalle, string Motivo)
{
    public bool Emite => Partidas.Count > 0;
    public decimal Descuadre => decimal.Round(TotalCargos - TotalAbonos, 4);
    /// <summary>
    /// Differences under one cent are tolerated: 100.005 against 100 still balances.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.01m;
}
