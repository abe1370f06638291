using System.Data;
using System.Linq;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// SQL del top de artículos de las estadísticas (el del mes y el pivote por separador) y los
/// títulos de las columnas de piezas. Con la vista de piezas vendidas, las piezas que salieron
/// dentro de un combo se cuentan aparte.
/// </summary>
internal static class TopArticulosEstadisticaSql
{
    /// <summary>Artículos del top del mes.</summary>
    private const int Cuantos = 10;

    /// <summary>¿El detalle de este esquema es el que cubre la vista de piezas vendidas?</summary>
    public static bool PuedeUsarVista(EstadisticasSchemaHelper.SchemaMap s) =>
        PiezasVendidasSql.DetalleAdmiteVista(s.DetalleTable, s.DetalleVentaIdCol, s.DetalleArticuloIdCol, s.DetalleCantidadCol);

    /// <summary>
    /// Top de artículos del mes (@Anio, @Mes) con el filtro de artículo ya armado (empieza con AND).
    /// </summary>
    public static string Mensual(EstadisticasSchemaHelper.SchemaMap s, string filtroArticulo, bool usarVista)
    {
        var (unir, art, cant, total, piezas, having) = Partes(s, usarVista && PuedeUsarVista(s));
        return $@"
SELECT TOP ({Cuantos})
       {s.ArticulosClaveExpr}       AS Clave,
       a.[{s.ArticulosNombreCol}]   AS Articulo,
       SUM({cant})                  AS Cantidad,{piezas}
       SUM({total})                 AS Venta,
       COUNT(DISTINCT v.[{s.VentasIdCol}]) AS NumeroVentas
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
{unir}
INNER JOIN [{s.ArticulosTable}] a ON a.[{s.ArticulosIdCol}] = {art}
WHERE YEAR(v.[{s.VentasFechaCol}])  = @Anio
  AND MONTH(v.[{s.VentasFechaCol}]) = @Mes
  AND {s.VentasNoCancelCondition}
  {filtroArticulo}
GROUP BY {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}]{having}
ORDER BY Venta DESC";
    }

    /// <summary>
    /// Los artículos por serie del separador: una fila por artículo y serie, con las columnas que
    /// lee <see cref="EstadisticasPivote.TablaTop"/>.
    /// </summary>
    public static string Pivote(EstadisticasSchemaHelper.SchemaMap s, string serieExpr, string serieJoin,
        string serieGroup, string dateWhere, string detWhere, bool usarVista)
    {
        var (unir, art, cant, total, piezas, having) = Partes(s, usarVista);
        return $@"
SELECT {s.ArticulosClaveExpr}       AS Clave,
       a.[{s.ArticulosNombreCol}]   AS Nombre,
       {serieExpr},
       SUM({cant})                  AS CantidadVendida,{piezas}
       SUM({total})                 AS MontoTotal,
       COUNT(DISTINCT v.[{s.VentasIdCol}]) AS NumeroVentas
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
{unir}
INNER JOIN [{s.ArticulosTable}] a ON a.[{s.ArticulosIdCol}] = {art}
{serieJoin}
WHERE {dateWhere}
  AND {s.VentasNoCancelCondition}
  {detWhere}
GROUP BY {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}]{serieGroup}{having}";
    }

    /// <summary>
    /// Las filas de los <paramref name="n"/> artículos que más vendieron en dinero, sumando todas
    /// sus series.
    /// </summary>
    public static DataTable SeleccionarTop(DataTable origen, int n)
    {
        var claves = origen.AsEnumerable()
            .GroupBy(r => r["Clave"]?.ToString() ?? "")
            .OrderByDescending(g => g.Sum(r => r.IsNull("MontoTotal") ? 0m : Convert.ToDecimal(r["MontoTotal"])))
            .Take(n)
            .Select(g => g.Key)
            .ToHashSet();
        var top = origen.Clone();
        foreach (DataRow r in origen.Rows)
            if (claves.Contains(r["Clave"]?.ToString() ?? "")) top.ImportRow(r);
        return top;
    }

    /// <summary>Pone a las columnas de piezas los títulos que usan todos los reportes.</summary>
    public static void TitularPiezas(GridView view)
    {
        foreach (var campo in new[] { "PiezasEnCombos", "TotalPiezas" })
        {
            var c = view.Columns[campo];
            if (c != null) c.Caption = Core.Reportes.PresentacionColumna.Titulo(campo);
        }
    }

    // Con la vista, la cantidad y la venta cuentan solo en la fila del renglón (alias pv) y las
    // piezas de combos salen aparte; sin ella, el renglón tal cual.
    private static (string unir, string articulo, string cantidad, string total, string piezas, string having)
        Partes(EstadisticasSchemaHelper.SchemaMap s, bool conVista)
    {
        if (!conVista)
            return ("", $"dv.[{s.DetalleArticuloIdCol}]", $"dv.[{s.DetalleCantidadCol}]", $"dv.[{s.DetalleTotalCol}]", "", "");
        return (PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv"),
            "pv.IdArticulo",
            PiezasVendidasSql.DelRenglon($"dv.[{s.DetalleCantidadCol}]", "pv"),
            PiezasVendidasSql.DelRenglon($"dv.[{s.DetalleTotalCol}]", "pv"),
            "\n       " + PiezasVendidasSql.ColumnasNuevas("pv") + ",",
            "\nHAVING " + PiezasVendidasSql.TieneVentaSuelta("pv"));
    }
}
