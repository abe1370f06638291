/*
 * Windows Forms query screen that lists sales tickets, invoices, item returns and credit notes for
 * a date range in one grid, with store, register, cashier, seller, customer and customer-type
 * filters. On Consultar, the filters are read from the controls on the UI thread into a Filtros
 * record. Leer then runs on a background thread: it probes which tables and columns the database
 * has and builds a UNION ALL query from them. It returns a Lectura record that Pintar binds to the
 * grid and totals in the footer label. Double-clicking a return row opens its inventory movement,
 * and the grid can be exported to Excel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Franquicias;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Ventas;

/// <summary>
/// Single form that owns both the designer-built controls and the query logic; only one query may
/// run at a time, guarded by _consultando.
/// </summary>
public sealed class FrmVentasDevoluciones : XtraForm
{
    private const string Titulo = "Ventas y Devoluciones";
    private const string TextoConsultar = "Consultar";
    // Negativos (devoluciones/NC) en rojo: tono suave derivado del color malo semántico, calculado
    // una sola vez.
    private static readonly (Color Fondo, Color Texto) TonoNegativo =
        ColorSemantico.Suave(ColorSemantico.Malo);

    /// <summary>
    /// Set while a query is running so a second click or call to Consultar returns at once instead
    /// of starting an overlapping background read; cleared in Consultar's finally block.
    /// </summary>
    private bool _consultando;

    private IContainer? components = null;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit _dtpDesde;
    private TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit _dtpHasta;
    private TableLayoutPanel tlpCeldaTienda;
    private LabelControl lblTienda;
    private CheckedComboBoxEdit _cboTiendas;
    private TableLayoutPanel tlpCeldaCaja;
    private LabelControl lblCaja;
    private CheckedComboBoxEdit _cboCajas;
    private TableLayoutPanel tlpCeldaCajero;
    private LabelControl lblCajero;
    private CheckedComboBoxEdit _cboCajeros;
    private TableLayoutPanel tlpCeldaVendedor;
    private LabelControl lblVendedor;
    private CheckedComboBoxEdit _cboVendedores;
    private TableLayoutPanel tlpCeldaCliente;
    private LabelControl lblCliente;
    private LookUpEdit _lkpCliente;
    private TableLayoutPanel tlpCeldaTipo;
    private LabelControl lblTipo;
    private ComboBoxEdit _cboTipo;
    private CheckEdit _chkAgrupar;
    private SimpleButton _btnConsultar;
    private SimpleButton _btnExcel;
    private LabelControl _lblTotalesFooter;
    private DevExpress.XtraGrid.GridControl _grid;
    private GridView _view;

    public FrmVentasDevoluciones()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Runs from the constructor, before Load, so the period already defaults to the first day of
    /// the current month through today when the form first shows.
    /// </summary>
    private void ConfigurarUi()
    {
        var hoy = HorarioSistema.Ahora().Date;
        _dtpDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        _dtpHasta.EditValue = hoy;
        // A 100% ningún control queda fuera de pantalla: la franja de filtros con scroll (estándar).
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    /// <summary>
    /// Fills every filter catalog once the form loads; if any load throws, the error is shown and
    /// the form stays open with whatever catalogs were filled before the failure.
    /// </summary>
    private void FrmVentasDevoluciones_Load(object? sender, EventArgs e)
    {
        try
        {
            ReporteFiltros.CargarTiendas(_cboTiendas);
            ReporteFiltros.CargarCajas(_cboCajas, Array.Empty<int>());
            ReporteFiltros.CargarCajeros(_cboCajeros);
            ReporteFiltros.CargarVendedores(_cboVendedores);
            ReporteFiltros.CargarClientes(_lkpCliente);

            // Tipo de cliente: solo si la base lo tiene (ese filtro y esa agrupación desaparecen sin él).
            var tipoDisponible = TipoClienteReporte.Disponible;
            // The type cell holds the label, the type combo and the «Agrupar por tipo» check, so
            // hiding it removes both the type filter and the grouping option.
            tlpCeldaTipo.Visible = tipoDisponible;
            if (tipoDisponible)
                TipoClienteReporte.CargarCombo(_cboTipo);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmVentasDevoluciones.Load",
                "No se pudieron cargar los catálogos de los filtros (tiendas, cajas, cajeros, vendedores y clientes).",
                ex);
        }
    }

    /// <summary>
    /// Reloads the register list every time the store selection changes, passing the checked store
    /// ids; at load the same call receives an empty array, which gives the unfiltered list.
    /// </summary>
    private void CboTiendas_EditValueChanged(object? sender, EventArgs e)
        => ReporteFiltros.CargarCajas(_cboCajas, ReporteFiltros.Seleccionados(_cboTiendas));

    /// <summary>«Agrupar por tipo»: barras de subtotales por tipo de cliente; se puede desmarcar.</summary>
    private void ChkAgrupar_CheckedChanged(object? sender, EventArgs e)
        => TipoClienteReporte.PrepararGrid(_view, _chkAgrupar.Checked, "Tipo de cliente");

    private void BtnConsultar_Click(object? sender, EventArgs e)
    {
        Consultar();
    }

    private void BtnExcel_Click(object? sender, EventArgs e)
    {
        ExportarExcel();
    }

    /// <summary>
    /// async void event-style entry point: validates the period, locks the buttons, reads on a
    /// worker thread, then either shows the no-figures notice, paints the result or reports the
    /// error; the finally block always restores the buttons.
    /// </summary>
    private async void Consultar()
    {
        // A click that arrives while the previous query is still awaiting is ignored rather than
        // queued.
        if (_consultando)
            return;
        // Either editor can be empty (EditValue null), so both must hold a DateTime before
        // anything else is read.
        if (_dtpDesde.EditValue is not DateTime desde0 || _dtpHasta.EditValue is not DateTime hasta0)
        {
            XtraMessageBox.Show(this,
                "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Time parts are dropped so the SQL window runs from midnight of Desde to midnight of the
        // day after Hasta; with Desde equal to Hasta the report covers that whole day.
        var desde = desde0.Date;
        var hasta = hasta0.Date;
        if (hasta < desde)
        {
            // Con las fechas al revés la consulta (Fecha >= @Desde AND < @Hasta) regresaría vacía
            // y el usuario vería un periodo «sin datos» que sí los tiene.
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Buttons are disabled and the footer text changed before the await, so the user sees
        // progress and cannot export a half-loaded grid.
        _consultando = true;
        _btnConsultar.Enabled = false;
        _btnConsultar.Text = "Consultando…";
        _btnExcel.Enabled = false;
        UseWaitCursor = true;
        Pie("Consultando las ventas y devoluciones del periodo…", false);

        try
        {
            // Every value that comes from a control is captured here on the UI thread, because
            // Leer runs on a worker thread and must not read controls; Filtros is the only input
            // it gets.
            var f = new Filtros(
                Desde: desde,
                Hasta: hasta,
                IdsTienda: IxriZo.Franquicias.FranquiciaReportGuard.IdsEfectivosTiendas(ReporteFiltros.Seleccionados(_cboTiendas)),
                CandadoSinTienda: ReporteFiltros.CandadoFranquicia(null, null, null, null, false),
                TiendaVenta: ReporteFiltros.FiltroTiendaCandado("v.IdTienda", _cboTiendas),
                TiendaNota: ReporteFiltros.FiltroTiendaCandado("f.IdTienda", _cboTiendas),
                IdsCaja: ReporteFiltros.Seleccionados(_cboCajas),
                IdsCajero: ReporteFiltros.Seleccionados(_cboCajeros),
                IdsVendedor: ReporteFiltros.Seleccionados(_cboVendedores),
                IdCliente: ReporteFiltros.ClienteSeleccionado(_lkpCliente),
                FiltroCliente: ReporteFiltros.FiltroCliente("v.IdCliente", _lkpCliente),
                FiltroTipo: TipoClienteReporte.Where("c.TipoCliente", _cboTipo),
                SelectTipo: TipoClienteReporte.SelectComa("c.TipoCliente", "Tipo de cliente"),
                TipoSeleccionado: TipoClienteReporte.Seleccionado(_cboTipo),
                MotivoConTienda: ReporteFiltros.MotivoSinVentas(true, _cboTiendas),
                MotivoSinTienda: ReporteFiltros.MotivoSinVentas(false, _cboTiendas));

            // The SQL work runs off the UI thread; execution resumes here on the form's
            // synchronization context after the read finishes.
            var r = await Task.Run(() => Leer(f));

            // The form may have been closed while the query ran; touching its controls after
            // disposal would throw, so the result is dropped.
            if (IsDisposed)
                return;

            // A non-Ninguno reason means the user's scope yields nothing to show; Leer then
            // returns an empty table, and the notice replaces the grid.
            if (r.SinVentas != MotivoSinCifras.Ninguno)
            {
                MostrarSinVentas(r.SinVentas, desde, hasta);
                return;
            }

            Pintar(r.Tabla, r.AvisoNotas);
        }
        catch (Exception ex)
        {
            // Same disposal check as on success; afterwards the grid is cleared so stale rows from
            // an earlier query are not mistaken for this period.
            if (IsDisposed)
                return;

            _grid.DataSource = null;
            var folio = ErroresUi.Mostrar(this, "FrmVentasDevoluciones.Consultar",
                "No se pudieron consultar las ventas y devoluciones del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            Pie("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.", true);
        }
        finally
        {
            // Reset even when the form is disposed, so the flag never stays set; control updates
            // are skipped in that case.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _btnConsultar.Text = TextoConsultar;
                _btnConsultar.Enabled = true;
                _btnExcel.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of the filters: id lists and ready-made SQL fragments for each filter,
    /// plus the two no-figures reasons, one per schema variant, because which one applies is only
    /// known after Leer probes the Ventas table.
    /// </summary>
    private sealed record Filtros(
        DateTime Desde,
        DateTime Hasta,
        List<int> IdsTienda,
        string CandadoSinTienda,
        string TiendaVenta,
        string TiendaNota,
        List<int> IdsCaja,
        List<int> IdsCajero,
        List<int> IdsVendedor,
        int? IdCliente,
        string FiltroCliente,
        string FiltroTipo,
        string SelectTipo,
        string TipoSeleccionado,
        MotivoSinCifras MotivoConTienda,
        MotivoSinCifras MotivoSinTienda);

    /// <summary>
    /// Arma todas las filas del reporte (ticket, factura, devolución por artículo y nota de crédito).
    /// Corre en un hilo secundario: no toca controles y devuelve la tabla ya lista para pintar en el
    /// hilo de interfaz.
    /// </summary>
    private static Lectura Leer(Filtros f)
    {
        // One connection serves the schema probes, the main query and the optional count of credit
        // notes without a store; it is disposed when Leer returns.
        using var cn = SqlConnectionFactory.OpenNew();

        // Algunas columnas (IdTienda en Facturas y en Ventas, entre otras) solo existen en las bases
        // que ya las agregaron: se detecta cada una por separado para que el reporte funcione en ambas.
        var tieneFacturas = ReporteFiltros.TablaExiste(cn, "Facturas");
        // Each Facturas column check is short-circuited by tieneFacturas, so a database without
        // the table never probes its columns.
        var tieneFacturasVenta = tieneFacturas && ReporteFiltros.ColExiste(cn, "Facturas", "IdVenta");
        var tieneFacturasSerie = tieneFacturas && ReporteFiltros.ColExiste(cn, "Facturas", "Serie");
        var tieneFacturasCanc = tieneFacturas && ReporteFiltros.ColExiste(cn, "Facturas", "Cancelada");
        var tieneFacturasTi = tieneFacturas && ReporteFiltros.ColExiste(cn, "Facturas", "IdTienda");
        var tieneVentasTi = ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda");

        // Sin cifras que mostrar para el alcance del usuario: con la columna de tienda en Ventas vale
        // el motivo calculado con tienda; sin ella, el motivo sin tienda.
        var motivo = tieneVentasTi ? f.MotivoConTienda : f.MotivoSinTienda;
        // Early exit before any SQL is built: an empty table plus the reason, which Consultar
        // turns into the footer notice.
        if (motivo != MotivoSinCifras.Ninguno)
            return new Lectura(new DataTable(), "", motivo);

        var tieneCaja = ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja");
        var tieneVendedor = ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor");
        var tieneCliente = ReporteFiltros.ColExiste(cn, "Ventas", "IdCliente");
        var tieneAlmacen = ReporteFiltros.ColExiste(cn, "Ventas", "IdAlmacen");
        var tieneCajaAlm = ReporteFiltros.ColExiste(cn, "Cajas", "IdAlmacen");

        var idsTienda = f.IdsTienda;
        var idsCaja = f.IdsCaja;
        var idsCajero = f.IdsCajero;
        var idsVendedor = f.IdsVendedor;
        // With a store column on Ventas the chosen-store fragment applies; without it only the
        // franchise lock fragment can restrict ticket rows.
        var tiendaVenta = tieneVentasTi ? f.TiendaVenta : f.CandadoSinTienda;

        // Each optional filter becomes an empty string when its column is missing, so the
        // concatenated filtroVentas only carries predicates the database can evaluate.
        var inCaja = tieneCaja ? ReporteFiltros.InClause("v.IdCaja", idsCaja) : "";
        var inCajero = ReporteFiltros.InClause("v.IdUsuario", idsCajero);
        var inVend = tieneVendedor ? ReporteFiltros.InClause("v.IdVendedor", idsVendedor) : "";
        var idCliente = f.IdCliente;
        var filtroCliente = tieneCliente ? f.FiltroCliente : "";

        var filtroTipo = f.FiltroTipo;
        var selectTipo = f.SelectTipo;

        // Filtros de la parte de Ventas (ticket y devolución por artículo). Las notas de crédito no
        // tienen caja, cajero, vendedor ni cliente de Ventas, así que esos filtros no pueden acotarlas;
        // en ese caso se omite la parte de notas de crédito.
        var filtroVentas = $"{tiendaVenta}{inCaja}{inCajero}{inVend}{filtroCliente}{filtroTipo}";
        // A non-empty lock fragment is read as the user being restricted to a franchise.
        var hayCandado = f.CandadoSinTienda.Length > 0;

        // True only when a filter that credit notes cannot honour is actually in use; a missing
        // column makes the matching selection irrelevant, e.g. registers checked on a database
        // without Ventas.IdCaja do not count.
        var hayFiltrosVenta = (tieneCaja && idsCaja.Count > 0)
                              || idsCajero.Count > 0
                              || (tieneVendedor && idsVendedor.Count > 0)
                              || (tieneCliente && idCliente != null);
        // Sin la tienda en Facturas las notas no se pueden acotar por tienda (candado o tienda elegida).
        var notasSinTienda = !tieneFacturasTi && (hayCandado || (tieneVentasTi && idsTienda.Count > 0));
        var incluirNotas = tieneFacturas && tieneFacturasSerie;
        // Empty when notes are excluded anyway or nothing prevents them; otherwise the first
        // reason that applies wins: sales filters, then the franchise lock, then a chosen store. A
        // non-empty notice also drops the credit-note part from the SQL.
        var avisoFiltrosNota = !incluirNotas || !(hayFiltrosVenta || notasSinTienda)
            ? ""
            : hayFiltrosVenta
                ? "Las notas de crédito no se muestran cuando se filtra por caja, cajero, vendedor o cliente: "
                  + "este reporte no puede acotarlas por esos datos."
                : hayCandado
                    ? "Las notas de crédito no se muestran: esta base no guarda la tienda de la factura y su usuario "
                      + "está acotado a una franquicia, así que no se sabe cuáles son de sus tiendas."
                    : "Las notas de crédito no se muestran: esta base no guarda la tienda de la factura, así que no "
                      + "se pueden acotar por la tienda elegida.";
        // Without Facturas.IdTienda no store predicate is added to the note rows.
        var tiendaNota = tieneFacturasTi ? f.TiendaNota : "";

        // Sin la columna: NULL con alias, para que la columna conserve su nombre.
        var selNombreVendNota = tieneFacturasTi
            ? "(SELECT t.Nombre FROM dbo.Tiendas t WHERE t.IdTienda = f.IdTienda)"
            : "CAST(NULL AS NVARCHAR(200))";
        var selNombreVend = tieneVentasTi
            ? "(SELECT t.Nombre FROM dbo.Tiendas t WHERE t.IdTienda = v.IdTienda)"
            : "CAST(NULL AS NVARCHAR(200))";
        // Register label: the trimmed description, or «Caja » plus NumeroCaja (falling back to
        // IdCaja) when the description is null or blank.
        var selCaja = tieneCaja
            ? "(SELECT ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(k.Descripcion,''))),''),'Caja '+CAST(ISNULL(k.NumeroCaja,k.IdCaja) AS NVARCHAR(10))) FROM dbo.Cajas k WHERE k.IdCaja = v.IdCaja)"
            : "CAST(NULL AS NVARCHAR(200))";
        var selCajero = "(SELECT u.Nombre FROM dbo.Usuarios u WHERE u.IdUsuario = v.IdUsuario)";
        var selVend = tieneVendedor
            ? "(SELECT ve.Nombre FROM dbo.Vendedores ve WHERE ve.IdVendedor = v.IdVendedor)"
            : "CAST(NULL AS NVARCHAR(200))";
        // Warehouse for ticket rows: the sale's own warehouse when Ventas stores it, otherwise the
        // warehouse of the sale's register, otherwise NULL.
        var selAlmFinal = tieneAlmacen
            ? "(SELECT a.Nombre FROM dbo.Almacenes a WHERE a.IdAlmacen = v.IdAlmacen)"
            : tieneCaja && tieneCajaAlm
                ? "(SELECT a.Nombre FROM dbo.Almacenes a JOIN dbo.Cajas k3 ON k3.IdAlmacen = a.IdAlmacen WHERE k3.IdCaja = v.IdCaja)"
                : "CAST(NULL AS NVARCHAR(200))";

        var tieneMovimientos = ReporteFiltros.TablaExiste(cn, "movimientos_inventario");
        // The origin ticket is parsed from observaciones. For «Ticket 123 (IdVenta=45)», the start
        // of «Ticket » is position 1, so the folio substring begins at 8 with length 12−1−8=3,
        // giving «123»; «IdVenta=» starts at 13 and «)» is at 23, so the id substring begins at 21
        // with length 23−13−8=2, giving 45. Text without both markers keeps the whole observation,
        // or «Devolución» when it is NULL, as folio and a NULL IdVenta.
        var tieneObservaciones = tieneMovimientos && ReporteFiltros.ColExiste(cn, "movimientos_inventario", "observaciones");
        var tieneFolioMov = tieneMovimientos && ReporteFiltros.ColExiste(cn, "movimientos_inventario", "folio");
        // Item returns need the movements table, its observaciones column and DetalleVentas; if
        // any is missing the whole returns part is left out of the query.
        var tieneDetalleVentas = ReporteFiltros.TablaExiste(cn, "DetalleVentas");

        // FolioMovimiento: el folio propio del movimiento_inventario de devolución (cuando existe la columna),
        // para poder abrir el movimiento desde este reporte.
        var selFolioMov = tieneFolioMov ? "ma.folio" : "CAST(NULL AS NVARCHAR(40))";
        // Adding the folio to GROUP BY gives each return movement its own row, so double-click can
        // open exactly that movement.
        var gFolioMov = tieneFolioMov ? ", ma.folio" : "";
        // Return lines are valued at the movement's own sale price, then the original sale line's
        // price with taxes, then zero.
        var difPVDevol = tieneMovimientos && ReporteFiltros.ColExiste(cn, "movimientos_inventario", "precio_venta")
            ? "COALESCE(ma.precio_venta, dv.PrecioConImpuestos, 0)"
            : "ISNULL(dv.PrecioConImpuestos, 0)";

        var hayAlmMov = tieneMovimientos && ReporteFiltros.ColExiste(cn, "movimientos_inventario", "id_almacen");
        // MAX is needed because the warehouse column is not in the GROUP BY; each group reports
        // one warehouse id.
        var selAlmMov = hayAlmMov ? "MAX(ma.id_almacen)" : "CAST(NULL AS INT)";
        var selAlmMovNombre = hayAlmMov
            ? "(SELECT a.Nombre FROM dbo.Almacenes a WHERE a.IdAlmacen = grp.IdAlmacenMov)"
            : "CAST(NULL AS NVARCHAR(200))";

        // «Factura»: una venta con al menos una factura cuya serie no es de nota de crédito (NC).
        var sqlFacturaTipoStep = tieneFacturasVenta
            ? "WHEN EXISTS (SELECT 1 FROM dbo.Facturas f WHERE f.IdVenta = v.IdVenta AND UPPER(LTRIM(ISNULL(f.Serie,''))) NOT LIKE 'NC%') THEN 'Factura'"
            : "";

        // Ticket rows: a negative total is checked first, so a sale with total −50 is labelled
        // «Devolución» even if it has a regular invoice; «Factura» applies only when
        // Facturas.IdVenta exists, and everything else is «Ticket». Every branch of the union
        // yields the same eleven columns plus the optional type column, with NULL casts where a
        // part has no value.
        var sqlTicket = $@"
SELECT
    CASE
        WHEN ISNULL(v.Total,0) < 0 THEN 'Devolución'
        {sqlFacturaTipoStep}
        ELSE 'Ticket'
    END AS Tipo,
    CONVERT(NVARCHAR(40), v.Folio)              AS Folio,
    v.Fecha                                     AS Fecha,
    ISNULL(c.Nombre,'PÚBLICO EN GENERAL')       AS Cliente,
    {selNombreVend}                                AS Tienda,
    {selCaja}                                  AS Caja,
    {selCajero}                                AS Cajero,
    {selVend}                              AS Vendedor,
    {selAlmFinal}                               AS Almacen,
    ISNULL(v.Total,0)                           AS Importe,
    CAST(NULL AS NVARCHAR(40))                  AS FolioMovimiento{selectTipo}
FROM dbo.Ventas v
LEFT JOIN dbo.Clientes c ON c.IdCliente = v.IdCliente
WHERE ISNULL(v.Cancelada,0) = 0
  AND v.Fecha >= @Desde AND v.Fecha < DATEADD(DAY,1,@Hasta){filtroVentas}";

        // Notas de crédito (serie 'NC%'): cada una es una fila aparte, en negativo, con la tienda de su
        // factura cuando la base la guarda.
        var sqlNotaCred = incluirNotas && avisoFiltrosNota.Length == 0 ? $@"
UNION ALL
SELECT
    'Nota de Crédito'                                   AS Tipo,
    CONCAT(ISNULL(f.Serie,''), CONVERT(NVARCHAR(20), f.Folio)) AS Folio,
    f.Fecha                                             AS Fecha,
    ISNULL(c.Nombre,'')                                 AS Cliente,
    {selNombreVendNota}                                       AS Tienda,
    CAST(NULL AS NVARCHAR(200))                         AS Caja,
    CAST(NULL AS NVARCHAR(200))                         AS Cajero,
    CAST(NULL AS NVARCHAR(200))                         AS Vendedor,
    CAST(NULL AS NVARCHAR(200))                         AS Almacen,
    -ABS(ISNULL(f.Total,0))                             AS Importe,
    CAST(NULL AS NVARCHAR(40))                          AS FolioMovimiento{selectTipo}
FROM dbo.Facturas f
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE UPPER(ISNULL(f.Serie,'')) LIKE 'NC%'
  {(tieneFacturasCanc ? "AND ISNULL(f.Cancelada,0) = 0" : "")}
  AND f.Fecha >= @Desde AND f.Fecha < DATEADD(DAY,1,@Hasta){tiendaNota}{filtroTipo}" : "";

        // Devoluciones por artículo: movimientos de inventario de devolución agrupados por el ticket de
        // origen (se lee del texto de observaciones). Se valúan con el precio de venta del movimiento o,
        // si no lo hay, con el precio con impuestos de la línea de la venta original (Total / Cantidad,
        // o Subtotal + IVA; sin cantidad, el precio unitario).
        var sqlRefund = tieneMovimientos && tieneObservaciones && tieneDetalleVentas ? $@"
UNION ALL
SELECT
    'Devolución Art.'                           AS Tipo,
    grp.FolioOrigen                             AS Folio,
    grp.Fecha                                   AS Fecha,
    ISNULL(c.Nombre,'PÚBLICO EN GENERAL')       AS Cliente,
    {selNombreVend}                                AS Tienda,
    {selCaja}                                  AS Caja,
    {selCajero}                                AS Cajero,
    {selVend}                              AS Vendedor,
    {selAlmMovNombre}                             AS Almacen,
    -ABS(grp.Importe)                           AS Importe,
    grp.FolioMov                                AS FolioMovimiento{selectTipo}
FROM (
    SELECT
        parsed.FolioOrigen,
        parsed.IdVenta,
        {selFolioMov}                                         AS FolioMov,
        {selAlmMov}                                       AS IdAlmacenMov,
        MIN(ma.fecha)                                         AS Fecha,
        SUM(ma.cantidad * {difPVDevol})                    AS Importe
    FROM dbo.movimientos_inventario ma
    OUTER APPLY (
        SELECT
            CASE
                WHEN CHARINDEX('Ticket ', ma.observaciones) > 0
                     AND CHARINDEX('(IdVenta=', ma.observaciones) > 0
                THEN LTRIM(RTRIM(SUBSTRING(
                        ma.observaciones,
                        CHARINDEX('Ticket ', ma.observaciones) + 7,
                        CHARINDEX('(IdVenta=', ma.observaciones)
                            - CHARINDEX('Ticket ', ma.observaciones) - 8)))
                ELSE CONVERT(NVARCHAR(40), ISNULL(ma.observaciones, 'Devolución'))
            END AS FolioOrigen,
            CASE
                WHEN CHARINDEX('IdVenta=', ma.observaciones) > 0
                     AND CHARINDEX(')', ma.observaciones, CHARINDEX('IdVenta=', ma.observaciones)) > 0
                THEN TRY_CONVERT(INT, SUBSTRING(
                        ma.observaciones,
                        CHARINDEX('IdVenta=', ma.observaciones) + 8,
                        CHARINDEX(')', ma.observaciones, CHARINDEX('IdVenta=', ma.observaciones))
                            - CHARINDEX('IdVenta=', ma.observaciones) - 8))
                ELSE NULL
            END AS IdVenta
    ) parsed
    OUTER APPLY (
        SELECT TOP 1
            CASE WHEN ISNULL(dv2.Cantidad,0) <> 0
                 THEN ISNULL(dv2.Total, ISNULL(dv2.Subtotal,0) + ISNULL(dv2.IVA,0)) / dv2.Cantidad
                 ELSE ISNULL(dv2.PrecioUnitario,0)
            END AS PrecioConImpuestos
        FROM dbo.DetalleVentas dv2
        WHERE dv2.IdArticulo = ma.id_articulo
          AND dv2.IdVenta    = parsed.IdVenta
    ) dv
    WHERE ma.tipo_movimiento = 'D'
      AND ISNULL(ma.origen_documento,'') = 'Devolucion'
      AND ma.fecha >= @Desde AND ma.fecha < DATEADD(DAY,1,@Hasta)
    GROUP BY parsed.FolioOrigen, parsed.IdVenta{gFolioMov}
) grp
LEFT JOIN dbo.Ventas   v ON v.IdVenta    = grp.IdVenta
LEFT JOIN dbo.Clientes c ON c.IdCliente  = v.IdCliente
WHERE 1=1{filtroVentas}" : string.Empty;

        // ORDER BY applies to the whole union: newest dates first, then by type name. Credit notes
        // and item returns go through -ABS, so a stored total of 200 or −200 both become −200.
        var sql = sqlTicket + sqlNotaCred + sqlRefund + " ORDER BY Fecha DESC, Tipo";

        // Timeout is 120 seconds; the command is disposed in the finally block below.
        var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
        try
        {
            // Only the dates travel as parameters; the filters are embedded in the SQL as
            // fragments built on the UI thread.
            cmd.Parameters.AddWithValue("@Desde", f.Desde);
            cmd.Parameters.AddWithValue("@Hasta", f.Hasta);
            // The type fragment is appended to every branch, so its parameter is added here and
            // again on the count command.
            TipoClienteReporte.AgregarParametro(cmd, f.TipoSeleccionado);
            var dt = ConsultaSqlDiag.Llenar(cmd, "FrmVentasDevoluciones");

            // Starts from the filter notice; the branches below can only replace it when credit
            // notes were actually part of the query.
            var avisoNotas = avisoFiltrosNota;
            // Notas de crédito: con la tienda en Facturas solo se muestran las que la registran; las
            // anteriores a que la factura la guardara quedan fuera y se avisa.
            if (sqlNotaCred.Length > 0 && tieneFacturasTi && hayCandado)
                avisoNotas = "Solo se muestran las notas de crédito que registran una tienda de su franquicia; "
                             + "las que no registran tienda no se muestran.";
            else if (sqlNotaCred.Length > 0 && tieneFacturasTi && idsTienda.Count > 0)
            {
                // Cuenta las notas del periodo sin tienda, que por eso quedan fuera del filtro por tienda.
                using var cmdSin = new SqlCommand(@"
SELECT COUNT(*)
FROM dbo.Facturas f
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE UPPER(ISNULL(f.Serie,'')) LIKE 'NC%'
  " + (tieneFacturasCanc ? "AND ISNULL(f.Cancelada,0) = 0" : "")
            + @"
  AND f.Fecha >= @Desde AND f.Fecha < DATEADD(DAY,1,@Hasta)
  AND f.IdTienda IS NULL" + filtroTipo, cn);
                cmdSin.CommandTimeout = 120;
                cmdSin.Parameters.AddWithValue("@Desde", f.Desde);
                cmdSin.Parameters.AddWithValue("@Hasta", f.Hasta);
                TipoClienteReporte.AgregarParametro(cmdSin, f.TipoSeleccionado);
                // Counts notes in the period with no store that the store filter would hide;
                // ExecuteScalar returning null is treated as zero, and a zero count keeps the
                // earlier notice.
                var sinTienda = Convert.ToInt32(cmdSin.ExecuteScalar() ?? 0);
                if (sinTienda > 0)
                    avisoNotas = $"{sinTienda:N0} nota(s) de crédito del periodo no registran su tienda (son "
                                 + "anteriores a que la factura la guardara) y no se muestran.";
            }

            // SinVentas keeps its default Ninguno here, so Consultar goes on to paint the table.
            return new Lectura(dt, avisoNotas);
        }
        finally
        {
            cmd.Dispose();
        }
    }

    /// <summary>
    /// Result handed back to the UI thread: the rows, an optional notice about hidden credit notes,
    /// and the no-figures reason, which defaults to Ninguno.
    /// </summary>
    private sealed record Lectura(
        DataTable Tabla,
        string AvisoNotas,
        MotivoSinCifras SinVentas = MotivoSinCifras.Ninguno);

    /// <summary>
    /// Binds the rows, formats the columns, then builds the footer with three signed totals and
    /// their sum, appending the credit-note notice when there is one.
    /// </summary>
    private void Pintar(DataTable dt, string avisoNotas)
    {
        var extra = avisoNotas.Length > 0 ? "   ·   " + avisoNotas : "";
        // Runs before binding so the grid's columns are created from the already adjusted table.
        TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
        _grid.DataSource = dt;
        // Columns are created when the DataSource is set, so captions, widths and the sum can only
        // be applied after binding.
        AplicarFormato();
        TipoClienteReporte.PrepararGrid(_view, _chkAgrupar.Checked, "Tipo de cliente");

        // An empty result still gets the formatted grid and the notice, but no totals.
        if (dt.Rows.Count == 0)
        {
            Pie("No hay ventas, devoluciones ni notas de crédito en el periodo y con los filtros elegidos." + extra,
                false);
            return;
        }

        decimal ventasTotal = 0, devolActiv = 0, notasCredito = 0;
        foreach (DataRow r in dt.Rows)
        {
            var imp = r["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Importe"]);
            var tipo = r["Tipo"] != DBNull.Value ? r["Tipo"].ToString() ?? "" : "";
            // Bucketing: any row ≥ 0 counts as sales, a negative «Devolución Art.» row as item
            // returns, and every other negative row (credit notes and negative tickets) in the
            // third total. With rows 100, −20 (item return) and −30 (credit note): sales 100,
            // returns −20, notes −30.
            if (imp >= 0)
                ventasTotal += imp;
            else if (tipo.StartsWith("Devolución Art.", StringComparison.OrdinalIgnoreCase))
                devolActiv += imp;
            else
                notasCredito += imp;
        }

        // Signed sum of the three buckets; in the example 100 − 20 − 30 = 50, which matches the
        // grid's Importe footer sum.
        var neto = ventasTotal + devolActiv + notasCredito;
        const string money = "$#,##0.00";
        Pie($"Ventas: {ventasTotal.ToString(money)}   ·   Devoluciones de artículos: {devolActiv.ToString(money)}   ·   "
            + $"Notas de crédito y ventas en negativo: {notasCredito.ToString(money)}   ·   "
            + $"Neto: {neto.ToString(money)}" + extra, false);
    }

    // El aviso sin ventas se muestra en el pie, en tono neutro, con el periodo consultado.
    private void MostrarSinVentas(MotivoSinCifras motivo, DateTime desde, DateTime hasta)
    {
        // The grid is cleared so no previous result stays visible beside the notice.
        _grid.DataSource = null;
        Pie(FranquiciaAlcance.Aviso(motivo)
            + $"   ·   Periodo consultado: {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.", true);
    }

    /// <summary>
    /// Writes the footer text; neutral messages get the soft neutral colors, and all others switch
    /// the color options off so the label keeps its default look.
    /// </summary>
    private void Pie(string texto, bool neutro)
    {
        _lblTotalesFooter.Text = texto;
        if (neutro)
        {
            var (fondoN, textoN) = ColorSemantico.Suave(ColorSemantico.Neutro);
            _lblTotalesFooter.Appearance.BackColor = fondoN;
            _lblTotalesFooter.Appearance.ForeColor = textoN;
        }
        // These flags are set on every call, which is what turns off the neutral colors left by a
        // previous neutral message.
        _lblTotalesFooter.Appearance.Options.UseBackColor = neutro;
        _lblTotalesFooter.Appearance.Options.UseForeColor = neutro;
    }

    /// <summary>
    /// Applies captions, widths and the money format to the columns that exist, hides the folio
    /// used only for double-click, and adds the signed Importe sum to the grid footer.
    /// </summary>
    private void AplicarFormato()
    {
        const string money = "$#,##0.00";
        FormatoColumna("Tipo", "Tipo", 130);
        FormatoColumna("Folio", "Folio", 120);
        FormatoColumna("Fecha", "Fecha", 120);
        FormatoColumna("Cliente", "Cliente", 230);
        FormatoColumna("Tipo de cliente", "Tipo de cliente", 150);
        FormatoColumna("Tienda", "Tienda", 140);
        FormatoColumna("Caja", "Caja", 120);
        FormatoColumna("Cajero", "Cajero", 150);
        FormatoColumna("Vendedor", "Vendedor", 150);
        FormatoColumna("Almacen", "Almacén", 140);
        FormatoColumna("Importe", "Importe", 130, money);

        // La columna FolioMovimiento solo sirve para abrir la devolución: no se muestra.
        var colFolioMov = _view.Columns["FolioMovimiento"];
        if (colFolioMov != null) colFolioMov.Visible = false;

        // El total neto (ventas + devoluciones, con signo) va en la barra de la columna Importe en la parte de abajo.
        var colImporte = _view.Columns["Importe"];
        if (colImporte != null)
        {
            // The sum includes the negative rows, so it shows the net amount, not gross sales.
            colImporte.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
            colImporte.SummaryItem.DisplayFormat = "Neto: {0:" + money + "}";
        }
    }

    /// <summary>
    /// Shared per-column setup; passing a format also marks the column numeric and right-aligns its
    /// cells.
    /// </summary>
    private void FormatoColumna(string campo, string titulo, int ancho, string? formato = null)
    {
        GridColumn columna = _view.Columns[campo];
        // A column missing from the bound table, such as the customer-type column, is skipped
        // rather than failing.
        if (columna == null)
            return;
        columna.Caption = titulo;
        columna.Width = ancho;
        if (formato != null)
        {
            columna.DisplayFormat.FormatType = FormatType.Numeric;
            columna.DisplayFormat.FormatString = formato;
            columna.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
        }
    }

    private void View_DoubleClick(object? sender, EventArgs e)
    {
        // Resuelve a qué fila se le dio doble clic con CalcHitInfo a partir de la posición del ratón.
        string folio = "";
        try
        {
            // The mouse position is converted to grid coordinates so hit-testing finds the row
            // under the cursor.
            var y = _grid.PointToClient(Control.MousePosition);
            GridHitInfo hi = _view.CalcHitInfo(y);
            if (!hi.InRow && !hi.InRowCell) return;                       // no cayó en una fila
            // Group rows and other non-data rows have no DataRowView and are ignored.
            if (_view.GetRow(hi.RowHandle) is not DataRowView fila) return;   // ni en una fila de datos (grupo, etc.)
            var tipo = fila["Tipo"]?.ToString() ?? "";

            // Matches both «Devolución» tickets and «Devolución Art.» rows; ticket rows carry a
            // NULL FolioMovimiento, so they end in the message below.
            if (!tipo.StartsWith("Devolución", StringComparison.OrdinalIgnoreCase)) return;
            // El Folio es el del ticket de venta, no el de la devolución; para abrirla se usa el folio
            // propio del movimiento_inventario de la devolución (FolioMovimiento).
            folio = fila.Row.Table.Columns.Contains("FolioMovimiento") && fila["FolioMovimiento"] != DBNull.Value
                ? fila["FolioMovimiento"]?.ToString() ?? ""
                : "";

            // Empty or whitespace folio means no movement can be loaded, so the user is told
            // instead of opening an empty dialog.
            if (string.IsNullOrWhiteSpace(folio))
            {
                XtraMessageBox.Show(this,
                    "Esta devolución no tiene folio de movimiento propio (es anterior a la versión que lo\n"
                    + "registra), por lo que no se puede recargar automáticamente para reimprimir/enviar.",
                    "Devoluciones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Opens the inventory movement modally with the folio preloaded; the dialog is
            // disposed after it closes.
            using var dlg = new IxriZo.Inventario.FrmMovimientoInventario();
            dlg.CargarFolioAlAbrir(folio);
            dlg.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmVentasDevoluciones.AbrirDevolucion",
                "No se pudo abrir la devolución en Movimientos al almacén.", ex,
                $"folio del movimiento «{folio}»");
        }
    }

    private void View_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Fires per cell, so a negative Importe tints every cell of its row; non-data rows keep
        // the default look.
        if (_view.GetRow(e.RowHandle) is not DataRowView row) return;
        // Un importe nulo cuenta como cero.
        var imp = row["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Importe"]);
        // Zero and positive amounts, including a NULL Importe read as zero, keep the default
        // colors.
        if (imp >= 0) return;
        e.Appearance.ForeColor = TonoNegativo.Texto;
        e.Appearance.BackColor = TonoNegativo.Fondo;
        e.Appearance.Options.UseForeColor = true;
        e.Appearance.Options.UseBackColor = true;
    }

    /// <summary>
    /// Exports the grid as currently shown to an .xlsx chosen by the user, titled from the form
    /// text and the selected customer type.
    /// </summary>
    private void ExportarExcel()
    {
        // RowCount counts the view's rows, so nothing is exported before a query or when a query
        // returns no rows.
        if (_view.RowCount == 0)
        {
            XtraMessageBox.Show(this, "La lista está vacía. Elija el periodo, presione Consultar y después exporte.",
                                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The default file name carries a timestamp, so repeated exports do not suggest
            // overwriting the same file.
            using var sfd = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"VentasDevoluciones_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            // Cancelling the dialog returns above without exporting; any failure while writing is
            // reported by the catch.
            PdfExportHelper.ExportarXlsx(_grid, sfd.FileName, TipoClienteReporte.Titulo(Text, _cboTipo));
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmVentasDevoluciones.Exportar",
                "No se pudo exportar la lista de ventas y devoluciones a Excel.", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Standard form cleanup: the container is disposed only on an explicit dispose, then the
        // base class releases the controls.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: a wrapping filter strip docked at the top, the totals label docked at the
    /// bottom and the grid filling the rest. The grid is added first because WinForms docks
    /// controls in reverse z-order, so the fill control takes the space left after the top and
    /// bottom controls.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaDesde = new TableLayoutPanel();
        lblDesde = new LabelControl();
        _dtpDesde = new DateEdit();
        tlpCeldaHasta = new TableLayoutPanel();
        lblHasta = new LabelControl();
        _dtpHasta = new DateEdit();
        tlpCeldaTienda = new TableLayoutPanel();
        lblTienda = new LabelControl();
        _cboTiendas = new CheckedComboBoxEdit();
        tlpCeldaCaja = new TableLayoutPanel();
        lblCaja = new LabelControl();
        _cboCajas = new CheckedComboBoxEdit();
        tlpCeldaCajero = new TableLayoutPanel();
        lblCajero = new LabelControl();
        _cboCajeros = new CheckedComboBoxEdit();
        tlpCeldaVendedor = new TableLayoutPanel();
        lblVendedor = new LabelControl();
        _cboVendedores = new CheckedComboBoxEdit();
        tlpCeldaCliente = new TableLayoutPanel();
        lblCliente = new LabelControl();
        _lkpCliente = new LookUpEdit();
        tlpCeldaTipo = new TableLayoutPanel();
        lblTipo = new LabelControl();
        _cboTipo = new ComboBoxEdit();
        _chkAgrupar = new CheckEdit();
        _btnConsultar = new SimpleButton();
        _btnExcel = new SimpleButton();
        _lblTotalesFooter = new LabelControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((ISupportInitialize)_dtpDesde.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)_dtpDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((ISupportInitialize)_dtpHasta.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)_dtpHasta.Properties).BeginInit();
        tlpCeldaTienda.SuspendLayout();
        ((ISupportInitialize)_cboTiendas.Properties).BeginInit();
        tlpCeldaCaja.SuspendLayout();
        ((ISupportInitialize)_cboCajas.Properties).BeginInit();
        tlpCeldaCajero.SuspendLayout();
        ((ISupportInitialize)_cboCajeros.Properties).BeginInit();
        tlpCeldaVendedor.SuspendLayout();
        ((ISupportInitialize)_cboVendedores.Properties).BeginInit();
        tlpCeldaCliente.SuspendLayout();
        ((ISupportInitialize)_lkpCliente.Properties).BeginInit();
        tlpCeldaTipo.SuspendLayout();
        ((ISupportInitialize)_cboTipo.Properties).BeginInit();
        ((ISupportInitialize)_chkAgrupar.Properties).BeginInit();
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
        flpFiltros.Controls.Add(tlpCeldaTienda);
        flpFiltros.Controls.Add(tlpCeldaCaja);
        flpFiltros.Controls.Add(tlpCeldaCajero);
        flpFiltros.Controls.Add(tlpCeldaVendedor);
        flpFiltros.Controls.Add(tlpCeldaCliente);
        flpFiltros.Controls.Add(tlpCeldaTipo);
        flpFiltros.Controls.Add(_btnConsultar);
        flpFiltros.Controls.Add(_btnExcel);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        flpFiltros.WrapContents = true;
        //
        // tlpCeldaDesde
        //
        tlpCeldaDesde.Anchor = AnchorStyles.Left;
        tlpCeldaDesde.AutoSize = true;
        tlpCeldaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaDesde.ColumnCount = 2;
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
        tlpCeldaDesde.Controls.Add(_dtpDesde, 1, 0);
        tlpCeldaDesde.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaDesde.Name = "tlpCeldaDesde";
        tlpCeldaDesde.RowCount = 1;
        tlpCeldaDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaDesde.TabIndex = 0;
        //
        // lblDesde
        //
        lblDesde.Anchor = AnchorStyles.Left;
        lblDesde.Margin = new Padding(0, 3, 6, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 0;
        lblDesde.Text = "Desde:";
        //
        // _dtpDesde
        //
        _dtpDesde.Anchor = AnchorStyles.Left;
        _dtpDesde.EditValue = null;
        _dtpDesde.Margin = new Padding(0, 3, 0, 3);
        _dtpDesde.Name = "_dtpDesde";
        _dtpDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtpDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        _dtpDesde.Size = new Size(130, 20);
        _dtpDesde.TabIndex = 1;
        //
        // tlpCeldaHasta
        //
        tlpCeldaHasta.Anchor = AnchorStyles.Left;
        tlpCeldaHasta.AutoSize = true;
        tlpCeldaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaHasta.ColumnCount = 2;
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
        tlpCeldaHasta.Controls.Add(_dtpHasta, 1, 0);
        tlpCeldaHasta.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaHasta.Name = "tlpCeldaHasta";
        tlpCeldaHasta.RowCount = 1;
        tlpCeldaHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaHasta.TabIndex = 1;
        //
        // lblHasta
        //
        lblHasta.Anchor = AnchorStyles.Left;
        lblHasta.Margin = new Padding(0, 3, 6, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 0;
        lblHasta.Text = "Hasta:";
        //
        // _dtpHasta
        //
        _dtpHasta.Anchor = AnchorStyles.Left;
        _dtpHasta.EditValue = null;
        _dtpHasta.Margin = new Padding(0, 3, 0, 3);
        _dtpHasta.Name = "_dtpHasta";
        _dtpHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _dtpHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        _dtpHasta.Size = new Size(130, 20);
        _dtpHasta.TabIndex = 1;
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
        tlpCeldaTienda.Controls.Add(_cboTiendas, 1, 0);
        tlpCeldaTienda.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTienda.Name = "tlpCeldaTienda";
        tlpCeldaTienda.RowCount = 1;
        tlpCeldaTienda.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTienda.TabIndex = 2;
        //
        // lblTienda
        //
        lblTienda.Anchor = AnchorStyles.Left;
        lblTienda.Margin = new Padding(0, 3, 6, 3);
        lblTienda.Name = "lblTienda";
        lblTienda.TabIndex = 0;
        lblTienda.Text = "Tienda:";
        //
        // _cboTiendas
        //
        _cboTiendas.Anchor = AnchorStyles.Left;
        _cboTiendas.Margin = new Padding(0, 3, 0, 3);
        _cboTiendas.Name = "_cboTiendas";
        _cboTiendas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboTiendas.Properties.NullText = "(Todas las tiendas)";
        _cboTiendas.Size = new Size(170, 20);
        _cboTiendas.TabIndex = 1;
        _cboTiendas.EditValueChanged += CboTiendas_EditValueChanged;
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
        tlpCeldaCaja.Controls.Add(_cboCajas, 1, 0);
        tlpCeldaCaja.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCaja.Name = "tlpCeldaCaja";
        tlpCeldaCaja.RowCount = 1;
        tlpCeldaCaja.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCaja.TabIndex = 3;
        //
        // lblCaja
        //
        lblCaja.Anchor = AnchorStyles.Left;
        lblCaja.Margin = new Padding(0, 3, 6, 3);
        lblCaja.Name = "lblCaja";
        lblCaja.TabIndex = 0;
        lblCaja.Text = "Caja:";
        //
        // _cboCajas
        //
        _cboCajas.Anchor = AnchorStyles.Left;
        _cboCajas.Margin = new Padding(0, 3, 0, 3);
        _cboCajas.Name = "_cboCajas";
        _cboCajas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboCajas.Properties.NullText = "(Todas las cajas)";
        _cboCajas.Size = new Size(170, 20);
        _cboCajas.TabIndex = 1;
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
        tlpCeldaCajero.Controls.Add(_cboCajeros, 1, 0);
        tlpCeldaCajero.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCajero.Name = "tlpCeldaCajero";
        tlpCeldaCajero.RowCount = 1;
        tlpCeldaCajero.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCajero.TabIndex = 4;
        //
        // lblCajero
        //
        lblCajero.Anchor = AnchorStyles.Left;
        lblCajero.Margin = new Padding(0, 3, 6, 3);
        lblCajero.Name = "lblCajero";
        lblCajero.TabIndex = 0;
        lblCajero.Text = "Cajero:";
        //
        // _cboCajeros
        //
        _cboCajeros.Anchor = AnchorStyles.Left;
        _cboCajeros.Margin = new Padding(0, 3, 0, 3);
        _cboCajeros.Name = "_cboCajeros";
        _cboCajeros.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboCajeros.Properties.NullText = "(Todos los cajeros)";
        _cboCajeros.Size = new Size(170, 20);
        _cboCajeros.TabIndex = 1;
        //
        // tlpCeldaVendedor
        //
        tlpCeldaVendedor.Anchor = AnchorStyles.Left;
        tlpCeldaVendedor.AutoSize = true;
        tlpCeldaVendedor.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaVendedor.ColumnCount = 2;
        tlpCeldaVendedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaVendedor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaVendedor.Controls.Add(lblVendedor, 0, 0);
        tlpCeldaVendedor.Controls.Add(_cboVendedores, 1, 0);
        tlpCeldaVendedor.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaVendedor.Name = "tlpCeldaVendedor";
        tlpCeldaVendedor.RowCount = 1;
        tlpCeldaVendedor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaVendedor.TabIndex = 5;
        //
        // lblVendedor
        //
        lblVendedor.Anchor = AnchorStyles.Left;
        lblVendedor.Margin = new Padding(0, 3, 6, 3);
        lblVendedor.Name = "lblVendedor";
        lblVendedor.TabIndex = 0;
        lblVendedor.Text = "Vendedor:";
        //
        // _cboVendedores
        //
        _cboVendedores.Anchor = AnchorStyles.Left;
        _cboVendedores.Margin = new Padding(0, 3, 0, 3);
        _cboVendedores.Name = "_cboVendedores";
        _cboVendedores.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboVendedores.Properties.NullText = "(Todos los vendedores)";
        _cboVendedores.Size = new Size(170, 20);
        _cboVendedores.TabIndex = 1;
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
        tlpCeldaCliente.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCliente.Name = "tlpCeldaCliente";
        tlpCeldaCliente.RowCount = 1;
        tlpCeldaCliente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCliente.TabIndex = 6;
        //
        // lblCliente
        //
        lblCliente.Anchor = AnchorStyles.Left;
        lblCliente.Margin = new Padding(0, 3, 6, 3);
        lblCliente.Name = "lblCliente";
        lblCliente.TabIndex = 0;
        lblCliente.Text = "Cliente:";
        //
        // _lkpCliente
        //
        _lkpCliente.Anchor = AnchorStyles.Left;
        _lkpCliente.Margin = new Padding(0, 3, 0, 3);
        _lkpCliente.Name = "_lkpCliente";
        _lkpCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _lkpCliente.Properties.NullText = "(Todos los clientes)";
        _lkpCliente.Size = new Size(260, 20);
        _lkpCliente.TabIndex = 1;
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
        tlpCeldaTipo.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTipo.Name = "tlpCeldaTipo";
        tlpCeldaTipo.RowCount = 1;
        tlpCeldaTipo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTipo.TabIndex = 7;
        //
        // lblTipo
        //
        lblTipo.Anchor = AnchorStyles.Left;
        lblTipo.Margin = new Padding(0, 3, 6, 3);
        lblTipo.Name = "lblTipo";
        lblTipo.TabIndex = 0;
        lblTipo.Text = "Tipo cliente:";
        //
        // _cboTipo
        //
        _cboTipo.Anchor = AnchorStyles.Left;
        _cboTipo.Margin = new Padding(0, 3, 6, 3);
        _cboTipo.Name = "_cboTipo";
        _cboTipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _cboTipo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        _cboTipo.Size = new Size(150, 20);
        _cboTipo.TabIndex = 1;
        //
        // _chkAgrupar
        //
        _chkAgrupar.Anchor = AnchorStyles.Left;
        _chkAgrupar.Margin = new Padding(0, 3, 0, 3);
        _chkAgrupar.Name = "_chkAgrupar";
        _chkAgrupar.Properties.Caption = "Agrupar por tipo";
        _chkAgrupar.Size = new Size(130, 20);
        _chkAgrupar.TabIndex = 2;
        _chkAgrupar.CheckedChanged += ChkAgrupar_CheckedChanged;
        //
        // _btnConsultar
        //
        _btnConsultar.Anchor = AnchorStyles.Left;
        _btnConsultar.Margin = new Padding(0, 3, 12, 3);
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new Size(120, 28);
        _btnConsultar.TabIndex = 8;
        _btnConsultar.Text = TextoConsultar;
        _btnConsultar.Click += BtnConsultar_Click;
        //
        // _btnExcel
        //
        _btnExcel.Anchor = AnchorStyles.Left;
        _btnExcel.Margin = new Padding(0, 3, 12, 3);
        _btnExcel.Name = "_btnExcel";
        _btnExcel.Size = new Size(130, 28);
        _btnExcel.TabIndex = 9;
        _btnExcel.Text = "Exportar Excel";
        _btnExcel.Click += BtnExcel_Click;
        //
        // _lblTotalesFooter
        //
        _lblTotalesFooter.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblTotalesFooter.Appearance.Options.UseFont = true;
        _lblTotalesFooter.Appearance.Options.UseTextOptions = true;
        _lblTotalesFooter.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
        _lblTotalesFooter.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblTotalesFooter.Dock = DockStyle.Bottom;
        _lblTotalesFooter.Name = "_lblTotalesFooter";
        _lblTotalesFooter.Padding = new Padding(10, 6, 10, 6);
        _lblTotalesFooter.TabIndex = 2;
        _lblTotalesFooter.Text = "Elija el periodo y presione Consultar.";
        //
        // _grid
        //
        _grid.Dock = DockStyle.Fill;
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.TabIndex = 1;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        //
        // _view
        //
        _view.Appearance.FooterPanel.FontStyleDelta = FontStyle.Bold;
        _view.Appearance.FooterPanel.Options.UseFont = true;
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ColumnAutoWidth = false;
        _view.OptionsView.ShowFooter = true;
        _view.OptionsView.ShowGroupPanel = false;
        _view.RowCellStyle += View_RowCellStyle;
        _view.DoubleClick += View_DoubleClick;
        //
        // FrmVentasDevoluciones
        //
        ClientSize = new Size(1034, 601);
        Controls.Add(_grid);
        Controls.Add(flpFiltros);
        Controls.Add(_lblTotalesFooter);
        MinimumSize = new Size(520, 380);
        Name = "FrmVentasDevoluciones";
        StartPosition = FormStartPosition.CenterScreen;
        Text = Titulo;
        Load += FrmVentasDevoluciones_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaDesde.ResumeLayout(false);
        tlpCeldaDesde.PerformLayout();
        ((ISupportInitialize)_dtpDesde.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)_dtpDesde.Properties).EndInit();
        tlpCeldaHasta.ResumeLayout(false);
        tlpCeldaHasta.PerformLayout();
        ((ISupportInitialize)_dtpHasta.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)_dtpHasta.Properties).EndInit();
        tlpCeldaTienda.ResumeLayout(false);
        tlpCeldaTienda.PerformLayout();
        ((ISupportInitialize)_cboTiendas.Properties).EndInit();
        tlpCeldaCaja.ResumeLayout(false);
        tlpCeldaCaja.PerformLayout();
        ((ISupportInitialize)_cboCajas.Properties).EndInit();
        tlpCeldaCajero.ResumeLayout(false);
        tlpCeldaCajero.PerformLayout();
        ((ISupportInitialize)_cboCajeros.Properties).EndInit();
        tlpCeldaVendedor.ResumeLayout(false);
        tlpCeldaVendedor.PerformLayout();
        ((ISupportInitialize)_cboVendedores.Properties).EndInit();
        tlpCeldaCliente.ResumeLayout(false);
        tlpCeldaCliente.PerformLayout();
        ((ISupportInitialize)_lkpCliente.Properties).EndInit();
        tlpCeldaTipo.ResumeLayout(false);
        tlpCeldaTipo.PerformLayout();
        ((ISupportInitialize)_cboTipo.Properties).EndInit();
        ((ISupportInitialize)_chkAgrupar.Properties).EndInit();
        ((ISupportInitialize)_grid).EndInit();
        ((ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
