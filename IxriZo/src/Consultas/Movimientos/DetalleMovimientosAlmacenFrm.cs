/*
 * Lists every inventory movement, one grid row per article, for the filters chosen in a filter
 * bar. The source is movimientos_inventario when that table exists and MovimientosAlmacen
 * otherwise. The filter bar's Consultar event runs CargarDatos, which probes the schema with
 * TablaExiste/ColExiste and builds the SELECT in pieces. The filter bar adds its WHERE fragment
 * and parameters to the same SqlCommand. The filled DataTable is trimmed for users without cost
 * permission, bound to gridView1 and then given captions, formats, totals and the saved layout.
 * _yaConsulto, shared by the loader, the clear handler and the empty-grid painter, picks the hint
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Compras;
using IxriZo.Inventario;

namespace IxriZo.Consultas.Movimientos
{
    /// <summary>
    /// Detalle de Movimientos de Almacén: un renglón por artículo en cada movimiento de inventario,
    /// con los filtros de tienda, almacén, caja, cajero, vendedor y fechas.
    /// </summary>
    public class DetalleMovimientosAlmacenFrm : XtraForm
    {
        // ---- origen del movimiento, según el documento que lo generó ----
        private const string ES_VENTA  = "(m.origen_documento LIKE '%Venta%' OR m.origen_documento = 'V' OR m.origen_documento = 'Devolucion')";
        /// <summary>
        /// Both origin predicates refer to the alias m, so they only make sense inside the
        /// movimientos_inventario query. They are pasted verbatim into the Ventas/Compras joins,
        /// both OUTER APPLYs, the Signo CASE and the Utilidad and margin CASEs. ES_VENTA accepts
        /// any origin containing "Venta", plus the exact values 'V' and 'Devolucion'.
        /// </summary>
        private const string ES_COMPRA = "(m.origen_documento LIKE '%Compra%')";

        // Efecto sobre la EXISTENCIA, con las mismas listas de dbo.vw_entrada / dbo.vw_salida.
        // 'X' (traspaso) queda fuera de ambas.
        private const string TIPOS_ENTRADA = "('C','E','D','I')";
        /// <summary>
        /// These are SQL IN lists, pasted after "IN". They drive the Efecto column, the production
        /// label in TipoMovimiento and the Signo. A type found in neither list keeps sign +1 and
        /// has an empty Efecto, except 'X', which is labelled 'Traspaso'.
        /// </summary>
        private const string TIPOS_SALIDA  = "('T','F','S','M','W')";

        /// <summary>
        /// Created in MontarBarraFiltros from the constructor. It raises Consultar and Limpiado,
        /// and it supplies the WHERE fragment and parameters for each query. The "!" uses later in
        /// the file rely on the constructor having run first.
        /// </summary>
        private FiltroMovimientosBar? _filtros;
        /// <summary>
        /// Set only after a query has been bound, and reset by the filter bar's Limpiado. Its only
        /// use is to choose between the two empty-grid messages.
        /// </summary>
        private bool _yaConsulto;

        /// <summary>
        /// Designer container for the components. barManager1 is created with it, so Dispose
        /// releases it together with the container.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar1;
        private DevExpress.XtraBars.BarButtonItem barBtnConsultar;
        private DevExpress.XtraBars.BarButtonItem barBtnVerRenglon;
        private DevExpress.XtraBars.BarButtonItem barBtnKardex;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private GridControl gridControl1;
        private GridView gridView1;

        /// <summary>
        /// The order matters. InitializeComponent must run first because MontarBarraFiltros and the
        /// CustomDrawEmptyForeground hookup use barDockControlTop, gridControl1 and gridView1.
        /// </summary>
        public DetalleMovimientosAlmacenFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            MontarBarraFiltros();
            // Mensaje propio cuando la grid no tiene renglones.
            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
        }

        /// <summary>
        /// WinForms docks controls from the back of the z-order to the front. Sending the top bar
        /// dock to the back and bringing the grid to the front keeps the toolbar on the top edge,
        /// while the Fill-docked grid takes the space left over once the filter bar is mounted.
        /// </summary>
        private void MontarBarraFiltros()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            barDockControlTop.SendToBack();
            gridControl1.BringToFront();
            _filtros.Consultar += CargarDatos;
            // Clearing unbinds the grid and resets the flag, so the painter goes back to the
            // "Elija los filtros" hint instead of "No hay movimientos".
            _filtros.Limpiado  += () => { gridControl1.DataSource = null; _yaConsulto = false; };
        }

        /// <summary>
        /// Runs on form Load, after the constructor has mounted the bar, so the filter bar can fill
        /// its choices before the first query.
        /// </summary>
        private void DetalleMovimientosAlmacenFrm_Load(object sender, EventArgs e) => _filtros!.Cargar();

        /// <summary>
        /// Paints only while the view has no data rows, which is also the case when DataSource is
        /// null after clearing. The text is centred in a 48-pixel band that starts 24 pixels below
        /// the top of the empty area. The font, brush and format are created and disposed on every
        /// paint.
        /// </summary>
        private void GridVacio_Dibujar(object? sender, CustomDrawEventArgs e)
        {
            if (gridView1.DataRowCount > 0) return;
            string texto = _yaConsulto
                ? "No hay movimientos con esos filtros."
                : "Elija los filtros y presione Consultar.";
            using var fBig = new Font(Font.FontFamily, 11);
            using var brush = new SolidBrush(Color.Gray);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            var rect = new Rectangle(e.Bounds.X, e.Bounds.Y + 24, e.Bounds.Width, 48);
            e.Graphics.DrawString(texto, fBig, brush, rect, sf);
        }

        // ================================================================
        //  Consulta
        //
        //  Una fila = UN artículo en UN movimiento. Los importes son agregados (OUTER APPLY) sobre
        //  el detalle del documento, jamás multiplican renglones, y se prorratean con
        //  Factor = cantidad del movimiento / cantidad del documento. Con un solo renglón el factor
        //  es exactamente 1.
        // ================================================================
        private void CargarDatos()
        {
            // Any failure is logged at Debug level and shown in a message box: a connection error,
            // a schema probe, the SQL itself or the fill. The grid keeps its previous data because
            // DataSource is only replaced after the fill succeeds.
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand { Connection = cnn };
                // Building the SQL also adds the filter parameters to cmd, so this same command
                // object must be the one that gets executed. A null result means neither movement
                // table exists; the message is shown and _yaConsulto is left unchanged.
                string sql = ObtenerSqlDetalle(cnn, cmd);
                if (string.IsNullOrWhiteSpace(sql))
                {
                    XtraMessageBox.Show(
                        "El detalle de movimientos de almacén requiere la tabla movimientos_inventario o MovimientosAlmacen en la base de datos.\n" +
                        "Contacte al administrador del sistema.",
                        "Función no disponible", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                cmd.CommandText = sql;
                var dt = new DataTable("DetalleMovimientosAlmacen");
                // The adapter runs cmd on the connection that is already open, and loads every row
                // into dt in one pass.
                using (var da = new SqlDataAdapter(cmd)) da.Fill(dt);
                // Sin permiso para ver costos se retiran las columnas derivadas del costo y, en las
                // compras, los importes de dinero quedan vacíos.
                if (!CostosVisibles.Permitido())
                {
                    // Cost-derived columns are dropped from the table before binding, so the later
                    // column and total setup finds nothing to configure for them. Then any row
                    // whose Origen contains "Compra", in any case, has its money columns blanked.
                    // For legacy data Origen is DBNull, and DBNull.ToString() gives "", so nothing
                    // is blanked there.
                    foreach (string c in new[] { "CostoUnitario", "CostoTotal", "Utilidad", "MargenPct", "UtilidadCostoPct" })
                        if (dt.Columns.Contains(c)) dt.Columns.Remove(c);
                    string[] importes = { "PrecioUnitario", "Descuento", "Subtotal", "Impuestos", "IEPS", "Total" };
                    if (dt.Columns.Contains("Origen"))
                        foreach (DataRow r in dt.Rows)
                            if ((r["Origen"]?.ToString() ?? string.Empty).IndexOf("Compra", StringComparison.OrdinalIgnoreCase) >= 0)
                                foreach (string c in importes)
                                    if (dt.Columns.Contains(c)) r[c] = DBNull.Value;
                }
                // Steps after binding: auto-fit the widths, apply captions and visibility, apply
                // the shared grid improvements, rebuild the totals, and finally apply the saved
                // view. The saved view comes after all the defaults set here.
                _yaConsulto = true;
                gridControl1.DataSource = dt;
                gridView1.BestFitColumns();
                ConfigurarColumnas();
                IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
                ConfigurarTotales();
                ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[DetalleMovimientos] consultar: {ex}");
                XtraMessageBox.Show("No fue posible consultar el detalle de movimientos:\n" + ex.Message,
                    "Detalle de movimientos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Elige el origen de datos disponible en esta base: movimientos_inventario y, si no
        /// existe, la tabla histórica MovimientosAlmacen.</summary>
        private string? ObtenerSqlDetalle(SqlConnection cnn, SqlCommand cmd)
        {
            // movimientos_inventario takes precedence even when both tables exist. The historical
            // table is used only when the newer one is absent, and null is returned when neither
            // exists.
            if (TablaExiste(cnn, "movimientos_inventario")) return SqlDesdeMovimientosInventario(cnn, cmd);
            if (TablaExiste(cnn, "MovimientosAlmacen"))     return SqlDesdeLegacy(cnn, cmd);
            return null;
        }

        // ---------------- origen: movimientos_inventario ----------------
        private string SqlDesdeMovimientosInventario(SqlConnection cnn, SqlCommand cmd)
        {
            // Cada columna se prueba con COL_LENGTH y las ausentes salen como NULL TIPADO.
            bool hayFolio    = ColExiste(cnn, "movimientos_inventario", "folio");
            // Each flag is a separate round trip on the open connection. A probe that throws
            // counts as absent, so a bad probe makes a column fall back to its placeholder instead
            // of stopping the query.
            bool hayCaja     = ColExiste(cnn, "movimientos_inventario", "id_caja");
            bool hayTienda   = ColExiste(cnn, "movimientos_inventario", "id_tienda");
            bool hayAuxiliar = ColExiste(cnn, "movimientos_inventario", "cantidad_auxiliar");
            bool hayUsuario  = ColExiste(cnn, "movimientos_inventario", "usuario_id");
            bool hayRefMov   = ColExiste(cnn, "movimientos_inventario", "referencia");

            // hayArtUnidad needs both Articulos.IdUnidad and Unidades.Nombre, because the Unidades
            // join uses the first and the Unidad column reads the second.
            bool hayArticulos     = ColExiste(cnn, "Articulos", "Clave");
            bool hayArticuloNom   = ColExiste(cnn, "Articulos", "Nombre");
            bool hayAuxUnidad     = ColExiste(cnn, "Articulos", "UnidadAuxiliar");
            bool hayArtUnidad     = ColExiste(cnn, "Articulos", "IdUnidad") && ColExiste(cnn, "Unidades", "Nombre");

            bool hayVentas      = TablaExiste(cnn, "Ventas");
            bool hayDetVta      = hayVentas && TablaExiste(cnn, "DetalleVentas");
            bool hayCompras     = TablaExiste(cnn, "Compras");
            // The detail flags also require the header table. MergeDoc, below, returns dvx.campo,
            // dcx.campo, or COALESCE(dvx.campo, dcx.campo) when both applies are emitted. Each
            // apply filters by its own origin predicate, so for a movement whose origin matches
            // only one predicate, only that side can hold a value.
            bool hayDetCom      = hayCompras && TablaExiste(cnn, "DetalleCompras");

            // El mismo campo, tomado del detalle de la venta o del de la compra.
            string MergeDoc(string campo, string nuloTipado) => Preferir(nuloTipado,
                hayDetVta ? $"dvx.{campo}" : null,
                hayDetCom ? $"dcx.{campo}" : null);

            // Cliente en Ventas vía Clientes.IdCliente; proveedor en Compras vía Compras.IdProveedor.
            bool hayClientes    = hayVentas && TablaExiste(cnn, "Clientes") && ColExiste(cnn, "Ventas", "IdCliente");
            bool hayProveedores = hayCompras && TablaExiste(cnn, "Proveedores") && ColExiste(cnn, "Compras", "IdProveedor");
            // El cajero (usuario del movimiento) y el vendedor de la venta salen en columnas separadas.
            bool hayUsuariosId  = TablaExiste(cnn, "Usuarios") && hayUsuario;
            // The Vendedores join uses v.IdVendedor, so it depends on the Ventas join, which is
            // emitted whenever hayVentas is true.
            bool hayVendedorId  = hayVentas && ColExiste(cnn, "Ventas", "IdVendedor")
                               && TablaExiste(cnn, "Vendedores");
            // Tiendas is reached through al.IdTienda, which is why the Almacenes column must also
            // exist.
            bool hayTiendas     = TablaExiste(cnn, "Tiendas") && ColExiste(cnn, "Almacenes", "IdTienda");

            // Each column flag is combined with its detail-table flag, so it can only be true when
            // the apply that reads it is actually emitted.
            bool hayDetVtaCosto = hayDetVta && ColExiste(cnn, "DetalleVentas", "CostoUnitario");
            bool hayVtaIeps     = hayDetVta && ColExiste(cnn, "DetalleVentas", "IEPS");
            bool hayVtaDescto   = hayDetVta && ColExiste(cnn, "DetalleVentas", "Descuento");
            bool hayComDescto   = hayDetCom && ColExiste(cnn, "DetalleCompras", "Descuento");

            // Every fallback is a literal or a column of m, so the select list never names a
            // missing column. When Articulos.Nombre is missing, the article id is shown as text in
            // its place.
            string exprClave  = hayArticulos    ? "ISNULL(CAST(ar.Clave AS NVARCHAR(50)),'')"        : "''";
            string exprArtic  = hayArticuloNom  ? "ISNULL(ar.Nombre,'')"                            : "CAST(m.id_articulo AS NVARCHAR(20))";
            string exprFolio  = hayFolio        ? "m.folio"                                          : "CAST(NULL AS NVARCHAR(50))";
            string exprUnids  = hayArtUnidad    ? "ISNULL(uni.Nombre,'')"                            : "''";
            string exprCantA  = hayAuxiliar     ? "ISNULL(m.cantidad_auxiliar,0)"                    : "CAST(0 AS DECIMAL(18,4))";
            string exprUnidAux = hayAuxUnidad   ? "ISNULL(ar.UnidadAuxiliar,'')"                     : "''";

            // Join fragments begin with a newline and are glued directly after the fixed joins;
            // each is empty when its table is absent. The Ventas and Compras joins also test the
            // origin, so a purchase movement with id_documento 15 does not pick up sale 15's
            // header.
            string joinUni    = hayArtUnidad   ? "\nLEFT JOIN dbo.Unidades uni ON uni.IdUnidad = ar.IdUnidad" : "";
            string joinVta    = hayVentas      ? $"\nLEFT JOIN dbo.Ventas      v   ON v.IdVenta       = m.id_documento AND {ES_VENTA}" : "";
            string joinCom    = hayCompras     ? $"\nLEFT JOIN dbo.Compras     c   ON c.IdCompra      = m.id_documento AND {ES_COMPRA}" : "";
            string joinCli    = hayClientes    ? "\nLEFT JOIN dbo.Clientes    cli ON cli.IdCliente   = v.IdCliente" : "";
            string joinPrv    = hayProveedores ? "\nLEFT JOIN dbo.Proveedores prv ON prv.IdProveedor = c.IdProveedor" : "";

            // With both headers present this becomes COALESCE(v.Folio, c.Folio). Only the header
            // whose origin matched is joined, so the other side stays NULL.
            string exprFolioDoc   = Preferir("CAST(NULL AS NVARCHAR(50))",
                hayVentas  ? "v.Folio" : null,
                hayCompras ? "c.Folio" : null);
            bool hayCompraRef = hayCompras && ColExiste(cnn, "Compras", "Referencia");
            // The movement's own reference is trimmed, and NULLIF turns blank into NULL, so the
            // COALESCE falls through to the purchase reference. For example, m.referencia '  '
            // becomes '' and then NULL, and the Compras expression is used.
            string exprReferencia = Preferir("CAST(NULL AS NVARCHAR(120))",
                hayRefMov   ? "NULLIF(LTRIM(RTRIM(m.referencia)), N'')" : null,
                hayCompraRef ? ReferenciaCompra.ExpresionSql("c") : null);
            // Customer and supplier names are trimmed and blanked the same way, so an empty
            // customer name does not hide a supplier name.
            string exprTercero    = Preferir("CAST(NULL AS NVARCHAR(200))",
                hayClientes    ? "NULLIF(LTRIM(RTRIM(cli.Nombre)),'')" : null,
                hayProveedores ? "NULLIF(LTRIM(RTRIM(prv.Nombre)),'')" : null);

            string joinTnd      = hayTiendas     ? "\nLEFT JOIN dbo.Tiendas t ON t.IdTienda = al.IdTienda" : "";
            string exprTienda   = hayTiendas     ? "t.Nombre" : "CAST(NULL AS NVARCHAR(200))";

            // The cashier comes from the movement's usuario_id, and the seller from the sale
            // header. A movement can therefore have a cashier without a seller, for example a
            // purchase.
            string joinUsr      = hayUsuariosId  ? "\nLEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.usuario_id" : "";
            string exprUsr      = hayUsuariosId  ? "ISNULL(u.Nombre,'')"                           : "''";
            string joinVend     = hayVendedorId  ? "\nLEFT JOIN dbo.Vendedores ven ON ven.IdVendedor = v.IdVendedor" : "";
            string exprVend     = hayVendedorId  ? "ISNULL(ven.Nombre,'')"                         : "''";

            // These fragments sit inside the APPLY aggregates. A missing column becomes a typed
            // NULL, so the subquery still compiles and the merged column keeps a numeric type.
            string exprVtaDesc  = hayVtaDescto   ? "SUM(dv.Descuento)"                            : "CAST(NULL AS DECIMAL(18,2))";
            string exprVtaIEPS  = hayVtaIeps     ? "SUM(dv.IEPS)"                                 : "CAST(NULL AS DECIMAL(18,2))";
            string exprComDesc  = hayComDescto   ? "SUM(dc.Descuento)"                            : "CAST(NULL AS DECIMAL(18,2))";
            string exprComIEPS  = (hayDetCom && ColExiste(cnn, "DetalleCompras", "Ieps")) ? "SUM(dc.Ieps)" : "CAST(NULL AS DECIMAL(18,2))";
            // The inner count finds detail lines with no unit cost, and any such line makes the
            // whole cost NULL because the CASE has no ELSE. For example, line A has 2 units at
            // cost 10 and line B has 1 unit with cost NULL. A plain SUM would return 20 and
            // understate the cost; this returns NULL.
            string exprVtaCosto = hayDetVtaCosto ? "CASE WHEN SUM(CASE WHEN dv.CostoUnitario IS NULL THEN 1 ELSE 0 END) = 0 THEN CAST(SUM(dv.Cantidad * dv.CostoUnitario) AS DECIMAL(18,4)) END" : "CAST(NULL AS DECIMAL(18,4))";

            // An aggregate with no GROUP BY always returns one row. A movement with no matching
            // sale lines, or that fails ES_VENTA, therefore still gets a dvx row, all NULL, and
            // OUTER APPLY never drops the movement. Lines are matched by document and article, so
            // repeated lines of the same article are summed together.
            string applyVta = !hayDetVta ? "" : $@"
OUTER APPLY (
    SELECT  CAST(SUM(dv.Cantidad) AS DECIMAL(18,4))                     AS CantidadDoc,
            CAST(SUM(dv.Cantidad * dv.PrecioUnitario) AS DECIMAL(18,4)) AS ImportePrecio,
            {exprVtaDesc}                                                AS Descuento,
            SUM(dv.Subtotal)                                            AS Subtotal,
            SUM(dv.IVA)                                                 AS Impuestos,
            {exprVtaIEPS}                                                AS Ieps,
            SUM(dv.Total)                                               AS Total,
            {exprVtaCosto}                                               AS ImporteCosto
    FROM dbo.DetalleVentas dv
    WHERE dv.IdVenta = m.id_documento
      AND dv.IdArticulo = m.id_articulo
      AND {ES_VENTA}
) dvx";
            // For purchases, ImporteCosto repeats ImportePrecio: quantity × purchase price.
            // CostoUnitario therefore equals PrecioUnitario on purchase rows, and Utilidad stays
            // empty there because it is gated by ES_VENTA.
            string applyCom = !hayDetCom ? "" : $@"
OUTER APPLY (
    SELECT  CAST(SUM(dc.Cantidad) AS DECIMAL(18,4))                     AS CantidadDoc,
            CAST(SUM(dc.Cantidad * dc.PrecioUnitario) AS DECIMAL(18,4)) AS ImportePrecio,
            {exprComDesc}                                                AS Descuento,
            SUM(dc.Subtotal)                                            AS Subtotal,
            SUM(dc.IVA)                                                 AS Impuestos,
            {exprComIEPS}                                                AS Ieps,
            SUM(dc.Total)                                               AS Total,
            CAST(SUM(dc.Cantidad * dc.PrecioUnitario) AS DECIMAL(18,4)) AS ImporteCosto
    FROM dbo.DetalleCompras dc
    WHERE dc.IdCompra = m.id_documento
      AND dc.IdArticulo = m.id_articulo
      AND {ES_COMPRA}
) dcx";

            // These merged expressions only feed the d row below. Every later reference to money
            // uses d.*, never dvx or dcx directly.
            string exprFCantDoc  = MergeDoc("CantidadDoc",   "CAST(NULL AS DECIMAL(18,4))");
            string exprFImporteP = MergeDoc("ImportePrecio", "CAST(NULL AS DECIMAL(18,4))");
            string exprFDescto   = MergeDoc("Descuento",     "CAST(NULL AS DECIMAL(18,2))");
            string exprFSubto    = MergeDoc("Subtotal",      "CAST(NULL AS DECIMAL(18,2))");
            string exprFImpto    = MergeDoc("Impuestos",     "CAST(NULL AS DECIMAL(18,2))");
            string exprFIEPS     = MergeDoc("Ieps",          "CAST(NULL AS DECIMAL(18,2))");
            string exprFTotal    = MergeDoc("Total",         "CAST(NULL AS DECIMAL(18,2))");
            string exprFCost     = MergeDoc("ImporteCosto",  "CAST(NULL AS DECIMAL(18,4))");

            // A CROSS APPLY with no FROM yields exactly one row, so d and f only name values and
            // never filter movements. Example: a movement of 3 units, document lines for that
            // article totalling 6, and a Total of 200. Factor is 0.5 and the row shows 100. If
            // that movement is a sale with type 'D', Signo is -1 and the row shows -100.
            string applyDoc = $@"
CROSS APPLY (
    SELECT  CantidadDoc   = {exprFCantDoc},
            ImportePrecio = {exprFImporteP},
            Descuento     = {exprFDescto},
            Subtotal      = {exprFSubto},
            Impuestos     = {exprFImpto},
            Ieps          = {exprFIEPS},
            Total         = {exprFTotal},
            ImporteCosto  = {exprFCost}
) d
CROSS APPLY (
    -- Prorrateo del renglón del documento entre los movimientos de ese artículo. Con una sola
    -- línea el factor es exactamente 1 y nada se altera. Sin cantidad documentada (o negativa)
    -- el factor queda NULL y TODO el dinero de ese renglón sale vacío: repartir sobre una base
    -- que no se conoce inventa cifras.
    SELECT Factor = CASE WHEN d.CantidadDoc > 0
                         THEN CAST(m.cantidad / d.CantidadDoc AS DECIMAL(18,8)) END,
    -- SIGNO: un documento deja MÁS DE UN movimiento con su mismo (origen, id_documento), y el
    -- segundo DESHACE al primero. Cancelar una nota de venta escribe una entrada 'D' con origen
    -- 'NotaVenta' y el MISMO IdVenta (InventarioService.RegistrarReversionPorDocumento); cancelar
    -- una compra escribe una salida 'S' con origen 'Compra' y el mismo IdCompra; una devolución
    -- entra como 'D' con el IdVenta del ticket. Valuar los DOS en positivo hacía que el ticket
    -- cancelado reportara su Total DOS VECES en el pie —el dueño veía vendido lo que se canceló—.
    -- Aquí el movimiento que va en la dirección natural del documento suma y el que la revierte
    -- RESTA, así que el pie queda NETO: el ticket cancelado se cancela solo.
    --   • venta  → lo natural es SALIR mercancía; la entrada la deshace.
    --   • compra → lo natural es ENTRAR mercancía; la salida la deshace.
    -- Un tipo que no esté en ninguna lista se queda en +1 (dirección natural): antes que esconder
    -- dinero real, mostrarlo tal cual.
           Signo = CASE
                       WHEN {ES_COMPRA} AND m.tipo_movimiento IN {TIPOS_SALIDA}  THEN -1
                       WHEN {ES_VENTA}  AND m.tipo_movimiento IN {TIPOS_ENTRADA} THEN -1
                       ELSE 1
                   END
) f";

            // The store filter prefers the warehouse's IdTienda and falls back to the movement's
            // own id_tienda. Null is passed for any filter the schema cannot support.
            string exprTiendaMov = ColExiste(cnn, "Almacenes", "IdTienda") ? "al.IdTienda" : (hayTienda ? "m.id_tienda" : null);
            string exprCajaMov   = hayCaja    ? "m.id_caja"   : null;
            string exprUsrMov    = hayUsuario ? "m.usuario_id" : null;
            string exprVendId    = hayVendedorId ? "v.IdVendedor" : null;
            var columnas = new FiltroMovimientosColumnas
            {
                ColFecha = "m.fecha",
                ColTienda = exprTiendaMov,
                ColAlmacen = "m.id_almacen",
                ColAlmacenDestino = "m.id_almacen_destino",
                ColCaja = exprCajaMov,
                ColCajero = exprUsrMov,
                ColVendedor = exprVendId
            };
            // These three calls share the columnas map, and cmd gets its parameters here, before
            // CommandText is set in CargarDatos. "WHERE 1=1" keeps the statement valid when the
            // fragment is empty.
            string where = _filtros!.ConstruirWhere(columnas);
            _filtros.AgregarParametros(cmd);
            _filtros.SincronizarVisibilidad(columnas);

            // The column names and their order match SqlDesdeLegacy, so configuration, permission
            // trimming and totals work on either source. The production check comes first, so a
            // production movement is never labelled by its type letter. Example sale with Subtotal
            // 100, cost 60, Factor 1 and Signo +1: Utilidad 40, MargenPct 40.00, UtilidadCostoPct
            // 66.67. Rows are sorted newest first, with id breaking ties.
            return $@"
SELECT
    m.id                                                  AS IdMovimiento,
    m.fecha                                               AS Fecha,
    {exprFolio}                                         AS FolioMovimiento,
    {exprFolioDoc}                                         AS FolioDocumento,
    {exprReferencia}                                       AS Referencia,
    m.origen_documento                                    AS Origen,
    CASE WHEN {IxriZo.Core.Inventario.OrigenProduccion.CondicionSql("m.origen_documento")}
         THEN CASE WHEN m.tipo_movimiento IN {TIPOS_ENTRADA} THEN N'Producción (entrada)'
                   ELSE N'Producción (salida)' END
    ELSE CASE m.tipo_movimiento
        WHEN 'C' THEN 'Compra'
        WHEN 'V' THEN 'Venta'
        WHEN 'T' THEN 'Venta'
        WHEN 'F' THEN 'Factura'
        WHEN 'D' THEN 'Devolución'
        WHEN 'P' THEN 'Producción'
        WHEN 'E' THEN 'Ajuste Entrada'
        WHEN 'S' THEN 'Ajuste Salida'
        WHEN 'M' THEN 'Merma'
        WHEN 'W' THEN 'Desperdicio'
        WHEN 'X' THEN 'Traspaso'
        WHEN 'I' THEN 'Saldo Inicial'
        ELSE ISNULL(m.origen_documento, m.tipo_movimiento)
    END END                                               AS TipoMovimiento,
    -- Entrada / salida según las MISMAS listas con que el sistema define dbo.vw_entrada,
    -- dbo.vw_salida y dbo.vw_traspaso, más 'I' (saldo inicial), que sube existencia. Un tipo
    -- desconocido no se adivina: va vacío.
    CASE
        WHEN m.tipo_movimiento IN {TIPOS_ENTRADA} THEN 'Entrada'
        WHEN m.tipo_movimiento IN {TIPOS_SALIDA} THEN 'Salida'
        WHEN m.tipo_movimiento = 'X' THEN 'Traspaso'
    END                                                   AS Efecto,
    {exprTercero}                                          AS Tercero,
    {exprTienda}                                           AS Tienda,
    ISNULL(al.Nombre,'')                                  AS Almacen,
    ald.Nombre                                            AS AlmacenDestino,
    {exprUsr}                                          AS Usuario,
    {exprVend}                                         AS Vendedor,
    m.id_articulo                                         AS IdArticulo,
    {exprClave}                                            AS Clave,
    {exprArtic}                                         AS Articulo,
    m.cantidad                                            AS Cantidad,
    {exprUnids}                                           AS Unidad,
    {exprCantA}                                          AS CantidadAuxiliar,
    {exprUnidAux}                                           AS UnidadAuxiliar,
    m.existencia_anterior                                 AS ExistenciaAnterior,
    m.existencia_nueva                                    AS ExistenciaNueva,
    -- Unitarios: promedio ponderado del documento (con UNA línea, el precio/costo tal cual). NO se
    -- prorratean —un precio unitario no se reparte— NI se signan: en el renglón de una devolución el
    -- artículo se sigue vendiendo a ese precio; lo que va en negativo es el IMPORTE, no la tarifa.
    CAST(d.ImportePrecio / NULLIF(d.CantidadDoc,0) AS DECIMAL(18,4))  AS PrecioUnitario,
    CAST(d.ImporteCosto  / NULLIF(d.CantidadDoc,0) AS DECIMAL(18,4))  AS CostoUnitario,
    -- Importes del renglón, prorrateados con el Factor y SIGNADOS con el Signo de arriba: lo que
    -- deshace al documento (cancelación, devolución) va en NEGATIVO, para que el pie sea el NETO y
    -- no la suma de lo vendido más lo que se canceló.
    CAST(d.Descuento  * f.Factor * f.Signo AS DECIMAL(18,2))   AS Descuento,
    CAST(d.Subtotal   * f.Factor * f.Signo AS DECIMAL(18,2))   AS Subtotal,
    -- Impuestos = la columna IVA del renglón, que en ventas guarda IVA + IEPS (así lo escribe el
    -- POS: row[Impuesto] = IVA+IEPS). El IEPS se muestra aparte SOLO como desglose: ya viene DENTRO
    -- de Impuestos y sumar las dos columnas lo contaría dos veces (de ahí los rótulos).
    CAST(d.Impuestos  * f.Factor * f.Signo AS DECIMAL(18,2))   AS Impuestos,
    CAST(d.Ieps       * f.Factor * f.Signo AS DECIMAL(18,2))   AS IEPS,
    CAST(d.Total      * f.Factor * f.Signo AS DECIMAL(18,2))   AS Total,
    CAST(d.ImporteCosto * f.Factor * f.Signo AS DECIMAL(18,2)) AS CostoTotal,
    -- UTILIDAD: solo donde el movimiento resuelve contra una VENTA (jamás en compras —comprar no
    -- deja utilidad— ni en ajustes, mermas o saldos iniciales, que no tienen documento) y solo
    -- cuando SÍ se conoce el costo del renglón. Si CostoUnitario venía NULL la celda se queda
    -- VACÍA: un cero diría 'esta venta no dejó utilidad' cuando la verdad es 'no sabemos el costo',
    -- y con esta pantalla el dueño decide precios. Base = Subtotal (después del descuento y sin
    -- impuestos): calcularla sobre el precio de lista regalaría un margen que el descuento ya se
    -- llevó. Va con el MISMO Signo que el dinero, así que la devolución y la cancelación RESTAN la
    -- utilidad que su venta había apuntado —el costo lo conocemos: es el de esa misma venta— y el
    -- total del pie es utilidad NETA, no bruta.
    CASE WHEN {ES_VENTA} AND d.ImporteCosto IS NOT NULL AND f.Factor IS NOT NULL
         THEN CAST((d.Subtotal - d.ImporteCosto) * f.Factor * f.Signo AS DECIMAL(18,2))
    END                                                   AS Utilidad,
    -- Margen sobre la venta. Es una RAZÓN: ni el prorrateo ni el signo la mueven (se cancelan en la
    -- división), así que no se aplican. Con Subtotal 0 (regalo) no hay porcentaje que calcular:
    -- vacío, nunca 0%.
    CASE WHEN {ES_VENTA}
              AND d.ImporteCosto IS NOT NULL AND f.Factor IS NOT NULL AND d.Subtotal > 0
         THEN CAST((d.Subtotal - d.ImporteCosto) * 100.0 / d.Subtotal AS DECIMAL(18,2))
    END                                                   AS MargenPct,
    -- La misma utilidad medida sobre el COSTO (Mark Up), con las mismas condiciones; sin costo, vacío.
    CASE WHEN {ES_VENTA}
              AND d.ImporteCosto IS NOT NULL AND f.Factor IS NOT NULL AND d.ImporteCosto > 0
         THEN CAST((d.Subtotal - d.ImporteCosto) * 100.0 / d.ImporteCosto AS DECIMAL(18,2))
    END                                                   AS UtilidadCostoPct,
    m.id_documento                                        AS IdDocumento,
    m.observaciones                                       AS Observaciones
FROM dbo.movimientos_inventario m
LEFT JOIN dbo.Articulos ar  ON ar.IdArticulo  = m.id_articulo{joinUni}
LEFT JOIN dbo.Almacenes al  ON al.IdAlmacen   = m.id_almacen
LEFT JOIN dbo.Almacenes ald ON ald.IdAlmacen  = m.id_almacen_destino{joinTnd}{joinVta}{joinCom}{joinCli}{joinPrv}{joinVend}{joinUsr}{applyVta}{applyCom}{applyDoc}
WHERE 1=1{where}
ORDER BY m.fecha DESC, m.id DESC";
        }

        // ---------------- origen: MovimientosAlmacen (legacy) ----------------
        private string SqlDesdeLegacy(SqlConnection cnn, SqlCommand cmd)
        {
            // The older table is probed column by column in the same way. Each absent column
            // becomes a typed NULL or '', and each absent join is left out.
            bool hayAlmDest  = ColExiste(cnn, "MovimientosAlmacen", "IdAlmacenDestino");
            bool hayExAnt    = ColExiste(cnn, "MovimientosAlmacen", "ExistenciaAnterior");
            bool hayExNue    = ColExiste(cnn, "MovimientosAlmacen", "ExistenciaNueva");
            bool hayUsr      = ColExiste(cnn, "MovimientosAlmacen", "IdUsuario");
            bool hayObs      = ColExiste(cnn, "MovimientosAlmacen", "Observaciones");
            bool hayTienda   = ColExiste(cnn, "MovimientosAlmacen", "IdTienda");
            bool hayCaja     = ColExiste(cnn, "MovimientosAlmacen", "IdCaja");
            bool hayVend     = ColExiste(cnn, "MovimientosAlmacen", "IdVendedor");
            bool hayArticulos   = ColExiste(cnn, "Articulos", "Clave");
            bool hayArticuloNom = ColExiste(cnn, "Articulos", "Nombre");
            bool hayUsuarios    = TablaExiste(cnn, "Usuarios") && hayUsr;
            bool hayTiendas     = TablaExiste(cnn, "Tiendas") && ColExiste(cnn, "Almacenes", "IdTienda");

            string exprClave  = hayArticulos   ? "ISNULL(CAST(ar.Clave AS NVARCHAR(50)),'')"               : "''";
            // As in the main query, the article id shown as text replaces a missing
            // Articulos.Nombre.
            string exprArtic  = hayArticuloNom ? "ISNULL(ar.Nombre,'')"                                     : "CAST(ma.IdArticulo AS NVARCHAR(20))";
            string exprAlmDst = hayAlmDest     ? "ald.Nombre"                                               : "CAST(NULL AS NVARCHAR(200))";
            string joinAlmDst = hayAlmDest     ? "\nLEFT JOIN dbo.Almacenes ald ON ald.IdAlmacen = ma.IdAlmacenDestino" : "";
            string exprExAnt  = hayExAnt       ? "ma.ExistenciaAnterior"                                   : "CAST(NULL AS DECIMAL(18,4))";
            string exprExNue  = hayExNue       ? "ma.ExistenciaNueva"                                      : "CAST(NULL AS DECIMAL(18,4))";
            string exprObs    = hayObs         ? "ma.Observaciones"                                        : "CAST(NULL AS NVARCHAR(500))";
            string joinUsr    = hayUsuarios    ? "\nLEFT JOIN dbo.Usuarios u ON u.IdUsuario = ma.IdUsuario" : "";
            string exprUsr    = hayUsuarios    ? "ISNULL(u.Nombre,'')"                                     : "''";
            string joinTnd    = hayTiendas     ? "\nLEFT JOIN dbo.Tiendas t ON t.IdTienda = al.IdTienda" : "";
            string exprTnd    = hayTiendas     ? "t.Nombre"                                               : "CAST(NULL AS NVARCHAR(200))";
            // Without a movement-type list, the effect is read from the stock change. For example,
            // 10 → 7 gives 'Salida', 7 → 10 gives 'Entrada', and an unchanged or NULL stock gives
            // an empty value.
            string exprEfecto = (hayExAnt && hayExNue)
                ? @"CASE WHEN ma.ExistenciaNueva > ma.ExistenciaAnterior THEN 'Entrada'
                         WHEN ma.ExistenciaNueva < ma.ExistenciaAnterior THEN 'Salida' END"
                : "CAST(NULL AS NVARCHAR(10))";
            // The same filter map as the main query, built from this table's column names. A
            // destination, cash register, cashier or seller column that is missing yields null
            // instead of a column name.
            var columnas = new FiltroMovimientosColumnas
            {
                ColFecha = "ma.Fecha",
                ColTienda = ColExiste(cnn, "Almacenes", "IdTienda") ? "al.IdTienda" : (hayTienda ? "ma.IdTienda" : null),
                ColAlmacen = "ma.IdAlmacen",
                ColAlmacenDestino = hayAlmDest ? "ma.IdAlmacenDestino" : null,
                ColCaja = hayCaja ? "ma.IdCaja" : null,
                ColCajero = hayUsr ? "ma.IdUsuario" : null,
                ColVendedor = hayVend ? "ma.IdVendedor" : null
            };
            // The WHERE fragment and parameters are produced in the same order as the main query,
            // against the same cmd.
            string where = _filtros!.ConstruirWhere(columnas);
            _filtros.AgregarParametros(cmd);
            _filtros.SincronizarVisibilidad(columnas);

            // No document is linked here. Every money, cost and margin column is a typed NULL, so
            // footer sums are empty. Origen is NULL, so the purchase blanking in CargarDatos never
            // matches.
            return $@"
SELECT
    ma.IdMovimiento                                       AS IdMovimiento,
    ma.Fecha                                              AS Fecha,
    CAST(NULL AS NVARCHAR(50))                            AS FolioMovimiento,
    CAST(NULL AS NVARCHAR(50))                            AS FolioDocumento,
    CAST(NULL AS NVARCHAR(120))                           AS Referencia,
    CAST(NULL AS NVARCHAR(30))                            AS Origen,
    ma.TipoMovimiento                                     AS TipoMovimiento,
    {exprEfecto}                                           AS Efecto,
    CAST(NULL AS NVARCHAR(200))                           AS Tercero,
    {exprTnd}                                           AS Tienda,
    ISNULL(al.Nombre,'')                                  AS Almacen,
    {exprAlmDst}                                          AS AlmacenDestino,
    {exprUsr}                                          AS Usuario,
    ''                                                    AS Vendedor,
    ma.IdArticulo                                         AS IdArticulo,
    {exprClave}                                            AS Clave,
    {exprArtic}                                         AS Articulo,
    ma.Cantidad                                           AS Cantidad,
    ''                                                    AS Unidad,
    CAST(0 AS DECIMAL(18,4))                              AS CantidadAuxiliar,
    ''                                                    AS UnidadAuxiliar,
    {exprExAnt}                                            AS ExistenciaAnterior,
    {exprExNue}                                            AS ExistenciaNueva,
    CAST(NULL AS DECIMAL(18,4))                           AS PrecioUnitario,
    CAST(NULL AS DECIMAL(18,4))                           AS CostoUnitario,
    CAST(NULL AS DECIMAL(18,2))                           AS Descuento,
    CAST(NULL AS DECIMAL(18,2))                           AS Subtotal,
    CAST(NULL AS DECIMAL(18,2))                           AS Impuestos,
    CAST(NULL AS DECIMAL(18,2))                           AS IEPS,
    CAST(NULL AS DECIMAL(18,2))                           AS Total,
    CAST(NULL AS DECIMAL(18,2))                           AS CostoTotal,
    CAST(NULL AS DECIMAL(18,2))                           AS Utilidad,
    CAST(NULL AS DECIMAL(18,2))                           AS MargenPct,
    CAST(NULL AS DECIMAL(18,2))                           AS UtilidadCostoPct,
    CAST(NULL AS INT)                                     AS IdDocumento,
    {exprObs}                                              AS Observaciones
FROM dbo.MovimientosAlmacen ma
LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = ma.IdArticulo
LEFT JOIN dbo.Almacenes al ON al.IdAlmacen  = ma.IdAlmacen{joinAlmDst}{joinTnd}{joinUsr}
WHERE 1=1{where}
ORDER BY ma.Fecha DESC, ma.IdMovimiento DESC";
        }

        /// <summary>Expresiones válidas en el orden dado ('' y null cuentan como ausente): ninguna,
        /// el NULL tipado; una, ella misma; varias, su COALESCE.</summary>
        private static string Preferir(string nuloTipado, params string?[] expresiones)
        {
            // Whitespace-only text also counts as absent. The order of the arguments sets
            // precedence. For example, ("CAST(NULL…)", "v.Folio", null) gives "v.Folio", and
            // adding "c.Folio" gives "COALESCE(v.Folio, c.Folio)".
            var validas = new List<string>();
            foreach (string? e in expresiones)
                if (!string.IsNullOrWhiteSpace(e)) validas.Add(e!);
            return validas.Count switch
            {
                0 => nuloTipado,
                1 => validas[0],
                _ => "COALESCE(" + string.Join(", ", validas) + ")"
            };
        }

        // ---------------- presentación ----------------
        private void ConfigurarColumnas()
        {
            // Las llaves se quedan en la grid, ocultas.
            ConfigurarColumna("IdMovimiento", "Id",    "",      HorzAlignment.Near, false);
            // The key columns stay in the DataTable while hidden, so Kardex and Ver renglón can
            // still read IdArticulo and the other ids from the focused row.
            ConfigurarColumna("IdArticulo",   "Id artículo", "", HorzAlignment.Near, false);
            ConfigurarColumna("IdDocumento",  "Id documento", "", HorzAlignment.Near, false);
            // Fecha is set here rather than through ConfigurarColumna, which would make the format
            // Numeric. Grouping by Date puts all the times of one day in the same group.
            GridColumn? colFecha = gridView1.Columns["Fecha"];
            if (colFecha != null)
            {
                colFecha.Caption = "Fecha y hora";
                colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
                colFecha.GroupInterval = ColumnGroupInterval.Date;
            }
            ConfigurarColumna("FolioMovimiento","Folio mov.", "", HorzAlignment.Near, true);
            ConfigurarColumna("FolioDocumento","Folio doc.", "", HorzAlignment.Near, true);
            ConfigurarColumna("Referencia",    "Referencia (factura / nota)", "", HorzAlignment.Near, true);
            ConfigurarColumna("Origen",        "Origen",     "", HorzAlignment.Near, true);
            ConfigurarColumna("TipoMovimiento","Tipo",       "", HorzAlignment.Near, true);
            ConfigurarColumna("Efecto",        "Entrada / salida", "", HorzAlignment.Near, true);
            ConfigurarColumna("Tercero",       "Cliente / proveedor", "", HorzAlignment.Near, true);
            ConfigurarColumna("Tienda",        "Tienda",     "", HorzAlignment.Near, true);
            ConfigurarColumna("Almacen",       "Almacén",    "", HorzAlignment.Near, true);
            ConfigurarColumna("AlmacenDestino","Almacén destino", "", HorzAlignment.Near, true);
            ConfigurarColumna("Usuario",       "Cajero / usuario", "", HorzAlignment.Near, true);
            ConfigurarColumna("Vendedor",      "Vendedor",  "", HorzAlignment.Near, true);
            ConfigurarColumna("Clave",         "Clave",      "", HorzAlignment.Near, true);
            ConfigurarColumna("Articulo",      "Artículo",   "", HorzAlignment.Near, true);
            ConfigurarColumna("Cantidad",      "Cantidad",   "#,##0.####", HorzAlignment.Far, true);
            ConfigurarColumna("Unidad",        "Unidad",     "", HorzAlignment.Near, true);
            ConfigurarColumna("CantidadAuxiliar","Cant. aux.", "#,##0.####", HorzAlignment.Far, true);
            ConfigurarColumna("UnidadAuxiliar","Unidad aux.", "", HorzAlignment.Near, true);
            ConfigurarColumna("ExistenciaAnterior","Exist. anterior", "#,##0.####", HorzAlignment.Far, true);
            ConfigurarColumna("ExistenciaNueva","Exist. nueva", "#,##0.####", HorzAlignment.Far, true);
            // The c2/c4 and n2 format strings follow the current culture's currency and number
            // symbols.
            ConfigurarColumna("PrecioUnitario","Precio unit.", "c4", HorzAlignment.Far, true);
            ConfigurarColumna("CostoUnitario", "Costo unit.",  "c4", HorzAlignment.Far, true);
            // Rótulos: Impuestos ya INCLUYE el IEPS; la columna IEPS es el desglose.
            ConfigurarColumna("Descuento",     "Descuento",    "c2", HorzAlignment.Far, true);
            ConfigurarColumna("Subtotal",      "Subtotal",     "c2", HorzAlignment.Far, true);
            ConfigurarColumna("Impuestos",     "Impuestos (IVA+IEPS)", "c2", HorzAlignment.Far, true);
            ConfigurarColumna("IEPS",          "IEPS (ya incluido)", "c2", HorzAlignment.Far, true);
            ConfigurarColumna("Total",         "Total",        "c2", HorzAlignment.Far, true);
            ConfigurarColumna("CostoTotal",    "Costo total",  "c2", HorzAlignment.Far, true);
            ConfigurarColumna("Utilidad",      "Utilidad (venta)", "c2", HorzAlignment.Far, true);
            ConfigurarColumna("MargenPct",     "Margen %",     "n2", HorzAlignment.Far, true);
            // Both percentage columns get captions here before the helper below rearranges them
            // with cost as the primary base.
            ConfigurarColumna("UtilidadCostoPct", "Utilidad %", "n2", HorzAlignment.Far, true);
            // Los dos % de utilidad: sobre costo (principal) y sobre venta (secundaria).
            IxriZo.Articulos.MetodoUtilidadColumnas.Acomodar(gridView1,
                "UtilidadCostoPct", "MargenPct", BaseMargen.SobreCosto,
                "(Subtotal − Costo) ÷ Costo.",
                "(Subtotal − Costo) ÷ Subtotal.", "");
            // Observaciones is set up after the percentage columns are rearranged.
            ConfigurarColumna("Observaciones", "Observaciones", "", HorzAlignment.Near, true);
        }

        /// <summary>
        /// A column that is not in the view is skipped silently; the cost columns removed for the
        /// permission rule are such columns. A non-empty format switches the column to a Numeric
        /// format.
        /// </summary>
        private void ConfigurarColumna(string campo, string caption, string formato = "", HorzAlignment align = HorzAlignment.Near, bool visible = true)
        {
            GridColumn? col = gridView1.Columns[campo];
            if (col == null) return;
            col.Caption = caption;
            col.Visible = visible;
            col.AppearanceCell.TextOptions.HAlignment = align;
            col.AppearanceCell.Options.UseTextOptions = true;
            if (formato.Length > 0)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
            }
        }

        /// <summary>
        /// CargarDatos calls this after every query on the same view. Without clearing first, each
        /// run would add another footer and group total.
        /// </summary>
        private void ConfigurarTotales()
        {
            // Skips columns missing from the view, for example the cost-derived ones after the
            // permission rule has removed them.
            void Sumar(string campo, string formato)
            {
                GridColumn? col = gridView1.Columns[campo];
                if (col == null) return;
                col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:" + formato + "}");
            }
            // Same guard for group summaries, which belong to the view rather than to a column.
            void SumarGrupo(string campo, string caption, string formato)
            {
                if (gridView1.Columns[campo] == null) return;
                gridView1.GroupSummary.Add(new GridGroupSummaryItem
                { FieldName = campo, SummaryType = DevExpress.Data.SummaryItemType.Sum,
                  DisplayFormat = caption + ": {0:" + formato + "}" });
            }

            gridView1.OptionsView.ShowFooter = true;
            foreach (GridColumn c in gridView1.Columns) c.Summary.Clear();

            // The money columns are already signed, so their footer sums are net: a sale of 100
            // and its cancellation of -100 add up to 0.
            Sumar("Cantidad", "n4");
            Sumar("CantidadAuxiliar", "n4");
            Sumar("Descuento", "c2");
            Sumar("Subtotal", "c2");
            Sumar("Impuestos", "c2");
            Sumar("IEPS", "c2");
            Sumar("Total", "c2");
            Sumar("CostoTotal", "c2");
            Sumar("Utilidad", "c2");
            // Counts rows on the Fecha column, since every row has a date.
            gridView1.Columns["Fecha"]?.Summary.Add(DevExpress.Data.SummaryItemType.Count, "Fecha", "Renglones: {0:n0}");

            gridView1.GroupSummary.Clear();
            SumarGrupo("Cantidad", "Cantidad", "n4");
            SumarGrupo("Total", "Total", "c2");
            SumarGrupo("CostoTotal", "Costo", "c2");
            SumarGrupo("Utilidad", "Utilidad", "c2");
        }

        // ---------------- acciones ----------------
        private void barBtnConsultar_ItemClick(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
            => _filtros!.LanzarConsulta();

        /// <summary>
        /// The permission check comes before the focused row is looked at. When the IdArticulo
        /// column is missing or DBNull, KardexFrm receives null.
        /// </summary>
        private void barBtnKardex_ItemClick(object? sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_KARDEX", "Ver el kardex del artículo")) return;
            DataRow? row = RenglonEnfocado("Kardex por artículo");
            if (row == null) return;
            int? idArticulo = null;
            if (row.Table.Columns.Contains("IdArticulo") && row["IdArticulo"] != DBNull.Value)
                idArticulo = Convert.ToInt32(row["IdArticulo"]);
            using var f = new IxriZo.Inventario.KardexFrm(idArticulo);
            f.ShowDialog(this);
        }

        /// <summary>
        /// Turns the focused row into Campo/Valor pairs, one per DataTable column, hidden key
        /// columns included; DBNull is shown as "". The dialog and its grid are released when the
        /// using block ends.
        /// </summary>
        private void barBtnVerRenglon_ItemClick(object? sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {
            DataRow? row = RenglonEnfocado("Ver renglón");
            if (row == null) return;
            var tab = new DataTable("DetalleRenglon");
            tab.Columns.Add("Campo", typeof(string));
            tab.Columns.Add("Valor", typeof(string));
            foreach (DataColumn c in row.Table.Columns)
            {
                DataRow r = tab.NewRow();
                r["Campo"] = c.ColumnName;
                r["Valor"] = row[c] == DBNull.Value ? string.Empty : row[c]?.ToString() ?? string.Empty;
                tab.Rows.Add(r);
            }
            using var dlg = new XtraForm { Text = "Detalle del movimiento", StartPosition = FormStartPosition.CenterParent, Width = 700, Height = 500 };
            var gr = new GridControl { Dock = DockStyle.Fill, DataSource = tab };
            var v = new GridView();
            gr.MainView = v;
            gr.ViewCollection.Add(v);
            v.PopulateColumns();
            v.OptionsBehavior.Editable = false;
            v.OptionsBehavior.ReadOnly = true;
            v.OptionsSelection.EnableAppearanceFocusedCell = false;
            v.OptionsView.ShowGroupPanel = false;
            dlg.Controls.Add(gr);
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// DevExpress gives group rows negative handles, so the group-row test must come before h
        /// &lt; 0 to show the specific message. A negative handle that is not a group row means
        /// there is no data row focused.
        /// </summary>
        private DataRow? RenglonEnfocado(string titulo)
        {
            int h = gridView1.FocusedRowHandle;
            if (gridView1.IsGroupRow(h))
            {
                XtraMessageBox.Show("Está parado en un encabezado de grupo.\n\nSeleccione un renglón del detalle.",
                    titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            if (h < 0)
            {
                XtraMessageBox.Show("Seleccione un renglón del detalle.", titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            return gridView1.GetDataRow(h);
        }

        // ---------------- metadatos ----------------
        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            try
            {
                // Views count as tables too, and the match is on TABLE_NAME alone. Any error is
                // reported as "absent".
                using var c = new SqlCommand("SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE IN ('BASE TABLE','VIEW') AND TABLE_NAME = @t", cnn);
                c.Parameters.AddWithValue("@t", tabla);
                return c.ExecuteScalar() != null;
            }
            catch { return false; }
        }

        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                // COL_LENGTH returns NULL when either the table or the column is missing, so one
                // query answers both questions. The table name is prefixed with dbo.
                using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
                c.Parameters.AddWithValue("@t", "dbo." + tabla);
                c.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        // ---------------- diseño ----------------
        protected override void Dispose(bool disposing)
        {
            // The components container owns barManager1. Other controls are released through the
            // form's Controls collection by base.Dispose.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The grid is read-only, shows no row indicator and has ColumnAutoWidth
        /// off, so the widths from BestFitColumns are kept. The Load handler that fills the filter
        /// bar is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            bar1 = new DevExpress.XtraBars.Bar();
            barBtnConsultar = new DevExpress.XtraBars.BarButtonItem();
            barBtnVerRenglon = new DevExpress.XtraBars.BarButtonItem();
            barBtnKardex = new DevExpress.XtraBars.BarButtonItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            //
            // barManager1
            //
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { barBtnConsultar, barBtnVerRenglon, barBtnKardex });
            barManager1.MaxItemId = 3;
            //
            // bar1
            //
            bar1.BarName = "Herramientas";
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[]
            {
                new DevExpress.XtraBars.LinkPersistInfo(barBtnConsultar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnVerRenglon),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnKardex)
            });
            bar1.Text = "Herramientas";
            //
            // barBtnConsultar
            //
            barBtnConsultar.Caption = "Consultar";
            barBtnConsultar.Id = 0;
            barBtnConsultar.Name = "barBtnConsultar";
            barBtnConsultar.ItemClick += barBtnConsultar_ItemClick;
            //
            // barBtnVerRenglon
            //
            barBtnVerRenglon.Caption = "Ver renglón";
            barBtnVerRenglon.Id = 1;
            barBtnVerRenglon.Name = "barBtnVerRenglon";
            barBtnVerRenglon.ItemClick += barBtnVerRenglon_ItemClick;
            //
            // barBtnKardex
            //
            barBtnKardex.Caption = "Kardex por artículo";
            barBtnKardex.Id = 2;
            barBtnKardex.Name = "barBtnKardex";
            barBtnKardex.ItemClick += barBtnKardex_ItemClick;
            //
            // barDockControlTop
            //
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new Size(1000, 24);
            //
            // barDockControlBottom
            //
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new Point(0, 560);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new Size(1000, 0);
            //
            // barDockControlLeft
            //
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new Point(0, 24);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new Size(0, 536);
            //
            // barDockControlRight
            //
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new Point(1000, 24);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new Size(0, 536);
            //
            // gridControl1
            //
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 24);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(1000, 536);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            gridView1.OptionsView.ShowFooter = true;
            gridView1.OptionsView.ColumnAutoWidth = false;
            //
            // DetalleMovimientosAlmacenFrm
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 560);
            Controls.Add(gridControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "DetalleMovimientosAlmacenFrm";
            Text = "Detalle de Movimientos de Almacén";
            WindowState = FormWindowState.Maximized;
            Load += DetalleMovimientosAlmacenFrm_Load;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
