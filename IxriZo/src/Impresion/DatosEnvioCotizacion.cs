namespace IxriZo.Impresion;

/// <summary>
/// Datos para enviar una cotización al cliente.
/// </summary>
public sealed record DatosEnvioCotizacion(
    string Folio,
    decimal Total,
    string Vigencia,
    string ClienteNombre,
    string ClienteTelefono,
    string EmpresaNombre);
