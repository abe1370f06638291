/*
 * Shows delivery orders and acts on the one the user picks. Consultar reads the date range, the
 * status and driver combos and the two "only" checkboxes. It fetches a list of PedidoResumen from
 * PedidosService, keeps it in _datos, and binds a DataTable copy of it to the grid. Every button
 * or F5 action first calls Seleccionado, which maps the focused grid row back to its entry in
 * _datos by IdPedido, so a query must have run before any action can find an order. Most actions
 * that change an order call Consultar again afterwards, so the grid and _datos are rebuilt from
 * the database.
 */
using DevExpress.Data;
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Pedidos
{
    /// <summary>Monitor de pedidos a domicilio.</summary>
    public sealed partial class FrmPedidosDomicilio : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Result of the last Consultar, replaced as a whole on each query. Seleccionado searches
        /// it by IdPedido, so it must be the same list the grid table was built from.
        /// </summary>
        List<PedidoResumen> _datos = new();

        public FrmPedidosDomicilio()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it configures editors that are created there.
            ConfigurarUi();
        }

        void ConfigurarUi()
        {
            // The default range is the 30 days before today through today, for example day D-30 up
            // to day D. Both ends are taken from HorarioSistema with the time cut to midnight.
            var hoy = HorarioSistema.Ahora().Date;
            _dtDesde.EditValue = hoy.AddDays(-30);
            _dtHasta.EditValue = hoy;

            // Consultar reads EditValue with "as int?", so these value members must hold ints. An
            // empty combo gives null, and that is passed as "no filter".
            _cboEstatus.Properties.DisplayMember = "Nombre";
            _cboEstatus.Properties.ValueMember   = "Id";
            _cboRepartidor.Properties.DisplayMember = "Nombre";
            _cboRepartidor.Properties.ValueMember   = "IdUsuario";

            GridViewHelper.AplicarTodasMejoras(_vista);
        }

        /// <summary>
        /// Catalogs are loaded when the form loads, not in the constructor, so a schema failure can
        /// be reported in the status label once the form exists.
        /// </summary>
        void FrmPedidosDomicilio_Load(object sender, EventArgs e) => CargarCatalogos();

        void FrmPedidosDomicilio_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set in the designer, so F5 reaches this handler while any child
            // control has focus. Handled stops the key from going further.
            if (e.KeyCode == Keys.F5) { Consultar(); e.Handled = true; }
        }

        void BtnConsultar_Click(object sender, EventArgs e) => Consultar();
        void BtnImprimir_Click(object sender, EventArgs e) => ImprimirSeleccionado();
        void BtnCobrar_Click(object sender, EventArgs e) => CobrarSeleccionado();
        void BtnAnticipo_Click(object sender, EventArgs e) => AnticipoSeleccionado();
        void BtnAsignar_Click(object sender, EventArgs e) => AsignarSeleccionado();
        void BtnCambiarEstatus_Click(object sender, EventArgs e) => CambiarEstatusSeleccionado();
        void BtnDomicilio_Click(object sender, EventArgs e) => EditarDomicilioSeleccionado();
        void BtnQuitarRepartidor_Click(object sender, EventArgs e) => DesasignarSeleccionado();
        void BtnMovimientos_Click(object sender, EventArgs e) => VerMovimientosSeleccionado();

        void CargarCatalogos()
        {
            // If the delivery tables are not present, the reason goes in the status label and the
            // combos get no data source. Consultar can still be run and will report its own error.
            var sonda = PedidosService.SondearEsquema();
            if (!sonda.Disponible)
            {
                _lblEstado.Text = IxriZo.Helpers.SondaEsquema.Texto(sonda,
                    "Esta base todavía no tiene el módulo de reparto. Aplique migraciones desde " +
                    "Administración → Verificar y reparar tablas.");
                return;
            }

            _cboEstatus.Properties.DataSource    = PedidosService.ObtenerEstatus(soloActivos: false);
            _cboRepartidor.Properties.DataSource = PedidosService.ObtenerRepartidores();
        }

        void Consultar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The filters are passed exactly as entered. Null combo values mean all statuses
                // or all drivers, and the checkboxes narrow the result to unpaid or unassigned
                // orders.
                _datos = PedidosService.ObtenerPedidos(
                    _dtDesde.DateTime, _dtHasta.DateTime,
                    _cboEstatus.EditValue as int?,
                    _cboRepartidor.EditValue as int?,
                    _chkSinCobrar.Checked,
                    _chkSinRepartidor.Checked);

                // The grid columns come from the bound table, so hiding by field name has to
                // happen after this assignment, or ColumnByFieldName finds nothing.
                _grid.DataSource = ADataTable(_datos);
                _vista.BestFitColumns();
                OcultarColumnasTecnicas();
                // Applied again after every rebind, on top of the call in ConfigurarUi.
                GridViewHelper.AplicarTodasMejoras(_vista);
                // An empty result says so in the label rather than leaving the grid blank without
                // explanation.
                _lblEstado.Text = _datos.Count == 0
                    ? "No hay pedidos con esos filtros."
                    : $"{_datos.Count} pedido(s).";
            }
            catch (Exception ex)
            {
                // The error is logged and shown. The cursor is restored in finally on both paths.
                ErroresUi.Registrar("FrmPedidosDomicilio.Consultar", ex);
                XtraMessageBox.Show("No se pudo consultar: " + ex.Message, "Pedidos",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        void OcultarColumnasTecnicas()
        {
            // The id columns stay in the table and are only hidden. Seleccionado still reads
            // IdPedido through GetRowCellValue from the invisible column.
            foreach (string campo in new[] { "IdPedido", "IdCliente", "IdEstatus", "IdRepartidor", "EstatusEsFinal" })
            {
                var col = _vista.Columns.ColumnByFieldName(campo);
                if (col != null) col.Visible = false;
            }
        }

        /// <summary>
        /// Rows.Add takes values by position, so the order of the values in the loop must match the
        /// order of the columns added here. Missing ids and missing promised dates become DBNull so
        /// the int and DateTime columns accept them. "Pagado" shows the Vendida flag.
        /// </summary>
        static System.Data.DataTable ADataTable(List<PedidoResumen> datos)
        {
            var tabla = new System.Data.DataTable();
            tabla.Columns.Add("IdPedido", typeof(int));
            tabla.Columns.Add("Folio", typeof(string));
            tabla.Columns.Add("Fecha", typeof(DateTime));
            tabla.Columns.Add("IdCliente", typeof(int));
            tabla.Columns.Add("Cliente", typeof(string));
            tabla.Columns.Add("Total", typeof(decimal));
            tabla.Columns.Add("Pagado", typeof(bool));
            tabla.Columns.Add("Al llegar", typeof(string));
            tabla.Columns.Add("IdEstatus", typeof(int));
            tabla.Columns.Add("Estatus", typeof(string));
            tabla.Columns.Add("EstatusEsFinal", typeof(bool));
            tabla.Columns.Add("IdRepartidor", typeof(int));
            tabla.Columns.Add("Repartidor", typeof(string));
            tabla.Columns.Add("Se entrega", typeof(DateTime));
            tabla.Columns.Add("Recibe", typeof(string));
            tabla.Columns.Add("Teléfono", typeof(string));
            tabla.Columns.Add("Dirección", typeof(string));

            foreach (var p in datos)
            {
                // "Al llegar" is derived per row: a final status gives an empty string, a sold
                // order gives "Solo entregar", and anything else gives "Cobrar y entregar". For
                // example, Vendida=false with a non-final status shows "Cobrar y entregar".
                tabla.Rows.Add(
                    p.IdPedido,
                    p.Folio,
                    p.Fecha,
                    p.IdCliente.HasValue ? (object)p.IdCliente.Value : DBNull.Value,
                    p.Cliente,
                    p.Total,
                    p.Vendida,
                    // Lo que queda ligado al pedido y manda al momento de entregar.
                    p.EstatusEsFinal ? "" : (p.Vendida ? "Solo entregar" : "Cobrar y entregar"),
                    p.IdEstatus,
                    p.Estatus,
                    p.EstatusEsFinal,
                    p.IdRepartidor.HasValue ? (object)p.IdRepartidor.Value : DBNull.Value,
                    p.Repartidor,
                    p.FechaPrometida.HasValue ? (object)p.FechaPrometida.Value : DBNull.Value,
                    p.EntregaContacto,
                    p.EntregaTelefono,
                    p.EntregaDireccion);
            }
            return tabla;
        }

        /// <summary>Lo que está seleccionado en la lista, o null (y avisa que elija uno).</summary>
        PedidoResumen Seleccionado()
        {
            // Negative handles are not data rows, for instance the auto-filter row enabled in the
            // designer. In that case the user is told to pick one.
            var fila = _vista.FocusedRowHandle;
            if (fila < 0) { Avisar("Elija un pedido en la lista."); return null; }

            object idObj = _vista.GetRowCellValue(fila, "IdPedido");
            // A row without an id returns null silently, without the warning.
            if (idObj == null || idObj == DBNull.Value) return null;

            // Returns null if the id is no longer in _datos. Every caller treats null as "do
            // nothing".
            int idPedido = Convert.ToInt32(idObj);
            // La identidad manda: no se busca por folio.
            return _datos.Find(p => p.IdPedido == idPedido);
        }

        void VerMovimientosSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            try
            {
                // The dialog is disposed when the block ends, including when ShowDialog throws.
                using var frm = new FrmMovimientosDelPedido(pedido.IdPedido, pedido.Folio);
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.VerMovimientos", ex);
                Avisar("No se pudieron abrir los movimientos: " + ex.Message);
            }
        }

        void AnticipoSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            // Un pedido ya vendido en su totalidad: el saldo es ≤ 0 y no se le puede recibir
            // nada sin cobrarlo dos veces. Pero si lo vendido fue MENOS que el anticipado —se
            // vendió parte y se dejó el resto— hay que poder RETIRAR ese sobrante y devolverlo,
            // que es justamente lo que esta captura permite. Solo se bloquea cuando ya no hay
            // ni un peso que mover.
            if (pedido.Vendida)
            {
                // For a sold order, an advance is still allowed only if some active advance line
                // has a positive available balance to withdraw. Otherwise the method stops here
                // before the cash-box check.
                var lineas = IxriZo.Ventas.AnticipoPedidoService.Anticipos(pedido.IdPedido);
                bool hayQueRevisar = lineas.Any(a => a.Activo && a.Disponible > 0m);

                if (!hayQueRevisar)
                {
                    Avisar("El pedido " + pedido.Folio + " ya está pagado: no hay nada que anticipar " +
                           "ni sobrante de anticipo que devolver.");
                    return;
                }
            }

            // Recibir dinero en mano exige caja abierta.
            if (!IxriZo.Cajas.CajaService.RequiereCajaAbierta(this)) return;

            try
            {
                // A missing client is passed as 0. Vendida tells the dialog whether the order is
                // already sold.
                using var frm = new IxriZo.Ventas.FrmAnticipoPedido(
                    pedido.IdPedido,
                    pedido.IdCliente ?? 0,
                    pedido.Total,
                    pedido.Vendida);
                // The grid is refreshed after the dialog closes, whatever its result.
                frm.ShowDialog(this);

                // Refrescar: el anticipo cambia cuánto falta y al repartidor le interesa verlo.
                Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.Anticipo", ex);
                Avisar("No se pudo abrir la captura del anticipo: " + ex.Message);
            }
        }

        /// <summary>
        /// Abre el punto de venta con el pedido ya cargado para cobrarlo.
        /// </summary>
        void CobrarSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            // Un pedido ya vendido YA está cobrado. «Cobrar pedido» no es para eso, y dejarlo pasar
            // abriría el punto de venta para cobrarlo OTRA VEZ: le duplicaría al cliente la venta y
            // descontaría la mercancía dos veces.
            if (pedido.Vendida)
            {
                Avisar("El pedido " + pedido.Folio + " YA ESTÁ PAGADO.\n\n" +
                       (pedido.EstatusEsFinal
                           ? "Y ya está entregado: no hay nada pendiente."
                           : "Falta ENTREGARLO. Asígnelo a un repartidor si aún no lo tiene; al llegar " +
                             "solo confirma la entrega, no vuelve a cobrar.") +
                       "\n\nVolver a cobrarlo le cobraría dos veces la misma mercancía al cliente.");
                return;
            }

            // Both guards run before anything opens: the point-of-sale permission first, then an
            // open cash box.
            if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_NUEVA", "Punto de venta")) return;
            if (!IxriZo.Cajas.CajaService.RequiereCajaAbierta(this)) return;

            try
            {
                // The sale form is given the order id before it is shown. The list is re-queried
                // afterwards so a completed sale shows as paid.
                using var frm = new VentasFrm();
                frm.CargarPedidoParaCobro(pedido.IdPedido);
                frm.ShowDialog(this);
                Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.Cobrar", ex);
                Avisar("No se pudo abrir el punto de venta: " + ex.Message);
            }
        }

        void ImprimirSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            try
            {
                // Prints through the quotation service with the order origin, showing a preview
                // first.
                var svc = new IxriZo.Impresion.CotizacionPrintService(
                    IxriZo.Impresion.OrigenImpresionDocumento.Pedido);
                svc.ImprimirCotizacion(pedido.IdPedido, mostrarPreview: true);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.Imprimir", ex);
                Avisar("No se pudo imprimir el pedido: " + ex.Message);
            }
        }

        void AsignarSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            // The permission check comes before the closed-status check, so a user without
            // permission never sees the status message.
            if (!RoleGuard.RequirePermission(this, "FUNC_PEDIDO_ADMINISTRAR")) return;
            if (pedido.EstatusEsFinal)
            {
                Avisar($"El pedido {pedido.Folio} ya está cerrado ({pedido.Estatus}): no se puede reasignar.");
                return;
            }

            try
            {
                // Lo que el vendedor ya capturó en sus datos de entrega se ofrece como punto de
                // partida. Si no hay dirección, se toma la del cliente.
                var domicilio = new PedidosService.DomicilioEntrega(
                    pedido.EntregaContacto, pedido.EntregaTelefono,
                    pedido.EntregaDireccion, string.Empty);

                // The client's stored address replaces the delivery data only when the delivery
                // address is empty and the order has a client.
                if (domicilio.Direccion.Length == 0 && pedido.IdCliente is int idCliente)
                    domicilio = PedidosService.ObtenerDomicilioCliente(idCliente);

                using var frm = new FrmAsignarRepartidor(
                    pedido.Folio,
                    pedido.IdCliente ?? 0,
                    domicilio,
                    pedido.IdRepartidor ?? 0);

                // Cancelling the dialog saves nothing, neither the address nor the driver.
                if (frm.ShowDialog(this) != DialogResult.OK) return;

                // Dirección, contacto, teléfono, referencia y fecha en una sola actualización.
                PedidosService.ActualizarEntrega(pedido.IdPedido,
                    frm.Contacto, frm.Telefono, frm.Direccion, frm.Referencia, frm.FechaPrometida);

                // A driver id of 0 means none was chosen, so the existing assignment is left as it
                // is. Here Asignar runs even when the chosen driver is the current one.
                if (frm.IdRepartidor > 0)
                    PedidosService.Asignar(pedido.IdPedido, frm.IdRepartidor,
                        Program.UsuarioActual?.IdUsuario);

                Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.Asignar", ex);
                Avisar("No se pudo asignar: " + ex.Message);
            }
        }

        void DesasignarSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            if (!RoleGuard.RequirePermission(this, "FUNC_PEDIDO_ADMINISTRAR")) return;
            // Without a driver there is nothing to remove, so the confirmation is skipped.
            if (pedido.IdRepartidor == null)
            {
                Avisar("El pedido " + pedido.Folio + " no tiene repartidor asignado.");
                return;
            }

            // Only an explicit Yes continues. Closing the box counts as No.
            var confirmacion = XtraMessageBox.Show(
                this,
                $"¿Quitarle el pedido {pedido.Folio} a {pedido.Repartidor}?\n\n" +
                "El pedido vuelve a quedar pendiente de asignar.",
                "Pedidos",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirmacion != DialogResult.Yes) return;

            try
            {
                // The current user id is passed, or null when there is no current user.
                PedidosService.Desasignar(pedido.IdPedido, Program.UsuarioActual?.IdUsuario);
                Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.Desasignar", ex);
                Avisar("No se pudo quitar: " + ex.Message);
            }
        }

        void CambiarEstatusSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            if (!RoleGuard.RequirePermission(this, "FUNC_PEDIDO_ADMINISTRAR")) return;

            try
            {
                // The dialog gets the current status. The new status, reason and note come back
                // from it only on OK.
                using var frm = new FrmCambiarEstatusPedido(pedido.Folio, pedido.IdEstatus);
                if (frm.ShowDialog(this) != DialogResult.OK) return;

                PedidosService.CambiarEstatus(
                    pedido.IdPedido,
                    frm.IdEstatus,
                    frm.IdMotivo,
                    frm.Nota,
                    Program.UsuarioActual?.IdUsuario);

                // Runs before the refresh, using the order as it was loaded, so its id and folio
                // are still at hand.
                AvisarDevolucionPendiente(pedido);
                Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.CambiarEstatus", ex);
                Avisar(ex.Message);
            }
        }

        /// <summary>
        /// Tras cambiar el estatus de un pedido que SÍ descontó mercancía, avisa y ofrece abrir la
        /// devolución llevando el ticket ya cargado. Si no hay nada por devolver, no molesta.
        /// </summary>
        void AvisarDevolucionPendiente(PedidoResumen p)
        {
            try
            {
                // When nothing left inventory for this order, Aplica is false and the method
                // returns without any message.
                var dev = PedidosService.CalcularDevolucionPendiente(p.IdPedido);
                if (!dev.Aplica) return; // nada salió: no hay nada que devolver

                // El ticket aporta el folio y pre-llena la devolución. Sin él, el operador tendría
                // que saber de memoria qué venta cobró y qué productos se le cobraron.
                string folioTicket = FolioDeLaVenta(dev.IdVenta);
                // The ticket line is added only when a folio was found. A missing ticket leaves
                // the message without it.
                var referencia = folioTicket.Length > 0 ? "\n\nTicket a devolver: " + folioTicket : string.Empty;

                var resp = XtraMessageBox.Show(this,
                    $"Pedido {p.Folio}\n\n{dev.Motivo}{referencia}\n\n" +
                    "¿Abrir la devolución ahora?",
                    "Devolución pendiente",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                // Declining leaves a reminder with the amount in N2 format, for example 1234.5
                // becomes 1,234.50 with the current culture's separators.
                if (resp != DialogResult.Yes)
                {
                    Avisar(
                        $"Pedido {p.Folio}: quedan ${dev.Importe:N2} POR DEVOLVER.\n\n" +
                        "Se hace desde Movimientos de inventario → Devolución" +
                        (folioTicket.Length > 0 ? ", con el ticket " + folioTicket + "." : "."));
                    return;
                }

                // With a sale id the form opens with that ticket loaded. Otherwise it only starts
                // in return mode.
                FrmMovimientoInventario.Mostrar(this, frm =>
                {
                    if (dev.IdVenta is int idTicket)
                        frm.CargarTicketParaDevolucion(idTicket, folioTicket);
                    else
                        frm.IniciarEnDevolucion();
                });

                // The list is refreshed after the inventory form is opened.
                Consultar();
            }
            catch (Exception ex)
            {
                // Failures are only logged. The status change before this call has already been
                // saved, so the user gets no error here.
                ErroresUi.Registrar("FrmPedidosDomicilio.AvisarDevolucionPendiente", ex);
            }
        }

        /// <summary>Folio del ticket (Ventas.Folio) a partir de su Id; vacío si no hay.</summary>
        static string FolioDeLaVenta(int? idVenta)
        {
            // A null or non-positive id returns empty without opening a connection.
            if (idVenta == null || idVenta.Value <= 0) return string.Empty;
            try
            {
                // Parameterized lookup. ISNULL turns a null Folio into '', a missing row makes
                // ExecuteScalar return null, which becomes '', and any exception also gives ''.
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(FolioDeLaVenta));
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT ISNULL(Folio,'') FROM dbo.Ventas WHERE IdVenta = @id", cn);
                cmd.Parameters.AddWithValue("@id", idVenta.Value);
                return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        void EditarDomicilioSeleccionado()
        {
            var pedido = Seleccionado();
            if (pedido == null) return;

            if (!RoleGuard.RequirePermission(this, "FUNC_PEDIDO_ADMINISTRAR")) return;

            try
            {
                var domicilio = new PedidosService.DomicilioEntrega(
                    pedido.EntregaContacto, pedido.EntregaTelefono,
                    pedido.EntregaDireccion, string.Empty);

                // Uses the same dialog as assigning, but the client address is never used as a
                // fallback here.
                using var frm = new FrmAsignarRepartidor(pedido.Folio, pedido.IdCliente ?? 0, domicilio, pedido.IdRepartidor ?? 0);
                if (frm.ShowDialog(this) != DialogResult.OK) return;

                PedidosService.ActualizarEntrega(
                    pedido.IdPedido, frm.Contacto, frm.Telefono, frm.Direccion,
                    frm.Referencia, frm.FechaPrometida);

                // Y el repartidor, si lo cambiaron.
                if (frm.IdRepartidor > 0 && frm.IdRepartidor != (pedido.IdRepartidor ?? 0))
                    PedidosService.Asignar(
                        pedido.IdPedido, frm.IdRepartidor,
                        Program.UsuarioActual?.IdUsuario);

                // The list is refreshed after the address is saved, and after any driver change.
                Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmPedidosDomicilio.EditarDomicilio", ex);
                Avisar("No se pudo guardar el domicilio: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared information box for warnings and caught errors in the actions, always with this
        /// form as owner.
        /// </summary>
        void Avisar(string texto) =>
            XtraMessageBox.Show(this, texto, "Pedidos a domicilio", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
