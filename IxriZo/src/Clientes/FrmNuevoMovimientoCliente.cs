/*
 * Captures one client account movement for the concept passed to the constructor. On Guardar, it
 * exposes the validated values through read-only properties and closes with DialogResult.OK so the
 * caller can record them. ConfigurarUi runs once from the constructor: it hides the rows that
 * don't apply to the concept (payment method, document, warning, receipt check, VAT) and shrinks
 * the form by their heights. The Load handler then fills the document lookup for "Pago" or a
 * rebaja, or the VAT rates for "OtrosCargos". For "Pago", choosing a wallet payment method opens
 * FrmPagoConVale, whose amount locks the amount editor. BtnGuardar_Click validates in a fixed
 * order, and a payment on an invoiced document goes to complement stamping instead and closes with
 * Cancel.
 */
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Cajas;
using IxriZo.CFDI;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;
using IxriZo.Diagnostico;
using IxriZo.Core.Compras;

namespace IxriZo.Clientes
{
    internal sealed class FrmNuevoMovimientoCliente : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Voucher read by the last successful CapturarVale. Null means no voucher is applied, and
        /// in that case _montoVale is zero.
        /// </summary>
        private System.Nullable<IxriZo.Core.Clientes.ValeLeido> _vale;
        /// <summary>
        /// Amount accepted in the voucher dialog. While _vale is set, it equals the locked value in
        /// _spnMonto. QuitarVale resets it to zero.
        /// </summary>
        private decimal _montoVale;
        /// <summary>
        /// Set only while LueFP_Changed clears the payment method itself, so the change event
        /// raised by that clearing neither captures nor drops a voucher again.
        /// </summary>
        private bool _cambiandoForma;
        /// <summary>
        /// Code of a voucher dropped because the document changed. It is offered as the starting
        /// code the next time the voucher dialog opens, and cleared once a new voucher is captured.
        /// </summary>
        private string? _valeRecordado;
        private readonly int _idCliente;
        private readonly DataTable _dtFormasPago;
        /// <summary>
        /// Indexes into tlpCampos.RowStyles as added in InitializeComponent. OcultarRenglon zeroes
        /// these rows, so they must keep matching that order.
        /// </summary>
        private const int RenglonIva = 2, RenglonFormaPago = 4, RenglonDocumento = 5,
                          RenglonAvisoVenta = 6, RenglonComprobante = 9;
        private System.ComponentModel.IContainer? components;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        private DevExpress.XtraEditors.LabelControl lblMonto;
        private DevExpress.XtraEditors.SpinEdit _spnMonto;
        private DevExpress.XtraEditors.LabelControl lblIva;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbIva;
        private DevExpress.XtraEditors.LabelControl lblFecha;
        private DevExpress.XtraEditors.DateEdit _dtFecha;
        private DevExpress.XtraEditors.LabelControl lblFP;
        private DevExpress.XtraEditors.LookUpEdit _lueFP;
        private DevExpress.XtraEditors.LabelControl lblVenta;
        private DevExpress.XtraEditors.LookUpEdit _lueVenta;
        private DevExpress.XtraEditors.LabelControl _lblVentaAviso;
        private DevExpress.XtraEditors.LabelControl lblReferencia;
        private DevExpress.XtraEditors.TextEdit _txtReferencia;
        private DevExpress.XtraEditors.LabelControl lblObs;
        private DevExpress.XtraEditors.MemoEdit _memoObs;
        private DevExpress.XtraEditors.CheckEdit _chkImprimir;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;

        public string Concepto { get; }
        public decimal Monto { get; private set; }
        public DateTime Fecha { get; private set; }
        public string Referencia { get; private set; } = string.Empty;
        public string Observaciones { get; private set; } = string.Empty;
        public int? IdFormaPago { get; private set; }
        public int? IdVenta { get; private set; }
        /// <summary>
        /// Decides whether the print checkbox stays visible and whether ImprimirComprobante can be
        /// true.
        /// </summary>
        public bool EsAbono => MovimientosClientesService.TipoDeConcepto(Concepto) == "Abono";
        /// <summary>
        /// For these concepts the document lookup turns into a required ticket selector, and the
        /// payment method row is hidden.
        /// </summary>
        public bool EsRebaja => RebajaTicketCliente.ExigeTicket(Concepto);
        public decimal? TasaIva { get; private set; }
        public bool ImprimirComprobante { get; private set; }
        /// <summary>
        /// Set by BtnGuardar_Click only when the chosen payment method is a wallet; otherwise it is
        /// set to null there.
        /// </summary>
        public ValeLeido? Vale { get; private set; }

