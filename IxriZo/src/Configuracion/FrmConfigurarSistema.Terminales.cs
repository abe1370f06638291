/*
 * Builds the "terminal integration" tab of the system configuration form and runs its Mercado Pago
 * actions. CrearTabTerminales creates each editor as a form field, adds it to the tab's layout
 * control, and places it in an item of the root group or of the NetPay or Mercado Pago sub-group.
 * It also hooks buttons, check boxes and the terminal list to handlers. Each Mercado Pago action
 * builds a new MercadoPagoPointService from the current field values through
 * MercadoPagoConfigDesdeForm, so it uses what is on screen and not what was saved. Searching fills
 * the terminal list, and choosing an entry copies its data into the fields that the mode-PDV
 * switch then reads. While it awaits, each action disables its own button and reports through
 * _lblMpEstado.
 */
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using IOPath = System.IO.Path;
using IxriZo.Helpers;
using IxriZo.Bancario;
using IxriZo.Core.Bancario;




namespace IxriZo.Configuracion;

public partial class FrmConfigurarSistema : XtraForm
{
    /// <summary>Página «Integración de terminales»: el proveedor activo y la configuración de cada terminal.</summary>
    private DevExpress.XtraTab.XtraTabPage CrearTabTerminales()
    {
        var page = new DevExpress.XtraTab.XtraTabPage { Text = "Integración de terminales" };
        // CrearLayoutTab returns the layout control and hands back its root group through the out
        // parameter. Every editor below is first added to layout.Controls and then placed in an
        // item of root or one of the two groups.
        var layout = CrearLayoutTab(page, out var root);

        var grpNetpay = new LayoutControlGroup { Text = "NetPay (Spin)" };
        var grpMp = new LayoutControlGroup { Text = "MercadoPago" };

        // DisableTextEditor blocks typing, so the selection can only be one of the three strings
        // added below. Their order fixes the index: 0 is "Ninguno", 1 is NetPay, 2 is MercadoPago.
        _cmbTermProveedor = new ComboBoxEdit
        {
            Properties = { TextEditStyle = TextEditStyles.DisableTextEditor }
        };
        _cmbTermProveedor.Properties.Items.AddRange(new object[]
        {
            "Ninguno",
            "NetPay (Spin)",
            "MercadoPago"
        });
        layout.Controls.Add(_cmbTermProveedor);
        root.AddItem("Proveedor de terminal activo", _cmbTermProveedor);
        root.Add(grpNetpay);
        root.Add(grpMp);

        // ---- NetPay ----
        _chkNetpayHab = new CheckEdit { Text = "Terminal habilitada (cobro de tarjeta integrado)" };
        // NullValuePrompt is only hint text shown while the editor is empty. It is not a default,
        // so a field left blank stays an empty string.
        _txtNetpayUrl = new TextEdit { Properties = { NullValuePrompt = "https://api-154.api-netpay.com" } };
        _txtNetpayStore = new TextEdit { Properties = { NullValuePrompt = "sandbox: 9194" } };
        _txtNetpaySerial = new TextEdit { Properties = { NullValuePrompt = "serie física de la terminal" } };
        _txtNetpayCallback = new TextEdit { Properties = { NullValuePrompt = "https://…/api/netpay/callback" } };
        _txtNetpayUser = new TextEdit { Properties = { NullValuePrompt = "sandbox: Nacional" } };
        _txtNetpayPass = new TextEdit { Properties = { PasswordChar = '●', NullValuePrompt = "sandbox: netpay" } };
        // IsFloatValue = false keeps the wait in whole seconds, and the spin holds it between 10
        // and 600.
        _spnNetpayTimeout = new SpinEdit { Properties = { IsFloatValue = false, MinValue = 10, MaxValue = 600 },
            ToolTip = "Cuánto espera la caja a que el cliente pague en la terminal. Con menos de 200 " +
                      "se esperan 200 segundos: son los 3 minutos que exige NetPay. " +
                      "El cajero puede dejar de esperar antes con Cancelar." };
        _chkNetpaySandbox = new CheckEdit { Text = "Ambiente de pruebas (sandbox)" };
        _chkNetpayComprobantePropio = new CheckEdit
        {
            Text = "Imprimir el comprobante de la tarjeta en la impresora del punto de venta (la terminal no lo imprime)",
            ToolTip = "Para la terminal sin impresora (IM30) o cuando el comprobante debe salir en la impresora del " +
                      "ticket de la caja. A la terminal se le pide no imprimir el comprobante oficial en la venta, la " +
                      "cancelación y la reimpresión. NetPay exige certificar este comprobante antes de usarlo en " +
                      "producción. Desmarcada, lo imprime la terminal."
        };
        _chkNetpayCopiaNegocio = new CheckEdit
        {
            Text = "Imprimir también la copia del negocio",
            ToolTip = "Una segunda impresión con la leyenda «COPIA NEGOCIO», de lo que sí se cobró o se canceló."
        };
        // Hooked here so that any later change to Checked, whether by the user or when values are
        // loaded into the form, raises the handler.
        _chkNetpayComprobantePropio.CheckedChanged += NetpayComprobantePropio_CheckedChanged;
        // Both arrays are sized from NetPayPromocion.PlazosDeNetPay. Position i of the check
        // array, of the minimum-amount array and of the plazo list therefore always refer to the
        // same plazo.
        _chkNetpayMsi = new CheckEdit[NetPayPromocion.PlazosDeNetPay.Count];
        _spnNetpayMsiMin = new SpinEdit[NetPayPromocion.PlazosDeNetPay.Count];
        for (int i = 0; i < NetPayPromocion.PlazosDeNetPay.Count; i++)
        {
            // Tag stores the position i. This lets the one shared NetpayMsi_CheckedChanged handler
            // tell which plazo raised the event.
            _chkNetpayMsi[i] = new CheckEdit
            {
                Text = "Ofrecer " + NetPayPromocion.Rotulo(NetPayPromocion.PlazosDeNetPay[i]),
                Tag = i,
                ToolTip = "Marcada, al cobrar con la terminal una compra que alcance su mínimo, la caja pregunta "
                        + "si es de contado o a meses. Los plazos y sus compras mínimas son los que el negocio tenga "
                        + "pactados con NetPay. No aplica a tarjetas de débito ni a American Express: la terminal "
                        + "declina el cobro y se puede cobrar otra vez de contado."
            };
            _chkNetpayMsi[i].CheckedChanged += NetpayMsi_CheckedChanged;
            // Created disabled. Its range is 0 to 9,999,999, and it uses the "n2" format both for
            // display and for editing, so an amount such as 1500 shows as 1,500.00 in either
            // state.
            _spnNetpayMsiMin[i] = new SpinEdit
            {
                Enabled = false,
                Properties = { MinValue = 0, MaxValue = 9_999_999,
                    DisplayFormat = { FormatType = DevExpress.Utils.FormatType.Numeric, FormatString = "n2" },
                    EditFormat = { FormatType = DevExpress.Utils.FormatType.Numeric, FormatString = "n2" } },
                ToolTip = "El importe del cobro desde el que se ofrece este plazo. En 0 se ofrece en cualquier compra."
            };
        }
        // The tip-cap spin created below starts disabled and stays paired with this check through
        // NetpayPropina_CheckedChanged.
        _chkNetpayPropina = new CheckEdit
        {
            Text = "Mandar a la terminal la propina de cada pago por separado (el comprobante la desglosa)",
            ToolTip = "Aplica al cobro del restaurante, que captura la propina de cada pago. Marcada, a NetPay se le " +
                      "manda el consumo como importe y la propina aparte, y su comprobante las desglosa. Desmarcada —de " +
                      "fábrica— la propina va dentro del importe, como siempre. La documentación de NetPay no dice si la " +
                      "terminal suma la propina al importe: antes de marcarla en producción haga un cobro de prueba y " +
                      "compare lo cobrado. Si la terminal cobrara de menos, la caja lo avisa."
        };
        _chkNetpayPropina.CheckedChanged += NetpayPropina_CheckedChanged;
        // Starts at 25 within a range of 1 to 100, so a fresh form already holds the cap the
        // tooltip describes.
        _spnNetpayPropinaTope = new SpinEdit
        {
            Enabled = false,
            Properties = { MinValue = 1, MaxValue = 100 },
            Value = 25,
            ToolTip = "NetPay admite de fábrica una propina de hasta el 25 % del consumo; subirlo se le pide a "
                    + "NetPay. Una propina mayor que este tope no viaja aparte: se cobra dentro del importe, para que "
                    + "la terminal no rechace el cobro."
        };
        // The authentication string, the callback secret and the refund API key use PasswordChar,
        // so the screen shows only dots and never the value.
        _txtNetpayAuth = new TextEdit { Properties = { PasswordChar = '●', NullValuePrompt = "vacío = el cliente OAuth de NetPay" } };
        _txtNetpayCbSecret = new TextEdit { Properties = { PasswordChar = '●', NullValuePrompt = "opcional: sin él, la espera del cobro es por consulta" } };
        _txtNetpayOAuthPath = new TextEdit { Properties = { NullValuePrompt = "/oauth-service/oauth/token" } };
        _txtNetpaySalePath = new TextEdit { Properties = { NullValuePrompt = "/integration-service/transactions/sale" } };
        _txtNetpayCancelPath = new TextEdit { Properties = { NullValuePrompt = "/integration-service/transactions/cancel" } };
        _txtNetpayReprintPath = new TextEdit { Properties = { NullValuePrompt = "/integration-service/transactions/reprint" } };
        // Takes whole seconds from 0 to 60, where 0 means no wake-up request.
        _spnNetpayWake = new SpinEdit { Properties = { IsFloatValue = false, MinValue = 0, MaxValue = 60 },
            ToolTip = "Antes de cada venta manda a la terminal la reimpresión de una orden que no existe, para " +
                      "encender su pantalla, y espera estos segundos. NetPay no documenta este uso y advierte que una " +
                      "reimpresión con una orden que no es suya puede imprimir un comprobante o traer la respuesta de " +
                      "otra operación. De fábrica en 0 (no se manda): déjelo así, y siempre durante la certificación." };
        _txtNetpayDevApiKey = new TextEdit { Properties = { PasswordChar = '●', NullValuePrompt = "la entrega NetPay; vacía = las devoluciones con tarjeta no se mandan" },
            ToolTip = "La llave de la API de Devoluciones de NetPay. Es otra que las credenciales del cobro: NetPay la " +
                      "entrega al habilitar las devoluciones. Sin ella, la devolución de mercancía de un ticket cobrado " +
                      "con tarjeta sigue como antes: el importe se regresa a mano en la terminal y sale de la caja como " +
                      "«Devuelto»." };
        _txtNetpayDevUrlTicket = new TextEdit { Properties = { NullValuePrompt = "https://sandbox.api-netpay.com/ticket-sandbox/api/print-ticket" },
            ToolTip = "La dirección de «Print-Ticket» de NetPay, con la que se obtiene la orden que pide la " +
                      "devolución. Vacía = la de PRUEBAS; en producción capture la que NetPay entrega con la llave." };
        _txtNetpayDevUrl = new TextEdit { Properties = { NullValuePrompt = "https://sandbox.api-netpay.com/transaction-154/api/credit-api" },
            ToolTip = "La dirección de la devolución de NetPay. Vacía = la de PRUEBAS; en producción capture la que " +
                      "NetPay entrega con la llave." };
        _btnNetpayProbar = new SimpleButton { Text = "Probar conexión", Width = 150 };
        // The async lambda awaits the test. Its continuation returns to the UI thread, so the
        // handler can update the status label directly.
        _btnNetpayProbar.Click += async (_, __) => await ProbarTerminalNetpayAsync();
        _lblNetpayEstado = new LabelControl { Text = string.Empty };
        _lblNetpayEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

        // Every NetPay editor, the test button and the status label must be in layout.Controls
        // before the AddItem calls below place them.
        layout.Controls.AddRange(new Control[]
        {
            _chkNetpayHab, _txtNetpayUrl, _txtNetpayStore, _txtNetpaySerial, _txtNetpayCallback,
            _txtNetpayUser, _txtNetpayPass, _spnNetpayTimeout, _chkNetpaySandbox, _chkNetpayComprobantePropio,
            _chkNetpayCopiaNegocio, _btnNetpayProbar, _lblNetpayEstado, _txtNetpayAuth, _txtNetpayCbSecret,
            _txtNetpayOAuthPath, _txtNetpaySalePath, _txtNetpayCancelPath, _txtNetpayReprintPath, _spnNetpayWake,
            _chkNetpayPropina, _spnNetpayPropinaTope, _txtNetpayDevApiKey, _txtNetpayDevUrlTicket, _txtNetpayDevUrl
        });
        // The per-plazo check boxes and spins are added as whole arrays, because their number
        // comes from PlazosDeNetPay.
        layout.Controls.AddRange(_chkNetpayMsi);
        layout.Controls.AddRange(_spnNetpayMsiMin);

        // TextVisible = false hides the item caption, since the check box shows its own text. The
        // same applies to the other unlabeled items.
        grpNetpay.AddItem(string.Empty, _chkNetpayHab).TextVisible = false;
        grpNetpay.AddItem("Base URL", _txtNetpayUrl);
        grpNetpay.AddItem("URL de retorno (callback)", _txtNetpayCallback);
        grpNetpay.AddItem("StoreId", _txtNetpayStore);
        grpNetpay.AddItem("Serial de terminal", _txtNetpaySerial);
        grpNetpay.AddItem("Usuario (OAuth)", _txtNetpayUser);
        grpNetpay.AddItem("Contraseña (OAuth)", _txtNetpayPass);
        grpNetpay.AddItem("Cadena de autenticación (OAuth)", _txtNetpayAuth);
        grpNetpay.AddItem("Secreto del callback (push)", _txtNetpayCbSecret);
        grpNetpay.AddItem("Ruta OAuth", _txtNetpayOAuthPath);
        grpNetpay.AddItem("Ruta de venta", _txtNetpaySalePath);
        grpNetpay.AddItem("Ruta de cancelación", _txtNetpayCancelPath);
        grpNetpay.AddItem("Ruta de reimpresión", _txtNetpayReprintPath);
        grpNetpay.AddItem("Activar la terminal antes de cobrar (seg; 0 = no)", _spnNetpayWake);
        grpNetpay.AddItem("Espera del pago (seg)", _spnNetpayTimeout);
        grpNetpay.AddItem(string.Empty, _chkNetpaySandbox).TextVisible = false;
        grpNetpay.AddItem(string.Empty, _chkNetpayComprobantePropio).TextVisible = false;
        grpNetpay.AddItem(string.Empty, _chkNetpayCopiaNegocio).TextVisible = false;
        // Each plazo adds its check box and then its minimum-amount spin, so every pair appears
        // together. With two plazos, for example, the order is check 0, spin 0, check 1, spin 1.
        for (int i = 0; i < _chkNetpayMsi.Length; i++)
        {
            grpNetpay.AddItem(string.Empty, _chkNetpayMsi[i]).TextVisible = false;
            // The caption shows the raw plazo number from PlazosDeNetPay. The check box text uses
            // NetPayPromocion.Rotulo instead.
            grpNetpay.AddItem($"Compra mínima para {NetPayPromocion.PlazosDeNetPay[i]} meses ($)", _spnNetpayMsiMin[i]);
        }
        grpNetpay.AddItem(string.Empty, _chkNetpayPropina).TextVisible = false;
        grpNetpay.AddItem("Propina máxima que admite NetPay (% del consumo)", _spnNetpayPropinaTope);
        grpNetpay.AddItem("Llave de la API de devoluciones", _txtNetpayDevApiKey);
        grpNetpay.AddItem("Dirección de Print-Ticket (devoluciones)", _txtNetpayDevUrlTicket);
        grpNetpay.AddItem("Dirección de la devolución", _txtNetpayDevUrl);
        grpNetpay.AddItem(string.Empty, _btnNetpayProbar).TextVisible = false;
        grpNetpay.AddItem(string.Empty, _lblNetpayEstado).TextVisible = false;

        // ---- Mercado Pago Point ----
        _chkMpHab = new CheckEdit { Text = "Terminal habilitada (cobro integrado)" };
        // The Access Token is masked, and MercadoPagoConfigDesdeForm trims it before any call.
        _txtMpToken = new TextEdit { Properties = { PasswordChar = '●', NullValuePrompt = "APP_USR-…" } };
        _txtMpTerminal = new TextEdit { Properties = { NullValuePrompt = "Terminal ID (PDV) — de GET /terminals/v1/list" } };
        _txtMpStore = new TextEdit { Properties = { NullValuePrompt = "opcional" } };
        _txtMpPos = new TextEdit { Properties = { NullValuePrompt = "opcional" } };
        // Takes whole seconds from 15 to 180.
        _spnMpTimeout = new SpinEdit { Properties = { IsFloatValue = false, MinValue = 15, MaxValue = 180 } };
        _chkMpImprimeTerminal = new CheckEdit { Text = "Imprimir voucher en la terminal" };
        _btnMpProbar = new SimpleButton { Text = "Probar conexión", Width = 150 };
        _btnMpProbar.Click += async (_, __) => await ProbarTerminalMpAsync();
        _lblMpEstado = new LabelControl { Text = string.Empty };
        _lblMpEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

        // Las terminales de la cuenta se buscan y se eligen de la lista.
        _btnMpBuscar = new SimpleButton { Text = "Buscar terminales", Width = 150 };
        _btnMpBuscar.Click += async (_, __) => await BuscarTerminalesMpAsync();
        // The entries are TerminalMpItem objects, which ElegirTerminalMp depends on. Typing is
        // disabled, so only a listed terminal can be picked.
        _cmbMpTerminales = new ComboBoxEdit
        {
            Properties = { TextEditStyle = TextEditStyles.DisableTextEditor, NullValuePrompt = "Capture el Access Token y pulse «Buscar terminales»" }
        };
        // This also fires whenever code sets SelectedIndex, including the clearing and reselection
        // done in BuscarTerminalesMpAsync.
        _cmbMpTerminales.SelectedIndexChanged += (_, __) => ElegirTerminalMp();
        _btnMpPdv = new SimpleButton { Text = "Poner en modo PDV", Width = 150 };
        _btnMpPdv.Click += async (_, __) => await PonerTerminalMpEnPdvAsync();

        layout.Controls.AddRange(new Control[]
        {
            _chkMpHab, _txtMpToken, _txtMpTerminal, _txtMpStore, _txtMpPos, _spnMpTimeout,
            _chkMpImprimeTerminal, _btnMpProbar, _lblMpEstado, _btnMpBuscar, _cmbMpTerminales, _btnMpPdv
        });
        grpMp.AddItem(string.Empty, _chkMpHab).TextVisible = false;
        grpMp.AddItem("Access Token", _txtMpToken);
        grpMp.AddItem(string.Empty, _btnMpBuscar).TextVisible = false;
        grpMp.AddItem("Terminales de la cuenta", _cmbMpTerminales);
        grpMp.AddItem("Terminal ID (PDV)", _txtMpTerminal);
        grpMp.AddItem("Store ID (opcional)", _txtMpStore);
        grpMp.AddItem("POS / caja (opcional)", _txtMpPos);
        grpMp.AddItem("Timeout (seg)", _spnMpTimeout);
        grpMp.AddItem(string.Empty, _chkMpImprimeTerminal).TextVisible = false;
        grpMp.AddItem(string.Empty, _btnMpPdv).TextVisible = false;
        grpMp.AddItem(string.Empty, _btnMpProbar).TextVisible = false;
        grpMp.AddItem(string.Empty, _lblMpEstado).TextVisible = false;

        return page;
    }

