/*
 * Shows one production order read-only. On load it fetches the order's detail by id, removes the
 * cost columns when cost viewing is not permitted, builds a multi-line header and binds the input
 * table to the grid. The loaded detail is kept in _det for later use. Preview, PDF, Excel and
 * email each first pass HayInsumos, then render the grid itself under a title built from that
 * detail. Printing the order goes by id alone and skips that check. A failed load is reported and
 * the form then closes itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Impresion;
using IxriZo.Inventario;
using IxriZo.Reportes;

namespace IxriZo.Produccion
{
    /// <summary>Consulta de una orden de producción (solo lectura): encabezado, producto terminado, estado e insumos.</summary>
    public class FrmConsultaOrdenProduccion : XtraForm
    {
        /// <summary>
        /// Used as the caption of every message box here and as the window text until Load replaces
        /// it with the folio.
        /// </summary>
        private const string TituloAvisos = "Orden de producción";

        private readonly int _idOrden;
        /// <summary>
        /// Stays null if Load fails. HayInsumos and the ?. uses in NombreArchivo and Error guard
        /// against that.
        /// </summary>
        private ProduccionOrdenService.OrdenDetalle _det;

        public FrmConsultaOrdenProduccion(int idOrden)
        {
            InitializeComponent();
            _idOrden = idOrden;
        }

        private void FrmConsultaOrdenProduccion_Load(object sender, EventArgs e)
        {
            try
            {
                var verCostos = CostosVisibles.Permitido();
                var det = ProduccionOrdenService.ObtenerDetalle(_idOrden);
                // The columns are dropped from the DataTable itself before binding, so neither the
                // grid nor any export built from it carries costs. The Contains check matters
                // because DataColumnCollection.Remove throws for a name that is not present.
                if (!verCostos)
                {
                    foreach (var col in new[] { "Costo unitario", "Costo total" })
                    {
                        if (det.Insumos.Columns.Contains(col)) det.Insumos.Columns.Remove(col);
                    }
                }
                // Assigned only after the columns are trimmed and before anything can fail on
                // display, so later actions see the same table the grid shows.
                _det = det;
                Text = $"Orden de producción {det.Folio}";
                _lblCab.Text = $"Folio: {det.Folio}        Estado: {det.Estado}        Fecha: {det.Fecha}\r\n" +
                               $"Producto terminado: {det.ClavePT} · {det.NombrePT}\r\n" +
                               $"Cantidad planeada: {det.CantidadPlaneada:N4}     Producida: {det.CantidadProducida:N4}\r\n" +
                               $"Almacén insumos: {det.AlmacenInsumos}\r\n" +
                               $"Almacén producto terminado: {det.AlmacenPT}" +
                               (verCostos ? $"\r\nCostos — Material: {Dinero(det.CostoMaterial)}   Mano de obra: {Dinero(det.CostoManoObra)}   " +
                                            $"Indirectos: {Dinero(det.CostoIndirecto)}   Total: {Dinero(det.CostoTotal)}" : "") +
                               (string.IsNullOrWhiteSpace(det.Observaciones) ? "" : "\r\nObservaciones: " + det.Observaciones);
                _grid.DataSource = det.Insumos;
                // InitializeComponent defines no columns, so this creates them from the bound
                // table only when binding left the view empty.
                if (_view.Columns.Count == 0) _view.PopulateColumns();
                FormatearColumnas();
                // An order with no inputs keeps the empty grid and only reworks the title. The
                // vale actions then refuse via HayInsumos.
                if (det.Insumos.Rows.Count == 0)
                    _lblTit.Text = "Insumos a ocupar (salida de almacén de materia prima): la orden no tiene insumos.";
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaOrdenProduccion.Load", "No se pudo consultar la orden de producción.",
                    ex, $"IdOrden={_idOrden}");
                // Close is queued with BeginInvoke rather than called directly, so it runs after
                // the Load handler has returned.
                BeginInvoke(new Action(Close));
            }
        }

        // === Acciones ===============================================================
        private void BtnImprimirOrden_Click(object sender, EventArgs e) => ImprimirOrden();
        private void BtnVistaPrevia_Click(object sender, EventArgs e) => VistaPrevia();
        private void BtnExportarPdf_Click(object sender, EventArgs e) => ExportarPdf();
        private void BtnExportarExcel_Click(object sender, EventArgs e) => ExportarExcel();
        private void BtnEnviarCorreo_Click(object sender, EventArgs e) => EnviarCorreo();
        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        // === Formato ================================================================
        private static string Dinero(decimal v) => v.ToString("$#,##0.00");

        private void FormatearColumnas()
        {
            foreach (GridColumn col in _view.Columns)
            {
                // Formats are chosen by column name, and unlisted columns keep the grid default.
                // For example, 1234.5 units shows as "1,234.5", and a unit cost of 0.125 shows as
                // "$0.125" because that format allows up to four decimals.
                string fmt = col.FieldName switch
                {
                    "Cantidad a ocupar" or "Consumido" => "#,##0.####",
                    "Costo unitario" => "$#,##0.00##",
                    "Costo total" => "$#,##0.00",
                    _ => null
                };
                if (fmt == null) continue;
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
            }
        }

        /// <summary>
        /// Reads _det without a null check. It is called only after HayInsumos has returned true.
        /// </summary>
        private string TituloVale() => $"VALE DE SALIDA DE MATERIA PRIMA — Orden {_det.Folio} — PT: {_det.ClavePT} {_det.NombrePT} — " +
                                       $"Producir: {_det.CantidadPlaneada:N4} — Almacén: {_det.AlmacenInsumos}";

        /// <summary>
        /// Returns false with a notice both when the order has no inputs and when _det is null
        /// because Load failed.
        /// </summary>
        private bool HayInsumos()
        {
            // Vale de salida de materia prima: solo tiene sentido si la orden tiene insumos.
            if (_det != null && _det.Insumos.Rows.Count > 0) return true;
            XtraMessageBox.Show(this, "La orden no tiene insumos.", TituloAvisos, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // === Imprimir orden ==========================================================
        private void ImprimirOrden() => OrdenProduccionPrintService.Imprimir(this, _idOrden);

        // === Reportes (sobre el grid de insumos) ====================================
        private void VistaPrevia()
        {
            if (!HayInsumos()) return;
            try { PdfExportHelper.MostrarVistaPrevia(_grid, TituloVale()); }
            catch (Exception ex) { Error("VistaPrevia", "No se pudo abrir la vista previa del vale.", ex); }
        }

        private void ExportarPdf()
        {
            if (!HayInsumos()) return;
            // A null path ends the export quietly, with no message.
            var ruta = PdfExportHelper.ResolverRutaExport("PDF (*.pdf)|*.pdf", NombreArchivo("pdf"));
            if (ruta == null) return;
            try { PdfExportHelper.ExportarPdf(_grid, ruta, TituloVale()); XtraMessageBox.Show(this, "PDF generado correctamente.", TituloAvisos, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { Error("ExportarPdf", "No se pudo generar el PDF del vale.", ex); }
        }

        private void ExportarExcel()
        {
            if (!HayInsumos()) return;
            var ruta = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx", NombreArchivo("xlsx"));
            if (ruta == null) return;
            try { PdfExportHelper.ExportarXlsx(_grid, ruta, TituloVale()); XtraMessageBox.Show(this, "Excel generado correctamente.", TituloAvisos, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { Error("ExportarExcel", "No se pudo generar el Excel del vale.", ex); }
        }

        private void EnviarCorreo()
        {
            if (!HayInsumos()) return;
            var det = _det;
            try
            {
                // The PDF goes to the temp folder under the folio-based name. Explorer is then
                // opened with that file selected, because the mailto link carries only a subject
                // and body and cannot attach it. The user attaches the file by hand.
                var ruta = Path.Combine(Path.GetTempPath(), NombreArchivo("pdf"));
                PdfExportHelper.ExportarPdf(_grid, ruta, TituloVale());
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + ruta + "\"", UseShellExecute = true });
                // EscapeDataString percent-encodes the text so that spaces, the dash and any & in
                // the folio do not break the mailto query.
                var asunto = Uri.EscapeDataString("Vale de salida de materia prima — Orden " + det.Folio);
                var cuerpo = Uri.EscapeDataString("Adjunto el vale de salida de materia prima de la orden " + det.Folio + ": " + Path.GetFileName(ruta));
                Process.Start(new ProcessStartInfo { FileName = "mailto:?subject=" + asunto + "&body=" + cuerpo, UseShellExecute = true });
            }
            catch (Exception ex) { Error("EnviarCorreo", "No se pudo preparar el correo con el vale.", ex); }
        }

        private string NombreArchivo(string ext)
        {
            // Splitting on invalid file-name characters and rejoining removes them. For example,
            // folio "A/12" becomes "ValeSalidaMP_A12.pdf". Without a loaded detail the segment is
            // "Orden".
            var seg = string.Concat((_det?.Folio ?? "Orden").Split(Path.GetInvalidFileNameChars()));
            return "ValeSalidaMP_" + seg + "." + ext;
        }

        /// <summary>
        /// Adds the order id and folio, when loaded, as context to the shared error display under a
        /// "FrmConsultaOrdenProduccion.&lt;action&gt;" source.
        /// </summary>
        private void Error(string accion, string queFallo, Exception ex)
            => ErroresUi.Mostrar(this, "FrmConsultaOrdenProduccion." + accion, queFallo, ex, $"IdOrden={_idOrden} Folio={_det?.Folio}");

        protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LabelControl _lblCab;
        private DevExpress.XtraEditors.LabelControl _lblTit;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private DevExpress.XtraEditors.SimpleButton _btnImprimirOrden;
        private DevExpress.XtraEditors.SimpleButton _btnVistaPrevia;
        private DevExpress.XtraEditors.SimpleButton _btnExportarPdf;
        private DevExpress.XtraEditors.SimpleButton _btnExportarExcel;
        private DevExpress.XtraEditors.SimpleButton _btnEnviarCorreo;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private TableLayoutPanel _tlpBotones;
        private FlowLayoutPanel _flpAcciones;

        /// <summary>
        /// The root controls are added grid first and button row last. WinForms docks in reverse
        /// order of addition, so the bottom row and the two top labels take their space before the
        /// grid fills what remains. CancelButton makes Esc close the form.
        /// </summary>
        private void InitializeComponent()
        {
            _lblCab = new DevExpress.XtraEditors.LabelControl();
            _lblTit = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _btnImprimirOrden = new DevExpress.XtraEditors.SimpleButton();
            _btnVistaPrevia = new DevExpress.XtraEditors.SimpleButton();
            _btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            _btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
            _btnEnviarCorreo = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            _tlpBotones = new TableLayoutPanel();
            _flpAcciones = new FlowLayoutPanel();

            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            _tlpBotones.SuspendLayout();
            _flpAcciones.SuspendLayout();
            SuspendLayout();

            _lblCab.Appearance.Options.UseTextOptions = true;
            _lblCab.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblCab.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblCab.Dock = DockStyle.Top;
            _lblCab.Name = "_lblCab";
            _lblCab.Padding = new Padding(0, 0, 0, 4);
            _lblCab.Size = new System.Drawing.Size(872, 20);
            _lblCab.TabIndex = 0;
            _lblCab.Text = "Consultando la orden…";

            _lblTit.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblTit.Appearance.Options.UseFont = true;
            _lblTit.Appearance.Options.UseTextOptions = true;
            _lblTit.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblTit.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblTit.Dock = DockStyle.Top;
            _lblTit.Name = "_lblTit";
            _lblTit.Padding = new Padding(0, 8, 0, 4);
            _lblTit.Size = new System.Drawing.Size(872, 30);
            _lblTit.TabIndex = 1;
            _lblTit.Text = "Insumos a ocupar (salida de almacén de materia prima):";

            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(872, 330);
            _grid.TabIndex = 2;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = true;
            _view.OptionsView.ShowGroupPanel = false;

            _btnImprimirOrden.Name = "_btnImprimirOrden";
            _btnImprimirOrden.Size = new System.Drawing.Size(120, 30);
            _btnImprimirOrden.TabIndex = 3;
            _btnImprimirOrden.Text = "Imprimir orden";
            _btnImprimirOrden.Click += BtnImprimirOrden_Click;

            _btnVistaPrevia.Name = "_btnVistaPrevia";
            _btnVistaPrevia.Size = new System.Drawing.Size(110, 30);
            _btnVistaPrevia.TabIndex = 4;
            _btnVistaPrevia.Text = "Vista previa";
            _btnVistaPrevia.Click += BtnVistaPrevia_Click;

            _btnExportarPdf.Name = "_btnExportarPdf";
            _btnExportarPdf.Size = new System.Drawing.Size(120, 30);
            _btnExportarPdf.TabIndex = 5;
            _btnExportarPdf.Text = "Exportar PDF";
            _btnExportarPdf.Click += BtnExportarPdf_Click;

            _btnExportarExcel.Name = "_btnExportarExcel";
            _btnExportarExcel.Size = new System.Drawing.Size(120, 30);
            _btnExportarExcel.TabIndex = 6;
            _btnExportarExcel.Text = "Exportar Excel";
            _btnExportarExcel.Click += BtnExportarExcel_Click;

            _btnEnviarCorreo.Name = "_btnEnviarCorreo";
            _btnEnviarCorreo.Size = new System.Drawing.Size(140, 30);
            _btnEnviarCorreo.TabIndex = 7;
            _btnEnviarCorreo.Text = "Enviar por correo";
            _btnEnviarCorreo.Click += BtnEnviarCorreo_Click;

            _btnCerrar.Anchor = AnchorStyles.Right;
            _btnCerrar.Margin = new Padding(3, 7, 0, 7);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(100, 30);
            _btnCerrar.TabIndex = 8;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;

            // Botones de acción: ajustados a su contenido (no se estiran), con el espacio sobrante al final.
            _flpAcciones.Controls.Add(_btnImprimirOrden);
            _flpAcciones.Controls.Add(_btnVistaPrevia);
            _flpAcciones.Controls.Add(_btnExportarPdf);
            _flpAcciones.Controls.Add(_btnExportarExcel);
            _flpAcciones.Controls.Add(_btnEnviarCorreo);
            _flpAcciones.Dock = DockStyle.Fill;
            _flpAcciones.Margin = new Padding(0);
            _flpAcciones.Name = "_flpAcciones";
            _flpAcciones.Padding = new Padding(0, 4, 0, 4);
            _flpAcciones.TabIndex = 0;

            // Fila inferior: los botones de acción a la izquierda y "Cerrar" anclado a la derecha.
            _tlpBotones.ColumnCount = 2;
            _tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpBotones.Controls.Add(_flpAcciones, 0, 0);
            _tlpBotones.Controls.Add(_btnCerrar, 1, 0);
            _tlpBotones.Dock = DockStyle.Bottom;
            _tlpBotones.Name = "_tlpBotones";
            _tlpBotones.RowCount = 1;
            _tlpBotones.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _tlpBotones.Size = new System.Drawing.Size(872, 44);
            _tlpBotones.TabIndex = 3;

            CancelButton = _btnCerrar;
            ClientSize = new System.Drawing.Size(900, 580);
            Controls.Add(_grid);
            Controls.Add(_lblTit);
            Controls.Add(_lblCab);
            Controls.Add(_tlpBotones);
            MinimumSize = new System.Drawing.Size(800, 420);
            Name = "FrmConsultaOrdenProduccion";
            Padding = new Padding(14, 12, 14, 8);
            StartPosition = FormStartPosition.CenterParent;
            Text = TituloAvisos;
            Load += FrmConsultaOrdenProduccion_Load;

            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            _flpAcciones.ResumeLayout(false);
            _tlpBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
