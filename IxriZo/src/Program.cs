using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;

namespace IxriZo
{
    /// <summary>
    /// Static entry point and shared state for the whole app: startup order, the current user and
    /// the effective till context are all kept here.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Valor de POS_CAJA_POR_CAJERO guardado unos segundos en memoria para no
        /// consultar la configuración en cada llamada.
        /// </summary>
        private static bool _cajaPorCajeroVal;
        /// <summary>
        /// Tick count (Environment.TickCount64, in ms) until which _cajaPorCajeroVal is reused;
        /// zero forces a read on the first call.
        /// </summary>
        private static long _cajaPorCajeroVence;

        /// <summary>
        /// True cuando la aplicación se abrió con --kiosko.
        /// </summary>
        internal static bool ArranqueKiosko { get; set; }

        [STAThread]
        static void Main()
        {
            // Any argument equal to --kiosko, in any case, sets kiosk mode; other arguments are
            // ignored and duplicates have no further effect.
            foreach (string argumento in Environment.GetCommandLineArgs())
            {
                if (string.Equals(argumento, "--kiosko", StringComparison.OrdinalIgnoreCase))
                    ArranqueKiosko = true;
            }
            // Runs before any form or DevExpress setting is touched, so the skin, font and hooks
            // installed next apply to every window.
            ApplicationConfiguration.Initialize();
            AplicarAparienciaDevExpress();
            IxriZo.Helpers.TecladoDobleClic.Instalar();
            IxriZo.Helpers.DesplegablesBusqueda.Instalar();
            InstalarTelemetriaGlobal();
            ConfigurarDeserializacionDevExpress();
            IxriZo.Fiscal.CfdiXsdValidador.Diagnostico =
                m => IxriZo.Helpers.AppLogger.Debug(m);
            IxriZo.Helpers.UiFitHelper.Instalar();
            // Company selection comes before the connection check because the chosen company
            // decides which connection settings are read.
            if (!SeleccionarEmpresaSiAplica()) return;
            if (!AsegurarConexionConfigurada()) return;
            // Arranque del sistema: el contexto de caja/tienda de ESTE equipo se fija
            // una sola vez aquí.
            AppConfig.InicializarContextoCaja();
            // Runs only once a connection is known to be configured, so secrets read from the
            // config file get encrypted before any stage uses them.
            AppConfig.CifrarSecretosEnPlano();
            System.Diagnostics.Stopwatch relojArranque = System.Diagnostics.Stopwatch.StartNew();
            long msMarcaAnterior = 0;
            // Logs each stage's own duration and the running total; e.g. marks at 400 ms and then
            // 1 100 ms log "700 ms (total 1100 ms)".
            void Etapa(string etapa)
            {
                long ms = relojArranque.ElapsedMilliseconds;
                IxriZo.Helpers.AppLogger.Info($"[Arranque] {etapa}: {ms - msMarcaAnterior} ms (total {ms} ms)");
                msMarcaAnterior = ms;
            }
            // Sonda de la conexión de este equipo.
            var arranque = ConexionRouter.ArrancarEnFrio();
            // The probe result decides everything after it: schema work, Azure-only steps and the
            // no-connection path.
            Etapa("sonda de conexión (" + arranque + ")");
            // Si la base de este equipo vive en su propio SQL Server y esa base aún no existe,
            // se ofrece crearla con el formulario completo y se replantea la conexión.
            if (OfrecerCrearBaseLocalSiNoExiste()) arranque = ConexionRouter.ArrancarEnFrio();
            // Registra una eventual caída:
            if (arranque == ConexionRouter.Arranque.SinConexion)
                ConfigCaja.RecordarCaida();
            // Schema, migration and permission work needs a reachable database, so it is skipped
            // entirely when the probe found no connection.
            if (arranque != ConexionRouter.Arranque.SinConexion)
            {
                bool rbacOk = true;
                string rbacDetalle = string.Empty;
                IxriZo.Configuracion.ProgresoArranque.Ejecutar(
                    "IxriZo está preparando el sistema", reportar =>
                    {
                        // Every schema step below runs inside this scope; it is disposed before
                        // the login form opens.
                        using (EscrituraDeEsquema.Abrir())
                        {
                            reportar("Revisando el esquema de la base de datos…");
                            // A schema failure is logged but not rethrown, so the later migration
                            // and permission steps still get their chance to run.
                            try { DatabaseSetup.AsegurarEsquemaAntesDeLogin(); }
                            catch (Exception exEsquema) { IxriZo.Helpers.AppLogger.Error("[Program] Error asegurando esquema antes del login", exEsquema); }
                            // First reload happens before migrations; the second one, at the end
                            // of the scope, picks up what they added.
                            HoraCajaInstantanea.Recargar();
                            reportar("Aplicando actualizaciones de la base de datos…");
                            AplicarMigracionesPendientes();
                            reportar("Actualizando los permisos…");
                            // The permission outcome is stored here and reported only after the
                            // progress window closes, so the warning is not hidden behind it.
                            rbacOk = AsegurarRbacMigrado(out rbacDetalle);
                            try { CFDI.SatCatalogoDownloader.DescargarSiFaltaEnSegundoPlano(); }
                            catch (Exception exSat) { IxriZo.Helpers.AppLogger.Debug("[Program] SAT downloader: " + exSat.Message); }
                            reportar("Últimos ajustes…");
                            IxriZo.Cajas.MovimientosCajaSchemaHelper.AsegurarTipoMovimientoNoNulo();
                            IxriZo.Articulos.ArticulosSchemaHelper.AsegurarEsquemaAvanzado();
                            // Con la base en la nube, la configuración de esta caja se copia
                            // hacia la base de datos si aún falta.
                            if (arranque == ConexionRouter.Arranque.Azure)
                            {
                                reportar("Copiando la configuración de esta caja a la base de datos…");
                                MigracionIniService.MigrarSiFalta();
                            }
                            // Relee ya con el esquema completo aplicado.
                            HoraCajaInstantanea.Recargar();
                        }
                    });
                // A failed permission migration does not stop startup; the session continues in
                // restricted mode after the warning.
                if (!rbacOk)
                    AvisarRbacPendiente(rbacDetalle);
            }
            Etapa("preparación del esquema");
            // Ya están aplicadas las migraciones y RBAC: el contexto de caja se vuelve a leer.
            ContextoCaja.Invalidar();
            // Runs even without a connection; that flow receives the reason text and can end the
            // app or restart it.
            switch (ArranqueCajaFlujo.AsegurarAlArrancar(
                       arranque != ConexionRouter.Arranque.SinConexion,
                       TextoSinBaseDeDatos()))
            {
                case SalidaArranqueCaja.Salir: return;
                case SalidaArranqueCaja.Reiniciar: ReinicioApp.Reiniciar(); return;
            }
            // Only reached when the till flow continues; it is told whether the active database is
            // the cloud one.
            ContextoCaja.CompletarArranque(arranque == ConexionRouter.Arranque.Azure);
            // Sincronización de la tienda en segundo plano.
            try { SincronizadorTienda.Iniciar(); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] SincronizadorTienda: " + ex.Message); }
            // Despachador de alertas e-mail.
            try { IxriZo.Notificaciones.AlertasService.IniciarDespachador(); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] AlertasDespachador: " + ex.Message); }
            // Motor de migraciones diferidas en segundo plano.
            try { IxriZo.Configuracion.MigracionesDiferidas.IniciarEnSegundoPlano(); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] MigracionesDiferidas: " + ex.Message); }
            // Registro de la versión de esta caja.
            try { IxriZo.Actualizacion.VersionCajaService.RegistrarEnSegundoPlano(); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] VersionCaja: " + ex.Message); }
            // Conciliador de complementos CFDI de pago pendientes.
            try { IxriZo.CFDI.ReconciliacionComplementos.IniciarEnSegundoPlano(); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] ReconciliacionComplementos: " + ex.Message); }
            // Conciliador de facturas pendientes.
            try { IxriZo.CFDI.ReconciliacionFacturas.IniciarEnSegundoPlano(); }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] ReconciliacionFacturas: " + ex.Message); }
            // Each background service is started in its own try, so one failing to start never
            // blocks the others or the login.
            Etapa("sincronización y alertas");

