/*
 * Builds a fixed, read-only catalog of the printable documents, in display order. Each entry pairs
 * a setting key, a display name and a long description with the paper formats offered for it and a
 * trailing flag. That flag is true only for the Corte Z entry, which its description names as the
 * one document whose letter size can be raised. Three helpers supply the format sets. Every call
 * returns a new array, so no two entries share one. The quotation and the promissory note get
 * their own sets, and every other document gets the four-format set.
 */
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion;

/// <summary>
/// Los documentos que se pueden mandar a imprimir, y los papeles que se le ofrecen a cada uno.
/// Cómo se muestra cada papel lo da <see cref="FormatoImpresion.Etiqueta"/>; aquí solo se fija CUÁLES tiene sentido
/// ofrecerle a cada documento.
/// </summary>
public static class FormatosImpresionCatalogo
{
    /// <summary>
    /// This is the default set: 80 mm and 58 mm roll, letter and half-letter, in that order.
    /// Thirteen of the fifteen entries use it. The quotation differs in two ways: it swaps
    /// half-letter for the economic proposal and keeps roll first. The promissory note drops 58 mm
    /// roll and lists letter first. Because this is an expression-bodied method rather than a
    /// shared field, each document gets its own array. Changing one entry's formats therefore never
    /// alters another's.
    /// </summary>
    private static TipoFormatoImpresion[] CuatroFormatos() =>
        new[] { TipoFormatoImpresion.Termico80, TipoFormatoImpresion.Termico58, TipoFormatoImpresion.Carta, TipoFormatoImpresion.MediaCarta };

    /// <summary>
    /// La cotización puede salir en rollo (80 o 58 mm), en hoja carta o como propuesta económica.
    /// </summary>
    private static TipoFormatoImpresion[] FormatosDeLaCotizacion() =>
        new[]
        {
            TipoFormatoImpresion.Termico80,
            TipoFormatoImpresion.Termico58,
            TipoFormatoImpresion.Carta,
            TipoFormatoImpresion.PropuestaEconomica
        };

    /// <summary>
    /// El pagaré se ofrece en hoja carta, en media carta y en rollo de 80 mm.
    /// </summary>
    private static TipoFormatoImpresion[] FormatosDelPagare() =>
        new[]
        {
            TipoFormatoImpresion.Carta,
            TipoFormatoImpresion.MediaCarta,
            TipoFormatoImpresion.Termico80
        };

    /// <summary>Los documentos, en el orden en que se muestran.</summary>
    public static IReadOnlyList<DocumentoImprimible> Todos { get; } = new List<DocumentoImprimible>
    {
        new("FORMATO_IMPRESION_TICKET_VENTA", "Ticket de venta",
            "Nota que se entrega al cliente al cobrar, y sus reimpresiones.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_CORTE", "Corte Z",
            "Corte de caja, con el desglose por forma de pago. Es el unico documento cuyo TAMANO DE LETRA se puede " +
            "cambiar: su maqueta entera se calcula a partir del ancho de un caracter, asi que al subirla el reporte " +
            "recalcula que cabe y baja a renglon propio lo que ya no. En los demas la maqueta esta dimensionada a " +
            "mano y subir la letra recortaria importes.",
            CuatroFormatos(), true),

        new("FORMATO_IMPRESION_MOV_CAJA", "Retiro e incremento de caja",
            "Comprobante de cada salida o entrada de dinero del cajón entre la apertura y el corte.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_TRASPASO_CAJA", "Traspaso entre cajas",
            "Comprobante del efectivo que pasa de una caja a otra, con las firmas de quien lo entrega y de quien lo " +
            "recibe. Sale al enviarlo, en la caja de origen, y al aceptarlo, en la de destino. Si se deja en " +
            "«(hereda)», sale en el ancho de rollo de la caja.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_APERTURA_CAJA", "Apertura de caja",
            "Comprobante del fondo con el que se abre la caja.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_COMPRA", "Compra / recepción",
            "Acuse de la mercancía recibida del proveedor.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_MOV_INVENTARIO", "Movimiento de inventario",
            "Entrada, salida o traspaso de mercancía entre almacenes.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_LISTA_SURTIDO", "Lista de surtido",
            "Papel con el que se camina la bodega para preparar una orden de resurtido: dónde está cada artículo, " +
            "cuánto hay que bajar del anaquel y qué no se pudo surtir. No lleva importes —es una orden de trabajo, no " +
            "un acuse— y el acuse del traspaso sigue saliendo por «Movimiento de inventario».", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_PRODUCCION", "Producción",
            "Insumos que salen y producto terminado que entra al registrar producción. Sin elegir, sale en hoja carta.",
            CuatroFormatos(), false),

        new("FORMATO_IMPRESION_COTIZACION", "Cotización",
            "Papel de la cotización que se entrega al cliente. En HOJA sale con su propio diseño (el del editor de " +
            "formatos). En ROLLO sale con la maqueta del ticket de venta y la leyenda «COTIZACIÓN» arriba, igual que " +
            "el pedido. Si se deja en «(hereda)», la cotización NO sale en rollo: sale en Carta, como hasta ahora.\r\n\r\n" +
            "«Propuesta económica» es otra cosa: la misma cotización presentada como PROPUESTA FORMAL en hoja acostada " +
            "—encabezado con logo, carta dirigida al cliente, la tabla partida en franjas por familia o categoría, las " +
            "condiciones y la hoja de firma—. Los textos se capturan en Documentos y precios → Propuesta económica; " +
            "los que se dejen vacíos no se imprimen.",
            FormatosDeLaCotizacion(), false),

        new("FORMATO_IMPRESION_FACTURA", "Factura (CFDI)",
            "Representación impresa del CFDI que se entrega al cliente. En rollo sale completa —con UUID, sellos, " +
            "cadena original y QR—, pero la tira es larga. Si se deja en «(hereda)», la factura NO sale en rollo: " +
            "sale en Carta.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_PAGARE", "Pagaré",
            "Título de crédito que firma el cliente al comprar a crédito. Se recomienda hoja: la acción de cobro dura " +
            "tres años y el papel térmico se borra antes. Si se deja en «(hereda)», el pagaré NO sale en rollo: sale " +
            "en Carta.", FormatosDelPagare(), false),

        new("FORMATO_IMPRESION_RECIBO_CLIENTE", "Recibo de pago (cliente)",
            "Comprobante que se entrega al cliente al registrarle un abono a su cuenta, con el saldo anterior, el " +
            "importe y el saldo actual.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_RECIBO_PROVEEDOR", "Comprobante de pago a proveedor",
            "Comprobante del pago que se le hace a un proveedor, con el saldo anterior, el importe y el saldo actual. " +
            "Se recomienda hoja: es el papel que firma el proveedor y se archiva.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_BOLETO_ESTAC", "Boleto de estacionamiento",
            "Papel que se entrega al entrar el vehículo y con el que sale. Lleva el CÓDIGO DE BARRAS que se escanea " +
            "en la salida, además de placas, hora de entrada y la tarifa. Se recomienda rollo: es un papel de un solo " +
            "uso que el cliente deja en el tablero.", CuatroFormatos(), false),

        new("FORMATO_IMPRESION_RECIBO_LAVANDERIA", "Recibo de recepción (lavandería)",
            "Papel que se entrega al recibir la ropa y con el que el cliente la reclama. Lleva el CÓDIGO DE BARRAS " +
            "del folio, la fecha prometida y el detalle de lo recibido. Se recomienda rollo, pero cabe en hoja para " +
            "quien entrega copia firmada.", CuatroFormatos(), false)
    };
}
