using System.Collections.Generic;
using System.Linq;
namespace IxriZo.Impresion;
public static class DocumentosImpresion
{
    public const string IdTicketVenta        = "TICKET_VENTA";
    public const string IdCotizacion         = "COTIZACION";
    public const string IdPedido             = "PEDIDO";
    public const string IdFactura            = "FACTURA";
    public const string IdComplementoPago    = "COMPLEMENTO_PAGO";
    public const string IdMovInventario      = "MOV_INVENTARIO";

    public const string IdMovCaja            = "MOV_CAJA";
    public const string IdTraspasoCaja       = "TRASPASO_CAJA";
    public const string IdAperturaCaja       = "APERTURA_CAJA";
    public const string IdCorte              = "CORTE";

    public const string IdCompra             = "COMPRA";
    public const string IdPagare             = "PAGARE";
    public const string IdReciboCliente      = "RECIBO_CLIENTE";
    public const string IdReciboProveedor    = "RECIBO_PROVEEDOR";
    public const string IdBoletoEstacionamiento = "BOLETO_ESTACIONAMIENTO";
    public const string IdReciboLavanderia   = "RECIBO_LAVANDERIA";
    public const string IdListaSurtido       = "LISTA_SURTIDO";
    public const string IdOrdenProduccion    = "ORDEN_PRODUCCION";
    public const string IdOrdenCompra        = "ORDEN_COMPRA";
    /// <summary>
    /// The label and pick-ticket printing service looks up its printer and its header and footer
    /// legends by these two ids. Both entries support only Leyendas.
    /// </summary>
    public const string IdEtiquetaProducto   = "ETIQUETA_PRODUCTO";
    public const string IdSurtidoComanda     = "SURTIDO_COMANDA";
    public const string IdCheque             = "CHEQUE";
    /// <summary>Producción de inventario físico (Almacén), distinta de la orden de producción.</summary>
    public const string IdProduccion         = "PRODUCCION";

    /// <summary>
    /// These are option groups that several entries reuse. OR-ing them keeps each per-document set
    /// short: Contenido | Avisos | Salida brings in all nine flags named on these three lines at
    /// once.
    /// </summary>
    private const OpcionDocumento Contenido = OpcionDocumento.Logo | OpcionDocumento.Cliente | OpcionDocumento.Compacto;
    private const OpcionDocumento Avisos    = OpcionDocumento.Reimpresion | OpcionDocumento.Estado | OpcionDocumento.Leyendas;
    private const OpcionDocumento Salida    = OpcionDocumento.CopiasEtiquetas | OpcionDocumento.Previa | OpcionDocumento.LineasFinales;