        /// <summary>
        /// Rates offered for "OtrosCargos". Combo item 0 is "Sin IVA", so item i (i ≥ 1) maps to
        /// _tasas[i - 1]; with two rates, SelectedIndex 2 gives _tasas[1].
        /// </summary>
        private readonly System.Collections.Generic.List<decimal> _tasas = new();
        /// <summary>
        /// Pushes the selected document's pending balance into the amount editor under a per-sale
        /// key ("V" plus the id). Olvidar is called when the document is cleared.
        /// </summary>
        private readonly ImportePropuesto _montoPropuesto = new();
        /// <summary>
        /// decimal.MaxValue is the sentinel for "no document with a known pending balance". Any
        /// other value caps the amount in CapturarVale and in the Guardar check.
        /// </summary>
        private decimal _pendienteVenta = decimal.MaxValue;

        /// <summary>
        /// The fields are assigned before InitializeComponent and ConfigurarUi because ConfigurarUi
        /// reads Concepto and binds _dtFormasPago when the concept is "Pago".
        /// </summary>
        public FrmNuevoMovimientoCliente(string concepto, int idCliente, DataTable dtFormasPago)
        {
            Concepto = concepto;
            _idCliente = idCliente;
            _dtFormasPago = dtFormasPago;
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>Constructor que sale ya con el monto, la referencia y la observación capturados.</summary>
        public FrmNuevoMovimientoCliente(string concepto, int idCliente, decimal monto,
                                         string referencia, string observaciones)
            : this(concepto, idCliente, new DataTable())
        {
            // Only a positive amount is preloaded. Zero or a negative amount leaves the designer's
            // 0, which Guardar rejects.
            if (monto > 0m) _spnMonto.EditValue = monto;
            // A null reference or null observations become empty text.
            _txtReferencia.Text = referencia ?? string.Empty;
            _memoObs.Text = observaciones ?? string.Empty;
        }

        private void ConfigurarUi()
        {
            // Known concepts get a readable title; any other concept is shown as it came.
            var titulo = Concepto switch
            {
                "Pago" => "Registrar Pago",
                "Bonificacion" => "Bonificación",
                "SaldoInicial" => "Saldo Inicial",
                "OtrosCargos" => "Otros Cargos",
                "OtrosAbonos" => "Otros Abonos",
                "Descuento" => "Descuento Post-Venta",
                _ => Concepto,
            };
            // The nature drives the label colour: green for "Abono", dark red for anything else.
            var tipo = MovimientosClientesService.TipoDeConcepto(Concepto);

            Text = titulo;
            // Sum of the heights of retired rows, so the form shrinks once at the end. Example:
            // for a concept that is not "Pago", not a rebaja, not an abono and not "OtrosCargos",
            // rows 4, 5, 6, 9 and 2 retire 30 + 28 + 22 + 26 + 30 = 136, and the height goes from
            // 390 to 254.
            int altoRetirado = 0;
            lblTipo.Text = $"Tipo:  {titulo}  ·  Naturaleza: {tipo}";
            lblTipo.Appearance.Font = new System.Drawing.Font("Tahoma", 9.5f, System.Drawing.FontStyle.Bold);
            lblTipo.Appearance.ForeColor = tipo == "Abono"
                ? System.Drawing.Color.FromArgb(0, 130, 0)
                : System.Drawing.Color.DarkRed;

            // The date editor starts at the system clock; Guardar falls back to the clock again if
            // it is left empty.
            _dtFecha.EditValue = HorarioSistema.Ahora();

            // Only "Pago" uses a payment method. The lookup starts empty so the cashier must
            // choose one, and the change handler is attached only here, so no other concept ever
            // tries a voucher capture.
            if (Concepto == "Pago")
            {
                // The table given to the constructor must have IdFormaPago and Nombre columns, as
                // set as value and display members in the designer.
                _lueFP.Properties.DataSource = _dtFormasPago;
                _lueFP.EditValue = null;
                _lblVentaAviso.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5f, System.Drawing.FontStyle.Italic);
                _lueFP.EditValueChanged += LueFP_Changed;
            }
            else if (EsRebaja)
            {
                // Rebaja: aquí no hay dinero ni forma de pago, y la "venta" es el ticket al que se le
                // baja el saldo. Esta rama va antes que la de los demás conceptos, que retiran el documento.
                altoRetirado += OcultarRenglon(RenglonFormaPago, lblFP, _lueFP);
                // The rebaja keeps the document row but relabels it; the warning row also stays,
                // for the invoiced-ticket notice.
                lblVenta.Text = "Ticket:";
                _lueVenta.Properties.NullText = "-- Elija el ticket --";
            }
            else
            {
                // Every other concept hides the payment method, the document and the warning row.
                altoRetirado += OcultarRenglon(RenglonFormaPago, lblFP, _lueFP);
                altoRetirado += OcultarRenglon(RenglonDocumento, lblVenta, _lueVenta);
                altoRetirado += OcultarRenglon(RenglonAvisoVenta, _lblVentaAviso);
            }

            if (EsAbono)
            {
                // The wording depends on whether the concept moves money, as reported by
                // LeyendaReciboMovimiento.HuboDinero.
                _chkImprimir.Text = LeyendaReciboMovimiento.HuboDinero(Concepto)
                    ? "Imprimir comprobante de pago"
                    : "Imprimir comprobante del ajuste (no acredita un pago)";
                // La impresión es opcional; un pago real sale marcado para imprimirse
                // y un ajuste no.
                _chkImprimir.Checked = Concepto == "Pago";
            }
            else altoRetirado += OcultarRenglon(RenglonComprobante, _chkImprimir);

            // The VAT row stays only for "OtrosCargos". For that concept, CargarTasasIva may still
            // remove it on Load when no rates are available.
            if (Concepto != "OtrosCargos") altoRetirado += OcultarRenglon(RenglonIva, lblIva, _cmbIva);

            _btnGuardar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);

