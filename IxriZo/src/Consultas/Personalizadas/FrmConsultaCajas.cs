/*
 * Lists the rows of the vw_cajas view in a read-only grid, with a toolbar for adding, editing,
 * exporting and closing. Data loads on Load and again after each edit dialog closes. Editing
 * passes the focused row's first column to FrmCajas as the id, while adding passes null. Exports
 * first ask PdfExportHelper for a path and do nothing when it returns null.
 */
using System;
using System.Data;
using System.Drawing;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using IxriZo.Edicion.Personalizadas;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Personalizadas;

/// <summary>
/// Formulario de consulta de CAJAS.
/// Usa grid + barras estándar.
/// </summary>
public class FrmConsultaCajas : XtraForm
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

    private readonly string viewName = "vw_cajas";

    public FrmConsultaCajas()
    {
        InitializeComponent();
        ConsultaVistasLayoutHelper.Attach(this);

        barBtnAgregar.ItemClick += (_, __) => AbrirEdicion(null);
        // The id is read at click time. With no usable focused row it is null, which is the same
        // call Agregar makes.
        barBtnEditar.ItemClick += (_, __) => AbrirEdicion(ObtenerIdSeleccionado());
        barBtnEliminar.ItemClick += (_, __) => { };

        barBtnExportarPdf.ItemClick += (_, __) => ExportarPdf();
        barBtnVistaPrevia.ItemClick += (_, __) => VistaPrevia();
        barBtnExportarCsv.ItemClick += (_, __) => ExportarCsv();
        barBtnExportarExcel.ItemClick += (_, __) => ExportarExcel();
        barBtnCerrar.ItemClick += (_, __) => Close();

        Load += (_, __) => CargarDatos();
    }

    private void CargarDatos()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // SELECT * takes column order from the view, and ObtenerIdSeleccionado depends on the id
        // being the first column.
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT * FROM [" + viewName + "]", cnn);
        var dt = new DataTable();
        dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaCajas));
        gridControl1.DataSource = dt;
        GridViewHelper.AplicarPresentacionColumnas(gridView1);
        gridView1.BestFitColumns();
        GridViewHelper.AplicarTodasMejoras(gridView1);
    }

    #region Exportar / Vista previa

    private void ExportarPdf() { var p = PdfExportHelper.ResolverRutaExport("PDF|*.pdf", "FrmConsultaCajas.pdf"); if (p != null) PdfExportHelper.ExportarPdf(gridControl1, p, this.Text); }
    private void ExportarExcel() { var p = PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", "FrmConsultaCajas.xlsx"); if (p != null) PdfExportHelper.ExportarXlsx(gridControl1, p, this.Text); }
    /// <summary>
    /// Unlike PDF and Excel, the CSV file name comes from the form's current Text.
    /// </summary>
    private void ExportarCsv() { var p = PdfExportHelper.ResolverRutaExport("CSV|*.csv", this.Text + ".csv"); if (p != null) PdfExportHelper.ExportarCsv(gridControl1, p); }
    private void VistaPrevia() => PdfExportHelper.MostrarVistaPrevia(gridControl1, this.Text);

    #endregion

    private void AbrirEdicion(int? id)
    {
        using var frm = new FrmCajas(id);
        frm.ShowDialog(this);
        // The grid reloads however the dialog closed, so even a cancelled edit re-queries the
        // view.
        CargarDatos();
    }

    private int? ObtenerIdSeleccionado()
    {
        // No focused row, and group rows when the grid is grouped, both have negative handles and
        // yield null.
        if (gridView1.FocusedRowHandle < 0) return null;
        var dr = gridView1.GetDataRow(gridView1.FocusedRowHandle);
        if (dr == null || dr.Table.Columns.Count == 0) return null;
        var val = dr[0];
        if (val == null || val == DBNull.Value) return null;
        // A non-numeric or out-of-range first value returns null instead of throwing.
        try { return Convert.ToInt32(val); } catch { return null; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Item Ids are unique but not contiguous, and MaxItemId 20 stays above the highest, 14.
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
        barManager1.Items.AddRange(new BarItem[]
        {
            barBtnAgregar, barBtnEditar, barBtnEliminar, barBtnExportarPdf,
            barBtnExportarExcel, barBtnVistaPrevia, barBtnExportarCsv, barBtnCerrar
        });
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
        gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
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

        // FrmConsultaCajas
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new Size(1000, 600);
        Controls.Add(gridControl1);
        Controls.Add(barDockControlLeft);
        Controls.Add(barDockControlRight);
        Controls.Add(barDockControlBottom);
        Controls.Add(barDockControlTop);
        Name = "FrmConsultaCajas";
        Text = "FrmConsultaCajas";
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
