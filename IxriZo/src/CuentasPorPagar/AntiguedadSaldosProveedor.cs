/*
 * One supplier's aging-report row: balances split into a current bucket and four overdue buckets,
 * with the total and the overdue percentage derived on each read.
 */
namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Reporte de antigüedad de saldos por proveedor (aging report).
/// Equivalente al progBandejaCxP.pg_rptAntiguedadSaldosProveedor.
/// </summary>
public sealed class AntiguedadSaldosProveedor
{
    public int    IdProveedor { get; set; }
    public string Proveedor   { get; set; } = "";
    public string RFC         { get; set; } = "";
    public decimal Corriente  { get; set; }
    public decimal Dias1_30   { get; set; }
    public decimal Dias31_60  { get; set; }
    public decimal Dias61_90  { get; set; }
    public decimal Mas90      { get; set; }
    public decimal Total      => Corriente + Dias1_30 + Dias31_60 + Dias61_90 + Mas90;

    /// <summary>
    /// Everything except Corriente counts as overdue. For example, 600 current, 300 at 1–30 days
    /// and 100 over 90 days gives 400/1000*100 = 40.0. A Total of zero or less yields 0 instead of
    /// dividing.
    /// </summary>
    public decimal PorcentajeVencido =>
        Total > 0 ? Math.Round((Dias1_30 + Dias31_60 + Dias61_90 + Mas90) / Total * 100, 1) : 0;
}
