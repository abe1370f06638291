/*
 * Read model for one pending payable document. The balance fields are supplied by the caller,
 * while the paid amount and the foreign-currency balance are recomputed on each read, the latter
 * through MonedaProveedor.
 */
using IxriZo.Core.Compras;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Documento por pagar pendiente, contrato de lectura de la bandeja CxP.
/// </summary>
public sealed class DocumentoPorPagar
{
    public int       IdDocumento     { get; set; }
    public int       IdProveedor     { get; set; }
    public string    TipoDoc         { get; set; } = "COMPRA";
    public string    NombreProveedor { get; set; } = "";
    public string    RFC             { get; set; } = "";
    public DateTime  Fecha           { get; set; }
    public string    Folio           { get; set; } = "";
    public DateTime? FechaVencimiento { get; set; }
    public decimal   Total           { get; set; }
    public decimal   SaldoPendiente  { get; set; }
    /// <summary>
    /// Derived rather than stored: a Total of 1,000 with a SaldoPendiente of 250 reports 750 as
    /// paid.
    /// </summary>
    public decimal   ImportePagado   => Total - SaldoPendiente;
    public string    Estado          { get; set; } = "PENDIENTE";
    public string    Moneda          { get; set; } = "MXN";
    public decimal   TipoCambio      { get; set; } = 1m;
    public string    UUID            { get; set; } = "";
    public string    Observaciones   { get; set; } = "";
    public bool      EsVencido       { get; set; }
    public int       DiasVencido     { get; set; }
    public int       DiasRestantes   { get; set; }   // Solo para no vencidos
    public DateTime  Hoy             { get; set; }

    public bool EnOtraMoneda   => !MonedaProveedor.EsPesos(Moneda);
    /// <summary>
    /// Null when Moneda counts as pesos or TipoCambio is zero or negative, so only foreign-currency
    /// documents with a usable rate get a converted balance.
    /// </summary>
    public decimal? SaldoMoneda => EnOtraMoneda && TipoCambio > 0m
        ? MonedaProveedor.AMoneda(SaldoPendiente, TipoCambio) : null;

    /// <summary>
    /// Empty text whenever SaldoMoneda is null; otherwise the amount with two decimals, followed by
    /// the currency code.
    /// </summary>
    public string SaldoMonedaTexto =>
        SaldoMoneda is null ? "" : $"{SaldoMoneda.Value:N2} {Moneda}";
}
