/*
 * Shows, in a modal read-only window, the text lines that are about to be printed, and reports
 * whether printing should go ahead. Mostrar builds the form, fills it through Preparar and then
 * shows it. The designer setup ties Imprimir to OK and Cancelar to Cancel, so the dialog result
 * maps straight to the returned bool. Any exception is logged and counted as consent to print.
 */
namespace IxriZo.Impresion
{
    /// <summary>
    /// Previa de un papel de texto antes de imprimir: la misma cadena que saldrá a impresión, con
    /// el mismo ancho de columnas, en letra de consola y con salto de línea apagado. Modal. "Imprimir"
    /// devuelve DialogResult.OK; "Cancelar" lo cierra con Cancel. Es solo lectura: no toca BD ni red.
    /// </summary>
    public class FrmPreviaTexto : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.MemoEdit memoPapel;
        private DevExpress.XtraEditors.LabelControl lblAviso;
        private System.Windows.Forms.FlowLayoutPanel flowBotones;
        private DevExpress.XtraEditors.SimpleButton btnImprimir;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        public FrmPreviaTexto()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Muestra la previa. true = seguir e imprimir; false = el usuario cerró la previa sin
        /// imprimir. Cualquier error de la pantalla devuelve true (sale sin la previa); una previa
        /// que no abre no impide sacar el papel.
        /// </summary>
        public static bool Mostrar(System.Windows.Forms.IWin32Window? owner, string? titulo, System.Collections.Generic.IReadOnlyList<string> lineas, string? nota = null)
        {
            try
            {
                using var f = new FrmPreviaTexto();
                f.Preparar(titulo, lineas, nota);
                // Only OK gives true. Cancelar, Esc (CancelButton) and closing the window all give
                // false.
                return (f.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK);
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[FrmPreviaTexto] no se pudo abrir la previa: sale sin ella.", ex);
                // True rather than false, so a preview that fails never stops the paper from
                // printing.
                return true;
            }
        }

        private void Preparar(string? titulo, System.Collections.Generic.IReadOnlyList<string> lineas, string? nota)
        {
            // A title of "Ticket 12" gives "Vista previa — Ticket 12". A null or blank title keeps
            // the plain caption.
            Text = string.IsNullOrWhiteSpace(titulo) ? "Vista previa" : "Vista previa — " + titulo;
            lblAviso.Text = string.IsNullOrWhiteSpace(nota) ? "Así saldrá el papel." : "Así saldrá el papel. " + nota;
            // Cada línea en su renglón; el ancho ya viene exacto del emisor. Las líneas que no
            // caben en pantalla se ven completas con la barra de desplazamiento horizontal.
            memoPapel.Text = string.Join(System.Environment.NewLine, lineas);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls added later dock first, so flowBotones takes the bottom and lblAviso the top
        /// before memoPapel fills what is left. Consolas and no wrapping keep the printed columns
        /// aligned.
        /// </summary>
        private void InitializeComponent()
        {
            memoPapel = new DevExpress.XtraEditors.MemoEdit();
            lblAviso = new DevExpress.XtraEditors.LabelControl();
            flowBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)memoPapel.Properties).BeginInit();
            flowBotones.SuspendLayout();
            SuspendLayout();
            // 
            // memoPapel
            // 
            memoPapel.Dock = System.Windows.Forms.DockStyle.Fill;
            memoPapel.Location = new System.Drawing.Point(8, 30);
            memoPapel.Name = "memoPapel";
            memoPapel.Properties.Appearance.Font = new System.Drawing.Font("Consolas", 10F);
            memoPapel.Properties.Appearance.Options.UseFont = true;
            memoPapel.Properties.ReadOnly = true;
            memoPapel.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            memoPapel.Properties.WordWrap = false;
            memoPapel.Size = new System.Drawing.Size(404, 452);
            memoPapel.TabIndex = 1;
            // 
            // lblAviso
            // 
            lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
            lblAviso.Location = new System.Drawing.Point(8, 8);
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new System.Windows.Forms.Padding(0, 0, 0, 6);
            lblAviso.Size = new System.Drawing.Size(404, 22);
            lblAviso.TabIndex = 0;
            lblAviso.Text = "Así saldrá el papel.";
            // 
            // flowBotones
            // 
            flowBotones.AutoSize = true;
            flowBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flowBotones.Controls.Add(btnImprimir);
            flowBotones.Controls.Add(btnCancelar);
            flowBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flowBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flowBotones.Location = new System.Drawing.Point(8, 482);
            flowBotones.Name = "flowBotones";
            flowBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            flowBotones.Size = new System.Drawing.Size(404, 46);
            flowBotones.TabIndex = 2;
            flowBotones.WrapContents = false;
            // 
            // btnImprimir
            // 
            btnImprimir.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnImprimir.MinimumSize = new System.Drawing.Size(110, 34);
            btnImprimir.Name = "btnImprimir";
            btnImprimir.Size = new System.Drawing.Size(110, 34);
            btnImprimir.TabIndex = 0;
            btnImprimir.Text = "Imprimir";
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.MinimumSize = new System.Drawing.Size(110, 34);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 34);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // FrmPreviaTexto
            // 
            AcceptButton = btnImprimir;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(420, 536);
            Controls.Add(memoPapel);
            Controls.Add(lblAviso);
            Controls.Add(flowBotones);
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(360, 320);
            Name = "FrmPreviaTexto";
            Padding = new System.Windows.Forms.Padding(8);
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Vista previa";
            ((System.ComponentModel.ISupportInitialize)memoPapel.Properties).EndInit();
            flowBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
