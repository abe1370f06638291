/*
 * Lets the user pick a spreadsheet or text file and an entity type, reads the file on a worker
 * thread, and passes the data to MigracionService.AnalizarAsync. The DataTable it returns is shown
 * in an editable grid and holds all shared state. Its _Estado column (Pendiente, Aprobada,
 * Rechazada, Duplicada, Comprometida) drives the row colours, the bulk approve and reject actions,
 * the status summary and which rows get committed. The expected order is file, then analysis, then
 * approve or reject, then commit. Approve and commit return early until an analysis has filled
 * _tabla, and the batch id from that analysis is handed back to MigracionService.Comprometer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace IxriZo.Migracion
{
    /// <summary>
    /// Ventana de migración asistida: carga un archivo (Excel/CSV), lo analiza
    /// (IA o heurística local con fallback), muestra la propuesta en una grilla
    /// editable y comprometer inserta solo lo aprobado — en una transacción atómica.
    /// </summary>
    public sealed class FrmMigracionCatalogo : XtraForm
    {
        // ------------------------------------------------------------------
        // Estado
        // ------------------------------------------------------------------
        private int _idLote;
        /// <summary>
        /// Entity chosen when the last analysis ran, not the combo's current value. Column
        /// captions, the commit target and the messages all use it.
        /// </summary>
        private EntidadMigracion _entidad;
        /// <summary>
        /// Result of the last analysis, bound directly as the grid's data source. Grid edits and
        /// state changes are written into this table.
        /// </summary>
        private DataTable _tabla;
        /// <summary>
        /// Replaced on every analysis after cancelling the previous one, and cancelled again in
        /// Dispose.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Stays empty until a file is chosen, and BtnAnalizar_Click returns while it is blank.
        /// </summary>
        private string _ruta = "";

        // Controles (creados en InitializeComponent al final)
        private PanelControl _pnlTop;
        private LabelControl _lblEntidad;
        private ComboBoxEdit _cboEntidad;
        private SimpleButton _btnArchivo;
        private LabelControl _lblArchivo;
        private SimpleButton _btnAnalizar;
        private PanelControl _pnlAcc;
        private SimpleButton _btnAprobarTodo;
        private SimpleButton _btnAprobarAlta;
        private SimpleButton _btnRechazar;
        private SimpleButton _btnComprometer;
        private LabelControl _lblEstado;
        private DevExpress.XtraGrid.GridControl _grid;
        private GridView _view;

        public FrmMigracionCatalogo()
        {
            // Must run before ConfigurarUi, because the handlers attached there read the controls
            // created here.
            InitializeComponent();
            ConfigurarUi();
        }

        // ==================================================================
        // UI
        // ==================================================================
        private void ConfigurarUi()
        {
            // Both buttons share Aprobar. false approves every eligible row, and true also
            // requires confidence of at least 0.9.
            _btnAprobarTodo.Click += (_, __) => Aprobar(false);
            _btnAprobarAlta.Click += (_, __) => Aprobar(true);
            // Comprometer alineado a la derecha
            _pnlAcc.Resize += (_, __) => _btnComprometer.Location =
                new System.Drawing.Point(_pnlAcc.ClientSize.Width - 210, 8);
        }

        /// <summary>
        /// Runs after PopulateColumns, so it must handle every column the analysis table exposes.
        /// Columns prefixed with an underscore are read-only control data, and the rest are
        /// editable entity fields.
        /// </summary>
        private void ConfigurarColumnas()
        {
            // Maps field names to display captions for the current entity. ToDictionary throws if
            // two fields share the same Campo.
            Dictionary<string, string> captions =
                MigracionEntidad.Campos(_entidad).ToDictionary(c => c.Campo, c => c.Caption);

            foreach (GridColumn col in _view.Columns)
            {
                string f = col.FieldName;
                if (f == "_Num")
                {
                    col.Caption = "#"; col.Width = 40;
                    col.OptionsColumn.AllowEdit = false; col.VisibleIndex = 0;
                }
                else if (f == "_Estado")
                {
                    col.Caption = "Estado"; col.Width = 95;
                    col.OptionsColumn.AllowEdit = false; col.VisibleIndex = 1;
                }
                else if (f == "_Validacion")
                {
                    col.Caption = "Validación"; col.Width = 210;
                    col.OptionsColumn.AllowEdit = false; col.VisibleIndex = 2;
                }
                else if (f == "_Confianza")
                {
                    // Hidden from view but still in the table, where Aprobar reads it for the
                    // high-confidence filter.
                    col.Visible = false;
                }
                else
                {
                    // Columns the entity doesn't describe fall back to showing their raw field
                    // name as the caption.
                    col.Caption = captions.TryGetValue(f, out string cap) ? cap : f;
                    col.OptionsColumn.AllowEdit = true;
                    col.Width = 130;
                }
            }
        }

        private void View_RowStyle(object sender, RowStyleEventArgs e)
        {
            // Negative handles are not data rows, so there are no cells to read for them.
            if (e.RowHandle < 0) return;
            string estado = _view.GetRowCellValue(e.RowHandle, "_Estado")?.ToString() ?? "";
            string validacion = _view.GetRowCellValue(e.RowHandle, "_Validacion")?.ToString() ?? "";

            // Each listed state sets a fixed colour and returns early. For example, a Duplicada
            // row with validation errors stays orange rather than turning yellow.
            switch (estado)
            {
                case "Aprobada":
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(220, 245, 220);
                    return;
                case "Comprometida":
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(200, 235, 200);
                    return;
                case "Rechazada":
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(230, 230, 230);
                    e.Appearance.ForeColor = System.Drawing.Color.Gray;
                    return;
                case "Duplicada":
                    e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 225, 190);
                    return;
            }

            // Reached only for Pendiente or any unlisted state, so yellow flags rows still
            // awaiting review that failed validation.
            if (validacion != "OK")
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 245, 200); // Errores → revisar
        }

        // ------------------------------------------------------------------
        // Cargar archivo
        // ------------------------------------------------------------------
        private void BtnArchivo_Click(object sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Archivos soportados (*.xlsx;*.xls;*.csv;*.txt)|*.xlsx;*.xls;*.csv;*.txt|" +
                         "Excel (*.xlsx;*.xls)|*.xlsx;*.xls|CSV/Texto (*.csv;*.txt)|*.csv;*.txt|Todos (*.*)|*.*",
                Title = "Seleccione el archivo a migrar"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // Only records the path and enables analysis. Nothing is read until BtnAnalizar_Click.
            _ruta = dlg.FileName;
            _lblArchivo.Text = System.IO.Path.GetFileName(_ruta);
            _btnAnalizar.Enabled = true;
        }

        // ------------------------------------------------------------------
        // Analizar con IA
        // ------------------------------------------------------------------
        private async void BtnAnalizar_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_ruta)) return;

            // The reader is chosen from the path. A null result means the extension has no reader
            // and the analysis stops here.
            IFuenteMigracion fuente = FuenteMigracionFactory.Resolver(_ruta);
            if (fuente is null)
            {
                XtraMessageBox.Show("Formato no soportado.", "Migración",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Index 0, and any index not listed, maps to Articulos.
            _entidad = _cboEntidad.SelectedIndex switch
            {
                1 => EntidadMigracion.Proveedores,
                2 => EntidadMigracion.Clientes,
                _ => EntidadMigracion.Articulos
            };

            // Cancels any analysis still in flight before starting a new one with a fresh token.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            // Disabled so the button can't start a second overlapping analysis. The finally block
            // re-enables it on every exit path.
            _btnAnalizar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            _lblEstado.Text = "⏳ Leyendo archivo y analizando con IA...";

            try
            {
                // Lectura en segundo plano (CSV puede ser grande).
                DatosArchivo datos = await Task.Run(() => fuente.Leer(_ruta), _cts.Token);

                // An empty file returns through the finally block, so the previous grid contents
                // and summary stay unchanged.
                if (datos.Filas.Count == 0)
                {
                    XtraMessageBox.Show("El archivo no tiene filas de datos.", "Migración",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var res = await MigracionService.AnalizarAsync(datos, _entidad, _cts.Token);

                _idLote = res.IdLote;
                _tabla = res.Tabla;
                // Binding the DataTable and repopulating regenerates the grid columns.
                // ConfigurarColumnas must run after it, or the captions and order are lost.
                _grid.DataSource = _tabla;
                _view.PopulateColumns();
                ConfigurarColumnas();
                // The only call that passes tuvoIA, so the engine suffix appears in the summary
                // only right after an analysis.
                ActualizarResumen(res.TuvoIA);
            }
            catch (OperationCanceledException)
            {
                /* ok */
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al analizar: " + ex.Message, "Migración",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnAnalizar.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        // ------------------------------------------------------------------
        // Aprobación
        // ------------------------------------------------------------------
        /// <param name="soloAlta">Si true, solo aprueba filas pendientes con confianza alta.</param>
        private void Aprobar(bool soloAlta)
        {
            // PostEditor first pushes any cell still being edited into the DataTable, so the loop
            // sees current values.
            if (_tabla is null) return;
            _view.PostEditor();
            foreach (DataRow fila in _tabla.Rows)
            {
                if ((string)fila["_Estado"] == "Duplicada") continue;    // los duplicados requieren decisión explícita
                if ((string)fila["_Estado"] == "Comprometida") continue;
                // Rejected rows keep the user's decision and are not bulk-approved.
                if ((string)fila["_Estado"] == "Rechazada") continue;
                // Example: confidence 0.85 is skipped and 0.9 is approved. Rows whose _Validacion
                // is not OK are still approved when this filter passes.
                if (soloAlta && Convert.ToDouble(fila["_Confianza"]) < 0.9) continue;
                fila["_Estado"] = "Aprobada";
            }
            // RefreshData re-applies View_RowStyle so the new colours appear.
            _view.RefreshData();
            ActualizarResumen();
        }

        private void BtnRechazar_Click(object sender, EventArgs e)
        {
            _view.PostEditor();
            // Works on whatever rows are selected, including Duplicada rows. Only Comprometida
            // rows keep their state.
            foreach (int h in _view.GetSelectedRows())
            {
                // GetDataRow returns null for handles that are not data rows, which the check
                // below skips.
                DataRow fila = _view.GetDataRow(h);
                if (fila is not null && (string)fila["_Estado"] != "Comprometida")
                    fila["_Estado"] = "Rechazada";
            }
            _view.RefreshData();
            ActualizarResumen();
        }

        // ------------------------------------------------------------------
        // Comprometer
        // ------------------------------------------------------------------
        private void BtnComprometer_Click(object sender, EventArgs e)
        {
            if (_tabla is null) return;
            _view.PostEditor();

            // The approved rows are snapshotted here. Below, only the ones with an empty Nombre
            // are demoted.
            var aprobadas = _tabla.Rows.Cast<DataRow>().Where(r => (string)r["_Estado"] == "Aprobada").ToList();
            if (aprobadas.Count == 0)
            {
                XtraMessageBox.Show("No hay filas aprobadas.", "Migración",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Aprobadas sin NOMBRE nunca se insertan. Avisar antes de comprometer.
            var sinNombre = aprobadas.Where(r => string.IsNullOrWhiteSpace((string)r["Nombre"])).ToList();
            if (sinNombre.Count > 0)
            {
                var rs = XtraMessageBox.Show(
                    sinNombre.Count + " fila(s) aprobada(s) tienen el NOMBRE vacío y NO se insertarán.\n\n" +
                    "¿Continuar con las válidas?",
                    "Revisar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Answering No leaves every row Aprobada and aborts the commit.
                if (rs != DialogResult.Yes) return;
                // Setting these back to Pendiente removes them from the Aprobada count below, and
                // they show as needing review.
                foreach (DataRow r in sinNombre) r["_Estado"] = "Pendiente"; // salen del commit
            }

            // Recounted after demotion. Example: 10 approved with 2 nameless rows gives 8. If
            // every approved row lacked a name, the count is 0 and the method returns after
            // refreshing the summary.
            int aProcesar = _tabla.Rows.Cast<DataRow>().Count(r => (string)r["_Estado"] == "Aprobada");
            if (aProcesar == 0) { ActualizarResumen(); return; }

            var confirm = XtraMessageBox.Show(
                $"Se insertarán {aProcesar} registro(s) en {MigracionEntidad.Nombre(_entidad)}. ¿Confirma?",
                "Comprometer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // Works on _tabla in place and reports an error text rather than throwing for a
                // rolled-back commit. Any exception it does throw is not caught here, and finally
                // only restores the cursor.
                var (procesadas, error) = MigracionService.Comprometer(_idLote, _entidad, _tabla);
                // Refreshed on both success and failure so the grid and summary show the state the
                // service left in _tabla.
                _view.RefreshData();
                ActualizarResumen();

                if (error != null)
                    XtraMessageBox.Show("No se pudo comprometer (rollback): " + error, "Migración",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    XtraMessageBox.Show(
                        $"✔ Se insertaron {procesadas} registro(s) en {MigracionEntidad.Nombre(_entidad)}.",
                        "Migración", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Called with no argument after approve, reject and commit, so the engine suffix
        /// disappears after the first action following an analysis.
        /// </summary>
        private void ActualizarResumen(bool? tuvoIA = null)
        {
            if (_tabla is null) { _lblEstado.Text = ""; return; }
            var filas = _tabla.Rows.Cast<DataRow>().ToList();
            int total = filas.Count;
            int apr = filas.Count(r => (string)r["_Estado"] == "Aprobada");
            int dup = filas.Count(r => (string)r["_Estado"] == "Duplicada");
            // Counts only Pendiente rows that failed validation. Approved rows with errors are
            // counted as Aprobadas, not as needing review.
            int err = filas.Count(r => (string)r["_Estado"] == "Pendiente" && (string)r["_Validacion"] != "OK");
            string motor = tuvoIA is null ? "" :
                (tuvoIA.Value ? "  (mapeo por IA)" : "  (mapeo heurístico local — IA no configurada)");
            _lblEstado.Text = $"Filas: {total}   |   ✔ Aprobadas: {apr}   |   🟠 Duplicadas: {dup}   |   ⚠ Revisar: {err}{motor}";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancels first so a running analysis stops before its token source is disposed.
                _cts?.Cancel();
                _cts?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ==================================================================
        // Diseñador manual (reemplazable por InitializeComponent de VS)
        // ==================================================================
        private void InitializeComponent()
        {
            _pnlTop = new PanelControl();
            _lblEntidad = new LabelControl();
            _cboEntidad = new ComboBoxEdit();
            _btnArchivo = new SimpleButton();
            _lblArchivo = new LabelControl();
            _btnAnalizar = new SimpleButton();

            _pnlAcc = new PanelControl();
            _btnAprobarTodo = new SimpleButton();
            _btnAprobarAlta = new SimpleButton();
            _btnRechazar = new SimpleButton();
            _btnComprometer = new SimpleButton();
            _lblEstado = new LabelControl();

            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new GridView();

            // ---------------- Form ----------------
            this.Text = "Migración asistida de catálogo  📥";
            this.Width = 1200; this.Height = 700;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new System.Drawing.Size(960, 560);
            this.SuspendLayout();

            // ---------------- Barra superior ----------------
            _pnlTop.Dock = DockStyle.Top;
            _pnlTop.Height = 46;
            _pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _pnlTop.Padding = new System.Windows.Forms.Padding(8, 8, 8, 4);
            _lblEntidad.Text = "Entidad:"; _lblEntidad.Location = new System.Drawing.Point(8, 16); _lblEntidad.AutoSizeMode = LabelAutoSizeMode.None; _lblEntidad.Size = new System.Drawing.Size(55, 20);
            _cboEntidad.Location = new System.Drawing.Point(64, 12); _cboEntidad.Width = 130;
            ((DevExpress.XtraEditors.Repository.RepositoryItemComboBox)_cboEntidad.Properties).TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cboEntidad.Properties.Items.AddRange(new object[] { "Artículos", "Proveedores", "Clientes" });
            _cboEntidad.SelectedIndex = 0;
            _btnArchivo.Text = "📂 Seleccionar archivo"; _btnArchivo.Location = new System.Drawing.Point(206, 8); _btnArchivo.Size = new System.Drawing.Size(180, 30);
            _btnArchivo.Click += new System.EventHandler(BtnArchivo_Click);
            _lblArchivo.Text = "Ningún archivo seleccionado."; _lblArchivo.Location = new System.Drawing.Point(396, 16); _lblArchivo.AutoSizeMode = LabelAutoSizeMode.None; _lblArchivo.Size = new System.Drawing.Size(560, 20);
            _btnAnalizar.Text = "🤖 Analizar con IA"; _btnAnalizar.Location = new System.Drawing.Point(1000, 8); _btnAnalizar.Size = new System.Drawing.Size(170, 30); _btnAnalizar.Enabled = false;
            _btnAnalizar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 90, 160); _btnAnalizar.Appearance.ForeColor = System.Drawing.Color.White; _btnAnalizar.Appearance.Options.UseBackColor = true; _btnAnalizar.Appearance.Options.UseForeColor = true;
            _btnAnalizar.Click += new System.EventHandler(BtnAnalizar_Click);
            _pnlTop.Controls.AddRange(new System.Windows.Forms.Control[] { _lblEntidad, _cboEntidad, _btnArchivo, _lblArchivo, _btnAnalizar });

            // ---------------- Barra de acción inferior ----------------
            _pnlAcc.Dock = DockStyle.Bottom;
            _pnlAcc.Height = 46;
            _pnlAcc.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _pnlAcc.Padding = new System.Windows.Forms.Padding(8, 8, 8, 8);
            _btnAprobarTodo.Text = "✔ Aprobar todo"; _btnAprobarTodo.Location = new System.Drawing.Point(8, 8); _btnAprobarTodo.Size = new System.Drawing.Size(120, 30);
            _btnAprobarAlta.Text = "✔ Solo alta confianza"; _btnAprobarAlta.Location = new System.Drawing.Point(134, 8); _btnAprobarAlta.Size = new System.Drawing.Size(150, 30);
            _btnRechazar.Text = "✘ Rechazar selección"; _btnRechazar.Location = new System.Drawing.Point(290, 8); _btnRechazar.Size = new System.Drawing.Size(150, 30);
            _btnRechazar.Click += new System.EventHandler(BtnRechazar_Click);
            _lblEstado.Location = new System.Drawing.Point(450, 15); _lblEstado.AutoSizeMode = LabelAutoSizeMode.None; _lblEstado.Size = new System.Drawing.Size(450, 20);
            _btnComprometer.Text = "💾 Comprometer aprobadas"; _btnComprometer.Size = new System.Drawing.Size(200, 30); _btnComprometer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnComprometer.Appearance.BackColor = System.Drawing.Color.FromArgb(33, 115, 70); _btnComprometer.Appearance.ForeColor = System.Drawing.Color.White; _btnComprometer.Appearance.Options.UseBackColor = true; _btnComprometer.Appearance.Options.UseForeColor = true;
            _btnComprometer.Click += new System.EventHandler(BtnComprometer_Click);
            _pnlAcc.Controls.AddRange(new System.Windows.Forms.Control[] { _btnAprobarTodo, _btnAprobarAlta, _btnRechazar, _lblEstado, _btnComprometer });

            // ---------------- Grilla ----------------
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsBehavior.Editable = true;
            _view.OptionsSelection.MultiSelect = true;
            _view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;
            _view.RowStyle += View_RowStyle;

            // Orden: Grid primero, luego los paneles Fill/top/bottom via Dock
            this.Controls.Add(_grid);
            this.Controls.Add(_pnlAcc);
            this.Controls.Add(_pnlTop);
            this.ResumeLayout();
        }
    }
}
