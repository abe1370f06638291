namespace IxriZo.Core.Gastos;

/// <summary>Cómo se pagó un gasto: en efectivo de la caja, por transferencia o a crédito.</summary>
public enum FormaPagoGasto
{
    EfectivoCaja,
    Transferencia,
    Credito,
    Efectivo = EfectivoCaja,
    EnCaja = EfectivoCaja,
    EnCuenta = Transferencia,
    AlCredito = Credito
}
