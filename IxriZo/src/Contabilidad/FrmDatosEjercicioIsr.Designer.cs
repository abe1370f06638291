namespace IxriZo.Contabilidad;

partial class FrmDatosEjercicioIsr
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
        this.lblEncabezado = new DevExpress.XtraEditors.LabelControl();
        this.tlpCampos = new System.Windows.Forms.TableLayoutPanel();
        this.lblRegimen = new DevExpress.XtraEditors.LabelControl();
        this.lkpRegimen = new DevExpress.XtraEditors.LookUpEdit();
        this.lblFuente = new DevExpress.XtraEditors.LabelControl();
        this.rgFuente = new DevExpress.XtraEditors.RadioGroup();
        this.lblCoeficiente = new DevExpress.XtraEditors.LabelControl();
        this.spnCoeficiente = new DevExpress.XtraEditors.SpinEdit();
        this.lblPerdidas = new DevExpress.XtraEditors.LabelControl();
        this.spnPerdidas = new DevExpress.XtraEditors.SpinEdit();
        this.lblPtu = new DevExpress.XtraEditors.LabelControl();
        this.spnPtu = new DevExpress.XtraEditors.SpinEdit();
        this.lblMesPtu = new DevExpress.XtraEditors.LabelControl();
        this.cmbMesPtu = new DevExpress.XtraEditors.ComboBoxEdit();
        this.lblMotivo = new DevExpress.XtraEditors.LabelControl();
        this.memoMotivo = new DevExpress.XtraEditors.MemoEdit();
        this.lblResico = new DevExpress.XtraEditors.LabelControl();
        this.gridResico = new DevExpress.XtraGrid.GridControl();
        this.viewResico = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        this.tlpPrincipal.SuspendLayout();
        this.tlpCampos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpRegimen.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.rgFuente.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnCoeficiente.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnPerdidas.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnPtu.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.cmbMesPtu.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.memoMotivo.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridResico)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.viewResico)).BeginInit();
        this.flpBotones.SuspendLayout();
        this.SuspendLayout();
        // 
        // tlpPrincipal
        // 
        this.tlpPrincipal.ColumnCount = 1;
        this.tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpPrincipal.Controls.Add(this.lblEncabezado, 0, 0);
        this.tlpPrincipal.Controls.Add(this.tlpCampos, 0, 1);
        this.tlpPrincipal.Controls.Add(this.lblResico, 0, 2);
        this.tlpPrincipal.Controls.Add(this.gridResico, 0, 3);
        this.tlpPrincipal.Controls.Add(this.flpBotones, 0, 4);
        this.tlpPrincipal.AutoScroll = true;
        this.tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpPrincipal.Name = "tlpPrincipal";
        this.tlpPrincipal.Padding = new System.Windows.Forms.Padding(8);
        this.tlpPrincipal.RowCount = 5;
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpPrincipal.Size = new System.Drawing.Size(624, 561);
        this.tlpPrincipal.TabIndex = 0;
        // 
        // lblEncabezado
        // 
        this.lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblEncabezado.Margin = new System.Windows.Forms.Padding(3, 3, 3, 8);
        this.lblEncabezado.Name = "lblEncabezado";
        this.lblEncabezado.Size = new System.Drawing.Size(602, 13);
        this.lblEncabezado.TabIndex = 0;
        this.lblEncabezado.Text = " ";
        // 
        // tlpCampos
        // 
        this.tlpCampos.AutoSize = true;
        this.tlpCampos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCampos.ColumnCount = 2;
        this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpCampos.Controls.Add(this.lblRegimen, 0, 0);
        this.tlpCampos.Controls.Add(this.lkpRegimen, 1, 0);
        this.tlpCampos.Controls.Add(this.lblFuente, 0, 1);
        this.tlpCampos.Controls.Add(this.rgFuente, 1, 1);
        this.tlpCampos.Controls.Add(this.lblCoeficiente, 0, 2);
        this.tlpCampos.Controls.Add(this.spnCoeficiente, 1, 2);
        this.tlpCampos.Controls.Add(this.lblPerdidas, 0, 3);
        this.tlpCampos.Controls.Add(this.spnPerdidas, 1, 3);
        this.tlpCampos.Controls.Add(this.lblPtu, 0, 4);
        this.tlpCampos.Controls.Add(this.spnPtu, 1, 4);
        this.tlpCampos.Controls.Add(this.lblMesPtu, 0, 5);
        this.tlpCampos.Controls.Add(this.cmbMesPtu, 1, 5);
        this.tlpCampos.Controls.Add(this.lblMotivo, 0, 6);
        this.tlpCampos.Controls.Add(this.memoMotivo, 1, 6);
        this.tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpCampos.Name = "tlpCampos";
        this.tlpCampos.RowCount = 7;
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpCampos.Size = new System.Drawing.Size(602, 280);
        this.tlpCampos.TabIndex = 1;
        // 
        // lblRegimen
        // 
        this.lblRegimen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblRegimen.Name = "lblRegimen";
        this.lblRegimen.Size = new System.Drawing.Size(150, 13);
        this.lblRegimen.TabIndex = 0;
        this.lblRegimen.Text = "Régimen fiscal del ejercicio:";
        // 
        // lkpRegimen
        // 
        this.lkpRegimen.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lkpRegimen.Name = "lkpRegimen";
        this.lkpRegimen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.lkpRegimen.Properties.NullText = "(elija el régimen)";
        this.lkpRegimen.Size = new System.Drawing.Size(440, 20);
        this.lkpRegimen.TabIndex = 1;
        this.lkpRegimen.EditValueChanged += new System.EventHandler(this.lkpRegimen_EditValueChanged);
        // 
        // lblFuente
        // 
        this.lblFuente.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblFuente.Name = "lblFuente";
        this.lblFuente.Size = new System.Drawing.Size(150, 13);
        this.lblFuente.TabIndex = 2;
        this.lblFuente.Text = "Los ingresos salen de:";
        // 
        // rgFuente
        // 
        this.rgFuente.Dock = System.Windows.Forms.DockStyle.Fill;
        this.rgFuente.Name = "rgFuente";
        this.rgFuente.Size = new System.Drawing.Size(440, 52);
        this.rgFuente.TabIndex = 3;
        // 
        // lblCoeficiente
        // 
        this.lblCoeficiente.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblCoeficiente.Name = "lblCoeficiente";
        this.lblCoeficiente.Size = new System.Drawing.Size(150, 13);
        this.lblCoeficiente.TabIndex = 4;
        this.lblCoeficiente.Text = "Coeficiente de utilidad:";
        // 
        // spnCoeficiente
        // 
        this.spnCoeficiente.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        this.spnCoeficiente.Name = "spnCoeficiente";
        this.spnCoeficiente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.spnCoeficiente.Properties.Increment = new decimal(new int[] { 1, 0, 0, 262144 });
        this.spnCoeficiente.Properties.IsFloatValue = true;
        this.spnCoeficiente.Properties.Mask.EditMask = "0.0000";
        this.spnCoeficiente.Properties.MaxValue = new decimal(new int[] { 1, 0, 0, 0 });
        this.spnCoeficiente.Size = new System.Drawing.Size(120, 20);
        this.spnCoeficiente.TabIndex = 5;
        // 
        // lblPerdidas
        // 
        this.lblPerdidas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblPerdidas.Name = "lblPerdidas";
        this.lblPerdidas.Size = new System.Drawing.Size(150, 13);
        this.lblPerdidas.TabIndex = 6;
        this.lblPerdidas.Text = "Pérdidas fiscales por amortizar (actualizadas): $";
        // 
        // spnPerdidas
        // 
        this.spnPerdidas.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        this.spnPerdidas.Name = "spnPerdidas";
        this.spnPerdidas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.spnPerdidas.Properties.IsFloatValue = true;
        this.spnPerdidas.Properties.Mask.EditMask = "n2";
        this.spnPerdidas.Properties.MaxValue = new decimal(new int[] { 1215752191, 23, 0, 0 });
        this.spnPerdidas.Size = new System.Drawing.Size(150, 20);
        this.spnPerdidas.TabIndex = 7;
        // 
        // lblPtu
        // 
        this.lblPtu.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblPtu.Name = "lblPtu";
        this.lblPtu.Size = new System.Drawing.Size(150, 13);
        this.lblPtu.TabIndex = 8;
        this.lblPtu.Text = "PTU pagada en el ejercicio: $";
        // 
        // spnPtu
        // 
        this.spnPtu.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        this.spnPtu.Name = "spnPtu";
        this.spnPtu.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.spnPtu.Properties.IsFloatValue = true;
        this.spnPtu.Properties.Mask.EditMask = "n2";
        this.spnPtu.Properties.MaxValue = new decimal(new int[] { 1215752191, 23, 0, 0 });
        this.spnPtu.Size = new System.Drawing.Size(150, 20);
        this.spnPtu.TabIndex = 9;
        // 
        // lblMesPtu
        // 
        this.lblMesPtu.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblMesPtu.Name = "lblMesPtu";
        this.lblMesPtu.Size = new System.Drawing.Size(150, 13);
        this.lblMesPtu.TabIndex = 10;
        this.lblMesPtu.Text = "Mes en que se pagó la PTU:";
        // 
        // cmbMesPtu
        // 
        this.cmbMesPtu.Name = "cmbMesPtu";
        this.cmbMesPtu.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.cmbMesPtu.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        this.cmbMesPtu.Size = new System.Drawing.Size(150, 20);
        this.cmbMesPtu.TabIndex = 11;
        // 
        // lblMotivo
        // 
        this.lblMotivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblMotivo.Name = "lblMotivo";
        this.lblMotivo.Size = new System.Drawing.Size(150, 13);
        this.lblMotivo.TabIndex = 12;
        this.lblMotivo.Text = "Motivo del cambio:";
        // 
        // memoMotivo
        // 
        this.memoMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
        this.memoMotivo.Name = "memoMotivo";
        this.memoMotivo.Properties.MaxLength = 300;
        this.memoMotivo.Size = new System.Drawing.Size(440, 44);
        this.memoMotivo.TabIndex = 13;
        // 
        // lblResico
        // 
        this.lblResico.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblResico.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblResico.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        this.lblResico.Name = "lblResico";
        this.lblResico.Size = new System.Drawing.Size(602, 13);
        this.lblResico.TabIndex = 2;
        this.lblResico.Text = "Tabla del RESICO de personas físicas (art. 113-E): ingreso del mes hasta el límite y la tasa sobre TODO el ingreso.";
        // 
        // gridResico
        // 
        this.gridResico.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridResico.MainView = this.viewResico;
        this.gridResico.MinimumSize = new System.Drawing.Size(0, 120);
        this.gridResico.Name = "gridResico";
        this.gridResico.Size = new System.Drawing.Size(602, 150);
        this.gridResico.TabIndex = 3;
        this.gridResico.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.viewResico});
        // 
        // viewResico
        // 
        this.viewResico.GridControl = this.gridResico;
        this.viewResico.Name = "viewResico";
        this.viewResico.OptionsView.NewItemRowPosition = DevExpress.XtraGrid.Views.Grid.NewItemRowPosition.Bottom;
        this.viewResico.OptionsView.ShowGroupPanel = false;
        // 
        // flpBotones
        // 
        this.flpBotones.AutoSize = true;
        this.flpBotones.Controls.Add(this.btnCancelar);
        this.flpBotones.Controls.Add(this.btnGuardar);
        this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        this.flpBotones.Name = "flpBotones";
        this.flpBotones.Size = new System.Drawing.Size(602, 36);
        this.flpBotones.TabIndex = 4;
        // 
        // btnCancelar
        // 
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(110, 30);
        this.btnCancelar.TabIndex = 1;
        this.btnCancelar.Text = "Cancelar";
        // 
        // btnGuardar
        // 
        this.btnGuardar.Name = "btnGuardar";
        this.btnGuardar.Size = new System.Drawing.Size(110, 30);
        this.btnGuardar.TabIndex = 0;
        this.btnGuardar.Text = "Guardar";
        this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
        // 
        // FrmDatosEjercicioIsr
        // 
        this.CancelButton = this.btnCancelar;
        this.ClientSize = new System.Drawing.Size(640, 600);
        this.Controls.Add(this.tlpPrincipal);
        this.MinimumSize = new System.Drawing.Size(520, 440);
        this.Name = "FrmDatosEjercicioIsr";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Datos del ejercicio para los pagos provisionales";
        this.Load += new System.EventHandler(this.FrmDatosEjercicioIsr_Load);
        this.tlpPrincipal.ResumeLayout(false);
        this.tlpPrincipal.PerformLayout();
        this.tlpCampos.ResumeLayout(false);
        this.tlpCampos.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lkpRegimen.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.rgFuente.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnCoeficiente.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnPerdidas.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.spnPtu.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.cmbMesPtu.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.memoMotivo.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridResico)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.viewResico)).EndInit();
        this.flpBotones.ResumeLayout(false);
        this.ResumeLayout(false);
    }

    private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
    private DevExpress.XtraEditors.LabelControl lblEncabezado;
    private System.Windows.Forms.TableLayoutPanel tlpCampos;
    private DevExpress.XtraEditors.LabelControl lblRegimen;
    private DevExpress.XtraEditors.LookUpEdit lkpRegimen;
    private DevExpress.XtraEditors.LabelControl lblFuente;
    private DevExpress.XtraEditors.RadioGroup rgFuente;
    private DevExpress.XtraEditors.LabelControl lblCoeficiente;
    private DevExpress.XtraEditors.SpinEdit spnCoeficiente;
    private DevExpress.XtraEditors.LabelControl lblPerdidas;
    private DevExpress.XtraEditors.SpinEdit spnPerdidas;
    private DevExpress.XtraEditors.LabelControl lblPtu;
    private DevExpress.XtraEditors.SpinEdit spnPtu;
    private DevExpress.XtraEditors.LabelControl lblMesPtu;
    private DevExpress.XtraEditors.ComboBoxEdit cmbMesPtu;
    private DevExpress.XtraEditors.LabelControl lblMotivo;
    private DevExpress.XtraEditors.MemoEdit memoMotivo;
    private DevExpress.XtraEditors.LabelControl lblResico;
    private DevExpress.XtraGrid.GridControl gridResico;
    private DevExpress.XtraGrid.Views.Grid.GridView viewResico;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
}
