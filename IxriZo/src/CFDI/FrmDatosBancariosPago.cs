/*
 * Fills seven text editors from the constructor's arguments and exposes their trimmed contents as
 * read-only properties for the caller to read once the user accepts or cancels. The exchange rate
 * makes a round trip as text in the invariant culture, with a fallback of 1.
 */
using System;
using System.Globalization;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Dialogo modal simple que captura los datos bancarios opcionales del
    /// complemento de Pago 2.0.
    /// </summary>
    public sealed partial class FrmDatosBancariosPago : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Each property reads the editor on access, so it reflects the current text.
        /// </summary>
        public string NumOperacion => _numOperacion.Text.Trim();
        public string RfcEmisorCtaOrd => _rfcOrd.Text.Trim();
        public string NomBancoOrdExt => _nomBancoExt.Text.Trim();
        public string CtaOrdenante => _ctaOrd.Text.Trim();
        public string RfcEmisorCtaBen => _rfcBen.Text.Trim();
        public string CtaBeneficiario => _ctaBen.Text.Trim();

        public decimal TipoCambioP
        {
            get
            {
                // Empty, unparsable, zero or negative input yields 1. A comma is a thousands
                // separator here, so "17,25" yields 1725.
                if (decimal.TryParse(_tipoCambio.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var tc) && tc > 0)
                    return tc;
                return 1m;
            }
        }

        public FrmDatosBancariosPago(
            string numOperacion,
            decimal tipoCambio,
            string rfcOrd,
            string ctaOrd,
            string nomBancoExt,
            string rfcBen,
            string ctaBen)
        {
            InitializeComponent();
            _numOperacion.Text = numOperacion;
            // Writes up to six decimals without trailing zeros, so 17.250000m shows as "17.25",
            // which the getter parses back.
            _tipoCambio.Text = tipoCambio.ToString("0.######", CultureInfo.InvariantCulture);
            _rfcOrd.Text = rfcOrd;
            _ctaOrd.Text = ctaOrd;
            _nomBancoExt.Text = nomBancoExt;
            _rfcBen.Text = rfcBen;
            _ctaBen.Text = ctaBen;
        }
    }
}
