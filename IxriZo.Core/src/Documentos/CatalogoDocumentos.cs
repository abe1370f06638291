/*
 * Holds a fixed, in-memory list of 22 document classes and two lookups over it; nothing here
 * touches the database, and the TipoDocumento values only describe where each class lives. Each
 * entry pairs a unique Clave with its table and columns, its folio series, the kárdex origins it
 * claims and its money and stock effects. The Fuente field varies by class. Encabezado and
 * ComprobanteFiscal entries name a header table, MovimientoInventario entries give only kárdex
 * origins and no Tabla, and the single Kardex entry is the movement table itself. Por and PorSerie
 * both compare with StringComparison.Ordinal, so case matters: "venta" finds nothing. PorSerie
 * returns matches in list order, though as the list stands no series appears in more than one
 * entry.
 */
namespace IxriZo.Core.Documentos;

/// <summary>
/// El catálogo de las clases de documento: cada receta (<see cref="TipoDocumento"/>) con su tabla, sus
/// columnas candidatas (la consulta toma la primera que la base tenga), su serie de folio, sus orígenes
/// en el kárdex y sus efectos. El orden de la lista es el orden en que se presentan los encontrados.
/// </summary>
public static class CatalogoDocumentos
{
    /// <summary>
    /// Shorthand that turns its arguments into a string array so each candidate list fits on one
    /// line. For example, L("Fecha", "FechaVenta") yields a two-element array, and L("T") a
    /// one-element one. Each call makes its own array, so no two entries share a list.
    /// </summary>
    static string[] L(params string[] c) => c;

