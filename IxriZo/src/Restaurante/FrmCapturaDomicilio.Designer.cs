namespace IxriZo.Restaurante;

partial class FrmCapturaDomicilio
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.TableLayoutPanel tlpFicha;
    private DevExpress.XtraEditors.LabelControl lblCli;
    private DevExpress.XtraEditors.TextEdit _txtCliente;
    private DevExpress.XtraEditors.LabelControl lblTel;
    private DevExpress.XtraEditors.TextEdit _txtTelefono;
    private DevExpress.XtraEditors.LabelControl lblDir;
    private DevExpress.XtraEditors.MemoEdit _memoDir;
    private DevExpress.XtraEditors.LabelControl lblZona;
    private DevExpress.XtraEditors.LookUpEdit _lkpZona;
    private DevExpress.XtraEditors.LabelControl lblRep;
    private DevExpress.XtraEditors.LookUpEdit _lkpRepart;
    private DevExpress.XtraEditors.LabelControl _lblCargo;

    private System.Windows.Forms.FlowLayoutPanel flpPie;
    private DevExpress.XtraEditors.SimpleButton btnCancel;
    private DevExpress.XtraEditors.SimpleButton btnOk;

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
        tlpFicha = new System.Windows.Forms.TableLayoutPanel();
        lblCli = new DevExpress.XtraEditors.LabelControl();
        _txtCliente = new DevExpress.XtraEditors.TextEdit();
        lblTel = new DevExpress.XtraEditors.LabelControl();
        _txtTelefono = new DevExpress.XtraEditors.TextEdit();
        lblDir = new DevExpress.XtraEditors.LabelControl();
        _memoDir = new DevExpress.XtraEditors.MemoEdit();
        lblZona = new DevExpress.XtraEditors.LabelControl();
        _lkpZona = new DevExpress.XtraEditors.LookUpEdit();
        lblRep = new DevExpress.XtraEditors.LabelControl();
        _lkpRepart = new DevExpress.XtraEditors.LookUpEdit();
        _lblCargo = new DevExpress.XtraEditors.LabelControl();
        flpPie = new System.Windows.Forms.FlowLayoutPanel();
        btnCancel = new DevExpress.XtraEditors.SimpleButton();
        btnOk = new DevExpress.XtraEditors.SimpleButton();
        tlpFicha.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_txtCliente.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_txtTelefono.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_memoDir.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_lkpZona.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_lkpRepart.Properties).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();

        // tlpFicha
        tlpFicha.ColumnCount = 2;
        tlpFicha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpFicha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpFicha.Controls.Add(lblCli, 0, 0);
        tlpFicha.Controls.Add(_txtCliente, 1, 0);
        tlpFicha.Controls.Add(lblTel, 0, 1);
        tlpFicha.Controls.Add(_txtTelefono, 1, 1);
        tlpFicha.Controls.Add(lblDir, 0, 2);
        tlpFicha.Controls.Add(_memoDir, 1, 2);
        tlpFicha.Controls.Add(lblZona, 0, 3);
        tlpFicha.Controls.Add(_lkpZona, 1, 3);
        tlpFicha.Controls.Add(lblRep, 0, 4);
        tlpFicha.Controls.Add(_lkpRepart, 1, 4);
        tlpFicha.Controls.Add(_lblCargo, 1, 5);
        tlpFicha.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpFicha.Location = new System.Drawing.Point(12, 12);
        tlpFicha.Name = "tlpFicha";
        tlpFicha.RowCount = 7;
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 82F));
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpFicha.Size = new System.Drawing.Size(416, 276);
        tlpFicha.TabIndex = 0;

        // lblCli
        lblCli.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCli.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblCli.Name = "lblCli";
        lblCli.TabIndex = 0;
        lblCli.Text = "Cliente:";

        // _txtCliente
        _txtCliente.Dock = System.Windows.Forms.DockStyle.Fill;
        _txtCliente.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        _txtCliente.Name = "_txtCliente";
        _txtCliente.Size = new System.Drawing.Size(300, 24);
        _txtCliente.TabIndex = 1;

        // lblTel
        lblTel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTel.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblTel.Name = "lblTel";
        lblTel.TabIndex = 2;
        lblTel.Text = "Teléfono:";

        // _txtTelefono
        _txtTelefono.Dock = System.Windows.Forms.DockStyle.Fill;
        _txtTelefono.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        _txtTelefono.Name = "_txtTelefono";
        _txtTelefono.Size = new System.Drawing.Size(300, 24);
        _txtTelefono.TabIndex = 3;

        // lblDir
        lblDir.Margin = new System.Windows.Forms.Padding(3, 8, 10, 6);
        lblDir.Name = "lblDir";
        lblDir.TabIndex = 4;
        lblDir.Text = "Dirección:";

        // _memoDir
        _memoDir.Dock = System.Windows.Forms.DockStyle.Fill;
        _memoDir.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        _memoDir.Name = "_memoDir";
        _memoDir.Size = new System.Drawing.Size(300, 70);
        _memoDir.TabIndex = 5;

        // lblZona
        lblZona.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblZona.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblZona.Name = "lblZona";
        lblZona.TabIndex = 6;
        lblZona.Text = "Zona:";

        // _lkpZona
        _lkpZona.Dock = System.Windows.Forms.DockStyle.Fill;
        _lkpZona.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        _lkpZona.Name = "_lkpZona";
        _lkpZona.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _lkpZona.Properties.DisplayMember = "Nombre";
        _lkpZona.Properties.NullText = "(sin zona)";
        _lkpZona.Properties.ValueMember = "IdZonaReparto";
        _lkpZona.Size = new System.Drawing.Size(300, 24);
        _lkpZona.TabIndex = 7;
        _lkpZona.EditValueChanged += _lkpZona_EditValueChanged;

        // lblRep
        lblRep.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRep.Margin = new System.Windows.Forms.Padding(3, 6, 10, 6);
        lblRep.Name = "lblRep";
        lblRep.TabIndex = 8;
        lblRep.Text = "Repartidor:";

        // _lkpRepart
        _lkpRepart.Dock = System.Windows.Forms.DockStyle.Fill;
        _lkpRepart.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
        _lkpRepart.Name = "_lkpRepart";
        _lkpRepart.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _lkpRepart.Properties.DisplayMember = "Nombre";
        _lkpRepart.Properties.NullText = "(asignar después)";
        _lkpRepart.Properties.ValueMember = "IdRepartidor";
        _lkpRepart.Size = new System.Drawing.Size(300, 24);
        _lkpRepart.TabIndex = 9;

        // _lblCargo
        _lblCargo.Margin = new System.Windows.Forms.Padding(3, 8, 3, 6);
        _lblCargo.Name = "_lblCargo";
        _lblCargo.TabIndex = 10;
        _lblCargo.Text = "Sin cargo de envío";

        // flpPie
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCancel);
        flpPie.Controls.Add(btnOk);
        flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpPie.Location = new System.Drawing.Point(12, 288);
        flpPie.Name = "flpPie";
        flpPie.Size = new System.Drawing.Size(416, 56);
        flpPie.TabIndex = 1;

        // btnCancel
        btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancel.Margin = new System.Windows.Forms.Padding(4);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new System.Drawing.Size(110, 48);
        btnCancel.TabIndex = 1;
        btnCancel.Text = "Cancelar";

        // btnOk
        btnOk.Margin = new System.Windows.Forms.Padding(4);
        btnOk.Name = "btnOk";
        btnOk.Size = new System.Drawing.Size(150, 48);
        btnOk.TabIndex = 0;
        btnOk.Text = "Crear pedido";
        btnOk.Click += btnOk_Click;

        // FrmCapturaDomicilio
        CancelButton = btnCancel;
        ClientSize = new System.Drawing.Size(440, 360);
        Controls.Add(tlpFicha);
        Controls.Add(flpPie);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCapturaDomicilio";
        Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Datos de entrega a domicilio";
        Load += FrmCapturaDomicilio_Load;

        tlpFicha.ResumeLayout(false);
        tlpFicha.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_txtCliente.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_txtTelefono.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_memoDir.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_lkpZona.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_lkpRepart.Properties).EndInit();
        flpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
