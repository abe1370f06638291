/*
 * Works out at run time which of two naming styles a sales database uses, then builds the SQL for
 * a per-day, per-article sales detail report from that result. Resolver probes tables and columns
 * through ReporteFiltros and records the chosen names and optional-column flags in a
 * DetalleVentasEsquema. Armar reads those names into one SELECT with optional joins to Unidades.
 * When PiezasVendidasSql.VistaHabilitada is false, Armar hands off to ArmarAntes, which builds the
 * same columns without the piece rollup. The caller runs the text and must bind @FechaInicio and
 * @FechaFin.
 */
using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Ventas;

/// <summary>
/// Table and column names, plus flags for optional columns, that the SQL builders put into brackets
/// or emit verbatim; the initializers give the PascalCase defaults.
/// </summary>
internal sealed class DetalleVentasEsquema
{
    /// <summary>
    /// True when a lower-case detalle_ventas table exists; Armar then never uses the piece rollup.
    /// </summary>
    public bool DetalleLegacy { get; init; }
    public string TablaDetalle { get; init; } = "DetalleVentas";
    public string TablaVentas { get; init; } = "Ventas";
    public string TablaArticulos { get; init; } = "Articulos";
    public string ColDetalleVenta { get; init; } = "IdVenta";
    public string ColDetalleArticulo { get; init; } = "IdArticulo";
    public string ColDetalleCantidad { get; init; } = "Cantidad";
    public string ColDetalleTotal { get; init; } = "Total";
    public string ColVentaId { get; init; } = "IdVenta";
    public string ColVentaFecha { get; init; } = "Fecha";
    /// <summary>
    /// Empty means the sales table has no hour column, and the query outputs an empty Hora.
    /// </summary>
    public string ColVentaHora { get; init; } = "";
    public string ColArticuloId { get; init; } = "IdArticulo";
    public string ColArticuloClave { get; init; } = "Clave";
    public string ColArticuloNombre { get; init; } = "Nombre";
    /// <summary>
    /// SQL fragment placed verbatim as the first WHERE condition; "1=1" keeps every sale when no
    /// cancelled flag exists.
    /// </summary>
    public string CondicionCancelada { get; init; } = "1=1";

    public bool TieneIdUnidad { get; init; }
    public bool TieneUnidades { get; init; }
    public bool TieneUniNombre { get; init; }
    public bool TieneManeja { get; init; }
    public bool TieneUniAux { get; init; }
    public bool TieneFactor { get; init; }
    /// <summary>
    /// Empty when articles have no entry-unit column; JoinUniEnt is then false as well.
    /// </summary>
    public string ColUniEnt { get; init; } = "";
    /// <summary>
    /// First match among six factor column names, or empty, in which case the entry factor is 1.
    /// </summary>
    public string ColFactorEnt { get; init; } = "";
    public string UniPk { get; init; } = "IdUnidad";
    public string UniNom { get; init; } = "Nombre";
    /// <summary>
    /// Entry-unit join is emitted only when there is an entry-unit column and a Unidades table.
    /// </summary>
    public bool JoinUniEnt { get; init; }
    public bool TieneNivel { get; init; }
}

