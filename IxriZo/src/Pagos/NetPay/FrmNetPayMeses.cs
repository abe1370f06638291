/*
 * Asks whether a card charge is taken in one payment or in interest-free monthly installments,
 * offering only the terms the promotion allows for the amount. Elegir reads the terminal's
 * promotion, filters its terms by amount, and skips the dialog when none apply or reading fails.
 * Otherwise the constructor hides each installment button whose Tag matches no term, a click
 * stores Meses and closes with OK, and cancelling makes Elegir return false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using IxriZo.Bancario;
using IxriZo.Core.Bancario;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Pagos.NetPay
{
    /// <summary>
    /// Pregunta al cajero si el cliente paga de contado o a meses sin
    /// intereses; sólo se muestran los plazos que la promoción ofrece para
    /// el importe.
    /// </summary>
    public sealed partial class FrmNetPayMeses : XtraForm
    {
        /// <summary>
        /// Tags of the visible installment buttons, added in button order (3, 6, 9, 12, 18) by
        /// ConfigurarUi and returned by PlazosALaVista.
        /// </summary>
        private readonly List<int> _ofrecidos = new();

        /// <summary>Plazo elegido; null si es de contado.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int? Meses { get; private set; }

        /// <summary>
        /// Parameterless constructor: amount zero and no terms, so every installment button stays
        /// hidden.
        /// </summary>
        public FrmNetPayMeses() : this(0m, Array.Empty<PlazoMsi>())
        {
        }

        public FrmNetPayMeses(decimal monto, IReadOnlyList<PlazoMsi> plazos)
        {
            InitializeComponent();
            // A null term list is treated as empty, which hides all installment buttons.
            ConfigurarUi(monto, plazos ?? Array.Empty<PlazoMsi>());
        }

        private void ConfigurarUi(decimal monto, IReadOnlyList<PlazoMsi> plazos)
        {
            lblMonto.Text = $"Importe: $ {monto:N2}";

            lblPregunta.Appearance.Font = TemaTouch.Fuente(10f, false);
            lblPregunta.Appearance.Options.UseFont = true;
            lblMonto.Appearance.Font = TemaTouch.Fuente(15f, true);
            lblMonto.Appearance.Options.UseFont = true;
            btnContado.Appearance.Font = TemaTouch.Fuente(11f, true);
            btnContado.Appearance.Options.UseFont = true;

            foreach (var boton in BotonesDeMeses())
            {
                boton.Appearance.Font = TemaTouch.Fuente(11f, false);
                boton.Appearance.Options.UseFont = true;

                // Shown only when the Tag is an int equal to some term's Meses; with terms {6, 12}
                // only the 6 and 12 buttons appear. Each button is added at most once, even if a
                // term repeats.
                var ofrecido = boton.Tag is int meses && plazos.Any(p => p.Meses == meses);
                boton.Visible = ofrecido;
                if (ofrecido)
                {
                    _ofrecidos.Add((int)boton.Tag);
                }
            }
        }

        private IEnumerable<SimpleButton> BotonesDeMeses()
        {
            yield return btnMeses3;
            yield return btnMeses6;
            yield return btnMeses9;
            yield return btnMeses12;
            yield return btnMeses18;
        }

        internal IReadOnlyList<int> PlazosALaVista() => _ofrecidos;

        private void btnContado_Click(object sender, EventArgs e)
        {
            Meses = null;
            DialogResult = DialogResult.OK;
        }

        private void btnMeses_Click(object sender, EventArgs e)
        {
            // A sender without an int Tag is ignored and the dialog stays open.
            if (sender is not SimpleButton boton || boton.Tag is not int meses)
            {
                return;
            }

            Meses = meses;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Muestra el diálogo si hay plazos para el importe. Devuelve false
        /// sólo si el cajero decide no cobrar; sin plazos (o si no se pueden
        /// leer) se cobra de contado sin preguntar.
        /// </summary>
        public static bool Elegir(IWin32Window owner, decimal monto, out int? meses)
        {
            // Set first because every return path, including the early ones, must leave the out
            // parameter assigned.
            meses = null;

            IReadOnlyList<PlazoMsi> plazos;
            try
            {
                plazos = NetPayPromocion.PlazosPara(
                    NetPayPromocion.LeerPlazos(TerminalConfig.CargarPromocion().Item1), monto);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[NetPay] no se pudieron leer los meses sin intereses; se cobra de contado: " + ex.Message, null);
                // Returning true with meses still null means the charge proceeds in one payment.
                return true;
            }

            if (plazos.Count == 0)
            {
                return true;
            }

            using (var frm = new FrmNetPayMeses(monto, plazos))
            {
                // Any result other than OK, such as the cancel button or closing the window, means
                // the charge is not made.
                if (frm.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }

                meses = frm.Meses;
                return true;
            }
        }
    }
}
