/*
 * Runs the main sales window, an MDI container whose menu handlers mostly follow one pattern:
 * check a permission through RoleGuard, often require an open caja through CajaService, then show
 * a modal dialog or open a reusable MDI child view. MDI views go through AbrirOEnfocarMdi, which
 * reuses an already open view of the same type and shows the background picture only while no
 * child is open. Reports first resolve their permission in AbrirReporte. Caja state is read from
 * Program.CajaAbierta and shown in the window title by RefrescarEstadoCaja, both on load and after
 * the caja is enabled or closed. Load also starts the background services, and every FormClosing
 * shows a new ModuleSelect.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using RenraVan.Licenciamiento;
using IxriZo.Bancario;
using IxriZo.Cajas;
using IxriZo.CartaPorte;
using IxriZo.Clientes;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.CFDI;
using IxriZo.Consultas;
using IxriZo.Consultas.Clientes;
using IxriZo.Consultas.Documento;
using IxriZo.Consultas.Movimientos;
using IxriZo.Consultas.Ventas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Pedidos;
using IxriZo.Recargas;
using IxriZo.Recargas.Models;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo
{
    public partial class MainVentasFrm : XtraForm
    {
        public MainVentasFrm()
        {
            // Builds the menu from the designer part and wires every Click handler, plus
            // FormClosing and Load, so none of the handlers below run before this call.
            InitializeComponent();
        }

        #region Teclas rápidas MDI

        /// <summary>
        /// Antes de tratar una tecla como atajo del principal, se le cede al formulario hijo
        /// activo cuando éste la necesita para editar.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning false without calling base skips the form's own command-key processing,
            // and that processing is what fires MainMenuStrip shortcuts. The designer binds
            // editing keys such as Ctrl+X, Ctrl+A, Ctrl+Z and Ctrl+D to menu items, so this check
            // is what stops them from opening cuts or configuration while a child is editing.
            if (IxriZo.Helpers.TeclasEdicionMdi.CederAlHijo(this, keyData))
                return false;
            // Every other key takes the normal path, so the menu shortcuts still work when no
            // child needs the key.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        /// <summary>
        /// permisoAutorizado is null for callers that checked their permission themselves or none
        /// at all; only AbrirReporte passes one. It is forwarded unchanged to
        /// MarcarAperturaAutorizada.
        /// </summary>
        private void AbrirOEnfocarMdi<T>(string permisoAutorizado = null) where T : Form, new()
        {
            // Si ya hay una vista abierta de ese formulario, se activa en lugar de abrir otra.
            foreach (var f in MdiChildren)
            {
                // A match needs both the runtime type and a view key equal to the type name,
                // compared ordinally. An open child of type T whose key differs does not count, so
                // a new instance is opened beside it.
                if (f is T && string.Equals(VistaActiva.Clave(f), typeof(T).Name, StringComparison.Ordinal))
                { f.Activate(); return; }
            }

            // MdiParent is set before Show, so the form opens inside this window instead of as a
            // separate top-level window.
            var frm = new T { MdiParent = this };
            // Each child updates the logo when it closes, so the picture comes back after the last
            // view is closed.
            frm.FormClosed += MdiChild_FormClosed;
            AccordionShellForm.MarcarAperturaAutorizada(frm, permisoAutorizado);
            ConsultaVistasLayoutHelper.Attach(frm);
            IxriZo.Helpers.GridClipboardHelper.HabilitarCopiaCelda(frm);
            frm.Show();
            // Called after Show, so MdiChildren already includes the new form and the picture is
            // hidden.
            ActualizarVisibilidadLogo();
        }

        /// <summary>Abre un reporte como vista MDI, tras validar el permiso del formulario.</summary>
        private void AbrirReporte<T>(string permisoRespaldo, string descripcion) where T : Form, new()
        {
            // El permiso es el registrado para el formulario; si no hay uno, se usa el de respaldo.
            string permiso = AccordionShellForm.PermisoDeFormulario(typeof(T).Name) ?? permisoRespaldo;
            // When the check returns false, nothing is opened. The same resolved permission is
            // then handed to AbrirOEnfocarMdi, so the opened form is marked with the permission
            // that was actually checked.
            if (!RoleGuard.RequirePermission(this, permiso, descripcion)) return;
            AbrirOEnfocarMdi<T>(permiso);
        }

        /// <summary>
        /// Expression-bodied so every MDI child shares one handler, attached in AbrirOEnfocarMdi.
        /// </summary>
        private void MdiChild_FormClosed(object sender, FormClosedEventArgs e) => ActualizarVisibilidadLogo();

        private void ActualizarVisibilidadLogo()
        {
            // True only when no MDI child is open; with one or more open views the docked picture
            // is hidden so it does not fill the client area behind them.
            pictureEdit1.Visible = MdiChildren.Length == 0;
        }

        private void mnuHabilitarCaja_Click(object sender, EventArgs e)
        {
            // No permission check here, unlike most handlers.
            var frm = new HabilitarCajaFrm();
            frm.ShowDialog(this);
            // Runs after the dialog closes whatever its result, so the title always reflects the
            // caja state as it is now.
            RefrescarEstadoCaja();
        }

        /// <summary>Retiros, incrementos y gastos de caja.</summary>
        private void mnuMovimientoCaja_Click(object sender, EventArgs e)
        {
            // Quien puede registrar gastos entra sin que se le pida el permiso de movimiento de caja.
            if (!RoleGuard.HasPermission("FUNC_GASTO_REGISTRAR")
                && !RoleGuard.RequirePermission(this, "FUNC_MOV_CAJA", "Movimiento de caja"))
                return;
            // Checked after the permission, so a user without permission is refused before the
            // caja state is consulted.
            if (!CajaService.RequiereCajaAbierta(this)) return;
            var frm = new FrmMovimientoCaja();
            frm.ShowDialog(this);
        }

        /// <summary>Operaciones de la terminal bancaria.</summary>
        private void mnuOperacionesTerminal_Click(object sender, EventArgs e)
        {
            // Uses the same permission as caja movements but, unlike them, does not require an
            // open caja.
            if (!RoleGuard.RequirePermission(this, "FUNC_MOV_CAJA", "Operaciones de terminal"))
                return;
            using (var frm = new FrmTerminalOperaciones())
                frm.ShowDialog(this);
        }

        private void mnuArqueoCaja_Click(object sender, EventArgs e)
        {
            // Permission first, then open caja; both must pass before the dialog is created.
            if (!RoleGuard.RequirePermission(this, "FUNC_ARQUEO_CAJA", "Arqueo de caja"))
                return;
            // Same open-caja check used by the corte, sales and movement handlers.
            if (!CajaService.RequiereCajaAbierta(this)) return;
            var frm = new ArqueoCajaFrm();
            frm.ShowDialog(this);
        }

        private void mnuCorteX_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CORTE_X", "Corte X"))
                return;
            if (!CajaService.RequiereCajaAbierta(this)) return;
            var frm = new CorteXFrm();
            frm.ShowDialog(this);
        }

        /// <summary>
        /// Menu entry and shortcut Ctrl+Shift+C both land here.
        /// </summary>
        private void mnuCorteCaja_Click(object sender, EventArgs e) => AbrirCorteZInteractivo();

        /// <summary>Corte Z interactivo: lo abren el menú y el cierre automático por horario.</summary>
        internal void AbrirCorteZInteractivo()
        {
            // Also runs when called from the automatic close service, so the permission and
            // open-caja checks apply there too.
            if (!RoleGuard.RequirePermission(this, "FUNC_CORTE_Z", "Corte de caja"))
                return;
            // With the caja already closed there is nothing to cut, so the dialog is not shown.
            if (!CajaService.RequiereCajaAbierta(this)) return;
            var frm = new FrmCorteCaja();
            if (frm.ShowDialog(this) == DialogResult.OK)
                RefrescarEstadoCaja(); // tras cerrar la caja, el título lo dice
        }

        /// <summary>Abre la consulta de cierres de caja para reimprimir un corte.</summary>
        private void mnuRepetirCorteCaja_Click(object sender, EventArgs e)
        {
            // Authorization goes through RepetirCorteCaja.Autorizar rather than RoleGuard, and the
            // view opens with no permission argument.
            if (!RepetirCorteCaja.Autorizar(this)) return;
            AbrirOEnfocarMdi<FrmConsultaCierresCaja>();
        }

        /// <summary>
        /// Revisa si la caja sigue abierta y mantiene el título de la ventana con el aviso de
        /// caja cerrada cuando corresponde.
        /// </summary>
        private void RefrescarEstadoCaja()
        {
            // Runs before the title text is produced, so the lambda reads Program.CajaAbierta
            // after this check has run.
            CajaService.ValidarCajaAbierta();
            // Receives a function rather than a fixed string, so the text is recomputed from
            // Program.CajaAbierta whenever TituloCaja evaluates it.
            TituloCaja.Mantener(this, () => Program.CajaAbierta
                ? "IxriZo"
                : "⛔ CAJA CERRADA — Habilite la caja para vender");
        }

        private void mnuPuntoDeVenta_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_NUEVA", "Punto de venta"))
                return;
            // A sale can only start with an open caja; the recargas-pendientes path repeats these
            // same two checks before opening VentasFrm.
            if (!CajaService.RequiereCajaAbierta(this)) return;

            var frm = new VentasFrm();
            // Shown without an owner argument, unlike most dialogs in this window.
            frm.ShowDialog();
        }

        private void mnuNuevaCotizacion_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_COTIZACION", "Generar cotización"))
                return;
            // Disposed by the using block when the dialog closes.
            using (var frm = new FrmCotizacion())
                frm.ShowDialog(this);
        }

        private void mnuNuevoPedido_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_PEDIDO", "Crear pedido"))
                return;
            using (var frm = new FrmPedido())
                frm.ShowDialog(this);
        }

        /// <summary>
        /// Opens the same inventory-movement form as the Inventario menu, passing a setup action
        /// that calls IniciarEnDevolucion on it.
        /// </summary>
        private void mnuDevolucion_Click(object sender, EventArgs e)
            => FrmMovimientoInventario.Mostrar(this, f => f.IniciarEnDevolucion());

        private void mnuEliminarVenta_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_ELIMINAR", "Eliminar venta"))
                return;
            var frm = new EliminarVentaFrm();
            frm.ShowDialog(this);
        }

        /// <summary>Busca un ticket para reimprimirlo.</summary>
        private void mnuReimprimirTicket_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_RPT_VENTAS", "Reimprimir un ticket"))
                return;
            var frm = new BuscarTicketFrm();
            frm.ShowDialog(this);
        }

        private void mnuClientes_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CLI_EDITAR", "Gestionar clientes"))
                return;
            AbrirOEnfocarMdi<ClientesFrm>();
        }

        private void mnuConsultaNotasVenta_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_RPT_VENTAS", "Consultar notas de venta"))
                return;
            AbrirOEnfocarMdi<FrmConsultaNotasVenta>();
        }

        private void mnuConsultaCotizaciones_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_COTIZACION", "Consultar cotizaciones"))
                return;
            AbrirOEnfocarMdi<FrmConsultaCotizaciones>();
        }

        private void mnuConsultaPedidos_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_PEDIDO", "Consultar pedidos"))
                return;
            AbrirOEnfocarMdi<FrmConsultaPedidos>();
        }

        private void mnuControlPedidos_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_PEDIDO_ADMINISTRAR", "Control de pedidos"))
                return;
            AbrirOEnfocarMdi<FrmPedidosDomicilio>();
        }

        /// <summary>
        /// All four invoicing entries share FUNC_CFDI_TIMBRAR.
        /// </summary>
        private void mnuFacturarTicket_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_TIMBRAR", "Facturar un ticket"))
                return;
            var frm = new FrmFacturarTicket();
            frm.ShowDialog(this);
        }

        private void mnuFacturarVariosTickets_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_TIMBRAR", "Facturar varios tickets"))
                return;
            var frm = new FacturacionMultipleFrm();
            frm.ShowDialog(this);
        }

        private void mnuFacturarMostrador_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_TIMBRAR", "Facturar ventas de mostrador"))
                return;
            // Same form as Facturar varios tickets; only ModoMostrador set to true distinguishes
            // the two entries.
            var frm = new FacturacionMultipleFrm { ModoMostrador = true };
            frm.ShowDialog(this);
        }

        private void mnuFacturaDirecta_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_TIMBRAR", "Facturación electrónica")) return;
            // The only invoicing entry that also requires an open caja.
            if (!CajaService.RequiereCajaAbierta(this)) return;
            var frm = new FacturaCFDIFrm();
            frm.ShowDialog(this);
        }

        private void mnuComplementoPago_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_COMPLEMENTO_PAGO", "Complemento de pago (REP)"))
                return;
            // The filter keeps invoices whose MetodoPago, with null treated as empty and compared
            // in upper case, equals PPD. If the count is zero, the dialog is never opened.
            if (!ValidarFacturasCfdiDisponibles("UPPER(ISNULL(f.MetodoPago,'')) = 'PPD'",
                    "No hay facturas PPD timbradas a las que generarles un complemento de pago."))
                return;
            using (var frm = new IxriZo.CFDI.FrmPagosCFDI())
                frm.ShowDialog(this);
        }

        private void mnuNotaCredito_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_NOTA_CREDITO", "Generar nota de crédito CFDI"))
                return;
            // 1=1 adds no condition, so any timbrada invoice that passes the base conditions is
            // enough.
            if (!ValidarFacturasCfdiDisponibles("1=1", "No hay facturas timbradas disponibles para generar Notas de crédito."))
                return;
            using (var frm = new IxriZo.CFDI.FrmNotaCredito())
                frm.ShowDialog(this);
        }

        private void mnuCancelarFactura_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_CANCELAR", "Cancelar facturas CFDI"))
                return;
            using (var frm = new IxriZo.CFDI.CancelacionFacturasFrm())
                frm.ShowDialog(this);
        }

        /// <summary>
        /// Both Carta Porte entries open their views directly, with no RoleGuard check in this form
        /// and no permission argument.
        /// </summary>
        private void mnuCartaPorte_Click(object sender, EventArgs e)
            => AbrirOEnfocarMdi<IxriZo.CartaPorte.FrmGenerarCartaPorte>();

        private void mnuConsultaCartaPorte_Click(object sender, EventArgs e)
            => AbrirOEnfocarMdi<IxriZo.CartaPorte.FrmConsultaCartaPorte>();

        private void mnuConsultaFacturas_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_RPT_VENTAS", "Consultar facturas"))
                return;
            AbrirOEnfocarMdi<FrmConsultaFacturas>();
        }

        private void mnuConsultaComplementos_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_COMPLEMENTO_PAGO", "Consultar complementos de pago"))
                return;
            AbrirOEnfocarMdi<IxriZo.CFDI.FrmConsultaPagosCFDI>();
        }

        private void mnuConsultaNotasCredito_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_NOTA_CREDITO", "Consultar notas de crédito"))
                return;
            AbrirOEnfocarMdi<FrmConsultaNotasCredito>();
        }

        private bool ValidarFacturasCfdiDisponibles(string filtroAdicional, string mensajeSinResultados)
        {
            try
            {
                // The base conditions count invoices with a non-empty UUID that does not start
                // with PEND- and a positive IdFactura. The caller's filter is appended as the last
                // AND term.
                var sql = $@"
SELECT COUNT(1)
FROM Facturas f
WHERE ISNULL(f.UUID,'') <> '' AND f.UUID NOT LIKE 'PEND-%'
  AND ISNULL(f.IdFactura, 0) > 0
  AND {filtroAdicional}";
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // COUNT returns a single row, and the null fallback maps a missing scalar to
                    // zero. Example: two matching PPD invoices give 2, so the method returns true
                    // without any message.
                    var total = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    if (total > 0) return true;
                    // The caller's message is shown as a warning only when no invoice matches.
                    XtraMessageBox.Show(mensajeSinResultados, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a connection error, is reported and treated as "no
                // invoices", so the caller does not open its form.
                ErroresUi.Mostrar(this, "MainVentasFrm.ValidarFacturasCfdi", "No se pudo revisar si hay facturas timbradas.", ex);
                return false;
            }
        }

        /// <summary>
        /// No permission check here; the Devolución entry opens this same form with an extra setup
        /// action.
        /// </summary>
        private void mnuMovimientosAlmacen_Click(object sender, EventArgs e)
            => FrmMovimientoInventario.Mostrar(this);

        private void mnuRegistroCompras_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_COMPRAS_CREAR", "Registro de compras"))
                return;
            using (var frm = new ComprasFrm())
                frm.ShowDialog(this);
        }

        /// <summary>Órdenes de resurtido de inventario.</summary>
        private void mnuOrdenesResurtido_Click(object sender, EventArgs e)
        {
            // Uses the inventory transfer permission.
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Órdenes de resurtido"))
                return;
            AbrirOEnfocarMdi<FrmOrdenesResurtido>();
        }

        private void mnuConsultaMovimientosAlmacen_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_RPT_INVENTARIO", "Consultar movimientos de almacén"))
                return;
            AbrirOEnfocarMdi<MovimientosAlmacenFrm>();
        }

        // ── Reportes: se abren como vistas MDI del principal ──

        private void mnuRptTotalesVentas_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReporteTotalesVentas>("FUNC_RPT_VENTAS", "Totales de ventas");

        /// <summary>
        /// The string passed here is only a fallback; AbrirReporte prefers the permission
        /// registered for FrmReporteFormasPago. Example: with nothing registered for that form
        /// name, FUNC_RPT_VENTAS is checked.
        /// </summary>
        private void mnuRptFormasPago_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReporteFormasPago>("FUNC_RPT_VENTAS", "Ventas por forma de pago");

        private void mnuRptArticulosMasVendidos_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReporteTopVentas>("FUNC_RPT_VENTAS", "Artículos más vendidos");

        private void mnuRptCancelaciones_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReporteCancelaciones>("FUNC_RPT_VENTAS", "Cancelaciones de ventas");

        /// <summary>
        /// This report has its own fallback permission, separate from the general sales reports.
        /// </summary>
        private void mnuRptPorDocumento_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReportePorDocumento>("FUNC_RPT_POR_DOCUMENTO", "Reporte por documento");

        /// <summary>
        /// The caja reports share FUNC_RPT_CAJA as their fallback.
        /// </summary>
        private void mnuRptMovimientosCaja_Click(object sender, EventArgs e)
            => AbrirReporte<FrmMovimientosCajaReport>("FUNC_RPT_CAJA", "Movimientos de caja");

        private void mnuRptSobrantesFaltantes_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReporteDiferenciasCaja>("FUNC_RPT_CAJA", "Sobrantes y faltantes de caja");

        private void mnuRptPartidasQuitadas_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReportePartidasQuitadas>("FUNC_RPT_PARTIDAS_QUITADAS", "Partidas quitadas antes de cobrar");

        private void mnuRptFlujoEfectivo_Click(object sender, EventArgs e)
            => AbrirReporte<FrmReporteFlujoEfectivo>("FUNC_RPT_CAJA", "Flujo de efectivo");

        /// <summary>
        /// El menú de recargas sólo se muestra si el sistema las usa. Si no, no se
        /// enseñan entradas que no llevan a ningún lado.
        /// </summary>
        private void MostrarMenuRecargasSiAplica()
        {
            bool habilitado;
            try
            {
                // Only the Habilitado flag of the options built from configuration is used here.
                habilitado = RecargaService.BuildDefaultOptionsFromConfig().Habilitado;
            }
            catch (Exception exHab)
            {
                AppLogger.Warn("[MainVentasFrm] No se pudo leer si las recargas están habilitadas: " + exHab.Message);
                // A failed read counts as disabled, so the entries stay hidden instead of leading
                // to a failing form.
                habilitado = false;
            }

            // The separator and both recargas reports are toggled together, so no separator is
            // left without items below it.
            sepReportes2.Visible = habilitado;
            mnuRptRecargasPendientes.Visible = habilitado;
            mnuRptRecargas.Visible = habilitado;
        }

        private void mnuRptRecargasPendientes_Click(object sender, EventArgs e)
        {
            // This first check covers only choosing a pending recarga; a sale permission is
            // required later.
            if (!RoleGuard.RequirePermission(this, "FUNC_RECARGA_VENDER", "Recargas pendientes de cobrar o aclarar"))
                return;
            try
            {
                // The options supply the terminal id for the list and are passed again when the
                // selected row is converted.
                var opciones = RecargaService.BuildDefaultOptionsFromConfig();

                RecargaPorCobrar pendiente;
                using (var frm = new FrmRecargasPorCobrar
                {
                    TerminalId = opciones.TerminalId,
                    TextoCobrar = "Cobrar en un ticket"
                })
                {
                    // Closing the list any way other than OK stops here, before any sale checks
                    // run.
                    if (frm.ShowDialog(this) != DialogResult.OK) return;
                    // The selected row is converted while the form is still alive, inside the
                    // using block.
                    pendiente = RecargaPorCobrar.DesdeFila(frm.Seleccionada, opciones);
                }
                // A null result from the conversion ends the flow without opening the point of
                // sale.
                if (pendiente == null) return;

                // Se lleva al ticket con las mismas validaciones que una venta nueva.
                if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_NUEVA", "Punto de venta")) return;
                if (!CajaService.RequiereCajaAbierta(this)) return;

                var ventas = new VentasFrm();
                // Queued before ShowDialog so the sale form has the recarga to collect when it
                // opens.
                ventas.CobrarRecargaPendienteAlAbrir(pendiente);
                ventas.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any exception in the whole flow, including reading the options, is shown here
                // instead of escaping the menu handler.
                ErroresUi.Mostrar(this, "MainVentasFrm.RecargasPendientes",
                    "No se pudieron abrir las recargas pendientes.", ex);
            }
        }

        private void mnuRptRecargas_Click(object sender, EventArgs e)
        {
            // Falls back to the recargas consult permission if none is registered for the form.
            AbrirReporte<FrmReportRecargas>("FUNC_RECARGA_CONSULTAR", "Reporte de recargas");
        }

        private void mnuConfigurarSistema_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_SISTEMA", "Configurar sistema"))
                return;
            var frm = new FrmConfigurarSistema();
            frm.ShowDialog(this);
        }

        private void mnuConfigurarImpresoras_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_IMPRESORAS", "Configurar impresoras"))
                return;
            var frm = new IxriZo.Configuracion.ConfigImpresorasFrm();
            frm.ShowDialog(this);
        }

        private void mnuConfigurarCorreo_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_CORREO", "Configurar correo"))
                return;
            var frm = new IxriZo.Configuracion.ConfigCorreoFrm();
            frm.ShowDialog(this);
        }

        private void mnuFacturaElectronicaConfig_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_FACTURA_E", "Configurar factura electrónica"))
                return;
            var frm = new FrmFacturaElectronicaConfig();
            frm.ShowDialog(this);
        }

        /// <summary>Configuración de las recargas de tiempo aire.</summary>
        private void mnuEmidaCrud_Click(object sender, EventArgs e)
        {
            // Recargas configuration is guarded by the same permission as the system
            // configuration.
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_SISTEMA", "Configurar sistema"))
                return;
            using (var frm = new FrmEmidaCrud())
                frm.ShowDialog(this);
        }

        private void mnuAyuda_Click(object sender, EventArgs e)
        {
            // Falls back to a fixed version string when the assembly has no version.
            var version = typeof(MainVentasFrm).Assembly.GetName().Version?.ToString() ?? "1.0.0";
            var licenciaRaw = LicenseManager.LicenseKeyLocal();
            // A key counts as present only if it is not null, empty or whitespace.
            bool licenciado = !string.IsNullOrWhiteSpace(licenciaRaw);
            var exp = LicenseManager.FechaVencimientoLicencia(); // null = permanente
            // The expiry is compared in UTC but shown in local time as dd/MM/yyyy. Example: an
            // expiry already past gives "VENCIDA el" plus that date, a future one gives "Hasta
            // el", and null with a key gives Permanente.
            string vigencia = !licenciado
                ? "(sin licencia)"
                : (exp == null
                    ? "Permanente"
                    : (exp.Value <= DateTime.UtcNow
                        ? "VENCIDA el " + exp.Value.ToLocalTime().ToString("dd/MM/yyyy")
                        : "Hasta el " + exp.Value.ToLocalTime().ToString("dd/MM/yyyy")));
            // The placeholder replaces the key only after vigencia has been computed from the
            // original value.
            if (!licenciado)
                licenciaRaw = "(sin licencia registrada en este equipo)";
            XtraMessageBox.Show(
                $"IxriZo - Sistema Punto de Venta\n\nVersión:    {version}\nLicencia:   {licenciaRaw}\nVigencia:   {vigencia}",
                "Acerca de",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>Consultar el contrato de licencia sin salir del sistema.</summary>
        private void mnuContratoLicencia_Click(object sender, EventArgs e)
        {
            using (var frm = new IxriZo.Legal.FrmContratoLicencia())
                frm.ShowDialog(this);
        }

        private void mnuSalir_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, so leaving through this entry also shows the module
            // selector.
            Close();
        }

        private void MainVentasFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every FormClosing, whatever the close reason, and shows a new selector
            // window each time.
            ModuleSelect ventasform = new ModuleSelect();
            ventasform.Show();
        }

        private void MainVentasFrm_Load(object sender, EventArgs e)
        {
            // Si la caja ya estaba cerrada al abrir esta ventana, el título lo avisa desde el inicio.
            RefrescarEstadoCaja();
            // Cierre automático de caja por horario.
            CajaCierreAutomaticoService.Start(this, AbrirCorteZInteractivo);
            // Aviso del retiro programado de caja.
            CajaRetiroProgramadoService.Start(this);
            // Sugerencias de conteo cíclico de inventario.
            Inventario.ConteoCiclicoPosSugerenciaService.Start(this);
            // Recordatorios de cobranza.
            Cobranza.RecordatoriosCobranzaService.Start(this);
            // Seguimiento de recargas pendientes.
            Recargas.RecargaPendientesService.Start(this);
            // Oculta el menú de recargas si el sistema no las usa.
            MostrarMenuRecargasSiAplica();

            // Si está activo POS_PREGUNTA_IMPRESORAS_AL_INICIAR, muestra la selección de
            // impresoras tras cargar la ventana.
            BeginInvoke(new Action(PreguntarImpresorasSiAplica));
        }

        /// <summary>
        /// Posted with BeginInvoke from Load, so it runs after Load returns.
        /// </summary>
        private void PreguntarImpresorasSiAplica()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.ConfigService();
                var raw = cfg.Get("POS_PREGUNTA_IMPRESORAS_AL_INICIAR");
                // Only TRUE in any letter case or exactly 1 turns the prompt on. Example: "true"
                // shows it, while "yes", an empty value or null do not.
                bool activa = string.Equals(raw, "TRUE", StringComparison.OrdinalIgnoreCase) || raw == "1";
                if (!activa) return;
                using (var frm = new IxriZo.Configuracion.ConfigImpresorasFrm())
                    frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level, so startup continues without the
                // printer dialog.
                AppLogger.Debug($"[MainVentasFrm] PreguntarImpresoras: {ex.Message}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components holds the designer's container; it is null when the designer created
            // none, hence the check.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Always called, so the base form disposes its controls even when components is null.
            base.Dispose(disposing);
        }
    }
}
