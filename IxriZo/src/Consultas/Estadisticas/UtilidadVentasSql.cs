/*
 * Builds the per-article profit query for a period. Resolver checks the open connection once for
 * cost, tax and warehouse columns. Armar then uses that result and the prepared filters to write a
 * single SELECT. The SELECT groups sale lines by article and subtracts taxes, returns taken from
 * movimientos_inventario, and cost. Call Resolver before Armar. The query expects @Desde and
 * @Hasta, plus @IdAlmacen when a warehouse is chosen, and every filter must be empty or begin with
 * AND.
 */
using IxriZo.Core.Inventario;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// SQL de la utilidad por artículo del periodo (@Desde, @Hasta): lo vendido, sus impuestos, lo
/// devuelto, el costo y los márgenes. Con almacén elegido (@IdAlmacen) solo cuentan las ventas que
/// salieron de ese almacén y el costo de hoy es el de su existencia.
/// </summary>
internal static class UtilidadVentasSql
{
    /// <summary>Qué columnas hay en esta base para costear y desglosar impuestos.</summary>
    internal sealed class Resuelto
    {
        /// <summary>
        /// Set by Resolver; the null! initial value is never read before that.
        /// </summary>
        public EstadisticasSchemaHelper.SchemaMap Esquema { get; init; } = null!;
        /// <summary>Costo congelado en el detalle según el método; null si no hay.</summary>
        public string? DetalleCostoCol { get; init; }
        /// <summary>Costo del catálogo de artículos; null si no hay.</summary>
        public string? ArticulosCostoCol { get; init; }
        public bool TieneIva { get; init; }
        public bool TieneIeps { get; init; }
        public bool HayImpuestos => TieneIva || TieneIeps;
        public bool PorAlmacen { get; init; }
        public bool TieneMovInv { get; init; }
        public bool CostoDeExistencia { get; init; }
        public bool PuedeUsarVista => TopArticulosEstadisticaSql.PuedeUsarVista(Esquema);
        /// <summary>
        /// When this is false, Costo returns the literal 0, so the utility equals the net sale.
        /// </summary>
        public bool HayCosto => DetalleCostoCol != null || ArticulosCostoCol != null || CostoDeExistencia;
    }

    public static Resuelto Resolver(SqlConnection cn, EstadisticasSchemaHelper.SchemaMap s, MetodoCosteo metodo, bool porAlmacen)
    {
        // Checks whether a column exists in the sale-detail table of this schema.
        bool Det(string c) => EstadisticasSchemaHelper.ColumnExists(cn, s.DetalleTable, c);
        bool movInv = EstadisticasSchemaHelper.TableExists(cn, "movimientos_inventario");
        // The catalog cost is the first of Costo and CostoPromedio that exists. The stock cost
        // needs a chosen warehouse and both Existencias columns.
        return new Resuelto
        {
            Esquema = s,
            DetalleCostoCol = CostoVentaSql.ColumnaCongelada(Det, metodo),
            ArticulosCostoCol = new[] { "Costo", "CostoPromedio" }
                .FirstOrDefault(c => EstadisticasSchemaHelper.ColumnExists(cn, s.ArticulosTable, c)),
            TieneIva = Det("IVA"),
            TieneIeps = Det("IEPS"),
            PorAlmacen = porAlmacen,
            TieneMovInv = movInv && EstadisticasSchemaHelper.ColumnExists(cn, "movimientos_inventario", "id_almacen"),
            CostoDeExistencia = porAlmacen && EstadisticasSchemaHelper.ColumnExists(cn, "Existencias", "IdAlmacen")
                && EstadisticasSchemaHelper.ColumnExists(cn, "Existencias", "CostoPromedio")
        };
    }

