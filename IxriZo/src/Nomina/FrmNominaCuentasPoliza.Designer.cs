using DevExpress.XtraEditors;

namespace IxriZo.Nomina;

partial class FrmNominaCuentasPoliza
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TableLayoutPanel _tlpRaiz;
    private CheckEdit _chkHabilitada;
    private LabelControl _lblSueldos;
    private TextEdit _txtSueldos;
    private LabelControl _lblIsr;
    private TextEdit _txtIsr;
    private LabelControl _lblImss;
    private TextEdit _txtImss;
    private LabelControl _lblOtras;
    private TextEdit _txtOtras;
    private LabelControl _lblAcreedores;
    private TextEdit _txtAcreedores;
    private System.Windows.Forms.TableLayoutPanel _tlpBotones;
    private SimpleButton _btnGuardar;
    private SimpleButton _btnCerrar;
    private LabelControl _lblPatronal;
    private LabelControl _lblPrima;
    private TextEdit _txtPrima;
    private LabelControl _lblIsn;
    private TextEdit _txtIsn;
    private LabelControl _lblIsnExcluir;
    private TextEdit _txtIsnExcluir;
    private LabelControl _lblDiasAguinaldo;
    private TextEdit _txtDiasAguinaldo;
    private LabelControl _lblPrimaVacacional;
    private TextEdit _txtPrimaVacacional;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this._tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        this._chkHabilitada = new DevExpress.XtraEditors.CheckEdit();
        this._lblSueldos = new DevExpress.XtraEditors.LabelControl();
        this._txtSueldos = new DevExpress.XtraEditors.TextEdit();
        this._lblIsr = new DevExpress.XtraEditors.LabelControl();
        this._txtIsr = new DevExpress.XtraEditors.TextEdit();
        this._lblImss = new DevExpress.XtraEditors.LabelControl();
        this._txtImss = new DevExpress.XtraEditors.TextEdit();
        this._lblOtras = new DevExpress.XtraEditors.LabelControl();
        this._txtOtras = new DevExpress.XtraEditors.TextEdit();
        this._lblAcreedores = new DevExpress.XtraEditors.LabelControl();
        this._txtAcreedores = new DevExpress.XtraEditors.TextEdit();
        this._lblPatronal = new DevExpress.XtraEditors.LabelControl();
        this._lblPrima = new DevExpress.XtraEditors.LabelControl();
        this._txtPrima = new DevExpress.XtraEditors.TextEdit();
        this._lblIsn = new DevExpress.XtraEditors.LabelControl();
        this._txtIsn = new DevExpress.XtraEditors.TextEdit();
        this._lblIsnExcluir = new DevExpress.XtraEditors.LabelControl();
        this._txtIsnExcluir = new DevExpress.XtraEditors.TextEdit();
        this._lblDiasAguinaldo = new DevExpress.XtraEditors.LabelControl();
        this._txtDiasAguinaldo = new DevExpress.XtraEditors.TextEdit();
        this._lblPrimaVacacional = new DevExpress.XtraEditors.LabelControl();
        this._txtPrimaVacacional = new DevExpress.XtraEditors.TextEdit();
        this._tlpBotones = new System.Windows.Forms.TableLayoutPanel();
        this._btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        this._tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._chkHabilitada.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtSueldos.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtIsr.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtImss.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtOtras.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtAcreedores.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtPrima.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtIsn.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtIsnExcluir.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtDiasAguinaldo.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtPrimaVacacional.Properties)).BeginInit();
        this._tlpBotones.SuspendLayout();
        this.SuspendLayout();
        // _tlpRaiz
        this._tlpRaiz.ColumnCount = 2;
        this._tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this._tlpRaiz.Controls.Add(this._chkHabilitada, 0, 0);
        this._tlpRaiz.Controls.Add(this._lblSueldos, 0, 1);
        this._tlpRaiz.Controls.Add(this._txtSueldos, 1, 1);
        this._tlpRaiz.Controls.Add(this._lblIsr, 0, 2);
        this._tlpRaiz.Controls.Add(this._txtIsr, 1, 2);
        this._tlpRaiz.Controls.Add(this._lblImss, 0, 3);
        this._tlpRaiz.Controls.Add(this._txtImss, 1, 3);
        this._tlpRaiz.Controls.Add(this._lblOtras, 0, 4);
        this._tlpRaiz.Controls.Add(this._txtOtras, 1, 4);
        this._tlpRaiz.Controls.Add(this._lblAcreedores, 0, 5);
        this._tlpRaiz.Controls.Add(this._txtAcreedores, 1, 5);
        this._tlpRaiz.Controls.Add(this._lblPatronal, 0, 6);
        this._tlpRaiz.Controls.Add(this._lblPrima, 0, 7);
        this._tlpRaiz.Controls.Add(this._txtPrima, 1, 7);
        this._tlpRaiz.Controls.Add(this._lblIsn, 0, 8);
        this._tlpRaiz.Controls.Add(this._txtIsn, 1, 8);
        this._tlpRaiz.Controls.Add(this._lblIsnExcluir, 0, 9);
        this._tlpRaiz.Controls.Add(this._txtIsnExcluir, 1, 9);
        this._tlpRaiz.Controls.Add(this._lblDiasAguinaldo, 0, 10);
        this._tlpRaiz.Controls.Add(this._txtDiasAguinaldo, 1, 10);
        this._tlpRaiz.Controls.Add(this._lblPrimaVacacional, 0, 11);
        this._tlpRaiz.Controls.Add(this._txtPrimaVacacional, 1, 11);
        this._tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        this._tlpRaiz.Name = "_tlpRaiz";
        this._tlpRaiz.Padding = new System.Windows.Forms.Padding(9, 9, 9, 0);
        this._tlpRaiz.RowCount = 13;
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this._tlpRaiz.SetColumnSpan(this._chkHabilitada, 2);
        this._tlpRaiz.SetColumnSpan(this._lblPatronal, 2);
        this._tlpRaiz.TabIndex = 0;
        // _chkHabilitada
        this._chkHabilitada.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._chkHabilitada.Margin = new System.Windows.Forms.Padding(3, 3, 3, 9);
        this._chkHabilitada.Name = "_chkHabilitada";
        this._chkHabilitada.Properties.Caption = "Generar póliza contable al cerrar el período";
        this._chkHabilitada.Size = new System.Drawing.Size(320, 20);
        this._chkHabilitada.TabIndex = 0;
        // _lblSueldos
        this._lblSueldos.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblSueldos.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblSueldos.Name = "_lblSueldos";
        this._lblSueldos.TabIndex = 1;
        this._lblSueldos.Text = "Sueldos y salarios (cargo):";
        // _txtSueldos
        this._txtSueldos.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this._txtSueldos.Name = "_txtSueldos";
        this._txtSueldos.Size = new System.Drawing.Size(240, 20);
        this._txtSueldos.TabIndex = 2;
        // _lblIsr
        this._lblIsr.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblIsr.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblIsr.Name = "_lblIsr";
        this._lblIsr.TabIndex = 3;
        this._lblIsr.Text = "ISR por pagar (abono):";
        // _txtIsr
        this._txtIsr.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this._txtIsr.Name = "_txtIsr";
        this._txtIsr.Size = new System.Drawing.Size(240, 20);
        this._txtIsr.TabIndex = 4;
        // _lblImss
        this._lblImss.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblImss.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblImss.Name = "_lblImss";
        this._lblImss.TabIndex = 5;
        this._lblImss.Text = "IMSS por pagar (abono):";
        // _txtImss
        this._txtImss.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this._txtImss.Name = "_txtImss";
        this._txtImss.Size = new System.Drawing.Size(240, 20);
        this._txtImss.TabIndex = 6;
        // _lblOtras
        this._lblOtras.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblOtras.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblOtras.Name = "_lblOtras";
        this._lblOtras.TabIndex = 7;
        this._lblOtras.Text = "Otras deducciones por pagar (abono):";
        // _txtOtras
        this._txtOtras.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this._txtOtras.Name = "_txtOtras";
        this._txtOtras.Size = new System.Drawing.Size(240, 20);
        this._txtOtras.TabIndex = 8;
        // _lblAcreedores
        this._lblAcreedores.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblAcreedores.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblAcreedores.Name = "_lblAcreedores";
        this._lblAcreedores.TabIndex = 9;
        this._lblAcreedores.Text = "Acreedores diversos / neto a pagar (abono):";
        // _txtAcreedores
        this._txtAcreedores.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this._txtAcreedores.Name = "_txtAcreedores";
        this._txtAcreedores.Size = new System.Drawing.Size(240, 20);
        this._txtAcreedores.TabIndex = 10;
        // _lblPatronal
        this._lblPatronal.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this._lblPatronal.Appearance.Options.UseTextOptions = true;
        this._lblPatronal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this._lblPatronal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this._lblPatronal.Margin = new System.Windows.Forms.Padding(3, 12, 3, 6);
        this._lblPatronal.Name = "_lblPatronal";
        this._lblPatronal.Size = new System.Drawing.Size(520, 39);
        this._lblPatronal.TabIndex = 11;
        this._lblPatronal.Text = "Cuotas patronales, impuesto sobre nóminas y provisiones (desde su fecha de inicio en Contabilización automática → «Fechas por tipo…»; sus cuentas salen del catálogo por su rol). La prima de riesgo y la tasa del impuesto de un registro patronal mandan sobre éstas.";
        // _lblPrima
        this._lblPrima.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblPrima.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblPrima.Name = "_lblPrima";
        this._lblPrima.TabIndex = 12;
        this._lblPrima.Text = "Prima de riesgo de trabajo de la empresa (%):";
        // _txtPrima
        this._txtPrima.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._txtPrima.Name = "_txtPrima";
        this._txtPrima.Properties.MaxLength = 12;
        this._txtPrima.Size = new System.Drawing.Size(90, 20);
        this._txtPrima.TabIndex = 13;
        // _lblIsn
        this._lblIsn.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblIsn.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblIsn.Name = "_lblIsn";
        this._lblIsn.TabIndex = 14;
        this._lblIsn.Text = "Tasa del impuesto sobre nóminas (%):";
        // _txtIsn
        this._txtIsn.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._txtIsn.Name = "_txtIsn";
        this._txtIsn.Properties.MaxLength = 8;
        this._txtIsn.Size = new System.Drawing.Size(70, 20);
        this._txtIsn.TabIndex = 15;
        // _lblIsnExcluir
        this._lblIsnExcluir.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblIsnExcluir.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblIsnExcluir.Name = "_lblIsnExcluir";
        this._lblIsnExcluir.TabIndex = 16;
        this._lblIsnExcluir.Text = "Claves SAT que no pagan impuesto sobre nóminas:";
        // _txtIsnExcluir
        this._txtIsnExcluir.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._txtIsnExcluir.Name = "_txtIsnExcluir";
        this._txtIsnExcluir.Properties.MaxLength = 60;
        this._txtIsnExcluir.Size = new System.Drawing.Size(240, 20);
        this._txtIsnExcluir.TabIndex = 17;
        // _lblDiasAguinaldo
        this._lblDiasAguinaldo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblDiasAguinaldo.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblDiasAguinaldo.Name = "_lblDiasAguinaldo";
        this._lblDiasAguinaldo.TabIndex = 18;
        this._lblDiasAguinaldo.Text = "Días de aguinaldo (mínimo de ley: 15):";
        // _txtDiasAguinaldo
        this._txtDiasAguinaldo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._txtDiasAguinaldo.Name = "_txtDiasAguinaldo";
        this._txtDiasAguinaldo.Properties.MaxLength = 3;
        this._txtDiasAguinaldo.Size = new System.Drawing.Size(60, 20);
        this._txtDiasAguinaldo.TabIndex = 19;
        // _lblPrimaVacacional
        this._lblPrimaVacacional.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._lblPrimaVacacional.Margin = new System.Windows.Forms.Padding(3, 3, 9, 3);
        this._lblPrimaVacacional.Name = "_lblPrimaVacacional";
        this._lblPrimaVacacional.TabIndex = 20;
        this._lblPrimaVacacional.Text = "Prima vacacional (%; mínimo de ley: 25):";
        // _txtPrimaVacacional
        this._txtPrimaVacacional.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this._txtPrimaVacacional.Name = "_txtPrimaVacacional";
        this._txtPrimaVacacional.Properties.MaxLength = 6;
        this._txtPrimaVacacional.Size = new System.Drawing.Size(60, 20);
        this._txtPrimaVacacional.TabIndex = 21;
        // _tlpBotones
        this._tlpBotones.AutoSize = true;
        this._tlpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._tlpBotones.ColumnCount = 3;
        this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this._tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpBotones.Controls.Add(this._btnGuardar, 0, 0);
        this._tlpBotones.Controls.Add(this._btnCerrar, 2, 0);
        this._tlpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        this._tlpBotones.Name = "_tlpBotones";
        this._tlpBotones.Padding = new System.Windows.Forms.Padding(9, 6, 9, 9);
        this._tlpBotones.RowCount = 1;
        this._tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this._tlpBotones.TabIndex = 1;
        // _btnGuardar
        this._btnGuardar.Enabled = false;
        this._btnGuardar.Name = "_btnGuardar";
        this._btnGuardar.Size = new System.Drawing.Size(120, 28);
        this._btnGuardar.TabIndex = 0;
        this._btnGuardar.Text = "Guardar";
        this._btnGuardar.Click += new System.EventHandler(this.BtnGuardar_Click);
        // _btnCerrar
        this._btnCerrar.Name = "_btnCerrar";
        this._btnCerrar.Size = new System.Drawing.Size(90, 28);
        this._btnCerrar.TabIndex = 1;
        this._btnCerrar.Text = "Cerrar";
        this._btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);
        // FrmNominaCuentasPoliza
        this.CancelButton = this._btnCerrar;
        this.ClientSize = new System.Drawing.Size(600, 470);
        this.Controls.Add(this._tlpRaiz);
        this.Controls.Add(this._tlpBotones);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FrmNominaCuentasPoliza";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Cuentas contables — Póliza de nómina";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmNominaCuentasPoliza_FormClosing);
        this.Load += new System.EventHandler(this.FrmNominaCuentasPoliza_Load);
        this._tlpRaiz.ResumeLayout(false);
        this._tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this._chkHabilitada.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtSueldos.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtIsr.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtImss.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtOtras.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtAcreedores.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtPrima.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtIsn.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtIsnExcluir.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtDiasAguinaldo.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this._txtPrimaVacacional.Properties)).EndInit();
        this._tlpBotones.ResumeLayout(false);
        this._tlpBotones.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