internal static class DetalleVentasSql
{
    /// <summary>
    /// Each Col or Tab call is a separate lookup on the open connection. Every name is picked by a
    /// fixed order of candidates, with the PascalCase name as the last fallback even if it is not
    /// confirmed to exist.
    /// </summary>
    internal static DetalleVentasEsquema Resolver(SqlConnection cnn)
    {
        bool Col(string t, string n) => ReporteFiltros.ColExiste(cnn, t, n);
        bool Tab(string t) => ReporteFiltros.TablaExiste(cnn, t);

        // The detail table's name alone decides legacy mode; the sales and articles tables are
        // resolved on their own.
        bool legacy = Tab("detalle_ventas");
        string det = legacy ? "detalle_ventas" : "DetalleVentas";
        string ven = Tab("ventas") ? "ventas" : "Ventas";
        string art = Tab("articulos") ? "articulos" : "Articulos";

        string vKey  = Col(ven, "id") ? "id" : "IdVenta";
        string vDate = Col(ven, "fecha") ? "fecha" : "Fecha";
        string aKey  = Col(art, "id") ? "id" : "IdArticulo";
        // Checks "Cancelada" before "cancelada"; with neither column, no cancelled sales are
        // excluded.
        string condC = Col(ven, "Cancelada") ? "ISNULL(v.[Cancelada], 0) = 0"
                     : Col(ven, "cancelada") ? "ISNULL(v.[cancelada], 0) = 0" : "1=1";

        // Falls back to "id" without checking that it exists.
        string uPk = Col("Unidades", "IdUnidad") ? "IdUnidad"
                  : Col("Unidades", "id_unidad") ? "id_unidad" : "id";
        string uNm = Col("Unidades", "Nombre") ? "Nombre" : "nombre";
        // An empty result turns off the entry-unit join.
        string ueC = Col(art, "IdUnidadEntrada") ? "IdUnidadEntrada"
                  : Col(art, "id_unidad_entrada") ? "id_unidad_entrada" : "";
        string facC = Col(art, "RelacionCompraVenta") ? "RelacionCompraVenta"
                    : Col(art, "relacion_compra_venta") ? "relacion_compra_venta"
                    : Col(art, "RelacionUnidadCompraVenta") ? "RelacionUnidadCompraVenta"
                    : Col(art, "FactorConversion") ? "FactorConversion"
                    : Col(art, "factor_conversion") ? "factor_conversion"
                    : Col(art, "FactorUnidadAuxiliar") ? "FactorUnidadAuxiliar" : "";

        return new DetalleVentasEsquema
        {
            DetalleLegacy    = legacy,
            TablaDetalle     = det,
            TablaVentas      = ven,
            TablaArticulos   = art,
            ColDetalleVenta  = Col(det, "venta_id") ? "venta_id" : "IdVenta",
            ColDetalleArticulo = Col(det, "articulo_id") ? "articulo_id" : "IdArticulo",
            ColDetalleCantidad = Col(det, "cantidad") ? "cantidad" : "Cantidad",
            ColDetalleTotal  = Col(det, "total") ? "total"
                             : Col(det, "Subtotal") ? "Subtotal" : "Total",
            ColVentaId   = vKey,
            ColVentaFecha = vDate,
            ColVentaHora  = Col(ven, "hora") ? "hora"
                          : Col(ven, "Hora") ? "Hora" : string.Empty,
            ColArticuloId     = aKey,
            ColArticuloClave  = Col(art, "Clave") ? "Clave" : Col(art, "clave") ? "clave" : aKey,
            ColArticuloNombre = Col(art, "Nombre") ? "Nombre" : "nombre",
            CondicionCancelada = condC,
            TieneIdUnidad  = Col(art, "IdUnidad"),
            TieneUnidades  = Tab("Unidades") && Col("Unidades", "Nombre"),
            TieneUniNombre = Col(art, "UnidadNombre"),
            TieneManeja    = Col(art, "ManejaUnidadAuxiliar"),
            TieneUniAux    = Col(art, "UnidadAuxiliar"),
            TieneFactor    = Col(art, "FactorConversion"),
            ColUniEnt    = ueC,
            ColFactorEnt = facC,
            UniPk        = uPk,
            UniNom       = uNm,
            JoinUniEnt   = ueC != "" && Tab("Unidades"),
            TieneNivel   = Col(det, "NivelPrecio")
        };
    }

