/*
 * Builds the SQL text of the sales totals report. Construir registers the cut-minute and warehouse
 * parameters and decides whether credit notes take part. It then asks Ramas for the row union of
 * the current period (0) and, when comparison is requested, of the previous one (1). Ramas stacks
 * sales, combo pieces, returns, credit notes and the committed-orders branch under one shared
 * column list, and shifts the previous period's axis date onto the current one. Construir
 * aggregates those rows with conditional sums on Periodo and Origen, grouped by the chosen axis
 * expressions with only the catalogs they need joined. The caller must add @Desde, @Hasta,
 * @DesdeAnt and @HastaAnt itself.
 */
namespace IxriZo.Consultas.Ventas;

/// <summary>
/// Arma el SQL del reporte de totales de ventas: un renglón por combinación del eje elegido con
/// la venta, el costo, los tickets, las devoluciones y, si se pide, el comparativo contra el
/// periodo anterior. Las fechas van como parámetros (@Desde, @Hasta, @DesdeAnt, @HastaAnt), y
/// también los minutos del corte y los almacenes (@MinutosCorte, @Almacen0…), que pone Construir.
/// </summary>
public static class TotalesVentasSql
{
    /// <summary>Cómo se empata el periodo anterior con el actual.</summary>
    public enum AlineacionAnterior
    {
        /// <summary>El mismo día de la semana, 52 semanas (364 días) antes.</summary>
        CincuentaYDosSemanas,
        /// <summary>Las mismas fechas del calendario, un año antes.</summary>
        MismoMes,
        /// <summary>El periodo inmediatamente anterior, de la misma longitud.</summary>
        PeriodoAnterior
    }

    /// <summary>Lo que la base tiene y lo que pidió el usuario.</summary>
    public sealed class Opciones
    {
        /// <summary>
        /// Where one of these flags is false, the SQL uses a literal 0 or CAST(NULL AS int) in
        /// place of that column, so every union branch keeps the same shape.
        /// </summary>
        public bool TieneTienda { get; init; }
        public bool TieneCaja { get; init; }
        public bool TieneVendedor { get; init; }
        public bool TieneCancel { get; init; }
        public bool TieneIva { get; init; }
        public bool TieneIeps { get; init; }
        public bool TieneTotalLinea { get; init; }
        public bool TieneDescLinea { get; init; }
        public bool TieneMovInv { get; init; }
        public bool TieneMovPrecio { get; init; }
        public bool TieneMovTienda { get; init; }
        public bool TieneMovCaja { get; init; }
        public bool TieneMovAlmacen { get; init; }
        public bool TieneFacturas { get; init; }
        public bool TieneFactSerie { get; init; }
        public bool TieneFactCancel { get; init; }
        public bool TieneFactIdVenta { get; init; }
        public bool TieneArtTipo { get; init; }
        public bool TieneArtProveedor { get; init; }
        /// <summary>Costo unitario del renglón de venta (alias dv, a y ec).</summary>
        public string CostoUnitarioVenta { get; init; } = "0";
        /// <summary>Costo unitario del renglón devuelto (alias dvd y ax).</summary>
        public string CostoUnitarioDevolucion { get; init; } = "0";
        /// <summary>Columna de costo congelado del detalle; null si la base no congela.</summary>
        public string? ColumnaCongelada { get; init; }
        /// <summary>
        /// Adds a join to Existencias under alias ec, for cost expressions that use it.
        /// </summary>
        public bool UsarExistencias { get; init; }
        /// <summary>
        /// When true, Existencias is collapsed to one row per article, averaging only nonzero
        /// CostoPromedio values, so sales lines are not multiplied by one row per warehouse; an
        /// article whose costs are all zero gets NULL.
        /// </summary>
        public bool ExistenciasPorAlmacen { get; init; }
        /// <summary>
        /// Axis dimension names in grouping order; names ExprEje does not know are skipped. The
        /// list also decides which catalogs are joined and whether credit notes can be shown.
        /// </summary>
        public List<string> Eje { get; init; } = new();
        public List<int> Almacenes { get; init; } = new();
        /// <summary>
        /// When above zero, every date is moved back this many minutes before range checks and
        /// grouping; with 120, a sale at 01:30 counts for the previous day.
        /// </summary>
        public int MinutosCorte { get; init; }
        /// <summary>
        /// When true, each measure built by M subtracts the return rows (origin 2) from the sale
        /// rows (origin 1).
        /// </summary>
        public bool RestarDevoluciones { get; init; }
        public bool CompararAnioAnterior { get; init; }
        public AlineacionAnterior Alineacion { get; init; }
        public int DiasDelPeriodo { get; init; }
        /// <summary>
        /// Raw SQL fragments, each starting with " AND". They are appended to the WHERE of the
        /// sales branches, the returns branch and the credit-note branch respectively.
        /// </summary>
        public string FiltroVentas { get; init; } = "";
        public string FiltroDevoluciones { get; init; } = "";
        public string CandadoNotasCredito { get; init; } = "";
        /// <summary>
        /// Appended to the outer WHERE over r and the article a; any non-empty value also turns
        /// credit notes off.
        /// </summary>
        public string FiltroArticulo { get; init; } = "";
        public bool ExcluirNotasCredito { get; init; }
        /// <summary>
        /// Appended as-is after the period 0 branches only, so it must start with UNION ALL and
        /// return the same columns in the same order.
        /// </summary>
        public string RamaComprometido { get; init; } = "";
        public string JoinPedidoOrigen { get; init; } = "";
        /// <summary>
        /// Drives the sales range, the axis date and the Hora column.
        /// </summary>
        public string ExprFechaVenta { get; init; } = "v.Fecha";
        /// <summary>
        /// Adds the origin 4 branch and the PiezasEnCombos and TotalPiezas columns.
        /// </summary>
        public bool ConVistaPiezas { get; init; }
        /// <summary>
        /// Lets the warehouse lookup also match kardex rows recorded under the composite article.
        /// </summary>
        public bool ConCompuestoEnKardex { get; init; }
    }

