/*
 * Builds a SQL expression for the minutes between SQL Server's UTC clock and
 * HorarioSistema.SqlAhora(), rounded to the nearest quarter hour.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    internal static class BitacoraComandaHora
    {
        public static string SqlDesfaseMinutos()
        {
            // Dividing the seconds by 900.0, rounding and multiplying by 15 snaps the result to
            // quarter hours, so 21590 seconds gives 23.99, then 24, then 360 minutes.
            return "CAST(ROUND(DATEDIFF(SECOND, SYSUTCDATETIME(), " +
                HorarioSistema.SqlAhora() +
                ") / 900.0, 0) * 15 AS INT)";
        }
    }
}