    /// <summary>
    /// Builds the report SELECT. filtros is appended right after the date condition, so it must
    /// start with its own connector such as " AND ...". conVistaPiezas only allows the rollup; the
    /// schema must also qualify.
    /// </summary>
    internal static string Armar(DetalleVentasEsquema e, string filtros, bool conVistaPiezas)
    {
        // The comparison ignores case, so "cantidad" passes the rollup check just as "Cantidad"
        // does.
        static bool Es(string ch, string ci) =>
            string.Equals(ch, ci, StringComparison.OrdinalIgnoreCase);
        // Wraps a detail-row expression through PiezasVendidasSql for alias pv; every quantity and
        // total sum goes through it.
        static string R(string expr) => PiezasVendidasSql.DelRenglon(expr, "pv");
        // Without the view enabled, this uses the older query and ignores conVistaPiezas.
        if (!PiezasVendidasSql.VistaHabilitada) return ArmarAntes(e, filtros);
        string T  = e.TablaDetalle, V = e.TablaVentas, A = e.TablaArticulos;
        string dv = e.ColDetalleVenta, da = e.ColDetalleArticulo, dc = e.ColDetalleCantidad,
               dt = e.ColDetalleTotal,
               vi = e.ColVentaId, vf = e.ColVentaFecha, vh = e.ColVentaHora,
               aId = e.ColArticuloId, aCl = e.ColArticuloClave, aNom = e.ColArticuloNombre,
               cond = e.CondicionCancelada;

        // Normalización a piezas: la vista rollup solo aplica al esquema normal.
        bool puedeRollup = conVistaPiezas && !e.DetalleLegacy
            && Es(dv, "IdVenta") && Es(da, "IdArticulo") && Es(dc, "Cantidad");
        // The join text follows "FROM [T] d". The articles join, the new columns and the level
        // override read alias pv, so that join must define it.
        string pvJoin    = PiezasVendidasSql.Unir(puedeRollup,
            $"d.[{dv}]", "d.[Linea]", $"d.[{da}]", $"d.[{dc}]", "pv");

        // Style 108 gives hh:mm:ss, and a NULL hour becomes "00:00:00". The same expression is
        // grouped, so each distinct second forms its own row.
        string horaSel = string.IsNullOrWhiteSpace(vh)
            ? "''"
            : $"CONVERT(varchar(8), ISNULL(v.[{vh}], CAST('00:00:00' AS time)), 108)";

        // Unidades names are used only when articles carry IdUnidad and Unidades has Nombre;
        // otherwise a UnidadNombre column is used, or an empty string.
        bool useUni = e.TieneIdUnidad && e.TieneUnidades;
        string uNom = useUni ? "MAX(ISNULL(un.[Nombre],''))" : e.TieneUniNombre ? "MAX(ISNULL(a.[UnidadNombre],''))" : "''";
        string unJ  = useUni ? $"\nLEFT JOIN [dbo].[Unidades] un ON a.[IdUnidad] = un.[{e.UniPk}]" : "";
        string man  = e.TieneManeja   ? "ISNULL(a.[ManejaUnidadAuxiliar],0)" : "0";
        string fac  = e.TieneFactor   ? "ISNULL(a.[FactorConversion],1)"     : "1";
        string un2  = e.TieneUniAux   ? "ISNULL(a.[UnidadAuxiliar],'')"       : "''";
        // Example: with ManejaUnidadAuxiliar 1, 12 summed pieces and factor 6, this gives 2. A
        // factor of 0 becomes NULL through NULLIF, and the outer ISNULL turns that into 0.
        string cAux = $"CASE WHEN MAX(CAST({man} AS INT))=1 THEN ISNULL(SUM({R($"ISNULL(d.[{dc}],0)")})/NULLIF(MAX({fac}),0),0) ELSE 0 END";
        string uAux = $"MAX(CASE WHEN {man}=1 THEN {un2} ELSE '' END)";

        string uColEnt = e.ColUniEnt, facEnt = e.ColFactorEnt;
        string uPk = e.UniPk, uNm = e.UniNom;
        bool jEnt = e.JoinUniEnt;
        // Uses the probed Unidades name column, while the plain unit join above always reads
        // un.[Nombre].
        string uNomEnt = jEnt ? "MAX(ISNULL(ue.[" + uNm + "],''))" : "''";
        string unEntJ  = jEnt ? $"\nLEFT JOIN [dbo].[Unidades] ue ON ue.[{uPk}] = a.[{uColEnt}]" : "";

        // A missing column or NULL value counts as factor 1. Casting to decimal(18,4) keeps the
        // later division from truncating as integer math.
        string facVal = facEnt != "" ? $"CAST(ISNULL(a.[{facEnt}],1) AS decimal(18,4))" : "CAST(1 AS decimal(18,4))";
        string facSel = $"MAX({facVal})";
        // Example: 24 pieces with factor 12 gives 2. Unlike CantidadAuxiliar, this has no outer
        // ISNULL, so factor 0 yields NULL.
        string cUniEnt = $"SUM({R($"ISNULL(d.[{dc}],0)")}) / NULLIF(MAX({facVal}),0)";

        // A NULL level shows as 'Base'; without the column, every row shows '—'.
        string nivelSel = e.TieneNivel ? "ISNULL(CAST(d.[NivelPrecio] AS varchar(10)), 'Base')" : "'—'";
        // Rows that belong to a combo show '—' instead of their own price level.
        if (e.TieneNivel && puedeRollup) nivelSel = $"CASE WHEN pv.EnCombo = 1 THEN '—' ELSE {nivelSel} END";
        // The level is also grouped, so one article sold at two levels on the same date and hour
        // gives two rows.
        string nivelGrp  = e.TieneNivel ? $", {nivelSel}" : "";

        // BETWEEN on date-cast values includes both end dates. Rows are grouped by date, hour
        // text, key, name and, if present, level, with the newest first.
        return $"""

            SELECT
                CAST(v.[{vf}] AS date) AS Fecha,
                {horaSel} AS Hora,
                a.[{aCl}] AS Clave,
                a.[{aNom}] AS Articulo,
                {nivelSel} AS NivelPrecio,
                SUM({R($"ISNULL(d.[{dc}], 0)")}) AS CantidadVendida,
                {uNom} AS Unidad,
                {uNomEnt} AS UnidadEntrada,
                {facSel} AS Factor,
                {cUniEnt} AS CantidadUnidadEntrada,
                {cAux} AS CantidadAuxiliar,
                {uAux} AS UnidadAuxiliar,
                {PiezasVendidasSql.ColumnasNuevas("pv")},
                SUM({R($"ISNULL(d.[{dt}], 0)")}) AS MontoTotal
            FROM [{T}] d {pvJoin}
            INNER JOIN [{V}] v ON d.[{dv}] = v.[{vi}]
            INNER JOIN [{A}] a ON pv.IdArticulo = a.[{aId}]{unJ}{unEntJ}
            WHERE {cond}
              AND CAST(v.[{vf}] AS date) BETWEEN @FechaInicio AND @FechaFin{filtros}
            GROUP BY CAST(v.[{vf}] AS date), {horaSel}, a.[{aCl}], a.[{aNom}]{nivelGrp}
            ORDER BY Fecha DESC, Hora DESC, Articulo
            """;
    }

