/*
 * Lists laundry orders for a chosen period in a read-only grid, with a status line of counts and
 * money totals and export to Excel or a print preview. The filter bar mounted at construction
 * raises Consultar and Limpiado. Consultar checks the dates, builds a filter clause from the
 * Columnas mapping, and runs the service query on a background task. It then binds the returned
 * DataTable, sets captions and formats, trims meaningless footer sums and computes totals.
 * _consultando blocks re-entry while a query runs, _yaConsulto plus a bound source gate export,
 * and Estado feeds one text to both the label and the empty-grid message.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// Listado de las ÓRDENES DE LAVANDERÍA en un periodo: quién la recibió y entregó, fecha y
    /// hora de recepción, prometida y entrega, a nombre de quién, el total. Exportable a Excel y
    /// por vista previa.
    /// </summary>
    public sealed class FrmConsultaOrdenesLavanderia : XtraForm
    {
        /// <summary>
        /// Shown in the totals label and drawn over the empty grid until the first query, and again
        /// after the filters are cleared.
        /// </summary>
        private const string TextoInicial = "Elija el periodo y presione Consultar.";
        private const string TextoConsultar = "Consultar";

        /// <summary>Dónde menciona cada campo la consulta, para ocultar los que su consumidor no usa.</summary>
        private static readonly FiltroMovimientosColumnas Columnas = new()
        {
            ColFecha = "o.FechaRecepcion",
            ColTienda = "o.IdTienda",
            ColCaja = "o.IdCaja",
            ColCajero = "o.IdUsuarioRecibe"
        };

        /// <summary>
        /// Assigned in ConfigurarUi, which the constructor runs right after InitializeComponent.
        /// </summary>
        private FiltroMovimientosBar _filtros = null!;
        /// <summary>
        /// _yaConsulto turns true only after a successful bind and false on clear or failure.
        /// _consultando stays true from just before the background query until its finally block,
        /// and makes both CargarDatos and Exportar return early.
        /// </summary>
        private bool _yaConsulto, _consultando;

        private System.ComponentModel.IContainer? components = null;
        private LabelControl _lblTotales = null!;
        private GridControl _grid = null!;
        private GridView _view = null!;
        private PanelControl _pnlAcciones = null!;
        private FlowLayoutPanel _flpAcciones = null!;
        private SimpleButton _btnExcel = null!;
        private SimpleButton _btnVistaPrevia = null!;
        /// <summary>
        /// Read by View_CustomDrawEmptyForeground, so the grid shows the same message as the label
        /// whenever it has no rows.
        /// </summary>
        private string _textoVacio = TextoInicial;

        public FrmConsultaOrdenesLavanderia()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Bringing the Fill-docked grid to the front makes it dock last, so it takes only the
            // space left after the filter bar and the other docked controls.
            _filtros = FiltroMovimientosBar.Montar(this);
            _grid.BringToFront();
            _filtros.SincronizarVisibilidad(Columnas);
            _filtros.Consultar += CargarDatos;
            _filtros.Limpiado += Limpiar;
        }

        private void FrmConsultaOrdenesLavanderia_Load(object? sender, EventArgs e)
        {
            // A failure here reports the error but leaves the form open with the filters as they
            // are.
            try { _filtros.Cargar(); }
            catch (Exception ex) { ErroresUi.Mostrar(this, "FrmConsultaOrdenesLavanderia.Load", "No se pudieron cargar las tiendas, las cajas y los usuarios del filtro.", ex); }
        }

        // ---------------------------------------------------------------- exportar --

        private void BtnVistaPrevia_Click(object? sender, EventArgs e) => Exportar(pdf: true);
        private void BtnExcel_Click(object? sender, EventArgs e) => Exportar(pdf: false);

        // ----------------------------------------------------------------- eventos --

        private void View_CustomDrawEmptyForeground(object? sender, CustomDrawEventArgs e)
            => e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);

        private void View_RowStyle(object? sender, RowStyleEventArgs e)
        {
            // Negative handles do not refer to data rows, so only real rows are styled.
            if (e.RowHandle < 0) return;
            try
            {
                // A missing or null value becomes an empty string and matches neither case,
                // leaving the default look.
                var situacion = _view.GetRowCellValue(e.RowHandle, "Situacion")?.ToString() ?? string.Empty;
                // Cancelled orders are dimmed and struck through; overdue ones get the soft colour
                // pair for a bad state.
                if (situacion == "Cancelada")
                {
                    e.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
                    e.Appearance.Options.UseForeColor = true;
                    e.Appearance.FontStyleDelta = System.Drawing.FontStyle.Strikeout;
                    e.Appearance.Options.UseFont = true;
                }
                else if (situacion == "Vencida")
                {
                    (System.Drawing.Color fondo, System.Drawing.Color texto) = ColorSemantico.Suave(ColorSemantico.Malo);
                    e.Appearance.BackColor = fondo;
                    e.Appearance.ForeColor = texto;
                    e.Appearance.Options.UseBackColor = true;
                    e.Appearance.Options.UseForeColor = true;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ datos --

        private void Limpiar()
        {
            // Clearing also resets _yaConsulto, so export asks for a new query first.
            VaciarRejilla();
            _yaConsulto = false;
            Estado(TextoInicial);
        }

        private void VaciarRejilla()
        {
            // The finally block always releases the view's update lock, even if clearing throws.
            _view.BeginUpdate();
            try
            {
                // Dropping the columns means the next binding starts without captions, widths or
                // summaries left from an earlier result.
                _view.Columns.Clear();
                _grid.DataSource = null;
            }
            finally { _view.EndUpdate(); }
        }

        /// <summary>Pone el texto de la barra y el de la rejilla vacía.</summary>
        private void Estado(string texto, System.Drawing.Color? color = null)
        {
            _textoVacio = texto;
            _lblTotales.Text = texto;
            if (color.HasValue) _lblTotales.Appearance.ForeColor = color.Value;
            // Tied to whether a colour was given, so a plain message after a coloured error
            // returns to the default text colour.
            _lblTotales.Appearance.Options.UseForeColor = color.HasValue;
            // Forces a repaint so the empty-grid text picks up the new _textoVacio.
            _grid.Invalidate();
        }

        private void PonerConsultando(bool consultando)
        {
            // Consult, clear and both export buttons stay disabled for the whole query, so the
            // grid cannot be cleared or exported while a result is still pending.
            UseWaitCursor = consultando;
            _filtros.BtnConsultar.Enabled = !consultando;
            _filtros.BtnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
            _filtros.BtnLimpiar.Enabled = !consultando;

            _btnExcel.Enabled = !consultando;
            _btnVistaPrevia.Enabled = !consultando;
        }

        private void Exportar(bool pdf)
        {
            if (_consultando) return;
            // Export needs a successful query whose table is still bound; a failed or cleared
            // query leaves the source null.
            if (!_yaConsulto || _grid.DataSource == null)
            {
                XtraMessageBox.Show(this, "Primero consulte.", "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                if (pdf)
                {
                    PdfExportHelper.MostrarVistaPrevia(_grid, Text);
                    return;
                }

                // The default name carries a timestamp from the system clock helper, so repeated
                // exports do not share a name.
                var path = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx",
                    $"OrdenesLavanderia_{Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");
                // An empty or blank path ends the export without any message.
                if (string.IsNullOrWhiteSpace(path)) return;
                PdfExportHelper.ExportarXlsx(_grid, path, Text);
                XtraMessageBox.Show(this, "Se exportó a:\n" + path, "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaOrdenesLavanderia.Exportar",
                    pdf ? "No se pudo abrir la vista previa de las órdenes." : "No se pudieron exportar las órdenes a Excel.", ex);
            }
        }

        private async void CargarDatos()
        {
            if (_consultando) return;

            // Both editors must hold DateTime values before FechaDesde and FechaHasta are read.
            if (_filtros.Desde.EditValue is not DateTime || _filtros.Hasta.EditValue is not DateTime)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var desde = _filtros.FechaDesde;
            var hasta = _filtros.FechaHasta;
            // Equal dates are accepted; only an end before the start is rejected.
            if (hasta < desde)
            {
                XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _filtros.SincronizarVisibilidad(Columnas);
            // The dates are not part of this clause; they are bound below as @desde and @hasta.
            string where = _filtros.ConstruirWhere(Columnas);

            // Set before the await, so a second Consultar raised during the query returns at the
            // top.
            _consultando = true;
            PonerConsultando(true);
            Estado("Consultando…");

            try
            {
                // desde and hasta were read on the UI thread, so the worker lambda adds them as
                // parameters without touching any control.
                DataTable dt = await Task.Run(() => LavanderiaService.ConsultarOrdenes(where, cmd =>
                {
                    cmd.Parameters.AddWithValue("@desde", desde);
                    cmd.Parameters.AddWithValue("@hasta", hasta);
                }));
                // The await resumes on the UI thread; if the form closed meanwhile, its controls
                // are disposed and must not be touched.
                if (IsDisposed) return;

                _grid.DataSource = dt;
                _yaConsulto = true;
                // Columns are looked up by field name in the bound view, so this must follow
                // binding; any name the result lacks is skipped.
                ConfigurarColumnas();
                GridViewHelper.AplicarTodasMejoras(_view);
                // Runs after the grid helper, so any footer sums set on the id columns are
                // cleared.
                QuitarTotalesSinSentido();
                MostrarTotales(dt);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // The grid is emptied on failure so no earlier result stays on screen under the
                // error text.
                VaciarRejilla();
                _yaConsulto = false;
                var folio = ErroresUi.Mostrar(this, "FrmConsultaOrdenesLavanderia.CargarDatos",
                    "No se pudieron consultar las órdenes de lavandería del periodo.", ex,
                    contexto: $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                // The folio returned by ErroresUi is put in the status text, so the user can cite
                // it when reporting the failure.
                Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.", ColorSemantico.Neutro);
            }
            finally
            {
                // The flag is always reset, even if the form was disposed, so the guard never
                // stays stuck.
                _consultando = false;
                if (!IsDisposed) PonerConsultando(false);
            }
        }

        private void ConfigurarColumnas()
        {
            // Sets caption and visibility, and changes the width only when ancho is positive, so
            // hidden columns keep their default width.
            void GAT(string campo, string caption, int ancho = 0, bool visible = true)
            {
                var c = _view.Columns[campo];
                if (c == null) return;
                c.Caption = caption;
                c.Visible = visible;
                if (ancho > 0) c.Width = ancho;
            }

            void Fecha(string campo, string caption, int ancho)
            {
                var c = _view.Columns[campo];
                if (c == null) return;
                c.Caption = caption;
                c.Width = ancho;
                // Date columns show day, month, year, hours and minutes.
                c.DisplayFormat.FormatType = FormatType.DateTime;
                c.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            }

            // The ids stay in the view for row lookups but are hidden from the user.
            GAT("IdOrden", "Id", visible: false);
            GAT("IdVenta", "Id venta", visible: false);
            GAT("Folio", "Folio", 110, true);
            Fecha("FechaRecepcion", "Recibida", 125);
            Fecha("FechaPrometida", "Prometida", 125);
            Fecha("FechaEntrega", "Entregada", 125);
            GAT("NombreCliente", "Cliente", 180, true);
            GAT("TelefonoCliente", "Teléfono", 100, true);
            GAT("Estatus", "Estatus", 110, true);
            GAT("Ubicacion", "Ubicación", 100, true);
            GAT("EsExpress", "Urgente", 70, true);
            GAT("FolioVenta", "Folio venta", 110, true);
            GAT("Tienda", "Tienda", 120, true);
            GAT("Recibio", "Recibió", 120, true);
            GAT("Entrego", "Entregó", 120, true);
            GAT("Saldo", "Por cobrar", 100, true);
            GAT("Situacion", "Situación", 100, true);
            GAT("Observaciones", "Observaciones", 200, true);
        }

        /// <summary>
        /// Una suma de los ids o de las claves de venta no significa nada y solo hace ruido en el
        /// pie; el resto conserva el total de siempre.
        /// </summary>
        private void QuitarTotalesSinSentido()
        {
            foreach (var nombre in new[] { "IdOrden", "IdVenta" })
                _view.Columns[nombre]?.Summary.Clear();
        }

        private void MostrarTotales(DataTable dt)
        {
            // An empty result shows a notice instead of zero totals; the same text appears over
            // the empty grid.
            if (dt.Rows.Count == 0)
            {
                Estado("No hay órdenes en el periodo y con los filtros elegidos.");
                return;
            }

            decimal total = 0, anticipo = 0, saldo = 0, canceladas = 0;
            int entregadas = 0, vencidas = 0;
            foreach (DataRow r in dt.Rows)
            {
                var situacion = r["Situacion"]?.ToString() ?? string.Empty;
                var monto = Dec(r["Total"]);
                // Cancelled amounts are kept apart and excluded from total, advance, balance and
                // the counts. For example, 100 delivered, 50 cancelled and 80 overdue with 30
                // advanced gives Total $180.00 and Canceladas $50.00.
                if (situacion == "Cancelada")
                {
                    canceladas += monto;
                    continue;
                }

                total += monto;
                anticipo += Dec(r["Anticipo"]);
                saldo += Dec(r["Saldo"]);
                if (situacion == "Entregada") entregadas++;
                if (situacion == "Vencida") vencidas++;
            }

            // The leading count is every row, cancelled ones included; the Canceladas part appears
            // only when some cancelled amount is above zero.
            Estado($"{dt.Rows.Count} orden(es)   ·   Entregadas: {entregadas}   ·   Vencidas: {vencidas}"
                 + $"   ·   Total: {Pesos(total)}   ·   Anticipado: {Pesos(anticipo)}   ·   Por cobrar: {Pesos(saldo)}"
                 + (canceladas > 0 ? "   ·   Canceladas: " + Pesos(canceladas) : ""));
        }

        /// <summary>
        /// Custom format with two fixed decimals and a group separator taken from the current
        /// culture.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        /// <summary>
        /// Null and DBNull both count as zero; any other value goes through Convert.ToDecimal,
        /// which throws for a non-numeric string.
        /// </summary>
        private static decimal Dec(object? o)
            => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);

        // ------------------------------------------------------------- diseñador --

        protected override void Dispose(bool disposing)
        {
            // Only the components container is disposed here; child controls are disposed by the
            // base form.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The label docks at the top, the action panel at the bottom and the grid fills the rest.
        /// The grid is read-only, shows a footer and keeps fixed column widths. The buttons flow
        /// right to left, so Excel sits at the far right with Vista previa to its left.
        /// </summary>
        private void InitializeComponent()
        {
            _lblTotales = new LabelControl();
            _grid = new GridControl();
            _view = new GridView();
            _pnlAcciones = new PanelControl();
            _flpAcciones = new FlowLayoutPanel();
            _btnExcel = new SimpleButton();
            _btnVistaPrevia = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_pnlAcciones).BeginInit();
            _pnlAcciones.SuspendLayout();
            _flpAcciones.SuspendLayout();
            SuspendLayout();

            // _lblTotales
            _lblTotales.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblTotales.Appearance.Options.UseFont = true;
            _lblTotales.Appearance.Options.UseTextOptions = true;
            _lblTotales.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            _lblTotales.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblTotales.Dock = DockStyle.Top;
            _lblTotales.Name = "_lblTotales";
            _lblTotales.Padding = new Padding(8, 4, 8, 4);
            _lblTotales.TabIndex = 1;
            _lblTotales.Text = TextoInicial;

            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.TabIndex = 2;
            _grid.ViewCollection.AddRange(new BaseView[] { _view });

            // _view
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowFooter = true;
            _view.RowStyle += View_RowStyle;
            _view.CustomDrawEmptyForeground += View_CustomDrawEmptyForeground;

            // _pnlAcciones
            _pnlAcciones.Controls.Add(_flpAcciones);
            _pnlAcciones.Dock = DockStyle.Bottom;
            _pnlAcciones.Name = "_pnlAcciones";
            _pnlAcciones.Size = new System.Drawing.Size(1140, 44);
            _pnlAcciones.TabIndex = 3;

            // _flpAcciones
            _flpAcciones.Controls.Add(_btnExcel);
            _flpAcciones.Controls.Add(_btnVistaPrevia);
            _flpAcciones.Dock = DockStyle.Fill;
            _flpAcciones.FlowDirection = FlowDirection.RightToLeft;
            _flpAcciones.Name = "_flpAcciones";
            _flpAcciones.Padding = new Padding(4, 4, 4, 0);
            _flpAcciones.TabIndex = 0;
            _flpAcciones.WrapContents = false;

            // _btnExcel
            _btnExcel.Name = "_btnExcel";
            _btnExcel.Size = new System.Drawing.Size(110, 30);
            _btnExcel.TabIndex = 0;
            _btnExcel.Text = "Excel";
            _btnExcel.Click += BtnExcel_Click;

            // _btnVistaPrevia
            _btnVistaPrevia.Name = "_btnVistaPrevia";
            _btnVistaPrevia.Size = new System.Drawing.Size(110, 30);
            _btnVistaPrevia.TabIndex = 1;
            _btnVistaPrevia.Text = "Vista previa";
            _btnVistaPrevia.Click += BtnVistaPrevia_Click;

            // FrmConsultaOrdenesLavanderia
            ClientSize = new System.Drawing.Size(1140, 640);
            Controls.Add(_grid);
            Controls.Add(_lblTotales);
            Controls.Add(_pnlAcciones);
            Name = "FrmConsultaOrdenesLavanderia";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Consulta de órdenes";
            Load += FrmConsultaOrdenesLavanderia_Load;

            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            ((System.ComponentModel.ISupportInitialize)_pnlAcciones).EndInit();
            _pnlAcciones.ResumeLayout(false);
            _pnlAcciones.PerformLayout();
            _flpAcciones.ResumeLayout(false);
            _flpAcciones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
