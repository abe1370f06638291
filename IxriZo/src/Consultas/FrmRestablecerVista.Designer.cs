#nullable disable

namespace IxriZo.Consultas
{
    public partial class FrmRestablecerVista : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private DevExpress.XtraEditors.LabelControl lblPregunta;
        private DevExpress.XtraEditors.RadioGroup rgOpciones;
        private System.Windows.Forms.FlowLayoutPanel flpCierre;
        private DevExpress.XtraEditors.SimpleButton btnAceptar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        public FrmRestablecerVista()
        {
            InitializeComponent();
        }

        /// Etiqueta de cada opción del diálogo. Se separa de <c>Cargar</c> para que pueda
        /// probarse sin arrancar DevExpress.
        internal static string Texto(Core.Vistas.PrecedenciaVista.OpcionRestablecer opcion)
        {
            return opcion switch
            {
                Core.Vistas.PrecedenciaVista.OpcionRestablecer.QuitarPersonal =>
                    "Quitar mi vista personal",
                Core.Vistas.PrecedenciaVista.OpcionRestablecer.RegresarAnteriorParaTodos =>
                    "Regresar la versión anterior para todos",
                _ => "Regresar a la original para todos",
            };
        }

        /// Llena las opciones disponibles y deja seleccionada la primera.
        internal void Cargar(System.Collections.Generic.IReadOnlyList<Core.Vistas.PrecedenciaVista.OpcionRestablecer> opciones)
        {
            rgOpciones.Properties.Items.Clear();
            foreach (var opcion in opciones)
                rgOpciones.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(opcion, Texto(opcion)));
            if (opciones.Count > 0) rgOpciones.SelectedIndex = 0;
        }

        /// Opción seleccionada, o null si no hay ninguna.
        internal Core.Vistas.PrecedenciaVista.OpcionRestablecer? Elegida =>
            rgOpciones.EditValue is Core.Vistas.PrecedenciaVista.OpcionRestablecer o
                ? o
                : (Core.Vistas.PrecedenciaVista.OpcionRestablecer?)null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            lblPregunta = new DevExpress.XtraEditors.LabelControl();
            rgOpciones = new DevExpress.XtraEditors.RadioGroup();
            flpCierre = new System.Windows.Forms.FlowLayoutPanel();
            btnAceptar = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)rgOpciones.Properties).BeginInit();
            flpCierre.SuspendLayout();
            SuspendLayout();
            //
            // tlpRaiz
            //
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(lblPregunta, 0, 0);
            tlpRaiz.Controls.Add(rgOpciones, 0, 1);
            tlpRaiz.Controls.Add(flpCierre, 0, 2);
            tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpRaiz.Location = new System.Drawing.Point(0, 0);
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new System.Windows.Forms.Padding(8);
            tlpRaiz.RowCount = 3;
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpRaiz.Size = new System.Drawing.Size(440, 220);
            tlpRaiz.TabIndex = 0;
            //
            // lblPregunta
            //
            lblPregunta.Dock = System.Windows.Forms.DockStyle.Fill;
            lblPregunta.Location = new System.Drawing.Point(11, 11);
            lblPregunta.Name = "lblPregunta";
            lblPregunta.Size = new System.Drawing.Size(418, 13);
            lblPregunta.TabIndex = 0;
            lblPregunta.Text = "¿Qué vista se restablece?";
            //
            // rgOpciones
            //
            rgOpciones.Dock = System.Windows.Forms.DockStyle.Fill;
            rgOpciones.Location = new System.Drawing.Point(11, 30);
            rgOpciones.Name = "rgOpciones";
            rgOpciones.Size = new System.Drawing.Size(418, 142);
            rgOpciones.TabIndex = 1;
            //
            // flpCierre
            //
            flpCierre.Anchor = System.Windows.Forms.AnchorStyles.Right;
            flpCierre.AutoSize = true;
            flpCierre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpCierre.Controls.Add(btnAceptar);
            flpCierre.Controls.Add(btnCancelar);
            flpCierre.Location = new System.Drawing.Point(223, 178);
            flpCierre.Name = "flpCierre";
            flpCierre.Size = new System.Drawing.Size(206, 31);
            flpCierre.TabIndex = 2;
            //
            // btnAceptar
            //
            btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnAceptar.Location = new System.Drawing.Point(3, 3);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(96, 26);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Location = new System.Drawing.Point(105, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(96, 26);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // FrmRestablecerVista
            //
            AcceptButton = btnAceptar;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(440, 220);
            Controls.Add(tlpRaiz);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmRestablecerVista";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Restablecer vista";
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)rgOpciones.Properties).EndInit();
            flpCierre.ResumeLayout(false);
            flpCierre.PerformLayout();
            ResumeLayout(false);
        }
    }
}
