using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using System.Data;
using IxriZo.Security.Huella;   // IFingerprintProvider, FingerprintProviderFactory, HuellaService
using IxriZo.Helpers;           // AppLogger, SqlConnectionFactory
using IxriZo.Ventas;            // ModoTouch, TemaTouch, FrmTecladoAlfanumerico

namespace IxriZo.Security
{
    public sealed class FrmSupervisorAuth : XtraForm
    {
        private readonly string _descripcion;
        private readonly string _tipo;      // "PERMISO" o "RUTA"
        private readonly string _clave;

        /// <summary>Id de usuario del supervisor que autorizó (si validó con huella). Null si validó por usuario/contraseña.</summary>
        public int? IdUsuarioAutorizante { get; private set; }
        // Touch
        private bool _touch;

        // -- «Autorizar a distancia» -------------------------------------
        // Mientras el form está abierto la caja sondea cada 2 s su propia
        // solicitud. La solicitud se cierra como «Cancelada» al cerrar sin
        // autorizar y como «AutorizadaLocal» al autorizar por otra vía, para
        // que el celular no quede mostrando una solicitud que nadie sigue.
        private readonly Func<int, SqlConnection, bool> _puedeAutorizar;
        private readonly string? _encabezado;
        private AutorizacionRemotaService.Configuracion _remota = new(false, true, 5);
        private int? _idRemota;

        // ------------------------------------------------------------------
        // Conveniencia: parámetros por defecto para que el form siga
        // cargando en el Diseñador.
        // ------------------------------------------------------------------
        public FrmSupervisorAuth()
            : this("(operación)", "PERMISO", "", (_, _) => false)
        {
        }

        public FrmSupervisorAuth(
            string descripcion,
            string tipo,
            string clave,
            Func<int, SqlConnection, bool> puedeAutorizar,
            string? encabezado = null)
        {
            _descripcion = descripcion;
            _tipo = tipo;
            _clave = clave;
            _puedeAutorizar = puedeAutorizar;
            _encabezado = encabezado;

            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // El encabezado lo manda quien pide la autorización cuando el
            // genérico no dice cuáles acciones se van a hacer.
            var encabezado = string.IsNullOrWhiteSpace(_encabezado)
                ? $"Autorización requerida para: {_descripcion}."
                : _encabezado!.Trim();
            lblInfo.Text = $"{encabezado}\r\n\r\n" +
                           "Un supervisor que tenga ese permiso lo autoriza aquí con su usuario y " +
                           "contraseña, o con su huella. Queda registrado quién autorizó.";
            lblError.Text = "";
            lblRemoto.Text = "";
            Load += FrmSupervisorAuth_Load;
        }

        private void FrmSupervisorAuth_Load(object? sender, EventArgs e)
        {
            // Botón de huella: visible sólo si hay un proveedor configurado.
            // Si hay error, que no truene el modal: se queda con lo que existe antes.
            try
            {
                btnHuella.Visible = FingerprintProviderFactory.HayProveedorConfigurado();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[SupervisorAuth] huella: {ex.Message}");
                btnHuella.Visible = false;
            }

            PrepararAutorizacionRemota();

            // ✅ Estilo touch si aplica
            _touch = ModoTouch.Activo;
            if (_touch) AplicarModoTouch();

            // Enfocar usuario
            txtUsuario.Focus();
        }

        /// <summary>
        /// Lee si la autorización a distancia está habilitada y si esta
        /// operación puede pedirla (sólo permisos con clave y con la tabla
        /// disponible). De eso depende el botón «📱 Pedir a distancia». Se
        /// calcula al cargar la pantalla y no en cada click.
        /// </summary>
        private void PrepararAutorizacionRemota()
        {
            try
            {
                _remota = AutorizacionRemotaService.LeerConfiguracion();

                var disponible = _remota.Habilitada && _tipo == "PERMISO" && !string.IsNullOrWhiteSpace(_clave);
                if (disponible)
                    using (var cnn = SqlConnectionFactory.OpenNew(nameof(PrepararAutorizacionRemota)))
                        disponible = AutorizacionRemotaService.TablaDisponible(cnn);

                btnDistancia.Visible = disponible;
                if (disponible && _remota.MotivoObligatorio)
                    txtMotivo.Properties.NullValuePrompt = "por qué se pide (obligatorio para pedirla a distancia)";
            }
            catch (Exception ex)
            {
                // Caja a la antigua (o sin la tabla de migración): el botón no sale
                // y la autorización por usuario y contraseña sigue igual que hoy.
                AppLogger.Debug($"[SupervisorAuth] autorización a distancia no disponible: {ex.Message}");
                btnDistancia.Visible = false;
            }
        }

