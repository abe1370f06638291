/*
 * Captures the tare for a weighed item and checks it against the gross weight. A positive default
 * tare puts the editor in count mode: it takes whole tares and Tara multiplies that count by the
 * per-item tare. Otherwise the editor holds the tare itself, with three decimals. On accept, a
 * negative tare, or one not below the gross weight, resets DialogResult to None so the dialog
 * stays open.
 */
using System;
using DevExpress.XtraEditors;

namespace IxriZo.Ventas
{
    public sealed partial class CapturarTaraFrm : XtraForm
    {
        private readonly decimal _taraDefault;
        private readonly decimal _pesoBruto;
        private readonly bool    _usarCantidadTaras;

        public decimal Tara
        {
            get
            {
                decimal valor = Convert.ToDecimal(_txtTara.Value);
                // In count mode, a per-item tare of 0.250 and an entry of 3 give a Tara of 0.750.
                return _usarCantidadTaras ? valor * _taraDefault : valor;
            }
        }

        public CapturarTaraFrm(decimal taraDefault, decimal pesoBruto)
        {
            _taraDefault      = taraDefault > 0 ? taraDefault : 0;
            _pesoBruto        = pesoBruto;
            _usarCantidadTaras = _taraDefault > 0;
            InitializeComponent();

            _lblPesoBruto.Text = $"Peso bruto: {_pesoBruto:N3}";
            _lblTara.Text      = _usarCantidadTaras ? "Cantidad de taras:" : "Tara:";
            _lblInfoTara.Text  = _usarCantidadTaras
                ? $"Tara por artículo: {_taraDefault:N3}"
                : string.Empty;
            _txtTara.Properties.MaskSettings.Set("mask", _usarCantidadTaras ? "n0" : "n3");
            _txtTara.Properties.Increment = _usarCantidadTaras ? 1M : 0.001M;
            // Direct mode only happens when _taraDefault is 0, so that mode always starts at 0.
            _txtTara.Value = _usarCantidadTaras ? 1M : (_taraDefault >= 0 ? _taraDefault : 0M);
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            if (Tara < 0)
            {
                XtraMessageBox.Show("La tara no puede ser negativa.", "Validación",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                DialogResult = System.Windows.Forms.DialogResult.None;
                return;
            }
            // A gross weight of zero or less makes every tare fail here.
            if (Tara >= _pesoBruto)
            {
                XtraMessageBox.Show("La tara debe ser menor al peso bruto.", "Validación",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                DialogResult = System.Windows.Forms.DialogResult.None;
            }
        }
    }
}