    /// <summary>
    /// Same result shape without the pv rollup or PiezasVendidasSql's added columns. Quantities and
    /// totals are summed straight from the detail rows, and articles are joined on the detail's own
    /// article column.
    /// </summary>
    static string ArmarAntes(DetalleVentasEsquema e, string filtros)
    {
        string T  = e.TablaDetalle, V = e.TablaVentas, A = e.TablaArticulos;
        string dv = e.ColDetalleVenta, da = e.ColDetalleArticulo, dc = e.ColDetalleCantidad,
               dt = e.ColDetalleTotal,
               vi = e.ColVentaId, vf = e.ColVentaFecha, vh = e.ColVentaHora,
               aId = e.ColArticuloId, aCl = e.ColArticuloClave, aNom = e.ColArticuloNombre,
               cond = e.CondicionCancelada;

        string horaSel = string.IsNullOrWhiteSpace(vh)
            ? "''"
            : $"CONVERT(varchar(8), ISNULL(v.[{vh}], CAST('00:00:00' AS time)), 108)";

        bool useUni = e.TieneIdUnidad && e.TieneUnidades;
        string uNom = useUni ? "MAX(ISNULL(un.[Nombre],''))" : e.TieneUniNombre ? "MAX(ISNULL(a.[UnidadNombre],''))" : "''";
        string unJ  = useUni ? $"\nLEFT JOIN [dbo].[Unidades] un ON a.[IdUnidad] = un.[{e.UniPk}]" : "";
        string man  = e.TieneManeja   ? "ISNULL(a.[ManejaUnidadAuxiliar],0)" : "0";
        string fac  = e.TieneFactor   ? "ISNULL(a.[FactorConversion],1)"     : "1";
        string un2  = e.TieneUniAux   ? "ISNULL(a.[UnidadAuxiliar],'')"       : "''";
        string cAux = $"CASE WHEN MAX(CAST({man} AS INT))=1 THEN ISNULL(SUM(ISNULL(d.[{dc}],0))/NULLIF(MAX({fac}),0),0) ELSE 0 END";
        string uAux = $"MAX(CASE WHEN {man}=1 THEN {un2} ELSE '' END)";

        string uColEnt = e.ColUniEnt, facEnt = e.ColFactorEnt;
        string uPk = e.UniPk, uNm = e.UniNom;
        bool jEnt = e.JoinUniEnt;
        string uNomEnt = jEnt ? "MAX(ISNULL(ue.[" + uNm + "],''))" : "''";
        string unEntJ  = jEnt ? $"\nLEFT JOIN [dbo].[Unidades] ue ON ue.[{uPk}] = a.[{uColEnt}]" : "";

        string facVal = facEnt != "" ? $"CAST(ISNULL(a.[{facEnt}],1) AS decimal(18,4))" : "CAST(1 AS decimal(18,4))";
        string facSel = $"MAX({facVal})";
        string cUniEnt = $"SUM(ISNULL(d.[{dc}],0)) / NULLIF(MAX({facVal}),0)";

        string nivelSel = e.TieneNivel ? "ISNULL(CAST(d.[NivelPrecio] AS varchar(10)), 'Base')" : "'—'";
        string nivelGrp  = e.TieneNivel ? $", {nivelSel}" : "";

        return $"""

            SELECT
                CAST(v.[{vf}] AS date) AS Fecha,
                {horaSel} AS Hora,
                a.[{aCl}] AS Clave,
                a.[{aNom}] AS Articulo,
                {nivelSel} AS NivelPrecio,
                SUM(ISNULL(d.[{dc}], 0)) AS CantidadVendida,
                {uNom} AS Unidad,
                {uNomEnt} AS UnidadEntrada,
                {facSel} AS Factor,
                {cUniEnt} AS CantidadUnidadEntrada,
                {cAux} AS CantidadAuxiliar,
                {uAux} AS UnidadAuxiliar,
                SUM(ISNULL(d.[{dt}], 0)) AS MontoTotal
            FROM [{T}] d
            INNER JOIN [{V}] v ON d.[{dv}] = v.[{vi}]
            INNER JOIN [{A}] a ON d.[{da}] = a.[{aId}]{unJ}{unEntJ}
            WHERE {cond}
              AND CAST(v.[{vf}] AS date) BETWEEN @FechaInicio AND @FechaFin{filtros}
            GROUP BY CAST(v.[{vf}] AS date), {horaSel}, a.[{aCl}], a.[{aNom}]{nivelGrp}
            ORDER BY Fecha DESC, Hora DESC, Articulo
            """;
    }
}
