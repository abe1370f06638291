/*
 * Runs a settings window for paying with a customer's balance through a remote service. On load it
 * fills the fields from the stored configuration and lists charges that were never confirmed.
 * Typing a key relabels which environment it targets. The test button checks the connection using
 * the unsaved field values. Save validates and normalizes the inputs, encrypts the key, and writes
 * five scoped settings. If loading fails, the Save button is disabled so blank fields cannot
 * overwrite the real configuration.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Lanvevik
{
    /// <summary>
    /// Configuración del cobro con saldo Lanvevik Mivimex: estado de la conexión, datos del
    /// negocio, clave de acceso y prueba de conexión en línea.
    /// </summary>
    public sealed class FrmLanvevikConfig : XtraForm
    {
        private IContainer components;
        private TableLayoutPanel tlpRaiz;
        private CheckBox chkHabilitada;
        private LabelControl lblNegocio;
        private TextEdit txtNegocio;
        private LabelControl lblBaseUrl;
        private TextEdit txtBaseUrl;
        private LabelControl lblApiKey;
        private TextEdit txtApiKey;
        private CheckBox chkVerApiKey;
        private LabelControl lblTimeout;
        private SpinEdit spnTimeout;
        private LabelControl lblAmbiente;
        private TableLayoutPanel tlpProbar;
        private SimpleButton btnProbar;
        private LabelControl lblEstado;
        private LabelControl lblInciertos;
        private GridControl gridInciertos;
        private GridView vistaInciertos;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnGuardar;
        private SimpleButton btnCerrar;

        /// <summary>
        /// InitializeComponent must run first, because ConfigurarUi styles controls that only exist
        /// after it has built them.
        /// </summary>
        public FrmLanvevikConfig()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Sets the styling that is not in InitializeComponent: the URL prompt, the bold
        /// environment font, and the starting colors of the status and unconfirmed-charges labels.
        /// </summary>
        private void ConfigurarUi()
        {
            txtBaseUrl.Properties.NullValuePrompt = "https://saldo-socios.example/api/v1";

            // Ambiente real vs pruebas: el dato que no puede pasar por alto un cajero.
            lblAmbiente.Appearance.Font = TemaTouch.Fuente(9.5f, bold: true);
            lblAmbiente.Appearance.Options.UseFont = true;
            Pintar(lblEstado, TemaTouch.TextoTenue);
            Pintar(lblInciertos, ColorSemantico.Alerta);
        }

        /// <summary>
        /// DevExpress ignores Appearance.ForeColor unless UseForeColor is also set, so every color
        /// change here goes through this helper.
        /// </summary>
        private static void Pintar(LabelControl l, Color color)
        {
            l.Appearance.ForeColor = color;
            l.Appearance.Options.UseForeColor = true;
        }

        private void FrmLanvevikConfig_Load(object sender, EventArgs e)
        {
            try
            {
                CargarValores();
            }
            catch (Exception ex)
            {
                // Si la lectura falló y aun así se pudiera guardar, los valores que se
                // ven se escribirían encima de la configuración real. Se deshabilita
                // hasta que se vuelva a abrir la ventana y se pueda cargar de verdad.
                btnGuardar.Enabled = false;
                ErroresUi.Mostrar(this, "FrmLanvevikConfig.Load",
                    "No se pudo leer la configuración de Lanvevik Mivimex. Para no guardar " +
                    "encima datos incompletos, «Guardar» queda deshabilitado: cierre " +
                    "la ventana y vuelva a abrirla.", ex);
            }
            // Runs even when loading the settings failed, because the unconfirmed charges come
            // from a separate read that can still succeed.
            RefrescarInciertos();
        }

        /// <summary>
        /// Fires on every edit, including the one CargarValores triggers when it sets the text, so
        /// the environment label always matches the current key.
        /// </summary>
        private void txtApiKey_EditValueChanged(object sender, EventArgs e)
        {
            PintarAmbiente();
        }

        private void chkVerApiKey_CheckedChanged(object sender, EventArgs e)
        {
            // Checked shows the key in plain text; unchecked masks it again, which is the designer
            // default.
            txtApiKey.Properties.UseSystemPasswordChar = !chkVerApiKey.Checked;
        }

        /// <summary>
        /// ProbarAsync catches failures of the connection test itself and reports them on the form.
        /// </summary>
        private async void btnProbar_Click(object sender, EventArgs e)
        {
            await ProbarAsync();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            // Defensa en profundidad: aunque el botón ya esté deshabilitado, el
            // evento podría llegar por otra vía (atajo de teclado, clic programado);
            // sin esta guarda retomaría el flujo de guardado y reescribiría encima
            // de los valores reales con el formulario vacío del error de carga.
            if (!btnGuardar.Enabled)
            {
                return;
            }
            Guardar();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// May throw from the load call; FrmLanvevikConfig_Load catches that and disables Save.
        /// PintarAmbiente is called again at the end so the label is refreshed even if setting the
        /// text raised no change event.
        /// </summary>
        private void CargarValores()
        {
            LanvevikConfig cfg = LanvevikConfig.Cargar();
            chkHabilitada.Checked = cfg.Habilitada;
            txtBaseUrl.Text = cfg.BaseUrl;
            txtApiKey.Text = cfg.ApiKey;
            txtNegocio.Text = cfg.Negocio;
            spnTimeout.EditValue = cfg.TimeoutSeg;
            PintarAmbiente();
        }

        /// <summary>
        /// Checks run in order: normalize the inputs, require a key when the feature is enabled,
        /// warn about per-machine encryption, then write. Any early return leaves the stored
        /// settings untouched.
        /// </summary>
        private void Guardar()
        {
            string apiKey = (txtApiKey.Text ?? "").Trim();
            // A trailing slash is dropped, so "…/api/v1/" is stored as "…/api/v1". A blank field
            // falls back to the same default that ProbarAsync uses.
            string baseUrl = (txtBaseUrl.Text ?? "").Trim().TrimEnd('/');
            if (baseUrl.Length == 0)
            {
                baseUrl = "https://saldo-socios.example/api/v1";
            }

            // A key is required only when the checkbox is on. With it off, an empty key can be
            // saved.
            if (chkHabilitada.Checked && apiKey.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Capture la API key que le entregó Lanvevik Mivimex, o desactive la casilla.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtApiKey.Focus();
                return;
            }

            // Sin SECRETOS_KEY el SecretProtector cifra la key con la llave de esta
            // computadora: las OTRAS cajas de la tienda no podrán usar el cobro con
            // saldo. Guardarlo así en silencio deja a la tienda con la mitad de sus
            // cajas sin el cobro y a nadie avisa.
            if (apiKey.Length > 0
                && !SecretProtector.HayLlaveDeDespliegue()
                && XtraMessageBox.Show(this,
                    "Esta caja no tiene SECRETOS_KEY en conexion.ini, así que la API key " +
                    "se va a cifrar con la llave de ESTA computadora y las demás cajas " +
                    "de la tienda NO podrán leerla: el cobro con saldo Lanvevik solo " +
                    "funcionaría aquí.\n\nLo correcto es poner el MISMO SECRETOS_KEY en " +
                    "todas las cajas y capturar la key una vez.\n\n¿Guardar de todos modos?",
                    "Cifrado por máquina", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                    != DialogResult.Yes)
            {
                // Any answer other than Yes, including closing the dialog, cancels before anything
                // is written.
                return;
            }

            try
            {
                var config = new ConfigService();
                // Both parts of the returned tuple are passed to each of the five writes, so all
                // the settings go to the same scope.
                var ctx = ConfigService.ContextoScope();
                config.SetScoped("LANVEVIK_HABILITADA",
                    chkHabilitada.Checked ? "1" : "0", ctx.Item1, ctx.Item2);
                config.SetScoped("LANVEVIK_BASE_URL", baseUrl, ctx.Item1, ctx.Item2);
                // Only a non-empty key goes through SecretProtector.Protect; an empty key is
                // stored as an empty string.
                config.SetScoped("LANVEVIK_API_KEY",
                    apiKey.Length == 0 ? "" : SecretProtector.Protect(apiKey), ctx.Item1, ctx.Item2);
                config.SetScoped("LANVEVIK_NEGOCIO",
                    (txtNegocio.Text ?? "").Trim(), ctx.Item1, ctx.Item2);
                // A null spin value becomes 30; otherwise the integral decimal is written as text,
                // so 45m is stored as "45".
                config.SetScoped("LANVEVIK_TIMEOUT_SEG",
                    Convert.ToInt32(spnTimeout.EditValue ?? 30)
                        .ToString(),
                    ctx.Item1, ctx.Item2);

                XtraMessageBox.Show(this, "Configuración guardada.",
                    "Lanvevik Mivimex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Repaints the environment label from the key still in the field; it does not
                // reload the stored values.
                PintarAmbiente();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmLanvevikConfig.Guardar",
                    "No se pudo guardar la configuración de Lanvevik Mivimex.", ex);
            }
        }

        /// <summary>
        /// Derives the label text and color from the field's key alone. A blank or whitespace-only
        /// key gets the dim "will not operate" notice and is never classified.
        /// </summary>
        private void PintarAmbiente()
        {
            string apiKey = (txtApiKey.Text ?? "").Trim();
            if (apiKey.Length == 0)
            {
                lblAmbiente.Text = "Sin API key: el cobro con saldo Lanvevik no va a operar.";
                Pintar(lblAmbiente, TemaTouch.TextoTenue);
                return;
            }

            // A throwaway LanvevikConfig is built only to read the environment it derives from the
            // key. Nothing is loaded or saved here.
            string ir = new LanvevikConfig { ApiKey = apiKey }.Ambiente;
            // Only the exact strings "TEST" and "LIVE" are recognized. Any other value, including
            // null, falls to the red warning.
            switch (ir)
            {
                case "TEST":
                    lblAmbiente.Text = "MODO PRUEBAS (kj_test_): los cargos NO mueven " +
                                       "dinero real.";
                    Pintar(lblAmbiente, ColorSemantico.Alerta);
                    break;
                case "LIVE":
                    lblAmbiente.Text = "PRODUCCIÓN (kj_live_): los cargos SÍ descuentan " +
                                       "saldo real del socio.";
                    Pintar(lblAmbiente, ColorSemantico.Bueno);
                    break;
                default:
                    lblAmbiente.Text = "La API key no empieza con kj_test_ ni con " +
                                       "kj_live_, así que no se puede saber si los cargos " +
                                       "mueven dinero real. Confirme la key con " +
                                       "Lanvevik Mivimex.";
                    Pintar(lblAmbiente, ColorSemantico.Malo);
                    break;
            }
        }

        private async System.Threading.Tasks.Task ProbarAsync()
        {
            // Returns before the button is disabled, so the finally block, which re-enables it, is
            // never reached on this path.
            string apiKey = (txtApiKey.Text ?? "").Trim();
            if (apiKey.Length == 0)
            {
                lblEstado.Text = "Capture la API key antes de probar.";
                return;
            }

            // Disabling the button prevents a second test from starting while one is still
            // awaiting.
            btnProbar.Enabled = false;
            lblEstado.Text = "Probando…";
            try
            {
                // La prueba usa los valores del formulario, no los guardados: así se puede
                // validar la conexión antes de guardar. Se arma un objeto directo, no se
                // depende de lo que esté en BD.
                string baseUrl = (txtBaseUrl.Text ?? "").Trim().TrimEnd('/');
                // Habilitada is true whatever the checkbox says, and Negocio is not copied, so the
                // test depends only on the URL, key and timeout.
                LanvevikConfig prueba = new LanvevikConfig
                {
                    Habilitada = true,
                    BaseUrl = baseUrl.Length > 0 ? baseUrl : "https://saldo-socios.example/api/v1",
                    ApiKey = apiKey,
                    TimeoutSeg = Convert.ToInt32(spnTimeout.EditValue ?? 30),
                };

                var servicio = new LanvevikService(prueba);
                ValueTuple<bool, string> resultado =
                    await servicio.ProbarConexionAsync(System.Threading.CancellationToken.None);
                // The window may have been closed during the await; updating controls on a
                // disposed form would throw.
                if (IsDisposed)
                {
                    return;
                }
                // Item2 is shown unchanged. Item1 only decides whether it is colored good or bad.
                lblEstado.Text = resultado.Item2;
                Pintar(lblEstado, resultado.Item1 ? ColorSemantico.Bueno : ColorSemantico.Malo);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }
                // The folio returned by ErroresUi.Mostrar is repeated in the label so the cashier
                // can quote it after dismissing the dialog.
                string folio = ErroresUi.Mostrar(this, "FrmLanvevikConfig.Probar",
                    "No se pudo probar la conexión con Lanvevik Mivimex.", ex);
                lblEstado.Text = "No se pudo probar la conexión (folio " + folio + ").";
                Pintar(lblEstado, ColorSemantico.Malo);
            }
            finally
            {
                // The same disposal check applies here, because finally runs after the early
                // returns above.
                if (!IsDisposed)
                {
                    btnProbar.Enabled = true;
                }
            }
        }

        private void RefrescarInciertos()
        {
            try
            {
                // If the read throws, the method returns before formatting, and the grid keeps its
                // previous DataSource (none on first load).
                gridInciertos.DataSource = TransaccionLanvevikRepo.ObtenerInciertos(60);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmLanvevikConfig.Inciertos",
                    "No se pudieron leer los cargos sin confirmar. Que la lista se " +
                    "vea vacía NO significa que no haya: verifíquelos con Lanvevik Mivimex.", ex);
                return;
            }

            // El título y el alineado de cada columna son PRESENTACIÓN, no datos: si la
            // capa visual falla, el grid igual muestra las filas y el fallo se lleva al Log.
            // Va en un try solo, para que un fallo de datos reales no quede escondido.
            try
            {
                GridViewHelper.AplicarTitulos(vistaInciertos);
                GridViewHelper.AplicarFormatoPorNaturaleza(vistaInciertos);
            }
            catch (Exception ex)
            {
                // Only the message goes to the debug log; the rows stay visible without titles or
                // alignment.
                AppLogger.Debug("[Lanvevik] formato de la lista de inciertos: " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The root table has 2 columns and 11 rows. Row 9 is the only percentage row, so the grid
        /// takes all leftover height. AcceptButton makes Enter raise btnGuardar_Click, which is why
        /// that handler rechecks Enabled. The timeout spinner accepts integers from 5 to 120.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new TableLayoutPanel();
            chkHabilitada = new CheckBox();
            lblNegocio = new LabelControl();
            txtNegocio = new TextEdit();
            lblBaseUrl = new LabelControl();
            txtBaseUrl = new TextEdit();
            lblApiKey = new LabelControl();
            txtApiKey = new TextEdit();
            chkVerApiKey = new CheckBox();
            lblTimeout = new LabelControl();
            spnTimeout = new SpinEdit();
            lblAmbiente = new LabelControl();
            tlpProbar = new TableLayoutPanel();
            btnProbar = new SimpleButton();
            lblEstado = new LabelControl();
            lblInciertos = new LabelControl();
            gridInciertos = new GridControl();
            vistaInciertos = new GridView();
            flpBotones = new FlowLayoutPanel();
            btnGuardar = new SimpleButton();
            btnCerrar = new SimpleButton();
            tlpRaiz.SuspendLayout();
            ((ISupportInitialize)txtNegocio.Properties).BeginInit();
            ((ISupportInitialize)txtBaseUrl.Properties).BeginInit();
            ((ISupportInitialize)txtApiKey.Properties).BeginInit();
            ((ISupportInitialize)spnTimeout.Properties).BeginInit();
            tlpProbar.SuspendLayout();
            ((ISupportInitialize)gridInciertos).BeginInit();
            ((ISupportInitialize)vistaInciertos).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            // tlpRaiz
            tlpRaiz.ColumnCount = 2;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(chkHabilitada, 0, 0);
            tlpRaiz.Controls.Add(lblNegocio, 0, 1);
            tlpRaiz.Controls.Add(txtNegocio, 1, 1);
            tlpRaiz.Controls.Add(lblBaseUrl, 0, 2);
            tlpRaiz.Controls.Add(txtBaseUrl, 1, 2);
            tlpRaiz.Controls.Add(lblApiKey, 0, 3);
            tlpRaiz.Controls.Add(txtApiKey, 1, 3);
            tlpRaiz.Controls.Add(chkVerApiKey, 1, 4);
            tlpRaiz.Controls.Add(lblTimeout, 0, 5);
            tlpRaiz.Controls.Add(spnTimeout, 1, 5);
            tlpRaiz.Controls.Add(lblAmbiente, 0, 6);
            tlpRaiz.Controls.Add(tlpProbar, 0, 7);
            tlpRaiz.Controls.Add(lblInciertos, 0, 8);
            tlpRaiz.Controls.Add(gridInciertos, 0, 9);
            tlpRaiz.Controls.Add(flpBotones, 0, 10);
            tlpRaiz.Dock = DockStyle.Fill;
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new Padding(16, 12, 16, 12);
            tlpRaiz.RowCount = 11;
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            tlpRaiz.Size = new Size(704, 661);
            tlpRaiz.TabIndex = 0;

            // chkHabilitada
            chkHabilitada.Anchor = AnchorStyles.Left;
            chkHabilitada.AutoSize = true;
            tlpRaiz.SetColumnSpan(chkHabilitada, 2);
            chkHabilitada.FlatStyle = FlatStyle.System;
            chkHabilitada.Name = "chkHabilitada";
            chkHabilitada.TabIndex = 0;
            chkHabilitada.Text = "Cobrar con saldo Lanvevik Mivimex en este punto de venta";

            // lblNegocio
            lblNegocio.Anchor = AnchorStyles.Left;
            lblNegocio.Name = "lblNegocio";
            lblNegocio.TabIndex = 1;
            lblNegocio.Text = "Nombre del negocio:";

            // txtNegocio
            txtNegocio.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtNegocio.Name = "txtNegocio";
            txtNegocio.Properties.NullValuePrompt = "Como lo registró Lanvevik Mivimex (informativo)";
            txtNegocio.Size = new Size(490, 24);
            txtNegocio.TabIndex = 2;

            // lblBaseUrl
            lblBaseUrl.Anchor = AnchorStyles.Left;
            lblBaseUrl.Name = "lblBaseUrl";
            lblBaseUrl.TabIndex = 3;
            lblBaseUrl.Text = "URL de la API:";

            // txtBaseUrl
            txtBaseUrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtBaseUrl.Name = "txtBaseUrl";
            txtBaseUrl.Size = new Size(490, 24);
            txtBaseUrl.TabIndex = 4;

            // lblApiKey
            lblApiKey.Anchor = AnchorStyles.Left;
            lblApiKey.Name = "lblApiKey";
            lblApiKey.TabIndex = 5;
            lblApiKey.Text = "API key:";

            // txtApiKey
            txtApiKey.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtApiKey.Name = "txtApiKey";
            txtApiKey.Properties.NullValuePrompt = "kj_live_… o kj_test_…";
            txtApiKey.Properties.UseSystemPasswordChar = true;
            txtApiKey.Size = new Size(490, 24);
            txtApiKey.TabIndex = 6;
            txtApiKey.EditValueChanged += txtApiKey_EditValueChanged;

            // chkVerApiKey
            chkVerApiKey.Anchor = AnchorStyles.Left;
            chkVerApiKey.AutoSize = true;
            chkVerApiKey.FlatStyle = FlatStyle.System;
            chkVerApiKey.Name = "chkVerApiKey";
            chkVerApiKey.TabIndex = 7;
            chkVerApiKey.Text = "Ver la API key";
            chkVerApiKey.CheckedChanged += chkVerApiKey_CheckedChanged;

            // lblTimeout
            lblTimeout.Anchor = AnchorStyles.Left;
            lblTimeout.Name = "lblTimeout";
            lblTimeout.TabIndex = 8;
            lblTimeout.Text = "Tiempo de espera (seg):";

            // spnTimeout
            spnTimeout.Anchor = AnchorStyles.Left;
            spnTimeout.EditValue = 0m;
            spnTimeout.Name = "spnTimeout";
            spnTimeout.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo)
            });
            spnTimeout.Properties.IsFloatValue = false;
            spnTimeout.Properties.MaxValue = 120m;
            spnTimeout.Properties.MinValue = 5m;
            spnTimeout.Size = new Size(100, 24);
            spnTimeout.TabIndex = 9;

            // lblAmbiente
            lblAmbiente.Appearance.Options.UseTextOptions = true;
            lblAmbiente.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblAmbiente.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblAmbiente, 2);
            lblAmbiente.Dock = DockStyle.Fill;
            lblAmbiente.Name = "lblAmbiente";
            lblAmbiente.TabIndex = 10;

            // tlpProbar
            tlpProbar.ColumnCount = 2;
            tlpRaiz.SetColumnSpan(tlpProbar, 2);
            tlpProbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            tlpProbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpProbar.Controls.Add(btnProbar, 0, 0);
            tlpProbar.Controls.Add(lblEstado, 1, 0);
            tlpProbar.Dock = DockStyle.Fill;
            tlpProbar.Margin = new Padding(0);
            tlpProbar.Name = "tlpProbar";
            tlpProbar.RowCount = 1;
            tlpProbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpProbar.Size = new Size(672, 52);
            tlpProbar.TabIndex = 11;

            // btnProbar
            btnProbar.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnProbar.Name = "btnProbar";
            btnProbar.Size = new Size(150, 32);
            btnProbar.TabIndex = 0;
            btnProbar.Text = "Probar conexión";
            btnProbar.Click += btnProbar_Click;

            // lblEstado
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.VAlignment = VertAlignment.Top;
            lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
            lblEstado.Dock = DockStyle.Fill;
            lblEstado.Name = "lblEstado";
            lblEstado.TabIndex = 1;

            // lblInciertos
            lblInciertos.Appearance.Options.UseTextOptions = true;
            lblInciertos.Appearance.TextOptions.VAlignment = VertAlignment.Top;
            lblInciertos.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblInciertos.AutoSizeMode = LabelAutoSizeMode.None;
            tlpRaiz.SetColumnSpan(lblInciertos, 2);
            lblInciertos.Dock = DockStyle.Fill;
            lblInciertos.Name = "lblInciertos";
            lblInciertos.TabIndex = 12;
            lblInciertos.Text = "Cargos SIN CONFIRMAR — salieron a Lanvevik Mivimex y no hubo respuesta, " +
                                "así que PUDIERON aplicarse. Verifíquelos con Lanvevik Mivimex antes de " +
                                "volver a cobrarle al socio.";

            // gridInciertos
            tlpRaiz.SetColumnSpan(gridInciertos, 2);
            gridInciertos.Dock = DockStyle.Fill;
            gridInciertos.MainView = vistaInciertos;
            gridInciertos.Name = "gridInciertos";
            gridInciertos.Size = new Size(666, 150);
            gridInciertos.TabIndex = 13;
            gridInciertos.ViewCollection.AddRange(new BaseView[] { vistaInciertos });

            // vistaInciertos
            vistaInciertos.GridControl = gridInciertos;
            vistaInciertos.Name = "vistaInciertos";
            vistaInciertos.OptionsBehavior.Editable = false;
            vistaInciertos.OptionsView.ShowGroupPanel = false;

            // flpBotones
            tlpRaiz.SetColumnSpan(flpBotones, 2);
            flpBotones.Controls.Add(btnGuardar);
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Fill;
            flpBotones.Margin = new Padding(0, 6, 0, 0);
            flpBotones.Name = "flpBotones";
            flpBotones.TabIndex = 14;

            // btnGuardar
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(120, 34);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;

            // btnCerrar
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Margin = new Padding(12, 3, 3, 3);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(120, 34);
            btnCerrar.TabIndex = 1;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;

            // FrmLanvevikConfig
            AcceptButton = btnGuardar;
            AutoScroll = true;
            CancelButton = btnCerrar;
            ClientSize = new Size(704, 661);
            Controls.Add(tlpRaiz);
            MinimizeBox = false;
            MinimumSize = new Size(640, 560);
            Name = "FrmLanvevikConfig";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Configuración de Lanvevik Mivimex (cobro con saldo)";
            Load += FrmLanvevikConfig_Load;
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            ((ISupportInitialize)txtNegocio.Properties).EndInit();
            ((ISupportInitialize)txtBaseUrl.Properties).EndInit();
            ((ISupportInitialize)txtApiKey.Properties).EndInit();
            ((ISupportInitialize)spnTimeout.Properties).EndInit();
            tlpProbar.ResumeLayout(false);
            ((ISupportInitialize)gridInciertos).EndInit();
            ((ISupportInitialize)vistaInciertos).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
