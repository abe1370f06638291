using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Escribe en dbo.BitacoraFallosFinancieros los eventos financieros que deben dejar rastro
    /// siempre: timbres y cancelaciones ante el SAT, rechazos del PAC que obligaron a reintentar,
    /// caídas de red durante un cobro o errores de la base que afectaron una venta.
    /// Si la tabla no existe, no se escribe nada.
    /// </summary>
    public static class BitacoraFinanciera
    {
        /// <summary>
        /// Registra un evento financiero. Conviene llamarlo con argumentos por nombre.
        /// Nunca lanza: un registro que no se pudo hacer no debe tumbar el cobro.
        /// </summary>
        public static void Registrar(string modulo, string operacion,
                                     string? detalle = null, decimal? monto = null,
                                     int? idReferencia = null,
                                     int? idTienda = null, int? idCaja = null,
                                     int? idUsuario = null)
        {
            // A failure to connect is caught too, so a database that is down does not stop the
            // sale.
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("Registrar");
                // OBJECT_ID with 'U' checks for a user table; when it is missing, the INSERT is
                // skipped and no error is raised.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.BitacoraFallosFinancieros','U') IS NOT NULL
INSERT INTO dbo.BitacoraFallosFinancieros
    (Modulo, Operacion, IdReferencia, Monto, IdTienda, IdCaja, IdUsuario, Detalle)
VALUES
    (@Modulo, @Operacion, @IdReferencia, @Monto, @IdTienda, @IdCaja, @IdUsuario, @Detalle);", cnn);

                // Module and operation are required columns; "?" is written in place of null so
                // the row is not lost.
                cmd.Parameters.AddWithValue("@Modulo", Trunc(modulo, 60) ?? "?");
                cmd.Parameters.AddWithValue("@Operacion", Trunc(operacion, 120) ?? "?");
                cmd.Parameters.AddWithValue("@IdReferencia", (object?)idReferencia ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Monto", (object?)monto ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdTienda", (object?)idTienda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdCaja", (object?)idCaja ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IdUsuario", (object?)idUsuario ?? DBNull.Value);
                // Empty strings pass through as empty, and only null becomes NULL.
                cmd.Parameters.AddWithValue("@Detalle", (object?)Trunc(detalle, 2000) ?? DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Solo al log: avisar al cajero de un registro de diagnóstico fallido
                // lo confundiría con un problema de la venta.
                AppLogger.Warn($"[BitacoraFinanciera] no se pudo registrar el fallo {modulo}/{operacion}: {ex.Message}");
            }
        }

        // El limite real de la columna es lo que sostiene el INSERT: truncar aqui
        // evita que un error ajeno bloquee la bitacora.
        private static string? Trunc(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
    }
}
