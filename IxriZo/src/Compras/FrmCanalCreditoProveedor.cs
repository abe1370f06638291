/*
 * Modal dialog that asks how a supplier gives back the amount of a purchase return: credit note,
 * money through a payment method, or credit balance. Pedir creates the form, shows it and returns
 * whether to go on, the channel and the payment method. Only the payment-method channel needs a
 * method and a usability check: the check reads the purchase's outstanding debt and the cash
 * settings and can refuse the choice. ActualizarForma keeps the method lookup and the warning in
 * step with the selected radio button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Cajas;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>
    /// Pregunta por dónde regresa el proveedor el importe de una devolución: nota de crédito,
    /// dinero por una forma de pago o saldo a favor. «Cancelar» no registra nada.
    /// </summary>
    internal sealed class FrmCanalCreditoProveedor : XtraForm
    {
        /// <summary>
        /// Used only to look up what is still owed on this purchase when the payment-method choice
        /// is checked.
        /// </summary>
        private readonly int _idCompra;
        private readonly RadioGroup _rgCanal = new RadioGroup();
        private readonly LookUpEdit _lueForma = new LookUpEdit();
        private readonly LabelControl _lblAviso = new LabelControl();
        /// <summary>
        /// The filtered catalog bound to the lookup; ActualizarForma also uses it to tell "no
        /// usable methods" apart from an unreadable catalog.
        /// </summary>
        private readonly List<FormasPagoFlags.Flags> _formas;

        /// <summary>Canal elegido.</summary>
        public CanalCreditoProveedor Canal { get; private set; } = CreditoDevolucionProveedor.CanalSugerido();

        /// <summary>Forma de pago por la que entra el dinero; solo con <see cref="CanalCreditoProveedor.FormaPago"/>.</summary>
        public int? IdFormaPago { get; private set; }

        /// <summary>
        /// Muestra el cuadro y devuelve si se eligió un canal, cuál y la forma de pago del dinero.
        /// </summary>
        public static (bool Continua, CanalCreditoProveedor Canal, int? IdFormaPago) Pedir(
            IWin32Window owner, decimal importe, int idCompra, string folio, string? proveedor = null)
        {
            using var frm = new FrmCanalCreditoProveedor(importe, idCompra, folio, proveedor);
            // After Cancel the result still carries Canal, which is the suggested default since
            // Aceptar never ran, and a null payment method.
            return frm.ShowDialog(owner) == DialogResult.OK
                ? (true, frm.Canal, frm.IdFormaPago)
                : (false, frm.Canal, null);
        }

        private FrmCanalCreditoProveedor(decimal importe, int idCompra, string folio, string? proveedor)
        {
            _idCompra = idCompra;
            Text = "¿Por dónde regresa el dinero?";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(520, 300);

            var lblTitulo = new LabelControl
            {
                Text = $"Devolución de {importe:C2} de la compra {folio}" +
                       (string.IsNullOrWhiteSpace(proveedor) ? string.Empty : " a «" + proveedor!.Trim() + "»") + ".",
                Location = new System.Drawing.Point(12, 12),
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Width = 496
            };

            _rgCanal.Location = new System.Drawing.Point(12, 48);
            _rgCanal.Size = new System.Drawing.Size(496, 96);
            _rgCanal.Properties.Items.Add(new RadioGroupItem(CanalCreditoProveedor.NotaCredito, "Nota de crédito (el proveedor emite su CFDI)"));
            _rgCanal.Properties.Items.Add(new RadioGroupItem(CanalCreditoProveedor.FormaPago, "Dinero devuelto por una forma de pago"));
            _rgCanal.Properties.Items.Add(new RadioGroupItem(CanalCreditoProveedor.SaldoFavor, "Saldo a favor con el proveedor"));
            _rgCanal.EditValue = Canal;
            _rgCanal.EditValueChanged += (_, _) => ActualizarForma();

            var lblForma = new LabelControl { Text = "Forma de pago:", Location = new System.Drawing.Point(12, 156) };
            _lueForma.Location = new System.Drawing.Point(120, 152);
            _lueForma.Width = 388;

            // Solo las formas que pueden recibir dinero en la caja; las de crédito no entregan dinero.
            _formas = FormasPagoFlags.Catalogo()
                .Where(f => f.AplicaRetirosIncrementos && !f.CreditoProveedores && !f.EsCreditoDevolucionProveedor)
                .ToList();
            _lueForma.Properties.DataSource = _formas;
            _lueForma.Properties.ValueMember = "Id";
            _lueForma.Properties.DisplayMember = "Nombre";
            _lueForma.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Forma de pago"));
            var efectivo = FormasPagoFlags.IdEfectivoPreferido();
            // Cash is preselected only when it passed the filter above; otherwise the lookup
            // starts empty.
            if (efectivo.HasValue && _formas.Any(f => f.Id == efectivo.Value))
                _lueForma.EditValue = efectivo.Value;

            _lblAviso.Location = new System.Drawing.Point(12, 186);
            _lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblAviso.Width = 496;
            _lblAviso.Appearance.ForeColor = ColorSemantico.Alerta;

            var btnAceptar = new SimpleButton { Text = "Aceptar", Location = new System.Drawing.Point(332, 262), Width = 85 };
            var btnCancelar = new SimpleButton
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(423, 262),
                Width = 85,
                DialogResult = DialogResult.Cancel
            };
            btnAceptar.Click += (_, _) => Aceptar();

            Controls.AddRange(new Control[] { lblTitulo, _rgCanal, lblForma, _lueForma, _lblAviso, btnAceptar, btnCancelar });
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            // Called once after setup so the lookup's enabled state and the warning match the
            // default channel before the first change.
            ActualizarForma();
        }

        private CanalCreditoProveedor CanalElegido() =>
            _rgCanal.EditValue is CanalCreditoProveedor c ? c : CreditoDevolucionProveedor.CanalSugerido();

        /// <summary>La forma de pago solo se pide cuando el dinero regresa por una.</summary>
        private void ActualizarForma()
        {
            bool porForma = CanalElegido() == CanalCreditoProveedor.FormaPago;
            _lueForma.Enabled = porForma;
            _lblAviso.Text = !porForma
                ? string.Empty
                : FormasPagoFlags.Catalogo().Count == 0
                    ? CreditoDevolucionProveedor.CatalogoFormasIlegible
                    : _formas.Count == 0 ? CreditoDevolucionProveedor.SinFormasQueRecibanDinero : string.Empty;
        }

        private void Aceptar()
        {
            var canal = CanalElegido();
            int? idForma = null;
            if (canal == CanalCreditoProveedor.FormaPago)
            {
                // An empty or non-positive selection counts as no method chosen.
                idForma = _lueForma.EditValue is int id && id > 0 ? id : (int?)null;
                string? motivo;
                if (idForma == null)
                {
                    motivo = CreditoDevolucionProveedor.MotivoDineroNoEntro(MotivoSinAsientoCompra.SinFormaDePago);
                }
                else
                {
                    // Sin conexión el adeudo no se conoce (null) y el reembolso en efectivo no procede.
                    decimal? adeudo = null;
                    try
                    {
                        using var cnn = SqlConnectionFactory.OpenNew();
                        // Uses its own short-lived connection, apart from any caller transaction.
                        adeudo = DevolucionProveedorService.AdeudoDeLaCompra(_idCompra, cnn);
                    }
                    catch (Exception ex) { AppLogger.Debug("[FrmCanalCreditoProveedor] " + ex.Message); }
                    // A non-null result is the reason the choice cannot be used. It depends on
                    // whether the method affects withdrawals and additions, on whether purchases
                    // draw from the cash drawer, and on the debt read above.
                    motivo = CreditoDevolucionProveedor.MotivoNoUsable(canal,
                        FormasPagoFlags.AplicaRetirosIncrementos(idForma.Value),
                        CompraCajaConfig.DescuentaCaja(), adeudo);
                }
                if (motivo != null)
                {
                    XtraMessageBox.Show(this, motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The dialog stays open so the user can pick another channel or method.
                    return;
                }
            }

            // The public properties change only here, after validation has passed; for the other
            // two channels IdFormaPago stays null.
            Canal = canal;
            IdFormaPago = idForma;
            DialogResult = DialogResult.OK;
        }
    }
}
