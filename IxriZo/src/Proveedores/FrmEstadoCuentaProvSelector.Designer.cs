namespace IxriZo.Proveedores
{
    partial class FrmEstadoCuentaProvSelector
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private DevExpress.XtraEditors.LabelControl lblProveedor;
        private DevExpress.XtraEditors.LookUpEdit lueProv;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnVer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            lblProveedor = new DevExpress.XtraEditors.LabelControl();
            lueProv = new DevExpress.XtraEditors.LookUpEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnVer = new DevExpress.XtraEditors.SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueProv.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpCampos
            // 
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblProveedor, 0, 0);
            tlpCampos.Controls.Add(lueProv, 1, 0);
            tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new System.Windows.Forms.Padding(12, 12, 12, 0);
            tlpCampos.RowCount = 2;
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Size = new System.Drawing.Size(524, 58);
            tlpCampos.TabIndex = 0;
            // 
            // lblProveedor
            // 
            lblProveedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblProveedor.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
            lblProveedor.Name = "lblProveedor";
            lblProveedor.TabIndex = 0;
            lblProveedor.Text = "Proveedor:";
            // 
            // lueProv
            // 
            lueProv.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lueProv.Name = "lueProv";
            lueProv.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lueProv.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 70), new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 310) });
            lueProv.Properties.DisplayMember = "Nombre";
            lueProv.Properties.NullText = "Elija el proveedor";
            lueProv.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueProv.Properties.ShowHeader = true;
            lueProv.Properties.ValueMember = "IdProveedor";
            lueProv.TabIndex = 1;
            lueProv.KeyDown += LueProv_KeyDown;
            // 
            // flpBotones
            // 
            flpBotones.AutoSize = true;
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnVer);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(12, 6, 12, 10);
            flpBotones.Size = new System.Drawing.Size(524, 54);
            flpBotones.TabIndex = 1;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(108, 32);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnVer
            // 
            btnVer.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnVer.Name = "btnVer";
            btnVer.Size = new System.Drawing.Size(185, 32);
            btnVer.TabIndex = 0;
            btnVer.Text = "Ver estado de cuenta";
            btnVer.Click += BtnVer_Click;
            // 
            // FrmEstadoCuentaProvSelector
            // 
            AcceptButton = btnVer;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(524, 112);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEstadoCuentaProvSelector";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Estado de cuenta";
            Load += FrmEstadoCuentaProvSelector_Load;
            Shown += FrmEstadoCuentaProvSelector_Shown;
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lueProv.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
