/*
 * Row for a list of documents that are due soon or already overdue. Every field, including the
 * overdue and urgent flags and the Situacion text, is filled by the producer rather than computed
 * here.
 */
namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Documentos con fecha de vencimiento próxima o ya vencidos.
/// </summary>
public sealed class ProximoVencimiento
{
    public int       IdDocumento      { get; set; }
    public int       IdProveedor      { get; set; }
    public string    TipoDoc          { get; set; } = "";
    public string    NombreProveedor  { get; set; } = "";
    public string    Folio            { get; set; } = "";
    public DateTime  Fecha            { get; set; }
    /// <summary>
    /// Non-nullable here, unlike in DocumentoPorPagar, so each row carries a due date.
    /// </summary>
    public DateTime  FechaVencimiento { get; set; }
    public decimal   SaldoPendiente   { get; set; }
    public int       DiasRestantes    { get; set; }
    public bool      EsVencido        { get; set; }
    public bool      EsUrgente        { get; set; }
    public DateTime  Hoy              { get; set; }
    public string    Situacion        { get; set; } = "";
}
