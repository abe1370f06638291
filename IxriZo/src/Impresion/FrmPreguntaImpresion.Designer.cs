namespace IxriZo.Impresion
{
    partial class FrmPreguntaImpresion
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            tlpContenido = new System.Windows.Forms.TableLayoutPanel();
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            flpPapeles = new System.Windows.Forms.FlowLayoutPanel();
            lblImpresora = new DevExpress.XtraEditors.LabelControl();
            cmbImpresora = new DevExpress.XtraEditors.ComboBoxEdit();
            lblSalePor = new DevExpress.XtraEditors.LabelControl();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)cmbImpresora.Properties).BeginInit();
            tlpContenido.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpContenido
            // 
            tlpContenido.ColumnCount = 1;
            tlpContenido.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpContenido.Controls.Add(lblTitulo, 0, 0);
            tlpContenido.Controls.Add(flpPapeles, 0, 1);
            tlpContenido.Controls.Add(lblImpresora, 0, 2);
            tlpContenido.Controls.Add(cmbImpresora, 0, 3);
            tlpContenido.Controls.Add(lblSalePor, 0, 4);
            tlpContenido.Controls.Add(flpBotones, 0, 5);
            tlpContenido.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpContenido.Name = "tlpContenido";
            tlpContenido.Padding = new System.Windows.Forms.Padding(12);
            tlpContenido.RowCount = 6;
            tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpContenido.Size = new System.Drawing.Size(460, 250);
            tlpContenido.TabIndex = 0;
            // 
            // lblTitulo
            // 
            lblTitulo.Appearance.Options.UseTextOptions = true;
            lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
            lblTitulo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 9);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "¿Cómo se imprime este documento?";
            // 
            // flpPapeles
            // 
            flpPapeles.AutoSize = true;
            flpPapeles.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPapeles.Dock = System.Windows.Forms.DockStyle.Fill;
            flpPapeles.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            flpPapeles.Name = "flpPapeles";
            flpPapeles.TabIndex = 1;
            flpPapeles.WrapContents = false;
            // 
            // lblImpresora
            // 
            lblImpresora.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            lblImpresora.Name = "lblImpresora";
            lblImpresora.TabIndex = 2;
            lblImpresora.Text = "Impresora:";
            // 
            // cmbImpresora
            // 
            cmbImpresora.Dock = System.Windows.Forms.DockStyle.Fill;
            cmbImpresora.Name = "cmbImpresora";
            cmbImpresora.Properties.DropDownRows = 12;
            cmbImpresora.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            cmbImpresora.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbImpresora.TabIndex = 3;
            cmbImpresora.SelectedIndexChanged += cmbImpresora_SelectedIndexChanged;
            // 
            // lblSalePor
            // 
            lblSalePor.Appearance.Options.UseTextOptions = true;
            lblSalePor.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblSalePor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblSalePor.Dock = System.Windows.Forms.DockStyle.Fill;
            lblSalePor.Margin = new System.Windows.Forms.Padding(3, 6, 3, 9);
            lblSalePor.Name = "lblSalePor";
            lblSalePor.TabIndex = 4;
            // 
            // flpBotones
            // 
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnImprimir);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.TabIndex = 5;
            flpBotones.WrapContents = false;
            // 
            // btnImprimir
            // 
            btnImprimir.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnImprimir.MinimumSize = new System.Drawing.Size(120, 36);
            btnImprimir.Name = "btnImprimir";
            btnImprimir.TabIndex = 0;
            btnImprimir.Text = "Imprimir";
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.MinimumSize = new System.Drawing.Size(120, 36);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // FrmPreguntaImpresion
            // 
            AcceptButton = btnImprimir;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(460, 250);
            Controls.Add(tlpContenido);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmPreguntaImpresion";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Imprimir";
            Load += FrmPreguntaImpresion_Load;
            ((System.ComponentModel.ISupportInitialize)cmbImpresora.Properties).EndInit();
            tlpContenido.ResumeLayout(false);
            tlpContenido.PerformLayout();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tlpContenido;
        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private System.Windows.Forms.FlowLayoutPanel flpPapeles;
        private DevExpress.XtraEditors.LabelControl lblImpresora;
        private DevExpress.XtraEditors.ComboBoxEdit cmbImpresora;
        private DevExpress.XtraEditors.LabelControl lblSalePor;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnImprimir;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
    }
}
