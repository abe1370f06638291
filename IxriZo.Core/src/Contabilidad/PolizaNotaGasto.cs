using IxriZo.Core.Gastos;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Datos contables de una nota de crédito de gasto cuya póliza se revierte.
/// </summary>
/// <param name="IdNota">Identificador de la nota.</param>
/// <param name="Folio">Folio informativo.</param>
/// <param name="Concepto">Concepto / descripción del documento contable.</param>
/// <param name="Total">Importe de la nota a revertir.</param>
/// <param name="Iva">IVA a revertir.</param>
/// <param name="Deducible">Si el IVA original fue acreditable.</param>
/// <param name="Destino">Dónde se aplica la nota.</param>
/// <param name="CuentaCategoria">Cuenta de gasto revertida; null = la del catálogo.</param>
/// <param name="IvaNoAcreditablePorUso"><c>true</c> = el IVA original no era acreditable por su uso.</param>
/// <param name="IvaRetenido">Retención de IVA original. 0 = no retenía IVA.</param>
/// <param name="IsrRetenido">Retención de ISR original. 0 = no retenía ISR.</param>
/// <param name="LocalRetenido">Retención local original. 0 = no había retención local.</param>
/// <param name="TipoOperacionDiot">Tipo de operación DIOT del gasto original, o <c>null</c>.</param>
public sealed record NotaGastoContable(
    int IdNota,
    string Folio,
    string Concepto,
    decimal Total,
    decimal Iva,
    bool Deducible,
    DestinoNotaGasto Destino,
    string? CuentaCategoria = null,
    bool IvaNoAcreditablePorUso = false,
    decimal IvaRetenido = 0m,
    decimal IsrRetenido = 0m,
    decimal LocalRetenido = 0m,
    string? TipoOperacionDiot = null);

/// <summary>
/// La póliza de una nota de crédito reproduce la póliza del egreso normal
/// (<see cref="PolizaGastoPlan"/>) y la invierte.
/// </summary>
public static class PolizaNotaGastoPlan
{
    public const string Origen = "NotaGasto";
    public const string OrigenCancelacion = "CancelacionNotaGasto";
    public const string PrefijoConcepto = "Nota de crédito";

    /// <summary>Construye el plan de póliza que revierte la nota de crédito.</summary>
    public static PlanPolizaGasto Construir(NotaGastoContable n, CuentasGasto cuentas)
    {
        // Null inputs yield an empty plan with a reason instead of throwing, so callers always
        // receive a plan to inspect.
        if (n is null) return Vacio("No se recibió la nota de crédito.");
        if (cuentas is null) return Vacio("No se recibió el catálogo de cuentas.");

        // Destino -> contrapartida del egreso normal: Caja produce Caja, Deuda produce
        // Proveedores y el resto produce Bancos.
        var destino = n.Destino switch
        {
            DestinoNotaGasto.Caja => ContrapartidaGasto.Caja,
            DestinoNotaGasto.Deuda => ContrapartidaGasto.Proveedores,
            _ => ContrapartidaGasto.Bancos,
        };

        // Saldo: la contrapartida de Bancos se lleva a la cuenta de Proveedores.
        var cuentasConciliadas = n.Destino == DestinoNotaGasto.Saldo
            ? cuentas with { Bancos = cuentas.Proveedores }
            : cuentas;

        // For Saldo, Bancos is replaced by Proveedores, so a blank Proveedores account would leave
        // the counterpart line with no account and is rejected here.
        if (n.Destino == DestinoNotaGasto.Saldo && string.IsNullOrWhiteSpace(cuentas.Proveedores))
            return Vacio("Falta la cuenta contable de Proveedores. Captúrela en el catálogo.");

        // Reusa exactamente la misma construcción que el egreso normal.
        var plan = PolizaGastoPlan.Construir(
            new GastoContable(n.IdNota, n.Folio, n.Concepto, n.Total, n.Iva, n.Deducible, destino,
                              n.CuentaCategoria,
                              n.IvaRetenido, n.IsrRetenido,
                              n.TipoOperacionDiot,
                              n.IvaNoAcreditablePorUso, n.LocalRetenido),
            cuentasConciliadas);
        // If the normal expense entry would not be issued, the reversal is not issued either, and
        // it carries the same reason.
        if (!plan.Emite) return Vacio(plan.Motivo);

        // Se INVIERTE: todo cargo de la poliza normal pasa a ser abono y viceversa, con el mismo
        // importe. Las leyendas llevan el prefijo de la nota de crédito.
        var invertidas = plan.Partidas
            .Select(p => new PartidaIngreso(p.Cuenta, $"{PrefijoConcepto} — {p.Concepto}", p.Abono, p.Cargo))
            .ToList();
        // Totals are recomputed from the swapped lines and rounded to two decimals, so the
        // reversed entry's debit total equals the normal entry's credit total and vice versa.
        var totalCargo = Math.Round(invertidas.Sum(p => p.Cargo), 2);
        var totalAbono = Math.Round(invertidas.Sum(p => p.Abono), 2);

        // The reason from the normal entry is passed on unchanged with the reversed lines.
        return new PlanPolizaGasto(invertidas, totalCargo, totalAbono, plan.Motivo);
    }

    /// <summary>
    /// An empty plan has no lines and zero totals, and only the reason explains why nothing was
    /// issued.
    /// </summary>
    private static PlanPolizaGasto Vacio(string motivo)
        => new(Array.Empty<PartidaIngreso>(), 0m, 0m, motivo);
}
