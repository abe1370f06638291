/*
 * Builds the SQL for the ABC report, one row per article. Resolver probes the schema once and
 * stores the answers in an AbcEsquema. Armar then uses only that object and the AbcOpciones to
 * build a chain of CTEs. The optional cost and stock CTEs come first, then Base, which aggregates
 * sales per article. GranTotal sums the positive values, Ranked assigns percentages and row
 * numbers twice (by the chosen criterion and by average-cost profit), and Acumulado adds running
 * totals from which each class is taken. The caller must bind @Desde and @Hasta, plus @IdAlmacen
 * and @IdTienda-style parameters whenever the filters use them.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// La consulta del ABC: devuelve una FILA POR ARTÍCULO con su clase por venta (o por el criterio
/// elegido) y su clase por utilidad, además de costos, márgenes, tickets, última venta,
/// existencia y cobertura.
/// </summary>
internal static class ReporteAbcSql
{
    /// <summary>
    /// Lo que las opciones necesitan saber del esquema. Se resuelve UNA vez por consulta y el
    /// método <see cref="Armar"/> no vuelve a consultar el esquema.
    /// </summary>
    internal static AbcEsquema Resolver( SqlConnection cnn, EstadisticasSchemaHelper.SchemaMap s )
    {
        // Each flag is a separate ColumnExists call. HayExistencias repeats the TieneExistenciaCol
        // check. CostoColArt tries "Costo", then "costo", and is null when neither exists.
        // FechaCol falls back to v.[Fecha]. TieneJoinUniU is true only when UnidadNombre is
        // missing but IdUnidad and Unidades.Nombre exist, so the inline name column wins over the
        // join.
        return new AbcEsquema
        {
            Schema = s,
            TieneCostoUlt = EstadisticasSchemaHelper.ColumnExists( cnn, "Existencias", "CostoUltimo" ),
            TieneCostoPro = EstadisticasSchemaHelper.ColumnExists( cnn, "Existencias", "CostoPromedio" ),
            TieneIdAlmExist = EstadisticasSchemaHelper.ColumnExists( cnn, "Existencias", "IdAlmacen" ),
            TieneExistenciaCol = EstadisticasSchemaHelper.ColumnExists( cnn, "Existencias", "Existencia" ),
            CostoColArt = EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "Costo" )
                             ? "Costo"
                             : EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "costo" ) ? "costo" : null,
            HayPeps = CostoPepsSql.Disponible( cnn ),
            HayExistencias = EstadisticasSchemaHelper.ColumnExists( cnn, "Existencias", "Existencia" ),

            FechaCol = EstadisticasSchemaHelper.ColumnExists( cnn, s.VentasTable, s.VentasFechaCol )
                          ? $"v.[{s.VentasFechaCol}]" : "v.[Fecha]",

            // Unidad auxiliar: Cantidad ÷ FactorConversion sólo si el artículo maneja unidad auxiliar.
            TieneFactorU = EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "FactorConversion" ),
            TieneUniAuxU = EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "UnidadAuxiliar" ),
            TieneManejaU = EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "ManejaUnidadAuxiliar" ),
            TieneUniNombreU = EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "UnidadNombre" ),
            TieneJoinUniU = !EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "UnidadNombre" )
                          && EstadisticasSchemaHelper.ColumnExists( cnn, s.ArticulosTable, "IdUnidad" )
                          && EstadisticasSchemaHelper.ColumnExists( cnn, "Unidades", "Nombre" ),

            // La vista se usa sólo cuando el detalle la admite.
            PuedeUsarVista = PiezasVendidasSql.DetalleAdmiteVista( s.DetalleTable,
                s.DetalleVentaIdCol, s.DetalleArticuloIdCol, s.DetalleCantidadCol )
        };
    }

    // ── El SQL ────────────────────────────────────────────────────────────────

    internal static string Armar( AbcEsquema e, AbcOpciones o, bool conVistaPiezas )
    {
        // The caller's flag is passed through PiezasVendidasSql.Habilitada, and the view is still
        // used only if the resolved schema allows it (conVista below).
        conVistaPiezas = PiezasVendidasSql.Habilitada( conVistaPiezas );

        var s = e.Schema;
        // Si el renglón admite vista, Cantidad se CAMBIA por piezas reales y los combos aparecen
        // resueltos por componente.
        bool conVista = conVistaPiezas && e.PuedeUsarVista;
        // Every per-line quantity or amount goes through R, so with the view the sums run over the
        // view's piece rows; without it the raw column text is left unchanged.
        string R( string expr ) => conVista ? PiezasVendidasSql.DelRenglon( expr, "pv" ) : expr;
        // Con la vista, los márgenes sólo cuentan donde hubo venta suelta.
        string SinVentaSuelta( string expr ) => conVista
            ? $"CASE WHEN {PiezasVendidasSql.TieneVentaSuelta( "pv" )} THEN {expr} ELSE NULL END"
            : expr;

        // Criterio is matched below by prefix and substring, not by exact value. Both thresholds
        // go straight to ExpresionClaseSql for both rankings.
        string criterio = o.Criterio;
        decimal umbralA = o.UmbralA;
        decimal umbralB = o.UmbralB;

        // With the view, its join is appended right after the dv alias, and the article id comes
        // from the view row (addUniI). Combo components therefore join their own article instead
        // of the combo's.
        string addUniJ = conVista
            ? " " + PiezasVendidasSql.Unir( true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv" )
            : "";
        string addUniI = conVista ? "pv.IdArticulo" : $"dv.[{s.DetalleArticuloIdCol}]";
        // unidadesSum and msum are embedded as text in most derived columns, so SQL Server
        // evaluates the same aggregate many times. Changing them changes Unidades, TotalVentas,
        // every utility, every margin and the criterion together.
        string unidadesSum = $"SUM({R( $"dv.[{s.DetalleCantidadCol}]" )})";
        string msum = $"SUM({R( $"dv.[{s.DetalleTotalCol}]" )})";

        // El acumulado y los umbrales de clase están escritos UNA vez en ConteoCiclicoPlan.
        string claseExprRankingVentas =
            ConteoCiclicoPlan.ExpresionClaseSql( "(PctAcumulado - CASE WHEN PctIndividual > 0 THEN PctIndividual ELSE 0 END)", umbralA, umbralB );
        // The expression passed is the cumulative share before this row: the running total minus
        // the row's own positive share. With shares 50, 30 and 20, the starting points are 0, 50
        // and 80, so the top article is measured from 0 even if it alone exceeds the A threshold.
        string claseExprRankingUtilidad =
            ConteoCiclicoPlan.ExpresionClaseSql( "(PctAcumUtilidad - CASE WHEN PctUtilidadInd > 0 THEN PctUtilidadInd ELSE 0 END)", umbralA, umbralB );

        // ── Selección del criterio ────────────────────────────────────────────
        string criterioExpr;
        bool addUniVendidas = false;

        // Existencia y costos por almacén
        bool hasExistencia = e.TieneExistenciaCol;
        // Without an Existencia column, each warehouse row weighs 1, so the weighted cost becomes
        // a plain average: costs 10 and 20 give 15.
        string existenciaCol = hasExistencia ? "ISNULL(e.Existencia,0)" : "1";
        // The catalog cost column is bracketed by its detected name. With no cost column, every
        // cost fallback becomes 0.
        string costoArticuloCol = e.CostoColArt != null ? $"ISNULL(a.[{e.CostoColArt}],0)" : "0";
        // The per-warehouse cost CTE needs both CostoUltimo and CostoPromedio. With only one of
        // them, the catalog cost is used for both.
        bool hasCostoAlmacen = e.TieneCostoUlt && e.TieneCostoPro;
        // The warehouse filter is added only when Existencias has IdAlmacen and the option asks
        // for it. Its being non-empty also turns on the PEPS warehouse filter.
        string filtroAlmExist = e.TieneIdAlmExist && o.ConAlmacen
            ? "AND e.IdAlmacen = @IdAlmacen" : "";

        // Costs are weighted by stock. CostoUltimo 10 with stock 3 and 20 with stock 1 gives
        // (30+20)/4 = 12.5. When total stock is zero or negative, MAX is used instead. Negative
        // stock does enter this sum. The trailing comma lets the next CTE or Base follow.
        string costoAlmacenCte = hasCostoAlmacen
            ? $@"
CostosAlmacen AS (
    -- Promedio ponderado de costo por artículo (o por almacén si se seleccionó uno)
    SELECT
        e.IdArticulo,
        CASE WHEN SUM({existenciaCol}) > 0
             THEN SUM(e.CostoUltimo  * {existenciaCol}) / NULLIF(SUM({existenciaCol}),0)
             ELSE MAX(e.CostoUltimo)
        END AS CostoUltimoPond,
        CASE WHEN SUM({existenciaCol}) > 0
             THEN SUM(e.CostoPromedio * {existenciaCol}) / NULLIF(SUM({existenciaCol}),0)
             ELSE MAX(e.CostoPromedio)
        END AS CostoPromedioPond
    FROM dbo.Existencias e
    WHERE 1=1 {filtroAlmExist}
    GROUP BY e.IdArticulo
),"
            : "";

        // The LEFT JOIN keeps articles with no Existencias rows; the ISNULL below then falls back
        // to the catalog cost.
        string joinCostoAlm = hasCostoAlmacen
            ? $"LEFT JOIN CostosAlmacen ca ON ca.IdArticulo = a.[{s.ArticulosIdCol}]"
            : "";

        string costoUltimoArtExpr = hasCostoAlmacen
            ? $"ISNULL(ca.CostoUltimoPond,  {costoArticuloCol})"
            : costoArticuloCol;
        string costoPromedioArtExpr = hasCostoAlmacen
            ? $"ISNULL(ca.CostoPromedioPond,{costoArticuloCol})"
            : costoArticuloCol;

        // PEPS se calcula contra el historial; si no está disponible se usa el costo promedio.
        bool hayPeps = e.HayPeps;
        // Con almacén seleccionado, el PEPS se limita a ese almacén.
        string filtroAlmPeps = hasCostoAlmacen && !string.IsNullOrEmpty( filtroAlmExist )
            ? "AND cc.IdAlmacen = @IdAlmacen" : "";
        // PEPS is filtered by warehouse only when the per-warehouse cost CTE is active and a
        // warehouse filter exists. Its trailing comma chains it like the other CTEs.
        string costoPepsCte = hayPeps ? "\n" + CostoPepsSql.CtePorArticulo( "CostosPeps", filtroAlmPeps ) + "," : "";
        bool hayExistencias = e.HayExistencias;
        // Only positive stock is added, so a negative balance in one warehouse does not lower the
        // article's total. The cost weighting above does include negatives.
        string existArtCte = hayExistencias ? $@"
ExistArt AS (
    SELECT e.IdArticulo, SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END) AS Existencia
    FROM dbo.Existencias e
    WHERE 1=1 {filtroAlmExist}
    GROUP BY e.IdArticulo
)," : "";
        string joinExist = hayExistencias
            ? $"LEFT JOIN ExistArt exa ON exa.IdArticulo = a.[{s.ArticulosIdCol}]" : "";
        string existenciaArtExpr = hayExistencias ? "ISNULL(exa.Existencia,0)" : "0";
        string joinPeps = hayPeps ? $"LEFT JOIN CostosPeps cpe ON cpe.IdArticulo = a.[{s.ArticulosIdCol}]" : "";
        // Articles missing from CostosPeps, or any query without PEPS, use the average-cost
        // expression, not the last cost.
        string costoPepsArtExpr = hayPeps ? $"ISNULL(cpe.CostoPeps, {costoPromedioArtExpr})" : costoPromedioArtExpr;

        // Margen porcentual = Utilidad / Ventas × 100
        string margenPctUltimo =
            $@"CASE WHEN {msum} > 0
                 THEN ({msum} - {unidadesSum} * MAX({costoUltimoArtExpr})) * 100.0
                      / NULLIF({msum}, 0)
                 ELSE 0 END";
        // Sales 1000, 40 units and cost 20 give (1000 - 800) × 100 / 1000 = 20. Sales of zero or
        // less give 0 instead of dividing.
        string margenPctPeps =
            $@"CASE WHEN {msum} > 0
                 THEN ({msum} - {unidadesSum} * MAX({costoPepsArtExpr})) * 100.0
                      / NULLIF({msum}, 0)
                 ELSE 0 END";
        string margenPctPromedio =
            $@"CASE WHEN {msum} > 0
                 THEN ({msum} - {unidadesSum} * MAX({costoPromedioArtExpr})) * 100.0
                      / NULLIF({msum}, 0)
                 ELSE 0 END";

        // ── Rankeo "Individual" (nivel 1): SOLO el artículo ───────────────────
        // Los encabezados de categoría/familia del PDF/Excel son presentación y salen de agrupar
        // estos mismos resultados en C#.
        if ( criterio.StartsWith( "Uni" ) )
        {
            // CON la vista, "qué se vendió más" son las piezas vendidas. Sin ella se cuenta la
            // línea cruda.
            criterioExpr = conVista ? "SUM(pv.Piezas)" : unidadesSum;
            addUniVendidas = true;
        }
        else if ( criterio.StartsWith( "Margen" ) && criterio.Contains( "ltimo" ) )
        {
            // The margin checks must stay ahead of the plain "ltimo"/"romedio" checks, because
            // margin criterion names also contain those substrings and would otherwise rank by
            // utility in currency.
            criterioExpr = margenPctUltimo;
        }
        else if ( criterio.StartsWith( "Margen" ) && criterio.Contains( "romedio" ) )
        {
            criterioExpr = margenPctPromedio;
        }
        else if ( criterio.Contains( "ltimo" ) )
        {
            // Utility in currency: period sales minus units times the highest cost expression in
            // the group, which is one value per article.
            criterioExpr = $"{msum} - {unidadesSum} * MAX({costoUltimoArtExpr})";
        }
        else if ( criterio.Contains( "romedio" ) )
        {
            criterioExpr = $"{msum} - {unidadesSum} * MAX({costoPromedioArtExpr})";
        }
        else
        {
            // Any criterion text not matched above ranks by sales amount.
            criterioExpr = msum;
        }

        // ── WHERE adicional ───────────────────────────────────────────────────
        string ft = o.FiltroTienda;
        // The filters are pasted verbatim after the date condition, so each must be empty or start
        // with AND, and must use parameters the caller binds.
        string fc = o.FiltroCaja;
        string fu = o.FiltroVendedor;
        string fal = o.FiltroAlmVentas;
        // Filtros de catálogo de artículos.
        string fcat = o.FiltroCategoria;
        string ffam = o.FiltroFamilia;
        string fsf = o.FiltroSubfam;

        // The same date column drives the BETWEEN filter and UltimaVenta, so DiasSinVenta is
        // measured on it too.
        string fechaCol = e.FechaCol;

        // Fórmulas de Unidades Auxiliares (ManejaUnidadAuxiliar + UnidadAuxiliar + FactorConversion).
        // Ventas guarda Cantidad en unidades base; ÷ Factor cuando el artículo maneja auxiliar.
        bool hasManeja = e.TieneManejaU;
        bool hasFactor = e.TieneFactorU;
        bool hasUniAux = e.TieneUniAuxU;
        string manejaExpr = hasManeja ? "ISNULL(a.[ManejaUnidadAuxiliar],0)" : "0";
        string factorExpr = hasFactor ? "ISNULL(a.[FactorConversion],1)" : "1";
        // The fallbacks 0, 1 and '' make CantidadAuxiliar 0 when the columns are missing. With 120
        // base units and factor 12, the auxiliary quantity is 10. A factor of 0 becomes NULL
        // through NULLIF, then 0.
        string uniAuxExpr = hasUniAux ? "ISNULL(a.[UnidadAuxiliar],'')" : "''";
        // Auxiliar = Cantidad ÷ Factor (solo si maneja aux); si no, 0
        string cantAuxExpr =
            $"CASE WHEN MAX(CAST({manejaExpr} AS INT)) = 1 THEN ISNULL({unidadesSum} / NULLIF(MAX({factorExpr}),0),0) ELSE 0 END";
        // The auxiliary unit name is shown only for articles flagged as managing one; the others
        // contribute '' to the MAX.
        string uniAuxMaxExpr = $"MAX(CASE WHEN {manejaExpr} = 1 THEN {uniAuxExpr} ELSE '' END)";
        // UnidadNombre on the article is preferred, then the Unidades join, else an empty name.
        string uniNombreSel = e.TieneUniNombreU ? "MAX(ISNULL(a.[UnidadNombre],''))"
            : e.TieneJoinUniU ? "MAX(ISNULL(un.[Nombre],''))" : "''";
        string uniJoin = e.TieneJoinUniU
            ? $"\n    LEFT JOIN [{"dbo"}].[Unidades] un ON un.[IdUnidad] = a.[IdUnidad]" : "";

        string allCtes = (hasCostoAlmacen ? costoAlmacenCte : string.Empty) + costoPepsCte + existArtCte;
        // Every optional CTE ends with a comma. When none exist, a bare "WITH" still leaves "WITH
        // Base AS (...)" valid.
        string ctesSql = allCtes.Length > 0 ? $"WITH {allCtes}" : "WITH";

        // Columnas extra para el registro (sólo relevantes con la vista).
        string unidadesPiezas = conVista
            ? $@"
        {PiezasVendidasSql.ColumnasNuevas( "pv" )},"
            : "";
        // Con la vista, los tickets sólo cuentan los renglones que no vienen dentro de un combo.
        string tickets = conVista
            ? "COUNT(DISTINCT CASE WHEN pv.EnCombo = 0 THEN dv.[" + s.DetalleVentaIdCol + "] END)"
            : "COUNT(DISTINCT dv.[" + s.DetalleVentaIdCol + "])";
        string ultimaVenta = $"MAX({fechaCol})";
        // With the view and the units criterion, the article must have sold pieces. Otherwise the
        // (possibly view-adjusted) unit sum must be positive, so articles netting zero or negative
        // units are dropped.
        string haberVenta = conVista && criterioExpr == "SUM(pv.Piezas)"
            ? "SUM(pv.Piezas) > 0" : unidadesSum + " > 0";

        // Coverage divides stock by the daily rate over the inclusive date range. 30 units over 30
        // days is 1 per day, so a stock of 45 gives 45 days. Zero units give NULL.
        string baseBase = conVista ? "TotalPiezas" : "Unidades";

        // PiezasEnCombos and TotalPiezas come from the view's extra columns and are selected only
        // when the view is used.
        string piezasCombos = conVista ? @"
    CAST(PiezasEnCombos        AS DECIMAL(18,2)) AS PiezasEnCombos,
    CAST(TotalPiezas           AS DECIMAL(18,2)) AS TotalPiezas," : "";
        // GranTotal sums only positive values, so negative-profit articles get negative
        // percentages without shrinking the total, and the running sums skip them. ROW_NUMBER
        // breaks ties arbitrarily. ClaseUtilidad always ranks by average-cost utility, whatever
        // the criterion. CAST to DATE makes @Hasta include its whole day.
        return $@"
{ctesSql}
Base AS (
    SELECT
        a.[{s.ArticulosIdCol}]          AS IdArticulo,
        {s.ArticulosClaveExpr}          AS SKU,
        a.[{s.ArticulosNombreCol}]      AS Nombre,
        ISNULL(c.[{s.CategoriasDescripcionCol}], 'Sin categoría')  AS Categoria,
        ISNULL(f.[{s.FamiliasDescripcionCol}],   'Sin familia')    AS Familia,
        ISNULL(sf.[{s.SubfamiliasDescripcionCol}],'Sin subfamilia') AS Subfamilia,
        {unidadesSum}   AS Unidades,{unidadesPiezas}
        {uniNombreSel}  AS Unidad,
        {cantAuxExpr} AS CantidadAuxiliar,
        {uniAuxMaxExpr}  AS UnidadAuxiliar,
        {msum}      AS TotalVentas,
        -- Costos por almacén (promedio ponderado si no hay filtro, específico si lo hay)
        MAX({costoUltimoArtExpr}) AS CostoUltimo,
        MAX({costoPromedioArtExpr}) AS CostoPromedio,
        MAX({costoPepsArtExpr}) AS CostoPeps,
        -- Utilidades en pesos y márgenes porcentuales por tipo de costo
        {msum} - {unidadesSum} * MAX({costoUltimoArtExpr}) AS UtilidadCostoUltimo,
        {msum} - {unidadesSum} * MAX({costoPromedioArtExpr}) AS UtilidadCostoPromedio,
        {msum} - {unidadesSum} * MAX({costoPepsArtExpr}) AS UtilidadCostoPeps,
        -- Margen % = Utilidad / Ventas × 100  (qué % de cada peso vendido es ganancia)
        {SinVentaSuelta( margenPctUltimo )} AS MargenPctCostoUltimo,
        {SinVentaSuelta( margenPctPromedio )} AS MargenPctCostoPromedio,
        {SinVentaSuelta( margenPctPeps )} AS MargenPctCostoPeps,
        -- ── Lo que convierte la clasificación en una decisión ──────────────
        -- TICKETS: en cuántas ventas distintas apareció. Un artículo que factura mucho en DOS
        -- tickets no es un éxito, es una concentración de riesgo — y en la lista se ve igual
        -- que uno que compran cien clientes.
        {tickets} AS Tickets,
        -- ÚLTIMA VENTA: un clase A que no se vende hace tres semanas ya no es clase A; lo es por
        -- lo que vendió al principio del periodo.
        {ultimaVenta} AS UltimaVenta,
        -- EXISTENCIA y su valor: el A sin inventario es venta perdida, el C con inventario es
        -- dinero parado. Es la columna que dice qué HACER con la clasificación.
        MAX({existenciaArtExpr}) AS Existencia,
        MAX({existenciaArtExpr}) * MAX({costoPromedioArtExpr}) AS ValorInventario,
        {criterioExpr} AS ValorCriterio
    FROM [{s.DetalleTable}] dv{addUniJ}
    INNER JOIN [{s.VentasTable}]    v  ON v.[{s.VentasIdCol}]             = dv.[{s.DetalleVentaIdCol}]
    INNER JOIN [{s.ArticulosTable}] a  ON a.[{s.ArticulosIdCol}]          = {addUniI}{uniJoin}
    LEFT  JOIN [{s.CategoriasTable}]  c  ON c.[{s.CategoriasIdCol}]   = a.[{s.ArticulosCategoriaIdCol}]
    LEFT  JOIN [{s.FamiliasTable}]    f  ON f.[{s.FamiliasIdCol}]     = a.[{s.ArticulosFamiliaIdCol}]
    LEFT  JOIN [{s.SubfamiliasTable}] sf ON sf.[{s.SubfamiliasIdCol}] = a.[{s.ArticulosSubfamiliaIdCol}]
    {joinCostoAlm}
    {joinPeps}
    {joinExist}
    WHERE {s.VentasNoCancelCondition}
      AND CAST({fechaCol} AS DATE) BETWEEN @Desde AND @Hasta
      {ft} {fc} {fu} {fal}
      {fcat} {ffam} {fsf}
    GROUP BY
        a.[{s.ArticulosIdCol}], {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}],
        c.[{s.CategoriasDescripcionCol}], f.[{s.FamiliasDescripcionCol}], sf.[{s.SubfamiliasDescripcionCol}]
    HAVING {haberVenta}
),
GranTotal AS (
    SELECT SUM(CASE WHEN ValorCriterio > 0 THEN ValorCriterio ELSE 0 END) AS GT,
           SUM(CASE WHEN UtilidadCostoPromedio > 0 THEN UtilidadCostoPromedio ELSE 0 END) AS GU
    FROM Base
),
Ranked AS (
    SELECT b.*, b.ValorCriterio * 100.0 / NULLIF(g.GT,0) AS PctIndividual,
           ROW_NUMBER() OVER (ORDER BY b.ValorCriterio DESC) AS Rango,
           -- Segundo ranking, por UTILIDAD. Es el que descubre al artículo que encabeza la venta y
           -- deja poco, y al que nadie mira y sostiene la ganancia: con una sola clasificación esos
           -- dos se ven iguales, y son decisiones opuestas.
           b.UtilidadCostoPromedio * 100.0 / NULLIF(g.GU,0) AS PctUtilidadInd,
           ROW_NUMBER() OVER (ORDER BY b.UtilidadCostoPromedio DESC) AS RangoUtilidad
    FROM Base b CROSS JOIN GranTotal g
),
Acumulado AS (
    SELECT *,
           SUM(CASE WHEN PctIndividual > 0 THEN PctIndividual ELSE 0 END)
               OVER (ORDER BY Rango ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) AS PctAcumulado,
           SUM(CASE WHEN PctUtilidadInd > 0 THEN PctUtilidadInd ELSE 0 END)
               OVER (ORDER BY RangoUtilidad ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) AS PctAcumUtilidad
    FROM Ranked
)
SELECT
    Rango,
    IdArticulo,
    SKU,
    Nombre,
    Categoria,
    Familia,
    Subfamilia,
    CAST(Unidades              AS DECIMAL(18,2)) AS Unidades,{piezasCombos}
    Unidad,
    CAST(CantidadAuxiliar      AS DECIMAL(18,2)) AS CantidadAuxiliar,
    UnidadAuxiliar,
    CAST(TotalVentas           AS DECIMAL(18,2)) AS TotalVentas,
    CAST(CostoUltimo           AS DECIMAL(18,4)) AS CostoUltimo,
    CAST(CostoPromedio         AS DECIMAL(18,4)) AS CostoPromedio,
    CAST(CostoPeps             AS DECIMAL(18,4)) AS CostoPeps,
    CAST(UtilidadCostoUltimo   AS DECIMAL(18,2)) AS UtilidadCostoUltimo,
    CAST(UtilidadCostoPromedio AS DECIMAL(18,2)) AS UtilidadCostoPromedio,
    CAST(UtilidadCostoPeps     AS DECIMAL(18,2)) AS UtilidadCostoPeps,
    CAST(MargenPctCostoUltimo   AS DECIMAL(10,2)) AS MargenPctCostoUltimo,
    CAST(MargenPctCostoPromedio AS DECIMAL(10,2)) AS MargenPctCostoPromedio,
    CAST(MargenPctCostoPeps     AS DECIMAL(10,2)) AS MargenPctCostoPeps,
    Tickets,
    UltimaVenta,
    DATEDIFF(DAY, UltimaVenta, CAST({IxriZo.Configuracion.HorarioSistema.SqlAhora()} AS DATE)) AS DiasSinVenta,
    CAST(Existencia            AS DECIMAL(18,2)) AS Existencia,
    CAST(ValorInventario       AS DECIMAL(18,2)) AS ValorInventario,
    -- COBERTURA: a este ritmo de venta, cuántos días dura lo que hay en el almacén. Es la lectura
    -- que vuelve accionable al ABC — un clase A con 3 días de cobertura hay que pedirlo hoy, y un
    -- clase C con 400 días es dinero que no va a regresar solo.
    CAST(CASE WHEN {baseBase} > 0 AND {"NULLIF(DATEDIFF(DAY, @Desde, @Hasta) + 1, 0)"} > 0
              THEN Existencia / ({baseBase} / CAST({"NULLIF(DATEDIFF(DAY, @Desde, @Hasta) + 1, 0)"} AS DECIMAL(18,4)))
              ELSE NULL END AS DECIMAL(18,1)) AS DiasCobertura,
    CAST(ValorCriterio         AS DECIMAL(18,2)) AS ValorCriterio,
    CAST(PctIndividual         AS DECIMAL(10,4)) AS PctIndividual,
    CAST(PctAcumulado          AS DECIMAL(10,4)) AS PctAcumulado,
    {claseExprRankingVentas} AS ClaseABC,
    {claseExprRankingUtilidad} AS ClaseUtilidad,
    -- El cruce en una sola celda: 'A/C' es el artículo estrella que no deja dinero, 'C/A' el que
    -- nadie cuida y sostiene la utilidad. Leer dos columnas por separado no los hace saltar.
    CONCAT({claseExprRankingVentas}, '/', {claseExprRankingUtilidad}) AS [Venta/Utilidad]
FROM Acumulado
ORDER BY Rango";
    }
}