        private void AplicarModoTouch()
        {
            var font = TemaTouch.Fuente(14f, false);
            var bold = TemaTouch.Fuente(12f, true);

            // Labels: texto e indicaciones
            lblInfo.Appearance.Font = TemaTouch.Fuente(12f, false);
            lblInfo.Appearance.Options.UseFont = true;

            lblUsuario.Appearance.Font = bold;
            lblUsuario.Appearance.Options.UseFont = true;

            lblPass.Appearance.Font = bold;
            lblPass.Appearance.Options.UseFont = true;

            lblError.Appearance.Font = TemaTouch.Fuente(11f, false);
            lblError.Appearance.Options.UseFont = true;
            lblError.Height = 28;

            // TextEdits: mismo layout, más alto y legible
            foreach (var te in new[] { txtUsuario, txtPassword })
            {
                te.Properties.Appearance.Font = font;
                te.Properties.Appearance.Options.UseFont = true;
                te.Height = 36;
            }

            // Teclados virtuales visibles (modo touch sin teclado físico)
            foreach (var btn in new[] { btnTecladoUsuario, btnTecladoPass })
            {
                btn.Visible = true;
                btn.Size = new Size(64, 40);
                TemaTouch.Estilo(btn, TemaTouch.Neutro, TemaTouch.Texto, 15f, true);
            }
            // Tocar la caja también abre el teclado (además del ⌨️)
            txtUsuario.Click += (_, _) => TecladoUsuario();
            txtPassword.Click += (_, _) => TecladoContrasena();

            // Botones
            btnAceptar.Size = new Size(170, 52);
            TemaTouch.Estilo(btnAceptar, TemaTouch.Exito, Color.White, 14f, true);

            btnCancelar.Size = new Size(150, 52);
            TemaTouch.Estilo(btnCancelar, TemaTouch.Neutro, TemaTouch.Texto, 14f, true);

            btnHuella.Size = new Size(160, 52);
            TemaTouch.Estilo(btnHuella, TemaTouch.Acento, Color.White, 13f, true);

            lblMotivo.Appearance.Font = bold;
            lblMotivo.Appearance.Options.UseFont = true;
            lblRemoto.Appearance.Font = TemaTouch.Fuente(11f, false);
            lblRemoto.Appearance.Options.UseFont = true;
            txtMotivo.Properties.Appearance.Font = TemaTouch.Fuente(12f, false);
            txtMotivo.Properties.Appearance.Options.UseFont = true;
            txtMotivo.Height = 60;
            // El motivo se escribe con el teclado virtual: en una pantalla
            // táctil no se mueve alguien al mostrador sólo por esa palabra.
            txtMotivo.Click += (_, _) => TecladoMotivo();
            btnDistancia.Size = new Size(200, 52);
            TemaTouch.Estilo(btnDistancia, TemaTouch.Neutro, TemaTouch.Texto, 13f, true);

            ClientSize = new Size(760, 480);
        }

        /// <summary>
        /// Captura el motivo con el teclado virtual.
        /// </summary>
        private void TecladoMotivo()
        {
            if (txtMotivo.Properties.ReadOnly) return;   // ya se mandó la solicitud
            using var frm = new FrmTecladoAlfanumerico(txtMotivo.Text, "Motivo de la autorización", false);
            if (frm.ShowDialog(this) == DialogResult.OK)
                txtMotivo.Text = frm.Texto;
        }

        private void BtnTecladoUsuario_Click(object? sender, EventArgs e) => TecladoUsuario();
        private void BtnTecladoPass_Click(object? sender, EventArgs e) => TecladoContrasena();

