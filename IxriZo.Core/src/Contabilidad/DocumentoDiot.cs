/*
 * Holds one document's identifiers and amounts as an immutable positional record with value
 * equality; copies with changed amounts come from a with-expression.
 */
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// The parameters after IvaRetenido are optional and default to zero. ProporcionPropia alone
/// defaults to null, so an unset value stays distinct from an explicit zero.
/// </summary>
public sealed record DocumentoDiot(
    string? Clave, string? Documento, int IdDocumento, string? Folio,
    DateTime? Fecha, string? Uuid, string? UuidNota,
    decimal Total, decimal Pagado, decimal Proporcion,
    decimal Valor16, decimal Devolucion16, decimal Iva16,
    decimal Valor8, decimal Devolucion8, decimal Iva8,
    decimal NoAcreditable16, decimal NoAcreditable8,
    decimal Importacion, decimal IvaImportacion,
    decimal Tasa0, decimal Exento, decimal IvaRetenido,
    decimal Intangible = 0m, decimal IvaIntangible = 0m,
    decimal NoAcreditableIntangible = 0m,
    decimal DevolucionImportacion = 0m,
    decimal ImportacionExenta = 0m,
    decimal NoObjeto = 0m,
    decimal NoAcreditableExentas = 0m,
    decimal NoAcreditableNoObjeto = 0m,
    decimal? ProporcionPropia = null,
    decimal DevolucionIntangible = 0m);
