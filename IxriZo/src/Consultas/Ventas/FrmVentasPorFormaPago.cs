/*
 * Builds a detailed sales report with one row per non-cancelled sale in a date and time range, one
 * decimal column per payment form, and the amount left on credit. The grid can then be exported to
 * xlsx. On load, the form detects which tables and columns the database has, enables the matching
 * filters and fills the lookups. Consultar copies every filter into a Filtros record and runs Leer
 * on the thread pool. Leer runs two queries over one connection that share the same WHERE and
 * parameters, then pivots the per-form payment amounts into added columns that Pintar binds and
 * sums. The shared state is _esquema, which stays null until detection succeeds, and _consultando,
 * which guards against overlapping queries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Ventas
{
    /// <summary>
    /// Reporte de ventas DETALLADO por forma de pago, una fila por venta cobrada — folio, cliente,
    /// cajero, caja, almacén, artículos, total, lo que quedó a crédito y una columna por cada forma
    /// en que se pagó. Se exporta a Excel.
    ///
    /// La consulta corre en segundo plano; las cifras pasan por <see cref="ConsultaSqlDiag"/>.
    /// </summary>
    public class FrmVentasPorFormaPago : XtraForm
    {
        private const  string Titulo         = "Ventas Detalle por forma de pago";
        /// <summary>
        /// The button caption is switched to a progress text during a query, and this text is what
        /// the finally block restores.
        /// </summary>
        private const  string TextoConsultar = "Consultar";

        /// <summary>Las columnas fijas del reporte. Las de forma de pago se calculan después y
        /// no deben pisarse con una forma que se llame igual.</summary>
        private static readonly string[] ColsFijas =
            { "IdVenta", "Fecha", "Hora", "Folio", "Cliente", "Tipo de cliente", "Cajero", "Tienda",
              "Caja", "Almacen", "Articulos", "Total", "A crédito" };

        /// <summary>La parte de la venta que sus abonos NO cubren. Sin esta columna la suma de los
        /// importes por forma de pago no cuadraría contra el Total de la venta.</summary>
        private const string ColCredito = "A crédito";

        /// <summary>
        /// This stays null until Esquema.Detectar succeeds in Load. CargarCajas, CargarAlmacenes
        /// and the Tienda handler do nothing while it is null. If Load failed, Consultar fills it
        /// from the schema that Leer detected.
        /// </summary>
        private Esquema _esquema;
        /// <summary>
        /// Re-entrancy guard for Consultar. It is set before the await and cleared in the finally
        /// block, so a second click during a query is ignored.
        /// </summary>
        private bool    _consultando;

        private IContainer components;
        private FlowLayoutPanel flpFiltros;
        private TableLayoutPanel tlpCeldaDesde;
        private LabelControl lblDesde;
        private DateEdit _dtDesde;
        private TimeEdit _tedDesde;
        private TableLayoutPanel tlpCeldaHasta;
        private LabelControl lblHasta;
        private DateEdit _dtHasta;
        private TimeEdit _tedHasta;
        private TableLayoutPanel tlpCeldaTipo;
        private LabelControl lblTipo;
        private ComboBoxEdit _cboTipo;
        private CheckEdit _chkAgrupar;
        private TableLayoutPanel tlpCeldaTienda;
        private LabelControl lblTienda;
        private LookUpEdit _lkpTienda;
        private TableLayoutPanel tlpCeldaCaja;
        private LabelControl lblCaja;
        private LookUpEdit _lkpCaja;
        private TableLayoutPanel tlpCeldaAlmacen;
        private LabelControl lblAlmacen;
        private LookUpEdit _lkpAlmacen;
        private TableLayoutPanel tlpCeldaCajero;
        private LabelControl lblCajero;
        private LookUpEdit _lkpCajero;
        private TableLayoutPanel tlpCeldaCliente;
        private LabelControl lblCliente;
        private LookUpEdit _lkpCliente;
        private SimpleButton _btnConsultar;
        private SimpleButton _btnExcel;
        private LabelControl _lblResumen;
        private GridControl _grid;
        private GridView _view;

        public FrmVentasPorFormaPago()
        {
            InitializeComponent();
            // This runs after InitializeComponent because it writes to the editors created there.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            var hoy = HorarioSistema.Ahora().Date;
            // For example, on 17 March, Desde becomes 1 March and Hasta 17 March. The time editors
            // keep their designer defaults of 00:00 and 23:59.
            _dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);   // periodo del mes; el usuario lo acota aquí mismo
            _dtHasta.EditValue = hoy;

            UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        private void FrmVentasPorFormaPago_Load(object sender, EventArgs e)
        {
            try
            {
                // The customer-type combo is shown and filled only when TipoClienteReporte reports
                // it as available. Otherwise its whole cell is hidden.
                var tipo = TipoClienteReporte.Disponible;
                tlpCeldaTipo.Visible = tipo;
                if (tipo) TipoClienteReporte.CargarCombo(_cboTipo);

                // Detection uses its own short-lived connection, closed before the lookups open
                // theirs.
                using (var cnn = SqlConnectionFactory.OpenNew())
                    _esquema = Esquema.Detectar(cnn);
                // _esquema is assigned before CargarLookups, because CargarCajas and
                // CargarAlmacenes return early while it is null.
                AplicarEsquema(_esquema);

                CargarLookups();
            }
            catch (Exception ex)
            {
                // If detection throws, _esquema stays null and the lookups stay empty. A query
                // still works because Leer detects the schema on its own.
                ErroresUi.Mostrar(this, "FrmVentasPorFormaPago.Load",
                    "No se pudieron cargar los filtros (tiendas, cajas, almacenes, cajeros y clientes). " +
                    "Puede consultar sin acotar por ellos, o cerrar y volver a abrir la ventana para " +
                    "intentarlo de nuevo.", ex);
            }
        }

        private void AplicarEsquema(Esquema e)
        {
            // These enable flags follow the same schema flags that Leer uses to decide whether the
            // caja and almacén clauses exist at all.
            _lkpCaja.Enabled    = e.Caja;     // si la base no tiene Ventas.IdCaja no hay forma de ligarlas
            _lkpAlmacen.Enabled = e.MovInv;   // el almacén se toma de los movimientos de la venta
            // Without a Hora column both time editors are disabled, so only the dates shape the
            // range.
            _tedDesde.Enabled = _tedHasta.Enabled = e.Hora;

            if (!e.Hora)   // sin la hora el rango va por día completo
            {
                _tedDesde.ToolTip = _tedHasta.ToolTip =
                    "Esta base no guarda la hora de la venta: el rango va por día completo.";
            }
        }

        private void CargarLookups()
        {
            // Tienda loads first because its table is then handed to the franchise guard. Cajas
            // and almacenes load last since their queries depend on the Tienda selection.
            CargarLookup(_lkpTienda, "SELECT IdTienda AS Id, Nombre FROM dbo.Tiendas ORDER BY Nombre", "(Todas)");

            // Franquicia: limitar las opciones de Tienda de antemano (no sólo el resultado final).
            if (_lkpTienda.Properties.DataSource is DataTable dtTiendas)
                FranquiciaReportGuard.FiltrarCatalogoTiendas(dtTiendas, "Id");

            CargarLookup(_lkpCajero,  "SELECT IdUsuario AS Id, Nombre FROM dbo.Usuarios ORDER BY Nombre",  "(Todos)");
            // ISNULL(Activo,1) treats a NULL Activo as active, so only clients explicitly marked
            // inactive are left out.
            CargarLookup(_lkpCliente, "SELECT IdCliente AS Id, Nombre FROM dbo.Clientes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", "(Todos)");
            CargarCajas();
            CargarAlmacenes();
        }

        /// <summary>«Tienda» reconstruye lo que se le ofrece en «Caja» y «Almacén». La guarda evita
        /// reconstruir mientras todavía no se detecta el esquema.</summary>
        private void LkpTienda_EditValueChanged(object sender, EventArgs e)
        {
            if (_esquema is null) return;
            try
            {
                CargarCajas();
                CargarAlmacenes();
            }
            catch (Exception ex)
            {
                // A failure here leaves the Caja and Almacén lookups as they were. The form stays
                // usable.
                ErroresUi.Mostrar(this, "FrmVentasPorFormaPago.Tienda",
                    "No se pudieron cargar las cajas y los almacenes de la tienda elegida.", ex);
            }
        }

        private void CargarCajas()
        {
            var e = _esquema;
            // The method returns without touching the lookup when sales have no IdCaja or there is
            // no Cajas table. The editor then keeps its designer NullText and no rows.
            if (e is null || !e.Caja || !e.TablaCajas) return;
            var idTienda = Val(_lkpTienda.EditValue);
            // The shop condition is added only when a shop is chosen and Cajas has IdTienda. For
            // example, shop 4 gives "WHERE cj.IdTienda = 4", while no shop lists every caja.
            var where    = idTienda is not null && e.CajasIdTienda ? $"WHERE cj.IdTienda = {idTienda.Value}" : "";
            CargarLookup(_lkpCaja,
                $"SELECT cj.IdCaja AS Id, {e.CajaNombreCol} AS Nombre FROM dbo.Cajas cj {where} " +
                $"ORDER BY {e.CajaNombreCol}", "(Todas)");
        }

        private void CargarAlmacenes()
        {
            var e = _esquema;
            if (e is null || !e.TablaAlmacenes) return;
            var idTienda = Val(_lkpTienda.EditValue);
            // This is the same pattern as the cajas, keyed on Almacenes.IdTienda. Without that
            // column, every warehouse is listed whatever shop is chosen.
            var sql = idTienda is not null && e.AlmacenesIdTienda
                ? $"SELECT IdAlmacen AS Id, Nombre FROM dbo.Almacenes WHERE IdTienda = {idTienda.Value} ORDER BY Nombre"
                : "SELECT IdAlmacen AS Id, Nombre FROM dbo.Almacenes ORDER BY Nombre";
            CargarLookup(_lkpAlmacen, sql, "(Todos)");
        }

        /// <summary>
        /// Each call opens its own connection and binds a fresh DataTable. Every query passed in
        /// must therefore alias its columns Id and Nombre.
        /// </summary>
        private static void CargarLookup(LookUpEdit lkp, string sql, string nullText)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var dt = new DataTable();
            using var da = new SqlDataAdapter(sql, cnn);
            da.Fill(dt);
            lkp.Properties.DataSource    = dt;
            lkp.Properties.DisplayMember = "Nombre";
            lkp.Properties.ValueMember   = "Id";
            lkp.Properties.NullText      = nullText;
            // Resetting to null means that reloading after a Tienda change clears any caja or
            // almacén chosen before.
            lkp.EditValue = null;
        }

        /// <summary>
        /// Only regroups the current grid by customer type. No new query is run.
        /// </summary>
        private void ChkAgrupar_CheckedChanged(object sender, EventArgs e)
            => TipoClienteReporte.PrepararGrid(_view, _chkAgrupar.Checked, "Tipo de cliente");

        private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void BtnExcel_Click(object sender, EventArgs e) => Exportar();

        /// <summary>
        /// This is async void because it is driven by the button. Every exception is caught inside,
        /// so none escapes to the message loop.
        /// </summary>
        private async void Consultar()
        {
            if (_consultando) return;
            // An invalid range shows its own message and returns before any control is disabled.
            if (!RangoValido(out var desde, out var hastaExcl)) return;

            _consultando = true;
            _btnConsultar.Enabled = false;
            _btnConsultar.Text    = "Consultando…";
            _btnExcel.Enabled     = false;
            UseWaitCursor         = true;
            Resumen("Consultando las ventas del periodo y sus formas de pago…", false);

            try
            {
                // Every control value is read here on the UI thread, so Leer touches no control. A
                // null Esquema makes Leer detect the schema itself.
                var f = new Filtros(
                    Desde:            desde,
                    HastaExclusivo:   hastaExcl,
                    IdTienda:         Val(_lkpTienda.EditValue),
                    IdCliente:        Val(_lkpCliente.EditValue),
                    IdCajero:         Val(_lkpCajero.EditValue),
                    IdCaja:           Val(_lkpCaja.EditValue),
                    IdAlmacen:        Val(_lkpAlmacen.EditValue),
                    CandadoTienda:    ReporteFiltros.FiltroTiendaCandado("v.IdTienda"),
                    WhereTipo:        TipoClienteReporte.WherePorIdCliente("v.IdCliente", _cboTipo),
                    SelectTipo:       TipoClienteReporte.SelectComa("cl.TipoCliente", "Tipo de cliente"),
                    TipoSeleccionado: TipoClienteReporte.Seleccionado(_cboTipo),
                    Esquema:          _esquema
                );
                // The await resumes on the UI thread through the WinForms synchronization context.
                // The lines after it can therefore write to controls.
                var res = await Task.Run(() => Leer(f));

                // The window may have been closed while the query ran. Returning here avoids
                // writing to disposed controls.
                if (IsDisposed) return;
                // This happens only when Load's detection failed. The detected schema is kept so
                // later queries skip detection and the caja, almacén and time filters get their
                // proper state.
                if (_esquema is null) { _esquema = res.Esquema; AplicarEsquema(res.Esquema); }
                Pintar(res);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                // Clearing the grid keeps the previous result from being shown alongside an error.
                _grid.DataSource = null;
                var folio = ErroresUi.Mostrar(this, "FrmVentasPorFormaPago.Consultar",
                    "No se pudo generar el reporte de ventas por forma de pago.", ex,
                    $"desde {desde:yyyy-MM-dd HH:mm} hasta (exclusivo) {hastaExcl:yyyy-MM-dd HH:mm}");
                // The value returned by ErroresUi.Mostrar is repeated in the summary, so the user
                // can cite it.
                Resumen($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.", neutro: true);
            }
            finally
            {
                // The finally block also runs on the UI thread. The flag is always cleared, but
                // controls are restored only if the form still exists.
                _consultando = false;
                if (!IsDisposed)
                {
                    UseWaitCursor         = false;
                    _btnConsultar.Text    = TextoConsultar;
                    _btnConsultar.Enabled = true;
                    _btnExcel.Enabled     = true;
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread. Both queries share one connection, the same WHERE text and
        /// identically built parameters, so they cover exactly the same sales.
        /// </summary>
        private static Resultado Leer(Filtros f)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var e = f.Esquema ?? Esquema.Detectar(cnn);

            // ── Documentos ───────────────────────────────────────────────────────────────
            // Una fila por VENTA no cancelada. El Total es el importe de la venta; lo que sus
            // abonos no cubren queda «a crédito».
            var colCaja = e.Caja && e.TablaCajas ? $"ISNULL({e.CajaNombreCol}, N'—')" : "N'—'";
            var joinCaja = e.Caja && e.TablaCajas ? "LEFT JOIN dbo.Cajas cj ON cj.IdCaja = v.IdCaja" : "";
            // Filtering by caja only needs Ventas.IdCaja, since it compares v.IdCaja directly.
            var whereCaja = e.Caja ? "AND (@IdCaja IS NULL OR v.IdCaja = @IdCaja) " : "";

            var candadoTienda = f.CandadoTienda;

            // El almacén de la venta sale de sus movimientos de inventario (el origen lleva «Venta»).
            var whereAlm = e.MovInv
                ? "AND (@IdAlmacen IS NULL OR EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi2 " +
                  "WHERE mi2.id_documento = v.IdVenta AND mi2.origen_documento LIKE '%Venta%' AND mi2.id_almacen = @IdAlmacen)) "
                : "";
            // OUTER APPLY with TOP 1 takes a single warehouse name, so a sale with several
            // movements still yields one row. A sale with none shows a dash.
            var joinAlm = e.MovInv
                ? "OUTER APPLY (SELECT TOP 1 a.Nombre FROM dbo.movimientos_inventario mi " +
                  "JOIN dbo.Almacenes a ON a.IdAlmacen = mi.id_almacen " +
                  "WHERE mi.id_documento = v.IdVenta AND mi.origen_documento LIKE '%Venta%') alm"
                : "";
            var colAlm = e.MovInv ? "ISNULL(alm.Nombre, N'—')" : "N'—'";

            // Style 108 gives hh:mi:ss, and varchar(5) keeps only "HH:mm". With a Hora column, a
            // NULL hour shows as 00:00.
            var hora = e.Hora
                ? "CONVERT(varchar(5), ISNULL(v.Hora, CAST('00:00:00' AS time)), 108)"
                : "CONVERT(varchar(5), " + VentaInstanteSql.Expresion("v", tieneHora: false) + ", 108)";

            // This counts detail rows, meaning lines of the sale rather than units sold. It is 0
            // when DetalleVentas is missing.
            var colArt = e.Detalle
                ? "(SELECT COUNT(*) FROM dbo.DetalleVentas dv WHERE dv.IdVenta = v.IdVenta)"
                : "CAST(0 AS int)";

            // Every condition uses alias v, so the same text fits the documents query and both
            // branches of the payments query.
            var where = $@"
WHERE ISNULL(v.Cancelada,0) = 0{VentaInstanteSql.Where("v", e.Hora)}
  AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda)
  AND (@IdCliente IS NULL OR v.IdCliente = @IdCliente)
  AND (@IdCajero IS NULL OR v.IdUsuario = @IdCajero)
  {candadoTienda}
  {whereCaja}
  {whereAlm}
  {f.WhereTipo}";

            // A sale with no Tipo='Pago' rows but with its own form counts as fully paid under that
            // form, the same rule the payments query follows.
            var cobrado = e.IdFormaPagoVenta
                ? "CASE WHEN NOT EXISTS (SELECT 1 FROM dbo.Pagos p3 WHERE p3.IdVenta = v.IdVenta AND ISNULL(p3.Tipo,'Pago') = 'Pago') " +
                  "AND EXISTS (SELECT 1 FROM dbo.FormasPago fp3 WHERE fp3.IdFormaPago = v.IdFormaPago) " +
                  $"THEN ISNULL(v.Total,0) ELSE {SumaPagosDeLaVenta("v")} END"
                : SumaPagosDeLaVenta("v");
            // The collected amount appears twice in the CASE, and the result never goes negative.
            // For example, a Total of 1000 with payments of 600 gives 400 on credit. Payments of
            // 1200 give 0. A sale with no payments but a valid IdFormaPago counts as collected in
            // full, which gives 0.
            var colCredito = $@"CASE WHEN ISNULL(v.Total,0) - {cobrado} > 0
         THEN ISNULL(v.Total,0) - {cobrado} ELSE 0 END";

            // The seller column needs both Ventas.IdVendedor and the Vendedores table.
            var colVendedor = e.Vendedor ? "ISNULL(ven.Nombre, N'—')" : "N'—'";
            var joinVendedor = e.Vendedor ? "LEFT JOIN dbo.Vendedores ven ON ven.IdVendedor = v.IdVendedor" : "";

            // Rows sort newest first. Hora is the "HH:mm" text and Folio sorts as text, so folio
            // "10" comes before "9" within the same minute.
            var sqlDoc = $@"
SELECT
    v.IdVenta                                     AS IdVenta,
    CAST(v.Fecha AS date)                          AS Fecha,
    {hora}                                      AS Hora,
    ISNULL(v.Folio, CAST(v.IdVenta AS nvarchar(20))) AS Folio,
    ISNULL(cl.Nombre, N'PUBLICO EN GENERAL')       AS Cliente,
    ISNULL(u.Nombre, N'—')                          AS Cajero,
    {colVendedor}                                  AS Vendedor,
    ISNULL(t.Nombre, N'—')                          AS Tienda,
    {colCaja}                                      AS Caja,
    {colAlm}                                   AS Almacen,
    {colArt}                                 AS Articulos,
    CAST(ISNULL(v.Total,0) AS decimal(18,2))       AS Total,
    CAST({colCredito} AS decimal(18,2))           AS [{ColCredito}]{f.SelectTipo}
FROM dbo.Ventas v
LEFT JOIN dbo.Tiendas t  ON t.IdTienda  = v.IdTienda
{joinCaja}
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario
{joinVendedor}
LEFT JOIN dbo.Clientes cl ON cl.IdCliente = v.IdCliente
{joinAlm}
{where}
ORDER BY Fecha DESC, Hora DESC, Folio";

            // A 120-second timeout applies to each of the two queries.
            using var cmd = new SqlCommand(sqlDoc, cnn) { CommandTimeout = 120 };
            // This adds exactly the parameters whose placeholders the built WHERE contains. The
            // caja and almacén parameters depend on the same schema flags as their clauses.
            AgregarParametros(cmd, f, e);
            var dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmVentasPorFormaPago));   // sin RowCount: 0 = periodo sin ventas

            // ── Desglose por forma de pago ───────────────────────────────────────────────
            // Mandan los abonos de Pagos (Tipo='Pago'), sumados por venta y forma. Si la base
            // tiene Ventas.IdFormaPago, la venta SIN abonos entra completa con esa forma.
            var sqlPagos = $@"
SELECT p.IdVenta, fp.IdFormaPago, fp.Nombre AS FormaPago, CAST(SUM(ISNULL(p.Monto,0)) AS decimal(18,2)) AS Monto
FROM dbo.Pagos p
INNER JOIN dbo.Ventas v      ON v.IdVenta = p.IdVenta
INNER JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
{where}
  AND ISNULL(p.Tipo,'Pago') = 'Pago'
GROUP BY p.IdVenta, fp.IdFormaPago, fp.Nombre
HAVING SUM(ISNULL(p.Monto,0)) <> 0";

            // The second branch covers sales with no Pago rows whose IdFormaPago exists in
            // FormasPago, taking the full Total under that form. This matches the collected rule,
            // so a sale's form columns add up to Total minus credit. Example: Total 500, no
            // payments, form 2 gives the row (sale, 2, 500). Zero-total sales are skipped.
            if (e.IdFormaPagoVenta)
                sqlPagos += $@"
UNION ALL
SELECT v.IdVenta, fp.IdFormaPago, fp.Nombre AS FormaPago, CAST(ISNULL(v.Total,0) AS decimal(18,2)) AS Monto
FROM dbo.Ventas v
INNER JOIN dbo.FormasPago fp ON fp.IdFormaPago = v.IdFormaPago
{where}
  AND NOT EXISTS (SELECT 1 FROM dbo.Pagos p2
                  WHERE p2.IdVenta = v.IdVenta AND ISNULL(p2.Tipo,'Pago') = 'Pago')
  AND ISNULL(v.Total,0) <> 0";

            // Un ticket con varios pagos trae una fila por cada forma: se juntan en un Dictionary
            // clave=venta, valor=Dictionary<formaPago,monto>, y después se pasan al DataTable.
            var formasPago = new Dictionary<int, Dictionary<int, decimal>>();
            // Maps each form id to the first name read for it. This also defines which forms get a
            // column.
            var nombreForma = new Dictionary<int, string>();

            using (var cmdPagos = new SqlCommand(sqlPagos, cnn) { CommandTimeout = 120 })
            {
                AgregarParametros(cmdPagos, f, e);
                using var rdr = cmdPagos.ExecuteReader();
                while (rdr.Read())
                {
                    var idVenta  = Convert.ToInt32(rdr["IdVenta"]);
                    var idForma  = Convert.ToInt32(rdr["IdFormaPago"]);
                    // An empty or NULL name falls back to "Forma" plus the id, for example "Forma
                    // 9". A NULL Monto is read as 0.
                    var nombre   = rdr["FormaPago"]?.ToString()?.Trim() ?? "";
                    var monto    = rdr["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["Monto"]);

                    if (!formasPago.TryGetValue(idVenta, out var montos))
                        formasPago[idVenta] = montos = [];
                    // Adds to any amount already stored rather than overwriting it, so a repeated
                    // sale and form pair is summed.
                    montos[idForma] = montos.TryGetValue(idForma, out var previo) ? previo + monto : monto;

                    if (!nombreForma.ContainsKey(idForma))
                        nombreForma[idForma] = nombre.Length == 0 ? $"Forma {idForma}" : nombre;
                }
            }

            // Las formas en EFECTIVO se muestran primero; luego por nombre.
            var efectivo = new HashSet<int>(FormasPagoFlags.Catalogo()
                .Where(c => c.EsEfectivo).Select(c => c.Id));
            // Ordering by a boolean descending puts cash forms first. Ties sort by name,
            // case-insensitive in the current culture, then by id. Example: Efectivo (cash),
            // Tarjeta and Cheque come out as Efectivo, Cheque, Tarjeta.
            var formasOrden = nombreForma.Keys
                .OrderByDescending(efectivo.Contains)
                .ThenBy(id => nombreForma[id], StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(id => id)
                .ToList();

            // Columnas por forma. Si dos formas comparten descripción se separan con el código
            // para que no se confundan.
            var nombresUsados = new HashSet<string>(ColsFijas, StringComparer.OrdinalIgnoreCase);
            var nombresColumna = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columnaDeForma = new Dictionary<int, string>();
            var columnas = new List<string>();

            // Column names follow formasOrden. If forms 3 and 7 are both called "Tarjeta", 3 gets
            // "Tarjeta" and 7 gets "Tarjeta (forma 7)".
            foreach (var idForma in formasOrden)
            {
                var name = nombreForma[idForma];
                if (nombresColumna.Contains(name))
                    name = $"{name} (forma {idForma})";
                nombresColumna.Add(nombreForma[idForma]);
                while (nombresUsados.Contains(name) || dt.Columns.Contains(name)) name += " (pago)";
                dt.Columns.Add(name, typeof(decimal));
                nombresUsados.Add(name);
                columnaDeForma[idForma] = name;
                columnas.Add(name);
            }

            // Only cells for forms the sale used get a value. The rest stay DBNull, and sales with
            // no payment rows keep every form column empty.
            foreach (DataRow row in dt.Rows)
            {
                var idVenta = Convert.ToInt32(row["IdVenta"]);
                if (!formasPago.TryGetValue(idVenta, out var montos)) continue;
                foreach (var par in montos)
                    row[columnaDeForma[par.Key]] = par.Value;
            }

            // Formas is the number of distinct forms found, shown in the summary.
            return new Resultado(e, dt, columnas, formasOrden.Count);
        }

        private void Pintar(Resultado r)
        {
            var dt = r.Documentos;
            // The customer-type column is normalised before binding, so grouping and the grid see
            // the final values.
            TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
            _grid.DataSource = dt;
            // Columns are set up after DataSource is assigned, since they are found by field name.
            // Hlu skips any that are absent.
            ConfigurarColumnas(r.ColumnasForma);
            GridViewHelper.AplicarTodasMejoras(_view);
            GridViewHelper.AnchoFijoScrollLateral(_view);
            TipoClienteReporte.PrepararGrid(_view, _chkAgrupar.Checked, "Tipo de cliente");

            // With no rows, the grid stays bound with its configured columns and only the summary
            // changes.
            if (dt.Rows.Count == 0)
            {
                Resumen("No hay ventas en el periodo y con los filtros elegidos.", false);
                return;
            }

            const string fmt = "$#,##0.00";
            // Cobrado is derived as Total minus credit. For example, 1,500.00 with 400.00 on
            // credit shows Cobrado $1,100.00.
            var total    = dt.AsEnumerable().Sum(x => x["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(x["Total"]));
            var credito  = dt.Columns.Contains(ColCredito)
                ? dt.AsEnumerable().Sum(x => x[ColCredito] == DBNull.Value ? 0m : Convert.ToDecimal(x[ColCredito]))
                : 0m;

            Resumen($"Total: {total.ToString(fmt)}   ·   Cobrado: {(total - credito).ToString(fmt)}   ·   " +
                    $"A crédito: {credito.ToString(fmt)}   ·   Documentos: {dt.Rows.Count:N0}   ·   " +
                    $"Formas de pago: {r.Formas}", false);
        }

        private void Resumen(string texto, bool neutro)
        {
            _lblResumen.Text = texto;
            // With neutro false the colour is reset and UseForeColor turned off, so the label
            // returns to its default appearance.
            _lblResumen.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : System.Drawing.Color.Empty;
            _lblResumen.Appearance.Options.UseForeColor = neutro;
        }

        /// <summary>Lo que ya se le cobró a la venta: sus abonos.</summary>
        private static string SumaPagosDeLaVenta(string aliasVenta)
            => "ISNULL((SELECT SUM(ISNULL(pc.Monto,0)) FROM dbo.Pagos pc\r\n" +
               $"                  WHERE pc.IdVenta = {aliasVenta}.IdVenta AND ISNULL(pc.Tipo,'Pago') = 'Pago'), 0)";

        // ── Periodo ─────────────────────────────────────────────────────────────────────

        private bool RangoValido(out DateTime desde, out DateTime hastaExcl)
        {
            // Both outs get a value before any early return.
            desde = hastaExcl = default;

            // Both date editors must hold a DateTime. An empty editor shows a message and stops
            // the query.
            if (_dtDesde.EditValue is not DateTime ed || _dtHasta.EditValue is not DateTime eh)
            {
                XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // The date and time editors are combined through VentaInstanteSql into a start and an
            // exclusive end.
            desde      = VentaInstanteSql.Desde(ed, _tedDesde.Time.TimeOfDay);
            hastaExcl  = VentaInstanteSql.HastaExclusivo(eh, _tedHasta.Time.TimeOfDay);

            // The comparison is strict, so an empty range is rejected.
            if (desde < hastaExcl) return true;

            XtraMessageBox.Show(this,
                $"El rango va al revés: empieza el {desde:dd/MM/yyyy HH:mm} y termina el {hastaExcl.AddMinutes(-1):dd/MM/yyyy HH:mm}.\n\nCorrija la fecha u hora " +
                "«Hasta» para que sea posterior a la de «Desde».",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>Los parámetros de las consultas de <see cref="Leer"/>; los de caja y almacén sólo
        /// si la base tiene con qué ligarlos.</summary>
        private static void AgregarParametros(SqlCommand cmd, Filtros f, Esquema e)
        {
            // Every value is added with AddWithValue. A null filter becomes DBNull, which makes
            // its "@X IS NULL" branch pass and disables that filter.
            VentaInstanteSql.AgregarParametros(cmd, f.Desde, f.HastaExclusivo);

            cmd.Parameters.AddWithValue("@IdTienda",  (object?)f.IdTienda  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCliente", (object?)f.IdCliente ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCajero",  (object?)f.IdCajero  ?? DBNull.Value);
            if (e.Caja)    cmd.Parameters.AddWithValue("@IdCaja",    (object?)f.IdCaja    ?? DBNull.Value);
            if (e.MovInv)  cmd.Parameters.AddWithValue("@IdAlmacen", (object?)f.IdAlmacen ?? DBNull.Value);
            TipoClienteReporte.AgregarParametro(cmd, f.TipoSeleccionado);
        }

        // ── Grid ─────────────────────────────────────────────────────────────────────────

        private void ConfigurarColumnas(List<string> formas)
        {
            // Columns are ordered as the fixed ones, then each form in formasOrden order, then
            // credit, with Total last. Form, credit and Total columns get a footer sum.
            const string fmt = "$#,##0.00";
            // IdVenta is hidden but kept in the table, since Leer matched payments to rows by it.
            if (_view.Columns["IdVenta"] is { } cId) cId.Visible = false;   // clave interna, no para el usuario

            // This is the footer format, built from the same pattern as the cell format.
            var numF = "{0:" + fmt + "}";
            var i = 0;

            // Each call takes the next visible index, so the order of these calls is the on-screen
            // order.
            Hlu("Fecha",    "Fecha",    i++, FormatType.DateTime, "dd/MM/yyyy");
            Hlu("Hora",     "Hora",     i++, FormatType.None);
            Hlu("Folio",    "Folio",    i++, FormatType.None);
            Hlu("Cliente",  "Cliente",  i++, FormatType.None);
            Hlu("Tipo de cliente", "Tipo de cliente", i++, FormatType.None);
            Hlu("Cajero",   "Cajero",   i++, FormatType.None);
            Hlu("Tienda",   "Tienda",   i++, FormatType.None);
            Hlu("Caja",     "Caja",     i++, FormatType.None);
            Hlu("Almacen",  "Almacén",  i++, FormatType.None);
            Hlu("Articulos","Artículos",i++, FormatType.Numeric, "n0", "{0:N0}");

            foreach (var forma in formas)
                Hlu(forma, forma, i++, FormatType.Numeric, fmt, numF);

            Hlu(ColCredito, ColCredito, i++, FormatType.Numeric, fmt, numF);
            Hlu("Total",    "Total",    i++, FormatType.Numeric, fmt, numF);
            _view.BestFitColumns();
        }

        private void Exportar()
        {
            // RowCount counts the rows the view shows, so an empty result or filter blocks the
            // export.
            if (_view.RowCount <= 0)
            {
                XtraMessageBox.Show(this,
                    "La lista está vacía. Elija el periodo, presione Consultar y después exporte.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var path = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx",
                    $"VentasPorFormaPago_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");
                // A null path ends without exporting or showing any message.
                if (path == null) return;
                // The sheet title is built from the window text together with the selected
                // customer type.
                PdfExportHelper.ExportarXlsx(_grid, path, TipoClienteReporte.Titulo(Text, _cboTipo));
                XtraMessageBox.Show(this, "Archivo generado:\n" + path, "Exportación",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmVentasPorFormaPago.Exportar",
                    "No se pudo exportar el reporte de ventas por forma de pago a Excel.", ex);
            }
        }

        /// <summary>
        /// Any value whose text parses as an integer is accepted, for example "12" becomes 12.
        /// Null, DBNull or non-numeric text gives null, which means no filter.
        /// </summary>
        private static int? Val(object? v)
            => v != null && v != DBNull.Value && int.TryParse(v.ToString(), out var i) ? i : (int?)null;

        /// <summary>
        /// An absent column is ignored. The display format is set only when fmt is given, and the
        /// footer sum only when sumaFmt is given, so Hora and the text columns keep their defaults.
        /// </summary>
        private void Hlu(string campo, string cap, int idx, FormatType tipo = FormatType.None,
                          string fmt = "", string sumaFmt = "")
        {
            var col = _view.Columns[campo];
            if (col == null) return;
            col.Caption = cap;
            col.VisibleIndex = idx;
            if (fmt != "")
            {
                col.DisplayFormat.FormatType = tipo;
                col.DisplayFormat.FormatString = fmt;
            }
            if (sumaFmt != "")
            {
                col.SummaryItem.SummaryType = SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = sumaFmt;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Besides the layout, this wires the Load, Tienda change, checkbox and button events. It
        /// also sets the time editors' defaults of 00:00 and 23:59.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            tlpCeldaDesde = new TableLayoutPanel();
            lblDesde = new LabelControl();
            _dtDesde = new DateEdit();
            _tedDesde = new TimeEdit();
            tlpCeldaHasta = new TableLayoutPanel();
            lblHasta = new LabelControl();
            _dtHasta = new DateEdit();
            _tedHasta = new TimeEdit();
            tlpCeldaTipo = new TableLayoutPanel();
            lblTipo = new LabelControl();
            _cboTipo = new ComboBoxEdit();
            _chkAgrupar = new CheckEdit();
            tlpCeldaTienda = new TableLayoutPanel();
            lblTienda = new LabelControl();
            _lkpTienda = new LookUpEdit();
            tlpCeldaCaja = new TableLayoutPanel();
            lblCaja = new LabelControl();
            _lkpCaja = new LookUpEdit();
            tlpCeldaAlmacen = new TableLayoutPanel();
            lblAlmacen = new LabelControl();
            _lkpAlmacen = new LookUpEdit();
            tlpCeldaCajero = new TableLayoutPanel();
            lblCajero = new LabelControl();
            _lkpCajero = new LookUpEdit();
            tlpCeldaCliente = new TableLayoutPanel();
            lblCliente = new LabelControl();
            _lkpCliente = new LookUpEdit();
            _btnConsultar = new SimpleButton();
            _btnExcel = new SimpleButton();
            _lblResumen = new LabelControl();
            _grid = new GridControl();
            _view = new GridView();
            flpFiltros.SuspendLayout();
            tlpCeldaDesde.SuspendLayout();
            ((ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)_dtDesde.Properties).BeginInit();
            ((ISupportInitialize)_tedDesde.Properties).BeginInit();
            tlpCeldaHasta.SuspendLayout();
            ((ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)_dtHasta.Properties).BeginInit();
            ((ISupportInitialize)_tedHasta.Properties).BeginInit();
            tlpCeldaTipo.SuspendLayout();
            ((ISupportInitialize)_cboTipo.Properties).BeginInit();
            ((ISupportInitialize)_chkAgrupar.Properties).BeginInit();
            tlpCeldaTienda.SuspendLayout();
            ((ISupportInitialize)_lkpTienda.Properties).BeginInit();
            tlpCeldaCaja.SuspendLayout();
            ((ISupportInitialize)_lkpCaja.Properties).BeginInit();
            tlpCeldaAlmacen.SuspendLayout();
            ((ISupportInitialize)_lkpAlmacen.Properties).BeginInit();
            tlpCeldaCajero.SuspendLayout();
            ((ISupportInitialize)_lkpCajero.Properties).BeginInit();
            tlpCeldaCliente.SuspendLayout();
            ((ISupportInitialize)_lkpCliente.Properties).BeginInit();
            ((ISupportInitialize)_grid).BeginInit();
            ((ISupportInitialize)_view).BeginInit();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaDesde);
            flpFiltros.Controls.Add(tlpCeldaHasta);
            flpFiltros.Controls.Add(tlpCeldaTipo);
            flpFiltros.Controls.Add(tlpCeldaTienda);
            flpFiltros.Controls.Add(tlpCeldaCaja);
            flpFiltros.Controls.Add(tlpCeldaAlmacen);
            flpFiltros.Controls.Add(tlpCeldaCajero);
            flpFiltros.Controls.Add(tlpCeldaCliente);
            flpFiltros.Controls.Add(_btnConsultar);
            flpFiltros.Controls.Add(_btnExcel);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            flpFiltros.WrapContents = true;
            //
            // tlpCeldaDesde
            //
            tlpCeldaDesde.Anchor = AnchorStyles.Left;
            tlpCeldaDesde.AutoSize = true;
            tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaDesde.ColumnCount = 3;
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
            tlpCeldaDesde.Controls.Add(_dtDesde, 1, 0);
            tlpCeldaDesde.Controls.Add(_tedDesde, 2, 0);
            tlpCeldaDesde.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaDesde.Name = "tlpCeldaDesde";
            tlpCeldaDesde.RowCount = 1;
            tlpCeldaDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaDesde.TabIndex = 0;
            //
            // lblDesde
            //
            lblDesde.Anchor = AnchorStyles.Left;
            lblDesde.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";
            //
            // _dtDesde
            //
            _dtDesde.Anchor = AnchorStyles.Left;
            _dtDesde.EditValue = null;
            _dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 4, 3);
            _dtDesde.Name = "_dtDesde";
            _dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            _dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dtDesde.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            _dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            _dtDesde.Properties.EditFormat.FormatType = FormatType.DateTime;
            _dtDesde.Size = new System.Drawing.Size(100, 20);
            _dtDesde.TabIndex = 1;
            //
            // _tedDesde
            //
            _tedDesde.Anchor = AnchorStyles.Left;
            _tedDesde.EditValue = new DateTime(1, 1, 1, 0, 0, 0, 0);
            _tedDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _tedDesde.Name = "_tedDesde";
            _tedDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _tedDesde.Properties.DisplayFormat.FormatString = "HH:mm";
            _tedDesde.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            _tedDesde.Properties.EditFormat.FormatString = "HH:mm";
            _tedDesde.Properties.Mask.EditMask = "HH:mm";
            _tedDesde.Properties.Mask.UseMaskAsDisplayFormat = true;
            _tedDesde.Size = new System.Drawing.Size(62, 20);
            _tedDesde.TabIndex = 2;
            //
            // tlpCeldaHasta
            //
            tlpCeldaHasta.Anchor = AnchorStyles.Left;
            tlpCeldaHasta.AutoSize = true;
            tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaHasta.ColumnCount = 3;
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
            tlpCeldaHasta.Controls.Add(_dtHasta, 1, 0);
            tlpCeldaHasta.Controls.Add(_tedHasta, 2, 0);
            tlpCeldaHasta.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaHasta.Name = "tlpCeldaHasta";
            tlpCeldaHasta.RowCount = 1;
            tlpCeldaHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaHasta.TabIndex = 1;
            //
            // lblHasta
            //
            lblHasta.Anchor = AnchorStyles.Left;
            lblHasta.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 0;
            lblHasta.Text = "Hasta:";
            //
            // _dtHasta
            //
            _dtHasta.Anchor = AnchorStyles.Left;
            _dtHasta.EditValue = null;
            _dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 4, 3);
            _dtHasta.Name = "_dtHasta";
            _dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
            _dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dtHasta.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            _dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            _dtHasta.Properties.EditFormat.FormatType = FormatType.DateTime;
            _dtHasta.Size = new System.Drawing.Size(100, 20);
            _dtHasta.TabIndex = 1;
            //
            // _tedHasta
            //
            _tedHasta.Anchor = AnchorStyles.Left;
            _tedHasta.EditValue = new DateTime(1, 1, 1, 23, 59, 0, 0);
            _tedHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _tedHasta.Name = "_tedHasta";
            _tedHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _tedHasta.Properties.DisplayFormat.FormatString = "HH:mm";
            _tedHasta.Properties.DisplayFormat.FormatType = FormatType.DateTime;
            _tedHasta.Properties.EditFormat.FormatString = "HH:mm";
            _tedHasta.Properties.Mask.EditMask = "HH:mm";
            _tedHasta.Properties.Mask.UseMaskAsDisplayFormat = true;
            _tedHasta.Size = new System.Drawing.Size(62, 20);
            _tedHasta.TabIndex = 2;
            //
            // tlpCeldaTipo
            //
            tlpCeldaTipo.Anchor = AnchorStyles.Left;
            tlpCeldaTipo.AutoSize = true;
            tlpCeldaTipo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTipo.ColumnCount = 3;
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTipo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
            tlpCeldaTipo.Controls.Add(_cboTipo, 1, 0);
            tlpCeldaTipo.Controls.Add(_chkAgrupar, 2, 0);
            tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaTipo.Name = "tlpCeldaTipo";
            tlpCeldaTipo.RowCount = 1;
            tlpCeldaTipo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaTipo.TabIndex = 2;
            //
            // lblTipo
            //
            lblTipo.Anchor = AnchorStyles.Left;
            lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;
            lblTipo.Text = "Tipo cliente:";
            //
            // _cboTipo
            //
            _cboTipo.Anchor = AnchorStyles.Left;
            _cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            _cboTipo.Name = "_cboTipo";
            _cboTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboTipo.Size = new System.Drawing.Size(150, 20);
            _cboTipo.TabIndex = 1;
            //
            // _chkAgrupar
            //
            _chkAgrupar.Anchor = AnchorStyles.Left;
            _chkAgrupar.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _chkAgrupar.Name = "_chkAgrupar";
            _chkAgrupar.Properties.Caption = "Agrupar por tipo";
            _chkAgrupar.Size = new System.Drawing.Size(130, 20);
            _chkAgrupar.TabIndex = 2;
            _chkAgrupar.CheckedChanged += ChkAgrupar_CheckedChanged;
            //
            // tlpCeldaTienda
            //
            tlpCeldaTienda.Anchor = AnchorStyles.Left;
            tlpCeldaTienda.AutoSize = true;
            tlpCeldaTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaTienda.ColumnCount = 2;
            tlpCeldaTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTienda.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaTienda.Controls.Add(lblTienda, 0, 0);
            tlpCeldaTienda.Controls.Add(_lkpTienda, 1, 0);
            tlpCeldaTienda.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaTienda.Name = "tlpCeldaTienda";
            tlpCeldaTienda.RowCount = 1;
            tlpCeldaTienda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaTienda.TabIndex = 3;
            //
            // lblTienda
            //
            lblTienda.Anchor = AnchorStyles.Left;
            lblTienda.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";
            //
            // _lkpTienda
            //
            _lkpTienda.Anchor = AnchorStyles.Left;
            _lkpTienda.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _lkpTienda.Name = "_lkpTienda";
            _lkpTienda.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpTienda.Properties.NullText = "(Todas)";
            _lkpTienda.Size = new System.Drawing.Size(150, 20);
            _lkpTienda.TabIndex = 1;
            _lkpTienda.EditValueChanged += LkpTienda_EditValueChanged;
            //
            // tlpCeldaCaja
            //
            tlpCeldaCaja.Anchor = AnchorStyles.Left;
            tlpCeldaCaja.AutoSize = true;
            tlpCeldaCaja.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaCaja.ColumnCount = 2;
            tlpCeldaCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCaja.Controls.Add(lblCaja, 0, 0);
            tlpCeldaCaja.Controls.Add(_lkpCaja, 1, 0);
            tlpCeldaCaja.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaCaja.Name = "tlpCeldaCaja";
            tlpCeldaCaja.RowCount = 1;
            tlpCeldaCaja.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaCaja.TabIndex = 4;
            //
            // lblCaja
            //
            lblCaja.Anchor = AnchorStyles.Left;
            lblCaja.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblCaja.Name = "lblCaja";
            lblCaja.TabIndex = 0;
            lblCaja.Text = "Caja:";
            //
            // _lkpCaja
            //
            _lkpCaja.Anchor = AnchorStyles.Left;
            _lkpCaja.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _lkpCaja.Name = "_lkpCaja";
            _lkpCaja.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpCaja.Properties.NullText = "(Todas)";
            _lkpCaja.Size = new System.Drawing.Size(150, 20);
            _lkpCaja.TabIndex = 1;
            //
            // tlpCeldaAlmacen
            //
            tlpCeldaAlmacen.Anchor = AnchorStyles.Left;
            tlpCeldaAlmacen.AutoSize = true;
            tlpCeldaAlmacen.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaAlmacen.ColumnCount = 2;
            tlpCeldaAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlmacen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaAlmacen.Controls.Add(lblAlmacen, 0, 0);
            tlpCeldaAlmacen.Controls.Add(_lkpAlmacen, 1, 0);
            tlpCeldaAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaAlmacen.Name = "tlpCeldaAlmacen";
            tlpCeldaAlmacen.RowCount = 1;
            tlpCeldaAlmacen.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaAlmacen.TabIndex = 5;
            //
            // lblAlmacen
            //
            lblAlmacen.Anchor = AnchorStyles.Left;
            lblAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.TabIndex = 0;
            lblAlmacen.Text = "Almacén:";
            //
            // _lkpAlmacen
            //
            _lkpAlmacen.Anchor = AnchorStyles.Left;
            _lkpAlmacen.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _lkpAlmacen.Name = "_lkpAlmacen";
            _lkpAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpAlmacen.Properties.NullText = "(Todos)";
            _lkpAlmacen.Size = new System.Drawing.Size(150, 20);
            _lkpAlmacen.TabIndex = 1;
            //
            // tlpCeldaCajero
            //
            tlpCeldaCajero.Anchor = AnchorStyles.Left;
            tlpCeldaCajero.AutoSize = true;
            tlpCeldaCajero.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaCajero.ColumnCount = 2;
            tlpCeldaCajero.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCajero.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCajero.Controls.Add(lblCajero, 0, 0);
            tlpCeldaCajero.Controls.Add(_lkpCajero, 1, 0);
            tlpCeldaCajero.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaCajero.Name = "tlpCeldaCajero";
            tlpCeldaCajero.RowCount = 1;
            tlpCeldaCajero.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaCajero.TabIndex = 6;
            //
            // lblCajero
            //
            lblCajero.Anchor = AnchorStyles.Left;
            lblCajero.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblCajero.Name = "lblCajero";
            lblCajero.TabIndex = 0;
            lblCajero.Text = "Cajero:";
            //
            // _lkpCajero
            //
            _lkpCajero.Anchor = AnchorStyles.Left;
            _lkpCajero.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _lkpCajero.Name = "_lkpCajero";
            _lkpCajero.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpCajero.Properties.NullText = "(Todos)";
            _lkpCajero.Size = new System.Drawing.Size(150, 20);
            _lkpCajero.TabIndex = 1;
            //
            // tlpCeldaCliente
            //
            tlpCeldaCliente.Anchor = AnchorStyles.Left;
            tlpCeldaCliente.AutoSize = true;
            tlpCeldaCliente.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaCliente.ColumnCount = 2;
            tlpCeldaCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCliente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaCliente.Controls.Add(lblCliente, 0, 0);
            tlpCeldaCliente.Controls.Add(_lkpCliente, 1, 0);
            tlpCeldaCliente.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaCliente.Name = "tlpCeldaCliente";
            tlpCeldaCliente.RowCount = 1;
            tlpCeldaCliente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaCliente.TabIndex = 7;
            //
            // lblCliente
            //
            lblCliente.Anchor = AnchorStyles.Left;
            lblCliente.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblCliente.Name = "lblCliente";
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";
            //
            // _lkpCliente
            //
            _lkpCliente.Anchor = AnchorStyles.Left;
            _lkpCliente.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            _lkpCliente.Name = "_lkpCliente";
            _lkpCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpCliente.Properties.NullText = "(Todos)";
            _lkpCliente.Size = new System.Drawing.Size(200, 20);
            _lkpCliente.TabIndex = 1;
            //
            // _btnConsultar
            //
            _btnConsultar.Anchor = AnchorStyles.Left;
            _btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            _btnConsultar.Name = "_btnConsultar";
            _btnConsultar.Size = new System.Drawing.Size(110, 26);
            _btnConsultar.TabIndex = 8;
            _btnConsultar.Text = TextoConsultar;
            _btnConsultar.Click += BtnConsultar_Click;
            //
            // _btnExcel
            //
            _btnExcel.Anchor = AnchorStyles.Left;
            _btnExcel.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            _btnExcel.Name = "_btnExcel";
            _btnExcel.Size = new System.Drawing.Size(120, 26);
            _btnExcel.TabIndex = 9;
            _btnExcel.Text = "Exportar Excel";
            _btnExcel.Click += BtnExcel_Click;
            //
            // _lblResumen
            //
            _lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            _lblResumen.Appearance.Options.UseFont = true;
            _lblResumen.Appearance.Options.UseTextOptions = true;
            _lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblResumen.Dock = DockStyle.Top;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            _lblResumen.TabIndex = 1;
            _lblResumen.Text = "Elija el periodo y presione Consultar.";
            //
            // _grid
            //
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.TabIndex = 2;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ColumnAutoWidth = false;
            _view.OptionsView.ShowFooter = true;
            _view.OptionsView.ShowGroupPanel = true;
            //
            // FrmVentasPorFormaPago
            //
            ClientSize = new System.Drawing.Size(1224, 621);
            Controls.Add(_grid);
            Controls.Add(_lblResumen);
            Controls.Add(flpFiltros);
            MinimumSize = new System.Drawing.Size(520, 380);
            Name = "FrmVentasPorFormaPago";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Titulo;
            Load += FrmVentasPorFormaPago_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaDesde.ResumeLayout(false);
            tlpCeldaDesde.PerformLayout();
            ((ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)_dtDesde.Properties).EndInit();
            ((ISupportInitialize)_tedDesde.Properties).EndInit();
            tlpCeldaHasta.ResumeLayout(false);
            tlpCeldaHasta.PerformLayout();
            ((ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)_dtHasta.Properties).EndInit();
            ((ISupportInitialize)_tedHasta.Properties).EndInit();
            tlpCeldaTipo.ResumeLayout(false);
            tlpCeldaTipo.PerformLayout();
            ((ISupportInitialize)_cboTipo.Properties).EndInit();
            ((ISupportInitialize)_chkAgrupar.Properties).EndInit();
            tlpCeldaTienda.ResumeLayout(false);
            tlpCeldaTienda.PerformLayout();
            ((ISupportInitialize)_lkpTienda.Properties).EndInit();
            tlpCeldaCaja.ResumeLayout(false);
            tlpCeldaCaja.PerformLayout();
            ((ISupportInitialize)_lkpCaja.Properties).EndInit();
            tlpCeldaAlmacen.ResumeLayout(false);
            tlpCeldaAlmacen.PerformLayout();
            ((ISupportInitialize)_lkpAlmacen.Properties).EndInit();
            tlpCeldaCajero.ResumeLayout(false);
            tlpCeldaCajero.PerformLayout();
            ((ISupportInitialize)_lkpCajero.Properties).EndInit();
            tlpCeldaCliente.ResumeLayout(false);
            tlpCeldaCliente.PerformLayout();
            ((ISupportInitialize)_lkpCliente.Properties).EndInit();
            ((ISupportInitialize)_grid).EndInit();
            ((ISupportInitialize)_view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Qué columnas y tablas trae ESTA base para armar la consulta. Una tabla sólo se
        /// consulta si existe.</summary>
        private sealed record Esquema(
            bool Caja, bool MovInv, bool Detalle, bool Hora,
            bool Vendedor, bool IdFormaPagoVenta,
            string CajaNombreCol, bool TablaCajas, bool CajasIdTienda,
            bool TablaAlmacenes, bool AlmacenesIdTienda)
        {
            /// <summary>
            /// Each flag comes from one existence check on the open connection, run through
            /// ReporteFiltros.
            /// </summary>
            internal static Esquema Detectar(SqlConnection cnn)
            {
                bool Col(string tabla, string col) => ReporteFiltros.ColExiste(cnn, tabla, col);
                bool Tabla(string tabla)            => ReporteFiltros.TablaExiste(cnn, tabla);

                string colNombreCaja;
                // The caja name falls back in order. Nombre is used first. With both Descripcion
                // and NumeroCaja, an empty description with number 3 shows "Caja 3". With neither,
                // the IdCaja is shown as text.
                if (Col("Cajas", "Nombre"))
                    colNombreCaja = "cj.Nombre";
                else
                {
                    var desc = Col("Cajas", "Descripcion");
                    var num  = Col("Cajas", "NumeroCaja");
                    colNombreCaja = desc && num ? "ISNULL(NULLIF(cj.Descripcion,''), N'Caja ' + CAST(cj.NumeroCaja AS nvarchar(10)))" :
                                    desc        ? "cj.Descripcion" :
                                    num         ? "N'Caja ' + CAST(cj.NumeroCaja AS nvarchar(10))" : "CAST(cj.IdCaja AS nvarchar(10))";
                }

                var cajas     = Tabla("Cajas");
                var almacenes = Tabla("Almacenes");

                // Some flags need two facts. Vendedor needs the column and the table, and the
                // IdTienda flags need their table to exist first.
                return new Esquema(
                    Caja: Col("Ventas", "IdCaja"),
                    MovInv: Tabla("movimientos_inventario"),
                    Detalle: Tabla("DetalleVentas"),
                    Hora: Col("Ventas", "Hora"),
                    Vendedor: Col("Ventas", "IdVendedor") && Tabla("Vendedores"),
                    IdFormaPagoVenta: Col("Ventas", "IdFormaPago"),
                    CajaNombreCol: colNombreCaja,
                    TablaCajas: cajas,
                    CajasIdTienda: cajas && Col("Cajas", "IdTienda"),
                    TablaAlmacenes: almacenes,
                    AlmacenesIdTienda: almacenes && Col("Almacenes", "IdTienda"));
            }
        }

        /// <summary>Los filtros YA resueltos, como VALORES para correr el cálculo en segundo plano
        /// sin tocar ningún control.</summary>
        private sealed record Filtros(
            DateTime Desde, DateTime HastaExclusivo,
            int? IdTienda, int? IdCliente, int? IdCajero, int? IdCaja, int? IdAlmacen,
            string CandadoTienda, string WhereTipo, string SelectTipo, string TipoSeleccionado,
            Esquema Esquema);

        /// <summary>Lo que trae el cálculo, listo para pintar. El esquema viaja de vuelta por si fue
        /// la primera consulta y todavía no se había detectado.</summary>
        private sealed record Resultado(Esquema Esquema, DataTable Documentos, List<string> ColumnasForma, int Formas);
    }
}
