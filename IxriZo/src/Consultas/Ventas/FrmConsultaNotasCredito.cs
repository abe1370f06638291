/*
 * Shows credit notes in a read-only grid. Rows are loaded from the database with the shared
 * panel's date and store clauses pushed into SQL. Only rows whose Serie is a credit-note series or
 * whose TipoDeComprobante is "E" are kept, and then the form's own date and status filters are
 * applied in memory. Toolbar actions work on the focused row, whose id comes from the first usable
 * id, id_factura or IdFactura column. Its stamped state, read from the grid and then from
 * Facturas, decides which actions are allowed. Actions that change data or filters reload through
 * CargarDatos and then call ActualizarBotones.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.CFDI;
using IxriZo.Fiscal;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    public sealed class FrmConsultaNotasCredito : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Toolbar buttons built in the constructor and appended to bar1 at runtime, beside the six
        /// designer buttons.
        /// </summary>
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnEnviarPorCorreo;
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnExportarPdf;
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnExportarExcel;
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnFiltrar;
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnLimpiarFiltros;
        /// <summary>
        /// Form-level date bounds, applied in memory after the SQL load; null leaves that side of
        /// the range open.
        /// </summary>
        private DateTime? _filtroDesde;
        private DateTime? _filtroHasta;
        private string _filtroEstatus = "Todos";
        /// <summary>
        /// Shared filter panel mounted in panelControl1; it supplies the SQL date and store clauses
        /// and their parameters, and its Consultar event drives reloads.
        /// </summary>
        private readonly PanelFiltrosConsulta _filtros;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar1;
        private DevExpress.XtraBars.BarButtonItem barBtnAgregar;
        private DevExpress.XtraBars.BarButtonItem barBtnAbrir;
        private DevExpress.XtraBars.BarButtonItem barBtnEditar;
        private DevExpress.XtraBars.BarButtonItem barBtnReimprimir;
        private DevExpress.XtraBars.BarButtonItem barBtnCancelar;
        private DevExpress.XtraBars.BarButtonItem barBtnEnviarCorreo;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;

        /// <summary>
        /// Wires every toolbar action to a handler that works on the focused grid row. Load does
        /// not call CargarDatos directly, so rows appear only when the panel raises Consultar or a
        /// toolbar action reloads.
        /// </summary>
        public FrmConsultaNotasCredito()
        {
            InitializeComponent();

            // Guarda/restaura la distribucion de las ventanas de consulta.
            ConsultaVistasLayoutHelper.Attach(this);

            Text = "Consulta de Notas de Crédito";

            gridControl1.UseEmbeddedNavigator = false;
            gridControl1.EmbeddedNavigator.Visible = false;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = false;
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;

            // The designer names are kept while captions and handlers change: barBtnCancelar
            // starts stamping and barBtnEnviarCorreo downloads the XML, so ActualizarBotones must
            // be read with these roles in mind.
            barBtnAgregar.Caption = "Nueva nota de crédito";
            barBtnAbrir.Caption = "Abrir";
            barBtnEditar.Caption = "Editar nota";
            barBtnReimprimir.Caption = "Imprimir nota";
            barBtnCancelar.Caption = "Timbrar";
            barBtnEnviarCorreo.Caption = "Descargar XML";

            barBtnAgregar.ItemClick += (_, __) => AbrirNuevaNotaCredito();
            barBtnAbrir.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Consultar);
            barBtnEditar.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Editar);
            barBtnReimprimir.ItemClick += (_, __) => ImprimirNotaSeleccionada();
            barBtnCancelar.ItemClick += (_, __) => TimbrarNotaSeleccionada();
            barBtnEnviarCorreo.ItemClick += (_, __) => DescargarXmlNotaSeleccionada();
            // Each focus change re-evaluates the buttons, which can query the database when the
            // grid's Estatus cell is not "Timbrada".
            gridView1.FocusedRowChanged += (_, __) => ActualizarBotones();
            GridViewHelper.ReforzarSeleccion(gridView1, ActualizarBotones);

            _barBtnEnviarPorCorreo = new DevExpress.XtraBars.BarButtonItem(barManager1, "Enviar por correo");
            // The handler is an async lambda; EnviarNotaPorCorreoAsync disables this button while
            // the send is in progress.
            _barBtnEnviarPorCorreo.ItemClick += async (_, __) => await EnviarNotaPorCorreoAsync();
            bar1.AddItem(_barBtnEnviarPorCorreo);

            _barBtnExportarPdf = new DevExpress.XtraBars.BarButtonItem(barManager1, "Exportar consulta PDF");
            _barBtnExportarPdf.ItemClick += (_, __) => ExportarConsultaPdf();
            bar1.AddItem(_barBtnExportarPdf);

            _barBtnExportarExcel = new DevExpress.XtraBars.BarButtonItem(barManager1, "Exportar consulta Excel");
            _barBtnExportarExcel.ItemClick += (_, __) => ExportarConsultaExcel();
            bar1.AddItem(_barBtnExportarExcel);

            _barBtnFiltrar = new DevExpress.XtraBars.BarButtonItem(barManager1, "Filtrar");
            _barBtnFiltrar.ItemClick += (_, __) => MostrarDialogoFiltros();
            bar1.AddItem(_barBtnFiltrar);

            _barBtnLimpiarFiltros = new DevExpress.XtraBars.BarButtonItem(barManager1, "Limpiar filtros");
            _barBtnLimpiarFiltros.ItemClick += (_, __) => LimpiarFiltros();
            bar1.AddItem(_barBtnLimpiarFiltros);

            // Panel de filtros global: fecha y tienda.
            _filtros = PanelFiltrosConsulta.Montar(panelControl1, conCajaAlmacen: true);
            // CargarDatos reads the panel's current values each time this event fires.
            _filtros.Consultar += CargarDatos;

            Load += (_, __) =>
            {
                _filtros.CargarCatalogos();
                ActualizarBotones();
            };
        }

        /// <summary>
        /// Checks a column on the caller's already open connection. COL_LENGTH yields NULL when
        /// either the table or the column is missing, and the name is prefixed with dbo. Any error
        /// also returns false, so CargarDatos just leaves out that column's clause.
        /// </summary>
        private static bool ColumnaExisteEn(SqlConnection cnn, string fuente, string columna)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@f, @c) IS NULL THEN 0 ELSE 1 END",
                    cnn);
                cmd.Parameters.AddWithValue("@f", "dbo." + fuente);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads through a cascade: the vw_facturas view with panel filters, then the Facturas
        /// table with panel filters, then all of Facturas unfiltered. Any exception moves to the
        /// next step. The result is then narrowed to credit notes and to the form filters, bound,
        /// formatted, and the id column is hidden.
        /// </summary>
        public void CargarDatos()
        {
            using var cnn = SqlConnectionFactory.OpenNew("CargarDatos");

            // vw_facturas con fallback automatico a Facturas.
            DataTable dt = new DataTable();
            try
            {
                ViewCarga("vw_facturas");
            }
            catch
            {
                dt = new DataTable();
                try
                {
                    ViewCarga("Facturas");
                }
                catch
                {
                    dt = new DataTable();
                    // Último recurso: la tabla Facturas sin filtros.
                    using var cmd = new SqlCommand(
                        "SELECT * FROM Facturas",
                        cnn);

                    dt = ConsultaSqlDiag.Llenar(cmd, "FrmConsultaNotasCredito");
                }
            }

            // Credit-note selection runs first, so the form filters only ever see credit-note
            // rows.
            dt = FiltrarNotasCredito(dt);
            dt = AplicarFiltrosConsulta(dt);

            gridControl1.DataSource = dt;

            // Turning auto width off before BestFitColumns lets columns take their content width,
            // with horizontal scrolling instead of squeezing.
            gridView1.OptionsView.ColumnAutoWidth = false;
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);
            // These options are set after the helper calls so they end in this state whatever the
            // helpers changed.
            gridView1.OptionsView.ShowGroupPanel = false;

            gridView1.OptionsCustomization.AllowGroup = false;
            gridView1.OptionsView.ShowFooter = false;
            gridView1.OptionsFind.AlwaysVisible = false;

            gridControl1.UseEmbeddedNavigator = false;
            gridControl1.EmbeddedNavigator.Visible = false;
            ActualizarTituloConFiltros();

            // Only the first matching column is hidden, by case-insensitive field name; the id
            // still stays in the data for ObtenerIdSeleccionado.
            var primeraColumnaOculta = gridView1.Columns
                .Cast<DevExpress.XtraGrid.Columns.GridColumn>()
                .FirstOrDefault(c =>
                    c.FieldName.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                    c.FieldName.Equals("id_factura", StringComparison.OrdinalIgnoreCase) ||
                    c.FieldName.Equals("IdFactura", StringComparison.OrdinalIgnoreCase));

            if (primeraColumnaOculta != null)
                primeraColumnaOculta.Visible = false;

            // Adds a panel clause only for columns the source has. The " WHERE 1=1" prefix lets
            // those clauses be appended as they come. If both are absent or empty, no WHERE is
            // emitted at all; for a source with only Fecha, the result is " WHERE 1=1" plus the
            // date clause.
            string ClausulaWhere(string tabla)
            {
                string where = "";

                if (ColumnaExisteEn(cnn, tabla, "Fecha"))
                    where += _filtros.ClausulaFecha("Fecha");

                if (ColumnaExisteEn(cnn, tabla, "IdTienda"))
                    where += _filtros.ClausulaTienda("IdTienda");

                return where.Length != 0 ? " WHERE 1=1" + where : "";
            }

            // The source name is joined into the SQL text and only fixed names are passed here.
            // The date parameters are added so the clause from ClausulaFecha can bind. A failing
            // query throws back into CargarDatos' catch, which starts the next fallback.
            void ViewCarga(string fuente)
            {
                using var cmd = new SqlCommand("SELECT * FROM " + fuente + ClausulaWhere(fuente), cnn);
                _filtros.AgregarParamsFecha(cmd);
                dt = ConsultaSqlDiag.Llenar(cmd, "FrmConsultaNotasCredito");
            }
        }
        /// <summary>
        /// Keeps a row when NotaCreditoSerie.Es accepts its Serie or its TipoDeComprobante is "E",
        /// ignoring case. If neither column exists, it returns an empty clone with the same schema,
        /// so the grid shows columns but no rows.
        /// </summary>
        private static DataTable FiltrarNotasCredito(DataTable source)
        {
            bool tieneSerie = source.Columns
                .Cast<DataColumn>()
                .Any(c => c.ColumnName.Equals("Serie", StringComparison.OrdinalIgnoreCase));

            bool tieneTipo = source.Columns
                .Cast<DataColumn>()
                .Any(c => c.ColumnName.Equals("TipoDeComprobante", StringComparison.OrdinalIgnoreCase));

            if (!tieneSerie && !tieneTipo)
                return source.Clone();

            var rows = source.AsEnumerable().Where(row =>
            {
                bool serieNC = false;
                bool tipoNC = false;

                if (tieneSerie)
                    serieNC = NotaCreditoSerie.Es(ObtenerValorColumna(row, "Serie"));

                if (tieneTipo)
                    tipoNC = ObtenerValorColumna(row, "TipoDeComprobante")
                        .Equals("E", StringComparison.OrdinalIgnoreCase);

                return serieNC || tipoNC;
            });

            // CopyToDataTable throws on an empty sequence, so an empty result returns a
            // schema-only clone instead.
            if (!rows.Any())
                return source.Clone();

            return rows.CopyToDataTable();
        }

        /// <summary>
        /// Looks up the date and status columns once by candidate names, which may come back null,
        /// then keeps rows that pass both checks.
        /// </summary>
        private DataTable AplicarFiltrosConsulta(DataTable source)
        {
            string columnaFecha = BuscarColumna(source, "Fecha", "fecha", "FechaTimbrado");
            string columnaEstatus = BuscarColumna(source, "Estatus", "estatus");

            var rows = source.AsEnumerable().Where(row =>
            {
                if (!CumpleFiltroFecha(row, columnaFecha))
                    return false;

                if (!CumpleFiltroEstatus(row, columnaEstatus))
                    return false;

                return true;
            });

            // Same empty-sequence guard as in FiltrarNotasCredito.
            if (!rows.Any())
                return source.Clone();

            return rows.CopyToDataTable();
        }

        /// <summary>
        /// Bounds are inclusive and compared by date only. With Desde and Hasta both on the same
        /// day, a row stamped at 18:00 that day has date equal to both bounds and is kept. When any
        /// bound is set, rows with no date column, a null value or text that DateTime.TryParse
        /// (current culture) rejects are dropped.
        /// </summary>
        private bool CumpleFiltroFecha(DataRow row, string columnaFecha)
        {
            if (!_filtroDesde.HasValue && !_filtroHasta.HasValue)
                return true;

            if (string.IsNullOrWhiteSpace(columnaFecha) || row[columnaFecha] == DBNull.Value)
                return false;

            if (!DateTime.TryParse(row[columnaFecha]?.ToString(), out DateTime fecha))
                return false;

            var f = fecha.Date;

            if (_filtroDesde.HasValue && f < _filtroDesde.Value.Date)
                return false;

            if (_filtroHasta.HasValue && f > _filtroHasta.Value.Date)
                return false;

            return true;
        }

        /// <summary>
        /// "Timbrada" keeps only exact matches, trimmed and ignoring case. "Pendiente" keeps every
        /// other non-null value, including an empty string. Null status rows are already dropped by
        /// the check above, even under "Pendiente". Any other filter text keeps all rows.
        /// </summary>
        private bool CumpleFiltroEstatus(DataRow row, string columnaEstatus)
        {
            if (string.IsNullOrWhiteSpace(_filtroEstatus) ||
                _filtroEstatus.Equals("Todos", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.IsNullOrWhiteSpace(columnaEstatus) || row[columnaEstatus] == DBNull.Value)
                return false;

            string actual = row[columnaEstatus]?.ToString()?.Trim() ?? string.Empty;

            if (_filtroEstatus.Equals("Timbrada", StringComparison.OrdinalIgnoreCase))
                return actual.Equals("Timbrada", StringComparison.OrdinalIgnoreCase);

            if (_filtroEstatus.Equals("Pendiente", StringComparison.OrdinalIgnoreCase))
                return !actual.Equals("Timbrada", StringComparison.OrdinalIgnoreCase);

            return true;
        }

        /// <summary>
        /// Tries candidates in order with case-insensitive matching and returns the name as spelled
        /// in the table, so row indexing by that name always works.
        /// </summary>
        private static string? BuscarColumna(DataTable dt, params string[] candidatas)
        {
            foreach (var candidata in candidatas)
            {
                var col = dt.Columns
                    .Cast<DataColumn>()
                    .FirstOrDefault(c => c.ColumnName.Equals(candidata, StringComparison.OrdinalIgnoreCase));

                if (col != null)
                    return col.ColumnName;
            }

            return null;
        }

        /// <summary>
        /// Builds the dialog in code each time, prefilled with the current filters. Only Aplicar
        /// (OK) changes the fields and reloads.
        /// </summary>
        private void MostrarDialogoFiltros()
        {
            using var dlg = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Filtros de notas de crédito",
                StartPosition = FormStartPosition.CenterParent,
                Width = 460,
                Height = 250,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            };

            var panel = new DevExpress.XtraEditors.PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };

            var lblDesde = new DevExpress.XtraEditors.LabelControl
            {
                Left = 20,
                Top = 24,
                Width = 120,
                Text = "Desde:"
            };

            var dtDesde = new DevExpress.XtraEditors.DateEdit
            {
                Left = 150,
                Top = 20,
                Width = 260
            };
            dtDesde.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dtDesde.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            dtDesde.EditValue = _filtroDesde;

            var lblHasta = new DevExpress.XtraEditors.LabelControl
            {
                Left = 20,
                Top = 64,
                Width = 120,
                Text = "Hasta:"
            };

            var dtHasta = new DevExpress.XtraEditors.DateEdit
            {
                Left = 150,
                Top = 60,
                Width = 260
            };
            dtHasta.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dtHasta.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            dtHasta.EditValue = _filtroHasta;

            var lblEstatus = new DevExpress.XtraEditors.LabelControl
            {
                Left = 20,
                Top = 104,
                Width = 120,
                Text = "Estatus:"
            };

            var cboEstatus = new DevExpress.XtraEditors.ComboBoxEdit
            {
                Left = 150,
                Top = 100,
                Width = 260
            };
            cboEstatus.Properties.Items.AddRange(new object[]
            {
        "Todos",
        "Timbrada",
        "Pendiente"
            });

            cboEstatus.EditValue = string.IsNullOrWhiteSpace(_filtroEstatus)
                ? "Todos"
                : _filtroEstatus;

            var btnAplicar = new DevExpress.XtraEditors.SimpleButton
            {
                Left = 250,
                Top = 150,
                Width = 75,
                Text = "Aplicar",
                DialogResult = DialogResult.OK
            };

            var btnCancelar = new DevExpress.XtraEditors.SimpleButton
            {
                Left = 335,
                Top = 150,
                Width = 75,
                Text = "Cancelar",
                DialogResult = DialogResult.Cancel
            };

            panel.Controls.Add(lblDesde);
            panel.Controls.Add(dtDesde);
            panel.Controls.Add(lblHasta);
            panel.Controls.Add(dtHasta);
            panel.Controls.Add(lblEstatus);
            panel.Controls.Add(cboEstatus);
            panel.Controls.Add(btnAplicar);
            panel.Controls.Add(btnCancelar);

            dlg.Controls.Add(panel);
            dlg.AcceptButton = btnAplicar;
            dlg.CancelButton = btnCancelar;

            // Cancel or closing the window leaves all three filters unchanged and skips the
            // reload.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            // An empty DateEdit gives an open bound; otherwise the time part is removed so the
            // bound covers the whole day.
            _filtroDesde = dtDesde.EditValue == null || dtDesde.EditValue == DBNull.Value
                ? (DateTime?)null
                : dtDesde.DateTime.Date;

            _filtroHasta = dtHasta.EditValue == null || dtHasta.EditValue == DBNull.Value
                ? (DateTime?)null
                : dtHasta.DateTime.Date;

            _filtroEstatus = cboEstatus.EditValue?.ToString() ?? "Todos";

            CargarDatos();
            ActualizarBotones();
        }

        /// <summary>
        /// Resets only the form-level filters; the shared panel keeps its own date and store
        /// values.
        /// </summary>
        private void LimpiarFiltros()
        {
            _filtroDesde = null;
            _filtroHasta = null;
            _filtroEstatus = "Todos";

            CargarDatos();
            ActualizarBotones();
        }

        /// <summary>
        /// Rebuilds the caption from the form filters, and that caption also becomes the export
        /// title. With only the "Pendiente" status set it reads "Consulta de Notas de Crédito
        /// (Estatus: Pendiente)". A missing date bound is shown as "...".
        /// </summary>
        private void ActualizarTituloConFiltros()
        {
            string titulo = "Consulta de Notas de Crédito";

            string filtroFecha = string.Empty;

            if (_filtroDesde.HasValue || _filtroHasta.HasValue)
            {
                string desde = _filtroDesde.HasValue ? _filtroDesde.Value.ToString("dd/MM/yyyy") : "...";
                string hasta = _filtroHasta.HasValue ? _filtroHasta.Value.ToString("dd/MM/yyyy") : "...";
                filtroFecha = "Fecha: " + desde + " - " + hasta;
            }

            string filtroEstatus = !_filtroEstatus.Equals("Todos", StringComparison.OrdinalIgnoreCase)
                ? "Estatus: " + _filtroEstatus
                : string.Empty;

            string detalle = string.Join(" | ", new[] { filtroFecha, filtroEstatus }
                .Where(x => !string.IsNullOrWhiteSpace(x)));

            Text = string.IsNullOrWhiteSpace(detalle) ? titulo : titulo + " (" + detalle + ")";
        }

        /// <summary>
        /// Looks up the column ignoring case and returns trimmed text, or an empty string when the
        /// column is missing or the value is null.
        /// </summary>
        private static string ObtenerValorColumna(DataRow row, string columna)
        {
            var col = row.Table.Columns
                .Cast<DataColumn>()
                .FirstOrDefault(c => c.ColumnName.Equals(columna, StringComparison.OrdinalIgnoreCase));

            if (col == null || row[col] == DBNull.Value)
                return string.Empty;

            return row[col]?.ToString()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Reloads after the modal closes, whatever the dialog result.
        /// </summary>
        private void AbrirNuevaNotaCredito()
        {
            using var frm = new FrmNotaCredito();
            frm.ShowDialog(this);
            CargarDatos();
            ActualizarBotones();
        }

        /// <summary>
        /// Consultar puts the capture form in read-only mode, while Editar opens it normally. The
        /// existing record is loaded from the form's Shown event, and the list reloads after it
        /// closes.
        /// </summary>
        private void AbrirCaptura(ModoCapturaConsulta modo)
        {
            int? id = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");

            if (!id.HasValue)
            {
                XtraMessageBox.Show("Seleccione una nota de crédito.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var frm = new FacturaCFDIFrm();

            if (modo == ModoCapturaConsulta.Consultar)
                frm.ConfigurarModoSoloConsulta();

            frm.Shown += (_, __) => frm.CargarFacturaExistente(id.Value);
            frm.ShowDialog(this);

            CargarDatos();
            ActualizarBotones();
        }

        /// <summary>
        /// Returns the first listed column that exists in the view and holds a value parseable as
        /// int. A present column with a non-numeric value falls through to the next name. The
        /// result is null when there is no focused row.
        /// </summary>
        private int? ObtenerIdSeleccionado(params string[] campos)
        {
            foreach (var campo in campos)
            {
                if (gridView1.Columns[campo] == null)
                    continue;

                var valor = gridView1.GetFocusedRowCellValue(campo);

                if (valor != null && valor != DBNull.Value && int.TryParse(valor.ToString(), out int id))
                    return id;
            }

            return null;
        }

        /// <summary>
        /// Printing requires a focused row that FacturaTimbradaSeleccionada reports as stamped;
        /// print errors are shown in a message box rather than thrown.
        /// </summary>
        private void ImprimirNotaSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");

            if (!id.HasValue)
            {
                XtraMessageBox.Show("Seleccione una nota de crédito.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!FacturaTimbradaSeleccionada())
            {
                XtraMessageBox.Show("Solo se puede imprimir una nota de crédito timbrada.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                new FacturaPrintService().ImprimirFactura(id.Value, true);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No fue posible imprimir la nota: " + ex.Message, "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The button is disabled during the send to block a second click, and the finally block
        /// re-enables it whether or not the send throws.
        /// </summary>
        private async Task EnviarNotaPorCorreoAsync()
        {
            int? id = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");

            if (!id.HasValue)
            {
                XtraMessageBox.Show("Seleccione una nota de crédito.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _barBtnEnviarPorCorreo.Enabled = false;
            try
            {
                await CfdiCorreoUi.EnviarAsync(this, CfdiCorreoUi.TipoCfdi.NotaCredito, id.Value);
            }
            finally
            {
                _barBtnEnviarPorCorreo.Enabled = true;
            }
        }

        /// <summary>
        /// Refuses rows already stamped. If stamping fails with the 72-hour window rejection and
        /// the user agrees, the invoice date is set to now and stamping is tried exactly once more.
        /// The list reloads after success or failure, but not when an exception is caught.
        /// </summary>
        private void TimbrarNotaSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");

            if (!id.HasValue)
            {
                XtraMessageBox.Show("Seleccione una nota de crédito.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (FacturaTimbradaSeleccionada())
            {
                XtraMessageBox.Show("La nota de crédito seleccionada ya está timbrada.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                TimbradoResult resultado = EjecutarTimbrado(id.Value);

                if (!resultado.Exitoso &&
                    CfdiVentanaTimbrado.EsRechazoPorVentana72Horas(resultado.Error) &&
                    CfdiVentanaTimbrado.PreguntarActualizarFecha("La nota de credito"))
                {
                    ActualizarFechaFactura(id.Value, HorarioSistema.Ahora());
                    resultado = EjecutarTimbrado(id.Value);
                }

                if (resultado.Exitoso)
                {
                    XtraMessageBox.Show("Nota de crédito timbrada correctamente.\nUUID: " + resultado.UUID, "Timbrado",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    XtraMessageBox.Show("No se pudo timbrar la nota de crédito:\n" + resultado.Error, "Timbrado",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                CargarDatos();
                ActualizarBotones();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al timbrar nota de crédito: " + ex.Message, "Timbrado",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Blocks the UI thread until stamping ends. Running the async call through Task.Run keeps
        /// its continuations off the UI synchronization context, so the blocking wait does not
        /// deadlock on it.
        /// </summary>
        private static TimbradoResult EjecutarTimbrado(int idFactura)
        {
            return Task.Run(() => new TimbradoService().TimbrarFacturaAsync(idFactura))
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// Writes Facturas.Fecha directly by IdFactura with its own connection; it is used only
        /// before the single stamping retry.
        /// </summary>
        private void ActualizarFechaFactura(int idFactura, DateTime nuevaFecha)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ActualizarFechaFactura");
            using var cmd = new SqlCommand("UPDATE Facturas SET Fecha = @f WHERE IdFactura = @id", cnn);
            cmd.Parameters.AddWithValue("@f", nuevaFecha);
            cmd.Parameters.AddWithValue("@id", idFactura);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Requires a stamped row and a non-blank XML from ObtenerXmlTimbrado before asking for a
        /// path. Write errors are reported instead of thrown.
        /// </summary>
        private void DescargarXmlNotaSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");

            if (!id.HasValue)
            {
                XtraMessageBox.Show("Seleccione una nota de crédito.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!FacturaTimbradaSeleccionada())
            {
                XtraMessageBox.Show("La nota de crédito seleccionada no está timbrada.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string? xml = ObtenerXmlTimbrado(id.Value);

            if (string.IsNullOrWhiteSpace(xml))
            {
                XtraMessageBox.Show("No se encontró el XML timbrado para la nota de crédito seleccionada.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var sfd = new SaveFileDialog
            {
                Filter = "XML|*.xml",
                FileName = $"NotaCredito_{id.Value}.xml"
            };

            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // WriteAllText without an encoding argument writes UTF-8 without a byte-order
                // mark.
                File.WriteAllText(sfd.FileName, xml);
                XtraMessageBox.Show("XML descargado correctamente.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No fue posible guardar el XML: " + ex.Message, "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Trusts the grid's Estatus cell first, which saves a query when it reads "Timbrada".
        /// Otherwise it queries Facturas by id, which needs its own column check and connection. It
        /// returns false when there is no id or Facturas has no Estatus column.
        /// </summary>
        private bool FacturaTimbradaSeleccionada()
        {
            string estatus = ObtenerTextoCampoSeleccionado("Estatus", "estatus");

            if (!string.IsNullOrWhiteSpace(estatus) &&
                estatus.Equals("Timbrada", StringComparison.OrdinalIgnoreCase))
                return true;

            int? id = ObtenerIdSeleccionado("id", "id_factura", "IdFactura");

            if (!id.HasValue || !ColumnaExisteFactura("Estatus"))
                return false;

            using var cnn = SqlConnectionFactory.OpenNew("FacturaTimbradaSeleccionada");
            using var cmd = new SqlCommand(@"
SELECT TOP 1
    CASE WHEN UPPER(ISNULL(Estatus,'')) = 'TIMBRADA' THEN 1 ELSE 0 END
FROM Facturas
WHERE IdFactura = @id", cnn);
            cmd.Parameters.AddWithValue("@id", id.Value);

            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Same column search as ObtenerIdSeleccionado, but it returns the raw text of the first
        /// non-null value, or an empty string.
        /// </summary>
        private string ObtenerTextoCampoSeleccionado(params string[] campos)
        {
            foreach (var campo in campos)
            {
                if (gridView1.Columns[campo] == null)
                    continue;

                var valor = gridView1.GetFocusedRowCellValue(campo);

                if (valor != null && valor != DBNull.Value)
                    return valor.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries three sources in order and returns the first non-blank XML: the XMLTimbrado column
        /// in Facturas, then the file at RutaXML if it exists on disk, then the newest FacturasXML
        /// row by FechaCreacion. It returns null when all of them fail.
        /// </summary>
        private string? ObtenerXmlTimbrado(int idFactura)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerXmlTimbrado");

            if (ColumnaExisteFactura("XMLTimbrado"))
            {
                using var cmd = new SqlCommand("SELECT XMLTimbrado FROM Facturas WHERE IdFactura = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idFactura);

                var valor = cmd.ExecuteScalar();
                if (valor != null && valor != DBNull.Value)
                {
                    string xml = valor.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(xml))
                        return xml;
                }
            }

            if (ColumnaExisteFactura("RutaXML"))
            {
                using var cmd = new SqlCommand("SELECT RutaXML FROM Facturas WHERE IdFactura = @id", cnn);
                cmd.Parameters.AddWithValue("@id", idFactura);

                string ruta = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(ruta) && File.Exists(ruta))
                    return File.ReadAllText(ruta);
            }

            if (TablaExiste("FacturasXML"))
            {
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 XMLTimbrado FROM FacturasXML WHERE IdFactura = @id ORDER BY FechaCreacion DESC",
                    cnn);
                cmd.Parameters.AddWithValue("@id", idFactura);

                var valor = cmd.ExecuteScalar();
                if (valor != null && valor != DBNull.Value)
                {
                    string xml = valor.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(xml))
                        return xml;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike ColumnaExisteEn, this opens its own connection, is fixed to dbo.Facturas and does
        /// not catch errors.
        /// </summary>
        private bool ColumnaExisteFactura(string columna)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ColumnaExisteFactura");
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Facturas', @columna) IS NULL THEN 0 ELSE 1 END",
                cnn);
            cmd.Parameters.AddWithValue("@columna", columna);

            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// The 'U' type in OBJECT_ID matches user tables only, so a view with the given name counts
        /// as missing.
        /// </summary>
        private bool TablaExiste(string tabla)
        {
            using var cnn = SqlConnectionFactory.OpenNew("TablaExiste");
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@tabla, 'U') IS NULL THEN 0 ELSE 1 END",
                cnn);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);

            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Open and Edit need only a focused row. Stamping needs a row that is not stamped, while
        /// print, XML download and email need a stamped one.
        /// </summary>
        private void ActualizarBotones()
        {
            bool haySeleccion = ObtenerIdSeleccionado("id", "id_factura", "IdFactura").HasValue;
            bool timbrada = haySeleccion && FacturaTimbradaSeleccionada();

            barBtnAbrir.Enabled = haySeleccion;
            barBtnEditar.Enabled = haySeleccion;
            barBtnCancelar.Enabled = haySeleccion && !timbrada;
            barBtnReimprimir.Enabled = haySeleccion && timbrada;
            barBtnEnviarCorreo.Enabled = haySeleccion && timbrada;
            _barBtnEnviarPorCorreo.Enabled = haySeleccion && timbrada;
        }

        /// <summary>
        /// Export is skipped when ResolverRutaExport returns null. The default file name carries
        /// the current system time as yyyyMMdd_HHmmss.
        /// </summary>
        private void ExportarConsultaPdf()
        {
            string ruta = PdfExportHelper.ResolverRutaExport(
                "PDF|*.pdf",
                $"NotasCredito_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.pdf");

            if (ruta != null)
                PdfExportHelper.ExportarPdf(gridControl1, ruta, Text);
        }

        private void ExportarConsultaExcel()
        {
            string ruta = PdfExportHelper.ResolverRutaExport(
                "Excel|*.xlsx",
                $"NotasCredito_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");

            if (ruta != null)
                PdfExportHelper.ExportarXlsx(gridControl1, ruta, Text);
        }

        /// <summary>
        /// The refresh is queued on the MDI parent with BeginInvoke so it runs after this close
        /// finishes. Through reflection it calls the parent's private ActualizarVisibilidadLogo if
        /// present. Otherwise it shows the private pictureEdit1 control only when the parent has no
        /// MDI children left.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            if (MdiParent is MainVentasFrm main && !main.IsDisposed)
            {
                main.BeginInvoke(new Action(() =>
                {
                    var metodo = typeof(MainVentasFrm).GetMethod(
                        "ActualizarVisibilidadLogo",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    if (metodo != null)
                    {
                        metodo.Invoke(main, null);
                        return;
                    }

                    if (typeof(MainVentasFrm)
                            .GetField("pictureEdit1", BindingFlags.Instance | BindingFlags.NonPublic)?
                            .GetValue(main) is Control logo)
                    {
                        logo.Visible = main.MdiChildren.Length == 0;
                    }
                }));
            }
        }

        /// <summary>
        /// Disposes the designer container, which owns barManager1, before the base form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for the toolbar, dock controls and a grid that fills the panel. The
        /// captions set here are overwritten in the constructor. MaxItemId 6 matches ids 0 to 5 of
        /// the designer buttons, and the buttons added in code are not in this list.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            bar1 = new DevExpress.XtraBars.Bar();
            barBtnAgregar = new DevExpress.XtraBars.BarButtonItem();
            barBtnAbrir = new DevExpress.XtraBars.BarButtonItem();
            barBtnEditar = new DevExpress.XtraBars.BarButtonItem();
            barBtnReimprimir = new DevExpress.XtraBars.BarButtonItem();
            barBtnCancelar = new DevExpress.XtraBars.BarButtonItem();
            barBtnEnviarCorreo = new DevExpress.XtraBars.BarButtonItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            panelControl1 = new DevExpress.XtraEditors.PanelControl();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            SuspendLayout();
            // 
            // barManager1
            // 
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[]
            {
                barBtnAgregar,
                barBtnAbrir,
                barBtnEditar,
                barBtnReimprimir,
                barBtnCancelar,
                barBtnEnviarCorreo
            });
            barManager1.MaxItemId = 6;
            // 
            // bar1
            // 
            bar1.BarName = "Herramientas";
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[]
            {
                new DevExpress.XtraBars.LinkPersistInfo(barBtnAgregar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnAbrir),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnEditar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnReimprimir),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnCancelar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnEnviarCorreo)
            });
            bar1.OptionsBar.AllowQuickCustomization = false;
            bar1.OptionsBar.DrawBorder = false;
            bar1.Text = "Herramientas";
            // 
            // barBtnAgregar
            // 
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";
            // 
            // barBtnAbrir
            // 
            barBtnAbrir.Caption = "Abrir";
            barBtnAbrir.Id = 1;
            barBtnAbrir.Name = "barBtnAbrir";
            // 
            // barBtnEditar
            // 
            barBtnEditar.Caption = "Editar";
            barBtnEditar.Id = 2;
            barBtnEditar.Name = "barBtnEditar";
            // 
            // barBtnReimprimir
            // 
            barBtnReimprimir.Caption = "Reimprimir";
            barBtnReimprimir.Id = 3;
            barBtnReimprimir.Name = "barBtnReimprimir";
            // 
            // barBtnCancelar
            // 
            barBtnCancelar.Caption = "Cancelar";
            barBtnCancelar.Id = 4;
            barBtnCancelar.Name = "barBtnCancelar";
            // 
            // barBtnEnviarCorreo
            // 
            barBtnEnviarCorreo.Caption = "Enviar por correo";
            barBtnEnviarCorreo.Id = 5;
            barBtnEnviarCorreo.Name = "barBtnEnviarCorreo";
            // 
            // barDockControlTop
            // 
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new System.Drawing.Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new System.Drawing.Size(1100, 35);
            // 
            // barDockControlBottom
            // 
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new System.Drawing.Point(0, 698);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new System.Drawing.Size(1100, 0);
            // 
            // barDockControlLeft
            // 
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new System.Drawing.Point(0, 35);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new System.Drawing.Size(0, 663);
            // 
            // barDockControlRight
            // 
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new System.Drawing.Point(1100, 35);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new System.Drawing.Size(0, 663);
            // 
            // panelControl1
            // 
            panelControl1.Controls.Add(layoutControl1);
            panelControl1.Dock = DockStyle.Fill;
            panelControl1.Location = new System.Drawing.Point(0, 35);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new System.Drawing.Size(1100, 663);
            panelControl1.TabIndex = 4;
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(gridControl1);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(2, 2);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(1096, 659);
            layoutControl1.TabIndex = 0;
            // 
            // gridControl1
            // 
            gridControl1.Location = new System.Drawing.Point(16, 16);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(1064, 627);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            // 
            // gridView1
            // 
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem1 });
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new System.Drawing.Size(1096, 659);
            layoutControlGroup1.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = gridControl1;
            layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Size = new System.Drawing.Size(1070, 633);
            layoutControlItem1.TextVisible = false;
            // 
            // FrmConsultaNotasCredito
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1100, 698);
            Controls.Add(panelControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Font = new System.Drawing.Font("Segoe UI", 8.25F);
            Name = "FrmConsultaNotasCredito";
            Text = "Consulta de Notas de Crédito";
            WindowState = FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
