using System.Collections.Generic;

namespace IxriZo.CFDI;

/// <summary>
/// Datos para emitir un CFDI parcial.
/// Permite seleccionar un subconjunto de líneas de la venta para facturar.
/// </summary>
internal sealed class DatosFacturaParcial
{
    public int IdVenta;
    /// <summary>
    /// Defaults to customer 1 when the caller assigns no customer; set it explicitly for any
    /// invoice issued to a specific buyer.
    /// </summary>
    public int IdCliente = 1;
    public string UsoCFDI = "G03";  // Gastos en general
    public string FormaPago = "01"; // Efectivo
    public string MetodoPago = "PUE";
    public string LugarExpedicion = string.Empty;
    public string Observaciones = string.Empty;

    /// <summary>
    /// Líneas específicas a facturar (IDs de VentaDetalle).
    /// </summary>
    public List<int> Lineas = [];
}
