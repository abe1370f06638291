/*
 * Keeps the ordered operations of a recipe in dbo.RecetaOperaciones and turns them into a standard
 * labor cost, taking each work center's name and hourly cost from dbo.CentrosTrabajo. Obtener
 * reads the active operations sorted by Secuencia and then IdOperacion, and only logs errors.
 * CalcularManoObraEstandar builds on Obtener, so a failed read gives a lower or zero cost instead
 * of an exception. Guardar replaces the whole route inside one transaction. TablaExiste returns
 * false on any error.
 */
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion;

/// <summary>
/// Ruta de operaciones de una receta (secuencia de centros de trabajo) y cálculo
/// del costo estándar de mano de obra por receta.
/// </summary>
public static class RecetaOperacionesService
{
    /// <summary>
    /// CostoHora and CentroNombre are filled only when reading, from the joined work center;
    /// Guardar does not write them.
    /// </summary>
    public sealed class Operacion
    {
        public int IdOperacion { get; set; }
        public int Secuencia { get; set; } = 1;
        public string Nombre { get; set; } = "";
        public int? IdCentroTrabajo { get; set; }
        public string CentroNombre { get; set; } = "";
        public decimal CostoHora { get; set; }
        public decimal TiempoEstandarMin { get; set; }
        public int? IdEtapa { get; set; }
    }

    public static bool TablaExiste()
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.RecetaOperaciones','U') IS NULL THEN 0 ELSE 1 END", cn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    public static List<Operacion> Obtener(int idReceta)
    {
        var lista = new List<Operacion>();
        // A non-positive id returns an empty list without opening a connection.
        if (idReceta <= 0) return lista;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // An operation with a null Activo counts as active. An operation with no matching work
            // center gets CostoHora 0, so it adds nothing to the cost.
            using var cmd = new SqlCommand(@"
                    SELECT o.IdOperacion, o.Secuencia, ISNULL(o.Nombre,'') AS Nombre, o.IdCentroTrabajo,
                           ISNULL(ct.Nombre,'') AS CentroNombre, ISNULL(ct.CostoHora,0) AS CostoHora,
                           ISNULL(o.TiempoEstandarMin,0) AS TiempoEstandarMin, o.IdEtapa
                    FROM dbo.RecetaOperaciones o
                    LEFT JOIN dbo.CentrosTrabajo ct ON ct.IdCentroTrabajo = o.IdCentroTrabajo
                    WHERE o.IdReceta = @r AND ISNULL(o.Activo,1)=1
                    ORDER BY o.Secuencia, o.IdOperacion", cn);
            cmd.Parameters.AddWithValue("@r", idReceta);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add(new Operacion
                {
                    IdOperacion = Convert.ToInt32(r["IdOperacion"]),
                    Secuencia = Convert.ToInt32(r["Secuencia"]),
                    Nombre = r["Nombre"]?.ToString() ?? "",
                    IdCentroTrabajo = r["IdCentroTrabajo"] == DBNull.Value ? null : Convert.ToInt32(r["IdCentroTrabajo"]),
                    CentroNombre = r["CentroNombre"]?.ToString() ?? "",
                    CostoHora = Convert.ToDecimal(r["CostoHora"]),
                    TiempoEstandarMin = Convert.ToDecimal(r["TiempoEstandarMin"]),
                    IdEtapa = r["IdEtapa"] == DBNull.Value ? null : Convert.ToInt32(r["IdEtapa"])
                });
        }
        catch (Exception ex) { AppLogger.Debug("[RecetaOperaciones] " + ex.Message); }
        // After an exception this may still hold the rows read before it, because the catch only
        // logs.
        return lista;
    }

    /// <summary>Reemplaza la ruta completa de la receta.</summary>
    public static void Guardar(int idReceta, IEnumerable<Operacion> operaciones)
    {
        if (idReceta <= 0) throw new InvalidOperationException("Receta inválida.");
        using var cn = SqlConnectionFactory.OpenNew();
        // If anything fails, the rollback runs and the original exception is rethrown; an error
        // from the rollback itself is swallowed so it does not hide the first one.
        using var tx = cn.BeginTransaction();
        try
        {
            // Every row of the recipe is deleted first, inactive ones included, so the inserts
            // below become the complete route.
            using (var del = new SqlCommand("DELETE FROM dbo.RecetaOperaciones WHERE IdReceta=@r", cn, tx))
            {
                del.Parameters.AddWithValue("@r", idReceta);
                del.ExecuteNonQuery();
            }
            int seq = 1;
            foreach (var op in operaciones)
            {
                using var ins = new SqlCommand(@"
                        INSERT INTO dbo.RecetaOperaciones (IdReceta, Secuencia, Nombre, IdCentroTrabajo, TiempoEstandarMin, IdEtapa, Activo)
                        VALUES (@r, @s, @n, @c, @t, @e, 1)", cn, tx);
                ins.Parameters.AddWithValue("@r", idReceta);
                // A non-positive Secuencia is replaced by the operation's 1-based position in the
                // input. For example, inputs with Secuencia 0, 5, 0 are stored as 1, 5, 3.
                ins.Parameters.AddWithValue("@s", op.Secuencia > 0 ? op.Secuencia : seq);
                ins.Parameters.AddWithValue("@n", op.Nombre ?? "");
                // A null or non-positive work-center id is stored as NULL; the same rule applies
                // to IdEtapa.
                ins.Parameters.AddWithValue("@c", (object?)(op.IdCentroTrabajo > 0 ? op.IdCentroTrabajo : null) ?? DBNull.Value);
                ins.Parameters.AddWithValue("@t", op.TiempoEstandarMin);
                ins.Parameters.AddWithValue("@e", (object?)(op.IdEtapa > 0 ? op.IdEtapa : null) ?? DBNull.Value);
                ins.ExecuteNonQuery();
                seq++;
            }
            tx.Commit();
        }
        catch { try { tx.Rollback(); } catch { } throw; }
    }

    /// <summary>
    /// Costo estándar de mano de obra para un lote de <paramref name="cantidad"/> unidades:
    /// Σ (tiempo estándar / 60) × costo/hora de los centros de la ruta × cantidad.
    /// 0 si la receta no tiene ruta.
    /// </summary>
    public static decimal CalcularManoObraEstandar(int idReceta, decimal cantidad)
    {
        decimal total = 0m;
        foreach (var op in Obtener(idReceta))
            total += (op.TiempoEstandarMin / 60m) * op.CostoHora;
        // Example: operations of 30 min at 120/h and 15 min at 80/h give 0.5×120 + 0.25×80 = 80
        // per unit, so cantidad 2.5 gives 200.0000. The result is rounded to 4 decimals with
        // midpoints rounded away from zero.
        return decimal.Round(total * cantidad, 4, MidpointRounding.AwayFromZero);
    }
}
