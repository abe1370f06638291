using IxriZo.Core.Clientes;

namespace IxriZo.Core.Fiscal;

// Si una venta se puede facturar aquí y ahora, en la caja misma.
//
// Solo se ofrece cuando la venta está guardada, no está cancelada ni
// facturada, y el cliente tiene RFC. En cualquier otro caso la venta se
// factura después, desde la consulta de tickets.
public readonly record struct OfertaFactura(bool Ofrecer, string Motivo);

public static class SugerenciaFactura
{
    // Cada condición tiene su motivo visible, para que el cajero que no le
    // ofrece facturar a nadie sepa POR QUÉ y pueda explicárselo al cliente.
    public static OfertaFactura Evaluar(
        bool activo,
        int idVenta,
        bool cancelada,
        bool yaFacturada,
        int idCliente,
        int idClientePredeterminado,
        string nombreCliente,
        string rfc)
    {
        // The checks run in this order and only the first failing one is reported, so changing the
        // order changes the reason the cashier sees.
        if (!activo) return new OfertaFactura(false, "Esta caja no ofrece facturar al terminar la venta.");
        // An id of zero or less means the sale has not been saved.
        if (idVenta <= 0) return new OfertaFactura(false, "No hay una venta guardada que facturar.");
        if (cancelada) return new OfertaFactura(false, "La venta está cancelada: no hay nada que facturar.");
        if (yaFacturada) return new OfertaFactura(false, "Este ticket ya tiene factura. Volver a timbrarlo facturaría dos veces la misma venta.");
        // A null name is passed on as an empty string.
        if (!PuntosCalculo.ClienteAcumula(idCliente, idClientePredeterminado, nombreCliente ?? string.Empty, true))
            return new OfertaFactura(false, "El ticket es de público en general: entra a la factura global. Si el cliente pide factura, se le captura y se factura desde la consulta de tickets.");
        if (string.IsNullOrWhiteSpace(rfc))
            return new OfertaFactura(false, "El cliente no tiene RFC capturado, y sin receptor el PAC rechaza el timbrado. Complete su ficha y factúrelo desde la consulta de tickets.");

        return new OfertaFactura(true, "El cliente tiene RFC y el ticket todavía no está facturado.");
    }
}
