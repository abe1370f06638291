/*
 * Installs or repairs the application's SQL Server database from the connection properties set on
 * the instance, which every step reads again when it builds its own connection string.
 * InstalarAsync drives the whole run on a thread-pool thread in this order: create the database,
 * point the application configuration at it, apply MainScript batch by batch, run the schema
 * helpers and migrations, seed default data, complete permissions and menus, load the large SAT
 * catalogs, and verify the result. Progress goes out through OnLog and OnProgress. Steps inside
 * their own try only log a warning and let the run continue. An exception from any other step
 * reaches InstalarAsync's catch, which makes the run return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using OfficeOpenXml;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Servicio para configurar la base de datos SQL en un nuevo equipo
    /// </summary>
    public sealed class DatabaseInstallerService
    {
        /// <summary>
        /// Relative path to the menu workbook. ResolveVistasPerExcelPath joins it to the executable
        /// folder, to that folder's IxriZo subfolder, and to each of their parent folders.
        /// </summary>
        private const string RutaVistasPerRelativa = @"Resources\Excel\VistasPer.xlsx";

        /// <summary>
        /// Tiempo máximo, en segundos, que puede tardar CADA LOTE del MainScript. El valor por
        /// defecto del SqlCommand es 30; el límite existe para que una instalación colgada falle
        /// con un aviso en vez de congelar el asistente para siempre.
        /// </summary>
        internal const int SegundosPorLoteMainScript = 600;

        /// <summary>
        /// Evento para reportar progreso
        /// </summary>
        public event Action<string>? OnLog;
        /// <summary>
        /// Raised with 0, 20, 45, 80, 90 and 100 during InstalarAsync. Handlers run on the
        /// thread-pool thread started by Task.Run, not on the caller's thread, so a UI subscriber
        /// has to marshal back to its own thread.
        /// </summary>
        public event Action<int>? OnProgress;

        /// <summary>
        /// Parámetros de conexión
        /// </summary>
        public string Servidor { get; set; } = ".";
        /// <summary>
        /// Used only when AutenticacionWindows is false, together with Password.
        /// </summary>
        public string Usuario { get; set; } = "sa";
        public string Password { get; set; } = "";
        /// <summary>
        /// Name of the target catalog. It is bracket-escaped for CREATE DATABASE and for the
        /// MainScript rewrite, and it is sent as a parameter in the existence check.
        /// </summary>
        public string NombreBaseDatos { get; set; } = "IxriZo";
        /// <summary>
        /// When true, the connection string uses integrated security and ignores Usuario and
        /// Password.
        /// </summary>
        public bool AutenticacionWindows { get; set; }

        /// <summary>
        /// Builds the connection string for the given catalog. Callers pass "master" for
        /// server-level work and NombreBaseDatos for everything inside the application database.
        /// TrustServerCertificate is set, so the server certificate chain is not validated.
        /// ConnectTimeout limits only the login, not the commands run afterward.
        /// </summary>
        private string BuildConnectionString(string catalog)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = Servidor,
                InitialCatalog = catalog,
                TrustServerCertificate = true,
                ConnectTimeout = 30
            };

            // Exactly one of the two login modes goes into the string. With integrated security,
            // UserID and Password are left unset.
            if (AutenticacionWindows)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = Usuario;
                builder.Password = Password;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Reports failure through the out message instead of throwing. It connects to master, so
        /// it can succeed while the target database does not exist yet.
        /// </summary>
        public bool TestConnection(out string error)
        {
            error = "";
            try
            {
                string cs = BuildConnectionString("master");
                using var cnn = new SqlConnection(cs);
                cnn.Open();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true on every path that does not throw. A failure to open the master connection,
        /// or any CREATE DATABASE error other than 1801, propagates to the caller. After the
        /// database is found or created, the read-setting check and the observations procedure run
        /// against the target catalog on their own connections.
        /// </summary>
        public bool CreateDatabase()
        {
            Log("Conectando al servidor " + Servidor + "...");
            using var cnn = new SqlConnection(BuildConnectionString("master"));
            cnn.Open();
            Log("Conexión exitosa al servidor.");

            // Checks sys.databases by exact name, passing the name as a parameter, before trying
            // to create anything.
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @dbName", cnn))
            {
                cmd.Parameters.AddWithValue("@dbName", NombreBaseDatos);
                int exists = Convert.ToInt32(cmd.ExecuteScalar());

                // An existing database skips creation but still goes through the snapshot check
                // and the observations procedure, so running the installer again also repairs
                // those two items.
                if (exists > 0)
                {
                    Log($"La base de datos '{NombreBaseDatos}' ya existe. Se procederá a verificar/crear tablas.");
                    EncenderLecturaSinBloqueo(recienCreada: false);
                    EnsureObservacionesProcedureAndFields();
                    return true;
                }

                try
                {
                    Log("Creando base de datos '" + NombreBaseDatos + "'...");
                    // Doubles any closing bracket in the name so it stays inside the brackets. For
                    // example, a]b becomes [a]]b].
                    using var createCmd = new SqlCommand($"CREATE DATABASE [{EscapeSqlIdentifier(NombreBaseDatos)}]", cnn);
                    // Allows 120 seconds for the CREATE, instead of the default 30.
                    createCmd.CommandTimeout = 120;
                    createCmd.ExecuteNonQuery();

                    Log($"Base de datos '{NombreBaseDatos}' creada exitosamente.");
                    // Blocks the worker thread for three seconds between the CREATE and the next
                    // connection, which EncenderLecturaSinBloqueo opens to the new catalog.
                    System.Threading.Thread.Sleep(3000);

                    // recienCreada is true only on this path, where the database was just created
                    // by this call.
                    EncenderLecturaSinBloqueo(recienCreada: true);
                }
                catch (SqlException sqlEx) when (sqlEx.Number == 1801) // 1801 = Database already exists
                {
                    Log($"La base de datos '{NombreBaseDatos}' ya existe. Se procederá a verificar/crear tablas.");
                    // Handles the case where the database appears between the COUNT check and the
                    // CREATE. It then follows the same route as an existing database.
                    EncenderLecturaSinBloqueo(recienCreada: false);
                }

                // Runs for both the newly created database and the 1801 case.
                EnsureObservacionesProcedureAndFields();

                return true;
            }
        }


        /// <summary>
        /// Revisa la lectura sin bloqueo (READ_COMMITTED_SNAPSHOT) de la base. Una falla se anota
        /// y la instalación sigue.
        /// </summary>
        private void EncenderLecturaSinBloqueo(bool recienCreada)
        {
            // Opens a connection to the target catalog and hands it to LecturaSinBloqueo.Asegurar
            // together with whether the database is new. The resulting message always goes to the
            // installer log. Any exception is reduced to a logged warning, so this step never
            // stops the installation.
            try
            {
                using var cnn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                cnn.Open();
                // Clears the pool for this connection string before the check runs. The connection
                // just opened stays usable.
                SqlConnection.ClearPool(cnn);

                var (resultado, mensaje) = LecturaSinBloqueo.Asegurar(cnn, recienCreada);
                Log(mensaje);

                // Only the Error and Ocupada results are also written to the application log.
                // Every other result appears only in the installer's own log.
                if (resultado == LecturaSinBloqueo.Resultado.Error
                    || resultado == LecturaSinBloqueo.Resultado.Ocupada)
                {
                    AppLogger.Warn($"[Instalador] {mensaje}");
                }
            }
            catch (Exception ex)
            {
                Log($"No se pudo revisar READ_COMMITTED_SNAPSHOT: {ex.Message}");
                AppLogger.Warn($"[Instalador] READ_COMMITTED_SNAPSHOT: {ex.Message}");
            }
        }

        private void EnsureObservacionesProcedureAndFields()
        {
            try
            {
                // On a database that was just created, none of the four tables exist yet, so the
                // EXEC adds no columns. The procedure stays defined in the catalog.
                using var cnn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                cnn.Open();

                // The procedure is created in one batch and then run in a second one. Each column is added
                // only when its table exists and the column is missing, so running it again
                // changes nothing.
                const string sql = @"
CREATE OR ALTER PROCEDURE [dbo].[spAsegurarCamposObservacionesDocumento]
AS
BEGIN
    SET NOCOUNT ON;

    IF OBJECT_ID('dbo.Ventas', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Ventas', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Ventas] ADD [Observaciones] NVARCHAR(1000) NULL;

    IF OBJECT_ID('dbo.Facturas', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Facturas', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Facturas] ADD [Observaciones] NVARCHAR(1000) NULL;

    IF OBJECT_ID('dbo.Cotizaciones', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Cotizaciones', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Cotizaciones] ADD [Observaciones] NVARCHAR(1000) NULL;

    IF OBJECT_ID('dbo.Pedidos', 'U') IS NOT NULL
       AND COL_LENGTH('dbo.Pedidos', 'Observaciones') IS NULL
        ALTER TABLE [dbo].[Pedidos] ADD [Observaciones] NVARCHAR(1000) NULL;
END;";
                using var cmd = new SqlCommand(sql, cnn);
                cmd.CommandTimeout = 120;
                cmd.ExecuteNonQuery();
                // CREATE OR ALTER PROCEDURE has to start its own batch, so the EXEC cannot share
                // the command text above. It is sent as a separate command on the same connection.
                using var cmdExec = new SqlCommand("EXEC [dbo].[spAsegurarCamposObservacionesDocumento];", cnn);
                cmdExec.CommandTimeout = 120;
                cmdExec.ExecuteNonQuery();
                Log("Procedimiento de observaciones verificado/creado.");
            }
            catch (Exception ex)
            {
                // A failure here is only logged. CreateDatabase still returns true.
                Log($"Aviso: no se pudo verificar/crear procedimiento de observaciones: {ex.Message}");
            }
        }




        /// <summary>
        /// Creates the two catalog and configuration tables only when they are missing, each in its
        /// own command. An existing table is left exactly as it is, with no column checks. Any
        /// error is logged as a warning and is not rethrown.
        /// </summary>
        private void EnsureEmidaCatalogAndConfigTables()
        {
            try
            {
                using var cnn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                cnn.Open();

                const string sql = @"
IF OBJECT_ID(N'[dbo].[EmidaProductos]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[EmidaProductos](
        [IdEmidaProducto] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [SKU] NVARCHAR(50) NOT NULL,
        [Descripcion] NVARCHAR(300) NOT NULL,
        [Importe] DECIMAL(18,2) NOT NULL,
        [CarrierName] NVARCHAR(150) NULL,
        [FechaActualizacion] DATETIME NOT NULL CONSTRAINT DF_EmidaProductos_FechaActualizacion DEFAULT(GETDATE()),
        CONSTRAINT [UX_EmidaProductos_SKU] UNIQUE ([SKU])
    )
END";
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.ExecuteNonQuery();
                }

                const string sql2 = @"
IF OBJECT_ID(N'[dbo].[EmidaConfiguracion]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[EmidaConfiguracion](
        [IdEmidaConfiguracion] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [TerminalId] NVARCHAR(50) NOT NULL,
        [EndPoint] NVARCHAR(500) NOT NULL,
        [ClerkId] NVARCHAR(50) NOT NULL,
        [MerchantId] NVARCHAR(50) NULL,
        [WSL] NVARCHAR(500) NULL,
        [InvoiceNo] NVARCHAR(20) NULL,
        [UltimaActualizacion] DATETIME NOT NULL CONSTRAINT DF_EmidaConfiguracion_UltimaActualizacion DEFAULT(GETDATE()),
        CONSTRAINT [UX_EmidaConfiguracion_TerminalId] UNIQUE ([TerminalId])
    )
END";
                using (var cmd2 = new SqlCommand(sql2, cnn))
                {
                    cmd2.ExecuteNonQuery();
                }

                Log("Tablas EmidaProductos y EmidaConfiguracion verificadas/creadas.");
            }
            catch (Exception ex)
            {
                Log($"Aviso: no se pudieron verificar/crear tablas de catálogo/configuración Emida: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the recharge table together with its unique index on (TerminalId, InvoiceNo).
        /// Both sit inside the same IF block, so the index is created only when the table is
        /// created. An existing table is not altered, and errors are only logged.
        /// </summary>
        private void EnsureRecargasEmidaTable()
        {
            try
            {
                using var cnn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                cnn.Open();

                const string sql = @"
IF OBJECT_ID(N'[dbo].[RecargasEmida]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[RecargasEmida](
        [IdRecargaEmida] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [TerminalId] NVARCHAR(50) NOT NULL,
        [ClerkId] NVARCHAR(50) NOT NULL,
        [InvoiceNo] INT NOT NULL,
        [Telefono] NVARCHAR(20) NOT NULL,
        [ProductId] NVARCHAR(50) NOT NULL,
        [Monto] DECIMAL(18,2) NOT NULL,
        [ResponseCode] NVARCHAR(10) NULL,
        [H2HResultCode] NVARCHAR(10) NULL,
        [ResponseMessage] NVARCHAR(500) NULL,
        [TransactionId] NVARCHAR(100) NULL,
        [Pin] NVARCHAR(200) NULL,
        [CarrierControlNo] NVARCHAR(100) NULL,
        [TransactionDateTime] NVARCHAR(50) NULL,
        [Estatus] NVARCHAR(30) NOT NULL CONSTRAINT DF_RecargasEmida_Estatus DEFAULT('Pendiente'),
        [RawRequestXml] NVARCHAR(MAX) NULL,
        [RawResponseXml] NVARCHAR(MAX) NULL,
        [FechaRegistro] DATETIME NOT NULL CONSTRAINT DF_RecargasEmida_FechaRegistro DEFAULT(GETDATE()),
        [FechaActualizacion] DATETIME NULL
    );

    CREATE UNIQUE INDEX [UX_RecargasEmida_Terminal_Invoice]
        ON [dbo].[RecargasEmida]([TerminalId], [InvoiceNo]);
END";
                using var cmd = new SqlCommand(sql, cnn);
                cmd.ExecuteNonQuery();
                Log("Tabla RecargasEmida verificada/creada.");
            }
            catch (Exception ex)
            {
                Log($"Aviso: no se pudo verificar/crear RecargasEmida en CreateDatabase: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when every unwrapped step finishes. Any exception from CreateDatabase, the
        /// MainScript stop, the schema helpers, or the seed is caught at the bottom and turns into
        /// false. Migrations, permissions, menus, SAT catalogs and verification each catch their
        /// own errors and add only warnings.
        /// </summary>
        public async Task<bool> InstalarAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    OnProgress?.Invoke(0);

                    // 1. Crear base de datos
                    CreateDatabase();
                    OnProgress?.Invoke(20);

                    // 2. Seleccionar contexto de conexión para los creadores de tablas
                    Log("Aplicando cadena de conexión destino...");
                    // The helpers called below take no connection argument. For that reason the
                    // target server and catalog are written into the application configuration,
                    // and the central connection string is reloaded, before any of them runs.
                    AppConfig.SetBaseDatos(Servidor, NombreBaseDatos, AutenticacionWindows, Usuario, Password);
                    ConexionCentral.RecargarCadenaConexion();

                    // 3. Crear tablas
                    ApplyMainScriptIfAvailable();
                    // Progress moves to 45 after the first MainScript pass. The log text at this
                    // point announces the table-creation step that follows.
                    OnProgress?.Invoke(45);

                    Log("Ejecutando proceso de 'Crear Todas las Tablas'...");
                    DatabaseSetup.CrearTodasLasTablas();

                    // Holds the batch result left by the table-creation step's own MainScript run.
                    // When it is not null and EjecucionLotesScript.Aviso returns a warning, the
                    // warning is logged along with at most ten failed batches.
                    var pasoDeAdorno = DatabaseSetup.UltimoEstandarizadoMainScript;
                    if (pasoDeAdorno != null)
                    {
                        var aviso = IxriZo.Core.Datos.EjecucionLotesScript.Aviso(pasoDeAdorno, "MainScript");
                        if (aviso != null)
                        {
                            Log("Aviso: " + aviso);
                            foreach (var falla in pasoDeAdorno.Fallidos.Take(10))
                                Log("   " + IxriZo.Core.Datos.EjecucionLotesScript.RenglonFallo(falla, "MainScript"));
                        }
                    }

                    // None of these schema helpers is wrapped in its own try. The first one that
                    // throws ends the installation with false, and any helpers after it do not
                    // run.
                    DatabaseSetup.AsegurarComisionesVendedores();

                    ConfiguracionSchemaHelper.AsegurarTablas();

                    IxriZo.Articulos.ArticulosSchemaHelper.AsegurarEsquemaAvanzado();

                    IxriZo.Cajas.MovimientosCajaSchemaHelper.AsegurarTipoMovimientoNoNulo();

                    DatabaseSetup.AsegurarCamposCFDI40();

                    DatabaseSetup.AsegurarEsquemaTrazabilidad();

                    IxriZo.Precios.PreciosSchemaHelper.AsegurarEsquema();
                    Log("Esquema de precios verificado/creado.");
                    OnProgress?.Invoke(80);

                    // 3.5 Aplicar migraciones versionadas. IDEMPOTENTE.
                    Log("Aplicando migraciones (verificación completa del esquema)...");
                    // Counts migration failures. Each result line that starts with FALLO, ignoring
                    // leading spaces and case, adds one, and an exception thrown while running
                    // migrations adds one more. For example, results "OK a", "  fallo b" and then
                    // an exception give migFail = 2.
                    int migFail = 0;
                    try
                    {
                        using var cmigCmn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                        cmigCmn.Open();
                        // Each result line is logged as soon as the enumeration produces it, on a
                        // connection opened only for the migrations.
                        foreach (var r in MigrationRunner.AplicarTodasIdempotente(cmigCmn))
                        {
                            Log(r);
                            if (r.TrimStart().StartsWith("FALLO", StringComparison.OrdinalIgnoreCase)) migFail++;
                        }
                    }
                    catch (Exception mex)
                    {
                        migFail++;
                        Log("ADVERTENCIA: al aplicar migraciones: " + mex.Message);
                    }
                    // Failed migrations do not stop the installation. They only add this notice
                    // and feed the count shown in the final verification line.
                    if (migFail > 0)
                        Log($"ATENCION: {migFail} migracion(es) fallaron; la BD puede quedar incompleta. " +
                            "Reintente con 'Verificar/Reparar tablas' o revise el detalle de arriba.");
                    // The default seed that runs right after this is not wrapped in a try. An
                    // error while seeding ends the installation with false.
                    OnProgress?.Invoke(90);

                    // 4. Insertar datos iniciales
                    ExecuteDefaultSeed();

                    // 4.5 Completar la configuración de permisos (RBAC).
                    Log("Completando la configuracion de permisos (RBAC)...");
                    try
                    {
                        using var cnPermisos = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                        cnPermisos.Open();
                        // A false result leaves the permissions pending and is reported as such.
                        // An exception is logged as a warning. Neither case stops the
                        // installation.
                        if (Migrations.CompletarRbacEstrictoSiFaltante(cnPermisos))
                            Log("Permisos (RBAC): configuracion completa.");
                        else
                            Log("ATENCION: los permisos (RBAC) quedaron pendientes; se reintentara al abrir IxriZo.");
                    }
                    catch (Exception corsa)
                    {
                        Log("ADVERTENCIA: al completar los permisos (RBAC): " + corsa.Message);
                    }

                    Log("Acomodando el menú y el catálogo de permisos...");
                    try
                    {
                        // The menu rows and the permission synchronization share one try. If the
                        // first call throws, Sincronizar is skipped for this run.
                        DatabaseSetup.InsertarVistasPersonalizadasIniciales();
                        IxriZo.Security.PermisosSeeder.Sincronizar();
                    }
                    catch (Exception miniV)
                    {
                        Log("ADVERTENCIA: al acomodar el menú y los permisos: " + miniV.Message);
                    }

                    // Never throws. Catalog problems come out only as log lines.
                    CargarCatalogosSatGrandes();

                    // Verificación de que la base quedó funcional; cada anomalía sale en la bitácora.
                    var anomalias = VerificarBaseFuncional();
                    foreach (var a in anomalias)
                        Log("  [AVISO] " + a);
                    Log(RenglonVerificacion(anomalias.Count, migFail, DatabaseSetup.UltimoEstandarizadoMainScript));

                    OnProgress?.Invoke(100);

                    Log("???????????????????????????????????????");
                    Log("Base de datos creada correctamente");
                    Log("???????????????????????????????????????");

                    return true;
                }
                catch (Exception ex)
                {
                    // Only the message and the first inner message are logged. The stack trace is
                    // not kept.
                    Log("ERROR: " + ex.Message);
                    if (ex.InnerException != null)
                        Log("  Detalle: " + ex.InnerException.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// La frase con que el instalador remata: cuenta los avisos, las migraciones fallidas y
        /// los lotes de MainScript que quedaron sin aplicar.
        /// </summary>
        internal static string RenglonVerificacion(int avisos, int migracionesFallidas,
                                                   IxriZo.Core.Datos.ResultadoLotes? mainScript)
        {
            // Counts batches left unapplied only when a result exists and is not complete: failed
            // batches plus batches never run. A null result or a complete one counts zero.
            // Example: 3 failed and 4 not run give 7.
            int mainScriptSinAplicar = mainScript is { Completo: false }
                ? mainScript.Fallidos.Count + mainScript.NoEjecutados
                : 0;

            // The FUNCIONAL line requires all three counts to be zero. For example, (0, 0, null)
            // returns it, while (2, 1, complete result) returns the second form with 2 warnings
            // and 1 failed migration.
            if (avisos == 0 && migracionesFallidas == 0 && mainScriptSinAplicar == 0)
                return "Verificacion: la base quedo FUNCIONAL (login, menu, ventas, cobro, catalogos).";

            if (mainScriptSinAplicar == 0)
                return $"Verificacion: la base quedo con {avisos} aviso(s) y {migracionesFallidas} migracion(es) fallida(s) — revise arriba.";

            return $"Verificacion: la base quedo con {avisos} aviso(s), {migracionesFallidas} migracion(es) fallida(s) y " +
                   $"{mainScriptSinAplicar} lote(s) de MainScript sin aplicar — revise arriba.";
        }

        /// <summary>
        /// Descarga los catálogos SAT "grandes" (claves de producto, códigos postales, unidades,
        /// países y monedas) si faltan. Si no se puede, se completarán en el primer arranque de una
        /// caja con internet.
        /// </summary>
        private void CargarCatalogosSatGrandes()
        {
            // Checks first whether the large catalogs are missing. The download runs only when
            // they are, and success is judged by downloading and then checking again.
            try
            {
                if (!IxriZo.CFDI.SatCatalogoDownloader.FaltanCatalogosGrandes())
                {
                    Log("Catálogos SAT: completos, no hay nada que descargar.");
                    return;
                }

                Log("Catálogos SAT: descargando los grandes del feed (claves de producto, códigos postales, unidades, países y monedas)...");

                // Síncrono aquí a propósito: este método ya corre dentro de Task.Run.
                var res = IxriZo.CFDI.SatCatalogoDownloader.DescargarYCargarAsync(m => Log("Catálogos SAT: " + m))
                    .GetAwaiter().GetResult();

                // Success needs both a positive result and a repeated check that finds nothing
                // missing. A download that reports Ok while catalogs are still missing falls into
                // the notice branch.
                if (res.Ok && !IxriZo.CFDI.SatCatalogoDownloader.FaltanCatalogosGrandes())
                {
                    Log("Catálogos SAT: " + res.Mensaje);
                }
                else
                {
                    Log("ATENCION: catálogos SAT incompletos. " + res.Mensaje +
                        " Se completarán en el primer arranque de una caja con internet.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including exceptions, ends as a log line. The installation
                // continues in all cases.
                Log("ADVERTENCIA: no se pudieron cargar los catálogos SAT: " + ex.Message +
                    " Se completarán en el primer arranque de una caja con internet.");
            }
        }



        /// <summary>
        /// Verifica, con una conexión propia del instalador, que la base quedó funcional.
        /// Devuelve las anomalías encontradas.
        /// </summary>
        public List<string> VerificarBaseFuncional()
        {
            // Uses its own connection to the target catalog. If the connection fails, it returns a
            // one-item list instead of throwing, and RenglonVerificacion then counts that item as
            // one warning.
            try
            {
                using var cnn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                cnn.Open();
                return VerificacionBaseFuncional.Verificar(cnn);
            }
            catch (Exception ex)
            {
                return new List<string> { "No se pudo verificar la base: " + ex.Message };
            }
        }

        /// <summary>
        /// Runs all seeding on a single connection to the target catalog. EnsureCoreTables goes
        /// first because the seed batch reads Usuarios and Tiendas. The seed batch, the admin role,
        /// the default cashbox, the public customer and the views are not wrapped in a try, so an
        /// error in any of them propagates to InstalarAsync.
        /// </summary>
        public void ExecuteDefaultSeed()
        {
            Log("Insertando datos iniciales...");

            using var cnn = new SqlConnection(BuildConnectionString(NombreBaseDatos));
            cnn.Open();

            // Creates the store, user and role tables before the seed batch, which queries
            // Usuarios without first checking that it exists.
            EnsureCoreTables(cnn);

            const string seedSql = @"
DECLARE @IdTiendaDefault INT = NULL;
DECLARE @ColIdTienda sysname = NULL;

IF OBJECT_ID('dbo.Tiendas','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Tiendas','IdTienda') IS NOT NULL SET @ColIdTienda = 'IdTienda';
    ELSE IF COL_LENGTH('dbo.Tiendas','idTienda') IS NOT NULL SET @ColIdTienda = 'idTienda';
    ELSE IF COL_LENGTH('dbo.Tiendas','Id') IS NOT NULL SET @ColIdTienda = 'Id';

    IF @ColIdTienda IS NOT NULL
    BEGIN
        DECLARE @sqlGetTienda NVARCHAR(MAX) = N'SELECT TOP 1 @outId = [' + @ColIdTienda + N'] FROM dbo.Tiendas ORDER BY [' + @ColIdTienda + N']';
        EXEC sp_executesql @sqlGetTienda, N'@outId INT OUTPUT', @outId = @IdTiendaDefault OUTPUT;
    END
END

-- La tienda y el usuario admin se INSERTAN por SQL DINAMICO, y no es adorno: el guard
-- COL_LENGTH y el INSERT viajaban en el MISMO lote, y SQL Server enlaza los nombres de
-- columna al COMPILAR el lote entero. O sea que sobre una base donde Tiendas no tiene
-- Direccion (que es TODA base nueva: ni MainScript ni ninguna migracion la declaran) el
-- lote tronaba en la compilacion y el IF ni siquiera llegaba a evaluarse. La semilla
-- entera se caia -sin tienda, sin usuario admin, sin poder entrar al sistema- por una
-- columna que el propio codigo ya sabia que podia faltar. Difiriendo el enlace, el guard
-- por fin significa lo que dice. Email de Usuarios llevaba el mismo problema y ni
-- siquiera tenia guard.
IF @IdTiendaDefault IS NULL
BEGIN
    DECLARE @colsTienda NVARCHAR(400) = N'Nombre, Activo';
    DECLARE @valsTienda NVARCHAR(400) = N'N''Tienda Principal'', 1';

    IF COL_LENGTH('dbo.Tiendas','Clave') IS NOT NULL
    BEGIN
        SET @colsTienda = N'Clave, ' + @colsTienda;
        SET @valsTienda = N'N''TDA001'', ' + @valsTienda;
    END

    IF COL_LENGTH('dbo.Tiendas','Direccion') IS NOT NULL
    BEGIN
        SET @colsTienda = @colsTienda + N', Direccion';
        SET @valsTienda = @valsTienda + N', N''''';
    END

    DECLARE @sqlInsTienda NVARCHAR(MAX) =
        N'INSERT INTO dbo.Tiendas (' + @colsTienda + N') VALUES (' + @valsTienda + N');' +
        N' SET @outId = SCOPE_IDENTITY();';
    EXEC sp_executesql @sqlInsTienda, N'@outId INT OUTPUT', @outId = @IdTiendaDefault OUTPUT;
END

IF NOT EXISTS (SELECT 1 FROM Usuarios WHERE Usuario = 'admin')
BEGIN
    -- CFG-R2-C2 FIX: Password queda vacío; hash PBKDF2 se aplica via C# justo después.
    DECLARE @colsUsr NVARCHAR(400) = N'Usuario, Nombre, Password, Activo';
    DECLARE @valsUsr NVARCHAR(400) = N'''admin'', ''Administrador'', '''', 1';

    IF COL_LENGTH('dbo.Usuarios','Email') IS NOT NULL
    BEGIN
        SET @colsUsr = @colsUsr + N', Email';
        SET @valsUsr = @valsUsr + N', ''admin@ixrizo.example''';
    END

    IF COL_LENGTH('dbo.Usuarios','IdTienda') IS NOT NULL
    BEGIN
        SET @colsUsr = @colsUsr + N', IdTienda';
        SET @valsUsr = @valsUsr + N', @tienda';
    END

    DECLARE @sqlInsUsr NVARCHAR(MAX) =
        N'INSERT INTO dbo.Usuarios (' + @colsUsr + N') VALUES (' + @valsUsr + N');';
    EXEC sp_executesql @sqlInsUsr, N'@tienda INT', @tienda = @IdTiendaDefault;
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Usuarios','IdTienda') IS NOT NULL
        UPDATE Usuarios SET IdTienda = ISNULL(IdTienda, @IdTiendaDefault) WHERE Usuario = 'admin';
END;
";
            // The whole seed script goes as one batch with a 120-second timeout. It picks the
            // lowest store id, or inserts a store, and then inserts or updates the admin user.
            ExecuteSql(cnn, seedSql, 120);

            // Aplicar hash PBKDF2 al admin recién insertado (o a un admin aún sin hash)
            // para que no quede acceso con password vacío.
            try
            {
                // Hashes the literal initial password "admin". The UPDATE applies only when both
                // hash columns exist and admin has no hash yet, so running the seed again does not
                // replace a hash that is already stored. It also sets PasswordResetRequired to 1.
                var (hash, salt) = IxriZo.Security.PasswordHasher.HashPassword("admin");
                using (var cmdHash = new SqlCommand(@"
IF COL_LENGTH('dbo.Usuarios','PasswordHash') IS NOT NULL
   AND COL_LENGTH('dbo.Usuarios','PasswordSalt') IS NOT NULL
   AND EXISTS (SELECT 1 FROM Usuarios WHERE Usuario='admin'
               AND (PasswordHash IS NULL OR LEN(PasswordHash)=0))
BEGIN
    UPDATE Usuarios
    SET    Password = '',
           PasswordHash = @hash,
           PasswordSalt = @salt,
           PasswordAlgo = 'PBKDF2-SHA256',
           PasswordResetRequired = 1
    WHERE  Usuario = 'admin';
END", cnn))
                {
                    // Size -1 makes both parameters varbinary(max).
                    cmdHash.Parameters.Add("@hash", SqlDbType.VarBinary, -1).Value = (object)hash;
                    cmdHash.Parameters.Add("@salt", SqlDbType.VarBinary, -1).Value = (object)salt;
                    cmdHash.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Log($"Aviso: no se pudo hashear la contraseña del admin: {ex.Message}"); }

            // Asegura que el usuario admin tenga el rol Admin.
            ExecuteSql(cnn, Security.RoleSeed.SqlAsegurarAdmin(), 120);

            // Runs after the seed batch because the default cashbox takes the lowest store id, and
            // the seed batch guarantees that a store exists when Tiendas has an id column.
            SeedTiendaCajaDefault(cnn);
            SeedClientePublicoGeneral(cnn);
            SeedVistasIniciales(cnn);

            // Naturaleza de las formas de pago de fábrica (tarjeta, transferencia, crédito): solo
            // se marcan las que no tienen ninguna casilla y mientras Ventas no tenga filas.
            try
            {
                // Marks the factory payment methods only when every flag column they need exists.
                // Example: a row named Transferencia with every flag at 0 or NULL gets
                // EsTransferencia = 1. A row that already has EsEfectivo = 1 is left untouched. A
                // second run changes nothing because the marked rows no longer match the no-flag
                // condition.
                ExecuteSql(cnn, @"
IF OBJECT_ID(N'dbo.FormasPago','U') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','Nombre')          IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsEfectivo')      IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsTarjeta')       IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','EsTransferencia') IS NOT NULL
   AND COL_LENGTH('dbo.FormasPago','CreditoClientes') IS NOT NULL
   AND (OBJECT_ID(N'dbo.Ventas','U') IS NULL OR NOT EXISTS (SELECT 1 FROM dbo.Ventas))
BEGIN
    DECLARE @sinCasilla NVARCHAR(MAX) = N'ISNULL(EsEfectivo,0) = 0 AND ISNULL(EsTarjeta,0) = 0
       AND ISNULL(EsTransferencia,0) = 0 AND ISNULL(CreditoClientes,0) = 0';
    IF COL_LENGTH('dbo.FormasPago','EsLanvevikEjad')          IS NOT NULL SET @sinCasilla += N' AND ISNULL(EsLanvevikEjad,0) = 0';
    IF COL_LENGTH('dbo.FormasPago','EsAplicacionAnticipo') IS NOT NULL SET @sinCasilla += N' AND ISNULL(EsAplicacionAnticipo,0) = 0';
    IF COL_LENGTH('dbo.FormasPago','PorPuntos')            IS NOT NULL SET @sinCasilla += N' AND ISNULL(PorPuntos,0) = 0';
    IF COL_LENGTH('dbo.FormasPago','EsMonedero')           IS NOT NULL SET @sinCasilla += N' AND ISNULL(EsMonedero,0) = 0';
    IF COL_LENGTH('dbo.FormasPago','EsHabitacion')         IS NOT NULL SET @sinCasilla += N' AND ISNULL(EsHabitacion,0) = 0';
    IF COL_LENGTH('dbo.FormasPago','EsCheque')             IS NOT NULL SET @sinCasilla += N' AND ISNULL(EsCheque,0) = 0';
    -- «Crédito» se marca de los DOS lados en UNA sentencia: después de marcarla para clientes ya no estaría «sin casilla».
    DECLARE @credito NVARCHAR(200) = N'CreditoClientes = 1';
    IF COL_LENGTH('dbo.FormasPago','CreditoProveedores')   IS NOT NULL
    BEGIN
        SET @sinCasilla += N' AND ISNULL(CreditoProveedores,0) = 0';
        SET @credito += N', CreditoProveedores = 1';
    END

    DECLARE @sql NVARCHAR(MAX) =
        N'UPDATE dbo.FormasPago SET EsTarjeta = 1 WHERE Nombre IN (N''Tarjeta de Crédito'', N''Tarjeta de Débito'') AND ' + @sinCasilla + N';' +
        N'UPDATE dbo.FormasPago SET EsTransferencia = 1 WHERE Nombre = N''Transferencia'' AND ' + @sinCasilla + N';' +
        N'UPDATE dbo.FormasPago SET ' + @credito + N' WHERE Nombre = N''Crédito'' AND ' + @sinCasilla + N';';
    EXEC sp_executesql @sql;
END", 120);
            }
            catch (Exception ex) { Log($"Aviso: no se pudo marcar la naturaleza de las formas de pago de fábrica: {ex.Message}"); }

            // Catálogos del SAT.
            try { IxriZo.CFDI.SatCatalogosSchemaHelper.AsegurarEsquema(); }
            catch (Exception ex) { Log($"Aviso: no se pudieron sembrar los catálogos SAT: {ex.Message}"); }

            // Reached only when every unwrapped seeding step above has succeeded.
            Log("Datos iniciales insertados correctamente.");
        }

        /// <summary>
        /// Inserts one default cashbox only when both tables exist, a store id is found, and Cajas
        /// has no rows at all. It uses whichever store, number, name and active columns exist, and
        /// gives a fallback value to any other required column with no default. Example: columns
        /// IdTienda, Numero, Nombre, Activo plus a required varchar Serie give (lowest store id, 1,
        /// "Caja 1", true, "").
        /// </summary>
        private static void SeedTiendaCajaDefault(SqlConnection cnn)
        {
            if (!TableExists(cnn, "Tiendas") || !TableExists(cnn, "Cajas")) return;

            var tiendaCols = GetTableColumns(cnn, "Tiendas");
            var cajasCols = GetTableColumns(cnn, "Cajas");

            // The store id column is picked from IdTienda, idTienda or Id in that order, matched
            // case-insensitively. With none of them present, nothing is seeded.
            var tiendaIdCol = FirstColumn(tiendaCols, "IdTienda", "idTienda", "Id");
            if (string.IsNullOrWhiteSpace(tiendaIdCol)) return;

            int idTienda;
            using (var cmdTienda = new SqlCommand($@"SELECT TOP 1 [{tiendaIdCol}] FROM dbo.Tiendas ORDER BY [{tiendaIdCol}]", cnn))
            {
                var valueTienda = cmdTienda.ExecuteScalar();
                // An empty Tiendas table returns before any cashbox is written.
                if (valueTienda == null || valueTienda == DBNull.Value) return;
                idTienda = Convert.ToInt32(valueTienda);
            }

            var cajaIdTiendaCol = FirstColumn(cajasCols, "IdTienda", "idTienda", "TiendaId");
            var cajaNumero = FirstColumn(cajasCols, "Numero", "NumeroCaja", "NoCaja");
            var cajaNombre = FirstColumn(cajasCols, "Nombre", "Descripcion");
            var cajaActivo = FirstColumn(cajasCols, "Activo");

            // Any existing cashbox, whatever its store, stops the seed. This is what makes
            // repeated runs add nothing.
            using (var cmdExiste = new SqlCommand("SELECT TOP 1 1 FROM dbo.Cajas", cnn))
            {
                if (cmdExiste.ExecuteScalar() != null) return;
            }

            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(cajaIdTiendaCol)) values[cajaIdTiendaCol] = idTienda;
            if (!string.IsNullOrWhiteSpace(cajaNumero)) values[cajaNumero] = 1;
            if (!string.IsNullOrWhiteSpace(cajaNombre)) values[cajaNombre] = "Caja 1";
            if (!string.IsNullOrWhiteSpace(cajaActivo)) values[cajaActivo] = true;

            foreach (var c in cajasCols)
            {
                // Identity, computed, row-version, nullable and defaulted columns are left for SQL
                // Server to fill. Only columns that would otherwise reject the INSERT get a
                // fallback value.
                if (c.IsIdentity || c.IsComputed || c.IsRowVersion || c.IsNullable || c.HasDefault)
                    continue;
                if (values.ContainsKey(c.Name)) continue;
                values[c.Name] = GetFallbackValueBySqlType(c.SqlType);
            }

            if (values.Count == 0) return;
            var cols = string.Join(", ", values.Keys.Select(k => "[" + k + "]"));
            // Both lists walk the same unchanged dictionary, so @p0 pairs with the first column
            // named, @p1 with the second, and so on.
            var vals = string.Join(", ", values.Keys.Select((_, i) => $"@p{i}"));
            using var cmd = new SqlCommand($"INSERT INTO dbo.Cajas ({cols}) VALUES ({vals})", cnn);
            int idx = 0;
            foreach (var kv in values)
            {
                cmd.Parameters.AddWithValue($"@p{idx++}", kv.Value ?? DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Seeds the menu in order. It rebuilds the customer and supplier views, adds the
        /// local-time function and the detailed supplier payments view, adds the menu columns,
        /// loads the workbook rows, forces the built-in menu items, and then gives the admin user a
        /// Default layout for each form. Nothing runs when VistasPersonalizadas is missing.
        /// </summary>
        private static void SeedVistasIniciales(SqlConnection cnn)
        {
            if (!TableExists(cnn, "VistasPersonalizadas"))
                return;

            // 1) Rehacer vistas base.
            const string rebuildBaseViewsSql = @"
IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    DECLARE @colId SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','IdCliente') IS NOT NULL THEN 'IdCliente'
        WHEN COL_LENGTH('dbo.Clientes','id') IS NOT NULL THEN 'id'
        ELSE NULL END;

    DECLARE @colClave SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','Clave') IS NOT NULL THEN 'Clave'
        WHEN COL_LENGTH('dbo.Clientes','codigo') IS NOT NULL THEN 'codigo'
        WHEN COL_LENGTH('dbo.Clientes','Codigo') IS NOT NULL THEN 'Codigo'
        ELSE NULL END;

    DECLARE @colNombre SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Clientes','Nombre') IS NOT NULL THEN 'Nombre'
        WHEN COL_LENGTH('dbo.Clientes','nombre') IS NOT NULL THEN 'nombre'
        ELSE NULL END;

    DECLARE @saldoExpr NVARCHAR(400) = CASE
        WHEN COL_LENGTH('dbo.Clientes','SaldoActual') IS NOT NULL THEN 'ISNULL(c.[SaldoActual], 0)'
        WHEN COL_LENGTH('dbo.Clientes','saldo_actual') IS NOT NULL THEN 'ISNULL(c.[saldo_actual], 0)'
        WHEN COL_LENGTH('dbo.Clientes','SaldoInicial') IS NOT NULL THEN 'ISNULL(c.[SaldoInicial], 0)'
        WHEN COL_LENGTH('dbo.Clientes','saldo_inicial') IS NOT NULL THEN 'ISNULL(c.[saldo_inicial], 0)'
        ELSE 'CAST(0 AS DECIMAL(18,2))' END;

    DECLARE @whereActivo NVARCHAR(200) = CASE
        WHEN COL_LENGTH('dbo.Clientes','Activo') IS NOT NULL THEN ' WHERE ISNULL(c.[Activo],1)=1 '
        WHEN COL_LENGTH('dbo.Clientes','activo') IS NOT NULL THEN ' WHERE ISNULL(c.[activo],1)=1 '
        ELSE '' END;

    IF @colId IS NOT NULL AND @colClave IS NOT NULL AND @colNombre IS NOT NULL
    BEGIN
        DECLARE @sql NVARCHAR(MAX) =
            N'IF OBJECT_ID(''dbo.vw_clientes_cobranza'',''V'') IS NULL
                 EXEC(''CREATE VIEW dbo.vw_clientes_cobranza AS
                       SELECT c.[' + @colId + N'] AS IdCliente,
                              c.[' + @colClave + N'] AS Clave,
                              c.[' + @colNombre + N'] AS Nombre,
                              ' + @saldoExpr + N' AS [Saldo Actual]
                       FROM dbo.Clientes c' + @whereActivo + N''')
             ELSE
                 EXEC(''ALTER VIEW dbo.vw_clientes_cobranza AS
                       SELECT c.[' + @colId + N'] AS IdCliente,
                              c.[' + @colClave + N'] AS Clave,
                              c.[' + @colNombre + N'] AS Nombre,
                              ' + @saldoExpr + N' AS [Saldo Actual]
                       FROM dbo.Clientes c' + @whereActivo + N''')';
        EXEC sp_executesql @sql;
    END
END";
            // The customer collection view is built from the column names found in Clientes and
            // needs an id, a key and a name column. Example: IdCliente, Clave, Nombre, SaldoActual
            // and Activo produce a view filtered by ISNULL(c.[Activo],1)=1 with balance
            // ISNULL(c.[SaldoActual],0). CREATE VIEW must be alone in its batch, hence the nested
            // EXEC.
            ExecuteSql(cnn, rebuildBaseViewsSql, 120);

            const string rebuildBaseViewsProveedoresSql = @"
IF OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
BEGIN
    DECLARE @colIdProv SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','IdProveedor') IS NOT NULL THEN 'IdProveedor'
        WHEN COL_LENGTH('dbo.Proveedores','id') IS NOT NULL THEN 'id'
        ELSE NULL END;

    DECLARE @colClaveProv SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','Clave') IS NOT NULL THEN 'Clave'
        WHEN COL_LENGTH('dbo.Proveedores','clave') IS NOT NULL THEN 'clave'
        WHEN COL_LENGTH('dbo.Proveedores','Codigo') IS NOT NULL THEN 'Codigo'
        ELSE NULL END;

    DECLARE @colNombreProv SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','Nombre') IS NOT NULL THEN 'Nombre'
        WHEN COL_LENGTH('dbo.Proveedores','nombre') IS NOT NULL THEN 'nombre'
        ELSE NULL END;

    DECLARE @saldoExprProv NVARCHAR(400) = CASE
        WHEN COL_LENGTH('dbo.Proveedores','SaldoActual') IS NOT NULL THEN 'ISNULL(p.[SaldoActual], 0)'
        WHEN COL_LENGTH('dbo.Proveedores','saldo_actual') IS NOT NULL THEN 'ISNULL(p.[saldo_actual], 0)'
        WHEN COL_LENGTH('dbo.Proveedores','SaldoInicial') IS NOT NULL THEN 'ISNULL(p.[SaldoInicial], 0)'
        WHEN COL_LENGTH('dbo.Proveedores','saldo_inicial') IS NOT NULL THEN 'ISNULL(p.[saldo_inicial], 0)'
        ELSE 'CAST(0 AS DECIMAL(18,2))' END;

    DECLARE @whereActivoProv NVARCHAR(200) = CASE
        WHEN COL_LENGTH('dbo.Proveedores','Activo') IS NOT NULL THEN ' WHERE ISNULL(p.[Activo],1)=1 '
        WHEN COL_LENGTH('dbo.Proveedores','activo') IS NOT NULL THEN ' WHERE ISNULL(p.[activo],1)=1 '
        ELSE '' END;

    IF @colIdProv IS NOT NULL AND @colClaveProv IS NOT NULL AND @colNombreProv IS NOT NULL
    BEGIN
        DECLARE @sqlProv NVARCHAR(MAX) =
            N'IF OBJECT_ID(''dbo.vw_proveedores_pagos'',''V'') IS NULL
                 EXEC(''CREATE VIEW dbo.vw_proveedores_pagos AS
                       SELECT p.[' + @colIdProv + N'] AS IdProveedor,
                              p.[' + @colClaveProv + N'] AS Clave,
                              p.[' + @colNombreProv + N'] AS Nombre,
                              ' + @saldoExprProv + N' AS [Saldo Actual]
                       FROM dbo.Proveedores p' + @whereActivoProv + N''')
             ELSE
                 EXEC(''ALTER VIEW dbo.vw_proveedores_pagos AS
                       SELECT p.[' + @colIdProv + N'] AS IdProveedor,
                              p.[' + @colClaveProv + N'] AS Clave,
                              p.[' + @colNombreProv + N'] AS Nombre,
                              ' + @saldoExprProv + N' AS [Saldo Actual]
                       FROM dbo.Proveedores p' + @whereActivoProv + N''')';
        EXEC sp_executesql @sqlProv;
    END
END";
            // Builds the supplier payments view the same way as the customer view, from the
            // detected Proveedores columns. It is altered in place when the view already exists.
            ExecuteSql(cnn, rebuildBaseViewsProveedoresSql, 120);

            const string seedPagosProveedoresDetalladaSql = @"
IF OBJECT_ID(N'dbo.fn_HoraLocal', N'FN') IS NULL
    EXEC('CREATE FUNCTION dbo.fn_HoraLocal() RETURNS datetime AS BEGIN RETURN DATEADD(MINUTE, 0, GETDATE()) END');";
            // The function is created only when missing and returns GETDATE() shifted by zero
            // minutes. An existing definition is kept as is, and the detailed view below calls it.
            ExecuteSql(cnn, seedPagosProveedoresDetalladaSql, 120);

            const string seedPagosProveedoresDetalladaViewSql = @"
IF OBJECT_ID('dbo.Compras','U') IS NOT NULL
   AND OBJECT_ID('dbo.Proveedores','U') IS NOT NULL
BEGIN
    DECLARE @diasCreditoProvCol SYSNAME = CASE
        WHEN COL_LENGTH('dbo.Proveedores','DiasCredito') IS NOT NULL THEN 'DiasCredito'
        WHEN COL_LENGTH('dbo.Proveedores','dias_credito') IS NOT NULL THEN 'dias_credito'
        ELSE NULL END;

    DECLARE @saldoCompraExpr NVARCHAR(500) = CASE
        WHEN COL_LENGTH('dbo.Compras','SaldoPendiente') IS NOT NULL THEN 'ISNULL(c.[SaldoPendiente], 0)'
        WHEN COL_LENGTH('dbo.Compras','saldo_pendiente') IS NOT NULL THEN 'ISNULL(c.[saldo_pendiente], 0)'
        ELSE 'ISNULL(c.[Total], 0) - ISNULL((SELECT SUM(ISNULL(pp.[Monto], 0)) FROM dbo.PagosProveedores pp WHERE pp.IdCompra = c.IdCompra), 0)' END;

    DECLARE @diasCreditoProvExpr NVARCHAR(200) = CASE
        WHEN @diasCreditoProvCol IS NULL THEN '0'
        ELSE 'ISNULL(p.[' + @diasCreditoProvCol + '], 0)' END;

    DECLARE @sqlDetalleProv NVARCHAR(MAX) =
        N'IF OBJECT_ID(''dbo.vw_pagos_proveedores_detallada'',''V'') IS NULL
              EXEC(''CREATE VIEW dbo.vw_pagos_proveedores_detallada AS
                    SELECT
                        c.IdCompra,
                        c.IdProveedor,
                        ISNULL(c.Folio, '''''''') AS Folio,
                        ISNULL(p.Nombre, '''''''') AS Proveedor,
                        ' + @saldoCompraExpr + N' AS Monto,
                        CAST(c.Fecha AS DATETIME) AS Fecha,
                        CASE
                            WHEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N' > 0
                            THEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N'
                            ELSE 0
                        END AS [Dias Vencido],
                        ' + @diasCreditoProvExpr + N' AS [Dias Credito Original]
                    FROM dbo.Compras c
                    INNER JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                    WHERE ' + @saldoCompraExpr + N' > 0;'')
          ELSE
              EXEC(''ALTER VIEW dbo.vw_pagos_proveedores_detallada AS
                    SELECT
                        c.IdCompra,
                        c.IdProveedor,
                        ISNULL(c.Folio, '''''''') AS Folio,
                        ISNULL(p.Nombre, '''''''') AS Proveedor,
                        ' + @saldoCompraExpr + N' AS Monto,
                        CAST(c.Fecha AS DATETIME) AS Fecha,
                        CASE
                            WHEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N' > 0
                            THEN DATEDIFF(DAY, CAST(c.Fecha AS DATETIME), dbo.fn_HoraLocal()) - ' + @diasCreditoProvExpr + N'
                            ELSE 0
                        END AS [Dias Vencido],
                        ' + @diasCreditoProvExpr + N' AS [Dias Credito Original]
                    FROM dbo.Compras c
                    INNER JOIN dbo.Proveedores p ON p.IdProveedor = c.IdProveedor
                    WHERE ' + @saldoCompraExpr + N' > 0;'')';

    EXEC sp_executesql @sqlDetalleProv;
END";
            // Creates or alters the detailed supplier payments view over purchases that still have
            // a balance above zero. Overdue days are the days since the purchase minus the
            // supplier's credit days, floored at zero. For example, a purchase 40 days old with 30
            // credit days gives 10, and one 20 days old gives 0. Without a balance column, the
            // balance is Total minus the summed payments.
            ExecuteSql(cnn, seedPagosProveedoresDetalladaViewSql, 120);

            // 2) Asegurar columnas de menú en VistasPersonalizadas.
            const string ensureVistaColsSql = @"
IF COL_LENGTH('dbo.VistasPersonalizadas','modulo') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_consulta NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_edicion') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_edicion NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_modulo') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_modulo INT NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_item') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_item INT NULL;
END
";
            // The menu columns are added only when the table has a modulo column. The later block
            // repeats the same additions under a stricter set of checks.
            ExecuteSql(cnn, ensureVistaColsSql, 120);



            // 3) Cargar vistas desde el Excel VistasPer, si se encuentra.
            SeedVistasPersonalizadasDesdeExcel(cnn);

            // 4) Garantiza las vistas base también en instalaciones ya existentes.
            const string ensureVistasBaseSql = @"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','modulo') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_item') IS NOT NULL
   AND COL_LENGTH('dbo.VistasPersonalizadas','nombre_vista') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_consulta') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_consulta NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','formulario_edicion') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD formulario_edicion NVARCHAR(200) NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_modulo') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_modulo INT NULL;
    IF COL_LENGTH('dbo.VistasPersonalizadas','orden_item') IS NULL
        ALTER TABLE dbo.VistasPersonalizadas ADD orden_item INT NULL;

    IF EXISTS (
        SELECT 1
        FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Inventarios'
          AND nombre_item = N'Compuestos'
    )
    BEGIN
        DELETE FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Inventario'
          AND nombre_item = N'Compuestos';
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET modulo = N'Inventarios'
        WHERE modulo = N'Inventario'
          AND nombre_item = N'Compuestos';
    END

    IF NOT EXISTS (
        SELECT 1
        FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Inventarios'
          AND nombre_item = N'Compuestos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (
            modulo,
            nombre_item,
            nombre_vista,
            tabla_origen,
            tipo_consulta,
            activo,
            orden_modulo,
            orden_item,
            formulario_consulta,
            formulario_edicion
        )
        VALUES
        (
            N'Inventarios',
            N'Compuestos',
            N'vw_compuestos',
            N'Articulos',
            N'CONSULTA',
            1,
            3,
            999,
            N'CompuestosFrm',
            N'FrmArticulo'
        )
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Clientes' AND nombre_item = N'Cobranza'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Clientes', N'Cobranza', N'vw_clientes_cobranza', N'Clientes', N'CONSULTA', 1, 5, 950, N'CobranzaClientesFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_clientes_cobranza',
            tabla_origen = N'Clientes',
            tipo_consulta = N'CONSULTA',
            activo = 1,
            formulario_consulta = N'CobranzaClientesFrm'
        WHERE modulo = N'Clientes' AND nombre_item = N'Cobranza';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Pagos', N'vw_proveedores_pagos', N'Proveedores', N'CONSULTA', 1, 6, 950, N'PagosProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_proveedores_pagos',
            tabla_origen = N'Proveedores',
            tipo_consulta = N'CONSULTA',
            activo = 1,
            formulario_consulta = N'PagosProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos';
    END

    IF NOT EXISTS (
        SELECT 1 FROM dbo.VistasPersonalizadas
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos Detallada'
    )
    BEGIN
        INSERT INTO dbo.VistasPersonalizadas
        (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
        VALUES
        (N'Proveedores', N'Pagos Detallada', N'vw_pagos_proveedores_detallada', N'Compras', N'CONSULTA', 1, 6, 951, N'PagosDetalladaProveedoresFrm', NULL);
    END
    ELSE
    BEGIN
        UPDATE dbo.VistasPersonalizadas
        SET nombre_vista = N'vw_pagos_proveedores_detallada',
            tabla_origen = N'Compras',
            tipo_consulta = N'CONSULTA',
            activo = 1,
            formulario_consulta = N'PagosDetalladaProveedoresFrm'
        WHERE modulo = N'Proveedores' AND nombre_item = N'Pagos Detallada';
    END
END";
            // Runs after the workbook load. For Cobranza, Pagos and Pagos Detallada it resets the
            // view, source table, query type, active flag and query form even if the workbook set
            // them, but leaves their order fields as they are. Compuestos is moved from Inventario
            // to Inventarios, or its old row is deleted when the new one already exists.
            ExecuteSql(cnn, ensureVistasBaseSql, 120);

            // 5) Crear vista Default por formulario para el usuario admin.
            if (!TableExists(cnn, "VistasUsuario") || !TableExists(cnn, "Usuarios"))
                return;

            // Default layouts are seeded only when VistasUsuario has all five columns, compared
            // case-insensitively, and an admin user exists.
            var vistaUsuCols = GetTableColumns(cnn, "VistasUsuario");
            var requiredVu = new[] { "UsuarioId", "Nombre", "Formulario", "LayoutXML", "EsDefault" };
            bool canSeedVistaUsuario = requiredVu.All(r =>
                vistaUsuCols.Any(c => string.Equals(c.Name, r, StringComparison.OrdinalIgnoreCase)));

            if (!canSeedVistaUsuario)
                return;

            int? adminUserId = null;
            using (var cmdAdmin = new SqlCommand("SELECT TOP 1 IdUsuario FROM Usuarios WHERE Usuario = 'admin'", cnn))
            {
                var raw = cmdAdmin.ExecuteScalar();
                if (raw != null && raw != DBNull.Value)
                    adminUserId = Convert.ToInt32(raw);
            }
            if (!adminUserId.HasValue) return;

            using var cmdForm = new SqlCommand(@"
SELECT DISTINCT formulario_consulta
FROM VistasPersonalizadas
WHERE ISNULL(activo, 0) = 1
  AND LTRIM(RTRIM(ISNULL(formulario_consulta, ''))) <> ''", cnn);
            var forms = new List<string>();
            using (var reader = cmdForm.ExecuteReader())
            {
                while (reader.Read())
                {
                    var val = reader[0]?.ToString();
                    if (!string.IsNullOrWhiteSpace(val))
                        forms.Add(val.Trim());
                }
            }

            // Form names are trimmed and de-duplicated case-insensitively here, since SQL DISTINCT
            // can still return names that differ only in case or in spaces around them.
            foreach (var form in forms.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The IF NOT EXISTS guard means a rerun adds Default layouts only for forms that
                // appear for the first time. Existing layouts are never replaced.
                using var cmdInsert = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM VistasUsuario WHERE UsuarioId = @UsuarioId AND Formulario = @Formulario AND Nombre = N'Default')
    INSERT INTO VistasUsuario (UsuarioId, Nombre, Formulario, LayoutXML, EsDefault)
    VALUES (@UsuarioId, N'Default', @Formulario, N'<Layout/>', 1);", cnn);
                cmdInsert.Parameters.AddWithValue("@UsuarioId", adminUserId.Value);
                cmdInsert.Parameters.AddWithValue("@Formulario", form);
                cmdInsert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads menu rows from the first worksheet, treating its first used row as the header row.
        /// A row is inserted only when no row with the same module, item and view exists. Existing
        /// rows are never updated, so the workbook only adds entries. A missing file or an empty
        /// sheet returns without doing anything.
        /// </summary>
        private static void SeedVistasPersonalizadasDesdeExcel(SqlConnection cnn)
        {
            string? excelPath = ResolveVistasPerExcelPath();
            if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath))
                return;

            // EPPlus requires a license context before a package is opened. The setting is static,
            // so it applies to the whole process.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
            using var package = new ExcelPackage(new FileInfo(excelPath));
            var ws = package.Workbook.Worksheets.FirstOrDefault();
            if (ws?.Dimension == null) return;

            var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int startCol = ws.Dimension.Start.Column;
            int endCol = ws.Dimension.End.Column;
            int startRow = ws.Dimension.Start.Row;
            int endRow = ws.Dimension.End.Row;

            for (int c = startCol; c <= endCol; c++)
            {
                // Uses the cell's displayed text. Among duplicate header names, the first column
                // wins, and the names are compared case-insensitively.
                var h = (ws.Cells[startRow, c].Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(h)) continue;
                if (!headers.ContainsKey(h)) headers.Add(h, c);
            }

            for (int row = startRow + 1; row <= endRow; row++)
            {
                var modulo = ExcelValue(ws, headers, row, "modulo", "módulo")?.Trim() ?? string.Empty;
                var item = ExcelValue(ws, headers, row, "nombre_item", "nombre item", "item")?.Trim() ?? string.Empty;
                var vista = ExcelValue(ws, headers, row, "nombre_vista", "nombre vista", "vista")?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(modulo) && string.IsNullOrWhiteSpace(item) && string.IsNullOrWhiteSpace(vista))
                    continue;
                // Rows missing any one of module, item or view are skipped, as are rows where all
                // three are blank.
                if (string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(item) || string.IsNullOrWhiteSpace(vista))
                    continue;

                // CONSULTA is the default only when no type column exists. A type column present
                // with a blank cell yields an empty string, and the parameter further down turns
                // that into CONSULTA too.
                var tipo = ExcelValue(ws, headers, row, "tipo_consulta", "tipo consulta", "tipo")?.Trim() ?? "CONSULTA";
                var tabla = ExcelValue(ws, headers, row, "tabla_origen", "tabla origen");
                var formConsulta = ExcelValue(ws, headers, row, "formulario_consulta", "formulario consulta", "formulario");
                var formEdicion = ExcelValue(ws, headers, row, "formulario_edicion", "formulario edicion", "formulario edición");
                // Se omiten las filas que apuntan a formularios retirados.
                if (Migrations.NombraFormularioRetiradoPorUsuariosPermisos(formConsulta) ||
                    Migrations.NombraFormularioRetiradoPorUsuariosPermisos(formEdicion))
                {
                    continue;
                }
                // A blank or unrecognized active value counts as active.
                var activo = ParseBool(ExcelValue(ws, headers, row, "activo"), true);
                var ordenModulo = ParseInt(ExcelValue(ws, headers, row, "orden_modulo", "orden modulo"));
                var ordenItem = ParseInt(ExcelValue(ws, headers, row, "orden_item", "orden item"));

                using var cmd = new SqlCommand(@"
IF NOT EXISTS (
    SELECT 1 FROM VistasPersonalizadas
    WHERE modulo = @modulo AND nombre_item = @nombre_item AND nombre_vista = @nombre_vista
)
BEGIN
    INSERT INTO VistasPersonalizadas
    (modulo, nombre_item, nombre_vista, tabla_origen, tipo_consulta, activo, orden_modulo, orden_item, formulario_consulta, formulario_edicion)
    VALUES
    (@modulo, @nombre_item, @nombre_vista, @tabla_origen, @tipo_consulta, @activo, @orden_modulo, @orden_item, @formulario_consulta, @formulario_edicion)
END", cnn);
                cmd.Parameters.AddWithValue("@modulo", modulo);
                cmd.Parameters.AddWithValue("@nombre_item", item);
                cmd.Parameters.AddWithValue("@nombre_vista", vista);
                // Blank text cells are stored as NULL. Non-blank ones are trimmed before storing.
                cmd.Parameters.AddWithValue("@tabla_origen", string.IsNullOrWhiteSpace(tabla) ? (object)DBNull.Value : tabla.Trim());
                cmd.Parameters.AddWithValue("@tipo_consulta", string.IsNullOrWhiteSpace(tipo) ? "CONSULTA" : tipo);
                cmd.Parameters.AddWithValue("@activo", activo);
                cmd.Parameters.AddWithValue("@orden_modulo", ordenModulo.HasValue ? ordenModulo.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@orden_item", ordenItem.HasValue ? ordenItem.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@formulario_consulta", string.IsNullOrWhiteSpace(formConsulta) ? (object)DBNull.Value : formConsulta.Trim());
                cmd.Parameters.AddWithValue("@formulario_edicion", string.IsNullOrWhiteSpace(formEdicion) ? (object)DBNull.Value : formEdicion.Trim());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Candidates are checked in order: next to the executable, its IxriZo subfolder, then up
        /// to eight parent folders. The first one found wins.
        /// </summary>
        private static string? ResolveVistasPerExcelPath()
        {
            // Se busca junto a la aplicación y en las carpetas superiores.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The two direct candidates are tried first. The loop then checks the executable
            // folder again and up to seven more ancestors, each with and without the IxriZo
            // subfolder. It stops at the root or after eight folders and returns null when nothing
            // is found.
            foreach (var direct in new[]
            {
                Path.Combine(baseDir, RutaVistasPerRelativa),
                Path.Combine(baseDir, "IxriZo", RutaVistasPerRelativa)
            })
            {
                if (File.Exists(direct)) return direct;
            }

            var exeDir = new DirectoryInfo(baseDir);
            for (int i = 0; i < 8 && exeDir != null; i++, exeDir = exeDir.Parent)
            {
                var p = Path.Combine(exeDir.FullName, RutaVistasPerRelativa);
                if (File.Exists(p)) return p;
                var p2 = Path.Combine(exeDir.FullName, "IxriZo", RutaVistasPerRelativa);
                if (File.Exists(p2)) return p2;
            }

            return null;
        }



        /// <summary>
        /// Returns the text from the first listed header that exists in the sheet, even when that
        /// cell is blank. Later aliases are not tried once one header matches. Null means none of
        /// the headers exist. Example: with only a "formulario" header, the consulta lookup reads
        /// that column.
        /// </summary>
        private static string? ExcelValue(ExcelWorksheet ws, Dictionary<string, int> headers, int row, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (headers.TryGetValue(key, out var col))
                    return ws.Cells[row, col].Text;
            }
            return null;
        }

        /// <summary>
        /// Accepts 1, true, si and sí as true, and 0, false and no as false, ignoring case.
        /// Anything else, including blanks, returns the given default. Example: "Sí" gives true and
        /// "x" gives the default.
        /// </summary>
        private static bool ParseBool(string? value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            var v = value.Trim();
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("si", StringComparison.OrdinalIgnoreCase) || v.Equals("sí", StringComparison.OrdinalIgnoreCase))
                return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase) || v.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Parses with the current culture and integer style only. Null, blank, non-numeric or
        /// decimal text such as "3.0" returns null, which is stored as NULL.
        /// </summary>
        private static int? ParseInt(string? value)
        {
            if (int.TryParse(value, out var n)) return n;
            return null;
        }

        /// <summary>
        /// Public and takes an already open connection. Adds the walk-in customer only when
        /// Clientes exists and no row already carries its value in the search column. If the table
        /// has RazonSocial but no Nombre, the name goes into RazonSocial.
        /// </summary>
        public static void SeedClientePublicoGeneral(SqlConnection cnn)
        {
            if (!TableExists(cnn, "Clientes"))
                return;

            var tableCols = GetTableColumns(cnn, "Clientes");
            if (tableCols.Count == 0)
                return;

            // Clave, nombre y RFC del cliente "público en general" de fábrica.
            const string clave = "PUBLICO_GENERAL";
            const string nombre = "PUBLICO EN GENERAL";
            const string rfc = "XAXX010101000";

            // La búsqueda usa la primera columna disponible: clave, RFC o nombre.
            var colClave = FirstColumn(tableCols, "codigo", "Codigo", "Clave");
            var colNombre = FirstColumn(tableCols, "Nombre", "RazonSocial");
            var colRfc = FirstColumn(tableCols, "RFC");
            var colBusqueda = colClave ?? colRfc ?? colNombre ?? string.Empty;
            if (string.IsNullOrWhiteSpace(colBusqueda))
                return;
            // The search value follows the chosen column. Example: a table with Clave and RFC is
            // searched by Clave = PUBLICO_GENERAL, while a table with only RFC is searched by the
            // RFC constant.
            object busqueda = colBusqueda == colClave ? clave
                : colBusqueda == colRfc ? rfc
                : nombre;

            // The column name comes from the table's own metadata. Only the value is sent as a
            // parameter.
            using (var cmdExiste = new SqlCommand("SELECT TOP 1 1 FROM dbo.Clientes WHERE [" + colBusqueda + "] = @v", cnn))
            {
                cmdExiste.Parameters.AddWithValue("@v", busqueda);
                if (cmdExiste.ExecuteScalar() != null)
                    return;
            }

            // Las columnas obligatorias sin valor propio entran con un valor de relleno según su tipo.
            var valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(colClave)) valores[colClave] = clave;
            if (!string.IsNullOrWhiteSpace(colNombre)) valores[colNombre] = nombre;
            if (!string.IsNullOrWhiteSpace(colRfc)) valores[colRfc] = rfc;
            var colEmail = FirstColumn(tableCols, "Email");
            var colTelefono = FirstColumn(tableCols, "Telefono");
            var colActivo = FirstColumn(tableCols, "Activo");
            // Email and phone are stored as empty strings, not NULL. The active flag is set to
            // true.
            if (!string.IsNullOrWhiteSpace(colEmail)) valores[colEmail] = string.Empty;
            if (!string.IsNullOrWhiteSpace(colTelefono)) valores[colTelefono] = string.Empty;
            if (!string.IsNullOrWhiteSpace(colActivo)) valores[colActivo] = true;
            foreach (var c in tableCols)
            {
                if (!c.IsIdentity && !c.IsComputed && !c.IsRowVersion && !c.IsNullable && !c.HasDefault
                    && !valores.ContainsKey(c.Name))
                {
                    // Same rule as for cashboxes: only required columns without a default and not
                    // yet filled get a value based on their type.
                    valores[c.Name] = GetFallbackValueBySqlType(c.SqlType)!;
                }
            }
            if (valores.Count == 0)
                return;

            var columnNames = string.Join(", ", valores.Keys.Select(k => $"[{k}]"));
            var parameterNames = string.Join(", ", valores.Keys.Select((_, i) => "@p" + i));
            // The command is disposed in the finally block whether the INSERT succeeds or throws.
            // The exception itself still propagates.
            var cmd = new SqlCommand($"INSERT INTO dbo.Clientes ({columnNames}) VALUES ({parameterNames})", cnn);
            try
            {
                int idx = 0;
                foreach (var val in valores)
                    cmd.Parameters.AddWithValue("@p" + idx++, val.Value ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            finally { cmd.Dispose(); }
        }

        /// <summary>
        /// One row of sys.columns metadata. The seeders use it to decide which columns must be
        /// given a value when they build an INSERT.
        /// </summary>
        private sealed class ColumnInfo
        {
            public string Name { get; set; } = string.Empty;
            public string SqlType { get; set; } = string.Empty;
            public bool IsNullable { get; set; }
            public bool IsIdentity { get; set; }
            public bool IsComputed { get; set; }
            public bool HasDefault { get; set; }
            /// <summary>
            /// Derived from the type name alone. Both names for the row-version type count.
            /// </summary>
            public bool IsRowVersion =>
                string.Equals(SqlType, "timestamp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SqlType, "rowversion", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a type name, compared without case, to a placeholder value. Examples: "DateTime2"
        /// gives the current local time, "money" gives 0m, "varbinary" gives a single zero byte.
        /// Any unlisted type, including nvarchar, varchar and char, gives an empty string. The
        /// result is never null.
        /// </summary>
        private static object? GetFallbackValueBySqlType(string sqlType)
        {
            var type = (sqlType ?? string.Empty).ToLowerInvariant();
            return type switch
            {
                "bit" => false,
                "int" or "tinyint" or "smallint" or "bigint" => 0,
                "decimal" or "numeric" or "money" or "float" or "smallmoney" or "real" => 0m,
                "datetime" or "date" or "datetime2" or "smalldatetime" => DateTime.Now,
                "uniqueidentifier" => Guid.NewGuid(),
                "binary" or "image" or "rowversion" or "varbinary" or "timestamp" => (object)new byte[1],
                _ => string.Empty
            };
        }

        /// <summary>
        /// Looks only in the dbo schema, with the name passed as a parameter.
        /// </summary>
        private static bool TableExists(SqlConnection cnn, string tableName)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@obj", "dbo." + tableName);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Returns the columns in declaration order, or an empty list when the dbo table does not
        /// exist. Types are joined on user_type_id, so a column of a user-defined alias type
        /// reports the alias name, which falls into the empty-string fallback.
        /// </summary>
        private static List<ColumnInfo> GetTableColumns(SqlConnection cnn, string tableName)
        {
            using var cmd = new SqlCommand($@"
SELECT c.name,
       t.name AS TypeName,
       c.is_nullable,
       c.is_identity,
       c.is_computed,
       CASE WHEN c.default_object_id = 0 THEN 0 ELSE 1 END AS has_default
FROM sys.columns c
INNER JOIN sys.types t ON c.user_type_id = t.user_type_id
WHERE c.object_id = OBJECT_ID(@obj)
ORDER BY c.column_id", cnn);

            cmd.Parameters.AddWithValue("@obj", "dbo." + tableName);
            var cols = new List<ColumnInfo>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                cols.Add(new ColumnInfo
                {
                    Name = reader["name"]?.ToString() ?? string.Empty,
                    SqlType = reader["TypeName"]?.ToString() ?? string.Empty,
                    IsNullable = Convert.ToBoolean(reader["is_nullable"]),
                    IsIdentity = Convert.ToBoolean(reader["is_identity"]),
                    IsComputed = Convert.ToBoolean(reader["is_computed"]),
                    HasDefault = Convert.ToInt32(reader["has_default"]) == 1
                });
            }

            return cols;
        }

        /// <summary>
        /// The order of the candidates decides the result, and each candidate is compared
        /// case-insensitively. The table's own spelling is returned. Example: candidates IdTienda
        /// and Id on a table with ID and idtienda return "idtienda".
        /// </summary>
        private static string? FirstColumn(IEnumerable<ColumnInfo> cols, params string[] candidates)
        {
            foreach (var cand in candidates)
            {
                var found = cols.FirstOrDefault(c => string.Equals(c.Name, cand, StringComparison.OrdinalIgnoreCase));
                if (found != null) return found.Name;
            }
            return null;
        }



        /// <summary>
        /// Creates Tiendas, Usuarios, Roles and UsuariosRoles only when each is missing. On an
        /// existing Usuarios it adds IdTienda when absent. Administrador is renamed to Admin only
        /// when no Admin role exists yet, because Roles.Nombre is unique. The Clientes columns are
        /// added only when Clientes already exists.
        /// </summary>
        private static void EnsureCoreTables(SqlConnection cnn)
        {
            const string sql = @"
IF OBJECT_ID('dbo.Tiendas','U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Tiendas](
        [IdTienda] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Nombre] NVARCHAR(200) NOT NULL,
        [Direccion] NVARCHAR(500) NULL,
        [Activo] BIT NOT NULL DEFAULT 1
    );
END;

IF OBJECT_ID('dbo.Usuarios','U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Usuarios](
        [IdUsuario] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Usuario] NVARCHAR(50) NOT NULL UNIQUE,
        [Nombre] NVARCHAR(200) NOT NULL,
        [Password] NVARCHAR(200) NOT NULL,
        [Email] NVARCHAR(100) NULL,
        [Activo] BIT NOT NULL DEFAULT 1,
        [IdTienda] INT NULL,
        [FechaCreacion] DATETIME NOT NULL DEFAULT GETDATE(),
        [PasswordHash] VARBINARY(256) NULL,
        [PasswordSalt] VARBINARY(128) NULL,
        [PasswordAlgo] NVARCHAR(50) NULL,
        [PasswordUpdatedAt] DATETIME NULL,
        [PasswordResetRequired] BIT NOT NULL DEFAULT 1
    );
END
ELSE
BEGIN
    IF COL_LENGTH('dbo.Usuarios','IdTienda') IS NULL
        ALTER TABLE [dbo].[Usuarios] ADD [IdTienda] INT NULL;
END;

IF OBJECT_ID('dbo.Roles','U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Roles](
        [IdRol] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [Nombre] NVARCHAR(50) NOT NULL UNIQUE
    );
END;

IF EXISTS (SELECT 1 FROM Roles WHERE Nombre = N'Administrador')
   AND NOT EXISTS (SELECT 1 FROM Roles WHERE Nombre = N'Admin')
    UPDATE Roles SET Nombre = N'Admin' WHERE Nombre = N'Administrador';

IF OBJECT_ID('dbo.UsuariosRoles','U') IS NULL
BEGIN
    CREATE TABLE [dbo].[UsuariosRoles](
        [IdUsuario] INT NOT NULL,
        [IdRol] INT NOT NULL,
        CONSTRAINT [PK_UsuariosRoles] PRIMARY KEY ([IdUsuario], [IdRol])
    );
END;

IF OBJECT_ID('dbo.Clientes','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.Clientes','RazonSocial') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [RazonSocial] NVARCHAR(250) NULL;

    IF COL_LENGTH('dbo.Clientes','IdListaPrecio') IS NULL
        ALTER TABLE [dbo].[Clientes] ADD [IdListaPrecio] INT NULL;
END;
";
            // After the batch, each of the five factory roles is ensured through PermisosSeeder,
            // with null as the second argument.
            ExecuteSql(cnn, sql, 120);

            // Asegura los roles de fábrica.
            foreach (var rol in new[] { "Admin", "Gerente", "Cajero", "Vendedor", "Almacenista" })
                IxriZo.Security.PermisosSeeder.AsegurarRolFabrica(cnn, null, rol);
        }

        /// <summary>
        /// Looks for MainScript.sql next to the executable and then in its Scripts folder, and the
        /// first file found wins. A missing script is only logged, and the installation continues
        /// with the table step. The file is read as UTF-8.
        /// </summary>
        private void ApplyMainScriptIfAvailable()
        {
            // Se busca MainScript.sql junto a la aplicación o en su carpeta Scripts.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var scriptPath = new[]
            {
                Path.Combine(baseDir, "MainScript.sql"),
                Path.Combine(baseDir, "Scripts", "MainScript.sql")
            }.FirstOrDefault(File.Exists);

            if (string.IsNullOrWhiteSpace(scriptPath))
            {
                Log("No se encontró MainScript.sql; se continuará con el esquema interno.");
                return;
            }

            Log("Aplicando script base: " + scriptPath);
            var script = File.ReadAllText(scriptPath, Encoding.UTF8);
            AplicarMainScript(script, SegundosPorLoteMainScript);
        }

        /// <summary>
        /// Aplica el MainScript lote por lote, registrando cuáles fallaron. Si no se pudo abrir la
        /// conexión, la instalación se detiene con el resumen.
        /// </summary>
        internal IxriZo.Core.Datos.ResultadoLotes AplicarMainScript(string script, int segundosPorLote)
        {
            // Rewrites the database name first, then splits the script on GO lines. The batches
            // are handed to EjecucionLotesScript.Ejecutar with a run callback and
            // ClasificarFalloLote. The returned result comes back when the pass was complete or
            // merely had failures. A stop reason instead raises InvalidOperationException carrying
            // the summary.
            script = NormalizeScriptDatabaseName(script);
            var batches = SplitSqlBatches(script);

            // La conexión del lote anterior se reutiliza; solo se suelta cuando un lote revienta
            // con un error que no es ignorable, o en el finally.
            SqlConnection? cnn = null;
            IxriZo.Core.Datos.ResultadoLotes resultado;
            try
            {
                resultado = IxriZo.Core.Datos.EjecucionLotesScript.Ejecutar(batches, batch =>
                {
                    // A connection is opened lazily for the first batch and after each reset. If
                    // opening fails, the new object is disposed and the error is wrapped so the
                    // classifier reports SinConexion.
                    if (cnn == null)
                    {
                        var nueva = new SqlConnection(BuildConnectionString(NombreBaseDatos));
                        try
                        {
                            nueva.Open();
                        }
                        catch (Exception ex)
                        {
                            nueva.Dispose();
                            throw new LoteSinConexionException(ex);
                        }
                        cnn = nueva;
                    }
                    try
                    {
                        ExecuteSql(cnn, batch, segundosPorLote);
                    }
                    catch (SqlException ex) when (IsIgnorableScriptError(ex)) { throw; }
                    catch
                    {
                        // Any other error clears the pool, disposes the connection and sets it to
                        // null, so the next batch opens a fresh one.
                        SqlConnection.ClearPool(cnn);
                        cnn.Dispose();
                        cnn = null;
                        throw;
                    }
                }, ClasificarFalloLote);
            }
            finally
            {
                cnn?.Dispose();
            }

            // The count line is logged only when the run was not stopped.
            if (resultado.MotivoDetencion == null)
                Log($"MainScript aplicado. Lotes ejecutados: {resultado.Ejecutados}. Lotes omitidos: {resultado.Omitidos}.");

            if (resultado.Completo)
                return resultado;

            var resumenFallo = IxriZo.Core.Datos.EjecucionLotesScript.Aviso(resultado, "MainScript (primera pasada)");
            if (resultado.MotivoDetencion == null)
            {
                // When the pass was not stopped, the failure is a warning, not fatal, because the
                // next step runs MainScript again.
                Log("Aviso: " + resumenFallo
                    + " Además, el paso que sigue («Crear todas las tablas») vuelve a correr MainScript completo en esta misma instalación.");
            }
            foreach (var fallo in resultado.Fallidos.Take(10))
                Log("   " + IxriZo.Core.Datos.EjecucionLotesScript.RenglonFallo(fallo, "MainScript (primera pasada)"));
            // Caps the listed failures at ten. Example: 13 failures log ten lines plus a line for
            // the other 3.
            if (resultado.Fallidos.Count > 10)
                Log($"   … y {resultado.Fallidos.Count - 10} lotes más que fallaron.");

            AppLogger.Warn(resumenFallo + " " +
                string.Join(" | ", resultado.Fallidos.Take(10)
                    .Select(f => IxriZo.Core.Datos.EjecucionLotesScript.RenglonFallo(f, "MainScript (primera pasada)"))));
            // Only a stop reason turns into an exception. The summary becomes the message
            // InstalarAsync logs as ERROR.
            if (resultado.MotivoDetencion != null)
                throw new InvalidOperationException(resumenFallo);
            return resultado;
        }

        /// <summary>Clasifica el error de un lote: sin conexión, tiempo agotado, ignorable o inesperado.</summary>
        private static IxriZo.Core.Datos.ClaseFalloLote ClasificarFalloLote(Exception ex)
        {
            // Checks run in order. A failure to connect comes first, then the timeout code, then
            // the ignorable list, and everything else counts as unexpected. A timeout is therefore
            // never reported as ignorable.
            if (ex is LoteSinConexionException)
                return IxriZo.Core.Datos.ClaseFalloLote.SinConexion;

            if (ex is SqlException sql)
            {
                // -2 = tiempo de espera agotado
                if (sql.Number == -2)
                    return IxriZo.Core.Datos.ClaseFalloLote.TiempoAgotado;
                if (IsIgnorableScriptError(sql))
                    return IxriZo.Core.Datos.ClaseFalloLote.Ignorable;
            }
            return IxriZo.Core.Datos.ClaseFalloLote.Inesperado;
        }

        /// <summary>No se pudo abrir la conexión para ejecutar un lote.</summary>
        private sealed class LoteSinConexionException : Exception
        {
            /// <summary>
            /// Keeps the original exception as InnerException and reuses its message, so the
            /// connection error text reaches the batch result.
            /// </summary>
            public LoteSinConexionException(Exception inner) : base(inner.Message, inner) { }
        }

        /// <summary>
        /// Points every CREATE or ALTER DATABASE and every USE in the script at NombreBaseDatos,
        /// whether the old name was bracketed or bare. Example: with NombreBaseDatos Tienda2, "USE
        /// [Demo]" becomes "USE [Tienda2]" and "create database Demo" becomes "create DATABASE
        /// [Tienda2]". Blank scripts are returned unchanged.
        /// </summary>
        private string NormalizeScriptDatabaseName(string script)
        {
            if (string.IsNullOrWhiteSpace(script)) return script;
            string dbName = EscapeSqlIdentifier(NombreBaseDatos);

            // CREATE DATABASE [IxriZo] -> CREATE DATABASE [BaseNueva]
            script = Regex.Replace(
                script,
                @"(?im)\b(CREATE|ALTER)\s+DATABASE\s+(\[[^\]]+\]|\S+)",
                m => m.Groups[1].Value + " DATABASE [" + dbName + "]",
                RegexOptions.CultureInvariant);

            // USE [IxriZo] -> USE [BaseNueva]
            script = Regex.Replace(
                script,
                @"(?im)\bUSE\s+(\[[^\]]+\]|\S+)",
                "USE [" + dbName + "]",
                RegexOptions.CultureInvariant);

            return script;
        }

        /// <summary>
        /// Null becomes an empty string, and each closing bracket is doubled.
        /// </summary>
        private static string EscapeSqlIdentifier(string identifier)
            => (identifier ?? string.Empty).Replace("]", "]]");

        /// <summary>
        /// Parte el script en lotes separados por líneas GO.
        /// </summary>
        private static IReadOnlyList<string> SplitSqlBatches(string sqlScript)
        {
            // A separator is a line holding only GO, in any case, with optional spaces and an
            // optional trailing -- comment. The separator lines are not part of any batch, and
            // empty batches are dropped. Example: "A, GO, blank line, GO, B" on separate lines
            // gives two batches, A and B. A line such as "GO 5" does not match and stays inside
            // the batch text.
            var batches = new List<string>();
            if (string.IsNullOrWhiteSpace(sqlScript)) return batches;

            var sb = new StringBuilder();
            using var reader = new StringReader(sqlScript);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (Regex.IsMatch(line, @"^\s*GO\s*(?:--.*)?$", RegexOptions.IgnoreCase))
                {
                    var batch = sb.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(batch)) batches.Add(batch);
                    sb.Clear();
                }
                else
                {
                    sb.AppendLine(line);
                }
            }
            var rest = sb.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(rest)) batches.Add(rest);
            return batches;
        }

        /// <summary>
        /// A batch error counts as ignorable when its number is in this list or its message
        /// contains one of the listed English phrases. A message in another language matches only
        /// through the number.
        /// </summary>
        private static bool IsIgnorableScriptError(SqlException ex)
        {
            if (ex.Number == 2714 || ex.Number == 1913 || ex.Number == 3728 || ex.Number == 3727
                || ex.Number == 3701 || ex.Number == 1781)
            {
                return true;
            }
            var msg = ex.Message ?? string.Empty;
            return msg.IndexOf("already an object named", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("is already an index", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("Cannot drop", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("already has a DEFAULT bound", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Blank SQL does nothing. The timeout defaults to 120 seconds, and each call creates and
        /// disposes its own command on the caller's open connection.
        /// </summary>
        private static void ExecuteSql(SqlConnection cnn, string sql, int segundos = 120)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;
            using var cmd = new SqlCommand(sql, cnn);
            cmd.CommandTimeout = segundos;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// With no OnLog subscriber, the message is dropped.
        /// </summary>
        private void Log(string mensaje)
        {
            OnLog?.Invoke(mensaje);
        }
    }
}
