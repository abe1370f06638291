namespace IxriZo.Consultas;

partial class FrmReporteTotalesTipoMovimiento
{
    private System.ComponentModel.IContainer components;

    private void InitializeComponent()
    {
        this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpDesde = new System.Windows.Forms.TableLayoutPanel();
        this.lblDesde = new DevExpress.XtraEditors.LabelControl();
        this.dtDesde = new DevExpress.XtraEditors.DateEdit();
        this.tlpHasta = new System.Windows.Forms.TableLayoutPanel();
        this.lblHasta = new DevExpress.XtraEditors.LabelControl();
        this.dtHasta = new DevExpress.XtraEditors.DateEdit();
        this.tlpAlmacenes = new System.Windows.Forms.TableLayoutPanel();
        this.lblAlmacenes = new DevExpress.XtraEditors.LabelControl();
        this.cboAlmacenes = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        this.lblEstado = new DevExpress.XtraEditors.LabelControl();
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpFiltros.SuspendLayout();
        this.tlpDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
        this.tlpHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
        this.tlpAlmacenes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboAlmacenes.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.view)).BeginInit();
        this.SuspendLayout();
        //
        // flpFiltros
        //
        this.flpFiltros.AutoSize = true;
        this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpFiltros.Controls.Add(this.tlpDesde);
        this.flpFiltros.Controls.Add(this.tlpHasta);
        this.flpFiltros.Controls.Add(this.tlpAlmacenes);
        this.flpFiltros.Controls.Add(this.btnConsultar);
        this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpFiltros.Name = "flpFiltros";
        this.flpFiltros.Padding = new System.Windows.Forms.Padding(8, 6, 8, 4);
        this.flpFiltros.TabIndex = 0;
        //
        // tlpDesde
        //
        this.tlpDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpDesde.AutoSize = true;
        this.tlpDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpDesde.ColumnCount = 2;
        this.tlpDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpDesde.Controls.Add(this.lblDesde, 0, 0);
        this.tlpDesde.Controls.Add(this.dtDesde, 1, 0);
        this.tlpDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpDesde.Name = "tlpDesde";
        this.tlpDesde.RowCount = 1;
        this.tlpDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpDesde.TabIndex = 0;
        //
        // lblDesde
        //
        this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblDesde.Name = "lblDesde";
        this.lblDesde.TabIndex = 0;
        this.lblDesde.Text = "Desde:";
        //
        // dtDesde
        //
        this.dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtDesde.EditValue = null;
        this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtDesde.Name = "dtDesde";
        this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        this.dtDesde.Size = new System.Drawing.Size(115, 24);
        this.dtDesde.TabIndex = 1;
        //
        // tlpHasta
        //
        this.tlpHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpHasta.AutoSize = true;
        this.tlpHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpHasta.ColumnCount = 2;
        this.tlpHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpHasta.Controls.Add(this.lblHasta, 0, 0);
        this.tlpHasta.Controls.Add(this.dtHasta, 1, 0);
        this.tlpHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpHasta.Name = "tlpHasta";
        this.tlpHasta.RowCount = 1;
        this.tlpHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpHasta.TabIndex = 1;
        //
        // lblHasta
        //
        this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblHasta.Name = "lblHasta";
        this.lblHasta.TabIndex = 0;
        this.lblHasta.Text = "Hasta:";
        //
        // dtHasta
        //
        this.dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtHasta.EditValue = null;
        this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtHasta.Name = "dtHasta";
        this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        this.dtHasta.Size = new System.Drawing.Size(115, 24);
        this.dtHasta.TabIndex = 1;
        //
        // tlpAlmacenes
        //
        this.tlpAlmacenes.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpAlmacenes.AutoSize = true;
        this.tlpAlmacenes.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpAlmacenes.ColumnCount = 2;
        this.tlpAlmacenes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpAlmacenes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpAlmacenes.Controls.Add(this.lblAlmacenes, 0, 0);
        this.tlpAlmacenes.Controls.Add(this.cboAlmacenes, 1, 0);
        this.tlpAlmacenes.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpAlmacenes.Name = "tlpAlmacenes";
        this.tlpAlmacenes.RowCount = 1;
        this.tlpAlmacenes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpAlmacenes.TabIndex = 2;
        //
        // lblAlmacenes
        //
        this.lblAlmacenes.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblAlmacenes.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblAlmacenes.Name = "lblAlmacenes";
        this.lblAlmacenes.TabIndex = 0;
        this.lblAlmacenes.Text = "Almacén:";
        //
        // cboAlmacenes
        //
        this.cboAlmacenes.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboAlmacenes.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboAlmacenes.Name = "cboAlmacenes";
        this.cboAlmacenes.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cboAlmacenes.Size = new System.Drawing.Size(260, 24);
        this.cboAlmacenes.TabIndex = 1;
        //
        // btnConsultar
        //
        this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.btnConsultar.Name = "btnConsultar";
        this.btnConsultar.Size = new System.Drawing.Size(110, 28);
        this.btnConsultar.TabIndex = 3;
        this.btnConsultar.Text = "Consultar";
        this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
        //
        // lblEstado
        //
        // El texto del informe puede ser LARGO: con WordWrap y AutoSizeMode=Vertical
        // crece a las líneas que pida, abajo de la grilla (Dock=Bottom).
        //
        this.lblEstado.Appearance.Options.UseTextOptions = true;
        this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblEstado.Name = "lblEstado";
        this.lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
        this.lblEstado.TabIndex = 2;
        this.lblEstado.Text = "Elija el periodo y presione Consultar.";
        //
        // grid
        //
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.view;
        this.grid.Name = "grid";
        this.grid.TabIndex = 1;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.view });
        //
        // view
        //
        this.view.GridControl = this.grid;
        this.view.Name = "view";
        this.view.OptionsBehavior.Editable = false;
        this.view.OptionsView.ShowFooter = true;
        this.view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteTotalesTipoMovimiento
        //
        this.ClientSize = new System.Drawing.Size(940, 560);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.flpFiltros);
        this.Controls.Add(this.lblEstado);
        this.Name = "FrmReporteTotalesTipoMovimiento";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Qué se movió del almacén, por tipo";
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.Load += new System.EventHandler(this.FrmReporteTotalesTipoMovimiento_Load);
        this.flpFiltros.ResumeLayout(false);
        this.flpFiltros.PerformLayout();
        this.tlpDesde.ResumeLayout(false);
        this.tlpDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
        this.tlpHasta.ResumeLayout(false);
        this.tlpHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
        this.tlpAlmacenes.ResumeLayout(false);
        this.tlpAlmacenes.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboAlmacenes.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.view)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.FlowLayoutPanel flpFiltros;
    private System.Windows.Forms.TableLayoutPanel tlpDesde;
    private DevExpress.XtraEditors.LabelControl lblDesde;
    private DevExpress.XtraEditors.DateEdit dtDesde;
    private System.Windows.Forms.TableLayoutPanel tlpHasta;
    private DevExpress.XtraEditors.LabelControl lblHasta;
    private DevExpress.XtraEditors.DateEdit dtHasta;
    private System.Windows.Forms.TableLayoutPanel tlpAlmacenes;
    private DevExpress.XtraEditors.LabelControl lblAlmacenes;
    private DevExpress.XtraEditors.CheckedComboBoxEdit cboAlmacenes;
    private DevExpress.XtraEditors.SimpleButton btnConsultar;
    private DevExpress.XtraEditors.LabelControl lblEstado;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }
}
