/*
 * Validates, activates and revalidates license keys by calling SQL Server stored procedures, and
 * on a successful activation attaches a signed license built from the returned row. Each public
 * method first checks the key format, then builds a stored-procedure command with its own
 * connection through CrearComando and passes it to Ejecutar. Ejecutar opens the connection, reads
 * the first row and maps its columns by position into a result. It then closes and disposes the
 * connection. Connection and execution errors come back as error results rather than exceptions.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using RenraVan.Licenciamiento;

namespace RenraVan.Licenciamiento
{
    /// <summary>
    /// Implementacion SQL Server. Llama directamente a los SP del servicio de licencias.
    /// </summary>
    public sealed class SqlLicenciaService : ILicenciaService
    {
        private readonly string _connectionString;
        /// <summary>
        /// Optional private key in PEM form; when null, FirmarLicencia asks ClavesLicencia for the
        /// key on every signing.
        /// </summary>
        private readonly string? _privadaPem;

        public SqlLicenciaService(string connectionString, string? privadaPem = null)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _privadaPem = privadaPem;
        }

        public ResultadoActivacion ValidarYActivar(string licenseKey, string fingerprint, string nombreEquipo, string? ip, string? version)
        {
            if (!LicenseKey.FormatoValido(licenseKey))
                return ResultadoActivacion.Error("CLAVE_INVALIDA", "La clave debe tener 25 caracteres (5 grupos de 5).");

            using var cmd = CrearComando("dbo.sp_licencia_validar_activar");
            cmd.Parameters.AddWithValue("@license_key", LicenseKey.Normalizar(licenseKey));
            // A null fingerprint is sent as an empty string rather than DBNull, unlike the three
            // optional parameters below.
            cmd.Parameters.AddWithValue("@fingerprint_hash", fingerprint ?? string.Empty);
            cmd.Parameters.AddWithValue("@nombre_equipo", (object?)nombreEquipo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ip", (object?)ip ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@version", (object?)version ?? DBNull.Value);

            var r = Ejecutar(cmd);
            // Signing runs only when the procedure result counts as success. The raw key is passed
            // in and formatted inside FirmarLicencia.
            if (r.EsExito)
                r.LicenciaFirmada = FirmarLicencia(r, licenseKey, fingerprint, nombreEquipo);
            return r;
        }

        private string FirmarLicencia(ResultadoActivacion res, string licenseKey, string fingerprint, string nombreEquipo)
        {
            try
            {
                var pem = _privadaPem ?? ClavesLicencia.ObtenerPrivadaPem();
                var lic = new LicenciaArchivo
                {
                    LicenseKey = LicenseKey.Formatear(licenseKey),
                    Fingerprint = fingerprint ?? string.Empty,
                    NombreEquipo = nombreEquipo ?? string.Empty,
                    Tipo = res.TipoLicencia,
                    FechaEmision = DateTime.UtcNow,
                    FechaVencimiento = res.FechaVencimiento,
                    MaxActivaciones = res.MaxActivaciones ?? 1,
                };
                return LicenseFile.Crear(lic, pem);
            }
            catch
            {
                // Any failure while getting the key or signing is swallowed, so activation still
                // reports success but carries an empty signed license.
                return string.Empty;
            }
        }

        public ResultadoActivacion Revalidar(string licenseKey, string fingerprint)
        {
            if (!LicenseKey.FormatoValido(licenseKey))
                return ResultadoActivacion.Error("CLAVE_INVALIDA", "Formato de clave invalido.");

            using var cmd = CrearComando("dbo.sp_licencia_revalidar");
            cmd.Parameters.AddWithValue("@license_key", LicenseKey.Normalizar(licenseKey));
            cmd.Parameters.AddWithValue("@fingerprint_hash", fingerprint ?? string.Empty);
            return Ejecutar(cmd);
        }

        private SqlCommand CrearComando(string sp)
        {
            // The connection is created unopened and Ejecutar takes ownership of it. Disposing the
            // command does not close its connection, so every command from here must go through
            // Ejecutar.
            var conn = new SqlConnection(_connectionString);
            return new SqlCommand(sp, conn)
            {
                CommandType = CommandType.StoredProcedure,
                CommandTimeout = 30,
            };
        }

        private static ResultadoActivacion Ejecutar(SqlCommand cmd)
        {
            try
            {
                cmd.Connection!.Open();
                using var rd = cmd.ExecuteReader();
                // Only the first row is read, and any further rows are ignored.
                if (!rd.Read())
                    return ResultadoActivacion.Error("SIN_RESPUESTA", "El servidor no devolvio respuesta.");

                return new ResultadoActivacion
                {
                    Resultado = GetInt(rd, 0) ?? -100,
                    Codigo = GetString(rd, 1),
                    Mensaje = GetString(rd, 2),
                    TipoLicencia = GetString(rd, 3),
                    FechaVencimiento = GetDate(rd, 4),
                    DiasRestantes = GetInt(rd, 5),
                    MaxActivaciones = GetInt(rd, 6),
                    ActivacionesUsadas = GetInt(rd, 7),
                };
            }
            catch (Exception ex)
            {
                // Also catches conversion errors from the column readers below. The exception text
                // is appended to the message.
                return ResultadoActivacion.Error("ERROR_CONEXION", "No se pudo contactar al servidor de licencias: " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the early SIN_RESPUESTA return, so the connection
                // is released even when opening it failed.
                if (cmd.Connection!.State != ConnectionState.Closed) cmd.Connection.Close();
                cmd.Connection!.Dispose();
            }
        }

        /// <summary>
        /// An index past FieldCount yields null instead of throwing. For example, a row with only
        /// three columns gives a null expiry date and null counts.
        /// </summary>
        private static int? GetInt(SqlDataReader r, int i) =>
            i < r.FieldCount && !r.IsDBNull(i) ? Convert.ToInt32(r.GetValue(i)) : (int?)null;

        private static DateTime? GetDate(SqlDataReader r, int i) =>
            i < r.FieldCount && !r.IsDBNull(i) ? Convert.ToDateTime(r.GetValue(i)) : (DateTime?)null;

        /// <summary>
        /// Missing or NULL columns become an empty string, never null.
        /// </summary>
        private static string GetString(SqlDataReader r, int i) =>
            i < r.FieldCount && !r.IsDBNull(i) ? r.GetValue(i)?.ToString() ?? string.Empty : string.Empty;
    }
}
