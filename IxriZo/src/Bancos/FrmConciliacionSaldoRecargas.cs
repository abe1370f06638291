/*
 * Compares the recharge balance reported by the provider with the store's own ledger, saves each
 * result, and lets the user list earlier results by date range. Clicking the conciliate button
 * reads the database time and the provider balance. A worker thread then reads the ledger input,
 * computes the result and saves it, and the form shows the breakdown and the colored conclusion.
 * The result on screen lives in _actual, with its saved number in _idActual; together with two
 * flags they decide whether the preliminary adjustment button is enabled. Ocupado and
 * ActualizarBotones both set that button, and every busy period in the conciliation ends by
 * recomputing it.
 */
using System;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Core.Recargas;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Recargas.Models;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;

namespace IxriZo.Bancos
{
    /// <summary>
    /// Conciliación del saldo de recargas: consulta el saldo al proveedor, lo compara contra
    /// el libro propio y guarda el resultado; desde ahí se puede proponer una póliza
    /// <b>preliminar</b> del ajuste.
    /// </summary>
    public partial class FrmConciliacionSaldoRecargas : XtraForm
    {
        public FrmConciliacionSaldoRecargas()
        {
            InitializeComponent();
            // The designer controls must exist before ConfigurarUi binds and formats the grids.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The grid enhancements are applied once here. Later refreshes only rebind data and
            // reapply captions and formats.
            GridViewHelper.AplicarTodasMejoras(_vistaDetalle);
            GridViewHelper.AplicarTodasMejoras(_vistaHistorial);

            // _detalle already holds the empty four-column table from its field initializer, so
            // the detail grid shows its headers before any conciliation runs.
            _gridDetalle.DataSource = _detalle;
            FormatearDetalle();
        }

        private void FrmConciliacionSaldoRecargas_Load(object sender, EventArgs e)
        {
            // A true result from BancosAcceso.CerrarSiNoProcede stops the load here, before the
            // schema probe and the date defaults.
            if (BancosAcceso.CerrarSiNoProcede(this))
            {
                return;
            }

            // Esta base no tiene dónde guardar las conciliaciones (la V716 no se ha aplicado):
            // se le dice al cajero qué hacer y no se abre una pantalla sin salida.
            ResultadoSonda sonda = ConciliacionSaldoRecargasService.SondearEsquema();
            if (!sonda.Disponible)
            {
                SondaEsquema.Avisar(this, sonda, "FrmConciliacionSaldoRecargas.Esquema",
                    "Esta base todavía no tiene dónde guardar las conciliaciones del saldo de "
                    + "recargas: falta aplicarle la actualización de la base (V716). Se aplica sola "
                    + "al entrar a Administración con esta versión, o con «Verificar/Reparar tablas».",
                    Text, MessageBoxIcon.Warning);

                // Once the window handle exists, the close is posted with BeginInvoke so it runs
                // after this Load handler returns instead of inside it. Without a handle, Close is
                // called directly.
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(Close));
                }
                else
                {
                    Close();
                }

                return;
            }

            // The history range defaults to the last 90 days by the system clock. Both editors get
            // midnight values: today minus 90 days, and today.
            DateTime hoy = HorarioSistema.Ahora().Date;
            _dtDesde.DateTime = hoy.AddDays(-90);
            _dtHasta.DateTime = hoy;

