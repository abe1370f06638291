using System;
using System.Data;
using System.IO;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Backups y restore de la BD IxriZo desde el sistema (sin entrar a SSMS).
    ///
    /// Permisos requeridos: el usuario SQL que conecta debe tener rol 'db_backupoperator'
    /// o superior. El usuario sa / sysadmin funciona siempre.
    /// </summary>
    public static class BackupService
    {
        /// <summary>
        /// Genera un backup FULL de la BD IxriZo a la ruta dada. El archivo .bak
        /// lo escribe SQL Server (puede estar en cualquier disco accesible al servicio).
        /// </summary>
        public static string CrearBackup(string rutaCompleta, bool comprimir = true)
        {
            // Only emptiness is checked here; whether the folder exists or can be written is
            // decided by the SQL Server service, which writes the file.
            if (string.IsNullOrWhiteSpace(rutaCompleta))
                throw new ArgumentException("Ruta requerida", nameof(rutaCompleta));

            // Never empty in practice, since ObtenerNombreBaseDatos falls back to a fixed name;
            // the check guards that assumption.
            string nombreBd = ObtenerNombreBaseDatos();
            if (string.IsNullOrWhiteSpace(nombreBd))
                throw new InvalidOperationException("No se pudo determinar el nombre de la base de datos.");

            using var cnn = SqlConnectionFactory.OpenNew("CrearBackup");

            // ¿Esta edición soporta la compresión nativa? Express NO:
            // pedirla hace fallar todo el respaldo. Se pregunta a la base en vez de
            // asumir por el nombre de la edición.
            bool soportaCompresion = EdicionSoportaCompresion(cnn);
            // Compression is used only when the caller asks for it and the server edition allows
            // it.
            bool usarCompresion = comprimir && soportaCompresion;
            if (comprimir && !soportaCompresion)
                AppLogger.Info("[BackupService] Esta edición de SQL Server no comprime respaldos (Express). " +
                    "Se genera sin comprimir: el .bak pesa más, pero se genera.");

            try
            {
                // WITH INIT, FORMAT overwrites any existing file at this path instead of appending
                // a backup set to it.
                EjecutarBackup(cnn, nombreBd, rutaCompleta, usarCompresion);
            }
            catch (SqlException ex) when (ex.Number == 1844 && usarCompresion)
            {
                // El servidor rechazó la compresión. No tumbar el respaldo por eso: se repite sin.
                AppLogger.Info("[BackupService] El servidor rechazó la compresión; se repite sin ella.");
                // Retried at most once and only when compression was requested; any other SQL
                // error, or a failure on the retry, reaches the caller.
                EjecutarBackup(cnn, nombreBd, rutaCompleta, comprimir: false);
            }

            // Reached only after a successful backup; a failure in the audit write itself is
            // swallowed by Log.
            AuditLogService.Log(AuditLogService.Categoria.Config, "Backup",
                $"BD={nombreBd} ruta={rutaCompleta}",
                "Database", nombreBd,
                AuditLogService.Severidad.Info,
                "BackupService");

            return rutaCompleta;
        }

        /// <summary>Corre el BACKUP DATABASE con o sin la opción COMPRESSION.</summary>
        private static void EjecutarBackup(SqlConnection cnn, string nombreBd, string rutaCompleta, bool comprimir)
        {
            // The name cannot be a parameter in BACKUP, so it is bracket-quoted with "]" doubled;
            // the path and labels stay parameters.
            string sql = $@"
BACKUP DATABASE [{nombreBd.Replace("]", "]]")}]
TO DISK = @ruta
WITH INIT, FORMAT, NAME = @nombre, DESCRIPTION = @desc"
                       + (comprimir ? ", COMPRESSION" : "") + @";";

            // Ten minutes, because large databases take well beyond the default 30-second timeout.
            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 600 };
            cmd.Parameters.AddWithValue("@ruta", rutaCompleta);
            cmd.Parameters.AddWithValue("@nombre",
                $"IxriZo Full {HorarioSistema.Ahora():yyyy-MM-dd HH:mm}");
            cmd.Parameters.AddWithValue("@desc",
                "Backup generado desde la app por " + (Program.UsuarioActual?.Usuario ?? "sistema"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// ¿La edición del servidor admite COMPRESSION en BACKUP? EngineEdition: 2 Estándar,
        /// 3 Empresa, 4 Express, 5 Azure SQL DB. Solo Express no.
        /// </summary>
        private static bool EdicionSoportaCompresion(SqlConnection cnn)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT);", cnn);
                cmd.CommandTimeout = 30;
                int edicion = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                // 4 is Express; any other value, and 0 when the result is null, is taken to
                // support compression.
                return edicion != 4; // Express
            }
            catch (Exception ex)
            {
                // Si no se puede averiguar, se intenta comprimir igual (el servidor responde con su
                // propio error, y el CrearBackup lo reintenta sin compresión).
                AppLogger.Debug("[BackupService] no se pudo leer la edición: " + ex.Message);
                // Failing open is acceptable because CrearBackup retries without compression when
                // error 1844 occurs.
                return true;
            }
        }

        /// <summary>
        /// Lee quién está conectado a la base antes de restaurarla.
        /// </summary>
        public static Core.Configuracion.ConexionesRestauracion.Resultado LeerConexiones()
        {
            try
            {
                // Connects to the application's own database, so DB_ID() below identifies that
                // database.
                using var cnn = SqlConnectionFactory.OpenNew("LeerConexiones");

                // Sin VIEW SERVER STATE no se ven las sesiones ajenas: el resumen debe saberlo.
                bool vista;
                string host;
                using (var permCmd = new SqlCommand(
                    "SELECT CAST(ISNULL(HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE'), 0) AS INT), HOST_NAME();",
                    cnn) { CommandTimeout = 15 })
                using (var pr = permCmd.ExecuteReader())
                {
                    // The query always returns one row, so Read is not checked.
                    pr.Read();
                    // ISNULL makes a missing permission answer count as "no permission" rather
                    // than throwing.
                    vista = pr.GetInt32(0) == 1;
                    // A NULL HOST_NAME falls back to this machine's name so the summary can still
                    // recognise the local session.
                    host = pr.IsDBNull(1) ? Environment.MachineName : pr.GetString(1);
                }

                var sesiones = new System.Collections.Generic.List<Core.Configuracion.ConexionesRestauracion.Sesion>();
                // Without the permission the DMV shows only this session, so no list is built; the
                // flag passed on says the list is unknown, not empty.
                if (vista)
                {
                    using var cmd = new SqlCommand(@"
SELECT s.host_name, s.program_name
  FROM sys.dm_exec_sessions s
 WHERE s.database_id = DB_ID()
   AND s.session_id <> @@SPID
   AND s.is_user_process = 1;", cnn);
                    cmd.CommandTimeout = 15;
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        sesiones.Add(new Core.Configuracion.ConexionesRestauracion.Sesion(
                            r.IsDBNull(0) ? null : r.GetString(0),
                            r.IsDBNull(1) ? null : r.GetString(1)));
                    }
                }

                return Core.Configuracion.ConexionesRestauracion.Resumir(vista, sesiones, host);
            }
            catch (Exception ex)
            {
                // Lectura fallida → NO se afirma "libre".
                AppLogger.Warn("[BackupService] no se pudo leer quién está conectado: " + ex.Message);
                // Passing false marks the result as not verified, so the database is never
                // reported as free after an error.
                return Core.Configuracion.ConexionesRestauracion.Resumir(false, null, null);
            }
        }

        /// <summary>
        /// Restaura la BD desde un .bak. La BD queda en SINGLE_USER durante el proceso
        /// y regresa a MULTI_USER al terminar.
        /// </summary>
        public static void Restaurar(string rutaBak)
        {
            // The existence check runs on this machine, but SQL Server reads the path on the
            // server, so both must see the same file.
            if (!File.Exists(rutaBak))
                throw new FileNotFoundException("Archivo de backup no encontrado: " + rutaBak);

            string nombreBd = ObtenerNombreBaseDatos();
            string bdSql = nombreBd.Replace("]", "]]");

            // Restore debe ejecutarse desde una conexión a 'master' (no a la BD que estamos restaurando)
            string cnnStr = AppConfig.GetConnectionString();
            // Connecting to master is required, since a database cannot be restored while it is
            // the session's current database.
            string cnnMaster = ReemplazarBdEnConnString(cnnStr, "master");

            // Order matters: SINGLE_USER with ROLLBACK IMMEDIATE drops other sessions first,
            // because RESTORE fails while any are connected.
            string sql = $@"
USE master;
ALTER DATABASE [{bdSql}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
RESTORE DATABASE [{bdSql}] FROM DISK = @ruta WITH REPLACE, RECOVERY;
ALTER DATABASE [{bdSql}] SET MULTI_USER;";

            // If RESTORE fails, the batch may stop before MULTI_USER runs, so MULTI_USER is set
            // again in a separate command before the error reaches the caller.
            using var cnn = new SqlConnection(cnnMaster);
            cnn.Open();
            // Thirty minutes, since a restore can run longer than a backup.
            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 1800 };
            cmd.Parameters.AddWithValue("@ruta", rutaBak);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                try
                {
                    using var multi = new SqlCommand($"ALTER DATABASE [{bdSql}] SET MULTI_USER;", cnn);
                    multi.ExecuteNonQuery();
                }
                catch (Exception ex2)
                {
                    AppLogger.Warn("[BackupService] no se pudo regresar a MULTI_USER: " + ex2.Message);
                }
                throw;
            }

            // Written only after the restore succeeds, with Critical severity; it goes into the
            // database that was just restored.
            AuditLogService.Log(AuditLogService.Categoria.Config, "Restore",
                $"BD={nombreBd} ruta={rutaBak}",
                "Database", nombreBd,
                AuditLogService.Severidad.Critical,
                "BackupService");
        }

        /// <summary>
        /// Ruta sugerida para guardar backups: %LocalAppData%\IxriZo\backups\.
        /// Se crea la carpeta si no existe.
        /// </summary>
        public static string RutaSugerida()
        {
            // The file name is built from this machine's clock at minute resolution, so two
            // backups in the same minute share a name and INIT overwrites the first.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxriZo", "backups");
            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, $"IxriZo_{HorarioSistema.Ahora():yyyyMMdd_HHmm}.bak");
        }

        private static string ObtenerNombreBaseDatos()
        {
            try
            {
                // A connection string that cannot be parsed is logged at debug level only, and the
                // fixed name is used instead.
                var b = new SqlConnectionStringBuilder(AppConfig.GetConnectionString());
                if (!string.IsNullOrWhiteSpace(b.InitialCatalog))
                    return b.InitialCatalog;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[BackupService] " + ex.Message);
            }
            // Also used when Initial Catalog is missing, which is why callers never receive an
            // empty name.
            return "IxriZo";
        }

        private static string ReemplazarBdEnConnString(string original, string nuevoBd)
        {
            // Going through the builder keeps credentials and other options and changes only the
            // catalog.
            var b = new SqlConnectionStringBuilder(original);
            b.InitialCatalog = nuevoBd;
            return b.ConnectionString;
        }
    }
}