    /// <summary>Todas las clases, en el orden de presentación.</summary>
    public static IReadOnlyList<TipoDocumento> Todos { get; } =
    [
        new()
        {
            // The first class in the list. Where a property gives two names, such as Fecha and
            // FechaVenta or Estatus and Status, the earlier name wins whenever the table has both.
            // Any kárdex row whose origin is Venta, V or NotaVenta counts as this class. Pestanas
            // is a flags value, so the OR shows both the Cobro and Comision tabs.
            Clave = "Venta", Nombre = "Venta", Series = L("T"), Fuente = FuenteDocumento.Encabezado,
            Tabla = "Ventas", ColFolio = L("Folio"), ColLlave = L("IdVenta"),
            TablasPartidas = L("DetalleVentas", "VentasDetalle"), ColPartidaLlave = L("IdVenta"), ColPartidaArticulo = L("IdArticulo"),
            OrigenesKardex = L("Venta", "V", "NotaVenta"), Contraparte = Contraparte.Cliente,
            ColCliente = L("IdCliente"), ColTienda = L("IdTienda"), ColAlmacen = L("IdAlmacen"), ColCaja = L("IdCaja"),
            ColUsuario = L("IdUsuario"), ColVendedor = L("IdVendedor"), ColFecha = L("Fecha", "FechaVenta"),
            ColEstado = L("Estatus", "Status"), ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"),
            ColDescuento = L("Descuento"), ColIeps = L("IEPS", "Ieps"), ColIva = L("IVA", "Iva"), ColTotal = L("Total"),
            Dinero = DineroDocumento.CobroCliente, Pestanas = PestanasDocumento.Cobro | PestanasDocumento.Comision,
            Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "Cotizacion", Nombre = "Cotización", Series = L("Q"), Fuente = FuenteDocumento.Encabezado,
            Tabla = "Cotizaciones", ColFolio = L("Folio"), ColLlave = L("IdCotizacion"),
            TablasPartidas = L("CotizacionesDetalle", "DetalleCotizaciones"), ColPartidaLlave = L("IdCotizacion"), ColPartidaArticulo = L("IdArticulo"),
            Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"), ColTienda = L("IdTienda"), ColCaja = L("IdCaja"),
            ColUsuario = L("IdUsuario"), ColVendedor = L("IdVendedor"), ColFecha = L("Fecha"), ColEstado = L("Estatus", "Estado"),
            ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"), ColDescuento = L("Descuento"), ColIeps = L("IEPS", "Ieps"),
            ColIva = L("IVA", "Iva"), ColTotal = L("Total"), Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "Pedido", Nombre = "Pedido", Series = L("P"), Fuente = FuenteDocumento.Encabezado,
            Tabla = "Pedidos", ColFolio = L("Folio"), ColLlave = L("IdPedido"),
            TablasPartidas = L("DetailPedidos", "DetallePedidos", "PedidosDetalle"), ColPartidaLlave = L("IdPedido"), ColPartidaArticulo = L("IdArticulo"),
            OrigenesKardex = L("Pedido"), Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"), ColTienda = L("IdTienda"),
            ColAlmacen = L("IdAlmacen"), ColCaja = L("IdCaja"), ColUsuario = L("IdUsuario"), ColVendedor = L("IdVendedor"),
            ColFecha = L("Fecha"), ColEstado = L("Estatus", "Estado"), ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"),
            ColDescuento = L("Descuento"), ColIva = L("IVA", "Iva"), ColTotal = L("Total"), Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "Factura", Nombre = "Factura", Fuente = FuenteDocumento.ComprobanteFiscal,
            Tabla = "Facturas", ColFolio = L("Folio"), ColLlave = L("IdFactura"),
            TablasPartidas = L("FacturasDetalle"), ColPartidaLlave = L("IdFactura"), ColPartidaArticulo = L("IdArticulo"),
            OrigenesKardex = L("FacturaDirecta"), Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"),
            ColTienda = L("IdTienda"), ColCaja = L("IdCaja"), ColUsuario = L("IdUsuario"), ColFecha = L("Fecha", "FechaEmision"),
            ColEstado = L("Estatus"), ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"), ColDescuento = L("Descuento"),
            ColIeps = L("IEPS", "Ieps"), ColIva = L("IVA", "Iva"), ColTotal = L("Total"), Abrir = "Factura", Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "NotaCreditoCfdi", Nombre = "Nota de crédito (CFDI)", Fuente = FuenteDocumento.ComprobanteFiscal,
            Tabla = "Facturas", ColFolio = L("Folio"), ColLlave = L("IdFactura"),
            TablasPartidas = L("FacturasDetalle"), ColPartidaLlave = L("IdFactura"), ColPartidaArticulo = L("IdArticulo"),
            Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"), ColTienda = L("IdTienda"), ColUsuario = L("IdUsuario"),
            ColFecha = L("Fecha", "FechaEmision"), ColEstado = L("Estatus"), ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"),
            ColIva = L("IVA", "Iva"), ColTotal = L("Total"), Abrir = "Factura", Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "ComplementoPago", Nombre = "Complemento de pago", Fuente = FuenteDocumento.ComprobanteFiscal,
            Tabla = "PagosCFDI", ColFolio = L("Folio"), ColLlave = L("IdPagoCFDI"),
            TablasPartidas = L("PagosCFDIDetalle"), ColPartidaLlave = L("IdPagoCFDI"),
            Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"), ColUsuario = L("IdUsuario"),
            ColFecha = L("FechaPago", "Fecha"), ColEstado = L("Estatus"), ColCancelada = L("Cancelada", "Cancelado"),
            ColTotal = L("Monto", "Total"), Dinero = DineroDocumento.CobroFacturas, Abrir = "Complemento", Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "PagoCliente", Nombre = "Abono de cliente", Fuente = FuenteDocumento.Encabezado,
            Tabla = "PagosClientes", ColFolio = L("Folio"), ColLlave = L("IdPagoCliente"),
            Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"), ColUsuario = L("IdUsuario"), ColFecha = L("Fecha"),
            ColReferencia = L("Referencia"), ColCancelada = L("Cancelado"), ColTotal = L("ImporteMXN", "Monto"),
            Dinero = DineroDocumento.AbonoCliente, Permiso = "FUNC_CXC_VER_ESTADOS",
        },
        new()
        {
            Clave = "Pagare", Nombre = "Pagaré", Series = L("G"), Fuente = FuenteDocumento.Encabezado,
            Tabla = "Pagares", ColFolio = L("Folio"), ColLlave = L("IdPagare"),
            Contraparte = Contraparte.Cliente, ColCliente = L("IdCliente"), ColTienda = L("IdTienda"), ColCaja = L("IdCaja"),
            ColUsuario = L("IdUsuario"), ColFecha = L("FechaSuscripcion", "FechaAlta"), ColCancelada = L("Cancelado"),
            ColTotal = L("Importe"), Dinero = DineroDocumento.DeudaDocumentada, Permiso = "FUNC_CXC_VER_ESTADOS",
        },
        new()
        {
            Clave = "Compra", Nombre = "Compra", Series = L("C"), Fuente = FuenteDocumento.Encabezado,
            Tabla = "Compras", ColFolio = L("Folio"), ColLlave = L("IdCompra"),
            TablasPartidas = L("DetalleCompras", "ComprasDetalle"), ColPartidaLlave = L("IdCompra"), ColPartidaArticulo = L("IdArticulo"),
            OrigenesKardex = L("Compra"), Contraparte = Contraparte.Proveedor, ColProveedor = L("IdProveedor"),
            ColTienda = L("IdTienda"), ColAlmacen = L("IdAlmacen"), ColCaja = L("IdCaja"), ColUsuario = L("IdUsuario"),
            ColFecha = L("Fecha", "FechaCompra"), ColReferencia = L("IdOrdenCompra"), ColEstado = L("Estatus", "Estado"),
            ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"), ColDescuento = L("Descuento"), ColIeps = L("IEPS", "Ieps"),
            ColIva = L("IVA", "Iva"), ColTotal = L("Total"), Dinero = DineroDocumento.CompraProveedor, Permiso = "FUNC_RPT_COMPRAS",
        },
        new()
        {
            Clave = "OrdenCompra", Nombre = "Orden de compra", Fuente = FuenteDocumento.Encabezado,
            Tabla = "OrdenesCompra", ColFolio = L("Folio"), ColLlave = L("IdOrdenCompra"),
            TablasPartidas = L("OrdenesCompraDetalle", "DetalleOrdenesCompra"), ColPartidaLlave = L("IdOrdenCompra"), ColPartidaArticulo = L("IdArticulo"),
            Contraparte = Contraparte.Proveedor, ColProveedor = L("IdProveedor"), ColUsuario = L("IdUsuario"), ColFecha = L("Fecha"),
            ColEstado = L("Estado"), ColCancelada = L("Cancelada"), ColSubtotal = L("Subtotal"), ColIva = L("Impuestos"),
            ColTotal = L("Total"), Abrir = "OrdenCompra", Permiso = "FUNC_RPT_COMPRAS",
        },
        new()
        {
            Clave = "Gasto", Nombre = "Gasto", Fuente = FuenteDocumento.Encabezado,
            Tabla = "Gastos", ColFolio = L("Folio"), ColLlave = L("IdGasto"),
            Contraparte = Contraparte.Proveedor, ColProveedor = L("IdProveedor"), ColTienda = L("IdTienda"), ColCaja = L("IdCaja"),
            ColUsuario = L("IdUsuario"), ColFecha = L("Fecha"), ColReferencia = L("Referencia"), ColActivo = L("Activo"),
            ColSubtotal = L("Subtotal"), ColIva = L("Iva", "IVA"), ColTotal = L("Total"),
            Dinero = DineroDocumento.SalidaCaja, Pestanas = PestanasDocumento.Cobro, Permiso = "FUNC_RPT_GASTOS",
        },
        new()
        {
            Clave = "PagoProveedor", Nombre = "Pago a proveedor", Fuente = FuenteDocumento.Encabezado,
            Tabla = "PagosProveedores", ColFolio = L("Folio"), ColLlave = L("IdPagoProveedor"),
            TablasPartidas = L("PagosProveedoresAplicaciones"), ColPartidaLlave = L("IdPagoProveedor"),
            Contraparte = Contraparte.Proveedor, ColProveedor = L("IdProveedor"), ColFecha = L("Fecha"), ColReferencia = L("Referencia"),
            ColCancelada = L("Cancelado"), ColTotal = L("ImporteMXN", "Monto"), Dinero = DineroDocumento.PagoAProveedor,
            Permiso = "FUNC_CXP_VER_ESTADOS",
        },
        new()
        {
            Clave = "NotaCreditoProveedor", Nombre = "Nota de crédito de proveedor", Fuente = FuenteDocumento.Encabezado,
            Tabla = "NotasCreditoProveedor", ColFolio = L("Folio"), ColLlave = L("IdNotaCredito"),
            TablasPartidas = L("NotasCreditoProveedorAplicaciones"), ColPartidaLlave = L("IdNotaCredito"),
            Contraparte = Contraparte.Proveedor, ColProveedor = L("IdProveedor"), ColFecha = L("Fecha"), ColEstado = L("Estado"),
            ColCancelada = L("Cancelado"), ColTotal = L("Importe"), Dinero = DineroDocumento.CreditoAFavor, Permiso = "FUNC_CXP_VER_ESTADOS",
        },
        new()
        {
            Clave = "TraspasoCaja", Nombre = "Traspaso entre cajas", Fuente = FuenteDocumento.Encabezado,
            Tabla = "TraspasosCaja", ColFolio = L("Folio"), ColLlave = L("IdTraspasoCaja"),
            ColTienda = L("IdTiendaOrigen"), ColCaja = L("IdCajaOrigen"), ColUsuario = L("IdUsuarioEnvia"), ColFecha = L("FechaEnvio", "FechaRegistro"),
            ColEstado = L("Estatus"), ColTotal = L("Monto"), Dinero = DineroDocumento.EntreCajas, Permiso = "FUNC_RPT_CAJA",
        },
        new()
        {
            Clave = "Poliza", Nombre = "Póliza", Fuente = FuenteDocumento.Encabezado,
            Tabla = "Polizas", ColFolio = L("Folio"), ColLlave = L("IdPoliza"),
            TablasPartidas = L("PolizaPartidas"), ColPartidaLlave = L("IdPoliza"), ColTienda = L("IdTienda"), ColUsuario = L("IdUsuario"),
            ColFecha = L("Fecha"), ColReferencia = L("Concepto"), ColEstado = L("Estatus"), ColTotal = L("TotalCargos"),
            Dinero = DineroDocumento.Asiento, Permiso = "FUNC_CONT_VER_POLIZAS",
        },
        new()
        {
            Clave = "Boleto", Nombre = "Boleto de estacionamiento", Fuente = FuenteDocumento.Encabezado,
            Tabla = "EstBoletos", ColFolio = L("Folio"), ColLlave = L("IdBoleto"),
            TablasPartidas = L("EstBoletoConceptos"), ColPartidaLlave = L("IdBoleto"), ColTienda = L("IdTienda"), ColCaja = L("IdCaja"),
            ColUsuario = L("IdUsuarioEntrada"), ColFecha = L("FechaEntrada"), ColReferencia = L("Placas"), ColActivo = L("Activo"),
            ColTotal = L("ImporteTiempo"), Permiso = "FUNC_RPT_VENTAS",
        },
        new()
        {
            Clave = "OrdenProduccion", Nombre = "Orden de producción", Fuente = FuenteDocumento.Encabezado,
            Tabla = "OrdenesProduccion", ColFolio = L("Folio"), ColLlave = L("IdOrden"), OrigenesKardex = L("Produccion"),
            Contraparte = Contraparte.Almacen, ColTienda = L("IdTienda"), ColAlmacen = L("IdAlmacenInsumos"), ColContraparte = L("IdAlmacenPT"),
            ColUsuario = L("IdUsuario"), ColFecha = L("FechaPlan", "FechaInicio"), ColEstado = L("Estado"), ColTotal = L("CostoTotalReal"),
            Almacen = AlmacenDocumento.Produccion, Permiso = "FUNC_INV_KARDEX",
        },
        new()
        {
            Clave = "DevolucionVenta", Nombre = "Devolución de venta", Fuente = FuenteDocumento.MovimientoInventario,
            OrigenesKardex = L("Devolucion", "D", "NotaCredito"), Contraparte = Contraparte.Cliente,
            Dinero = DineroDocumento.DevolucionCliente, Permiso = "FUNC_INV_KARDEX",
        },
        new()
        {
            Clave = "Traspaso", Nombre = "Traspaso entre almacenes", Series = L("X", "TF"), Fuente = FuenteDocumento.MovimientoInventario,
            OrigenesKardex = L("Traspaso", "Transferencia"),
            Contraparte = Contraparte.Almacen, Almacen = AlmacenDocumento.Traspaso, Permiso = "FUNC_INV_KARDEX",
        },
        new()
        {
            // El folio genérico (TG, RG, XG) no va en la columna del folio: queda entre corchetes en las observaciones.
            Clave = "TraspasoGenerico", Nombre = "Traspaso genérico", Fuente = FuenteDocumento.MovimientoInventario,
            OrigenesKardex = L("TraspasoGenerico", "RetornoGenerico", "ReversaTraspasoGenerico"), FolioEnObservaciones = true,
            Contraparte = Contraparte.Almacen, Almacen = AlmacenDocumento.Traspaso, Permiso = "FUNC_INV_KARDEX",
        },
        new()
        {
            Clave = "ConteoFisico", Nombre = "Conteo físico", Series = L("CF"), Fuente = FuenteDocumento.MovimientoInventario,
            OrigenesKardex = L("Conteo", "ConteoFisico", "Ajuste"), Almacen = AlmacenDocumento.Conteo, Permiso = "FUNC_INV_KARDEX",
        },
        new()
        {
            // Todo movimiento cuyo origen no declara otra clase; también es la tabla del kárdex.
            Clave = "MovimientoAlmacen", Nombre = "Movimiento de almacén", Series = L("I"), Fuente = FuenteDocumento.Kardex,
            Tabla = "movimientos_inventario", ColFolio = L("folio"), ColLlave = L("id"), OrigenesKardex = L("*"),
            Contraparte = Contraparte.Almacen, ColTienda = L("id_tienda"), ColAlmacen = L("id_almacen"),
            ColContraparte = L("id_almacen_destino"), ColUsuario = L("usuario_id"), ColFecha = L("fecha"),
            ColReferencia = L("observaciones"), Permiso = "FUNC_INV_KARDEX",
        },
    ];

    /// <summary>
    /// Series que el talonario emite y que no son de ninguna clase con tabla propia: el folio genérico
    /// (<c>TG</c>, <c>RG</c>, <c>XG</c>) se busca en las observaciones del kárdex.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SeriesExcluidas { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["TG"] = "Folio genérico de venta",
        ["RG"] = "Folio genérico de devolución",
        ["XG"] = "Folio genérico de traspaso",
    };

    /// <summary>Las clases que usan esa serie de folio.</summary>
    public static IEnumerable<TipoDocumento> PorSerie(string serie) => Todos.Where(t => t.Series.Contains(serie, StringComparer.Ordinal));

    /// <summary>La clase por su clave; null si no está en el catálogo.</summary>
    public static TipoDocumento? Por(string clave) => Todos.FirstOrDefault(t => string.Equals(t.Clave, clave, StringComparison.Ordinal));
}
