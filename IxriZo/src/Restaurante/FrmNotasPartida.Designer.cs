namespace IxriZo.Restaurante
{
    partial class FrmNotasPartida
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.FlowLayoutPanel flpFrases;
        private System.Windows.Forms.TableLayoutPanel tlpLibre;
        private DevExpress.XtraEditors.LabelControl lblOtra;
        private DevExpress.XtraEditors.TextEdit txtLibre;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnAceptar;

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben desechar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.flpFrases = new System.Windows.Forms.FlowLayoutPanel();
            this.tlpLibre = new System.Windows.Forms.TableLayoutPanel();
            this.lblOtra = new DevExpress.XtraEditors.LabelControl();
            this.txtLibre = new DevExpress.XtraEditors.TextEdit();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.btnAceptar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpLibre.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtLibre.Properties)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // flpFrases
            // 
            this.flpFrases.AutoScroll = true;
            this.flpFrases.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpFrases.Location = new System.Drawing.Point(0, 0);
            this.flpFrases.Name = "flpFrases";
            this.flpFrases.Padding = new System.Windows.Forms.Padding(12, 12, 4, 4);
            this.flpFrases.Size = new System.Drawing.Size(424, 194);
            this.flpFrases.TabIndex = 0;
            // 
            // tlpLibre
            // 
            this.tlpLibre.ColumnCount = 1;
            this.tlpLibre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpLibre.Controls.Add(this.lblOtra, 0, 0);
            this.tlpLibre.Controls.Add(this.txtLibre, 0, 1);
            this.tlpLibre.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlpLibre.Location = new System.Drawing.Point(0, 194);
            this.tlpLibre.Name = "tlpLibre";
            this.tlpLibre.Padding = new System.Windows.Forms.Padding(9, 0, 9, 0);
            this.tlpLibre.RowCount = 2;
            this.tlpLibre.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpLibre.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tlpLibre.Size = new System.Drawing.Size(424, 56);
            this.tlpLibre.TabIndex = 1;
            // 
            // lblOtra
            // 
            this.lblOtra.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblOtra.Name = "lblOtra";
            this.lblOtra.TabIndex = 0;
            this.lblOtra.Text = "Otra observación:";
            // 
            // txtLibre
            // 
            this.txtLibre.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLibre.Name = "txtLibre";
            this.txtLibre.Properties.MaxLength = MaxNotas;
            this.txtLibre.TabIndex = 1;
            // 
            // flpBotones
            // 
            this.flpBotones.Controls.Add(this.btnCancelar);
            this.flpBotones.Controls.Add(this.btnAceptar);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Location = new System.Drawing.Point(0, 250);
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this.flpBotones.Size = new System.Drawing.Size(424, 60);
            this.flpBotones.TabIndex = 2;
            this.flpBotones.WrapContents = false;
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(110, 44);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            // 
            // btnAceptar
            // 
            this.btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAceptar.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.btnAceptar.Name = "btnAceptar";
            this.btnAceptar.Size = new System.Drawing.Size(110, 44);
            this.btnAceptar.TabIndex = 0;
            this.btnAceptar.Text = "Aceptar";
            this.btnAceptar.Click += new System.EventHandler(this.btnAceptar_Click);
            // 
            // FrmNotasPartida
            // 
            this.AcceptButton = this.btnAceptar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(424, 310);
            this.Controls.Add(this.flpFrases);
            this.Controls.Add(this.tlpLibre);
            this.Controls.Add(this.flpBotones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmNotasPartida";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Observaciones";
            this.Load += new System.EventHandler(this.FrmNotasPartida_Load);
            this.tlpLibre.ResumeLayout(false);
            this.tlpLibre.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtLibre.Properties)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
