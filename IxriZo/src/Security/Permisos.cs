/*
 * Defines the permission keys as string constants, each starting with "FUNC_", and three static
 * tables built from them. Catalogo pairs each listed key with a module label, a description, an
 * area and a Sensible flag. PermisosPorRolDefault maps nine role names to their starting key
 * lists. ClavesRetiradas holds four keys that no constant here defines any more. The role lists
 * refer to the constants by name, but Catalogo repeats each key as a string literal, so changing a
 * key's text means editing both places by hand. The class declares no methods, and static
 * initialisation builds the tables once.
 */
using System.Collections.Generic;

namespace IxriZo.Security;

/// <summary>
/// The class holds no instance state. The constants are compile-time values, so any code that uses
/// one has the text built into it and must be recompiled when a value changes here. The three
/// tables are readonly fields typed as read-only interfaces over a List and a Dictionary.
/// PermisosPorRolDefault uses the Dictionary's default string comparer, which is ordinal and
/// case-sensitive. So "Producción" must be looked up with its accent and exact casing, and
/// "Produccion" or "gerente" find nothing.
/// </summary>
public static class Permisos
{
    // ============================================================
    // CLAVES DE FUNCIONALIDAD
    // ------------------------------------------------------------
    // Cada una de estas claves aparece en menús y vistas como
    // FUNC_XXXXX.
    // ============================================================

    // ===== CAJA =====
    public const string CajaHabilitar = "FUNC_CAJA_HABILITAR";                 // Cajero, Gerente
    /// <summary>
    /// The key's text is what counts, not the constant name. This value has no CAJA segment, so a
    /// search for keys starting with "FUNC_CAJA_" misses it, and the same is true of the arqueo,
    /// movement, withdrawal and closing keys below. Among the presets, only Gerente includes it.
    /// </summary>
    public const string CajaCorteX     = "FUNC_CORTE_X";
    /// <summary>
    /// Catalogo describes this key as access to the cut screen, live cuts, blind-cut amounts and
    /// payment-form assignment. The definitive Z cut that ends the shift is listed under
    /// CajaCierre. Only the Gerente preset includes either key.
    /// </summary>
    public const string CajaCorteZ     = "FUNC_CORTE_Z";
    /// <summary>
    /// Catalogo describes this as counting the cash against the expected balance. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string CajaArqueo = "FUNC_ARQUEO_CAJA";
    /// <summary>
    /// In the Gerente and Cajero presets. Catalogo says it also covers advances and the money
    /// handed in by delivery drivers, as well as manual movements.
    /// </summary>
    public const string CajaMovimiento = "FUNC_MOV_CAJA";
    /// <summary>
    /// Catalogo marks this key Sensible. It describes it as throwing away an unconfirmed card
    /// charge so the sale can be charged again. Only the Gerente preset includes it.
    /// </summary>
    public const string CajaDescartarCobroTarjeta = "FUNC_CAJA_DESCARTAR_COBRO_TARJETA";
    /// <summary>
    /// Catalogo marks this key Sensible, and only the Gerente preset includes it. Catalogo
    /// describes it as returning a card charge through the payment terminal, which is a separate
    /// action from cancelling the sale (VentaCancelar).
    /// </summary>
    public const string CajaDevolucionTarjeta = "FUNC_CAJA_DEVOLUCION_TARJETA";
    /// <summary>
    /// Only the Gerente preset includes this key. It is separate from CajaMovimiento, which Cajero
    /// also holds, so a Cajero preset can record manual movements but not withdrawals.
    /// </summary>
    public const string CajaRetiro = "FUNC_RETIRO_CAJA";
    /// <summary>
    /// Only the Gerente preset includes this key. The Cajero preset can open a box with
    /// CajaHabilitar but holds neither this key nor CajaCorteZ.
    /// </summary>
    public const string CajaCierre = "FUNC_CIERRE_CAJA";
    /// <summary>
    /// The sending half of a transfer between boxes. Only the Gerente preset holds it, while the
    /// receiving key below is also in the Cajero preset. A Cajero preset can therefore accept or
    /// reject money sent to it but cannot send any.
    /// </summary>
    public const string CajaTraspasoEnviar = "FUNC_CAJA_TRASPASO_ENVIAR";
    /// <summary>
    /// Catalogo describes this key as both accepting and rejecting incoming money. The Gerente and
    /// Cajero presets include it.
    /// </summary>
    public const string CajaTraspasoRecibir = "FUNC_CAJA_TRASPASO_RECIBIR";

    // ===== VENTAS =====
    public const string VentaNueva = "FUNC_VENTA_NUEVA";
    /// <summary>
    /// The value is worded in the other order ("CANCELAR_VENTA"). Catalogo puts this key in the
    /// CANCELACIONES area and marks it Sensible. Only the Gerente preset includes it.
    /// </summary>
    public const string VentaCancelar = "FUNC_CANCELAR_VENTA";
    /// <summary>
    /// Catalogo says the client change also moves that client's receivables, and that it applies to
    /// saved quotes as well as sales. Only the Gerente preset includes it.
    /// </summary>
    public const string VentaReasignarCliente = "FUNC_VENTA_REASIGNAR_CLIENTE";
    /// <summary>
    /// This key is in the same CANCELACIONES area as VentaCancelar, but Catalogo does not mark it
    /// Sensible. It applies to a saved sale rather than the one in progress. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string VentaEliminar = "FUNC_VENTA_ELIMINAR";
    /// <summary>
    /// In four presets: Gerente, Cajero, Vendedor and Mesero. Catalogo says it covers removing or
    /// reducing lines of the sale in progress and cancelling that whole sale. That is separate from
    /// VentaCancelar, which only Gerente holds.
    /// </summary>
    public const string VentaEliminarPartida = "FUNC_VENTA_ELIMINAR_PARTIDA";
    /// <summary>
    /// This key and the next two sit in Catalogo's DESCUENTOS area. Only the Gerente preset
    /// includes any of them.
    /// </summary>
    public const string VentaDescuentoGlobal = "FUNC_VENTA_DESCUENTO_GLOBAL";
    /// <summary>
    /// Applies to a single line, while the key above applies to the whole sale. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string VentaDescuentoLinea = "FUNC_VENTA_DESCUENTO_LINEA";
    /// <summary>
    /// Catalogo files manual price changes under DESCUENTOS rather than VENTAS. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string VentaCambioPrecio = "FUNC_VENTA_CAMBIO_PRECIO";
    /// <summary>
    /// Catalogo limits this to quotes or orders at the moment they are charged. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string VentaCambiarVendedor = "FUNC_VENTA_CAMBIAR_VENDEDOR";
    /// <summary>
    /// Catalogo describes this as charging a ticket with IVA and IEPS set to zero, and files it
    /// under DESCUENTOS. Only the Gerente preset includes it.
    /// </summary>
    public const string VentaSinImpuestos = "FUNC_VENTA_SIN_IMPUESTOS";
    /// <summary>
    /// An authorisation for selling below the minimum price. Catalogo puts it in DESCUENTOS. Only
    /// the Gerente preset includes it.
    /// </summary>
    public const string VentaPrecioBajoMinimo = "FUNC_VENTA_PRECIO_BAJO_MINIMO";
    /// <summary>
    /// Catalogo files this in the VENTAS area, unlike the price authorisations above it. Only the
    /// Gerente preset includes it.
    /// </summary>
    public const string VentaCreditoSobreLimite = "FUNC_VENTA_CREDITO_SOBRE_LIMITE";
    /// <summary>
    /// In the Gerente, Cajero and Vendedor presets.
    /// </summary>
    public const string VentaCotizacion = "FUNC_VENTA_COTIZACION";
    /// <summary>
    /// In the Gerente and Vendedor presets, but not in Cajero.
    /// </summary>
    public const string VentaPedido = "FUNC_VENTA_PEDIDO";
    /// <summary>
    /// Catalogo limits this to home-delivery orders: driver, address and status. Only the Gerente
    /// preset includes it. The catalogue of drivers and delivery zones is the separate restaurant
    /// key RestDomicilio.
    /// </summary>
    public const string PedidoAdministrar   = "FUNC_PEDIDO_ADMINISTRAR";
    /// <summary>
    /// Catalogo marks this key Sensible and says it covers both an unsold order's advance and the
    /// leftover after a sale. Only the Gerente preset includes it.
    /// </summary>
    public const string PedidoDevolverAnticipo = "FUNC_PEDIDO_DEVOLVER_ANTICIPO";   // Reembolsar el anticipo de un pedido
    /// <summary>
    /// Declared among the sales keys, but its Catalogo entry uses the "Reportes" module and the
    /// REPORTES area. Only the Gerente preset includes it.
    /// </summary>
    public const string RptRepartos            = "FUNC_RPT_REPARTOS";   // Reporte de repartos y productividad por repartidor
    /// <summary>
    /// In Catalogo's CANCELACIONES area. Only the Gerente preset includes it.
    /// </summary>
    public const string VentaDevolucion = "FUNC_VENTA_DEVOLUCION";
    /// <summary>
    /// Its value has no VENTA segment ("FUNC_DEV_"), so prefix searches on sales keys miss it. It
    /// relaxes the ticket, client and seller requirements for a return. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string DevSinRequisitos = "FUNC_DEV_SIN_REQUISITOS";
    /// <summary>
    /// Catalogo files free-form items, whose name and price are typed in, under DESCUENTOS. Only
    /// the Gerente preset includes it.
    /// </summary>
    public const string VentaArticuloLibre = "FUNC_VENTA_ARTICULO_LIBRE";
    /// <summary>
    /// Redeeming points during a sale. Only the Gerente preset includes it.
    /// </summary>
    public const string PuntosCanje = "FUNC_PUNTOS_CANJE";
    /// <summary>
    /// Declared among the sales keys, but its Catalogo entry uses the "Clientes" module and area.
    /// Only the Gerente preset includes it.
    /// </summary>
    public const string PuntosAjuste = "FUNC_PUNTOS_AJUSTE";

    // ===== ARTÍCULOS =====
    public const string ArticuloCrear = "FUNC_ART_CREAR";
    /// <summary>
    /// Catalogo says editing covers the item record, images, compound items, equivalents and
    /// points. The Gerente and Almacenista presets include it.
    /// </summary>
    public const string ArticuloEditar = "FUNC_ART_EDITAR";
    /// <summary>
    /// No preset list contains this key, not even Gerente's.
    /// </summary>
    public const string ArticuloEliminar = "FUNC_ART_ELIMINAR";
    /// <summary>
    /// Catalogo marks this key Sensible and includes viewing the cost as well as changing it. It is
    /// in the Gerente and Contador presets.
    /// </summary>
    public const string ArticuloEditarCosto           = "FUNC_ART_EDITAR_COSTO";
    /// <summary>
    /// Catalogo marks this key Sensible. Only the Gerente preset includes it. Price lists and
    /// promotions are under CfgPrecios instead.
    /// </summary>
    public const string ArticuloEditarPrecio           = "FUNC_ART_EDITAR_PRECIO";
    /// <summary>
    /// Catalogo marks this key Sensible. It reaches price changes made by another user. Only the
    /// Gerente preset includes it.
    /// </summary>
    public const string ArticuloPrecioDeshacerAjeno = "FUNC_ART_PRECIO_DESHACER_AJENO";
    /// <summary>
    /// Sizes and size curves. In the Gerente and Almacenista presets.
    /// </summary>
    public const string ArticuloTallas  = "FUNC_ART_TALLAS";

    // ===== INVENTARIO =====
    public const string InvEntrada = "FUNC_INV_ENTRADA";
    /// <summary>
    /// InvEntrada and this key are each in the Gerente, Almacenista and Producción presets.
    /// Catalogo says outputs include waste and returns to suppliers.
    /// </summary>
    public const string InvSalida = "FUNC_INV_SALIDA";
    /// <summary>
    /// Catalogo says this covers restock orders and generic items as well as transfers between
    /// warehouses. It is in the Gerente and Almacenista presets, but not Producción.
    /// </summary>
    public const string InvTransferencia = "FUNC_INV_TRANSFERENCIA";
    /// <summary>
    /// Filling restock orders is split from InvTransferencia, which creates them. Both keys are in
    /// the Gerente and Almacenista presets.
    /// </summary>
    public const string InvResurtidoSurtir = "FUNC_INV_RESURTIDO_SURTIR";       // surtir órdenes de resurtido
    /// <summary>
    /// Catalogo adds distributing unclassified stock by size. In the Gerente and Almacenista
    /// presets.
    /// </summary>
    public const string InvAjuste = "FUNC_INV_AJUSTE";                          // ajustes de existencia
    /// <summary>
    /// Only the Gerente preset includes this key. Almacenista and Producción hold InvSalida but not
    /// this authorisation for going above the cap.
    /// </summary>
    public const string InvSalidaAlta = "FUNC_INV_SALIDA_ALTA";
    /// <summary>
    /// In the Gerente, Almacenista and Producción presets.
    /// </summary>
    public const string InvConteoFisico = "FUNC_INV_CONTEO_FISICO";
    /// <summary>
    /// Deleting a captured physical count is a separate key from capturing one. Gerente and
    /// Almacenista hold it; Producción does not.
    /// </summary>
    public const string InvConteoEliminar = "FUNC_INV_CONTEO_ELIMINAR";
    /// <summary>
    /// In the Gerente and Almacenista presets.
    /// </summary>
    public const string InvUbicaciones      = "FUNC_INV_UBICACIONES";              // Rack y pasillo
    /// <summary>
    /// In the Gerente and Cajero presets. Cajero is the only one of the operating presets without
    /// InvConteoFisico.
    /// </summary>
    public const string InvConteoCiclicoPos = "FUNC_INV_CONTEO_CICLICO_POS";      // Captura del conteo cíclico en punto de venta

