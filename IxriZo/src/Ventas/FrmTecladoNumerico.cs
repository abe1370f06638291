/*
 * A modal touch keypad that builds the typed value as a string in _entrada and redraws the display
 * after each change. On-screen buttons and the physical keyboard both feed that string through
 * Pulsar. In normal mode Aceptar parses the string into Valor. In key mode the display shows one
 * bullet per character, the point is refused, and PedirClave returns the raw string. Key mode must
 * be switched on after the constructor, because the constructor preloads the initial value.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Teclado numérico táctil para capturar cantidades o claves numéricas.
    /// En modo clave el display muestra la entrada enmascarada y no admite decimales.
    /// </summary>
    public sealed class FrmTecladoNumerico : XtraForm
    {
        /// <summary>
        /// Typed text always uses '.' as the decimal separator, so Aceptar can parse it with
        /// InvariantCulture.
        /// </summary>
        private string _entrada;
        /// <summary>
        /// True while the text is still the preloaded initial value: the next digit or point
        /// replaces it, but backspace edits it.
        /// </summary>
        private bool _virgen;
        private bool _modoClave;
        private int _digitosAuto;     // dígitos para auto‑aceptar la clave (ver PadAceptaSolo)
        private bool _soloEnteros;    // para teclados que NO admitan decimales

        private System.ComponentModel.IContainer components;
        private Label _display;
        private SimpleButton btn7;
        private SimpleButton btn8;
        private SimpleButton btn9;
        private SimpleButton btn4;
        private SimpleButton btn5;
        private SimpleButton btn6;
        private SimpleButton btn1;
        private SimpleButton btn2;
        private SimpleButton btn3;
        private SimpleButton btn0;
        private SimpleButton btnPunto;
        private SimpleButton btnBorrar;
        private SimpleButton btnLimpiar;
        private SimpleButton btnAceptar;

        /// <summary>
        /// Set by Aceptar; in key mode it stays 0, and the entry string is the real result.
        /// </summary>
        public decimal Valor { get; private set; }

        public FrmTecladoNumerico(decimal inicial = 0, string titulo = "Cantidad")
        {
            InitializeComponent();
            ConfigurarUi();

            Valor = inicial;
            // Only a positive initial value is preloaded; 0 or a negative value starts empty and
            // shows "0". The "0.###" format drops trailing zeros, so 2.500 shows as "2.5", and it
            // rounds beyond three decimals.
            _entrada = inicial > 0 ? inicial.ToString("0.###", CultureInfo.InvariantCulture) : "";
            _virgen = _entrada.Length > 0;
            Text = titulo;
            _display.Text = MostrarTexto();
        }

        private void ConfigurarUi()
        {
            _display.Font = TemaTouch.Fuente(22f, true);
            _display.ForeColor = TemaTouch.Texto;

            foreach (var b in new[] { btn7, btn8, btn9, btn4, btn5, btn6, btn1, btn2, btn3, btn0, btnPunto, btnBorrar })
                TemaTouch.Estilo(b, TemaTouch.Neutro, TemaTouch.Texto, 15f, true);
            TemaTouch.Estilo(btnLimpiar, TemaTouch.Peligro, Color.White, 15f, true);
            TemaTouch.Estilo(btnAceptar, TemaTouch.Exito, Color.White, 15f, true);
        }

        /// <summary>
        /// Each keypad button sends its own caption, so the captions "0"-"9", "." and "⌫" are the
        /// tokens Pulsar understands.
        /// </summary>
        private void Tecla_Click(object sender, EventArgs e) => Pulsar(((SimpleButton)sender).Text);
        private void BtnLimpiar_Click(object sender, EventArgs e) { _entrada = ""; RefrescarDisplay(); }
        private void BtnAceptar_Click(object sender, EventArgs e) => Aceptar();

        /// <summary>
        /// KeyPreview is set, so the form sees keys before any focused control; handled keys are
        /// suppressed so nothing else processes them.
        /// </summary>
        private void FrmTecladoNumerico_KeyDown(object sender, KeyEventArgs e)
        {
            bool handled = true;
            // Top-row digits count only without Shift, keypad digits always count, and period,
            // keypad decimal and comma all map to the single '.' token.
            if (e.KeyCode == Keys.Enter) { Aceptar(); }
            else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            else if (e.KeyCode == Keys.Back) { Pulsar("⌫"); }
            else if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9 && !e.Shift) { var d = (int)(e.KeyCode - Keys.D0); Pulsar(d.ToString(CultureInfo.InvariantCulture)); }
            else if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) { var d = (int)(e.KeyCode - Keys.NumPad0); Pulsar(d.ToString(CultureInfo.InvariantCulture)); }
            else if (e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal || e.KeyCode == Keys.Oemcomma) { Pulsar("."); }
            else handled = false;

            if (handled) { e.Handled = e.SuppressKeyPress = true; }
        }

        private void Pulsar(string t)
        {
            if (_modoClave)
            {
                // PIN: sin decimales
                if (t == ".") return;
                // A key is capped at 32 characters; further digits are dropped but still refresh
                // the display and reach the auto-accept check.
                if (t == "⌫") { if (_entrada.Length > 0) _entrada = _entrada[..^1]; }
                else if (_entrada.Length < 32) _entrada += t;
                // Auto-accept depends on PantallaComanda.PadAceptaSolo with the expected and
                // current lengths, and a backspace never triggers it.
                RefrescarDisplay();
                // ── Auto‑aceptar al completar los dígitos esperados
                if (t != "⌫" && PantallaComanda.PadAceptaSolo(_digitosAuto, _entrada.Length)) Aceptar();
                return;
            }

            // en modo solo‑enteros se ignora el punto
            if (t == "." && _soloEnteros) return;

            // Example: with "2.5" preloaded, pressing 3 gives "3", while ⌫ gives "2.".
            if (_virgen && t != "⌫") _entrada = "";
            _virgen = false;

            // A second point is ignored, and a point on empty text becomes "0."; a digit replaces
            // a lone "0", so 0 then 7 gives "7", while "0.7" keeps its zero.
            if (t == "⌫") { if (_entrada.Length > 0) _entrada = _entrada[..^1]; }
            else if (t == ".") { if (!_entrada.Contains('.')) _entrada = _entrada.Length == 0 ? "0." : _entrada + "."; }
            else _entrada = _entrada == "0" ? t : _entrada + t;

            RefrescarDisplay();
        }

        private void RefrescarDisplay() => _display.Text = MostrarTexto();

        private string MostrarTexto()
        {
            if (!_modoClave) return string.IsNullOrEmpty(_entrada) ? "0" : _entrada;
            return new string('●', _entrada.Length);
        }

        private void Aceptar()
        {
            if (_modoClave)
            {
                // An empty key is refused, so Enter or Aceptar with nothing typed leaves the
                // dialog open.
                if (_entrada.Length == 0) return;
                Valor = 0;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            decimal v;
            // Text that fails to parse yields 0 instead of an error.
            Valor = decimal.TryParse(_entrada, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0m;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Captura de una clave numérica con el teclado táctil.
        /// digitos>0 → la clave se auto‑acepta al completarse. Devuelve null si el usuario cancela.</summary>
        public static string PedirClave(IWin32Window? owner, string titulo, int digitos = 0)
        {
            // The initial 0 keeps the constructor from preloading anything, and ActivarModoClave
            // then clears and masks the entry before the dialog appears.
            using var f = new FrmTecladoNumerico(0, titulo);
            f.ActivarModoClave();
            f._digitosAuto = digitos;
            // On OK the raw typed string is returned instead of Valor, so leading zeros of the key
            // are kept.
            return f.ShowDialog(owner) == DialogResult.OK ? f._entrada : null!;
        }

        /// <summary>El teclado admite SOLO enteros: punto deshabilitado y los decimales ya capturados se truncan.</summary>
        public void SoloEnteros()
        {
            _soloEnteros = true;
            btnPunto.Enabled = false;
            var i = _entrada.IndexOf('.');
            // Example: "12.7" becomes "12".
            if (i >= 0) _entrada = _entrada[..i];   // trunca, no redondea
            RefrescarDisplay();
        }

        private void ActivarModoClave()
        {
            _modoClave = true;
            // _virgen is cleared because key mode never uses the replace-on-first-key rule.
            _entrada = "";
            _virgen = false;
            btnPunto.Enabled = false;
            RefrescarDisplay();
        }

        /// <summary>Captura de un ENTERO acotado con el teclado TÁCTIL.
        /// Se vuelve a pedir mientras el valor no sea un entero entre min y max. Devuelve null si
        /// el usuario cancela.</summary>
        public static int? PedirEntero(IWin32Window? owner, string titulo, int inicial, int min, int max)
        {
            // Each pass opens a fresh form, and after a rejected value the next form reopens at
            // inicial.
            decimal actual = inicial;
            while (true)
            {
                using var f = new FrmTecladoNumerico(actual, titulo);
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                var v = f.Valor;
                // The value must lie within the inclusive range and have no fractional part; with
                // 1..10, 2.5 or 11 shows the warning and asks again.
                if (v >= min && v <= max && v == decimal.Truncate(v)) return (int)v;
                XtraMessageBox.Show($"Capture un número entero entre {min} y {max}.",
                    titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                actual = inicial;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a three-column grid of 84x60 keys under the display, with Limpiar and Aceptar
        /// beneath it; every button has TabStop off.
        /// </summary>
        private void InitializeComponent()
        {
            _display = new Label();
            btn7 = new SimpleButton();
            btn8 = new SimpleButton();
            btn9 = new SimpleButton();
            btn4 = new SimpleButton();
            btn5 = new SimpleButton();
            btn6 = new SimpleButton();
            btn1 = new SimpleButton();
            btn2 = new SimpleButton();
            btn3 = new SimpleButton();
            btn0 = new SimpleButton();
            btnPunto = new SimpleButton();
            btnBorrar = new SimpleButton();
            btnLimpiar = new SimpleButton();
            btnAceptar = new SimpleButton();

            _display.Location = new Point(16, 14);
            _display.Size = new Size(268, 56);
            _display.TextAlign = ContentAlignment.MiddleRight;
            _display.BorderStyle = BorderStyle.FixedSingle;
            _display.BackColor = Color.White;

            btn7.Text = "7";
            btn7.Location = new Point(16, 84);
            btn7.Size = new Size(84, 60);
            btn7.TabStop = false;
            btn7.Click += Tecla_Click;

            btn8.Text = "8";
            btn8.Location = new Point(108, 84);
            btn8.Size = new Size(84, 60);
            btn8.TabStop = false;
            btn8.Click += Tecla_Click;

            btn9.Text = "9";
            btn9.Location = new Point(200, 84);
            btn9.Size = new Size(84, 60);
            btn9.TabStop = false;
            btn9.Click += Tecla_Click;

            btn4.Text = "4";
            btn4.Location = new Point(16, 152);
            btn4.Size = new Size(84, 60);
            btn4.TabStop = false;
            btn4.Click += Tecla_Click;

            btn5.Text = "5";
            btn5.Location = new Point(108, 152);
            btn5.Size = new Size(84, 60);
            btn5.TabStop = false;
            btn5.Click += Tecla_Click;

            btn6.Text = "6";
            btn6.Location = new Point(200, 152);
            btn6.Size = new Size(84, 60);
            btn6.TabStop = false;
            btn6.Click += Tecla_Click;

            btn1.Text = "1";
            btn1.Location = new Point(16, 220);
            btn1.Size = new Size(84, 60);
            btn1.TabStop = false;
            btn1.Click += Tecla_Click;

            btn2.Text = "2";
            btn2.Location = new Point(108, 220);
            btn2.Size = new Size(84, 60);
            btn2.TabStop = false;
            btn2.Click += Tecla_Click;

            btn3.Text = "3";
            btn3.Location = new Point(200, 220);
            btn3.Size = new Size(84, 60);
            btn3.TabStop = false;
            btn3.Click += Tecla_Click;

            btn0.Text = "0";
            btn0.Location = new Point(16, 288);
            btn0.Size = new Size(84, 60);
            btn0.TabStop = false;
            btn0.Click += Tecla_Click;

            btnPunto.Text = ".";
            btnPunto.Location = new Point(108, 288);
            btnPunto.Size = new Size(84, 60);
            btnPunto.TabStop = false;
            btnPunto.Click += Tecla_Click;

            btnBorrar.Text = "⌫";
            btnBorrar.Location = new Point(200, 288);
            btnBorrar.Size = new Size(84, 60);
            btnBorrar.TabStop = false;
            btnBorrar.Click += Tecla_Click;

            btnLimpiar.Text = "Limpiar";
            btnLimpiar.Location = new Point(16, 360);
            btnLimpiar.Size = new Size(134, 58);
            btnLimpiar.TabStop = false;
            btnLimpiar.Click += BtnLimpiar_Click;

            btnAceptar.Text = "Aceptar";
            btnAceptar.Location = new Point(158, 360);
            btnAceptar.Size = new Size(126, 58);
            btnAceptar.TabStop = false;
            btnAceptar.Click += BtnAceptar_Click;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 430);
            KeyPreview = true;
            Controls.Add(_display);
            Controls.Add(btn7);
            Controls.Add(btn8);
            Controls.Add(btn9);
            Controls.Add(btn4);
            Controls.Add(btn5);
            Controls.Add(btn6);
            Controls.Add(btn1);
            Controls.Add(btn2);
            Controls.Add(btn3);
            Controls.Add(btn0);
            Controls.Add(btnPunto);
            Controls.Add(btnBorrar);
            Controls.Add(btnLimpiar);
            Controls.Add(btnAceptar);
            KeyDown += FrmTecladoNumerico_KeyDown;
        }
    }
}
