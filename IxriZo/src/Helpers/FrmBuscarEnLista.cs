/*
 * Shows a modal picker that filters a list of strings as the user types and returns the chosen
 * string's position in the caller's list, or -1. Elegir builds the form, loads the texts, stores
 * the screen anchor and publishes the instance in Abierto while ShowDialog runs; OnLoad then
 * places it next to the anchor. Each change to txtBuscar runs Filtrar, which rebuilds _indices and
 * the visible rows in the same order, so visible row r maps to _indices[r]. Enter, double-click
 * and Tab accept, while Esc or deactivation cancels, and every close goes through Cerrar, which
 * keeps only the first result.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Datos;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Helpers
{
    /// <summary>Una letra que no va a la caja de texto busca dentro de la propia lista.
    /// La palabra no tiene que empezar por ahí: basta con que aparezca.</summary>
    public class FrmBuscarEnLista : XtraForm
    {
        /// <summary>
        /// Rows that Ubicar sizes the list to show, and the basis of the PageUp/PageDown step.
        /// </summary>
        private const int RenglonesVisibles = 12;
        /// <summary>
        /// Set by the first Cerrar call, so a later Deactivate or Esc cannot replace a result
        /// already set.
        /// </summary>
        private bool _cerrando;
        /// <summary>
        /// Null until Elegir assigns it; while null, OnLoad leaves the form where it is.
        /// </summary>
        private Rectangle? _ancla;

        /// <summary>
        /// Position in the caller's list, not in the filtered rows; stays -1 unless a row is
        /// accepted.
        /// </summary>
        public int IndiceElegido { get; private set; } = -1;
        /// <summary>
        /// True after Tab even when no row was selected, in which case the dialog closes with
        /// Cancel, so the caller can still move on.
        /// </summary>
        public bool AvanzarAlSiguiente { get; private set; }

        /// <summary>Hay como mucho una lista abierta a la vez: esta, mientras se muestra.</summary>
        internal static FrmBuscarEnLista Abierto { get; private set; }

        private string[] _textos = Array.Empty<string>();
        /// <summary>
        /// For each visible row, in order, its position in _textos.
        /// </summary>
        private IReadOnlyList<int> _indices = Array.Empty<int>();

        public FrmBuscarEnLista()
        {
            InitializeComponent();
        }

        public static int Elegir(Control ancla, IReadOnlyList<string> textos, string inicial,
                                 string titulo, out bool avanzar)
        {
            // Bounds is in parent coordinates, so it is converted through the parent; a control
            // without a parent converts its own client area.
            var pantalla = ancla.Parent != null
                ? ancla.Parent.RectangleToScreen(ancla.Bounds)
                : ancla.RectangleToScreen(ancla.ClientRectangle);
            return Elegir(ancla, pantalla, textos, inicial, titulo, out avanzar);
        }

        public static int Elegir(Control dueno, Rectangle anclaEnPantalla, IReadOnlyList<string> textos,
                                 string inicial, string titulo, out bool avanzar)
        {
            using (var dlg = new FrmBuscarEnLista())
            {
                dlg.Cargar(textos, inicial, titulo);
                dlg._ancla = anclaEnPantalla;
                // Set before ShowDialog and cleared in finally, so Abierto refers to this dialog
                // only while it is modal, even if ShowDialog throws.
                Abierto = dlg;
                try
                {
                    dlg.ShowDialog(dueno.FindForm());
                }
                finally { Abierto = null; }
                // Read after ShowDialog returns but before the using block disposes the form.
                avanzar = dlg.AvanzarAlSiguiente;
                return dlg.DialogResult == DialogResult.OK ? dlg.IndiceElegido : -1;
            }
        }

        /// <summary>Añade a la búsqueda la letra tecleada en la caja de arriba.</summary>
        internal void Agregar(char ch)
        {
            // Changing the text raises EditValueChanged, which refilters; the caret goes to the
            // end so further letters follow this one.
            txtBuscar.Text = txtBuscar.Text + ch;
            txtBuscar.SelectionStart = txtBuscar.Text.Length;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Placement needs the designer height, and StartPosition is Manual, so nothing else
            // positions the form.
            if (_ancla is Rectangle a) Ubicar(a);
        }

        private void Cargar(IReadOnlyList<string> textos, string inicial, string titulo)
        {
            // ToArray copies the list, so the stored positions stay valid if the caller's list
            // changes later.
            _textos = textos.ToArray();
            Text = string.IsNullOrWhiteSpace(titulo) ? "Buscar en la lista" : "Buscar: " + titulo.Trim();
            txtBuscar.Text = inicial ?? string.Empty;
            // Called explicitly so the list is filled even when setting the text raises no change.
            Filtrar();
        }

        private void Ubicar(Rectangle ancla)
        {
            var area = Screen.FromRectangle(ancla).WorkingArea;
            // At least as wide as the anchor, never wider than the working area.
            var ancho = Math.Min(Math.Max(ancla.Width, Width), area.Width);
            // Keeps the non-list height and sizes the list for 12 rows plus 4 pixels; with
            // ItemHeight 16 the list gets 196.
            var alto = Height - lstOpciones.Height + lstOpciones.ItemHeight * RenglonesVisibles + 4;
            alto = Math.Min(alto, area.Height);
            // Aligned to the anchor's left edge, pulled left so the right edge stays on screen,
            // never past the area's left.
            var x = Math.Max(area.Left, Math.Min(ancla.Left, area.Right - ancho));
            // Below the anchor when it fits; otherwise above it, clamped to the area top.
            var y = ancla.Bottom + alto <= area.Bottom ? ancla.Bottom : Math.Max(area.Top, ancla.Top - alto);
            Bounds = new Rectangle(x, y, ancho, alto);
        }

        private void Filtrar()
        {
            var texto = txtBuscar.Text ?? string.Empty;
            _indices = TextoBusqueda.Buscar(_textos, texto);
            lstOpciones.BeginUpdate();
            try
            {
                lstOpciones.Items.Clear();
                foreach (var i in _indices) lstOpciones.Items.Add(_textos[i] ?? string.Empty);
            }
            finally { lstOpciones.EndUpdate(); }
            // The first match is preselected so Enter accepts without arrow keys; -1 when nothing
            // matches.
            lstOpciones.SelectedIndex = _indices.Count > 0 ? 0 : -1;
            // Three cases: no match, an empty search showing the total, or a partial count such as
            // "3 de 40".
            lblCuenta.Text = _indices.Count == 0
                ? "Ningún renglón contiene «" + texto.Trim() + "». Borre letras, o use % para saltar palabras."
                : TextoBusqueda.EsVacia(texto)
                    ? $"{_textos.Length} renglones · Enter elige, Esc cancela"
                    : $"{_indices.Count} de {_textos.Length} · Enter elige, Esc cancela";
        }

        private void Aceptar(bool avanzar)
        {
            var fila = lstOpciones.SelectedIndex;
            // With no valid row, Enter and double-click leave the dialog open; only Tab closes it.
            if (fila < 0 || fila >= _indices.Count)
            {
                if (avanzar) { AvanzarAlSiguiente = true; Cerrar(DialogResult.Cancel); }
                return;
            }
            IndiceElegido = _indices[fila];
            AvanzarAlSiguiente = avanzar;
            Cerrar(DialogResult.OK);
        }

        private void Cerrar(DialogResult resultado)
        {
            if (_cerrando) return;
            _cerrando = true;
            // Assigning DialogResult closes a modal form.
            DialogResult = resultado;
        }

        private void Mover(int delta)
        {
            if (lstOpciones.ItemCount == 0) return;
            // Clamped to [0, ItemCount-1]: from row 2, PageUp (step 11) lands on 0; with nothing
            // selected (-1), Down lands on 0.
            var nueva = Math.Max(0, Math.Min(lstOpciones.ItemCount - 1, lstOpciones.SelectedIndex + delta));
            lstOpciones.SelectedIndex = nueva;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees Tab before focus moves to another control.
            if (keyData == Keys.Tab) { Aceptar(true); return true; }
            if (keyData == Keys.Escape) { Cerrar(DialogResult.Cancel); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void FrmBuscarEnLista_Shown(object sender, EventArgs e)
        {
            txtBuscar.Focus();
            txtBuscar.SelectionLength = 0;
            // Caret at the end with no selection, so the first keystroke extends the initial text
            // instead of replacing it.
            txtBuscar.SelectionStart = txtBuscar.Text?.Length ?? 0;
        }

        private void FrmBuscarEnLista_Deactivate(object sender, EventArgs e)
        {
            Cerrar(DialogResult.Cancel);
        }

        private void txtBuscar_EditValueChanged(object sender, EventArgs e)
        {
            Filtrar();
        }

        private void txtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            // un renglón menos que la página: quede algo del renglón anterior a la vista
            var paso = Math.Max(1, RenglonesVisibles - 1);
            // Only the listed keys are consumed; any other key reaches the text box normally.
            switch (e.KeyCode)
            {
                case Keys.Up: Mover(-1); break;
                case Keys.Down: Mover(1); break;
                case Keys.PageDown: Mover(paso); break;
                case Keys.PageUp: Mover(-paso); break;
                case Keys.Enter: Aceptar(false); break;
                default: return;
            }
            // Keeps the text box from also acting on the keys already handled here.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void lstOpciones_DoubleClick(object sender, EventArgs e)
        {
            Aceptar(false);
        }

        private void lstOpciones_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            Aceptar(false);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void lstOpciones_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters are skipped; Enter on the list is handled in lstOpciones_KeyDown.
            if (char.IsControl(e.KeyChar)) return;
            // Typing while the list has focus still extends the search, and focus returns to the
            // box.
            Agregar(e.KeyChar);
            txtBuscar.Focus();
            e.Handled = true;
        }

        // ----- Componentes -----

        private global::System.ComponentModel.IContainer components;
        private global::System.Windows.Forms.TableLayoutPanel tlpContenido;
        private global::DevExpress.XtraEditors.TextEdit txtBuscar;
        private global::DevExpress.XtraEditors.ListBoxControl lstOpciones;
        private global::DevExpress.XtraEditors.LabelControl lblCuenta;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One column with three rows: search box, list taking the remaining height, and a wrapping
        /// count label.
        /// </summary>
        private void InitializeComponent()
        {
            tlpContenido = new global::System.Windows.Forms.TableLayoutPanel();
            txtBuscar = new global::DevExpress.XtraEditors.TextEdit();
            lstOpciones = new global::DevExpress.XtraEditors.ListBoxControl();
            lblCuenta = new global::DevExpress.XtraEditors.LabelControl();
            ((global::System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
            ((global::System.ComponentModel.ISupportInitialize)lstOpciones).BeginInit();
            tlpContenido.SuspendLayout();
            SuspendLayout();
            //
            // tlpContenido
            //
            tlpContenido.ColumnCount = 1;
            tlpContenido.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            tlpContenido.Controls.Add(txtBuscar, 0, 0);
            tlpContenido.Controls.Add(lstOpciones, 0, 1);
            tlpContenido.Controls.Add(lblCuenta, 0, 2);
            tlpContenido.Dock = global::System.Windows.Forms.DockStyle.Fill;
            tlpContenido.Name = "tlpContenido";
            tlpContenido.Padding = new global::System.Windows.Forms.Padding(6);
            tlpContenido.RowCount = 3;
            tlpContenido.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            tlpContenido.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            tlpContenido.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
            tlpContenido.Size = new global::System.Drawing.Size(340, 300);
            tlpContenido.TabIndex = 0;
            //
            // txtBuscar
            //
            txtBuscar.Dock = global::System.Windows.Forms.DockStyle.Fill;
            txtBuscar.Margin = new global::System.Windows.Forms.Padding(0, 0, 0, 4);
            txtBuscar.Name = "txtBuscar";
            txtBuscar.Properties.NullValuePrompt = "Escriba cualquier parte del nombre";
            txtBuscar.TabIndex = 0;
            txtBuscar.EditValueChanged += txtBuscar_EditValueChanged;
            txtBuscar.KeyDown += txtBuscar_KeyDown;
            //
            // lstOpciones
            //
            lstOpciones.Dock = global::System.Windows.Forms.DockStyle.Fill;
            lstOpciones.Margin = new global::System.Windows.Forms.Padding(0);
            lstOpciones.Name = "lstOpciones";
            lstOpciones.TabIndex = 1;
            lstOpciones.TabStop = false;
            lstOpciones.DoubleClick += lstOpciones_DoubleClick;
            lstOpciones.KeyDown += lstOpciones_KeyDown;
            lstOpciones.KeyPress += lstOpciones_KeyPress;
            //
            // lblCuenta
            //
            lblCuenta.Appearance.Options.UseTextOptions = true;
            lblCuenta.Appearance.TextOptions.WordWrap = global::DevExpress.Utils.WordWrap.Wrap;
            lblCuenta.AutoSizeMode = global::DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblCuenta.Dock = global::System.Windows.Forms.DockStyle.Fill;
            lblCuenta.Margin = new global::System.Windows.Forms.Padding(0, 4, 0, 0);
            lblCuenta.Name = "lblCuenta";
            lblCuenta.TabIndex = 2;
            //
            // FrmBuscarEnLista
            //
            AutoScaleDimensions = new global::System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new global::System.Drawing.Size(340, 300);
            Controls.Add(tlpContenido);
            FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmBuscarEnLista";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = global::System.Windows.Forms.FormStartPosition.Manual;
            Text = "Buscar en la lista";
            Deactivate += FrmBuscarEnLista_Deactivate;
            Shown += FrmBuscarEnLista_Shown;
            ((global::System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)lstOpciones).EndInit();
            tlpContenido.ResumeLayout(false);
            tlpContenido.PerformLayout();
            ResumeLayout(false);
        }
    }
}
