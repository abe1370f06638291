/*
 * Builds pivoted sales statistics from SQL Server and shows them in a DevExpress grid.
 * VentasDiarias, TopArticulos and Agrupador each build a query from the schema map and the
 * separator parts. They run it through Ejecutar with date and catalog-filter parameters and pass
 * the flat result, one row per key and Serie, to Pivotar with a list of metrics. Pivotar returns a
 * table with one decimal column per Serie value and metric, plus a map from column name to format
 * string that AplicarFormatos applies to the grid view. Each query method returns null when
 * SeparadorPartes reports porComp as false.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core;
using IxriZo.Core.Reportes;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// Convierte datasets planos (Serie, Eje, métricas) en datasets paralelos por serie:
/// una columna por métrica × valor diferente de Serie. Cada serie conserva su formato por métrica.
/// </summary>
internal static class EstadisticasPivote
{
    /// <summary>
    /// Suma takes a single column; Promedio divides the sum of a numerator column by the sum of a
    /// denominator column.
    /// </summary>
    internal enum Agg { Suma, Promedio }

    /// <summary>
    /// One output measure; its Caption plus the series value becomes the pivot column name.
    /// </summary>
    internal sealed class Metrica
    {
        public string Caption = "";
        /// <summary>
        /// A .NET numeric format string that Pivotar copies into formatos and AplicarFormatos puts
        /// into the column's DisplayFormat.
        /// </summary>
        public string Formato = "n0";
        public Agg    Tipo;
        public string Campo = "";     // para Suma
        public string CampoNum = "";  // para Promedio
        public string CampoDen = "";  // para Promedio
        /// <summary>
        /// When set, the total row holds DBNull for this metric instead of a computed total.
        /// </summary>
        public bool   SinTotal;       // omite el total de esta métrica
    }

    /// <summary>
    /// The source must have a Serie column, every campo in claves and every field the metrics name.
    /// Output rows are keyed by the claves values, and each key appears once.
    /// </summary>
    public static (DataTable tabla, Dictionary<string, string> formatos) Pivotar(
        DataTable origen, (string campo, string caption)[] claves,
        Metrica[] metricas, bool agregarTotales, string etiquetaTotal = "TOTAL")
    {
        var formatos = new Dictionary<string, string>();
        var tabla    = new DataTable();
        foreach (var (campo, caption) in claves)
            tabla.Columns.Add(campo, typeof(string)).Caption = caption;
        // Marks the appended total row; AplicarFormatos hides this column and its RowStyle handler
        // reads it to highlight that row.
        tabla.Columns.Add("_EsTotal", typeof(bool));

        var series = new List<string>();
        foreach (DataRow r in origen.Rows)
        {
            // A null or DBNull Serie becomes an empty string, so such rows form their own series.
            var s = r["Serie"]?.ToString() ?? "";
            if (!series.Contains(s)) series.Add(s);
        }
        // Columns are created in this order, grouped by series and then by metric order. Contains
        // is case-sensitive, so "a" and "A" stay separate series.
        series.Sort(StringComparer.CurrentCultureIgnoreCase);

        var colIdx = new Dictionary<(string serie, int met), string>();
        foreach (var serie in series)
        {
            for (int k = 0; k < metricas.Length; k++)
            {
                // For example, caption "Total de ventas" and series "Norte" give "Total de ventas
                // (Norte)". If that name already exists, for instance when two metrics share a
                // caption, " 2", " 3" and so on are appended.
                var baseName = metricas[k].Caption + " (" + serie + ")";
                var name = baseName;
                int dup = 1;
                while (tabla.Columns.Contains(name)) name = $"{baseName} {++dup}";
                tabla.Columns.Add(name, typeof(decimal));
                // Keeps the final, possibly suffixed name so later steps look columns up instead
                // of rebuilding names.
                colIdx[(serie, k)] = name;
                formatos[name] = metricas[k].Formato;
            }
        }

        var rowByKey = new Dictionary<string, DataRow>();
        string KeyOf(DataRow r) => string.Join("\u0001", claves.Select(c => r[c.campo]?.ToString() ?? ""));

        foreach (DataRow r in origen.Rows)
        {
            var key = KeyOf(r);
            if (!rowByKey.TryGetValue(key, out var rec))
            {
                // The first source row with a new key creates the output row, so row order follows
                // the source order, meaning the SQL ORDER BY.
                rec = tabla.NewRow();
                foreach (var (campo, _) in claves) rec[campo] = r[campo]?.ToString() ?? string.Empty;
                rec["_EsTotal"] = false;
                // Every metric cell starts at 0, so a series with no data for this key shows 0
                // rather than an empty cell.
                foreach (var k in colIdx.Values) rec[k] = 0m;
                tabla.Rows.Add(rec); rowByKey[key] = rec;
            }
            var serie = r["Serie"]?.ToString() ?? "";
            for (int k = 0; k < metricas.Length; k++)
            {
                if (!colIdx.TryGetValue((serie, k), out var col)) continue;
                // The cell is assigned, not added to; if two source rows share key and series, the
                // later one's value stays.
                rec[col] = ValorCelda(metricas[k], r);
            }
        }

        // No total row is added when there are no data rows.
        if (agregarTotales && tabla.Rows.Count > 0)
        {
            var tot = tabla.NewRow();
            // The label goes into the first key column only; other key columns stay null.
            if (claves.Length > 0) tot[claves[0].campo] = etiquetaTotal;
            tot["_EsTotal"] = true;
            foreach (var serie in series)
                for (int k = 0; k < metricas.Length; k++)
                    if (colIdx.TryGetValue((serie, k), out var col))
                        tot[col] = metricas[k].SinTotal ? DBNull.Value : TotalSerie(metricas[k], origen, serie);
            tabla.Rows.Add(tot);
        }

        return (tabla, formatos);
    }

    /// <summary>
    /// Gets one source row's value for a metric; for Promedio, 100 over 3 gives 33.33.
    /// </summary>
    private static decimal ValorCelda(Metrica m, DataRow r) => m.Tipo switch
    {
        Agg.Suma     => Dec(r[m.Campo]),
        Agg.Promedio => Div(Dec(r[m.CampoNum]), Dec(r[m.CampoDen])),
        _ => 0m,
    };

    /// <summary>
    /// Scans every source row on each call, so total cost grows with rows × series × metrics.
    /// </summary>
    private static decimal TotalSerie(Metrica m, DataTable origen, string serie)
    {
        decimal num = 0, den = 0;
        foreach (DataRow r in origen.Rows)
        {
            if ((r["Serie"]?.ToString() ?? "") != serie) continue;
            if (m.Tipo == Agg.Suma) num += Dec(r[m.Campo]);
            else { num += Dec(r[m.CampoNum]); den += Dec(r[m.CampoDen]); }
        }
        return m.Tipo == Agg.Suma ? num : Div(num, den);
    }

    /// <summary>
    /// Null and DBNull count as 0; other values go through Convert.ToDecimal, which throws on
    /// non-numeric text.
    /// </summary>
    private static decimal Dec(object? v) => (v == null || v == DBNull.Value) ? 0m : Convert.ToDecimal(v);
    /// <summary>
    /// A zero denominator yields 0. Math.Round defaults to rounding half to even, so 2.345 becomes
    /// 2.34.
    /// </summary>
    private static decimal Div(decimal n, decimal d) => d == 0 ? 0m : Math.Round(n / d, 2);

    /// <summary>Aplica formatos de columna, oculta _EsTotal y resalta fila Totales.</summary>
    public static void AplicarFormatos(GridView gv, Dictionary<string, string> formatos)
    {
        // Columns are rebuilt from the current data source so that pivot columns from a new table
        // appear and stale ones go away.
        gv.ClearGrouping();
        gv.Columns.Clear();
        gv.PopulateColumns();
        foreach (var (campo, fmt) in formatos)
        {
            // Only metric columns are in formatos; key columns keep their default display.
            var c = gv.Columns[campo]; if (c == null) continue;
            c.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
            c.DisplayFormat.FormatString = fmt;
        }
        var oc = gv.Columns["_EsTotal"]; if (oc != null) oc.Visible = false;

        // The Tag guard attaches the RowStyle handler only once per view, even across repeated
        // calls, and it replaces any other Tag value the view held.
        if (gv.Tag as string != "PIVOTE_TOTAL")
        {
            gv.Tag = "PIVOTE_TOTAL";
            gv.RowStyle += (s, e) =>
            {
                // Negative handles are not data rows, so they get no styling.
                if (e.RowHandle < 0) return;
                try
                {
                    var v0 = (GridView)s;
                    // Skips styling when the view currently shows data without the marker column.
                    if (v0.Columns["_EsTotal"] == null) return;
                    object? v = v0.GetRowCellValue(e.RowHandle, "_EsTotal");
                    bool esTot = v is bool && (bool)v;
                    if (esTot)
                    {
                        e.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
                        e.Appearance.BackColor      = System.Drawing.Color.FromArgb(232, 240, 250);
                        e.Appearance.Options.UseBackColor = true;
                    }
                }
                catch { }
            };
        }

        // Runs after formats are set so column widths fit the formatted text.
        gv.BestFitColumns();
    }

    /// <summary>
    /// Without per-series detail (porSer false), totals come from the sale header, and article
    /// filters only decide which sales count. With it, detail lines are joined and summed, and
    /// COUNT DISTINCT keeps a sale with many lines counted once.
    /// </summary>
    public static (DataTable dt, Dictionary<string, string> formatos)? VentasDiarias(
        SqlConnection cnn, EstadisticasSchemaHelper.SchemaMap s, string? sep,
        string ejeExpr, string ejeGroup, string ejeCaption,
        string dateWhere, Action<SqlCommand> addDateParams,
        int? idFam, int? idSub, int? idCat, int? idArt)
    {
        var (sepJoin, cmpJoin, sepCol, porComp, porSer) = EstadisticasSchemaHelper.SeparadorPartes(s, sep);
        if (!porComp) return null;

        string sql;
        if (!porSer)
        {
            // A sale passes if any of its lines matches the article filters, and its whole header
            // total is counted.
            var exists = ExistsFilter(s, idFam, idSub, idCat, idArt);
            sql = $@"
SELECT {ejeExpr} AS Eje, {sepJoin},
       COUNT(DISTINCT v.[{s.VentasIdCol}]) AS NumeroVentas,
       SUM(v.[{s.VentasTotalCol}])         AS TotalVentas
FROM [{s.VentasTable}] v
{cmpJoin}
WHERE {dateWhere}
  AND {s.VentasNoCancelCondition}
  {exists}
GROUP BY {ejeGroup}{sepCol}
ORDER BY {ejeGroup}";
        }
        else
        {
            // Here the filters drop non-matching lines, so only matching lines add to TotalVentas.
            var detWhere = DetailWhere(s, idFam, idSub, idCat, idArt);
            sql = $@"
SELECT {ejeExpr} AS Eje, {sepJoin},
       COUNT(DISTINCT v.[{s.VentasIdCol}]) AS NumeroVentas,
       SUM(dv.[{s.DetalleTotalCol}])       AS TotalVentas
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
INNER JOIN [{s.ArticulosTable}] a ON a.[{s.ArticulosIdCol}] = dv.[{s.DetalleArticuloIdCol}]
{cmpJoin}
WHERE {dateWhere}
  AND {s.VentasNoCancelCondition}
  {detWhere}
GROUP BY {ejeGroup}{sepCol}
ORDER BY {ejeGroup}";
        }

        var src    = Ejecutar(cnn, sql, addDateParams, s, idFam, idSub, idCat, idArt);
        // Ticket promedio is TotalVentas divided by NumeroVentas, per cell and for the total row.
        var metricas = new[]
        {
            new Metrica { Caption = "Número de ventas", Formato = "n0", Tipo = Agg.Suma, Campo = "NumeroVentas" },
            new Metrica { Caption = "Total de ventas",  Formato = "c2", Tipo = Agg.Suma, Campo = "TotalVentas" },
            new Metrica { Caption = "Ticket promedio",  Formato = "c2", Tipo = Agg.Promedio, CampoNum = "TotalVentas", CampoDen = "NumeroVentas" },
        };
        // The single key Eje gives one output row per axis value.
        return Pivotar(src, new[] { ("Eje", ejeCaption) }, metricas, agregarTotales: true);
    }

    public static (DataTable dt, Dictionary<string, string> formatos)? TopArticulos(
        SqlConnection cnn, EstadisticasSchemaHelper.SchemaMap s, string? sep,
        string dateWhere, Action<SqlCommand> addDateParams,
        int? idFam, int? idSub, int? idCat, int? idArt)
    {
        var (sepJoin, cmpJoin, sepCol, porComp, porSer) = EstadisticasSchemaHelper.SeparadorPartes(s, sep);
        if (!porComp) return null;

        var detWhere      = DetailWhere(s, idFam, idSub, idCat, idArt);
        // The view is used only when both the connection-level check and the schema check pass.
        bool usarVista    = PiezasVendidasSql.UsarVista(cnn, null) && TopArticulosEstadisticaSql.PuedeUsarVista(s);
        var sql           = TopArticulosEstadisticaSql.Pivote(s, sepJoin, cmpJoin, sepCol, dateWhere, detWhere, usarVista);

        return TablaTop(Ejecutar(cnn, sql, addDateParams, s, idFam, idSub, idCat, idArt));
    }

    /// <summary>Convierte rankings ya consultados (con columna Serie) a tabla pivote.</summary>
    internal static (DataTable, Dictionary<string, string>) TablaTop(DataTable origen)
    {
        // The selected rows go to Pivotar, while the optional-column check below looks at origen.
        var src = TopArticulosEstadisticaSql.SeleccionarTop(origen, 10);
        var metricas = new System.Collections.Generic.List<Metrica>
        {
            new() { Caption = "Cantidad vendida", Formato = "n2", Tipo = Agg.Suma, Campo = "CantidadVendida" },
        };
        // The piece metrics are added only when both columns exist; TotalPiezas gets no total.
        if (origen.Columns.Contains("PiezasEnCombos") && origen.Columns.Contains("TotalPiezas"))
        {
            metricas.Add(new()
            {
                Caption = Core.Reportes.PresentacionColumna.Titulo("PiezasEnCombos"),
                Formato = "n2", Tipo = Agg.Suma, Campo = "PiezasEnCombos"
            });
            metricas.Add(new()
            {
                Caption = Core.Reportes.PresentacionColumna.Titulo("TotalPiezas"),
                Formato = "n2", Tipo = Agg.Suma, Campo = "TotalPiezas", SinTotal = true
            });
        }
        metricas.Add(new() { Caption = "Total en dinero", Formato = "c2", Tipo = Agg.Suma, Campo = "MontoTotal" });
        metricas.Add(new() { Caption = "Número de ventas", Formato = "n0", Tipo = Agg.Suma, Campo = "NumeroVentas" });
        // Keying on both Clave and Nombre keeps articles with the same name but different keys in
        // separate rows.
        return Pivotar(src,
            new[] { ("Clave", "Clave"), ("Nombre", "Artículo") }, metricas.ToArray(), agregarTotales: true);
    }

    /// <summary>
    /// Groups detail lines by the name expression from EstadisticasAgrupador.Sql; Partidas counts
    /// detail lines, not sales.
    /// </summary>
    public static (DataTable dt, Dictionary<string, string> formatos)? Agrupador(
        SqlConnection cnn, EstadisticasSchemaHelper.SchemaMap s, string? sep,
        string agrupador, string dateWhere, Action<SqlCommand> addDateParams,
        int? idFam, int? idSub, int? idCat, int? idArt, EstadisticasAgrupador.OpcionCatalogo? catalogoExt = null)
    {
        var (sepJoin, cmpJoin, sepCol, porComp, _) = EstadisticasSchemaHelper.SeparadorPartes(s, sep);
        if (!porComp) return null;

        var (selNombre, nombreJoin, byName) = EstadisticasAgrupador.Sql(s, agrupador, catalogoExt);
        var detWhere = DetailWhere(s, idFam, idSub, idCat, idArt);
        var sql = $@"
SELECT {selNombre},
       {sepJoin},
       COUNT(dv.[{s.DetalleIdCol}])     AS Partidas,
       SUM(dv.[{s.DetalleCantidadCol}]) AS CantidadVendida,
       SUM(dv.[{s.DetalleTotalCol}])    AS MontoTotal
FROM [{s.DetalleTable}] dv
INNER JOIN [{s.VentasTable}]    v ON dv.[{s.DetalleVentaIdCol}]    = v.[{s.VentasIdCol}]
INNER JOIN [{s.ArticulosTable}] a ON dv.[{s.DetalleArticuloIdCol}] = a.[{s.ArticulosIdCol}]
{nombreJoin}
{cmpJoin}
WHERE {dateWhere}
  AND {s.VentasNoCancelCondition}
  {detWhere}
GROUP BY {byName}{sepCol}
ORDER BY {byName}";

        var src = Ejecutar(cnn, sql, addDateParams, s, idFam, idSub, idCat, idArt);
        var metricas = new[]
        {
            new Metrica { Caption = "Total en partidas", Formato = "n0", Tipo = Agg.Suma, Campo = "Partidas" },
            new Metrica { Caption = "Total en cantidad", Formato = "n2", Tipo = Agg.Suma, Campo = "CantidadVendida" },
            new Metrica { Caption = "Total en dinero",   Formato = "c2", Tipo = Agg.Suma, Campo = "MontoTotal" },
        };
        return Pivotar(src, new[] { ("Nombre", "Nombre") }, metricas, agregarTotales: true);
    }

    /// <summary>
    /// A parameter is added only for a filter that has a value, matching the @ names that
    /// ExistsFilter and DetailWhere insert only under the same conditions. Both sides must change
    /// together. The command is disposed after Llenar returns.
    /// </summary>
    private static DataTable Ejecutar(SqlConnection cnn, string sql, Action<SqlCommand> addDateParams,
        EstadisticasSchemaHelper.SchemaMap s, int? idFam, int? idSub, int? idCat, int? idArt)
    {
        using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 120 };
        addDateParams(cmd);
        if (idFam.HasValue) cmd.Parameters.AddWithValue("@IdFamilia", idFam.Value);
        if (idSub.HasValue) cmd.Parameters.AddWithValue("@IdSubfamilia", idSub.Value);
        if (idCat.HasValue) cmd.Parameters.AddWithValue("@IdCategoria", idCat.Value);
        if (idArt.HasValue) cmd.Parameters.AddWithValue("@IdArticulo", idArt.Value);
        return ConsultaSqlDiag.Llenar(cmd, nameof(EstadisticasPivote));
    }

    /// <summary>
    /// Uses the aliases dv2 and a2 so the subquery does not clash with the outer v, dv and a.
    /// Returns an empty string when no filter is set.
    /// </summary>
    private static string ExistsFilter(EstadisticasSchemaHelper.SchemaMap s, int? idFam, int? idSub, int? idCat, int? idArt)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (idFam.HasValue) parts.Add($"a2.[{s.ArticulosFamiliaIdCol}]    = @IdFamilia");
        if (idSub.HasValue) parts.Add($"a2.[{s.ArticulosSubfamiliaIdCol}] = @IdSubfamilia");
        if (idCat.HasValue) parts.Add($"a2.[{s.ArticulosCategoriaIdCol}]  = @IdCategoria");
        if (idArt.HasValue) parts.Add($"a2.[{s.ArticulosIdCol}]           = @IdArticulo");
        if (parts.Count == 0) return "";
        return $@"AND EXISTS (
    SELECT 1 FROM [{s.DetalleTable}] dv2
    INNER JOIN [{s.ArticulosTable}] a2 ON a2.[{s.ArticulosIdCol}] = dv2.[{s.DetalleArticuloIdCol}]
    WHERE dv2.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
      AND {string.Join(" AND ", parts)})";
    }

    /// <summary>
    /// Each part starts with AND and refers to alias a, so the query must join articles as a; no
    /// filters yield an empty string.
    /// </summary>
    private static string DetailWhere(EstadisticasSchemaHelper.SchemaMap s, int? idFam, int? idSub, int? idCat, int? idArt)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (idFam.HasValue) parts.Add($"AND a.[{s.ArticulosFamiliaIdCol}]    = @IdFamilia");
        if (idSub.HasValue) parts.Add($"AND a.[{s.ArticulosSubfamiliaIdCol}] = @IdSubfamilia");
        if (idCat.HasValue) parts.Add($"AND a.[{s.ArticulosCategoriaIdCol}]  = @IdCategoria");
        if (idArt.HasValue) parts.Add($"AND a.[{s.ArticulosIdCol}]           = @IdArticulo");
        return string.Join("\n  ", parts);
    }
}