    public static string Armar(Resuelto r, UtilidadVentasFiltros f, bool conVistaPiezas)
    {
        var s = r.Esquema;
        // The sale filters are concatenated as they are, which works because each one is empty or
        // starts with AND.
        string filtros = f.Tienda + f.Caja + f.Cajero + f.Vendedor;
        // Solo las ventas que salieron del almacén elegido.
        string almacen = r.PorAlmacen && r.TieneMovInv
            ? $" AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi WHERE mi.id_documento = v.[{s.VentasIdCol}] AND mi.origen_documento LIKE '%Venta%' AND mi.id_almacen = @IdAlmacen)"
            : "";

        // COALESCE tries the frozen line cost, then the warehouse average, then the catalog cost,
        // and NULLIF lets a zero fall through. For example, line cost 0, stock 12.5 and catalog 10
        // give 12.5. With no source at all the result is the literal 0.
        string Costo(string d, string art)
        {
            var c = new List<string>();
            if (r.DetalleCostoCol != null) c.Add($"NULLIF({d}.[{r.DetalleCostoCol}],0)");
            if (r.CostoDeExistencia) c.Add($"(SELECT TOP 1 NULLIF(e.CostoPromedio,0) FROM dbo.Existencias e WHERE e.IdArticulo = {art}.[{s.ArticulosIdCol}] AND e.IdAlmacen = @IdAlmacen)");
            if (r.ArticulosCostoCol != null) c.Add($"NULLIF({art}.[{r.ArticulosCostoCol}],0)");
            return c.Count > 0 ? "COALESCE(" + string.Join(", ", c) + ", 0)" : "0";
        }
        // IVA and IEPS are each read with ISNULL and added when both exist; when neither column
        // exists the result is 0.
        string Imp(string d) => r.TieneIva && r.TieneIeps ? $"(ISNULL({d}.IVA,0) + ISNULL({d}.IEPS,0))"
            : r.TieneIva ? $"ISNULL({d}.IVA,0)" : r.TieneIeps ? $"ISNULL({d}.IEPS,0)" : "0";

        // The pieces view is used only when it is requested and the schema supports it. R then
        // restricts each amount to the line row under alias pv, and the article comes from pv.
        bool vista = conVistaPiezas && r.PuedeUsarVista;
        string R(string x) => vista ? PiezasVendidasSql.DelRenglon(x, "pv") : x;
        string unir = vista ? PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv") : "";
        string idArt = vista ? "pv.IdArticulo" : $"dv.[{s.DetalleArticuloIdCol}]";

        string precio = $"SUM({R($"ISNULL(dv.[{s.DetalleTotalCol}],0)")})";
        string impuestos = $"SUM({R(Imp("dv"))})";
        string cantidad = $"SUM({R($"ISNULL(dv.[{s.DetalleCantidadCol}],0)")})";
        // The unit cost times the line quantity, summed per article.
        string costo = $"SUM({R($"({Costo("dv", "a")}) * ISNULL(dv.[{s.DetalleCantidadCol}],0)")})";

        // Devoluciones del artículo en el periodo, repartidas entre los renglones de su venta.
        string devMonto = "0", devCosto = "0";
        // Returns are computed only when movimientos_inventario has id_almacen; otherwise the
        // returned amount and returned cost stay 0.
        if (r.TieneMovInv)
        {
            string factor = DevolucionRenglonSql.Factor("md", "tkd");
            string cantDev = DevolucionRenglonSql.Cantidad("dvd", "md", "tkd", s.DetalleCantidadCol);
            // A correlated subquery for each article a. It sums type 'D' Devolucion movements in
            // the half-open date range and joins alias v to the original sale, so the sale filters
            // apply to the sale being returned. It returns 0 when there are none.
            string Dev(string agregado) => $@"ISNULL((
        SELECT {agregado}
          FROM dbo.movimientos_inventario md
          JOIN [{s.VentasTable}] v ON v.[{s.VentasIdCol}] = md.id_documento
          JOIN [{s.DetalleTable}] dvd ON dvd.[{s.DetalleVentaIdCol}] = md.id_documento AND dvd.[{s.DetalleArticuloIdCol}] = md.id_articulo
          LEFT JOIN [{s.ArticulosTable}] ax ON ax.[{s.ArticulosIdCol}] = md.id_articulo
          {DevolucionRenglonSql.Apply("md", "tkd", "[" + s.DetalleTable + "]", s.DetalleVentaIdCol, s.DetalleArticuloIdCol, s.DetalleCantidadCol)}
         WHERE md.tipo_movimiento = 'D' AND ISNULL(md.origen_documento,'') = 'Devolucion'
           AND md.fecha >= @Desde AND md.fecha < DATEADD(DAY, 1, @Hasta)
           AND {s.VentasNoCancelCondition}{filtros}{(r.PorAlmacen ? " AND md.id_almacen = @IdAlmacen" : "")}
           AND md.id_articulo = a.[{s.ArticulosIdCol}]), 0)";
            // The returned amount is the line total without taxes times the return factor; the
            // returned cost is the unit cost times the returned quantity.
            devMonto = Dev($"SUM((ISNULL(dvd.[{s.DetalleTotalCol}],0) - {Imp("dvd")}) * ({factor}))");
            devCosto = Dev($"SUM(({Costo("dvd", "ax")}) * {cantDev})");
        }

        // Example: price 116, taxes 16, returned 10, cost 60, returned cost 6 give a sale without
        // tax of 100, a net sale of 90, a net cost of 54 and a profit of 36, so MargenPct is 40.00
        // and UtilidadCostoPct is 66.67.
        string ventaSin = $"({precio} - {impuestos})";
        string ventaNeta = $"({ventaSin} - {devMonto})";
        string costoNeto = $"({costo} - {devCosto})";
        string utilidad = $"({ventaNeta} - {costoNeto})";
        string piezas = vista ? "\n       " + PiezasVendidasSql.ColumnasNuevas("pv") + "," : "";

        // DATEADD makes @Hasta inclusive for the whole day. NULLIF turns a zero divisor into a
        // NULL percentage. The GROUP BY includes the article id because the return subqueries are
        // correlated on it.
        return $@"
SELECT {s.ArticulosClaveExpr}     AS Clave,
       a.[{s.ArticulosNombreCol}] AS Nombre,
       {cantidad}                 AS CantidadVendida,{piezas}
       {precio}                   AS Precio,
       {impuestos}                AS Impuestos,
       {ventaSin}                 AS VentaSinImpuestos,
       {devMonto}                 AS Devuelto,
       {ventaNeta}                AS VentaNeta,
       {costoNeto}                AS Costo,
       {utilidad}                 AS Utilidad,
       CAST({utilidad} * 100.0 / NULLIF({ventaNeta}, 0) AS decimal(18,2)) AS MargenPct,
       CAST({utilidad} * 100.0 / NULLIF({costoNeto}, 0) AS decimal(18,2)) AS UtilidadCostoPct
  FROM [{s.VentasTable}] v
  JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
  {unir}
  JOIN [{s.ArticulosTable}] a ON a.[{s.ArticulosIdCol}] = {idArt}
 WHERE v.[{s.VentasFechaCol}] >= @Desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @Hasta)
   AND {s.VentasNoCancelCondition}{filtros}{almacen}
   {f.Articulo}
 GROUP BY {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}], a.[{s.ArticulosIdCol}]
 ORDER BY Utilidad DESC";
    }
}
