/*
 * Lists payment complements in a DevExpress grid and acts on the focused row. The shared filter
 * panel raises Consultar, which runs CargarDatos: it detects the schema, builds and runs the SQL,
 * adds a computed Cancelacion column, keeps the full table in _datosCompletos and binds a copy
 * filtered by the state combo. Changing the combo refilters that cached table without querying the
 * database again. Open, reprint, email and cancel all get the IdPagoCFDI of the focused row
 * through TryObtenerComplementoSeleccionado. Open, cancel and reconciliation reload the grid when
 * they report changes, and row colors follow the text of the Cancelacion column.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Consulta del historial de complementos de pago: abrir, reimprimir,
    /// enviar por correo y cancelar el complemento seleccionado.
    /// </summary>
    public sealed class FrmConsultaPagosCFDI : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Mounted in the constructor. It raises Consultar to trigger CargarDatos and supplies both
        /// the date clause and its matching SQL parameters.
        /// </summary>
        private readonly IxriZo.Consultas.PanelFiltrosConsulta _filtros;
        /// <summary>
        /// Unfiltered result of the last successful load. It stays null until then, which makes
        /// AplicarFiltroEstado return without doing anything. The grid is bound either to this same
        /// table or to a filtered clone of it.
        /// </summary>
        private DataTable _datosCompletos;

        private IContainer components;
        private PanelControl panelTop;
        private DevExpress.XtraGrid.GridControl _grid;
        private GridView _view;

        /// <summary>
        /// These buttons are created with the form, so ConfigurarUi can set them up and place them
        /// in panelTop once InitializeComponent has built it.
        /// </summary>
        private readonly SimpleButton _btnAbrir = new SimpleButton();
        private readonly SimpleButton _btnReimprimir = new SimpleButton();
        private readonly SimpleButton _btnEnviarCorreo = new SimpleButton();
        private readonly SimpleButton _btnAbonosFaltantes = new SimpleButton();
        private readonly SimpleButton _btnCajaFaltante = new SimpleButton();
        private readonly SimpleButton _btnCancelar = new SimpleButton();
        private readonly SimpleButton _btnReconciliar = new SimpleButton();
        /// <summary>
        /// Its items are added in enum order, so the selected index is also the position in
        /// Enum.GetValues, and EstadoElegido relies on that.
        /// </summary>
        private readonly ComboBoxEdit _cmbEstado = new ComboBoxEdit();
        private readonly LabelControl _lblEstadoFiltro = new LabelControl();

        public FrmConsultaPagosCFDI()
        {
            // InitializeComponent has to run first: ConfigurarUi places controls into panelTop and
            // the layout helper, so both must already exist.
            InitializeComponent();
            ConfigurarUi();
            _filtros = IxriZo.Consultas.PanelFiltrosConsulta.Montar(this, true);
            // Complements are loaded only when the panel raises Consultar. Neither the constructor
            // nor Load runs the query, so the grid starts empty.
            _filtros.Consultar += CargarDatos;
        }

        private void FrmConsultaPagosCFDI_Load(object sender, EventArgs e)
        {
            // Loads only the filter catalogs, not the complements.
            _filtros.CargarCatalogos();
        }

        private void View_DoubleClick(object sender, EventArgs e)
        {
            // Double-clicking a row does the same as the Abrir button.
            AbrirSeleccionado();
        }

        private void ConfigurarUi()
        {
            _btnAbrir.Text = "Abrir";
            _btnAbrir.Size = new System.Drawing.Size(110, 28);
            _btnAbrir.ToolTip = "Abre el complemento seleccionado: si no está timbrado se puede "
                              + "corregir y timbrar; si ya lo está, se ve, se guarda el PDF o se envía por correo.";
            _btnAbrir.Click += (_, _) => AbrirSeleccionado();

            _btnReimprimir.Text = "Reimprimir";
            _btnReimprimir.Size = new System.Drawing.Size(110, 28);
            _btnReimprimir.Click += (_, _) => ReimprimirSeleccionado();

            _btnEnviarCorreo.Text = "Enviar por correo";
            _btnEnviarCorreo.Size = new System.Drawing.Size(130, 28);
            // The handler awaits the send, so the button is re-enabled only after the send has
            // finished.
            _btnEnviarCorreo.Click += async (_, _) => await EnviarPorCorreoSeleccionadoAsync();

            // Revision manual de abonos de complementos que no se aplicaron al cliente.
            _btnAbonosFaltantes.Text = "Abonos faltantes";
            _btnAbonosFaltantes.Size = new System.Drawing.Size(130, 28);
            _btnAbonosFaltantes.Click += (_, _) => AbrirAbonosFaltantes();

            // Cobros de complementos que se quedaron sin entrar a la caja.
            _btnCajaFaltante.Text = "Cobros sin entrar a caja";
            _btnCajaFaltante.Size = new System.Drawing.Size(170, 28);
            _btnCajaFaltante.Click += (_, _) => AbrirCajaFaltante();

            _btnCancelar.Text = "Cancelar complemento";
            _btnCancelar.Size = new System.Drawing.Size(160, 28);
            _btnCancelar.Click += (_, _) => CancelarSeleccionado();

            _btnReconciliar.Text = "Reconciliar cancelaciones";
            _btnReconciliar.Size = new System.Drawing.Size(180, 28);
            _btnReconciliar.ToolTip = "Le pregunta al SAT si las cancelaciones EN PROCESO ya son firmes. Solo las confirmadas deshacen el abono y el dinero.";
            _btnReconciliar.Click += async (_, _) => await ReconciliarPendientesAsync();

            _cmbEstado.Size = new System.Drawing.Size(170, 24);
            _cmbEstado.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbEstado.ToolTip = "Filtra por el estado de cancelación del complemento.";
            // Adds one label per enum value, in the order Enum.GetValues returns them, which is
            // ascending by underlying value.
            foreach (IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado estado
                     in Enum.GetValues<IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado>())
            {
                _cmbEstado.Properties.Items.Add(IxriZo.Core.Cobranza.CancelacionComplementoPlan.EtiquetaFiltro(estado));
            }
            // Index 0 is chosen before the handler is subscribed, so setting the initial selection
            // does not trigger a refilter.
            _cmbEstado.SelectedIndex = 0;
            _cmbEstado.SelectedIndexChanged += CmbEstado_SelectedIndexChanged;

            // Fixed-size wrapping label. ActualizarAvisoFiltro sets its text, and the text is
            // empty whenever no warning applies.
            _lblEstadoFiltro.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblEstadoFiltro.Size = new System.Drawing.Size(330, 22);
            _lblEstadoFiltro.Appearance.ForeColor = System.Drawing.Color.FromArgb(150, 90, 0);
            _lblEstadoFiltro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // Lays out every button, the labeled combo and the warning label as one band inside
            // panelTop. The widths given here match the sizes set above.
            UiReflujo.EnContenedor(panelTop, UiReflujo.Banda(
                UiReflujo.CampoSuelto(_btnAbrir, 110, 30),
                UiReflujo.CampoSuelto(_btnReimprimir, 110, 30),
                UiReflujo.CampoSuelto(_btnEnviarCorreo, 130, 30),
                UiReflujo.CampoSuelto(_btnAbonosFaltantes, 130, 30),
                UiReflujo.CampoSuelto(_btnCajaFaltante, 170, 30),
                UiReflujo.CampoSuelto(_btnCancelar, 160, 30),
                UiReflujo.CampoSuelto(_btnReconciliar, 180, 30),
                UiReflujo.Campo("Estado:", _cmbEstado, 170, 52, 26),
                UiReflujo.CampoSuelto(_lblEstadoFiltro, 330, 26)));

            IxriZo.Consultas.ConsultaVistasLayoutHelper.Attach(this);
        }

        private void CmbEstado_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Refilters only the cached table, without a new database query.
            AplicarFiltroEstado();
        }

        /// <summary>
        /// Revisión manual de los complementos cuyo abono no se aplicó al cliente.
        /// </summary>
        private void AbrirAbonosFaltantes()
        {
            // If the permission check fails, the method returns before any dialog is created.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                    "FUNC_CFDI_COMPLEMENTO_PAGO", "Revisar y aplicar abonos de complementos"))
            {
                return;
            }

            try
            {
                using FrmAbonosFaltantesComplemento frm = new FrmAbonosFaltantesComplemento();
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.AbrirAbonosFaltantes",
                    "No se pudo abrir la revisión de abonos.", ex, null);
            }
        }

        private void CancelarSeleccionado()
        {
            // The selection is checked before the permission, so with no row selected the user
            // gets the selection warning first.
            if (!TryObtenerComplementoSeleccionado("cancelar", out int idPagoCfdi))
            {
                return;
            }
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                    "FUNC_CFDI_CANCELAR", "Cancelar complemento de pago"))
            {
                return;
            }

            try
            {
                using FrmCancelarComplementoPago frm = new FrmCancelarComplementoPago(idPagoCfdi);
                frm.ShowDialog(this);
                // The grid reloads only when the dialog reports changes, so the new cancellation
                // state shows up in it.
                if (frm.HuboCambios)
                {
                    CargarDatos();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.CancelarSeleccionado",
                    "No se pudo abrir la cancelación del complemento.", ex, null);
            }
        }

        /// <summary>
        /// Pregunta al SAT si las cancelaciones en proceso ya son firmes.
        /// Solo las confirmadas deshacen el abono al cliente y el dinero de la caja.
        /// </summary>
        private async System.Threading.Tasks.Task ReconciliarPendientesAsync()
        {
            // Uses the same permission code as cancelling a complement.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                    "FUNC_CFDI_CANCELAR", "Reconciliar cancelaciones de complementos"))
            {
                return;
            }

            // While the pass runs, the button is disabled and the wait cursor is shown, which
            // prevents a second concurrent pass. The finally block restores both, even when the
            // pass throws.
            _btnReconciliar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Runs one reconciliation pass, and its summary counts drive the message shown
                // below.
                ReconciliacionComplementos.Resumen resumen =
                    await ReconciliacionComplementos.UnaVueltaAsync();

                // Collects one paragraph for each non-zero count in the summary.
                System.Collections.Generic.List<string> lineas = new();

                if (resumen.Confirmadas > 0)
                {
                    lineas.Add($"El SAT confirmó {resumen.Confirmadas} cancelación(es): ya se deshizo el abono al cliente " +
                               "y salió el dinero de la caja del corte abierto. Revise el apartado " +
                               "CANCELACIONES DE PAGOS del corte.");
                }
                if (resumen.Rechazadas > 0)
                {
                    lineas.Add($"{resumen.Rechazadas} cancelación(es) fueron RECHAZADAS por el receptor: venció el plazo " +
                               "de 3 días hábiles y el SAT las sigue reportando vigentes. No se deshizo nada y dejan de " +
                               "consultarse. Si aún hay que cancelarlas, hable con el cliente y vuelva a solicitarlo.");
                }
                if (resumen.RetirosCompletados > 0)
                {
                    lineas.Add($"Se completaron {resumen.RetirosCompletados} retiro(s) de caja que habían quedado " +
                               "pendientes (la caja estaba cerrada cuando el SAT confirmó).");
                }

                // Paragraphs are joined with a blank line between them. For example,
                // Confirmadas=2, Rechazadas=0 and RetirosCompletados=1 produce two paragraphs.
                // When all counts are zero, an explanatory message is shown instead.
                XtraMessageBox.Show(
                    lineas.Count > 0
                        ? string.Join("\n\n", lineas)
                        : "No hay novedades por ahora.\n\n"
                          + "Una cancelación queda EN PROCESO hasta que el receptor la acepta; el SAT le da 3 días "
                          + "hábiles y mientras tanto NO se deshace nada a propósito: si la rechaza, el complemento "
                          + "sigue vigente. Se vuelve a preguntar sola cada hora.",
                    "Reconciliación",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The grid reloads only when the summary reports activity, and only after the user
                // has closed the message.
                if (resumen.HuboAlgo)
                {
                    CargarDatos();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.ReconciliarPendientesAsync",
                    "No se pudo reconciliar.", ex, null);
            }
            finally
            {
                _btnReconciliar.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Revision de complementos cobrados cuyo cobro no entró a la caja;
        /// aqui se registran.
        /// </summary>
        private void AbrirCajaFaltante()
        {
            // Same permission code as the missing-payments review, with a different description.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                    "FUNC_CFDI_COMPLEMENTO_PAGO", "Registrar en caja cobros de complementos"))
            {
                return;
            }

            try
            {
                using FrmCajaFaltanteComplemento frm = new FrmCajaFaltanteComplemento();
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.AbrirCajaFaltante",
                    "No se pudo abrir la revisión de cobros en caja.", ex, null);
            }
        }

        private void AbrirSeleccionado()
        {
            if (!TryObtenerComplementoSeleccionado("abrir", out int idPagoCfdi))
            {
                return;
            }

            try
            {
                using FrmPagosCFDI frm = FrmPagosCFDI.ParaConsulta(idPagoCfdi);
                frm.ShowDialog(this);
                if (frm.HuboCambios)
                {
                    CargarDatos();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.AbrirSeleccionado",
                    "No se pudo abrir el complemento.", ex, null);
            }
        }

        private void ReimprimirSeleccionado()
        {
            try
            {
                // Here the selection check sits inside the try, so an error while reading the row
                // also goes to ErroresUi.
                if (!TryObtenerComplementoSeleccionado("reimprimir", out int idPagoCfdi))
                {
                    return;
                }

                IxriZo.Impresion.ComplementoPagoPrintService printService = new IxriZo.Impresion.ComplementoPagoPrintService();
                // Prints the complement identified by the id taken from the focused row.
                printService.ImprimirComplementoPago(idPagoCfdi, true);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.ReimprimirSeleccionado",
                    "No fue posible reimprimir el complemento.", ex, null);
            }
        }

        private async System.Threading.Tasks.Task EnviarPorCorreoSeleccionadoAsync()
        {
            // Without a valid selection, the button is never disabled.
            if (!TryObtenerComplementoSeleccionado("enviar por correo", out int idPagoCfdi))
            {
                return;
            }

            _btnEnviarCorreo.Enabled = false;
            try
            {
                await CfdiCorreoUi.EnviarAsync(this, CfdiCorreoUi.TipoCfdi.ComplementoPago, idPagoCfdi);
            }
            finally
            {
                // Runs whether or not the send throws, so the button never stays disabled.
                _btnEnviarCorreo.Enabled = true;
            }
        }

        /// <summary>
        /// Returns true only when there is a focused data row whose IdPagoCFDI cell parses as a
        /// positive integer. Otherwise it shows a warning built from accion, for example
        /// "Seleccione un complemento para abrir.".
        /// </summary>
        private bool TryObtenerComplementoSeleccionado(string accion, out int idPagoCfdi)
        {
            // The out parameter must be assigned on every path, and 0 stands for "no id".
            idPagoCfdi = 0;

            // A negative handle means no data row has focus, for example when the grid is empty.
            if (_view.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione un complemento para " + accion + ".",
                    "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            object value = _view.GetFocusedRowCellValue("IdPagoCFDI");
            // The value is parsed from its ToString text, so it works with any column type that
            // prints as an integer. For example, 15 gives "15" and passes, while DBNull, 0 or -3
            // fail.
            if (value == null || value == DBNull.Value
                || !int.TryParse(value.ToString(), out idPagoCfdi)
                || idPagoCfdi <= 0)
            {
                XtraMessageBox.Show("No se encontró un IdPagoCFDI válido en el renglón seleccionado.",
                    "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        private void CargarDatos()
        {
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew("CargarDatos", "C:\\ixrizo-inst\\IxriZo\\CFDI\\FrmConsultaPagosCFDI.cs");

                // Detects which tables the database has. If PagosCFDI is missing, the user is
                // warned and the grid keeps whatever it showed before.
                ComplementosConsultaSql.Esquema esquema = ComplementosConsultaSql.Detectar(cn, null);
                if (!esquema.PagosCfdi)
                {
                    XtraMessageBox.Show("No existe la tabla PagosCFDI.",
                        "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                using SqlCommand cmd = new SqlCommand(
                    ComplementosConsultaSql.Construir(
                        esquema,
                        _filtros.ClausulaFecha("p.FechaPago"),
                        col => IxriZo.Consultas.ReporteFiltros.CandadoFranquicia(col, null, null, null, false)),
                    cn);

                // Adds the parameters that the clause from ClausulaFecha refers to. Both must come
                // from the same panel state.
                _filtros.AgregarParamsFecha(cmd);

                DataTable dt = new DataTable("PagosCFDI");
                // The connection is already open, so Fill just reads into the table.
                new SqlDataAdapter(cmd).Fill(dt);
                // The computed column is added before caching, so both the reload path and the
                // combo path see it.
                AgregarColumnaCancelacion(dt);
                _datosCompletos = dt;

                // The current combo choice is applied, so a reload keeps the user's selected
                // state.
                _grid.DataSource = FiltrarPorEstado(dt, EstadoElegido());
                ActualizarAvisoFiltro();

                // Columns are configured after binding, because the view's columns come from the
                // bound table. ConfigurarColumna skips any name the schema did not return.
                ConfigurarColumna("Folio", "Folio", 90);
                ConfigurarColumna("Facturas", "Facturas que paga", 150);
                ConfigurarColumna("Tickets", "Ticket", 150);
                ConfigurarColumna("Cliente", "Cliente", 220);
                ConfigurarColumna("UUIDFacturas", "UUID de las facturas", 230);
                ConfigurarColumna("UUIDComplemento", "UUID Complemento", 230);
                OcultarColumna("IdPagoCFDI");
                ConfigurarColumna("FechaPago", "Fecha Pago", 130, "yyyy-MM-dd HH:mm:ss");
                ConfigurarColumna("FechaTimbrado", "Fecha Timbrado", 130, "yyyy-MM-dd HH:mm:ss");
                ConfigurarColumna("Monto", "Monto", 90, "N2");
                ConfigurarColumna("FormaPago", "Forma", 60);
                ConfigurarColumna("Moneda", "Moneda", 70);
                ConfigurarColumna("Estatus", "Estatus", 120);
                ConfigurarColumna("EstatusSAT", "Estatus SAT", 110);
                ConfigurarColumna("Cancelacion", "Cancelación", 210);
                ConfigurarColumna("FechaCancelacion", "Fecha cancelación", 130, "yyyy-MM-dd HH:mm");
                // These helper columns stay in the data for filtering and for building the
                // Cancelacion text, but are hidden from the grid.
                OcultarColumna("Cancelada");
                OcultarColumna("EstatusCancelacion");

                // Hooks the row styling that colors each row from its Cancelacion text.
                PintarPorEstadoDeCancelacion();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPagosCFDI.CargarDatos",
                    "No fue posible cargar complementos de pago.", ex, null);
            }
        }

        /// <summary>El estado elegido en el combo (como enum del plan).</summary>
        private IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado EstadoElegido()
        {
            int indice = _cmbEstado.SelectedIndex;
            IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado[] estados =
                Enum.GetValues<IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado>();
            return indice >= 0 && indice < estados.Length
                ? estados[indice]
                : IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado.Todos;
        }

        /// <summary>
        /// Reaplica el filtro del combo sobre la consulta cacheada, sin
        /// volver a leer a BD.
        /// </summary>
        private void AplicarFiltroEstado()
        {
            if (_datosCompletos == null)
            {
                return;
            }

            IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado filtro = EstadoElegido();
            DataTable filtrado = FiltrarPorEstado(_datosCompletos, filtro);
            // After the new data source is bound, the two helper columns are hidden again.
            _grid.DataSource = filtrado;
            OcultarColumna("Cancelada");
            OcultarColumna("EstatusCancelacion");

            ActualizarAvisoFiltro();
        }

        /// <summary>
        /// Letrero del filtro activo, para que quede claro por qué el grid
        /// puede mostrar 0 filas cuando el rango sí trae complementos.
        /// </summary>
        private void ActualizarAvisoFiltro()
        {
            IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado filtro = EstadoElegido();
            int filasMostradas = (_grid.DataSource as DataTable)?.Rows.Count ?? 0;
            int filasTotales = _datosCompletos?.Rows.Count ?? 0;

            _lblEstadoFiltro.Text = filasMostradas == 0 && filasTotales > 0
                                    && filtro != IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado.Todos
                ? $"Ninguno de los {filasTotales} complementos del rango está en " +
                  $"«{IxriZo.Core.Cobranza.CancelacionComplementoPlan.EtiquetaFiltro(filtro)}»."
                : string.Empty;
        }

        private static DataTable FiltrarPorEstado(
            DataTable origen,
            IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado filtro)
        {
            if (filtro == IxriZo.Core.Cobranza.CancelacionComplementoPlan.FiltroEstado.Todos)
            {
                return origen;
            }
            // Without the cancellation columns the filter cannot be evaluated, so every row is
            // returned.
            if (!origen.Columns.Contains("Cancelada")
                || !origen.Columns.Contains("EstatusCancelacion"))
            {
                return origen;
            }

            // Clone copies only the schema, including the computed Cancelacion column. ImportRow
            // then copies each matching row's values.
            DataTable resultado = origen.Clone();
            foreach (DataRow row in origen.Rows)
            {
                // DBNull is treated as not cancelled. Convert.ToBoolean accepts both bit and
                // numeric values.
                bool cancelada = row["Cancelada"] != DBNull.Value && Convert.ToBoolean(row["Cancelada"]);
                // DBNull.ToString() yields an empty string, so the plan receives "" rather than
                // null.
                string estatus = row["EstatusCancelacion"]?.ToString() ?? string.Empty;
                if (!IxriZo.Core.Cobranza.CancelacionComplementoPlan.CoincideConFiltro(filtro, cancelada, estatus))
                {
                    continue;
                }
                resultado.ImportRow(row);
            }
            return resultado;
        }

        /// <summary>
        /// Columna calculada (no depende del layout del SQL) para "Cancelación":
        /// qué está pasando con la cancelación y qué falta para completarla.
        /// </summary>
        private static void AgregarColumnaCancelacion(DataTable dt)
        {
            // If either source column is missing, no Cancelacion column is added. EstiloRenglon
            // then reads null for every row and leaves them unstyled.
            if (!dt.Columns.Contains("Cancelada") || !dt.Columns.Contains("EstatusCancelacion"))
            {
                return;
            }
            // If the SQL already returned a Cancelacion column, it is reused and its values are
            // overwritten.
            if (!dt.Columns.Contains("Cancelacion"))
            {
                dt.Columns.Add("Cancelacion", typeof(string));
            }
            foreach (DataRow row in dt.Rows)
            {
                bool cancelada = row["Cancelada"] != DBNull.Value && Convert.ToBoolean(row["Cancelada"]);
                string estatus = row["EstatusCancelacion"]?.ToString() ?? string.Empty;
                // The text written here is the same text EstiloRenglon matches by prefix.
                row["Cancelacion"] = IxriZo.Core.Cobranza.CancelacionComplementoPlan.DescribirEstadoCancelacion(cancelada, estatus);
            }
        }

        private void PintarPorEstadoDeCancelacion()
        {
            // Removing before adding keeps repeated loads from stacking handlers. Removing a
            // handler that was never added does nothing.
            _view.RowStyle -= EstiloRenglon;
            _view.RowStyle += EstiloRenglon;
        }

        private void EstiloRenglon(object sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so they are not styled.
            if (e.RowHandle < 0)
            {
                return;
            }
            string estado = _view.GetRowCellValue(e.RowHandle, "Cancelacion")?.ToString() ?? string.Empty;
            // Matches on the start of the text produced by DescribirEstadoCancelacion, ignoring
            // case. Cancelled rows turn gray with strikeout, and changing those texts changes the
            // coloring.
            if (estado.StartsWith("Cancelado", StringComparison.OrdinalIgnoreCase))
            {
                e.Appearance.ForeColor = System.Drawing.Color.Gray;
                e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Strikeout);
            }
            else if (estado.StartsWith("En proceso", StringComparison.OrdinalIgnoreCase))
            {
                // Rows whose cancellation is still in process get a light amber background.
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 244, 214);
            }
            else if (estado.StartsWith("Rechazada", StringComparison.OrdinalIgnoreCase))
            {
                // El SAT no acepto la cancelacion: el complemento quedo firme.
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 226, 226);
            }
        }

        private void OcultarColumna(string fieldName)
        {
            // The lookup returns null for a field the table does not have, and that case is
            // skipped.
            DevExpress.XtraGrid.Columns.GridColumn col = _view.Columns[fieldName];
            if (col != null)
            {
                col.Visible = false;
            }
        }

        /// <summary>
        /// A format is applied only when one is given. "N2" shows Monto with two decimals, and the
        /// date patterns fix the date layout.
        /// </summary>
        private void ConfigurarColumna(string fieldName, string caption, int width, string format = "")
        {
            DevExpress.XtraGrid.Columns.GridColumn col = _view.Columns[fieldName];
            if (col == null)
            {
                return;
            }
            col.Caption = caption;
            col.Width = width;
            if (!string.IsNullOrWhiteSpace(format))
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
                col.DisplayFormat.FormatString = format;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container when disposing is true and the container exists,
            // then lets the base form dispose itself.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the top panel and the grid with its read-only view. The panel is added last so it
        /// docks to the top first, and the grid fills the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            panelTop = new PanelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new GridView();
            ((ISupportInitialize)panelTop).BeginInit();
            ((ISupportInitialize)_grid).BeginInit();
            ((ISupportInitialize)_view).BeginInit();
            SuspendLayout();
            //
            // panelTop
            //
            panelTop.Dock = DockStyle.Top;
            panelTop.Location = new System.Drawing.Point(0, 0);
            panelTop.Name = "panelTop";
            panelTop.Size = new System.Drawing.Size(1084, 40);
            panelTop.TabIndex = 1;
            //
            // _grid
            //
            _grid.Dock = DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 0);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(1084, 561);
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsSelection.EnableAppearanceFocusedCell = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.DoubleClick += View_DoubleClick;
            //
            // FrmConsultaPagosCFDI
            //
            Controls.Add(_grid);
            Controls.Add(panelTop);
            Name = "FrmConsultaPagosCFDI";
            Size = new System.Drawing.Size(1100, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Consulta de Complementos de Pago";
            Load += FrmConsultaPagosCFDI_Load;
            ((ISupportInitialize)panelTop).EndInit();
            ((ISupportInitialize)_grid).EndInit();
            ((ISupportInitialize)_view).EndInit();
            ResumeLayout(false);
        }
    }
}
