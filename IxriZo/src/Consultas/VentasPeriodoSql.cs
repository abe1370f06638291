/*
 * Builds the T-SQL that creates or alters the inline table function dbo.fn_ventas_periodo and the
 * view dbo.vw_ventas_anuales. Both sum quantity and total per article (Clave, Nombre) over sales
 * whose Cancelada is 0, and the view also groups by YEAR(v.Fecha). Each body comes in two forms.
 * The flag returned by PiezasVendidasSql.Habilitada picks between them: one sums DetalleVentas
 * directly, the other joins a pv source and sums its per-line values. The Crear methods prepend a
 * fixed header to the matching Cuerpo body.
 */
namespace IxriZo.Consultas;

/// <summary>
/// Agrupa cantidad y total por <b>artículo</b>: la función <c>fn_ventas_periodo</c> entre dos fechas y la
/// vista <c>vw_ventas_anuales</c> por año.
/// </summary>
internal static class VentasPeriodoSql
{
    /// <summary>
    /// Opens the RETURN parenthesis; CrearFnVentasPeriodo closes it by appending "\n);" after the
    /// body.
    /// </summary>
    private const string EncabezadoFuncion =
        "CREATE OR ALTER FUNCTION dbo.fn_ventas_periodo(@FechaInicio DATETIME, @FechaFin DATETIME)\n" +
        "RETURNS TABLE\n" +
        "AS RETURN\n" +
        "(\n";

    private const string EncabezadoVista =
        "CREATE OR ALTER VIEW dbo.vw_ventas_anuales AS\n";

    /// <summary>
    /// El cuerpo de <c>fn_ventas_periodo</c>, sin <c>CREATE</c> ni paréntesis.
    /// </summary>
    internal static string CuerpoFnVentasPeriodo(bool conPiezas)
    {
        // The flag returned here, not the argument passed in, decides which form of the body is
        // emitted.
        conPiezas = PiezasVendidasSql.Habilitada(conPiezas);
        // BETWEEN includes both ends, so a sale stamped exactly at @FechaFin is counted.
        if (!conPiezas) return
            "    SELECT a.Clave, a.Nombre, SUM(dv.Cantidad) AS Cantidad, SUM(dv.Total) AS Total\n" +
            "    FROM dbo.DetalleVentas dv\n" +
            "    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta\n" +
            "    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo\n" +
            "    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND v.Cancelada = 0\n" +
            "    GROUP BY a.Clave, a.Nombre";
        // In this form the article comes from pv.IdArticulo rather than dv.IdArticulo, so rows are
        // grouped by pv's article. Cantidad and Total are summed from PiezasVendidasSql.DelRenglon
        // expressions, and pv's extra columns are added to the select list.
        return
            "    SELECT a.Clave, a.Nombre, SUM(" + PiezasVendidasSql.DelRenglon("dv.Cantidad", "pv") + ") AS Cantidad, SUM(" + PiezasVendidasSql.DelRenglon("dv.Total", "pv") + ") AS Total,\n" +
            "           " + PiezasVendidasSql.ColumnasNuevas("pv") + "\n" +
            "    FROM dbo.DetalleVentas dv\n" +
            "    " + PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv") + "\n" +
            "    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta\n" +
            "    JOIN dbo.Articulos a ON pv.IdArticulo = a.IdArticulo\n" +
            "    WHERE v.Fecha BETWEEN @FechaInicio AND @FechaFin AND v.Cancelada = 0\n" +
            "    GROUP BY a.Clave, a.Nombre";
    }

    /// <summary>
    /// La sentencia que crea o altera <c>dbo.fn_ventas_periodo</c>.
    /// </summary>
    internal static string CrearFnVentasPeriodo(bool conPiezas) => EncabezadoFuncion + CuerpoFnVentasPeriodo(conPiezas) + "\n);";

    /// <summary>El cuerpo de <c>vw_ventas_anuales</c>, sin <c>CREATE</c> (<see cref="CrearVwVentasAnuales"/> lo envuelve).</summary>
    internal static string CuerpoVwVentasAnuales(bool conPiezas)
    {
        // As in the function, the flag returned by Habilitada picks the body form.
        conPiezas = PiezasVendidasSql.Habilitada(conPiezas);
        if (!conPiezas) return
            "SELECT a.Clave, a.Nombre, YEAR(v.Fecha) AS Anio, SUM(dv.Cantidad) AS Cantidad, SUM(dv.Total) AS Total\n" +
            "FROM dbo.DetalleVentas dv\n" +
            "JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta\n" +
            "JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo\n" +
            "WHERE v.Cancelada = 0\n" +
            "GROUP BY a.Clave, a.Nombre, YEAR(v.Fecha)";
        return
            "SELECT a.Clave, a.Nombre, YEAR(v.Fecha) AS Anio, SUM(" + PiezasVendidasSql.DelRenglon("dv.Cantidad", "pv") + ") AS Cantidad, SUM(" + PiezasVendidasSql.DelRenglon("dv.Total", "pv") + ") AS Total,\n" +
            "       " + PiezasVendidasSql.ColumnasNuevas("pv") + "\n" +
            "FROM dbo.DetalleVentas dv\n" +
            PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv") + "\n" +
            "JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta\n" +
            "JOIN dbo.Articulos a ON pv.IdArticulo = a.IdArticulo\n" +
            "WHERE v.Cancelada = 0\n" +
            "GROUP BY a.Clave, a.Nombre, YEAR(v.Fecha)";
    }

    /// <summary>
    /// A view has no parenthesised body, so only a terminating semicolon is appended.
    /// </summary>
    internal static string CrearVwVentasAnuales(bool conPiezas) => EncabezadoVista + CuerpoVwVentasAnuales(conPiezas) + ";";
}
