namespace IxriZo.Restaurante
{
    partial class FrmInputTexto
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LabelControl lblPregunta;
        private DevExpress.XtraEditors.MemoEdit memo;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnOk;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblPregunta = new DevExpress.XtraEditors.LabelControl();
            memo = new DevExpress.XtraEditors.MemoEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnOk = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)memo.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            // lblPregunta
            lblPregunta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblPregunta.Dock = System.Windows.Forms.DockStyle.Top;
            lblPregunta.Location = new System.Drawing.Point(12, 10);
            lblPregunta.Name = "lblPregunta";
            lblPregunta.Padding = new System.Windows.Forms.Padding(0, 0, 0, 6);
            lblPregunta.Size = new System.Drawing.Size(336, 19);
            lblPregunta.TabIndex = 0;
            // memo
            memo.Dock = System.Windows.Forms.DockStyle.Fill;
            memo.Location = new System.Drawing.Point(12, 29);
            memo.Name = "memo";
            memo.Size = new System.Drawing.Size(336, 71);
            memo.TabIndex = 1;
            // flpBotones
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnOk);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(12, 100);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            flpBotones.Size = new System.Drawing.Size(336, 50);
            flpBotones.TabIndex = 2;
            flpBotones.WrapContents = false;
            // btnCancelar
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new System.Windows.Forms.Padding(4, 0, 0, 0);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(100, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Sin notas";
            // btnOk
            btnOk.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(100, 40);
            btnOk.TabIndex = 0;
            btnOk.Text = "Aceptar";
            btnOk.Click += btnOk_Click;

            // FrmInputTexto
            AcceptButton = btnOk;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(360, 160);
            Controls.Add(memo);
            Controls.Add(lblPregunta);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmInputTexto";
            Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)memo.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
