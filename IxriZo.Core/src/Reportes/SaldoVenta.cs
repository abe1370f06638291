/*
 * Types for a sales document's movements. Each movement carries its effect as a charge, payment,
 * returned amount or credit. DocumentoConSaldo holds the rows with a running balance and index,
 * plus the aggregated totals. Its internal constructor means only code in the same assembly builds
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Reportes;

public readonly record struct MovimientoVenta(
    RenglonVenta Tipo,
    DateTime? Fecha,
    long Secuencia,
    decimal Importe,
    bool EsCargo = false);

public readonly record struct EfectoRenglon(
    decimal Cargo,
    decimal Abono,
    decimal Regresado,
    decimal Credito)
{
    /// <summary>
    /// Only a charge or a payment moves the balance, so returned amounts and credit alone leave it
    /// unchanged.
    /// </summary>
    public bool MueveSaldo => Cargo != 0m || Abono != 0m;
}

public readonly record struct RenglonConSaldo(
    MovimientoVenta Movimiento,
    EfectoRenglon Efecto,
    decimal Saldo,
    int Indice);

public sealed class DocumentoConSaldo
{
    internal DocumentoConSaldo(
        decimal total,
        IReadOnlyList<RenglonConSaldo> renglones,
        decimal cargos,
        decimal abonos,
        decimal regresado,
        decimal credito)
    {
        Total = total;
        Renglones = renglones;
        Cargos = cargos;
        Abonos = abonos;
        Regresado = regresado;
        Credito = credito;
    }

    public decimal Total { get; }
    public IReadOnlyList<RenglonConSaldo> Renglones { get; }

    public decimal Cargos { get; }
    public decimal Abonos { get; }
    public decimal SaldoFinal => Cargos - Abonos;

    public decimal Regresado { get; }
    /// <summary>
    /// The value is floored at zero. For example, Total 100 with Regresado 120 gives 0.
    /// </summary>
    public decimal VentaNeta => Math.Max(0m, Total - Regresado);

    public decimal Credito { get; }
}
