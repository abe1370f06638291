/*
 * Shows the items of a ContextMenuStrip as a column of full-width buttons in a modal dialog and
 * runs the chosen item's click only after the dialog has closed. Mostrar builds the form and
 * passes the menu items to ConfigurarUi, which turns each available ToolStripMenuItem into a
 * button, turns separators into extra top margin, and sizes the window to its content. A button
 * click stores its item in _elegida and closes; the Cerrar button or Esc closes with _elegida
 * still null, so nothing runs.
 */
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Menú de opciones con botones a todo lo ancho, para usar con el dedo
    /// y con ratón. Se construye igual que cualquier <see cref="ContextMenuStrip"/>
    /// (<c>m.Items.Add(...)</c>, <c>m.Click</c>...), así que abrirlo donde antes
    /// había un <c>ContextMenuStrip</c> es de una línea:
    /// <c>FrmMenuTactil.Mostrar(this, "Título", m)</c>.
    /// </summary>
    public class FrmMenuTactil : XtraForm
    {
        /// <summary>Altura de cada botón: de sobra para un dedo.</summary>
        internal const int AltoOpcion = 52;

        /// <summary>
        /// Item whose button was clicked; null when the menu is closed without a choice.
        /// </summary>
        private ToolStripMenuItem _elegida;

        public FrmMenuTactil()
        {
            InitializeComponent();
        }

        public static void Mostrar(IWin32Window owner, string titulo, ContextMenuStrip menu)
        {
            ToolStripMenuItem elegida;
            using (var frm = new FrmMenuTactil())
            {
                frm.ConfigurarUi(titulo, menu.Items.Cast<ToolStripItem>());
                frm.ShowDialog(owner);
                // Read before the using block disposes the form.
                elegida = frm._elegida;
            }
            // Se lanza DESPUÉS de cerrar el menú: los m.Items que navegan abren
            // una ventana modal y no funcionan si esto sigue abierto debajo.
            elegida?.PerformClick();
        }

        internal void ConfigurarUi(string titulo, IEnumerable<ToolStripItem> items)
        {
            Text = string.IsNullOrWhiteSpace(titulo) ? "Opciones" : titulo;
            lblTitulo.Text = Text;
            Diseno.Rotulo(lblTitulo, Diseno.Tipo.Realce, Diseno.Paleta.Texto);
            Diseno.Boton(btnCancelar, EstiloBoton.Tinte, Diseno.Paleta.Gris, Diseno.Tipo.Realce);

            // Leaves room for a vertical scroll bar so buttons still fit when the panel scrolls;
            // with a 17-pixel bar, 460 - 16 - 17 - 8 = 419.
            var ancho = ClientSize.Width - flpOpciones.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8;
            var separador = false;
            SimpleButton primerBoton = null;
            foreach (var item in items)
            {
                if (item is ToolStripSeparator)
                {
                    // A separator only widens the next button's top margin, so consecutive
                    // separators give one gap and a trailing one adds nothing.
                    separador = flpOpciones.Controls.Count > 0;   // nunca en la cabeza del menú
                    continue;
                }
                // Hidden items and anything other than a menu item, such as text boxes, are
                // skipped.
                if (!(item is ToolStripMenuItem mi) || !mi.Available) continue;

                // CheckOnClick items show a box for their Checked state; ampersands, which mark
                // mnemonic keys in menu text, are removed.
                var texto = (mi.CheckOnClick ? (mi.Checked ? "☑  " : "☐  ") : "") + mi.Text.Replace("&", "");
                var boton = new SimpleButton
                {
                    Text = texto,
                    Enabled = mi.Enabled,
                    Size = new Size(ancho, AltoOpcion),
                    Margin = new Padding(0, separador ? 14 : 6, 0, 0)
                };
                Diseno.Boton(boton, EstiloBoton.Tinte, Diseno.Paleta.Azul, Diseno.Tipo.Realce);
                boton.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
                boton.Padding = new Padding(10, 0, 10, 0);
                var elegida = mi;
                boton.Click += (_, _) =>
                {
                    _elegida = elegida;
                    DialogResult = DialogResult.OK;
                    Close();
                };
                flpOpciones.Controls.Add(boton);
                // The first enabled button gets focus; once set, later buttons do not replace it.
                primerBoton ??= boton.Enabled ? boton : null;
                separador = false;
            }

            // Alto: lo que pidan las opciones, sin pasar del 85 % de la pantalla.
            var alto = lblTitulo.Height + pnlPie.Height + flpOpciones.Padding.Vertical
                       + flpOpciones.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical) + 8;
            var tope = (int)(Screen.FromControl(this).WorkingArea.Height * 0.85);
            // Between MinimumSize and the 85% cap; when options exceed it, flpOpciones scrolls.
            ClientSize = new Size(ClientSize.Width, Math.Max(MinimumSize.Height, Math.Min(tope, alto)));

            if (primerBoton != null) ActiveControl = primerBoton;
        }

        // ----- Componentes -----

        private global::System.ComponentModel.IContainer components;
        private global::DevExpress.XtraEditors.LabelControl lblTitulo;
        private global::System.Windows.Forms.FlowLayoutPanel flpOpciones;
        private global::System.Windows.Forms.Panel pnlPie;
        private global::DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Title docked at the top, footer with Cerrar at the bottom; flpOpciones is added first so
        /// it fills only the space the other two leave.
        /// </summary>
        private void InitializeComponent()
        {
            lblTitulo = new global::DevExpress.XtraEditors.LabelControl();
            flpOpciones = new global::System.Windows.Forms.FlowLayoutPanel();
            pnlPie = new global::System.Windows.Forms.Panel();
            btnCancelar = new global::DevExpress.XtraEditors.SimpleButton();
            pnlPie.SuspendLayout();
            SuspendLayout();
            //
            // lblTitulo
            //
            lblTitulo.AutoSizeMode = global::DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = global::System.Windows.Forms.DockStyle.Top;
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new global::System.Windows.Forms.Padding(12, 12, 12, 6);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Opciones";
            //
            // flpOpciones
            //
            flpOpciones.AutoScroll = true;
            flpOpciones.Dock = global::System.Windows.Forms.DockStyle.Fill;
            flpOpciones.FlowDirection = global::System.Windows.Forms.FlowDirection.TopDown;
            flpOpciones.Name = "flpOpciones";
            flpOpciones.Padding = new global::System.Windows.Forms.Padding(8, 0, 8, 0);
            flpOpciones.TabIndex = 1;
            flpOpciones.WrapContents = false;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = global::System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Dock = global::System.Windows.Forms.DockStyle.Right;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new global::System.Drawing.Size(140, 52);
            btnCancelar.TabIndex = 0;
            btnCancelar.Text = "Cerrar";
            //
            // pnlPie
            //
            pnlPie.Controls.Add(btnCancelar);
            pnlPie.Dock = global::System.Windows.Forms.DockStyle.Bottom;
            pnlPie.Name = "pnlPie";
            pnlPie.Padding = new global::System.Windows.Forms.Padding(8);
            pnlPie.Size = new global::System.Drawing.Size(460, 68);
            pnlPie.TabIndex = 2;
            //
            // FrmMenuTactil
            //
            AutoScaleDimensions = new global::System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancelar;
            ClientSize = new global::System.Drawing.Size(460, 420);
            Controls.Add(flpOpciones);
            Controls.Add(pnlPie);
            Controls.Add(lblTitulo);
            FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new global::System.Drawing.Size(320, 200);
            Name = "FrmMenuTactil";
            ShowInTaskbar = false;
            StartPosition = global::System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Opciones";
            pnlPie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
