using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Recargas;

partial class FrmReportRecargas
{
    private System.ComponentModel.IContainer components = null!;
    private FlowLayoutPanel flpFiltros = null!;
    private LabelControl lblDesde = null!, lblHasta = null!;
    private DateEdit dtDesde = null!, dtHasta = null!;
    private SimpleButton btnBuscar = null!, btnExportar = null!, btnArchivoEmida = null!;
    private LabelControl lblTotal = null!;
    private GridControl grid = null!;
    private GridView view = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        lblDesde = new DevExpress.XtraEditors.LabelControl();
        dtDesde = new DevExpress.XtraEditors.DateEdit();
        lblHasta = new DevExpress.XtraEditors.LabelControl();
        dtHasta = new DevExpress.XtraEditors.DateEdit();
        btnBuscar = new DevExpress.XtraEditors.SimpleButton();
        btnExportar = new DevExpress.XtraEditors.SimpleButton();
        btnArchivoEmida = new DevExpress.XtraEditors.SimpleButton();
        lblTotal = new DevExpress.XtraEditors.LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpFiltros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        this.SuspendLayout();
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(lblDesde);
        flpFiltros.Controls.Add(dtDesde);
        flpFiltros.Controls.Add(lblHasta);
        flpFiltros.Controls.Add(dtHasta);
        flpFiltros.Controls.Add(btnBuscar);
        flpFiltros.Controls.Add(btnExportar);
        flpFiltros.Controls.Add(btnArchivoEmida);
        flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new System.Windows.Forms.Padding(8, 6, 8, 4);
        flpFiltros.TabIndex = 0;
        lblDesde.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";
        dtDesde.EditValue = null;
        dtDesde.Margin = new System.Windows.Forms.Padding(3, 6, 14, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtDesde.Size = new System.Drawing.Size(120, 22);
        dtDesde.TabIndex = 1;
        lblHasta.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 2;
        lblHasta.Text = "Hasta:";
        dtHasta.EditValue = null;
        dtHasta.Margin = new System.Windows.Forms.Padding(3, 6, 14, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtHasta.Size = new System.Drawing.Size(120, 22);
        dtHasta.TabIndex = 3;
        btnBuscar.Margin = new System.Windows.Forms.Padding(3, 3, 6, 3);
        btnBuscar.Name = "btnBuscar";
        btnBuscar.Size = new System.Drawing.Size(100, 30);
        btnBuscar.TabIndex = 4;
        btnBuscar.Text = "Buscar";
        btnBuscar.Click += new System.EventHandler(this.btnBuscar_Click);
        btnExportar.Name = "btnExportar";
        btnExportar.Size = new System.Drawing.Size(130, 30);
        btnExportar.TabIndex = 5;
        btnExportar.Text = "Exportar Excel";
        btnExportar.Click += new System.EventHandler(this.btnExportar_Click);
        btnArchivoEmida.Name = "btnArchivoEmida";
        btnArchivoEmida.Size = new System.Drawing.Size(150, 30);
        btnArchivoEmida.TabIndex = 6;
        btnArchivoEmida.Text = "Archivo para Emida";
        btnArchivoEmida.Click += new System.EventHandler(this.btnArchivoEmida_Click);
        lblTotal.Appearance.Options.UseTextOptions = true;
        lblTotal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblTotal.Dock = System.Windows.Forms.DockStyle.Bottom;
        lblTotal.Name = "lblTotal";
        lblTotal.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
        lblTotal.TabIndex = 2;
        lblTotal.Text = "Elija el rango de fechas y presione Buscar.";
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 1;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowGroupPanel = false;
        this.ClientSize = new System.Drawing.Size(1034, 581);
        this.Controls.Add(grid);
        this.Controls.Add(flpFiltros);
        this.Controls.Add(lblTotal);
        this.Name = "FrmReportRecargas";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = Titulo;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
