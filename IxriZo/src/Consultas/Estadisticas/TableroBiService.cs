using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Inventario;
using IxriZo.Inventario;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Calcula los KPIs, tendencias y rankings del nuevo «Tablero BI»:
    /// margen bruto, valor de inventario, rotación anual, tendencia y top de artículos.
    ///
    /// Reutiliza <see cref="EstadisticasSchemaHelper"/> para el mapeo Venta/DetalleVenta/
    /// Articulos y su condición de ventas no canceladas. Toda llamada es autocontenida (abre
    /// y cierra su propia conexión) y devuelve <see cref="DataTable"/> para enlazar directo a un
    /// <c>GridControl</c>, igual que el resto de consultas de la capa.
    ///
    /// Notas de cálculo:
    ///  - <b>Margen / COGS</b> usan el costo congelado por línea (<c>CostoPromedioSnap</c> /
    ///    <c>CostoUltimoSnap</c>) cuando existe, con respaldo al costo de existencias y a
    ///    <c>Articulos.Costo</c>.
    ///  - <b>Valor de inventario</b> y <b>rotación</b> usan las existencias actuales
    ///    (<c>Existencias</c>) y su costo promedio; la rotación usa COGS anualizado /
    ///    valor de inventario.
    /// </summary>
    internal static class TableroBiService
    {
        /* ================= Dimensión Franquicias ================= */

        // Alcance de franquicia: solo se devuelve cuando la lista de tiendas viene restringida.
        #pragma warning disable IXRIZO310
        private static IxriZo.Franquicias.TiendasEfectivas Acotado(IReadOnlyList<int> idTiendas) =>
            idTiendas is IxriZo.Franquicias.TiendasEfectivas acotado && acotado.Restringido
                ? acotado
                : null;

        // Motivo por el que la venta queda sin cifras bajo el alcance de franquicia;
        // Ninguno cuando no hay restricción.
        private static IxriZo.Core.Franquicias.MotivoSinCifras MotivoSinVentas(EstadisticasSchemaHelper.SchemaMap s,
            IReadOnlyList<int> idTiendas)
        {
            // Acotado is null unless the list is restricted, so an unrestricted list always gives
            // Ninguno.
            var acotado = Acotado(idTiendas);
            if (acotado == null) return IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno;
            return IxriZo.Core.Franquicias.FranquiciaAlcance.SinVentas(
                true, acotado.Count, !string.IsNullOrEmpty(s.VentasTiendaIdCol));
        }

        /// <summary>
        /// Indica si, por el alcance de franquicia, no debe mostrarse ninguna venta.
        /// </summary>
        private static bool SinVentasVisibles(EstadisticasSchemaHelper.SchemaMap s,
            IReadOnlyList<int> idTiendas) =>
            MotivoSinVentas(s, idTiendas) != IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno;
        #pragma warning restore IXRIZO310

        /* ================= Expresiones auxiliares ================= */

        /// <summary>
        /// Predicado de tienda sobre la tabla de ventas (alias <c>v</c>). Solo acota si la lista
        /// trae valores; <c>IdTienda</c> es un INT, los ids son seguros de interpolar.
        /// </summary>
        private static string FiltroTienda(EstadisticasSchemaHelper.SchemaMap s,
            IReadOnlyList<int> idTiendas)
        {
            #pragma warning disable IXRIZO310
            // 1=0 keeps the SQL valid but returns no rows. Sums come back as 0 and grids come back
            // empty.
            if (SinVentasVisibles(s, idTiendas)) return " AND 1=0";
            #pragma warning restore IXRIZO310
            if (idTiendas == null || idTiendas.Count <= 0 || string.IsNullOrEmpty(s.VentasTiendaIdCol))
                return "";
            // The ids are ints, so the joined text holds only digits and commas.
            return $" AND v.[{s.VentasTiendaIdCol}] IN ({string.Join(",", idTiendas)})";
        }

        /* ================= KPIs del periodo ================= */

        /// <summary>KPIs agregados del periodo: ventas, tickets, margen y rotación.</summary>
        public sealed class ResumenKpis
        {
            public decimal Ventas { get; set; }          // Total (con IVA)
            public decimal VentasNetas { get; set; }     // Subtotal (sin IVA)
            public long    Tickets { get; set; }
            public decimal TicketPromedio =>
                Tickets > 0 ? Ventas / Tickets : 0m;

            public bool    HayCosto { get; set; }        // hay columnas de costo disponibles
            public decimal Cogs { get; set; }            // costo de ventas del periodo
            public decimal? MargenPct { get; set; }      // (VentasNetas - Cogs) / VentasNetas * 100

            /// <summary>
            /// Utilidad sobre COSTO (markup): (VentasNetas − COGS) / COGS × 100 (definición del
            /// MODELO EMPRESARIAL). Difiere del margen sobre venta, que divide entre las ventas netas.
            /// </summary>
            public decimal? UtilidadCostoPct { get; set; }

            public decimal? ValorInventario { get; set; } // existencia actual * costo promedio
            public decimal? RotacionAnual { get; set; }  // (COGS anualizado / ValorInventario)

            public int     Dias { get; set; }            // días del rango (para anualizar)

            /// <summary>Motivo de faltantes en las cifras de venta. Ninguno cuando las ventas
            /// se mostraron completas.</summary>
            public IxriZo.Core.Franquicias.MotivoSinCifras SinVentas { get; set; }

            /// <summary>
            /// Motivo por el que el valor de inventario no tiene cifra, separado del de ventas.
            /// Ninguno cuando el valor sí se calculó.
            /// </summary>
            public IxriZo.Core.Franquicias.MotivoSinCifras SinInventario { get; set; }
        }

        /// <summary>
        /// KPIs del periodo. El costo se congela por línea en <c>CostoPromedioSnap</c> /
        /// <c>CostoUltimoSnap</c>, pero las ventas anteriores a esa entrega
        /// llegan sin lineaje —NULL o en 0—. Se toma el primer snap distinto de cero y solo
        /// si no hay ninguno se cae al costo de existencias y del catálogo. Valor de inventario y
        /// rotación siguen usando el costo promedio actual de <c>Existencias</c>, que sí es
        /// estado vivo.
        /// </summary>
        public static ResumenKpis ObtenerKpis(DateTime desde, DateTime hasta,
            IReadOnlyList<int> idTiendas)
        {
            // Days counts both ends of the range, so 1 to 31 January gives 31. Math.Max keeps it
            // at least 1 when hasta falls before desde, so the annualised turnover never divides
            // by zero.
            var r = new ResumenKpis { Dias = Math.Max(1, (hasta.Date - desde.Date).Days + 1) };

            using var cn = SqlConnectionFactory.OpenNew();
            var s = EstadisticasSchemaHelper.Build(cn);
            var filtroTienda = FiltroTienda(s, idTiendas);
            var acotado = Acotado(idTiendas);
            // Se captura para nombrar el motivo del faltante; la rotación depende de que
            // esto sea Ninguno.
            r.SinVentas = MotivoSinVentas(s, idTiendas);

            // --- Ventas, subtotal y conteo de tickets (anuladas excluidas) ---
            try
            {
                // The upper bound is the start of the day after hasta, and it is exclusive. Sales
                // at any time on the last day are included without being counted twice at
                // midnight.
                var sql = $@"
SELECT ISNULL(SUM(v.[{s.VentasTotalCol}]),0)    AS Ventas,
       ISNULL(SUM(v.[{s.VentasSubtotalCol}]),0) AS VentasNetas,
       COUNT(*)                                  AS Tickets
FROM [{s.VentasTable}] v
WHERE v.[{s.VentasFechaCol}] >= @desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @hasta)
  AND {s.VentasNoCancelCondition}{filtroTienda}";
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@desde", desde.Date);
                cmd.Parameters.AddWithValue("@hasta", hasta.Date);
                // The reader is disposed when this block ends. This frees the connection for the
                // following commands on the same cn.
                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    r.Ventas = SafeDec(rd["Ventas"]);
                    r.VentasNetas = SafeDec(rd["VentasNetas"]);
                    r.Tickets = Convert.ToInt64(rd["Tickets"]);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[TableroBi] KPIs ventas: " + ex.Message); }

            // --- Costo / margen ---
            // Sin estas columnas de existencias se omite el costo y el margen queda en "sin cifra".
            bool hayCostoCatalogo = EstadisticasSchemaHelper.TableExists(cn, "Existencias")
                                 && EstadisticasSchemaHelper.ColumnExists(cn, "Existencias", "CostoPromedio")
                                 && EstadisticasSchemaHelper.ColumnExists(cn, "Existencias", "IdArticulo");
            // When false, Cogs stays 0 and MargenPct, UtilidadCostoPct, ValorInventario and
            // RotacionAnual stay null.
            r.HayCosto = hayCostoCatalogo;

            // Costo del catálogo de artículos. El nombre del campo no es único: se acepta
            // "Costo" o "costo".
            var colCostoArt = EstadisticasSchemaHelper.ColumnExists(cn, s.ArticulosTable, "Costo") ? "Costo"
                                : EstadisticasSchemaHelper.ColumnExists(cn, s.ArticulosTable, "costo") ? "costo" : "";

            // El costo de existencias sí se acota al alcance: igual que en la valoración,
            // un costo ajeno a los almacenes permitidos no le pertenece.
            IxriZo.Core.Franquicias.MotivoSinCifras sinInventarioAcotado =
                IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno;
            var filtroCostoContrato = "";
            if (acotado != null)
            {
                sinInventarioAcotado = IxriZo.Core.Franquicias.FranquiciaAlcance.SinInventario(
                    true, acotado.AlmacenesPermitidos.Count,
                    EstadisticasSchemaHelper.ColumnExists(cn, "Existencias", "IdAlmacen"));
                // When the scope has no figure for inventory, the stock cost is emptied with 1=0.
                // Lines then fall back to the catalog cost.
                filtroCostoContrato = sinInventarioAcotado != IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno
                    ? " AND 1=0" : acotado.ClausulaAlmacen("e.IdAlmacen");
            }
            // WHERE 1=1 lets the clause, which starts with AND, be appended unchanged. Inventory
            // valuation reuses the same text later.
            var whereCostoContrato = filtroCostoContrato.Length == 0 ? "" : " WHERE 1=1" + filtroCostoContrato;

            // This is the stock-weighted average cost per article, using only positive stock. For
            // 10 units at 5 and 30 at 7 it gives (50 + 210) / 40 = 6.5. Negative stock is counted
            // as 0. If no warehouse has positive stock, MAX(CostoPromedio) is used so the article
            // still gets a cost.
            var joinCostoCat = hayCostoCatalogo ? $@"
LEFT JOIN (
    SELECT e.IdArticulo,
           CASE WHEN SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END) > 0
                THEN SUM(e.CostoPromedio * CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                     / SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                ELSE MAX(e.CostoPromedio) END AS Costo
    FROM dbo.Existencias e{whereCostoContrato}
    GROUP BY e.IdArticulo
) ec ON ec.IdArticulo = dv.[{s.DetalleArticuloIdCol}]" : "";

            var costoCat = !hayCostoCatalogo ? "0"
                : (!string.IsNullOrEmpty(colCostoArt)
                    ? $"ISNULL(ec.Costo, ISNULL(a.[{colCostoArt}],0))"
                    : "ISNULL(ec.Costo,0)");

            // El costo congelado por línea (CostoPromedioSnap / CostoUltimoSnap / CostoPepsSnap)
            // tiene prioridad: el 0 legado se trata como "sin dato" y solo
            // entonces se cae al costo unitario y al de existencias/catálogo.
            string xCosto = costoCat;
            // El snap preferido es el del método de costeo vigente (CosteoService).
            if (EstadisticasSchemaHelper.ColumnExists(cn, s.DetalleTable, "CostoPepsSnap"))
            {
                (string preferida, string segunda, string tercera) =
                    CosteoService.MetodoActual() == Core.Inventario.MetodoCosteo.Peps
                        ? ("CostoPepsSnap", "CostoPromedioSnap", "CostoUltimoSnap")
                        : CosteoService.MetodoActual() == Core.Inventario.MetodoCosteo.Ultimo
                            ? ("CostoUltimoSnap", "CostoPromedioSnap", "CostoPepsSnap")
                            : ("CostoPromedioSnap", "CostoUltimoSnap", "CostoPepsSnap");
                // NULLIF turns a legacy 0 into NULL so COALESCE moves on to the next source. The
                // order is: snap for the current method, then the other two snaps, then
                // CostoUnitario, then stock or catalog cost. A line with every snap at 0 therefore
                // falls back to the catalog cost instead of counting as free.
                xCosto = $"COALESCE(NULLIF(dv.{preferida},0), NULLIF(dv.{segunda},0), NULLIF(dv.{tercera},0), NULLIF(dv.CostoUnitario,0), {costoCat})";
            }

            // JOIN al catálogo para cruzar el renglón con su artículo por id y poder caer al
            // costo del catálogo. La clave es el id, no el texto de la clave de captura.
            var joinCat = hayCostoCatalogo && !string.IsNullOrEmpty(colCostoArt)
                ? $"INNER JOIN [{s.ArticulosTable}] a ON a.[{s.ArticulosIdCol}] = dv.[{s.DetalleArticuloIdCol}]"
                : "";

            // COGS y margen por SQL. Si no hay costo alguno disponible, el margen queda en
            // "sin cifra" en vez de tratar todo el costo como 0.
            if (hayCostoCatalogo)
            {
                try
                {
                    var sqlCogs = $@"
SELECT ISNULL(SUM(dv.[{s.DetalleCantidadCol}] * {xCosto}),0) AS Cogs
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
{joinCat}
{joinCostoCat}
WHERE v.[{s.VentasFechaCol}] >= @desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @hasta)
  AND {s.VentasNoCancelCondition}{filtroTienda}";
                    using var cmdCogs = new SqlCommand(sqlCogs, cn);
                    cmdCogs.Parameters.AddWithValue("@desde", desde.Date);
                    cmdCogs.Parameters.AddWithValue("@hasta", hasta.Date);
                    r.Cogs = SafeDec(cmdCogs.ExecuteScalar());

                    // Margin on sales needs net sales above 0. With net sales 1000 and COGS 600 it
                    // is 40.00.
                    if (r.VentasNetas > 0)
                        r.MargenPct = Math.Round((r.VentasNetas - r.Cogs) / r.VentasNetas * 100m, 2);
                    // Markup on cost also needs COGS above 0. With the same numbers it gives 400 /
                    // 600 * 100 = 66.67.
                    if (r.VentasNetas > 0 && r.Cogs > 0)
                        r.UtilidadCostoPct = Math.Round((r.VentasNetas - r.Cogs) / r.Cogs * 100m, 2);

                    // Una sola definición de beneficio neto: si existe la función de
                    // utilidad del periodo, el tablero toma de ella la venta neta y el costo.
                    try
                    {
                        // The utility function replaces the SQL figures only when it returns net
                        // sales above 0. Otherwise the values computed above stay in place. It is
                        // skipped when the scope hides sales, so it cannot bring back figures the
                        // filter suppressed.
                        if (!SinVentasVisibles(s, idTiendas)
                            && EstadisticasSchemaHelper.FunctionExists(cn, "fn_reporte_utilidad_periodo"))
                        {
                            // Una llamada a la función por tienda, unidas con UNION ALL.
                            var unionTv = idTiendas != null && idTiendas.Count > 0
                                ? string.Join(" UNION ALL ", System.Linq.Enumerable.Select(idTiendas,
                                    (Func<int, string>)(id => "SELECT VentaNeta, Costo FROM dbo.fn_reporte_utilidad_periodo("
                                                              + "@desde, @hasta, " + id.ToString(
                                                                  System.Globalization.CultureInfo.InvariantCulture)
                                                              + ", NULL, NULL, NULL)")))
                                : "SELECT VentaNeta, Costo FROM dbo.fn_reporte_utilidad_periodo("
                                  + "@desde, @hasta, NULL, NULL, NULL, NULL)";
                            using var cmdUt = new SqlCommand(
                                "SELECT ISNULL(SUM(VentaNeta),0) AS VentaNeta, ISNULL(SUM(Costo),0) AS Costo FROM ("
                                + unionTv + ") u", cn);
                            // The types are given explicitly so the function receives DateTime
                            // values, not a type inferred from the value.
                            cmdUt.Parameters.Add("@desde", System.Data.SqlDbType.DateTime).Value = desde.Date;
                            cmdUt.Parameters.Add("@hasta", System.Data.SqlDbType.DateTime).Value = hasta.Date;
                            using var rdr = cmdUt.ExecuteReader();
                            if (rdr.Read())
                            {
                                decimal ventaNeta = SafeDec(rdr["VentaNeta"]);
                                decimal costoDev = SafeDec(rdr["Costo"]);
                                if (ventaNeta > 0)
                                {
                                    r.VentasNetas = ventaNeta;
                                    r.Cogs = costoDev;
                                    r.MargenPct = Math.Round((ventaNeta - costoDev) / ventaNeta * 100m, 2);
                                    r.UtilidadCostoPct = costoDev > 0
                                        ? Math.Round((ventaNeta - costoDev) / costoDev * 100m, 2)
                                        : (decimal?)null;
                                }
                            }
                        }
                    }
                    catch (Exception exUt) { AppLogger.Debug("[TableroBi] margen por la función de utilidad: " + exUt.Message); }
                }
                catch (Exception ex) { AppLogger.Debug("[TableroBi] COGS: " + ex.Message); }
            }

            // --- Inventario valorizado y rotación (estado actual) ---
            r.SinInventario = sinInventarioAcotado;
            // Inventory is valued only when the scope allows it and the stock cost columns exist.
            // Otherwise ValorInventario stays null and SinInventario carries the reason.
            if (sinInventarioAcotado == IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno &&
                hayCostoCatalogo)
            {
                try
                {
                    string filtroAlm = "";
                    if (acotado != null)
                    {
                        filtroAlm = whereCostoContrato;
                        // A partial selection also narrows the allowed warehouses to those of the
                        // chosen stores. This happens only if Almacenes can map each warehouse to
                        // its store.
                        if (acotado.SeleccionParcial && acotado.Count > 0
                            && EstadisticasSchemaHelper.TableExists(cn, "Almacenes")
                            && EstadisticasSchemaHelper.ColumnExists(cn, "Almacenes", "IdTienda"))
                            filtroAlm += $" AND e.IdAlmacen IN (SELECT IdAlmacen FROM dbo.Almacenes WHERE IdTienda IN ({string.Join(",", acotado)}))";
                    }
                    else if (idTiendas != null && idTiendas.Count > 0
                        && EstadisticasSchemaHelper.TableExists(cn, "Almacenes")
                        && EstadisticasSchemaHelper.ColumnExists(cn, "Almacenes", "IdTienda"))
                        filtroAlm = $" WHERE e.IdAlmacen IN (SELECT IdAlmacen FROM dbo.Almacenes WHERE IdTienda IN ({string.Join(",", idTiendas)}))";
                    // FIFO costing applies only when it is the current method and its source is
                    // available. Otherwise stock is valued at the average cost.
                    bool costearPeps = CosteoService.MetodoActual() == Core.Inventario.MetodoCosteo.Peps
                        && CostoPepsSql.Disponible(cn);
                    string joinPeps = costearPeps
                        ? CostoPepsSql.Join(cn, "e.IdArticulo", "AND cc.IdAlmacen = e.IdAlmacen", "pe") : "";
                    string costoExist = costearPeps
                        ? CostoPepsSql.Expr(cn, "ISNULL(e.CostoPromedio,0)", "pe")
                        : "ISNULL(e.CostoPromedio,0)";
                    var sqlInv = $@"
SELECT ISNULL(SUM(e.Existencia * {costoExist}),0) AS Valor
FROM dbo.Existencias e{joinPeps}{filtroAlm}";
                    using var cmdInv = new SqlCommand(sqlInv, cn);
                    var valor = SafeDec(cmdInv.ExecuteScalar());
                    r.ValorInventario = valor;
                    // Turnover is COGS scaled to a year, divided by the current inventory value.
                    // For COGS 600 over 30 days and a value of 1000: 600 / 30 * 365 / 1000 = 7.3.
                    // It stays null when the value is 0 or when the franchise scope hid the sales,
                    // because COGS would then be 0 and not a real figure.
                    if (valor > 0 && r.SinVentas == IxriZo.Core.Franquicias.MotivoSinCifras.Ninguno)
                        r.RotacionAnual = Math.Round(r.Cogs / r.Dias * 365m / valor, 2);
                }
                catch (Exception ex) { AppLogger.Debug("[TableroBi] Inventario: " + ex.Message); }
            }

            return r;
        }

        /* ================= Tendencia de ventas por día ================= */

        /// <summary>Serie de ventas agrupada por día en el rango.</summary>
        public static DataTable VentasPorDia(DateTime desde, DateTime hasta,
            IReadOnlyList<int> idTiendas)
        {
            var dt = new DataTable();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                var s = EstadisticasSchemaHelper.Build(cn);
                var filtroTienda = FiltroTienda(s, idTiendas);
                var sql = $@"
SELECT CONVERT(date, v.[{s.VentasFechaCol}]) AS Dia,
       ISNULL(SUM(v.[{s.VentasTotalCol}]),0) AS Ventas
FROM [{s.VentasTable}] v
WHERE v.[{s.VentasFechaCol}] >= @desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @hasta)
  AND {s.VentasNoCancelCondition}{filtroTienda}
