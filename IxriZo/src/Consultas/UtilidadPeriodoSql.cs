/*
 * Builds the T-SQL text for a per-article profit report over a date range, either as a bare SELECT
 * or wrapped in an inline table-valued function. The flags in Opciones say which tax and cost
 * columns exist, and Select chooses its expressions from them before nesting them into aggregate
 * strings. When movement rows are available, returns are subtracted through correlated subqueries
 * that refer to the outer alias a. Cuerpo reuses Select, so both forms compute the same values.
 */
using System.Collections.Generic;

namespace IxriZo.Consultas;

public static class UtilidadPeriodoSql
{
    /// <summary>
    /// Same names and types as the function header in Cuerpo, so a new filter has to be added in
    /// both places.
    /// </summary>
    public const string Params = "@FechaInicio datetime, @FechaFin datetime, @IdTienda int, @IdCategoria int, @IdFamilia int, @IdSubfamilia int";

    /// <summary>
    /// Consulta de reporte de utilidad por fecha, con devoluciones descontadas.
    /// </summary>
    public static string Select(Opciones o)
    {
        // Wraps an aggregate in a correlated subquery over 'D' movements of origin 'Devolucion'
        // for the outer article a. ISNULL turns a window with no returns into 0. The date window
        // matches the main query's: a FechaFin at any hour still includes all of that day.
        string DevDe(string agregado) => $@"ISNULL((
        SELECT {agregado}
          FROM dbo.movimientos_inventario md
          INNER JOIN dbo.Ventas v ON v.IdVenta = md.id_documento
          INNER JOIN dbo.DetalleVentas dvd ON dvd.IdVenta = md.id_documento
                                          AND dvd.IdArticulo = md.id_articulo
          LEFT JOIN dbo.Articulos ax ON ax.IdArticulo = dvd.IdArticulo
          {DevolucionRenglonSql.Apply("md", "tkd", "dbo.DetalleVentas", "IdVenta", "IdArticulo", "Cantidad")}
         WHERE md.tipo_movimiento = 'D'
           AND ISNULL(md.origen_documento,'') = 'Devolucion'
           AND md.fecha >= @FechaInicio
           AND md.fecha < DATEADD(DAY, 1, CAST(@FechaFin AS date))
           AND ISNULL(v.Cancelada,0) = 0
           AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
           AND dvd.IdArticulo = a.IdArticulo), 0)";

        // Only one tax column is subtracted: IVA wins over IEPS, and with neither the tax is 0.
        string exprIva = o.TieneIva ? "ISNULL(dv.IVA,0)" : (o.TieneIeps ? "ISNULL(dv.IEPS,0)" : "0");

        // costo: prioriza la columna ya calculada en el renglón de venta
        var opciones = new List<string>();
        if (o.TieneSnapPromedio) opciones.Add("NULLIF(dv.CostoPromedioSnap,0)");
        if (o.TieneCostoUnitario) opciones.Add("NULLIF(dv.CostoUnitario,0)");
        if (o.TieneCostoArticulo) opciones.Add("NULLIF(a.Costo,0)");
        // NULLIF turns zero costs into NULL so COALESCE falls through. For example, a snapshot of
        // 0 and a unit cost of 12.5 give 12.5, and all sources zero or absent give 0.
        string exprCosto = opciones.Count > 0 ? "COALESCE(" + string.Join(", ", opciones) + ", 0)" : "0";

        string ventasBrutas = "SUM(ISNULL(dv.Total,0))";
        string impuestos = $"SUM({exprIva})";
        string ventaSinIva = $"({ventasBrutas} - {impuestos})";
        // Unit cost times quantity for each row, then summed.
        string costoTotal = $"SUM(({exprCosto}) * ISNULL(dv.Cantidad,0))";

        // Devoluciones: con movimientos_inventario se valoran (Total - impuesto) y se descuenta su costo
        string devolucionMonto = "CAST(0 AS decimal(18,2))";
        string devolucionCosto = "CAST(0 AS decimal(18,2))";
        // Without movements the return columns stay a decimal zero, so VentaNeta equals
        // VentaSinImpuestos.
        if (o.TieneMovInv)
        {
            // Starts with " - " so it can be appended right after ISNULL(dvd.Total,0); it is empty
            // when there is no tax column.
            string exprIvaDev = o.TieneIva ? " - ISNULL(dvd.IVA,0)" : (o.TieneIeps ? " - ISNULL(dvd.IEPS,0)" : "");
            var opcionesDev = new List<string>();
            if (o.TieneSnapPromedio) opcionesDev.Add("NULLIF(dvd.CostoPromedioSnap,0)");
            if (o.TieneCostoUnitario) opcionesDev.Add("NULLIF(dvd.CostoUnitario,0)");
            if (o.TieneCostoArticulo) opcionesDev.Add("NULLIF(ax.Costo,0)");
            string exprCostoDev = opcionesDev.Count > 0 ? "COALESCE(" + string.Join(", ", opcionesDev) + ", 0)" : "0";

            string factorDev = DevolucionRenglonSql.Factor("md", "tkd");
            string cantidadDev = DevolucionRenglonSql.Cantidad("dvd", "md", "tkd", "Cantidad");
            devolucionMonto = DevDe($"SUM((ISNULL(dvd.Total,0){exprIvaDev}) * ({factorDev}))");
            devolucionCosto = DevDe($"SUM(({exprCostoDev}) * {cantidadDev})");
        }

        // These strings appear again inside Utilidad, so the return subqueries are repeated in the
        // final SQL.
        string ventaNeta = $"({ventaSinIva} - ({devolucionMonto}))";
        string costoNeto = $"({costoTotal} - ({devolucionCosto}))";

        return $@"
    SELECT a.Clave                       AS Clave,
           a.Nombre                      AS Nombre,
           {ventasBrutas}                       AS Venta,
           {impuestos}                      AS Impuestos,
           {ventaSinIva}                     AS VentaSinImpuestos,
           {devolucionMonto}                    AS Devuelto,
           {ventaNeta}                   AS VentaNeta,
           {costoNeto}                   AS Costo,
           {ventaNeta} - {costoNeto}     AS Utilidad
    FROM dbo.DetalleVentas dv
    JOIN dbo.Ventas v ON dv.IdVenta = v.IdVenta
    JOIN dbo.Articulos a ON dv.IdArticulo = a.IdArticulo
    WHERE v.Fecha >= @FechaInicio
      AND v.Fecha < DATEADD(DAY, 1, CAST(@FechaFin AS date))
      AND ISNULL(v.Cancelada,0) = 0
      AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
      AND (@IdCategoria IS NULL OR a.IdCategoria = @IdCategoria)
      AND (@IdFamilia IS NULL OR a.IdFamilia = @IdFamilia)
      AND (@IdSubfamilia IS NULL OR a.IdSubfamilia = @IdSubfamilia)
    GROUP BY a.Clave, a.Nombre, a.IdArticulo";
    }

    /// <summary>
    /// CREATE OR ALTER lets the script be rerun, replacing the existing function with the current
    /// Select text.
    /// </summary>
    public static string Cuerpo(Opciones o)
        => "CREATE OR ALTER FUNCTION dbo.fn_reporte_utilidad_periodo\r\n" +
           "    (@FechaInicio DATETIME, @FechaFin DATETIME, @IdTienda INT, @IdCategoria INT, @IdFamilia INT, @IdSubfamilia INT)\r\nRETURNS TABLE AS RETURN\r\n(" +
           Select(o) + "\r\n);";

    public sealed class Opciones
    {
        public bool TieneIva { get; init; }
        public bool TieneIeps { get; init; }
        public bool TieneSnapPromedio { get; init; }
        public bool TieneCostoUnitario { get; init; }
        public bool TieneCostoArticulo { get; init; }
        public bool TieneMovInv { get; init; }
    }
}
