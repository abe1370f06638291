namespace IxriZo.Configuracion
{
    public sealed partial class FrmSelectorEmpresa : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private DevExpress.XtraEditors.LabelControl lblEmpresa;
        private DevExpress.XtraEditors.LookUpEdit lkpEmpresa;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnSalir;
        private DevExpress.XtraEditors.SimpleButton btnAceptar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Designer

        private void InitializeComponent()
        {
            tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            lblEmpresa = new DevExpress.XtraEditors.LabelControl();
            lkpEmpresa = new DevExpress.XtraEditors.LookUpEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnSalir = new DevExpress.XtraEditors.SimpleButton();
            btnAceptar = new DevExpress.XtraEditors.SimpleButton();
            tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpEmpresa.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpRaiz
            // 
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(lblEmpresa, 0, 0);
            tlpRaiz.Controls.Add(lkpEmpresa, 0, 1);
            tlpRaiz.Controls.Add(flpBotones, 0, 3);
            tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new System.Windows.Forms.Padding(17, 17, 17, 8);
            tlpRaiz.RowCount = 4;
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.Size = new System.Drawing.Size(424, 141);
            tlpRaiz.TabIndex = 0;
            // 
            // lblEmpresa
            // 
            lblEmpresa.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblEmpresa.Name = "lblEmpresa";
            lblEmpresa.TabIndex = 0;
            lblEmpresa.Text = "Empresa con la que desea trabajar:";
            // 
            // lkpEmpresa
            // 
            lkpEmpresa.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lkpEmpresa.Name = "lkpEmpresa";
            lkpEmpresa.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpEmpresa.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Empresa", 360) });
            lkpEmpresa.Properties.DisplayMember = "Nombre";
            lkpEmpresa.Properties.NullText = "(Seleccione)";
            lkpEmpresa.Properties.ShowHeader = false;
            lkpEmpresa.Properties.ValueMember = "Index";
            lkpEmpresa.TabIndex = 1;
            // 
            // flpBotones
            // 
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnSalir);
            flpBotones.Controls.Add(btnAceptar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Margin = new System.Windows.Forms.Padding(0);
            flpBotones.Name = "flpBotones";
            flpBotones.TabIndex = 2;
            flpBotones.WrapContents = false;
            // 
            // btnSalir
            // 
            btnSalir.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnSalir.Name = "btnSalir";
            btnSalir.Size = new System.Drawing.Size(90, 30);
            btnSalir.TabIndex = 1;
            btnSalir.Text = "Salir";
            btnSalir.Click += BtnSalir_Click;
            // 
            // btnAceptar
            // 
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(90, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += BtnAceptar_Click;
            // 
            // FrmSelectorEmpresa
            // 
            AcceptButton = btnAceptar;
            CancelButton = btnSalir;
            ClientSize = new System.Drawing.Size(424, 141);
            ControlBox = false;
            Controls.Add(tlpRaiz);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmSelectorEmpresa";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Seleccione empresa";
            Load += FrmSelectorEmpresa_Load;
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpEmpresa.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
