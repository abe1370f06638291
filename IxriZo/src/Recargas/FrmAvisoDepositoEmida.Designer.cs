namespace IxriZo.Recargas
{
    partial class FrmAvisoDepositoEmida
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlp = new System.Windows.Forms.TableLayoutPanel();
            lblCompra = new DevExpress.XtraEditors.LabelControl();
            lblBanco = new DevExpress.XtraEditors.LabelControl();
            lkpBanco = new DevExpress.XtraEditors.LookUpEdit();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            lkpTipo = new DevExpress.XtraEditors.LookUpEdit();
            lblReferencia = new DevExpress.XtraEditors.LabelControl();
            txtReferencia = new DevExpress.XtraEditors.TextEdit();
            lblAyudaReferencia = new DevExpress.XtraEditors.LabelControl();
            lblCuenta = new DevExpress.XtraEditors.LabelControl();
            txtCuenta = new DevExpress.XtraEditors.TextEdit();
            chkClabe = new DevExpress.XtraEditors.CheckEdit();
            lblFactura = new DevExpress.XtraEditors.LabelControl();
            picEjemplo = new DevExpress.XtraEditors.PictureEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnAvisar = new DevExpress.XtraEditors.SimpleButton();
            tlp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpBanco.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtReferencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCuenta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkClabe.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)picEjemplo.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlp
            // 
            tlp.ColumnCount = 2;
            tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlp.Controls.Add(lblCompra, 0, 0);
            tlp.SetColumnSpan(lblCompra, 2);
            tlp.Controls.Add(lblBanco, 0, 1);
            tlp.Controls.Add(lkpBanco, 1, 1);
            tlp.Controls.Add(lblTipo, 0, 2);
            tlp.Controls.Add(lkpTipo, 1, 2);
            tlp.Controls.Add(lblReferencia, 0, 3);
            tlp.Controls.Add(txtReferencia, 1, 3);
            tlp.Controls.Add(picEjemplo, 0, 4);
            tlp.Controls.Add(lblAyudaReferencia, 1, 4);
            tlp.Controls.Add(lblCuenta, 0, 5);
            tlp.Controls.Add(txtCuenta, 1, 5);
            tlp.Controls.Add(chkClabe, 1, 6);
            tlp.Controls.Add(lblFactura, 0, 7);
            tlp.SetColumnSpan(lblFactura, 2);
            tlp.Dock = System.Windows.Forms.DockStyle.Fill;
            tlp.Name = "tlp";
            tlp.RowCount = 8;
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlp.TabIndex = 0;
            // 
            // lblCompra
            // 
            lblCompra.Appearance.Options.UseTextOptions = true;
            lblCompra.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblCompra.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblCompra.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCompra.Margin = new System.Windows.Forms.Padding(3, 3, 3, 10);
            lblCompra.Name = "lblCompra";
            lblCompra.TabIndex = 0;
            lblCompra.Text = "Compra de saldo";
            // 
            // lblBanco
            // 
            lblBanco.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblBanco.Name = "lblBanco";
            lblBanco.TabIndex = 1;
            lblBanco.Text = "Banco del proveedor:";
            // 
            // lkpBanco
            // 
            lkpBanco.Dock = System.Windows.Forms.DockStyle.Fill;
            lkpBanco.Name = "lkpBanco";
            lkpBanco.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpBanco.Properties.NullText = "";
            lkpBanco.TabIndex = 2;
            lkpBanco.EditValueChanged += lkpBanco_EditValueChanged;
            // 
            // lblTipo
            // 
            lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 3;
            lblTipo.Text = "Tipo de depósito:";
            // 
            // lkpTipo
            // 
            lkpTipo.Dock = System.Windows.Forms.DockStyle.Fill;
            lkpTipo.Name = "lkpTipo";
            lkpTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpTipo.Properties.NullText = "";
            lkpTipo.TabIndex = 4;
            lkpTipo.EditValueChanged += lkpTipo_EditValueChanged;
            // 
            // lblReferencia
            // 
            lblReferencia.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblReferencia.Name = "lblReferencia";
            lblReferencia.TabIndex = 5;
            lblReferencia.Text = "Referencia del banco:";
            // 
            // txtReferencia
            // 
            txtReferencia.Dock = System.Windows.Forms.DockStyle.Fill;
            txtReferencia.Name = "txtReferencia";
            txtReferencia.TabIndex = 6;
            // 
            // lblAyudaReferencia
            // 
            lblAyudaReferencia.Appearance.Options.UseTextOptions = true;
            lblAyudaReferencia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAyudaReferencia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAyudaReferencia.Dock = System.Windows.Forms.DockStyle.Fill;
            lblAyudaReferencia.Name = "lblAyudaReferencia";
            lblAyudaReferencia.TabIndex = 7;
            lblAyudaReferencia.Text = "Elija el banco y el tipo de depósito.";
            // 
            // lblCuenta
            // 
            lblCuenta.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblCuenta.Name = "lblCuenta";
            lblCuenta.TabIndex = 8;
            lblCuenta.Text = "Cuenta de origen:";
            // 
            // txtCuenta
            // 
            txtCuenta.Dock = System.Windows.Forms.DockStyle.Fill;
            txtCuenta.Name = "txtCuenta";
            txtCuenta.TabIndex = 9;
            // 
            // chkClabe
            // 
            chkClabe.Dock = System.Windows.Forms.DockStyle.Fill;
            chkClabe.Name = "chkClabe";
            chkClabe.Properties.Caption = "Es CLABE interbancaria (18 dígitos)";
            chkClabe.TabIndex = 10;
            // 
            // lblFactura
            // 
            lblFactura.Appearance.Options.UseTextOptions = true;
            lblFactura.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblFactura.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblFactura.Dock = System.Windows.Forms.DockStyle.Fill;
            lblFactura.Margin = new System.Windows.Forms.Padding(3, 10, 3, 3);
            lblFactura.Name = "lblFactura";
            lblFactura.TabIndex = 11;
            lblFactura.Text = "Tipo de factura";
            // 
            // picEjemplo
            // 
            picEjemplo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            picEjemplo.Cursor = System.Windows.Forms.Cursors.Hand;
            picEjemplo.Name = "picEjemplo";
            picEjemplo.Properties.AllowFocused = false;
            picEjemplo.Properties.ReadOnly = true;
            picEjemplo.Properties.ShowMenu = false;
            picEjemplo.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
            picEjemplo.Size = new System.Drawing.Size(64, 64);
            picEjemplo.TabIndex = 12;
            picEjemplo.TabStop = false;
            picEjemplo.ToolTip = "Ejemplo del proveedor para este tipo de depósito. Clic para verlo en grande.";
            picEjemplo.Visible = false;
            picEjemplo.Click += picEjemplo_Click;
            // 
            // flpBotones
            // 
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnAvisar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            flpBotones.Size = new System.Drawing.Size(536, 52);
            flpBotones.TabIndex = 1;
            flpBotones.WrapContents = false;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnAvisar
            // 
            btnAvisar.Enabled = false;
            btnAvisar.Name = "btnAvisar";
            btnAvisar.Size = new System.Drawing.Size(170, 40);
            btnAvisar.TabIndex = 0;
            btnAvisar.Text = "Avisar al proveedor";
            btnAvisar.Click += btnAvisar_Click;
            // 
            // FrmAvisoDepositoEmida
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(560, 450);
            Controls.Add(tlp);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAvisoDepositoEmida";
            Padding = new System.Windows.Forms.Padding(12);
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Avisar el depósito al proveedor de recargas";
            Load += FrmAvisoDepositoEmida_Load;
            tlp.ResumeLayout(false);
            tlp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpBanco.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtReferencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCuenta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkClabe.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)picEjemplo.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }

        private System.Windows.Forms.TableLayoutPanel tlp;
        private DevExpress.XtraEditors.LabelControl lblCompra;
        private DevExpress.XtraEditors.LabelControl lblBanco;
        private DevExpress.XtraEditors.LookUpEdit lkpBanco;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        private DevExpress.XtraEditors.LookUpEdit lkpTipo;
        private DevExpress.XtraEditors.LabelControl lblReferencia;
        private DevExpress.XtraEditors.TextEdit txtReferencia;
        private DevExpress.XtraEditors.LabelControl lblAyudaReferencia;
        private DevExpress.XtraEditors.LabelControl lblCuenta;
        private DevExpress.XtraEditors.TextEdit txtCuenta;
        private DevExpress.XtraEditors.CheckEdit chkClabe;
        private DevExpress.XtraEditors.LabelControl lblFactura;
        private DevExpress.XtraEditors.PictureEdit picEjemplo;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnAvisar;
    }
}