            // License check comes after sync and reconciliation start; a missing or failed
            // activation ends Main before any login is shown.
            if (!AsegurarLicenciaActivada())
                return;
            Etapa("licencia");

            Form form = new IxriZoLogin();
            Etapa("construcción de la pantalla de inicio de sesión");

            // Bloqueo automático por inactividad.
            form.Shown += (_, _) => IxriZo.Security.BloqueoInactividad.Iniciar();
            // Busca una versión nueva al arrancar, sin bloquear.
            form.Shown += (_, _) => IxriZo.Actualizacion.ActualizacionService.VerificarEnSegundoPlano(form);

            // Vigila la invalidación de la licencia mientras IxriZo está abierto.
            var vigiaLicencia = new System.Windows.Forms.Timer { Interval = 5000 };
            // Polls every 5 s. Once an invalidation is pending the timer stops, so the review is
            // not reopened on every tick while it is showing.
            vigiaLicencia.Tick += (_, _) =>
            {
                if (!RenraVan.Licenciamiento.LicenseManager.HayInvalidacionPendiente(out _))
                    return;
                vigiaLicencia.Stop();
                // Si la revisión lo indica, se reanuda el vigilante y IxriZo continúa.
                if (IxriZo.Actualizacion.LicenciaAviso.RevisarInvalidacion(IxriZo.Actualizacion.LicenciaAviso.ReactivarEnSesion))
                    vigiaLicencia.Start();
            };
            // The watch starts only once the login is visible, so no license prompt appears before
            // the main window.
            form.Shown += (_, _) => vigiaLicencia.Start();

