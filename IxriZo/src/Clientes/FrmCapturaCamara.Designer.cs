namespace IxriZo.Clientes
{
    partial class FrmCapturaCamara
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private DevExpress.XtraEditors.LabelControl lblCamara;
        private DevExpress.XtraEditors.ComboBoxEdit cmbCamara;
        private DevExpress.XtraEditors.Camera.CameraControl camVista;
        private DevExpress.XtraEditors.SimpleButton btnCapturar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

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
            this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            this.lblCamara = new DevExpress.XtraEditors.LabelControl();
            this.cmbCamara = new DevExpress.XtraEditors.ComboBoxEdit();
            this.camVista = new DevExpress.XtraEditors.Camera.CameraControl();
            this.btnCapturar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCamara.Properties)).BeginInit();
            this.SuspendLayout();
            //
            // tlpRaiz
            //
            this.tlpRaiz.ColumnCount = 4;
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 156F));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 116F));
            this.tlpRaiz.Controls.Add(this.lblCamara, 0, 0);
            this.tlpRaiz.Controls.Add(this.cmbCamara, 1, 0);
            this.tlpRaiz.Controls.Add(this.camVista, 0, 1);
            this.tlpRaiz.Controls.Add(this.btnCapturar, 2, 2);
            this.tlpRaiz.Controls.Add(this.btnCancelar, 3, 2);
            this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpRaiz.Name = "tlpRaiz";
            this.tlpRaiz.Padding = new System.Windows.Forms.Padding(9, 6, 9, 0);
            this.tlpRaiz.RowCount = 3;
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 36F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 54F));
            this.tlpRaiz.Size = new System.Drawing.Size(600, 520);
            this.tlpRaiz.TabIndex = 0;
            //
            // lblCamara
            //
            this.lblCamara.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCamara.Name = "lblCamara";
            this.lblCamara.TabIndex = 0;
            this.lblCamara.Text = "Cámara:";
            //
            // cmbCamara
            //
            this.cmbCamara.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpRaiz.SetColumnSpan(this.cmbCamara, 3);
            this.cmbCamara.Name = "cmbCamara";
            this.cmbCamara.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbCamara.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbCamara.TabIndex = 1;
            this.cmbCamara.SelectedIndexChanged += new System.EventHandler(this.CmbCamara_SelectedIndexChanged);
            //
            // camVista
            //
            this.camVista.AutoStartDefaultDevice = false;
            this.tlpRaiz.SetColumnSpan(this.camVista, 4);
            this.camVista.Dock = System.Windows.Forms.DockStyle.Fill;
            this.camVista.Name = "camVista";
            this.camVista.TabIndex = 2;
            //
            // btnCapturar
            //
            this.btnCapturar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnCapturar.Margin = new System.Windows.Forms.Padding(3, 10, 3, 10);
            this.btnCapturar.Name = "btnCapturar";
            this.btnCapturar.TabIndex = 3;
            this.btnCapturar.Text = "Capturar";
            this.btnCapturar.Click += new System.EventHandler(this.BtnCapturar_Click);
            //
            // btnCancelar
            //
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(3, 10, 3, 10);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.TabIndex = 4;
            this.btnCancelar.Text = "Cancelar";
            //
            // FrmCapturaCamara
            //
            this.AcceptButton = this.btnCapturar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(600, 520);
            this.Controls.Add(this.tlpRaiz);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmCapturaCamara";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Capturar foto del cliente";
            this.Load += new System.EventHandler(this.FrmCapturaCamara_Load);
            this.Shown += new System.EventHandler(this.FrmCapturaCamara_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmCapturaCamara_FormClosing);
            this.tlpRaiz.ResumeLayout(false);
            this.tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.cmbCamara.Properties)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
