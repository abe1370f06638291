/*
 * Modal dialog that asks for one line of text under a caller-supplied label. Aceptar returns OK
 * and Cancelar returns Cancel through their DialogResult, so no click handlers are needed.
 */
using DevExpress.XtraEditors;
using System.Windows.Forms;

namespace IxriZo.Cobranza
{
    // Captura de un dato de texto con una etiqueta; Aceptar o Cancelar cierran el diálogo.
    internal sealed class FrmCapturaTexto : XtraForm
    {
        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblEtiqueta;
        private TextEdit txtTexto;
        private TableLayoutPanel tlpBotones;
        private SimpleButton btnAceptar;
        private SimpleButton btnCancelar;

        /// <summary>
        /// The text is read trimmed, so input made only of spaces comes back as an empty string.
        /// </summary>
        public string Resultado => txtTexto.Text.Trim();

        public FrmCapturaTexto(string etiqueta)
        {
            InitializeComponent();
            lblEtiqueta.Text = etiqueta;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblEtiqueta = new LabelControl();
            txtTexto = new TextEdit();
            tlpBotones = new TableLayoutPanel();
            btnAceptar = new SimpleButton();
            btnCancelar = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtTexto.Properties).BeginInit();
            tlpBotones.SuspendLayout();
            SuspendLayout();

            // 
            // tlpCampos
            // 
            tlpCampos.ColumnCount = 1;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblEtiqueta, 0, 0);
            tlpCampos.Controls.Add(txtTexto, 0, 1);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(12, 12, 12, 0);
            tlpCampos.RowCount = 3;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCampos.Size = new System.Drawing.Size(420, 78);
            tlpCampos.TabIndex = 0;
            // 
            // lblEtiqueta
            // 
            lblEtiqueta.Anchor = AnchorStyles.Left;
            lblEtiqueta.Name = "lblEtiqueta";
            lblEtiqueta.TabIndex = 0;
            lblEtiqueta.Text = "Texto:";
            // 
            // txtTexto
            // 
            txtTexto.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtTexto.Name = "txtTexto";
            txtTexto.TabIndex = 1;
            // 
            // tlpBotones
            // 
            tlpBotones.ColumnCount = 3;
            tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            tlpBotones.Controls.Add(btnAceptar, 1, 0);
            tlpBotones.Controls.Add(btnCancelar, 2, 0);
            tlpBotones.Dock = DockStyle.Bottom;
            tlpBotones.Name = "tlpBotones";
            tlpBotones.Padding = new Padding(12, 6, 12, 10);
            tlpBotones.RowCount = 1;
            tlpBotones.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpBotones.Size = new System.Drawing.Size(420, 52);
            tlpBotones.TabIndex = 1;
            // 
            // btnAceptar
            // 
            btnAceptar.DialogResult = DialogResult.OK;
            btnAceptar.Dock = DockStyle.Fill;
            btnAceptar.Name = "btnAceptar";
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Dock = DockStyle.Fill;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // FrmCapturaTexto
            // 
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(420, 130);
            Controls.Add(tlpCampos);
            Controls.Add(tlpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCapturaTexto";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ingrese datos";
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtTexto.Properties).EndInit();
            tlpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
