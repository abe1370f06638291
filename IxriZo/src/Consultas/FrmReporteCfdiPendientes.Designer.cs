using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas;

partial class FrmReporteCfdiPendientes
{
    private const string Titulo = "CFDI pendientes de timbrar";
    private const string TextoConsultar = "Consultar";
    private bool _consultando;
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.FlowLayoutPanel flpFiltros;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DevExpress.XtraEditors.DateEdit dtDesde;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DevExpress.XtraEditors.DateEdit dtHasta;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaTipo;
    private LabelControl lblTipo;
    private DevExpress.XtraEditors.ComboBoxEdit cboTipo;
    private SimpleButton btnConsultar;
    private LabelControl lblResumen;
    private GridControl grid;
    private GridView view;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        tlpCeldaDesde = new System.Windows.Forms.TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DevExpress.XtraEditors.DateEdit();
        tlpCeldaHasta = new System.Windows.Forms.TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DevExpress.XtraEditors.DateEdit();
        tlpCeldaTipo = new System.Windows.Forms.TableLayoutPanel();
        lblTipo = new LabelControl();
        cboTipo = new DevExpress.XtraEditors.ComboBoxEdit();
        btnConsultar = new SimpleButton();
        lblResumen = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(dtDesde.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(dtDesde.Properties)).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(dtHasta.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(dtHasta.Properties)).BeginInit();
        tlpCeldaTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(cboTipo.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(view)).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        flpFiltros.Controls.Add(tlpCeldaDesde);
        flpFiltros.Controls.Add(tlpCeldaHasta);
        flpFiltros.Controls.Add(tlpCeldaTipo);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpCeldaDesde
        //
        tlpCeldaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaDesde.AutoSize = true;
        tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaDesde.ColumnCount = 2;
        tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
        tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);
        tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaDesde.Name = "tlpCeldaDesde";
        tlpCeldaDesde.RowCount = 1;
        tlpCeldaDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaDesde.TabIndex = 0;
        //
        // lblDesde
        //
        lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";
        //
        // dtDesde
        //
        dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        dtDesde.EditValue = null;
        dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Size = new System.Drawing.Size(115, 20);
        dtDesde.TabIndex = 1;
        //
        // tlpCeldaHasta
        //
        tlpCeldaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaHasta.AutoSize = true;
        tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaHasta.ColumnCount = 2;
        tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
        tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);
        tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaHasta.Name = "tlpCeldaHasta";
        tlpCeldaHasta.RowCount = 1;
        tlpCeldaHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaHasta.TabIndex = 1;
        //
        // lblHasta
        //
        lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 0;
        lblHasta.Text = "Hasta:";
        //
        // dtHasta
        //
        dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        dtHasta.EditValue = null;
        dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Size = new System.Drawing.Size(115, 20);
        dtHasta.TabIndex = 1;
        //
        // tlpCeldaTipo
        //
        tlpCeldaTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        tlpCeldaTipo.AutoSize = true;
        tlpCeldaTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaTipo.ColumnCount = 2;
        tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
        tlpCeldaTipo.Controls.Add(cboTipo, 1, 0);
        tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaTipo.Name = "tlpCeldaTipo";
        tlpCeldaTipo.RowCount = 1;
        tlpCeldaTipo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCeldaTipo.TabIndex = 2;
        //
        // lblTipo
        //
        lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblTipo.Name = "lblTipo";
        lblTipo.TabIndex = 0;
        lblTipo.Text = "Tipo:";
        //
        // cboTipo
        //
        cboTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        cboTipo.EditValue = "Todos";
        cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        cboTipo.Name = "cboTipo";
        cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboTipo.Properties.Items.AddRange(new object[] { "Todos", "Solo facturas", "Solo complementos de pago" });
        cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        cboTipo.Size = new System.Drawing.Size(200, 20);
        cboTipo.TabIndex = 1;
        //
        // btnConsultar
        //
        btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(110, 28);
        btnConsultar.TabIndex = 3;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;
        //
        // lblResumen
        //
        lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblResumen.Appearance.Options.UseFont = true;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = "Elija el periodo y presione Consultar.";
        //
        // grid
        //
        grid.Dock = System.Windows.Forms.DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteCfdiPendientes
        //
        ClientSize = new System.Drawing.Size(980, 560);
        Controls.Add(grid);
        Controls.Add(lblResumen);
        Controls.Add(flpFiltros);
        Name = "FrmReporteCfdiPendientes";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaDesde.ResumeLayout(false);
        tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(dtDesde.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(dtDesde.Properties)).EndInit();
        tlpCeldaHasta.ResumeLayout(false);
        tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(dtHasta.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(dtHasta.Properties)).EndInit();
        tlpCeldaTipo.ResumeLayout(false);
        tlpCeldaTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(cboTipo.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(view)).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
