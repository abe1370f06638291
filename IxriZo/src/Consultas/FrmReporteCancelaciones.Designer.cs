using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
namespace IxriZo.Consultas;
public partial class FrmReporteCancelaciones
{
    /// <summary>IContainer requerido por el Designer; el formulario no tiene componentes de diseño.</summary>
    private System.ComponentModel.IContainer components = null;

    private FlowLayoutPanel flpFiltros;

    private TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;

    private TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;

    private TableLayoutPanel tlpCeldaAgrupar;
    private LabelControl lblAgrupar;
    private ComboBoxEdit cboAgrupar;

    private TableLayoutPanel tlpCeldaTiendas;
    private LabelControl lblTiendas;
    private CheckedComboBoxEdit cboTiendas;

    private TableLayoutPanel tlpCeldaCajas;
    private LabelControl lblCajas;
    private CheckedComboBoxEdit cboCajas;

    private TableLayoutPanel tlpCeldaTipo;
    private LabelControl lblTipo;
    private ComboBoxEdit cboTipo;
    private CheckEdit chkAgrupar;

    private SimpleButton btnConsultar;
    private LabelControl lblResumen;
    private GridControl grid;
    private GridView view;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>Arma los controles y el árbol visual; el comportamiento vive en el otro parcial.</summary>
    private void InitializeComponent()
    {
        this.flpFiltros = new FlowLayoutPanel();
        this.tlpCeldaDesde = new TableLayoutPanel();
        this.lblDesde = new LabelControl();
        this.dtDesde = new DateEdit();
        this.tlpCeldaHasta = new TableLayoutPanel();
        this.lblHasta = new LabelControl();
        this.dtHasta = new DateEdit();
        this.tlpCeldaAgrupar = new TableLayoutPanel();
        this.lblAgrupar = new LabelControl();
        this.cboAgrupar = new ComboBoxEdit();
        this.tlpCeldaTiendas = new TableLayoutPanel();
        this.lblTiendas = new LabelControl();
        this.cboTiendas = new CheckedComboBoxEdit();
        this.tlpCeldaCajas = new TableLayoutPanel();
        this.lblCajas = new LabelControl();
        this.cboCajas = new CheckedComboBoxEdit();
        this.tlpCeldaTipo = new TableLayoutPanel();
        this.lblTipo = new LabelControl();
        this.cboTipo = new ComboBoxEdit();
        this.chkAgrupar = new CheckEdit();
        this.btnConsultar = new SimpleButton();
        this.lblResumen = new LabelControl();
        this.grid = new GridControl();
        this.view = new GridView();
        this.flpFiltros.SuspendLayout();
        this.tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).BeginInit();
        this.tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).BeginInit();
        this.tlpCeldaAgrupar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboAgrupar.Properties)).BeginInit();
        this.tlpCeldaTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).BeginInit();
        this.tlpCeldaCajas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).BeginInit();
        this.tlpCeldaTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboTipo.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkAgrupar.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.view).BeginInit();
        this.SuspendLayout();
        //
        // flpFiltros
        //
        this.flpFiltros.AutoSize = true;
        this.flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpFiltros.Controls.Add(this.tlpCeldaDesde);
        this.flpFiltros.Controls.Add(this.tlpCeldaHasta);
        this.flpFiltros.Controls.Add(this.tlpCeldaAgrupar);
        this.flpFiltros.Controls.Add(this.tlpCeldaTiendas);
        this.flpFiltros.Controls.Add(this.tlpCeldaCajas);
        this.flpFiltros.Controls.Add(this.tlpCeldaTipo);
        this.flpFiltros.Controls.Add(this.btnConsultar);
        this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpFiltros.Name = "flpFiltros";
        this.flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        this.flpFiltros.TabIndex = 0;
        // tlpCeldaDesde
        this.tlpCeldaDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaDesde.AutoSize = true;
        this.tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaDesde.ColumnCount = 2;
        this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDesde.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDesde.Controls.Add(this.lblDesde, 0, 0);
        this.tlpCeldaDesde.Controls.Add(this.dtDesde, 1, 0);
        this.tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaDesde.Name = "tlpCeldaDesde";
        this.tlpCeldaDesde.RowCount = 1;
        this.tlpCeldaDesde.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaDesde.TabIndex = 0;
        // lblDesde
        this.lblDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblDesde.Name = "lblDesde";
        this.lblDesde.TabIndex = 0;
        this.lblDesde.Text = "Desde:";
        // dtDesde
        this.dtDesde.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtDesde.EditValue = null;
        this.dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtDesde.Name = "dtDesde";
        this.dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtDesde.Size = new System.Drawing.Size(115, 20);
        this.dtDesde.TabIndex = 1;
        //
        // tlpCeldaHasta
        //
        this.tlpCeldaHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaHasta.AutoSize = true;
        this.tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaHasta.ColumnCount = 2;
        this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaHasta.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaHasta.Controls.Add(this.lblHasta, 0, 0);
        this.tlpCeldaHasta.Controls.Add(this.dtHasta, 1, 0);
        this.tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaHasta.Name = "tlpCeldaHasta";
        this.tlpCeldaHasta.RowCount = 1;
        this.tlpCeldaHasta.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaHasta.TabIndex = 1;
        // lblHasta
        this.lblHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblHasta.Name = "lblHasta";
        this.lblHasta.TabIndex = 0;
        this.lblHasta.Text = "Hasta:";
        // dtHasta
        this.dtHasta.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.dtHasta.EditValue = null;
        this.dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.dtHasta.Name = "dtHasta";
        this.dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        this.dtHasta.Size = new System.Drawing.Size(115, 20);
        this.dtHasta.TabIndex = 1;
        //
        // tlpCeldaAgrupar
        //
        this.tlpCeldaAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaAgrupar.AutoSize = true;
        this.tlpCeldaAgrupar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaAgrupar.ColumnCount = 2;
        this.tlpCeldaAgrupar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAgrupar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAgrupar.Controls.Add(this.lblAgrupar, 0, 0);
        this.tlpCeldaAgrupar.Controls.Add(this.cboAgrupar, 1, 0);
        this.tlpCeldaAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaAgrupar.Name = "tlpCeldaAgrupar";
        this.tlpCeldaAgrupar.RowCount = 1;
        this.tlpCeldaAgrupar.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaAgrupar.TabIndex = 2;
        // lblAgrupar
        this.lblAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblAgrupar.Name = "lblAgrupar";
        this.lblAgrupar.TabIndex = 0;
        this.lblAgrupar.Text = "Agrupar:";
        // cboAgrupar: el orden de los ítems es la clave que lee la consulta (0 Detalle, 1 Por vendedor, 2 Por día, 3 Por artículo).
        this.cboAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboAgrupar.EditValue = "Detalle";
        this.cboAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboAgrupar.Name = "cboAgrupar";
        this.cboAgrupar.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboAgrupar.Properties.Items.AddRange(new object[] { "Detalle", "Por vendedor", "Por día", "Por artículo" });
        this.cboAgrupar.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        this.cboAgrupar.Size = new System.Drawing.Size(150, 20);
        this.cboAgrupar.TabIndex = 1;
        //
        // tlpCeldaTiendas
        //
        this.tlpCeldaTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaTiendas.AutoSize = true;
        this.tlpCeldaTiendas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaTiendas.ColumnCount = 2;
        this.tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTiendas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTiendas.Controls.Add(this.lblTiendas, 0, 0);
        this.tlpCeldaTiendas.Controls.Add(this.cboTiendas, 1, 0);
        this.tlpCeldaTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaTiendas.Name = "tlpCeldaTiendas";
        this.tlpCeldaTiendas.RowCount = 1;
        this.tlpCeldaTiendas.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTiendas.TabIndex = 3;
        // lblTiendas
        this.lblTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblTiendas.Name = "lblTiendas";
        this.lblTiendas.TabIndex = 0;
        this.lblTiendas.Text = "Tiendas:";
        // cboTiendas
        this.cboTiendas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboTiendas.Name = "cboTiendas";
        this.cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboTiendas.Size = new System.Drawing.Size(230, 20);
        this.cboTiendas.TabIndex = 1;
        this.cboTiendas.EditValueChanged += new System.EventHandler(this.cboTiendas_EditValueChanged);
        //
        // tlpCeldaCajas
        //
        this.tlpCeldaCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaCajas.AutoSize = true;
        this.tlpCeldaCajas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaCajas.ColumnCount = 2;
        this.tlpCeldaCajas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajas.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajas.Controls.Add(this.lblCajas, 0, 0);
        this.tlpCeldaCajas.Controls.Add(this.cboCajas, 1, 0);
        this.tlpCeldaCajas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaCajas.Name = "tlpCeldaCajas";
        this.tlpCeldaCajas.RowCount = 1;
        this.tlpCeldaCajas.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaCajas.TabIndex = 4;
        // lblCajas
        this.lblCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCajas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblCajas.Name = "lblCajas";
        this.lblCajas.TabIndex = 0;
        this.lblCajas.Text = "Cajas:";
        // cboCajas: sin ninguna marcada el reporte cubre todas las cajas del periodo.
        this.cboCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboCajas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.cboCajas.Name = "cboCajas";
        this.cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboCajas.Size = new System.Drawing.Size(210, 20);
        this.cboCajas.TabIndex = 1;
        //
        // tlpCeldaTipo
        //
        this.tlpCeldaTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaTipo.AutoSize = true;
        this.tlpCeldaTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaTipo.ColumnCount = 3;
        this.tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTipo.Controls.Add(this.lblTipo, 0, 0);
        this.tlpCeldaTipo.Controls.Add(this.cboTipo, 1, 0);
        this.tlpCeldaTipo.Controls.Add(this.chkAgrupar, 2, 0);
        this.tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaTipo.Name = "tlpCeldaTipo";
        this.tlpCeldaTipo.RowCount = 1;
        this.tlpCeldaTipo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCeldaTipo.TabIndex = 5;
        // lblTipo
        this.lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblTipo.Name = "lblTipo";
        this.lblTipo.TabIndex = 0;
        this.lblTipo.Text = "Tipo de cliente:";
        // cboTipo: sin escoger es el reporte completo.
        this.cboTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.cboTipo.Name = "cboTipo";
        this.cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        this.cboTipo.Size = new System.Drawing.Size(150, 20);
        this.cboTipo.TabIndex = 1;
        // chkAgrupar (colapsa «Tipo de cliente» en el grid).
        this.chkAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.chkAgrupar.Margin = new System.Windows.Forms.Padding(6, 3, 0, 3);
        this.chkAgrupar.Name = "chkAgrupar";
        this.chkAgrupar.Properties.Caption = "Agrupar por tipo";
        this.chkAgrupar.Size = new System.Drawing.Size(130, 20);
        this.chkAgrupar.TabIndex = 2;
        this.chkAgrupar.CheckedChanged += new System.EventHandler(this.chkAgrupar_CheckedChanged);
        //
        // btnConsultar
        //
        this.btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.btnConsultar.Name = "btnConsultar";
        this.btnConsultar.Size = new System.Drawing.Size(110, 28);
        this.btnConsultar.TabIndex = 6;
        this.btnConsultar.Text = TextoConsultar;
        this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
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
        this.lblResumen.TabIndex = 1;
        this.lblResumen.Text = "Elija el periodo, las tiendas y las cajas, y presione Consultar.";
        //
        // grid
        //
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.view;
        this.grid.Name = "grid";
        this.grid.TabIndex = 2;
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
        // FrmReporteCancelaciones
        //
        this.ClientSize = new System.Drawing.Size(900, 580);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.lblResumen);
        this.Controls.Add(this.flpFiltros);
        this.Name = "FrmReporteCancelaciones";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = Titulo;
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.Load += new System.EventHandler(this.FrmReporteCancelaciones_Load);
        this.flpFiltros.ResumeLayout(false);
        this.flpFiltros.PerformLayout();
        this.tlpCeldaDesde.ResumeLayout(false);
        this.tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtDesde.Properties)).EndInit();
        this.tlpCeldaHasta.ResumeLayout(false);
        this.tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties.CalendarTimeProperties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.dtHasta.Properties)).EndInit();
        this.tlpCeldaAgrupar.ResumeLayout(false);
        this.tlpCeldaAgrupar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboAgrupar.Properties)).EndInit();
        this.tlpCeldaTiendas.ResumeLayout(false);
        this.tlpCeldaTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboTiendas.Properties)).EndInit();
        this.tlpCeldaCajas.ResumeLayout(false);
        this.tlpCeldaCajas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboCajas.Properties)).EndInit();
        this.tlpCeldaTipo.ResumeLayout(false);
        this.tlpCeldaTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.cboTipo.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.chkAgrupar.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.view).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
