/*
 * One entry of a supplier's electronic account statement. Each row records a charge or a credit
 * with its running balance, currency details and due-date status, with the supplier's name and RFC
 * carried alongside.
 */
namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Movimiento del EDC electrónico de proveedores — equivalente al
/// __vfp/CLIPROVE/EDCPROV.DBF de VFP.
/// </summary>
public sealed class MovimientoProveedor
{
    public long     IdMovimiento  { get; set; }
    public int      IdProveedor   { get; set; }
    public DateTime Fecha         { get; set; }
    public string   TipoDoc       { get; set; } = "";      // Compra / Pago / Factura / EdoCta / Apertura / Anticipo
    public string   SubTipo       { get; set; } = "";      // Folios asociados (igual que el campo SUBTIPO de VFP)
    public string   Folio         { get; set; } = "";
    public decimal  Cargo         { get; set; }
    public decimal  Abono         { get; set; }
    public decimal  SaldoAcumulado { get; set; }
    public decimal  ImporteMXN    { get; set; }
    public string   FormaPago     { get; set; } = "";
    public string   Moneda        { get; set; } = "MXN";
    /// <summary>
    /// Defaults to 1 to match the MXN default currency.
    /// </summary>
    public decimal  TipoCambio    { get; set; } = 1m;
    /// <summary>
    /// Nullable and stored as given, unlike DocumentoPorPagar, which computes its foreign balance
    /// on read.
    /// </summary>
    public decimal? ImporteMoneda { get; set; }
    public string   UUID          { get; set; } = "";
    public string   Referencia    { get; set; } = "";
    public string   Observaciones { get; set; } = "";
    public string   Usuario       { get; set; } = "";

    // Vencimientos
    public bool      EsVencido         { get; set; }
    public int       DiasVencido       { get; set; }
    public DateTime? FechaVencimiento  { get; set; }

    public string NombreProveedor { get; set; } = "";
    public string RFC             { get; set; } = "";

    /// <summary>
    /// Returns an empty string when ImporteMoneda has no value. Otherwise 1234.5 with Moneda USD
    /// renders as 1,234.50 USD, with separators following the current culture.
    /// </summary>
    public string ImporteMonedaTexto => ImporteMoneda.HasValue
        ? $"{ImporteMoneda.Value:N2} {Moneda}" : "";
}
