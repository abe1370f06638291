using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Config;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;

namespace IxriZo.Compras.CfdiXml;

/// <summary>
/// Configuración del servicio de IA (Claude) para el mapeo inteligente de artículos.
/// Lee los valores desde <c>ZaltanexConfig</c> y guarda solo lo que cambió para las claves
/// <c>Claude_ApiKey</c>, <c>Claude_Modelo</c>, <c>IA_Activa</c> e <c>IA_ConfianzaMinima</c>.
///
/// Boton "Probar conexion":
///   - Crea un cliente AnthropicClient temporal SIN guardar nada.
///   - Lanza un request minimo (10 tokens).
///   - Muestra el resultado en verde o el mensaje de error en rojo en _lblEstadoPrueba.
///   - HttpClient desechado con using.
/// </summary>
public sealed partial class FrmConfiguracionIA : XtraForm
{
    private bool _claveVisible = false;
    private string _modeloCargado = string.Empty;
    private string _activaCargada = string.Empty;
    private string _confianzaCargada = string.Empty;
    private string _claveCargadaEnClaro = string.Empty;
    private string _claveGuardada = string.Empty;
    private readonly RadioGroup _rgAplicarA = AlcanceConfigUi.CrearSelector();

    public FrmConfiguracionIA()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        _rgAplicarA.Size = new Size(340, 30);
        flpAplicarA.Controls.Add(_rgAplicarA);
    }

    private void FrmConfiguracionIA_Load(object sender, EventArgs e)
    {
        CargarValoresActuales();
    }

    private void FrmConfiguracionIA_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Close();
    }

    private void BtnCancelar_Click(object sender, EventArgs e) => Close();

    // ---------- Carga y guardar vía tabla de configuración V2 ----------

    private void CargarValoresActuales()
    {
        var apiKeyActual = ZaltanexConfig.ClaudeApiKey;
        _txtApiKey.Text = apiKeyActual;
        _chkIAActiva.Checked = ZaltanexConfig.IAActiva;
        _txtModelo.Text = ZaltanexConfig.ClaudeModelo;
        // The spinner holds a fraction from 0 to 1, shown as a percentage, so 0.7 reads as 70%.
        _spnConfianza.Value = (decimal)ZaltanexConfig.IAConfianzaMinima;

        // Los valores se muestran tal cual vienen (en claro). La sonda compara contra estos.
        _claveCargadaEnClaro = apiKeyActual;
        // The stored form is kept apart from the clear text shown, so ValorSecreto can work from
        // what is really saved when the key changes.
        _claveGuardada = ConfigCaja.Get("Claude_ApiKey", string.Empty);

        // Foto de las claves tal como quedaron al abrir, para detectar los cambios al guardar.
        (_modeloCargado, _activaCargada, _confianzaCargada) = ValoresDePantalla();
    }

    /// <summary>Los valores que de verdad se guardarian, calculados igual que al guardar.</summary>
    private (string Modelo, string Activa, string Confianza) ValoresDePantalla()
    {
        var modelo = _txtModelo.Text.Trim();
        if (string.IsNullOrWhiteSpace(modelo))
            modelo = "claude-sonnet-5"; // modelo por defecto si no se indica ninguno

        return (
            modelo,
            _chkIAActiva.Checked ? "true" : "false",
            ((double)_spnConfianza.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private void BtnGuardar_Click(object sender, EventArgs e)
    {
        var (modelo, activa, confianza) = ValoresDePantalla();

        // Solo se guarda lo que cambio.
        var cambios = new List<KeyValuePair<string, string>>();

        // Each key is only added when it differs from the snapshot, so a value set at a wider
        // scope is not copied down to the chosen scope just because the window was opened and
        // saved.
        if (!AlcanceConfiguracion.MismoValor(modelo, _modeloCargado))
            cambios.Add(new KeyValuePair<string, string>("Claude_Modelo", modelo));
        if (!AlcanceConfiguracion.MismoValor(activa, _activaCargada))
            cambios.Add(new KeyValuePair<string, string>("IA_Activa", activa));
        if (!AlcanceConfiguracion.MismoValor(confianza, _confianzaCargada))
            cambios.Add(new KeyValuePair<string, string>("IA_ConfianzaMinima", confianza));

        // The key is compared against the text loaded at open, not against the stored value, so an
        // untouched key is never rewritten; surrounding spaces alone do not count as a change.
        if (!string.Equals(_txtApiKey.Text.Trim(), _claveCargadaEnClaro.Trim(), StringComparison.Ordinal))
        {
            cambios.Add(new KeyValuePair<string, string>(
                "Claude_ApiKey",
                AlcanceConfigUi.ValorSecreto(_claveGuardada, _txtApiKey.Text)));
        }

        var alcance = AlcanceConfigUi.Leer(_rgAplicarA);
        // Claude_ApiKey is passed as the secret set; on a false return nothing is shown and the
        // window stays open with the operator's input.
        if (!AlcanceConfigUi.Guardar(
                this,
                cambios,
                alcance,
                "Configuración de la IA",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Claude_ApiKey" },
                out var resultado))
        {
            return;
        }

        var (sucursalScope, estacionScope) = ConfigService.ContextoScope();
        // A successful save with no changes still closes the window, with a message saying nothing
        // was written.
        var resumen = resultado is { HayCambios: true }
            ? AlcanceConfiguracion.ResumenGuardado(
                resultado,
                ConfigAlcanceService.DescribirAlcance(alcance, sucursalScope, estacionScope, true))
            : "No había cambios que guardar: lo que muestra la pantalla es lo que esta caja ya usa.";

        XtraMessageBox.Show(this, resumen, "Configuración de la IA",
            MessageBoxButtons.OK, MessageBoxIcon.Information);

        Close();
    }

    // ---------- Mostrar/ocultar API Key ----------

    private void TxtApiKey_ButtonClick(object sender, ButtonPressedEventArgs e)
    {
        _claveVisible = !_claveVisible;
        _txtApiKey.Properties.UseSystemPasswordChar = !_claveVisible;
        // '\0' shows the text in clear; the bullet character masks it again.
        _txtApiKey.Properties.PasswordChar = _claveVisible ? '\0' : '•';
    }

    // ---------- Probar conexion ----------

    private async void BtnProbar_Click(object sender, EventArgs e)
    {
        // La prueba de conexion se ejecuta CONTRA LO QUE DIGA LA PANTALLA, no contra lo
        // guardado. Asi el operador puede probar clave nueva + modelo nuevo, ver "OK",
        // y recien entonces darle Guardar: lo guardado coincide con lo que se probo.
        var apiKey = _txtApiKey.Text.Trim();
        var modelo = _txtModelo.Text.Trim();

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _lblEstadoPrueba.Text = "⚠ Ingrese primero la API Key.";
            _lblEstadoPrueba.Appearance.ForeColor = Color.OrangeRed;
            return;
        }

        // The button stays disabled until the finally block, so a second test cannot start while
        // one is running.
        _btnProbar.Enabled = false;
        _lblEstadoPrueba.Text = "Probando conexión...";
        _lblEstadoPrueba.Appearance.ForeColor = Color.DimGray;

        try
        {
            var tmpService = new IAMapeoServiceTemporal(
                apiKey,
                string.IsNullOrWhiteSpace(modelo) ? "claude-sonnet-5" : modelo);

            var (exito, mensaje) = await tmpService.ProbarConexionAsync();

            if (exito)
            {
                _lblEstadoPrueba.Text = "✔ Conexión exitosa con la API.";
                _lblEstadoPrueba.Appearance.ForeColor = Color.FromArgb(0, 130, 0);
            }
            else
            {
                _lblEstadoPrueba.Text = "✘ Error: " + mensaje;
                _lblEstadoPrueba.Appearance.ForeColor = Color.Crimson;
            }
        }
        catch (Exception)
        {
            _lblEstadoPrueba.Text = "✘ Error al probar la conexión.";
            _lblEstadoPrueba.Appearance.ForeColor = Color.Crimson;
        }
        finally
        {
            _btnProbar.Enabled = true;
        }
    }

    // -------------------------------------------------------
    // Cliente temporal — no comparte estado con IAMapeoService
    // para no interferir con el singleton de producción.
    // -------------------------------------------------------
    private sealed class IAMapeoServiceTemporal
    {
        private readonly string _apiKey;
        private readonly string _modelo;

        public IAMapeoServiceTemporal(string apiKey, string modelo)
        {
            _apiKey = apiKey;
            _modelo = modelo;
        }

        public async Task<(bool exito, string mensaje)> ProbarConexionAsync()
        {
            try
            {
                using var httpCliente = new System.Net.Http.HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(15)
                };
                using var cliente = new Anthropic.SDK.AnthropicClient(
                    new Anthropic.SDK.APIAuthentication(_apiKey), httpCliente);

                var parametros = new Anthropic.SDK.Messaging.MessageParameters
                {
                    Model = _modelo,
                    MaxTokens = 10,
                    Stream = false,
                    Messages = new System.Collections.Generic.List<Anthropic.SDK.Messaging.Message>
                    {
                        new(Anthropic.SDK.Messaging.RoleType.User, "Responda solo: OK")
                    }
                };

                // This 20-second token sits above the 15-second HttpClient timeout; either one
                // ends in the timeout message, since both surface as OperationCanceledException.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await cliente.Messages.GetClaudeMessageAsync(parametros, cts.Token);
                return (true, string.Empty);
            }
            catch (OperationCanceledException)
            {
                return (false, "Tiempo de espera agotado.");
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                // The key is masked before the message is used for matching or shown, so it never
                // reaches the label even when the exception text repeats it.
                if (!string.IsNullOrEmpty(_apiKey) && msg.Contains(_apiKey))
                    msg = msg.Replace(_apiKey, "[CLAVE_OCULTA]");
                if (msg.Contains("401") || msg.Contains("Unauthorized"))
                    return (false, "API Key inválida o sin permisos.");
                if (msg.Contains("No such host") || msg.Contains("SocketException"))
                    return (false, "Sin conexión a internet.");
                // Messages are cut to 120 characters so the status label stays within its space;
                // for example a 300-character error shows its first 120 plus "...".
                if (msg.Length > 120) msg = msg[..120] + "...";
                return (false, msg);
            }
        }
    }
}