    // Orígenes de cada fila: 1 venta, 2 devolución, 3 pedido comprometido (PedidoComprometidoSql.Rama),
    // 4 pieza dentro de un combo, 5 nota de crédito.

    // Ejes que no viven en el documento: con ellos una nota de crédito (que ampara el documento
    // entero) no se puede repartir.
    static readonly string[] EjesDeRenglon =
        { "Almacen", "TasaIeps", "Clave", "Articulo", "Categoria", "Familia", "Subfamilia", "Tipo", "Proveedor" };

    /// <summary>
    /// El SELECT completo; los minutos del corte y los almacenes quedan como parámetros de
    /// <paramref name="cmd"/>. <paramref name="conNotasCredito"/> dice si trae la columna NotasCredito.
    /// </summary>
    public static string Construir(Opciones o, Microsoft.Data.SqlClient.SqlCommand cmd, out bool conNotasCredito)
    {
        // Added even when zero, because Corte only references the parameter when MinutosCorte is
        // above zero.
        cmd.Parameters.AddWithValue("@MinutosCorte", o.MinutosCorte);
        // Parameter names use the same index as the IN list built in Ramas, so both must stay in
        // step.
        for (int i = 0; i < o.Almacenes.Count; i++) cmd.Parameters.AddWithValue("@Almacen" + i, o.Almacenes[i]);
        // A credit note covers a whole document, so it is kept only when no line-level filter or
        // axis is present. For example, axis Tienda plus Fecha keeps the notes, but adding
        // Articulo drops them.
        conNotasCredito = o.TieneFacturas && o.TieneFactSerie && !o.ExcluirNotasCredito
            && o.FiltroArticulo.Length == 0 && !o.Eje.Any(EjesDeRenglon.Contains);
        bool comp = o.RamaComprometido.Length > 0;

        var filas = new System.Text.StringBuilder();
        // Only period 0 gets the credit notes and the committed branch, so every previous-period
        // figure leaves them out.
        filas.Append(Ramas(o, 0, "@Desde", "@Hasta", conNotasCredito, o.RamaComprometido));
        if (o.CompararAnioAnterior)
            filas.Append("\n    UNION ALL\n" + Ramas(o, 1, "@DesdeAnt", "@HastaAnt", false, ""));

        // Medidas del periodo p: la venta menos lo devuelto cuando se pide restarlo.
        string M(int p, string x) => o.RestarDevoluciones
            ? $"SUM(CASE WHEN r.Periodo = {p} AND r.Origen = 1 THEN {x} WHEN r.Periodo = {p} AND r.Origen = 2 THEN -({x}) ELSE 0 END)"
            : $"SUM(CASE WHEN r.Periodo = {p} AND r.Origen = 1 THEN {x} ELSE 0 END)";
        // Sums one origin without sign; it feeds the return, combo, credit-note and committed
        // columns.
        string De(int p, int origen, string x) => $"SUM(CASE WHEN r.Periodo = {p} AND r.Origen = {origen} THEN {x} ELSE 0 END)";
        // Only origin 1 rows count as tickets, so a return never adds a ticket.
        string Tickets(int p) => $"COUNT(DISTINCT CASE WHEN r.Periodo = {p} AND r.Origen = 1 THEN r.IdVenta END)";
        // A NULL client is turned into 0 so that all walk-in sales count as one client instead of
        // being ignored by COUNT DISTINCT.
        string Clientes(int p) => $"COUNT(DISTINCT CASE WHEN r.Periodo = {p} AND r.Origen = 1 THEN ISNULL(r.IdCliente, 0) END)";
        // NULLIF makes a zero base yield NULL instead of a division error; for example, a utility
        // of 25 on a cost of 100 gives 25.00.
        string Pct(string a, string b) => $"CAST(({a}) * 100.0 / NULLIF({b}, 0) AS decimal(18,2))";
        // ABS keeps the sign meaningful when the previous value is negative: 50 now against −100
        // before gives (50+100)*100/100 = 150.00.
        string Var(string hoy, string ant) => $"CAST((({hoy}) - ({ant})) * 100.0 / NULLIF(ABS({ant}), 0) AS decimal(18,2))";

        var col = new List<string>();
        var grupo = new List<string>();
        foreach (var e in o.Eje)
        {
            string? expr = ExprEje(e);
            // An unknown axis adds no column and no grouping instead of failing.
            if (expr == null) continue;
            col.Add($"{expr} AS [{e}]");
            grupo.Add(expr);
        }

        // These are full SUM expressions as text; later columns paste them again rather than
        // referring to an alias.
        string cant = M(0, "r.Cantidad"), sub = M(0, "r.Subtotal"), total = M(0, "r.Total"), costo = M(0, "r.Costo");
        string util = $"({sub} - {costo})";
        col.Add($"{cant} AS Cantidad");
        if (o.ConVistaPiezas)
        {
            col.Add($"{De(0, 4, "r.Cantidad")} AS PiezasEnCombos");
            col.Add($"{cant} + {De(0, 4, "r.Cantidad")} AS TotalPiezas");
        }
        // Adds the discount back to the subtotal, giving the amount before discount.
        col.Add($"{M(0, "r.Subtotal + r.Descuento")} AS ValorVenta");
        col.Add($"{M(0, "r.Descuento")} AS Descuento");
        // SubGravado is a line's whole subtotal when it carries IVA and 0 otherwise; a line of 100
        // with IVA counts 100 in VentasIVA and 0 in Ventas0.
        col.Add($"{M(0, "r.Subtotal - r.SubGravado")} AS Ventas0");
        col.Add($"{M(0, "r.SubGravado")} AS VentasIVA");
        col.Add($"{sub} AS Subtotal");
        col.Add($"{M(0, "r.IVA")} AS IVA");
        col.Add($"{M(0, "r.IEPS")} AS IEPS");
        col.Add($"{total} AS Total");
        // The windowed SUM runs over the already grouped rows, so this is each group's share of
        // the grand total: groups of 300 and 100 give 75.00 and 25.00.
        col.Add($"CAST({total} * 100.0 / NULLIF(SUM({total}) OVER (), 0) AS decimal(18,2)) AS ParticipacionPct");
        col.Add($"{costo} AS Costo");
        col.Add($"{util} AS Utilidad");
        col.Add($"{Pct(util, costo)} AS UtCostoPct");
        col.Add($"{Pct(util, sub)} AS UtVentaPct");
        col.Add($"{Tickets(0)} AS Tickets");
        col.Add($"{Clientes(0)} AS Clientes");
        col.Add($"CAST({total} / NULLIF({Tickets(0)}, 0) AS decimal(18,2)) AS TicketPromedio");
        col.Add($"CAST({cant} / NULLIF({Tickets(0)}, 0) AS decimal(18,2)) AS ArticulosPorTicket");
        col.Add($"{De(0, 2, "r.Cantidad")} AS CantidadDevuelta");
        col.Add($"{De(0, 2, "r.Total")} AS Devuelto");
        // SinTicket is 1 on each return row without a matching sale line, so this sum counts those
        // rows.
        col.Add($"{De(0, 2, "r.SinTicket")} AS DevSinTicket");
        // Counts sale rows whose frozen cost was missing or zero.
        col.Add($"{De(0, 1, "r.SinCongelar")} AS RenglonesCostoHoy");
        // Present only when conNotasCredito is true; the out parameter tells the caller whether to
        // expect the column.
        if (conNotasCredito) col.Add($"{De(0, 5, "r.Total")} AS NotasCredito");
        if (comp)
        {
            // Has no period condition; only period 0 receives origin 3 rows.
            col.Add("COUNT(DISTINCT CASE WHEN r.Origen = 3 THEN r.IdVenta END) AS PedidosComprometidos");
            col.Add($"{De(0, 3, "r.Cantidad")} AS PiezasComprometidas");
            col.Add($"{De(0, 3, "r.Total")} AS Comprometido");
        }

        if (o.CompararAnioAnterior)
        {
            // Uses the same M, so the previous period treats returns the same way as the current
            // one.
            string tA = M(1, "r.Total"), cA = M(1, "r.Cantidad"), sA = M(1, "r.Subtotal"), coA = M(1, "r.Costo");
            string uA = $"({sA} - {coA})";
            string tkA = Tickets(1), clA = Clientes(1);
            string promHoy = $"({total} / NULLIF({Tickets(0)}, 0))", promA = $"({tA} / NULLIF({tkA}, 0))";
            // The margins stay unrounded so the point differences are taken first and cast once:
            // 30% now against 25% before gives 5.00 points.
            string mvHoy = $"(({util}) * 100.0 / NULLIF({sub}, 0))", mvA = $"(({uA}) * 100.0 / NULLIF({sA}, 0))";
            string mcHoy = $"(({util}) * 100.0 / NULLIF({costo}, 0))", mcA = $"(({uA}) * 100.0 / NULLIF({coA}, 0))";
            col.Add($"{tA} AS TotalAnterior");
            col.Add($"{total} - {tA} AS DifTotal");
            col.Add($"{Var(total, tA)} AS VarTotalPct");
            col.Add($"{cA} AS CantidadAnterior");
            col.Add($"{cant} - {cA} AS DifCantidad");
            col.Add($"{Var(cant, cA)} AS VarCantidadPct");
            col.Add($"{uA} AS UtilidadAnterior");
            col.Add($"{util} - {uA} AS DifUtilidad");
            col.Add($"{Var(util, uA)} AS VarUtilidadPct");
            col.Add($"{tkA} AS TicketsAnterior");
            col.Add($"{Tickets(0)} - {tkA} AS DifTickets");
            col.Add($"{Var(Tickets(0), tkA)} AS VarTicketsPct");
            col.Add($"CAST({mvA} AS decimal(18,2)) AS UtVentaPctAnterior");
            col.Add($"CAST({mvHoy} - {mvA} AS decimal(18,2)) AS DifUtVentaPctPP");
            col.Add($"CAST({mcA} AS decimal(18,2)) AS UtCostoPctAnterior");
            col.Add($"CAST({mcHoy} - {mcA} AS decimal(18,2)) AS DifUtCostoPctPP");
            col.Add($"CAST({promA} AS decimal(18,2)) AS TicketPromedioAnterior");
            col.Add($"CAST({promHoy} - {promA} AS decimal(18,2)) AS DifTicketPromedio");
            col.Add($"{Var(promHoy, promA)} AS VarTicketPromedioPct");
            col.Add($"{clA} AS ClientesAnterior");
            col.Add($"{Clientes(0)} - {clA} AS DifClientes");
            col.Add($"{Var(Clientes(0), clA)} AS VarClientesPct");
            col.Add($"{sA} AS SubtotalAnterior");
        }

        // Catálogos del eje: solo los que el eje usa.
        var joins = new System.Text.StringBuilder();
        // Joins a catalog only when the axis names it; the article-based catalogs hang off alias
        // a, which is always joined below.
        void Unir(string ejes, string join) { if (ejes.Split(',').Any(o.Eje.Contains)) joins.Append("\n    " + join); }
        Unir("Tienda", "LEFT JOIN dbo.Tiendas t ON t.IdTienda = r.IdTienda");
        Unir("Almacen", "LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = r.IdAlmacen");
        Unir("Caja", "LEFT JOIN dbo.Cajas k ON k.IdCaja = r.IdCaja");
        Unir("Cajero", "LEFT JOIN dbo.Usuarios u ON u.IdUsuario = r.IdCajero");
        Unir("Vendedor", "LEFT JOIN dbo.Vendedores ve ON ve.IdVendedor = r.IdVendedor");
        Unir("Cliente", "LEFT JOIN dbo.Clientes cl ON cl.IdCliente = r.IdCliente");
        Unir("Categoria", "LEFT JOIN dbo.Categorias cat ON cat.IdCategoria = a.IdCategoria");
        Unir("Familia", "LEFT JOIN dbo.Familias fam ON fam.IdFamilia = a.IdFamilia");
        Unir("Subfamilia", "LEFT JOIN dbo.SubFamilias sf ON sf.IdSubFamilia = a.IdSubfamilia");
        Unir("Proveedor", "LEFT JOIN dbo.Proveedores pr ON pr.IdProveedor = a.IdProveedor");

        // The ORDER BY repeats the GROUP BY expressions; with no usable axis, the query returns
        // one total row with no grouping.
        string orden = grupo.Count > 0 ? "\nORDER BY " + string.Join(", ", grupo) : "";
        // WHERE 1 = 1 lets FiltroArticulo be appended as-is with its leading AND.
        return $@"
SELECT {string.Join(",\n       ", col)}
  FROM ({filas}
  ) r
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = r.IdArticulo{joins}
 WHERE 1 = 1{o.FiltroArticulo}{(grupo.Count > 0 ? "\n GROUP BY " + string.Join(", ", grupo) : "")}{orden};";
    }