    // ===== CLIENTES / COBRANZA =====
    public const string ClienteCrear = "FUNC_CLI_CREAR";
    /// <summary>
    /// Catalogo says this key covers viewing clients as well as changing them. In the Gerente and
    /// Vendedor presets.
    /// </summary>
    public const string ClienteEditar = "FUNC_CLI_EDITAR";
    /// <summary>
    /// No preset list contains this key.
    /// </summary>
    public const string ClienteEliminar = "FUNC_CLI_ELIMINAR";
    /// <summary>
    /// In the Gerente, Cajero and Vendedor presets.
    /// </summary>
    public const string ClienteVerSaldo = "FUNC_CLI_VER_SALDO";
    /// <summary>
    /// Its Catalogo module is "Cobranza" and its area is CLIENTES. In the Gerente, Cajero and
    /// Vendedor presets.
    /// </summary>
    public const string CxcRegistrarAbono = "FUNC_CXC_REGISTRAR_ABONO";
    /// <summary>
    /// Catalogo says this covers credits, adjustments and writing off small leftover client
    /// balances. Only the Gerente preset includes it.
    /// </summary>
    public const string CxcDescuento = "FUNC_CXC_DESCUENTO";
    /// <summary>
    /// Read-only access to collections and client statements. In the Gerente and Contador presets.
    /// </summary>
    public const string CxcVerEstados = "FUNC_CXC_VER_ESTADOS";
    /// <summary>
    /// Its Catalogo module is "CxP" and its area is COMPRAS. It covers recording, cancelling and
    /// applying payments to suppliers. Only the Gerente preset includes it.
    /// </summary>
    public const string CxpRegistrarPago = "FUNC_CXP_REGISTRAR_PAGO";
    /// <summary>
    /// No preset list contains this key. Gerente can cancel a supplier credit note with
    /// CxpCancelarNotaCredito but cannot record one.
    /// </summary>
    public const string CxpDescuento = "FUNC_CXP_DESCUENTO";
    /// <summary>
    /// In the Gerente and Contador presets.
    /// </summary>
    public const string CxpVerEstados = "FUNC_CXP_VER_ESTADOS";
    /// <summary>
    /// Catalogo marks this key Sensible. It covers credit days, credit limit and prompt-payment
    /// discount. Only the Gerente preset includes it.
    /// </summary>
    public const string CxpCondiciones = "FUNC_CXP_CONDICIONES";
    /// <summary>
    /// Catalogo marks this key Sensible and limits it to credit notes already recorded. Only the
    /// Gerente preset includes it.
    /// </summary>
    public const string CxpCancelarNotaCredito = "FUNC_CXP_CANCELAR_NOTA_CREDITO";
    /// <summary>
    /// Its Catalogo module is "Cobranza", and it searches payments, movements and purchases for a
    /// reference. In the Gerente and Contador presets.
    /// </summary>
    public const string ConsultaReferencias = "FUNC_CONSULTA_REFERENCIAS";

    // ===== GASTOS =====
    public const string GastoRegistrar = "FUNC_GASTO_REGISTRAR";
    /// <summary>
    /// Catalogo says cancelling an expense puts the cash back into the box. Only Gerente holds this
    /// key, while GastoRegistrar is in both the Gerente and Cajero presets.
    /// </summary>
    public const string GastoCancelar  = "FUNC_GASTO_CANCELAR";
    /// <summary>
    /// The expense-category catalogue. Only the Gerente preset includes it.
    /// </summary>
    public const string GastoCatalogo  = "FUNC_GASTO_CATALOGO";

    // ===== FALTANTES =====
    public const string FaltanteCapturar = "FUNC_FALT_CAPTURAR";
    /// <summary>
    /// All three faltante keys use the INVENTARIO area. This report key is in the Gerente and
    /// Almacenista presets, while capturing is in Gerente, Cajero and Vendedor.
    /// </summary>
    public const string FaltanteReporte  = "FUNC_FALT_REPORTE";
    /// <summary>
    /// Reasons and statuses for missing items. Only the Gerente preset includes it.
    /// </summary>
    public const string FaltanteCatalogo = "FUNC_FALT_CATALOGO";

    // ===== BÁSCULAS ETIQUETADORAS (código PLU del artículo) =====
    public const string BasculaCatalogo  = "FUNC_BASCULA_CATALOGO";
    /// <summary>
    /// Both scale keys use the INVENTARIO area and are only in the Gerente preset.
    /// "FUNC_BASCULA_ENVIAR", which sits in ClavesRetiradas, is not one of them.
    /// </summary>
    public const string BasculaPlu       = "FUNC_BASCULA_PLU";

    // ===== VENTA DE SALDO DE RECARGAS =====
    public const string RecargaVender    = "FUNC_RECARGA_VENDER";
    /// <summary>
    /// Catalogo describes this as the top-up report. In the Gerente and Contador presets.
    /// RecargaVender is in Gerente and Cajero.
    /// </summary>
    public const string RecargaConsultar = "FUNC_RECARGA_CONSULTAR";
    /// <summary>
    /// Catalogo describes this as reprinting a digital product's code on a ticket. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string RecargaVerPin    = "FUNC_RECARGA_VER_PIN";
    /// <summary>
    /// A manual resolution for a top-up the provider did not confirm. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string RecargaAclarar   = "FUNC_RECARGA_ACLARAR";

    /// <summary>
    /// Declared apart from the other top-up keys but shares their Catalogo module. It covers the
    /// provider's credentials. Only the Gerente preset includes it.
    /// </summary>
    public const string RecargaConfigurar = "FUNC_RECARGA_CONFIGURAR";

    // ===== COMISIONES BANCARIAS DE PAGO =====
    public const string ComisionBancariaCatalogo = "FUNC_COMBANC_CATALOGO";

    // ===== COMPRAS =====
    public const string ComprasCrear = "FUNC_COMPRAS_CREAR";
    /// <summary>
    /// Catalogo limits editing to saved purchase orders. ComprasCrear also covers loading supplier
    /// XML invoices. Only the Gerente preset includes either key.
    /// </summary>
    public const string ComprasEditar = "FUNC_COMPRAS_EDITAR";
    /// <summary>
    /// Catalogo marks this key Sensible. No preset list contains it.
    /// </summary>
    public const string ComprasCancelar = "FUNC_COMPRAS_CANCELAR";
    /// <summary>
    /// The value ends in "RECIBIR" and has no "Merc" part. In the Gerente and Almacenista presets.
    /// </summary>
    public const string ComprasRecibirMerc = "FUNC_COMPRAS_RECIBIR";

    // ===== FACTURACIÓN =====
    public const string CfdiTimbrar = "FUNC_CFDI_TIMBRAR";
    /// <summary>
    /// Catalogo marks this key Sensible and says it cancels invoices and payment complements before
    /// the SAT. Of the presets, only Facturista holds it; Gerente does not.
    /// </summary>
    public const string CfdiCancelar = "FUNC_CFDI_CANCELAR";
    /// <summary>
    /// Payment complements (REP). In the Gerente and Facturista presets.
    /// </summary>
    public const string CfdiComplementoPago = "FUNC_CFDI_COMPLEMENTO_PAGO";
    /// <summary>
    /// In the Gerente and Facturista presets. It is a different key from "FUNC_VENTA_NOTA_CREDITO",
    /// which is listed in ClavesRetiradas.
    /// </summary>
    public const string CfdiNotaCredito = "FUNC_CFDI_NOTA_CREDITO";
    /// <summary>
    /// In the Gerente and Facturista presets.
    /// </summary>
    public const string CartaPorteGenerar = "FUNC_CARTA_PORTE_GENERAR";
    /// <summary>
    /// Stamping a Carta Porte is separate from generating one. Of the presets, only Facturista
    /// holds it.
    /// </summary>
    public const string CartaPorteTimbrar = "FUNC_CARTA_PORTE_TIMBRAR";

    // ===== REPORTES =====
    public const string RptVentas = "FUNC_RPT_VENTAS";
    /// <summary>
    /// In the Gerente, Almacenista, Producción and Contador presets.
    /// </summary>
    public const string RptInventario = "FUNC_RPT_INVENTARIO";
    /// <summary>
    /// Catalogo says this also covers balance ageing and loyalty points. In the Gerente and
    /// Contador presets.
    /// </summary>
    public const string RptCobranza = "FUNC_RPT_COBRANZA";
    /// <summary>
    /// In the Gerente, Cajero and Contador presets.
    /// </summary>
    public const string RptCaja = "FUNC_RPT_CAJA";
    /// <summary>
    /// In the Gerente and Contador presets.
    /// </summary>
    public const string RptABC = "FUNC_RPT_ABC";
    /// <summary>
    /// Catalogo marks this key Sensible because it shows merchandise cost. In the Gerente and
    /// Contador presets.
    /// </summary>
    public const string RptUtilidad = "FUNC_RPT_UTILIDAD";
    /// <summary>
    /// Lines removed from a ticket before it was charged, by cashier and shift. In the Gerente and
    /// Contador presets.
    /// </summary>
    public const string RptPartidasQuitadas = "FUNC_RPT_PARTIDAS_QUITADAS";
    /// <summary>
    /// Looks up any document by its folio. In the Gerente, Vendedor, Facturista and Contador
    /// presets.
    /// </summary>
    public const string RptPorDocumento = "FUNC_RPT_POR_DOCUMENTO";
    /// <summary>
    /// Catalogo says this also covers supplier balance ageing. In the Gerente and Contador presets.
    /// </summary>
    public const string RptCompras  = "FUNC_RPT_COMPRAS";
    /// <summary>
    /// Catalogo describes this as configuring the dashboard's sales targets, not as a report. Only
    /// the Gerente preset includes it.
    /// </summary>
    public const string RptMetas     = "FUNC_RPT_METAS";  
    /// <summary>
    /// Its Catalogo module is "Reportes", but its area is GASTOS rather than REPORTES. In the
    /// Gerente and Contador presets.
    /// </summary>
    public const string RptGastos = "FUNC_RPT_GASTOS";

    // ===== CONFIGURACIÓN =====
    public const string CfgSistema               = "FUNC_CFG_SISTEMA";
    /// <summary>
    /// CfgSistema, this key and the mail key below are in no preset list.
    /// </summary>
    public const string CfgImpresoras            = "FUNC_CFG_IMPRESORAS";
    /// <summary>
    /// No preset list contains this key.
    /// </summary>
    public const string CfgCorreo                = "FUNC_CFG_CORREO";
    /// <summary>
    /// Its Catalogo area is FACTURACION, not ADMINISTRACION. It covers the digital-seal certificate
    /// and the PAC. No preset holds it, not even Facturista.
    /// </summary>
    public const string CfgFacturaE              = "FUNC_CFG_FACTURA_E";
    /// <summary>
    /// Catalogo places price lists, offers, promotions and volume pricing in the ARTICULOS area.
    /// Only the Gerente preset includes it.
    /// </summary>
    public const string CfgPrecios               = "FUNC_CFG_PRECIOS";
    /// <summary>
    /// Catalogo marks this key Sensible, and it covers per-user permissions. No preset list
    /// contains it.
    /// </summary>
    public const string CfgUsuarios              = "FUNC_CFG_USUARIOS";
    /// <summary>
    /// The value has no CFG segment, but its Catalogo module is "Config". Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string BitacoraImpresion = "FUNC_BITACORA_IMPRESION";
    /// <summary>
    /// Managing roles and their permissions is kept apart from the users key above. No preset list
    /// contains it.
    /// </summary>
    public const string CfgRoles = "FUNC_CFG_ROLES";
    /// <summary>
    /// Turning system modules on and off. Only the Gerente preset includes it.
    /// </summary>
    public const string CfgModulos               = "FUNC_CFG_MODULOS";
    /// <summary>
    /// No preset list contains this key.
    /// </summary>
    public const string CfgRespaldo              = "FUNC_CFG_RESPALDO";
    /// <summary>
    /// Catalogo says this also covers the server setting. No preset list contains it.
    /// </summary>
    public const string CfgZonaHoraria           = "FUNC_CFG_ZONA_HORARIA";
    /// <summary>
    /// The value is "FUNC_CFG_VISTAS", shorter than the constant name. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string CfgVistasPersonalizadas  = "FUNC_CFG_VISTAS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string CfgFormasPago            = "FUNC_CFG_FORMAS_PAGO";

