/*
 * Shows invoice folio diagnostics and lets the user act on them, using FolioService for every
 * database query and DevExpress grids for display. Form load and the Actualizar button both run
 * Refrescar. Refrescar binds the counters table and the duplicates table to two grids, renames and
 * resizes their columns, and builds a summary in the status label. The resync and UNIQUE actions
 * each ask for confirmation, call the service, and then run Refrescar again so the grids show the
 * new state. The duplicates grid can be exported to an .xlsx file.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using IxriZo.Servicios;
using IxriZo.Diagnostico;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Diagnóstico y remediación de FOLIOS de factura.
    ///
    /// Muestra: el estado de los contadores (tabla Folios vs. el máximo real en
    /// Facturas) y los folios duplicados existentes. Permite resincronizar los
    /// contadores y aplicar la restricción UNIQUE(Serie, Folio).
    ///
    /// ⚠ Aplicar la restricción UNIQUE es PELIGROSO si ya existen folios
    ///   duplicados: la operación fallará y deberá depurarlos primero.
    /// </summary>
    public sealed class FrmAdminFolios : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer? components;
        private System.Windows.Forms.FlowLayoutPanel flpAcciones = null!;
        private DevExpress.XtraEditors.SimpleButton btnActualizar = null!;
        private DevExpress.XtraEditors.SimpleButton btnResync = null!;
        private DevExpress.XtraEditors.SimpleButton btnUnique = null!;
        private DevExpress.XtraEditors.SimpleButton btnExcel = null!;
        private DevExpress.XtraEditors.LabelControl lblEstado = null!;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo = null!;
        private DevExpress.XtraEditors.LabelControl lblContadores = null!;
        private DevExpress.XtraGrid.GridControl gridContadores = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView vistaContadores = null!;
        private DevExpress.XtraEditors.LabelControl lblDuplicados = null!;
        private DevExpress.XtraGrid.GridControl gridDuplicados = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView vistaDuplicados = null!;

        /// <summary>
        /// Re-evaluated on every access, so each service call uses the connection ConexionRouter
        /// reports as active at that moment, not one captured when the form opened.
        /// </summary>
        private string Conn => ConexionRouter.CadenaActiva();

        public FrmAdminFolios()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it paints labels that are only created
            // there.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The duplicates heading is permanently red, while lblEstado stays neutral until
            // Refrescar repaints it according to the result.
            Pintar(lblDuplicados, ColorSemantico.Malo);
            Pintar(lblEstado, ColorSemantico.Neutro);
        }

        private static void Pintar(DevExpress.XtraEditors.LabelControl l, System.Drawing.Color color)
        {
            l.Appearance.ForeColor = color;
            // DevExpress only applies Appearance.ForeColor when UseForeColor is set; without this
            // line the assigned colour would be ignored.
            l.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Loading triggers a refresh, so the form opens already populated instead of showing only
        /// the placeholder status text.
        /// </summary>
        private void FrmAdminFolios_Load(object sender, EventArgs e) => Refrescar();

        private void btnActualizar_Click(object sender, EventArgs e) => Refrescar();
        private void btnResync_Click(object sender, EventArgs e) => Resincronizar();
        private void btnUnique_Click(object sender, EventArgs e) => AplicarUnique();
        private void btnExcel_Click(object sender, EventArgs e) => ExportarDuplicados();

        // ---------------------------------------------------------------- Refresco

        private void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                DataTable contadores = FolioService.DiagnosticarContadores(Conn);
                gridContadores.DataSource = contadores;
                // Formatting follows binding because it looks up columns by field name; a name the
                // table lacks is simply skipped.
                FormatearContadores();

                DataTable duplicados = FolioService.ListarFoliosDuplicados(Conn);
                gridDuplicados.DataSource = duplicados;
                FormatearDuplicados();

                // A counter counts as out of sync when its Estado starts with "DESINCRON",
                // ignoring case; a null Estado becomes "" and is not counted. For example, states
                // "OK", "DESINCRONIZADO" and "desincronizado" give 2. vistaContadores_RowCellStyle
                // uses the same test, so the highlighted rows match this count.
                int desincronizados = 0;
                foreach (DataRow r in contadores.Rows)
                    if ((r["Estado"]?.ToString() ?? "").StartsWith("DESINCRON", StringComparison.OrdinalIgnoreCase))
                        desincronizados++;
                // This counts rows, not repetitions, so one Serie/Folio pair repeated three times
                // adds 1.
                int cantDuplicados = duplicados.Rows.Count;

                // The label turns green only when both counts are zero; any single problem
                // switches it to the warning text.
                if (desincronizados == 0 && cantDuplicados == 0)
                {
                    lblEstado.Text = "✓  Folios saludables: contadores sincronizados y sin duplicados.";
                    Pintar(lblEstado, ColorSemantico.Bueno);
                }
                else
                {
                    lblEstado.Text = $"⚠  {desincronizados} contador(es) desincronizado(s)  ·  {cantDuplicados} folio(s) duplicado(s). " +
                                     "Use «Resincronizar contadores» y depure los duplicados antes de aplicar UNIQUE.";
                    Pintar(lblEstado, ColorSemantico.Malo);
                }
            }
            catch (Exception ex)
            {
                // Both grids are cleared on failure so data from an earlier refresh is not shown
                // beside the error message.
                gridContadores.DataSource = null;
                gridDuplicados.DataSource = null;
                lblEstado.Text = "No se pudo consultar el estado de los folios.";
                Pintar(lblEstado, ColorSemantico.Neutro);

                // The cursor is reset before the error dialog opens so the wait cursor is not
                // shown over it; the finally block resets it again in every case.
                Cursor = Cursors.Default;
                var folio = ErroresUi.Mostrar(this,
                    "FrmAdminFolios.Refrescar",
                    "No se pudo consultar el estado de los contadores y de los folios duplicados.",
                    ex);
                // This replaces the text set a few lines earlier and includes the value returned
                // by ErroresUi.Mostrar, so the user can cite it after closing the dialog.
                lblEstado.Text = $"No se pudo consultar el estado de los folios (folio {folio}). Presione Actualizar para reintentar.";
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void FormatearContadores()
        {
            AjustarColumnaContadores("Tipo", "Tipo", 60);
            AjustarColumnaContadores("NumeroCaja", "Caja", 60);
            AjustarColumnaContadores("Contador", "Contador actual", 120);
            AjustarColumnaContadores("MaxReal", "MAX real (Facturas)", 140);
            AjustarColumnaContadores("Estado", "Estado", 320);
        }

        private void FormatearDuplicados()
        {
            AjustarColumnaDuplicados("Serie", "Serie", 80);
            AjustarColumnaDuplicados("Folio", "Folio", 100);
            AjustarColumnaDuplicados("Repeticiones", "Repeticiones", 110);
            AjustarColumnaDuplicados("IdsFactura", "IdFactura involucrados", 480);
        }

        private void vistaContadores_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Rows that do not resolve to a DataRowView keep the default style.
            if (vistaContadores.GetRow(e.RowHandle) is not DataRowView r) return;
            string estado = r["Estado"]?.ToString() ?? "";
            if (!estado.StartsWith("DESINCRON", StringComparison.OrdinalIgnoreCase)) return;

            // Suave returns a (background, text) colour pair derived from the given base colour.
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
            e.Appearance.Options.UseBackColor = true;
            e.Appearance.Options.UseForeColor = true;
        }

        private void vistaDuplicados_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Every cell of every row is tinted unconditionally, since each row in this grid is a
            // duplicate.
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
            e.Appearance.Options.UseBackColor = true;
            e.Appearance.Options.UseForeColor = true;
        }

        // ---------------------------------------------------------------- Acciones

        private void Resincronizar()
        {
            // Any answer other than Yes returns before the service is called.
            if (XtraMessageBox.Show(this,
                    "¿Resincronizar los contadores 'F' y 'N' con el folio máximo real de Facturas?\n\n" +
                    "Esto sube el contador para que los próximos folios NO colisionen con los existentes. " +
                    "No modifica facturas ya emitidas.",
                    "Resincronizar contadores", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                FolioService.ResincronizarContadores(Conn);
                // Reset before the success dialog; the following Refrescar sets and clears its own
                // wait cursor.
                Cursor = Cursors.Default;
                XtraMessageBox.Show(this, "Contadores resincronizados.", "Folios",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Refrescar catches its own exceptions, so the catch below only sees failures from
                // the resync call or the dialog.
                Refrescar();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                ErroresUi.Mostrar(this, "FrmAdminFolios.Resincronizar",
                    "No se pudieron resincronizar los contadores de folios.", ex);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void AplicarUnique()
        {
            if (XtraMessageBox.Show(this,
                    "¿Aplicar la restricción UNIQUE(Serie, Folio) en la tabla Facturas?\n\n" +
                    "Si existen folios duplicados, la operación fallará y deberá depurarlos primero.",
                    "Aplicar restricción única", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;

            try
            {
                Cursor = Cursors.WaitCursor;
                // The service can report failure through ok = false plus a message; ok only
                // chooses the dialog icon, and Refrescar runs in both cases. An exception goes to
                // the catch instead.
                var (ok, mensaje) = FolioService.AplicarRestriccionUnica(Conn);
                Cursor = Cursors.Default;
                XtraMessageBox.Show(this, mensaje, "Folios",
                    MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                Refrescar();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                ErroresUi.Mostrar(this, "FrmAdminFolios.AplicarUnique",
                    "No se pudo aplicar la restricción UNIQUE(Serie, Folio) en Facturas.", ex);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void ExportarDuplicados()
        {
            // The check reads the view's row count, which is also zero after a failed refresh
            // cleared the grid.
            if (vistaDuplicados.RowCount == 0)
            {
                XtraMessageBox.Show(this, "No hay folios duplicados para exportar.", "Folios",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog is disposed when the method exits; the default file name carries a
            // timestamp from HorarioSistema.Ahora in yyyyMMdd_HHmmss form.
            using var sfd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"FoliosDuplicados_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
            };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            // Failures are reported through ErroresUi; a successful export shows no confirmation.
            try { gridDuplicados.ExportToXlsx(sfd.FileName); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmAdminFolios.ExportarDuplicados",
                    "No se pudo exportar la lista de folios duplicados.", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Container components are released only on explicit disposal, not from the finalizer
            // path.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires all event handlers, including the grid RowCellStyle and form
        /// Load handlers. Docking is resolved in reverse order of addition, so tlpCuerpo, added
        /// first, fills the space left under lblEstado and the button bar. Inside tlpCuerpo, the
        /// counters grid takes 40% and the duplicates grid 60% of the height that remains after the
        /// auto-sized labels.
        /// </summary>
        private void InitializeComponent()
        {
            flpAcciones = new FlowLayoutPanel();
            btnActualizar = new SimpleButton();
            btnResync = new SimpleButton();
            btnUnique = new SimpleButton();
            btnExcel = new SimpleButton();
            lblEstado = new LabelControl();
            tlpCuerpo = new TableLayoutPanel();
            lblContadores = new LabelControl();
            gridContadores = new DevExpress.XtraGrid.GridControl();
            vistaContadores = new GridView();
            lblDuplicados = new LabelControl();
            gridDuplicados = new DevExpress.XtraGrid.GridControl();
            vistaDuplicados = new GridView();

            flpAcciones.SuspendLayout();
            tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridContadores).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaContadores).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridDuplicados).BeginInit();
            ((System.ComponentModel.ISupportInitialize)vistaDuplicados).BeginInit();
            SuspendLayout();

            // flpAcciones
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnActualizar);
            flpAcciones.Controls.Add(btnResync);
            flpAcciones.Controls.Add(btnUnique);
            flpAcciones.Controls.Add(btnExcel);
            flpAcciones.Dock = DockStyle.Top;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(8, 8, 8, 2);
            flpAcciones.TabIndex = 0;

            // btnActualizar
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(120, 30);
            btnActualizar.TabIndex = 0;
            btnActualizar.Text = "Actualizar";
            btnActualizar.Click += btnActualizar_Click;

            // btnResync
            btnResync.Name = "btnResync";
            btnResync.Size = new Size(210, 30);
            btnResync.TabIndex = 1;
            btnResync.Text = "Resincronizar contadores";
            btnResync.Click += btnResync_Click;

            // btnUnique
            btnUnique.Name = "btnUnique";
            btnUnique.Size = new Size(220, 30);
            btnUnique.TabIndex = 2;
            btnUnique.Text = "Aplicar UNIQUE(Serie, Folio)";
            btnUnique.Click += btnUnique_Click;

            // btnExcel
            btnExcel.Name = "btnExcel";
            btnExcel.Size = new Size(180, 30);
            btnExcel.TabIndex = 3;
            btnExcel.Text = "Exportar duplicados";
            btnExcel.Click += btnExcel_Click;

            // lblEstado
            lblEstado.Appearance.FontStyleDelta = FontStyle.Bold;
            lblEstado.Appearance.Options.UseFont = true;
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Top;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(11, 4, 11, 6);
            lblEstado.TabIndex = 1;
            lblEstado.Text = "Consultando el estado de los folios…";

            // tlpCuerpo
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCuerpo.Controls.Add(lblContadores, 0, 0);
            tlpCuerpo.Controls.Add(gridContadores, 0, 1);
            tlpCuerpo.Controls.Add(lblDuplicados, 0, 2);
            tlpCuerpo.Controls.Add(gridDuplicados, 0, 3);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new Padding(8, 0, 8, 8);
            tlpCuerpo.RowCount = 4;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            tlpCuerpo.Size = new Size(984, 560);
            tlpCuerpo.TabIndex = 2;

            // lblContadores
            lblContadores.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblContadores.Appearance.FontStyleDelta = FontStyle.Bold;
            lblContadores.Appearance.Options.UseFont = true;
            lblContadores.Appearance.Options.UseTextOptions = true;
            lblContadores.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblContadores.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblContadores.Margin = new Padding(3, 6, 3, 3);
            lblContadores.Name = "lblContadores";
            lblContadores.Size = new Size(962, 14);
            lblContadores.TabIndex = 0;
            lblContadores.Text = "Estado de contadores (tabla Folios vs. MAX real en Facturas):";

            // gridContadores
            gridContadores.Dock = DockStyle.Fill;
            gridContadores.MainView = vistaContadores;
            gridContadores.Name = "gridContadores";
            gridContadores.TabIndex = 1;
            gridContadores.ViewCollection.AddRange(new BaseView[] { vistaContadores });

            // vistaContadores
            vistaContadores.GridControl = gridContadores;
            vistaContadores.Name = "vistaContadores";
            vistaContadores.OptionsBehavior.Editable = false;
            vistaContadores.OptionsView.ShowGroupPanel = false;
            vistaContadores.RowCellStyle += vistaContadores_RowCellStyle;

            // lblDuplicados
            lblDuplicados.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblDuplicados.Appearance.FontStyleDelta = FontStyle.Bold;
            lblDuplicados.Appearance.Options.UseFont = true;
            lblDuplicados.Appearance.Options.UseTextOptions = true;
            lblDuplicados.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblDuplicados.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblDuplicados.Margin = new Padding(3, 10, 3, 3);
            lblDuplicados.Name = "lblDuplicados";
            lblDuplicados.Size = new Size(962, 14);
            lblDuplicados.TabIndex = 2;
            lblDuplicados.Text = "Folios DUPLICADOS en Facturas (requieren depuración manual):";

            // gridDuplicados
            gridDuplicados.Dock = DockStyle.Fill;
            gridDuplicados.MainView = vistaDuplicados;
            gridDuplicados.Name = "gridDuplicados";
            gridDuplicados.TabIndex = 3;
            gridDuplicados.ViewCollection.AddRange(new BaseView[] { vistaDuplicados });

            // vistaDuplicados
            vistaDuplicados.GridControl = gridDuplicados;
            vistaDuplicados.Name = "vistaDuplicados";
            vistaDuplicados.OptionsBehavior.Editable = false;
            vistaDuplicados.OptionsView.ColumnAutoWidth = false;
            vistaDuplicados.OptionsView.ShowGroupPanel = false;
            vistaDuplicados.RowCellStyle += vistaDuplicados_RowCellStyle;

            // FrmAdminFolios
            ClientSize = new Size(984, 641);
            Controls.Add(tlpCuerpo);
            Controls.Add(lblEstado);
            Controls.Add(flpAcciones);
            MinimumSize = new Size(600, 400);
            Name = "FrmAdminFolios";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Folios de Factura";
            Load += FrmAdminFolios_Load;

            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridContadores).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaContadores).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridDuplicados).EndInit();
            ((System.ComponentModel.ISupportInitialize)vistaDuplicados).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Uses a pattern match on the column lookup, so a table returned without this field leaves
        /// the grid unchanged instead of throwing.
        /// </summary>
        private void AjustarColumnaContadores(string fieldName, string caption, int width)
        {
            if (vistaContadores.Columns[fieldName] is DevExpress.XtraGrid.Columns.GridColumn col)
            { col.Caption = caption; col.Width = width; }
        }

        private void AjustarColumnaDuplicados(string fieldName, string caption, int width)
        {
            if (vistaDuplicados.Columns[fieldName] is DevExpress.XtraGrid.Columns.GridColumn col)
            { col.Caption = caption; col.Width = width; }
        }
    }
}