    public static IReadOnlyList<DocumentoImpreso> Todos { get; } = new List<DocumentoImpreso>
    {
        new(IdTicketVenta, "Ticket de venta", "Venta",
            "FORMATO_IMPRESION_TICKET_VENTA", "NOTA_VENTA",
            Contenido | OpcionDocumento.Entrega | Avisos | Salida | OpcionDocumento.Envio
                | OpcionDocumento.QrAutofactura | OpcionDocumento.FolioBarras),
        new(IdCotizacion, "Cotización", "Venta", null, "COTIZACION",
            Contenido | Avisos | Salida | OpcionDocumento.Envio | OpcionDocumento.QrTracker),
        new(IdPedido, "Pedido", "Venta", "FORMATO_IMPRESION_TICKET_VENTA", "PEDIDO",
            Contenido | OpcionDocumento.Entrega | Avisos | Salida | OpcionDocumento.Envio
                | OpcionDocumento.QrTracker),
        new(IdFactura, "Factura (CFDI)", "Fiscal", "FORMATO_IMPRESION_FACTURA", "FACTURA",
            Contenido | OpcionDocumento.Entrega | Avisos | Salida | OpcionDocumento.Envio
                | OpcionDocumento.ImporteLetra | OpcionDocumento.FolioBarras),
        new(IdComplementoPago, "Complemento de pago", "Fiscal", "FORMATO_IMPRESION_COMPLEMENTO_PAGO",
            "COMPLEMENTO_PAGO",
            Contenido | Avisos | Salida | OpcionDocumento.Envio | OpcionDocumento.ImporteLetra),

        new(IdMovInventario, "Movimiento de inventario", "Almacén", "FORMATO_IMPRESION_MOV_INVENTARIO",
            "MOVIMIENTO_ALMACEN", OpcionDocumento.Logo | OpcionDocumento.Compacto | Avisos | Salida),
        new(IdCompra, "Compra / recepción", "Almacén", "FORMATO_IMPRESION_COMPRA", null,
            OpcionDocumento.Logo | OpcionDocumento.Compacto | Avisos | Salida),
        new(IdListaSurtido, "Lista de surtido", "Almacén", "FORMATO_IMPRESION_LISTA_SURTIDO", null,
            OpcionDocumento.Logo | OpcionDocumento.Compacto | OpcionDocumento.Reimpresion
            | OpcionDocumento.Leyendas | OpcionDocumento.CopiasEtiquetas | OpcionDocumento.Previa
            | OpcionDocumento.LineasFinales),

        new(IdMovCaja, "Retiro e incremento de caja", "Caja", "FORMATO_IMPRESION_MOV_CAJA",
            "MOVIMIENTO_CAJA",
            OpcionDocumento.Logo | OpcionDocumento.Compacto | OpcionDocumento.Reimpresion
            | OpcionDocumento.Leyendas | Salida | OpcionDocumento.ImporteLetra),
        new(IdTraspasoCaja, "Traspaso entre cajas", "Caja", "FORMATO_IMPRESION_TRASPASO_CAJA",
            "TRASPASO_CAJA",
            OpcionDocumento.Logo | OpcionDocumento.Reimpresion | OpcionDocumento.Leyendas
            | OpcionDocumento.CopiasEtiquetas | OpcionDocumento.LineasFinales | OpcionDocumento.ImporteLetra),
        new(IdAperturaCaja, "Apertura de caja", "Caja", "FORMATO_IMPRESION_APERTURA_CAJA", null,
            OpcionDocumento.Logo | OpcionDocumento.Compacto | OpcionDocumento.Reimpresion
            | OpcionDocumento.Leyendas | Salida),
        new(IdCorte, "Corte Z", "Caja", "FORMATO_IMPRESION_CORTE", null,
            OpcionDocumento.Logo | OpcionDocumento.Compacto | OpcionDocumento.Reimpresion
            | OpcionDocumento.Leyendas | Salida),

        new(IdPagare, "Pagaré", "Cobranza", "FORMATO_IMPRESION_PAGARE", "PAGARE",
            OpcionDocumento.Logo | OpcionDocumento.Cliente | OpcionDocumento.Reimpresion
            | OpcionDocumento.Leyendas | OpcionDocumento.CopiasEtiquetas | OpcionDocumento.Previa
            | OpcionDocumento.LineasFinales),
        new(IdReciboCliente, "Recibo de pago (cliente)", "Cobranza", "FORMATO_IMPRESION_RECIBO_CLIENTE",
            "RECIBO_PAGO", Contenido | Avisos | Salida | OpcionDocumento.Envio | OpcionDocumento.ImporteLetra),
        new(IdReciboProveedor, "Comprobante de pago a proveedor", "Cobranza",
            "FORMATO_IMPRESION_RECIBO_PROVEEDOR", "RECIBO_PAGO",
            Contenido | Avisos | Salida | OpcionDocumento.Envio | OpcionDocumento.ImporteLetra),

        new(IdBoletoEstacionamiento, "Boleto de estacionamiento", "Estacionamiento",
            "FORMATO_IMPRESION_BOLETO_ESTAC", "BOLETO_ESTACIONAMIENTO",
            OpcionDocumento.Logo | OpcionDocumento.Leyendas | OpcionDocumento.CopiasEtiquetas
            | OpcionDocumento.Previa | OpcionDocumento.LineasFinales),

        new(IdReciboLavanderia, "Recibo de recepción (lavandería)", "Lavandería",
            "FORMATO_IMPRESION_RECIBO_LAVANDERIA", "RECIBO_LAVANDERIA",
            OpcionDocumento.Logo | OpcionDocumento.Cliente | OpcionDocumento.Reimpresion
            | OpcionDocumento.Leyendas | OpcionDocumento.CopiasEtiquetas | OpcionDocumento.Previa
            | OpcionDocumento.LineasFinales),

        new(IdOrdenProduccion, "Orden de producción", "Producción", null, null,
            OpcionDocumento.Logo | OpcionDocumento.Reimpresion | OpcionDocumento.Leyendas | Salida),
        new(IdProduccion, "Producción", "Almacén", "FORMATO_IMPRESION_PRODUCCION", null,
            OpcionDocumento.Logo | OpcionDocumento.Reimpresion | OpcionDocumento.Leyendas | Salida
            | OpcionDocumento.InsumosPorProducto),
        new(IdOrdenCompra, "Orden de compra", "Compras", null, null,
            OpcionDocumento.Leyendas | OpcionDocumento.CopiasEtiquetas | OpcionDocumento.Previa
            | OpcionDocumento.LineasFinales),
        new(IdEtiquetaProducto, "Etiqueta de producto", "Restaurante", null, null,
            OpcionDocumento.Leyendas),
        new(IdSurtidoComanda, "Ticket de surtido", "Restaurante", null, null,
            OpcionDocumento.Leyendas),
        new(IdCheque, "Cheque a proveedor", "Bancos", null, "CHEQUE",
            OpcionDocumento.CopiasEtiquetas | OpcionDocumento.Previa | OpcionDocumento.LineasFinales),
    };

    /// <summary>
    /// A null, empty or whitespace id returns null without scanning the list. Otherwise the result
    /// is the first entry whose Id matches ignoring case, so "corte" finds the Corte Z entry. An id
    /// with no entry also yields null.
    /// </summary>
    public static DocumentoImpreso Buscar(string id) =>
        string.IsNullOrWhiteSpace(id) ? null
            : Todos.FirstOrDefault(d => string.Equals(d.Id, id, System.StringComparison.OrdinalIgnoreCase));

    public static DocumentoImpreso PorTipoPlantilla(string tipoPlantilla) =>
        string.IsNullOrWhiteSpace(tipoPlantilla) ? null
            : Todos.FirstOrDefault(d => string.Equals(d.TipoPlantilla, tipoPlantilla,
                System.StringComparison.OrdinalIgnoreCase));

    public static bool Admite(string id, OpcionDocumento opcion)
    {
        DocumentoImpreso d = Buscar(id);
        // The test (Soportadas & opcion) == opcion requires every bit of opcion to be set. A
        // combined value therefore passes only when all of its flags are supported. For example,
        // Admite(IdCheque, Previa | Leyendas) is false because the cheque entry lacks Leyendas,
        // and Admite(IdCompra, Cliente) is false as well. An unknown id gives false, and an opcion
        // with no bits set passes for any registered id.
        return d is not null && (d.Soportadas & opcion) == opcion;
    }
}
