/*
 * Builds a purchase suggestion for each article in each warehouse from stock, minimum, maximum,
 * recent sales and open purchase orders. It shows the result in a grid and turns chosen rows into
 * a draft purchase order. Consultar reads the filters on the UI thread into a Filtros record and
 * runs Leer on a worker thread with its own connection. Leer probes which tables and columns the
 * database has, turns them into SQL fragments and passes them to SugeridoSql. The Resultado goes
 * back to Pintar or to a status message. _conSugerido and _diasConsultados carry what the last
 * query showed into PonerOcupado and GenerarOrden.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Consultas
{
    /// <summary>
    ///     Reporte «Qué conviene comprar»: artículo por artículo, almacén por
    ///     almacén, lo que falta para llevar el inventario desde el mínimo hasta el máximo,
    ///     con la venta de los últimos N días completos como referencia de cuánto rota.
    ///
    ///     Usa los datos que el sistema ya tiene por artículo en cada almacén:
    ///       · Existencia       — dbo.Existencias.Existencia.
    ///       · Mínimo           — dbo.Existencias.ExistenciaMinima.
    ///       · Máximo           — dbo.Existencias.ExistenciaMaxima cuando existe la columna; si
    ///                            no, el doble del mínimo.
    ///       · Venta del período — dbo.Ventas (sin canceladas) de los últimos N días completos,
    ///                            separada por almacén con el movimiento de inventario de la venta
    ///                            cuando la base lo registra.
    ///       · En pedido        — lo pedido y no recibido en órdenes en Borrador, Enviada o Aprobada.
    ///
    ///     Desde aquí se arma la orden de compra, que requiere FUNC_COMPRAS_CREAR.
    /// </summary>
    public sealed class FrmReporteSugeridoCompra : XtraForm
    {
        // Título y texto permanente del botón; el diseño de la forma también los usa.
        private const string Titulo = "Qué conviene comprar";
        /// <summary>
        /// PonerOcupado puts this text back on the button once a query ends, replacing the busy
        /// caption it shows while the query runs.
        /// </summary>
        private const string TextoConsultar = "Consultar";

        // Cuando un artículo NO tiene proveedor asociado, su lectura lo marca con 0
        // en vez de dejarlo en NULL; en el filtro de proveedores es «(Sin proveedor asignado)».
        private const int SinProveedor = 0;

        // Qué se está mostrando, para que la orden use exactamente los mismos días
        // aunque se cambien los filtros sin volver a consultar.
        private bool _consultando;
        /// <summary>
        /// Set only in Pintar. GenerarOrden writes it into the order notes, so the notes name the
        /// days actually shown even if spDias changed after the query.
        /// </summary>
        private int _diasConsultados;
        /// <summary>
        /// Count of grid rows with Sugerido &gt; 0. PonerOcupado enables the order button only when
        /// this is positive. Vaciar resets it to 0.
        /// </summary>
        private int _conSugerido;

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpCeldaDias;
        private LabelControl lblDias;
        private SpinEdit spDias;
        private CheckEdit chkBajoMin;
        private CheckEdit chkNetoPedido;
        private TableLayoutPanel tlpCeldaAlmacenes;
        private LabelControl lblAlmacenes;
        private CheckedComboBoxEdit cboAlmacenes;
        private TableLayoutPanel tlpCeldaProveedor;
        private LabelControl lblProveedor;
        private CheckedComboBoxEdit cboProveedores;
        private SimpleButton btnConsultar;
        private SimpleButton btnOrden;
        private LabelControl lblEstado;
        private GridControl grid;
        private GridView view;

        public FrmReporteSugeridoCompra()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it restyles controls that InitializeComponent
            // creates.
            ConfigurarUi();
        }

        // La configuración visual va en el constructor, no en Load.
        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnConsultar);
            IxriZo.Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmReporteSugeridoCompra_Load(object sender, EventArgs e)
        {
            try
            {
                // Both lists are filled before the first query. A failure here leaves the filters
                // empty but keeps the form open, with the error shown to the user.
                ReporteFiltros.CargarAlmacenes(cboAlmacenes);
                CargarProveedores();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteSugeridoCompra.Load",
                    "No se pudieron cargar los almacenes y los proveedores del filtro.", ex);
            }
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();
        private void btnOrden_Click(object sender, EventArgs e) => GenerarOrden();

        private void CargarProveedores()
        {
            // The shared helper fills the list first. The extra row below is added afterwards, on
            // top of whatever data source the helper set.
            ReporteFiltros.CargarProveedores(cboProveedores);

            // El filtro incluye el renglón «(Sin proveedor asignado)»: los artículos sin
            // proveedor son los que más fácilmente se dejan de pedir.
            if (cboProveedores.Properties.DataSource is not DataTable t)
                return;
            // The extra row is inserted only when the data source is a DataTable with Id and
            // Nombre columns. Otherwise the filter has no «(Sin proveedor asignado)» entry.
            if (t.Columns.Contains("Id") && t.Columns.Contains("Nombre"))
            {
                var fila = t.NewRow();
                fila["Id"] = SinProveedor;
                fila["Nombre"] = "(Sin proveedor asignado)";
                // Inserted at position 0 so the no-supplier entry is listed first, ahead of the
                // real suppliers.
                t.Rows.InsertAt(fila, 0);
            }
        }

        // Los filtros que rigen la consulta, leídos de la UI antes de salir del hilo de la UI.
        private sealed record Filtros(int Dias, bool SoloBajoMinimo, bool DescontarPedido,
            List<int> Proveedores, string CandadoExistencias, string CandadoMovimiento,
            string CandadoTiendaVenta, MotivoSinCifras SinVentasConTienda,
            MotivoSinCifras SinVentasSinTienda);

        // Lo que sale de la lectura fuera de la UI. Si falta algo para que el
        // sugerido valga, viene con su motivo y la tabla va vacía.
        private sealed record Resultado(
            bool SinMinimos,
            DataTable Tabla,
            bool TieneMax,
            bool PorAlmacen,
            bool HayRelacionProveedor,
            bool HayPedido,
            bool ConVistaPiezas,
            MotivoSinCifras SinVentas = MotivoSinCifras.Ninguno);

        private async void Consultar()
        {
            // Blocks a second query while one is running. This matters because the method is async
            // void and the button could otherwise fire again before the first read finishes.
            if (_consultando)
                return;

            // The spin editor is limited to 1–3650 and does not take fractions, so the cast keeps
            // the whole value. The check below covers a value below 1 anyway.
            int dias = (int)spDias.Value;
            if (dias < 1)
            {
                XtraMessageBox.Show(this,
                    "Capture cuántos días de venta se analizan (de 1 a 3,650) y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Sin inventario consultable no hay sugerido que mostrar.
            MotivoSinCifras motivoInv = ReporteFiltros.MotivoSinInventario(true);
            // When inventory cannot be read in the current franchise scope, the grid is cleared
            // and the reason is shown without going to the database.
            if (motivoInv != MotivoSinCifras.Ninguno)
            {
                Vaciar();
                Pie(FranquiciaAlcance.Aviso(motivoInv), true);
                return;
            }

            // Los candados de franquicia se arman aquí, con la selección de almacenes
            // que se ve en pantalla.
            var filtros = new Filtros(
                Dias: dias,
                SoloBajoMinimo: chkBajoMin.Checked,
                DescontarPedido: chkNetoPedido.Checked,
                Proveedores: ReporteFiltros.Seleccionados(cboProveedores),
                CandadoExistencias: ReporteFiltros.CandadoFranquicia(
                    null, null, "e.IdAlmacen", cboAlmacenes, sinDimensionDeTienda: false),
                CandadoMovimiento: ReporteFiltros.CandadoFranquicia(
                    null, null, "mi.id_almacen", cboAlmacenes, sinDimensionDeTienda: false),
                CandadoTiendaVenta: ReporteFiltros.FiltroTiendaCandado("v.IdTienda"),
                SinVentasConTienda: ReporteFiltros.MotivoSinVentas(true),
                SinVentasSinTienda: ReporteFiltros.MotivoSinVentas(false));

            // Set before the first await and cleared in finally, so the guard above holds for the
            // whole read, including when it fails.
            _consultando = true;
            PonerOcupado(true);
            Pie("Consultando…", neutro: false);

            try
            {
                // Leer runs on a thread-pool thread. The await returns to the UI thread, so the
                // code after it may update controls.
                var res = await Task.Run(() => Leer(filtros));

                // The form may have been closed while the query ran. In that case nothing is
                // painted on disposed controls.
                if (IsDisposed)
                    return;

                // The no-minimum case is shown both in the status line and in a message box,
                // because without minimums the report has no meaning at all.
                if (res.SinMinimos)
                {
                    Vaciar();
                    Pie("Esta base no maneja mínimos por almacén (Existencias.ExistenciaMinima), que es de donde sale el sugerido de compra.", neutro: true);
                    XtraMessageBox.Show(this,
                        "Esta base no maneja mínimos por almacén (Existencias.ExistenciaMinima), que es de donde sale el sugerido de compra.",
                        "Sin mínimos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (res.SinVentas != MotivoSinCifras.Ninguno)
                {
                    Vaciar();
                    Pie(FranquiciaAlcance.Aviso(res.SinVentas), neutro: true);
                    return;
                }

                // Pintar sets _conSugerido before the finally block runs PonerOcupado(false). That
                // order is what enables the order button after a query that found rows to buy.
                Pintar(res, filtros);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                    return;
                Vaciar();
                // The error context records the filters that were used, so a report of the failure
                // can be reproduced from its reference number.
                var folio = ErroresUi.Mostrar(this, "FrmReporteSugeridoCompra.Consultar",
                    "No se pudo consultar qué conviene comprar.", ex,
                    contexto: $"dias {filtros.Dias}, bajo minimo {filtros.SoloBajoMinimo}, " +
                              $"descontar pedido {filtros.DescontarPedido}, proveedores [{string.Join(",", filtros.Proveedores)}]");
                Pie($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.", neutro: true);
            }
            finally
            {
                // Cleared even when the query fails, so Consultar works again. The button is
                // restored only if the form is still alive.
                _consultando = false;
                if (!IsDisposed)
                    PonerOcupado(false);
            }
        }

        // Esta función no toca la UI: trabaja sobre una conexión nueva y devuelve el
        // resultado para que el hilo de la UI lo pinte.
        private static Resultado Leer(Filtros f)
        {
            // A new connection for each read. It belongs to the worker thread and is disposed when
            // Leer returns.
            using var cn = SqlConnectionFactory.OpenNew("Leer");

            // Sin la columna de mínimos por almacén no hay sugerido que calcular.
            if (!ReporteFiltros.ColExiste(cn, "Existencias", "ExistenciaMinima"))
                return new Resultado(true, new DataTable(), false, false, false, false, false);

            // La venta se agrupa por el almacén del movimiento de inventario de la venta.
            // En bases sin esa columna la venta es de todos los almacenes.
            bool porAlmacen = ReporteFiltros.TablaExiste(cn, "movimientos_inventario")
                           && ReporteFiltros.ColExiste(cn, "movimientos_inventario", "id_almacen");

            bool hayVentaTiendaCol = ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda");
            // Picks the reason that matches this schema. The form computed both candidates because
            // it could not know whether Ventas.IdTienda exists.
            var motivoSinVentas = FranquiciaAlcance.ElegirSinVentas(
                f.SinVentasConTienda, f.SinVentasSinTienda, hayVentaTiendaCol, porAlmacen);
            if (motivoSinVentas != MotivoSinCifras.Ninguno)
                return new Resultado(false, new DataTable(), false, porAlmacen, false, false, false, motivoSinVentas);

            bool hayMax = ReporteFiltros.ColExiste(cn, "Existencias", "ExistenciaMaxima");
            // Without a maximum column the maximum is 0. The hueco expression then falls back to
            // twice the minimum, because 0 is never above the minimum.
            string maxExpr = hayMax ? "ISNULL(e.ExistenciaMaxima,0)" : "0";

            // Solo bajo el mínimo = existencia <= mínimo. Apagada la casilla, salen todos
            // los artículos del almacén.
            string whereMinimo = f.SoloBajoMinimo
                ? " AND ISNULL(e.Existencia,0) <= ISNULL(e.ExistenciaMinima,0)"
                : "";

            bool hayRelProv = ReporteFiltros.TablaExiste(cn, "ArticulosProveedor");

            // «(Sin proveedor)» (id 0) significa los artículos SIN NINGÚN proveedor en
            // ArticulosProveedor. Seleccionarlo junto con otros proveedores conserva
            // los artículos de ambos grupos.
            bool sinProveedor = f.Proveedores.Contains(SinProveedor);
            // Only positive ids are real suppliers. Id 0, the no-supplier entry, is handled by the
            // NOT EXISTS clause below and never ends up in an IN list.
            List<int> soloProvIds = f.Proveedores.Where(id => id > 0).ToList();

            string whereProveedor = "";
            // The default apply yields typed NULLs, so pr.IdProveedor, pr.Proveedor and
            // pr.UltCosto exist even without ArticulosProveedor. The final query shows those as
            // supplier 0 and «(Sin proveedor)».
            string applyProveedor = "OUTER APPLY (SELECT CAST(NULL AS INT) AS IdProveedor, CAST(NULL AS NVARCHAR(200)) AS Proveedor, CAST(NULL AS DECIMAL(18,4)) AS UltCosto) pr";
            if (hayRelProv)
            {
                bool hayUlt = ReporteFiltros.ColExiste(cn, "ArticulosProveedor", "UltCosto");
                bool hayPrincipal = ReporteFiltros.ColExiste(cn, "ArticulosProveedor", "EsPrincipal");
                string costoUlt = hayUlt ? "ap.UltCosto" : "CAST(NULL AS DECIMAL(18,4))";
                string orden = hayPrincipal ? "ISNULL(ap.EsPrincipal,0) DESC, " : "";
                // When suppliers are chosen, the displayed supplier of each article is picked
                // among the chosen ones only. The main supplier comes first when EsPrincipal
                // exists, then suppliers sorted by name.
                string filtroProv = soloProvIds.Count > 0
                    ? $" AND ap.IdProveedor IN ({string.Join(",", soloProvIds)})" : "";
                applyProveedor = $"""
                    OUTER APPLY (SELECT TOP 1 ap.IdProveedor, ISNULL(p.Nombre,'') AS Proveedor,
                                                       {costoUlt} AS UltCosto
                                                  FROM dbo.ArticulosProveedor ap
                                                  JOIN dbo.Proveedores p ON p.IdProveedor = ap.IdProveedor
                                                 WHERE ap.IdArticulo = e.IdArticulo{filtroProv}
                                                 ORDER BY {orden}p.Nombre) pr
                    """;
                // Los proveedores elegidos y los artículos SIN proveedor son conjuntos
                // ajenos: se quedan los de alguno de los proveedores elegidos, los que no
                // tienen proveedor, o las dos cosas.
                var clausulas = new List<string>();
                // EXISTS and NOT EXISTS are joined with OR. For example, choosing supplier 7
                // together with «(Sin proveedor)» keeps articles linked to 7 and articles linked
                // to no supplier, and drops articles linked only to other suppliers.
                if (soloProvIds.Count > 0)
                    clausulas.Add($"""
                        EXISTS (SELECT 1 FROM dbo.ArticulosProveedor apf
                                                    WHERE apf.IdArticulo = e.IdArticulo
                                                      AND apf.IdProveedor IN ({string.Join(",", soloProvIds)}))
                        """);
                if (sinProveedor)
                    clausulas.Add($"""
                        NOT EXISTS (SELECT 1 FROM dbo.ArticulosProveedor aps
                                                       WHERE aps.IdArticulo = e.IdArticulo)
                        """);
                // With nothing selected, no clause is built and the supplier filter adds no
                // condition. The same holds when ArticulosProveedor is missing, whatever the user
                // chose.
                if (clausulas.Count > 0)
                    whereProveedor = " AND (" + string.Join(" OR ", clausulas) + ")";
            }

            string maxExpr_costo = (ReporteFiltros.ColExiste(cn, "Existencias", "CostoUltimo")
                ? "NULLIF(e.CostoUltimo,0)" : "NULL");
            string maxExpr_costoArt = (ReporteFiltros.ColExiste(cn, "Articulos", "Costo")
                ? "NULLIF(ar.Costo,0)" : "NULL");
            // The unit cost is the first non-zero value among the supplier's last cost,
            // Existencias.CostoUltimo and Articulos.Costo, or 0 if none is non-zero. NULLIF turns
            // stored zeros into NULL so the fallback moves on to the next source.
            string costoExpr = $"""
                ISNULL(NULLIF(pr.UltCosto,0), ISNULL({maxExpr_costo}, ISNULL({maxExpr_costoArt}, 0)))
                """;

            // Los candados de movimiento y de tienda solo aplican si la base tiene las columnas.
            string filtroAlmMov = porAlmacen ? f.CandadoMovimiento : "";
            string filtroTiendaVenta = hayVentaTiendaCol ? f.CandadoTiendaVenta : "";

            // El sugerido puede descontar lo que ya está pedido y no ha llegado
            // (órdenes en Borrador, Enviada o Aprobada). Si la base no tiene las tablas de
            // órdenes, no se puede descontar.
            bool hayPedido = f.DescontarPedido
                && ReporteFiltros.TablaExiste(cn, "OrdenesCompra")
                && ReporteFiltros.TablaExiste(cn, "OrdenesCompraDetalle")
                && ReporteFiltros.ColExiste(cn, "OrdenesCompra", "IdAlmacen")
                && ReporteFiltros.ColExiste(cn, "OrdenesCompra", "Estatus")
                && ReporteFiltros.ColExiste(cn, "OrdenesCompraDetalle", "CantidadSolicitada");
            // Without CantidadRecibida, every requested quantity counts as still pending.
            string recibida = ReporteFiltros.ColExiste(cn, "OrdenesCompraDetalle", "CantidadRecibida")
                ? "ISNULL(ocd.CantidadRecibida,0)" : "0";

            bool conVistaPiezas = PiezasVendidasSql.UsarVista(cn);

            string sql = SugeridoSql(new SugeridoSqlOpciones
            {
                MaxExpr = maxExpr,
                CostoExpr = costoExpr,
                ApplyProveedor = applyProveedor,
                FiltroAlmacen = f.CandadoExistencias,
                WhereMinimo = whereMinimo,
                WhereProveedor = whereProveedor,
                PorAlmacen = porAlmacen,
                FiltroAlmacenMovimiento = filtroAlmMov,
                FiltroTiendaVenta = filtroTiendaVenta,
                HayPedido = hayPedido,
                RecibidaCol = recibida,
                ConVistaPiezas = conVistaPiezas
            });

            // The only runtime parameter is @dias. Every other part of the query was chosen above
            // while the text was built.
            using var cmd = new SqlCommand(sql, cn);
            cmd.Parameters.AddWithValue("@dias", f.Dias);
            var tabla = ConsultaSqlDiag.Llenar(cmd, "FrmReporteSugeridoCompra");

            return new Resultado(
                SinMinimos: false,
                Tabla: tabla,
                TieneMax: hayMax,
                PorAlmacen: porAlmacen,
                HayRelacionProveedor: hayRelProv,
                HayPedido: hayPedido,
                ConVistaPiezas: conVistaPiezas);
        }

        private void Pintar(Resultado r, Filtros f)
        {
            grid.DataSource = r.Tabla;
            // The columns are rebuilt from the new table on every query. That is why formats,
            // summaries and visibility are set again below each time.
            view.PopulateColumns();

            // Columnas numéricas con dos decimales.
            foreach (string numerica in new[] {"Existencia", "Mínimo", "Máximo", "Vendido",
                "En combos", "Prom/día", "En pedido"})
            {
                var colum = view.Columns[numerica];
                if (colum != null)
                {
                    colum.DisplayFormat.FormatType = FormatType.Numeric;
                    colum.DisplayFormat.FormatString = "n2";
                }
            }

            var sug = view.Columns["Sugerido"];
            if (sug != null)
            {
                sug.DisplayFormat.FormatType = FormatType.Numeric;
                sug.DisplayFormat.FormatString = "n2";
                // The footer sums the suggested quantities of all rows. ShowFooter, set in
                // InitializeComponent, is what makes this footer visible.
                sug.Summary.Add(SummaryItemType.Sum, "Sugerido", "Total sugerido: {0:n2}");
            }
            var costo = view.Columns["Costo unit."];
            if (costo != null)
            {
                costo.DisplayFormat.FormatType = FormatType.Numeric;
                costo.DisplayFormat.FormatString = "$#,##0.0000";
            }
            var imp = view.Columns["Importe estimado"];
            if (imp != null)
            {
                imp.DisplayFormat.FormatType = FormatType.Numeric;
                imp.DisplayFormat.FormatString = "$#,##0.00";
                imp.Summary.Add(SummaryItemType.Sum, "Importe estimado", "Importe estimado: {0:$#,##0.00}");
            }

            // Sin columna de máximos, la columna se oculta en vez de mostrar ceros engañosos:
            // el máximo se calcula como el doble del mínimo.
            if (view.Columns["Máximo"] is { } max && !r.TieneMax)
                max.Visible = false;

            // Solo aparece cuando se descontó lo pedido.
            if (view.Columns["En pedido"] is { } pend)
                pend.Visible = r.HayPedido;

            if (view.Columns["Artículo"] is { } art)
                art.Width = 240;

            // IdArticulo, IdAlmacen e IdProveedor sirven para generar la orden, no para el comprador.
            foreach (string id in new[] { "IdArticulo", "IdAlmacen", "IdProveedor" })
            {
                var idcol = view.Columns[id];
                if (idcol != null)
                    idcol.Visible = false;
            }
            // Without the article–supplier table, every row says «(Sin proveedor)», so the column
            // is hidden.
            if (!r.HayRelacionProveedor && view.Columns["Proveedor"] is { } pr)
                pr.Visible = false;

            view.BestFitColumns();

            // Counts the rows with something to buy. This count, not the total row count, decides
            // whether PonerOcupado enables the order button.
            _conSugerido = r.Tabla.Rows.Cast<DataRow>()
                .Count(row => Convert.ToDecimal(row["Sugerido"]) > 0);
            _diasConsultados = f.Dias;

            // The empty message depends on the checkbox. Under «Solo bajo mínimo» it suggests
            // unchecking it; otherwise it points at the other filters.
            if (r.Tabla.Rows.Count == 0)
            {
                Pie(f.SoloBajoMinimo
                        ? "No hay artículos en su mínimo o por debajo de él con los filtros elegidos. "
                          + "Para ver todos, desmarque «Solo bajo mínimo»."
                        : "No hay artículos con existencia registrada que cumplan los filtros elegidos.",
                    neutro: false);
                return;
            }

            // The status line adds warnings for the schema cases that change what the numbers
            // mean: sales not split by warehouse, no supplier relation, and pending orders not
            // subtracted.
            Pie(
                $"{r.Tabla.Rows.Count:N0} renglón(es), {_conSugerido:N0} con sugerido > 0, " +
                $"venta de los {f.Dias} día(s) completos anteriores a hoy." +
                (r.ConVistaPiezas ? "   «Vendido» cuenta también las piezas que salieron dentro de combos («En combos»)." : "") +
                (r.PorAlmacen
                    ? ""
                    : "   ⚠ esta base no registra el almacén del movimiento: lo VENDIDO es de todos " +
                      "los almacenes y se repite en cada renglón, así que el Prom/día no es el de esa bodega") +
                (r.HayRelacionProveedor
                    ? ""
                    : "   ⚠ esta base no tiene la relación artículo–proveedor (dbo.ArticulosProveedor): " +
                      "el filtro de proveedor no aplica y la orden se generará sin proveedor") +
                (r.HayPedido
                    ? "   El sugerido YA descuenta lo pedido y no recibido (órdenes en Borrador, Enviada o Aprobada)."
                    : f.DescontarPedido
                        ? "   ⚠ no se pudo descontar lo ya pedido (faltan las tablas de órdenes de compra): " +
                          "revise que lo sugerido no esté pedido antes de generar la orden"
                        : "   ⚠ el sugerido NO descuenta lo ya pedido: se puede volver a pedir mercancía que viene en camino."),
                neutro: false);
        }

        private void Vaciar()
        {
            // Clearing the source and the count together keeps the order button from acting on a
            // grid that no longer holds the last result.
            grid.DataSource = null;
            _conSugerido = 0;
            btnOrden.Enabled = false;
        }

        private void PonerOcupado(bool ocupado)
        {
            btnConsultar.Enabled = !ocupado;
            btnConsultar.Text = ocupado ? "Consultando…" : TextoConsultar;
            // The order button stays disabled during a query and afterwards whenever the last
            // result had no positive suggestion.
            btnOrden.Enabled = !ocupado && _conSugerido > 0;
            UseWaitCursor = ocupado;
        }

        private void Pie(string texto, bool neutro)
        {
            lblEstado.Text = texto;

            // Neutro = aviso de que no hay cifras o de un error: se pinta con el color
            // semántico neutro; si no, la etiqueta conserva su apariencia normal.
            if (neutro)
            {
                var (fondo, frente) = ColorSemantico.Suave(ColorSemantico.Neutro);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = frente;
            }
            lblEstado.Appearance.Options.UseBackColor = neutro;
            lblEstado.Appearance.Options.UseForeColor = neutro;
        }

        // Arma la consulta del sugerido con la vista de piezas vendidas.
        internal static string SugeridoSql(SugeridoSqlOpciones o)
        {
            // Con la vista apagada corre la consulta anterior directamente sobre DetalleVentas.
            if (!PiezasVendidasSql.VistaHabilitada)
                return SugeridoSqlAntes(o);

            string maxExpr = o.MaxExpr;
            string costoExpr = o.CostoExpr;
            string applyProveedor = o.ApplyProveedor;
            string whereMinimo = o.WhereMinimo;
            string filtroAlmacen = o.FiltroAlmacen;
            string whereProveedor = o.WhereProveedor;
            string filtroAlmacenMovimiento = o.FiltroAlmacenMovimiento;
            string filtroTiendaVenta = o.FiltroTiendaVenta;
            bool porAlmacen = o.PorAlmacen;
            bool hayPedido = o.HayPedido;
            string recibidaCol = o.RecibidaCol;

            // La venta se lee de las piezas vendidas, incluidas las que salieron dentro de combos.
            string vendJoin = PiezasVendidasSql.Unir(o.ConVistaPiezas,
                "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv");
            string colsVendidas = PiezasVendidasSql.ColumnasNuevas("pv");
            string soloMercancia = PiezasVendidasSql.SoloMercancia("pv");

            // The date window is [today − @dias, today), in whole days. With @dias = 30 it covers
            // the 30 days before today and leaves out today's sales.
            string vend = porAlmacen
                ? $"""
                    ;WITH Vend AS (
                        SELECT pv.IdArticulo, mv.id_almacen AS IdAlmacen, {colsVendidas}
                        FROM dbo.DetalleVentas dv {vendJoin}
                        JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        OUTER APPLY (SELECT TOP 1 mi.id_almacen
                                       FROM dbo.movimientos_inventario mi
                                      WHERE mi.id_documento = v.IdVenta AND mi.id_articulo = pv.IdArticulo
                                        AND mi.origen_documento LIKE '%Venta%'{filtroAlmacenMovimiento}) mv
                        WHERE ISNULL(v.Cancelada,0)=0 AND {soloMercancia}
                          AND CAST(v.Fecha AS date) >= DATEADD(DAY, -@dias, CAST({HorarioSistema.SqlAhora()} AS date))
                          AND CAST(v.Fecha AS date) < CAST({HorarioSistema.SqlAhora()} AS date){filtroTiendaVenta}
                        GROUP BY pv.IdArticulo, mv.id_almacen )
                    """
                : $"""
                    ;WITH Vend AS (
                        SELECT pv.IdArticulo, {colsVendidas}
                        FROM dbo.DetalleVentas dv {vendJoin}
                        JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        WHERE ISNULL(v.Cancelada,0)=0 AND {soloMercancia}
                          AND CAST(v.Fecha AS date) >= DATEADD(DAY, -@dias, CAST({HorarioSistema.SqlAhora()} AS date))
                          AND CAST(v.Fecha AS date) < CAST({HorarioSistema.SqlAhora()} AS date){filtroTiendaVenta}
                        GROUP BY pv.IdArticulo )
                    """;
            // Without per-warehouse sales the join uses the article only. Each warehouse row of an
            // article then gets the same sold total, as the status line warns.
            string vendJoinOn = porAlmacen
                ? "LEFT JOIN Vend vd ON vd.IdArticulo = e.IdArticulo AND vd.IdAlmacen = e.IdAlmacen"
                : "LEFT JOIN Vend vd ON vd.IdArticulo = e.IdArticulo";

            // Lo que ya se pidió y todavía no llega: restarlo evita recomprar lo que viene en camino.
            string pedidoCte = hayPedido
                ? $"""
                    , Pedido AS (
                        SELECT ocd.IdArticulo, oc.IdAlmacen,
                               SUM(CASE WHEN ocd.CantidadSolicitada - {recibidaCol} > 0
                                        THEN ocd.CantidadSolicitada - {recibidaCol} ELSE 0 END) AS Pendiente
                        FROM dbo.OrdenesCompraDetalle ocd
                        JOIN dbo.OrdenesCompra oc ON oc.IdOrdenCompra = ocd.IdOrdenCompra
                        WHERE ISNULL(oc.Estatus,'') IN ('Borrador','Enviada','Aprobada')
                        GROUP BY ocd.IdArticulo, oc.IdAlmacen )
                    """
                : "";
            string pedidoJoin = hayPedido
                ? "LEFT JOIN Pedido pd ON pd.IdArticulo = e.IdArticulo AND pd.IdAlmacen = e.IdAlmacen"
                : "";
            string pendienteExpr = hayPedido ? "ISNULL(pd.Pendiente,0)" : "0";

            // Hueco = del máximo (o el doble del mínimo) a la existencia, solo en o bajo el mínimo;
            // faltante = hueco menos lo pendiente, nunca negativo.
            string hueco = $"""
                CASE WHEN ISNULL(e.Existencia,0) <= ISNULL(e.ExistenciaMinima,0)
                                          THEN CASE WHEN {maxExpr} > ISNULL(e.ExistenciaMinima,0) THEN {maxExpr}
                                                    ELSE ISNULL(e.ExistenciaMinima,0) * 2 END - ISNULL(e.Existencia,0)
                                          ELSE 0 END
                """;
            // The hueco is reduced by what is pending and never goes below zero. With hueco 9 and
            // 4 pending the result is 5; with 10 pending it is 0.
            string faltante = $"""
                CASE WHEN ({hueco}) - {pendienteExpr} < 0 THEN 0 ELSE ({hueco}) - {pendienteExpr} END
                """;

            // The LEFT JOINs keep articles with no sales or nothing pending, which then show
            // zeros. The inner JOIN to Articulos keeps only stock rows whose article exists. WHERE
            // 1=1 lets each optional fragment be appended starting with AND.
            string sql = $"""
                    {vend}{pedidoCte}
                    SELECT e.IdArticulo AS IdArticulo, e.IdAlmacen AS IdAlmacen,
                           ISNULL(pr.IdProveedor,0) AS IdProveedor,
                           ISNULL(al.Nombre,'—') AS [Almacén], ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS [Artículo],
                           ISNULL(pr.Proveedor,'(Sin proveedor)') AS Proveedor,
                           CAST(ISNULL(e.Existencia,0) AS decimal(18,2)) AS Existencia,
                           CAST(ISNULL(e.ExistenciaMinima,0) AS decimal(18,2)) AS [Mínimo],
                           CAST({maxExpr} AS decimal(18,2)) AS [Máximo],
                           CAST(ISNULL(vd.TotalPiezas,0) AS decimal(18,2)) AS [Vendido],
                           CAST(ISNULL(vd.PiezasEnCombos,0) AS decimal(18,2)) AS [En combos],
                           CAST(ISNULL(vd.TotalPiezas,0) / NULLIF(@dias,0) AS decimal(18,2)) AS [Prom/día],
                           CAST({pendienteExpr} AS decimal(18,2)) AS [En pedido],
                           CAST({faltante} AS decimal(18,2)) AS Sugerido,
                           CAST({costoExpr} AS decimal(18,4)) AS [Costo unit.],
                           CAST({faltante} * {costoExpr} AS decimal(18,2)) AS [Importe estimado]
                    FROM dbo.Existencias e
                    JOIN dbo.Articulos ar ON ar.IdArticulo = e.IdArticulo
                    LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
                    {applyProveedor}
                    {vendJoinOn}
                    {pedidoJoin}
                    WHERE 1=1{whereMinimo}{filtroAlmacen}{whereProveedor}
                    ORDER BY Sugerido DESC, ar.Nombre
                    """;

            return sql;
        }

        // La versión anterior del sugerido, sin la vista de piezas vendidas: la venta sale
        // directamente de DetalleVentas.
        private static string SugeridoSqlAntes(SugeridoSqlOpciones o)
        {
            string maxExpr = o.MaxExpr;
            string costoExpr = o.CostoExpr;
            string applyProveedor = o.ApplyProveedor;
            string whereMinimo = o.WhereMinimo;
            string filtroAlmacen = o.FiltroAlmacen;
            string whereProveedor = o.WhereProveedor;
            string filtroAlmacenMovimiento = o.FiltroAlmacenMovimiento;
            string filtroTiendaVenta = o.FiltroTiendaVenta;
            bool porAlmacen = o.PorAlmacen;
            bool hayPedido = o.HayPedido;
            string recibidaCol = o.RecibidaCol;

            // Uses the same date window and the same sale-movement lookup as SugeridoSql, but
            // grouped on dv.IdArticulo instead of the pieces alias.
            string venderCte = porAlmacen
                ? $"""
                    ;WITH Vend AS (
                        SELECT dv.IdArticulo, mv.id_almacen AS IdAlmacen, SUM(dv.Cantidad) AS Vendido
                        FROM dbo.DetalleVentas dv
                        JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        OUTER APPLY (SELECT TOP 1 mi.id_almacen
                                       FROM dbo.movimientos_inventario mi
                                      WHERE mi.id_documento = v.IdVenta AND mi.id_articulo = dv.IdArticulo
                                        AND mi.origen_documento LIKE '%Venta%'{filtroAlmacenMovimiento}) mv
                        WHERE ISNULL(v.Cancelada,0)=0
                          AND CAST(v.Fecha AS date) >= DATEADD(DAY, -@dias, CAST({HorarioSistema.SqlAhora()} AS date))
                          AND CAST(v.Fecha AS date) < CAST({HorarioSistema.SqlAhora()} AS date){filtroTiendaVenta}
                        GROUP BY dv.IdArticulo, mv.id_almacen )
                    """
                : $"""
                    ;WITH Vend AS (
                        SELECT dv.IdArticulo, SUM(dv.Cantidad) AS Vendido
                        FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta
                        WHERE ISNULL(v.Cancelada,0)=0
                          AND CAST(v.Fecha AS date) >= DATEADD(DAY, -@dias, CAST({HorarioSistema.SqlAhora()} AS date))
                          AND CAST(v.Fecha AS date) < CAST({HorarioSistema.SqlAhora()} AS date){filtroTiendaVenta}
                        GROUP BY dv.IdArticulo )
                    """;

            string vendJoinOn = porAlmacen
                ? "LEFT JOIN Vend vd ON vd.IdArticulo = e.IdArticulo AND vd.IdAlmacen = e.IdAlmacen"
                : "LEFT JOIN Vend vd ON vd.IdArticulo = e.IdArticulo";

            string pedidoCte = hayPedido
                ? $"""
                    , Pedido AS (
                        SELECT ocd.IdArticulo, oc.IdAlmacen,
                               SUM(CASE WHEN ocd.CantidadSolicitada - {recibidaCol} > 0
                                        THEN ocd.CantidadSolicitada - {recibidaCol} ELSE 0 END) AS Pendiente
                        FROM dbo.OrdenesCompraDetalle ocd
                        JOIN dbo.OrdenesCompra oc ON oc.IdOrdenCompra = ocd.IdOrdenCompra
                        WHERE ISNULL(oc.Estatus,'') IN ('Borrador','Enviada','Aprobada')
                        GROUP BY ocd.IdArticulo, oc.IdAlmacen )
                    """
                : "";
            string pedidoJoin = hayPedido
                ? "LEFT JOIN Pedido pd ON pd.IdArticulo = e.IdArticulo AND pd.IdAlmacen = e.IdAlmacen"
                : "";
            string pendienteExpr = hayPedido ? "ISNULL(pd.Pendiente,0)" : "0";

            string hueco = $"""
                CASE WHEN ISNULL(e.Existencia,0) <= ISNULL(e.ExistenciaMinima,0)
                                          THEN CASE WHEN {maxExpr} > ISNULL(e.ExistenciaMinima,0) THEN {maxExpr}
                                                    ELSE ISNULL(e.ExistenciaMinima,0) * 2 END - ISNULL(e.Existencia,0)
                                          ELSE 0 END
                """;
            string faltante = $"""
                CASE WHEN ({hueco}) - {pendienteExpr} < 0 THEN 0 ELSE ({hueco}) - {pendienteExpr} END
                """;

            return $"""
                    {venderCte}{pedidoCte}
                    SELECT e.IdArticulo AS IdArticulo, e.IdAlmacen AS IdAlmacen,
                           ISNULL(pr.IdProveedor,0) AS IdProveedor,
                           ISNULL(al.Nombre,'—') AS [Almacén], ISNULL(ar.Clave,'') AS Clave, ISNULL(ar.Nombre,'') AS [Artículo],
                           ISNULL(pr.Proveedor,'(Sin proveedor)') AS Proveedor,
                           CAST(ISNULL(e.Existencia,0) AS decimal(18,2)) AS Existencia,
                           CAST(ISNULL(e.ExistenciaMinima,0) AS decimal(18,2)) AS [Mínimo],
                           CAST({maxExpr} AS decimal(18,2)) AS [Máximo],
                           CAST(ISNULL(vd.Vendido,0) AS decimal(18,2)) AS [Vendido],
                           CAST(ISNULL(vd.Vendido,0) / NULLIF(@dias,0) AS decimal(18,2)) AS [Prom/día],
                           CAST({pendienteExpr} AS decimal(18,2)) AS [En pedido],
                           CAST({faltante} AS decimal(18,2)) AS Sugerido,
                           CAST({costoExpr} AS decimal(18,4)) AS [Costo unit.],
                           CAST({faltante} * {costoExpr} AS decimal(18,2)) AS [Importe estimado]
                    FROM dbo.Existencias e
                    JOIN dbo.Articulos ar ON ar.IdArticulo = e.IdArticulo
                    LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
                    {applyProveedor}
                    {vendJoinOn}
                    {pedidoJoin}
                    WHERE 1=1{whereMinimo}{filtroAlmacen}{whereProveedor}
                    ORDER BY Sugerido DESC, ar.Nombre
                    """;
        }

        // Arma la orden de compra con los renglones del reporte y la abre en su vista previa
        // (FrmPreviewOrdenCompra). Solo se incluyen artículos con sugerido > 0.
        private void GenerarOrden()
        {
            // Without FUNC_COMPRAS_CREAR the method returns before reading any row. The grid is
            // left unchanged.
            if (!RoleGuard.RequirePermission(this, "FUNC_COMPRAS_CREAR"))
                return;

            try
            {
                // soloSeleccion tells the message below whether the rows with nothing to buy came
                // from a selection or from the whole list.
                var filas = LeerFilasParaOrden(out var soloSeleccion);
                if (filas.Count == 0)
                {
                    XtraMessageBox.Show(this,
                        soloSeleccion
                            ? "Los renglones seleccionados no tienen cantidad sugerida (todos en 0). "
                              + "Seleccione otros, o quite la selección para tomar la lista completa."
                            : "Ningún renglón de la lista tiene cantidad sugerida. "
                              + "Ajuste los filtros o los mínimos del artículo.",
                        "Sin artículos por pedir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var items = new List<OrdenCompraItem>(filas.Count);
                foreach (var fila in filas)
                {
                    decimal sugerido = Convert.ToDecimal(fila["Sugerido"]);
                    // A missing or NULL cost column gives 0. Such items are counted below and need
                    // confirmation before the order is built.
                    decimal costo = fila.Table.Columns.Contains("Costo unit.")
                        && fila["Costo unit."] != DBNull.Value
                            ? Convert.ToDecimal(fila["Costo unit."])
                            : 0m;
                    // A NULL supplier id becomes 0. Any id at or below 0 gets «(Sin proveedor)» as
                    // its label, whatever the row shows.
                    int idProv = fila["IdProveedor"] == DBNull.Value
                        ? 0
                        : Convert.ToInt32(fila["IdProveedor"]);

                    // Both the suggested and the final quantity start at the suggestion. The item
                    // is URGENTE when stock is 0 or below; for example, stock −2 is URGENTE and
                    // stock 1 is NORMAL.
                    items.Add(new OrdenCompraItem
                    {
                        IdArticulo = Convert.ToInt32(fila["IdArticulo"]),
                        IdAlmacen = Convert.ToInt32(fila["IdAlmacen"]),
                        IdProveedor = idProv,
                        Proveedor = idProv <= 0
                            ? "(Sin proveedor)"
                            : (fila["Proveedor"]?.ToString() ?? ""),
                        Clave = fila["Clave"]?.ToString() ?? "",
                        Descripcion = fila["Artículo"]?.ToString() ?? "",
                        StockActual = Convert.ToDecimal(fila["Existencia"]),
                        StockMinimo = Convert.ToDecimal(fila["Mínimo"]),
                        ConsumoDiario = Convert.ToDouble(fila["Prom/día"]),
                        CantidadSugerida = sugerido,
                        CantidadFinal = sugerido,
                        PrecioUnitario = costo,
                        ImporteEstimado = sugerido * costo,
                        Prioridad = Convert.ToDecimal(fila["Existencia"]) <= 0 ? "URGENTE" : "NORMAL",
                        RazonIA = "Sugerido de compra: reponer hasta el máximo.",
                    });
                }

                // Counts items whose price is zero or below. If the user answers anything but Yes,
                // no order preview opens.
                int sinCosto = items.Count(i => i.PrecioUnitario <= 0);
                if (sinCosto > 0)
                {
                    var q = XtraMessageBox.Show(this,
                        $"{sinCosto} artículo(s) no tienen costo capturado y entrarían a la orden en $0.00.\n\n"
                        + "El precio se puede capturar en la vista previa. ¿Continuar?",
                        "Artículos sin costo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (q != DialogResult.Yes)
                        return;
                }

                // The list has at least one item here because the empty case returned above. The
                // first item's warehouse is the one passed to the preview.
                int idAlmacen = items[0].IdAlmacen;
                string notas = $"Generada desde Sugerido de compra ({FormatoFechaDocumento.SoloFecha(HorarioSistema.Ahora().Date)})" +
                               $" — venta de los {_diasConsultados} día(s) completos anteriores a hoy";

                // The preview is modal, and the using statement disposes it once it closes. The
                // report keeps its grid and filters afterwards.
                using var preview = new FrmPreviewOrdenCompra(items, notas, idAlmacen);
                preview.ShowDialog(this);
                // No se cierra aquí: se puede querer comprar algo más con los mismos filtros.
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReporteSugeridoCompra.GenerarOrden",
                    "No se pudo armar la orden de compra con los renglones del reporte.", ex);
            }
        }

        // De la grid: los renglones seleccionados (también los de un grupo seleccionado si la
        // grid está agrupada) o, sin selección de más de un renglón, todos los renglones.
        // Se ignoran los que no son DataRowView y los que no tienen sugerido.
        private List<DataRow> LeerFilasParaOrden(out bool soloSeleccion)
        {
            var filas = new List<DataRow>();

            // Positive handles are data rows and negative ones are group rows. A selected group
            // contributes all the data rows under it, through AgregarHijos.
            var seleccionados = view.GetSelectedRows() ?? [];
            var handles = new List<int>();
            foreach (int sel in seleccionados)
            {
                if (sel >= 0)
                    handles.Add(sel);
                else if (view.IsGroupRow(sel))
                    AgregarHijos(sel, handles);
            }

            // A selection counts only with two or more data rows. Selecting a single row still
            // takes the whole list.
            soloSeleccion = handles.Count > 1;
            if (!soloSeleccion)
            {
                // Sin selección real: toda la lista, y si se seleccionó solo un renglón, también todos.
                handles.Clear();
                // DataRowCount covers the data rows the view currently shows, so a filter applied
                // in the grid limits the order too.
                for (int i = 0; i < view.DataRowCount; i++)
                    handles.Add(i);
            }

            // Distinct removes duplicates when a group and some of its own rows are both selected.
            foreach (int h in handles.Distinct())
            {
                if (view.GetRow(h) is not DataRowView drv)
                    continue;
                var fila = drv.Row;
                if (Convert.ToDecimal(fila["Sugerido"]) <= 0)
                    continue;
                filas.Add(fila);
            }

            return filas;
        }

        /// <summary>
        /// Walks a group depth-first. Nested groups are opened recursively, and only non-negative
        /// handles, which are data rows, are collected.
        /// </summary>
        private void AgregarHijos(int handleGrupo, List<int> destino)
        {
            int cuantos = view.GetChildRowCount(handleGrupo);
            for (int i = 0; i < cuantos; i++)
            {
                int h = view.GetChildRowHandle(handleGrupo, i);
                if (view.IsGroupRow(h))
                    AgregarHijos(h, destino);
                else if (h >= 0)
                    destino.Add(h);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Defaults set here: 30 days, limited to 1–3650 and whole numbers; both checkboxes
        /// checked; order button disabled until a query finds something to buy. The grid is
        /// read-only with multi-row selection, a footer and a group panel, which is what
        /// LeerFilasParaOrden and the summaries rely on.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpCeldaDias = new TableLayoutPanel();
            lblDias = new LabelControl();
            spDias = new SpinEdit();
            chkBajoMin = new CheckEdit();
            chkNetoPedido = new CheckEdit();
            tlpCeldaAlmacenes = new TableLayoutPanel();
            lblAlmacenes = new LabelControl();
            cboAlmacenes = new CheckedComboBoxEdit();
            tlpCeldaProveedor = new TableLayoutPanel();
            lblProveedor = new LabelControl();
            cboProveedores = new CheckedComboBoxEdit();
            btnConsultar = new SimpleButton();
            btnOrden = new SimpleButton();
            lblEstado = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            flpFiltros.SuspendLayout();
            tlpCeldaDias.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spDias.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkBajoMin.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkNetoPedido.Properties).BeginInit();
            tlpCeldaAlmacenes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboAlmacenes.Properties).BeginInit();
            tlpCeldaProveedor.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboProveedores.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaDias);
            flpFiltros.Controls.Add(chkBajoMin);
            flpFiltros.Controls.Add(chkNetoPedido);
            flpFiltros.Controls.Add(tlpCeldaAlmacenes);
            flpFiltros.Controls.Add(tlpCeldaProveedor);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Controls.Add(btnOrden);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            //
            // tlpCeldaDias
            //
            tlpCeldaDias.Anchor = AnchorStyles.Left;
            tlpCeldaDias.AutoSize = true;
            tlpCeldaDias.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaDias.ColumnCount = 2;
            tlpCeldaDias.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDias.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDias.Controls.Add(lblDias, 0, 0);
            tlpCeldaDias.Controls.Add(spDias, 1, 0);
            tlpCeldaDias.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaDias.Name = "tlpCeldaDias";
            tlpCeldaDias.RowCount = 1;
            tlpCeldaDias.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaDias.TabIndex = 0;
            //
            // lblDias
            //
            lblDias.Anchor = AnchorStyles.Left;
            lblDias.Margin = new Padding(0, 3, 6, 3);
            lblDias.Name = "lblDias";
            lblDias.TabIndex = 0;
            lblDias.Text = "Días de venta a analizar (sin hoy):";
            //
            // spDias
            //
            spDias.Anchor = AnchorStyles.Left;
            spDias.EditValue = new decimal(new int[] { 30, 0, 0, 0 });
            spDias.Margin = new Padding(0, 3, 0, 3);
            spDias.Name = "spDias";
            spDias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spDias.Properties.IsFloatValue = false;
            spDias.Properties.MaxValue = new decimal(new int[] { 3650, 0, 0, 0 });
            spDias.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spDias.Size = new Size(70, 20);
            spDias.TabIndex = 1;
            //
            // chkBajoMin
            //
            chkBajoMin.Anchor = AnchorStyles.Left;
            chkBajoMin.EditValue = true;
            chkBajoMin.Margin = new Padding(0, 3, 12, 3);
            chkBajoMin.Name = "chkBajoMin";
            chkBajoMin.Properties.Caption = "Solo bajo mínimo";
            chkBajoMin.Size = new Size(140, 20);
            chkBajoMin.TabIndex = 1;
            //
            // chkNetoPedido
            //
            chkNetoPedido.Anchor = AnchorStyles.Left;
            chkNetoPedido.EditValue = true;
            chkNetoPedido.Margin = new Padding(0, 3, 12, 3);
            chkNetoPedido.Name = "chkNetoPedido";
            chkNetoPedido.Properties.Caption = "Descontar lo ya pedido";
            chkNetoPedido.Size = new Size(180, 20);
            chkNetoPedido.TabIndex = 2;
            chkNetoPedido.ToolTip = "Resta del sugerido lo que ya está pedido y no ha llegado (órdenes en Borrador, Enviada o Aprobada). Apagada, el reporte sugiere sin mirar las órdenes abiertas.";
            //
            // tlpCeldaAlmacenes
            //
            tlpCeldaAlmacenes.Anchor = AnchorStyles.Left;
            tlpCeldaAlmacenes.AutoSize = true;
            tlpCeldaAlmacenes.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaAlmacenes.ColumnCount = 2;
            tlpCeldaAlmacenes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlmacenes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlmacenes.Controls.Add(lblAlmacenes, 0, 0);
            tlpCeldaAlmacenes.Controls.Add(cboAlmacenes, 1, 0);
            tlpCeldaAlmacenes.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaAlmacenes.Name = "tlpCeldaAlmacenes";
            tlpCeldaAlmacenes.RowCount = 1;
            tlpCeldaAlmacenes.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaAlmacenes.TabIndex = 3;
            //
            // lblAlmacenes
            //
            lblAlmacenes.Anchor = AnchorStyles.Left;
            lblAlmacenes.Margin = new Padding(0, 3, 6, 3);
            lblAlmacenes.Name = "lblAlmacenes";
            lblAlmacenes.TabIndex = 0;
            lblAlmacenes.Text = "Almacenes:";
            //
            // cboAlmacenes
            //
            cboAlmacenes.Anchor = AnchorStyles.Left;
            cboAlmacenes.Margin = new Padding(0, 3, 0, 3);
            cboAlmacenes.Name = "cboAlmacenes";
            cboAlmacenes.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboAlmacenes.Size = new Size(250, 20);
            cboAlmacenes.TabIndex = 1;
            //
            // tlpCeldaProveedor
            //
            tlpCeldaProveedor.Anchor = AnchorStyles.Left;
            tlpCeldaProveedor.AutoSize = true;
            tlpCeldaProveedor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaProveedor.ColumnCount = 2;
            tlpCeldaProveedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaProveedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaProveedor.Controls.Add(lblProveedor, 0, 0);
            tlpCeldaProveedor.Controls.Add(cboProveedores, 1, 0);
            tlpCeldaProveedor.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaProveedor.Name = "tlpCeldaProveedor";
            tlpCeldaProveedor.RowCount = 1;
            tlpCeldaProveedor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaProveedor.TabIndex = 4;
            //
            // lblProveedor
            //
            lblProveedor.Anchor = AnchorStyles.Left;
            lblProveedor.Margin = new Padding(0, 3, 6, 3);
            lblProveedor.Name = "lblProveedor";
            lblProveedor.TabIndex = 0;
            lblProveedor.Text = "Proveedor:";
            //
            // cboProveedores
            //
            cboProveedores.Anchor = AnchorStyles.Left;
            cboProveedores.Margin = new Padding(0, 3, 0, 3);
            cboProveedores.Name = "cboProveedores";
            cboProveedores.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboProveedores.Size = new Size(250, 20);
            cboProveedores.TabIndex = 1;
            //
            // btnConsultar
            //
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 28);
            btnConsultar.TabIndex = 5;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;
            //
            // btnOrden
            //
            btnOrden.Anchor = AnchorStyles.Left;
            btnOrden.Enabled = false;
            btnOrden.Margin = new Padding(0, 3, 12, 3);
            btnOrden.Name = "btnOrden";
            btnOrden.Size = new Size(200, 28);
            btnOrden.TabIndex = 6;
            btnOrden.Text = "Generar orden de compra…";
            btnOrden.ToolTip = "Arma la orden con los renglones de esta lista (o solo con los que estén seleccionados).";
            btnOrden.Click += btnOrden_Click;
            //
            // lblEstado
            //
            lblEstado.Appearance.Options.UseTextOptions = true;
            lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstado.Dock = DockStyle.Bottom;
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new Padding(10, 5, 10, 5);
            lblEstado.TabIndex = 2;
            lblEstado.Text = "Elija los filtros y presione Consultar.";
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 1;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsSelection.MultiSelect = true;
            view.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = true;
            //
            // FrmReporteSugeridoCompra
            //
            ClientSize = new Size(960, 580);
            Controls.Add(grid);
            Controls.Add(lblEstado);
            Controls.Add(flpFiltros);
            Name = "FrmReporteSugeridoCompra";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmReporteSugeridoCompra_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaDias.ResumeLayout(false);
            tlpCeldaDias.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spDias.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkBajoMin.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkNetoPedido.Properties).EndInit();
            tlpCeldaAlmacenes.ResumeLayout(false);
            tlpCeldaAlmacenes.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboAlmacenes.Properties).EndInit();
            tlpCeldaProveedor.ResumeLayout(false);
            tlpCeldaProveedor.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboProveedores.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
