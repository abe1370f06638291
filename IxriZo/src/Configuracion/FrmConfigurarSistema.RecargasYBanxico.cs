/*
 * Builds two settings sections at the bottom of the «Módulos» tab: one for the recharge provider
 * and one for the Banxico exchange-rate token. It also handles the test buttons that check the
 * recharge provider, Banxico and the Anthropic API using the values currently typed, before
 * anything is saved. Each section finds the tab by its caption, stacks its controls below whatever
 * the tab already holds, then grows the tab's scroll area. Sections therefore stack in the order
 * their builders are called. The test handlers read the editor fields, disable their button while
 * awaiting, report in a status label and re-enable the button in a finally block.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTab;
using System;
using System.Threading;
using System.Windows.Forms;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>
        /// Sección de recargas — se cuelga de la pestaña «Módulos».
        /// </summary>
        private void AgregarSeccionEmidaAModulos()
        {
            // The tab is found by its visible caption, compared ignoring case. If no tab has that
            // caption, the method returns before creating any control, so none of the section's
            // fields are assigned here.
            XtraTabPage pagina = null;
            foreach (XtraTabPage p in _tabControl.TabPages)
            {
                if (string.Equals(p.Text, "Módulos", StringComparison.OrdinalIgnoreCase)) { pagina = p; break; }
            }
            if (pagina == null) return;

            int y = 8;
            // Starting y at the lowest bottom edge among the tab's current controls (at least 8),
            // plus a 20 px gap, appends the section below existing content. For example, a last
            // control ending at 412 puts the header at 432.
            foreach (Control c in pagina.Controls) y = Math.Max(y, c.Bottom);
            y += 20;
            const int xLbl = 16, xCtrl = 170;

            // These local functions capture the variable y, not its value, so each call places its
            // control at the current y. Every label or spinner must be created before y is
            // advanced for the next row. Labels sit 4 px lower to line their text up with the 24
            // px editors.
            LabelControl Lbl(string t) => new LabelControl
            {
                Text = t, Location = new System.Drawing.Point(xLbl, y + 4),
                AutoSizeMode = LabelAutoSizeMode.None, Size = new System.Drawing.Size(150, 20)
            };
            // Integer spinner: IsFloatValue false keeps whole numbers, and min/max bound what can
            // be entered, e.g. Spn(5, 120) allows 5 to 120 seconds.
            SpinEdit Spn(int min, int max) => new SpinEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(110, 24),
                Properties = { MinValue = min, MaxValue = max, IsFloatValue = false }
            };
            // Decimal spinner for money amounts, displayed and edited with two decimals (N2) and
            // stepping by 1 per click.
            SpinEdit SpnDec(decimal min, decimal max) => new SpinEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(110, 24),
                Properties =
                {
                    MinValue = min, MaxValue = max, IsFloatValue = true, Increment = 1m,
                    DisplayFormat = { FormatString = "N2" }, EditFormat = { FormatString = "N2" }
                }
            };

            // Width of the wide editors; full-width check boxes use ancho + xCtrl - xLbl = 380 +
            // 170 - 16 = 534 px, so they end where the wide editors end.
            const int ancho = 380;

            var lblEmida = new LabelControl
            {
                Text = "── Emida (Recargas) ──",
                Location = new System.Drawing.Point(xLbl, y),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(620, 18)
            };
            lblEmida.Appearance.Font       = TemaTouch.Fuente(9f, bold: true);
            lblEmida.Appearance.ForeColor  = TemaTouch.AzulFuerte;
            // Rows advance by 34 px for a 24 px editor plus spacing, 28–30 px after headers and
            // check boxes, and by larger steps before groups.
            y += 28;

            _chkEmidaHabilitado = new CheckBox
            {
                Text = "Recargas habilitadas (muestra el botón Recargas/Pagos en el punto de venta)",
                Location = new System.Drawing.Point(xLbl, y),
                Size     = new System.Drawing.Size(ancho + xCtrl - xLbl, 22),
                FlatStyle = FlatStyle.System,
            };
            y += 30;

            var lblEndpoint = Lbl("Endpoint SOAP:");
            _txtEmidaEndpoint = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(ancho, 24)
            };
            y += 34;

            var lblTerm = Lbl("Terminal ID:");
            _txtEmidaTerminalId = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(AnchoMinimoCasilla, 24)
            };
            y += 34;

            var lblClerk = Lbl("Clerk ID:");
            _txtEmidaClerkId = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(AnchoMinimoCasilla, 24)
            };
            y += 34;

            var lblMerch = Lbl("Merchant ID:");
            _txtEmidaMerchantId = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(AnchoMinimoCasilla, 24)
            };
            y += 34;

            var lblInvoice = Lbl("Siguiente folio (invoice):");
            // The next invoice number accepts zero up to nine digits.
            _spnEmidaInvoice = Spn(0, 999999999);
            y += 34;

            var lblTimeout = Lbl("Espera recargas (s):");
            // The test button reads this recharge timeout; the service-payment timeout below is
            // not used by the test.
            _spnEmidaTimeout = Spn(5, 120);
            y += 34;

            var lblTimeoutSvc = Lbl("Espera pagos de servicio (s):");
            _spnEmidaTimeoutServicio = Spn(5, 180);
            y += 34;

            var lblRetry = Lbl("Reintentos:");
            _spnEmidaRetry = Spn(0, 5);
            y += 34;

            var lblRetryDelay = Lbl("Espera reintento (ms):");
            // Retry delay in milliseconds; the test passes it along but with zero retries, so it
            // has no effect there.
            _spnEmidaRetryDelay = Spn(0, 5000);
            y += 38;

            // Starts unchecked; the test handler reads this box when building its options.
            _chkEmidaIgnoreSsl = new CheckBox
            {
                Text = "Ignorar errores de certificado SSL (activar para UAT / servidores sin cert válido)",
                Location = new System.Drawing.Point(xLbl, y),
                Size     = new System.Drawing.Size(ancho + xCtrl - xLbl, 22),
                FlatStyle = FlatStyle.System,
                Checked = false
            };
            y += 30;

            _btnEmidaProbar = new SimpleButton
            {
                Text = "🔌 Probar conexión",
                Location = new System.Drawing.Point(xLbl, y),
                Size = new System.Drawing.Size(160, 28)
            };
            // The handler is attached once, here, so the section must be built only once per form
            // to avoid duplicate clicks.
            _btnEmidaProbar.Click += BtnEmidaProbar_Click;

            // Status label to the right of the test button, 50 px tall with word wrap so a result
            // line can span several lines.
            _lblEmidaEstado = new LabelControl
            {
                Text = string.Empty,
                Location = new System.Drawing.Point(xLbl + 170, y + 2),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(430, 50)
            };
            _lblEmidaEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // The 60 px step clears the 50 px status label before the commission rows.
            y += 60;

            var lblComRecarga = Lbl("Comisión Recarga ($):");
            _spnEmidaComisionRecarga = SpnDec(0m, 9999m);
            y += 34;

            var lblComServicio = Lbl("Comisión Servicio ($):");
            _spnEmidaComisionServicio = SpnDec(0m, 9999m);
            y += 34;

            var lblComOtro = Lbl("Comisión Otro ($):");
            _spnEmidaComisionOtro = SpnDec(0m, 9999m);
            y += 38;

            var lblLkIntervalo = Lbl("Confirmar cada (seg):");
            _spnEmidaLookupIntervalo = Spn(3, 120);
            y += 34;

            var lblLkIntentos = Lbl("Consultas para confirmar:");
            _spnEmidaLookupIntentos = Spn(1, 30);
            y += 34;

            var lblSiteId = Lbl("Site ID (mensajes):");
            _txtEmidaSiteId = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(AnchoMinimoCasilla, 24)
            };
            y += 34;

            var lblMarca = Lbl("Marca (mensajes):");
            _txtEmidaMarca = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(AnchoMinimoCasilla, 24)
            };
            y += 34;

            var lblChat = Lbl("Código del chat de soporte:");
            // Es el que entrega el proveedor: solo entonces la ayuda (F1) muestra el chat.
            _txtEmidaChatWidget = new TextEdit
            {
                Location = new System.Drawing.Point(xCtrl, y), Size = new System.Drawing.Size(ancho, 24)
            };
            // The prompt shows only while the box is empty, telling the user that leaving it blank
            // means no chat in the F1 help.
            _txtEmidaChatWidget.Properties.NullValuePrompt = "El que entrega el proveedor; vacío, sin chat en la ayuda F1";
            y += 34;

            var lblTipoFactura = Lbl("Tipo de factura de los depósitos:");
            _cmbEmidaTipoFactura = new ComboBoxEdit
            {
                Location = new System.Drawing.Point(xCtrl, y),
                Size     = new System.Drawing.Size(AnchoMinimoCasilla, 24)
            };
            // DisableTextEditor limits the combo to its three items; index 0, the «(sin elegir)»
            // placeholder, is selected by default.
            _cmbEmidaTipoFactura.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbEmidaTipoFactura.Properties.Items.AddRange(new object[] { "(sin elegir)", "INV — el proveedor factura", "NINV — sin factura" });
            _cmbEmidaTipoFactura.SelectedIndex = 0;
            y += 34;

            _chkEmidaMostrarSaldo = new CheckBox
            {
                Text = "Mostrar el saldo de Emida en el punto de venta (se actualiza cada 30 s)",
                Location = new System.Drawing.Point(xLbl, y),
                Size     = new System.Drawing.Size(ancho + xCtrl - xLbl, 22),
                FlatStyle = FlatStyle.System
            };
            y += 30;
            _chkEmidaOmiteMensaje = new CheckBox
            {
                Text = "Omitir el mensaje del proveedor en la pantalla de recargas",
                Location = new System.Drawing.Point(xLbl, y),
                Size     = new System.Drawing.Size(ancho + xCtrl - xLbl, 22),
                FlatStyle = FlatStyle.System
            };
            y += 34;

            var lblNota = new LabelControl
            {
                Text = "Las credenciales (Terminal, Clerk y Merchant) se guardan cifradas en la base; " +
                       "sin llave de despliegue solo pueden guardarse para esta caja. Se guardan con el botón " +
                       "«Guardar» de esta ventana.",
                Location = new System.Drawing.Point(xLbl, y),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(620, 32)
            };
            lblNota.Appearance.ForeColor = System.Drawing.Color.Gray;

            // All controls are added in one call once built; their positions were already fixed,
            // so the order here does not change the layout.
            pagina.Controls.AddRange(new Control[]
            {
                lblEmida,
                _chkEmidaHabilitado,
                lblEndpoint,    _txtEmidaEndpoint,
                lblTerm,        _txtEmidaTerminalId,
                lblClerk,       _txtEmidaClerkId,
                lblMerch,       _txtEmidaMerchantId,
                lblInvoice,     _spnEmidaInvoice,
                lblTimeout,     _spnEmidaTimeout,
                lblTimeoutSvc,  _spnEmidaTimeoutServicio,
                lblRetry,       _spnEmidaRetry,
                lblRetryDelay,  _spnEmidaRetryDelay,
                _chkEmidaIgnoreSsl,
                _btnEmidaProbar, _lblEmidaEstado,
                lblComRecarga, _spnEmidaComisionRecarga,
                lblComServicio, _spnEmidaComisionServicio,
                lblComOtro, _spnEmidaComisionOtro,
                lblLkIntervalo, _spnEmidaLookupIntervalo,
                lblLkIntentos, _spnEmidaLookupIntentos,
                lblSiteId, _txtEmidaSiteId,
                lblMarca,  _txtEmidaMarca,
                lblChat,   _txtEmidaChatWidget,
                lblTipoFactura, _cmbEmidaTipoFactura,
                _chkEmidaMostrarSaldo,
                _chkEmidaOmiteMensaje,
                lblNota
            });

            // The tab is scanned again after adding, so maxBottom includes this section.
            // AutoScrollMinSize with a 16 px margin lets the page scroll down to its last control.
            // Width 0 asks for no horizontal minimum.
            int maxBottom = 0;
            foreach (Control c in pagina.Controls) maxBottom = Math.Max(maxBottom, c.Bottom);
            pagina.AutoScroll = true;
            pagina.AutoScrollMinSize = new System.Drawing.Size(0, maxBottom + 16);
        }

        // ── Banxico: tipo de cambio ──────────────────────────────────
        private void AgregarSeccionBanxicoAModulos()
        {
            // Same caption lookup as the recharge section; without a «Módulos» tab nothing is
            // created.
            XtraTabPage pagina = null;
            foreach (XtraTabPage p in _tabControl.TabPages)
            {
                if (string.Equals(p.Text, "Módulos", StringComparison.OrdinalIgnoreCase)) { pagina = p; break; }
            }
            if (pagina == null) return;

            int y = 8;
            // Recomputed from the tab's current controls, so if the recharge section was added
            // first, this one lands below it.
            foreach (Control c in pagina.Controls) y = Math.Max(y, c.Bottom);
            y += 20;
            const int xLbl = 16, xCtrl = 170, ancho = 380;

            var lblTit = new LabelControl
            {
                Text = "── Tipo de cambio (Banxico) ──",
                Location = new System.Drawing.Point(xLbl, y),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(620, 18)
            };
            lblTit.Appearance.Font = TemaTouch.Fuente(9f, bold: true);
            lblTit.Appearance.ForeColor = TemaTouch.AzulFuerte;
            y += 28;

            var lblTok = new LabelControl
            {
                Text = "Token del SIE:",
                Location = new System.Drawing.Point(xLbl, y + 4),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(150, 20)
            };
            _txtBanxicoToken = new ButtonEdit
            {
                Location = new System.Drawing.Point(xCtrl, y),
                Size = new System.Drawing.Size(ancho, 24)
            };
            // The token starts masked with a bullet character.
            _txtBanxicoToken.Properties.UseSystemPasswordChar = true;
            _txtBanxicoToken.Properties.PasswordChar = '•';
            _txtBanxicoToken.Properties.NullValuePrompt = "sin token: el tipo de cambio se captura a mano";
            // An extra glyph button with an eye caption serves as the show/hide toggle.
            _txtBanxicoToken.Properties.Buttons.Add(new EditorButton(ButtonPredefines.Glyph)
            {
                Caption = "👁", Width = 28
            });
            // Any click on the editor's buttons flips the shared _banxicoTokenVisible flag.
            // Showing clears both masks (PasswordChar '\0' means no mask character); hiding
            // restores both, so the two properties always agree with the flag.
            _txtBanxicoToken.ButtonClick += (_, __) =>
            {
                _banxicoTokenVisible = !_banxicoTokenVisible;
                _txtBanxicoToken.Properties.UseSystemPasswordChar = !_banxicoTokenVisible;
                _txtBanxicoToken.Properties.PasswordChar = _banxicoTokenVisible ? '\0' : '•';
            };
            y += 34;

            _btnBanxicoProbar = new SimpleButton
            {
                Text = "Probar consulta",
                Location = new System.Drawing.Point(xLbl, y),
                Size = new System.Drawing.Size(150, 28)
            };
            _btnBanxicoProbar.Click += BtnBanxicoProbar_Click;

            // Single-line status label; longer failure reasons go to a message box instead.
            _lblBanxicoEstado = new LabelControl
            {
                Text = string.Empty,
                Location = new System.Drawing.Point(xLbl + 160, y + 5),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(440, 20)
            };
            y += 38;

            var lblInfo = new LabelControl
            {
                Text = "El token es gratuito: se solicita en el portal de Banxico (SIE API). Con él, "
                     + "Cobranza → Tipos de cambio → «Obtener FIX de Banxico» guarda el FIX del dólar con "
                     + "la fecha del dato. Se guarda cifrado, con el botón «Guardar» de esta ventana.",
                Location = new System.Drawing.Point(xLbl, y),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(620, 48)
            };
            lblInfo.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            pagina.Controls.AddRange(new Control[]
            {
                lblTit, lblTok, _txtBanxicoToken, _btnBanxicoProbar, _lblBanxicoEstado, lblInfo
            });

            int maxBottom = 0;
            foreach (Control c in pagina.Controls) maxBottom = Math.Max(maxBottom, c.Bottom);
            pagina.AutoScroll = true;
            pagina.AutoScrollMinSize = new System.Drawing.Size(0, maxBottom + 16);
        }

        /// <summary>
        /// Tests the token as typed and trimmed, before it is saved.
        /// </summary>
        private async void BtnBanxicoProbar_Click(object sender, EventArgs e)
        {
            string token = _txtBanxicoToken.Text.Trim();
            // An empty or whitespace-only token stops here with a warning, before the button is
            // disabled, so this path needs no re-enabling.
            if (token.Length == 0)
            {
                _lblBanxicoEstado.Text = "Capture primero el token.";
                _lblBanxicoEstado.Appearance.ForeColor = ColorSemantico.Alerta;
                return;
            }
            // The button stays disabled while the query is awaited, which blocks overlapping
            // queries. The finally block re-enables it whether the query succeeds, fails or
            // throws.
            _btnBanxicoProbar.Enabled = false;
            _lblBanxicoEstado.Text = "Consultando a Banxico…";
            _lblBanxicoEstado.Appearance.ForeColor = TemaTouch.TextoTenue;
            try
            {
                var lectura = await IxriZo.Cobranza.BanxicoTipoCambioService.ConsultarAsync(token);
                if (lectura.Ok)
                {
                    // The date is formatted as day/month/year and the rate with four decimals
                    // (N4), as the reading returns them.
                    _lblBanxicoEstado.Text = $"✔ FIX del {lectura.Fecha:dd/MM/yyyy}: ${lectura.Valor:N4}";
                    _lblBanxicoEstado.Appearance.ForeColor = ColorSemantico.Bueno;
                }
                else
                {
                    _lblBanxicoEstado.Text = "✘ No se obtuvo el FIX (vea el detalle).";
                    _lblBanxicoEstado.Appearance.ForeColor = ColorSemantico.Malo;
                    // The reason is shown in a message box owned by this form because the status
                    // label holds one short line.
                    XtraMessageBox.Show(this, lectura.Motivo, "Tipo de cambio (Banxico)",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                _btnBanxicoProbar.Enabled = true;
            }
        }

        /// <summary>
        /// Tests the recharge provider in two steps with the unsaved editor values: a communication
        /// test, then a balance query that exercises the credentials. Both outcomes are combined
        /// into one verdict.
        /// </summary>
        private async void BtnEmidaProbar_Click(object sender, EventArgs e)
        {
            _btnEmidaProbar.Enabled = false;
            _lblEmidaEstado.Text = "Probando conexión con Axexo…";
            _lblEmidaEstado.Appearance.ForeColor = System.Drawing.Color.DimGray;

            try
            {
                // The SSL box is read with a null-conditional, so an uncreated box counts as
                // false.
                var opts = new IxriZo.Recargas.Models.EmidaOptions
                {
                    Endpoint       = _txtEmidaEndpoint.Text.Trim(),
                    TerminalId     = _txtEmidaTerminalId.Text.Trim(),
                    ClerkId        = _txtEmidaClerkId.Text.Trim(),
                    MerchantId     = _txtEmidaMerchantId.Text.Trim(),
                    TimeoutSeconds = (int)_spnEmidaTimeout.Value,
                    RetryCount     = 0, // Probar conexión: una sola ida y vuelta, no reintentar.
                    RetryDelayMs   = (int)_spnEmidaRetryDelay.Value,
                    IgnoreSslErrors = _chkEmidaIgnoreSsl?.Checked ?? false,
                };

                var logger = new IxriZo.Recargas.Logger();
                var adapter = new IxriZo.Recargas.RecargaLoggerAdapter(logger);
                var recargaClient = new IxriZo.Recargas.EmidaSoapClient(opts, logger: adapter);

                // One token bounds both calls together, allowing 5 s beyond the configured
                // timeout. For example, 30 s configured gives a 35 s limit shared by the
                // communication test and the balance query.
                using (var cts = new System.Threading.CancellationTokenSource(
                           System.TimeSpan.FromSeconds(opts.TimeoutSeconds + 5)))
                {
                    // Dos fallas distintas con causas distintas: la primera es «no hay red con el
                    // proveedor», la segunda «la red está bien, las credenciales son las que no
                    // corresponden». El resultado se arma en
                    // IxriZo.Core.Recargas.PruebaConexionEmida.
                    bool conexion = false;
                    string fallaConexion = null;
                    IxriZo.Core.Recargas.ResultadoPruebaConexion resultado;
                    try
                    {
                        _lblEmidaEstado.Text = "Probando la conexión con el proveedor…";
                        // ConfigureAwait(true) resumes on the UI thread after each await, which
                        // the label updates that follow require.
                        string respuesta = await recargaClient.CommTestAsync(cts.Token).ConfigureAwait(true);
                        // A reply that fails Contesto is recorded as a connection failure with a
                        // fixed message; an exception records MensajeDeFalla's text instead. In
                        // both cases the handler goes on to the balance query.
                        conexion = IxriZo.Core.Recargas.PruebaConexionEmida.Contesto(respuesta);
                        if (!conexion)
                            fallaConexion = "El servidor contestó la prueba de conexión con algo distinto de «OK».";
                    }
                    catch (Exception ex)
                    {
                        fallaConexion = MensajeDeFalla(ex);
                    }

                    string rc = null, h2h = null, mensaje = null, fallaSaldo = null, moneda = null;
                    bool   saldoLeido = false;
                    decimal importeSaldo = 0m;

                    // The balance query runs even when the first step failed, so Evaluar always
                    // receives both outcomes.
                    try
                    {
                        _lblEmidaEstado.Text = "Comprobando las credenciales…";
                        var bal = await recargaClient.GetAccountBalanceAsync(cts.Token).ConfigureAwait(true);
                        // The null-conditional reads leave every value at its default when the
                        // reply is null, and that case is recorded as its own failure message.
                        rc         = bal?.ResponseCode;
                        h2h        = bal?.H2HResultCode;
                        mensaje    = bal?.Message;
                        saldoLeido = bal?.SaldoLeido ?? false;
                        importeSaldo = bal?.Balance ?? 0m;
                        moneda     = bal?.Currency;
                        if (bal == null)
                            fallaSaldo = "El proveedor no devolvió ninguna respuesta a la consulta de saldo.";
                    }
                    catch (IxriZo.Recargas.EmidaException recazo)
                        when (!string.IsNullOrWhiteSpace(recazo.ResponseCode))
                    {
                        // This filter catches a provider exception only when it carries a response
                        // code. That case counts as a provider answer rather than a failure: its
                        // codes and message go to Evaluar. Provider exceptions without a code fall
                        // through to the general catch, which records a failure and logs it.
                        rc      = recazo.ResponseCode;
                        h2h     = recazo.H2HResultCode;
                        mensaje = recazo.Message;
                    }
                    catch (Exception ex)
                    {
                        fallaSaldo = MensajeDeFalla(ex);
                        AppLogger.Error("[FrmConfigurarSistema] Probar EMIDA: la consulta de saldo no se completó", ex);
                    }

                    // Evaluar combines both steps into a summary line, a success flag and detail
                    // text. The label shows the summary, green when correct and orange-red
                    // otherwise.
                    resultado = IxriZo.Core.Recargas.PruebaConexionEmida.Evaluar(
                        conexion, fallaConexion, rc, h2h, mensaje, saldoLeido, importeSaldo, moneda, fallaSaldo);

                    _lblEmidaEstado.Text = resultado.Renglon;
                    _lblEmidaEstado.Appearance.ForeColor = resultado.Correcta
                        ? System.Drawing.Color.Green
                        : System.Drawing.Color.OrangeRed;

                    // El detalle aparte: en el renglón de 50 px no llega a leerse completo.
                    if (resultado.Detalle.Length > 0)
                        XtraMessageBox.Show(this, resultado.Detalle,
                            "Probar la conexión con el proveedor",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Reached only for exceptions thrown outside the two inner try blocks. The
                // innermost exception is found by walking InnerException, and its message, cut to
                // 100 characters, goes in the label. The message box shows the endpoint, the SSL
                // setting, the outer message and, when different, the root message.
                var raw = ex;
                while (raw.InnerException != null) raw = raw.InnerException;
                var causaRaiz = raw.Message.Length > 100 ? raw.Message.Substring(0, 100) : raw.Message;
                _lblEmidaEstado.Text = "✗ " + causaRaiz;
                _lblEmidaEstado.Appearance.ForeColor = System.Drawing.Color.Red;
                AppLogger.Error("[FrmConfigurarSistema] Probar EMIDA", ex);
                XtraMessageBox.Show(
                    $"Endpoint: {_txtEmidaEndpoint.Text.Trim()}\n" +
                    $"SSL bypass: {_chkEmidaIgnoreSsl?.Checked ?? false}\n\n" +
                    $"Error: {ex.Message}" +
                    (ReferenceEquals(raw, ex) ? "" : "\n\nCausa raíz: " + raw.Message),
                    "Error de conexión Axexo",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnEmidaProbar.Enabled = true;
            }
        }

        /// <summary>
        /// Checks an Anthropic API key by sending one short message, with a 10-token limit, to the
        /// model typed in, or to a fixed default model when that box is blank.
        /// </summary>
        private async void BtnIaProbar_Click(object sender, EventArgs e)
        {
            var key    = _txtIaApiKey.Text.Trim();
            var modelo = string.IsNullOrWhiteSpace(_txtIaModelo.Text) ? "claude-sonnet-5" : _txtIaModelo.Text.Trim();

            // A blank key stops here, before the button is disabled.
            if (string.IsNullOrWhiteSpace(key))
            {
                _lblIaEstado.Text = "⚠ Ingrese primero la API Key."; _lblIaEstado.Appearance.ForeColor = System.Drawing.Color.OrangeRed; return;
            }

            _btnIaProbar.Enabled = false;
            _lblIaEstado.Text = "Probando conexión..."; _lblIaEstado.Appearance.ForeColor = System.Drawing.Color.DimGray;

            try
            {
                // The request is bounded both by the HttpClient timeout (15 s) and by the 20 s
                // token. Either one surfaces as an OperationCanceledException, caught below. The
                // using declarations dispose both clients when the try block ends.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var cli  = new Anthropic.SDK.AnthropicClient(new Anthropic.SDK.APIAuthentication(key), httpClient: http);

                var msgsTest = new System.Collections.Generic.List<Anthropic.SDK.Messaging.Message>
                    { new Anthropic.SDK.Messaging.Message(Anthropic.SDK.Messaging.RoleType.User, "Responde solo: OK") };
                var mp = new Anthropic.SDK.Messaging.MessageParameters
                {
                    Model = modelo, MaxTokens = 10, Messages = msgsTest, Stream = false,
                };

                using var ctsPing = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                await cli.Messages.GetClaudeMessageAsync(mp, ctsPing.Token);

                // Any reply counts as success; its content is not checked.
                _lblIaEstado.Text = "✔ Conexión exitosa con la API."; _lblIaEstado.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Bueno;
            }
            catch (System.OperationCanceledException)
            {
                _lblIaEstado.Text = "✘ Tiempo de espera agotado."; _lblIaEstado.Appearance.ForeColor = System.Drawing.Color.Crimson;
            }
            catch (Exception ex)
            {
                // Checks run in order and the first match wins. A message containing the key is
                // replaced entirely; authorization and network texts get short readable messages;
                // only otherwise is the text cut. For example, a 150-character message shows its
                // first 100 characters plus «...».
                var msg = ex.Message;
                // Anthropic SDK puede incluir el API key en mensajes de error de autenticación — ocultar antes de mostrar
                if (!string.IsNullOrEmpty(key) && msg.Contains(key)) msg = "[clave oculta]";
                else if (msg.Contains("401") || msg.Contains("Unauthorized")) msg = "API Key inválida o sin permisos.";
                else if (msg.Contains("No such host") || msg.Contains("SocketException")) msg = "Sin conexión a internet.";
                else if (msg.Length > 100) msg = msg[..100] + "...";
                _lblIaEstado.Text = "✘ " + msg; _lblIaEstado.Appearance.ForeColor = System.Drawing.Color.Crimson;
            }
            finally
            {
                // Re-enabled in every outcome, including the timeout and error paths.
                _btnIaProbar.Enabled = true;
            }
        }
    }
}