    // ===== SEGURIDAD =====
    public const string SegDesbloquearUsuario    = "FUNC_SEG_DESBLOQUEAR_USUARIO";

    // ===== PRODUCCIÓN =====
    public const string ProdRecetas            = "FUNC_PROD_RECETAS";
    /// <summary>
    /// This key, the next two and ProdRecetas are in the Gerente, Almacenista and Producción
    /// presets.
    /// </summary>
    public const string ProdOrdenCrear         = "FUNC_PROD_ORDEN_CREAR";
    /// <summary>
    /// Catalogo says applying an order consumes inputs and brings in the finished product.
    /// </summary>
    public const string ProdOrdenAplicar       = "FUNC_PROD_ORDEN_APLICAR";
    /// <summary>
    /// Cancelling with reversal is in the Gerente and Producción presets but not Almacenista.
    /// </summary>
    public const string ProdOrdenCancelar      = "FUNC_PROD_ORDEN_CANCELAR";
    /// <summary>
    /// In the Gerente, Almacenista and Producción presets.
    /// </summary>
    public const string ProdOrdenEstado        = "FUNC_PROD_ORDEN_ESTADO";
    /// <summary>
    /// Work centres. In the Gerente and Producción presets only.
    /// </summary>
    public const string ProdCentros            = "FUNC_PROD_CENTROS";
    /// <summary>
    /// Production stages. In the Gerente and Producción presets only.
    /// </summary>
    public const string ProdEtapas             = "FUNC_PROD_ETAPAS";
    /// <summary>
    /// Labour and indirect costs of an order. In the Gerente and Producción presets only.
    /// </summary>
    public const string ProdCostos             = "FUNC_PROD_COSTOS";
    /// <summary>
    /// In the Gerente, Almacenista and Producción presets.
    /// </summary>
    public const string ProdSubproductos       = "FUNC_PROD_SUBPRODUCTOS";
    /// <summary>
    /// Planning and the purchase plan (MRP). In the Gerente, Almacenista and Producción presets.
    /// </summary>
    public const string ProdMrp                = "FUNC_PROD_MRP";
    /// <summary>
    /// The one production key also in the Contador preset, along with Gerente, Almacenista and
    /// Producción.
    /// </summary>
    public const string ProdReporte            = "FUNC_PROD_REPORTE";

    // ===== FRANQUICIAS =====
    public const string Franquicias  = "FUNC_FRANQUICIAS";  // operación de franquicias

    // ===== RESTAURANTE =====
    public const string RestComanda            = "FUNC_REST_COMANDA";
    /// <summary>
    /// Every restaurant key is in the Gerente preset. The Mesero preset holds this one and also
    /// RestComanda.
    /// </summary>
    public const string RestAbrirMesa          = "FUNC_REST_ABRIR_MESA";
    /// <summary>
    /// Catalogo describes this as charging and closing accounts. In the Gerente and Mesero presets.
    /// </summary>
    public const string RestCerrarMesa         = "FUNC_REST_CERRAR_MESA";
    /// <summary>
    /// Catalogo says this also moves lines to another account. Moving a dish already sent to the
    /// kitchen is RestMoverPartida, which only Gerente holds. This key is in the Gerente and Mesero
    /// presets.
    /// </summary>
    public const string RestTransferirMesa     = "FUNC_REST_TRANSFERIR_MESA";
    /// <summary>
    /// In the Gerente and Mesero presets.
    /// </summary>
    public const string RestJuntarCuenta       = "FUNC_REST_JUNTAR_CUENTA";
    /// <summary>
    /// Splits whole accounts. Splitting one dish across accounts is RestDividirPlatillo, which only
    /// Gerente holds. This key is in the Gerente and Mesero presets.
    /// </summary>
    public const string RestDividirCuenta      = "FUNC_REST_DIVIDIR_CUENTA";
    /// <summary>
    /// Cancels the whole comanda, while RestCancelarLinea cancels one dish. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string RestCancelarComanda    = "FUNC_REST_CANCELAR_COMANDA";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string RestMeseros            = "FUNC_REST_MESEROS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string RestKits               = "FUNC_REST_KITS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string RestModificadores      = "FUNC_REST_MODIFICADORES";
    /// <summary>
    /// Capturing and changing tips. In the Gerente and Mesero presets. Distributing and adjusting
    /// tips are separate keys further down.
    /// </summary>
    public const string RestPropina            = "FUNC_REST_PROPINA";
    /// <summary>
    /// Catalogo says this covers printing the pre-bill as well as reprinting comandas. Only Gerente
    /// holds it; Mesero does not.
    /// </summary>
    public const string RestReimprimir         = "FUNC_REST_REIMPRIMIR";
    /// <summary>
    /// Applies only before the dish is sent to the kitchen. After that, RestCorregirEnviada
    /// applies. In the Gerente and Mesero presets.
    /// </summary>
    public const string RestEditarLinea     = "FUNC_REST_EDITAR_LINEA";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string RestCancelarLinea   = "FUNC_REST_CANCELAR_LINEA";
    /// <summary>
    /// Removes a pending dish before it goes to the kitchen. Mesero can edit such a dish
    /// (RestEditarLinea) but does not hold this key; only Gerente does.
    /// </summary>
    public const string RestEliminarLinea   = "FUNC_REST_ELIMINAR_LINEA";
    /// <summary>
    /// Sending the comanda to the kitchen. In the Gerente and Mesero presets.
    /// </summary>
    public const string RestOrdenar         = "FUNC_REST_ORDENAR";
    /// <summary>
    /// Marking dishes ready or delivered. In the Gerente and Mesero presets.
    /// </summary>
    public const string RestSurtir          = "FUNC_REST_SURTIR";
    /// <summary>
    /// Applies to a dish already delivered. Only the Gerente preset includes it.
    /// </summary>
    public const string RestDevolverPlatillo = "FUNC_REST_DEVOLVER_PLATILLO";
    /// <summary>
    /// Reports the results of the eliminate, cancel and return keys above. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string RestReporteAcciones  = "FUNC_REST_REPORTE_ACCIONES";
    /// <summary>
    /// Catalogo says this assigns price lists to tables. Only the Gerente preset includes it.
    /// "FUNC_REST_PRECIO_LIBRE" is in ClavesRetiradas.
    /// </summary>
    public const string RestPreciosMesa      = "FUNC_REST_PRECIOS_MESA";
    /// <summary>
    /// Delivery platforms' price level and integration link. Only the Gerente preset includes it.
    /// </summary>
    public const string RestPlataformas      = "FUNC_REST_PLATAFORMAS";
    /// <summary>
    /// Handling orders that arrive from delivery platforms. In three presets: Gerente, Cajero and
    /// Mesero.
    /// </summary>
    public const string RestOrdenesPlataforma = "FUNC_REST_ORDENES_PLATAFORMA";
    /// <summary>
    /// Configuring and running tip distribution. Only the Gerente preset includes it.
    /// </summary>
    public const string RestRepartoPropinas   = "FUNC_REST_REPARTO_PROPINAS";
    /// <summary>
    /// Catalogo marks this key Sensible. It changes a distribution already made, for or against
    /// each employee. Only the Gerente preset includes it.
    /// </summary>
    public const string RestAjustePropinas    = "FUNC_REST_AJUSTE_PROPINAS";
    /// <summary>
    /// Waste of prepared inputs. Roll waste is the separate key TrzRolloMerma. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string RestMerma             = "FUNC_REST_MERMA";
    /// <summary>
    /// Wallets and gift cards: issuing, top-up, transfer and adjustment. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string RestMonederoAdmin     = "FUNC_REST_MONEDERO_ADMIN";
    /// <summary>
    /// Room check-in and check-out, so a charge can go to a room. Only the Gerente preset includes
    /// it.
    /// </summary>
    public const string RestHabitaciones      = "FUNC_REST_HABITACIONES";
    /// <summary>
    /// Changes quantity or price after a dish has been sent, unlike RestEditarLinea. Only the
    /// Gerente preset includes it.
    /// </summary>
    public const string RestCorregirEnviada = "FUNC_REST_CORREGIR_ENVIADA";
    /// <summary>
    /// Courtesy or discount on one dish. The reasons for it come from the catalogue below. Only the
    /// Gerente preset includes it.
    /// </summary>
    public const string RestCortesia        = "FUNC_REST_CORTESIA";
    /// <summary>
    /// The reason catalogue used by cortesía and discounts. Only the Gerente preset includes it.
    /// </summary>
    public const string RestMotivosAjuste   = "FUNC_REST_MOTIVOS_AJUSTE";
    /// <summary>
    /// Applies a catalogue discount to the whole account. Only the Gerente preset includes it.
    /// </summary>
    public const string RestDescuentoCuenta = "FUNC_REST_DESCUENTO_CUENTA";
    /// <summary>
    /// Moves a dish already sent to the kitchen. Only the Gerente preset includes it.
    /// </summary>
    public const string RestMoverPartida      = "FUNC_REST_MOVER_PARTIDA";
    /// <summary>
    /// Catalogo says moving the account to another waiter also changes who the tip is assigned to.
    /// Only the Gerente preset includes it.
    /// </summary>
    public const string RestCambiarMesero     = "FUNC_REST_CAMBIAR_MESERO";
    /// <summary>
    /// Reopens a closed account. Only the Gerente preset includes it.
    /// </summary>
    public const string RestReabrirComanda    = "FUNC_REST_REABRIR_COMANDA";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string RestDividirPlatillo   = "FUNC_REST_DIVIDIR_PLATILLO";
    /// <summary>
    /// Access to any waiter's account as a supervisor. Only the Gerente preset includes it.
    /// </summary>
    public const string RestSupervisorMesa    = "FUNC_REST_SUPERVISOR_MESA";
    /// <summary>
    /// Portions available from the inputs on hand. In the Gerente and Mesero presets.
    /// </summary>
    public const string RestDisponibilidad    = "FUNC_REST_DISPONIBILIDAD";
    /// <summary>
    /// Staff commission rates and what they have earned. Only the Gerente preset includes it.
    /// </summary>
    public const string RestComisiones        = "FUNC_REST_COMISIONES";
    /// <summary>
    /// Kitchen board and preparation times. In the Gerente and Mesero presets.
    /// </summary>
    public const string RestKds               = "FUNC_REST_KDS";
    /// <summary>
    /// The print station for each comanda. Only the Gerente preset includes it.
    /// </summary>
    public const string RestPuntosImpresion   = "FUNC_REST_PUNTOS_IMPRESION";
    /// <summary>
    /// Catalogo says this includes the floor plan and the touch menu per box. Only the Gerente
    /// preset includes it.
    /// </summary>
    public const string RestMesas             = "FUNC_REST_MESAS";
    /// <summary>
    /// In the Gerente and Mesero presets.
    /// </summary>
    public const string RestReservas          = "FUNC_REST_RESERVAS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string RestReportes          = "FUNC_REST_REPORTES";
    /// <summary>
    /// The catalogue of drivers and delivery zones, separate from PedidoAdministrar. Only the
    /// Gerente preset includes it.
    /// </summary>
    public const string RestDomicilio         = "FUNC_REST_DOMICILIO";

    // ===== TRAZABILIDAD Y CADUCIDADES =====       
    public const string TrzConfig            = "FUNC_TRZ_CONFIG";
    /// <summary>
    /// All traceability keys use the INVENTARIO area. This one and the next are in the Gerente,
    /// Almacenista and Producción presets. TrzConfig is only in Gerente.
    /// </summary>
    public const string TrzVerLotes          = "FUNC_TRZ_VER_LOTES";
    /// <summary>
    /// Catalogo says it covers creating lots and rolls and changing their warehouse, quantity,
    /// expiry and block.
    /// </summary>
    public const string TrzAjustarLote       = "FUNC_TRZ_AJUSTAR_LOTE";
    /// <summary>
    /// Takes metres off a roll as waste. In the Gerente and Almacenista presets, but not
    /// Producción.
    /// </summary>
    public const string TrzRolloMerma        = "FUNC_TRZ_ROLLO_MERMA";
    /// <summary>
    /// Authorises selling or consuming an expired lot. Only the Gerente preset includes it.
    /// </summary>
    public const string TrzLoteCaducado      = "FUNC_TRZ_LOTE_CADUCADO";