            // Los renglones ocultos sobraban. Se le devuelve su alto al formato para que no
            // quede aire al pie.
            ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height - altoRetirado);
        }

        /// <summary>Retira un renglón que no aplica al movimiento: escondido y con alto cero, para que
        /// no deje aire donde había un control que nunca iba a estar.</summary>
        private int OcultarRenglon(int renglon, params Control[] controles)
        {
            // Hides the controls, reads the row's absolute height before zeroing it, and returns
            // that height for the caller to subtract from ClientSize. A second call on the same
            // row would return 0.
            foreach (var c in controles) c.Visible = false;
            var estilo = tlpCampos.RowStyles[renglon];
            int alto = (int)estilo.Height;
            estilo.Height = 0f;
            return alto;
        }

        /// <summary>
        /// "Pago" loads pending documents and a rebaja loads the client's tickets; both return
        /// early. "OtrosCargos" loads the VAT rates, and any other concept loads nothing.
        /// </summary>
        private void FrmNuevoMovimientoCliente_Load(object sender, EventArgs e)
        {
            if (Concepto == "Pago")
            {
                // LueVenta_Changed reads this table's IdVenta and Pendiente columns to cap and
                // propose the amount.
                _lueVenta.Properties.DataSource = MovimientosClientesService.ObtenerVentasPendientesCliente(_idCliente);
                return;
            }
            // La rebaja busca sus tickets aparte — no son documentos de cobro pendientes, son
            // ventas del cliente.
            if (EsRebaja)
            {
                // The ticket list is not searched for a pending balance, because LueVenta_Changed
                // returns on a rebaja before that step.
                _lueVenta.Properties.DataSource = RebajaClienteService.TicketsDelCliente(_idCliente);
                return;
            }
            if (Concepto == "OtrosCargos") CargarTasasIva();
        }

        /// <summary>
        /// Fills _tasas and the combo. Any failure falls back to a charge without VAT instead of
        /// aborting the dialog.
        /// </summary>
        private void CargarTasasIva()
        {
            try
            {
                // Cleared first so a repeated call does not duplicate rates.
                _tasas.Clear();
                _tasas.AddRange(CargosIvaService.TasasOfrecidas());
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[FrmNuevoMovimientoCliente] tasas de IVA: {ex.Message}");
                XtraMessageBox.Show(this,
                    "No se pudieron leer las tasas de IVA del catálogo: este cargo se registra sin IVA."
                        + $"\n\n{ex.Message}",
                    "Otros cargos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Emptied again so rates added before the failure are not offered, which removes
                // the row below.
                _tasas.Clear();
            }

            // No hay a qué tasa mandarlo: se quita el renglón en vez de dejar un combo que no puede
            // abrir ninguna lista.
            if (_tasas.Count == 0)
            {
                // ConfigurarUi kept this row for "OtrosCargos", so it is removed here and the
                // already-sized form shrinks by its height.
                int altoRetirado = OcultarRenglon(RenglonIva, lblIva, _cmbIva);
                ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height - altoRetirado);
                return;
            }

            _cmbIva.Properties.Items.Clear();
            // Index 0 stands for no VAT, which BtnGuardar_Click turns into a null TasaIva.
            _cmbIva.Properties.Items.Add("Sin IVA");
            foreach (var tasa in _tasas) _cmbIva.Properties.Items.Add(CargosIvaService.Rotulo(tasa));
            _cmbIva.SelectedIndex = 0;
        }

        /// <summary>
        /// Closes without filling any result property, so the caller records nothing.
        /// </summary>
        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// True only for "Pago" with a positive integer payment method id whose FormasPagoFlags
        /// entry has EsMonedero. An id without flags counts as not a voucher.
        /// </summary>
        private bool FormaEsVale()
        {
            if (Concepto != "Pago" || _lueFP.EditValue == null || _lueFP.EditValue is DBNull) return false;
            return int.TryParse(_lueFP.EditValue.ToString(), out int id)
                   && id > 0 && (FormasPagoFlags.De(id)?.EsMonedero ?? false);
        }

        /// <summary>
        /// Picking a wallet method opens the voucher capture at once. Picking any other method
        /// releases a captured voucher and unlocks the amount.
        /// </summary>
        private void LueFP_Changed(object? sender, EventArgs e)
        {
            if (_cambiandoForma) return;
            if (FormaEsVale())
            {
                if (!CapturarVale())
                {
                    // Sin vale no hay pago por vale: se vuelve a una forma válida.
                    _cambiandoForma = true;
                    // The finally block resets the guard even if the assignment throws, so later
                    // changes are handled again.
                    try { _lueFP.EditValue = null; } finally { _cambiandoForma = false; }
                }
            }
            else QuitarVale();
        }

        /// <summary>
        /// Returns true only when the voucher dialog ends in OK with a voucher. A failed balance
        /// read returns false without touching the current voucher, while a cancelled dialog also
        /// drops it.
        /// </summary>
        private bool CapturarVale()
        {
            decimal saldo;
            // The client's balance is the cap when no document is chosen, so without it the
            // capture cannot start.
            try { saldo = MovimientosClientesService.LoQueDebe(_idCliente); }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmNuevoMovimientoCliente.CapturarVale",
                    "No se pudo leer lo que debe el cliente, así que no se puede pagar con vale. "
                        + "Vuelva a intentarlo o use otra forma de pago.", ex);
                return false;
            }

            // Si no hay documento elegido, el tope es lo que debe el cliente. Si ya hay documento con
            // saldo pendiente, el tope baja al pendiente.
            bool hayPendiente = _pendienteVenta < decimal.MaxValue;
            // Example: the client owes 500 and the chosen document has 300 pending, so the cap is
            // 300; with no document the cap is 500.
            decimal tope = hayPendiente ? Math.Min(saldo, _pendienteVenta) : saldo;
            string leyenda = hayPendiente ? "Pendiente del ticket:" : "Lo que debe el cliente:";

            // Se propone el monto ya capturado, si pasa del mínimo.
            decimal montoCapturado = Convert.ToDecimal(_spnMonto.EditValue ?? 0m);
            // Only an amount above MinValue (0.01) is suggested, so the designer's starting 0 is
            // not passed on.
            decimal? montoSugerido = montoCapturado > _spnMonto.Properties.MinValue ? montoCapturado : null;
            // The starting code is the current voucher's code, or else the one remembered after a
            // document change.
            using var f = new FrmPagoConVale(_idCliente, tope, leyenda,
                                             _vale?.Codigo ?? _valeRecordado, montoSugerido);
            // Cancelling, or returning without a voucher, drops any voucher captured earlier,
            // since the wallet method stays selected without one.
            if (f.ShowDialog(this) != DialogResult.OK || f.Vale == null)
            {
                QuitarVale();
                return false;
            }

            // Si la referencia era el código del vale anterior, se limpia en vez de arrastrarlo.
            string? valeAnterior = _vale != null ? "Vale " + _vale.Value.Codigo : null;
            if (valeAnterior != null && string.Equals(_txtReferencia.Text.Trim(), valeAnterior,
                                                      StringComparison.OrdinalIgnoreCase))
                _txtReferencia.Text = string.Empty;

            // The new voucher replaces the old one, and the remembered code is no longer needed.
            _vale = f.Vale;
            _montoVale = f.Monto;
            _valeRecordado = null;
            // Lo que baja el saldo es el monto capturado en la pantalla de vale, no el monto libre
            // de antes. Se muestra y se bloquea para que lo que se guarde sea exactamente eso.
            _spnMonto.EditValue = _montoVale;
            // Locked so the saved amount can only change through another capture.
            _spnMonto.Properties.ReadOnly = true;
            // The reference is filled with "Vale <code>" only when empty, the same text QuitarVale
            // later recognises and removes.
            if (string.IsNullOrWhiteSpace(_txtReferencia.Text))
                _txtReferencia.Text = "Vale " + f.Vale.Value.Codigo;
            return true;
        }

        private void QuitarVale()
        {
            if (_vale != null)
            {
                if (string.Equals(_txtReferencia.Text.Trim(), "Vale " + _vale.Value.Codigo,
                                  StringComparison.OrdinalIgnoreCase))
                    _txtReferencia.Text = string.Empty;
            }

            _vale = null;
            _montoVale = 0m;
            _spnMonto.Properties.ReadOnly = false;
        }

        /// <summary>
        /// Recomputes the pending cap and the warning from scratch on every change of the document
        /// lookup.
        /// </summary>
        private void LueVenta_Changed(object? sender, EventArgs e)
        {
            _pendienteVenta = decimal.MaxValue;
            _lblVentaAviso.Visible = false;

            // El vale ya capturado responde al documento con el que se pagó: si cambia, se captura de nuevo.
            if (_vale != null)
            {
                // The code is kept so the next capture proposes it. With _vale now null, Guardar
                // forces that capture for a wallet payment.
                string codigo = _vale.Value.Codigo;
                QuitarVale();
                _valeRecordado = codigo;
            }

            // Clearing the document forgets the proposed amount and leaves no cap.
            if (_lueVenta.EditValue == null || _lueVenta.EditValue is DBNull) { _montoPropuesto.Olvidar(); return; }
            // A non-numeric or non-positive id leaves no cap and no warning.
            if (!int.TryParse(_lueVenta.EditValue.ToString(), out int idVenta) || idVenta <= 0) return;

            // The rebaja branch returns before the pending lookup, so a rebaja is never capped
            // from here.
            if (EsRebaja)
            {
                // En una rebaja la advertencia es la de la factura del ticket, no la del timbrado del
                // complemento de pago de más abajo.
                var facturado = VentaFacturadaService.Evaluar(idVenta);
                if (facturado.Facturado)
                {
                    _lblVentaAviso.Text = "⚠ Ticket facturado: el descuento se hace con una nota de crédito sobre su factura.";
                    _lblVentaAviso.Visible = true;
                }
                return;
            }

            // Pendiente del documento: el tope del monto y la propuesta al elegirlo.
            if (_lueVenta.Properties.DataSource is DataTable dtSel)
            {
                // Takes the first matching row. A null Pendiente leaves MaxValue, which means no
                // cap.
                DataRow[] filas = dtSel.Select($"IdVenta = {idVenta}");
                if (filas.Length != 0 && filas[0]["Pendiente"] != DBNull.Value)
                    _pendienteVenta = Convert.ToDecimal(filas[0]["Pendiente"]);
            }
            if (_pendienteVenta != decimal.MaxValue)
                _montoPropuesto.Proponer(_spnMonto, $"V{idVenta}", _pendienteVenta);

            // Only a notice; the redirection to stamping happens in BtnGuardar_Click.
            if (MovimientosClientesService.VentaEsFactura(idVenta))
            {
                _lblVentaAviso.Text = "⚠ Documento CFDI — al guardar se abrirá el timbrado del complemento de pago.";
                _lblVentaAviso.Visible = true;
            }
        }

        /// <summary>
        /// The button is disabled first and re-enabled on every early return, so a second click
        /// cannot submit while a message or dialog is open. The checks run in this order: amount,
        /// cap, payment method, voucher, date, ticket, invoice redirect. Only then are the results
        /// assigned.
        /// </summary>
        private void BtnGuardar_Click(object sender, EventArgs _)
        {
            _btnGuardar.Enabled = false;
            decimal monto = Convert.ToDecimal(_spnMonto.EditValue ?? 0m);

            if (monto <= 0m)
            {
                XtraMessageBox.Show("Ingrese un monto mayor a cero.", "Validación",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnMonto.Focus();
                _btnGuardar.Enabled = true;
                return;
            }

            // Example: with 300 pending, an amount of 350 is rejected and the cashier stays on the
            // amount.
            if (Concepto == "Pago" && _pendienteVenta < decimal.MaxValue && monto > _pendienteVenta)
            {
                XtraMessageBox.Show(
                    $"El monto ingresado ({monto:N2}) excede el saldo pendiente del documento ({_pendienteVenta:N2}).\n\n" +
                    "Corrija el monto antes de continuar.",
                    "Monto excedido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnMonto.Focus();
                _btnGuardar.Enabled = true;
                return;
            }

            if (Concepto == "Pago" && (_lueFP.EditValue == null || _lueFP.EditValue is DBNull))
            {
                XtraMessageBox.Show(this,
                    "Elija con qué forma pagó el cliente: el dinero entra al corte por esa forma.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lueFP.Focus();
                _btnGuardar.Enabled = true;
                return;
            }

            // Un vale no se puede aplicar a un documento facturado, porque su pago se registra con
            // el complemento de pago. Se avisa antes de pedir el código, y después de las validaciones de
            // monto y forma de pago.
            if (FormaEsVale())
            {
                // The same invoice check as in LueVenta_Changed, repeated here so a wallet payment
                // never reaches complement stamping.
                if (_lueVenta.EditValue != null && _lueVenta.EditValue is not DBNull
                    && int.TryParse(_lueVenta.EditValue.ToString(), out int idValeBloqueado) && idValeBloqueado > 0
                    && MovimientosClientesService.VentaEsFactura(idValeBloqueado))
                {
                    XtraMessageBox.Show(this,
                        "Ese ticket tiene factura: su pago se registra con el complemento de pago, y el "
                            + "complemento no descuenta el saldo de un vale.\n\n"
                            + "Cobre esta factura con otra forma de pago, o aplique el vale a otro documento "
                            + "del cliente que no esté facturado.",
                        "Pago con vale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _btnGuardar.Enabled = true;
                    return;
                }

                // Captures again when no voucher is held, for example after a document change, or
                // when the amount no longer equals the voucher's.
                if (_vale == null || monto != _montoVale)
                {
                    if (!CapturarVale())
                    {
                        _btnGuardar.Enabled = true;
                        return;
                    }
                }

                // El verdadero monto del vale: gastarlo por una cantidad no leída en esta pantalla no se puede.
                monto = _montoVale;
                // Vale is set before the later checks, so it may already hold a value if a later
                // step keeps the dialog open.
                Vale = _vale;
            }
            else Vale = null;

            // One clock read serves both as the fallback date and as the reference passed to
            // Resolver.
            var epocaMov = HorarioSistema.Ahora();
            // An empty date editor falls back to now.
            DateTime fechaMov = _dtFecha.EditValue is DateTime d0 ? d0 : epocaMov;
            // Resolver decides validity and supplies Motivo for the message. Fecha is later taken
            // from its result, not from the editor.
            var resolFecha = FechaMovimientoProveedor.Resolver(fechaMov, epocaMov);
            if (!resolFecha.Valida)
            {
                XtraMessageBox.Show(this, resolFecha.Motivo, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _dtFecha.Focus();
                _btnGuardar.Enabled = true;
                return;
            }

            // Rebaja: el ticket es lo que da la base del IVA — sin él no hay de dónde descontar.
            if (EsRebaja)
            {
                // A rebaja cannot be saved without a positive ticket id.
                if (_lueVenta.EditValue == null || _lueVenta.EditValue is DBNull
                    || !int.TryParse(_lueVenta.EditValue.ToString(), out int idTicket) || idTicket <= 0)
                {
                    XtraMessageBox.Show(this,
                        "Elija el ticket al que se le aplica: de sus tasas sale el IVA que se deja de cobrar, "
                            + "y sin él la contabilidad no lo puede asentar.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lueVenta.Focus();
                    _btnGuardar.Enabled = true;
                    return;
                }
                IdVenta = idTicket;
            }

            // El pago con vale se registra con el mismo monto que se capturó en la pantalla de vale
            // (mostrado y bloqueado desde entonces), no con un monto libre que se hubiera cambiado:
            // gastar el vale por una cantidad distinta exige volver y capturarlo de nuevo.

            if (Concepto == "Pago" && _lueVenta.EditValue != null && _lueVenta.EditValue is not DBNull &&
                int.TryParse(_lueVenta.EditValue.ToString(), out int idVentaSel) && idVentaSel > 0)
            {
                // An invoiced document is not returned as a movement; its payment is handed to the
                // complement flow.
                if (MovimientosClientesService.VentaEsFactura(idVentaSel))
                {
                    // Facturada: el pago no se registra aquí sino con el timbrado del complemento
                    // de pago. Si se timbra, el formulario se cierra sin devolver un movimiento; si no,
                    // se queda abierto para volver a intentarlo.
                    int idFpComp = _lueFP.EditValue != null && _lueFP.EditValue is not DBNull &&
                                   int.TryParse(_lueFP.EditValue.ToString(), out int fp) ? fp : 0;
                    // The payment method id is 0 when none is chosen. A true result closes with
                    // Cancel so the caller records nothing here; false keeps the dialog open for
                    // another try.
                    if (ComplementoPagoUi.OfrecerTimbrarComplemento(this, idVentaSel, monto, idFpComp))
                    {
                        DialogResult = DialogResult.Cancel;
                        Close();
                        return;
                    }
                    _btnGuardar.Enabled = true;
                    return;
                }
                // A "Pago" without a document leaves IdVenta null.
                IdVenta = idVentaSel;
            }

            // Monto through IdFormaPago are assigned only on this final path, after every check
            // has passed.
            Monto   = monto;
            Fecha   = resolFecha.Fecha;
            Referencia    = _txtReferencia.Text.Trim();
            Observaciones = _memoObs.Text.Trim();
            // The bounds check keeps the combo index inside _tasas; index 0 and any other concept
            // give null.
            TasaIva   = Concepto == "OtrosCargos" && _cmbIva.SelectedIndex > 0 && _cmbIva.SelectedIndex <= _tasas.Count
                        ? _tasas[_cmbIva.SelectedIndex - 1]
                        : null;
            // Only an abono can request a printed receipt, whatever the hidden checkbox holds.
            ImprimirComprobante = EsAbono && _chkImprimir.Checked;

            // Set only for "Pago", the only concept with a payment method row.
            if (Concepto == "Pago" && _lueFP.EditValue != null && _lueFP.EditValue is not DBNull)
                IdFormaPago = Convert.ToInt32(_lueFP.EditValue);

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Releases the designer's components container before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rows are added in the order the Renglon constants assume, 0 to 10, with the last row
        /// absorbing the remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            lblMonto = new DevExpress.XtraEditors.LabelControl();
            _spnMonto = new DevExpress.XtraEditors.SpinEdit();
            lblIva = new DevExpress.XtraEditors.LabelControl();
            _cmbIva = new DevExpress.XtraEditors.ComboBoxEdit();
            lblFecha = new DevExpress.XtraEditors.LabelControl();
            _dtFecha = new DevExpress.XtraEditors.DateEdit();
            lblFP = new DevExpress.XtraEditors.LabelControl();
            _lueFP = new DevExpress.XtraEditors.LookUpEdit();
            lblVenta = new DevExpress.XtraEditors.LabelControl();
            _lueVenta = new DevExpress.XtraEditors.LookUpEdit();
            _lblVentaAviso = new DevExpress.XtraEditors.LabelControl();
            lblReferencia = new DevExpress.XtraEditors.LabelControl();
            _txtReferencia = new DevExpress.XtraEditors.TextEdit();
            lblObs = new DevExpress.XtraEditors.LabelControl();
            _memoObs = new DevExpress.XtraEditors.MemoEdit();
            _chkImprimir = new DevExpress.XtraEditors.CheckEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            tlpCampos.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpCampos
            //
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblTipo, 0, 0);
            tlpCampos.Controls.Add(lblMonto, 0, 1);
            tlpCampos.Controls.Add(_spnMonto, 1, 1);
            tlpCampos.Controls.Add(lblIva, 0, 2);
            tlpCampos.Controls.Add(_cmbIva, 1, 2);
            tlpCampos.Controls.Add(lblFecha, 0, 3);
            tlpCampos.Controls.Add(_dtFecha, 1, 3);
            tlpCampos.Controls.Add(lblFP, 0, 4);
            tlpCampos.Controls.Add(_lueFP, 1, 4);
            tlpCampos.Controls.Add(lblVenta, 0, 5);
            tlpCampos.Controls.Add(_lueVenta, 1, 5);
            tlpCampos.Controls.Add(_lblVentaAviso, 1, 6);
            tlpCampos.Controls.Add(lblReferencia, 0, 7);
            tlpCampos.Controls.Add(_txtReferencia, 1, 7);
            tlpCampos.Controls.Add(lblObs, 0, 8);
            tlpCampos.Controls.Add(_memoObs, 1, 8);
            tlpCampos.Controls.Add(_chkImprimir, 1, 9);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(14, 14, 20, 0);
            tlpCampos.RowCount = 11;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCampos.Size = new System.Drawing.Size(460, 336);
            tlpCampos.TabIndex = 0;
            //
            // lblTipo
            //
            tlpCampos.SetColumnSpan(lblTipo, 2);
            lblTipo.Location = new System.Drawing.Point(14, 14);
            lblTipo.Margin = new Padding(0);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;
            //
            // lblMonto
            //
            lblMonto.Location = new System.Drawing.Point(14, 47);
            lblMonto.Margin = new Padding(0, 3, 0, 0);
            lblMonto.Name = "lblMonto";
            lblMonto.TabIndex = 1;
            lblMonto.Text = "Monto ($):";
            //
            // _spnMonto
            //
            _spnMonto.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _spnMonto.EditValue = 0m;
            _spnMonto.Location = new System.Drawing.Point(160, 44);
            _spnMonto.Margin = new Padding(0);
            _spnMonto.Name = "_spnMonto";
            _spnMonto.Properties.DisplayFormat.FormatString = "N2";
            _spnMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnMonto.Properties.Mask.EditMask = "f2";
            _spnMonto.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            _spnMonto.Properties.MaxValue = 999999999m;
            _spnMonto.Properties.MinValue = 0.01m;
            _spnMonto.Size = new System.Drawing.Size(280, 22);
            _spnMonto.TabIndex = 2;
            //
            // lblIva
            //
            lblIva.Location = new System.Drawing.Point(14, 77);
            lblIva.Margin = new Padding(0, 3, 0, 0);
            lblIva.Name = "lblIva";
            lblIva.TabIndex = 15;
            lblIva.Text = "IVA incluido:";
            //
            // _cmbIva
            //
            _cmbIva.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _cmbIva.Location = new System.Drawing.Point(160, 74);
            _cmbIva.Margin = new Padding(0);
            _cmbIva.Name = "_cmbIva";
            _cmbIva.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbIva.Size = new System.Drawing.Size(280, 22);
            _cmbIva.TabIndex = 16;
            //
            // lblFecha
            //
            lblFecha.Location = new System.Drawing.Point(14, 77);
            lblFecha.Margin = new Padding(0, 3, 0, 0);
            lblFecha.Name = "lblFecha";
            lblFecha.TabIndex = 3;
            lblFecha.Text = "Fecha:";
            //
            // _dtFecha
            //
            _dtFecha.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _dtFecha.Location = new System.Drawing.Point(160, 74);
            _dtFecha.Margin = new Padding(0);
            _dtFecha.Name = "_dtFecha";
            _dtFecha.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dtFecha.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            _dtFecha.Size = new System.Drawing.Size(280, 22);
            _dtFecha.TabIndex = 4;
            //
            // lblFP
            //
            lblFP.Location = new System.Drawing.Point(14, 107);
            lblFP.Margin = new Padding(0, 3, 0, 0);
            lblFP.Name = "lblFP";
            lblFP.TabIndex = 5;
            lblFP.Text = "Forma de Pago:";
            //
            // _lueFP
            //
            _lueFP.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lueFP.Location = new System.Drawing.Point(160, 104);
            _lueFP.Margin = new Padding(0);
            _lueFP.Name = "_lueFP";
            _lueFP.Properties.DisplayMember = "Nombre";
            _lueFP.Properties.NullText = "-- Seleccionar --";
            _lueFP.Properties.ShowHeader = false;
            _lueFP.Properties.ValueMember = "IdFormaPago";
            _lueFP.Size = new System.Drawing.Size(280, 22);
            _lueFP.TabIndex = 6;
            //
            // lblVenta
            //
            lblVenta.Location = new System.Drawing.Point(14, 137);
            lblVenta.Margin = new Padding(0, 3, 0, 0);
            lblVenta.Name = "lblVenta";
            lblVenta.TabIndex = 7;
            lblVenta.Text = "Documento (opt.):";
            //
            // _lueVenta
            //
            _lueVenta.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lueVenta.Location = new System.Drawing.Point(160, 134);
            _lueVenta.Margin = new Padding(0);
            _lueVenta.Name = "_lueVenta";
            _lueVenta.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Folio", "Folio", 80),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Fecha", "Fecha", 90),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Pendiente", "Pendiente", 80)
            });
            _lueVenta.Properties.DisplayMember = "Folio";
            _lueVenta.Properties.NullText = "-- Sin especificar --";
            _lueVenta.Properties.ValueMember = "IdVenta";
            _lueVenta.Size = new System.Drawing.Size(280, 22);
            _lueVenta.TabIndex = 8;
            _lueVenta.EditValueChanged += LueVenta_Changed;
            //
            // _lblVentaAviso
            //
            _lblVentaAviso.Appearance.ForeColor = System.Drawing.Color.DarkRed;
            _lblVentaAviso.Appearance.Options.UseForeColor = true;
            _lblVentaAviso.Location = new System.Drawing.Point(160, 162);
            _lblVentaAviso.Margin = new Padding(0);
            _lblVentaAviso.Name = "_lblVentaAviso";
            _lblVentaAviso.Size = new System.Drawing.Size(280, 18);
            _lblVentaAviso.TabIndex = 9;
            _lblVentaAviso.Visible = false;
            //
            // lblReferencia
            //
            lblReferencia.Location = new System.Drawing.Point(14, 187);
            lblReferencia.Margin = new Padding(0, 3, 0, 0);
            lblReferencia.Name = "lblReferencia";
            lblReferencia.TabIndex = 10;
            lblReferencia.Text = "Referencia:";
            //
            // _txtReferencia
            //
            _txtReferencia.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtReferencia.Location = new System.Drawing.Point(160, 184);
            _txtReferencia.Margin = new Padding(0);
            _txtReferencia.Name = "_txtReferencia";
            _txtReferencia.Size = new System.Drawing.Size(280, 22);
            _txtReferencia.TabIndex = 11;
            //
            // lblObs
            //
            lblObs.Location = new System.Drawing.Point(14, 217);
            lblObs.Margin = new Padding(0, 3, 0, 0);
            lblObs.Name = "lblObs";
            lblObs.TabIndex = 12;
            lblObs.Text = "Observaciones:";
            //
            // _memoObs
            //
            _memoObs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _memoObs.Location = new System.Drawing.Point(160, 214);
            _memoObs.Margin = new Padding(0);
            _memoObs.Name = "_memoObs";
            _memoObs.Size = new System.Drawing.Size(280, 56);
            _memoObs.TabIndex = 13;
            //
            // _chkImprimir
            //
            _chkImprimir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _chkImprimir.Location = new System.Drawing.Point(160, 280);
            _chkImprimir.Margin = new Padding(0);
            _chkImprimir.Name = "_chkImprimir";
            _chkImprimir.Size = new System.Drawing.Size(280, 20);
            _chkImprimir.TabIndex = 14;
            //
            // flpBotones
            //
            flpBotones.Controls.Add(_btnCancelar);
            flpBotones.Controls.Add(_btnGuardar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(0, 336);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(0, 8, 25, 0);
            flpBotones.Size = new System.Drawing.Size(460, 54);
            flpBotones.TabIndex = 1;
            flpBotones.WrapContents = false;
            //
            // _btnCancelar
            //
            _btnCancelar.Location = new System.Drawing.Point(330, 8);
            _btnCancelar.Margin = new Padding(5, 0, 5, 0);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(100, 30);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            _btnCancelar.Click += BtnCancelar_Click;
            //
            // _btnGuardar
            //
            _btnGuardar.Appearance.ForeColor = System.Drawing.Color.White;
            _btnGuardar.Appearance.Options.UseBackColor = true;
            _btnGuardar.Appearance.Options.UseForeColor = true;
            _btnGuardar.Location = new System.Drawing.Point(220, 8);
            _btnGuardar.Margin = new Padding(5, 0, 5, 0);
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(100, 30);
            _btnGuardar.TabIndex = 0;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += BtnGuardar_Click;
            //
            // FrmNuevoMovimientoCliente
            //
            AcceptButton = _btnGuardar;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(460, 390);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmNuevoMovimientoCliente";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Movimiento de cliente";
            Load += FrmNuevoMovimientoCliente_Load;
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
