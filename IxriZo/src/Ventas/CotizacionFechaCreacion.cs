/*
 * Builds and runs the SQL that fills FechaCreacion on a quotation that still lacks it. It uses
 * Fecha, or the current time from HorarioSistema.SqlAhora when Fecha is null. The UPDATE runs
 * through sp_executesql only when the column exists, so the batch still compiles against a table
 * without that column. A value that is already set is never overwritten.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace IxriZo.Ventas
{
    /// <summary>Sella FechaCreacion al registrar o actualizar cotización.</summary>
    public static class CotizacionFechaCreacion
    {
        public static string Sql()
        {
            return
                "IF COL_LENGTH('dbo.Cotizaciones','FechaCreacion') IS NOT NULL " +
                "EXEC sp_executesql N'UPDATE dbo.Cotizaciones SET FechaCreacion = ISNULL(Fecha, " + Configuracion.HorarioSistema.SqlAhora() + ") " +
                "WHERE IdCotizacion = @id AND FechaCreacion IS NULL', N'@id INT', @id = @id";
        }

        public static void Sellar(SqlTransaction trx, int idCotizacion)
        {
            // Ids of zero or less do nothing. The command runs on the caller's transaction and its
            // connection.
            if (idCotizacion <= 0) return;
            using (var cmd = new SqlCommand(Sql(), trx.Connection, trx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCotizacion;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