    // ===== MÓDULO FARMACIA =====
    public const string FarmReceta         = "FUNC_FARM_RECETA";
    /// <summary>
    /// All four pharmacy keys, including FarmReceta, are only in the Gerente preset.
    /// </summary>
    public const string FarmControlados    = "FUNC_FARM_CONTROLADOS";
    /// <summary>
    /// Viewing and exporting the control book.
    /// </summary>
    public const string FarmLibroCofepris  = "FUNC_FARM_LIBRO_COFEPRIS";
    /// <summary>
    /// Client types that do not have to show a prescription.
    /// </summary>
    public const string FarmExencionReceta = "FUNC_FARM_EXENCION_RECETA";

    // ===== INVENTARIO (COSTOS) =====
    public const string InvKardex  = "FUNC_INV_KARDEX";
    /// <summary>
    /// Catalogo marks this key Sensible and puts it in the REPORTES area, though its module is
    /// "Inventario". It is in the Gerente, Almacenista, Producción and Contador presets. InvKardex
    /// leaves out Contador.
    /// </summary>
    public const string InvCostos  = "FUNC_INV_COSTOS";

    // ===== CONTABILIDAD =====
    public const string ContVerPolizas     = "FUNC_CONT_VER_POLIZAS";
    /// <summary>
    /// The accounts catalogue and its configuration. Only the Contador preset includes it.
    /// </summary>
    public const string ContConfigCuentas  = "FUNC_CONT_CONFIG_CUENTAS";
    /// <summary>
    /// Exports journal entries to outside accounting programs. In the Gerente and Contador presets.
    /// </summary>
    public const string ContExportar       = "FUNC_CONT_EXPORTAR";
    /// <summary>
    /// Only the Contador preset includes this key.
    /// </summary>
    public const string ContCaptura         = "FUNC_CONT_CAPTURA";
    /// <summary>
    /// Only the Contador preset includes this key.
    /// </summary>
    public const string ContPeriodos        = "FUNC_CONT_PERIODOS";
    /// <summary>
    /// Trial balance, financial statements and ledgers. In the Gerente and Contador presets.
    /// Together with ContVerPolizas and the export key, these are the only accounting keys Gerente
    /// holds.
    /// </summary>
    public const string ContReportes        = "FUNC_CONT_REPORTES";
    /// <summary>
    /// Closes the fiscal year, while ContCerrarPeriodo closes a single period. Only the Contador
    /// preset includes it.
    /// </summary>
    public const string ContCierre          = "FUNC_CONT_CIERRE";
    /// <summary>
    /// Electronic accounting and third-party operations returns. Only the Contador preset includes
    /// it.
    /// </summary>
    public const string ContSat             = "FUNC_CONT_SAT";
    /// <summary>
    /// Catalogo says approving a draft means posting it. No preset list holds this key, although
    /// Contador holds ContDescartarBorrador.
    /// </summary>
    public const string ContAprobarBorrador = "FUNC_CONT_APROBAR_BORRADOR";
    /// <summary>
    /// Fixed assets, their asset types and the inflation index. No preset list holds it, although
    /// Contador holds ContAsentarDepreciacion.
    /// </summary>
    public const string ContActivosFijos   = "FUNC_CONT_ACTIVOS_FIJOS";
    /// <summary>
    /// Catalogo says a closed period no longer accepts journal entries. Only the Contador preset
    /// includes it.
    /// </summary>
    public const string ContCerrarPeriodo       = "FUNC_CONT_CERRAR_PERIODO";
    /// <summary>
    /// Catalogo marks this key Sensible because reopening can change a balance already declared.
    /// Only the Contador preset includes it.
    /// </summary>
    public const string ContReabrirPeriodo      = "FUNC_CONT_REABRIR_PERIODO";
    /// <summary>
    /// Only the Contador preset includes this key.
    /// </summary>
    public const string ContSaldosIniciales     = "FUNC_CONT_SALDOS_INICIALES";
    /// <summary>
    /// Catalogo marks this key Sensible. It voids an entry with a counter-entry, including entries
    /// made by someone else. Only the Contador preset includes it.
    /// </summary>
    public const string ContAnularPoliza        = "FUNC_CONT_ANULAR_POLIZA";
    /// <summary>
    /// Only the Contador preset includes this key.
    /// </summary>
    public const string ContDescartarBorrador   = "FUNC_CONT_DESCARTAR_BORRADOR";
    /// <summary>
    /// Posts the monthly depreciation entry. Only the Contador preset includes it.
    /// </summary>
    public const string ContAsentarDepreciacion = "FUNC_CONT_ASENTAR_DEPRECIACION";
    /// <summary>
    /// Only the Contador preset includes this key.
    /// </summary>
    public const string ContSembrarCatalogo     = "FUNC_CONT_SEMBRAR_CATALOGO";
    /// <summary>
    /// Changes the start dates for automatic posting. Only the Contador preset includes it.
    /// </summary>
    public const string ContFechaInicio         = "FUNC_CONT_FECHA_INICIO";

    // ===== BANCOS Y TESORERÍA =====
    public const string BancosCuentas        = "FUNC_BANCOS_CUENTAS";
    /// <summary>
    /// No banking key is in any preset list, including BancosCuentas and this one.
    /// </summary>
    public const string BancosChequeEmitir   = "FUNC_BANCOS_CHEQUE_EMITIR";
    /// <summary>
    /// Catalogo says cancelling a cheque either replaces it or cancels the payment.
    /// </summary>
    public const string BancosChequeCancelar = "FUNC_BANCOS_CHEQUE_CANCELAR";
    /// <summary>
    /// Issues cheques without the "for deposit to the payee's account" legend.
    /// </summary>
    public const string BancosChequeSinLeyenda = "FUNC_BANCOS_CHEQUE_SIN_LEYENDA";
    /// <summary>
    /// Cash deposits to the bank, both recording and cancelling.
    /// </summary>
    public const string BancosDeposito       = "FUNC_BANCOS_DEPOSITO";
    /// <summary>
    /// Buying top-up balance from the provider, which RecargaVender then spends.
    /// </summary>
    public const string BancosCompraSaldo    = "FUNC_BANCOS_COMPRA_SALDO";
    /// <summary>
    /// Reconciles the bank statement with the settlement and bank-charge entries.
    /// </summary>
    public const string BancosConciliacion   = "FUNC_BANCOS_CONCILIACION";
    /// <summary>
    /// Reconciles the balance with the top-up provider and produces a draft adjustment entry.
    /// </summary>
    public const string BancosConciliaSaldo  = "FUNC_BANCOS_CONCILIA_SALDO";

    /// <summary>
    /// Declared after the banking keys, but its Catalogo entry is under "Reportes". In the Gerente
    /// and Contador presets.
    /// </summary>
    public const string RptEstadisticas      = "FUNC_RPT_ESTADISTICAS";    // Tableros y estadísticas comparativas
    
    // ===== ACCESO A MÓDULOS (menú principal) =====
    public const string ModuloPos              = "FUNC_MODULO_POS";
    /// <summary>
    /// The module-access keys all start with PrefijoModulo. ModuloPos is in the Gerente, Cajero and
    /// Vendedor presets. This key is in Gerente, Almacenista, Producción, Facturista and Contador.
    /// </summary>
    public const string ModuloAdmin            = "FUNC_MODULO_ADMIN";
    /// <summary>
    /// No preset list contains this key.
    /// </summary>
    public const string ModuloConfig           = "FUNC_MODULO_CONFIG";
    /// <summary>
    /// Catalogo says it also grants kiosk mode. In the Gerente, Cajero and Mesero presets.
    /// </summary>
    public const string ModuloRestaurante      = "FUNC_MODULO_RESTAURANTE";
    /// <summary>
    /// In the Gerente, Almacenista and Producción presets.
    /// </summary>
    public const string ModuloProduccion       = "FUNC_MODULO_PRODUCCION";
    /// <summary>
    /// Only the Gerente preset includes this key, and Gerente holds all six payroll keys.
    /// </summary>
    public const string ModuloNomina           = "FUNC_MODULO_NOMINA";
    /// <summary>
    /// No preset list contains this key or any of the parking keys.
    /// </summary>
    public const string ModuloEstacionamiento  = "FUNC_MODULO_ESTACIONAMIENTO";
    /// <summary>
    /// In the Gerente and Cajero presets.
    /// </summary>
    public const string ModuloLavanderia       = "FUNC_MODULO_LAVANDERIA";
    /// <summary>
    /// The price checker. In five presets: Gerente, Cajero, Vendedor, Almacenista and Mesero.
    /// </summary>
    public const string ModuloVerificador      = "FUNC_MODULO_VERIFICADOR";
    // ===== ESTACIONAMIENTO =====
    public const string EstEntrada        = "FUNC_EST_ENTRADA";
    /// <summary>
    /// Like EstEntrada, this key is in no preset list.
    /// </summary>
    public const string EstSalida         = "FUNC_EST_SALIDA";
    /// <summary>
    /// Releasing a vehicle with a lost ticket, which requires a signed responsibility letter.
    /// </summary>
    public const string EstExtraviado     = "FUNC_EST_EXTRAVIADO";   
    /// <summary>
    /// The parking rate and its time brackets.
    /// </summary>
    public const string EstTarifas        = "FUNC_EST_TARIFAS";
    /// <summary>
    /// The day's tickets and parking reports.
    /// </summary>
    public const string EstReporte        = "FUNC_EST_REPORTE";

    // ===== LAVANDERÍA =====
    public const string LavRecepcion       = "FUNC_LAV_RECEPCION";
    /// <summary>
    /// Handing over garments and charging the balance due. In the Gerente and Cajero presets, the
    /// same as LavRecepcion.
    /// </summary>
    public const string LavEntrega         = "FUNC_LAV_ENTREGA";
    /// <summary>
    /// In the Gerente and Cajero presets.
    /// </summary>
    public const string LavEstatus         = "FUNC_LAV_ESTATUS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string LavTarifas         = "FUNC_LAV_TARIFAS";
    /// <summary>
    /// Statuses, garment types, defects and locations. Only the Gerente preset includes it.
    /// </summary>
    public const string LavCatalogos       = "FUNC_LAV_CATALOGOS";
    /// <summary>
    /// Pays the client for a garment. Only the Gerente preset includes it.
    /// </summary>
    public const string LavReclamoIndemnizar = "FUNC_LAV_RECLAMO_INDEMNIZAR";

    /// <summary>
    /// Declared apart from the other module keys, but it still starts with "FUNC_MODULO_" and is
    /// grouped under "Módulos" in Catalogo. In the Gerente and Vendedor presets.
    /// </summary>
    public const string ModuloCrm         = "FUNC_MODULO_CRM";

    // ===== CRM / EMBUDO DE VENTAS =====
    public const string CrmProspectos  = "FUNC_CRM_PROSPECTOS";
    /// <summary>
    /// Viewing and reassigning other sellers' prospects. Only Gerente holds it; Vendedor has
    /// CrmProspectos only.
    /// </summary>
    public const string CrmVerTodos    = "FUNC_CRM_VER_TODOS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string CrmCatalogos   = "FUNC_CRM_CATALOGOS";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string CrmReportes    = "FUNC_CRM_REPORTES";

    // ===== NÓMINAS =====
    public const string NomEmpleados          = "FUNC_NOM_EMPLEADOS";
    /// <summary>
    /// Concepts and ISR and IMSS tax tables. Only the Gerente preset includes it.
    /// </summary>
    public const string NomConceptoConfigurar = "FUNC_NOM_CONCEPTO_CONFIGURAR";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string NomCapturar           = "FUNC_NOM_CAPTURAR";
    /// <summary>
    /// Stamping payroll receipts before the SAT. Only the Gerente preset includes it.
    /// "FUNC_NOM_CANCELAR" is in ClavesRetiradas.
    /// </summary>
    public const string NomTimbrar            = "FUNC_NOM_TIMBRAR";
    /// <summary>
    /// Catalogo says this covers reopening periods as well as closing them. Only the Gerente preset
    /// includes it.
    /// </summary>
    public const string NomCerrarPeriodo      = "FUNC_NOM_CERRAR_PERIODO";
    /// <summary>
    /// Only the Gerente preset includes this key.
    /// </summary>
    public const string NomReportes           = "FUNC_NOM_REPORTES";

    /// <summary>
    /// This is 11 characters. No constant or Catalogo key in this class starts with it.
    /// </summary>
    public const string PrefijoVista  = "FUNC_VISTA_";
    /// <summary>
    /// This is 12 characters, and each Modulo key starts with it. For example, "FUNC_MODULO_POS"
    /// minus this prefix leaves "POS". No other constant here starts with it, so a prefix test on
    /// the keys defined here matches just the ten module keys.
    /// </summary>
    public const string PrefijoModulo = "FUNC_MODULO_";

