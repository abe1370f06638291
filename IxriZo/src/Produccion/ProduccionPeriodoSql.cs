using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion;

/// <summary>
/// Filtros por período de producción. El rango de fechas es [desde, hasta + 1 día): incluye el
/// día completo del hasta sin perder fracciones de milisegundo.
/// </summary>
internal static class ProduccionPeriodoSql
{
    internal static string TerminadasEnPeriodo(string alias = "o") =>
        $"{alias}.Estado = N'Terminada' AND {alias}.FechaFin >= @desde AND {alias}.FechaFin < @hasta";

    /// <summary>
    /// Órdenes "Terminada" con FechaFin vacía.
    /// </summary>
    internal static string TerminadasSinFecha(string alias = "o") =>
        $"{alias}.Estado = N'Terminada' AND {alias}.FechaFin IS NULL";

    internal static void Parametros(SqlCommand cmd, DateTime desde, DateTime hasta)
    {
        cmd.Parameters.AddWithValue("@desde", desde.Date);
        // Example: hasta 2024-03-31 14:00 becomes 2024-04-01 00:00, so the whole of the 31st falls
        // inside the range.
        cmd.Parameters.AddWithValue("@hasta", hasta.Date.AddDays(1)); // exclusivo
    }
}
