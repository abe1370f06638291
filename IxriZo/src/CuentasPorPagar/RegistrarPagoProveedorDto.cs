/*
 * Request shapes for supplier payables. A payment carries its currency, an optional cash plan and
 * the documents it settles. A credit note carries an optional tax breakdown. Both list
 * AplicacionDocumentoProveedor lines that name a document and the amount set against it.
 */
using IxriZo.Core.Compras;

namespace IxriZo.CuentasPorPagar;

public sealed class RegistrarPagoProveedorDto
{
    public int     IdProveedor    { get; set; }
    public decimal Monto          { get; set; }
    public int     IdFormaPago    { get; set; }
    public string  Moneda         { get; set; } = "MXN";
    /// <summary>
    /// Defaults to 1, consistent with the MXN default in Moneda.
    /// </summary>
    public decimal TipoCambio     { get; set; } = 1m;
    public string  Referencia     { get; set; } = "";
    public string  UUID           { get; set; } = "";
    public string  Observaciones  { get; set; } = "";
    public string  Usuario        { get; set; } = "";
    /// <summary>
    /// Optional; stays null unless a cash plan is attached.
    /// </summary>
    public PagoProveedorCajaPlan.Plan? PlanCaja { get; set; }

    /// <summary>
    /// Documentos a los que se aplica el pago.
    /// </summary>
    public List<AplicacionDocumentoProveedor> Aplicaciones { get; set; } = [];
}

public sealed class AplicacionDocumentoProveedor
{
    public int    IdDocumento     { get; set; }
    public decimal ImporteAplicado { get; set; }
    /// <summary>
    /// Defaults to COMPRA, the same default type that DocumentoPorPagar.TipoDoc uses.
    /// </summary>
    public string TipoDocumento   { get; set; } = "COMPRA";
}

/// <summary>
/// Aplica una nota de crédito contra uno o varios documentos.
/// </summary>
public sealed class AplicarNotaCreditoProveedorDto
{
    public int     IdProveedor      { get; set; }
    public decimal Importe          { get; set; }
    /// <summary>
    /// Subtotal, Iva and Ieps are nullable, so a note can carry only Importe without a tax
    /// breakdown.
    /// </summary>
    public decimal? Subtotal        { get; set; }
    public decimal? Iva             { get; set; }
    public decimal? Ieps            { get; set; }
    public string  SubTipo          { get; set; } = "";
    public string  Concepto         { get; set; } = "";
    public string  UUID             { get; set; } = "";
    public long?   IdMovimientoDevolucion { get; set; }
    public string  Usuario          { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so callers can add lines without checking for null.
    /// </summary>
    public List<AplicacionDocumentoProveedor> Aplicaciones { get; set; } = [];
}
