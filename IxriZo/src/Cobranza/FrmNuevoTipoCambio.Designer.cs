namespace IxriZo.Cobranza;

partial class FrmNuevoTipoCambio
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.TableLayoutPanel tlpCampos;
    private DevExpress.XtraEditors.LabelControl lblMoneda;
    private DevExpress.XtraEditors.ComboBoxEdit cmbMoneda;
    private DevExpress.XtraEditors.LabelControl lblFecha;
    private DevExpress.XtraEditors.DateEdit dtFecha;
    private DevExpress.XtraEditors.LabelControl lblTipoCambio;
    private DevExpress.XtraEditors.SpinEdit spnTipoCambio;
    private System.Windows.Forms.TableLayoutPanel tlpBotones;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) { components.Dispose(); }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpCampos = new System.Windows.Forms.TableLayoutPanel();
        lblMoneda = new DevExpress.XtraEditors.LabelControl();
        cmbMoneda = new DevExpress.XtraEditors.ComboBoxEdit();
        lblFecha = new DevExpress.XtraEditors.LabelControl();
        dtFecha = new DevExpress.XtraEditors.DateEdit();
        lblTipoCambio = new DevExpress.XtraEditors.LabelControl();
        spnTipoCambio = new DevExpress.XtraEditors.SpinEdit();
        tlpBotones = new System.Windows.Forms.TableLayoutPanel();
        btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();

        tlpCampos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cmbMoneda.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtFecha.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtFecha.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnTipoCambio.Properties).BeginInit();
        tlpBotones.SuspendLayout();
        SuspendLayout();

        // tlpCampos
        tlpCampos.ColumnCount = 2;
        tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCampos.Controls.Add(lblMoneda, 0, 0);
        tlpCampos.Controls.Add(cmbMoneda, 1, 0);
        tlpCampos.Controls.Add(lblFecha, 0, 1);
        tlpCampos.Controls.Add(dtFecha, 1, 1);
        tlpCampos.Controls.Add(lblTipoCambio, 0, 2);
        tlpCampos.Controls.Add(spnTipoCambio, 1, 2);
        tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCampos.Name = "tlpCampos";
        tlpCampos.Padding = new System.Windows.Forms.Padding(12, 12, 12, 0);
        tlpCampos.RowCount = 4;
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpCampos.Size = new System.Drawing.Size(360, 120);
        tlpCampos.TabIndex = 0;

        // lblMoneda
        lblMoneda.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblMoneda.Name = "lblMoneda";
        lblMoneda.TabIndex = 0;
        lblMoneda.Text = "Moneda:";

        // cmbMoneda
        cmbMoneda.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        cmbMoneda.Name = "cmbMoneda";
        cmbMoneda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        cmbMoneda.TabIndex = 1;

        // lblFecha
        lblFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblFecha.Name = "lblFecha";
        lblFecha.TabIndex = 2;
        lblFecha.Text = "Fecha:";

        // dtFecha
        dtFecha.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        dtFecha.EditValue = null;
        dtFecha.Name = "dtFecha";
        dtFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        dtFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        dtFecha.TabIndex = 3;

        // lblTipoCambio
        lblTipoCambio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTipoCambio.Name = "lblTipoCambio";
        lblTipoCambio.TabIndex = 4;
        lblTipoCambio.Text = "Tipo de cambio:";

        // spnTipoCambio
        spnTipoCambio.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        spnTipoCambio.Name = "spnTipoCambio";
        spnTipoCambio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        spnTipoCambio.Properties.IsFloatValue = true;
        spnTipoCambio.Properties.MaxValue = new decimal(new int[] { 9999, 0, 0, 0 });
        spnTipoCambio.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 131072 });
        spnTipoCambio.TabIndex = 5;

        // tlpBotones
        tlpBotones.ColumnCount = 3;
        tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
        tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
        tlpBotones.Controls.Add(btnGuardar, 1, 0);
        tlpBotones.Controls.Add(btnCancelar, 2, 0);
        tlpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        tlpBotones.Name = "tlpBotones";
        tlpBotones.Padding = new System.Windows.Forms.Padding(12, 6, 12, 10);
        tlpBotones.RowCount = 1;
        tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpBotones.Size = new System.Drawing.Size(360, 52);
        tlpBotones.TabIndex = 1;

        // btnGuardar
        btnGuardar.Dock = System.Windows.Forms.DockStyle.Fill;
        btnGuardar.Name = "btnGuardar";
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;

        // btnCancelar
        btnCancelar.Dock = System.Windows.Forms.DockStyle.Fill;
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";

        // FrmNuevoTipoCambio
        AcceptButton = btnGuardar;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(360, 172);
        Controls.Add(tlpCampos);
        Controls.Add(tlpBotones);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmNuevoTipoCambio";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Nuevo tipo de cambio";

        tlpCampos.ResumeLayout(false);
        tlpCampos.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cmbMoneda.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtFecha.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtFecha.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnTipoCambio.Properties).EndInit();
        tlpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