    /// <summary>
    /// Takes three states. null gives the neutral color for "in progress" or informational text,
    /// true gives the good color and false the bad color.
    /// </summary>
    private void EstadoMp(string texto, bool? bien)
    {
        _lblMpEstado.Text = texto;
        _lblMpEstado.Appearance.ForeColor = bien == null ? ColorSemantico.Neutro : (bien.Value ? ColorSemantico.Bueno : ColorSemantico.Malo);
    }

    /// <summary>Consulta al backend de Mercado Pago las terminales de la cuenta y las pone en la
    /// lista: el Terminal ID se elige de ahí, no se captura a mano.</summary>
    private async Task BuscarTerminalesMpAsync()
    {
        // Disabling the button keeps a second search from starting while the first one is still
        // running. The finally block re-enables it.
        _btnMpBuscar.Enabled = false;
        EstadoMp("Buscando terminales…", null);
        try
        {
            // The service is built from the fields as they are now, so a token typed in but not
            // yet saved is used for the search.
            var (ok, mensaje, terminales) = await new MercadoPagoPointService(MercadoPagoConfigDesdeForm()).ListarTerminalesAsync();

            // The current Terminal ID is read before the list is rebuilt, because clearing the
            // list and reselecting an entry can rewrite that field.
            string capturado = _txtMpTerminal.Text.Trim();
            _cmbMpTerminales.Properties.Items.Clear();
            // Setting -1 raises SelectedIndexChanged. ElegirTerminalMp returns at once because no
            // TerminalMpItem is selected, so the fields stay untouched.
            _cmbMpTerminales.SelectedIndex = -1;
            // Items are added in list order, so combo index i matches terminales[i] in the search
            // loop below.
            foreach (var terminal in terminales)
                _cmbMpTerminales.Properties.Items.Add(new TerminalMpItem(terminal));

            // Si ya había una terminal elegida, se muestra como elegida.
            for (int i = 0; i < terminales.Count; i++)
            {
                // The comparison is ordinal and ignores case, so a captured "abc123" matches
                // "ABC123". The first match wins. Selecting it calls ElegirTerminalMp, which
                // refills store and POS from the fresh data.
                if (string.Equals(terminales[i].Id, capturado, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbMpTerminales.SelectedIndex = i;
                    break;
                }
            }

            // The status shows the good color only when the call succeeded and returned at least
            // one terminal. A success with an empty list shows the service message alone, in the
            // bad color. This also overwrites any status that the reselection above wrote.
            EstadoMp(ok && terminales.Count > 0 ? mensaje + " Elija la de esta caja en «Terminales de la cuenta»." : mensaje,
                     ok && terminales.Count > 0);
        }
        catch (Exception ex)
        {
            // The exception is logged, and the user sees only a generic message.
            AppLogger.Error("[FrmConfigurarSistema] buscar terminales de Mercado Pago", ex);
            EstadoMp("No se pudieron buscar las terminales.", false);
        }
        finally { _btnMpBuscar.Enabled = true; }
    }

    /// <summary>Pasa a los campos de abajo los datos de la terminal elegida y dice si ya está en
    /// modo PDV.</summary>
    private void ElegirTerminalMp()
    {
        // Returns early when nothing is selected, which happens after Clear or after the index is
        // set to -1.
        if (_cmbMpTerminales.SelectedItem is not TerminalMpItem item) return;

        // Overwrites the ID, store and POS fields with the chosen terminal's values.
        _txtMpTerminal.Text = item.Terminal.Id;
        _txtMpStore.Text = item.Terminal.StoreId;
        _txtMpPos.Text = item.Terminal.PosId;

        // A terminal already in PDV mode gets the good color. One that is not gets the neutral
        // color, not the bad color, along with the instruction to switch it.
        EstadoMp(MercadoPagoTerminales.EsPdv(item.Terminal.Modo)
            ? "La terminal elegida ya está en modo PDV."
            : "La terminal elegida no está en modo PDV: así no recibe los cobros del sistema. Pulse «Poner en modo PDV».",
            MercadoPagoTerminales.EsPdv(item.Terminal.Modo) ? true : null);
    }

    /// <summary>Pasa la terminal elegida a modo PDV y la vuelve a buscar, con el modo ya actualizado.</summary>
    private async Task PonerTerminalMpEnPdvAsync()
    {
        // The ID comes from the text field, not the list. It is filled by choosing a terminal, or
        // by whatever is typed there.
        string id = _txtMpTerminal.Text.Trim();
        if (id.Length == 0)
        {
            EstadoMp("Elija primero la terminal: pulse «Buscar terminales» y selecciónela.", false);
            return;
        }

        // Any answer other than Yes cancels the change before anything is sent.
        if (XtraMessageBox.Show(this,
                "Se pondrá la terminal " + id + " en modo PDV en la cuenta de Mercado Pago.\n\n" +
                "En ese modo la terminal cobra lo que el sistema le manda. Para volver a cobrar importes tecleados en " +
                "la propia terminal habrá que regresarla a su modo anterior desde la aplicación de Mercado Pago.\n\n¿Continuar?",
                "Modo PDV", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _btnMpPdv.Enabled = false;
        EstadoMp("Cambiando el modo de la terminal…", null);
        try
        {
            // The call uses the current form values, including the token as typed.
            var (ok, mensaje) = await new MercadoPagoPointService(MercadoPagoConfigDesdeForm()).PonerEnModoPdvAsync(id);
            EstadoMp(mensaje, ok);
            if (ok)
            {
                // The terminal search is repeated so the list shows the new mode. The ID field
                // still holds the terminal, so the search reselects it. _btnMpPdv stays disabled
                // during the search.
                await BuscarTerminalesMpAsync();
                // BuscarTerminalesMpAsync writes its own status, so the success message of the
                // mode change is shown again afterwards.
                EstadoMp(mensaje, true);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmConfigurarSistema] modo PDV de Mercado Pago", ex);
            EstadoMp("No se pudo cambiar el modo de la terminal.", false);
        }
        finally { _btnMpPdv.Enabled = true; }
    }

    /// <summary>
    /// Every text is trimmed, so surrounding spaces never reach the service. TimeoutSeg takes the
    /// spin value, for example 90 gives 90, and falls back to 60 only when that value is 0 or less.
    /// </summary>
    private MercadoPagoPointConfig MercadoPagoConfigDesdeForm() => new()
    {
        Habilitada = _chkMpHab.Checked,
        AccessToken = _txtMpToken.Text.Trim(),
        TerminalId = _txtMpTerminal.Text.Trim(),
        StoreId = _txtMpStore.Text.Trim(),
        PosId = _txtMpPos.Text.Trim(),
        TimeoutSeg = (int)_spnMpTimeout.Value <= 0 ? 60 : (int)_spnMpTimeout.Value,
        ImprimeEnTerminal = _chkMpImprimeTerminal.Checked
    };

    /// <summary>
    /// Unlike the other actions, this one sets its label and color directly instead of through
    /// EstadoMp. On an exception it shows the exception's own message and does not log it.
    /// </summary>
    private async Task ProbarTerminalMpAsync()
    {
        _btnMpProbar.Enabled = false;
        _lblMpEstado.Text = "Probando…";
        _lblMpEstado.Appearance.ForeColor = Color.Gray;
        try
        {
            var (ok, mensaje) = await new MercadoPagoPointService(MercadoPagoConfigDesdeForm()).ProbarConexionAsync();
            _lblMpEstado.Text = mensaje;
            _lblMpEstado.Appearance.ForeColor = ok ? ColorSemantico.Bueno : ColorSemantico.Malo;
        }
        catch (Exception ex)
        {
            _lblMpEstado.Text = ex.Message;
            _lblMpEstado.Appearance.ForeColor = ColorSemantico.Malo;
        }
        finally { _btnMpProbar.Enabled = true; }
    }
}
