namespace IxriZo.Clientes;

/// <summary>
/// Componentes del saldo contable de un cliente.
///
/// SALDO REAL (cuenta corriente) = SaldoInicial + VentasCredito + OtrosCargos
///                                - Pagos - OtrosAbonos - Bonificaciones - Descuentos
/// </summary>
public sealed class DesgloseSaldo
{
    public decimal SaldoInicial  { get; set; }
    public decimal VentasCredito { get; set; }
    public decimal OtrosCargos   { get; set; }
    public decimal Pagos         { get; set; }
    public decimal OtrosAbonos   { get; set; }
    public decimal Bonificaciones { get; set; }
    public decimal Descuentos    { get; set; }

    /// <summary>
    /// All seven components are expected as non-negative amounts; a negative payment, for example,
    /// would raise the balance. Example: 100 + 50 + 0 - 30 - 0 - 5 - 5 = 110.
    /// </summary>
    public decimal SaldoCalculado =>
        SaldoInicial + VentasCredito + OtrosCargos
        - Pagos - OtrosAbonos - Bonificaciones - Descuentos;
}