    /// <summary>La expresión de una dimensión del eje sobre las filas r (y el artículo a).</summary>
    static string? ExprEje(string eje) => eje switch
    {
        "Tienda" => "ISNULL(t.Nombre, N'(sin tienda)')",
        "Almacen" => "ISNULL(al.Nombre, N'(sin almacén)')",
        "Caja" => "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(k.Descripcion,''))),''), CASE WHEN r.IdCaja IS NULL THEN N'(sin caja)' ELSE 'Caja ' + CAST(ISNULL(k.NumeroCaja, r.IdCaja) AS nvarchar(10)) END)",
        "Cajero" => "ISNULL(u.Nombre, N'(sin cajero)')",
        "Vendedor" => "ISNULL(ve.Nombre, N'(sin vendedor)')",
        "Cliente" => "ISNULL(cl.Nombre, N'(público en general)')",
        "Mes" => "DATEFROMPARTS(YEAR(r.FechaEje), MONTH(r.FechaEje), 1)",
        // Lunes de la semana, sin depender de @@DATEFIRST.
        "Semana" => "DATEADD(DAY, -((DATEPART(WEEKDAY, r.FechaEje) + @@DATEFIRST - 2) % 7), CAST(r.FechaEje AS date))",
        "Fecha" => "CAST(r.FechaEje AS date)",
        // 1 = lunes … 7 = domingo.
        "DiaSemana" => "((DATEPART(WEEKDAY, r.FechaEje) + @@DATEFIRST - 2) % 7) + 1",
        // Tasa como fracción: 0.08 es 8 %.
        "TasaIeps" => "CAST(ROUND(r.IEPS / NULLIF(r.Subtotal, 0), 3) AS decimal(9,3))",
        "Hora" => "r.Hora",
        "Clave" => "a.Clave",
        "Articulo" => "a.Nombre",
        "Categoria" => "ISNULL(cat.Nombre, N'(sin categoría)')",
        "Familia" => "ISNULL(fam.Nombre, N'(sin familia)')",
        "Subfamilia" => "ISNULL(sf.Nombre, N'(sin subfamilia)')",
        "Tipo" => "a.Tipo",
        "Proveedor" => "ISNULL(pr.Nombre, N'(sin proveedor)')",
        _ => null
    };

