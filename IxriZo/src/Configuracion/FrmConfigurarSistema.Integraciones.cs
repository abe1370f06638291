/*
 * Builds the configuration window's integration settings: the bank payment terminal, the
 * delivery-platform tab and the hybrid (local failover plus cloud sync) tab. For the terminal,
 * `TerminalConfigDesdeForm` turns the current control values into a `TerminalConfig`, filling
 * defaults as it goes. That one object feeds the connection test and the key/value pairs, so every
 * consumer sees the same defaults. The two tab builders create controls, store some of them in
 * form fields and place them in layout groups. The hybrid tab's test buttons build or read a
 * connection string and open it on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Helpers;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using IxriZo.Bancario;
using IxriZo.Core.Bancario;
namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        #region NetPay SmartPOS (pagos bancarios)

        /// <summary>
        /// Reads the controls as they are now, saved or not, so a test uses exactly what is on
        /// screen. The base and callback URLs lose any trailing '/', while the default API paths
        /// all begin with one. The timeout is cast to int first: 0 or a negative value becomes 90.
        /// The tip cap becomes 25 when it is 0 or less, and is capped at 100 otherwise, so 150
        /// gives 100 and 12.5 stays 12.5. The business copy is only on when the own-receipt box is
        /// also on. The wake delay gets no fallback, so 0 is kept.
        /// </summary>
        private TerminalConfig TerminalConfigDesdeForm() => new TerminalConfig
        {
            Habilitada = this._chkNetpayHab.Checked,
            BaseUrl = string.IsNullOrWhiteSpace(this._txtNetpayUrl.Text) ? "https://api-154.api-netpay.com"
                      : this._txtNetpayUrl.Text.Trim().TrimEnd('/'),
            StoreId = this._txtNetpayStore.Text.Trim(),
            SerialNumber = this._txtNetpaySerial.Text.Trim(),
            CallbackUrl = this._txtNetpayCallback.Text.Trim().TrimEnd('/'),
            OauthUser = this._txtNetpayUser.Text.Trim(),
            OauthPass = this._txtNetpayPass.Text.Trim(),
            Sandbox = this._chkNetpaySandbox.Checked,
            TimeoutSeg = (int)this._spnNetpayTimeout.Value > 0 ? (int)this._spnNetpayTimeout.Value : 90,
            ComprobanteEnImpresora = this._chkNetpayComprobantePropio.Checked,
            CopiaNegocio = this._chkNetpayComprobantePropio.Checked && this._chkNetpayCopiaNegocio.Checked,
            MesesSinIntereses = this.MesesNetpayDesdeForm(),
            MandarPropina = this._chkNetpayPropina.Checked,
            TopePropinaPct = this._spnNetpayPropinaTope.Value <= 0m ? 25m : Math.Min(100m, this._spnNetpayPropinaTope.Value),

            AuthString = string.IsNullOrWhiteSpace(this._txtNetpayAuth.Text)
                         ? "<NETPAY_AUTH_STRING>" : this._txtNetpayAuth.Text.Trim(),
            CallbackSecret = this._txtNetpayCbSecret.Text.Trim(),
            OAuthPath = RutaNetpay(_txtNetpayOAuthPath, "/oauth-service/oauth/token"),
            SalePath = RutaNetpay(_txtNetpaySalePath, "/integration-service/transactions/sale"),
            CancelPath = RutaNetpay(_txtNetpayCancelPath, "/integration-service/transactions/cancel"),
            ReprintPath = RutaNetpay(_txtNetpayReprintPath, "/integration-service/transactions/reprint"),

            WakeDelaySeg = (int)this._spnNetpayWake.Value,

            DevolucionApiKey = this._txtNetpayDevApiKey.Text.Trim(),
            DevolucionUrlTicket = this._txtNetpayDevUrlTicket.Text.Trim(),
            DevolucionUrl = this._txtNetpayDevUrl.Text.Trim(),
        };

        /// <summary>Ruta del API: lo capturado, o la de fábrica que ya trae el programa.</summary>
        private static string RutaNetpay(DevExpress.XtraEditors.TextEdit t, string omision) =>
            string.IsNullOrWhiteSpace(t.Text) ? omision : t.Text.Trim();

        /// <summary>Lee los plazos MSI marcados y sus mínimos.</summary>
        private string MesesNetpayDesdeForm()
        {
            // Index i of the check array, of the minimum-spin array and of `PlazosDeNetPay` all
            // stand for the same term, so the three must stay the same length and order.
            var msi = new List<PlazoMsi>();
            for (int i = 0; i < this._chkNetpayMsi.Length; i++)
                if (this._chkNetpayMsi[i].Checked)
                    msi.Add(new PlazoMsi(NetPayPromocion.PlazosDeNetPay[i], Math.Max(0m, this._spnNetpayMsiMin[i].Value)));
            // The list keeps the order of the check boxes, and unchecked terms are simply absent.
            return NetPayPromocion.FormatearPlazos(msi);
        }

        /// <summary>Enciende las casillas de plazo y los mínimos guardados.</summary>
        private void MesesNetpayAlForm(string guardado)
        {
            // Inverse of `MesesNetpayDesdeForm`: the saved text is parsed and each fixed term is
            // looked up in the result. Stored terms that match no check box are dropped without
            // notice.
            var plazos = NetPayPromocion.LeerPlazos(guardado);
            for (int i = 0; i < this._chkNetpayMsi.Length; i++)
            {
                int meses = NetPayPromocion.PlazosDeNetPay[i];
                int idx = -1;
                // A linear search that keeps the first match, so if a term appears twice, the
                // first stored minimum wins.
                for (int k = 0; k < plazos.Count; k++) if (plazos[k].Meses == meses) { idx = k; break; }
                this._chkNetpayMsi[i].Checked = idx >= 0;
                // Terms that are not found are cleared to 0, so nothing from an earlier load is
                // left behind in a spin box.
                this._spnNetpayMsiMin[i].Value = idx >= 0 ? plazos[idx].MontoMinimo : 0m;
                // Enabled is set here directly, so the spin state is right even if setting Checked
                // raises no change event.
                this._spnNetpayMsiMin[i].Enabled = idx >= 0;
            }
        }

        private void NetpayMsi_CheckedChanged(object sender, EventArgs e)
        {
            // The handler finds its row through the sender's Tag, which must hold the int index
            // into the spin array. Any other sender, a missing Tag or an index out of range is
            // ignored.
            if (!(sender is DevExpress.XtraEditors.CheckEdit chk
                  && chk.Tag is int i && i >= 0 && i < this._spnNetpayMsiMin.Length)) return;
            this._spnNetpayMsiMin[i].Enabled = chk.Checked;
        }

        /// <summary>Topa la propina solo si la tienda autoriza propina: si no, nada que topar.</summary>
        private void NetpayPropina_CheckedChanged(object sender, EventArgs e)
            => this._spnNetpayPropinaTope.Enabled = this._chkNetpayPropina.Checked;

        /// <summary>La copia de negocio solo se habilita junto con el comprobante propio; si
        /// esta caja no tiene impresora para el ticket, se avisa.</summary>
        private void NetpayComprobantePropio_CheckedChanged(object sender, EventArgs e)
        {
            // Only the business-copy box is enabled or disabled here; its checked value is left as
            // it is. `TerminalConfigDesdeForm` still ignores it whenever the own receipt is off.
            bool propio = this._chkNetpayComprobantePropio.Checked;
            this._chkNetpayCopiaNegocio.Enabled = propio;
            // The warning appears only when the box is turned on. Turning the box off does not
            // clear the status label.
            if (propio && !Pagos.NetPay.ComprobanteNetPayPrinter.HayImpresora())
            {
                this._lblNetpayEstado.Text = "Esta caja no tiene una impresora para el ticket: mientras no la tenga, el comprobante lo seguirá imprimiendo la terminal. Asígnela en Impresión → Configurar impresoras.";
                this._lblNetpayEstado.Appearance.ForeColor = ColorSemantico.Alerta;
            }
        }

        /// <summary>Pares clave/valor de la configuración de la terminal.</summary>
        private List<KeyValuePair<string, string>> ParesNetPay()
        {
            // The pairs come from the full config, so blank fields are written with their
            // defaults, such as the base URL and the paths. Only these ten keys are produced. The
            // password, auth string, callback secret, refund keys and the check-box flags do not
            // appear in this list.
            var cfg = this.TerminalConfigDesdeForm();
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("NETPAY_BASE_URL", cfg.BaseUrl),
                new KeyValuePair<string, string>("NETPAY_STORE_ID", cfg.StoreId),
                new KeyValuePair<string, string>("NETPAY_SERIAL", cfg.SerialNumber),
                new KeyValuePair<string, string>("NETPAY_CALLBACK_URL", cfg.CallbackUrl),
                new KeyValuePair<string, string>("NETPAY_OAUTH_USER", cfg.OauthUser),
                new KeyValuePair<string, string>("NETPAY_OAUTH_PATH", cfg.OAuthPath),
                new KeyValuePair<string, string>("NETPAY_SALE_PATH", cfg.SalePath),
                new KeyValuePair<string, string>("NETPAY_CANCEL_PATH", cfg.CancelPath),
                new KeyValuePair<string, string>("NETPAY_REPRINT_PATH", cfg.ReprintPath),
                new KeyValuePair<string, string>("NETPAY_WAKE_DELAY_SEG", cfg.WakeDelaySeg.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            };
        }

        /// <summary>
        /// Tests the terminal with the unsaved values on screen. The button is disabled during the
        /// await so a second click cannot start an overlapping test.
        /// </summary>
        private async Task ProbarTerminalNetpayAsync()
        {
            this._btnNetpayProbar.Enabled = false;
            this._lblNetpayEstado.Text = "Probando…";
            this._lblNetpayEstado.Appearance.ForeColor = System.Drawing.Color.Gray;
            try
            {
                var svc = new NetPaySmartService(this.TerminalConfigDesdeForm());
                // The service reports success and a message. Exceptions thrown while building the
                // service or during the call are caught below, and their message is shown in the
                // same label.
                var (ok, msg) = await svc.ProbarConexionAsync();
                this._lblNetpayEstado.Text = msg;
                this._lblNetpayEstado.Appearance.ForeColor = ok ? ColorSemantico.Bueno : ColorSemantico.Malo;
            }
            catch (Exception ex)
            {
                this._lblNetpayEstado.Text = ex.Message;
                this._lblNetpayEstado.Appearance.ForeColor = ColorSemantico.Malo;
            }
            finally
            {
                // Runs on success, on failure and on exception, so the button is never left
                // disabled.
                this._btnNetpayProbar.Enabled = true;
            }
        }

        #endregion

        #region Pestaña Plataformas de reparto (Deliverect)

        /// <summary>Pestaña de las plataformas de reparto: la caja receptora, los enlaces
        /// con Deliverect y el reporte de ventas por plataforma.</summary>
        private XtraTabPage CrearTabPlataformasReparto()
        {
            // Display order is set by the `root.Add` calls: the info text first, then this
            // register, then links, then the report. The controls are created in a different
            // order, which does not affect the layout.
            var page = new XtraTabPage { Text = "Plataformas de reparto" };
            var layout = CrearLayoutTab(page, out var root);
            var info = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Las órdenes de Rappi, DiDi Food y Uber Eats llegan por Deliverect al "
                     + "servidor central de IxriZo y esperan en la bandeja de su sucursal "
                     + "hasta que una caja las acepta o las rechaza. Para recibirlas hacen falta "
                     + "tres cosas: la sucursal enlazada con Deliverect (su código), cada canal "
                     + "ligado a su plataforma y UNA caja de la sucursal marcada como receptora, "
                     + "con el plano de mesas abierto.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            info.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            layout.Controls.Add(info);
            // Each control is added to `layout.Controls` and then placed in a group item whose
            // caption is hidden. Both steps are needed for it to show.
            root.AddItem(string.Empty, info).TextVisible = false;

            var grpCaja = new LayoutControlGroup { Text = "Esta caja" };
            var grpEnlaces = new LayoutControlGroup { Text = "Sucursales, canales y plataformas" };
            var grpReporte = new LayoutControlGroup { Text = "Reporte de ventas por plataforma" };
            root.Add(grpCaja);
            root.Add(grpEnlaces);
            root.Add(grpReporte);

            // La comisión estimada aplica el % de comisión que trae HOY el catálogo de cada
            // plataforma; la real la dice la liquidación de cada plataforma.
            this._chkRptPlatComisionEstimada = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Mostrar la comisión ESTIMADA en «Ventas por plataforma» (Reportes de restaurante)",
            };
            var estimInfo = new DevExpress.XtraEditors.LabelControl
            {
                Text = "La estimada es lo cobrado por el % de comisión que tiene HOY cada "
                     + "plataforma en su catálogo. No entra al corte ni a la utilidad: la "
                     + "comisión real la dice la liquidación de cada plataforma. Apagada, el "
                     + "reporte no enseña ni el % ni la estimada.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            estimInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            layout.Controls.AddRange(new Control[] { this._chkRptPlatComisionEstimada, estimInfo });
            grpReporte.AddItem(string.Empty, this._chkRptPlatComisionEstimada).TextVisible = false;
            grpReporte.AddItem(string.Empty, estimInfo).TextVisible = false;

            this._chkRestRecibeOrdenesPlat = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Esta caja RECIBE las órdenes de plataformas (Rappi, DiDi Food, Uber "
                     + "Eats por Deliverect): las avisa y deja aceptarlas o rechazarlas",
            };
            var recibeInfo = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Nace apagada. Enciéndala solo en la caja que atiende las plataformas: "
                     + "en las demás el botón «📲 Plataformas» no aparece y no se consulta nada. "
                     + "Surte efecto al abrir el plano de mesas, o al cerrar esta ventana si se "
                     + "abrió desde él.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            recibeInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            var btnLlaves = new DevExpress.XtraEditors.SimpleButton { Text = "Enlace con Deliverect…" };
            // The link window asks for the permission or a supervisor. The price-list window below
            // goes through an authorizer check instead, because that form needs the authorizer's
            // id.
            btnLlaves.Click += (_, __) => this.AbrirVentanaPlataformas<IxriZo.Restaurante.FrmEnlaceDeliverect>("Enlace con Deliverect");
            var btnPrecios = new DevExpress.XtraEditors.SimpleButton { Text = "Para llevar, domicilio y plataformas…" };
            btnPrecios.Click += (_, __) => AbrirCanalesPedido();
            var info2 = new DevExpress.XtraEditors.LabelControl
            {
                Text = "«Para llevar, domicilio y plataformas» da de alta Rappi, DiDi Food y "
                     + "Uber Eats y elige con qué lista de precios cobra cada una, y también "
                     + "para llevar y domicilio. «Enlace con Deliverect» genera el código de "
                     + "cada sucursal —el que se teclea en Deliverect como identificador del "
                     + "POS— y liga cada canal con su plataforma. Piden FUNC_REST_PLATAFORMAS.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            info2.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            layout.Controls.AddRange(new Control[] { _chkRestRecibeOrdenesPlat, recibeInfo, btnPrecios, btnLlaves, info2 });
            grpCaja.AddItem(string.Empty, _chkRestRecibeOrdenesPlat).TextVisible = false;
            grpCaja.AddItem(string.Empty, recibeInfo).TextVisible = false;
            grpEnlaces.AddItem(string.Empty, btnPrecios).TextVisible = false;
            grpEnlaces.AddItem(string.Empty, btnLlaves).TextVisible = false;
            grpEnlaces.AddItem(string.Empty, info2).TextVisible = false;
            return page;
        }

        private void AbrirCanalesPedido()
        {
            // The permission check returns whether access was granted and the id of whoever
            // authorized it. That id is passed to the form as `IdAutoriza`.
            var (ok, cedula) = RoleGuard.RequirePermissionConAutorizante(
                this, "FUNC_REST_PLATAFORMAS", "Listas de para llevar, domicilio y plataformas");
            if (!ok) return;
            try
            {
                // `using` disposes the modal form once `ShowDialog` returns. Any exception from
                // building or showing it becomes an error box instead of reaching the caller.
                using var f = new IxriZo.Restaurante.FrmCatalogosPlataformas { IdAutoriza = cedula };
                f.ShowDialog(this);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, "Para llevar, domicilio y plataformas",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Abre una ventana de plataformas tras pedir FUNC_REST_PLATAFORMAS o un supervisor.</summary>
        private void AbrirVentanaPlataformas<T>(string descripcion) where T : Form, new()
        {
            // The `new()` constraint lets the method build any parameterless form. Denial returns
            // silently, and the denial UI is left to `RoleGuard`.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_PLATAFORMAS", descripcion)) return;
            try
            {
                using var f = new T();
                f.ShowDialog(this);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, descripcion, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        /// <summary>Pestaña "Modo Híbrido": servidor local de respaldo de esta caja y
        /// sincronización de la tienda con la nube.</summary>
        private XtraTabPage CrearTabHibrido()
        {
            var page = new XtraTabPage { Text = "Modo Híbrido" };
            // Two groups: the local backup server for this register, and the cloud sync that runs
            // only on the store's server machine. Each group has its own test button and status
            // label, and both share `ProbarConexionHibridaAsync`.
            var layout = CrearLayoutTab(page, out var root);
            var info = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Failover por TIENDA: con internet las cajas operan contra la nube; si la red "
                     + "falla, TODAS las cajas de la tienda conmutan JUNTAS al servidor local (semáforo "
                     + "☁/⛁ en el encabezado) y al volver la conexión lo capturado se sincroniza y la "
                     + "tienda regresa sola. Los cambios se guardan en el conexion.ini de ESTA máquina "
                     + "(cadenas cifradas con DPAPI) y aplican al REINICIAR IxriZo.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            info.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            layout.Controls.Add(info);
            root.AddItem(string.Empty, info).TextVisible = false;

            // ---- Grupo 1: la caja --------------------------------------------------
            var g1 = new LayoutControlGroup { Text = "Esta caja — servidor LOCAL de respaldo (failover)" };
            root.Add(g1);

            this._chkHibActivo = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Activar modo híbrido en esta caja (caída y regreso automáticos)",
            };
            this._txtHibServidor = new DevExpress.XtraEditors.TextEdit();
            this._txtHibServidor.Properties.NullValuePrompt = "SERVIDOR\\SQLEXPRESS   o   192.168.1.10,1433";
            this._txtHibBd = new DevExpress.XtraEditors.TextEdit();
            this._txtHibBd.Properties.NullValuePrompt = "IxriZoLocal";
            this._chkHibWinAuth = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Autenticación de Windows (sin usuario/contraseña de SQL)",
            };
            this._txtHibUsuario = new DevExpress.XtraEditors.TextEdit();
            this._txtHibUsuario.Properties.NullValuePrompt = "usuario de SQL Server (p. ej. sa)";
            this._txtHibPassword = new DevExpress.XtraEditors.TextEdit();
            // Masks the SQL password on screen. The user name field is not masked.
            this._txtHibPassword.Properties.PasswordChar = '●';
            this._btnHibProbarLocal = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Probar conexión local",
                Width = 170,
            };
            // An async event-handler lambda; `ProbarConexionHibridaAsync` catches its own
            // connection errors and shows them in the label.
            this._btnHibProbarLocal.Click += async (_, __)
                => await this.ProbarConexionHibridaAsync(local: true);
            this._lblHibEstadoLocal = new DevExpress.XtraEditors.LabelControl
            {
                Text = "",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            this._lblHibEstadoLocal.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // Con autenticación de Windows no se usan usuario ni contraseña de SQL.
            this._chkHibWinAuth.CheckedChanged += (_, __) =>
            {
                // Enabled state changes only when the Windows-auth box changes, so it follows the
                // box from the first toggle on.
                _txtHibUsuario.Enabled = !_chkHibWinAuth.Checked;
                _txtHibPassword.Enabled = !_chkHibWinAuth.Checked;
            };

            layout.Controls.AddRange(new Control[]
            {
                this._chkHibActivo, this._txtHibServidor, this._txtHibBd,
                this._chkHibWinAuth, this._txtHibUsuario, this._txtHibPassword,
                this._btnHibProbarLocal, this._lblHibEstadoLocal,
            });
            g1.AddItem(string.Empty, this._chkHibActivo).TextVisible = false;
            g1.AddItem("Servidor (TCP/IP: nombre\\instancia o IP,puerto)", this._txtHibServidor);
            g1.AddItem("Base de datos local", this._txtHibBd);
            g1.AddItem(string.Empty, this._chkHibWinAuth).TextVisible = false;
            g1.AddItem("Usuario SQL", this._txtHibUsuario);
            g1.AddItem("Contraseña", this._txtHibPassword);
            g1.AddItem(string.Empty, this._btnHibProbarLocal).TextVisible = false;
            g1.AddItem(string.Empty, this._lblHibEstadoLocal).TextVisible = false;

            // ---- Grupo 2: la sincronización (la máquina servidor DE LA TIENDA) ------
            var g2 = new LayoutControlGroup { Text = "Sincronización — SOLO en la máquina servidor de la tienda" };
            root.Add(g2);

            this._chkSyncActivo = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "Esta máquina corre la SINCRONIZACIÓN de la tienda (bajada de catálogos + espejo + subida)",
            };
            this._txtSyncRemoto = new DevExpress.XtraEditors.MemoEdit { Height = 54 };
            this._txtSyncRemoto.Properties.NullValuePrompt =
                "Server=tcp:servidor.database.windows.net,1433;Database=...;User ID=...;Password=...;Encrypt=True";
            this._spnSyncIntervalo = new DevExpress.XtraEditors.SpinEdit();
            // Integer-only spin boxes: the sync interval is limited to 15–3600 seconds and the
            // batch size to 500–50000 rows.
            this._spnSyncIntervalo.Properties.IsFloatValue = false;
            this._spnSyncIntervalo.Properties.MinValue = 15;
            this._spnSyncIntervalo.Properties.MaxValue = 3600;
            this._spnSyncLote = new DevExpress.XtraEditors.SpinEdit();
            this._spnSyncLote.Properties.IsFloatValue = false;
            this._spnSyncLote.Properties.MinValue = 500;
            this._spnSyncLote.Properties.MaxValue = 50000;
            this._btnSyncProbar = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Probar conexión a la nube",
                Width = 190,
            };
            // `local: false` makes the test use the cloud connection string as typed, instead of
            // one built from the fields.
            this._btnSyncProbar.Click += async (_, __)
                => await this.ProbarConexionHibridaAsync(local: false);
            this._lblSyncEstado = new DevExpress.XtraEditors.LabelControl
            {
                Text = "",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            this._lblSyncEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            var nota = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Requisitos de la máquina servidor: su conexion.ini debe apuntar a la BD LOCAL "
                     + "(réplica NUEVA creada con MainScript, sin datos de negocio) y esta cadena apunta "
                     + "a la BD de la NUBE. La primera ronda aprovisiona todo sola (Change Tracking, "
                     + "bandas de identidad, catálogos y espejo). Solo UNA máquina por tienda debe tener "
                     + "esto activo.",
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            nota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            layout.Controls.AddRange(new Control[]
            {
                this._chkSyncActivo, this._txtSyncRemoto, this._spnSyncIntervalo,
                this._spnSyncLote, this._btnSyncProbar, this._lblSyncEstado, nota,
            });
            g2.AddItem(string.Empty, this._chkSyncActivo).TextVisible = false;
            g2.AddItem("Cadena a la NUBE (se cifra con DPAPI al guardar)", this._txtSyncRemoto);
            g2.AddItem("Intervalo de sincronización (seg)", this._spnSyncIntervalo);
            g2.AddItem("Tamaño de lote (filas)", this._spnSyncLote);
            g2.AddItem(string.Empty, this._btnSyncProbar).TextVisible = false;
            g2.AddItem(string.Empty, this._lblSyncEstado).TextVisible = false;
            g2.AddItem(string.Empty, nota).TextVisible = false;
            return page;
        }

        /// <summary>Cadena TCP a la BD LOCAL, armada con los campos de la caja.
        /// Siempre Encrypt; se confía en el certificado del servidor porque SQL Express
        /// trae uno autofirmado.</summary>
        private string ConstruirCadenaLocalDesdeForm()
        {
            // A blank server yields an empty string, which the test method reports as "enter the
            // local server first".
            if (string.IsNullOrWhiteSpace(this._txtHibServidor.Text)) return string.Empty;
            var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = this._txtHibServidor.Text.Trim(),
                InitialCatalog = string.IsNullOrWhiteSpace(this._txtHibBd.Text)
                               ? "IxriZoLocal" : this._txtHibBd.Text.Trim(),
                Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory,
                TrustServerCertificate = true,
                ConnectTimeout = 8,
            };
            // Windows authentication leaves the user and password out of the string. Otherwise the
            // user is trimmed but the password is kept exactly as typed, spaces included.
            if (this._chkHibWinAuth.Checked) b.IntegratedSecurity = true;
            else
            {
                b.UserID = this._txtHibUsuario.Text.Trim();
                b.Password = this._txtHibPassword.Text;
            }
            return b.ConnectionString;
        }

        /// <summary>Botones de prueba de la pestaña híbrida: conectan y muestran la
        /// versión de SQL Server y la base de datos.</summary>
        private async Task ProbarConexionHibridaAsync(bool local)
        {
            // The label and the connection string both come from `local`: true uses the fields of
            // this register, false uses the cloud memo.
            var lbl = local ? this._lblHibEstadoLocal : this._lblSyncEstado;
            string cs = local ? this.ConstruirCadenaLocalDesdeForm() : this._txtSyncRemoto.Text.Trim();
            if (string.IsNullOrWhiteSpace(cs))
            {
                lbl.Text = local ? "✘ Captura el servidor local primero." : "✘ Captura la cadena de conexión primero.";
                return;
            }
            lbl.Text = "Probando…";
            try
            {
                // The blocking open and query run on a worker thread, so the window stays
                // responsive while SQL Server answers or times out.
                string ver = await Task.Run(() =>
                {
                    // Parsing the string again through the builder replaces any timeout written in
                    // the cloud string with 8 seconds. A malformed string throws here and is
                    // reported by the catch below.
                    var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs);
                    // La prueba no espera más de 8 s.
                    b.ConnectTimeout = 8;
                    using (var con = new SqlConnection(b.ConnectionString))
                    {
                        con.Open();
                        // Returns the server's product version and the current database name
                        // joined by " · ". A null scalar becomes an empty string.
                        using (var cmd = new SqlCommand(
                            "SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(30)) + N' · ' + DB_NAME()", con))
                            return cmd.ExecuteScalar()?.ToString() ?? "";
                    }
                });
                lbl.Text = "✔ Conectado — SQL Server " + ver;
                lbl.Appearance.ForeColor = ColorSemantico.Bueno;
            }
            catch (Exception ex)
            {
                // Login, network, timeout and parse errors all end up here as "✘" plus the
                // exception message.
                lbl.Text = "✘ " + ex.Message;
                lbl.Appearance.ForeColor = ColorSemantico.Malo;
            }
        }
    }
}
