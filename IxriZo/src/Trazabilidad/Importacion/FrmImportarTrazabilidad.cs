/*
 * Reads an Excel file of lots with expiry dates or of serial numbers, checks it through the import
 * service, and imports the rows after the operator confirms. Choosing a file and pressing Validar
 * fills _lotes or _series with the rows read and _errores with errors followed by warnings. It
 * then fills the preview grid, the errors grid and the four counters, and decides whether Importar
 * is enabled. Importar sends the same list, with the option checkboxes, back to the service and
 * appends any new errors to _errores. radTipo chooses which list every method uses, so changing
 * the type or the file clears all results and requires a new validation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace IxriZo.Trazabilidad.Importacion
{
    public sealed partial class FrmImportarTrazabilidad : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// One service instance serves every action of the form: template, read, validate and
        /// import.
        /// </summary>
        private readonly TrazabilidadImportadorService _svc = new TrazabilidadImportadorService();
        /// <summary>
        /// Holds the rows from the last lot validation. The preview grid is bound to this exact
        /// instance, and LimpiarResultados empties it in place.
        /// </summary>
        private List<LoteImportDto> _lotes = new List<LoteImportDto>();
        private List<SerieImportDto> _series = new List<SerieImportDto>();
        /// <summary>
        /// Validation errors come first, then warnings, and then any errors returned by the import.
        /// Both grids' CustomDrawCell handlers look rows up in this list.
        /// </summary>
        private List<ErrorImportacion> _errores = new List<ErrorImportacion>();
        /// <summary>
        /// Stays null until a file is chosen. Validar is enabled only while it holds a path.
        /// </summary>
        private string? _rutaArchivo;
        private CancellationTokenSource? _cts;

        public FrmImportarTrazabilidad()
        {
            // Must run before ConfigurarUi, which styles controls that InitializeComponent sets
            // up.
            InitializeComponent();
            ConfigurarUi();
        }

        // ---- Inicialización UI y modo ------------------------------------

        private void ConfigurarUi()
        {
            // El botón Importar lleva el verde de éxito.
            IxriZo.Ventas.TemaTouch.AccionPrincipal(btnValidar);
            // Importar gets the success green. The UseBackColor and UseForeColor flags make
            // DevExpress draw these Appearance colors instead of the skin's colors.
            btnImportar.Appearance.BackColor = IxriZo.Ventas.TemaTouch.Exito;
            btnImportar.Appearance.ForeColor = System.Drawing.Color.White;
            btnImportar.Appearance.Options.UseBackColor = true;
            btnImportar.Appearance.Options.UseForeColor = true;
            // Starts the counters in neutral colors, to match the "—" texts they show before any
            // validation.
            PintarResumen(false);

            // Si la ventana no entra, se rueda en vez de encimar los renglones.
            IxriZo.Helpers.TablaAcomodo.RodarEnVezDeEncimar(this);
        }

        private void radTipo_EditValueChanged(object sender, EventArgs e)
        {
            // The loaded rows belong to one import type, so switching type discards them.
            ActualizarPorTipo();
        }

        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void ActualizarPorTipo()
        {
            // The update-duplicates option is enabled only in lot mode, because only
            // ImportarLotesAsync receives it.
            chkActualizar.Enabled = EsLote();
            LimpiarResultados();
            // LimpiarResultados does not touch Validar, so it is re-enabled here whenever a file
            // is already chosen.
            btnValidar.Enabled = !string.IsNullOrEmpty(_rutaArchivo);
        }

        /// <summary>
        /// A null EditValue counts as 0, which is lots. The designer's items use 0 for lots and 1
        /// for serial numbers.
        /// </summary>
        private bool EsLote() => (int)(radTipo.EditValue ?? 0) == 0;

        // ---- Plantilla ---------------------------------------------------

        private async void BtnPlantilla_Click(object? s, EventArgs e)
        {
            // The suggested file name follows the current mode.
            using var dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = EsLote() ? "PlantillaLotes.xlsx" : "PlantillaSeries.xlsx",
                Title = "Guardar plantilla"
            };
            // Cancelling returns before the UI is locked, so the finally block never runs for a
            // cancelled dialog.
            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                // Called inside the try so the finally block unlocks the UI even when writing the
                // template fails.
                SetUIOcupada(true);
                if (EsLote())
                    await _svc.GenerarPlantillaLotesAsync(dlg.FileName);
                else
                    await _svc.GenerarPlantillaSeriesAsync(dlg.FileName);

                XtraMessageBox.Show(
                    $"Plantilla guardada en:\n{dlg.FileName}",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmImportarTrazabilidad.Plantilla",
                    "No se pudo guardar la plantilla. Si un archivo con ese nombre está abierto en Excel, ciérrelo y vuelva a intentarlo.",
                    ex, dlg.FileName);
            }
            finally { SetUIOcupada(false); }
        }

        // ---- Selección de archivo ----------------------------------------

        private void BtnSelArchivo_Click(object? s, EventArgs e)
        {
            // Both .xlsx and .xls are offered. Whether the service can read .xls is decided by
            // LeerLotesExcelAsync and LeerSeriesExcelAsync.
            using var dlg = new OpenFileDialog
            {
                Filter = "Excel (*.xlsx;*.xls)|*.xlsx;*.xls",
                Title = "Seleccionar archivo de importación"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            _rutaArchivo = dlg.FileName;
            txtArchivo.Text = _rutaArchivo;
            btnValidar.Enabled = true;
            // A new file invalidates any earlier validation, so Importar stays off until Validar
            // runs again on this file.
            btnImportar.Enabled = false;
            LimpiarResultados();
        }

        // ---- Validación --------------------------------------------------

        private async void BtnValidar_Click(object? s, EventArgs e)
        {
            // Guards the case where the button is clicked with no file chosen.
            if (string.IsNullOrEmpty(_rutaArchivo)) return;

            try
            {
                SetUIOcupada(true);
                // Clears results before reading, so a read that fails leaves no rows or counters
                // from an earlier file.
                LimpiarResultados();
                SetProgreso(0, "Leyendo archivo...");
                ImportResult res;

                if (EsLote())
                {
                    // Only the row list from the returned tuple is kept. The first element is
                    // discarded.
                    var (_, lista) = await _svc.LeerLotesExcelAsync(_rutaArchivo);
                    _lotes = lista;
                    // Progress is reported at three points: 0 before reading, 30 after reading and
                    // 100 after validation.
                    SetProgreso(30, $"Leídas {_lotes.Count} filas. Validando...");
                    res = await _svc.ValidarLotesAsync(_lotes);
                    MostrarPreviewLotes();
                }
                else
                {
                    var (_, lista) = await _svc.LeerSeriesExcelAsync(_rutaArchivo);
                    _series = lista;
                    SetProgreso(30, $"Leídas {_series.Count} filas. Validando...");
                    res = await _svc.ValidarSeriesAsync(_series);
                    MostrarPreviewSeries();
                }

                // Errors come first and warnings after them. This order is what the errors tab and
                // the exported file show.
                _errores = res.Errores.Concat(res.Advertencias).ToList();
                MostrarErrores();
                ActualizarResumen(res);
                SetProgreso(100, "Validación completada.");

                // Solo errores bloquean la importación; las advertencias no (el operador
                // decide si quiere importarlas también).
                var filasBloqueadas = res.FilasConError;
                // If no row has errors, Importar is enabled. If, say, 3 rows have errors, Importar
                // is enabled only when the warnings checkbox is already checked at this moment.
                // The button is not recalculated if the checkbox changes later.
                btnImportar.Enabled = filasBloqueadas == 0 || chkAdvertencias.Checked;
                btnExportErr.Enabled = _errores.Count > 0;
                // Opens the errors tab when any row has errors, and the preview tab otherwise.
                tabResultados.SelectedTabPage = filasBloqueadas > 0 ? tabErrores : tabPreview;
            }
            catch (Exception ex)
            {
                // Clears again because a list may already have been replaced before the failure.
                LimpiarResultados();
                SetProgreso(0, "No se pudo validar el archivo.");
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmImportarTrazabilidad.Validar",
                    "No se pudo leer ni validar el archivo. Si está abierto en Excel, ciérrelo y vuelva a intentarlo; si no, revise que sea la plantilla de este tipo de importación.",
                    ex, _rutaArchivo);
            }
            finally { SetUIOcupada(false); }
        }

        // ---- Importar ----------------------------------------------------

        private async void BtnImportar_Click(object? s, EventArgs e)
        {
            // Counts every row read in the current mode, including rows with errors or warnings.
            // The count is 0 if no validation succeeded since the last clear.
            var total = EsLote() ? _lotes.Count : _series.Count;
            if (total == 0)
            {
                XtraMessageBox.Show("No hay datos para importar. Primero valide el archivo.",
                    "Sin datos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (XtraMessageBox.Show(
                $"¿Confirma la importación de {total} registros?",
                "Confirmar importación",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _cts = new CancellationTokenSource();
            // Progress<T> is created on the UI thread, so its callback runs there. For example, 25
            // of 200 gives (int)12.5 = 12%, and a total of 0 gives 0%.
            var progress = new Progress<(int actual, int total, string msg)>(p =>
            {
                var pct = p.total > 0 ? (int)(p.actual * 100.0 / p.total) : 0;
                SetProgreso(pct, $"[{p.actual}/{p.total}] {p.msg}");
            });

            try
            {
                SetUIOcupada(true);
                SetProgreso(0, "Iniciando importación...");

                // The warnings flag goes to both imports. The update-duplicates flag goes only to
                // the lot import.
                ImportResult res = EsLote()
                    ? await _svc.ImportarLotesAsync(_lotes, chkAdvertencias.Checked, chkActualizar.Checked, progress)
                    : await _svc.ImportarSeriesAsync(_series, chkAdvertencias.Checked, progress);

                SetProgreso(100, "Importación completada.");

                if (res.Errores.Count > 0)
                {
                    // Import errors are added after the validation entries, so the tab and the
                    // export list both kinds together.
                    _errores = _errores.Concat(res.Errores).ToList();
                    MostrarErrores();
                    btnExportErr.Enabled = true;
                }

                // Shows the counts the import returned. These may differ from the validation
                // counters shown in the summary labels.
                MostrarResumenFinal(res);
            }
            catch (OperationCanceledException)
            {
                SetProgreso(0, "Importación cancelada.");
                XtraMessageBox.Show("La importación fue cancelada.", "Cancelado",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Rows committed before the failure remain in the database. The message asks the
                // operator to check them before importing again.
                SetProgreso(0, "No se pudo terminar la importación.");
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmImportarTrazabilidad.Importar",
                    "No se pudo terminar la importación. Cada renglón se registra por separado, así que los que entraron antes de la falla ya quedaron registrados: revise los lotes o las series antes de volver a importar el archivo.",
                    ex, _rutaArchivo);
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
                SetUIOcupada(false);
            }
        }

        // ---- Export de errores -------------------------------------------

        private async void BtnExportarErrores_Click(object? s, EventArgs e)
        {
            // Nothing to export means the handler returns without a message. The button is
            // normally disabled in this case anyway.
            if (_errores.Count == 0) return;

            using var dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "ErroresImportacion.xlsx",
                Title = "Exportar errores"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            try
            {
                SetUIOcupada(true);
                // Copies the list so the background thread never enumerates _errores while the UI
                // thread replaces or clears it.
                var erroresSnap = _errores.ToList();
                // Builds the workbook off the UI thread. ExportarErroresExcel is static and
                // touches no controls.
                await Task.Run(() => ExportarErroresExcel(dlg.FileName, erroresSnap));
                XtraMessageBox.Show($"Errores exportados en:\n{dlg.FileName}",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmImportarTrazabilidad.ExportarErrores",
                    "No se pudieron exportar los errores. Si el archivo está abierto en Excel, ciérrelo y vuelva a intentarlo.",
                    ex, dlg.FileName);
            }
            finally { SetUIOcupada(false); }
        }

        private static void ExportarErroresExcel(string ruta, List<ErrorImportacion> errores)
        {
            // EPPlus refuses to create a package until LicenseContext is set, so it is set on
            // every call.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using var pkg = new ExcelPackage();
            // The five header columns match the errors grid: Fila, Campo, Tipo, Descripción and
            // Valor.
            var ws = pkg.Workbook.Worksheets.Add("Errores");
            ws.Cells[1, 1].Value = "Fila"; ws.Cells[1, 2].Value = "Campo";
            ws.Cells[1, 3].Value = "Tipo"; ws.Cells[1, 4].Value = "Descripción";
            ws.Cells[1, 5].Value = "Valor";

            // Encabezado en el color de error del catálogo.
            var hdr = ws.Cells[1, 1, 1, 5];
            hdr.Style.Fill.PatternType = ExcelFillStyle.Solid;
            hdr.Style.Fill.BackgroundColor.SetColor(IxriZo.Helpers.ColorSemantico.Malo);
            hdr.Style.Font.Color.SetColor(System.Drawing.Color.White);
            hdr.Style.Font.Bold = true;

            // Data starts at row 2, below the header.
            var row = 2;
            foreach (var err in errores)
            {
                ws.Cells[row, 1].Value = err.Fila;
                ws.Cells[row, 2].Value = err.Campo;
                ws.Cells[row, 3].Value = err.Tipo;
                ws.Cells[row, 4].Value = err.Descripcion;
                ws.Cells[row, 5].Value = err.Valor;

                // A Tipo equal to "Error", in any letter case, gets the soft red pair. Every other
                // Tipo gets the soft warning pair, the same rule the errors grid uses.
                var (fondo, letra) = IxriZo.Helpers.ColorSemantico.Suave(
                    string.Equals(err.Tipo, "Error", StringComparison.OrdinalIgnoreCase)
                        ? IxriZo.Helpers.ColorSemantico.Malo
                        : IxriZo.Helpers.ColorSemantico.Alerta);
                var r = ws.Cells[row, 1, row, 5];
                r.Style.Fill.PatternType = ExcelFillStyle.Solid;
                r.Style.Fill.BackgroundColor.SetColor(fondo);
                r.Style.Font.Color.SetColor(letra);
                row++;
            }
            // The header row is always written, so Dimension is set even for an empty list.
            ws.Cells[ws.Dimension.Address].AutoFitColumns();
            pkg.SaveAs(new System.IO.FileInfo(ruta));
        }

        // ---- Preview y errores en grids ----------------------------------

        private void MostrarPreviewLotes()
        {
            // One view serves both modes, so its columns are rebuilt every time. Each field name
            // must match a property of the bound row type.
            viewPreview.Columns.Clear();
            AgregarColumna(viewPreview, "Fila", "Fila", 50);
            AgregarColumna(viewPreview, "ClaveArticulo", "Artículo", 120);
            AgregarColumna(viewPreview, "NumeroLote", "Lote", 130);
            AgregarColumna(viewPreview, "CantidadInicial", "Cantidad", 80);
            AgregarColumna(viewPreview, "Almacen", "Almacén", 110);
            AgregarColumna(viewPreview, "FechaCaducidad", "Caducidad", 100);
            AgregarColumna(viewPreview, "FechaEntrada", "Entrada", 100);
            AgregarColumna(viewPreview, "ClaveProveedor", "Proveedor", 110);
            AgregarColumna(viewPreview, "Observaciones", "Notas", 170);
            AgregarColumna(viewPreview, "Estado", "Estado", 90);
            AgregarColumna(viewPreview, "MensajeEstado", "Mensaje", 200);
            // Binds the list itself, so the preview shows the same objects the import later
            // receives.
            gridPreview.DataSource = _lotes;
        }

        private void MostrarPreviewSeries()
        {
            viewPreview.Columns.Clear();
            AgregarColumna(viewPreview, "Fila", "Fila", 50);
            AgregarColumna(viewPreview, "ClaveArticulo", "Artículo", 120);
            AgregarColumna(viewPreview, "NumeroSerie", "Serie", 160);
            AgregarColumna(viewPreview, "FechaEntrada", "Entrada", 100);
            AgregarColumna(viewPreview, "FechaInicioGarantia", "Ini.Gar.", 100);
            AgregarColumna(viewPreview, "FechaFinGarantia", "Fin Gar.", 100);
            AgregarColumna(viewPreview, "ClaveProveedor", "Proveedor", 110);
            AgregarColumna(viewPreview, "Observaciones", "Notas", 170);
            AgregarColumna(viewPreview, "Estado", "Estado", 90);
            AgregarColumna(viewPreview, "MensajeEstado", "Mensaje", 200);
            gridPreview.DataSource = _series;
        }

        private void MostrarErrores()
        {
            // Setting null first makes the grid re-read the list even when the same instance is
            // assigned again.
            gridErrores.DataSource = null;
            gridErrores.DataSource = _errores;
        }

        private void ActualizarResumen(ImportResult res)
        {
            var total = res.TotalFilas;
            var filasConError = res.FilasConError;
            var filasConAdv = res.FilasConAdvertencia;
            // Rows with warnings count as valid. For example, 100 rows with 5 error rows and 8
            // warning rows show Válidos 95, and Ignorados shows 8 if the warnings checkbox is
            // unchecked or 0 if it is checked.
            var validos = total - filasConError;
            var ignorados = chkAdvertencias.Checked ? 0 : filasConAdv;

            lblValidos.Text = $"✅  Válidos: {validos}";
            lblAdvertencias.Text = $"⚠\uFE0F   Advertencias: {filasConAdv}";
            lblErrores.Text = $"❌  Errores: {filasConError}";
            lblIgnorados.Text = $"⏭\uFE0F   Ignorados: {ignorados}";

            // The counters switch from neutral to meaning colors only once there are numbers to
            // show.
            PintarResumen(true);
        }

        /// <summary>
        /// Los cuatro contadores neutros (sin datos) o coloreados por lo que
        /// cuentan: válidos verde bueno, advertencias amarillo alerta, errores
        /// rojo malo, ignorados neutros.
        /// </summary>
        private void PintarResumen(bool conDatos)
        {
            PintarContador(lblValidos, conDatos ? IxriZo.Helpers.ColorSemantico.Bueno : IxriZo.Helpers.ColorSemantico.Neutro);
            PintarContador(lblAdvertencias, conDatos ? IxriZo.Helpers.ColorSemantico.Alerta : IxriZo.Helpers.ColorSemantico.Neutro);
            PintarContador(lblErrores, conDatos ? IxriZo.Helpers.ColorSemantico.Malo : IxriZo.Helpers.ColorSemantico.Neutro);
            PintarContador(lblIgnorados, IxriZo.Helpers.ColorSemantico.Neutro);
        }

        private static void PintarContador(DevExpress.XtraEditors.LabelControl l, System.Drawing.Color juicio)
        {
            // Suave turns one meaning color into a background and text pair. The Use* flags make
            // the label apply them.
            var (fondo, letra) = IxriZo.Helpers.ColorSemantico.Suave(juicio);
            l.Appearance.BackColor = fondo;
            l.Appearance.ForeColor = letra;
            l.Appearance.Options.UseBackColor = true;
            l.Appearance.Options.UseForeColor = true;
        }

        private void MostrarResumenFinal(ImportResult res)
        {
            // The summary text has a closing hint only when the import reported rows with errors,
            // and the icon switches to a warning in that case.
            var msg =
                $"Importación finalizada.\n\n" +
                $"✅  Insertados:    {res.FilasInsertadas}\n" +
                $"🔄  Actualizados: {res.FilasActualizadas}\n" +
                $"⏭\uFE0F   Omitidos:     {res.FilasIgnoradas}\n" +
                $"❌  Errores:       {res.FilasConError}\n\n" +
                (res.FilasConError > 0 ? "Revise la pestaña 'Errores y Advertencias' para más detalles." : "");
            XtraMessageBox.Show(msg, "Resultado de la importación",
                MessageBoxButtons.OK, res.FilasConError > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        // ---- CustomDrawCell ---------------------------------------------

        private void ViewPreview_CustomDrawCell(object sender, DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Negative handles belong to rows that are not data rows, which have no entry in the
            // lists.
            if (e.RowHandle < 0) return;

            int fila = -1;
            if (EsLote())
            {
                // The row handle is used as a list index. The bounds check skips handles that a
                // rebinding or a clear has left out of range.
                if (e.RowHandle < _lotes.Count) fila = _lotes[e.RowHandle].Fila;
            }
            else
            {
                if (e.RowHandle < _series.Count) fila = _series[e.RowHandle].Fila;
            }

            if (fila < 0) return;

            // Errors are matched by the spreadsheet row number in Fila, not by grid position. Any
            // error makes the row red, warnings alone make it amber, and otherwise the default
            // colors stay.
            var erroresFila = _errores.Where(x => x.Fila == fila).ToList();
            if (erroresFila.Any(x => string.Equals(x.Tipo, "Error", StringComparison.OrdinalIgnoreCase)))
            {
                PintarCelda(e, IxriZo.Helpers.ColorSemantico.Malo);
            }
            else if (erroresFila.Any())
            {
                PintarCelda(e, IxriZo.Helpers.ColorSemantico.Alerta);
            }
        }

        private void ViewErrores_CustomDrawCell(object sender, DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e)
        {
            // Same bounds rule as the preview. Each row is colored by its own Tipo, using the rule
            // the Excel export uses.
            if (e.RowHandle < 0 || e.RowHandle >= _errores.Count) return;

            var err = _errores[e.RowHandle];
            PintarCelda(e, string.Equals(err.Tipo, "Error", StringComparison.OrdinalIgnoreCase)
                ? IxriZo.Helpers.ColorSemantico.Malo
                : IxriZo.Helpers.ColorSemantico.Alerta);
        }

        private static void PintarCelda(DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventArgs e, System.Drawing.Color juicio)
        {
            // Only the colors change. DevExpress still draws the cell text.
            var (fondo, letra) = IxriZo.Helpers.ColorSemantico.Suave(juicio);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = letra;
        }

        // ---- Utilidades UI -----------------------------------------------

        private void LimpiarResultados()
        {
            // The lists are emptied in place rather than replaced. The grids are bound to these
            // instances, so their data sources are cleared too.
            _lotes.Clear();
            _series.Clear();
            _errores.Clear();
            gridPreview.DataSource = null;
            gridErrores.DataSource = null;
            btnImportar.Enabled = false;
            btnExportErr.Enabled = false;
            lblValidos.Text = "✅  Válidos: —";
            lblAdvertencias.Text = "⚠\uFE0F   Advertencias: —";
            lblErrores.Text = "❌  Errores: —";
            lblIgnorados.Text = "⏭\uFE0F   Ignorados: —";
            PintarResumen(false);
            SetProgreso(0, "Listo.");
        }

        private void SetUIOcupada(bool ocupada)
        {
            btnPlantilla.Enabled = !ocupada;
            btnSelArchivo.Enabled = !ocupada;
            radTipo.Enabled = !ocupada;
            // When the UI becomes free again, Validar is enabled only if a file is chosen.
            btnValidar.Enabled = !ocupada && !string.IsNullOrEmpty(_rutaArchivo);
            // This line can only turn Importar off, never on. After a busy period, the button
            // keeps whatever state validation or LimpiarResultados gave it.
            btnImportar.Enabled = !ocupada && btnImportar.Enabled;
            this.Cursor = ocupada ? Cursors.WaitCursor : Cursors.Default;
        }

        private void SetProgreso(int pct, string mensaje)
        {
            // Calls from another thread are sent back to the UI thread before any control is
            // touched.
            if (InvokeRequired)
            {
                Invoke(new Action(() => SetProgreso(pct, mensaje)));
                return;
            }
            progreso.EditValue = pct;
            lblProg.Text = mensaje;
            // Repaints the bar and label while long work keeps the UI thread busy. It also handles
            // any pending user input during the call.
            Application.DoEvents();
        }

        private static void AgregarColumna(DevExpress.XtraGrid.Views.Grid.GridView view,
            string fieldName, string caption, int width)
        {
            var col = view.Columns.AddField(fieldName);
            col.Caption = caption;
            col.Width = width;
            // Each new column goes after the previous one, so the order of AgregarColumna calls
            // sets the order of the columns on screen.
            col.VisibleIndex = view.Columns.Count - 1;
        }
    }
}