    /// <summary>
    /// Las filas de un periodo: ventas, devoluciones, piezas de combos y notas de crédito, con las
    /// mismas columnas que la rama de pedidos. El periodo anterior corre su fecha del eje para
    /// caer sobre el actual.
    /// </summary>
    static string Ramas(Opciones o, int periodo, string desde, string hasta, bool conNotasCredito, string ramaComprometido)
    {
        // Shifts a date back by the cut minutes; it is applied to the range test and to the axis
        // date alike.
        string Corte(string fecha) => o.MinutosCorte > 0 ? $"DATEADD(MINUTE, -@MinutosCorte, {fecha})" : fecha;
        // A typed NULL keeps the union column an int when the base lacks the column.
        string Nulo(bool hay, string expr) => hay ? expr : "CAST(NULL AS int)";

        // --- la venta ---
        string fechaVta = o.ExprFechaVenta;
        // Hora is taken from the unshifted date, while FechaEje and the range use the shifted one.
        string ejeVta = Corte(fechaVta);
        // Without a line total column, the line amount is quantity times unit price.
        string totalLinea = o.TieneTotalLinea ? "ISNULL(dv.Total,0)" : "ISNULL(dv.Cantidad,0) * ISNULL(dv.PrecioUnitario,0)";
        string iva = o.TieneIva ? "ISNULL(dv.IVA,0)" : "0";
        string ieps = o.TieneIeps ? "ISNULL(dv.IEPS,0)" : "0";
        // The line total includes taxes, so the subtotal removes them: 116 with IVA 16 and IEPS 0
        // gives 100.
        string subLinea = $"({totalLinea} - {iva} - {ieps})";
        // A line counts as "cost of today" unless its frozen cost column holds a value above zero.
        string sinCongelar = o.ColumnaCongelada != null ? $"CASE WHEN ISNULL(dv.[{o.ColumnaCongelada}],0) > 0 THEN 0 ELSE 1 END" : "1";
        bool almacen = o.TieneMovInv && o.TieneMovAlmacen;
        string compuesto = o.ConCompuestoEnKardex ? " OR mv.id_articulo_compuesto = dv.IdArticulo" : "";
        // Picks one warehouse per sale line: the matching sale movement with the largest absolute
        // quantity. With no match IdAlmacen is NULL, and a warehouse filter then drops the line.
        string joinAlmacen = almacen ? $@"
      OUTER APPLY (SELECT TOP 1 mv.id_almacen FROM dbo.movimientos_inventario mv
                    WHERE mv.id_documento = v.IdVenta AND mv.origen_documento LIKE '%Venta%'
                      AND (mv.id_articulo = dv.IdArticulo{compuesto})
                    ORDER BY ABS(mv.cantidad) DESC) alm" : "";
        string filtroAlmacen = almacen && o.Almacenes.Count > 0
            ? " AND alm.id_almacen IN (" + string.Join(",", o.Almacenes.Select((_, i) => "@Almacen" + i)) + ")" : "";
        string joinExistencias = !o.UsarExistencias ? ""
            : o.ExistenciasPorAlmacen
                ? "\n      LEFT JOIN (SELECT IdArticulo, AVG(NULLIF(CostoPromedio,0)) AS CostoPromedio FROM dbo.Existencias GROUP BY IdArticulo) ec ON ec.IdArticulo = dv.IdArticulo"
                : "\n      LEFT JOIN dbo.Existencias ec ON ec.IdArticulo = dv.IdArticulo";
        string fromVenta = $@"
      FROM dbo.Ventas v
      JOIN dbo.DetalleVentas dv ON dv.IdVenta = v.IdVenta
      LEFT JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo{joinExistencias}{o.JoinPedidoOrigen}{joinAlmacen}";
        // The end is exclusive at the day after hasta, so the whole last day is included.
        string whereVenta = $@"
     WHERE {ejeVta} >= {desde} AND {ejeVta} < DATEADD(DAY,1,{hasta}){o.FiltroVentas}{filtroAlmacen}";
        // Shared by the sale and combo-piece branches so both carry identical document columns.
        string documentoVenta = $@"v.IdVenta AS IdVenta, v.IdCliente AS IdCliente, {ejeVta} AS FechaEje, DATEPART(HOUR, {fechaVta}) AS Hora,
           {Nulo(o.TieneTienda, "v.IdTienda")} AS IdTienda, {Nulo(o.TieneCaja, "v.IdCaja")} AS IdCaja,
           {(almacen ? "alm.id_almacen" : "CAST(NULL AS int)")} AS IdAlmacen, v.IdUsuario AS IdCajero,
           {Nulo(o.TieneVendedor, "v.IdVendedor")} AS IdVendedor";

        // UNION ALL matches columns by position, so every branch, including RamaComprometido, must
        // list the same columns in this order. Cost is the unit cost expression times the
        // quantity.
        var s = new System.Text.StringBuilder($@"
    SELECT 1 AS Origen, {documentoVenta},
           dv.IdArticulo AS IdArticulo,
           CAST(ISNULL(dv.Cantidad,0) AS decimal(18,4)) AS Cantidad,
           CAST({subLinea} AS decimal(18,2)) AS Subtotal,
           CAST(CASE WHEN {iva} > 0 THEN {subLinea} ELSE 0 END AS decimal(18,2)) AS SubGravado,
           CAST({(o.TieneDescLinea ? "ISNULL(dv.Descuento,0)" : "0")} AS decimal(18,2)) AS Descuento,
           CAST({iva} AS decimal(18,2)) AS IVA,
           CAST({ieps} AS decimal(18,2)) AS IEPS,
           CAST({totalLinea} AS decimal(18,2)) AS Total,
           CAST(({o.CostoUnitarioVenta}) * ISNULL(dv.Cantidad,0) AS decimal(18,2)) AS Costo,
           {sinCongelar} AS SinCongelar,
           0 AS SinTicket{fromVenta}{whereVenta}");

        // --- las piezas que salieron dentro de un combo (sin dinero: el dinero es del combo) ---
        if (o.ConVistaPiezas)
            s.Append($@"
    UNION ALL
    SELECT 4, {documentoVenta},
           pv.IdArticulo, CAST(pv.Piezas AS decimal(18,4)),
           CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)),
           CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)), 0, 0
{fromVenta}
      {PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "ISNULL(dv.Cantidad,0)")}{whereVenta}
       AND pv.EnCombo = 1");

        // --- las devoluciones (se guardan en positivo; la resta la hace la medida) ---
        if (o.TieneMovInv)
        {
            // Returns are dated by the movement date, not by the original sale, and are cut the
            // same way.
            string ejeDev = Corte("md.fecha");
            string factor = DevolucionRenglonSql.Factor("md", "tkd");
            string cantDev = DevolucionRenglonSql.Cantidad("dvd", "md", "tkd", "Cantidad");
            string totDev = o.TieneTotalLinea ? "ISNULL(dvd.Total,0)" : "ISNULL(dvd.Cantidad,0) * ISNULL(dvd.PrecioUnitario,0)";
            string ivaDev = o.TieneIva ? "ISNULL(dvd.IVA,0)" : "0";
            string iepsDev = o.TieneIeps ? "ISNULL(dvd.IEPS,0)" : "0";
            string subDev = $"({totDev} - {ivaDev} - {iepsDev})";
            // Sin ticket: al precio del movimiento, sin desglose de impuestos.
            string sinTicket = o.TieneMovPrecio ? "ISNULL(md.precio_venta,0) * ISNULL(md.cantidad,0)" : "0";
            // When no sale line matches the returned article, the amount comes from the movement
            // price times its quantity. Otherwise the line figure is scaled by the return factor.
            string Linea(string conTicket) => $"CAST(CASE WHEN dvd.IdVenta IS NULL THEN {sinTicket} ELSE ({conTicket}) * {factor} END AS decimal(18,2))";
            // Prefers the store recorded on the movement and falls back to the original sale's
            // store; the register is resolved the same way below.
            string tienda = o.TieneMovTienda ? (o.TieneTienda ? "ISNULL(md.id_tienda, vd.IdTienda)" : "md.id_tienda") : Nulo(o.TieneTienda, "vd.IdTienda");
            string caja = o.TieneMovCaja ? (o.TieneCaja ? "ISNULL(md.id_caja, vd.IdCaja)" : "md.id_caja") : Nulo(o.TieneCaja, "vd.IdCaja");
            s.Append($@"
    UNION ALL
    SELECT 2, vd.IdVenta, vd.IdCliente, {ejeDev}, DATEPART(HOUR, md.fecha),
           {tienda}, {caja}, {(o.TieneMovAlmacen ? "md.id_almacen" : "CAST(NULL AS int)")}, vd.IdUsuario,
           {Nulo(o.TieneVendedor, "vd.IdVendedor")},
           md.id_articulo,
           CAST(CASE WHEN dvd.IdVenta IS NULL THEN ISNULL(md.cantidad,0) ELSE {cantDev} END AS decimal(18,4)),
           {Linea(subDev)},
           CAST(CASE WHEN dvd.IdVenta IS NULL THEN 0 WHEN {ivaDev} > 0 THEN {subDev} * {factor} ELSE 0 END AS decimal(18,2)),
           CAST(CASE WHEN dvd.IdVenta IS NULL THEN 0 ELSE {(o.TieneDescLinea ? "ISNULL(dvd.Descuento,0)" : "0")} * {factor} END AS decimal(18,2)),
           CAST(CASE WHEN dvd.IdVenta IS NULL THEN 0 ELSE {ivaDev} * {factor} END AS decimal(18,2)),
           CAST(CASE WHEN dvd.IdVenta IS NULL THEN 0 ELSE {iepsDev} * {factor} END AS decimal(18,2)),
           {Linea(totDev)},
           CAST(({o.CostoUnitarioDevolucion}) * CASE WHEN dvd.IdVenta IS NULL THEN ISNULL(md.cantidad,0) ELSE {cantDev} END AS decimal(18,2)),
           0,
           CASE WHEN dvd.IdVenta IS NULL THEN 1 ELSE 0 END
      FROM dbo.movimientos_inventario md
      LEFT JOIN dbo.Ventas vd ON vd.IdVenta = md.id_documento
      LEFT JOIN dbo.DetalleVentas dvd ON dvd.IdVenta = md.id_documento AND dvd.IdArticulo = md.id_articulo
      LEFT JOIN dbo.Articulos ax ON ax.IdArticulo = md.id_articulo
      {DevolucionRenglonSql.Apply("md", "tkd")}
     WHERE md.tipo_movimiento = 'D' AND ISNULL(md.origen_documento,'') = 'Devolucion'
       AND {ejeDev} >= {desde} AND {ejeDev} < DATEADD(DAY,1,{hasta}){o.FiltroDevoluciones}");
        }

        // --- las notas de crédito: amparan el documento entero ---
        if (conNotasCredito)
        {
            // Document columns come from the linked sale only when Facturas has IdVenta; otherwise
            // they are typed NULLs.
            string vn(bool hay, string col) => o.TieneFactIdVenta && hay ? "vn." + col : "CAST(NULL AS int)";
            // Only Total is nonzero on these rows, and origin 5 is read only by the NotasCredito
            // column, so notes never change the sale measures.
            string ejeNc = Corte("f.Fecha");
            s.Append($@"
    UNION ALL
    SELECT 5, {(o.TieneFactIdVenta ? "f.IdVenta" : "CAST(NULL AS int)")}, {(o.TieneFactIdVenta ? "vn.IdCliente" : "CAST(NULL AS int)")}, {ejeNc}, DATEPART(HOUR, f.Fecha),
           {vn(o.TieneTienda, "IdTienda")}, {vn(o.TieneCaja, "IdCaja")}, CAST(NULL AS int), {vn(true, "IdUsuario")},
           {vn(o.TieneVendedor, "IdVendedor")}, CAST(NULL AS int), CAST(0 AS decimal(18,4)),
           CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)), CAST(0 AS decimal(18,2)),
           CAST(0 AS decimal(18,2)), CAST(ISNULL(f.Total,0) AS decimal(18,2)), CAST(0 AS decimal(18,2)), 0, 0
      FROM dbo.Facturas f{(o.TieneFactIdVenta ? "\n      LEFT JOIN dbo.Ventas vn ON vn.IdVenta = f.IdVenta" : "")}
     WHERE UPPER(ISNULL(f.Serie,'')) = 'NC'{(o.TieneFactCancel ? " AND ISNULL(f.Cancelada,0) = 0" : "")}
       AND {ejeNc} >= {desde} AND {ejeNc} < DATEADD(DAY,1,{hasta}){o.CandadoNotasCredito}");
        }

        // The committed-orders text lands inside the same derived table, so it is numbered and
        // shifted with the rest of period 0.
        s.Append(ramaComprometido);

        // El periodo anterior se corre hacia adelante para empatar renglón por renglón.
        string fechaEje = periodo == 0 ? "x.FechaEje" : o.Alineacion switch
        {
            AlineacionAnterior.MismoMes => "DATEADD(YEAR, 1, x.FechaEje)",
            AlineacionAnterior.PeriodoAnterior => o.Eje.Contains("Mes")
                ? "DATEADD(MONTH, 1, x.FechaEje)"
                : "DATEADD(DAY, DATEDIFF(DAY, @Desde, @Hasta) + 1, x.FechaEje)",
            _ => "DATEADD(DAY, 364, x.FechaEje)"
        };
        // Period 1 rows get their axis date moved onto the current period so date axes line them
        // up. CincuentaYDosSemanas moves 364 days and keeps the weekday, and MismoMes moves one
        // year. PeriodoAnterior moves by the length of @Desde..@Hasta, for example 7 days for a
        // week, or one month on a Mes axis.
        return $@"
    SELECT {periodo} AS Periodo, x.Origen, x.IdVenta, x.IdCliente, {fechaEje} AS FechaEje, x.Hora, x.IdTienda, x.IdCaja,
           x.IdAlmacen, x.IdCajero, x.IdVendedor, x.IdArticulo, x.Cantidad, x.Subtotal, x.SubGravado, x.Descuento,
           x.IVA, x.IEPS, x.Total, x.Costo, x.SinCongelar, x.SinTicket
      FROM ({s}
      ) x";
    }
}
