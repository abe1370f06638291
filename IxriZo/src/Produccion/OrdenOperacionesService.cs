/*
 * Reads and updates the progress of each operation of a production order in SQL Server, opening a
 * new connection for every call. Obtener returns an order's operations joined to their work
 * center's hourly cost as OpAvance rows, whose computed properties give effective minutes, labor
 * cost and efficiency. MaterialBase supplies the material cost that goes with that labor cost.
 * Iniciar and Terminar move an operation from Pendiente to En proceso to Terminada. Obtener and
 * MaterialBase swallow errors and return an empty list or zero, so TablaExiste lets callers check
 * for the operations table first.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;

namespace IxriZo.Produccion;

/// <summary>
/// Avance por OPERACIÓN de la orden: se leen sus operaciones con el costo de su centro
/// y se actualiza su avance.
/// </summary>
public static class OrdenOperacionesService
{
    /// <summary>
    /// These are the values stored in Estado. The UPDATE statements write the same literals, and
    /// Completada and MaterialBase compare against Terminada ignoring case.
    /// </summary>
    public const string Pendiente = "Pendiente";
    public const string EnProceso = "En proceso";
    public const string Terminada = "Terminada";

    /// <summary>
    /// Returns false both when the table is absent and when the check itself fails, for example
    /// with no connection, so false does not tell the two apart.
    /// </summary>
    public static bool TablaExiste()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.OrdenProduccionOperaciones','U') IS NULL THEN 0 ELSE 1 END", cn);
            // OBJECT_ID with type 'U' matches only user tables, so a view with that name counts as
            // absent.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>Operaciones de la orden con costo de su centro (CostoHora).</summary>
    public static List<OpAvance> Obtener(int idOrden)
    {
        var lista = new List<OpAvance>();
        // Any error is logged at debug level and the rows read so far are returned, so a missing
        // table yields an empty list and a failure mid-read yields a partial one.
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // The LEFT JOIN keeps operations with no work center, which get CostoHora 0 and an
            // empty CentroNombre. Ordering by IdOrdenOperacion after Secuencia keeps operations
            // with equal sequence in a stable order.
            using var cmd = new SqlCommand(@"
                    SELECT o.IdOrdenOperacion, o.Secuencia, ISNULL(o.Nombre,'') AS Nombre, o.IdEtapa,
                           ISNULL(ct.Nombre,'') AS CentroNombre, ISNULL(ct.CostoHora,0) AS CostoHora,
                           ISNULL(o.TiempoEstandarMin,0) AS Est, o.TiempoRealMin AS Real,
                           ISNULL(o.Estado,'Pendiente') AS Estado
                    FROM dbo.OrdenProduccionOperaciones o
                    LEFT JOIN dbo.CentrosTrabajo ct ON ct.IdCentroTrabajo = o.IdCentroTrabajo
                    WHERE o.IdOrden = @id
                    ORDER BY o.Secuencia, o.IdOrdenOperacion", cn);
            cmd.Parameters.AddWithValue("@id", idOrden);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new OpAvance
                {
                    IdOrdenOperacion = Convert.ToInt32(rd["IdOrdenOperacion"]),
                    Secuencia = Convert.ToInt32(rd["Secuencia"]),
                    Nombre = rd["Nombre"]?.ToString() ?? "",
                    IdEtapa = rd["IdEtapa"] != DBNull.Value ? Convert.ToInt32(rd["IdEtapa"]) : (int?)null,
                    CentroNombre = rd["CentroNombre"]?.ToString() ?? "",
                    CostoHora = Convert.ToDecimal(rd["CostoHora"]),
                    TiempoEstandarMin = Convert.ToDecimal(rd["Est"]),
                    TiempoRealMin = rd["Real"] != DBNull.Value ? Convert.ToDecimal(rd["Real"]) : (decimal?)null,
                    Estado = rd["Estado"]?.ToString() ?? Pendiente,
                });
        }
        catch (Exception ex) { AppLogger.Debug("[OrdenOperaciones] " + ex.Message); }
        return lista;
    }

    /// <summary>
    /// Material = suma de insumos planeados × costo unitario. Si la orden ya está
    /// Terminada con CostoMaterialReal mayor a cero, usa ese monto fijo.
    /// </summary>
    public static decimal MaterialBase(int idOrden)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // The first reader is disposed when this block ends, before the second command runs on
            // the same connection, which can hold only one open reader unless multiple active
            // result sets are enabled.
            using (var f = new SqlCommand(
                "SELECT ISNULL(Estado,''), ISNULL(CostoMaterialReal,0) FROM dbo.OrdenesProduccion WHERE IdOrden=@id", cn))
            {
                f.Parameters.AddWithValue("@id", idOrden);
                using var rd = f.ExecuteReader();
                // A captured cost is used only for a Terminada order whose CostoMaterialReal is
                // positive. For example, Terminada with 1500 returns 1500, while Terminada with 0
                // and inputs 10 × 2.5 and 4 × 5 falls through to the planned sum of 45.
                if (rd.Read() && string.Equals(rd.GetString(0), Terminada, StringComparison.OrdinalIgnoreCase))
                {
                    decimal capturado = Convert.ToDecimal(rd.GetValue(1));
                    if (capturado > 0) return capturado;
                }
            }
            // A null quantity or cost counts as zero, and an order with no input rows gives 0
            // through the outer ISNULL.
            using var cmd = new SqlCommand(
                "SELECT ISNULL(SUM(ISNULL(CantidadPlaneada,0) * ISNULL(CostoUnitario,0)),0) FROM dbo.OrdenProduccionInsumos WHERE IdOrden=@id", cn);
            cmd.Parameters.AddWithValue("@id", idOrden);
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
        }
        catch (Exception ex) { AppLogger.Debug("[OrdenOperaciones] MaterialBase: " + ex.Message); return 0m; }
    }

    /// <summary>
    /// ISNULL keeps the first start time when an operation is started again. The current time comes
    /// from HorarioSistema.SqlAhora as SQL text spliced into the statement, not as a parameter.
    /// </summary>
    public static void Iniciar(int idOrdenOperacion)
        => Exec("UPDATE dbo.OrdenProduccionOperaciones\r\n" +
                "                   SET Estado=N'En proceso', FechaInicio=ISNULL(FechaInicio, " + HorarioSistema.SqlAhora() + ")\r\n" +
                "                   WHERE IdOrdenOperacion=@id", idOrdenOperacion);

    /// <summary>
    /// Unlike Obtener and MaterialBase, this lets exceptions reach the caller. FechaInicio is
    /// filled here when the operation was never started.
    /// </summary>
    public static void Terminar(int idOrdenOperacion, decimal tiempoRealMin = 0m)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand($@"
                UPDATE dbo.OrdenProduccionOperaciones
                SET TiempoRealMin=@t, Estado=N'Terminada', FechaInicio=ISNULL(FechaInicio, {HorarioSistema.SqlAhora()}), FechaFin={HorarioSistema.SqlAhora()}
                WHERE IdOrdenOperacion=@id", cn);
        // A time of zero or less is stored as NULL, so MinutosEfectivos falls back to the standard
        // time.
        cmd.Parameters.AddWithValue("@t", tiempoRealMin > 0 ? tiempoRealMin : DBNull.Value);
        cmd.Parameters.AddWithValue("@id", idOrdenOperacion);
        cmd.ExecuteNonQuery();
    }

    private static void Exec(string sql, int id)
    {
        using var cn = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Fila de avance de una operación (proyección read-only).</summary>
    public sealed class OpAvance
    {
        public int IdOrdenOperacion { get; set; }
        public int Secuencia { get; set; }
        public string Nombre { get; set; } = "";
        public int? IdEtapa { get; set; }
        public string CentroNombre { get; set; } = "";
        public decimal CostoHora { get; set; }
        public decimal TiempoEstandarMin { get; set; }
        /// <summary>
        /// Null or zero means the time was not measured: MinutosEfectivos then uses the standard
        /// time and Eficiencia is 0. With a standard of 30 and a real time of 40, effective minutes
        /// are 40 and efficiency is 30 / 40 × 100 = 75.0.
        /// </summary>
        public decimal? TiempoRealMin { get; set; }
        /// <summary>
        /// The default matches the value Obtener maps a NULL Estado to.
        /// </summary>
        public string Estado { get; set; } = "Pendiente";

        /// <summary>Minutos que pesan en el costo: el real si ya se midió, si no el estándar.</summary>
        public decimal MinutosEfectivos => TiempoRealMin is > 0 ? TiempoRealMin.Value : TiempoEstandarMin;
        /// <summary>Costo de mano de obra de esta operación (minutos efectivos × costo/hora).</summary>
        public decimal CostoMO => ProduccionCalculo.CostoOperacion(MinutosEfectivos, CostoHora);
        public bool Completada => string.Equals(Estado, OrdenOperacionesService.Terminada, StringComparison.OrdinalIgnoreCase);
        /// <summary>Eficiencia = estándar ÷ real, si hay tiempo real (100% = lo previsto).</summary>
        public decimal Eficiencia => TiempoRealMin is > 0 ? Math.Round(TiempoEstandarMin / TiempoRealMin.Value * 100m, 1) : 0m;
    }
}
