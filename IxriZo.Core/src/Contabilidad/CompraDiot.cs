using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una compra ya persistida, lista para clasificarse en la DIOT. Es el registro de
/// origen de la declaración mensual.
/// </summary>
/// <remarks>
/// El RFC es OPCIONAL a nivel registro: el proveedor extranjero puede carecer de él.
/// Es un registro inmutable, SIN estado mutable.
/// </remarks>
public sealed record CompraDiot(
    int IdCompra,
    string Folio,
    string Rfc,
    string Proveedor,
    bool EsExtranjero,
    // Base gravable por tasa.
    decimal BaseTasa16,
    decimal BaseTasa8,
    decimal BaseTasa0,
    decimal BaseExenta,
    decimal IvaRetenido,
    decimal Importacion,
    decimal Total,
    decimal Pagado,
    // IVA de la compra, no del proveedor.
    decimal Iva16 = 0m,
    decimal Iva8 = 0m,
    // Tipo de operación DIOT: default = enajenación de bienes.
    TipoOperacionDiot Operacion = TipoOperacionDiot.EnajenacionBienes,
    // Comprobante del proveedor.
    string Documento = "Compra",
    bool IvaNoAcreditable = false,
    // Proveedor extranjero. Por renglón y OPCIONALES.
    string NumIdFiscal = null,
    string PaisResidencia = null,
    // Default 0 para no romper los sitios que arman el registro.
    decimal IvaImportacion = 0m,
    decimal? PagadoAlTipoDeCambio = null,
    DateTime? Fecha = null,
    string Uuid = null,
    bool ImportacionExenta = false,
    bool ServicioExtranjero = false,
    bool NoObjeto = false,
    string LugarJurisdiccion = null,
    string UsoExclusivo = null,
    decimal? ProporcionPropia = null);
