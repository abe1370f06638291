/*
 * Windows form where the cashier manages Portal Web documents. It lists them through
 * PortalWebService and shows the focused document's items and status history. From it the user can
 * change a document's status, mark a recent quotation or sale as a web order, or run the service's
 * import of pending web orders. Load checks that the module is enabled, fills both status lookups
 * from the catalog, and then queries the list on a worker thread; Shown closes the window when the
 * module is off. Focusing a row fills the panels and stores the document in _sel, which the status
 * update reads. Each action that writes through the service reloads the list afterwards.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.PortalWeb
{
    /// <summary>
    /// Portal Web — cajero: administración de pedidos web.
    ///
    /// Lista todos los documentos de Portal Web (cotizaciones, pedidos, notas y facturas) y permite
    /// ver su detalle, su línea de tiempo y actualizar su estatus (el "tracker").
    ///
    /// La lista de pedidos se consulta en un Task.Run para no congelar la ventana.
    /// Si el módulo no está habilitado, la ventana lo dice con claridad al abrir y se cierra.
    /// </summary>
    public class FrmPortalWeb : XtraForm
    {
        private const string Titulo = "Portal Web";
        /// <summary>
        /// Restores the refresh button's caption once a query has finished and replaced the
        /// "Consultando…" text.
        /// </summary>
        private const string TextoActualizar = "Actualizar";

        /// <summary>
        /// Set only by Load. Shown reads it to warn and close the window, and the filter handler
        /// reads it to avoid querying.
        /// </summary>
        private bool _moduloApagado;
        /// <summary>
        /// True only while CargarFiltroEstatus assigns the filter's data source and initial value.
        /// It stops lueFiltro_EditValueChanged from starting a query that Load already runs itself.
        /// </summary>
        private bool _cargandoFiltros;
        private string _avisoCatalogo = string.Empty;   // se anexa al conteo del estado cuando no se leyó el catálogo de estatus
        /// <summary>
        /// Grows by one on every list query. Each query keeps its own copy, and only the query
        /// whose copy still matches may touch the grid, the summary or the busy state.
        /// </summary>
        private int _turnoConsulta;

        // Documento seleccionado: (Tipo, IdDoc).
        private (char Tipo, int Id)? _sel;

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi works on the controls it
        /// creates.
        /// </summary>
        public FrmPortalWeb()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnActualizarEstatus);

            // Totales con formato de moneda.
            Dinero(colPedTotal);
            // The same currency format is used for the popup's Total column in MarcarPedidoWeb.
            Dinero(colDetPrecio);
            Dinero(colDetDescuento);
            Dinero(colDetTotal);

            // El documento seleccionado se recarga cuando la grilla reinicia la fila foco.
            GridViewHelper.ReforzarSeleccion(gvPedidos, CargarSeleccion);
        }

        /// <summary>
        /// Turns a column into a money display: 1234.5 shows as "$1,234.50".
        /// </summary>
        private static void Dinero(DevExpress.XtraGrid.Columns.GridColumn c)
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = "$#,##0.00";
        }

        /// <summary>
        /// Runs before Shown. When the module is off it only disables the bar and the split area
        /// and sets the summary, leaving the warning and the close to Shown.
        /// </summary>
        private async void FrmPortalWeb_Load(object sender, EventArgs e)
        {
            if (!PortalWebService.ModuloHabilitado())
            {
                _moduloApagado = true;
                flpBarra.Enabled = false;
                split.Enabled = false;
                lblResumen.Text = "El módulo Portal Web no está habilitado en esta caja.";
                return;
            }

            // Si falla la lectura del catálogo se guarda el aviso y se sigue con la lista de pedidos.
            try
            {
                // A catalog failure is caught here, so the list is still queried. Without the
                // catalog the filter stays empty and the status lookup has no rows.
                CargarFiltroEstatus();
            }
            catch (Exception ex)
            {
                string folio = Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmPortalWeb)}.Load", "No se pudo cargar el catálogo de estatus del portal web.", ex);
                // Replaces any earlier warning with one that carries the error folio returned by
                // ErroresUi.Mostrar, so the reference stays on screen after every reload.
                _avisoCatalogo = $" No se pudo leer el catálogo de estatus (folio {folio}): no se puede filtrar por estatus ni avanzarlo.";
            }
            await CargarPedidosAsync();
        }

        // Con el módulo apagado se avisa y se cierra la ventana.
        private void FrmPortalWeb_Shown(object sender, EventArgs e)
        {
            // Shown fires after Load has finished its synchronous module check, so the flag is
            // already set by the time it is read here.
            if (!_moduloApagado)
                return;

            XtraMessageBox.Show(
                this,
                "El módulo Portal Web no está habilitado.\n\n" +
                "Para usarlo, active la casilla «Habilitar módulo Portal Web» en " +
                "Configuración del Sistema → Instalación → Módulos.",
                Titulo,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            Close();
        }

        private async void lueFiltro_EditValueChanged(object sender, EventArgs e)
        {
            // Changes made while the lookup is being filled, or after the module was found off, do
            // not query.
            if (_cargandoFiltros || _moduloApagado)
                return;
            await CargarPedidosAsync();
        }

        private async void btnActualizar_Click(object sender, EventArgs e)
        {
            await CargarPedidosAsync();
        }

        private async void btnMarcar_Click(object sender, EventArgs e)
        {
            await MarcarPedidoWeb();
        }

        private async void btnImportar_Click(object sender, EventArgs e)
        {
            await ImportarBandeja();
        }

        private async void btnActualizarEstatus_Click(object sender, EventArgs e)
        {
            await ActualizarEstatus();
        }

        private void gvPedidos_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Any change of focused row rebuilds the detail, history and status panel from the new
            // row.
            CargarSeleccion();
        }

        // ---------- Catálogos ----------

        /// <summary>
        /// Carga el LookUpEdit del filtro (con fila «(Todos)») y el del combo «Nuevo estatus»
        /// (catálogo real, sin fila de relleno) desde el catálogo de PortalWeb.
        /// </summary>
        private void CargarFiltroEstatus()
        {
            // The same catalog feeds both lookups, so the filter ids and the new-status ids match.
            var catalogo = PortalWebService.ObtenerCatalogo();

            // Filtro: la fila especial -1 hace de "(Todos)".
            var fuenteFiltro = new DataTable();
            fuenteFiltro.Columns.Add("Id", typeof(int));
            fuenteFiltro.Columns.Add("Nombre", typeof(string));
            // The -1 row has no match in the catalog. CargarPedidosAsync treats any value that is
            // not positive as no filter.
            fuenteFiltro.Rows.Add(-1, "(Todos)");
            foreach (var est in catalogo)
                fuenteFiltro.Rows.Add(est.Id, est.Nombre);

            _cargandoFiltros = true;
            try
            {
                lueFiltro.Properties.DataSource = fuenteFiltro;
                lueFiltro.EditValue = -1;
            }
            finally
            {
                _cargandoFiltros = false;
            }

            // Combo del avance: solo estatus reales, sin fila vacía.
            var fuenteAvance = new DataTable();
            fuenteAvance.Columns.Add("Id", typeof(int));
            fuenteAvance.Columns.Add("Nombre", typeof(string));
            foreach (var est in catalogo)
                fuenteAvance.Rows.Add(est.Id, est.Nombre);
            // Needs no guard, because this lookup has no EditValueChanged handler.
            lueNuevoEstatus.Properties.DataSource = fuenteAvance;

            // Catálogo vacío: no se puede filtrar ni avanzar el estatus; el aviso se anexa al resumen.
            _avisoCatalogo = catalogo.Count == 0
                ? " No se pudo leer el catálogo de estatus: no se puede filtrar por estatus ni avanzarlo (revise la conexión y vuelva a abrir la ventana)."
                : string.Empty;
        }

        /// <summary>
        /// Recarga la lista: TODOS los documentos de Portal Web, con el filtro de estatus tal como
        /// esté elegido (-1 = Todos). Gana el último turno: descarta las respuestas viejas.
        /// Nunca lanza hacia el dispatcher: todo error se muestra y el estado queda recuperado.
        /// </summary>
        private async Task CargarPedidosAsync()
        {
            // Example: a second query starts while the first is still running, so the counter goes
            // from 1 to 2. When query 1 returns, its turn of 1 no longer matches and its result is
            // dropped.
            int turno = ++_turnoConsulta;

            object valor = lueFiltro.EditValue;
            // The value -1, an empty value or any non-integer gives null, which queries every
            // status; a value of 4 filters by status 4.
            int? filtro = (valor is int id && id > 0) ? id : null;

            // Busy state. Only the finally block of the latest turn undoes it.
            btnActualizar.Enabled = false;
            btnActualizar.Text = "Consultando…";
            lblResumen.Text = "Consultando los pedidos web…";
            UseWaitCursor = true;

            try
            {
                // Only the service call runs on the pool thread. The await resumes on the UI
                // thread, so the controls below are touched from the right thread.
                DataTable pedidos = await System.Threading.Tasks.Task.Run(() => PortalWebService.ObtenerPedidos(filtro));
                // The window may have closed, or a newer query may have started, while this one
                // was waiting; in either case its result is discarded.
                if (IsDisposed || turno != _turnoConsulta)
                    return;

                // Una tabla sin columnas se considera error.
                if (pedidos.Columns.Count == 0)
                {
                    // Clearing the grid and then calling CargarSeleccion empties the panels and
                    // resets _sel, so a stale document cannot be updated.
                    gcPedidos.DataSource = null;
                    CargarSeleccion();
                    lblResumen.Text = "No se pudieron consultar los pedidos web. Revise la conexión con el servidor y presione Actualizar.";
                    return;
                }

                gcPedidos.DataSource = pedidos;
                // When there are rows, the panels are reloaded through the focus change on row 0.
                // With no rows, no focus change happens, so the panels are cleared directly.
                if (gvPedidos.RowCount > 0)
                    gvPedidos.FocusedRowHandle = 0;
                else
                    CargarSeleccion();

                // Example: 5 rows give "5 pedido(s) web." followed by any catalog warning. With no
                // rows, the message depends on whether a status filter was applied.
                lblResumen.Text = (pedidos.Rows.Count == 0
                    ? (filtro.HasValue ? "No hay pedidos web con el estatus elegido." : "No hay pedidos web registrados.")
                    : $"{pedidos.Rows.Count} pedido(s) web.") + _avisoCatalogo;
            }
            catch (Exception ex)
            {
                // A stale or closed query also stays silent on error, so it cannot overwrite the
                // newer query's display.
                if (IsDisposed || turno != _turnoConsulta)
                    return;
                // Un evento nunca debe lanzar al dispatcher: muestro el error y dejo el estado recuperado.
                gcPedidos.DataSource = null;
                CargarSeleccion();
                string folio = Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmPortalWeb)}.CargarPedidos", "No se pudieron consultar los pedidos web.", ex);
                lblResumen.Text = $"No se pudo consultar (folio {folio}). Presione Actualizar para volver a intentarlo.";
            }
            finally
            {
                // Solo el último turno suelta el cursor de espera y restaura el botón.
                if (!IsDisposed && turno == _turnoConsulta)
                {
                    // Example: if query 1 finishes while query 2 is still running, the button
                    // stays disabled until query 2 ends.
                    UseWaitCursor = false;
                    btnActualizar.Text = TextoActualizar;
                    btnActualizar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Con la fila enfocada: detalle + historial del documento.
        /// </summary>
        private void CargarSeleccion()
        {
            // The panels are reset first, so any early return leaves no selection and empty grids.
            _sel = null;
            gcDetalle.DataSource = null;
            gcHist.DataSource = null;
            lblInfo.Text = "Elija un pedido de la lista.";

            // A negative handle, such as a group row or no row at all, counts as no selection.
            DataRow fila = gvPedidos.FocusedRowHandle >= 0 ? gvPedidos.GetFocusedDataRow() : null;
            if (fila == null)
                return;

            string tipo = Texto(fila, "TipoDoc");
            object idVal = fila["IdDoc"];
            if (string.IsNullOrEmpty(tipo) || idVal == null || idVal == DBNull.Value)
                return;

            // Only the first character of TipoDoc is kept, and it is passed to the service
            // together with IdDoc.
            char tipoDoc = tipo[0];
            int idDoc = Convert.ToInt32(idVal);
            _sel = (tipoDoc, idDoc);

            // Both reads run synchronously on the UI thread. As in the list query, a table with no
            // columns marks a failed read, and that is reported in the info text.
            DataTable detalle = PortalWebService.ObtenerDetalle(tipoDoc, idDoc);
            DataTable historial = PortalWebService.ObtenerHistorial(tipoDoc, idDoc);
            gcDetalle.DataSource = detalle;
            gcHist.DataSource = historial;

            string info =
                $"{Texto(fila, "TipoNombre")}  {Texto(fila, "Folio")}    Cliente: {Texto(fila, "Cliente")}\r\n" +
                $"Entrega: {Texto(fila, "EntregaContacto")}  Tel: {Texto(fila, "EntregaTelefono")}\r\n" +
                $"Domicilio: {Texto(fila, "EntregaDireccion")}";
            if (detalle.Columns.Count == 0 || historial.Columns.Count == 0)
                info += "\r\nNo se pudieron leer los artículos o la línea de tiempo de este pedido.";
            lblInfo.Text = info;

            // Panel de avance: precarga con el estatus y la guía actuales.
            object estatus = fila["EstatusWeb"];
            // The status lookup is updated only when the row has a status. Tracking number and
            // carrier are always replaced, and the note is always cleared.
            if (estatus != null && estatus != DBNull.Value)
                lueNuevoEstatus.EditValue = Convert.ToInt32(estatus);
            txtGuia.Text = Texto(fila, "GuiaEnvio");
            txtPaqueteria.Text = Texto(fila, "Paqueteria");
            txtNota.Text = "";
        }

        /// <summary>
        /// Returns "" both when the column is missing and when the value is null. A DBNull value
        /// also gives "", because DBNull.ToString() returns an empty string.
        /// </summary>
        private static string Texto(DataRow fila, string campo)
        {
            if (!fila.Table.Columns.Contains(campo))
                return "";
            return fila[campo]?.ToString() ?? "";
        }

        // ---------- Guardar avance ----------

        private async Task ActualizarEstatus()
        {
            // This pattern matches only when _sel holds a value, and it unpacks the type and id in
            // the same step.
            if (_sel is not ({ } tipo, { } idDoc))
            {
                XtraMessageBox.Show(this, "Seleccione un pedido.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rejects an empty lookup and any id that is not positive.
            if (lueNuevoEstatus.EditValue is not int nuevo || nuevo <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione el nuevo estatus.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Estatus de origen y folio, antes del cambio, para el aviso de confirmación.
            DataRow filaActual = gvPedidos.GetFocusedDataRow();
            // Read before the reload, because CargarPedidosAsync replaces the rows and moves focus
            // to the first one.
            string previo = filaActual != null ? Texto(filaActual, "Estatus").Trim() : "";
            // Falls back to the id when the lookup has no display text, so status 3 shows as "#3".
            string actual = string.IsNullOrWhiteSpace(lueNuevoEstatus.Text) ? $"#{nuevo}" : lueNuevoEstatus.Text.Trim();
            string folio = filaActual != null ? Texto(filaActual, "Folio").Trim() : "";

            try
            {
                // A missing current user is sent as user 0. Blank note, tracking and carrier
                // fields are sent as null, and filled ones are trimmed.
                PortalWebService.CambiarEstatus(tipo, idDoc, nuevo, Program.UsuarioActual?.IdUsuario ?? 0, string.IsNullOrWhiteSpace(txtNota.Text) ? null : txtNota.Text.Trim(), string.IsNullOrWhiteSpace(txtGuia.Text) ? null : txtGuia.Text.Trim(), string.IsNullOrWhiteSpace(txtPaqueteria.Text) ? null : txtPaqueteria.Text.Trim());
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmPortalWeb)}.ActualizarEstatus", "No se pudo actualizar el estatus del pedido.", ex);
                // On failure nothing is reloaded or cleared, so the user's input stays in place
                // for another try.
                return;
            }

            // After the reload, focusing a row may refill the status controls.
            // LimpiarControlesAvance runs afterwards, so those controls end up empty anyway.
            await CargarPedidosAsync();
            // The window may have closed during the await.
            if (IsDisposed)
                return;
            LimpiarControlesAvance();
            NotificarCambioEstatus(folio, previo, actual);
        }

        /// <summary>
        /// Aviso en esquina con el folio y el cambio de estatus.
        /// </summary>
        private void NotificarCambioEstatus(string folio, string previo, string actual)
        {
            // Example: folio "F-10", previous "Recibido" and new "Enviado" give "F-10:  Recibido →
            // Enviado". Without a previous status only the new one is shown, and without a folio
            // the prefix is dropped.
            string cambio = string.IsNullOrEmpty(previo) ? actual : $"{previo} → {actual}";
            string mensaje = string.IsNullOrEmpty(folio) ? cambio : $"{folio}:  {cambio}";
            // A failure showing the alert is ignored, because the status change has already been
            // saved.
            try { alertControl.Show(this, new DevExpress.XtraBars.Alerter.AlertInfo("Estatus actualizado", mensaje)); } catch { }
        }

        private void LimpiarControlesAvance()
        {
            lueNuevoEstatus.EditValue = null;
            txtGuia.Text = "";
            txtPaqueteria.Text = "";
            txtNota.Text = "";
        }

        // ---------- Bandeja Portal → POS ----------

        private async Task ImportarBandeja()
        {
            PortalWebService.ImportResult res;
            try
            {
                // Runs synchronously on the UI thread. If it throws, nothing is reloaded.
                res = PortalWebService.ImportarPedidosWebPendientes();
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmPortalWeb)}.ImportarBandeja", "No se pudo importar la bandeja de pedidos web.", ex);
                return;
            }

            // Reloads before the summary, so the imported documents are already listed when the
            // message box appears.
            await CargarPedidosAsync();
            if (IsDisposed)
                return;

            // Trim drops the trailing blank lines when Detalle is empty. The icon turns to a
            // warning when at least one error was counted.
            XtraMessageBox.Show(
                this,
                $"Pedidos importados: {res.Importados}\nErrores: {res.Errores}\n\n{res.Detalle}".Trim(),
                "Importar bandeja web",
                MessageBoxButtons.OK,
                res.Errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        // ---------- Marcar pedido web ----------

        private async Task MarcarPedidoWeb()
        {
            // Runs on the UI thread. The popup is built only when the query succeeded and returned
            // at least one row.
            DataTable candidatos = PortalWebService.ObtenerCandidatos(100);
            // Una tabla sin columnas indica que falló la consulta; sin filas, que no hay candidatos.
            if (candidatos.Columns.Count == 0)
            {
                XtraMessageBox.Show(
                    this,
                    "No se pudieron consultar las cotizaciones y ventas recientes. Revise la conexión con el servidor y vuelva a intentarlo.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            if (candidatos.Rows.Count == 0)
            {
                XtraMessageBox.Show(
                    this,
                    "No hay cotizaciones ni ventas recientes para marcar como web.",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Ventana para elegir el documento de la lista.
            XtraForm popup = new XtraForm
            {
                Text = "Marcar pedido web — elija el documento",
                Width = 720,
                Height = 520,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };

            // Every exit path, including the early returns below, passes through the finally block
            // that disposes the popup, which ShowDialog does not do by itself.
            try
            {
                var lblNumero = new LabelControl { Text = "N.º pedido web (opcional):", Dock = DockStyle.Top, Height = 20, Padding = new Padding(6, 4, 0, 0) };
                var txtNumero = new TextEdit { Dock = DockStyle.Top };

                // Columns are generated from the candidates table. ForceInitialize creates them
                // right away so they can be hidden and formatted before the popup is shown.
                var gc = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill };
                var gv = new DevExpress.XtraGrid.Views.Grid.GridView();
                gc.MainView = gv;
                gv.GridControl = gc;
                gv.OptionsBehavior.Editable = false;
                gv.OptionsView.ShowGroupPanel = false;
                gc.DataSource = candidatos;
                gc.ForceInitialize();
                // TipoDoc and IdDoc are only hidden, not removed, so GetFocusedRowCellValue can
                // still read them after the dialog closes.
                if (gv.Columns["TipoDoc"] != null)
                    gv.Columns["TipoDoc"].Visible = false;
                if (gv.Columns["IdDoc"] != null)
                    gv.Columns["IdDoc"].Visible = false;
                var colTotal = gv.Columns["Total"];
                if (colTotal != null)
                    Dinero(colTotal);

                // The button's DialogResult closes the modal dialog with OK without needing a
                // click handler.
                var btnSel = new SimpleButton { Text = "Marcar como pedido web (Recibido)", Dock = DockStyle.Bottom, Height = 34, DialogResult = DialogResult.OK };

                // WinForms docks controls in reverse order of addition. The button is placed first
                // at the bottom, then the label and the text box at the top, and the grid fills
                // the space left.
                popup.Controls.Add(gc);
                popup.Controls.Add(txtNumero);
                popup.Controls.Add(lblNumero);
                popup.Controls.Add(btnSel);

                // A double click confirms only when it lands on a data row. Otherwise the dialog
                // stays open.
                gv.DoubleClick += (_, _) =>
                {
                    if (gv.FocusedRowHandle >= 0)
                    {
                        popup.DialogResult = DialogResult.OK;
                        popup.Close();
                    }
                };

                // Sin fila elegida o cancelado: no se marca nada.
                if (popup.ShowDialog(this) != DialogResult.OK || gv.FocusedRowHandle < 0)
                    return;

                string tipoSel = gv.GetFocusedRowCellValue("TipoDoc")?.ToString() ?? "";
                object idVal = gv.GetFocusedRowCellValue("IdDoc");
                if (string.IsNullOrEmpty(tipoSel) || idVal == null || idVal == DBNull.Value)
                    return;

                try
                {
                    // The document type is the first character of TipoDoc, and the order number is
                    // optional. The last three arguments are always sent as null.
                    PortalWebService.MarcarComoWeb(
                        tipoSel[0],
                        Convert.ToInt32(idVal),
                        Program.UsuarioActual?.IdUsuario ?? 0,
                        string.IsNullOrWhiteSpace(txtNumero.Text) ? null : txtNumero.Text.Trim(),
                        null,
                        null,
                        null);
                }
                catch (Exception ex)
                {
                    Diagnostico.ErroresUi.Mostrar(this, $"{nameof(FrmPortalWeb)}.MarcarPedidoWeb", "No se pudo marcar el documento como pedido web.", ex);
                    return;
                }

                // The confirmation appears only after the reload, so the newly marked document is
                // already in the list.
                await CargarPedidosAsync();
                if (IsDisposed)
                    return;
                XtraMessageBox.Show(
                    this,
                    "Pedido marcado como web (Recibido).",
                    Titulo,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            finally
            {
                popup?.Dispose();
            }
        }

        // ---------- Diseño ----------

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpBarra;
        private TableLayoutPanel tlpCeldaEstatus;
        private LabelControl lblEstatus;
        private LookUpEdit lueFiltro;
        private SimpleButton btnActualizar;
        private SimpleButton btnMarcar;
        private SimpleButton btnImportar;
        private LabelControl lblResumen;
        private SplitContainerControl split;
        private DevExpress.XtraGrid.GridControl gcPedidos;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPedidos;
        private DevExpress.XtraGrid.Columns.GridColumn colPedTipo;
        private DevExpress.XtraGrid.Columns.GridColumn colPedFolio;
        private DevExpress.XtraGrid.Columns.GridColumn colPedFecha;
        private DevExpress.XtraGrid.Columns.GridColumn colPedCliente;
        private DevExpress.XtraGrid.Columns.GridColumn colPedTotal;
        private DevExpress.XtraGrid.Columns.GridColumn colPedEstatus;
        private DevExpress.XtraGrid.Columns.GridColumn colPedNumeroWeb;
        private DevExpress.XtraGrid.Columns.GridColumn colPedGuia;
        private DevExpress.XtraGrid.Columns.GridColumn colPedPaqueteria;
        private SplitContainerControl split2;
        private DevExpress.XtraGrid.GridControl gcDetalle;
        private DevExpress.XtraGrid.Views.Grid.GridView gvDetalle;
        private DevExpress.XtraGrid.Columns.GridColumn colDetLinea;
        private DevExpress.XtraGrid.Columns.GridColumn colDetClave;
        private DevExpress.XtraGrid.Columns.GridColumn colDetArticulo;
        private DevExpress.XtraGrid.Columns.GridColumn colDetCantidad;
        private DevExpress.XtraGrid.Columns.GridColumn colDetPrecio;
        private DevExpress.XtraGrid.Columns.GridColumn colDetDescuento;
        private DevExpress.XtraGrid.Columns.GridColumn colDetTotal;
        private LabelControl lblInfo;
        private GroupControl gbHist;
        private DevExpress.XtraGrid.GridControl gcHist;
        private DevExpress.XtraGrid.Views.Grid.GridView gvHist;
        private DevExpress.XtraGrid.Columns.GridColumn colHistFecha;
        private DevExpress.XtraGrid.Columns.GridColumn colHistEstatus;
        private DevExpress.XtraGrid.Columns.GridColumn colHistUsuario;
        private DevExpress.XtraGrid.Columns.GridColumn colHistNota;
        private GroupControl gbAvance;
        private TableLayoutPanel tlpAvance;
        private LabelControl lblNuevoEstatus;
        private LookUpEdit lueNuevoEstatus;
        private LabelControl lblPaqueteria;
        private TextEdit txtPaqueteria;
        private LabelControl lblGuia;
        private TextEdit txtGuia;
        private LabelControl lblNota;
        private MemoEdit txtNota;
        private SimpleButton btnActualizarEstatus;
        private DevExpress.XtraBars.Alerter.AlertControl alertControl;

        /// <summary>
        /// components holds alertControl, which was created with components as its container, so
        /// the alert is disposed together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The columns bind by FieldName to the tables returned by PortalWebService. Renaming a
        /// column in a service result leaves the matching grid column empty. The EditValueChanged,
        /// Load and Shown handlers wired here are the entry points for every query this form runs.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            flpBarra = new FlowLayoutPanel();
            tlpCeldaEstatus = new TableLayoutPanel();
            lblEstatus = new LabelControl();
            lueFiltro = new LookUpEdit();
            btnActualizar = new SimpleButton();
            btnMarcar = new SimpleButton();
            btnImportar = new SimpleButton();
            lblResumen = new LabelControl();
            split = new SplitContainerControl();
            gcPedidos = new DevExpress.XtraGrid.GridControl();
            gvPedidos = new DevExpress.XtraGrid.Views.Grid.GridView();
            colPedTipo = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedFolio = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedFecha = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedCliente = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedTotal = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedEstatus = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedNumeroWeb = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedGuia = new DevExpress.XtraGrid.Columns.GridColumn();
            colPedPaqueteria = new DevExpress.XtraGrid.Columns.GridColumn();
            split2 = new SplitContainerControl();
            gcDetalle = new DevExpress.XtraGrid.GridControl();
            gvDetalle = new DevExpress.XtraGrid.Views.Grid.GridView();
            colDetLinea = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetClave = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetArticulo = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetCantidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetPrecio = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetDescuento = new DevExpress.XtraGrid.Columns.GridColumn();
            colDetTotal = new DevExpress.XtraGrid.Columns.GridColumn();
            lblInfo = new LabelControl();
            gbHist = new GroupControl();
            gcHist = new DevExpress.XtraGrid.GridControl();
            gvHist = new DevExpress.XtraGrid.Views.Grid.GridView();
            colHistFecha = new DevExpress.XtraGrid.Columns.GridColumn();
            colHistEstatus = new DevExpress.XtraGrid.Columns.GridColumn();
            colHistUsuario = new DevExpress.XtraGrid.Columns.GridColumn();
            colHistNota = new DevExpress.XtraGrid.Columns.GridColumn();
            gbAvance = new GroupControl();
            tlpAvance = new TableLayoutPanel();
            lblNuevoEstatus = new LabelControl();
            lueNuevoEstatus = new LookUpEdit();
            lblPaqueteria = new LabelControl();
            txtPaqueteria = new TextEdit();
            lblGuia = new LabelControl();
            txtGuia = new TextEdit();
            lblNota = new LabelControl();
            txtNota = new MemoEdit();
            btnActualizarEstatus = new SimpleButton();
            alertControl = new DevExpress.XtraBars.Alerter.AlertControl(components);
            flpBarra.SuspendLayout();
            tlpCeldaEstatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueFiltro.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)split).BeginInit();
            ((System.ComponentModel.ISupportInitialize)split.Panel1).BeginInit();
            split.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)split.Panel2).BeginInit();
            split.Panel2.SuspendLayout();
            split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gcPedidos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvPedidos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)split2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)split2.Panel1).BeginInit();
            split2.Panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)split2.Panel2).BeginInit();
            split2.Panel2.SuspendLayout();
            split2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gcDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gbHist).BeginInit();
            gbHist.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gcHist).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvHist).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gbAvance).BeginInit();
            gbAvance.SuspendLayout();
            tlpAvance.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueNuevoEstatus.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPaqueteria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtGuia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNota.Properties).BeginInit();
            SuspendLayout();
            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(tlpCeldaEstatus);
            flpBarra.Controls.Add(btnActualizar);
            flpBarra.Controls.Add(btnMarcar);
            flpBarra.Controls.Add(btnImportar);
            flpBarra.Dock = DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new Padding(6, 6, 6, 2);
            flpBarra.TabIndex = 0;
            // tlpCeldaEstatus
            tlpCeldaEstatus.Anchor = AnchorStyles.Left;
            tlpCeldaEstatus.AutoSize = true;
            tlpCeldaEstatus.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaEstatus.ColumnCount = 2;
            tlpCeldaEstatus.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaEstatus.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaEstatus.Controls.Add(lblEstatus, 0, 0);
            tlpCeldaEstatus.Controls.Add(lueFiltro, 1, 0);
            tlpCeldaEstatus.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaEstatus.Name = "tlpCeldaEstatus";
            tlpCeldaEstatus.RowCount = 1;
            tlpCeldaEstatus.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaEstatus.TabIndex = 0;
            // lblEstatus
            lblEstatus.Anchor = AnchorStyles.Left;
            lblEstatus.Margin = new Padding(0, 3, 6, 3);
            lblEstatus.Name = "lblEstatus";
            lblEstatus.TabIndex = 0;
            lblEstatus.Text = "Estatus:";
            // lueFiltro
            lueFiltro.Anchor = AnchorStyles.Left;
            lueFiltro.Margin = new Padding(0, 3, 0, 3);
            lueFiltro.Name = "lueFiltro";
            lueFiltro.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lueFiltro.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Estatus") });
            lueFiltro.Properties.DisplayMember = "Nombre";
            lueFiltro.Properties.NullText = "(Todos)";
            lueFiltro.Properties.ShowHeader = false;
            lueFiltro.Properties.ValueMember = "Id";
            lueFiltro.Size = new System.Drawing.Size(220, 24);
            lueFiltro.TabIndex = 1;
            lueFiltro.EditValueChanged += lueFiltro_EditValueChanged;
            // btnActualizar
            btnActualizar.Anchor = AnchorStyles.Left;
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new System.Drawing.Size(110, 30);
            btnActualizar.TabIndex = 1;
            btnActualizar.Text = TextoActualizar;
            btnActualizar.Click += btnActualizar_Click;
            // btnMarcar
            btnMarcar.Anchor = AnchorStyles.Left;
            btnMarcar.Name = "btnMarcar";
            btnMarcar.Size = new System.Drawing.Size(160, 30);
            btnMarcar.TabIndex = 2;
            btnMarcar.Text = "Marcar pedido web…";
            btnMarcar.Click += btnMarcar_Click;
            // btnImportar
            btnImportar.Anchor = AnchorStyles.Left;
            btnImportar.Name = "btnImportar";
            btnImportar.Size = new System.Drawing.Size(170, 30);
            btnImportar.TabIndex = 3;
            btnImportar.Text = "Importar bandeja web";
            btnImportar.Click += btnImportar_Click;
            // lblResumen
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 2, 8, 4);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Consultando los pedidos web…";
            // split
            split.Dock = DockStyle.Fill;
            split.FixedPanel = SplitFixedPanel.None;
            split.Horizontal = false;
            split.Name = "split";
            split.Panel1.Controls.Add(gcPedidos);
            split.Panel1.Text = "Panel1";
            split.Panel2.Controls.Add(split2);
            split.Panel2.Text = "Panel2";
            split.Size = new System.Drawing.Size(1100, 580);
            split.SplitterPosition = 300;
            split.TabIndex = 2;
            // gcPedidos
            gcPedidos.Dock = DockStyle.Fill;
            gcPedidos.MainView = gvPedidos;
            gcPedidos.Name = "gcPedidos";
            gcPedidos.TabIndex = 0;
            gcPedidos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPedidos });
            // gvPedidos
            gvPedidos.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colPedTipo, colPedFolio, colPedFecha, colPedCliente, colPedTotal, colPedEstatus, colPedNumeroWeb, colPedGuia, colPedPaqueteria });
            gvPedidos.GridControl = gcPedidos;
            gvPedidos.Name = "gvPedidos";
            gvPedidos.OptionsBehavior.Editable = false;
            gvPedidos.OptionsView.ShowGroupPanel = false;
            gvPedidos.FocusedRowChanged += gvPedidos_FocusedRowChanged;
            // colPedTipo
            colPedTipo.Caption = "Tipo";
            colPedTipo.FieldName = "TipoNombre";
            colPedTipo.Name = "colPedTipo";
            colPedTipo.Visible = true;
            colPedTipo.VisibleIndex = 0;
            colPedTipo.Width = 80;
            // colPedFolio
            colPedFolio.Caption = "Folio";
            colPedFolio.FieldName = "Folio";
            colPedFolio.Name = "colPedFolio";
            colPedFolio.Visible = true;
            colPedFolio.VisibleIndex = 1;
            colPedFolio.Width = 110;
            // colPedFecha
            colPedFecha.Caption = "Fecha";
            colPedFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            colPedFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colPedFecha.FieldName = "Fecha";
            colPedFecha.Name = "colPedFecha";
            colPedFecha.Visible = true;
            colPedFecha.VisibleIndex = 2;
            colPedFecha.Width = 130;
            // colPedCliente
            colPedCliente.Caption = "Cliente";
            colPedCliente.FieldName = "Cliente";
            colPedCliente.Name = "colPedCliente";
            colPedCliente.Visible = true;
            colPedCliente.VisibleIndex = 3;
            colPedCliente.Width = 200;
            // colPedTotal
            colPedTotal.Caption = "Total";
            colPedTotal.FieldName = "Total";
            colPedTotal.Name = "colPedTotal";
            colPedTotal.Visible = true;
            colPedTotal.VisibleIndex = 4;
            colPedTotal.Width = 90;
            // colPedEstatus
            colPedEstatus.Caption = "Estatus";
            colPedEstatus.FieldName = "Estatus";
            colPedEstatus.Name = "colPedEstatus";
            colPedEstatus.Visible = true;
            colPedEstatus.VisibleIndex = 5;
            colPedEstatus.Width = 110;
            // colPedNumeroWeb
            colPedNumeroWeb.Caption = "Pedido web";
            colPedNumeroWeb.FieldName = "NumeroPedidoWeb";
            colPedNumeroWeb.Name = "colPedNumeroWeb";
            colPedNumeroWeb.Visible = true;
            colPedNumeroWeb.VisibleIndex = 6;
            colPedNumeroWeb.Width = 110;
            // colPedGuia
            colPedGuia.Caption = "Guía";
            colPedGuia.FieldName = "GuiaEnvio";
            colPedGuia.Name = "colPedGuia";
            colPedGuia.Visible = true;
            colPedGuia.VisibleIndex = 7;
            colPedGuia.Width = 100;
            // colPedPaqueteria
            colPedPaqueteria.Caption = "Paquetería";
            colPedPaqueteria.FieldName = "Paqueteria";
            colPedPaqueteria.Name = "colPedPaqueteria";
            colPedPaqueteria.Visible = true;
            colPedPaqueteria.VisibleIndex = 8;
            colPedPaqueteria.Width = 100;
            // split2
            split2.Dock = DockStyle.Fill;
            split2.FixedPanel = SplitFixedPanel.Panel2;
            split2.Name = "split2";
            split2.Panel1.Controls.Add(gcDetalle);
            split2.Panel1.Controls.Add(lblInfo);
            split2.Panel1.Text = "Panel1";
            split2.Panel2.Controls.Add(gbHist);
            split2.Panel2.Controls.Add(gbAvance);
            split2.Panel2.Text = "Panel2";
            split2.Size = new System.Drawing.Size(1100, 270);
            split2.SplitterPosition = 330;
            split2.TabIndex = 0;
            // gcDetalle
            gcDetalle.Dock = DockStyle.Fill;
            gcDetalle.MainView = gvDetalle;
            gcDetalle.Name = "gcDetalle";
            gcDetalle.TabIndex = 1;
            gcDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvDetalle });
            // gvDetalle
            gvDetalle.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colDetLinea, colDetClave, colDetArticulo, colDetCantidad, colDetPrecio, colDetDescuento, colDetTotal });
            gvDetalle.GridControl = gcDetalle;
            gvDetalle.Name = "gvDetalle";
            gvDetalle.OptionsBehavior.Editable = false;
            gvDetalle.OptionsView.ShowGroupPanel = false;
            // colDetLinea
            colDetLinea.Caption = "Línea";
            colDetLinea.FieldName = "Linea";
            colDetLinea.Name = "colDetLinea";
            colDetLinea.Visible = true;
            colDetLinea.VisibleIndex = 0;
            colDetLinea.Width = 50;
            // colDetClave
            colDetClave.Caption = "Clave";
            colDetClave.FieldName = "Clave";
            colDetClave.Name = "colDetClave";
            colDetClave.Visible = true;
            colDetClave.VisibleIndex = 1;
            colDetClave.Width = 90;
            // colDetArticulo
            colDetArticulo.Caption = "Artículo";
            colDetArticulo.FieldName = "Articulo";
            colDetArticulo.Name = "colDetArticulo";
            colDetArticulo.Visible = true;
            colDetArticulo.VisibleIndex = 2;
            colDetArticulo.Width = 220;
            // colDetCantidad
            colDetCantidad.Caption = "Cantidad";
            colDetCantidad.FieldName = "Cantidad";
            colDetCantidad.Name = "colDetCantidad";
            colDetCantidad.Visible = true;
            colDetCantidad.VisibleIndex = 3;
            colDetCantidad.Width = 70;
            // colDetPrecio
            colDetPrecio.Caption = "Precio unitario";
            colDetPrecio.FieldName = "PrecioUnitario";
            colDetPrecio.Name = "colDetPrecio";
            colDetPrecio.Visible = true;
            colDetPrecio.VisibleIndex = 4;
            colDetPrecio.Width = 90;
            // colDetDescuento
            colDetDescuento.Caption = "Descuento";
            colDetDescuento.FieldName = "Descuento";
            colDetDescuento.Name = "colDetDescuento";
            colDetDescuento.Visible = true;
            colDetDescuento.VisibleIndex = 5;
            colDetDescuento.Width = 80;
            // colDetTotal
            colDetTotal.Caption = "Total";
            colDetTotal.FieldName = "Total";
            colDetTotal.Name = "colDetTotal";
            colDetTotal.Visible = true;
            colDetTotal.VisibleIndex = 6;
            colDetTotal.Width = 90;
            // lblInfo
            lblInfo.Appearance.Options.UseTextOptions = true;
            lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInfo.Dock = DockStyle.Top;
            lblInfo.Name = "lblInfo";
            lblInfo.Padding = new Padding(8, 6, 8, 6);
            lblInfo.TabIndex = 0;
            lblInfo.Text = "Elija un pedido de la lista.";
            // gbHist
            gbHist.Controls.Add(gcHist);
            gbHist.Dock = DockStyle.Fill;
            gbHist.Name = "gbHist";
            gbHist.Size = new System.Drawing.Size(330, 50);
            gbHist.TabIndex = 1;
            gbHist.Text = "Línea de tiempo";
            // gcHist
            gcHist.Dock = DockStyle.Fill;
            gcHist.MainView = gvHist;
            gcHist.Name = "gcHist";
            gcHist.TabIndex = 0;
            gcHist.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvHist });
            // gvHist
            gvHist.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colHistFecha, colHistEstatus, colHistUsuario, colHistNota });
            gvHist.GridControl = gcHist;
            gvHist.Name = "gvHist";
            gvHist.OptionsBehavior.Editable = false;
            gvHist.OptionsView.ShowGroupPanel = false;
            // colHistFecha
            colHistFecha.Caption = "Fecha";
            colHistFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            colHistFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colHistFecha.FieldName = "Fecha";
            colHistFecha.Name = "colHistFecha";
            colHistFecha.Visible = true;
            colHistFecha.VisibleIndex = 0;
            // colHistEstatus
            colHistEstatus.Caption = "Estatus";
            colHistEstatus.FieldName = "Estatus";
            colHistEstatus.Name = "colHistEstatus";
            colHistEstatus.Visible = true;
            colHistEstatus.VisibleIndex = 1;
            // colHistUsuario
            colHistUsuario.Caption = "Usuario";
            colHistUsuario.FieldName = "Usuario";
            colHistUsuario.Name = "colHistUsuario";
            colHistUsuario.Visible = true;
            colHistUsuario.VisibleIndex = 2;
            // colHistNota
            colHistNota.Caption = "Nota";
            colHistNota.FieldName = "Nota";
            colHistNota.Name = "colHistNota";
            colHistNota.Visible = true;
            colHistNota.VisibleIndex = 3;
            // gbAvance
            gbAvance.Controls.Add(tlpAvance);
            gbAvance.Dock = DockStyle.Top;
            gbAvance.Name = "gbAvance";
            gbAvance.Size = new System.Drawing.Size(330, 220);
            gbAvance.TabIndex = 0;
            gbAvance.Text = "Actualizar estatus (tracker)";
            // tlpAvance
            tlpAvance.ColumnCount = 2;
            tlpAvance.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpAvance.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpAvance.Controls.Add(lblNuevoEstatus, 0, 0);
            tlpAvance.Controls.Add(lueNuevoEstatus, 1, 0);
            tlpAvance.Controls.Add(lblPaqueteria, 0, 1);
            tlpAvance.Controls.Add(txtPaqueteria, 1, 1);
            tlpAvance.Controls.Add(lblGuia, 0, 2);
            tlpAvance.Controls.Add(txtGuia, 1, 2);
            tlpAvance.Controls.Add(lblNota, 0, 3);
            tlpAvance.Controls.Add(txtNota, 1, 3);
            tlpAvance.Controls.Add(btnActualizarEstatus, 1, 4);
            tlpAvance.Dock = DockStyle.Fill;
            tlpAvance.Name = "tlpAvance";
            tlpAvance.Padding = new Padding(6, 2, 6, 2);
            tlpAvance.RowCount = 5;
            tlpAvance.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAvance.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAvance.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAvance.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAvance.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpAvance.Size = new System.Drawing.Size(326, 195);
            tlpAvance.TabIndex = 0;
            // lblNuevoEstatus
            lblNuevoEstatus.Anchor = AnchorStyles.Left;
            lblNuevoEstatus.Name = "lblNuevoEstatus";
            lblNuevoEstatus.TabIndex = 0;
            lblNuevoEstatus.Text = "Nuevo estatus:";
            // lueNuevoEstatus
            lueNuevoEstatus.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lueNuevoEstatus.Name = "lueNuevoEstatus";
            lueNuevoEstatus.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lueNuevoEstatus.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Estatus") });
            lueNuevoEstatus.Properties.DisplayMember = "Nombre";
            lueNuevoEstatus.Properties.NullText = "Elija el estatus";
            lueNuevoEstatus.Properties.ShowHeader = false;
            lueNuevoEstatus.Properties.ValueMember = "Id";
            lueNuevoEstatus.Size = new System.Drawing.Size(200, 24);
            lueNuevoEstatus.TabIndex = 1;
            // lblPaqueteria
            lblPaqueteria.Anchor = AnchorStyles.Left;
            lblPaqueteria.Name = "lblPaqueteria";
            lblPaqueteria.TabIndex = 2;
            lblPaqueteria.Text = "Paquetería:";
            // txtPaqueteria
            txtPaqueteria.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPaqueteria.Name = "txtPaqueteria";
            txtPaqueteria.Size = new System.Drawing.Size(200, 24);
            txtPaqueteria.TabIndex = 3;
            // lblGuia
            lblGuia.Anchor = AnchorStyles.Left;
            lblGuia.Name = "lblGuia";
            lblGuia.TabIndex = 4;
            lblGuia.Text = "Guía de envío:";
            // txtGuia
            txtGuia.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtGuia.Name = "txtGuia";
            txtGuia.Size = new System.Drawing.Size(200, 24);
            txtGuia.TabIndex = 5;
            // lblNota
            lblNota.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblNota.Margin = new Padding(3, 6, 3, 3);
            lblNota.Name = "lblNota";
            lblNota.TabIndex = 6;
            lblNota.Text = "Nota:";
            // txtNota
            txtNota.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNota.Name = "txtNota";
            txtNota.Size = new System.Drawing.Size(200, 44);
            txtNota.TabIndex = 7;
            // btnActualizarEstatus
            btnActualizarEstatus.Anchor = AnchorStyles.Left;
            btnActualizarEstatus.Name = "btnActualizarEstatus";
            btnActualizarEstatus.Size = new System.Drawing.Size(170, 30);
            btnActualizarEstatus.TabIndex = 8;
            btnActualizarEstatus.Text = "Actualizar estatus";
            btnActualizarEstatus.Click += btnActualizarEstatus_Click;
            // alertControl
            alertControl.AutoFormDelay = 6000;
            // FrmPortalWeb
            ClientSize = new System.Drawing.Size(1100, 640);
            Controls.Add(split);
            Controls.Add(lblResumen);
            Controls.Add(flpBarra);
            Name = "FrmPortalWeb";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmPortalWeb_Load;
            Shown += FrmPortalWeb_Shown;
            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            tlpCeldaEstatus.ResumeLayout(false);
            tlpCeldaEstatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lueFiltro.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)split.Panel1).EndInit();
            split.Panel1.ResumeLayout(false);
            split.Panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split.Panel2).EndInit();
            split.Panel2.ResumeLayout(false);
            split.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split).EndInit();
            split.ResumeLayout(false);
            split.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gcPedidos).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvPedidos).EndInit();
            ((System.ComponentModel.ISupportInitialize)split2.Panel1).EndInit();
            split2.Panel1.ResumeLayout(false);
            split2.Panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split2.Panel2).EndInit();
            split2.Panel2.ResumeLayout(false);
            split2.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)split2).EndInit();
            split2.ResumeLayout(false);
            split2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gcDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gbHist).EndInit();
            gbHist.ResumeLayout(false);
            gbHist.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gcHist).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvHist).EndInit();
            ((System.ComponentModel.ISupportInitialize)gbAvance).EndInit();
            gbAvance.ResumeLayout(false);
            gbAvance.PerformLayout();
            tlpAvance.ResumeLayout(false);
            tlpAvance.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lueNuevoEstatus.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPaqueteria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtGuia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNota.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
