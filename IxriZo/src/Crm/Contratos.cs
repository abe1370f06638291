namespace IxriZo.Crm;

/// <summary>
/// Qué prospecto cotizar y, si aplica, qué oportunidad cotizar contra él.
/// Sólo lleva identificadores y el nombre que se le muestra al vendedor.
/// </summary>
public sealed record DestinoCotizacionCrm(
    int IdProspecto,
    int? IdOportunidad,
    string NombreProspecto,
    string QueSeCotiza);

/// <summary>
/// Datos de facturación y contacto del prospecto para llenar la cotización.
/// </summary>
public sealed record ProspectoDeCotizacion(
    int IdProspecto,
    string? NombreComercial,
    string? RazonSocial,
    string? Contacto,
    string? Telefono,
    string? Correo,
    string? Rfc,
    string? CodigoPostal,
    string? Colonia,
    string? Municipio,
    string? Estado);
