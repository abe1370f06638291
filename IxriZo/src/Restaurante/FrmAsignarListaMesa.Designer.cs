namespace IxriZo.Restaurante
{
    partial class FrmAsignarListaMesa
    {
        private System.ComponentModel.IContainer? components;

        private System.Windows.Forms.TableLayoutPanel? tlpCampos;
        private DevExpress.XtraEditors.LabelControl? lblTienda;
        private DevExpress.XtraEditors.ComboBoxEdit? cboTienda;
        private DevExpress.XtraEditors.LabelControl? lblMesa;
        private DevExpress.XtraEditors.LookUpEdit? lkpMesa;
        private DevExpress.XtraEditors.LabelControl? lblLista;
        private DevExpress.XtraEditors.LookUpEdit? lkpLista;
        private DevExpress.XtraEditors.LabelControl? lblAyuda;
        private DevExpress.XtraEditors.LabelControl? lblEstado;
        private DevExpress.XtraEditors.LabelControl? lblHistorial;
        private System.Windows.Forms.FlowLayoutPanel? pnlBotones;
        private DevExpress.XtraEditors.SimpleButton? btnCerrar;
        private DevExpress.XtraEditors.SimpleButton? btnGuardar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.cboTienda = new DevExpress.XtraEditors.ComboBoxEdit();
            this.lblMesa = new DevExpress.XtraEditors.LabelControl();
            this.lkpMesa = new DevExpress.XtraEditors.LookUpEdit();
            this.lblLista = new DevExpress.XtraEditors.LabelControl();
            this.lkpLista = new DevExpress.XtraEditors.LookUpEdit();
            this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.lblHistorial = new DevExpress.XtraEditors.LabelControl();
            this.pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)(this.cboTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpMesa.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpLista.Properties)).BeginInit();
            this.tlpCampos.SuspendLayout();
            this.pnlBotones.SuspendLayout();
            this.SuspendLayout();
            //
            // tlpCampos
            //
            this.tlpCampos.ColumnCount = 2;
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Controls.Add(this.lblTienda, 0, 0);
            this.tlpCampos.Controls.Add(this.cboTienda, 1, 0);
            this.tlpCampos.Controls.Add(this.lblMesa, 0, 1);
            this.tlpCampos.Controls.Add(this.lkpMesa, 1, 1);
            this.tlpCampos.Controls.Add(this.lblLista, 0, 2);
            this.tlpCampos.Controls.Add(this.lkpLista, 1, 2);
            this.tlpCampos.Controls.Add(this.lblAyuda, 0, 3);
            this.tlpCampos.Controls.Add(this.lblEstado, 0, 4);
            this.tlpCampos.Controls.Add(this.lblHistorial, 0, 5);
            this.tlpCampos.SetColumnSpan(this.lblAyuda, 2);
            this.tlpCampos.SetColumnSpan(this.lblEstado, 2);
            this.tlpCampos.SetColumnSpan(this.lblHistorial, 2);
            this.tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCampos.Location = new System.Drawing.Point(0, 0);
            this.tlpCampos.Name = "tlpCampos";
            this.tlpCampos.Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
            this.tlpCampos.RowCount = 6;
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Size = new System.Drawing.Size(460, 340);
            this.tlpCampos.TabIndex = 0;
            //
            // lblTienda + cboTienda
            //
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Location = new System.Drawing.Point(15, 18);
            this.lblTienda.Margin = new System.Windows.Forms.Padding(3, 6, 8, 6);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.Text = "Tienda:";
            this.cboTienda.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.cboTienda.Location = new System.Drawing.Point(118, 15);
            this.cboTienda.Name = "cboTienda";
            this.cboTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cboTienda.Size = new System.Drawing.Size(307, 20);
            this.cboTienda.TabIndex = 0;
            this.cboTienda.SelectedIndexChanged += new System.EventHandler(this.cboTienda_SelectedIndexChanged);
            //
            // lblMesa + lkpMesa
            //
            this.lblMesa.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblMesa.Location = new System.Drawing.Point(15, 44);
            this.lblMesa.Margin = new System.Windows.Forms.Padding(3, 6, 8, 6);
            this.lblMesa.Name = "lblMesa";
            this.lblMesa.Text = "Mesa:";
            this.lkpMesa.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lkpMesa.Location = new System.Drawing.Point(118, 41);
            this.lkpMesa.Name = "lkpMesa";
            this.lkpMesa.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpMesa.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Texto", "Mesa")});
            this.lkpMesa.Properties.DisplayMember = "Texto";
            this.lkpMesa.Properties.NullText = "(elija la mesa)";
            this.lkpMesa.Properties.ShowFooter = false;
            this.lkpMesa.Properties.ShowHeader = false;
            this.lkpMesa.Properties.ValueMember = "IdMesa";
            this.lkpMesa.Size = new System.Drawing.Size(307, 20);
            this.lkpMesa.TabIndex = 1;
            this.lkpMesa.EditValueChanged += new System.EventHandler(this.lkpMesa_EditValueChanged);
            //
            // lblLista + lkpLista
            //
            this.lblLista.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblLista.Location = new System.Drawing.Point(15, 70);
            this.lblLista.Margin = new System.Windows.Forms.Padding(3, 6, 8, 6);
            this.lblLista.Name = "lblLista";
            this.lblLista.Text = "Lista de precios:";
            this.lkpLista.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lkpLista.Location = new System.Drawing.Point(118, 67);
            this.lkpLista.Name = "lkpLista";
            this.lkpLista.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpLista.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Lista")});
            this.lkpLista.Properties.DisplayMember = "Nombre";
            this.lkpLista.Properties.NullText = "(Ninguna — usa la de la caja)";
            this.lkpLista.Properties.ShowFooter = false;
            this.lkpLista.Properties.ShowHeader = false;
            this.lkpLista.Properties.ValueMember = "IdListaPrecio";
            this.lkpLista.Size = new System.Drawing.Size(307, 20);
            this.lkpLista.TabIndex = 2;
            //
            // lblAyuda
            //
            this.lblAyuda.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAyuda.Appearance.Options.UseTextOptions = true;
            this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAyuda.Location = new System.Drawing.Point(15, 102);
            this.lblAyuda.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
            this.lblAyuda.Name = "lblAyuda";
            this.lblAyuda.Size = new System.Drawing.Size(430, 39);
            this.lblAyuda.TabIndex = 3;
            this.lblAyuda.Text = "La mesa cobrará con esta lista. «(Ninguna)» = usa la lista de la caja. Aplica a las " +
                "cuentas que se ABRAN después de guardar, no a la cuenta ya abierta.";
            //
            // lblEstado
            //
            this.lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblEstado.Location = new System.Drawing.Point(15, 150);
            this.lblEstado.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Size = new System.Drawing.Size(430, 48);
            this.lblEstado.TabIndex = 4;
            //
            // lblHistorial
            //
            this.lblHistorial.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lblHistorial.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblHistorial.Appearance.Options.UseTextOptions = true;
            this.lblHistorial.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblHistorial.Location = new System.Drawing.Point(15, 216);
            this.lblHistorial.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.lblHistorial.Name = "lblHistorial";
            this.lblHistorial.Size = new System.Drawing.Size(430, 13);
            this.lblHistorial.TabIndex = 5;
            //
            // pnlBotones
            //
            this.pnlBotones.Controls.Add(this.btnCerrar);
            this.pnlBotones.Controls.Add(this.btnGuardar);
            this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.pnlBotones.Location = new System.Drawing.Point(0, 340);
            this.pnlBotones.Name = "pnlBotones";
            this.pnlBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this.pnlBotones.Size = new System.Drawing.Size(460, 50);
            this.pnlBotones.TabIndex = 1;
            //
            // btnCerrar / btnGuardar
            //
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Location = new System.Drawing.Point(358, 9);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(90, 32);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";
            this.btnGuardar.Location = new System.Drawing.Point(262, 9);
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(90, 32);
            this.btnGuardar.TabIndex = 0;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            //
            // FrmAsignarListaMesa
            //
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(460, 390);
            this.Controls.Add(this.tlpCampos);
            this.Controls.Add(this.pnlBotones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmAsignarListaMesa";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Precios por mesa — asignar lista";
            this.Load += new System.EventHandler(this.FrmAsignarListaMesa_Load);

            ((System.ComponentModel.ISupportInitialize)(this.cboTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpMesa.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpLista.Properties)).EndInit();
            this.tlpCampos.ResumeLayout(false);
            this.tlpCampos.PerformLayout();
            this.pnlBotones.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
