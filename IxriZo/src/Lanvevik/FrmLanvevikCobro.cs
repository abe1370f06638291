/*
 * Collects a member number and a 4-digit PIN, queries the balance through LanvevikService, and
 * shows the available amount with a suggested amount to pay with balance. ConsultarAsync validates
 * the input and calls the service. PintarSaldo then stores the balance, the cap and the spin
 * limits, and SincronizarAceptar decides whether accepting is allowed. AceptarAsync either returns
 * the capture to the caller (OK) or runs CobrarAsync. CobrarAsync writes an intent row, charges,
 * and marks the row applied, denied or uncertain (Abort). The shared _ocupado flag blocks
 * re-entry, cancel and closing while a query or charge is awaiting.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using IxriZo;
using IxriZo.Core.Lanvevik;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TemaTouch = IxriZo.Ventas.TemaTouch;

namespace IxriZo.Lanvevik
{
    /// <summary>
    /// Captura del socio y del PIN de 4 dígitos y consulta del saldo.
    ///
    /// Con cobrarAlAceptar en false, Aceptar solo devuelve la captura normalizada
    /// (<see cref="Socio"/>, <see cref="CardNumber"/>, <see cref="MontoAceptado"/>) y el cobro
    /// lo hace quien abrió el formulario. Con cobrarAlAceptar en true, Aceptar cobra aquí.
    /// </summary>
    public sealed class FrmLanvevikCobro : DevExpress.XtraEditors.XtraForm, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Rounded once in the constructor with the same rule that MontoEnPantalla applies, so the
        /// amounts compared against it are on equal terms.
        /// </summary>
        private readonly decimal _importeSolicitado;
        private readonly string _folio;
        private readonly bool _cobrarAlAceptar;
        /// <summary>
        /// Optional injected service; the Servicio property creates one on first use when this is
        /// null.
        /// </summary>
        private LanvevikService _servicioDado;

        /// <summary>
        /// Non-null only after a successful balance query. Accepting is gated on it, and
        /// LimpiarSaldo resets it on any failed query.
        /// </summary>
        private LanvevikSaldo _saldo;
        /// <summary>
        /// Cap taken from Repartir in PintarSaldo. Both SincronizarAceptar and AceptarAsync reject
        /// any amount above it.
        /// </summary>
        private decimal _disponible;
        /// <summary>
        /// Set only through Ocupado. While true it blocks queries, accepting, Cancel, Escape, Enter
        /// and user closing.
        /// </summary>
        private bool _ocupado;

        /// <summary>Si el cajero aceptó pagar con saldo.</summary>
        public bool Aceptado { get; private set; }

        /// <summary>Si el cobro se confirmó contra la plataforma.</summary>
        public bool Cobrado { get; private set; }

        /// <summary>
        /// El monto que el cajero acepta usar con saldo. Puede ser menor que el importe pedido:
        /// si el saldo no alcanza, la venta usa con saldo lo que alcance y registra el resto con
        /// otra forma de pago.
        /// </summary>
        public decimal MontoAceptado { get; private set; }

        /// <summary>Saldo disponible más reciente, para el mensaje al rebasar el actual.</summary>
        public decimal DisponibleConsultado => _disponible;

        /// <summary>
        /// Id returned by RegistrarIntento. It stays 0 unless this form performs the charge itself.
        /// </summary>
        public int IdTransaccionLocal { get; private set; }

        /// <summary>
        /// True when the charge came back ambiguous or threw after the intent was recorded. The
        /// dialog then closes with DialogResult.Abort.
        /// </summary>
        public bool QuedoIncierto { get; private set; }

        /// <summary>
        /// Filled only on a successful charge performed here.
        /// </summary>
        public string ChargeId { get; private set; } = "";

        /// <summary>
        /// Copied from the queried balance in AceptarAsync, not from the text box, so it reflects
        /// the platform's value.
        /// </summary>
        public string Socio { get; private set; } = "";

        public string CardNumber { get; private set; } = "";

        /// <summary>Mientras el formulario está visible, hay un cobro en curso.</summary>
        string IxriZo.Actualizacion.IDocumentoEnCurso.DocumentoEnCurso => Visible ? "el cobro con Lanvevik" : null;

        /// <param name="importe">Importe a cubrir con saldo.</param>
        /// <param name="folio">Folio del ticket; queda en la referencia.</param>
        /// <param name="servicio">Servicio a usar; si es null se crea uno.</param>
        /// <param name="cobrarAlAceptar">
        /// false: este formulario solo define el monto con saldo y el que lo abre cobra al
        /// guardar. Así, si el ticket se cancela, el saldo no se descuenta.
        /// </param>
        public FrmLanvevikCobro(decimal importe, string folio, LanvevikService servicio = null, bool cobrarAlAceptar = true)
        {
            // Controls must exist before ConfigurarUi touches them. ConfigurarUi overwrites the
            // designer's title and button text.
            InitializeComponent();
            _importeSolicitado = LanvevikSaldoCalculo.Redondear(importe);
            _folio = folio ?? "";
            _cobrarAlAceptar = cobrarAlAceptar;
            _servicioDado = servicio;
            ConfigurarUi();
        }

        /// <summary>
        /// Lazily creates the service. On a normal open, the first access comes from PintarAmbiente
        /// during Load.
        /// </summary>
        private LanvevikService Servicio => _servicioDado ??= new LanvevikService();

        private void ConfigurarUi()
        {
            Text = _cobrarAlAceptar ? "Cobro con saldo — Lanvevik Mivimex" : "Pago con saldo — Lanvevik Mivimex";
            btnAceptar.Text = _cobrarAlAceptar ? "Cobrar" : "Aceptar";
            lblImporte.Text = $"A cobrar: {_importeSolicitado:C2}";
            // These lengths only limit typing. The TryNormalizar calls in ConsultarAsync still
            // validate the content.
            txtPin.Properties.MaxLength = 4;
            txtSocio.Properties.MaxLength = 20;

            Letra(lblImporte, 15, true);
            Letra(lblAmbiente, 8.5f, true);
            Letra(lblSocio, 10, true);
            Letra(lblSaldo, 13, true);
            Letra(lblMontoCaption, 9, true);
            txtSocio.Properties.Appearance.Font = TemaTouch.Fuente(12);
            txtSocio.Properties.Appearance.Options.UseFont = true;
            txtPin.Properties.Appearance.Font = TemaTouch.Fuente(12);
            txtPin.Properties.Appearance.Options.UseFont = true;
            spnMonto.Properties.Appearance.Font = TemaTouch.Fuente(12);
            spnMonto.Properties.Appearance.Options.UseFont = true;
        }

        /// <summary>
        /// Setting UseFont is what makes the DevExpress appearance apply the assigned font instead
        /// of the default.
        /// </summary>
        private static void Letra(LabelControl l, float tamano, bool negrita)
        {
            l.Appearance.Font = TemaTouch.Fuente(tamano, negrita);
            l.Appearance.Options.UseFont = true;
        }

        private void FrmLanvevikCobro_Load(object sender, EventArgs e)
        {
            PintarAmbiente();
            txtSocio.Focus();
        }

        /// <summary>
        /// Handlers are async void. ConsultarAsync catches exceptions around the service call
        /// itself.
        /// </summary>
        private async void btnConsultar_Click(object sender, EventArgs e) => await ConsultarAsync();

        private async void btnAceptar_Click(object sender, EventArgs e) => await AceptarAsync();

        private void spnMonto_EditValueChanged(object sender, EventArgs e) => SincronizarAceptar();

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Durante cobro/consulta no se cierra: el resultado del cargo todavía no se sabe.
            if (_ocupado) return;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// KeyPreview is on, so the form sees keys before the focused editor. Enter moves from
        /// member to PIN, from PIN to query, and otherwise accepts if the button is enabled.
        /// </summary>
        private async void FrmLanvevikCobro_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Escape is marked handled even while busy. It just does not close the form then.
                e.Handled = true;
                if (!_ocupado)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                return;
            }

            if (e.KeyCode != Keys.Enter) return;
            // While busy, Enter is left unhandled and does nothing here.
            if (_ocupado) return;

            e.Handled = true;
            // Suppressing the key press keeps the focused editor from also receiving the Enter.
            e.SuppressKeyPress = true;

            if (txtSocio.Focused) { txtPin.Focus(); return; }
            if (txtPin.Focused) { await ConsultarAsync(); return; }
            if (btnAceptar.Enabled) await AceptarAsync();
        }

        private async Task ConsultarAsync()
        {
            if (_ocupado) return;
            // Both fields are normalized before any network call. The field that fails gets focus,
            // and the PIN is selected so it can be retyped.
            if (!LanvevikCaptura.TryNormalizarSocio(txtSocio.Text, out var socio, out var motivoSocio))
            {
                Aviso(motivoSocio, true);
                txtSocio.Focus();
                return;
            }
            if (!LanvevikCaptura.TryNormalizarPin(txtPin.Text, out var pin, out var motivoPin))
            {
                Aviso(motivoPin, true);
                txtPin.Focus();
                txtPin.SelectAll();
                return;
            }

            // Ocupado is set before the await and cleared in finally, so every exit path
            // re-enables the inputs.
            Ocupado(true, "Consultando saldo…");
            try
            {
                var r = await Servicio.ConsultarSaldoAsync(socio, pin, CancellationToken.None);
                if (!r.Resultado.EsExito || r.Saldo == null)
                {
                    // A failed query clears any earlier balance, so the previous member's data
                    // cannot keep the accept button enabled.
                    LimpiarSaldo();
                    Aviso(r.Resultado.Mensaje, true);
                    if (r.Resultado.Tipo == LanvevikResultadoTipo.PinInvalido)
                    {
                        txtPin.Focus();
                        txtPin.SelectAll();
                    }
                    return;
                }
                _saldo = r.Saldo;
                // The PIN is cleared once the balance is shown, so a new query needs the PIN typed
                // again.
                LimpiarPin();
                PintarSaldo(r.Saldo);
            }
            catch (Exception ex)
            {
                // Registrar returns an incident folio shown to the cashier. The logged context
                // includes the member but not the PIN.
                var folio = ErroresUi.Registrar("FrmLanvevikCobro.Consultar", ex, $"socio {socio}");
                LimpiarSaldo();
                Aviso("No se pudo consultar el saldo con Lanvevik Mivimex. Revise la conexión e intente " +
                      "de nuevo; si continúa, comunique el folio " + folio + ".", true);
            }
            finally { Ocupado(false); }
        }

        private void PintarSaldo(LanvevikSaldo saldo)
        {
            // Today's date from the system clock decides which balance lines count as valid.
            var hoy = DateOnly.FromDateTime(Configuracion.HorarioSistema.Ahora());
            var disponible = LanvevikSaldoCalculo.Disponible(saldo, hoy);
            // Alcanza is used here only for its Motivo text in the denial message. The amounts
            // come from Disponible and Repartir.
            var plan = LanvevikSaldoCalculo.Alcanza(saldo, _importeSolicitado, hoy);

            lblSocio.Text = saldo.Nombre + "   ·   socio " + saldo.Socio;
            lblSaldo.Text = $"Saldo disponible: {disponible.Monto:C2}";

            var det = new System.Text.StringBuilder();
            // One line per template: name, balance, an end date when present, and a marker when it
            // is not valid today.
            foreach (var t in saldo.Templates)
            {
                var vigente = t.VigenteEn(hoy) ? "" : "  (fuera de vigencia)";
                var fin = t.Fin.HasValue ? $"  hasta {t.Fin:dd/MM/yyyy}" : "";
                det.AppendLine($"{t.Nombre}: {t.Saldo:C2}{fin}{vigente}");
            }
            if (disponible.HayDiferencia) det.AppendLine(disponible.Nota);
            // Keeps the detail box from being blank when the platform sends no templates and there
            // is no difference note.
            if (det.Length == 0) det.AppendLine("La plataforma no desglosó el saldo por concepto.");
            memDetalle.Text = det.ToString().TrimEnd();

            // Si el saldo no alcanza, se acepta lo que alcance y el resto se cobra con otra
            // forma de pago. Lo que quede por pagar se ofrece como el monto por default y el
            // cajero lo puede ajustar, pero sin poder cobrar más de lo disponible.
            var reparto = LanvevikSaldoCalculo.Repartir(saldo, _importeSolicitado, hoy);
            _disponible = reparto.Disponible;
            var sugerido = reparto.ConSaldo;

            // The spin is capped at the suggested amount. Example: for 500.00 requested, if
            // Repartir gives ConSaldo 320.00 and Resto 180.00, the spin allows 0 to 320.00, starts
            // at 320.00, and the message says 180.00 remains.
            spnMonto.Properties.MinValue = 0;
            spnMonto.Properties.MaxValue = sugerido;
            spnMonto.EditValue = sugerido;
            spnMonto.Enabled = reparto.PuedeCobrar;

            // Three outcomes: it cannot charge (red, denial), it covers the full amount (green),
            // or it covers part of the amount (amber, remainder stated).
            if (!reparto.PuedeCobrar)
            {
                Pintar(lblSaldo, ColorSemantico.Malo);
                // The insufficient-balance prefix is added only when the displayed available
                // amount is zero or less.
                var pob = disponible.Monto <= 0 ? "SALDO INSUFICIENTE — " : "";
                Aviso(pob + "TRANSACCIÓN DENEGADA.\n" + plan.Motivo, true);
            }
            else if (!reparto.EsParcial)
            {
                Pintar(lblSaldo, ColorSemantico.Bueno);
                Aviso(_cobrarAlAceptar
                      ? $"Alcanza. Enter o «Cobrar» para descontar {sugerido:C2}."
                      : $"Alcanza. Enter o «Aceptar» para pagar {sugerido:C2} con saldo.", false);
            }
            else
            {
                Pintar(lblSaldo, ColorSemantico.Alerta);
                Aviso($"El saldo solo alcanza para {sugerido:C2} de los {_importeSolicitado:C2}. " +
                      $"Se pagará esa parte con saldo y quedan {reparto.Resto:C2} por cobrar con otra forma " +
                      "de pago. Puede ajustar el monto si quiere pagar menos.", false);
            }
            SincronizarAceptar();
            // Focus moves to the accept button when it is enabled, so the next Enter accepts.
            if (btnAceptar.Enabled) btnAceptar.Focus();
        }

        private static void Pintar(LabelControl l, Color color)
        {
            l.Appearance.ForeColor = color;
            l.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Habilita «Cobrar» solo con un monto válido: mayor que cero y sin rebasar lo disponible.
        /// </summary>
        private void SincronizarAceptar()
        {
            var monto = MontoEnPantalla();
            // This also stays disabled while busy and before any successful query.
            btnAceptar.Enabled = !_ocupado && _saldo != null && monto > 0 && monto <= _disponible;
        }

        private decimal MontoEnPantalla()
        {
            // A null EditValue counts as 0. A value that fails to convert also yields 0, which
            // keeps accepting disabled.
            try { return LanvevikSaldoCalculo.Redondear(Convert.ToDecimal(spnMonto.EditValue ?? 0m)); }
            catch { return 0m; }
        }

        private void LimpiarSaldo()
        {
            // Resets both the state and the display, so nothing can be accepted until the next
            // successful query.
            _saldo = null;
            _disponible = 0;
            btnAceptar.Enabled = false;
            spnMonto.Enabled = false;
            spnMonto.Properties.MaxValue = 0;
            spnMonto.EditValue = 0m;
            lblSocio.Text = "";
            lblSaldo.Text = "";
            memDetalle.Text = "";
        }

        private async Task AceptarAsync()
        {
            if (_ocupado || _saldo == null) return;
            var monto = MontoEnPantalla();
            // Rechecks the same rule as SincronizarAceptar before recording anything, with a
            // message instead of a silent return.
            if (monto <= 0 || monto > _disponible)
            {
                Aviso("El monto a pagar con saldo debe ser mayor que cero y no puede exceder el disponible.", true);
                return;
            }
            Socio = _saldo.Socio;
            CardNumber = _saldo.CardNumber;
            MontoAceptado = monto;

            // En ventas el cobro NO ocurre aquí: ocurre al guardar el ticket.
            // Si el cajero cancela el ticket, el saldo no se descuenta.
            if (!_cobrarAlAceptar)
            {
                // Accepted without being charged. The caller charges later using Socio, CardNumber
                // and MontoAceptado, and Cobrado stays false.
                Aceptado = true;
                LimpiarPin();
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            await CobrarAsync(monto);
        }

        /// <summary>
        /// Registra primero la intención, cobra y al final deja el resultado.
        ///
        /// Si el proceso se cae a mitad del camino, queda una huella de que un cargo se intentó
        /// y no hubo confirmación.
        /// </summary>
        private async Task CobrarAsync(decimal monto)
        {
            // The intent is recorded before the network call, so every later marker (applied,
            // uncertain, denied) has a local id to update.
            var (ptId, uId) = Configuracion.ConfigService.ContextoScope();
            // The same reference goes into the local record and into the charge request.
            var referencia = LanvevikCaptura.Referencia(ptId, uId, _folio);
            var idLocal = TransaccionLanvevikRepo.RegistrarIntento(referencia, Socio, CardNumber, monto,
                ptId, uId, Program.UsuarioActual?.IdUsuario, _folio, Servicio.Config.Ambiente);
            IdTransaccionLocal = idLocal;

            Ocupado(true, "Cobrando…");
            try
            {
                var resp = await Servicio.CobrarAsync(CardNumber, monto,
                    string.IsNullOrWhiteSpace(_folio) ? "Venta IxriZo" : "Venta ticket " + _folio,
                    referencia, CancellationToken.None);
                var cargo = resp.Resultado;

                // Ocupado(false) runs before Close so the OnFormClosing override does not refuse
                // the close while busy.
                if (cargo.EsExito)
                {
                    TransaccionLanvevikRepo.MarcarAplicado(idLocal, resp.ChargeId, resp.TotalCobrado, resp.Raw);
                    Aceptado = true;
                    Cobrado = true;
                    ChargeId = resp.ChargeId;
                    LimpiarPin();
                    Ocupado(false);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // An ambiguous answer is recorded as uncertain and never retried. Abort tells the
                // caller the charge outcome is unknown.
                if (cargo.Tipo == LanvevikResultadoTipo.Ambiguo)
                {
                    TransaccionLanvevikRepo.MarcarIncierto(idLocal, cargo.Mensaje, resp.Raw);
                    QuedoIncierto = true;
                    LimpiarPin();
                    Ocupado(false);
                    XtraMessageBox.Show(this, cargo.Mensaje, "Cargo sin confirmar",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Abort;
                    Close();
                    return;
                }

                // On denial the dialog stays open with accepting disabled. Insufficient balance
                // gets a fixed message; other denials show the platform's message.
                TransaccionLanvevikRepo.MarcarDenegado(idLocal, cargo.Tipo.ToString(), cargo.Mensaje, resp.Raw);
                btnAceptar.Enabled = false;
                var denegado = cargo.Tipo == LanvevikResultadoTipo.SaldoInsuficiente
                               ? "SALDO INSUFICIENTE — TRANSACCIÓN DENEGADA."
                               : cargo.Mensaje;
                Aviso(denegado, true);
            }
            catch (Exception ex)
            {
                // Any exception after the intent exists is treated as uncertain, not as denied,
                // because the charge may already have been applied.
                var folio = ErroresUi.Registrar("FrmLanvevikCobro.Cobrar", ex,
                    $"referencia {referencia}, transacción local {idLocal}, monto {monto:0.00}");
                TransaccionLanvevikRepo.MarcarIncierto(idLocal, ex.Message, null);
                QuedoIncierto = true;
                LimpiarPin();
                Ocupado(false);
                XtraMessageBox.Show(this,
                    "Ocurrió un error al cobrar y NO se pudo confirmar si el saldo se descontó.\n" +
                    "La venta NO se guardó y no se reintentó para no cobrar dos veces.\n\n" +
                    "Verifique el saldo del socio con Lanvevik Mivimex.\n\n" +
                    "Folio de incidente: " + folio,
                    "Cargo sin confirmar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                DialogResult = DialogResult.Abort;
                Close();
            }
            finally
            {
                // Ocupado touches controls, so it is skipped once the form has been disposed.
                if (!IsDisposed) Ocupado(false);
            }
        }

        private void PintarAmbiente()
        {
            var c = Servicio.Config;
            // Test mode shows a warning, an unknown environment shows an error, and otherwise the
            // business name (or nothing) is shown in a muted color.
            if (c.EsPruebas)
            {
                lblAmbiente.Text = "MODO PRUEBAS — este cargo no mueve dinero real.";
                Pintar(lblAmbiente, ColorSemantico.Alerta);
            }
            else if (c.AmbienteDesconocido)
            {
                lblAmbiente.Text = "La API key no identifica el ambiente. Confirme con Lanvevik Mivimex.";
                Pintar(lblAmbiente, ColorSemantico.Malo);
            }
            else
            {
                lblAmbiente.Text = string.IsNullOrWhiteSpace(c.Negocio) ? "" : c.Negocio;
                Pintar(lblAmbiente, TemaTouch.TextoTenue);
            }
        }

        private void Aviso(string texto, bool esError)
        {
            // Null text becomes empty. Errors are painted red and other messages green.
            lblEstado.Text = texto ?? "";
            Pintar(lblEstado, esError ? ColorSemantico.Malo : ColorSemantico.Bueno);
        }

        private void Ocupado(bool ocupado, string mensaje = null)
        {
            _ocupado = ocupado;
            txtSocio.Enabled = !ocupado;
            txtPin.Enabled = !ocupado;
            btnConsultar.Enabled = !ocupado;
            btnCancelar.Enabled = !ocupado;
            if (ocupado)
                btnAceptar.Enabled = false;
            else
                SincronizarAceptar();
            // With no message, the current status text stays as it is, so clearing the busy state
            // does not erase a result message.
            if (mensaje != null) Aviso(mensaje, false);
            UseWaitCursor = ocupado;
        }

        private void LimpiarPin()
        {
            // Called from OnFormClosed and after Close, so exceptions from a disposed control are
            // swallowed.
            try { txtPin.Text = string.Empty; }
            catch { /* el control puede estar disposed */ }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes started by the user are refused while busy. Other close reasons go
            // through.
            if (_ocupado && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The PIN is cleared on every close path, including Cancel and Escape.
            LimpiarPin();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, then lets the base form dispose its controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Diseñador

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private LabelControl lblImporte;
        private LabelControl lblAmbiente;
        private LabelControl lblSocioCaption;
        private TextEdit txtSocio;
        private LabelControl lblPinCaption;
        private TextEdit txtPin;
        private SimpleButton btnConsultar;
        private LabelControl lblSocio;
        private LabelControl lblSaldo;
        private MemoEdit memDetalle;
        private LabelControl lblMontoCaption;
        private SpinEdit spnMonto;
        private LabelControl lblEstado;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnAceptar;
        private SimpleButton btnCancelar;

        /// <summary>
        /// Builds an 11-row, 2-column layout. btnAceptar and spnMonto start disabled until a
        /// successful query, and KeyPreview routes keys to FrmLanvevikCobro_KeyDown.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new TableLayoutPanel();
            lblImporte = new LabelControl();
            lblAmbiente = new LabelControl();
            lblSocioCaption = new LabelControl();
            txtSocio = new TextEdit();
            lblPinCaption = new LabelControl();
            txtPin = new TextEdit();
            btnConsultar = new SimpleButton();
            lblSocio = new LabelControl();
            lblSaldo = new LabelControl();
            memDetalle = new MemoEdit();
            lblMontoCaption = new LabelControl();
            spnMonto = new SpinEdit();
            lblEstado = new LabelControl();
            flpBotones = new FlowLayoutPanel();
            btnAceptar = new SimpleButton();
            btnCancelar = new SimpleButton();

            tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtSocio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPin.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memDetalle.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            const int Alto = 40;
            const int AltoCaption = 26;
            const int AltoSaldo = 32;
            const int AltoDetalle = 82;
            const int AltoMonto = 40;

            tlpRaiz.ColumnCount = 2;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152F));
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(lblImporte, 0, 0);
            tlpRaiz.Controls.Add(lblAmbiente, 0, 1);
            tlpRaiz.Controls.Add(lblSocioCaption, 0, 2);
            tlpRaiz.Controls.Add(txtSocio, 1, 2);
            tlpRaiz.Controls.Add(lblPinCaption, 0, 3);
            tlpRaiz.Controls.Add(txtPin, 1, 3);
            tlpRaiz.Controls.Add(btnConsultar, 1, 4);
            tlpRaiz.Controls.Add(lblSocio, 0, 5);
            tlpRaiz.Controls.Add(lblSaldo, 0, 6);
            tlpRaiz.Controls.Add(memDetalle, 0, 7);
            tlpRaiz.Controls.Add(lblMontoCaption, 0, 8);
            tlpRaiz.Controls.Add(spnMonto, 1, 8);
            tlpRaiz.Controls.Add(lblEstado, 0, 9);
            tlpRaiz.Controls.Add(flpBotones, 0, 10);
            tlpRaiz.Dock = DockStyle.Fill;
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new Padding(16, 12, 16, 12);
            tlpRaiz.RowCount = 11;
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, Alto));          // importe
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoCaption));   // aviso de ambiente
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, Alto));          // socio
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, Alto));          // PIN
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, Alto + 14));     // consultar
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoCaption));   // nombre
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoSaldo));     // disponible
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoDetalle));   // desglose
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoMonto));     // monto con saldo
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));           // estado
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, Alto + 18));     // botones
            tlpRaiz.Size = new Size(544, 600);
            tlpRaiz.TabIndex = 0;

            lblImporte.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblImporte, 2);
            lblImporte.Dock = DockStyle.Fill;
            lblImporte.Name = "lblImporte";
            lblImporte.TabIndex = 0;

            lblAmbiente.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblAmbiente, 2);
            lblAmbiente.Dock = DockStyle.Fill;
            lblAmbiente.Name = "lblAmbiente";
            lblAmbiente.TabIndex = 1;

            lblSocioCaption.Anchor = AnchorStyles.Left;
            lblSocioCaption.Name = "lblSocioCaption";
            lblSocioCaption.TabIndex = 2;
            lblSocioCaption.Text = "Número de socio:";

            txtSocio.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtSocio.Name = "txtSocio";
            txtSocio.TabIndex = 3;

            lblPinCaption.Anchor = AnchorStyles.Left;
            lblPinCaption.Name = "lblPinCaption";
            lblPinCaption.TabIndex = 4;
            lblPinCaption.Text = "PIN:";

            txtPin.Anchor = AnchorStyles.Left;
            txtPin.Name = "txtPin";
            txtPin.Properties.UseSystemPasswordChar = true;
            txtPin.Size = new Size(140, 28);
            txtPin.TabIndex = 5;

            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(180, 48);
            btnConsultar.TabIndex = 6;
            btnConsultar.Text = "Consultar saldo";
            btnConsultar.Click += btnConsultar_Click;

            lblSocio.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblSocio, 2);
            lblSocio.Dock = DockStyle.Fill;
            lblSocio.Name = "lblSocio";
            lblSocio.TabIndex = 7;

            lblSaldo.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblSaldo, 2);
            lblSaldo.Dock = DockStyle.Fill;
            lblSaldo.Name = "lblSaldo";
            lblSaldo.TabIndex = 8;

            tlpRaiz.SetColumnSpan(memDetalle, 2);
            memDetalle.Dock = DockStyle.Fill;
            memDetalle.Name = "memDetalle";
            memDetalle.Properties.ReadOnly = true;
            memDetalle.TabIndex = 9;
            memDetalle.TabStop = false;

            lblMontoCaption.Anchor = AnchorStyles.Left;
            lblMontoCaption.Name = "lblMontoCaption";
            lblMontoCaption.TabIndex = 10;
            lblMontoCaption.Text = "Pagar con saldo:";

            spnMonto.Anchor = AnchorStyles.Left;
            spnMonto.Enabled = false;
            spnMonto.Name = "spnMonto";
            spnMonto.Properties.Buttons.AddRange(new EditorButton[]
            { new EditorButton(ButtonPredefines.Combo) });
            spnMonto.Properties.DisplayFormat.FormatString = "n2";
            spnMonto.Properties.DisplayFormat.FormatType = FormatType.Numeric;
            spnMonto.Properties.EditFormat.FormatString = "n2";
            spnMonto.Properties.EditFormat.FormatType = FormatType.Numeric;
            spnMonto.Properties.Increment = 1m;
            spnMonto.Size = new Size(170, 28);
            spnMonto.TabIndex = 11;
            spnMonto.EditValueChanged += spnMonto_EditValueChanged;

            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblEstado, 2);
            lblEstado.Dock = DockStyle.Fill;
            lblEstado.Name = "lblEstado";
            lblEstado.TabIndex = 12;

            tlpRaiz.SetColumnSpan(flpBotones, 2);
            flpBotones.Controls.Add(btnAceptar);
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Dock = DockStyle.Fill;
            flpBotones.Margin = new Padding(0, 6, 0, 0);
            flpBotones.Name = "flpBotones";
            flpBotones.TabIndex = 13;

            btnAceptar.Enabled = false;
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(160, 48);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += btnAceptar_Click;

            btnCancelar.Margin = new Padding(12, 3, 3, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(140, 48);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;

            ClientSize = new Size(544, 600);
            Controls.Add(tlpRaiz);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmLanvevikCobro";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Pago con saldo — Lanvevik Mivimex";
            Load += FrmLanvevikCobro_Load;
            KeyDown += FrmLanvevikCobro_KeyDown;

            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtSocio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPin.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memDetalle.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnMonto.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
