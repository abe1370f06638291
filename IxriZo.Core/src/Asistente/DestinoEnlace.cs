namespace IxriZo.Core.Asistente;

/// <summary>
/// A dónde lleva un enlace del asistente.
/// </summary>
public enum DestinoEnlace
{
    /// <summary>
    /// Destinations that issue or reissue a stamp sit next to their plain consultation
    /// counterparts.
    /// </summary>
    EstadoCuentaCliente,
    FichaCliente,
    Venta,
    Factura,
    RetimbrarFactura,
    Complemento,
    TimbrarComplemento,
    ConsultarSaldoCliente,
    ConsultarFactura
}
