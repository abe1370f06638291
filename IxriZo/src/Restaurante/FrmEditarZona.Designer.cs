namespace IxriZo.Restaurante
{
    internal sealed partial class FrmEditarZona
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private DevExpress.XtraEditors.LabelControl lblNombre;
        private DevExpress.XtraEditors.TextEdit txtNombre;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lueTienda;
        private DevExpress.XtraEditors.LabelControl lblOrden;
        private DevExpress.XtraEditors.SpinEdit spnOrden;
        private DevExpress.XtraEditors.CheckEdit chkActiva;
        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private System.Windows.Forms.FlowLayoutPanel pnlBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;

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
            this.tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            this.lblNombre = new DevExpress.XtraEditors.LabelControl();
            this.txtNombre = new DevExpress.XtraEditors.TextEdit();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lueTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.lblOrden = new DevExpress.XtraEditors.LabelControl();
            this.spnOrden = new DevExpress.XtraEditors.SpinEdit();
            this.chkActiva = new DevExpress.XtraEditors.CheckEdit();
            this.lblAyuda = new DevExpress.XtraEditors.LabelControl();
            this.pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnOrden.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActiva.Properties)).BeginInit();
            this.tlpCampos.SuspendLayout();
            this.pnlBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpCampos
            // 
            this.tlpCampos.ColumnCount = 2;
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Controls.Add(this.lblNombre, 0, 0);
            this.tlpCampos.Controls.Add(this.txtNombre, 1, 0);
            this.tlpCampos.Controls.Add(this.lblTienda, 0, 1);
            this.tlpCampos.Controls.Add(this.lueTienda, 1, 1);
            this.tlpCampos.Controls.Add(this.lblOrden, 0, 2);
            this.tlpCampos.Controls.Add(this.spnOrden, 1, 2);
            this.tlpCampos.Controls.Add(this.chkActiva, 1, 3);
            this.tlpCampos.Controls.Add(this.lblAyuda, 0, 4);
            this.tlpCampos.SetColumnSpan(this.lblAyuda, 2);
            this.tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCampos.Location = new System.Drawing.Point(0, 0);
            this.tlpCampos.Name = "tlpCampos";
            this.tlpCampos.Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
            this.tlpCampos.RowCount = 5;
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Size = new System.Drawing.Size(420, 240);
            this.tlpCampos.TabIndex = 0;
            // 
            // lblNombre
            // 
            this.lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblNombre.Location = new System.Drawing.Point(15, 18);
            this.lblNombre.Margin = new System.Windows.Forms.Padding(3, 6, 8, 6);
            this.lblNombre.Name = "lblNombre";
            this.lblNombre.Text = "Nombre:";
            // 
            // txtNombre
            // 
            this.txtNombre.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.txtNombre.Location = new System.Drawing.Point(72, 15);
            this.txtNombre.Name = "txtNombre";
            this.txtNombre.Properties.MaxLength = 50;
            this.txtNombre.Size = new System.Drawing.Size(333, 20);
            this.txtNombre.TabIndex = 1;
            // 
            // lblTienda
            // 
            this.lblTienda.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTienda.Location = new System.Drawing.Point(15, 44);
            this.lblTienda.Margin = new System.Windows.Forms.Padding(3, 6, 8, 6);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.Text = "Tienda:";
            // 
            // lueTienda
            // 
            this.lueTienda.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.lueTienda.Location = new System.Drawing.Point(72, 41);
            this.lueTienda.Name = "lueTienda";
            this.lueTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lueTienda.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Tienda")});
            this.lueTienda.Properties.DisplayMember = "Nombre";
            this.lueTienda.Properties.NullText = "(elija la tienda de la zona)";
            this.lueTienda.Properties.ShowFooter = false;
            this.lueTienda.Properties.ShowHeader = false;
            this.lueTienda.Properties.ValueMember = "IdTienda";
            this.lueTienda.Size = new System.Drawing.Size(333, 20);
            this.lueTienda.TabIndex = 2;
            // 
            // lblOrden
            // 
            this.lblOrden.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblOrden.Location = new System.Drawing.Point(15, 70);
            this.lblOrden.Margin = new System.Windows.Forms.Padding(3, 6, 8, 6);
            this.lblOrden.Name = "lblOrden";
            this.lblOrden.Text = "Orden:";
            // 
            // spnOrden
            // 
            this.spnOrden.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.spnOrden.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.spnOrden.Location = new System.Drawing.Point(72, 67);
            this.spnOrden.Name = "spnOrden";
            this.spnOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.spnOrden.Properties.IsFloatValue = false;
            this.spnOrden.Properties.MaxValue = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.spnOrden.Size = new System.Drawing.Size(90, 20);
            this.spnOrden.TabIndex = 3;
            // 
            // chkActiva
            // 
            this.chkActiva.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.chkActiva.Location = new System.Drawing.Point(72, 93);
            this.chkActiva.Name = "chkActiva";
            this.chkActiva.Properties.Caption = "Activa";
            this.chkActiva.Size = new System.Drawing.Size(120, 20);
            this.chkActiva.TabIndex = 4;
            // 
            // lblAyuda
            // 
            this.lblAyuda.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblAyuda.Appearance.Options.UseTextOptions = true;
            this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAyuda.Location = new System.Drawing.Point(15, 126);
            this.lblAyuda.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
            this.lblAyuda.Name = "lblAyuda";
            this.lblAyuda.Size = new System.Drawing.Size(390, 26);
            this.lblAyuda.TabIndex = 5;
            this.lblAyuda.Text = "El nombre va una sola vez en cada tienda.";
            // 
            // pnlBotones
            // 
            this.pnlBotones.Controls.Add(this.btnCancelar);
            this.pnlBotones.Controls.Add(this.btnGuardar);
            this.pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.pnlBotones.Location = new System.Drawing.Point(0, 240);
            this.pnlBotones.Name = "pnlBotones";
            this.pnlBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this.pnlBotones.Size = new System.Drawing.Size(420, 50);
            this.pnlBotones.TabIndex = 1;
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Location = new System.Drawing.Point(318, 9);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(90, 32);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            // 
            // btnGuardar
            // 
            this.btnGuardar.Location = new System.Drawing.Point(222, 9);
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(90, 32);
            this.btnGuardar.TabIndex = 0;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
            // 
            // FrmEditarZona
            // 
            this.AcceptButton = this.btnGuardar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(420, 290);
            this.Controls.Add(this.tlpCampos);
            this.Controls.Add(this.pnlBotones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmEditarZona";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Zona";
            this.Load += new System.EventHandler(this.FrmEditarZona_Load);
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lueTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnOrden.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActiva.Properties)).EndInit();
            this.tlpCampos.ResumeLayout(false);
            this.tlpCampos.PerformLayout();
            this.pnlBotones.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
