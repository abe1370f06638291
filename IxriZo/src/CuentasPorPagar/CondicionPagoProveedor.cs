/*
 * Carries a supplier's payment terms and credit limit together with current balance figures, from
 * which the remaining credit is derived.
 */
namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Condiciones de pago y límite de crédito por proveedor.
/// Equivalente al progBandejaCxP.pg_Cond_Pago_CxP.
/// </summary>
public sealed class CondicionPagoProveedor
{
    public int     IdCondicion        { get; set; }
    public int     IdProveedor        { get; set; }
    public string  NombreProveedor    { get; set; } = "";
    /// <summary>
    /// Defaults to 30 days of credit when not set.
    /// </summary>
    public int     DiasCredito        { get; set; } = 30;
    public decimal LimiteCredito      { get; set; }
    public string  FormaPagoPreferida { get; set; } = "";
    public decimal DescuentoProntoPago { get; set; }   // %
    public int     DiasDescuento      { get; set; }    // Días para aplicar descuento
    public decimal SaldoActual        { get; set; }
    public decimal SaldoVencido       { get; set; }
    /// <summary>
    /// Clamped at zero so an over-limit supplier shows no credit rather than a negative figure: a
    /// limit of 50,000 with a balance of 62,000 gives 0, not -12,000.
    /// </summary>
    public decimal CreditoDisponible  => Math.Max(0, LimiteCredito - SaldoActual);
    public int     DocumentosPendientes { get; set; }
    public string  Observaciones      { get; set; } = "";
    public string  Usuario            { get; set; } = "";
}
