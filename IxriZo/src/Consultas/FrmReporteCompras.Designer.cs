namespace IxriZo.Consultas;

partial class FrmReporteCompras
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if ( disposing && (components != null) )
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private DevExpress.XtraGrid.GridControl gridControl1;
    private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
    private DevExpress.XtraEditors.PanelControl pnlAcciones;
    private System.Windows.Forms.FlowLayoutPanel flpAcciones;
    private DevExpress.XtraEditors.SimpleButton btnExcel;
    private DevExpress.XtraEditors.SimpleButton btnPdf;
    private DevExpress.XtraEditors.LabelControl lblResumen;

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.gridControl1 = new DevExpress.XtraGrid.GridControl();
        this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.pnlAcciones = new DevExpress.XtraEditors.PanelControl();
        this.flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnExcel = new DevExpress.XtraEditors.SimpleButton();
        this.btnPdf = new DevExpress.XtraEditors.SimpleButton();
        this.lblResumen = new DevExpress.XtraEditors.LabelControl();
        ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.pnlAcciones)).BeginInit();
        this.pnlAcciones.SuspendLayout();
        this.flpAcciones.SuspendLayout();
        this.SuspendLayout();
        //
        // gridControl1
        //
        this.gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridControl1.Location = new System.Drawing.Point(0, 0);
        this.gridControl1.MainView = this.gridView1;
        this.gridControl1.Name = "gridControl1";
        this.gridControl1.Size = new System.Drawing.Size(1100, 596);
        this.gridControl1.TabIndex = 0;
        this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView1 });
        //
        // gridView1
        //
        this.gridView1.GridControl = this.gridControl1;
        this.gridView1.Name = "gridView1";
        this.gridView1.OptionsBehavior.Editable = false;
        this.gridView1.OptionsBehavior.ReadOnly = true;
        this.gridView1.OptionsView.ShowGroupPanel = false;
        this.gridView1.OptionsView.ShowIndicator = false;
        //
        // pnlAcciones
        //
        this.pnlAcciones.Controls.Add(this.flpAcciones);
        this.pnlAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.pnlAcciones.Location = new System.Drawing.Point(0, 596);
        this.pnlAcciones.Name = "pnlAcciones";
        this.pnlAcciones.Size = new System.Drawing.Size(1100, 44);
        this.pnlAcciones.TabIndex = 1;
        //
        // flpAcciones
        //
        this.flpAcciones.Controls.Add(this.btnExcel);
        this.flpAcciones.Controls.Add(this.btnPdf);
        this.flpAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flpAcciones.Location = new System.Drawing.Point(2, 2);
        this.flpAcciones.Name = "flpAcciones";
        this.flpAcciones.Padding = new System.Windows.Forms.Padding(4, 4, 4, 0);
        this.flpAcciones.Size = new System.Drawing.Size(1096, 40);
        this.flpAcciones.TabIndex = 0;
        this.flpAcciones.WrapContents = false;
        //
        // btnExcel
        //
        this.btnExcel.Name = "btnExcel";
        this.btnExcel.Size = new System.Drawing.Size(140, 30);
        this.btnExcel.TabIndex = 0;
        this.btnExcel.Text = "Exportar a Excel";
        this.btnExcel.Click += new System.EventHandler(this.btnExcel_Click);
        //
        // btnPdf
        //
        this.btnPdf.Name = "btnPdf";
        this.btnPdf.Size = new System.Drawing.Size(140, 30);
        this.btnPdf.TabIndex = 1;
        this.btnPdf.Text = "Exportar a PDF";
        this.btnPdf.Click += new System.EventHandler(this.btnPdf_Click);
        //
        // lblResumen
        //
        this.lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        this.lblResumen.Appearance.Options.UseFont = true;
        this.lblResumen.Appearance.Options.UseTextOptions = true;
        this.lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblResumen.Name = "lblResumen";
        this.lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.lblResumen.TabIndex = 2;
        this.lblResumen.Text = TextoInicial;
        //
        // FrmReporteCompras
        //
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1100, 640);
        this.Controls.Add(this.gridControl1);
        this.Controls.Add(this.lblResumen);
        this.Controls.Add(this.pnlAcciones);
        this.KeyPreview = true;
        this.MinimumSize = new System.Drawing.Size(640, 480);
        this.Name = "FrmReporteCompras";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Compras por Documento";
        this.Load += new System.EventHandler(this.FrmReporteCompras_Load);
        this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmReporteCompras_KeyDown);
        ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.pnlAcciones)).EndInit();
        this.pnlAcciones.ResumeLayout(false);
        this.pnlAcciones.PerformLayout();
        this.flpAcciones.ResumeLayout(false);
        this.flpAcciones.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
