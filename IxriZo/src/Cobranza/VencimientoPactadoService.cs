using System;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Vencimiento pactado por documento, guardado en
    /// dbo.Ventas.FechaVencimiento. Si la base no tiene ese campo, nada
    /// cambia.
    /// </summary>
    public static class VencimientoPactadoService
    {
        /// <summary>¿Esta base lo tiene? Sin él todo se queda igual.</summary>
        public static bool Disponible(SqlConnection cnn, SqlTransaction tx = null)
        {
            try
            {
                // Returns false on any error as well, so a failed check looks the same as a
                // database without the column.
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','FechaVencimiento') " +
                    "IS NULL THEN 0 ELSE 1 END", cnn, tx))
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VencimientoPactado.Disponible] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Guarda (o BORRA, con null) la fecha pactada de un documento. Vacío
        /// si salió, la razón si no. La fecha se guarda sin hora: el
        /// vencimiento se cuenta por DÍAS completos.
        /// </summary>
        public static string Guardar(int idVenta, DateTime? pactada,
                                     SqlConnection cnn, SqlTransaction tx = null)
        {
            if (idVenta <= 0)
                return "No se identificó el documento al que pactarle el plazo.";
            // The column check comes first so that an older database gets an actionable message
            // instead of a SQL error.
            if (!Disponible(cnn, tx))
                return "Esta base todavía no tiene el campo de vencimiento " +
                       "pactado. Ejecute Verificar/Reparar tablas y vuelva a " +
                       "intentarlo.";
            try
            {
                // Un plazo pactado ANTERIOR a la venta se rechaza: el
                // documento nacería ya «vencido». La fecha de la venta se
                // lee de la base.
                using (var cmdF = new SqlCommand(
                    "SELECT CAST(Fecha AS DATE) FROM dbo.Ventas WHERE IdVenta = @v",
                    cnn, tx))
                {
                    cmdF.Parameters.AddWithValue("@v", idVenta);
                    // A missing sale or a NULL Fecha stops the save before any UPDATE runs.
                    object rF = cmdF.ExecuteScalar();
                    if (rF == null || rF == DBNull.Value)
                        return "No se encontró el documento.";
                    DateTime emision = Convert.ToDateTime(rF);
                    // The comparison is by whole days, so a due date on the same day as the sale
                    // is accepted; a null pactada skips the check because it clears the date.
                    if (pactada.HasValue && pactada.Value.Date < emision.Date)
                        return "La fecha pactada (" + pactada.Value.ToString("dd/MM/yyyy") +
                               ") es ANTERIOR a la del documento " +
                               "(" + emision.ToString("dd/MM/yyyy") + "). Un " +
                               "vencimiento antes de la venta dejaría el " +
                               "documento vencido desde el día en que se " +
                               "capturó.";
                }
                using (var cmd = new SqlCommand(
                    "UPDATE dbo.Ventas SET FechaVencimiento = @f " +
                    "WHERE IdVenta = @v", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    // The time is dropped before storing, keeping the whole-day rule; null writes
                    // DBNull, which removes the agreed date.
                    cmd.Parameters.AddWithValue("@f",
                        pactada.HasValue
                            ? (object)pactada.Value.Date
                            : DBNull.Value);
                    // Zero affected rows means the sale disappeared between the read and the
                    // update.
                    return cmd.ExecuteNonQuery() > 0
                        ? string.Empty
                        : "No se pudo guardar el plazo: el documento ya no existe.";
                }
            }
            catch (Exception ex)
            {
                Diagnostico.ErroresUi.Registrar("VencimientoPactadoService.Guardar", ex);
                return "No se pudo guardar el plazo pactado: " + ex.Message;
            }
        }

        /// <summary>Fecha pactada guardada, o null (sin campo o sin plazo).</summary>
        public static DateTime? Leer(int idVenta, SqlConnection cnn,
                                     SqlTransaction tx = null)
        {
            // Null covers a missing column, no agreed date, a bad id and read errors alike;
            // callers cannot tell these apart.
            if (idVenta <= 0 || !Disponible(cnn, tx)) return null;
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT FechaVencimiento FROM dbo.Ventas WHERE IdVenta = @v",
                    cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    object r = cmd.ExecuteScalar();
                    return r == null || r == DBNull.Value ? (DateTime?)null
                                                          : Convert.ToDateTime(r);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VencimientoPactado.Leer] " + ex.Message);
                return null;
            }
        }
    }
}