            Application.Run(form);
            // Runs after the message loop ends, when the last form has closed.
            IxriZo.Security.BloqueoInactividad.Detener();
        }

        /// <summary>
        /// Verifica que el sistema sepa a qué servidor y base conectar:
        /// listo, ofrece configurarlo, o no se abre.
        /// </summary>
        private static bool AsegurarConexionConfigurada()
        {
            string motivo;
            try
            {
                // True means the connection is already configured and no prompt is shown.
                if (AppConfig.HayConexionConfigurada(out motivo)) return true;
                IxriZo.Helpers.AppLogger.Warn("[Program] Sin base de datos configurada: " + motivo);
            }
            catch (Exception ex)
            {
                // Si la revisión fallara de forma inesperada no se impide el arranque.
                IxriZo.Helpers.AppLogger.Debug("[Program.AsegurarConexionConfigurada] " + ex.Message);
                // An exception during the check lets startup continue instead of blocking it; only
                // a clear "not configured" result shows the prompt.
                return true;
            }

            if (XtraMessageBox.Show(
                    "No se encontró la ruta de la base de datos.\n\n" + motivo +
                    "\n\n¿Desea configurarla ahora?",
                    "Falta configurar la base de datos",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Tras cerrar el formulario de creación se recarga la conexión y se reintenta.
                using (var frm = new IxriZo.Configuracion.FrmCrearBaseDatos())
                {
                    // The form only saves the connection here; choosing a till is left to the till
                    // flow that runs later.
                    frm.ElegirCajaAlGuardar = false;
                    frm.ShowDialog();
                }
                // The cached connection string must be rebuilt before checking again, or the old,
                // empty settings would be read.
                ConexionCentral.RecargarCadenaConexion();
                if (AppConfig.HayConexionConfigurada(out _))
                    return true;
            }

            XtraMessageBox.Show(
                    "IxriZo no puede abrir sin saber a qué base de datos conectarse.\n\n" +
                    "Vuelva a abrirlo cuando tenga a la mano el servidor de SQL, el usuario y el nombre " +
                    "de la base de datos; se capturan en esa misma pantalla y quedan guardados en:\n\n" +
                    AppConfig.GetIniPath(),
                    "Sin base de datos configurada",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reached on "No", or when the form closed without leaving a usable connection.
            return false;
        }

        /// <summary>
        /// Si la conexión activa apunta a un servidor local y la base en ese servidor todavía
        /// no existe, ofrece crearla con el formulario completo y replantear la conexión.
        /// Devuelve true si se abrió la creación y la conexión se recargó.
        /// </summary>
        private static bool OfrecerCrearBaseLocalSiNoExiste()
        {
            try
            {
                var actual = new SqlConnectionStringBuilder(ConexionRouter.CadenaActiva());
                string server = actual.DataSource ?? string.Empty;
                string dbActual = actual.InitialCatalog ?? string.Empty;
                // Without a database name there is nothing to look up, so no creation is offered.
                if (string.IsNullOrWhiteSpace(dbActual)) return false;
                if (!InstalacionLocal.EsServidorLocal(server)) return false;

                // Consulta rápida con tiempo corto.
                var sonda = new SqlConnectionStringBuilder(actual.ConnectionString);
                // Queries master because the target database may not exist yet, and connecting to
                // it directly would fail.
                sonda.InitialCatalog = "master";
                // 5-second timeout so an unreachable local server does not hold up startup.
                sonda.ConnectTimeout = 5;
                bool existe;
                using (SqlConnection cn = new SqlConnection(sonda.ConnectionString))
                {
                    cn.Open();
                    using var cmd = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @nombre", cn);
                    cmd.Parameters.AddWithValue("@nombre", dbActual);
                    // COUNT(1) returns 0 or more; any value above zero means a database with that
                    // name exists.
                    existe = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
                if (existe) return false;

                if (XtraMessageBox.Show(
                        "El servidor local '" + server + "' responde, pero la base de datos '" + dbActual +
                        "' todavía no existe.\n\n" +
                        "Es lo normal en una instalación nueva: el instalador deja lista la configuración " +
                        "y la base se crea desde aquí.\n\n¿Desea crearla ahora? Se abrirá la pantalla de creación: " +
                        "confirme el nombre y presione «Crear Base de Datos».",
                        "La base de datos aún no existe",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;

                using (var frm = new IxriZo.Configuracion.FrmCrearBaseDatos())
                {
                    frm.ElegirCajaAlGuardar = false;
                    frm.ShowDialog();
                }
                ConexionCentral.RecargarCadenaConexion();
                // True only means the form was shown and the connection reloaded, not that the
                // database was created; the caller probes again.
                return true;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Program.OfrecerCrearBaseLocalSiNoExiste] " + ex.Message);
                // Any failure (server down, bad string) just skips the offer; startup goes on with
                // the original probe result.
                return false;
            }
        }

        /// <summary>
        /// Lo que cuenta la pantalla cuando no hay acceso a la base de datos, según si el
        /// modo híbrido está activo.
        /// </summary>
        private static string TextoSinBaseDeDatos()
        {
            // The message depends on whether hybrid mode, with a store server as fallback, is
            // active.
            if (!ConexionRouter.HibridoActivo)
                return "Revise la conexión a internet y los datos del servidor en conexion.ini.";
            return "No responde ni la base en la nube ni el servidor local de la tienda. " +
                   "Revise que el servidor de la tienda esté encendido y que esta computadora lo alcance por la red.";
        }

        /// <summary>
        /// Aplica las migraciones ligeras pendientes y el ajuste de horario SQL.
        /// </summary>
        private static void AplicarMigracionesPendientes()
        {
            try
            {
                using SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNewParaEsquema();
                // Only light migrations run here, before login; heavier ones are left to the
                // deferred engine started after the schema step.
                MigrationRunner.EjecutarPendientes(cnn, verbose: true,
                    alcance: AlcanceMigracion.SoloLigeras);
                // The SQL time settings are applied in the app only here (aplicarEnBase: false),
                // not written to the database.
                IxriZo.Configuracion.HorarioSqlHelper.Aplicar(explicito: false);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[Program] Migraciones pendientes", ex);
            }
        }

        /// <summary>
        /// Aplica la migración de permisos (RBAC) en el arranque: verifica el centinela y, si no
        /// está, aplica las migraciones pendientes y completa RBAC, con hasta dos intentos.
        /// Devuelve false si la migración no quedó aplicada: la sesión sigue en modo restringido.
        /// </summary>
        private static bool AsegurarRbacMigrado(out string detalle)
        {
            detalle = string.Empty;
            // Two attempts at most. An exception on the first only records its message and tries
            // again; detail keeps the last error.
            for (int intento = 1; intento <= 2; intento++)
            {
                try
                {
                    using (SqlConnection cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNewParaEsquema())
                    {
                        // The sentinel already being written means RBAC was applied earlier, so
                        // nothing is run and the cache stays as it is.
                        if (Migrations.CentinelaMigracionEscrito(cnn))
                            return true;
                        MigrationRunner.EjecutarPendientes(cnn, verbose: true,
                            alcance: AlcanceMigracion.SoloLigeras);
                        Migrations.CompletarRbacEstrictoSiFaltante(cnn);
                        if (Migrations.CentinelaMigracionEscrito(cnn))
                        {
                            // Cached configuration may hold values from before RBAC was applied,
                            // so it is cleared after a successful migration.
                            ConfigService.InvalidarCache();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    detalle = ex.Message;
                    IxriZo.Helpers.AppLogger.Error(
                        $"[Program] Error aplicando la migración de permisos (RBAC), intento {intento}", ex);
                }
            }
            IxriZo.Helpers.AppLogger.Error(
                "[Program] La migración de permisos (RBAC) no quedó aplicada; se continúa en modo restringido.");
            // Also reached with an empty detail when both attempts ran without exceptions but the
            // sentinel was still missing.
            return false;
        }

        private static void AvisarRbacPendiente(string detalle)
        {
            // The error detail is appended only when there is one, so a silent failure shows the
            // steps without a "Detalle" line.
            var mensaje =
                "No se pudo aplicar la actualización de permisos en la base de datos.\n\n" +
                "IxriZo abrirá en MODO RESTRINGIDO: solo un usuario administrador podrá trabajar; " +
                "el resto de los usuarios verá sus operaciones denegadas.\n\n" +
                "Para repararlo:\n" +
                "  1. Inicie sesión con una cuenta administradora.\n" +
                "  2. Entre al módulo Configuración.\n" +
                "  3. Pulse \"Verificar/Reparar tablas\" y espere a que termine.\n" +
                "  4. Cierre y vuelva a abrir IxriZo.\n\n" +
                "Si el problema persiste, revise que este equipo tenga acceso a la base de datos." +
                (string.IsNullOrWhiteSpace(detalle) ? string.Empty : "\n\nDetalle: " + detalle);

            XtraMessageBox.Show(mensaje, "Permisos: actualización pendiente",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }


        internal static string VersionLicencia()
        {
            var v = typeof(Program).Assembly.GetName().Version;
            // An assembly with no version reports "1.0.0" to licensing.
            return v?.ToString() ?? "1.0.0";
        }

        /// <summary>
        /// Servicio de licencias según la configuración: con URL configurada habla con la API;
        /// sin ella, SQL directo a la base de licencias.
        /// </summary>
        internal static RenraVan.Licenciamiento.ILicenciaService CrearServicioLicencia()
        {
            string apiUrl = IxriZo.Configuracion.AppConfig.GetLicenciamientoApiUrl();
            // A blank API URL falls back to direct SQL against the license database; the API key
            // is read only when a URL is set.
            return string.IsNullOrWhiteSpace(apiUrl)
                ? new RenraVan.Licenciamiento.SqlLicenciaService(
                    IxriZo.Configuracion.AppConfig.GetLicenciamientoConnectionString())
                : new RenraVan.Licenciamiento.ApiLicenciaService(
                    apiUrl, IxriZo.Configuracion.AppConfig.GetLicenciamientoApiKey());
        }
        private static bool AsegurarLicenciaActivada()
        {
            try
            {
                string version = Program.VersionLicencia();
                // soloInterno: false, the same flag passed by the startup check; a false result or
                // any exception closes the app.
                bool ok = RenraVan.Licenciamiento.LicenseManager.AsegurarActivacion(Program.CrearServicioLicencia(), version, forzarRevalidacionSincrona: false);
                if (!ok)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "IxriZo no está activado. La aplicación se cerrará.",
                        "Activación requerida",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Program] licenciamiento: " + ex.Message);
                System.Windows.Forms.MessageBox.Show(
                    "No se pudo verificar la licencia de IxriZo. La aplicación se cerrará.\n\n" + ex.Message,
                    "Activación requerida",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
        }

        private static void AplicarAparienciaDevExpress()
        {
            try
            {
                DevExpress.Skins.SkinManager.EnableFormSkins();
                DevExpress.Skins.SkinManager.EnableMdiFormSkins();
                // Skins must be enabled before the default style is set so forms and MDI windows
                // pick up the WXI style.
                DevExpress.XtraEditors.WindowsFormsSettings.DefaultLookAndFeel.SetSkinStyle("WXI");
                DevExpress.XtraEditors.WindowsFormsSettings.DefaultFont = new System.Drawing.Font("Segoe UI", 9F);
                // Rótulos de los componentes DX en español.
                IxriZo.Helpers.LocalizadorEspanol.Activar();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Program] Apariencia DX: " + ex.Message);
            }
        }

        private static void InstalarTelemetriaGlobal()
        {
            try
            {
                // CatchException sends UI-thread errors to ThreadException, so the user sees a
                // message instead of the process ending.
                System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
                System.Windows.Forms.Application.ThreadException += (_, e) =>
                {
                    try { IxriZo.Diagnostico.ErroresUi.Mostrar(null, "UI.ThreadException", "Ocurrió un error inesperado y la operación no se completó.", e.Exception); }
                    catch (Exception telEx) { IxriZo.Helpers.AppLogger.Debug("[Program] " + telEx.Message); }
                };

                // Errors on other threads cannot be caught here; they are only recorded in
                // telemetry.
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    IxriZo.Diagnostico.Telemetria.RegistrarError("AppDomain.Unhandled", e.ExceptionObject as Exception);
                };
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] telemetria init: " + ex.Message); }
        }

        /// <summary>
        /// Si hay 2 o más empresas configuradas, muestra el selector antes de tocar la base de
        /// datos. Si se cancela, la aplicación no abre.
        /// </summary>
        private static bool SeleccionarEmpresaSiAplica()
        {
            try
            {
                // With one company or none the selector is skipped; an error while counting is
                // logged and the app opens.
                if (IxriZo.Configuracion.EmpresasConfig.Count >= 2)
                {
                    using var frm = new IxriZo.Configuracion.FrmSelectorEmpresa();
                    // Cancelling the selector is the only way this method stops startup.
                    if (frm.ShowDialog() != DialogResult.OK) return false; // canceló -> no abre
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Program] selector empresa: " + ex.Message);
            }
            return true;
        }

        private static void ConfigurarDeserializacionDevExpress()
        {
            try
            {
                // Los diseños guardados se deserializan como DataSet/DataTable/DataView:
                // esos tipos se registran como confiables.
                DevExpress.Utils.DeserializationSettings.RegisterTrustedClass(typeof(System.Data.DataSet));
                // Each type is registered on its own, so DataTable and DataView are trusted only
                // because they are listed here.
                DevExpress.Utils.DeserializationSettings.RegisterTrustedClass(typeof(System.Data.DataTable));
                DevExpress.Utils.DeserializationSettings.RegisterTrustedClass(typeof(System.Data.DataView));

                // Los reportes referencian el ensamblado System.Data por nombre: se registra
                // ese ensamblado como confiable.
                string nombreAsmSystemData = typeof(System.Data.DataSet).Assembly.GetName().Name;
                // Registration is skipped if the assembly name comes back empty.
                if (!string.IsNullOrWhiteSpace(nombreAsmSystemData))
                    DevExpress.Utils.DeserializationSettings.RegisterTrustedAssembly(nombreAsmSystemData);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] " + ex.Message); }
        }

        /// <summary>
        /// Set after login; null until then, and every reader below uses ?. to handle that.
        /// </summary>
        public static UsuarioActual UsuarioActual { get; set; }
        public static bool CajaAbierta { get; set; }

        /// <summary>
        /// True si la caja efectiva es la que tiene asignada el cajero (CAJA_POR_CAJERO
        /// + usuario con caja).
        /// </summary>
        internal static bool CajaEfectivaEsDelCajero =>
            UsuarioActual?.IdCaja is > 0 && CajaPorCajeroHabilitado();

        /// <summary>
        /// Contexto de caja efectivo: el reinicio pendiente si lo hay; si no, el de la caja
        /// del cajero o el del equipo según CAJA_POR_CAJERO.
        /// </summary>
        internal static IxriZo.Core.Configuracion.ResultadoContextoCaja ContextoEfectivo()
            => IxriZo.Configuracion.ContextoCaja.ReinicioPendiente
               ?? ContextoEfectivo(UsuarioActual?.IdCaja,
                                   UsuarioActual?.IdCaja is > 0 && CajaPorCajeroHabilitado(),
                                   UsuarioActual?.Usuario);

        /// <summary>
        /// Con el modo por cajero activo y una caja válida (&gt; 0), el contexto de esa caja;
        /// en cualquier otro caso, el contexto del equipo.
        /// </summary>
        internal static IxriZo.Core.Configuracion.ResultadoContextoCaja ContextoEfectivo(
            int? cajaDelCajero, bool porCajero, string? usuario = null)
        {
            // A null, zero or negative till, or per-cashier mode off, falls back to this machine's
            // till context.
            if (!porCajero || cajaDelCajero is not > 0)
                return IxriZo.Configuracion.ContextoCaja.Actual();

            return IxriZo.Core.Configuracion.ContextoCajaRegla.DeCajero(
                IxriZo.Configuracion.ContextoCaja.Para(cajaDelCajero.Value), usuario);
        }

        private static IxriZo.Core.Configuracion.ResultadoContextoCaja EfectivoUsable()
        {
            var ef = ContextoEfectivo();
            // Any state other than Listo counts as not usable, so the properties below return
            // their empty value.
            return ef.Estado != IxriZo.Core.Configuracion.EstadoCaja.Usable
                ? null
                : ef;
        }

        private static bool CajaPorCajeroHabilitado()
        {
            long ahora = Environment.TickCount64;
            // The cached value is reused for 5 s after each read, so repeated IdCaja/IdTienda
            // calls do not query the configuration each time.
            if (ahora < _cajaPorCajeroVence) return _cajaPorCajeroVal;
            try
            {
                var val = new ConfigService().GetScoped("POS_CAJA_POR_CAJERO");
                // Only "TRUE" in any case or "1" turns the mode on; null or any other value counts
                // as off.
                _cajaPorCajeroVal = string.Equals(val, "TRUE", StringComparison.OrdinalIgnoreCase) || val == "1";
            }
            catch
            {
                // A failed read counts as off and is kept for the same 5 s, so a database error is
                // not retried on every call.
                _cajaPorCajeroVal = false;
            }
            _cajaPorCajeroVence = ahora + 5_000;
            return _cajaPorCajeroVal;
        }

        /// <summary>Caja efectiva y su tienda: ver ContextoEfectivo(); los estados sin
        /// contexto utilizable devuelven vacío.</summary>
        public static int IdTienda => EfectivoUsable()?.IdTienda ?? default;
        /// <summary>
        /// IdTienda falls back to 0 when there is no usable context, while IdCaja and IdAlmacen
        /// return null.
        /// </summary>
        public static int? IdCaja  => EfectivoUsable()?.IdCaja;
        public static int? IdAlmacen => EfectivoUsable()?.IdAlmacen;
    }

    public class UsuarioActual
    {
        public int IdUsuario { get; set; }
        public string Usuario { get; set; } = string.Empty;
        public string NombreCompleto { get; set; } = string.Empty;
        public string Rol { get; set; } = string.Empty;
        public List<string> Roles { get; set; } = new List<string>();
        /// <summary>
        /// Defaults to store 1 until the login sets it.
        /// </summary>
        public int IdTienda { get; set; } = 1;
        public string NombreTienda { get; set; } = string.Empty;
        public string NombreCaja { get; set; } = string.Empty;
        public int? IdCaja { get; set; }
        public int? IdVendedor { get; set; }
        public bool PasswordResetRequired { get; set; }
    }

    public class ConexionCentral
    {
        /// <summary>
        /// A single connection shared by all screens; AsegurarConexion recreates it when it is
        /// missing, closed or broken.
        /// </summary>
        public static SqlConnection? cnn;

        /// <summary>
        /// Cadena de conexión activa, resuelta por el <see cref="ConexionRouter"/>.
        /// </summary>
        private static string Cadena => ConexionRouter.CadenaActiva();

        /// <summary>
        /// Rebuild the cached connection string from the current config.
        /// Call after changing conexion.ini.
        /// </summary>
        public static void RecargarCadenaConexion() => ConexionRouter.RecargarConfiguracion();

        public static void Conectar()
        {
            // Replaces cnn without disposing the previous connection.
            cnn = new SqlConnection(Cadena);
            cnn.Open();
            Console.WriteLine("Base Abierta");
        }

        /// <summary>
        /// Verifica que cnn esté conectada y la abre si es necesario.
        /// Debe llamarse antes de cualquier consulta en las pantallas.
        /// </summary>
        public static void AsegurarConexion()
        {
            try
            {
                // Only Closed or Broken trigger a new connection; states such as Connecting or
                // Executing leave cnn as it is.
                if (cnn == null || cnn.State == System.Data.ConnectionState.Closed || cnn.State == System.Data.ConnectionState.Broken)
                {
                    if (cnn != null)
                    {
                        try { cnn.Dispose(); }
                        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Program] " + ex.Message); }
                    }
                    cnn = new SqlConnection(Cadena);
                    cnn.Open();
                    Console.WriteLine("Conexión restablecida");
                }
            }
            catch (Exception ex)
            {
                // Throws a plain Exception carrying only the message text; the original exception
                // is not attached as the inner one.
                throw new Exception("No se pudo conectar a la base de datos: " + ex.Message);
            }
        }

        /// <summary>
        /// Executes a non-query SQL command on the shared connection.
        /// </summary>
        public static void EjecutarComando(string sql)
        {
            // Null or whitespace SQL returns without opening the connection.
            if (string.IsNullOrWhiteSpace(sql)) return;
            AsegurarConexion();
            using (var cmd = new SqlCommand(sql, cnn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates and returns a new SqlConnection that callers are responsible for disposing.
        /// </summary>
        public static SqlConnection CreateConnection()
        {
            // Built from the active string at call time, so a reload through
            // RecargarCadenaConexion affects new connections. The caller must open and dispose it.
            return new SqlConnection(Cadena);
        }

        public static SqlConnection NuevaConexion() => CreateConnection();
    }
}
