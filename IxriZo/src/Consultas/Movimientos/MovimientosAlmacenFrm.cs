/*
 * Shows inventory movements read-only in a grid that sits under a filter bar. When the user asks
 * for data, CargarDatos opens one connection. ObtenerSqlMovimientos checks which tables and
 * columns exist through TablaExiste and ColExiste. It then builds either a query grouped per
 * document over movimientos_inventario or a plain select over MovimientosAlmacen. While that SQL
 * is built, the filter bar adds its WHERE fragment and parameters to the same command. The filled
 * table is bound, then column setup, footer totals and the saved layout are applied in that order.
 * _yaConsulto links clearing, empty-grid drawing and reloading after Agregar, and _totalVigente
 * carries the custom Total summary across its start, calculate and finalize steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Consultas.Movimientos
{
    /// <summary>
    /// Consulta de movimientos de inventario por tienda, en un área fija (barra de
    /// filtros + grilla). Es de solo lectura: los renglones nacen
    /// de una venta, una compra o una operación de almacén.
    /// </summary>
    public class MovimientosAlmacenFrm : XtraForm
    {
        /// <summary>
        /// Created in MontarBarraFiltros. It supplies the WHERE fragment and the command
        /// parameters, and raises the Consultar and Limpiado events this form listens to.
        /// </summary>
        private FiltroMovimientosBar _filtros;
        /// <summary>
        /// Set to true after a load succeeds and back to false when the filters are cleared. It
        /// picks the empty-grid message and decides whether closing the Agregar form triggers a
        /// reload.
        /// </summary>
        private bool _yaConsulto;
        /// <summary>
        /// The SQL writes this text into the Cancelado column. Row painting and the vigente total
        /// compare against it ignoring case, so all three places must use the same word.
        /// </summary>
        private const string MarcaCancelado = "CANCELADO";
        /// <summary>
        /// Predicate on the alias m. It is reused in join conditions and CASE branches, so every
        /// query that uses it must name movimientos_inventario as m.
        /// </summary>
        private const string EsVenta =
            "(m.origen_documento LIKE '%Venta%' OR m.origen_documento = 'V')";
        /// <summary>
        /// In LIKE, the underscore matches any single character, so the spelling with or without
        /// the accent both match. With no % wildcards the rest of the text must match exactly.
        /// </summary>
        private const string EsDevolucion =
            "(m.origen_documento LIKE 'Devoluci_n')";
        /// <summary>
        /// Matches any origin text that contains the word, wherever it appears.
        /// </summary>
        private const string EsCompra =
            "(m.origen_documento LIKE '%Compra%')";
        /// <summary>
        /// Used where returns must behave like sales: the Ventas join, the client name, the folio
        /// and the document date.
        /// </summary>
        private const string EsVentaODev = "(" + EsVenta + " OR " + EsDevolucion + ")";
        /// <summary>
        /// Running sum for the custom Total summary. It is reset at Start and read at Finalize in
        /// Grid_TotalVigente.
        /// </summary>
        private decimal _totalVigente;

        private System.ComponentModel.IContainer components;
        private BarManager barManager1;
        private Bar bar1;
        private BarButtonItem barBtnAgregar;
        private BarButtonItem barBtnConsultar;
        private BarDockControl barDockControlTop;
        private BarDockControl barDockControlBottom;
        private BarDockControl barDockControlLeft;
        private BarDockControl barDockControlRight;
        private GridControl gridControl1;
        private GridView gridView1;

        /// <summary>
        /// The designer controls must exist before the filter bar and the extra buttons are
        /// attached to them, so InitializeComponent runs first.
        /// </summary>
        public MovimientosAlmacenFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            MontarBarraFiltros();
            AgregarBotonKardex();
            AgregarBotonVerRenglon();
            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
            gridView1.RowStyle += GridRenglon_Pintar;
            gridView1.CustomSummaryCalculate += Grid_TotalVigente;
        }

        /// <summary>
        /// WinForms docks controls from the back of the z-order forward. Sending the filter bar
        /// back and then the toolbar dock control further back puts the toolbar on the top edge and
        /// the filters under it. Bringing the grid to the front makes it fill what is left.
        /// </summary>
        private void MontarBarraFiltros()
        {
            _filtros = new FiltroMovimientosBar { Dock = DockStyle.Top };
            Controls.Add(_filtros);
            _filtros.SendToBack();
            barDockControlTop.SendToBack();
            gridControl1.BringToFront();

            // Consultar reloads with the current filters. Limpiado unbinds the grid and resets
            // _yaConsulto, so the empty grid shows the prompt text again instead of the "no
            // results" text.
            _filtros.Consultar += () => CargarDatos();
            _filtros.Limpiado += () => { gridControl1.DataSource = null; _yaConsulto = false; };
        }

        /// <summary>
        /// Abre el kardex del artículo seleccionado en la grilla (o pregunta por el
        /// código si no hay ninguno seleccionado).
        /// </summary>
        private void AgregarBotonKardex()
        {
            // If building the button fails, the error is only written to the debug log and the
            // form opens without the button.
            try
            {
                var btn = new BarButtonItem(barManager1, "Kardex por artículo");
                btn.ItemClick += (_, _) =>
                {
                    // The permission check runs before any grid data is read, and the handler
                    // stops if it does not pass.
                    if (!RoleGuard.RequirePermission(this, "FUNC_INV_KARDEX",
                            "Ver el kardex del artículo")) return;

                    // Stays null when no data row has focus (group rows have negative handles) or
                    // the result has no IdArticulo column. It is also null when the grouped query
                    // put NULL there because the document covers more than one article.
                    int? idArticulo = null;
                    if (gridView1.FocusedRowHandle >= 0)
                    {
                        var fila = gridView1.GetDataRow(gridView1.FocusedRowHandle);
                        if (fila != null && fila.Table.Columns.Contains("IdArticulo")
                            && fila["IdArticulo"] != DBNull.Value)
                            idArticulo = Convert.ToInt32(fila["IdArticulo"]);
                    }

                    // Shown as a modal dialog owned by this form. The using declaration disposes
                    // it when the handler ends.
                    using var kardex = new Inventario.KardexFrm(idArticulo);
                    kardex.ShowDialog(this);
                };
                // Added to the designer toolbar after its Agregar and Consultar buttons.
                bar1.AddItem(btn);
            }
            catch (Exception ex) { AppLogger.Debug($"[Movimientos] botón kardex: {ex.Message}"); }
        }

        /// <summary>
        /// Botón que muestra todos los datos del renglón seleccionado.
        /// </summary>
        private void AgregarBotonVerRenglon()
        {
            // Same pattern as the kardex button: a failure here only leaves the button out.
            try
            {
                var btn = new BarButtonItem(barManager1, "Ver renglón");
                btn.ItemClick += (_, _) => MostrarDetalleRenglon();
                bar1.AddItem(btn);
            }
            catch (Exception ex) { AppLogger.Debug($"[Movimientos] botón ver renglón: {ex.Message}"); }
        }

        // ---------------- carga de datos ----------------

        private void MovimientosAlmacenFrm_Load(object sender, EventArgs e)
        {
            // The filter catalogs load on Load, after construction, when the form is about to
            // show.
            _filtros.CargarCatalogos();
        }

        /// <summary>
        /// Mensaje de la grilla vacía centrado en el área consultable (debajo de la
        /// barra de filtros) en lugar del texto por defecto del grid.
        /// </summary>
        private void GridVacio_Dibujar(object sender, CustomDrawEventArgs e)
        {
            // Custom text is drawn only while the view has no data rows.
            if (gridView1.DataRowCount > 0) return;
            // _yaConsulto tells "never queried" apart from "queried but nothing matched".
            var texto = _yaConsulto
                ? "No hay movimientos con esos filtros."
                : "Elija los filtros y presione Consultar.";
            // The font, brush and format are created on each paint and disposed when the handler
            // ends.
            using var fuente = new System.Drawing.Font(Font.FontFamily, 11f);
            using var tinta = new System.Drawing.SolidBrush(System.Drawing.Color.Gray);
            using var centro = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            // A band 48 px high that starts 24 px below the top of the empty area and spans its
            // full width. The text is centered inside that band.
            var area = new System.Drawing.Rectangle(
                e.Bounds.X, e.Bounds.Y + 24, e.Bounds.Width, 48);
            e.Graphics.DrawString(texto, fuente, tinta, area, centro);
        }

        /// <summary>
        /// Opens the connection, picks the SQL, fills a table and adds payment forms for purchases.
        /// It then binds the table and restyles the grid. Any exception is logged and shown, and
        /// the grid keeps what it had before.
        /// </summary>
        private void CargarDatos()
        {
            try
            {
                // The connection stays open for the whole method. It serves the schema checks, the
                // fill and the payment-form step.
                using var cnn = SqlConnectionFactory.OpenNew("CargarDatos", "C:\\ixrizo-inst\\IxriZo\\Consultas\\Movimientos\\MovimientosAlmacenFrm.cs");
                // The filter bar adds its parameters to this command while the SQL is being built,
                // so this same instance must be the one that runs.
                using var cmd = new SqlCommand { Connection = cnn };
                // Returns null when neither movements table exists in the database.
                var sql = ObtenerSqlMovimientos(cnn, cmd);

                // Sin ninguna de las dos tablas de movimientos en esta base: se avisa
                // y se sale sin consultar.
                if (string.IsNullOrWhiteSpace(sql))
                {
                    MessageBox.Show(
                        "La funcionalidad de Movimientos de Almacén requiere que exista la tabla movimientos_inventario o MovimientosAlmacen en la base de datos.\nContacte al administrador del sistema.",
                        "Función no disponible", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The text is set only after the filter parameters were added to the command
                // during building.
                cmd.CommandText = sql;

                var dt = new DataTable("MovimientosAlmacen");
                using var da = new SqlDataAdapter(cmd);
                // SqlDataAdapter.Fill infers the columns from the result, so the grid's column set
                // follows whichever query ran.
                da.Fill(dt);

                // Forma de pago de las compras: se completa aparte, renglón por renglón.
                if (dt.Columns.Contains("Origen") && dt.Columns.Contains("IdDocumento"))
                {
                    try
                    {
                        IxriZo.Compras.FormaPagoCompraService.CompletarColumna(cnn, dt, "IdDocumento", "FormaPago",
                            r => string.Equals((Convert.ToString(r["Origen"]) ?? string.Empty).Trim(), "Compra", StringComparison.OrdinalIgnoreCase));
                    }
                    catch (Exception fpEx)
                    {
                        ErroresUi.Registrar("MovimientosAlmacenFrm.FormaDePago", fpEx);
                    }
                }

                // Set before binding so that an empty result draws the "no movements" message and
                // not the prompt.
                _yaConsulto = true;
                gridControl1.DataSource = dt;
                // Widths are fitted first, then captions, visibility and formats are changed.
                gridView1.BestFitColumns();

                // Order matters here. Columns are configured before the shared grid helper and
                // before the totals, and the saved view is applied last so the user's layout wins
                // over the defaults.
                ConfigurarColumnas();
                GridViewHelper.AplicarTodasMejoras(gridView1);
                ConfigurarTotales();

                ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the user only sees its message.
                AppLogger.Debug($"[Movimientos] consultar: {ex}");
                XtraMessageBox.Show("No fue posible consultar los movimientos:\n" + ex.Message,
                    "Movimientos de almacén", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Elige la consulta según la tabla de movimientos disponible: primero la
        /// bitácora movimientos_inventario y, si no existe, la tabla MovimientosAlmacen.
        /// </summary>
        private string? ObtenerSqlMovimientos(SqlConnection cnn, Microsoft.Data.SqlClient.SqlCommand cmd)
        {
            // The movements log table takes priority. The old table is only queried when the log
            // table is missing.
            if (TablaExiste(cnn, "movimientos_inventario"))
                return SqlPorDocumento(cnn, cmd);
            if (TablaExiste(cnn, "MovimientosAlmacen"))
                return SqlLegacy(cnn, cmd);
            // Null makes CargarDatos show the "not available" notice and skip the query.
            return null;
        }

        /// <summary>
        /// Bitácora movimientos_inventario agrupada por DOCUMENTO: una fila por
        /// venta/compra/movimiento de almacén.
        /// </summary>
        /// <remarks>
        /// Las columnas y tablas opcionales (Ventas Cancelada/SaldoPendiente/Descuento,
        /// Compras Referencia, Almacenes IdTienda, id_caja...) entran al SQL y a los
        /// filtros SOLO si existen; lo ausente se expresa como la columna de salida con tipo.
        /// </remarks>
        private string SqlPorDocumento(SqlConnection cnn, Microsoft.Data.SqlClient.SqlCommand cmd)
        {
            // With no branches it returns a typed NULL, so the output column keeps its name and
            // type. Otherwise it wraps the branches in MAX, for example two branches become
            // MAX(CASE WHEN <sale> THEN v.Total WHEN <purchase> THEN c.Total END). Every row of a
            // group joins the same document header, so MAX takes that header value once instead of
            // summing it once per line.
            string MaxCase(List<string> ramas, string tipoSiNoHay) =>
                ramas.Count == 0
                    ? $"CAST(NULL AS {tipoSiNoHay})"
                    : $"MAX(CASE {string.Join(" ", ramas)} END)";

            // Each check is a separate round trip to the server. All of them finish before any SQL
            // text is built.
            bool hayFolioMov = ColExiste(cnn, "movimientos_inventario", "folio");
            bool hayCaja = ColExiste(cnn, "movimientos_inventario", "id_caja");
            bool hayTienda = ColExiste(cnn, "movimientos_inventario", "id_tienda");
            bool hayUsuarioMov = ColExiste(cnn, "movimientos_inventario", "usuario_id");
            bool hayPrecioVta = ColExiste(cnn, "movimientos_inventario", "precio_venta");
            bool hayRefMov = ColExiste(cnn, "movimientos_inventario", "referencia");

            // Tablas de documento / catálogo disponibles
            bool hayVentas = TablaExiste(cnn, "Ventas");
            bool hayCompras = TablaExiste(cnn, "Compras");
            // Dependent checks short-circuit. Clientes, Proveedores and Usuarios are only checked
            // when the table whose alias they join through (v, c or m.usuario_id) is available.
            bool hayClientes = hayVentas && TablaExiste(cnn, "Clientes");
            bool hayProveedores = hayCompras && TablaExiste(cnn, "Proveedores");
            bool hayUsuarios = hayUsuarioMov && TablaExiste(cnn, "Usuarios");
            // Almacenes.IdTienda is needed both to join Tiendas and to filter by store through the
            // warehouse.
            bool hayAlfTienda = ColExiste(cnn, "Almacenes", "IdTienda");
            bool hayTiendas = hayAlfTienda && TablaExiste(cnn, "Tiendas");
            // The FormasPago join is only possible if some document table exists to supply
            // IdFormaPago.
            bool hayFormasPago = (hayVentas || hayCompras) && TablaExiste(cnn, "FormasPago");
            bool hayVentasHora = hayVentas && ColExiste(cnn, "Ventas", "Hora");
            bool hayComprasHora = hayCompras && ColExiste(cnn, "Compras", "Hora");
            bool hayVentasCancelada = hayVentas && ColExiste(cnn, "Ventas", "Cancelada");
            bool hayComprasCancelada = hayCompras && ColExiste(cnn, "Compras", "Cancelada");
            bool hayVentasSaldo = hayVentas && ColExiste(cnn, "Ventas", "SaldoPendiente");
            bool hayComprasSaldo = hayCompras && ColExiste(cnn, "Compras", "SaldoPendiente");
            bool hayVentasDescuento = hayVentas && ColExiste(cnn, "Ventas", "Descuento");
            bool hayComprasIeps = hayCompras && ColExiste(cnn, "Compras", "Ieps");
            bool hayVentasFormaPago = hayVentas && ColExiste(cnn, "Ventas", "IdFormaPago");
            bool hayComprasFormaPago = hayCompras && ColExiste(cnn, "Compras", "IdFormaPago");

            // A NULL origin becomes an empty string, so string concatenation in the key does not
            // turn NULL and the GROUP BY stays stable.
            string origenExpr = "ISNULL(m.origen_documento, N'')";
            string folioExpr = hayFolioMov ? "ISNULL(m.folio, N'')" : "N''";
            // Examples of the key: origin Venta with document 15 and no folio gives "Venta#15",
            // with folio A7 gives "Venta#15@A7". With no document but folio R3 in warehouse 2 and
            // origin Resurtido it gives "Resurtido@R3/2". With neither it gives "MOV#" plus the
            // movement id, so that movement stays a row of its own.
            string sufijoFolio = hayFolioMov
                ? $" + CASE WHEN {folioExpr} <> N'' THEN N'@' + {folioExpr} ELSE N'' END"
                : "";

            // Clave del grupo: el documento enlazado, el folio del movimiento por almacén
            // o, sin ninguno de los dos, el propio movimiento.
            string claveDocumento = $@"CASE
        WHEN m.id_documento IS NOT NULL THEN {origenExpr} + N'#' + CAST(m.id_documento AS NVARCHAR(20)){sufijoFolio}
        WHEN {folioExpr} <> N''      THEN {origenExpr} + N'@' + {folioExpr} + N'/' + CAST(m.id_almacen AS NVARCHAR(20))
        ELSE N'MOV#' + CAST(m.id AS NVARCHAR(30))
    END";

            // The origin condition in the ON clause stops a purchase's id_documento from matching
            // a Ventas row that has the same number.
            string joinVentas = hayVentas ? $"\nLEFT JOIN dbo.Ventas v ON v.IdVenta = m.id_documento AND {EsVentaODev}" : "";
            // This join goes through alias v, so it is only added together with the Ventas join.
            string joinClientes = hayClientes ? "\nLEFT JOIN dbo.Clientes cli ON cli.IdCliente = v.IdCliente" : "";
            string joinCompras = hayCompras ? $"\nLEFT JOIN dbo.Compras c ON c.IdCompra = m.id_documento AND {EsCompra}" : "";
            string joinProveedores = hayProveedores ? "\nLEFT JOIN dbo.Proveedores prov ON prov.IdProveedor = c.IdProveedor" : "";
            string joinTiendas = hayTiendas ? "\nLEFT JOIN dbo.Tiendas t ON t.IdTienda = al.IdTienda" : "";
            string joinUsuarios = hayUsuarios ? "\nLEFT JOIN dbo.Usuarios u ON u.IdUsuario = m.usuario_id" : "";

            // COALESCE is used because, thanks to the origin conditions, at most one of v and c
            // matches a given movement row.
            string idFormaPagoExpr =
                hayVentasFormaPago && hayComprasFormaPago ? "COALESCE(v.IdFormaPago, c.IdFormaPago)" :
                hayVentasFormaPago ? "v.IdFormaPago" :
                hayComprasFormaPago ? "c.IdFormaPago" : "";
            // The join is added only when there is also a column expression, so the ON clause is
            // never left empty.
            bool unirFormasPago = hayFormasPago && idFormaPagoExpr.Length > 0;
            string joinFormasPago = unirFormasPago ? "\nLEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = " + idFormaPagoExpr : "";

            // A branch is added only for the document tables that exist. With none, the column
            // becomes a typed NULL.
            var ramasSubtotal = new List<string>();
            if (hayVentas) ramasSubtotal.Add($"WHEN {EsVenta} THEN v.Subtotal");
            if (hayCompras) ramasSubtotal.Add($"WHEN {EsCompra} THEN c.Subtotal");

            var ramasDescuento = new List<string>();
            // Only sales have a discount column here, so purchases and other origins give NULL.
            if (hayVentasDescuento) ramasDescuento.Add($"WHEN {EsVenta} THEN v.Descuento");

            var ramasIva = new List<string>();
            if (hayVentas) ramasIva.Add($"WHEN {EsVenta} THEN v.IVA");
            // The purchase IVA expression comes from a shared helper, which gets the alias and
            // whether Compras has an Ieps column.
            if (hayCompras) ramasIva.Add($"WHEN {EsCompra} THEN " + Core.Impresion.DesgloseDocumentoAlmacen.ExpresionIvaSql("c", hayComprasIeps));

            var ramasTotal = new List<string>();
            if (hayVentas) ramasTotal.Add($"WHEN {EsVenta} THEN v.Total");
            if (hayCompras) ramasTotal.Add($"WHEN {EsCompra} THEN c.Total");

            // Each branch is included only if its own table has a SaldoPendiente column.
            var ramasSaldo = new List<string>();
            if (hayVentasSaldo) ramasSaldo.Add($"WHEN {EsVenta} THEN v.SaldoPendiente");
            if (hayComprasSaldo) ramasSaldo.Add($"WHEN {EsCompra} THEN c.SaldoPendiente");

            // Las devoluciones no traen total de documento: se valoran con el precio de
            // venta de cada renglón, solo si todos lo tienen.
            string totalDevolucion = hayPrecioVta
                ? $@"CASE WHEN MAX(CASE WHEN {EsDevolucion} THEN 1 ELSE 0 END) = 1
                       AND COUNT(m.precio_venta) = COUNT(*)
                  THEN CAST(SUM(m.cantidad * m.precio_venta) AS DECIMAL(18,2)) END"
                : "CAST(NULL AS DECIMAL(18,2))";

            // Every money column falls back to DECIMAL(18,2), so the grid formats and footer sums
            // keep the same type on every database.
            string subtotalExpr = MaxCase(ramasSubtotal, "DECIMAL(18,2)");
            string descuentoExpr = MaxCase(ramasDescuento, "DECIMAL(18,2)");
            string ivaExpr = MaxCase(ramasIva, "DECIMAL(18,2)");
            // The document total wins. Returns fall back to quantity times sale price. Example: a
            // return of 3 at 10 and 1 at 5 gives 35.00. If one of its lines has no price,
            // COUNT(precio_venta) is lower than COUNT(*) and the total stays NULL.
            string totalExpr = $"COALESCE({MaxCase(ramasTotal, "DECIMAL(18,2)")}, {totalDevolucion})";
            string saldoExpr = MaxCase(ramasSaldo, "DECIMAL(18,2)");

            // The Clientes branch uses the sale-or-return predicate, so returns also show the
            // customer of the sale they link to.
            var ramasTercero = new List<string>();
            if (hayClientes) ramasTercero.Add($"WHEN {EsVentaODev} THEN cli.Nombre");
            if (hayProveedores) ramasTercero.Add($"WHEN {EsCompra} THEN prov.Nombre");
            string terceroExpr = MaxCase(ramasTercero, "NVARCHAR(200)");

            var ramasFolio = new List<string>();
            if (hayVentas) ramasFolio.Add($"WHEN {EsVentaODev} THEN v.Folio");
            if (hayCompras) ramasFolio.Add($"WHEN {EsCompra} THEN c.Folio");
            string folioDocumentoExpr = MaxCase(ramasFolio, "NVARCHAR(50)");
            // Without a folio column the value is a typed NULL, which keeps the output column in
            // place.
            string folioMovimientoExpr = hayFolioMov ? "MAX(m.folio)" : "CAST(NULL AS NVARCHAR(50))";

            bool hayComprasReferencia = hayCompras && ColExiste(cnn, "Compras", "Referencia");
            var ramasReferencia = new List<string>();
            if (hayComprasReferencia)
                ramasReferencia.Add($"WHEN {EsCompra} THEN " + IxriZo.Core.Compras.ReferenciaCompra.ExpresionSql("c"));
            string referenciaDocExpr = MaxCase(ramasReferencia, "NVARCHAR(120)");
            // A movement reference that is not blank takes precedence. NULLIF on the trimmed text
            // turns empty or space-only values into NULL, so the document reference fills in.
            string referenciaExpr = hayRefMov
                ? "COALESCE(MAX(NULLIF(LTRIM(RTRIM(m.referencia)), N'')), " + referenciaDocExpr + ")"
                : referenciaDocExpr;

            // When the Hora column exists, its DATETIME cast is added to the midnight date, which
            // combines date and time into one value.
            var ramasFechaDoc = new List<string>();
            if (hayVentas)
                ramasFechaDoc.Add($"WHEN {EsVentaODev} THEN CAST(v.Fecha AS DATETIME)" + (hayVentasHora ? " + CAST(v.Hora AS DATETIME)" : ""));
            if (hayCompras)
                ramasFechaDoc.Add($"WHEN {EsCompra} THEN CAST(c.Fecha AS DATETIME)" + (hayComprasHora ? " + CAST(c.Hora AS DATETIME)" : ""));
            string fechaDocumentoExpr = MaxCase(ramasFechaDoc, "DATETIME");

            // The inner CASE yields 1 for a cancelled sale or purchase and 0 otherwise. The MAX
            // over the group marks the document if any line hits 1. The result is always
            // MarcaCancelado or an empty string, never NULL, so the painting and vigente-total
            // checks see a plain text value.
            var ramasCancelado = new List<string>();
            if (hayVentasCancelada) ramasCancelado.Add($"WHEN {EsVenta} AND ISNULL(v.Cancelada,0) = 1 THEN 1");
            if (hayComprasCancelada) ramasCancelado.Add($"WHEN {EsCompra} AND ISNULL(c.Cancelada,0) = 1 THEN 1");
            string canceladoExpr = ramasCancelado.Count == 0
                ? "CAST(N'' AS NVARCHAR(12))"
                : $"CASE WHEN MAX(CASE {string.Join(" ", ramasCancelado)} ELSE 0 END) = 1 "
                  + $"THEN CAST(N'{MarcaCancelado}' AS NVARCHAR(12)) ELSE CAST(N'' AS NVARCHAR(12)) END";

            // MAX is used because all lines of a document join the same payment form.
            string formaPagoExpr = unirFormasPago ? "MAX(fp.Nombre)" : "CAST(NULL AS NVARCHAR(100))";
            string usuarioExpr = hayUsuarios ? "MAX(u.Nombre)" : "CAST(NULL AS NVARCHAR(200))";
            // "(varias)" when a document's warehouses belong to more than one store. Otherwise the
            // single store name is shown.
            string tiendaExpr = hayTiendas
                ? "CASE WHEN COUNT(DISTINCT al.IdTienda) > 1 THEN N'(varias)' ELSE MAX(t.Nombre) END"
                : "CAST(NULL AS NVARCHAR(200))";

            // El origen del documento precisa el tipo de movimiento: resurtido,
            // traspaso y producción se separan en entrada y salida.
            string tipoTraspasoCasos =
                $"WHEN {origenExpr} = N'Resurtido' AND MAX(m.tipo_movimiento) IN ('C','D','P','E','I') THEN N'Resurtido (entrada)' "
                + $"WHEN {origenExpr} = N'Resurtido' THEN N'Resurtido (salida)' "
                + $"WHEN {origenExpr} = N'Transferencia' AND MAX(m.tipo_movimiento) IN ('C','D','P','E','I') THEN N'Traspaso (entrada)' "
                + $"WHEN {origenExpr} = N'Transferencia' AND MAX(m.tipo_movimiento) IN ('T','F','S','M','W') THEN N'Traspaso (salida)' ";
            string tipoProduccionCasos =
                $"WHEN {IxriZo.Core.Inventario.OrigenProduccion.CondicionSql(origenExpr)} AND MAX(m.tipo_movimiento) IN ('C','D','P','E','I') "
                + "THEN N'Producción (entrada)' "
                + $"WHEN {IxriZo.Core.Inventario.OrigenProduccion.CondicionSql(origenExpr)} THEN N'Producción (salida)' ";

            // The vendor filter column uses alias v, so it needs the Ventas join as well as its
            // column and catalog table.
            bool hayVendedor = hayVentas && ColExiste(cnn, "Ventas", "IdVendedor") && TablaExiste(cnn, "Vendedores");

            // La tienda se filtra por la de su almacén; si no la hay, por la del movimiento.
            string? tiendaFiltroCol =
                hayAlfTienda ? "al.IdTienda" :
                hayTienda ? "m.id_tienda" : null;

            // A null column tells the filter bar that this filter cannot be applied here. The
            // aliases m, al and v must match those in the FROM clause below.
            var columnas = new FiltroMovimientosColumnas
            {
                ColFecha = "m.fecha",
                ColTienda = tiendaFiltroCol,
                ColAlmacen = "m.id_almacen",
                ColAlmacenDestino = "m.id_almacen_destino",
                ColCaja = hayCaja ? "m.id_caja" : null,
                ColCajero = hayUsuarioMov ? "m.usuario_id" : null,
                ColVendedor = hayVendedor ? "v.IdVendedor" : null,
            };
            // The fragment is appended right after WHERE 1=1, and its parameters are added to the
            // same command that will run the query.
            string filtros = _filtros.ConstruirWhere(columnas);
            _filtros.AgregarParametros(cmd);
            // The filter bar can adapt its controls to the columns available on this database.
            _filtros.SincronizarVisibilidad(columnas);

            // One row per document key and origin, newest first. Origen maps empty, V and
            // NotaVenta to display text. TipoMovimiento and Naturaleza show "(varios)" when the
            // group mixes codes. IdArticulo is filled only when the document has a single article,
            // which is what lets the kardex button pick an article from a grouped row.
            return $@"
SELECT
    MIN(m.fecha)                                          AS Fecha,
    {fechaDocumentoExpr}                                         AS FechaDocumento,
    CASE {origenExpr}
        WHEN N''          THEN N'(sin documento)'
        WHEN N'V'         THEN N'Venta'
        WHEN N'NotaVenta' THEN N'Venta'
        WHEN N'OrdenProduccion' THEN N'Orden de producción'
        ELSE {origenExpr}
    END                                                   AS Origen,
    CASE WHEN COUNT(DISTINCT m.tipo_movimiento) > 1 THEN N'(varios)'
         {tipoTraspasoCasos}
         {tipoProduccionCasos}
         ELSE CASE MAX(m.tipo_movimiento)
            WHEN 'C' THEN N'Compra'
            WHEN 'V' THEN N'Venta'
            WHEN 'T' THEN N'Venta'
            WHEN 'F' THEN N'Factura'
            WHEN 'D' THEN N'Devolución'
            WHEN 'P' THEN N'Producción'
            WHEN 'E' THEN N'Ajuste entrada'
            WHEN 'S' THEN N'Ajuste salida'
            WHEN 'M' THEN N'Merma'
            WHEN 'W' THEN N'Desperdicio'
            WHEN 'X' THEN N'Traspaso'
            WHEN 'I' THEN N'Saldo inicial'
            ELSE ISNULL(MAX(m.tipo_movimiento), N'')
         END
    END                                                   AS TipoMovimiento,
    CASE WHEN COUNT(DISTINCT m.tipo_movimiento) > 1 THEN N'(varios)'
         WHEN MAX(m.tipo_movimiento) = 'X' THEN N'Traspaso'
         WHEN MAX(m.tipo_movimiento) IN ('C','D','P','E','I') THEN N'Entrada'
         WHEN MAX(m.tipo_movimiento) IN ('T','F','S','M','W') THEN N'Salida'
         ELSE N''
    END                                                   AS Naturaleza,
    {folioDocumentoExpr}                                         AS FolioDocumento,
    {folioMovimientoExpr}                                         AS FolioMovimiento,
    {referenciaExpr}                                       AS Referencia,
    {terceroExpr}                                          AS Tercero,
    {tiendaExpr}                                           AS Tienda,
    CASE WHEN COUNT(DISTINCT m.id_almacen) > 1 THEN N'(varios)'
         ELSE MAX(al.Nombre) END                          AS Almacen,
    CASE WHEN COUNT(DISTINCT m.id_almacen_destino) > 1 THEN N'(varios)'
         ELSE MAX(ald.Nombre) END                         AS AlmacenDestino,
    {usuarioExpr}                                          AS Usuario,
    {formaPagoExpr}                                        AS FormaPago,
    COUNT(*)                                              AS Renglones,
    COUNT(DISTINCT m.id_articulo)                         AS Articulos,
    SUM(m.cantidad)                                       AS Cantidad,
    {subtotalExpr}                                         AS Subtotal,
    {descuentoExpr}                                        AS Descuento,
    {ivaExpr}                                              AS IVA,
    {totalExpr}                                            AS Total,
    {saldoExpr}                                            AS SaldoPendiente,
    {canceladoExpr}                                        AS Cancelado,
    MAX(m.observaciones)                                  AS Observaciones,
    {claveDocumento}                                            AS ClaveDocumento,
    MIN(m.id)                                             AS IdMovimiento,
    MAX(m.id_documento)                                   AS IdDocumento,
    CASE WHEN COUNT(DISTINCT m.id_articulo) = 1 THEN MIN(m.id_articulo) END AS IdArticulo
FROM dbo.movimientos_inventario m
LEFT JOIN dbo.Almacenes al  ON al.IdAlmacen  = m.id_almacen
LEFT JOIN dbo.Almacenes ald ON ald.IdAlmacen = m.id_almacen_destino{joinTiendas}{joinVentas}{joinClientes}{joinCompras}{joinProveedores}{joinFormasPago}{joinUsuarios}
WHERE 1=1{filtros}
GROUP BY {claveDocumento}, {origenExpr}
ORDER BY MIN(m.fecha) DESC, MIN(m.id) DESC";
        }

        /// <summary>
        /// Ruta vieja: tabla espejo MovimientosAlmacen (bases que aún no tienen la
        /// bitácora nueva). Solo se usa si NO existe movimientos_inventario.
        /// </summary>
        private string SqlLegacy(SqlConnection cnn, SqlCommand cmd)
        {
            // Fecha is used as the filter column without checking it. The other filters are
            // offered only for the columns this table has.
            var columnas = new FiltroMovimientosColumnas
            {
                ColFecha = "Fecha",
                ColTienda = ColExiste(cnn, "MovimientosAlmacen", "IdTienda") ? "IdTienda" : null,
                ColAlmacen = ColExiste(cnn, "MovimientosAlmacen", "IdAlmacen") ? "IdAlmacen" : null,
                ColAlmacenDestino = ColExiste(cnn, "MovimientosAlmacen", "IdAlmacenDestino") ? "IdAlmacenDestino" : null,
                ColCaja = ColExiste(cnn, "MovimientosAlmacen", "IdCaja") ? "IdCaja" : null,
                ColCajero = ColExiste(cnn, "MovimientosAlmacen", "IdUsuario") ? "IdUsuario" : null,
                ColVendedor = ColExiste(cnn, "MovimientosAlmacen", "IdVendedor") ? "IdVendedor" : null,
            };
            // Same three-step contract with the filter bar as in the grouped query.
            string filtros = _filtros.ConstruirWhere(columnas);
            _filtros.AgregarParametros(cmd);
            _filtros.SincronizarVisibilidad(columnas);

            // Las columnas que la tabla antigua no tenía entran como valor nulo para
            // que la grilla y el resumen no cambien de forma entre bases.
            var vacias = new List<string>();
            // Example: if the table has no IVA column, the item ", CAST(NULL AS DECIMAL(18,2)) AS
            // IVA" is added to the select list.
            void Vacia(string nombre, string tipo)
            {
                if (!ColExiste(cnn, "MovimientosAlmacen", nombre)) vacias.Add($"CAST(NULL AS {tipo}) AS {nombre}");
            }
            Vacia("Tercero", "NVARCHAR(200)");
            Vacia("Subtotal", "DECIMAL(18,2)");
            Vacia("Descuento", "DECIMAL(18,2)");
            Vacia("IVA", "DECIMAL(18,2)");
            Vacia("Total", "DECIMAL(18,2)");
            Vacia("SaldoPendiente", "DECIMAL(18,2)");
            Vacia("Referencia", "NVARCHAR(120)");
            // An empty string when every listed column exists. Otherwise a list that starts with a
            // comma, ready to follow SELECT *.
            string vacio = vacias.Count == 0 ? "" : ", " + string.Join(", ", vacias);

            // SELECT * passes every column of the table to the grid. ConfigurarColumnas only
            // touches the ones it finds, and the sort uses Fecha and IdMovimiento.
            return $"SELECT *{vacio} FROM [dbo].[MovimientosAlmacen] WHERE 1=1{filtros} " +
                   "ORDER BY Fecha DESC, IdMovimiento DESC";
        }

        // ---------------- presentación de la grilla ----------------

        private void ConfigurarColumnas()
        {
            // Only the grouped query is known to return ClaveDocumento, so its presence marks
            // grouped mode.
            bool esBitacora = gridView1.Columns["ClaveDocumento"] != null;

            // Technical ids stay in the bound table but are hidden. The kardex button and the
            // row-detail window still read them from the row.
            AjustarColumna("ClaveDocumento", "Clave doc.", "", HorzAlignment.Near, false);
            AjustarColumna("IdMovimiento", "Id mov.", "", HorzAlignment.Near, false);
            AjustarColumna("IdDocumento", "Id doc.", "", HorzAlignment.Near, false);
            // In the old table IdArticulo keeps its default caption and visibility. Only the
            // grouped query hides it.
            if (esBitacora) AjustarColumna("IdArticulo", "Id artículo", "", HorzAlignment.Near, false);

            // Date columns are formatted here rather than through AjustarColumna, because that
            // method always sets a numeric format.
            var colFechaMov = gridView1.Columns["Fecha"];
            if (colFechaMov != null)
            {
                colFechaMov.Caption = "Fecha y hora";
                colFechaMov.DisplayFormat.FormatType = FormatType.DateTime;
                colFechaMov.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            }
            var colFechaDoc = gridView1.Columns["FechaDocumento"];
            if (colFechaDoc != null)
            {
                colFechaDoc.Caption = "Fecha doc.";
                colFechaDoc.DisplayFormat.FormatType = FormatType.DateTime;
                colFechaDoc.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            }
            AjustarColumna("Origen", "Origen", "", HorzAlignment.Near, true);
            AjustarColumna("TipoMovimiento", "Tipo de movimiento", "", HorzAlignment.Near, true);
            AjustarColumna("Naturaleza", "Entrada / salida", "", HorzAlignment.Near, true);
            AjustarColumna("FolioDocumento", "Folio documento", "", HorzAlignment.Near, true);
            AjustarColumna("FolioMovimiento", "Folio mov.", "", HorzAlignment.Near, true);
            AjustarColumna("Referencia", "Referencia (factura / nota)", "", HorzAlignment.Near, true);
            AjustarColumna("Tercero", "Cliente / proveedor", "", HorzAlignment.Near, true);
            AjustarColumna("Tienda", "Tienda", "", HorzAlignment.Near, true);
            AjustarColumna("Almacen", "Almacén", "", HorzAlignment.Near, true);
            AjustarColumna("AlmacenDestino", "Almacén destino", "", HorzAlignment.Near, true);
            AjustarColumna("Usuario", "Cajero / usuario", "", HorzAlignment.Near, true);
            AjustarColumna("FormaPago", "Forma de pago", "", HorzAlignment.Near, true);
            // Counts use no decimals, and quantities show up to four decimals only when present.
            AjustarColumna("Renglones", "Renglones", "#,##0", HorzAlignment.Far, true);
            AjustarColumna("Articulos", "Artículos", "#,##0", HorzAlignment.Far, true);
            AjustarColumna("Cantidad", esBitacora ? "Cantidad total" : "Cantidad", "#,##0.####", HorzAlignment.Far, true);
            // "c2" uses the current culture's currency format.
            AjustarColumna("Subtotal", "Subtotal", "c2", HorzAlignment.Far, true);
            AjustarColumna("Descuento", "Descuento", "c2", HorzAlignment.Far, true);
            AjustarColumna("IVA", "IVA", "c2", HorzAlignment.Far, true);
            AjustarColumna("Total", "Total", "c2", HorzAlignment.Far, true);
            AjustarColumna("SaldoPendiente", "Saldo pendiente", "c2", HorzAlignment.Far, true);
            AjustarColumna("Cancelado", "Estatus", "", HorzAlignment.Near, true);
            AjustarColumna("Observaciones", "Observaciones", "", HorzAlignment.Near, true);
            // These columns are adjusted only if the result includes them, which the grouped query
            // never does.
            AjustarColumna("ExistenciaAnterior", "Exist. anterior", "#,##0.####", HorzAlignment.Far, true);
            AjustarColumna("ExistenciaNueva", "Exist. nueva", "#,##0.####", HorzAlignment.Far, true);
        }

        /// <summary>Totales al pie de la grilla y por grupo.</summary>
        private void ConfigurarTotales()
        {
            // The null-conditional skips a column the current query did not return.
            void Sumar(string campo, string formato)
            {
                gridView1.Columns[campo]?.Summary.Add(SummaryItemType.Sum, campo, "{0:" + formato + "}");
            }

            // The footer must be visible for the column summaries to show.
            gridView1.OptionsView.ShowFooter = true;

            // Se limpian los totales previos antes de volver a agregarlos.
            foreach (GridColumn columna in gridView1.Columns)
                columna.Summary.Clear();

            Sumar("Renglones", "n0");
            Sumar("Articulos", "n0");
            Sumar("Cantidad", "n4");
            Sumar("Subtotal", "c2");
            Sumar("Descuento", "c2");
            Sumar("IVA", "c2");
            Sumar("Total", "c2");
            Sumar("SaldoPendiente", "c2");

            // Custom en el Total: suma solo los renglones NO cancelados.
            var colTotal = gridView1.Columns["Total"];
            // A second summary on Total, next to the plain Sum, and only when the Cancelado column
            // exists. Grid_TotalVigente computes its value.
            if (colTotal != null && gridView1.Columns["Cancelado"] != null)
                colTotal.Summary.Add(SummaryItemType.Custom, "Total", "Vigente: {0:c2}");

            // El conteo del pie cuenta documentos en la bitácora agrupada y
            // movimientos en la tabla vieja.
            var colFechaTot = gridView1.Columns["Fecha"];
            // A grouped row stands for a document and an old-table row for a single movement, so
            // the count label says which one it is.
            string etiquetaConteo =
                gridView1.Columns["ClaveDocumento"] != null ? "Documentos" : "Movimientos";
            if (colFechaTot != null)
                colFechaTot.Summary.Add(SummaryItemType.Count, "Fecha", $"{etiquetaConteo}: {{0:n0}}");

            // Cleared on every load for the same reason as the column summaries, otherwise each
            // query would add duplicates.
            gridView1.GroupSummary.Clear();

            SumarGrupo("Cantidad", "Cantidad", "n4");
            SumarGrupo("Total", "Total", "c2");

            // A local function may be called above its declaration. It skips fields the current
            // result does not have.
            void SumarGrupo(string campo, string caption, string formato)
            {
                if (gridView1.Columns[campo] == null) return;
                gridView1.GroupSummary.Add(new DevExpress.XtraGrid.GridGroupSummaryItem
                {
                    FieldName = campo,
                    SummaryType = SummaryItemType.Sum,
                    DisplayFormat = caption + ": {0:" + formato + "}"
                });
            }
        }

        /// <summary>Suma el Total de los renglones no cancelados (el que se imprime).</summary>
        private void Grid_TotalVigente(object sender, CustomSummaryEventArgs e)
        {
            // Ignores everything except summaries on the Total field.
            if (!(e.Item is GridSummaryItem item)) return;
            if (!string.Equals(item.FieldName, "Total", StringComparison.Ordinal)) return;

            switch (e.SummaryProcess)
            {
                case CustomSummaryProcess.Start:
                    // The shared field is reset at the start of every calculation pass.
                    _totalVigente = 0m;
                    break;
                case CustomSummaryProcess.Calculate:
                    try
                    {
                        // The Cancelado mark is read from the same row whose Total is being added.
                        object? marca = gridView1.GetRowCellValue(e.RowHandle, "Cancelado");
                        bool cancelado = marca != null && marca != DBNull.Value
                            && string.Equals(marca.ToString(), MarcaCancelado, StringComparison.OrdinalIgnoreCase);
                        // Example: totals 100, 50 (cancelled) and NULL give 100, since cancelled
                        // rows and null totals are skipped. A value that cannot be converted is
                        // logged and left out.
                        if (!cancelado && e.FieldValue != null && e.FieldValue != DBNull.Value)
                            _totalVigente += Convert.ToDecimal(e.FieldValue);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug($"[Movimientos] total vigente: {ex.Message}");
                    }
                    break;
                case CustomSummaryProcess.Finalize:
                    // The accumulated sum becomes the shown value, formatted with "Vigente:
                    // {0:c2}".
                    e.TotalValue = _totalVigente;
                    break;
            }
        }

        /// <summary>Renglones cancelados en rojo tenue: no se oculta la información.</summary>
        private void GridRenglon_Pintar(object sender, RowStyleEventArgs e)
        {
            // Negative handles are group or special rows, which have no Cancelado value of their
            // own.
            if (e.RowHandle < 0) return;
            if (gridView1.Columns["Cancelado"] == null) return;
            try
            {
                object marca = gridView1.GetRowCellValue(e.RowHandle, "Cancelado");
                if (marca == null || marca == DBNull.Value) return;
                if (!string.Equals(marca.ToString(), MarcaCancelado, StringComparison.OrdinalIgnoreCase)) return;

                // Only the background changes, so the row's data stays readable.
                e.Appearance.BackColor = System.Drawing.Color.FromArgb(255, 226, 226);
                e.Appearance.Options.UseBackColor = true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[Movimientos] pintar cancelado: {ex.Message}");
            }
        }

        // ---------------- utilidades de esquema ----------------

        private static bool TablaExiste(SqlConnection cnn, string tabla)
        {
            try
            {
                // Matches by name only, in any schema, and counts views as well as tables. Any
                // error returns false, so a failed check looks like a missing table.
                using var cmd = new SqlCommand(
                    "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE IN ('BASE TABLE','VIEW') AND TABLE_NAME = @t", cnn);
                cmd.Parameters.AddWithValue("@t", tabla);
                return cmd.ExecuteScalar() != null;
            }
            catch { return false; }
        }

        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                // COL_LENGTH returns NULL when either the table or the column is missing. The
                // table name is qualified with dbo before the check.
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                // A null scalar is read as 0, meaning the column is absent.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        // ---------------- eventos del diseñador ----------------

        private void barBtnAgregar_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Opens the movement entry form for this form.
            IxriZo.Inventario.FrmMovimientoInventario.Mostrar(this);
            // Al volver se re-consulta con los filtros ya elegidos.
            if (_yaConsulto) CargarDatos();
        }

        private void barBtnConsultar_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The toolbar button goes through the filter bar instead of calling CargarDatos
            // directly.
            _filtros.LanzarConsulta();
        }

        /// <summary>
        /// Muestra los datos completos del renglón seleccionado.
        /// </summary>
        private void MostrarDetalleRenglon()
        {
            // A group row is checked first, because its handle is also negative and would
            // otherwise get the more generic message below.
            if (gridView1.IsGroupRow(gridView1.FocusedRowHandle))
            {
                XtraMessageBox.Show("Está parado en un encabezado de grupo.\n\nSeleccione un documento.",
                    "Ver renglón", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (gridView1.FocusedRowHandle < 0)
            {
                XtraMessageBox.Show("Seleccione un documento para consultar.",
                    "Ver renglón", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // GetDataRow can return null, for example when the handle has no data row behind it;
            // the method then just returns.
            var fila = gridView1.GetDataRow(gridView1.FocusedRowHandle);
            if (fila == null) return;

            var dt = new System.Data.DataTable("DetalleMovimiento");
            dt.Columns.Add("Campo", typeof(string));
            dt.Columns.Add("Valor", typeof(string));
            // Every column of the bound row becomes a field and value pair, hidden ids included.
            // DBNull is shown as an empty string.
            foreach (System.Data.DataColumn col in fila.Table.Columns)
            {
                var drd = dt.NewRow();
                drd["Campo"] = col.ColumnName;
                drd["Valor"] = fila[col] != DBNull.Value ? fila[col]?.ToString() ?? string.Empty : string.Empty;
                dt.Rows.Add(drd);
            }

            // Disposed when the dialog closes. The grid belongs to its Controls collection and is
            // disposed with it.
            using var frm = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Consulta de movimiento",
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                Width = 700,
                Height = 500
            };
            var grid = new DevExpress.XtraGrid.GridControl { Dock = System.Windows.Forms.DockStyle.Fill, DataSource = dt };
            var view = new DevExpress.XtraGrid.Views.Grid.GridView();
            grid.MainView = view;
            grid.ViewCollection.Add(view);
            // Columns are generated from the two-column table that was already set as the data
            // source.
            view.PopulateColumns();
            view.OptionsBehavior.Editable = false;
            view.OptionsBehavior.ReadOnly = true;
            view.OptionsSelection.EnableAppearanceFocusedCell = false;
            view.OptionsView.ShowGroupPanel = false;
            frm.Controls.Add(grid);
            frm.ShowDialog(this);
        }

        /// <summary>
        /// components holds the BarManager, so disposing it also releases the toolbar.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer toolbar holds Agregar and Consultar, with ids 0 and 1, which matches
        /// MaxItemId 2. The buttons added at runtime pass barManager1 to their constructors.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new BarManager(components);
            bar1 = new Bar();
            barBtnAgregar = new BarButtonItem();
            barBtnConsultar = new BarButtonItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlLeft = new BarDockControl();
            barDockControlRight = new BarDockControl();
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            // 
            // barManager1
            // 
            barManager1.Bars.AddRange(new Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { barBtnAgregar, barBtnConsultar });
            barManager1.MaxItemId = 2;
            // 
            // bar1
            // 
            bar1.BarName = "Herramientas";
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = BarDockStyle.Top;
            bar1.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(barBtnAgregar),
                new LinkPersistInfo(barBtnConsultar)
            });
            bar1.Text = "Herramientas";
            // 
            // barBtnAgregar
            // 
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";
            barBtnAgregar.ItemClick += barBtnAgregar_ItemClick;
            // 
            // barBtnConsultar
            // 
            barBtnConsultar.Caption = "Consultar";
            barBtnConsultar.Id = 1;
            barBtnConsultar.Name = "barBtnConsultar";
            barBtnConsultar.ItemClick += barBtnConsultar_ItemClick;
            // 
            // barDockControlTop
            // 
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new System.Drawing.Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new System.Drawing.Size(800, 24);
            // 
            // barDockControlBottom
            // 
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new System.Drawing.Point(0, 450);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new System.Drawing.Size(800, 0);
            // 
            // barDockControlLeft
            // 
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new System.Drawing.Point(0, 24);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new System.Drawing.Size(0, 426);
            // 
            // barDockControlRight
            // 
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new System.Drawing.Point(800, 24);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new System.Drawing.Size(0, 426);
            // 
            // gridControl1
            // 
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 24);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(800, 426);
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
            // 
            // MovimientosAlmacenFrm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(gridControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "MovimientosAlmacenFrm";
            Text = "Movimientos de Almacén";
            WindowState = FormWindowState.Maximized;
            Load += MovimientosAlmacenFrm_Load;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Does nothing when the column is missing from the current result. A non-empty format is
        /// always applied as Numeric, which is why date columns are handled elsewhere.
        /// </summary>
        private void AjustarColumna(string campo, string caption, string formato = "",
            DevExpress.Utils.HorzAlignment align = DevExpress.Utils.HorzAlignment.Near, bool visible = true)
        {
            DevExpress.XtraGrid.Columns.GridColumn? col = gridView1.Columns[campo];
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
    }
}
