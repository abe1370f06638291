namespace IxriZo.Core.Contabilidad;

/*
 * Renglón del Reporte DIOT.
 *
 * Los parámetros agregados al final tienen valores por defecto, de modo que
 * las instanciaciones con solo los primeros nueve siguen funcionando.
 */
public sealed record RenglonDiot(
    TipoTercero Tipo,
    string Rfc,
    string Proveedor,
    decimal BaseTasa16,
    decimal BaseTasa8,
    decimal BaseTasa0,
    decimal BaseExenta,
    decimal IvaRetenido,
    decimal Importacion,

    TipoOperacionDiot Operacion = TipoOperacionDiot.EnajenacionBienes,
    decimal Iva16 = 0m,
    decimal Iva8 = 0m,
    decimal Devolucion16 = 0m,
    decimal Devolucion8 = 0m,
    decimal NoAcreditable16 = 0m,
    decimal NoAcreditable8 = 0m,
    string NumIdFiscal = "",
    string PaisResidencia = "",
    decimal IvaImportacion = 0m,
    string Clave = "",
    decimal DevolucionImportacion = 0m,
    decimal Intangible = 0m,
    decimal IvaIntangible = 0m,
    decimal NoAcreditableIntangible = 0m,

    decimal ImportacionExenta = 0m,
    decimal NoObjeto = 0m,
    decimal? Proporcion = null,
    string LugarJurisdiccion = "",
    IvaUsoExclusivo NoAcreditableExentas = default,
    IvaUsoExclusivo NoAcreditableNoObjeto = default,
    IvaPropioDiot Propio = default,
    decimal DevolucionIntangible = 0m
    );

/*
 * Descarte de Compras en lote de DIOT.
 */
public readonly record struct DescarteDiot(
    int IdCompra,
    string Folio,
    string Motivo,
    decimal Importe
    );
