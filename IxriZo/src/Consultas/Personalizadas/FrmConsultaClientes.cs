/*
 * Shows the rows of the vw_clientes view in a read-only grid, with a client-type combo and a
 * grouping checkbox handled by TipoClienteReporte. On Load the combo is filled, its selection
 * change is hooked to reload, and one load runs. Each reload rebuilds the query, refills the grid
 * and reapplies column presentation and grouping. Add and edit open a modal FrmClientes and reload
 * when it closes. Exports and preview read from the grid control, so they use the grid's current
 * contents.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Edicion.Personalizadas;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Personalizadas
{
    public class FrmConsultaClientes : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private BarManager barManager1;
        private Bar barTools;
        private BarButtonItem barBtnAgregar;
        private BarButtonItem barBtnEditar;
        private BarButtonItem barBtnEliminar;
        private BarButtonItem barBtnExportarPdf;
        private BarButtonItem barBtnExportarExcel;
        private BarButtonItem barBtnVistaPrevia;
        private BarButtonItem barBtnExportarCsv;
        private BarButtonItem barBtnCerrar;
        private BarDockControl barDockControlTop;
        private BarDockControl barDockControlBottom;
        private BarDockControl barDockControlLeft;
        private BarDockControl barDockControlRight;
        private GridControl gridControl1;
        private GridView gridView1;
        private readonly string viewName = "vw_clientes";
        private readonly ComboBoxEdit _cboTipo = new ComboBoxEdit();
        private readonly CheckEdit _chkAgrupar = new CheckEdit();
        public FrmConsultaClientes()
        {
            InitializeComponent();
            TipoClienteReporte.AgregarFranja(this, _cboTipo, _chkAgrupar, gridView1);
            ConsultaVistasLayoutHelper.Attach(this);
            barBtnAgregar.ItemClick += (_, __) => AbrirEdicion(null);
            barBtnEditar.ItemClick += (_, __) => AbrirEdicion(ObtenerIdSeleccionado());
            barBtnEliminar.ItemClick += (_, __) => { };
            barBtnExportarPdf.ItemClick += (_, __) => ExportarPdf();
            barBtnVistaPrevia.ItemClick += (_, __) => VistaPrevia();
            barBtnExportarCsv.ItemClick += (_, __) => ExportarCsv();
            barBtnExportarExcel.ItemClick += (_, __) => ExportarExcel();
            barBtnCerrar.ItemClick += (_, __) => Close();
            // The selection handler is attached only after the combo is filled, so filling it does
            // not start a reload. The explicit CargarDatos call then does the first load.
            Load += (_, __) => { TipoClienteReporte.CargarCombo(_cboTipo); _cboTipo.SelectedIndexChanged += (_, __) => CargarDatos(); CargarDatos(); };
        }

        private void CargarDatos()
        {
            using var conn = SqlConnectionFactory.OpenNew("CargarDatos");
            // Checks whether the view has a TipoCliente column by searching, case-insensitively,
            // the select-list text that SelectSinBlobs returns. The type column, filter and
            // parameter are added only when it is found, so a view without that column still loads
            // unfiltered.
            bool conTipo = SqlColumnas.SelectSinBlobs(conn, "dbo." + viewName)
                .IndexOf("[TipoCliente]", StringComparison.OrdinalIgnoreCase) >= 0;

            const string campos = "*";
            // "WHERE 1 = 1" lets the optional type filter be appended without checking whether a
            // WHERE clause already exists.
            using var cmd = new SqlCommand(
                "SELECT " + campos + (conTipo ? TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente") : "")
                + " FROM [" + viewName + "] WHERE 1 = 1" + (conTipo ? TipoClienteReporte.Where("TipoCliente", _cboTipo) : ""), conn);
            // Runs under the same conTipo condition as the filter text, so the parameter is added
            // only when that text was appended.
            if (conTipo) TipoClienteReporte.AgregarParametro(cmd, _cboTipo);
            DataTable dt = new DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaClientes));
            // SELECT * already returns the raw TipoCliente column next to the "Tipo de cliente"
            // column added above. Removing the raw one leaves the type in a single column.
            if (dt.Columns.Contains("TipoCliente")) dt.Columns.Remove("TipoCliente");
            TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
            gridControl1.DataSource = dt;
            // Presentation runs first, then best-fit sizing, then the other improvements, and
            // grouping comes last, when the checkbox is ticked.
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);
            TipoClienteReporte.PrepararGrid(gridView1, _chkAgrupar.Checked, "Tipo de cliente");
        }

        private string TituloExport() => TipoClienteReporte.Titulo(Text, _cboTipo);

        private void ExportarPdf()
        {
            string ruta = PdfExportHelper.ResolverRutaExport("PDF|*.pdf", nameof(FrmConsultaClientes) + ".pdf");
            // A null path ends the export with nothing written.
            if (ruta == null) return;
            PdfExportHelper.ExportarPdf(gridControl1, ruta, TituloExport());
        }

        private void ExportarExcel()
        {
            string ruta = PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", nameof(FrmConsultaClientes) + ".xlsx");
            if (ruta == null) return;
            PdfExportHelper.ExportarXlsx(gridControl1, ruta, TituloExport());
        }

        private void ExportarCsv()
        {
            // Unlike the PDF and Excel exports, the suggested file name comes from the form
            // caption, not the class name.
            string ruta = PdfExportHelper.ResolverRutaExport("CSV|*.csv", Text + ".csv");
            if (ruta == null) return;
            PdfExportHelper.ExportarCsv(gridControl1, ruta);
        }

        private void VistaPrevia() => PdfExportHelper.MostrarVistaPrevia(gridControl1, TituloExport());

        /// <summary>
        /// A null id opens the editor with no record, which is what Agregar passes. The grid
        /// reloads after the dialog closes, whatever its result.
        /// </summary>
        private void AbrirEdicion(int? id)
        {
            using (var frm = new FrmClientes(id))
            {
                frm.ShowDialog(this);
                CargarDatos();
            }
        }

        /// <summary>
        /// The id is taken from the first column of the focused row. A negative handle, a missing
        /// row, an empty or DBNull value, or a value that does not convert to int gives null. In
        /// that case Editar opens the same dialog Agregar opens.
        /// </summary>
        private int? ObtenerIdSeleccionado()
        {
            if (gridView1.FocusedRowHandle < 0) return null;
            DataRow row = gridView1.GetDataRow(gridView1.FocusedRowHandle);
            if (row == null || row.Table.Columns.Count == 0) return null;
            object v = row[0];
            if (v == null || v == DBNull.Value) return null;
            try { return Convert.ToInt32(v); } catch { return null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the toolbar and the grid. Grid editing is turned off, so changes go only through
        /// the edit dialog.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new BarManager(components);
            barTools = new Bar();
            barBtnAgregar = new BarButtonItem();
            barBtnEditar = new BarButtonItem();
            barBtnEliminar = new BarButtonItem();
            barBtnExportarPdf = new BarButtonItem();
            barBtnExportarExcel = new BarButtonItem();
            barBtnVistaPrevia = new BarButtonItem();
            barBtnExportarCsv = new BarButtonItem();
            barBtnCerrar = new BarButtonItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlLeft = new BarDockControl();
            barDockControlRight = new BarDockControl();
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            // barManager1
            barManager1.Bars.AddRange(new Bar[] { barTools });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { barBtnAgregar, barBtnEditar, barBtnEliminar, barBtnExportarPdf, barBtnExportarExcel, barBtnVistaPrevia, barBtnExportarCsv, barBtnCerrar });
            barManager1.MainMenu = barTools;
            barManager1.MaxItemId = 20;
            // barTools
            barTools.BarName = "Tools";
            barTools.DockCol = 0;
            barTools.DockRow = 0;
            barTools.DockStyle = BarDockStyle.Top;
            barTools.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(barBtnAgregar),
                new LinkPersistInfo(barBtnEditar),
                new LinkPersistInfo(barBtnEliminar),
                new LinkPersistInfo(barBtnExportarPdf),
                new LinkPersistInfo(barBtnExportarExcel),
                new LinkPersistInfo(barBtnVistaPrevia),
                new LinkPersistInfo(barBtnExportarCsv),
                new LinkPersistInfo(barBtnCerrar)
            });
            barTools.OptionsBar.MultiLine = true;
            barTools.OptionsBar.UseWholeRow = true;
            barTools.Text = "Tools";
            // botones
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";
            barBtnEditar.Caption = "Editar";
            barBtnEditar.Id = 1;
            barBtnEditar.Name = "barBtnEditar";
            barBtnEliminar.Caption = "Eliminar";
            barBtnEliminar.Id = 2;
            barBtnEliminar.Name = "barBtnEliminar";
            barBtnExportarPdf.Caption = "Exportar PDF";
            barBtnExportarPdf.Id = 10;
            barBtnExportarPdf.Name = "barBtnExportarPdf";
            barBtnExportarExcel.Caption = "Exportar Excel";
            barBtnExportarExcel.Id = 11;
            barBtnExportarExcel.Name = "barBtnExportarExcel";
            barBtnVistaPrevia.Caption = "Vista Previa";
            barBtnVistaPrevia.Id = 13;
            barBtnVistaPrevia.Name = "barBtnVistaPrevia";
            barBtnExportarCsv.Caption = "Exportar CSV";
            barBtnExportarCsv.Id = 14;
            barBtnExportarCsv.Name = "barBtnExportarCsv";
            barBtnCerrar.Caption = "Cerrar";
            barBtnCerrar.Id = 12;
            barBtnCerrar.Name = "barBtnCerrar";
            // gridControl1
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 24);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(1000, 576);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            // gridView1
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            // FrmConsultaClientes
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 600);
            Controls.Add(gridControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "FrmConsultaClientes";
            Text = "FrmConsultaClientes";
            WindowState = FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