        private void TecladoUsuario()
        {
            using var frm = new FrmTecladoAlfanumerico(txtUsuario.Text, "Usuario del supervisor", enmascarar: false);
            if (frm.ShowDialog(this) == DialogResult.OK)
                txtUsuario.Text = frm.Texto;
        }

        private void TecladoContrasena()
        {
            using var frm = new FrmTecladoAlfanumerico("", "Contraseña del supervisor", enmascarar: true);
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                txtPassword.Text = frm.Texto;
                // Si ya está el usuario capturado, autorizar directo: flujo touch sin teclado físico
                if (txtUsuario.Text.Trim().Length > 0 && txtPassword.Text.Length > 0)
                    BtnAceptar_Click(btnAceptar, EventArgs.Empty);
            }
        }

        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            lblError.Text = "";

            var usuario = txtUsuario.Text.Trim();
            var password = txtPassword.Text;

            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(password))
            {
                lblError.Text = "Capture el usuario y la contraseña del supervisor.";
                return;
            }

            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(BtnAceptar_Click));

                var idSupervisor = IdSiCredencialesValidas(usuario, password, cnn);
                if (idSupervisor.HasValue && PuedeAutorizar(idSupervisor.Value, cnn))
                {
                    Autorizado(idSupervisor.Value, usuario, "(contraseña)");
                    return;
                }

                lblError.Text = idSupervisor.HasValue
                    ? $"{usuario} no tiene permiso para autorizar esto."
                    : "Usuario o contraseña incorrectos.";
                txtPassword.Text = "";
            }
            catch (Exception ex)
            {
                lblError.Text = "Error al validar. Intente de nuevo.";
                AppLogger.Error("[SupervisorAuth] Error validando supervisor", ex);
            }
        }

        private void BtnHuella_Click(object? sender, EventArgs e)
        {
            lblError.Text = "";

            try
            {
                var provider = FingerprintProviderFactory.Crear();
                if (!provider.Disponible)
                {
                    lblError.Text = $"Lector de huella no disponible ({provider.Nombre}).";
                    return;
                }

                var huellas = HuellaService.ObtenerActivos(provider.Formato);
                if (huellas.Count == 0)
                {
                    lblError.Text = "No hay huellas registradas.";
                    return;
                }

                // La captura bloquea unos segundos: deja al supervisor poner el dedo
                var cap = provider.Capturar();
                if (!cap.Ok)
                {
                    lblError.Text = cap.Error ?? "No se leyó la huella.";
                    return;
                }

                var ident = provider.Identificar(cap.Template, huellas);
                if (!ident.Ok || ident.IdUsuario <= 0)
                {
                    lblError.Text = "Huella no reconocida.";
                    return;
                }

                using var cnn = SqlConnectionFactory.OpenNew(nameof(BtnHuella_Click));
                // La huella identifica a un Id; LA AUTORIZACIÓN la da el rol.
                var login = LoginDe(ident.IdUsuario, cnn);
                if (login is null || !PuedeAutorizar(ident.IdUsuario, cnn))
                {
                    lblError.Text = "Esa huella es de un usuario sin permiso para autorizar esto.";
                    return;
                }

                Autorizado(ident.IdUsuario, login, "(huella)");
            }
            catch (Exception ex)
            {
                lblError.Text = "Error al leer la huella.";
                AppLogger.Error("[SupervisorAuth] huella", ex);
            }
        }


        private void Autorizado(int idUsuario, string usuario, string metodo, int? idRemota = null)
        {
            // Aprobada a distancia: la solicitud ya quedó cerrada del otro lado.
            // Autorizada aquí: la solicitud propia, si la hay, se cierra como local.
            tmrRemoto.Stop();
            if (idRemota is null && _idRemota is { } propia)
                AutorizacionRemotaService.Cerrar(propia, "AutorizadaLocal");
            _idRemota = null;

            IdUsuarioAutorizante = idUsuario;

            // El motivo se recorta a 500 caracteres antes de la auditoría
            var motivo = Core.Security.AutorizacionRemota.LimpiarTexto(txtMotivo.Text, 500);

            AppLogger.Info($"[SupervisorAuth] Usuario '{usuario}' (Id={idUsuario}) autorizó {metodo} [{_tipo} {_clave}] para usuario '{Program.UsuarioActual?.Usuario}'");
            AutorizacionAuditoria.Registrar(_tipo, _clave, _descripcion, idUsuario, usuario, motivo.Length > 0 ? motivo : null, idRemota);
            DialogResult = DialogResult.OK;
            Close();
        }

        // ------------------------------------------------------------------
        // Autorización a distancia
        // ------------------------------------------------------------------

        private void BtnDistancia_Click(object? sender, EventArgs e)
        {
            lblError.Text = "";
            if (_idRemota is not null) return;   // ya se mandó: el sondeo cuida la respuesta

            // La regla de si se puede pedir vive en Core
            var veredicto = Core.Security.AutorizacionRemota.PuedeSolicitar(
                _remota.Habilitada, _clave, txtMotivo.Text, _remota.MotivoObligatorio);
            if (!veredicto.Procede)
            {
                lblError.Text = veredicto.Motivo;
                if (_remota.MotivoObligatorio) txtMotivo.Focus();
                return;
            }

            try
            {
                _idRemota = AutorizacionRemotaService.Crear(
                    _clave, _descripcion, _encabezado, txtMotivo.Text, _remota.Minutos);
            }
            catch (Exception ex)
            {
                // Sin red o sin la migración no sale el botón; esto cubre el resto.
                // El cajero no se queda trabado: se queda el modal y la
                // autorización a la antigua sigue lista.
                AppLogger.Error("[SupervisorAuth] no se pudo mandar la solicitud a distancia", ex);
                lblError.Text = ex is InvalidOperationException ? ex.Message : "No se pudo mandar la solicitud. Intente de nuevo.";
                return;
            }

            // A partir de aquí la solicitud ya existe en el celular: se congela
            // el formulario para que cambiar algo no deje a la cola desactualizada
            txtMotivo.Properties.ReadOnly = true;
            btnDistancia.Enabled = false;
            lblRemoto.Visible = true;
            lblRemoto.Text = "Solicitud enviada a IxriZo ToGo…";

            tmrRemoto.Interval = 2000;
            tmrRemoto.Start();
            TmrRemoto_Tick(tmrRemoto, EventArgs.Empty);   // pregunta de una vez
        }

        /// <summary>
        /// El sondeo de la caja: cada 2 s lee su solicitud. «Pendiente» sigue
        /// esperando; «Aprobada» cierra el modal como si se hubiera tecleado la
        /// clave; «Rechazada» y «Caducada» lo dejan listo para otro intento.
        /// </summary>
        private void TmrRemoto_Tick(object? sender, EventArgs e)
        {
            if (_idRemota is not int id) { tmrRemoto.Stop(); return; }

            AutorizacionRemotaService.Lectura? lectura;
            try
            {
                lectura = AutorizacionRemotaService.Leer(id);
            }
            catch (Exception ex)
            {
                // Un corte de red no debe cerrar el modal ni gritar en la cara:
                // el siguiente tic vuelve a intentarlo
                AppLogger.Debug($"[SupervisorAuth] lectura de la solicitud {id}: {ex.Message}");
                lblRemoto.Text = "No se pudo leer la respuesta; se vuelve a intentar…";
                return;
            }

            if (lectura is null)
            {
                TerminarEspera("La solicitud ya no existe. Puede volver a pedirla.");
                return;
            }

            var estado = Core.Security.AutorizacionRemota.EstadoEfectivo(
                lectura.Estado, lectura.ExpiraUtc, lectura.AhoraUtc);
            lblRemoto.Text = Core.Security.AutorizacionRemota.TextoParaCaja(
                lectura.Estado, lectura.ExpiraUtc, lectura.AhoraUtc,
                lectura.UsuarioResponde, lectura.Comentario);

            switch (estado)
            {
                case "Pendiente":
                    return;   // sigue esperando: el siguiente tic vuelve a preguntar

                case "Aprobada":
                    tmrRemoto.Stop();
                    AplicarAprobacionRemota(id, lectura);
                    return;

                case "Caducada":
                    // El reloj la venció antes de que llegara respuesta: si la
                    // fila sigue «Pendiente» se cierra aquí como caducada.
                    if (Core.Security.AutorizacionRemota.Normalizar(lectura.Estado) == "Pendiente")
                        AutorizacionRemotaService.Cerrar(id, "Caducada");
                    TerminarEspera(lblRemoto.Text);
                    return;

                default:
                    // Rechazada: el celular ya explicó por qué; la caja lo repite y se
                    // queda el modal para otra clave o para volver a pedirlo.
                    TerminarEspera(lblRemoto.Text);
                    return;
            }
        }

        /// <summary>
        /// Llega «Aprobada»: se revalida al gerente EN ESTA CAJA (el rol manda) y
        /// se cierra la autorización. Quien la aprobó llega resuelto a ID de
        /// Usuarios; el permiso se comprueba aquí.
        /// </summary>
        private void AplicarAprobacionRemota(int id, AutorizacionRemotaService.Lectura lectura)
        {
            try
            {
                if (lectura.IdUsuarioResponde is int idSupervisor)
                {
                    using var cnn = SqlConnectionFactory.OpenNew(nameof(AplicarAprobacionRemota));
                    if (PuedeAutorizar(idSupervisor, cnn))
                    {
                        var login = LoginDe(idSupervisor, cnn) ?? lectura.UsuarioResponde ?? $"#{idSupervisor}";
                        var canal = string.IsNullOrWhiteSpace(lectura.Canal) ? "ToGo" : lectura.Canal!.Trim();
                        Autorizado(idSupervisor, login, $"(a distancia · {canal})", id);
                        return;
                    }
                }

                TerminarEspera("La aprobación llegó de un usuario que en esta caja no puede autorizar esto; no se aplicó. Pida que la apruebe alguien con el permiso, o autorice aquí con la clave.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[SupervisorAuth] no se pudo aplicar la aprobación {id}", ex);
                TerminarEspera("La aprobación llegó pero no se pudo comprobar. Intente de nuevo o autorice aquí con la clave.");
            }
        }

        /// <summary>Vuelve el modal a estar listo para otro intento (clave o botón).</summary>
        private void TerminarEspera(string texto)
        {
            tmrRemoto.Stop();
            _idRemota = null;
            lblRemoto.Visible = true;
            lblRemoto.Text = texto;
            txtMotivo.Properties.ReadOnly = false;
            btnDistancia.Enabled = true;
            btnDistancia.Text = "📱 Volver a pedir";
        }

        /// <summary>
        /// Al cerrar sin haber autorizado (Cancelar o la X) se cierra también la
        /// solicitud del celular, para que no siga mostrando una que nadie mira.
        /// </summary>
        private void FrmSupervisorAuth_FormClosing(object? sender, FormClosingEventArgs e)
        {
            tmrRemoto.Stop();
            if (DialogResult != DialogResult.OK && _idRemota is int id)
            {
                AutorizacionRemotaService.Cerrar(id, "Cancelada");
                _idRemota = null;
            }
        }

        /// <summary>
        /// Valida el usuario y contraseña. Devuelve el Id del usuario o null si
        /// no coinciden o la cuenta está inactiva.
        ///
        /// usa PasswordHasher (PBKDF2) para verificar y reconoce
        /// cuentas heredadas en texto plano (PasswordHash NULL => comparar contra
        /// dbo.Usuarios.Password).
        /// </summary>
        private static int? IdSiCredencialesValidas(string usuario, string password, SqlConnection cnn)
        {
            const string sql = @"
SELECT TOP 1 IdUsuario, PasswordHash, PasswordSalt, PasswordAlgo,
             ISNULL(Password,'') AS PasswordLegacy
FROM dbo.Usuarios
WHERE UPPER(LTRIM(RTRIM(Usuario))) = UPPER(LTRIM(RTRIM(@u)))
  AND ISNULL(Activo, 1) = 1";

            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@u", usuario);

            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;

            var idUsuario = rd.GetInt32(0);
            var hash = rd[1] as byte[];
            var salt = rd[2] as byte[];
            var algo = rd[3] as string;
            var legacy = rd.GetString(4);

            bool validada;
            if (hash != null && salt != null && string.Equals(algo, "PBKDF2-SHA256", StringComparison.OrdinalIgnoreCase))
            {
                validada = PasswordHasher.Verify(password, hash, salt);
            }
            else
            {
                validada = string.Equals(password, legacy, StringComparison.Ordinal);
                if (validada)
                    AppLogger.Warn($"[SupervisorAuth] Usuario '{usuario}' autorizó con contraseña heredada en texto plano (sin PBKDF2).");
            }

            return validada && idUsuario > 0 ? idUsuario : null;
        }

        /// <summary>
        /// El permiso de autorizar se da por ROL: un rol de administrador
        /// autoriza siempre; si no, decide el contrato inyectado desde la app.
        /// </summary>
        private bool PuedeAutorizar(int idUsuario, SqlConnection cnn)
        {
            // Se averigua si dbo.Roles ya tiene la columna Clave para armar el
            // filtro de administrador acorde a la base de datos.
            bool columnaEsAdmin;
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Roles','Clave') IS NULL THEN 0 ELSE 1 END", cnn))
                columnaEsAdmin = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

            using (var cmd = new SqlCommand(
                "\r\nSELECT TOP 1 1\r\nFROM dbo.UsuariosRoles ur\r\nINNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol\r\nWHERE ur.IdUsuario = @id AND " + Roles.SqlEsAdmin("r", columnaEsAdmin), cnn))
            {
                cmd.Parameters.AddWithValue("@id", idUsuario);
                if (cmd.ExecuteScalar() is not null) return true;
            }

            return _puedeAutorizar(idUsuario, cnn);
        }

        /// <summary>El login del usuario, sólo para encabezar la auditoría y el mensaje.</summary>
        private static string? LoginDe(int idUsuario, SqlConnection cnn)
        {
            using var cmd = new SqlCommand(
                "SELECT TOP 1 Usuario FROM dbo.Usuarios WHERE IdUsuario = @id AND ISNULL(Activo, 1) = 1", cnn);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            return cmd.ExecuteScalar() as string;
        }

        // ------------------------------------------------------------------
        // Diseño del formulario
        // ------------------------------------------------------------------

        private System.ComponentModel.IContainer? components = null;
        private TableLayoutPanel tlpCuerpo;
        private LabelControl lblInfo;
        private LabelControl lblUsuario;
        private TextEdit txtUsuario;
        private SimpleButton btnTecladoUsuario;
        private LabelControl lblPass;
        private TextEdit txtPassword;
        private SimpleButton btnTecladoPass;
        private LabelControl lblMotivo;
        private MemoEdit txtMotivo;
        private LabelControl lblError;
        private LabelControl lblRemoto;
        private FlowLayoutPanel pnlBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;
        private SimpleButton btnHuella;
        private SimpleButton btnDistancia;
        private System.Windows.Forms.Timer tmrRemoto;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tlpCuerpo = new TableLayoutPanel();
            lblInfo = new LabelControl();
            lblUsuario = new LabelControl();
            txtUsuario = new TextEdit();
            btnTecladoUsuario = new SimpleButton();
            lblPass = new LabelControl();
            txtPassword = new TextEdit();
            btnTecladoPass = new SimpleButton();
            lblMotivo = new LabelControl();
            txtMotivo = new MemoEdit();
            lblError = new LabelControl();
            lblRemoto = new LabelControl();
            pnlBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            btnHuella = new SimpleButton();
            btnDistancia = new SimpleButton();
            tmrRemoto = new System.Windows.Forms.Timer(components);
            ((System.ComponentModel.ISupportInitialize)txtUsuario.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPassword.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtMotivo.Properties).BeginInit();
            tlpCuerpo.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpCuerpo
            // 
            tlpCuerpo.ColumnCount = 3;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCuerpo.Controls.Add(lblInfo, 0, 0);
            tlpCuerpo.SetColumnSpan(lblInfo, 3);
            tlpCuerpo.Controls.Add(lblUsuario, 0, 1);
            tlpCuerpo.Controls.Add(txtUsuario, 1, 1);
            tlpCuerpo.Controls.Add(btnTecladoUsuario, 2, 1);
            tlpCuerpo.Controls.Add(lblPass, 0, 2);
            tlpCuerpo.Controls.Add(txtPassword, 1, 2);
            tlpCuerpo.Controls.Add(btnTecladoPass, 2, 2);
            tlpCuerpo.Controls.Add(lblMotivo, 0, 3);
            tlpCuerpo.Controls.Add(txtMotivo, 1, 3);
            tlpCuerpo.SetColumnSpan(txtMotivo, 2);
            tlpCuerpo.Controls.Add(lblError, 0, 4);
            tlpCuerpo.SetColumnSpan(lblError, 3);
            tlpCuerpo.Controls.Add(lblRemoto, 0, 5);
            tlpCuerpo.SetColumnSpan(lblRemoto, 3);
            tlpCuerpo.Controls.Add(pnlBotones, 0, 6);
            tlpCuerpo.SetColumnSpan(pnlBotones, 3);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Location = new Point(0, 0);
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new Padding(14, 12, 14, 6);
            tlpCuerpo.RowCount = 7;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpCuerpo.Size = new Size(540, 360);
            tlpCuerpo.TabIndex = 0;
            // 
            // lblInfo
            // 
            lblInfo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblInfo.Appearance.ForeColor = Color.FromArgb(50, 50, 100);
            lblInfo.Appearance.Options.UseForeColor = true;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInfo.Location = new Point(17, 15);
            lblInfo.Margin = new Padding(3, 3, 3, 10);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(436, 52);
            lblInfo.Text = "Autorización requerida para: (operación).\r\n\r\nUn supervisor que tenga ese permiso lo autoriza aquí con su usuario y contraseña, o con su huella. Queda registrado quién autorizó.";
            // 
            // lblUsuario
            // 
            lblUsuario.Anchor = AnchorStyles.Left;
            lblUsuario.Location = new Point(17, 84);
            lblUsuario.Margin = new Padding(3, 6, 8, 6);
            lblUsuario.Name = "lblUsuario";
            lblUsuario.Text = "Usuario:";
            // 
            // txtUsuario
            // 
            txtUsuario.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtUsuario.Location = new Point(96, 81);
            txtUsuario.Name = "txtUsuario";
            txtUsuario.Properties.MaxLength = 50;
            txtUsuario.Properties.NullText = "usuario del supervisor";
            txtUsuario.Size = new Size(300, 22);
            txtUsuario.TabIndex = 1;
            // 
            // btnTecladoUsuario
            // 
            btnTecladoUsuario.Location = new Point(402, 78);
            btnTecladoUsuario.Name = "btnTecladoUsuario";
            btnTecladoUsuario.Size = new Size(48, 30);
            btnTecladoUsuario.TabStop = false;
            btnTecladoUsuario.Text = "⌨";
            btnTecladoUsuario.Visible = false;
            btnTecladoUsuario.Click += BtnTecladoUsuario_Click;
            // 
            // lblPass
            // 
            lblPass.Anchor = AnchorStyles.Left;
            lblPass.Location = new Point(17, 118);
            lblPass.Margin = new Padding(3, 6, 8, 6);
            lblPass.Name = "lblPass";
            lblPass.Text = "Contraseña:";
            // 
            // txtPassword
            // 
            txtPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtPassword.Location = new Point(96, 115);
            txtPassword.Name = "txtPassword";
            txtPassword.Properties.MaxLength = 100;
            txtPassword.Properties.PasswordChar = '●';
            txtPassword.Size = new Size(300, 22);
            txtPassword.TabIndex = 2;
            // 
            // btnTecladoPass
            // 
            btnTecladoPass.Location = new Point(402, 112);
            btnTecladoPass.Name = "btnTecladoPass";
            btnTecladoPass.Size = new Size(48, 30);
            btnTecladoPass.TabStop = false;
            btnTecladoPass.Text = "⌨";
            btnTecladoPass.Visible = false;
            btnTecladoPass.Click += BtnTecladoPass_Click;
            // 
            // lblMotivo
            // 
            lblMotivo.Anchor = AnchorStyles.Left;
            lblMotivo.Location = new Point(17, 158);
            lblMotivo.Margin = new Padding(3, 6, 8, 6);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.Text = "Motivo:";
            // 
            // txtMotivo
            // 
            txtMotivo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtMotivo.Location = new Point(96, 149);
            txtMotivo.Name = "txtMotivo";
            txtMotivo.Properties.MaxLength = 500;
            txtMotivo.Properties.NullValuePrompt = "por qué se pide (lo lee quien autoriza)";
            txtMotivo.Size = new Size(424, 44);
            txtMotivo.TabIndex = 3;
            // 
            // lblError
            // 
            lblError.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblError.Appearance.ForeColor = Color.Red;
            lblError.Appearance.Options.UseForeColor = true;
            lblError.AutoSizeMode = LabelAutoSizeMode.None;
            lblError.Location = new Point(17, 205);
            lblError.Margin = new Padding(3, 6, 3, 6);
            lblError.Name = "lblError";
            lblError.Size = new Size(506, 20);
            lblError.Text = "Mensaje de error";
            // 
            // lblRemoto
            // 
            lblRemoto.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblRemoto.Appearance.ForeColor = Color.FromArgb(50, 50, 100);
            lblRemoto.Appearance.Options.UseForeColor = true;
            lblRemoto.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblRemoto.Location = new Point(17, 234);
            lblRemoto.Margin = new Padding(3, 0, 3, 6);
            lblRemoto.Name = "lblRemoto";
            lblRemoto.Size = new Size(506, 13);
            lblRemoto.Visible = false;
            // 
            // pnlBotones
            // 
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnAceptar);
            pnlBotones.Controls.Add(btnHuella);
            pnlBotones.Controls.Add(btnDistancia);
            pnlBotones.Dock = DockStyle.Fill;
            pnlBotones.FlowDirection = FlowDirection.RightToLeft;
            pnlBotones.Location = new Point(14, 253);
            pnlBotones.Margin = new Padding(0, 6, 0, 0);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Size = new Size(512, 101);
            pnlBotones.TabIndex = 3;
            pnlBotones.WrapContents = false;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(412, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 32);
            btnCancelar.TabIndex = 5;
            btnCancelar.Text = "Cancelar";
            // 
            // btnAceptar
            // 
            btnAceptar.Location = new Point(306, 3);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(100, 32);
            btnAceptar.TabIndex = 4;
            btnAceptar.Text = "Autorizar";
            btnAceptar.Click += BtnAceptar_Click;
            // 
            // btnHuella
            // 
            btnHuella.Location = new Point(180, 3);
            btnHuella.Name = "btnHuella";
            btnHuella.Size = new Size(120, 32);
            btnHuella.TabIndex = 6;
            btnHuella.TabStop = false;
            btnHuella.Text = "🔒 Huella";
            btnHuella.Visible = false;
            btnHuella.Click += BtnHuella_Click;
            // 
            // btnDistancia
            // 
            btnDistancia.Location = new Point(24, 3);
            btnDistancia.Name = "btnDistancia";
            btnDistancia.Size = new Size(150, 32);
            btnDistancia.TabIndex = 7;
            btnDistancia.TabStop = false;
            btnDistancia.Text = "📱 Pedir a distancia";
            btnDistancia.Visible = false;
            btnDistancia.Click += BtnDistancia_Click;
            // 
            // tmrRemoto
            // 
            tmrRemoto.Interval = 2000;
            tmrRemoto.Tick += TmrRemoto_Tick;
            // 
            // FrmSupervisorAuth
            // 
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            ClientSize = new Size(540, 360);
            Controls.Add(tlpCuerpo);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmSupervisorAuth";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Autorización del supervisor";
            FormClosing += FrmSupervisorAuth_FormClosing;
            ((System.ComponentModel.ISupportInitialize)txtUsuario.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPassword.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtMotivo.Properties).EndInit();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
