using System.Collections.Generic;
using System.Linq;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Configuración: las pantallas de conexión y de arranque.</summary>
    public class ConfiguracionFormTests
    {
        // Job: conexión a la base de datos (FrmCrearBaseDatos), sin servidor ni base no se guarda nada
        [Fact]
        public void CrearBaseDatosPideServidorYBase()
        {
            using var frm = Mostrar(new FrmCrearBaseDatos());
            Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtServidor").Text = "";
            var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGuardar").PerformClick());
            Assert.Equal(new[] { "Crear base de datos: Escriba el servidor y el nombre de la base de datos." }, avisos);
        }

        // Job: ST-01 Pick the company (multi-company) and maintain the company list
        [Fact]
        public void EmpresaSinNombreNoSeGuarda()
        {
            using var frm = Mostrar(new FrmEmpresaEdit(null));
            var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGuardar").PerformClick());
            Assert.Equal(new[] { "Requerido: Capture el nombre de la empresa." }, avisos);
            Assert.Null(frm.Resultado);
        }

        // Job: ST-04 Assign this PC's till: caja inválida → selector → caja elegida entra
        [Fact]
        public void ArranqueConCajaInvalidaAbreElSelectorYEntraConLaElegida()
        {
            var estado = EstadoCaja.NoExiste;
            int selectores = 0;
            var f = new FuentesArranqueCaja
            {
                BaseAlcanzable = true,
                Actual = () => new ResultadoContextoCaja(estado, null, null, null, "motivo"),
                Invalidar = () => { },
                OlvidarCaidas = () => { },
            };
            f.AbrirSelector = () => { selectores++; estado = EstadoCaja.Valida; };

            Assert.Equal(SalidaArranqueCaja.Entrar, ArranqueCajaFlujo.Asegurar(f));
            Assert.Equal(1, selectores);

            // Sigue sin caja tras el selector y el cajero elige salir.
            estado = EstadoCaja.Inactiva;
            f.AbrirSelector = () => { };
            f.PreguntarSinCaja = _ => false;
            Assert.Equal(SalidaArranqueCaja.Salir, ArranqueCajaFlujo.Asegurar(f));
        }

        // Job: ST-04 Assign this PC's till: sin base, «Reintentar» vuelve a abrir IxriZo; «Configurar conexión» sin guardar sale
        [Fact]
        public void ArranqueSinBaseReintentaReiniciandoOConfiguraLaConexion()
        {
            var preguntas = new List<bool>();
            var f = new FuentesArranqueCaja
            {
                BaseAlcanzable = false,
                Actual = () => new ResultadoContextoCaja(EstadoCaja.SinBase, null, null, null, "motivo"),
                Invalidar = () => { },
                OlvidarCaidas = () => { },
            };
            f.PreguntarSinBase = (_, ofrecer) => { preguntas.Add(ofrecer); return RespuestaSinBase.Reintentar; };
            Assert.Equal(SalidaArranqueCaja.Reiniciar, ArranqueCajaFlujo.Asegurar(f));

            f.PreguntarSinBase = (_, _) => RespuestaSinBase.ConfigurarConexion;
            f.ConfigurarConexion = () => false;
            Assert.Equal(SalidaArranqueCaja.Salir, ArranqueCajaFlujo.Asegurar(f));
            f.ConfigurarConexion = () => true;
            Assert.Equal(SalidaArranqueCaja.Reiniciar, ArranqueCajaFlujo.Asegurar(f));
            Assert.Equal(new[] { true }, preguntas);
        }

        // Job: ST-04 Assign this PC's till (FrmElegirCaja): sin usuario y contraseña no se asigna la caja
        [Fact]
        public void SelectorDeCajaPideQuienAutoriza()
        {
            int guardadas = 0;
            var fuentes = new FuentesElegirCaja
            {
                Listar = () => new[]
                {
                    new CajaDelCatalogo(1, 1, "Caja 1", 1, "Centro", true, 1, 1),
                    new CajaDelCatalogo(2, 2, "Caja 2", null, null, true),
                },
                Guardar = (_, _, _) => guardadas++,
            };
            using var frm = new FrmElegirCaja(ModoEleccionCaja.AntesDelLogin, fuentes);
            frm.MostrarCajas(fuentes.Listar());
            Assert.True(frm.Seleccionar(2));
            Assert.False(frm.AsignarHabilitado);
            Assert.True(frm.Seleccionar(1));
            Assert.False(frm.IntentarAsignar());
            Assert.Equal("Escriba el usuario y la contraseña de quien autoriza la asignación de la caja.", frm.TextoError);
            Assert.Equal(0, guardadas);
        }

        // Job: CFG-01 Set company/fiscal data (ConfiguracionFrm): sin nombre de la empresa no se guarda
        [Fact]
        public void ConfiguracionPideElNombreDeLaEmpresa()
        {
            using var frm = Mostrar(new ConfiguracionFrm());
            Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtEmpresa").Text = "";
            var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGuardar").PerformClick());
            Assert.Equal(new[] { "Validación: Ingrese el nombre de la empresa." }, avisos);
        }

        // Job: CFG-01 Set company/fiscal data (ConfiguracionFrm): el nombre de la empresa guardado se carga al abrir
        [Fact]
        public void ConfiguracionCargaElNombreDeLaEmpresa()
        {
            string cadena = IxriZo.Sincronizacion.ConexionRouter.CadenaActiva();
            var (tienda, caja) = ConfigService.ContextoScope();
            var listo = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)typeof(ConfigService)
                .GetField("_esquemaListo", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            bool marcado = listo.TryAdd(cadena, true);
            CacheDeConfiguracion()[$"{cadena}|GEN_RAZON_SOCIAL|{tienda}|{caja}"] = ("Abarrotes La Esperanza", long.MaxValue);
            try
            {
                using var frm = Mostrar(new ConfiguracionFrm());
                Assert.Equal("Abarrotes La Esperanza", Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtEmpresa").Text);
            }
            finally
            {
                if (marcado) listo.TryRemove(cadena, out _);
                ConfigService.InvalidarCache();
            }
        }

        // Job: CFG-01 Set company/fiscal data (ConfiguracionFrm): los días sin actividad del CRM guardados se cargan al abrir y el CRM los usa
        [Fact]
        public void ConfiguracionCargaLosDiasSinActividadDelCrm()
        {
            string cadena = IxriZo.Sincronizacion.ConexionRouter.CadenaActiva();
            var (tienda, caja) = ConfigService.ContextoScope();
            var listo = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)typeof(ConfigService)
                .GetField("_esquemaListo", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            bool marcado = listo.TryAdd(cadena, true);
            CacheDeConfiguracion()[$"{cadena}|CRM_DIAS_SIN_ACTIVIDAD|{tienda}|{caja}"] = ("15", long.MaxValue);
            try
            {
                using var frm = Mostrar(new ConfiguracionFrm());
                Assert.Equal(15m, Campo<DevExpress.XtraEditors.SpinEdit>(frm, "spnCrmDiasSinActividad").Value);
                // Y el CRM toma ese mismo umbral.
                Assert.Equal(15, IxriZo.Crm.CrmService.DiasAlerta());
            }
            finally
            {
                if (marcado) listo.TryRemove(cadena, out _);
                ConfigService.InvalidarCache();
            }
        }

        // Job: CFG-01 Set company/fiscal data (ConfiguracionFrm): la letra, la marca de agua y las firmas guardadas se cargan al abrir
        [Fact]
        public void ConfiguracionCargaLaLetraLaMarcaDeAguaYLasFirmas()
        {
            string cadena = IxriZo.Sincronizacion.ConexionRouter.CadenaActiva();
            var (tienda, caja) = ConfigService.ContextoScope();
            var listo = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)typeof(ConfigService)
                .GetField("_esquemaListo", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            bool marcado = listo.TryAdd(cadena, true);
            var guardado = new Dictionary<string, string>
            {
                ["RPT_FUENTE"] = "Courier New", ["RPT_MARCA_AGUA_TIPO"] = "Texto", ["RPT_MARCA_AGUA_TEXTO"] = "COPIA",
                ["RPT_MARCA_AGUA_INTENSIDAD"] = "Marcada", ["CONT_POLIZA_FIRMAS"] = "Hizo|Vio", ["INV_ACUSE_FIRMAS"] = "-",
                ["PROD_DOC_FIRMAS"] = "Elaboró|Supervisó",
            };
            // Las claves que la pestaña lee antes, vacías, para que la carga llegue a las de arriba.
            foreach (var clave in new[] { "RPT_NOMBRE_EMPRESA", "RPT_SUBTITULO", "RPT_DIRECCION", "RPT_TELEFONO", "RPT_LOGO_PATH", "RPT_PIE_PAGINA",
                "RPT_INCLUIR_CAJA_TIENDA", "RPT_INCLUIR_USUARIO", "RPT_INCLUIR_FECHA_EXPORTACION", "RPT_FORMATO_NATURALEZA", "RPT_ORIENTACION",
                "RPT_COLOR_CABECERA_FONDO", "RPT_COLOR_CABECERA_TEXTO" })
                guardado[clave] = "";
            foreach (var par in guardado)
                CacheDeConfiguracion()[$"{cadena}|{par.Key}|{tienda}|{caja}"] = (par.Value, long.MaxValue);
            try
            {
                using var frm = Mostrar(new ConfiguracionFrm());
                Assert.Equal("Courier New", Campo<DevExpress.XtraEditors.ComboBoxEdit>(frm, "cmbRptFuente").Text);
                Assert.Equal("Texto", Campo<DevExpress.XtraEditors.ComboBoxEdit>(frm, "cmbRptMarcaAguaTipo").Text);
                Assert.Equal("COPIA", Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtRptMarcaAguaTexto").Text);
                Assert.Equal("Marcada", Campo<DevExpress.XtraEditors.ComboBoxEdit>(frm, "cmbRptMarcaAguaIntensidad").Text);
                Assert.Equal("Hizo|Vio", Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtRptFirmasPoliza").Text);
                Assert.Equal("-", Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtRptFirmasAcuse").Text);
                Assert.Equal("Elaboró|Supervisó", Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtRptFirmasProduccion").Text);
            }
            finally
            {
                if (marcado) listo.TryRemove(cadena, out _);
                ConfigService.InvalidarCache();
            }
        }

        // Job: CFG-05 Configure e-mail (ConfigCorreoFrm): SMTP sin servidor no se guarda
        [Fact]
        public void CorreoSmtpPideElServidor()
        {
            ConfigCorreoFrm frm = null;
            Avisos(() => frm = Mostrar(new ConfigCorreoFrm()));
            using (frm)
            {
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtSmtp").Text = " ";
                var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGuardar").PerformClick());
                Assert.Equal(new[] { "Validación: Ingrese el servidor SMTP." }, avisos);
            }
        }

        // Job: §0 menú de Administración: el grupo de un módulo apagado se esconde; si la sonda falla, se muestra
        [Fact]
        public void GrupoDelMenuSeEscondeConSuModuloApagado()
        {
            var sonda = ModulosMenu.EjecutarSondaDeUso;
            try
            {
                ModulosMenu.EjecutarSondaDeUso = _ => 0;
                ModulosMenu.InvalidarCache();
                Assert.False(ModulosMenu.GrupoVisible(" nomina "));
                Assert.True(ModulosMenu.GrupoVisible("Ventas"));

                ModulosMenu.EjecutarSondaDeUso = _ => throw new System.InvalidOperationException("sin base");
                ModulosMenu.InvalidarCache();
                Assert.True(ModulosMenu.GrupoVisible("Nómina"));
            }
            finally
            {
                ModulosMenu.EjecutarSondaDeUso = sonda;
                ModulosMenu.InvalidarCache();
            }
        }

        // Job: ST-03 Prepare or upgrade the DB schema (ProgresoArranque): el arranque espera al trabajo y sigue aunque falle
        [Fact]
        public void PreparacionDelArranqueEsperaYNoTumbaSiFalla()
        {
            var etapas = new List<string>();
            ProgresoArranque.Ejecutar("Preparando IxriZo", etapa =>
            {
                etapa("esquema");
                System.Threading.Thread.Sleep(300);
                etapas.Add("esquema");
                throw new System.InvalidOperationException("sin base");
            });
            Assert.Equal(new[] { "esquema" }, etapas);
        }

        // Job: CFG-08 Hybrid mode and secrets migration: si la llave no se guarda en el ini, vuelve la anterior y se avisa
        [Fact]
        public void LlaveNoGuardadaVuelveALaAnterior()
        {
            bool volvio = false;
            var ex = Assert.Throws<System.InvalidOperationException>(() => SecretosDespliegue.GuardarLlaveOVolver(
                () => throw new System.IO.IOException("acceso denegado"), () => volvio = true));
            Assert.True(volvio);
            Assert.StartsWith("No fue posible guardar la llave en el conexion.ini de esta caja (acceso denegado).", ex.Message);
        }

        // Job: ADM-33 Link the business to IxriZo ToGo: «Solo estas tiendas» sin ninguna marcada no genera código
        [Fact]
        public void ToGoSinTiendaMarcadaNoGeneraCodigo()
        {
            FrmIxriZoToGo frm = null;
            Avisos(() => frm = Mostrar(new FrmIxriZoToGo()));
            using (frm)
            {
                Campo<DevExpress.XtraEditors.RadioGroup>(frm, "radioAlcance").EditValue = 1;
                var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGenerar").PerformClick());
                Assert.Equal(new[] { "IxriZo ToGo: Marque al menos una tienda (o elija «Todas las tiendas»)." }, avisos);
            }
        }

        // Job: CFG-03 Copy settings to other tills (FrmCopiarConfigCajas): sin catálogo no hay a qué caja copiar y se dice por qué
        [Fact]
        public void CopiarConfiguracionSinCatalogoNoCopia()
        {
            using var frm = new FrmCopiarConfigCajas();
            frm.Preparar(1, "la Caja 1", 12);
            Mostrar(frm);
            Assert.Equal("No se pudo leer el catálogo de cajas: revise la conexión y vuelva a abrir esta ventana.",
                Campo<DevExpress.XtraEditors.LabelControl>(frm, "lblEstado").Text);
            var copiar = Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnCopiar");
            Assert.False(copiar.Enabled);
            Llamar(frm, "btnCopiar_Click", copiar, System.EventArgs.Empty);
            Assert.Empty(frm.CajasElegidas);
            Assert.Equal(System.Windows.Forms.DialogResult.None, frm.DialogResult);
        }

        // Job: ADM-32 Manage invoice folios/series: sin folios duplicados no se exporta nada
        [Fact]
        public void FoliosSinDuplicadosNoExporta()
        {
            FrmAdminFolios frm = null;
            Avisos(() => frm = Mostrar(new FrmAdminFolios()));
            using (frm)
            {
                var avisos = Avisos(() => Llamar(frm, "btnExcel_Click", null, System.EventArgs.Empty));
                Assert.Equal(new[] { "Folios: No hay folios duplicados para exportar." }, avisos);
            }
        }

        // Job: CFG-04 Configure devices (báscula): «Probar lectura» sin puerto COM no abre ningún puerto
        [Fact]
        public void BasculaSinPuertoNoSePrueba()
        {
            FrmConfigurarSistema frm = null;
            Avisos(() => frm = Mostrar(new FrmConfigurarSistema()));
            using (frm)
            {
                var pagina = (DevExpress.XtraTab.XtraTabPage)Llamar(frm, "CrearTabDispositivos");
                var probar = Todos(pagina).OfType<DevExpress.XtraEditors.SimpleButton>().First(b => b.Text == "Probar lectura");
                var avisos = Avisos(() => probar.PerformClick());
                Assert.Equal(new[] { "Probar bascula: Seleccione el puerto COM para probar." }, avisos);
            }
        }

        // Job: CFG-04 Configure devices: «Probar lectura» del escáner (sin timeout ni sufijo en pantalla) llega al puerto;
        // el tipo de comando del cajón precarga su comando salvo mientras se carga lo guardado
        [Fact]
        public void DispositivosPruebanYPrecarganComoSeCarga()
        {
            FrmConfigurarSistema frm = null;
            Avisos(() => frm = Mostrar(new FrmConfigurarSistema()));
            using (frm)
            {
                var pagina = (DevExpress.XtraTab.XtraTabPage)Llamar(frm, "CrearTabDispositivos");
                var dispositivos = Campo<Dictionary<string, SerialDeviceControls>>(frm, "_serialDevices");
                dispositivos["ESCANER"].Puerto.EditValue = "COM99";
                var probar = Todos(pagina).OfType<DevExpress.XtraEditors.SimpleButton>().Where(b => b.Text == "Probar lectura").Last();
                var avisos = Avisos(() => probar.PerformClick());
                Assert.StartsWith("Probar escaner: No fue posible leer del puerto COM99", Assert.Single(avisos));

                var comando = dispositivos["CAJON"].ParametroExtra;
                var tipo = Campo<DevExpress.XtraEditors.ComboBoxEdit>(frm, "_cmbCajonTipoComando");
                comando.Text = "27,112,1,25,250";
                Poner(frm, "_suppressCajonPrefill", true);
                tipo.Text = "ESC/POS";
                Assert.Equal("27,112,1,25,250", comando.Text);
                Poner(frm, "_suppressCajonPrefill", false);
                tipo.Text = "Star";
                Assert.Equal("27,7,10,10", comando.Text);
            }
        }

        // MainScript.sql va junto a IxriZo.exe y, partido por el separador del programa, crea las tablas base
        [Fact]
        public void MainScriptCreaLasTablasBase()
        {
            var ruta = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DatabaseSetup).Assembly.Location), "MainScript.sql");
            var lotes = DatabaseSetup.SplitSqlBatches(System.IO.File.ReadAllText(ruta));
            var creadas = lotes.Select(l => System.Text.RegularExpressions.Regex.Match(l, @"CREATE (TABLE|VIEW) dbo\.(\w+)").Groups[2].Value).ToList();
            Assert.DoesNotContain("", creadas);
            Assert.Empty(new[] { "Almacenes", "Cajas", "Clientes", "Proveedores", "FormasPago", "Vendedores", "MovimientosClientes",
                "MovimientosProveedores", "Cotizaciones", "Pedidos", "DetailPedidos", "Articulos", "Existencias", "movimientos_inventario",
                "Ventas", "Facturas", "FacturasDetalle" }.Except(creadas));
        }

        // El motor de migraciones toma también las versiones con sus lotes en campos static readonly
        [Fact]
        public void MigracionesConLotesEnCamposEntranALaLista()
        {
            var lista = (List<MigrationEntry>)typeof(MigrationRunner).GetMethod("ArmarLista",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            Assert.Empty(new[] { Migrations.VersionPartidasQuitadas, Migrations.VersionCobrosACuenta, Migrations.VersionCodigoRecarga,
                Migrations.VersionPaquetesVendidos, Migrations.VersionVistasPublicadas, Migrations.VersionUsuarioUnico,
                Migrations.VersionPermisosAccionContabilidad }.Except(lista.Select(m => m.Version)));
        }

        // Cada columna que el código lee sin revisar la arma una base nueva: MainScript donde crea su tabla,
        // si no un lote que corre la lista de migraciones (el sql o los sqls que lleva cada entrada)
        [Fact]
        public void ColumnasQueElCodigoLeeLasArmaUnaBaseNueva()
        {
            var ruta = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(DatabaseSetup).Assembly.Location), "MainScript.sql");
            var lotes = DatabaseSetup.SplitSqlBatches(System.IO.File.ReadAllText(ruta));
            var lista = (List<MigrationEntry>)typeof(MigrationRunner).GetMethod("ArmarLista",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            var migradas = lista.Select(m => Campo<System.Delegate>(m, "_sql").Target).Where(c => c != null)
                .SelectMany(c => c.GetType().GetFields().Select(f => f.GetValue(c)))
                .SelectMany(v => v as IEnumerable<string> ?? new[] { v as string }).Where(s => s != null).ToList();
            foreach (var (tabla, col) in new[] { ("Clientes", "CodigoPostal"), ("Clientes", "Correo"), ("Clientes", "Domicilio"),
                ("Pagos", "TasaComisionBancaria"), ("Pagos", "PlazoMesesSinIntereses"), ("Tiendas", "IdCategoriaTienda"),
                ("Ventas", "Serie"), ("Ventas", "IdRazonSocial"), ("ClasificacionControlados", "IdGrupo") })
                Assert.True(lotes.Any(l => System.Text.RegularExpressions.Regex.IsMatch(l, $@"CREATE TABLE dbo\.{tabla} \([^;]*\n\s+{col}\s"))
                    || migradas.Any(s => s.Contains($"ALTER TABLE dbo.{tabla} ADD {col} ")), tabla + "." + col);
        }

        // Job: POS-29 Configure system settings: «Guardar» captura lo que carga cada pestaña construida (aquí Punto de venta), no solo unas cuantas
        [Fact]
        public void GuardarCapturaLoQueCargaLaPestana()
        {
            using var frm = new FrmConfigurarSistema();
            foreach (System.Collections.DictionaryEntry p in Campo<System.Collections.IDictionary>(frm, "_perezosas"))
                if (p.Key.ToString() == "PuntoVenta") Llamar(frm, "Construir", p.Value);
            Campo<DevExpress.XtraEditors.CheckEdit>(frm, "_chkPosSolicitarObservaciones").Checked = true;

            // Sin base el guardado se detiene con un aviso; mientras el aviso está abierto, lo capturado sigue pendiente.
            var capturado = new List<string>();
            var reloj = new System.Windows.Forms.Timer { Interval = 50 };
            reloj.Tick += (_, _) =>
            {
                foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(EsCuadroDeMensaje).ToList())
                {
                    var pendiente = Campo<List<KeyValuePair<string, string>>>(frm, "_capturaGuardado");
                    if (pendiente != null) capturado.AddRange(pendiente.Select(par => par.Key + "=" + par.Value));
                    f.Close();
                }
            };
            reloj.Start();
            try { Llamar(frm, "GuardarConfiguracion"); }
            finally { reloj.Stop(); reloj.Dispose(); }

            Assert.Contains("POS_SOLICITAR_OBSERVACIONES=TRUE", capturado);
            Assert.Contains("POS_VENTANA_SIMPLIFICADA=FALSE", capturado);
        }

        // Job: CFG-08 Hybrid mode and secrets migration: la llave nueva se escribe después de descifrar con la anterior (el respaldo del ini conserva la anterior)
        [Fact]
        public void CambiarLaLlaveDescifraConLaAnterior()
        {
            string ini = AppConfig.GetIniPath();
            bool existia = System.IO.File.Exists(ini);
            AppConfig.Ini.Write("General", SecretosDespliegue.CLAVE_INI, "vieja");
            AppConfig.Ini.Save();
            try
            {
                // El botón «Aplicar y migrar» le pasa la llave escrita; ConfigService pide la base al construirse, que aquí no hay.
                var servicio = (ConfigService)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ConfigService));
                servicio.MigrarSecretos("nueva");
                Assert.Equal("nueva", SecretosDespliegue.LlaveActual());
                var respaldo = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(ini), "conexion.ini.bak-secretos-*").Single();
                Assert.Contains("SECRETOS_KEY=vieja", System.IO.File.ReadAllText(respaldo));
            }
            finally
            {
                AppConfig.Ini.Remove("General", SecretosDespliegue.CLAVE_INI);
                if (existia) AppConfig.Ini.Save(); else System.IO.File.Delete(ini);
                foreach (var f in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(ini), "conexion.ini.bak-secretos-*")) System.IO.File.Delete(f);
            }
        }

        // Job: CFG-08 Hybrid mode and secrets migration: la contraseña de [BaseDatos] sigue legible después de cambiar la llave
        [Fact]
        public void CambiarLaLlaveConservaLaContrasenaDelIni()
        {
            string ini = AppConfig.GetIniPath();
            bool existia = System.IO.File.Exists(ini);
            AppConfig.Ini.Write("General", SecretosDespliegue.CLAVE_INI, "vieja");
            AppConfig.Ini.Write("BaseDatos", "Password", IxriZo.Helpers.SecretProtector.Protect("S3creta"));
            AppConfig.Ini.Save();
            try
            {
                var servicio = (ConfigService)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ConfigService));
                servicio.MigrarSecretos("nueva");
                Assert.Equal("nueva", SecretosDespliegue.LlaveActual());
                Assert.Equal("S3creta", AppConfig.PasswordDB);
            }
            finally
            {
                AppConfig.Ini.Remove("General", SecretosDespliegue.CLAVE_INI);
                AppConfig.Ini.Remove("BaseDatos", "Password");
                if (existia) AppConfig.Ini.Save(); else System.IO.File.Delete(ini);
                foreach (var f in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(ini), "conexion.ini.bak-secretos-*")) System.IO.File.Delete(f);
            }
        }

        // Job: POS-29 Configure system settings, under Mono: la pestaña Caja se arma (la sangría usa LogicalToDeviceUnits, que Mono no trae)
        [Fact]
        public void PestanaCajaSeArmaEnMono()
        {
            FrmConfigurarSistema frm = null;
            Avisos(() => frm = Mostrar(new FrmConfigurarSistema()));
            using (frm)
            {
                var pagina = (DevExpress.XtraTab.XtraTabPage)Llamar(frm, "CrearTabCaja");
                Assert.Contains(Todos(pagina).OfType<DevExpress.XtraEditors.CheckEdit>(), c => c.Text == "Impedir el corte si hay facturas pendientes de timbrar");
            }
        }

        // Job: CFG-08 Hybrid mode: dos bases abiertas a la vez leen cada una su valor de la caché de la configuración
        [Fact]
        public void CacheDeLaConfiguracionEsDeCadaBase()
        {
            var cache = CacheDeConfiguracion();
            const string baseA = "Data Source=matriz.invalid;Initial Catalog=Matriz", baseB = "Data Source=matriz.invalid;Initial Catalog=Sucursal";
            cache[baseA + "|POS_TASA_IVA|1|2"] = ("16", long.MaxValue);
            cache[baseB + "|POS_TASA_IVA|1|2"] = ("8", long.MaxValue);
            try
            {
                Assert.Equal("16", Servicio(baseA).GetScoped("POS_TASA_IVA", 1, 2));
                Assert.Equal("8", Servicio(baseB).GetScoped("POS_TASA_IVA", 1, 2));
            }
            finally { ConfigService.InvalidarCache(); }
        }

        // Job: POS-29 Configure system settings: un valor guardado con coma decimal se lee con la cultura local, no diez veces mayor
        [Fact]
        public void ValorConComaDecimalSeLeeConLaCulturaLocal()
        {
            using var frm = new FrmConfigurarSistema();
            const string cadena = "Data Source=matriz.invalid;Initial Catalog=Matriz";
            Poner(frm, "_configServiceLazy", Servicio(cadena));
            var (tienda, caja) = ConfigService.ContextoScope();
            CacheDeConfiguracion()[$"{cadena}|PUNTOS_PESOS_POR_PUNTO|{tienda}|{caja}"] = ("1,5", long.MaxValue);
            var cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            try
            {
                Assert.Equal(1.5m, (decimal)Llamar(frm, "LeerDecimalConfig", "PUNTOS_PESOS_POR_PUNTO", 10m));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = cultura;
                ConfigService.InvalidarCache();
            }
        }

        // Job: POS-29 Configure system settings: un porcentaje de descuento con coma decimal no se lee diez veces mayor
        [Fact]
        public void PorcentajeDeDescuentoConComaDecimalNoSeLeeDiezVecesMayor()
        {
            Assert.Equal(10.5m, IxriZo.Ventas.DescuentoPoliticaConfig.Porcentaje("10,5"));
        }

        // La caché de valores de ConfigService y un servicio sobre una cadena dada, sin pedir la base al construirse.
        private static System.Collections.Concurrent.ConcurrentDictionary<string, (string, long)> CacheDeConfiguracion() =>
            (System.Collections.Concurrent.ConcurrentDictionary<string, (string, long)>)typeof(ConfigService)
                .GetField("_cache", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);

        private static ConfigService Servicio(string cadena)
        {
            var s = (ConfigService)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ConfigService));
            Poner(s, "_connectionString", cadena);
            return s;
        }

        private static IEnumerable<System.Windows.Forms.Control> Todos(System.Windows.Forms.Control c) =>
            c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));
    }
}