    // ===== OPERAR CAJAS DE OTRAS TIENDAS =====
    // El cajero que tiene esta función puede operar cajas y cortes de
    // todas las tiendas. No omite el candado de franquicia.
    public const string AdminTodasTiendas = "FUNC_ADMIN_TODAS_TIENDAS";

    // ===== MAPITOGO (NUBE) =====
    public const string AdminToGo = "FUNC_ADMIN_TOGO";

    /// <summary>
    /// This is a plain label, not a key: it has no "FUNC_" prefix. No Catalogo entry uses it as a
    /// module.
    /// </summary>
    public const string ModuloCatalogoVistas  = "Vistas";
    /// <summary>
    /// Matches, accent included, the module label of the Catalogo access entries, such as the one
    /// for "FUNC_MODULO_POS". The default ordinal string comparison treats "Modulos" without the
    /// accent as different.
    /// </summary>
    public const string ModuloCatalogoModulos = "Módulos";

    // ============================================================
    // CATÁLOGO DE FUNCIONES
    // ------------------------------------------------------------
    // Se usa en la pestaña Configuración > Funciones del sistema.
    // Todas las funcionalidades que se definan en el código del
    // sistema deben aparecer aquí con su descripción, módulo y
    // área de aplicación para que el administrador vea exactamente
    // qué hace cada permiso.
    // ============================================================
    public static readonly IReadOnlyList<FuncionDef> Catalogo = new List<FuncionDef>
    {
        // ----- CAJA -----
        new("FUNC_CAJA_HABILITAR", "Caja",
            "Apertura de caja",                                                     "CAJA"),
        new("FUNC_CORTE_X", "Caja",
            "Consulta del saldo de caja sin cerrar el turno (corte X)", "CAJA"),
        new("FUNC_CORTE_Z", "Caja",
            "Acceso a la pantalla de corte, cortes en vivo, importes del corte ciego y asignación de forma de pago", "CAJA"),
        new("FUNC_ARQUEO_CAJA", "Caja",
            "Arqueo de caja (conteo del efectivo contra el saldo esperado)", "CAJA"),
        new("FUNC_MOV_CAJA", "Caja",
            "Movimientos manuales de caja, anticipos y entregas de repartidores", "CAJA"),
        new("FUNC_CAJA_DESCARTAR_COBRO_TARJETA", "Caja", "Descarte de un cobro con tarjeta sin confirmar para volver a cobrar la venta", "CAJA", Sensible: true),
        new("FUNC_CAJA_DEVOLUCION_TARJETA", "Caja", "Devolución del dinero de un cobro con tarjeta por la terminal NetPay", "CAJA", Sensible: true),
        new("FUNC_RETIRO_CAJA", "Caja",
            "Retiro de efectivo de la caja", "CAJA"),
        new("FUNC_CAJA_TRASPASO_ENVIAR", "Caja",
            "Envío de dinero a otra caja", "CAJA"),
        new("FUNC_CAJA_TRASPASO_RECIBIR", "Caja",
            "Aceptación o rechazo del dinero que envía otra caja", "CAJA"),
        new("FUNC_CIERRE_CAJA",  "Caja",
            "Cierre del turno con corte definitivo (corte Z)",                      "CAJA"),

        // ----- VENTAS -----
        new("FUNC_VENTA_NUEVA", "Ventas",
            "Registro de ventas en el punto de venta",                                  "VENTAS"),
        new("FUNC_CANCELAR_VENTA", "Ventas",
            "Cancelación de ventas",                                                 "CANCELACIONES",        Sensible: true),
        new("FUNC_VENTA_REASIGNAR_CLIENTE", "Ventas",
            "Cambio de cliente en una venta o cotización guardada, con traspaso de su cobranza", "VENTAS"),
        new("FUNC_VENTA_ELIMINAR", "Ventas",
            "Eliminación de una venta guardada", "CANCELACIONES"),
        new("FUNC_VENTA_ELIMINAR_PARTIDA", "Ventas",
            "Eliminación o reducción de partidas de la venta en curso y cancelación de la venta completa", "VENTAS"),
        new("FUNC_VENTA_DESCUENTO_GLOBAL", "Ventas",
            "Descuento general a la venta",                                          "DESCUENTOS"),
        new("FUNC_VENTA_DESCUENTO_LINEA", "Ventas",
            "Descuento por partida",                                                 "DESCUENTOS"),
        new("FUNC_VENTA_CAMBIO_PRECIO", "Ventas",
            "Cambio manual del precio de una partida",                               "DESCUENTOS"),
        new("FUNC_VENTA_CAMBIAR_VENDEDOR", "Ventas",
            "Cambio del vendedor de una cotización o pedido al cobrarlo", "VENTAS"),
        new("FUNC_VENTA_SIN_IMPUESTOS", "Ventas",
            "Cobro de un ticket sin impuestos (IVA e IEPS en cero)", "DESCUENTOS"),
        new("FUNC_VENTA_PRECIO_BAJO_MINIMO", "Ventas",
            "Autorización de venta por debajo del precio mínimo",                    "DESCUENTOS"),
        new("FUNC_VENTA_CREDITO_SOBRE_LIMITE", "Ventas",
            "Autorización de venta a crédito por encima del límite del cliente", "VENTAS"),
        new("FUNC_VENTA_COTIZACION", "Ventas",
            "Elaboración y consulta de cotizaciones",                                "VENTAS"),
        new("FUNC_VENTA_PEDIDO",     "Ventas",
            "Registro y consulta de pedidos",                                        "VENTAS"),
        new("FUNC_PEDIDO_ADMINISTRAR", "Ventas",
            "Control de pedidos a domicilio (repartidor, domicilio y estatus)",       "VENTAS"),
        new("FUNC_PEDIDO_DEVOLVER_ANTICIPO", "Ventas",
            "Devolución del anticipo de un pedido (el del pedido que no se vendió o el sobrante de la venta)", "VENTAS", Sensible: true),
        new("FUNC_RPT_REPARTOS", "Reportes",
            "Reporte de repartos y productividad por repartidor", "REPORTES"),
        new("FUNC_VENTA_DEVOLUCION", "Ventas",
            "Registro de devoluciones de mercancía de clientes", "CANCELACIONES"),
        new("FUNC_DEV_SIN_REQUISITOS", "Ventas",
            "Devolución sin ticket, cliente o vendedor", "CANCELACIONES"),
        new("FUNC_VENTA_ARTICULO_LIBRE", "Ventas",
            "Venta de artículo libre con nombre y precio capturados",                "DESCUENTOS"),
        new("FUNC_PUNTOS_CANJE", "Ventas",
            "Canje de puntos de lealtad en una venta", "VENTAS"),
        new("FUNC_PUNTOS_AJUSTE", "Clientes",
            "Ajuste manual de puntos de lealtad", "CLIENTES"),

        // ----- ARTÍCULOS -----
        new("FUNC_ART_CREAR", "Artículos", "Alta de artículos y generación de variantes", "ARTICULOS"),
        new("FUNC_ART_EDITAR", "Artículos",
            "Modificación de artículos (ficha, imágenes, compuestos, equivalentes y puntos)", "ARTICULOS"),
        new("FUNC_ART_ELIMINAR", "Artículos",
            "Eliminación de artículos", "ARTICULOS"),
        new("FUNC_ART_EDITAR_COSTO", "Artículos",
            "Consulta y modificación del costo de los artículos",                    "ARTICULOS", Sensible: true),
        new("FUNC_ART_EDITAR_PRECIO", "Artículos"  ,
            "Actualización de precios de venta",                                     "ARTICULOS", Sensible: true),
        new("FUNC_ART_PRECIO_DESHACER_AJENO", "Artículos",
            "Deshacer los cambios de precio de otro usuario",                        "ARTICULOS", Sensible: true),
        new("FUNC_ART_TALLAS", "Artículos",
            "Catálogo de tallas y curvas",                                 "ARTICULOS"),

        // ----- INVENTARIO -----
        new("FUNC_INV_ENTRADA", "Inventario",
            "Ajustes de entrada al almacén",                                         "INVENTARIO"),
        new("FUNC_INV_SALIDA", "Inventario",
            "Salidas de mercancía (ajustes, mermas, desperdicios y devoluciones a proveedor)", "INVENTARIO"),
        new("FUNC_INV_TRANSFERENCIA", "Inventario",
            "Traspasos entre almacenes, órdenes de resurtido y artículos genéricos", "INVENTARIO"),
        new("FUNC_INV_RESURTIDO_SURTIR", "Inventario",
            "Surtido de órdenes de resurtido",                                     "INVENTARIO"),
        new("FUNC_INV_AJUSTE", "Inventario",
            "Otros movimientos de almacén y reparto por talla de existencias sin clasificar", "INVENTARIO"),
        new("FUNC_INV_SALIDA_ALTA", "Inventario",
            "Autorización de salidas de almacén por encima del tope",                "INVENTARIO"),
        new("FUNC_INV_CONTEO_FISICO", "Inventario",
            "Conteo físico de inventario",                                        "INVENTARIO"),
        new("FUNC_INV_CONTEO_ELIMINAR", "Inventario",
            "Eliminación de un conteo físico capturado", "INVENTARIO"),
        new("FUNC_INV_UBICACIONES", "Inventario",
            "Catálogo de ubicaciones del almacén (rack y pasillo)", "INVENTARIO"),
        new("FUNC_INV_CONTEO_CICLICO_POS", "Inventario",
            "Captura del conteo cíclico sugerido en el punto de venta", "INVENTARIO"),

        // ----- CLIENTES / COBRANZA -----
        new("FUNC_CLI_CREAR", "Clientes",
            "Alta de clientes",                                               "CLIENTES"),
        new("FUNC_CLI_EDITAR", "Clientes",
            "Consulta y modificación de clientes",                               "CLIENTES"),
        new("FUNC_CLI_ELIMINAR", "Clientes",
            "Eliminación de clientes",                                            "CLIENTES"),
        new("FUNC_CLI_VER_SALDO", "Clientes",
            "Saldos de clientes y verificación de saldo",                                 "CLIENTES"),
        new("FUNC_CXC_REGISTRAR_ABONO", "Cobranza",
            "Registro de abonos de clientes (cuentas por cobrar)",                   "CLIENTES"),
        new("FUNC_CXC_DESCUENTO", "Cobranza",
            "Bonificaciones, ajustes y cancelación de saldos residuales de clientes", "CLIENTES"),
        new("FUNC_CXC_VER_ESTADOS", "Cobranza",
            "Cobranza, abonos y estados de cuenta de clientes", "CLIENTES"),
        new("FUNC_CXP_REGISTRAR_PAGO", "CxP",
            "Registro, cancelación y aplicación de pagos a proveedores", "COMPRAS"),
        new("FUNC_CXP_DESCUENTO", "CxP",
            "Notas de crédito de proveedores y cancelación de saldos residuales", "COMPRAS"),
        new("FUNC_CXP_VER_ESTADOS", "CxP",
            "Proveedores y sus estados de cuenta",  "COMPRAS"),
        new("FUNC_CXP_CONDICIONES", "CxP",
            "Condiciones de pago de proveedores (días y límite de crédito, descuento por pronto pago)", "COMPRAS", Sensible: true),
        new("FUNC_CXP_CANCELAR_NOTA_CREDITO", "CxP",
            "Cancelación de una nota de crédito del proveedor ya registrada", "COMPRAS", Sensible: true),
        new("FUNC_CONSULTA_REFERENCIAS", "Cobranza",
            "Búsqueda de una referencia en pagos, movimientos y compras", "CLIENTES"),

        // ----- GASTOS -----
        new("FUNC_GASTO_REGISTRAR", "Gastos",
            "Registro de gastos (renta, servicios, sueldos y fletes)", "GASTOS"),
        new("FUNC_GASTO_CANCELAR",  "Gastos",
            "Cancelación de gastos registrados (reintegra el efectivo a la caja)", "GASTOS"),
        new("FUNC_GASTO_CATALOGO",  "Gastos",
            "Catálogo de categorías de gasto",                                    "GASTOS"),

        // ----- FALTANTES -----
        new("FUNC_FALT_CAPTURAR", "Faltantes",
            "Registro de artículos solicitados sin existencia", "INVENTARIO"),
        new("FUNC_FALT_REPORTE",  "Faltantes",
            "Reporte de faltantes (demanda no surtida)",                           "INVENTARIO"),
        new("FUNC_FALT_CATALOGO", "Faltantes",
            "Catálogo de motivos y estatus de faltantes",                          "INVENTARIO"),

        // ----- BÁSCULAS -----
        new("FUNC_BASCULA_CATALOGO", "Básculas",
            "Catálogo de básculas etiquetadoras y sus modelos",                   "INVENTARIO"),
        new("FUNC_BASCULA_PLU",      "Básculas",
            "Asignación del número de báscula (PLU) de cada artículo",           "INVENTARIO"),

        new("FUNC_COMBANC_CATALOGO", "Cajas",
            "Comisiones que cobra el banco por pagos con tarjeta", "CAJA", Sensible: true),

        // ----- COMPRAS -----
        new("FUNC_COMPRAS_CREAR",   "Compras",
            "Registro de compras, órdenes de compra y carga de facturas XML del proveedor", "COMPRAS"),
        new("FUNC_COMPRAS_EDITAR", "Compras",
            "Corrección de órdenes de compra guardadas", "COMPRAS"),
        new("FUNC_COMPRAS_CANCELAR", "Compras",
            "Cancelación de órdenes de compra y de compras registradas", "COMPRAS", Sensible: true),
        new("FUNC_COMPRAS_RECIBIR", "Compras",
            "Recepción de mercancía de una orden de compra",                        "COMPRAS"),

        // ----- FACTURACIÓN -----
        new("FUNC_CFDI_TIMBRAR", "Facturación",
            "Emisión y timbrado de facturas (CFDI)",                          "FACTURACION"),
        new("FUNC_CFDI_CANCELAR", "Facturación",
            "Cancelación de facturas y complementos de pago ante el SAT",       "FACTURACION",     Sensible: true),
        new("FUNC_CFDI_COMPLEMENTO_PAGO", "Facturación",
            "Emisión y consulta de complementos de pago (REP)",              "FACTURACION"),
        new("FUNC_CFDI_NOTA_CREDITO", "Facturación",
            "Emisión y consulta de notas de crédito (CFDI)",                       "FACTURACION"),
        new("FUNC_CARTA_PORTE_GENERAR", "Facturación",
            "Elaboración y consulta de Carta Porte",                           "FACTURACION"),
        new("FUNC_CARTA_PORTE_TIMBRAR", "Facturación",
            "Timbrado de Carta Porte",                                               "FACTURACION"),

        // ----- RECARGAS -----
        new("FUNC_RECARGA_VENDER",    "Recargas",
            "Venta de recargas y pago de servicios (consume el saldo del comercio)", "RECARGAS"),
        new("FUNC_RECARGA_CONSULTAR", "Recargas",
            "Reporte de recargas",                                                    "RECARGAS"),
        new("FUNC_RECARGA_VER_PIN",   "Recargas",
            "Reimpresión del código de una tarjeta o producto digital en un ticket",  "RECARGAS"),
        new("FUNC_RECARGA_ACLARAR",   "Recargas",
            "Aclaración manual de una recarga que el proveedor no confirmó",          "RECARGAS"),
        new("FUNC_RECARGA_CONFIGURAR", "Recargas",
            "Credenciales del proveedor de recargas",                                "RECARGAS"),

        // ----- REPORTES -----
        new("FUNC_RPT_VENTAS", "Reportes",
            "Reportes y consultas de ventas, notas de venta y facturas",             "REPORTES"),
        new("FUNC_RPT_POR_DOCUMENTO", "Reportes",
            "Consultar cualquier documento por su folio",                     "REPORTES"),
        new("FUNC_RPT_INVENTARIO", "Reportes",
            "Reportes de inventario y existencias",                                  "REPORTES"),
        new("FUNC_RPT_COBRANZA", "Reportes",
            "Reportes de cobranza, antigüedad de saldos y puntos de lealtad",        "REPORTES"),
        new("FUNC_RPT_CAJA", "Reportes",
            "Reportes de caja, cortes y diferencias",                                "REPORTES"),
        new("FUNC_RPT_PARTIDAS_QUITADAS", "Reportes",
            "Partidas quitadas del ticket antes de cobrar, por cajero y turno", "REPORTES"),
        new("FUNC_RPT_ABC", "Reportes",
            "Clasificación ABC de artículos",                                        "REPORTES"),
        new("FUNC_RPT_UTILIDAD", "Reportes",
            "Reportes de utilidad y costo de ventas (muestran el costo de la mercancía)", "REPORTES", Sensible: true),
        new("FUNC_RPT_COMPRAS", "Reportes",
            "Reportes de compras y antigüedad de saldos de proveedores", "REPORTES"),

        new("FUNC_RPT_METAS",    "Reportes",
            "Configuración de metas de venta del tablero ejecutivo",           "REPORTES"),
        new("FUNC_RPT_GASTOS", "Reportes",
            "Reporte de gastos (incluye renta y sueldos)",  "GASTOS"),

        // ----- CONFIGURACIÓN -----
        new("FUNC_CFG_SISTEMA", "Config",
            "Configuración general del sistema, empresas, importaciones y depuración",    "ADMINISTRACION"),
        new("FUNC_CFG_IMPRESORAS", "Config",
            "Configuración de impresoras",                                           "ADMINISTRACION"),
        new("FUNC_CFG_CORREO", "Config",
            "Configuración del correo electrónico",                                  "ADMINISTRACION"),
        new("FUNC_CFG_FACTURA_E", "Config",
            "Configuración de la facturación electrónica y sus folios (certificado de sello digital y PAC)",     "FACTURACION"),
        new("FUNC_CFG_PRECIOS", "Config",
            "Listas de precios, ofertas, promociones y precios por volumen",                          "ARTICULOS"),
        new("FUNC_CFG_USUARIOS", "Config",
            "Administración de usuarios, cajeros y permisos por usuario",         "ADMINISTRACION",       Sensible: true),
        new("FUNC_SEG_DESBLOQUEAR_USUARIO", "Config",
            "Desbloqueo de usuarios bloqueados por intentos fallidos", "ADMINISTRACION"),
        new("FUNC_BITACORA_IMPRESION", "Config",
            "Bitácora de impresiones y reimpresiones", "ADMINISTRACION"),
        new("FUNC_CFG_ROLES", "Config",
            "Administración de puestos (roles) y sus permisos",            "ADMINISTRACION"),
        new("FUNC_CFG_MODULOS", "Config",
            "Activación y desactivación de módulos del sistema", "ADMINISTRACION"),
        new("FUNC_CFG_RESPALDO", "Config",
            "Respaldo de la base de datos",                                          "ADMINISTRACION"),
        new("FUNC_CFG_ZONA_HORARIA",  "Config",
            "Configuración de la zona horaria y del servidor Azure",  "ADMINISTRACION"),
        new("FUNC_CFG_VISTAS",        "Config",
            "Administración del menú y de las vistas personalizadas", "ADMINISTRACION"),
        new("FUNC_CFG_FORMAS_PAGO", "Config",
            "Administración de formas de pago",                                "ADMINISTRACION"),
        new("FUNC_ADMIN_TOGO", "Config",
            "Vinculación de IxriZo ToGo y revocación de dispositivos", "ADMINISTRACION"),


        // ----- PRODUCCIÓN -----
        new("FUNC_PROD_RECETAS", "Producción",
            "Administración de recetas de producción",                              "PRODUCCION"),
        new("FUNC_PROD_ORDEN_CREAR", "Producción",
            "Creación de órdenes y registros de producción",          "PRODUCCION"),
        new("FUNC_PROD_ORDEN_APLICAR", "Producción",
            "Aplicación de órdenes y registros de producción (consumo de insumos y entrada de producto terminado)", "PRODUCCION"),
        new("FUNC_PROD_ORDEN_CANCELAR", "Producción",
            "Cancelación de órdenes y registros de producción con reverso",      "PRODUCCION"),
        new("FUNC_PROD_ORDEN_ESTADO", "Producción",
            "Avance de estado y de operaciones de la orden de producción",        "PRODUCCION"),
        new("FUNC_PROD_CENTROS", "Producción",
            "Catálogo de centros de trabajo",                                     "PRODUCCION"),
        new("FUNC_PROD_ETAPAS", "Producción",
            "Catálogo de etapas de producción",            "PRODUCCION"),
        new("FUNC_PROD_COSTOS", "Producción",
            "Captura de mano de obra y costos indirectos de la orden", "PRODUCCION"),
        new("FUNC_PROD_SUBPRODUCTOS", "Producción",
            "Captura de subproductos y coproductos",        "PRODUCCION"),
        new("FUNC_PROD_MRP", "Producción",
            "Planeación de la producción y plan de compras (MRP)",                  "PRODUCCION"),
        new("FUNC_PROD_REPORTE", "Producción",
            "Reportes de producción",                                             "PRODUCCION"),

        // ----- FRANQUICIAS -----
        new("FUNC_FRANQUICIAS", "Franquicias",
            "Operación con franquicias (traspasos, consignación, cuentas y franquiciatarios)", "FRANQUICIAS"),

        // ----- RESTAURANTE -----
        new("FUNC_REST_COMANDA", "Restaurante",
            "Captura de comandas y pedidos para llevar o a domicilio", "RESTAURANTE"),
        new("FUNC_REST_ABRIR_MESA", "Restaurante",
            "Apertura de mesa o cuenta",                                   "RESTAURANTE"),
        new("FUNC_REST_CERRAR_MESA", "Restaurante",
            "Cobro y cierre de cuentas",                                 "RESTAURANTE"),
        new("FUNC_REST_TRANSFERIR_MESA", "Restaurante",
            "Cambio de mesa de una cuenta y traspaso de partidas a otra cuenta", "RESTAURANTE"),
        new("FUNC_REST_JUNTAR_CUENTA", "Restaurante",
            "Unión de cuentas",                                   "RESTAURANTE"),
        new("FUNC_REST_DIVIDIR_CUENTA", "Restaurante",
            "División de cuentas",                                 "RESTAURANTE"),
        new("FUNC_REST_CANCELAR_COMANDA", "Restaurante",
            "Cancelación de la comanda completa",                      "RESTAURANTE"),
        new("FUNC_REST_MESEROS", "Restaurante",
            "Catálogo de meseros",                          "RESTAURANTE"),
        new("FUNC_REST_KITS", "Restaurante",
            "Catálogo de kits y combos",                          "RESTAURANTE"),
        new("FUNC_REST_MODIFICADORES", "Restaurante",
            "Catálogo de modificadores",                             "RESTAURANTE"),
        new("FUNC_REST_PROPINA", "Restaurante",
            "Captura y modificación de propinas",                             "RESTAURANTE"),
        new("FUNC_REST_REIMPRIMIR", "Restaurante",
            "Impresión de precuenta y reimpresión de comandas",                      "RESTAURANTE"),

        new("FUNC_REST_EDITAR_LINEA", "Restaurante",
            "Modificación de cantidad o componentes de un platillo antes de enviarlo a cocina", "RESTAURANTE"),
        new("FUNC_REST_CANCELAR_LINEA", "Restaurante",
            "Cancelación de un platillo de la comanda", "RESTAURANTE"),
        new("FUNC_REST_ELIMINAR_LINEA", "Restaurante",
            "Eliminación de un platillo pendiente antes de enviarlo a cocina", "RESTAURANTE"),

        new("FUNC_REST_ORDENAR", "Restaurante",
            "Envío de la comanda a cocina", "RESTAURANTE"),
        new("FUNC_REST_SURTIR", "Restaurante",
            "Registro de platillos listos o entregados", "RESTAURANTE"),
        new("FUNC_REST_DEVOLVER_PLATILLO", "Restaurante",
            "Devolución de un platillo entregado", "RESTAURANTE"),
        new("FUNC_REST_REPORTE_ACCIONES", "Restaurante",
            "Reporte de platillos eliminados, cancelados o devueltos", "RESTAURANTE"),
        new("FUNC_REST_PRECIOS_MESA", "Restaurante",
            "Asignación de listas de precios a las mesas", "RESTAURANTE"),
        new("FUNC_REST_PLATAFORMAS", "Restaurante",
            "Plataformas de entrega a domicilio (nivel de precio y vínculo con Deliverect)", "RESTAURANTE"),
        new("FUNC_REST_ORDENES_PLATAFORMA", "Restaurante",
            "Atención de órdenes de plataformas (Rappi, DiDi Food y Uber Eats)", "RESTAURANTE"),

        new("FUNC_REST_REPARTO_PROPINAS", "Restaurante",
            "Configuración y ejecución del reparto de propinas", "RESTAURANTE"),
        new("FUNC_REST_AJUSTE_PROPINAS", "Restaurante",
            "Ajuste de un reparto de propinas ya hecho, a favor o en contra de cada empleado", "RESTAURANTE",
            Sensible: true),
        new("FUNC_REST_MERMA", "Restaurante",
            "Registro y reporte de merma de insumos elaborados", "RESTAURANTE"),
        new("FUNC_REST_MONEDERO_ADMIN", "Restaurante",
            "Administración de monederos y tarjetas de regalo (alta, recarga, traspaso y ajuste)", "RESTAURANTE"),
        new("FUNC_REST_HABITACIONES", "Restaurante",
            "Registro de entrada y salida de habitaciones (cargo a habitación)", "RESTAURANTE"),

        new("FUNC_REST_CORREGIR_ENVIADA", "Restaurante",
            "Corrección de cantidad o precio de un platillo ya enviado a cocina", "RESTAURANTE"),
        new("FUNC_REST_CORTESIA", "Restaurante",
            "Cortesía o descuento en un platillo", "RESTAURANTE"),
        new("FUNC_REST_MOTIVOS_AJUSTE", "Restaurante",
            "Catálogo de motivos de cortesía y descuento", "RESTAURANTE"),
        new("FUNC_REST_DESCUENTO_CUENTA", "Restaurante",
            "Descuento del catálogo a la cuenta completa", "RESTAURANTE"),

        new("FUNC_REST_MOVER_PARTIDA", "Restaurante",
            "Cambio de mesa de un platillo ya enviado a cocina", "RESTAURANTE"),
        new("FUNC_REST_CAMBIAR_MESERO", "Restaurante",
            "Traspaso de la cuenta a otro mesero (cambia la asignación de la propina)", "RESTAURANTE"),
        new("FUNC_REST_REABRIR_COMANDA", "Restaurante",
            "Reapertura de una cuenta cerrada", "RESTAURANTE"),
        new("FUNC_REST_SUPERVISOR_MESA", "Restaurante",
            "Acceso a la cuenta de cualquier mesero como supervisor", "RESTAURANTE"),
        new("FUNC_REST_DIVIDIR_PLATILLO", "Restaurante",
            "División de un platillo entre varias cuentas", "RESTAURANTE"),
        new("FUNC_REST_DISPONIBILIDAD", "Restaurante",
            "Consulta de porciones disponibles según los insumos", "RESTAURANTE"),

        new("FUNC_REST_COMISIONES", "Restaurante",
            "Tarifas de comisión del personal y consulta de lo devengado", "RESTAURANTE"),
        new("FUNC_REST_KDS", "Restaurante",
            "Tablero de cocina y tiempos de preparación (KDS)", "RESTAURANTE"),
        new("FUNC_REST_PUNTOS_IMPRESION", "Restaurante",
            "Configuración de la estación de impresión de cada comanda", "RESTAURANTE"),
        new("FUNC_REST_MESAS", "Restaurante",
            "Catálogo de mesas, plano del salón y menú táctil por caja", "RESTAURANTE"),
        new("FUNC_REST_RESERVAS", "Restaurante",
            "Reservaciones", "RESTAURANTE"),
        new("FUNC_REST_REPORTES", "Restaurante",
            "Reportes del restaurante", "RESTAURANTE"),
        new("FUNC_REST_DOMICILIO", "Restaurante",
            "Catálogo de repartidores y zonas de envío", "RESTAURANTE"),

        // ----- TRAZABILIDAD Y CADUCIDADES -----
        new("FUNC_TRZ_CONFIG", "Trazabilidad",
            "Configuración de lotes y caducidades por artículo", "INVENTARIO"),
        new("FUNC_TRZ_VER_LOTES", "Trazabilidad",
            "Consulta de lotes, caducidades y rollos", "INVENTARIO"),
        new("FUNC_TRZ_AJUSTAR_LOTE", "Trazabilidad",
            "Ajuste de lotes y rollos (alta, almacén, cantidad, caducidad y bloqueo)", "INVENTARIO"),
        new("FUNC_TRZ_ROLLO_MERMA", "Trazabilidad",
            "Baja por merma de metros de un rollo", "INVENTARIO"),
        new("FUNC_TRZ_LOTE_CADUCADO", "Trazabilidad",
            "Autorización de venta o consumo de un lote caducado", "INVENTARIO"),

        // ----- MÓDULO FARMACIA -----
        new("FUNC_FARM_RECETA", "Farmacia",
            "Consulta de recetas médicas y sus alertas", "FARMACIA"),
        new("FUNC_FARM_CONTROLADOS", "Farmacia",
            "Configuración de medicamentos controlados (COFEPRIS)", "FARMACIA"),
        new("FUNC_FARM_EXENCION_RECETA", "Farmacia",
            "Tipos de cliente exentos de presentar receta", "FARMACIA"),
        new("FUNC_FARM_LIBRO_COFEPRIS", "Farmacia",
            "Consulta y exportación del libro de control (COFEPRIS)", "FARMACIA"),

        // ----- INVENTARIO (COSTOS) -----
        new("FUNC_INV_KARDEX", "Inventario",
            "Consulta del kárdex de artículos",    "INVENTARIO"),
        new("FUNC_INV_COSTOS", "Inventario",
            "Visualización del costo de la mercancía en inventario",    "REPORTES",     Sensible: true),

        // ----- CONTABILIDAD -----
        new("FUNC_CONT_VER_POLIZAS", "Contabilidad",
            "Consulta y regeneración de pólizas contables",                 "CONTABILIDAD"),
        new("FUNC_CONT_CONFIG_CUENTAS", "Contabilidad",
            "Catálogo y configuración de cuentas contables",              "CONTABILIDAD"),
        new("FUNC_CONT_EXPORTAR", "Contabilidad",
            "Exportación de pólizas a contabilidad externa (CONTPAQi y COI)", "CONTABILIDAD"),
        new("FUNC_CONT_CAPTURA", "Contabilidad",
            "Captura manual de pólizas",                                      "CONTABILIDAD"),
        new("FUNC_CONT_PERIODOS", "Contabilidad",
            "Periodos y ejercicios contables",                                "CONTABILIDAD"),
        new("FUNC_CONT_REPORTES", "Contabilidad",
            "Balanza, estados financieros y auxiliares",                      "CONTABILIDAD"),
        new("FUNC_CONT_CIERRE", "Contabilidad",
            "Cierre del ejercicio contable",                                  "CONTABILIDAD"),
        new("FUNC_CONT_APROBAR_BORRADOR", "Contabilidad",
            "Aprobación de documentos preliminares, que es contabilizarlos",  "CONTABILIDAD"),
        new("FUNC_CONT_ACTIVOS_FIJOS", "Contabilidad",
            "Registro de activos fijos, sus tipos de bien y el índice de inflación", "CONTABILIDAD"),
        new("FUNC_CONT_CERRAR_PERIODO", "Contabilidad",
            "Cierre de un periodo contable, que ya no acepta pólizas",                "CONTABILIDAD"),
        new("FUNC_CONT_REABRIR_PERIODO", "Contabilidad",
            "Reapertura de un periodo contable cerrado, cuya balanza puede cambiar después de declararse",
            "CONTABILIDAD", Sensible: true),
        new("FUNC_CONT_SALDOS_INICIALES", "Contabilidad",
            "Captura y corrección de los saldos iniciales de un ejercicio",          "CONTABILIDAD"),
        new("FUNC_CONT_ANULAR_POLIZA", "Contabilidad",
            "Anulación de una póliza con su contra-asiento, también la de otra persona",
            "CONTABILIDAD", Sensible: true),
        new("FUNC_CONT_DESCARTAR_BORRADOR", "Contabilidad",
            "Descarte de un documento preliminar sin contabilizarlo",                "CONTABILIDAD"),
        new("FUNC_CONT_ASENTAR_DEPRECIACION", "Contabilidad",
            "Asiento de la póliza mensual de depreciación de activos fijos",        "CONTABILIDAD"),
        new("FUNC_CONT_SEMBRAR_CATALOGO", "Contabilidad",
            "Siembra del catálogo base de cuentas contables",                        "CONTABILIDAD"),
        new("FUNC_CONT_FECHA_INICIO", "Contabilidad",
            "Cambio de las fechas de inicio de la contabilización automática",      "CONTABILIDAD"),
        new("FUNC_CONT_SAT", "Contabilidad",
            "Contabilidad electrónica y declaración de operaciones con terceros (Anexo 24 y DIOT)", "CONTABILIDAD"),

        // ----- BANCOS Y TESORERÍA -----
        new("FUNC_BANCOS_CUENTAS", "Bancos",
            "Catálogo de cuentas bancarias del negocio y de sus chequeras",          "BANCOS"),
        new("FUNC_BANCOS_CHEQUE_EMITIR", "Bancos",
            "Emisión, impresión y reimpresión de cheques a proveedores",             "BANCOS"),
        new("FUNC_BANCOS_CHEQUE_CANCELAR", "Bancos",
            "Cancelación de cheques emitidos, con su reposición o con la cancelación del pago", "BANCOS"),
        new("FUNC_BANCOS_CHEQUE_SIN_LEYENDA", "Bancos",
            "Emisión de cheques sin la leyenda «Para abono en cuenta del beneficiario»", "BANCOS"),
        new("FUNC_BANCOS_DEPOSITO", "Bancos",
            "Registro y cancelación de depósitos de efectivo al banco",              "BANCOS"),
        new("FUNC_BANCOS_COMPRA_SALDO", "Bancos",
            "Registro y cancelación de compras de saldo de recargas al proveedor",   "BANCOS"),
        new("FUNC_BANCOS_CONCILIACION", "Bancos",
            "Conciliación bancaria del estado de cuenta, con las pólizas de liquidaciones y cargos del banco", "BANCOS"),
        new("FUNC_BANCOS_CONCILIA_SALDO", "Bancos",
            "Conciliación del saldo con el proveedor de recargas y pago de servicios, con la póliza preliminar del ajuste", "BANCOS"),

        new("FUNC_RPT_ESTADISTICAS", "Reportes",
            "Estadísticas y tableros comparativos",  "REPORTES"),
        // ----- ACCESO A MÓDULOS -----
        new("FUNC_MODULO_POS", "Módulos",
            "Acceso al módulo Punto de Venta",                           "ACCESO"),
        new("FUNC_MODULO_ADMIN", "Módulos",
            "Acceso al módulo Administración",                                  "ACCESO"),
        new("FUNC_MODULO_CONFIG", "Módulos",
            "Acceso al módulo Configuración",                                "ACCESO"),
        new("FUNC_MODULO_RESTAURANTE", "Módulos",
            "Acceso al módulo Restaurante y al modo kiosko",                    "ACCESO"),
        new("FUNC_MODULO_PRODUCCION", "Módulos",
            "Acceso al módulo Producción",                           "ACCESO"),
        new("FUNC_MODULO_NOMINA", "Módulos",
            "Acceso al módulo Nóminas",                                            "ACCESO"),
        new("FUNC_MODULO_ESTACIONAMIENTO", "Módulos",
            "Acceso al módulo Estacionamiento", "ACCESO"),
        new("FUNC_MODULO_LAVANDERIA", "Módulos",
            "Acceso al módulo Lavandería",   "ACCESO"),
        new("FUNC_MODULO_VERIFICADOR", "Módulos",
            "Acceso al verificador de precios", "ACCESO"),

        // ----- ESTACIONAMIENTO -----
        new("FUNC_EST_ENTRADA", "Estacionamiento",
            "Registro de entrada de vehículos (emisión de boleto)",          "ESTACIONAMIENTO"),
        new("FUNC_EST_SALIDA", "Estacionamiento",
            "Registro de salida y cobro del boleto",            "ESTACIONAMIENTO"),
        new("FUNC_EST_EXTRAVIADO", "Estacionamiento",
            "Entrega de vehículo con boleto extraviado (carta responsiva)", "ESTACIONAMIENTO"),
        new("FUNC_EST_TARIFAS", "Estacionamiento",
            "Tarifa del estacionamiento y sus tramos",            "ESTACIONAMIENTO"),
        new("FUNC_EST_REPORTE", "Estacionamiento",
            "Boletos del día y reportes del estacionamiento", "ESTACIONAMIENTO"),

        // ----- LAVANDERÍA -----
        new("FUNC_LAV_RECEPCION", "Lavandería",
            "Recepción de prendas y apertura de la orden",                                "LAVANDERIA"),
        new("FUNC_LAV_ENTREGA", "Lavandería",
            "Entrega de prendas y cobro del saldo",                                   "LAVANDERIA"),
        new("FUNC_LAV_ESTATUS", "Lavandería",
            "Cambio de estatus de una orden de lavandería",                                  "LAVANDERIA"),
        new("FUNC_LAV_TARIFAS", "Lavandería",
            "Servicios de lavandería y sus tarifas",                                              "LAVANDERIA"),
        new("FUNC_LAV_CATALOGOS", "Lavandería",
            "Catálogos de lavandería (estatus, tipos de prenda, defectos y ubicaciones)", "LAVANDERIA"),
        new("FUNC_LAV_RECLAMO_INDEMNIZAR", "Lavandería",
            "Indemnización de reclamos (pago de la prenda al cliente)", "LAVANDERIA"),

        new("FUNC_MODULO_CRM", "Módulos", "Acceso al módulo CRM", "ACCESO"),

        // ----- CRM / EMBUDO DE VENTAS -----
        new("FUNC_CRM_PROSPECTOS", "CRM",
            "Registro de prospectos, oportunidades e interacciones, con sus cotizaciones (CRM)", "CLIENTES"),
        new("FUNC_CRM_VER_TODOS", "CRM",
            "Consulta y reasignación de prospectos de todos los vendedores (CRM)", "CLIENTES"),
        new("FUNC_CRM_CATALOGOS", "CRM",
            "Catálogos del CRM (etapas, orígenes, giros, motivos de pérdida, tipos y canales)", "CLIENTES"),
        new("FUNC_CRM_REPORTES", "CRM",
            "Reportes del embudo de ventas (CRM)", "CLIENTES"),

        // ----- NÓMINAS -----
        new("FUNC_NOM_EMPLEADOS", "Nóminas",
            "Alta, modificación y baja de empleados",                        "NOMINAS"),
        new("FUNC_NOM_CONCEPTO_CONFIGURAR", "Nóminas",
            "Configuración de conceptos y tablas fiscales (ISR e IMSS)",     "NOMINAS"),
        new("FUNC_NOM_CAPTURAR", "Nóminas",
            "Captura de percepciones y deducciones de un recibo",            "NOMINAS"),
        new("FUNC_NOM_TIMBRAR", "Nóminas",
            "Timbrado de recibos de nómina ante el SAT",                     "NOMINAS"),
        new("FUNC_NOM_CERRAR_PERIODO", "Nóminas",
            "Cierre y reapertura de periodos de nómina",                     "NOMINAS"),
        new("FUNC_NOM_REPORTES", "Nóminas",
            "Reportes de nómina",                                            "NOMINAS"),

        // ----- OPERAR CAJAS DE OTRAS TIENDAS -----
        new("FUNC_ADMIN_TODAS_TIENDAS", "Config",
            "Operación de cajas y cortes de todas las tiendas (no omite el candado de franquicia)", "CAJA",
            Sensible: true),
    };

