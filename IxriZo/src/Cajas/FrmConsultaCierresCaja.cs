/*
 * Lists the cash-register closings in a chosen date range, and from the selected row lets the user
 * reprint it, attach payment methods to its movements that lack one, or open its waiters-and-tips
 * view. The form opens with a proposed range but does not query until Consultar is clicked.
 * Consultar runs the query on a worker task, binds the returned DataTable to the grid, relabels
 * its columns and then re-enables the row actions. Every action reads the focused row's "id"
 * through IdSeleccionado, so the buttons only act after a query has filled the grid and a row is
 * focused.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Security;
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Repetir el Corte Z/X de cualquier caja ya cerrada. Es
    /// de solo lectura sobre la venta: no cambia una sola venta, un solo producto
    /// ni un solo peso; reimprime con los datos guardados en la base.
    ///
    /// Abre sin consultar a propósito: el usuario captura el periodo y pide
    /// consultar.
    /// </summary>
    public sealed class FrmConsultaCierresCaja : XtraForm
    {
        // Si hay módulo de restaurante: sin él no se ofrece el apartado de
        // meseros y propinas.
        private bool _hayRestaurante;

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpFiltros;
        private LabelControl lblDesde;
        private DateEdit dteDesde;
        private LabelControl lblHasta;
        private DateEdit dteHasta;
        private SimpleButton btnConsultar;
        private SimpleButton btnReimprimir;
        private SimpleButton btnFormas;
        private SimpleButton btnMeseros;
        private LabelControl lblAviso;
        private GridControl grid;
        private GridView view;

        public FrmConsultaCierresCaja()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Descuadre ±n2: semáforo centralizado (solo el signo; el texto sigue
            // mostrando el monto firmado).
            view.RowCellStyle += (_, e) =>
            {
                // Only non-zero decimals in the "diferencia" column are coloured; zero, DBNull or
                // any other column keep the default look. For example, -12.50 takes the Malo pair
                // and 3.00 takes the Alerta pair.
                if (e.Column.FieldName != "diferencia" || e.CellValue is not decimal d || d == 0m) return;
                var (back, fore) = ColorSemantico.Suave(d < 0m ? ColorSemantico.Malo : ColorSemantico.Alerta);
                e.Appearance.BackColor = back;
                e.Appearance.ForeColor = fore;
            };

            // Todas las vistas guardables del cajero: layout y orden de columnas
            // recordados sin que tengan que volver a acomodar el grid cada día.
            ConsultaVistasLayoutHelper.Attach(this);
        }

        /// <summary>
        /// Runs once when the form loads, after InitializeComponent has left btnMeseros hidden and
        /// all three row actions disabled.
        /// </summary>
        private void FrmConsultaCierresCaja_Load(object sender, EventArgs e)
        {
            // El periodo se propone (últimos 30 días) pero no se consulta al abrir:
            // el cajero decide el rango que quiera antes de jalar la base.
            DateTime hoy = HorarioSistema.AhoraDelServidorOLocal().Date;
            // .Date drops the time of day, so the proposed range runs from midnight thirty days
            // back to midnight today.
            dteDesde.DateTime = hoy.AddDays(-30);
            dteHasta.DateTime = hoy;

            // A quién no tiene módulo de restaurante no se le ofrece el apartado de
            // meseros. Un fallo al preguntar deja el botón escondido, no abre un
            // apartado sin validar.
            try { _hayRestaurante = CorteRestauranteSql.ModuloActivo(); }
            catch (Exception ex)
            {
                _hayRestaurante = false;
                AppLogger.Warn("[FrmConsultaCierresCaja] no se pudo saber si hay restaurante: " + ex.Message);
            }
            // Only visibility is decided here; HabilitarAcciones still enables or disables the
            // button on every focus change, whether it is shown or not.
            btnMeseros.Visible = _hayRestaurante;
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void btnReimprimir_Click(object sender, EventArgs e) => ReimprimirSeleccionado();

        /// <summary>
        /// Passing true makes the method report, with a message, a closing that has no identifiable
        /// opening or has nothing pending.
        /// </summary>
        private void btnFormas_Click(object sender, EventArgs e) => AsignarFormasDelSeleccionado(true);

        private void btnMeseros_Click(object sender, EventArgs e) => MeserosDelSeleccionado();

        /// <summary>
        /// async void, so exceptions must be caught here; this form's handlers, and
        /// AsignarFormasDelSeleccionado after a change, start it without awaiting.
        /// </summary>
        private async void Consultar()
        {
            // El botón se desactiva mientras la consulta corre: un doble clic no lanza
            // dos (y la pantalla no queda muerta en silencio)
            if (!btnConsultar.Enabled) return;

            // Both ends are taken as whole dates with no time part; a range such as 01/03 to 01/03
            // is valid, and only an end date before the start is rejected.
            DateTime desde = dteDesde.DateTime.Date;
            DateTime hasta = dteHasta.DateTime.Date;

            if (hasta < desde)
            {
                XtraMessageBox.Show(this, "La fecha final es anterior a la inicial. Corrija el periodo y vuelva a consultar.", "Repetir corte de caja", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Alcance por tipo de cuenta: la franquicia limitada ve los cierres de
            // su tienda, quien no es administrador ni gerente los de la tienda
            // actual, y el administrador o gerente los de todas.
            bool franquiciaLimitada = FranquiciaReportGuard.AlcanceTiendas().Restringido;
            // A restricted franchise always filters by Program.IdTienda, even for an admin;
            // otherwise an admin or manager passes null and any other user passes
            // CajaService.TiendaActual.
            int? idTiendaFiltro = franquiciaLimitada ? (int?)Program.IdTienda
                : (CajaService.EsAdminOGerente ? (int?)null : CajaService.TiendaActual);

            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            try
            {
                // The database call runs off the UI thread; the form may be closed while it runs,
                // hence the IsDisposed check before touching any control.
                DataTable cierres = await Task.Run(() => CierreCajaService.ObtenerConsultaCierres(idTiendaFiltro, desde, hasta));
                if (IsDisposed) return;

                grid.DataSource = cierres;
                // Called after binding, because the columns only exist once the DataTable is the
                // DataSource.
                ConfigurarColumnas();

                lblAviso.Text = cierres.Rows.Count == 0
                    ? "No hay cierres en ese periodo. Amplíe el rango de fechas y vuelva a consultar."
                    : $"{cierres.Rows.Count:n0} cierre(s). Elija uno para reimprimirlo, asignar formas de pago" + (_hayRestaurante ? " o ver los meseros y propinas." : ".");
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                ErroresUi.Mostrar(this, "FrmConsultaCierresCaja.Consultar", "No se pudieron consultar los cierres de caja.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            }
            finally
            {
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = "Consultar";
                    btnConsultar.Enabled = true;
                    // Rebinding changes the focused row, so the action buttons are re-evaluated
                    // here, also after a failed query.
                    HabilitarAcciones();
                }
            }
        }

        private void ConfigurarColumnas()
        {
            if (view.Columns.Count == 0)
                return;

            // "id" stays hidden but remains in the view, because IdSeleccionado reads it from the
            // focused row.
            ConfigCol("id", "Id", 55, "", false);
            ConfigCol("numero_caja", "Caja", 90);
            ConfigCol("usuario", "Usuario", 140);
            ConfigCol("fecha_apertura", "Fecha apertura", 140, "dd/MM/yyyy HH:mm");
            ConfigCol("fecha_cierre", "Fecha cierre", 140, "dd/MM/yyyy HH:mm");
            ConfigCol("total_ventas", "Total ventas", 110, "n2");
            ConfigCol("efectivo_esperado", "Efectivo esperado", 120, "n2");
            ConfigCol("efectivo_contado", "Efectivo contado", 120, "n2");
            ConfigCol("diferencia", "Diferencia", 110, "n2");

            // Total del periodo visible de un vistazo al pie de la tabla
            GridColumn colVentas = view.Columns["total_ventas"];
            if (colVentas != null)
            {
                // Shown in the footer because ShowFooter is set on the view; the sum covers the
                // rows the grid shows.
                colVentas.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                colVentas.SummaryItem.DisplayFormat = "{0:n2}";
            }
        }

        /// <summary>
        /// A field missing from the result is skipped rather than failing. The format string
        /// chooses the format type by its first letter: "dd/MM/yyyy HH:mm" begins with d and
        /// becomes DateTime, while "n2" becomes Numeric. An empty format leaves the column's
        /// display format untouched.
        /// </summary>
        private void ConfigCol(string field, string caption, int width, string format = "", bool visible = true)
        {
            GridColumn col = view.Columns[field];
            if (col == null)
                return;

            col.Caption = caption;
            col.Visible = visible;
            col.Width = width;
            if (!string.IsNullOrWhiteSpace(format))
            {
                col.DisplayFormat.FormatType = format.StartsWith("d", StringComparison.OrdinalIgnoreCase)
                    ? DevExpress.Utils.FormatType.DateTime
                    : DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = format;
            }
        }

        // Abre el apartado de meseros y propinas del corte que está seleccionado,
        // con los datos guardados de ese cierre.
        private void MeserosDelSeleccionado()
        {
            // 0 means no usable row is focused; every row action stops there without a message.
            int id = IdSeleccionado();
            if (id <= 0)
                return;
            try
            {
                // Los datos del turno se leen del propio cierre
                CorteRestauranteDatos datos = CorteRestauranteSql.DelCierre(id);
                // A null result is taken as a closing with no restaurant accounts or tips.
                if (datos == null)
                {
                    XtraMessageBox.Show(this, "Este corte no tiene cuentas de restaurante ni propinas.", "Meseros y propinas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The dialog gets the closing's own stored Desde/Hasta instead of the range typed
                // in the filters; using disposes it after ShowDialog returns.
                using var frm = new Restaurante.FrmMeserosCorte(datos, datos.Desde, datos.Hasta, $"corte #{id}", id);
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaCierresCaja.MeserosDelSeleccionado",
                    "No se pudo abrir el apartado de meseros y propinas de este corte.", ex, $"cierre {id}");
            }
        }

        private void ReimprimirSeleccionado()
        {
            int id = IdSeleccionado();
            if (id <= 0)
                return;
            try
            {
                // Si el cierre trae movimientos que esta caja guardó sin forma de pago,
                // primero se le ofrece al cajero asignar con qué forma fue cada uno;
                // sin ella, el corte se imprime con un rubro «SIN FORMA».
                AsignarFormasDelSeleccionado(false);
                // Reprints from the saved closing id; nothing in the grid is changed.
                CierreCajaService.ReimprimirCierre(id);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaCierresCaja.ReimprimirSeleccionado", "No se pudo reimprimir el corte.", ex, $"cierre {id}");
            }
        }

        // Ofrece asignar su forma de pago a los movimientos del corte seleccionado
        // que se guardaron sin ella. Con avisarSiNoHay se avisa cuando no hay nada
        // que reparar; sin él (antes de reimprimir) primero se pregunta al cajero.
        private void AsignarFormasDelSeleccionado(bool avisarSiNoHay)
        {
            int idCierre = IdSeleccionado();
            if (idCierre <= 0)
                return;
            try
            {
                // A null opening means the closing's movements cannot be tied to it, so nothing is
                // offered.
                int? idCaja = MovimientosSinFormaService.AperturaDelCierre(idCierre);
                if (idCaja == null)
                {
                    // Los cierres más viejos no guardaron con qué corte se
                    // hizo cada movimiento: no hay forma honesta de saber cuáles eran
                    // suyos, y adivinar sí metería dinero ajeno.
                    if (avisarSiNoHay)
                        XtraMessageBox.Show(this,
                            "Este cierre es anterior a que el sistema guardara a qué corte pertenece cada movimiento, " +
                            "así que no se puede saber cuáles son suyos. No se puede reparar.",
                            "Sin corte identificable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!MovimientosSinFormaService.HayPendientesEnApertura(idCaja.Value))
                {
                    if (avisarSiNoHay)
                        XtraMessageBox.Show(this,
                            "Este corte no tiene movimientos sin forma de pago: todo su dinero ya está atribuido a su cuenta.",
                            "Nada que corregir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // In the reprint path the user is asked before any permission check or dialog, and
                // declining ends the method without changes.
                if (!avisarSiNoHay)
                {
                    DialogResult re = XtraMessageBox.Show(this,
                        "Este corte tiene movimientos de caja SIN FORMA DE PAGO, así que va a reimprimirse con un rubro " +
                        "«SIN FORMA» y ese dinero no aparece en ninguna cuenta.\n\n" +
                        "¿Asignarles su forma antes de imprimir?",
                        "Movimientos sin forma de pago", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (re != DialogResult.Yes)
                        return; // se imprime igual, avisado del saldo sin forma
                }

                // The permission is only requested once there are pending movements and, when
                // reprinting, the user has agreed. A refusal returns here, and when reprinting,
                // the reprint still follows.
                if (!RoleGuard.RequirePermission(this, "FUNC_CORTE_Z", "Asignar la forma de pago a movimientos de un corte ya cerrado"))
                    return;

                using var frm = new FrmAsignarFormaMovimientos(idCaja.Value, idCierre);
                frm.ShowDialog(this);
                // The reload uses whatever dates are currently in the filters, which may differ
                // from the range of the list on screen.
                if (frm.HuboCambios)
                    Consultar(); // el corte cambió: recargar la lista
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaCierresCaja.AsignarFormas",
                    "No se pudieron revisar los movimientos sin forma de pago de este corte.", ex, $"cierre {idCierre}");
            }
        }

        private int IdSeleccionado()
        {
            object val = view.GetFocusedRowCellValue("id");
            // Returns 0 when no row is focused or the id is DBNull, for example with an empty
            // grid; callers treat any value of 0 or less as no selection.
            return val != null && val != DBNull.Value ? Convert.ToInt32(val) : 0;
        }

        private void view_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            HabilitarAcciones();
        }

        /// <summary>
        /// The three actions follow the same rule, so all of them are enabled or disabled together.
        /// </summary>
        private void HabilitarAcciones()
        {
            bool hayFila = IdSeleccionado() > 0;
            btnReimprimir.Enabled = hayFila;
            btnFormas.Enabled = hayFila;
            btnMeseros.Enabled = hayFila;
        }

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when it has been assigned.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls by hand. Docked controls are laid out in reverse of the order they
        /// are added, so flpFiltros (added last) sits at the top, lblAviso below it and the grid
        /// fills the rest. The view is read-only with its footer on. AcceptButton makes Enter run
        /// Consultar, and the row actions start disabled until HabilitarAcciones finds a focused
        /// id.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            lblDesde = new LabelControl();
            dteDesde = new DateEdit();
            lblHasta = new LabelControl();
            dteHasta = new DateEdit();
            btnConsultar = new SimpleButton();
            btnReimprimir = new SimpleButton();
            btnFormas = new SimpleButton();
            btnMeseros = new SimpleButton();
            lblAviso = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            flpFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(lblDesde);
            flpFiltros.Controls.Add(dteDesde);
            flpFiltros.Controls.Add(lblHasta);
            flpFiltros.Controls.Add(dteHasta);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Controls.Add(btnReimprimir);
            flpFiltros.Controls.Add(btnFormas);
            flpFiltros.Controls.Add(btnMeseros);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 6, 6, 4);
            flpFiltros.TabIndex = 0;
            //
            // lblDesde
            //
            lblDesde.Margin = new Padding(3, 9, 3, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Del:";
            //
            // dteDesde
            //
            dteDesde.EditValue = null;
            dteDesde.Margin = new Padding(3, 5, 6, 3);
            dteDesde.Name = "dteDesde";
            dteDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dteDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dteDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dteDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dteDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dteDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dteDesde.Properties.Mask.EditMask = "dd/MM/yyyy";
            dteDesde.Properties.Mask.UseMaskAsDisplayFormat = true;
            dteDesde.Size = new Size(115, 24);
            dteDesde.TabIndex = 1;
            //
            // lblHasta
            //
            lblHasta.Margin = new Padding(3, 9, 3, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 2;
            lblHasta.Text = "al:";
            //
            // dteHasta
            //
            dteHasta.EditValue = null;
            dteHasta.Margin = new Padding(3, 5, 12, 3);
            dteHasta.Name = "dteHasta";
            dteHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            dteHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            dteHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dteHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dteHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dteHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dteHasta.Properties.Mask.EditMask = "dd/MM/yyyy";
            dteHasta.Properties.Mask.UseMaskAsDisplayFormat = true;
            dteHasta.Size = new Size(115, 24);
            dteHasta.TabIndex = 3;
            //
            // btnConsultar
            //
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 30);
            btnConsultar.TabIndex = 4;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += btnConsultar_Click;
            //
            // btnReimprimir
            //
            btnReimprimir.Enabled = false;
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new Size(110, 30);
            btnReimprimir.TabIndex = 5;
            btnReimprimir.Text = "Reimprimir";
            btnReimprimir.Click += btnReimprimir_Click;
            //
            // btnFormas
            //
            btnFormas.Enabled = false;
            btnFormas.Name = "btnFormas";
            btnFormas.Size = new Size(180, 30);
            btnFormas.TabIndex = 6;
            btnFormas.Text = "Asignar formas de pago";
            btnFormas.Click += btnFormas_Click;
            //
            // btnMeseros
            //
            btnMeseros.Enabled = false;
            btnMeseros.Name = "btnMeseros";
            btnMeseros.Size = new Size(160, 30);
            btnMeseros.TabIndex = 7;
            btnMeseros.Text = "Meseros y propinas";
            btnMeseros.Visible = false;
            btnMeseros.Click += btnMeseros_Click;
            //
            // lblAviso
            //
            lblAviso.AutoSizeMode = LabelAutoSizeMode.None;
            lblAviso.Dock = DockStyle.Top;
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new Padding(10, 4, 4, 4);
            lblAviso.Size = new Size(980, 26);
            lblAviso.TabIndex = 1;
            lblAviso.Text = "Elija el periodo y presione Consultar; después elija un cierre para reimprimirlo.";
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = false;
            view.FocusedRowChanged += view_FocusedRowChanged;
            //
            // FrmConsultaCierresCaja
            //
            AcceptButton = btnConsultar;
            ClientSize = new Size(980, 560);
            Controls.Add(grid);
            Controls.Add(lblAviso);
            Controls.Add(flpFiltros);
            Name = "FrmConsultaCierresCaja";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Repetir corte de caja";
            Load += FrmConsultaCierresCaja_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dteHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
