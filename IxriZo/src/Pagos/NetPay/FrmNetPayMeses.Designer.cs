namespace IxriZo.Pagos.NetPay
{
    partial class FrmNetPayMeses
    {
        private System.ComponentModel.IContainer components = null;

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
            tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            lblPregunta = new DevExpress.XtraEditors.LabelControl();
            lblMonto = new DevExpress.XtraEditors.LabelControl();
            btnContado = new DevExpress.XtraEditors.SimpleButton();
            btnMeses3 = new DevExpress.XtraEditors.SimpleButton();
            btnMeses6 = new DevExpress.XtraEditors.SimpleButton();
            btnMeses9 = new DevExpress.XtraEditors.SimpleButton();
            btnMeses12 = new DevExpress.XtraEditors.SimpleButton();
            btnMeses18 = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            tlpRaiz.SuspendLayout();
            SuspendLayout();
            // 
            // tlpRaiz
            // 
            tlpRaiz.AutoSize = true;
            tlpRaiz.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpRaiz.Controls.Add(lblPregunta, 0, 0);
            tlpRaiz.Controls.Add(lblMonto, 0, 1);
            tlpRaiz.Controls.Add(btnContado, 0, 2);
            tlpRaiz.Controls.Add(btnMeses3, 0, 3);
            tlpRaiz.Controls.Add(btnMeses6, 0, 4);
            tlpRaiz.Controls.Add(btnMeses9, 0, 5);
            tlpRaiz.Controls.Add(btnMeses12, 0, 6);
            tlpRaiz.Controls.Add(btnMeses18, 0, 7);
            tlpRaiz.Controls.Add(btnCancelar, 0, 8);
            tlpRaiz.Location = new System.Drawing.Point(0, 0);
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new System.Windows.Forms.Padding(16, 10, 16, 10);
            tlpRaiz.RowCount = 9;
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.TabIndex = 0;
            // 
            // lblPregunta
            // 
            lblPregunta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblPregunta.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            lblPregunta.Name = "lblPregunta";
            lblPregunta.Size = new System.Drawing.Size(380, 22);
            lblPregunta.TabIndex = 0;
            lblPregunta.Text = "¿Cómo paga el cliente con su tarjeta?";
            // 
            // lblMonto
            // 
            lblMonto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            lblMonto.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            lblMonto.Name = "lblMonto";
            lblMonto.Size = new System.Drawing.Size(380, 36);
            lblMonto.TabIndex = 1;
            lblMonto.Text = "Importe:";
            // 
            // btnContado
            // 
            btnContado.Margin = new System.Windows.Forms.Padding(3, 3, 3, 9);
            btnContado.Name = "btnContado";
            btnContado.Size = new System.Drawing.Size(380, 48);
            btnContado.TabIndex = 2;
            btnContado.Text = "De contado";
            btnContado.Click += btnContado_Click;
            // 
            // btnMeses3
            // 
            btnMeses3.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
            btnMeses3.Name = "btnMeses3";
            btnMeses3.Size = new System.Drawing.Size(380, 48);
            btnMeses3.TabIndex = 3;
            btnMeses3.Tag = 3;
            btnMeses3.Text = "3 meses sin intereses";
            btnMeses3.Visible = false;
            btnMeses3.Click += btnMeses_Click;
            // 
            // btnMeses6
            // 
            btnMeses6.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
            btnMeses6.Name = "btnMeses6";
            btnMeses6.Size = new System.Drawing.Size(380, 48);
            btnMeses6.TabIndex = 4;
            btnMeses6.Tag = 6;
            btnMeses6.Text = "6 meses sin intereses";
            btnMeses6.Visible = false;
            btnMeses6.Click += btnMeses_Click;
            // 
            // btnMeses9
            // 
            btnMeses9.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
            btnMeses9.Name = "btnMeses9";
            btnMeses9.Size = new System.Drawing.Size(380, 48);
            btnMeses9.TabIndex = 5;
            btnMeses9.Tag = 9;
            btnMeses9.Text = "9 meses sin intereses";
            btnMeses9.Visible = false;
            btnMeses9.Click += btnMeses_Click;
            // 
            // btnMeses12
            // 
            btnMeses12.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
            btnMeses12.Name = "btnMeses12";
            btnMeses12.Size = new System.Drawing.Size(380, 48);
            btnMeses12.TabIndex = 6;
            btnMeses12.Tag = 12;
            btnMeses12.Text = "12 meses sin intereses";
            btnMeses12.Visible = false;
            btnMeses12.Click += btnMeses_Click;
            // 
            // btnMeses18
            // 
            btnMeses18.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
            btnMeses18.Name = "btnMeses18";
            btnMeses18.Size = new System.Drawing.Size(380, 48);
            btnMeses18.TabIndex = 7;
            btnMeses18.Tag = 18;
            btnMeses18.Text = "18 meses sin intereses";
            btnMeses18.Visible = false;
            btnMeses18.Click += btnMeses_Click;
            // 
            // btnCancelar
            // 
            btnCancelar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(140, 48);
            btnCancelar.TabIndex = 8;
            btnCancelar.Text = "No cobrar";
            // 
            // FrmNetPayMeses
            // 
            AcceptButton = btnContado;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(418, 210);
            Controls.Add(tlpRaiz);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmNetPayMeses";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Cobro con tarjeta — meses sin intereses";
            tlpRaiz.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private DevExpress.XtraEditors.LabelControl lblPregunta;
        private DevExpress.XtraEditors.LabelControl lblMonto;
        private DevExpress.XtraEditors.SimpleButton btnContado;
        private DevExpress.XtraEditors.SimpleButton btnMeses3;
        private DevExpress.XtraEditors.SimpleButton btnMeses6;
        private DevExpress.XtraEditors.SimpleButton btnMeses9;
        private DevExpress.XtraEditors.SimpleButton btnMeses12;
        private DevExpress.XtraEditors.SimpleButton btnMeses18;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
    }
}
