namespace IxriZo.Contabilidad;

partial class FrmReporteContableBase
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.Banda = new IxriZo.Contabilidad.BandaContable();
        this._piezaRazon = new System.Windows.Forms.FlowLayoutPanel();
        this._lblRazon = new DevExpress.XtraEditors.LabelControl();
        this.RazonSocial = new DevExpress.XtraEditors.LookUpEdit();
        this._piezaEjercicio = new System.Windows.Forms.FlowLayoutPanel();
        this._lblEjercicio = new DevExpress.XtraEditors.LabelControl();
        this.Ejercicio = new DevExpress.XtraEditors.SpinEdit();
        this._piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
        this._lblDesde = new DevExpress.XtraEditors.LabelControl();
        this.Desde = new DevExpress.XtraEditors.DateEdit();
        this._piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
        this._lblHasta = new DevExpress.XtraEditors.LabelControl();
        this.Hasta = new DevExpress.XtraEditors.DateEdit();
        this.BtnConsultar = new DevExpress.XtraEditors.SimpleButton();
        this.BtnExportar = new DevExpress.XtraEditors.SimpleButton();
        this.BtnImprimir = new DevExpress.XtraEditors.SimpleButton();
        this.Grid = new DevExpress.XtraGrid.GridControl();
        this.Vista = new DevExpress.XtraGrid.Views.Grid.GridView();
        this._pie = new DevExpress.XtraEditors.PanelControl();
        this.Estado = new DevExpress.XtraEditors.LabelControl();
        this.Banda.SuspendLayout();
        this._piezaRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.RazonSocial.Properties).BeginInit();
        this._piezaEjercicio.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.Ejercicio.Properties).BeginInit();
        this._piezaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.Desde.Properties).BeginInit();
        this._piezaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.Hasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.Grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.Vista).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this._pie).BeginInit();
        this._pie.SuspendLayout();
        this.SuspendLayout();
        // 
        // Banda
        // 
        this.Banda.AutoSize = true;
        this.Banda.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.Banda.Controls.Add(this._piezaRazon);
        this.Banda.Controls.Add(this._piezaEjercicio);
        this.Banda.Controls.Add(this._piezaDesde);
        this.Banda.Controls.Add(this._piezaHasta);
        this.Banda.Controls.Add(this.BtnConsultar);
        this.Banda.Controls.Add(this.BtnExportar);
        this.Banda.Controls.Add(this.BtnImprimir);
        this.Banda.Dock = System.Windows.Forms.DockStyle.Top;
        this.Banda.Location = new System.Drawing.Point(0, 0);
        this.Banda.Name = "Banda";
        this.Banda.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        this.Banda.Size = new System.Drawing.Size(980, 41);
        this.Banda.TabIndex = 0;
        // 
        // _piezaRazon
        // 
        this._piezaRazon.AutoSize = true;
        this._piezaRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._piezaRazon.Controls.Add(this._lblRazon);
        this._piezaRazon.Controls.Add(this.RazonSocial);
        this._piezaRazon.Location = new System.Drawing.Point(8, 6);
        this._piezaRazon.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._piezaRazon.Name = "_piezaRazon";
        this._piezaRazon.Size = new System.Drawing.Size(290, 25);
        this._piezaRazon.TabIndex = 9;
        this._piezaRazon.Visible = false;
        this._piezaRazon.WrapContents = false;
        // 
        // _lblRazon
        // 
        this._lblRazon.Location = new System.Drawing.Point(0, 5);
        this._lblRazon.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblRazon.Name = "_lblRazon";
        this._lblRazon.Size = new System.Drawing.Size(66, 15);
        this._lblRazon.TabIndex = 0;
        this._lblRazon.Text = "Razón social:";
        // 
        // RazonSocial
        // 
        this.RazonSocial.Location = new System.Drawing.Point(72, 2);
        this.RazonSocial.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this.RazonSocial.Name = "RazonSocial";
        this.RazonSocial.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.RazonSocial.Properties.NullText = "";
        this.RazonSocial.Properties.ShowFooter = false;
        this.RazonSocial.Properties.ShowHeader = false;
        this.RazonSocial.Size = new System.Drawing.Size(218, 20);
        this.RazonSocial.TabIndex = 1;
        // 
        // _piezaEjercicio
        // 
        this._piezaEjercicio.AutoSize = true;
        this._piezaEjercicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._piezaEjercicio.Controls.Add(this._lblEjercicio);
        this._piezaEjercicio.Controls.Add(this.Ejercicio);
        this._piezaEjercicio.Location = new System.Drawing.Point(8, 6);
        this._piezaEjercicio.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._piezaEjercicio.Name = "_piezaEjercicio";
        this._piezaEjercicio.Size = new System.Drawing.Size(130, 25);
        this._piezaEjercicio.TabIndex = 0;
        this._piezaEjercicio.WrapContents = false;
        // 
        // _lblEjercicio
        // 
        this._lblEjercicio.Location = new System.Drawing.Point(0, 5);
        this._lblEjercicio.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblEjercicio.Name = "_lblEjercicio";
        this._lblEjercicio.Size = new System.Drawing.Size(52, 15);
        this._lblEjercicio.TabIndex = 0;
        this._lblEjercicio.Text = "Ejercicio:";
        // 
        // Ejercicio
        // 
        this.Ejercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
        this.Ejercicio.Location = new System.Drawing.Point(58, 2);
        this.Ejercicio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this.Ejercicio.Name = "Ejercicio";
        this.Ejercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.Ejercicio.Properties.IsFloatValue = false;
        this.Ejercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        this.Ejercicio.Properties.MinValue = new decimal(new int[] { 2015, 0, 0, 0 });
        this.Ejercicio.Size = new System.Drawing.Size(72, 20);
        this.Ejercicio.TabIndex = 1;
        // 
        // _piezaDesde
        // 
        this._piezaDesde.AutoSize = true;
        this._piezaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._piezaDesde.Controls.Add(this._lblDesde);
        this._piezaDesde.Controls.Add(this.Desde);
        this._piezaDesde.Location = new System.Drawing.Point(148, 6);
        this._piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._piezaDesde.Name = "_piezaDesde";
        this._piezaDesde.Size = new System.Drawing.Size(136, 25);
        this._piezaDesde.TabIndex = 1;
        this._piezaDesde.WrapContents = false;
        // 
        // _lblDesde
        // 
        this._lblDesde.Location = new System.Drawing.Point(0, 5);
        this._lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblDesde.Name = "_lblDesde";
        this._lblDesde.Size = new System.Drawing.Size(22, 15);
        this._lblDesde.TabIndex = 0;
        this._lblDesde.Text = "Del:";
        // 
        // Desde
        // 
        this.Desde.EditValue = null;
        this.Desde.Location = new System.Drawing.Point(28, 2);
        this.Desde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this.Desde.Name = "Desde";
        this.Desde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.Desde.Size = new System.Drawing.Size(108, 20);
        this.Desde.TabIndex = 1;
        // 
        // _piezaHasta
        // 
        this._piezaHasta.AutoSize = true;
        this._piezaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._piezaHasta.Controls.Add(this._lblHasta);
        this._piezaHasta.Controls.Add(this.Hasta);
        this._piezaHasta.Location = new System.Drawing.Point(294, 6);
        this._piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._piezaHasta.Name = "_piezaHasta";
        this._piezaHasta.Size = new System.Drawing.Size(128, 25);
        this._piezaHasta.TabIndex = 2;
        this._piezaHasta.WrapContents = false;
        // 
        // _lblHasta
        // 
        this._lblHasta.Location = new System.Drawing.Point(0, 5);
        this._lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblHasta.Name = "_lblHasta";
        this._lblHasta.Size = new System.Drawing.Size(14, 15);
        this._lblHasta.TabIndex = 0;
        this._lblHasta.Text = "al:";
        // 
        // Hasta
        // 
        this.Hasta.EditValue = null;
        this.Hasta.Location = new System.Drawing.Point(20, 2);
        this.Hasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this.Hasta.Name = "Hasta";
        this.Hasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.Hasta.Size = new System.Drawing.Size(108, 20);
        this.Hasta.TabIndex = 1;
        // 
        // BtnConsultar
        // 
        this.BtnConsultar.Location = new System.Drawing.Point(432, 8);
        this.BtnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        this.BtnConsultar.Name = "BtnConsultar";
        this.BtnConsultar.Size = new System.Drawing.Size(96, 23);
        this.BtnConsultar.TabIndex = 3;
        this.BtnConsultar.Text = "Consultar";
        this.BtnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
        // 
        // BtnExportar
        // 
        this.BtnExportar.Enabled = false;
        this.BtnExportar.Location = new System.Drawing.Point(536, 8);
        this.BtnExportar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        this.BtnExportar.Name = "BtnExportar";
        this.BtnExportar.Size = new System.Drawing.Size(96, 23);
        this.BtnExportar.TabIndex = 4;
        this.BtnExportar.Text = "Exportar…";
        this.BtnExportar.Click += new System.EventHandler(this.BtnExportar_Click);
        // 
        // BtnImprimir
        // 
        this.BtnImprimir.Enabled = false;
        this.BtnImprimir.Location = new System.Drawing.Point(640, 8);
        this.BtnImprimir.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
        this.BtnImprimir.Name = "BtnImprimir";
        this.BtnImprimir.Size = new System.Drawing.Size(96, 23);
        this.BtnImprimir.TabIndex = 5;
        this.BtnImprimir.Text = "Imprimir…";
        this.BtnImprimir.Click += new System.EventHandler(this.BtnImprimir_Click);
        // 
        // Grid
        // 
        this.Grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.Grid.Location = new System.Drawing.Point(0, 41);
        this.Grid.MainView = this.Vista;
        this.Grid.Name = "Grid";
        this.Grid.Size = new System.Drawing.Size(980, 467);
        this.Grid.TabIndex = 1;
        this.Grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.Vista });
        // 
        // Vista
        // 
        this.Vista.GridControl = this.Grid;
        this.Vista.Name = "Vista";
        this.Vista.OptionsBehavior.Editable = false;
        // 
        // _pie
        // 
        this._pie.AutoScroll = true;
        this._pie.Controls.Add(this.Estado);
        this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
        this._pie.Location = new System.Drawing.Point(0, 508);
        this._pie.Name = "_pie";
        this._pie.Size = new System.Drawing.Size(980, 92);
        this._pie.TabIndex = 2;
        // 
        // Estado
        // 
        this.Estado.Appearance.Options.UseTextOptions = true;
        this.Estado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.Estado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.Estado.Dock = System.Windows.Forms.DockStyle.Fill;
        this.Estado.Location = new System.Drawing.Point(2, 2);
        this.Estado.Name = "Estado";
        this.Estado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 4);
        this.Estado.Size = new System.Drawing.Size(976, 88);
        this.Estado.TabIndex = 0;
        this.Estado.Text = "Elija el periodo y presione Consultar.";
        // 
        // FrmReporteContableBase
        // 
        this.ClientSize = new System.Drawing.Size(980, 600);
        this.Controls.Add(this.Grid);
        this.Controls.Add(this._pie);
        this.Controls.Add(this.Banda);
        this.MinimumSize = new System.Drawing.Size(560, 400);
        this.Name = "FrmReporteContableBase";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Reporte contable";
        this.Banda.ResumeLayout(false);
        this.Banda.PerformLayout();
        this._piezaRazon.ResumeLayout(false);
        this._piezaRazon.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.RazonSocial.Properties).EndInit();
        this._piezaEjercicio.ResumeLayout(false);
        this._piezaEjercicio.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.Ejercicio.Properties).EndInit();
        this._piezaDesde.ResumeLayout(false);
        this._piezaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.Desde.Properties).EndInit();
        this._piezaHasta.ResumeLayout(false);
        this._piezaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.Hasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.Grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.Vista).EndInit();
        ((System.ComponentModel.ISupportInitialize)this._pie).EndInit();
        this._pie.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    protected BandaContable Banda;
    private System.Windows.Forms.FlowLayoutPanel _piezaRazon;
    private DevExpress.XtraEditors.LabelControl _lblRazon;
    protected DevExpress.XtraEditors.LookUpEdit RazonSocial;
    private System.Windows.Forms.FlowLayoutPanel _piezaEjercicio;
    private DevExpress.XtraEditors.LabelControl _lblEjercicio;
    protected DevExpress.XtraEditors.SpinEdit Ejercicio;
    private System.Windows.Forms.FlowLayoutPanel _piezaDesde;
    private DevExpress.XtraEditors.LabelControl _lblDesde;
    protected DevExpress.XtraEditors.DateEdit Desde;
    private System.Windows.Forms.FlowLayoutPanel _piezaHasta;
    private DevExpress.XtraEditors.LabelControl _lblHasta;
    protected DevExpress.XtraEditors.DateEdit Hasta;
    protected DevExpress.XtraEditors.SimpleButton BtnConsultar;
    protected DevExpress.XtraEditors.SimpleButton BtnExportar;
    protected DevExpress.XtraEditors.SimpleButton BtnImprimir;
    protected DevExpress.XtraGrid.GridControl Grid;
    protected DevExpress.XtraGrid.Views.Grid.GridView Vista;
    private DevExpress.XtraEditors.PanelControl _pie;
    protected DevExpress.XtraEditors.LabelControl Estado;
}
