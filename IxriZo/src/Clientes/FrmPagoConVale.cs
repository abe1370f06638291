using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Clientes;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Pide el folio de un vale (o código de monedero) y el importe que se aplica de él.
    /// Con un cliente dado sólo acepta vales sin titular o de ese cliente; al aceptar deja
    /// el vale leído en <see cref="Vale"/> y el importe en <see cref="Monto"/>.
    /// </summary>
    public sealed class FrmPagoConVale : XtraForm
    {
        private readonly int _idCliente;
        private readonly decimal _porPagar;
        private readonly TextEdit _txtFolio = new TextEdit { Location = new Point(130, 50), Width = 200 };
        private readonly SpinEdit _spnMonto = new SpinEdit { Location = new Point(130, 85), Width = 200 };
        private readonly LabelControl _lblSaldo = new LabelControl { Location = new Point(20, 120), AutoSizeMode = LabelAutoSizeMode.None, Width = 320 };

        /// <summary>El vale aceptado; null si se canceló.</summary>
        public ValeLeido? Vale { get; private set; }

        /// <summary>Importe que se aplica del vale.</summary>
        public decimal Monto { get; private set; }

        public FrmPagoConVale(int idCliente, decimal porPagar, string leyenda, string? codigo = null, decimal? monto = null)
        {
            _idCliente = idCliente;
            _porPagar = porPagar;
            Text = "Pago con vale";
            ClientSize = new Size(360, 200);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            Controls.Add(new LabelControl { Text = $"{leyenda} {porPagar:C2}", Location = new Point(20, 20) });
            Controls.Add(new LabelControl { Text = "Folio del vale:", Location = new Point(20, 53) });
            Controls.Add(new LabelControl { Text = "Importe:", Location = new Point(20, 88) });
            _txtFolio.Text = codigo ?? string.Empty;
            _spnMonto.Properties.DisplayFormat.FormatString = "N2";
            _spnMonto.EditValue = monto ?? 0m;
            _txtFolio.Leave += (_, _) => Leer(proponer: true);
            Controls.AddRange(new Control[] { _txtFolio, _spnMonto, _lblSaldo });

            var btnAceptar = new SimpleButton { Text = "Aceptar", Location = new Point(170, 155), Width = 75 };
            var btnCancelar = new SimpleButton { Text = "Cancelar", Location = new Point(255, 155), Width = 75, DialogResult = DialogResult.Cancel };
            btnAceptar.Click += (_, _) => Aceptar();
            Controls.Add(btnAceptar);
            Controls.Add(btnCancelar);
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            if (!string.IsNullOrWhiteSpace(codigo)) Shown += (_, _) => Leer(proponer: monto == null);
        }

        /// <summary>Lee el vale tecleado; con <paramref name="proponer"/> propone lo que conviene aplicar.</summary>
        private ValeLeido? Leer(bool proponer)
        {
            string folio = _txtFolio.Text.Trim();
            ValeLeido? vale = folio.Length == 0 ? null : MonederoService.LeerParaPago(folio);
            // Un vale con titular distinto al cliente de la cuenta no se acepta.
            if (vale is { } v && _idCliente > 0 && v.IdCliente.HasValue && v.IdCliente.Value != _idCliente)
                vale = null;
            _lblSaldo.Text = vale is { } l ? $"Saldo del vale {l.Codigo}: {l.Saldo:C2}" : string.Empty;
            if (proponer && vale is { } p && p.Activo)
                _spnMonto.EditValue = ValeAbonoPlan.Propuesto(p.Saldo, _porPagar);
            return vale;
        }

        private void Aceptar()
        {
            ValeLeido? vale = Leer(proponer: false);
            var r = ValeAbonoPlan.Validar(vale, _txtFolio.Text, Convert.ToDecimal(_spnMonto.EditValue ?? 0m), _porPagar);
            if (!r.Procede)
            {
                XtraMessageBox.Show(this, r.Motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Vale = vale;
            Monto = r.Monto;
            DialogResult = DialogResult.OK;
        }
    }
}