            // Passing null paints the neutral color and keeps the designer's instruction text,
            // because PintarConclusion only replaces the text when given a result.
            PintarConclusion(null);
        }

        // ---------------------------------------------------------------------
        // Conciliar ahora
        // ---------------------------------------------------------------------

        private async void BtnConciliar_Click(object sender, EventArgs e)
        {
            // The permission is checked before the credentials are read or anything is shown as
            // busy, so a refusal leaves the form untouched.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BANCOS_CONCILIA_SALDO", "Conciliar el saldo con el proveedor de recargas"))
            {
                return;
            }

            // Las credenciales salen de la configuración de ESTA caja, como en cualquier venta de
            // recarga. Sin ellas (caja sólo de depósitos, o recién instalada) no hay nada que
            // consultar, y se le dice al cajero en vez de intentar y fallar.
            EmidaOptions opts;
            try
            {
                // Any exception while building the options is logged and reported. The method
                // stops before Ocupado(true), so no button is left disabled.
                opts = RecargaService.BuildDefaultOptionsFromConfig();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[ConciliacionSaldoRecargas] credenciales: " + ex.Message, ex);
                XtraMessageBox.Show(this,
                    "No se pudo leer la configuración de recargas de esta caja. Revise "
                    + "Configuración del sistema → Recargas.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both TerminalId and ClerkId are required. A blank or whitespace-only value in either
            // one stops here with an informational message.
            if (string.IsNullOrWhiteSpace(opts.TerminalId) || string.IsNullOrWhiteSpace(opts.ClerkId))
            {
                XtraMessageBox.Show(this,
                    "Esta caja no tiene capturadas las credenciales del proveedor de recargas "
                    + "(Terminal ID y Clerk ID), así que no puede consultarle el saldo. Concilie "
                    + "desde una caja que venda recargas, o capture las credenciales en "
                    + "Configuración del sistema → Recargas.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // From here on, every exit path calls Ocupado(false, …). That re-enables the
            // conciliate button and recomputes the adjustment button.
            Ocupado(true, "Consultando el saldo al proveedor…");

            try
            {
                // 1) La hora de la base (fuera del hilo de la UI) y el saldo del proveedor.
                DateTime instante = await Task.Run<DateTime>(delegate
                {
                    // The timestamp comes from the database server, not the local clock. It is
                    // read on a pool thread with its own connection, which is disposed when the
                    // lambda returns. This same instante is later passed to both Leer and Guardar.
                    using (SqlConnection connFactory = SqlConnectionFactory.OpenNew("BtnConciliar_Click", "C:\\ixrizo-inst\\IxriZo\\Bancos\\FrmConciliacionSaldoRecargas.cs"))
                    {
                        return ConciliacionSaldoRecargasService.AhoraBase(connFactory, null);
                    }
                });

                EmidaBalanceResponse resp;
                // The token cancels after the larger of 15 seconds and the configured timeout plus
                // 10. A TimeoutSeconds of 30 gives 40 seconds, while 0 or 3 gives 15. The
                // cancellation surfaces as the OperationCanceledException caught below.
                using (System.Threading.CancellationTokenSource cts =
                       new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(15, opts.TimeoutSeconds + 10))))
                {
                    EmidaSoapClient client = new EmidaSoapClient(opts, null, null);
                    resp = await client.GetAccountBalanceAsync(cts.Token);
                }

                // Two cases stop here without saving: a failed reply, and a successful reply whose
                // balance could not be read. For a failed reply with Message "x" and ResponseCode
                // "12", the text ends «x» (código 12). With both blank, it ends in a plain period.
                if (!resp.IsSuccessful || !resp.SaldoLeido)
                {
                    string motivo = !resp.IsSuccessful
                        ? "El proveedor no contestó el saldo"
                          + (string.IsNullOrWhiteSpace(resp.Message) ? "" : ": «" + resp.Message.Trim() + "»")
                          + (string.IsNullOrWhiteSpace(resp.ResponseCode) ? "." : " (código " + resp.ResponseCode + ").")
                        : "El proveedor contestó, pero su respuesta no trae el saldo en un "
                          + "formato que se pueda leer.";

                    XtraMessageBox.Show(this,
                        motivo + "\n\nNo se guardó ninguna conciliación: sin el saldo del proveedor "
                        + "no hay contra qué comparar. Vuelva a intentarlo en un momento.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Ocupado(false, "No se pudo consultar el saldo al proveedor.");
                    return;
                }

                Ocupado(true, "Comparando contra el libro…");

                // 2) El libro propio y el cruce (base, en otro hilo) y el guardado del acta.
                string terminal = RedaccionSensible.Enmascarar(opts.TerminalId, false);
                // The terminal id was masked just above, before it is stored. The user, register
                // and store ids are read here on the UI thread, so the worker lambda only uses
                // captured copies. Any of them may be null and is passed on as is.
                int? idUsuario = Program.UsuarioActual?.IdUsuario;
                int? idCaja = ContextoCaja.IdCaja;
                int? idTienda = ContextoCaja.IdTienda;

                (ResultadoConciliacion r, int id) = await Task.Run<(ResultadoConciliacion, int)>(delegate
                {
                    // Leer, Conciliar and Guardar run in that order on one connection. Guardar
                    // needs both the entrada and the resultado, so if Leer or Conciliar throws,
                    // Guardar is never reached.
                    using (SqlConnection connFactory = SqlConnectionFactory.OpenNew("BtnConciliar_Click", "C:\\ixrizo-inst\\IxriZo\\Bancos\\FrmConciliacionSaldoRecargas.cs"))
                    {
                        EntradaConciliacion entrada = ConciliacionSaldoRecargasService.Leer(
                            connFactory, null, resp.Balance, instante, opts.MerchantId);

                        // Conciliar takes no connection. The database work happens only in Leer
                        // and Guardar around it.
                        ResultadoConciliacion resultado = ConciliacionSaldoRecargas.Conciliar(entrada);

                        int idNuevo = ConciliacionSaldoRecargasService.Guardar(
                            connFactory, null, instante, terminal, entrada, resultado,
                            idUsuario, idCaja, idTienda);

                        return (resultado, idNuevo);
                    }
                });

                // A freshly saved result is passed as the latest and without a póliza, so the
                // adjustment button then depends only on PuedeProponerPoliza. Switching the tab
                // makes the result visible even if the user was on the history tab.
                Mostrar(r, id, esLaUltima: true, tienePoliza: false);
                _tabs.SelectedTabPage = _tabConciliacion;
                Ocupado(false, $"Conciliación número {id} guardada ({instante.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}).");
            }
            catch (EmidaException ex)
            {
                // Catch order matters: the provider exception and the timeout cancellation are
                // caught first. The general handler takes everything else, including failures in
                // AhoraBase, Leer or Guardar.
                AppLogger.Error("[ConciliacionSaldoRecargas] proveedor: " + ex.Message, ex);
                XtraMessageBox.Show(this,
                    "No se pudo consultar el saldo al proveedor: " + ex.Message + "\n\n"
                    + "No se guardó ninguna conciliación. Vuelva a intentarlo en un momento.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Ocupado(false, "No se pudo consultar el saldo al proveedor.");
            }
            catch (OperationCanceledException)
            {
                // The timeout is only shown to the user, not logged, unlike the other two
                // failures.
                XtraMessageBox.Show(this,
                    "El proveedor tardó demasiado en contestar el saldo. No se guardó ninguna "
                    + "conciliación; vuelva a intentarlo en un momento.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Ocupado(false, "El proveedor no contestó a tiempo.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("[ConciliacionSaldoRecargas] " + ex.Message, ex);
                XtraMessageBox.Show(this,
                    "No se pudo completar la conciliación (falla al leer o guardar en la base). "
                    + "No se guardó nada; vuelva a intentarlo y, si persiste, revise la conexión "
                    + "con el servidor.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Ocupado(false, "No se pudo completar la conciliación.");
            }
        }

        private void BtnPoliza_Click(object sender, EventArgs e)
        {
            // Nothing happens unless there is a shown result, its saved id, and a result that
            // allows a póliza.
            if (_actual == null || !_idActual.HasValue || !_actual.PuedeProponerPoliza)
            {
                return;
            }

            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_BANCOS_CONCILIA_SALDO", "Proponer la póliza preliminar del ajuste del saldo de recargas"))
            {
                return;
            }

            // The dialog receives the saved conciliation number and the suggested adjustment. Only
            // an OK result marks this result as having a póliza; any other result leaves the
            // button and the status text as they were.
            using (FrmAjusteSaldoRecargas frm = new FrmAjusteSaldoRecargas(_idActual.Value, _actual.AjusteSugerido))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // El acta ya tiene póliza: se le dice y se cierra en vivo ese botón.
                _actualTienePoliza = true;
                ActualizarBotones();
                // The status line shows the dialog's Resultado text in place of the conciliation
                // message.
                _lblEstado.Text = frm.Resultado;
            }
        }

        // ---------------------------------------------------------------------
        // Conciliaciones anteriores
        // ---------------------------------------------------------------------

        private void BtnHistorial_Click(object sender, EventArgs e)
        {
            // Only the date parts are used, so both ends reach the service as midnight values.
            DateTime desde = _dtDesde.DateTime.Date;
            DateTime hasta = _dtHasta.DateTime.Date;

            // Both empty editors and a reversed range fail this check, since the check treats
            // DateTime.MinValue as no date chosen. Equal dates are accepted.
            if (desde == DateTime.MinValue || hasta == DateTime.MinValue || desde > hasta)
            {
                XtraMessageBox.Show(this,
                    "Elija un rango de fechas válido: «Desde» no puede ser posterior a «Hasta».",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Unlike the conciliation, this query runs synchronously on the UI thread. Each
                // call binds a new table and reapplies captions and formats to it.
                DataTable lista = ConciliacionSaldoRecargasService.Historial(desde, hasta);
                _gridHistorial.DataSource = lista;
                FormatearHistorial();

                // For example, three rows give "3 conciliación(es)…" together with the
                // double-click hint.
                _lblEstado.Text = lista.Rows.Count == 0
                    ? "No hay conciliaciones guardadas en ese rango."
                    : $"{lista.Rows.Count} conciliación(es). Doble clic en una para verla completa.";
            }
            catch (Exception ex)
            {
                // If Historial throws, the grid keeps its previous table and the status text is
                // not changed.
                AppLogger.Error("[ConciliacionSaldoRecargas] historial: " + ex.Message, ex);
                XtraMessageBox.Show(this,
                    "No se pudieron leer las conciliaciones anteriores (falla al consultar la base).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------------------------------------------------------------------
        // Pintado
        // ---------------------------------------------------------------------

        private void Mostrar(ResultadoConciliacion r, int id, bool esLaUltima, bool tienePoliza)
        {
            // These four fields drive ActualizarBotones and BtnPoliza_Click. They are set before
            // the grid is rebuilt so the button update at the end sees the new result.
            _actual = r;
            _idActual = id;
            _actualEsLaUltima = esLaUltima;
            _actualTienePoliza = tienePoliza;

            // El desglose se hace de nuevo en una tabla nueva.
            _detalle = NuevoDetalle();
            // A null Cuantos is stored as DBNull, so its Operaciones cell stays blank. Tipo is
            // stored as the enum name, which VistaDetalle_RowStyle compares against "Resultado"
            // and "Saldo".
            foreach (RenglonConciliacion renglon in r.Renglones)
            {
                _detalle.Rows.Add(
                    renglon.Concepto,
                    renglon.Cuantos.HasValue ? (object)renglon.Cuantos.Value : DBNull.Value,
                    renglon.Importe,
                    renglon.Tipo.ToString());
            }

            // After rebinding, FormatearDetalle must run again because it recreates the columns
            // from the new table.
            _gridDetalle.DataSource = _detalle;
            FormatearDetalle();
            PintarConclusion(r);

            ActualizarBotones();
        }

        /// <summary>
        /// La conclusión a color: neutro mientras no hay una conciliación concluyente, bueno si
        /// cuadró y alerta si no. El saldo se lee de un vistazo sin tener que ir al desglose.
        /// </summary>
        private void PintarConclusion(ResultadoConciliacion? r)
        {
            System.Drawing.Color color;
            // A null or non-conclusive result gives the neutral color. A conclusive one is good
            // only when Diferencia is exactly zero, so a difference of 0.01 already paints the
            // alert color.
            if (r == null || !r.Concluyente)
            {
                color = ColorSemantico.Neutro;
            }
            else
            {
                color = r.Diferencia == 0m
                    ? ColorSemantico.Bueno
                    : ColorSemantico.Alerta;
            }

            (System.Drawing.Color fondo, System.Drawing.Color texto) = ColorSemantico.Suave(color);
            // ColorSemantico.Suave turns the chosen color into a background and text pair. The Use
            // flags below make the label apply these appearance colors.
            _lblConclusion.Appearance.BackColor = fondo;
            _lblConclusion.Appearance.ForeColor = texto;
            _lblConclusion.Appearance.Options.UseBackColor = true;
            _lblConclusion.Appearance.Options.UseForeColor = true;
            _lblConclusion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // The text is replaced only when a result is given; null keeps whatever the label
            // already shows.
            if (r != null)
            {
                _lblConclusion.Text = r.Conclusion;
            }
        }

        private void ActualizarBotones()
        {
            // All four conditions must hold: a shown result, which allows a póliza, is the latest,
            // and has no póliza yet. A result shown with esLaUltima false keeps the button off.
            _btnPoliza.Enabled = _actual != null
                && _actual.PuedeProponerPoliza
                && _actualEsLaUltima
                && !_actualTienePoliza;
        }

        /// <param name="ocupado">True mientras se consulta al proveedor o se lee la base.</param>
        private void Ocupado(bool ocupado, string estado)
        {
            // While busy, the adjustment button is forced off whatever result is on screen. On
            // leaving the busy state it is recomputed rather than restored, so it reflects any
            // result shown in between.
            _btnConciliar.Enabled = !ocupado;
            if (ocupado)
            {
                _btnPoliza.Enabled = false;
            }
            else
            {
                ActualizarBotones();
            }

            // The wait cursor and the status text follow the same flag, so both clear together.
            UseWaitCursor = ocupado;
            _lblEstado.Text = estado;
        }

        /// <summary>
        /// Negrita en los renglones «Resultado» y «Saldo» del desglose.
        /// </summary>
        private void VistaDetalle_RowStyle(object? sender, DevExpress.XtraGrid.Views.Grid.RowStyleEventArgs e)
        {
            // Negative handles belong to rows without data, such as group rows, so there is no
            // Tipo to read.
            if (e.RowHandle < 0)
            {
                return;
            }

            // The Tipo column is hidden but still present in the data source, so it can be read
            // here. A null cell becomes an empty string and matches neither value.
            string tipo = Convert.ToString(_vistaDetalle.GetRowCellValue(e.RowHandle, "Tipo"), CultureInfo.InvariantCulture) ?? "";
            if (tipo == "Resultado" || tipo == "Saldo")
            {
                e.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            }

        }

        // ---------------------------------------------------------------------
        // Formato de las tablas
        // ---------------------------------------------------------------------

        private static DataTable NuevoDetalle()
        {
            // Cuantos is typed int, which is why Mostrar writes DBNull rather than null for a
            // missing count.
            return new DataTable
            {
                Columns =
                {
                    { "Concepto", typeof(string) },
                    { "Cuantos", typeof(int) },
                    { "Importe", typeof(decimal) },
                    { "Tipo", typeof(string) },
                },
            };
        }

        private void FormatearDetalle()
        {
            // PopulateColumns rebuilds the columns from the current source, which drops earlier
            // captions and formats. That is why every rebind calls this method again. Turning
            // AutoPopulateColumns off afterwards keeps the grid from regenerating the columns by
            // itself.
            _vistaDetalle.PopulateColumns();
            Encabezar(_vistaDetalle, "Concepto", "Concepto");
            Encabezar(_vistaDetalle, "Cuantos", "Operaciones");
            Encabezar(_vistaDetalle, "Importe", "Importe", dinero: true);

            // Tipo is hidden only from view; VistaDetalle_RowStyle still reads it to decide which
            // rows are bold.
            GridColumn? tipo = _vistaDetalle.Columns["Tipo"];
            if (tipo != null)
            {
                tipo.Visible = false;
            }

            _vistaDetalle.OptionsView.ShowFooter = false;
            _vistaDetalle.OptionsBehavior.AutoPopulateColumns = false;
            _vistaDetalle.OptionsView.RowAutoHeight = true;

            // The memo editor, together with RowAutoHeight, lets long concept texts wrap over
            // several lines instead of being cut off.
            GridColumn? concepto = _vistaDetalle.Columns["Concepto"];
            if (concepto != null)
            {
                concepto.ColumnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit();
            }

            _vistaDetalle.BestFitColumns();
        }

        private void FormatearHistorial()
        {
            // The keys are the column names expected in the table from Historial. Keys missing
            // from the table are skipped by Encabezar, and table columns not listed keep their
            // default captions.
            System.Collections.Generic.Dictionary<string, string> columnas = new System.Collections.Generic.Dictionary<string, string>
            {
                { "Numero", "Número" },
                { "Fecha", "Fecha" },
                { "SaldoProveedor", "Saldo del proveedor" },
                { "SaldoLibro", "Saldo del libro" },
                { "SaldoEsperado", "Debería reportar" },
                { "Diferencia", "Diferencia" },
                { "Concluyente", "Concluyó" },
                { "Terminal", "Terminal" },
                { "Caja", "Caja" },
                { "ConcilioPor", "Concilió" },
                { "PolizaPreliminar", "Póliza preliminar" },
                { "ImportePoliza", "Importe de la póliza" },
                { "MotivoPoliza", "Motivo del ajuste" },
                { "Conclusion", "Conclusión" },
            };

            _vistaHistorial.PopulateColumns();
            foreach (System.Collections.Generic.KeyValuePair<string, string> c in columnas)
            {
                // Five columns get the money format: the three balances, the difference and the
                // póliza amount.
                Encabezar(_vistaHistorial, c.Key, c.Value,
                    dinero: c.Key == "SaldoProveedor" || c.Key == "SaldoLibro"
                        || c.Key == "SaldoEsperado" || c.Key == "Diferencia"
                        || c.Key == "ImportePoliza");
            }

            GridColumn? fecha = _vistaHistorial.Columns["Fecha"];
            if (fecha != null)
            {
                // Only the date column gets a day, month, year, hour and minute format. Other
                // non-money columns keep the grid defaults.
                fecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                fecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            }

            _vistaHistorial.BestFitColumns();
        }

        /// <summary>
        /// Encabezado con nombre en español y, si el campo es dinero, formato de moneda
        /// (<c>es-MX</c>).
        /// </summary>
        private static void Encabezar(GridView vista, string campo, string titulo, bool dinero = false)
        {
            // A column that is not present is skipped silently, so captions can be listed for
            // fields a table may lack.
            GridColumn? columna = vista.Columns[campo];
            if (columna == null)
            {
                return;
            }

            columna.Caption = titulo;
            if (!dinero)
            {
                return;
            }

            // C2 with es-MX shows two decimals, the peso sign and comma grouping; for example,
            // 1234.5 shows as $1,234.50.
            columna.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            columna.DisplayFormat.FormatString = "C2";
            columna.DisplayFormat.Format = CultureInfo.GetCultureInfo("es-MX");
        }

        // ---------------------------------------------------------------------
        // Estado
        // ---------------------------------------------------------------------

        private IxriZo.Contabilidad.BandaContable _banda = null!;
        private DevExpress.XtraEditors.SimpleButton _btnConciliar = null!;
        private DevExpress.XtraEditors.SimpleButton _btnPoliza = null!;

        private DevExpress.XtraTab.XtraTabControl _tabs = null!;
        private DevExpress.XtraTab.XtraTabPage _tabConciliacion = null!;
        private DevExpress.XtraGrid.GridControl _gridDetalle = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView _vistaDetalle = null!;
        private DevExpress.XtraEditors.LabelControl _lblConclusion = null!;

        private DevExpress.XtraTab.XtraTabPage _tabHistorial = null!;
        private DevExpress.XtraGrid.GridControl _gridHistorial = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView _vistaHistorial = null!;
        private IxriZo.Contabilidad.BandaContable _bandaHistorial = null!;
        private System.Windows.Forms.FlowLayoutPanel _piezaDesde = null!;
        private DevExpress.XtraEditors.LabelControl _lblDesde = null!;
        private DevExpress.XtraEditors.DateEdit _dtDesde = null!;
        private System.Windows.Forms.FlowLayoutPanel _piezaHasta = null!;
        private DevExpress.XtraEditors.LabelControl _lblHasta = null!;
        private DevExpress.XtraEditors.DateEdit _dtHasta = null!;
        private DevExpress.XtraEditors.SimpleButton _btnHistorial = null!;

        private DevExpress.XtraEditors.LabelControl _lblEstado = null!;

        /// <summary>
        /// This starts as the empty four-column table so ConfigurarUi can bind and format before
        /// any result exists. Mostrar replaces it with a new table each time.
        /// </summary>
        private DataTable _detalle = NuevoDetalle();

        /// <summary>
        /// _actual is the result on screen and _idActual its saved number. Both stay null until the
        /// first Mostrar, which keeps BtnPoliza_Click and ActualizarBotones inert.
        /// </summary>
        private ResultadoConciliacion? _actual;
        private int? _idActual;
        /// <summary>
        /// These two flags are set by Mostrar, and _actualTienePoliza is also set after an accepted
        /// adjustment dialog. Either one can block the adjustment button.
        /// </summary>
        private bool _actualEsLaUltima;
        private bool _actualTienePoliza;
    }
}
