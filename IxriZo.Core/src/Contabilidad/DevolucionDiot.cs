/*
 * Holds one return document's supplier and tax amounts as an immutable positional record, where
 * every flag defaults to false and IvaRetenido to zero.
 */
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// As a record, two instances with equal values in every field compare equal.
/// </summary>
public sealed record DevolucionDiot(
    int IdDocumento, string Folio, string Rfc, string Proveedor,
    decimal Base16, decimal Base8, decimal Iva16, decimal Iva8,
    TipoOperacionDiot Operacion = TipoOperacionDiot.EnajenacionBienes,
    bool EsExtranjero = false,
    string? NumIdFiscal = null, string? PaisResidencia = null,
    DateTime? Fecha = null, string? Uuid = null, string? UuidNota = null,
    string Documento = "Devolución",
    bool DeImportacion = false,
    string? LugarJurisdiccion = null,
    bool DeServicioExtranjero = false,
    bool IvaNoAcreditable = false,
    string? UsoExclusivo = null,
    decimal IvaRetenido = 0m);