GROUP BY CONVERT(date, v.[{s.VentasFechaCol}])
ORDER BY 1";
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@desde", desde.Date);
                cmd.Parameters.AddWithValue("@hasta", hasta.Date);
                dt = ConsultaSqlDiag.Llenar(cmd, nameof(TableroBiService));
            }
            catch (Exception ex) { AppLogger.Debug("[TableroBi] VentasPorDia: " + ex.Message); }
            // On any failure an empty DataTable is returned, never null.
            return dt;
        }

        /* ================= Top artículos ================= */

        /// <summary>Artículos más vendidos (monto y unidades) en el rango.</summary>
        public static DataTable TopArticulos(DateTime desde, DateTime hasta,
            IReadOnlyList<int> idTiendas, int top = 15)
        {
            var dt = new DataTable();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                var s = EstadisticasSchemaHelper.Build(cn);
                var filtroTienda = FiltroTienda(s, idTiendas);

                // Base del Pareto: SUM(Total) de los renglones del periodo con el mismo filtro de
                // tiendas y cancelación que la query principal.
                decimal baseTotal = 0m;
                try
                {
                    var sqlBase = $@"
SELECT ISNULL(SUM(dv.[{s.DetalleTotalCol}]),0)
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}] dv ON dv.[{s.DetalleVentaIdCol}] = v.[{s.VentasIdCol}]
WHERE v.[{s.VentasFechaCol}] >= @desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @hasta)
  AND {s.VentasNoCancelCondition}{filtroTienda}";
                    using var cmdBase = new SqlCommand(sqlBase, cn);
                    cmdBase.Parameters.AddWithValue("@desde", desde.Date);
                    cmdBase.Parameters.AddWithValue("@hasta", hasta.Date);
                    baseTotal = SafeDec(cmdBase.ExecuteScalar());
                }
                catch { /* si falla la base, se usa la suma de las filas devueltas */ }

                using var cmd = new SqlCommand(TopArticulosSql(s, filtroTienda,
                    PiezasVendidasSql.UsarVista(cn)), cn);
                // TOP (@top) takes the limit as a parameter. A value of 0 returns no rows.
                cmd.Parameters.AddWithValue("@top", top);
                cmd.Parameters.AddWithValue("@desde", desde.Date);
                cmd.Parameters.AddWithValue("@hasta", hasta.Date);
                dt = ConsultaSqlDiag.Llenar(cmd, nameof(TableroBiService));

                // Columnas calculadas: PctContrib = % que aporta la línea al total del periodo,
                // PctAcum = acumulado fila a fila (Pareto) y Clase = A/B/C según ese acumulado.
                dt.Columns.Add("PctContrib", typeof(decimal));
                dt.Columns.Add("PctAcum", typeof(decimal));
                dt.Columns.Add("Clase", typeof(string));

                // Si el total del periodo no se obtuvo o vino en 0, se normaliza sobre la suma
                // de las filas devueltas.
                decimal totalBase = baseTotal > 0 ? baseTotal : 0m;
                if (totalBase <= 0)
                {
                    foreach (DataRow r in dt.Rows) totalBase += SafeDec(r["Venta"]);
                }

                decimal acumulado = 0m;
                foreach (DataRow r in dt.Rows)
                {
                    decimal venta = SafeDec(r["Venta"]);
                    // Each share is rounded before it is added, so the running total adds up
                    // rounded values. With several rows it can end slightly above or below 100.
                    decimal pct = totalBase > 0 ? Math.Round(venta / totalBase * 100m, 2) : 0m;
                    decimal prevAcum = acumulado;
                    acumulado += pct;

                    r["PctContrib"] = pct;
                    r["PctAcum"] = Math.Round(acumulado, 2);
                    // Clasificación ABC del acumulado PREVIO (la línea que rebasa el 80 queda en B, etc.).
                    r["Clase"] = IxriZo.Core.Inventario.ConteoCiclicoPlan
                        .Clasificar(prevAcum, 80m, 95m).ToString();
                }
            }
            catch (Exception ex) { AppLogger.Debug("[TableroBi] TopArticulos: " + ex.Message); }
            return dt;
        }

        /// <summary>
        /// SQL del top de artículos; el caller aporta <paramref name="filtroTienda"/> ya formado
        /// y si la vista de piezas vendidas está disponible.
        /// Parámetros: @top, @desde, @hasta.
        /// </summary>
        internal static string TopArticulosSql(EstadisticasSchemaHelper.SchemaMap s,
            string filtroTienda, bool conVistaPiezas)
        {
            // Con la vista de piezas vendidas, cantidad y venta se toman del renglón
            // unido a la vista (alias pv).
            string R(string expr) => PiezasVendidasSql.DelRenglon(expr, "pv");
            // The piece-sales view is used only when it is enabled and the schema allows it.
            // Quantity and sale then come from the line joined to the view, and lines without a
            // loose sale are dropped by HAVING.
            if (PiezasVendidasSql.Habilitada(conVistaPiezas)
                && TopArticulosEstadisticaSql.PuedeUsarVista(s))
            {
                string or = PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea",
                    "dv.IdArticulo", "dv.Cantidad", "pv");
                return $@"
SELECT TOP (@top)
       {s.ArticulosClaveExpr}                  AS Clave,
       a.[{s.ArticulosNombreCol}]              AS Articulo,
       SUM({R($"dv.[{s.DetalleCantidadCol}]")})        AS Cantidad,
       {PiezasVendidasSql.ColumnasNuevas("pv")},
       SUM({R($"dv.[{s.DetalleTotalCol}]")})           AS Venta
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}]   dv ON dv.[{s.DetalleVentaIdCol}]   = v.[{s.VentasIdCol}]
{or}
INNER JOIN [{s.ArticulosTable}] a  ON a.[{s.ArticulosIdCol}]       = pv.IdArticulo
WHERE v.[{s.VentasFechaCol}] >= @desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @hasta)
  AND {s.VentasNoCancelCondition}{filtroTienda}