    // ============================================================
    // PRESETS POR ROL
    // ------------------------------------------------------------
    // Al crear o resetear un rol, se le asigna esta lista inicial.
    // El administrador puede luego modificarla desde la pantalla
    // de usuarios.
    //
    // Los roles con lista inicial son: Admin, Gerente, Producción,
    // Cajero, Vendedor, Almacenista, Mesero, Contador y Facturista.
    //
    // Para el rol "Admin" la lista queda vacía.
    // ============================================================
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> PermisosPorRolDefault
        = new Dictionary<string, IReadOnlyList<string>>
    {
        ["Admin"] = new List<string>(),

        ["Gerente"] = new List<string>
        {
            CajaHabilitar, CajaCorteX, CajaCorteZ,
            CajaArqueo, CajaMovimiento,
            CajaRetiro, CajaCierre,
            CajaTraspasoEnviar, CajaTraspasoRecibir,
            CajaDescartarCobroTarjeta, CajaDevolucionTarjeta,
            VentaNueva, VentaCancelar,
            VentaReasignarCliente,
            VentaEliminar,
            VentaEliminarPartida,
            VentaDescuentoGlobal, VentaDescuentoLinea,
            VentaCambioPrecio,
            VentaPrecioBajoMinimo, VentaCotizacion,
            VentaPedido,
            VentaDevolucion, VentaArticuloLibre,
            PuntosCanje,
            VentaCambiarVendedor,
            VentaSinImpuestos, 
            VentaCreditoSobreLimite,
            SegDesbloquearUsuario,
            DevSinRequisitos,
            InvSalidaAlta,
            PedidoAdministrar,
                    RptRepartos,
            PedidoDevolverAnticipo, 
            RecargaVender, RecargaConsultar,
                    RecargaConfigurar, RecargaVerPin,
                    RecargaAclarar,
            ArticuloCrear, ArticuloEditar,
            ArticuloEditarCosto, ArticuloEditarPrecio,
            ArticuloTallas,
            ArticuloPrecioDeshacerAjeno,
            InvEntrada, InvSalida,
            InvTransferencia, InvResurtidoSurtir,
            InvAjuste,
            InvConteoFisico, InvConteoEliminar,
            InvUbicaciones,
            InvConteoCiclicoPos,
            ClienteCrear, ClienteEditar,
            ClienteVerSaldo, PuntosAjuste,
            CxcRegistrarAbono, CxcDescuento,
            CxcVerEstados, CxpRegistrarPago,
            CxpVerEstados, CxpCondiciones,
            CxpCancelarNotaCredito,
            ConsultaReferencias,
            ComprasCrear, ComprasEditar,
            ComprasRecibirMerc,
            CfdiTimbrar, CfdiComplementoPago,
            CfdiNotaCredito, CartaPorteGenerar,
            RptVentas, RptPorDocumento,
            RptInventario,
            RptCobranza, RptCaja, RptABC,
            RptUtilidad, RptPartidasQuitadas, RptCompras,
            RptEstadisticas,   RptMetas, RptGastos,
            GastoRegistrar, GastoCancelar,
            GastoCatalogo,
            FaltanteCapturar, FaltanteReporte,
            FaltanteCatalogo,
            BasculaCatalogo, BasculaPlu,
            ComisionBancariaCatalogo,
            BitacoraImpresion,
            CfgPrecios, CfgModulos,
            CfgVistasPersonalizadas, CfgFormasPago,
            InvKardex, InvCostos,
            ProdRecetas, ProdOrdenCrear,
            ProdOrdenAplicar, ProdOrdenCancelar,
            ProdOrdenEstado, ProdCentros,
            ProdEtapas, ProdCostos,
            ProdSubproductos, ProdMrp,
            ProdReporte,
            // Franquicias
            Franquicias,
            // Restaurante
            RestComanda, RestAbrirMesa,
            RestCerrarMesa, RestTransferirMesa,
            RestJuntarCuenta, RestDividirCuenta,
            RestCancelarComanda, RestMeseros,
            RestKits, RestModificadores,
            RestPropina, RestReimprimir,
            RestEditarLinea, RestCancelarLinea,
            RestEliminarLinea, RestOrdenar,
            RestSurtir, RestDevolverPlatillo,
            RestReporteAcciones,
                    RestPreciosMesa, RestPlataformas,
            RestOrdenesPlataforma, RestRepartoPropinas,
            RestAjustePropinas,
            RestMerma,
                    RestMonederoAdmin,
            RestHabitaciones,
            RestCorregirEnviada, RestCortesia,
            RestMotivosAjuste, RestDescuentoCuenta,
            RestMoverPartida, RestCambiarMesero,
            RestReabrirComanda, RestDividirPlatillo,
            RestSupervisorMesa, RestDisponibilidad,
            RestComisiones, RestKds,
            RestPuntosImpresion, RestMesas,
            RestReservas, RestReportes,
            RestDomicilio,

            // CRM
            ModuloCrm, CrmProspectos,
            CrmVerTodos, CrmCatalogos,
            CrmReportes,

            // Trazabilidad
            TrzConfig, TrzVerLotes,
            TrzAjustarLote, TrzRolloMerma,
            TrzLoteCaducado,
            // Farmacia
            FarmReceta, FarmControlados,
            FarmLibroCofepris, FarmExencionReceta,
            // Contabilidad
            ContVerPolizas, ContExportar,
            ContReportes,
            // Nóminas
            NomEmpleados, NomConceptoConfigurar,
            NomCapturar, NomTimbrar,
            NomCerrarPeriodo, NomReportes,
            // Lavandería
            LavRecepcion, LavEntrega,
            LavEstatus, LavTarifas, LavCatalogos,
            LavReclamoIndemnizar,
                
                ModuloAdmin, ModuloPos,
            ModuloProduccion, ModuloRestaurante,
            ModuloNomina, ModuloVerificador,
            ModuloLavanderia,

            AdminTodasTiendas,

        },

        ["Cajero"] = new List<string>
        {
            CajaHabilitar, CajaMovimiento,
            CajaTraspasoRecibir,
            VentaNueva, VentaCotizacion,
            VentaEliminarPartida,
                        RecargaVender,
            ClienteVerSaldo, CxcRegistrarAbono,
            RptCaja,
            GastoRegistrar,
            FaltanteCapturar,
            LavRecepcion, LavEntrega,
            LavEstatus,
            RestOrdenesPlataforma,
            InvConteoCiclicoPos,     // Toma la lecturas del conteo en caja
            ModuloPos, ModuloRestaurante,
            ModuloVerificador, ModuloLavanderia,
        },

        // Rol para quienes atienden al cliente, ven el catálogo y lo
        // ayudan pero no cobran caja, descuentan ni administran.
        ["Vendedor"] = new List<string>
        {
            // Venta regular
            VentaNueva, VentaCotizacion,
            VentaPedido,
            VentaEliminarPartida,

            ClienteCrear, ClienteEditar,
            ClienteVerSaldo,
            CxcRegistrarAbono,

            // Reportes de ventas
            RptVentas, RptPorDocumento,

            FaltanteCapturar,

            // Pagina Pos y Verificador
            ModuloPos, ModuloVerificador,

            ModuloCrm,
            CrmProspectos,
        },

        ["Almacenista"] = new List<string>
        {
            // Página Catalogos e Inventario
            ModuloAdmin, ModuloProduccion,
            ModuloVerificador,
            // Inventario y afines
            InvEntrada, InvSalida,
            InvTransferencia, InvResurtidoSurtir,
            InvAjuste,
            InvConteoFisico, InvConteoEliminar,
            InvKardex, InvCostos,
            InvUbicaciones,

            ComprasRecibirMerc,
            ArticuloEditar, ArticuloTallas,
            RptInventario,
            FaltanteReporte,
            // Producción
            ProdRecetas, ProdOrdenCrear,
            ProdOrdenAplicar, ProdOrdenEstado,
            ProdSubproductos, ProdMrp,
            ProdReporte,

            // Trazabilidad
            TrzVerLotes, TrzAjustarLote,
            TrzRolloMerma,
        },

        ["Producción"] = new List<string>
        {
            // Página Producción
            ProdRecetas, ProdOrdenCrear,
            ProdOrdenAplicar, ProdOrdenCancelar,
            ProdOrdenEstado, ProdCentros,
            ProdEtapas, ProdCostos,
            ProdSubproductos, ProdMrp,
            ProdReporte,
            Franquicias,
            // Inventario
            InvEntrada, InvSalida,
            InvConteoFisico,     InvKardex, InvCostos,
            // Trazabilidad
            TrzVerLotes, TrzAjustarLote,
            RptInventario,

            ModuloAdmin, ModuloProduccion,
        },

        ["Mesero"] = new List<string>
        {
            RestComanda, RestAbrirMesa,
            RestCerrarMesa, RestTransferirMesa,
            RestJuntarCuenta, RestDividirCuenta,
            RestPropina,
            RestEditarLinea, RestOrdenar,
            RestSurtir,
            RestDisponibilidad, RestKds,
            RestReservas,
                    RestOrdenesPlataforma,
            VentaNueva, VentaEliminarPartida,
            ModuloRestaurante, ModuloVerificador,
        },

        ["Facturista"] = new List<string>
        {
            CfdiTimbrar, CfdiCancelar,
            CfdiComplementoPago, CfdiNotaCredito,
            CartaPorteGenerar, CartaPorteTimbrar,
            RptVentas, RptPorDocumento,
            ModuloAdmin,
        },

        ["Contador"] = new List<string>
        {
            // Reportes operativos
            RptVentas, RptPorDocumento,
            RptInventario,
            RptCobranza, RptCaja, RptABC,
            RptUtilidad,
            RptPartidasQuitadas,
            RptCompras, RptEstadisticas,
            RptGastos,
            RecargaConsultar,
            // Lectura de cuentas
            CxcVerEstados, CxpVerEstados,
            ConsultaReferencias,
            // Costos
            ArticuloEditarCosto,
            InvCostos,
            ProdReporte,
            // Contabilidad completa
            ContVerPolizas, ContConfigCuentas,
            ContExportar, ContCaptura,
            ContPeriodos, ContReportes,
            ContCierre, ContSat,
            ContCerrarPeriodo, ContReabrirPeriodo,
            ContSaldosIniciales, ContAnularPoliza,
            ContDescartarBorrador, ContAsentarDepreciacion,
            ContSembrarCatalogo, ContFechaInicio,
            ModuloAdmin,
        },
    };

    /// <summary>
    /// Funcionalidades heredadas que ya no se usan pero que algunos roles
    /// guardaron con un permiso explícito. Si el sistema deja de usar una
    /// función, agregar aquí su clave.
    /// </summary>
    public static readonly IReadOnlyList<string> ClavesRetiradas = new[]
    {
        "FUNC_BASCULA_ENVIAR",
        "FUNC_REST_PRECIO_LIBRE",
        "FUNC_NOM_CANCELAR",
        "FUNC_VENTA_NOTA_CREDITO",
    };

    // Estructura interna del catálogo
    public sealed record FuncionDef(
        string Clave,
        string Modulo,
        string Descripcion,
        string Area,
        bool Sensible = false);
}
