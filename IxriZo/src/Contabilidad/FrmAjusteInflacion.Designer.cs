namespace IxriZo.Contabilidad;

partial class FrmAjusteInflacion
{
    private System.ComponentModel.IContainer? components = null;

    private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
    private System.Windows.Forms.FlowLayoutPanel flpFiltros;
    private System.Windows.Forms.FlowLayoutPanel flpRazon;
    private DevExpress.XtraEditors.LabelControl lblRazon;
    private DevExpress.XtraEditors.LookUpEdit lkpRazon;
    private DevExpress.XtraEditors.LabelControl lblEjercicio;
    private DevExpress.XtraEditors.SpinEdit spnEjercicio;
    private DevExpress.XtraEditors.LabelControl lblInicio;
    private DevExpress.XtraEditors.ComboBoxEdit cmbInicio;
    private DevExpress.XtraEditors.SimpleButton btnCalcular;
    private DevExpress.XtraEditors.LabelControl lblResumen;
    private DevExpress.XtraGrid.GridControl gridCuentas;
    private DevExpress.XtraGrid.Views.Grid.GridView viewCuentas;
    private DevExpress.XtraEditors.LabelControl lblAvisos;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;
    private DevExpress.XtraEditors.SimpleButton btnAplicarClase;
    private DevExpress.XtraEditors.ComboBoxEdit cmbClase;
    private DevExpress.XtraEditors.LabelControl lblClase;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
        this.flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
        this.flpRazon = new System.Windows.Forms.FlowLayoutPanel();
        this.lblRazon = new DevExpress.XtraEditors.LabelControl();
        this.lkpRazon = new DevExpress.XtraEditors.LookUpEdit();
        this.lblEjercicio = new DevExpress.XtraEditors.LabelControl();
        this.spnEjercicio = new DevExpress.XtraEditors.SpinEdit();
        this.lblInicio = new DevExpress.XtraEditors.LabelControl();
        this.cmbInicio = new DevExpress.XtraEditors.ComboBoxEdit();
        this.btnCalcular = new DevExpress.XtraEditors.SimpleButton();
        this.lblResumen = new DevExpress.XtraEditors.LabelControl();
        this.gridCuentas = new DevExpress.XtraGrid.GridControl();
        this.viewCuentas = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.lblAvisos = new DevExpress.XtraEditors.LabelControl();
        this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        this.btnAplicarClase = new DevExpress.XtraEditors.SimpleButton();
        this.cmbClase = new DevExpress.XtraEditors.ComboBoxEdit();
        this.lblClase = new DevExpress.XtraEditors.LabelControl();
        this.tlpPrincipal.SuspendLayout();
        this.flpFiltros.SuspendLayout();
        this.flpRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.lkpRazon.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.spnEjercicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.cmbInicio.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.gridCuentas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.viewCuentas).BeginInit();
        this.flpBotones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.cmbClase.Properties).BeginInit();
        this.SuspendLayout();
        //
        // tlpPrincipal
        //
        this.tlpPrincipal.ColumnCount = 1;
        this.tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpPrincipal.Controls.Add(this.flpFiltros, 0, 0);
        this.tlpPrincipal.Controls.Add(this.lblResumen, 0, 1);
        this.tlpPrincipal.Controls.Add(this.gridCuentas, 0, 2);
        this.tlpPrincipal.Controls.Add(this.lblAvisos, 0, 3);
        this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 4);
        this.tlpPrincipal.AutoScroll = true;
        this.tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpPrincipal.Name = "tlpPrincipal";
        this.tlpPrincipal.Padding = new System.Windows.Forms.Padding(8);
        this.tlpPrincipal.RowCount = 5;
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.Size = new System.Drawing.Size(984, 601);
        this.tlpPrincipal.TabIndex = 0;
        //
        // flpFiltros
        //
        this.flpFiltros.AutoSize = true;
        this.flpFiltros.Controls.Add(this.flpRazon);
        this.flpFiltros.Controls.Add(this.lblEjercicio);
        this.flpFiltros.Controls.Add(this.spnEjercicio);
        this.flpFiltros.Controls.Add(this.lblInicio);
        this.flpFiltros.Controls.Add(this.cmbInicio);
        this.flpFiltros.Controls.Add(this.btnCalcular);
        this.flpFiltros.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flpFiltros.Name = "flpFiltros";
        this.flpFiltros.Size = new System.Drawing.Size(962, 36);
        this.flpFiltros.TabIndex = 0;
        //
        // flpRazon
        //
        this.flpRazon.AutoSize = true;
        this.flpRazon.Controls.Add(this.lblRazon);
        this.flpRazon.Controls.Add(this.lkpRazon);
        this.flpRazon.Margin = new System.Windows.Forms.Padding(0);
        this.flpRazon.Name = "flpRazon";
        this.flpRazon.Size = new System.Drawing.Size(330, 30);
        this.flpRazon.TabIndex = 0;
        //
        // lblRazon
        //
        this.lblRazon.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        this.lblRazon.Name = "lblRazon";
        this.lblRazon.Size = new System.Drawing.Size(70, 13);
        this.lblRazon.TabIndex = 0;
        this.lblRazon.Text = "Razón social:";
        //
        // lkpRazon
        //
        this.lkpRazon.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        this.lkpRazon.Name = "lkpRazon";
        this.lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.lkpRazon.Size = new System.Drawing.Size(250, 20);
        this.lkpRazon.TabIndex = 1;
        this.lkpRazon.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);
        //
        // lblEjercicio
        //
        this.lblEjercicio.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
        this.lblEjercicio.Name = "lblEjercicio";
        this.lblEjercicio.Size = new System.Drawing.Size(48, 13);
        this.lblEjercicio.TabIndex = 1;
        this.lblEjercicio.Text = "Ejercicio:";
        //
        // spnEjercicio
        //
        this.spnEjercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
        this.spnEjercicio.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        this.spnEjercicio.Name = "spnEjercicio";
        this.spnEjercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.spnEjercicio.Properties.IsFloatValue = false;
        this.spnEjercicio.Properties.Mask.EditMask = "0000";
        this.spnEjercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
        this.spnEjercicio.Properties.MinValue = new decimal(new int[] { 2000, 0, 0, 0 });
        this.spnEjercicio.Size = new System.Drawing.Size(70, 20);
        this.spnEjercicio.TabIndex = 2;
        this.spnEjercicio.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);
        //
        // lblInicio
        //
        this.lblInicio.Margin = new System.Windows.Forms.Padding(9, 8, 3, 3);
        this.lblInicio.Name = "lblInicio";
        this.lblInicio.Size = new System.Drawing.Size(150, 13);
        this.lblInicio.TabIndex = 3;
        this.lblInicio.Text = "El ejercicio empezó en:";
        //
        // cmbInicio
        //
        this.cmbInicio.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        this.cmbInicio.Name = "cmbInicio";
        this.cmbInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cmbInicio.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        this.cmbInicio.Size = new System.Drawing.Size(110, 20);
        this.cmbInicio.TabIndex = 4;
        this.cmbInicio.EditValueChanged += new System.EventHandler(this.Filtro_EditValueChanged);
        //
        // btnCalcular
        //
        this.btnCalcular.Margin = new System.Windows.Forms.Padding(9, 3, 3, 3);
        this.btnCalcular.Name = "btnCalcular";
        this.btnCalcular.Size = new System.Drawing.Size(110, 30);
        this.btnCalcular.TabIndex = 5;
        this.btnCalcular.Text = "Calcular";
        this.btnCalcular.Click += new System.EventHandler(this.btnCalcular_Click);
        //
        // lblResumen
        //
        this.lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblResumen.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        this.lblResumen.Name = "lblResumen";
        this.lblResumen.Size = new System.Drawing.Size(962, 13);
        this.lblResumen.TabIndex = 1;
        this.lblResumen.Text = "Elija el ejercicio y presione Calcular. El ajuste no va al libro: es una partida del cálculo anual.";
        //
        // gridCuentas
        //
        this.gridCuentas.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridCuentas.MainView = this.viewCuentas;
        this.gridCuentas.MinimumSize = new System.Drawing.Size(0, 160);
        this.gridCuentas.Name = "gridCuentas";
        this.gridCuentas.Size = new System.Drawing.Size(962, 420);
        this.gridCuentas.TabIndex = 2;
        this.gridCuentas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewCuentas });
        //
        // viewCuentas
        //
        this.viewCuentas.GridControl = this.gridCuentas;
        this.viewCuentas.Name = "viewCuentas";
        this.viewCuentas.OptionsBehavior.Editable = false;
        this.viewCuentas.OptionsView.ShowGroupPanel = false;
        this.viewCuentas.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.viewCuentas_FocusedRowChanged);
        //
        // lblAvisos
        //
        this.lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblAvisos.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        this.lblAvisos.Name = "lblAvisos";
        this.lblAvisos.Size = new System.Drawing.Size(962, 13);
        this.lblAvisos.TabIndex = 3;
        this.lblAvisos.Text = " ";
        //
        // flpBotones
        //
        this.flpBotones.AutoSize = true;
        this.flpBotones.Controls.Add(this.btnCerrar);
        this.flpBotones.Controls.Add(this.btnAplicarClase);
        this.flpBotones.Controls.Add(this.cmbClase);
        this.flpBotones.Controls.Add(this.lblClase);
        this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        this.flpBotones.Name = "flpBotones";
        this.flpBotones.Size = new System.Drawing.Size(962, 36);
        this.flpBotones.TabIndex = 4;
        //
        // btnCerrar
        //
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(110, 30);
        this.btnCerrar.TabIndex = 3;
        this.btnCerrar.Text = "Cerrar";
        this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
        //
        // btnAplicarClase
        //
        this.btnAplicarClase.Enabled = false;
        this.btnAplicarClase.Name = "btnAplicarClase";
        this.btnAplicarClase.Size = new System.Drawing.Size(150, 30);
        this.btnAplicarClase.TabIndex = 2;
        this.btnAplicarClase.Text = "Aplicar a la cuenta…";
        this.btnAplicarClase.Click += new System.EventHandler(this.btnAplicarClase_Click);
        //
        // cmbClase
        //
        this.cmbClase.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        this.cmbClase.Name = "cmbClase";
        this.cmbClase.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cmbClase.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        this.cmbClase.Size = new System.Drawing.Size(240, 20);
        this.cmbClase.TabIndex = 1;
        //
        // lblClase
        //
        this.lblClase.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        this.lblClase.Name = "lblClase";
        this.lblClase.Size = new System.Drawing.Size(160, 13);
        this.lblClase.TabIndex = 0;
        this.lblClase.Text = "Para la cuenta elegida:";
        //
        // FrmAjusteInflacion
        //
        this.ClientSize = new System.Drawing.Size(1000, 640);
        this.Controls.Add(this.tlpPrincipal);
        this.MinimumSize = new System.Drawing.Size(640, 480);
        this.Name = "FrmAjusteInflacion";
        this.Text = Titulo;
        this.Load += new System.EventHandler(this.FrmAjusteInflacion_Load);
        this.tlpPrincipal.ResumeLayout(false);
        this.tlpPrincipal.PerformLayout();
        this.flpFiltros.ResumeLayout(false);
        this.flpFiltros.PerformLayout();
        this.flpRazon.ResumeLayout(false);
        this.flpRazon.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.lkpRazon.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.spnEjercicio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.cmbInicio.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.gridCuentas).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.viewCuentas).EndInit();
        this.flpBotones.ResumeLayout(false);
        this.flpBotones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.cmbClase.Properties).EndInit();
        this.ResumeLayout(false);
    }
}
