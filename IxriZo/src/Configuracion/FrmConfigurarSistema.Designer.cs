using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Inventario;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Configuracion
{
public partial class FrmConfigurarSistema : global::DevExpress.XtraEditors.XtraForm {

        /// <summary>Texto=clave "acciones" que quedó elegido en el radio de traspasos.</summary>
        private string TraspasoAccionElegida()
        {
            return string.Equals(Convert.ToString(_rgTraspasoAlCerrar.EditValue, System.Globalization.CultureInfo.InvariantCulture), "CancelarAutomatico", StringComparison.Ordinal)
                ? "CancelarAutomatico"
                : "BloquearCierre";
        }

        private void AgregarSeccionPortalWebAModulos()
        {
            XtraTabPage pag = null;
            foreach (XtraTabPage t in _tabControl.TabPages)
            {
                if (string.Equals(t.Text, "Módulos", StringComparison.OrdinalIgnoreCase)) { pag = t; break; }
            }
            if (pag == null) { pag = new XtraTabPage { Text = "Módulos" }; _tabControl.TabPages.Add(pag); }

            int y = 8;
            foreach (Control c in pag.Controls) y = Math.Max(y, c.Bottom);
            y += 18;

            var lbl = new LabelControl { Text = "── Portal Web (pedidos en línea) ──", Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(620, 18) };
            lbl.Appearance.Font = TemaTouch.Fuente(9f, bold: true);
            lbl.Appearance.ForeColor = TemaTouch.AzulFuerte;
            y += 28;

            // Toggle de visibilidad del módulo (Ventas → Portal Web).
            var chk = new CheckEdit { Text = "Habilitar módulo Portal Web (ver pedidos web y actualizar su estatus / tracker)", Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(640, 22) };
            bool cargandoPortalWeb = false;
            _cargadoresDiferidos.Add(() =>
            {
                cargandoPortalWeb = true;
                try { chk.Checked = string.Equals(new ConfigService().Get("PORTAL_WEB_HABILITADO"), "TRUE", StringComparison.OrdinalIgnoreCase); }
                catch { }
                finally { cargandoPortalWeb = false; }
            });
            _fueraDeLaHuella.Add(chk);
            chk.CheckedChanged += (_, __) =>
            {
                if (cargandoPortalWeb) return;
                try { new ConfigService().Set("PORTAL_WEB_HABILITADO", chk.Checked ? "TRUE" : "FALSE"); }
                catch (Exception ex) { AppLogger.Debug($"[Config] Portal Web: {ex.Message}"); }
            };
            y += 28;

            var hint = new LabelControl { Text = "El módulo aparece en el menú (Ventas → Portal Web) solo si está habilitado. El cambio aplica al reabrir el menú.", Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(640, 32) };
            hint.Appearance.ForeColor = Color.Gray;

            pag.Controls.Add(lbl);
            pag.Controls.Add(chk);
            pag.Controls.Add(hint);
        }

        /// <summary>Sección «Secretos» bajo Módulos: la llave compartida entre cajas y el botón "Aplicar": guarda la llave en conexion.ini y
        /// migra los secretos que sigan cifrados por máquina o en claro — que es exactamente el dato por caja que hay que arreglar: con llave
        /// cada caja cifra igual, así que una caja nueva anda con solo heredarla.</summary>
        private void AgregarSeccionSecretosAModulos()
        {
            XtraTabPage pag = null;
            foreach (XtraTabPage t in _tabControl.TabPages)
            {
                if (string.Equals(t.Text, "Módulos", StringComparison.OrdinalIgnoreCase)) { pag = t; break; }
            }
            if (pag == null) { pag = new XtraTabPage { Text = "Módulos" }; _tabControl.TabPages.Add(pag); }

            int y = 8;
            foreach (Control c in pag.Controls) y = Math.Max(y, c.Bottom);
            y += 18;
            var lbl = new LabelControl { Text = "── Secretos (llave compartida entre cajas) ──", Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(620, 18) };
            lbl.Appearance.Font = TemaTouch.Fuente(9f, bold: true);
            lbl.Appearance.ForeColor = TemaTouch.AzulFuerte;
            y += 28;

            var lblEstado = new LabelControl { Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(640, 34) };
            y += 40;

            var lblL = new LabelControl { Text = "Llave:", Location = new System.Drawing.Point(16, y + 3), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(120, 18) };
            var txtLlave = new ButtonEdit { Location = new System.Drawing.Point(140, y), Size = new System.Drawing.Size(430, 24) };
            txtLlave.Properties.NullValuePrompt = "Sin llave: los secretos quedan amarrados a esta computadora";
            txtLlave.Properties.UseSystemPasswordChar = true;
            txtLlave.Properties.Buttons.Clear();
            txtLlave.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph) { Caption = "Ver", Width = 40 });
            txtLlave.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph) { Caption = "Copiar", Width = 55 });
            _cargadoresDiferidos.Add(() => { try { txtLlave.EditValue = Cifrado.LlaveConfigurada(); } catch { } });
            _fueraDeLaHuella.Add(txtLlave);
            txtLlave.ButtonClick += (_, e) =>
            {
                if (e.Button.Caption == "Ver" || e.Button.Caption == "Ocultar")
                {
                    txtLlave.Properties.UseSystemPasswordChar = !txtLlave.Properties.UseSystemPasswordChar;
                    e.Button.Caption = txtLlave.Properties.UseSystemPasswordChar ? "Ver" : "Ocultar";
                }
                else
                {
                    try { Clipboard.SetText(txtLlave.Text ?? string.Empty); } catch { }
                }
            };

            var btnGenerar = new SimpleButton { Text = "Generar", Location = new System.Drawing.Point(578, y), Size = new System.Drawing.Size(80, 24) };
            btnGenerar.Click += (_, __) =>
            {
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    var bytes = new byte[16];
                    rng.GetBytes(bytes);
                    txtLlave.Text = Convert.ToBase64String(bytes);
                }
            };
            y += 32;

            // Estado al entrar (fuera del camino de apertura de la ventana) y revisión al tocar "Revisar".
            _cargadoresDiferidos.Add(ActualizarEstadoCifrado);

            var btnAplicar = new SimpleButton { Text = "Aplicar y migrar los secretos de esta caja", Location = new System.Drawing.Point(140, y), Size = new System.Drawing.Size(300, 28) };
            btnAplicar.Click += async (_, __) =>
            {
                lblEstado.Text = "Migrando…";
                try
                {
                    var (migrados, llave) = await Task.Run(() =>
                    {
                        return (new ConfigService().MigrarSecretos(Convert.ToString(txtLlave.EditValue, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty), Cifrado.LlaveConfigurada());
                    });
                    MensajeService.Exito(migrados > 0
                        ? $"Secretos migrados: {migrados}. Ahora están cifrados con la llave indicada y cualquier caja que use la misma llave los puede leer."
                        : (string.IsNullOrEmpty(llave)
                            ? "Llave guardada, pero no hay llave definida: los secretos siguen cifrados por máquina. Escriba una llave para que sean compartibles."
                            : "La llave quedó aplicada y todos los secretos ya están cifrados con ella."));
                }
                catch (Exception ex) { MensajeService.Error($"No se pudo cambiar la llave: {ex.Message}"); }
                finally { ActualizarEstadoCifrado(); }
            };
            var btnAuditar = new SimpleButton { Text = "Revisar", Location = new System.Drawing.Point(448, y), Size = new System.Drawing.Size(90, 28) };
            btnAuditar.Click += (_, __) => ActualizarEstadoCifrado();
            y += 36;

            var hint = new LabelControl { Text = "La llave vive en el conexion.ini de cada caja y NO en la base de datos, a propósito: si estuviera en la base, quien obtenga un respaldo tendría el secreto y su llave en el mismo lugar. Migrar hay que hacerlo desde la caja donde los secretos hoy funcionan — un secreto cifrado por máquina solo lo puede leer esa computadora, así que no hay forma de migrarlo desde otra.", Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(650, 60) };
            hint.Appearance.ForeColor = Color.Gray;

            pag.Controls.Add(lbl);
            pag.Controls.Add(lblEstado);
            pag.Controls.Add(lblL);
            pag.Controls.Add(txtLlave);
            pag.Controls.Add(btnGenerar);
            pag.Controls.Add(btnAplicar);
            pag.Controls.Add(btnAuditar);
            pag.Controls.Add(hint);
        }

        /// <summary>Sección «Actualizaciones automáticas» bajo «Módulos»: la URL del manifiesto (vacía = desactiva el chequeo) y el botón
        /// "Buscar actualizaciones ahora".</summary>
        private void AgregarSeccionActualizacionesAModulos()
        {
            XtraTabPage pag = null;
            foreach (XtraTabPage t in _tabControl.TabPages)
            {
                if (string.Equals(t.Text, "Módulos", StringComparison.OrdinalIgnoreCase)) { pag = t; break; }
            }
            if (pag == null) { pag = new XtraTabPage { Text = "Módulos" }; _tabControl.TabPages.Add(pag); }

            int y = 8;
            foreach (Control c in pag.Controls) y = Math.Max(y, c.Bottom);
            y += 18;

            var lbl = new LabelControl { Text = "── Actualizaciones automáticas ──", Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(620, 18) };
            lbl.Appearance.Font = TemaTouch.Fuente(9f, bold: true);
            lbl.Appearance.ForeColor = TemaTouch.AzulFuerte;
            y += 28;

            var lblU = new LabelControl { Text = "URL del manifiesto:", Location = new System.Drawing.Point(16, y + 3), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(120, 18) };
            var txt = new TextEdit { Location = new System.Drawing.Point(140, y), Size = new System.Drawing.Size(500, 24) };
            txt.Properties.NullValuePrompt = "https://updates.example/latest.manifest.json";
            _cargadoresDiferidos.Add(() => { try { txt.EditValue = _configService.Get(Claves.ACManifiestoUrl); } catch { } });
            txt.Leave += (_, __) =>
            {
                try { _configService.Set(Claves.ACManifiestoUrl, string.IsNullOrWhiteSpace(txt.Text) ? null : txt.Text.Trim()); }
                catch (Exception ex) { AppLogger.Debug($"[Config] AC_MANIFIESTO_URL: {ex.Message}"); }
            };
            _fueraDeLaHuella.Add(txt);
            y += 32;

            var btn = new SimpleButton { Text = "Buscar actualizaciones ahora", Location = new System.Drawing.Point(140, y), Size = new System.Drawing.Size(200, 26) };
            btn.Click += async (_, __) =>
            {
                // Persiste la URL antes de comprobar: el chequeo lee la BD, no el campo del formulario.
                try { _configService.Set(Claves.ACManifiestoUrl, string.IsNullOrWhiteSpace(txt.Text) ? null : txt.Text.Trim()); } catch { }
                await SharedFormActions.ComprobarYOfrecerActualizacionAsync(Cursor, manual: true);
            };
            y += 34;

            var hint = new LabelControl { Text = "Al detectar una versión más nueva, IxriZo ofrece instalarla (descarga, verifica el SHA-256 y aplica con respaldo). Deje el campo vacío para desactivar el chequeo.", Location = new System.Drawing.Point(16, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new System.Drawing.Size(640, 32) };
            hint.Appearance.ForeColor = Color.Gray;

            pag.Controls.Add(lbl);
            pag.Controls.Add(lblU);
            pag.Controls.Add(txt);
            pag.Controls.Add(btn);
            pag.Controls.Add(hint);
        }

        private void AgregarSeccionIaAModulos()
        {
            XtraTabPage pag = null;
            foreach (XtraTabPage t in _tabControl.TabPages)
            {
                if (string.Equals(t.Text, "Módulos", StringComparison.OrdinalIgnoreCase)) { pag = t; break; }
            }
            if (pag == null) { pag = new XtraTabPage { Text = "Módulos" }; _tabControl.TabPages.Add(pag); }
            pag.AutoScroll = true;

            int y = 8;
            foreach (Control c in pag.Controls) y = Math.Max(y, c.Bottom);
            y += 18;

            int x = 16;
            const int valorX = 170;
            const int anchoCampos = 380;

            var lbl = new LabelControl { Text = "── Inteligencia Artificial (Claude / Anthropic) ──", Location = new Point(x, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(620, 18) };
            lbl.Appearance.Font = TemaTouch.Fuente(9f, bold: true);
            lbl.Appearance.ForeColor = TemaTouch.AzulFuerte;
            y += 28;

            var lblKey = new LabelControl { Text = "API Key Anthropic:", Location = new Point(x, y + 4), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(150, 20) };
            _txtIaApiKey = new ButtonEdit { Location = new Point(valorX, y), Size = new Size(anchoCampos, 24) };
            _txtIaApiKey.Properties.UseSystemPasswordChar = true;
            _txtIaApiKey.Properties.PasswordChar = '•';
            _txtIaApiKey.Properties.Buttons.Add(new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Glyph) { Caption = "👁", Width = 28 });
            _txtIaApiKey.ButtonClick += (_, __) =>
            {
                _iaClaveVisible = !_iaClaveVisible;
                _txtIaApiKey.Properties.UseSystemPasswordChar = !_iaClaveVisible;
                _txtIaApiKey.Properties.PasswordChar = _iaClaveVisible ? '\0' : '•';
            };
            y += 34;

            _chkIaActiva = new CheckEdit { Text = "Habilitar asistencia de IA (mapeo CFDI, alertas de stock, órdenes de compra y caducidades)", Location = new Point(x, y), Size = new Size(620, 22) };
            y += 30;

            var lblModel = new LabelControl { Text = "Modelo Claude:", Location = new Point(x, y + 4), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(150, 20) };
            _txtIaModelo = new TextEdit { Location = new Point(valorX, y), Size = new Size(anchoCampos, 24) };
            _txtIaModelo.ToolTip = "Ejemplos: claude-sonnet-5 (equilibrado; el de fábrica si se deja vacío), claude-haiku-4-5 (rápido/económico)";
            y += 34;

            var lblConf = new LabelControl { Text = "Confianza mínima (0–100%):", Location = new Point(x, y + 4), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(150, 20) };
            _spnIaConfianza = new SpinEdit { Location = new Point(valorX, y), Size = new Size(110, 24) };
            _spnIaConfianza.Properties.MinValue = Decimal.Zero;
            _spnIaConfianza.Properties.MaxValue = Decimal.One;
            _spnIaConfianza.Properties.Increment = 0.05M;
            _spnIaConfianza.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnIaConfianza.Properties.DisplayFormat.FormatString = "P0";
            y += 36;

            _btnIaProbar = new SimpleButton { Text = "Probar conexión", Location = new Point(x, y), Size = new Size(150, 28) };
            _btnIaProbar.Click += BtnIaProbar_Click;
            _lblIaEstado = new LabelControl { Text = string.Empty, Location = new Point(x + 160, y + 5), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(440, 20) };
            y += 38;

            var hint = new LabelControl { Text = "La API Key se guarda cifrada en la base y nunca aparece en la bitácora. Se guarda con el botón «Guardar» de esta ventana.", Location = new Point(x, y), AutoSizeMode = LabelAutoSizeMode.Horizontal, Size = new Size(620, 32) };
            hint.Appearance.ForeColor = System.Drawing.Color.Gray;

            pag.Controls.AddRange(new Control[] { lbl, lblKey, _txtIaApiKey, _chkIaActiva, lblModel, _txtIaModelo, lblConf, _spnIaConfianza, _btnIaProbar, _lblIaEstado, hint });
        }
    }
}
