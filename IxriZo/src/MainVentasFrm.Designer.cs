namespace IxriZo
{
	public partial class MainVentasFrm
	{
		private System.ComponentModel.IContainer components = null;

		#region Código generado por el Diseñador de Windows Forms

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainVentasFrm));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.mnuCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuHabilitarCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuMovimientoCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuArqueoCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuOperacionesTerminal = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCorteX = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCorteCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.sepCaja1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuRepetirCorteCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuVentas = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPuntoDeVenta = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuNuevaCotizacion = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuNuevoPedido = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuDevolucion = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuEliminarVenta = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuReimprimirTicket = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuClientes = new System.Windows.Forms.ToolStripMenuItem();
			this.sepVentas1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuConsultaNotasVenta = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConsultaCotizaciones = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConsultaPedidos = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuControlPedidos = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuFacturacion = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuFacturarTicket = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuFacturarVariosTickets = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuFacturarMostrador = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuFacturaDirecta = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuComplementoPago = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuNotaCredito = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCancelarFactura = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCartaPorte = new System.Windows.Forms.ToolStripMenuItem();
			this.sepFacturacion1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuConsultaFacturas = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConsultaComplementos = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConsultaNotasCredito = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConsultaCartaPorte = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuInventario = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuMovimientosAlmacen = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRegistroCompras = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuOrdenesResurtido = new System.Windows.Forms.ToolStripMenuItem();
			this.sepInventario1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuConsultaMovimientosAlmacen = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuReportes = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptTotalesVentas = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptFormasPago = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptArticulosMasVendidos = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptCancelaciones = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptPorDocumento = new System.Windows.Forms.ToolStripMenuItem();
			this.sepReportes1 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuRptMovimientosCaja = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptSobrantesFaltantes = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptPartidasQuitadas = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptFlujoEfectivo = new System.Windows.Forms.ToolStripMenuItem();
			this.sepReportes2 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuRptRecargasPendientes = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRptRecargas = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConfiguracion = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConfigurarSistema = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConfigurarImpresoras = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuConfigurarCorreo = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuFacturaElectronicaConfig = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuEmidaCrud = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuAyudaMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuAcercaDe = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuContratoLicencia = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuSalir = new System.Windows.Forms.ToolStripMenuItem();
			this.pictureEdit1 = new DevExpress.XtraEditors.PictureEdit();
			this.menuStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureEdit1.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuCaja,
			this.mnuVentas,
			this.mnuFacturacion,
			this.mnuInventario,
			this.mnuReportes,
			this.mnuConfiguracion,
			this.mnuAyudaMenu,
			this.mnuSalir});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(1024, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// mnuCaja
			// 
			this.mnuCaja.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuHabilitarCaja,
			this.mnuMovimientoCaja,
			this.mnuArqueoCaja,
			this.mnuOperacionesTerminal,
			this.mnuCorteX,
			this.mnuCorteCaja,
			this.sepCaja1,
			this.mnuRepetirCorteCaja});
			this.mnuCaja.Name = "mnuCaja";
			this.mnuCaja.Text = "Caja";
			// 
			// mnuHabilitarCaja
			// 
			this.mnuHabilitarCaja.Name = "mnuHabilitarCaja";
			this.mnuHabilitarCaja.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.H)));
			this.mnuHabilitarCaja.Text = "Habilitar caja";
			this.mnuHabilitarCaja.Click += new System.EventHandler(this.mnuHabilitarCaja_Click);
			// 
			// mnuMovimientoCaja
			// 
			this.mnuMovimientoCaja.Name = "mnuMovimientoCaja";
			this.mnuMovimientoCaja.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R)));
			this.mnuMovimientoCaja.Text = "Retiros, incrementos y gastos";
			this.mnuMovimientoCaja.Click += new System.EventHandler(this.mnuMovimientoCaja_Click);
			// 
			// mnuArqueoCaja
			// 
			this.mnuArqueoCaja.Name = "mnuArqueoCaja";
			this.mnuArqueoCaja.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.A)));
			this.mnuArqueoCaja.Text = "Arqueo de caja";
			this.mnuArqueoCaja.Click += new System.EventHandler(this.mnuArqueoCaja_Click);
			// 
			// mnuOperacionesTerminal
			// 
			this.mnuOperacionesTerminal.Name = "mnuOperacionesTerminal";
			this.mnuOperacionesTerminal.Text = "Operaciones de terminal";
			this.mnuOperacionesTerminal.Click += new System.EventHandler(this.mnuOperacionesTerminal_Click);
			// 
			// mnuCorteX
			// 
			this.mnuCorteX.Name = "mnuCorteX";
			this.mnuCorteX.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.X)));
			this.mnuCorteX.Text = "Corte X (informativo)";
			this.mnuCorteX.Click += new System.EventHandler(this.mnuCorteX_Click);
			// 
			// mnuCorteCaja
			// 
			this.mnuCorteCaja.Name = "mnuCorteCaja";
			this.mnuCorteCaja.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift) | System.Windows.Forms.Keys.C)));
			this.mnuCorteCaja.Text = "Corte de caja";
			this.mnuCorteCaja.Click += new System.EventHandler(this.mnuCorteCaja_Click);
			// 
			// sepCaja1
			// 
			this.sepCaja1.Name = "sepCaja1";
			// 
			// mnuRepetirCorteCaja
			// 
			this.mnuRepetirCorteCaja.Name = "mnuRepetirCorteCaja";
			this.mnuRepetirCorteCaja.Text = "Reimprimir un corte de caja";
			this.mnuRepetirCorteCaja.Click += new System.EventHandler(this.mnuRepetirCorteCaja_Click);
			// 
			// mnuVentas
			// 
			this.mnuVentas.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuPuntoDeVenta,
			this.mnuNuevaCotizacion,
			this.mnuNuevoPedido,
			this.mnuDevolucion,
			this.mnuEliminarVenta,
			this.mnuReimprimirTicket,
			this.mnuClientes,
			this.sepVentas1,
			this.mnuConsultaNotasVenta,
			this.mnuConsultaCotizaciones,
			this.mnuConsultaPedidos,
			this.mnuControlPedidos});
			this.mnuVentas.Name = "mnuVentas";
			this.mnuVentas.Text = "Ventas";
			// 
			// mnuPuntoDeVenta
			// 
			this.mnuPuntoDeVenta.Name = "mnuPuntoDeVenta";
			this.mnuPuntoDeVenta.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.P)));
			this.mnuPuntoDeVenta.Text = "Punto de venta";
			this.mnuPuntoDeVenta.Click += new System.EventHandler(this.mnuPuntoDeVenta_Click);
			// 
			// mnuNuevaCotizacion
			// 
			this.mnuNuevaCotizacion.Name = "mnuNuevaCotizacion";
			this.mnuNuevaCotizacion.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
			this.mnuNuevaCotizacion.Text = "Nueva cotización";
			this.mnuNuevaCotizacion.Click += new System.EventHandler(this.mnuNuevaCotizacion_Click);
			// 
			// mnuNuevoPedido
			// 
			this.mnuNuevoPedido.Name = "mnuNuevoPedido";
			this.mnuNuevoPedido.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.E)));
			this.mnuNuevoPedido.Text = "Nuevo pedido";
			this.mnuNuevoPedido.Click += new System.EventHandler(this.mnuNuevoPedido_Click);
			// 
			// mnuDevolucion
			// 
			this.mnuDevolucion.Name = "mnuDevolucion";
			this.mnuDevolucion.Text = "Devolución de mercancía";
			this.mnuDevolucion.Click += new System.EventHandler(this.mnuDevolucion_Click);
			// 
			// mnuEliminarVenta
			// 
			this.mnuEliminarVenta.Name = "mnuEliminarVenta";
			this.mnuEliminarVenta.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.D)));
			this.mnuEliminarVenta.Text = "Eliminar una venta";
			this.mnuEliminarVenta.Click += new System.EventHandler(this.mnuEliminarVenta_Click);
			// 
			// mnuReimprimirTicket
			// 
			this.mnuReimprimirTicket.Name = "mnuReimprimirTicket";
			this.mnuReimprimirTicket.Text = "Reimprimir un ticket";
			this.mnuReimprimirTicket.Click += new System.EventHandler(this.mnuReimprimirTicket_Click);
			// 
			// mnuClientes
			// 
			this.mnuClientes.Name = "mnuClientes";
			this.mnuClientes.Text = "Clientes";
			this.mnuClientes.Click += new System.EventHandler(this.mnuClientes_Click);
			// 
			// sepVentas1
			// 
			this.sepVentas1.Name = "sepVentas1";
			// 
			// mnuConsultaNotasVenta
			// 
			this.mnuConsultaNotasVenta.Name = "mnuConsultaNotasVenta";
			this.mnuConsultaNotasVenta.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.M)));
			this.mnuConsultaNotasVenta.Text = "Consulta de notas de venta";
			this.mnuConsultaNotasVenta.Click += new System.EventHandler(this.mnuConsultaNotasVenta_Click);
			// 
			// mnuConsultaCotizaciones
			// 
			this.mnuConsultaCotizaciones.Name = "mnuConsultaCotizaciones";
			this.mnuConsultaCotizaciones.Text = "Consulta de cotizaciones";
			this.mnuConsultaCotizaciones.Click += new System.EventHandler(this.mnuConsultaCotizaciones_Click);
			// 
			// mnuConsultaPedidos
			// 
			this.mnuConsultaPedidos.Name = "mnuConsultaPedidos";
			this.mnuConsultaPedidos.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F)));
			this.mnuConsultaPedidos.Text = "Consulta de pedidos";
			this.mnuConsultaPedidos.Click += new System.EventHandler(this.mnuConsultaPedidos_Click);
			// 
			// mnuControlPedidos
			// 
			this.mnuControlPedidos.Name = "mnuControlPedidos";
			this.mnuControlPedidos.Text = "Control de pedidos (reparto)";
			this.mnuControlPedidos.Click += new System.EventHandler(this.mnuControlPedidos_Click);
			// 
			// mnuFacturacion
			// 
			this.mnuFacturacion.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuFacturarTicket,
			this.mnuFacturarVariosTickets,
			this.mnuFacturarMostrador,
			this.mnuFacturaDirecta,
			this.mnuComplementoPago,
			this.mnuNotaCredito,
			this.mnuCancelarFactura,
			this.mnuCartaPorte,
			this.sepFacturacion1,
			this.mnuConsultaFacturas,
			this.mnuConsultaComplementos,
			this.mnuConsultaNotasCredito,
			this.mnuConsultaCartaPorte});
			this.mnuFacturacion.Name = "mnuFacturacion";
			this.mnuFacturacion.Text = "Facturación";
			// 
			// mnuFacturarTicket
			// 
			this.mnuFacturarTicket.Name = "mnuFacturarTicket";
			this.mnuFacturarTicket.Text = "Facturar un ticket";
			this.mnuFacturarTicket.Click += new System.EventHandler(this.mnuFacturarTicket_Click);
			// 
			// mnuFacturarVariosTickets
			// 
			this.mnuFacturarVariosTickets.Name = "mnuFacturarVariosTickets";
			this.mnuFacturarVariosTickets.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.K)));
			this.mnuFacturarVariosTickets.Text = "Facturar varios tickets";
			this.mnuFacturarVariosTickets.Click += new System.EventHandler(this.mnuFacturarVariosTickets_Click);
			// 
			// mnuFacturarMostrador
			// 
			this.mnuFacturarMostrador.Name = "mnuFacturarMostrador";
			this.mnuFacturarMostrador.Text = "Facturar ventas de mostrador";
			this.mnuFacturarMostrador.Click += new System.EventHandler(this.mnuFacturarMostrador_Click);
			// 
			// mnuFacturaDirecta
			// 
			this.mnuFacturaDirecta.Name = "mnuFacturaDirecta";
			this.mnuFacturaDirecta.Text = "Factura directa (sin ticket)";
			this.mnuFacturaDirecta.Click += new System.EventHandler(this.mnuFacturaDirecta_Click);
			// 
			// mnuComplementoPago
			// 
			this.mnuComplementoPago.Name = "mnuComplementoPago";
			this.mnuComplementoPago.Text = "Complemento de pago (REP)";
			this.mnuComplementoPago.Click += new System.EventHandler(this.mnuComplementoPago_Click);
			// 
			// mnuNotaCredito
			// 
			this.mnuNotaCredito.Name = "mnuNotaCredito";
			this.mnuNotaCredito.Text = "Nota de crédito";
			this.mnuNotaCredito.Click += new System.EventHandler(this.mnuNotaCredito_Click);
			// 
			// mnuCancelarFactura
			// 
			this.mnuCancelarFactura.Name = "mnuCancelarFactura";
			this.mnuCancelarFactura.Text = "Cancelar una factura";
			this.mnuCancelarFactura.Click += new System.EventHandler(this.mnuCancelarFactura_Click);
			// 
			// mnuCartaPorte
			// 
			this.mnuCartaPorte.Name = "mnuCartaPorte";
			this.mnuCartaPorte.Text = "Carta Porte";
			this.mnuCartaPorte.Click += new System.EventHandler(this.mnuCartaPorte_Click);
			// 
			// sepFacturacion1
			// 
			this.sepFacturacion1.Name = "sepFacturacion1";
			// 
			// mnuConsultaFacturas
			// 
			this.mnuConsultaFacturas.Name = "mnuConsultaFacturas";
			this.mnuConsultaFacturas.Text = "Consulta de facturas";
			this.mnuConsultaFacturas.Click += new System.EventHandler(this.mnuConsultaFacturas_Click);
			// 
			// mnuConsultaComplementos
			// 
			this.mnuConsultaComplementos.Name = "mnuConsultaComplementos";
			this.mnuConsultaComplementos.Text = "Consulta de complementos de pago";
			this.mnuConsultaComplementos.Click += new System.EventHandler(this.mnuConsultaComplementos_Click);
			// 
			// mnuConsultaNotasCredito
			// 
			this.mnuConsultaNotasCredito.Name = "mnuConsultaNotasCredito";
			this.mnuConsultaNotasCredito.Text = "Consulta de notas de crédito";
			this.mnuConsultaNotasCredito.Click += new System.EventHandler(this.mnuConsultaNotasCredito_Click);
			// 
			// mnuConsultaCartaPorte
			// 
			this.mnuConsultaCartaPorte.Name = "mnuConsultaCartaPorte";
			this.mnuConsultaCartaPorte.Text = "Consulta de Cartas Porte";
			this.mnuConsultaCartaPorte.Click += new System.EventHandler(this.mnuConsultaCartaPorte_Click);
			// 
			// mnuInventario
			// 
			this.mnuInventario.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuMovimientosAlmacen,
			this.mnuRegistroCompras,
			this.mnuOrdenesResurtido,
			this.sepInventario1,
			this.mnuConsultaMovimientosAlmacen});
			this.mnuInventario.Name = "mnuInventario";
			this.mnuInventario.Text = "Inventario";
			// 
			// mnuMovimientosAlmacen
			// 
			this.mnuMovimientosAlmacen.Name = "mnuMovimientosAlmacen";
			this.mnuMovimientosAlmacen.Text = "Movimientos al almacén";
			this.mnuMovimientosAlmacen.Click += new System.EventHandler(this.mnuMovimientosAlmacen_Click);
			// 
			// mnuRegistroCompras
			// 
			this.mnuRegistroCompras.Name = "mnuRegistroCompras";
			this.mnuRegistroCompras.Text = "Registro de compras";
			this.mnuRegistroCompras.Click += new System.EventHandler(this.mnuRegistroCompras_Click);
			// 
			// mnuOrdenesResurtido
			// 
			this.mnuOrdenesResurtido.Name = "mnuOrdenesResurtido";
			this.mnuOrdenesResurtido.Text = "Órdenes de resurtido";
			this.mnuOrdenesResurtido.Click += new System.EventHandler(this.mnuOrdenesResurtido_Click);
			// 
			// sepInventario1
			// 
			this.sepInventario1.Name = "sepInventario1";
			// 
			// mnuConsultaMovimientosAlmacen
			// 
			this.mnuConsultaMovimientosAlmacen.Name = "mnuConsultaMovimientosAlmacen";
			this.mnuConsultaMovimientosAlmacen.Text = "Consulta de movimientos de almacén";
			this.mnuConsultaMovimientosAlmacen.Click += new System.EventHandler(this.mnuConsultaMovimientosAlmacen_Click);
			// 
			// mnuReportes
			// 
			this.mnuReportes.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuRptTotalesVentas,
			this.mnuRptFormasPago,
			this.mnuRptArticulosMasVendidos,
			this.mnuRptCancelaciones,
			this.mnuRptPorDocumento,
			this.sepReportes1,
			this.mnuRptMovimientosCaja,
			this.mnuRptSobrantesFaltantes,
			this.mnuRptPartidasQuitadas,
			this.mnuRptFlujoEfectivo,
			this.sepReportes2,
			this.mnuRptRecargasPendientes,
			this.mnuRptRecargas});
			this.mnuReportes.Name = "mnuReportes";
			this.mnuReportes.Text = "Reportes";
			// 
			// mnuRptTotalesVentas
			// 
			this.mnuRptTotalesVentas.Name = "mnuRptTotalesVentas";
			this.mnuRptTotalesVentas.Text = "Totales de ventas";
			this.mnuRptTotalesVentas.Click += new System.EventHandler(this.mnuRptTotalesVentas_Click);
			// 
			// mnuRptFormasPago
			// 
			this.mnuRptFormasPago.Name = "mnuRptFormasPago";
			this.mnuRptFormasPago.Text = "Ventas por forma de pago";
			this.mnuRptFormasPago.Click += new System.EventHandler(this.mnuRptFormasPago_Click);
			// 
			// mnuRptArticulosMasVendidos
			// 
			this.mnuRptArticulosMasVendidos.Name = "mnuRptArticulosMasVendidos";
			this.mnuRptArticulosMasVendidos.Text = "Artículos más vendidos";
			this.mnuRptArticulosMasVendidos.Click += new System.EventHandler(this.mnuRptArticulosMasVendidos_Click);
			// 
			// mnuRptCancelaciones
			// 
			this.mnuRptCancelaciones.Name = "mnuRptCancelaciones";
			this.mnuRptCancelaciones.Text = "Cancelaciones de ventas";
			this.mnuRptCancelaciones.Click += new System.EventHandler(this.mnuRptCancelaciones_Click);
			// 
			// mnuRptPorDocumento
			// 
			this.mnuRptPorDocumento.Name = "mnuRptPorDocumento";
			this.mnuRptPorDocumento.Text = "Reporte por documento (cualquier folio)";
			this.mnuRptPorDocumento.Click += new System.EventHandler(this.mnuRptPorDocumento_Click);
			// 
			// sepReportes1
			// 
			this.sepReportes1.Name = "sepReportes1";
			// 
			// mnuRptMovimientosCaja
			// 
			this.mnuRptMovimientosCaja.Name = "mnuRptMovimientosCaja";
			this.mnuRptMovimientosCaja.Text = "Movimientos de caja";
			this.mnuRptMovimientosCaja.Click += new System.EventHandler(this.mnuRptMovimientosCaja_Click);
			// 
			// mnuRptSobrantesFaltantes
			// 
			this.mnuRptSobrantesFaltantes.Name = "mnuRptSobrantesFaltantes";
			this.mnuRptSobrantesFaltantes.Text = "Sobrantes y faltantes de caja";
			this.mnuRptSobrantesFaltantes.Click += new System.EventHandler(this.mnuRptSobrantesFaltantes_Click);
			// 
			// mnuRptPartidasQuitadas
			// 
			this.mnuRptPartidasQuitadas.Name = "mnuRptPartidasQuitadas";
			this.mnuRptPartidasQuitadas.Text = "Partidas quitadas antes de cobrar";
			this.mnuRptPartidasQuitadas.Click += new System.EventHandler(this.mnuRptPartidasQuitadas_Click);
			// 
			// mnuRptFlujoEfectivo
			// 
			this.mnuRptFlujoEfectivo.Name = "mnuRptFlujoEfectivo";
			this.mnuRptFlujoEfectivo.Text = "Flujo de efectivo";
			this.mnuRptFlujoEfectivo.Click += new System.EventHandler(this.mnuRptFlujoEfectivo_Click);
			// 
			// sepReportes2
			// 
			this.sepReportes2.Name = "sepReportes2";
			// 
			// mnuRptRecargasPendientes
			// 
			this.mnuRptRecargasPendientes.Name = "mnuRptRecargasPendientes";
			this.mnuRptRecargasPendientes.Text = "Recargas pendientes de cobrar o aclarar";
			this.mnuRptRecargasPendientes.Click += new System.EventHandler(this.mnuRptRecargasPendientes_Click);
			// 
			// mnuRptRecargas
			// 
			this.mnuRptRecargas.Name = "mnuRptRecargas";
			this.mnuRptRecargas.Text = "Reporte de recargas";
			this.mnuRptRecargas.Click += new System.EventHandler(this.mnuRptRecargas_Click);
			// 
			// mnuConfiguracion
			// 
			this.mnuConfiguracion.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuConfigurarSistema,
			this.mnuConfigurarImpresoras,
			this.mnuConfigurarCorreo,
			this.mnuFacturaElectronicaConfig,
			this.mnuEmidaCrud});
			this.mnuConfiguracion.Name = "mnuConfiguracion";
			this.mnuConfiguracion.Text = "Configuración";
			// 
			// mnuConfigurarSistema
			// 
			this.mnuConfigurarSistema.Name = "mnuConfigurarSistema";
			this.mnuConfigurarSistema.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z)));
			this.mnuConfigurarSistema.Text = "Configuración del sistema";
			this.mnuConfigurarSistema.Click += new System.EventHandler(this.mnuConfigurarSistema_Click);
			// 
			// mnuConfigurarImpresoras
			// 
			this.mnuConfigurarImpresoras.Name = "mnuConfigurarImpresoras";
			this.mnuConfigurarImpresoras.Text = "Impresoras";
			this.mnuConfigurarImpresoras.Click += new System.EventHandler(this.mnuConfigurarImpresoras_Click);
			// 
			// mnuConfigurarCorreo
			// 
			this.mnuConfigurarCorreo.Name = "mnuConfigurarCorreo";
			this.mnuConfigurarCorreo.Text = "Correo electrónico";
			this.mnuConfigurarCorreo.Click += new System.EventHandler(this.mnuConfigurarCorreo_Click);
			// 
			// mnuFacturaElectronicaConfig
			// 
			this.mnuFacturaElectronicaConfig.Name = "mnuFacturaElectronicaConfig";
			this.mnuFacturaElectronicaConfig.Text = "Factura electrónica";
			this.mnuFacturaElectronicaConfig.Click += new System.EventHandler(this.mnuFacturaElectronicaConfig_Click);
			// 
			// mnuEmidaCrud
			// 
			this.mnuEmidaCrud.Name = "mnuEmidaCrud";
			this.mnuEmidaCrud.Text = "Recargas de tiempo aire (Emida)";
			this.mnuEmidaCrud.Click += new System.EventHandler(this.mnuEmidaCrud_Click);
			// 
			// mnuAyudaMenu
			// 
			this.mnuAyudaMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuAcercaDe,
			this.mnuContratoLicencia});
			this.mnuAyudaMenu.Name = "mnuAyudaMenu";
			this.mnuAyudaMenu.Text = "?";
			// 
			// mnuAcercaDe
			// 
			this.mnuAcercaDe.Name = "mnuAcercaDe";
			this.mnuAcercaDe.Text = "Acerca de IxriZo";
			this.mnuAcercaDe.Click += new System.EventHandler(this.mnuAyuda_Click);
			// 
			// mnuContratoLicencia
			// 
			this.mnuContratoLicencia.Name = "mnuContratoLicencia";
			this.mnuContratoLicencia.Text = "Contrato de licencia";
			this.mnuContratoLicencia.Click += new System.EventHandler(this.mnuContratoLicencia_Click);
			// 
			// mnuSalir
			// 
			this.mnuSalir.Name = "mnuSalir";
			this.mnuSalir.Text = "Salir";
			this.mnuSalir.Click += new System.EventHandler(this.mnuSalir_Click);
			// 
			// pictureEdit1
			// 
			this.pictureEdit1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pictureEdit1.EditValue = resources.GetObject("pictureEdit1.EditValue");
			this.pictureEdit1.Location = new System.Drawing.Point(0, 24);
			this.pictureEdit1.Name = "pictureEdit1";
			this.pictureEdit1.Properties.ShowCameraMenuItem = DevExpress.XtraEditors.Controls.CameraMenuItemVisibility.Auto;
			this.pictureEdit1.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
			this.pictureEdit1.Properties.ZoomPercent = 90D;
			this.pictureEdit1.Size = new System.Drawing.Size(1024, 570);
			this.pictureEdit1.TabIndex = 5;
			// 
			// MainVentasFrm
			// 
			this.Appearance.BackColor = System.Drawing.Color.White;
			this.Appearance.Options.UseBackColor = true;
			this.Appearance.Options.UseFont = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1024, 594);
			this.Controls.Add(this.pictureEdit1);
			this.Controls.Add(this.menuStrip1);
			this.Font = new System.Drawing.Font("Segoe UI", 8.25F);
			this.IconOptions.Image = global::IxriZo.Properties.Resources.Icono;
			this.IsMdiContainer = true;
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "MainVentasFrm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Servicio de Venta - PRINCIPAL";
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainVentasFrm_FormClosing);
			this.Load += new System.EventHandler(this.MainVentasFrm_Load);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureEdit1.Properties)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		#region Declaraciones de Controles
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem mnuCaja;
		private System.Windows.Forms.ToolStripMenuItem mnuHabilitarCaja;
		private System.Windows.Forms.ToolStripMenuItem mnuMovimientoCaja;
		private System.Windows.Forms.ToolStripMenuItem mnuArqueoCaja;
		private System.Windows.Forms.ToolStripMenuItem mnuOperacionesTerminal;
		private System.Windows.Forms.ToolStripMenuItem mnuCorteX;
		private System.Windows.Forms.ToolStripMenuItem mnuCorteCaja;
		private System.Windows.Forms.ToolStripSeparator sepCaja1;
		private System.Windows.Forms.ToolStripMenuItem mnuRepetirCorteCaja;
		private System.Windows.Forms.ToolStripMenuItem mnuVentas;
		private System.Windows.Forms.ToolStripMenuItem mnuPuntoDeVenta;
		private System.Windows.Forms.ToolStripMenuItem mnuNuevaCotizacion;
		private System.Windows.Forms.ToolStripMenuItem mnuNuevoPedido;
		private System.Windows.Forms.ToolStripMenuItem mnuDevolucion;
		private System.Windows.Forms.ToolStripMenuItem mnuEliminarVenta;
		private System.Windows.Forms.ToolStripMenuItem mnuReimprimirTicket;
		private System.Windows.Forms.ToolStripMenuItem mnuClientes;
		private System.Windows.Forms.ToolStripSeparator sepVentas1;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaNotasVenta;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaCotizaciones;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaPedidos;
		private System.Windows.Forms.ToolStripMenuItem mnuControlPedidos;
		private System.Windows.Forms.ToolStripMenuItem mnuFacturacion;
		private System.Windows.Forms.ToolStripMenuItem mnuFacturarTicket;
		private System.Windows.Forms.ToolStripMenuItem mnuFacturarVariosTickets;
		private System.Windows.Forms.ToolStripMenuItem mnuFacturarMostrador;
		private System.Windows.Forms.ToolStripMenuItem mnuFacturaDirecta;
		private System.Windows.Forms.ToolStripMenuItem mnuComplementoPago;
		private System.Windows.Forms.ToolStripMenuItem mnuNotaCredito;
		private System.Windows.Forms.ToolStripMenuItem mnuCancelarFactura;
		private System.Windows.Forms.ToolStripMenuItem mnuCartaPorte;
		private System.Windows.Forms.ToolStripSeparator sepFacturacion1;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaFacturas;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaComplementos;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaNotasCredito;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaCartaPorte;
		private System.Windows.Forms.ToolStripMenuItem mnuInventario;
		private System.Windows.Forms.ToolStripMenuItem mnuMovimientosAlmacen;
		private System.Windows.Forms.ToolStripMenuItem mnuRegistroCompras;
		private System.Windows.Forms.ToolStripMenuItem mnuOrdenesResurtido;
		private System.Windows.Forms.ToolStripSeparator sepInventario1;
		private System.Windows.Forms.ToolStripMenuItem mnuConsultaMovimientosAlmacen;
		private System.Windows.Forms.ToolStripMenuItem mnuReportes;
		private System.Windows.Forms.ToolStripMenuItem mnuRptTotalesVentas;
		private System.Windows.Forms.ToolStripMenuItem mnuRptFormasPago;
		private System.Windows.Forms.ToolStripMenuItem mnuRptArticulosMasVendidos;
		private System.Windows.Forms.ToolStripMenuItem mnuRptCancelaciones;
		private System.Windows.Forms.ToolStripMenuItem mnuRptPorDocumento;
		private System.Windows.Forms.ToolStripSeparator sepReportes1;
		private System.Windows.Forms.ToolStripMenuItem mnuRptMovimientosCaja;
		private System.Windows.Forms.ToolStripMenuItem mnuRptSobrantesFaltantes;
		private System.Windows.Forms.ToolStripMenuItem mnuRptPartidasQuitadas;
		private System.Windows.Forms.ToolStripMenuItem mnuRptFlujoEfectivo;
		private System.Windows.Forms.ToolStripSeparator sepReportes2;
		private System.Windows.Forms.ToolStripMenuItem mnuRptRecargasPendientes;
		private System.Windows.Forms.ToolStripMenuItem mnuRptRecargas;
		private System.Windows.Forms.ToolStripMenuItem mnuConfiguracion;
		private System.Windows.Forms.ToolStripMenuItem mnuConfigurarSistema;
		private System.Windows.Forms.ToolStripMenuItem mnuConfigurarImpresoras;
		private System.Windows.Forms.ToolStripMenuItem mnuConfigurarCorreo;
		private System.Windows.Forms.ToolStripMenuItem mnuFacturaElectronicaConfig;
		private System.Windows.Forms.ToolStripMenuItem mnuEmidaCrud;
		private System.Windows.Forms.ToolStripMenuItem mnuAyudaMenu;
		private System.Windows.Forms.ToolStripMenuItem mnuAcercaDe;
		private System.Windows.Forms.ToolStripMenuItem mnuContratoLicencia;
		private System.Windows.Forms.ToolStripMenuItem mnuSalir;
		private DevExpress.XtraEditors.PictureEdit pictureEdit1;
		#endregion
	}
}
