using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>
/// Punto único de resolución del método de costeo (FIFO / último / promedio) y de la
/// expresión SQL para valorar el inventario.
///
/// La configuración MOV_METODO_COSTO es la fuente única: los reportes, la
/// capa de costo y el costeo contable consultan MetodoActual().
/// </summary>
public static class CosteoService
{
    /// <summary>Método de costeo vigente (MOV_METODO_COSTO).</summary>
    public static MetodoCosteo MetodoActual()
    {
        // Any failure reading or parsing MOV_METODO_COSTO falls back to weighted average, so
        // callers never see an exception from this lookup.
        try
        {
            return MetodoCosteoHelper.Parse(new ConfigService().Get("MOV_METODO_COSTO"));
        }
        catch
        {
            return MetodoCosteo.Promedio;
        }
    }

    /// <summary>
    /// Expresión SQL del costo unitario, coherente con el método actual: la columna del
    /// método, luego la otra columna de costo de Existencias y al final el costo de
    /// Articulos.
    /// </summary>
    public static string ExprCostoUnitario(string aliasE = "e", string aliasA = "a")
    {
        var col = MetodoCosteoHelper.ColumnaCosto(MetodoActual());
        // The fallback column is whichever of CostoUltimo and CostoPromedio the method did not
        // pick, so both Existencias columns are tried before Articulos.Costo.
        var otra = col == "CostoUltimo"
            ? "CostoPromedio"
            : "CostoUltimo";
        return $"ISNULL({aliasE}.{col}, ISNULL({aliasE}.{otra}, {aliasA}.Costo))";
    }

    /// <summary>
    /// Igual que <see cref="ExprCostoUnitario(string,string)"/> pero cuando el método es
    /// FIFO y existen capas hace cascada: valor PEPS actual (CapasCosto) entre la
    /// existencia → CostoPromedio → CostoUltimo → Articulos.Costo. Sin capas, FIFO se
    /// valora como promedio ponderado.
    /// </summary>
    public static string ExprCostoUnitario(SqlConnection cnn, string aliasE = "e", string aliasA = "a")
    {
        // MetodoActual is read again on the next line; a configuration change between the two
        // reads can make this check and the fallback disagree.
        if (MetodoActual() == MetodoCosteo.Peps && CapasCostoExiste(cnn))
        {
            // NULLIF turns zero stock into NULL, so an item with no stock falls through to the
            // average instead of dividing by zero. The alias pa exists only when JoinCosteo
            // returned its join, so both must be built under the same conditions.
            return $"ISNULL(pa.ValorPeps / NULLIF(ISNULL({aliasE}.Existencia,0),0), " +
                   $"ISNULL({aliasE}.CostoPromedio, ISNULL({aliasE}.CostoUltimo, {aliasA}.Costo)))";
        }
        // FIFO without a CapasCosto table has no layers to value, so it is valued as weighted
        // average.
        var metodo = MetodoActual() == MetodoCosteo.Peps ? MetodoCosteo.Promedio : MetodoActual();
        var col = MetodoCosteoHelper.ColumnaCosto(metodo);
        var otra = col == "CostoUltimo" ? "CostoPromedio" : "CostoUltimo";
        return $"ISNULL({aliasE}.{col}, ISNULL({aliasE}.{otra}, {aliasA}.Costo))";
    }

    /// <summary>
    /// LEFT JOIN que calcula el valor FIFO PEPS actual de cada (artículo, almacén):
    /// la existencia se cubre con las capas de costo de la más reciente a la más
    /// antigua, valorando solo la parte de cada capa que queda dentro de la existencia.
    /// Si el método no es FIFO o no hay capas (o no hay conexión) devuelve cadena vacía.
    /// </summary>
    public static string JoinCosteo(SqlConnection? cnn, string aliasE = "e")
    {
        // An empty string lets callers append the join unconditionally; ExprCostoUnitario(cnn)
        // only references pa under this same FIFO-and-table condition.
        if (MetodoActual() != MetodoCosteo.Peps || !CapasCostoExiste(cnn))
        {
            return string.Empty;
        }
        // Layers are summed newest first. For example, with stock 15 and layers of 10 (newest) and
        // 10 (older), acumAnt is 0 and 10, so 10 units and then 5 units are valued. A layer whose
        // acumAnt already reaches Ex contributes 0.
        return $@"
LEFT JOIN (
    SELECT q.IdArticulo, q.IdAlmacen,
           SUM(CASE WHEN q.acumAnt >= q.Ex THEN 0
                    WHEN q.acumAnt + q.CantidadInicial <= q.Ex THEN q.CantidadInicial
                    ELSE q.Ex - q.acumAnt END * q.CostoUnitario) AS ValorPeps
    FROM (
        SELECT cc.IdArticulo, cc.IdAlmacen, cc.CostoUnitario, cc.CantidadInicial,
               SUM(cc.CantidadInicial) OVER (PARTITION BY cc.IdArticulo, cc.IdAlmacen ORDER BY cc.Fecha DESC, cc.IdCapa DESC) - cc.CantidadInicial AS acumAnt,
               ISNULL(ex.Existencia,0) AS Ex
        FROM dbo.CapasCosto cc
        INNER JOIN dbo.Existencias ex ON ex.IdArticulo = cc.IdArticulo AND ex.IdAlmacen = cc.IdAlmacen
    ) q
    GROUP BY q.IdArticulo, q.IdAlmacen
) pa ON pa.IdArticulo = {aliasE}.IdArticulo AND pa.IdAlmacen = {aliasE}.IdAlmacen";
    }

    private static bool CapasCostoExiste(SqlConnection? cnn)
    {
        try
        {
            // OBJECT_ID with type 'U' only matches a user table. Any error, including a null
            // connection, reports the table as missing.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.CapasCosto','U') IS NULL THEN 0 ELSE 1 END", cnn);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }
}