GROUP BY {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}]
HAVING {PiezasVendidasSql.TieneVentaSuelta("pv")}
ORDER BY Venta DESC";
            }

            return $@"
SELECT TOP (@top)
       {s.ArticulosClaveExpr}                  AS Clave,
       a.[{s.ArticulosNombreCol}]              AS Articulo,
       SUM(dv.[{s.DetalleCantidadCol}])        AS Cantidad,
       SUM(dv.[{s.DetalleTotalCol}])           AS Venta
FROM [{s.VentasTable}] v
INNER JOIN [{s.DetalleTable}]   dv ON dv.[{s.DetalleVentaIdCol}]   = v.[{s.VentasIdCol}]
INNER JOIN [{s.ArticulosTable}] a  ON a.[{s.ArticulosIdCol}]       = dv.[{s.DetalleArticuloIdCol}]
WHERE v.[{s.VentasFechaCol}] >= @desde AND v.[{s.VentasFechaCol}] < DATEADD(DAY, 1, @hasta)
  AND {s.VentasNoCancelCondition}{filtroTienda}
GROUP BY {s.ArticulosClaveExpr}, a.[{s.ArticulosNombreCol}]
ORDER BY Venta DESC";
        }

        /// <summary>
        /// Null and DBNull both read as 0, so empty aggregates and missing values never throw.
        /// </summary>
        private static decimal SafeDec(object o) =>
            o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o);
    }
}
