/*
 * Holds a stored balance, a recomputed balance and their breakdown, and flags any gap of 0.01 or
 * more in either direction.
 */
using System;

namespace IxriZo.Clientes;

public sealed class ResultadoVerificacion
{
    public decimal SaldoAlmacenado { get; set; }
    public decimal SaldoCalculado  { get; set; }
    public decimal Diferencia => Math.Abs(SaldoAlmacenado - SaldoCalculado);
    public bool HayDiscrepancia => Diferencia >= 0.01m;
    public DesgloseSaldo Desglose { get; set; } = new();
}
