/*
 * Builds a delivery report per delivery person over a date range, optionally narrowed to one
 * person and always passed through a store filter fragment on p.IdTienda. Consultar is the single
 * entry point, reached from the button or F5. It checks the schema first, then fills a tree built
 * in memory and three grids from SQL. Each query opens its own connection and re-reads the same
 * shared inputs: the two date editors and the person lookup. After loading, it applies number
 * formats and removes footer and group totals from columns where a sum would mislead.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IxriZo.Pedidos;

/// <summary>Reparto – analíticas (parte b): cuánto hace cada repartidor: entregados, no entregados,
/// importe cobrado y los minutos que toma cada entrega (asignación → cierre).</summary>
public sealed partial class FrmReporteRepartos : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// InitializeComponent must run first, because ConfigurarUi writes to editors it creates.
    /// </summary>
    public FrmReporteRepartos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The default range runs from 30 days before today through today. Both ends are inclusive
        // because every query compares dates with >= and <=.
        var hoy = HorarioSistema.Ahora().Date;
        _dtDesde.EditValue = hoy.AddDays(-30);
        _dtHasta.EditValue = hoy;
        // The lookup's value is IdUsuario. Every query applies the person filter only when
        // EditValue is an int greater than zero. An empty lookup shows its null text and reports
        // all people.
        _cboRepartidor.Properties.DisplayMember = "Nombre";
        _cboRepartidor.Properties.ValueMember = "IdUsuario";

        // These calls run on views that have no columns yet. AplicarFormatoYTotales calls the
        // helper again after each load, once the views have columns.
        GridViewHelper.AplicarTodasMejoras(_vistaResumen);
        GridViewHelper.AplicarTodasMejoras(_vistaFormas);
        GridViewHelper.AplicarTodasMejoras(_vistaDetalle);
    }

    private void FrmReporteRepartos_Load(object sender, EventArgs e)
    {
        // The list of people is loaded once, when the form loads. Later queries do not refresh it.
        _cboRepartidor.Properties.DataSource = PedidosService.ObtenerRepartidores();
    }

    private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

    private void FrmReporteRepartos_KeyDown(object sender, KeyEventArgs e)
    {
        // This fires from any focused control because the form sets KeyPreview. Marking the key as
        // handled stops further processing of F5.
        if (e.KeyCode == Keys.F5) { Consultar(); e.Handled = true; }
    }

    private void Consultar()
    {
        // When the probe says the module is missing, only the status label changes. The tree and
        // grids keep whatever a previous run showed.
        var probe = PedidosService.SondearEsquema();
        if (!probe.Disponible)
        {
            _lblEstado.Text = SondaEsquema.Texto(probe, "Esta base todavía no tiene el módulo de reparto.");
            return;
        }
        try
        {
            // The tree loads first, then the three grids. If a later query throws, the earlier
            // controls already hold new data and the rest keep old data. The error is logged and
            // shown, and the finally block restores the cursor.
            Cursor = Cursors.WaitCursor;
            ConsultarArbol();
            _gridResumen.DataSource = ConsultarResumen();
            _gridFormas.DataSource  = ConsultarPorFormaDePago();
            _gridDetalle.DataSource = ConsultarDetalle();
            _vistaResumen.BestFitColumns();
            _vistaFormas.BestFitColumns();
            _vistaDetalle.BestFitColumns();
            AplicarFormatoYTotales();
            // Both counts come from the grid views, not from the DataTables, so they reflect what
            // the views currently show.
            _lblEstado.Text = $"{_vistaResumen.RowCount} repartidor(es), {_vistaDetalle.RowCount} reparto(s) en el periodo.";
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Registrar("FrmReporteRepartos.Consultar", ex);
            XtraMessageBox.Show("No se pudo consultar: " + ex.Message, "Repartos", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>1) Formato de las columnas numéricas 2) quitar la suma donde no corresponde:
    /// los tiempos de entrega y los conteos no se totalizan.</summary>
    private void AplicarFormatoYTotales()
    {
        // Cobros por forma: las ventas son un conteo de documentos (no pesos).
        var cVentas = _vistaFormas.Columns.ColumnByFieldName("Ventas");
        // If the column is missing, no format is applied and nothing fails.
        if (cVentas != null) { cVentas.DisplayFormat.FormatType = FormatType.Numeric; cVentas.DisplayFormat.FormatString = "#,##0"; }

        // SinSuma runs after the helper, so it removes any Sum or Average items present at that
        // point. Swapping the order would leave whatever the helper adds.
        GridViewHelper.AplicarTodasMejoras(_vistaResumen);
        GridViewHelper.AplicarTodasMejoras(_vistaFormas);
        GridViewHelper.AplicarTodasMejoras(_vistaDetalle);

        // Field names must match the SQL aliases exactly. An unknown name finds no column and is
        // skipped.
        SinSuma(_vistaResumen, "Minutos promedio");
        SinSuma(_vistaFormas,  "Ventas");
        SinSuma(_vistaDetalle, "Total del pedido", "Minutos");
    }

    /// <summary>Retira de cada campo las sumas y promedios de pie y sus resúmenes de grupo.</summary>
    private static void SinSuma(DevExpress.XtraGrid.Views.Grid.GridView vista, params string[] campos)
    {
        // For each field, footer items are removed only when they are Sum or Average, so Count and
        // other types stay. Group summaries for the field are removed whatever their type.
        foreach (var campo in campos)
        {
            // ToList copies the matches before removal, so the summary collection is not changed
            // while it is being enumerated.
            var col = vista.Columns.ColumnByFieldName(campo);
            if (col != null)
                foreach (var s in col.Summary.Cast<DevExpress.XtraGrid.GridColumnSummaryItem>()
                              .Where(s => s.SummaryType == DevExpress.Data.SummaryItemType.Sum
                                       || s.SummaryType == DevExpress.Data.SummaryItemType.Average)
                              .ToList())
                    col.Summary.Remove(s);
            // This step runs even when the column was not found. The match is ordinal, so letter
            // case must agree.
            foreach (var g in vista.GroupSummary.Cast<DevExpress.XtraGrid.GridSummaryItem>()
                          .Where(g => string.Equals(g.FieldName, campo, StringComparison.Ordinal)).ToList())
                vista.GroupSummary.Remove(g);
        }
    }

    /// <summary>Totales por repartidor en el periodo: cuánto salió a reparto, cuánto se entregó, cuánto
    /// no se pudo y cuánto se cobró. El importe cobrado es la suma de las ventas que generó.</summary>
    private DataTable ConsultarResumen()
    {
        // The same int test decides whether @rep is added below. The SQL text and its parameters
        // stay in step.
        var filtroRep = _cboRepartidor.EditValue is int id && id > 0 ? " AND pr.IdUsuario = @rep" : "";
        var filtroTienda = Consultas.ReporteFiltros.FiltroTiendaCandado("p.IdTienda");

        // Rows are grouped by display name, so users with the same name share one row. COUNT(*)
        // counts assignment rows, so a reassigned order counts once per assignment. En curso means
        // no close date and a status that is not final. AVG over integer minutes returns an
        // integer: closings of 10 and 15 minutes give 12. Open assignments are left out of the
        // average. CAST to DATE makes @hasta cover that whole day.
        var sql = @"
SELECT ISNULL(u.Nombre, ISNULL(u.Usuario,'')) AS Repartidor,
       COUNT(*)                                                          AS [Asignados],
       SUM(CASE WHEN ISNULL(ep.EsEntregado,0) = 1 THEN 1 ELSE 0 END)     AS [Entregados],
       SUM(CASE WHEN ISNULL(ep.EsParcial,0)   = 1 THEN 1 ELSE 0 END)     AS [Parciales],
       SUM(CASE WHEN ISNULL(ep.EsRechazado,0) = 1 THEN 1 ELSE 0 END)     AS [No entregados],
       SUM(CASE WHEN pr.FechaCierre IS NULL AND ISNULL(ep.EsFinal,0) = 0 THEN 1 ELSE 0 END) AS [En curso],
       ISNULL(SUM(v.Total), 0)                                           AS [Importe cobrado],
       AVG(CASE WHEN pr.FechaCierre IS NOT NULL
                THEN DATEDIFF(MINUTE, pr.FechaAsignacion, pr.FechaCierre) END) AS [Minutos promedio]
  FROM dbo.PedidoRepartidor pr
  JOIN dbo.Pedidos          p  ON p.IdPedido = pr.IdPedido
  LEFT JOIN dbo.Usuarios      u  ON u.IdUsuario = pr.IdUsuario
  LEFT JOIN dbo.EstatusPedido ep ON ep.IdEstatusPedido = pr.IdEstatusPedido
  LEFT JOIN dbo.Ventas        v  ON v.IdVenta = pr.IdVenta AND ISNULL(v.Cancelada,0) = 0
 WHERE CAST(pr.FechaAsignacion AS DATE) >= @desde
   AND CAST(pr.FechaAsignacion AS DATE) <= @hasta" + filtroRep + filtroTienda + @"
 GROUP BY ISNULL(u.Nombre, ISNULL(u.Usuario,''))
 ORDER BY [Entregados] DESC, Repartidor";

        using var con = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, con);
        // .Date drops the time part and the parameter is typed Date, so only calendar days are
        // compared.
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = _dtDesde.DateTime.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = _dtHasta.DateTime.Date;
        if (_cboRepartidor.EditValue is int idr && idr > 0) cmd.Parameters.AddWithValue("@rep", idr);

        var dt = new DataTable();
        // The connection is already open and is disposed when the method returns.
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    /// <summary>Cobros por forma de pago y repartidor.
    /// La columna <b>Va en el cajón</b> indica si el cobro debe contarse como efectivo: sale de las
    /// banderas de la forma de pago, no del nombre, porque la forma puede llamarse de cualquier modo.</summary>
    private DataTable ConsultarPorFormaDePago()
    {
        var filtroRep = _cboRepartidor.EditValue is int id && id > 0 ? " AND pr.IdUsuario = @rep" : "";
        var filtroTienda = Consultas.ReporteFiltros.FiltroTiendaCandado("p.IdTienda");
        // The same expression is inserted into both SELECT and GROUP BY. The two must stay
        // identical for the grouping to be valid.
        var esEfectivo = IxriZo.Cajas.FormasPagoFlags.ExprEsEfectivo("fp");

        // Inner joins keep only assignments that have a non-cancelled sale with at least one
        // payment. A sale with several payments in one form yields several rows, hence
        // COUNT(DISTINCT). A payment with no matching form is grouped as SIN FORMA.
        var sql = $@"
SELECT ISNULL(u.Nombre, ISNULL(u.Usuario,''))                 AS [Repartidor],
       ISNULL(fp.Nombre, 'SIN FORMA')                         AS [Forma de pago],
       CASE WHEN {esEfectivo} THEN 'Sí' ELSE 'No' END         AS [Va en el cajón],
       COUNT(DISTINCT v.IdVenta)                              AS [Ventas],
       ISNULL(SUM(pg.Monto), 0)                               AS [Cobrado]
  FROM dbo.PedidoRepartidor pr
  JOIN dbo.Pedidos    p  ON p.IdPedido = pr.IdPedido
  JOIN dbo.Ventas     v  ON v.IdVenta  = pr.IdVenta AND ISNULL(v.Cancelada,0) = 0
  JOIN dbo.Pagos      pg ON pg.IdVenta = v.IdVenta
  LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = pg.IdFormaPago
  LEFT JOIN dbo.Usuarios   u  ON u.IdUsuario    = pr.IdUsuario
 WHERE CAST(pr.FechaAsignacion AS DATE) >= @desde
   AND CAST(pr.FechaAsignacion AS DATE) <= @hasta{filtroRep}{filtroTienda}
 GROUP BY ISNULL(u.Nombre, ISNULL(u.Usuario,'')), ISNULL(fp.Nombre, 'SIN FORMA'),
          CASE WHEN {esEfectivo} THEN 'Sí' ELSE 'No' END
 ORDER BY [Repartidor], [Forma de pago]";

        using var con = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, con);
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = _dtDesde.DateTime.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = _dtHasta.DateTime.Date;
        if (_cboRepartidor.EditValue is int idr && idr > 0) cmd.Parameters.AddWithValue("@rep", idr);

        var dt = new DataTable();
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    /// <summary>
    /// Árbol repartidor → pedido → artículos, con subtotales de pedido y totales por repartidor.
    /// Un solo query: cada repartidor arma un nodo, cada pedido un subnodo y los artículos cuelgan
    /// de su pedido. Las filas de resumen llevan <c>EsResumen</c> en verdadero y se pintan en negritas.
    /// </summary>
    private void ConsultarArbol()
    {
        // Rows.Add below fills values by position, so this column order is the order every Add
        // must follow.
        var dt = new DataTable();
        dt.Columns.Add("Id",        typeof(long));
        dt.Columns.Add("IdPadre",   typeof(long));
        dt.Columns.Add("Concepto",  typeof(string));
        dt.Columns.Add("Cliente",   typeof(string));
        dt.Columns.Add("Estatus",   typeof(string));
        dt.Columns.Add("Cantidad",        typeof(decimal));
        dt.Columns.Add("Precio unitario", typeof(decimal));
        dt.Columns.Add("Descuento",       typeof(decimal));
        dt.Columns.Add("Total",           typeof(decimal));
        dt.Columns.Add("EsResumen", typeof(bool));

        var filtroRep = _cboRepartidor.EditValue is int id && id > 0 ? " AND pr.IdUsuario = @rep" : "";
        var filtroTienda = Consultas.ReporteFiltros.FiltroTiendaCandado("p.IdTienda");

        using var con = SqlConnectionFactory.OpenNew();
        // The detail table name is resolved at run time on the same open connection. When it is
        // empty, the tree is bound to the empty table and no columns are rebuilt.
        var tabla = PedidosService.ResolverTablaDetalle(con);
        if (tabla.Length == 0) { _arbol.DataSource = dt; return; }

        // Only active assignments are read here, unlike the other three queries. The status comes
        // from the order, not from the assignment. The item name falls back to the description and
        // then to the id as text. The ORDER BY decides the order in which nodes are created.
        var sql = $@"
SELECT ISNULL(u.Nombre, ISNULL(u.Usuario,'(sin repartidor)')) AS Repartidor,
       p.IdPedido, p.Folio, ISNULL(cl.Nombre,'') AS Cliente,
       ISNULL(ep.Nombre,'') AS Estatus,
       ISNULL(a.Nombre, ISNULL(a.Descripcion, CAST(d.IdArticulo AS NVARCHAR(20)))) AS Articulo,
       ISNULL(d.Cantidad,0)  AS Cantidad,
       ISNULL(d.Descuento,0) AS Descuento,
       ISNULL(d.Total,0)     AS Total
  FROM dbo.PedidoRepartidor pr
  JOIN dbo.Pedidos p      ON p.IdPedido = pr.IdPedido
  JOIN dbo.[{tabla}] d ON d.IdPedido = p.IdPedido
  LEFT JOIN dbo.Usuarios      u  ON u.IdUsuario  = pr.IdUsuario
  LEFT JOIN dbo.Clientes      cl ON cl.IdCliente = p.IdCliente
  LEFT JOIN dbo.EstatusPedido ep ON ep.IdEstatusPedido = p.IdEstatusPedido
  LEFT JOIN dbo.Articulos     a  ON a.IdArticulo = d.IdArticulo
 WHERE pr.Activo = 1
   AND CAST(pr.FechaAsignacion AS DATE) >= @desde
   AND CAST(pr.FechaAsignacion AS DATE) <= @hasta" + filtroRep + filtroTienda + @"
 ORDER BY Repartidor, p.Folio, d.Linea";

        using var cmd = new SqlCommand(sql, con);
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = _dtDesde.DateTime.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = _dtHasta.DateTime.Date;
        if (_cboRepartidor.EditValue is int idR && idR > 0) cmd.Parameters.AddWithValue("@rep", idR);

        // Agrupa en .NET (repartidor → pedido) y arma las filas de resumen sintéticas.
        var porRepartidor = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // porPedido maps an order id to its tree row id. filasPorId maps tree ids to DataRows, so
        // totals can be written into the rows later.
        var porPedido = new Dictionary<int, long>();
        var filasPorId = new Dictionary<long, DataRow>();

        // Acumulador por fila de resumen: subtotal de pedido y total por repartidor.
        var acumulado = new Dictionary<long, (decimal Cant, decimal Desc, decimal Total)>();
        // Adds one line's quantity, discount and total into the running tuple for a summary row,
        // starting from zeros.
        void Acumular(long id, decimal cant, decimal desc, decimal total)
        {
            var a = acumulado.TryGetValue(id, out var acc) ? acc : (0m, 0m, 0m);
            acumulado[id] = (a.Item1 + cant, a.Item2 + desc, a.Item3 + total);
        }

        // One counter feeds every row id, so ids are unique across all levels. Example: person A
        // gives 1, its order gives 2, and the order's two lines give 3 and 4. A second order for A
        // gives 5.
        long seq = 1;
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
            {
                // Reader ordinals follow the SELECT list: 0 person, 1 order id, 2 folio, 3 client,
                // 4 status, 5 item, 6 quantity, 7 discount, 8 total.
                var rep = rd.GetString(0);
                var idPed = rd.GetInt32(1);
                var cant = rd.GetDecimal(6);
                var desc = rd.GetDecimal(7);
                var tot  = rd.GetDecimal(8);

                // The dictionary ignores case, so names that differ only in case share one node.
                // The node starts with zeros that are overwritten once reading ends.
                if (!porRepartidor.TryGetValue(rep, out long idRep))
                {
                    idRep = seq++;
                    porRepartidor[rep] = idRep;
                    filasPorId[idRep] = dt.Rows.Add(idRep, DBNull.Value, rep, "", "",
                                                    0m, DBNull.Value, 0m, 0m, false);
                }
                // An order node is created under the person on the first row where that order
                // appears.
                if (!porPedido.TryGetValue(idPed, out long idPedFila))
                {
                    idPedFila = seq++;
                    porPedido[idPed] = idPedFila;
                    filasPorId[idPedFila] = dt.Rows.Add(idPedFila, idRep, rd.GetString(2), rd.GetString(3),
                                                        rd.GetString(4), 0m, DBNull.Value, 0m, 0m, false);
                }
                // Precio unitario: total de la línea entre la cantidad.
                var precio = cant > 0m ? Math.Round(tot / cant, 2, MidpointRounding.AwayFromZero) : 0m;
                dt.Rows.Add(seq++, idPedFila, rd.GetString(5), "", "",
                            cant, precio, desc, tot, false);
                // Each line counts toward both its order and its person, so the two levels stay
                // consistent.
                Acumular(idPedFila, cant, desc, tot);
                Acumular(idRep, cant, desc, tot);
            }

        // Llena las filas ya creadas sin re-insertarlas.
        foreach (var (idFila, a) in acumulado)
        {
            // These are the header rows created during reading. Updating them in place lets the
            // order and person nodes show their own totals.
            var dr = filasPorId[idFila];
            dr["Cantidad"]  = a.Cant;
            dr["Descuento"] = a.Desc;
            dr["Total"]     = a.Total;
        }

        // A subtotal row is added as a child of each order, after all its item rows, using the
        // values just written to the header.
        foreach (var idPedFila in porPedido.Values)
        {
            var d = filasPorId[idPedFila];
            dt.Rows.Add(seq++, idPedFila, "── Subtotal del documento ──", "", "",
                        d["Cantidad"], DBNull.Value, d["Descuento"], d["Total"], true);
        }

        // Each person gets a total row as a child, added after all of that person's orders.
        foreach (var (rep, idRep) in porRepartidor)
        {
            var d = filasPorId[idRep];
            dt.Rows.Add(seq++, idRep, $"── Total de {rep} ──", "", "",
                        d["Cantidad"], DBNull.Value, d["Descuento"], d["Total"], true);
        }

        // Total general: la suma de los repartidores.
        if (porRepartidor.Count > 0)
        {
            decimal cantTotal = 0, descTotal = 0, tot = 0;
            foreach (var idRep in porRepartidor.Values)
            {
                var a = acumulado.TryGetValue(idRep, out var acc) ? acc : (0m, 0m, 0m);
                cantTotal += a.Item1; descTotal += a.Item2; tot += a.Item3;
            }
            dt.Rows.Add(seq++, DBNull.Value, "TOTAL GENERAL", "", "",
                        cantTotal, DBNull.Value, descTotal, tot, true);
        }

        // PopulateColumns rebuilds the columns from the new table on every run. Hiding Id, IdPadre
        // and EsResumen must follow it.
        _arbol.DataSource = dt;
        _arbol.PopulateColumns();
        // Oculta las columnas técnicas.
        foreach (TreeListColumn c in _arbol.Columns)
            c.Visible = !(c.FieldName is "Id" or "IdPadre" or "EsResumen");
        // Expands the root-level nodes, so each person's orders and totals are visible.
        _arbol.ExpandToLevel(0);
        _arbol.BestFitColumns();
    }

    private void ArbolNodeCellStyle(object? sender, GetCustomNodeCellStyleEventArgs e)
    {
        // Nodes without a bool EsResumen, including null or DBNull values, are treated as normal
        // rows and keep their font.
        var row = e.Node?.GetValue("EsResumen");
        if (row is not bool esResumen) esResumen = false;
        if (esResumen)
            e.Appearance.Font = new System.Drawing.Font(e.Appearance.Font, System.Drawing.FontStyle.Bold);
    }

    /// <summary>La matriz: una fila por reparto, para contestar "¿quién entregó este pedido y en cuánto
    /// tiempo?". Los minutos van desde la asignación hasta que cerró.</summary>
    private DataTable ConsultarDetalle()
    {
        // One row per assignment, including inactive ones, which are marked Reasignado. Minutes
        // stay null until the assignment closes. Status here comes from the assignment, not from
        // the order as in the tree. Rows are listed newest first.
        var filtroRep = _cboRepartidor.EditValue is int id && id > 0 ? " AND pr.IdUsuario = @rep" : "";
        var filtroTienda = Consultas.ReporteFiltros.FiltroTiendaCandado("p.IdTienda");

        var sql = @"
SELECT p.Folio                                          AS [Pedido],
       ISNULL(u.Nombre, ISNULL(u.Usuario,''))           AS [Repartidor],
       ISNULL(cl.Nombre,'')                             AS [Cliente],
       pr.FechaAsignacion                               AS [Asignado],
       pr.FechaSalida                                   AS [Salió],
       pr.FechaCierre                                   AS [Cerró],
       CASE WHEN pr.FechaCierre IS NOT NULL
            THEN DATEDIFF(MINUTE, pr.FechaAsignacion, pr.FechaCierre) END AS [Minutos],
       ISNULL(ep.Nombre,'')                             AS [Estatus],
       ISNULL(mn.Nombre,'')                             AS [Motivo],
       p.Total                                          AS [Total del pedido],
       ISNULL(v.Total, 0)                               AS [Cobrado],
       ISNULL(v.Folio,'')                               AS [Venta],
       CASE WHEN pr.Activo = 1 THEN '' ELSE 'Reasignado' END AS [Nota],
       ISNULL(p.EntregaDireccion,'')                    AS [Dirección]
  FROM dbo.PedidoRepartidor pr
  JOIN dbo.Pedidos          p  ON p.IdPedido = pr.IdPedido
  LEFT JOIN dbo.Usuarios         u  ON u.IdUsuario = pr.IdUsuario
  LEFT JOIN dbo.Clientes         cl ON cl.IdCliente = p.IdCliente
  LEFT JOIN dbo.EstatusPedido    ep ON ep.IdEstatusPedido = pr.IdEstatusPedido
  LEFT JOIN dbo.MotivosNoEntrega mn ON mn.IdMotivoNoEntrega = pr.IdMotivoNoEntrega
  LEFT JOIN dbo.Ventas           v  ON v.IdVenta = pr.IdVenta AND ISNULL(v.Cancelada,0) = 0
 WHERE CAST(pr.FechaAsignacion AS DATE) >= @desde
   AND CAST(pr.FechaAsignacion AS DATE) <= @hasta" + filtroRep + filtroTienda + @"
 ORDER BY pr.FechaAsignacion DESC";

        using var con = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, con);
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = _dtDesde.DateTime.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = _dtHasta.DateTime.Date;
        if (_cboRepartidor.EditValue is int idr && idr > 0) cmd.Parameters.AddWithValue("@rep", idr);

        // Same date and person filtering as the summary, so the row count in the status label
        // matches the assignments counted there.
        var dt = new DataTable();
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }
}
