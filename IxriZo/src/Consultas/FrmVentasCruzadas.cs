/*
 * Shows sales lines for a date range and a set of stores in a DevExpress pivot grid that the user
 * can rearrange, filter, drill into and export to Excel. Consultar validates the dates, reads a
 * DataTable on a worker thread, adds one field per extended catalog, binds the table through
 * Mostrar and writes a summary into the bottom label. The bound table is kept in _datos so that
 * pivot_CustomSummary can map each cell's drill-down rows back to table rows, count distinct
 * tickets and divide summed utility by summed net sale or cost. Cost and utility columns are
 * requested only when the user holds FUNC_RPT_UTILIDAD, and fields whose columns the query did not
 * return are hidden. The _consultando flag, set through Ocupado, keeps a second query from
 * starting while one is running.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Runtime.CompilerServices;
using Dapper;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;
using Microsoft.Data.SqlClient;
using DevExpress.Data.PivotGrid;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPivotGrid;
using DevExpress.XtraPivotGrid.Customization;

namespace IxriZo.Consultas;

/// <summary>Ventas cruzadas (tabla dinámica): Venta/Ticket/Artículo × Tienda/Caja/Cajero × Cliente/Tipo,
/// con arrastre de campos, filtros, ordenamientos, totales y subtotales; costo/margen bajo «Utilidad por ventas».</summary>
public sealed class FrmVentasCruzadas : PantallaConsultaForm
{
    private const string Titulo = "Ventas cruzadas (tabla dinámica)";
    private const string TextoConsultar = "Consultar";
    /// <summary>
    /// The % specifier multiplies by 100, so a stored fraction of 0.25 is shown as 25.00 %.
    /// </summary>
    private const string FormatoFraccionComoPorcentaje = "#,##0.00 %";
    /// <summary>
    /// Indexed by month number minus one, so month 1 gives Enero.
    /// </summary>
    private static readonly string[] Meses = { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
    /// <summary>
    /// Monday-first order, indexed through IndiceLunesPrimero and not directly by the DayOfWeek
    /// number.
    /// </summary>
    private static readonly string[] DiasSemana = { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };

    /// <summary>Consulta en curso. Doble clic, ⏎ o varios Consultar seguidos no disparan otra consulta.</summary>
    private bool _consultando;
    /// <summary>
    /// Set in Mostrar and cleared when a query fails; while it is null, pivot_CustomSummary leaves
    /// the custom cells without a value.
    /// </summary>
    private DataTable? _datos;                // fuente del pivote: para resolver el origen de cada celda

    private IContainer? components = null;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private TableLayoutPanel tlpCeldaHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private TableLayoutPanel tlpCeldaTienda;
    private LabelControl lblTienda;
    private CheckedComboBoxEdit cboTiendas;
    private SimpleButton btnConsultar;
    private SimpleButton btnCampos;
    private SimpleButton btnExportar;
    private LabelControl lblPivot;
    private PivotGridControl pivot;
    /// <summary>
    /// Year, quarter, month, day and weekday all read the same «Fecha» column and differ only in
    /// the GroupInterval set in InitializeComponent.
    /// </summary>
    private PivotGridField fldAnio;
    private PivotGridField fldTrimestre;
    private PivotGridField fldMes;
    private PivotGridField fldDia;
    private PivotGridField fldDiaSemana;
    private PivotGridField fldHora;
    private PivotGridField fldFamilia;
    private PivotGridField fldSubfamilia;
    private PivotGridField fldCategoria;
    private PivotGridField fldTipoArticulo;
    private PivotGridField fldClave;
    private PivotGridField fldArticulo;
    private PivotGridField fldCliente;
    private PivotGridField fldTipoCliente;
    private PivotGridField fldTienda;
    private PivotGridField fldAlmacen;
    private PivotGridField fldCaja;
    private PivotGridField fldCajero;
    private PivotGridField fldVendedor;
    private PivotGridField fldFolio;
    private PivotGridField fldImporte;
    private PivotGridField fldVentaSinImpuestos;
    private PivotGridField fldImpuestos;
    private PivotGridField fldDescuento;
    private PivotGridField fldRegalado;
    private PivotGridField fldCantidad;
    /// <summary>
    /// Tickets and ticket average use Custom summaries computed in pivot_CustomSummary, so their
    /// FieldName only ties them to a source column.
    /// </summary>
    private PivotGridField fldTickets;
    private PivotGridField fldTicketPromedio;
    private PivotGridField fldParticipacion;
    private PivotGridField fldMovimiento;
    private PivotGridField fldDevuelto;
    private PivotGridField fldCantidadDevuelta;
    private PivotGridField fldVentaNeta;
    private PivotGridField fldCosto;
    private PivotGridField fldUtilidad;
    /// <summary>
    /// Both percentage fields bind to «Utilidad», but their Custom summary also reads «VentaNeta»
    /// or «Costo» from the same rows.
    /// </summary>
    private PivotGridField fldMargenVenta;
    private PivotGridField fldUtilidadCosto;
    private PivotGridField fldCostoDeHoy;

    public FrmVentasCruzadas()
    {
        // Must run first: ConfigurarUi writes to controls and fields that only exist after this
        // call.
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // The default period covers the last 30 days up to today, both without a time part.
        var hoy = HorarioSistema.Ahora().Date;
        dtDesde.EditValue = hoy.AddDays(-30);
        dtHasta.EditValue = hoy;
        // All money fields share one format; the quantity fields below allow up to three decimals
        // for fractional units.
        foreach (var campo in new[] { fldImporte, fldVentaSinImpuestos, fldImpuestos, fldDescuento, fldRegalado, fldTicketPromedio, fldDevuelto, fldVentaNeta, fldCosto, fldUtilidad })
            Formato(campo, FormatoDinero);
        Formato(fldCantidad, "#,##0.###");
        Formato(fldCantidadDevuelta, "#,##0.###");
        // Ticket and cost-of-today figures are counts, so they are shown without decimals.
        Formato(fldTickets, "#,##0");
        Formato(fldCostoDeHoy, "#,##0");
        Formato(fldParticipacion, FormatoFraccionComoPorcentaje);
        Formato(fldMargenVenta, FormatoFraccionComoPorcentaje);
        Formato(fldUtilidadCosto, FormatoFraccionComoPorcentaje);
        // Replaces the captions set in InitializeComponent with the text Rotulo returns for each
        // margin base.
        fldMargenVenta.Caption = MetodoUtilidadColumnas.Rotulo(BaseMargen.SobreVenta);
        fldUtilidadCosto.Caption = MetodoUtilidadColumnas.Rotulo(BaseMargen.SobreCosto);
        // fldDia groups by whole date, and this format shows that date as day/month/year.
        fldDia.ValueFormat.FormatType = FormatType.DateTime;
        fldDia.ValueFormat.FormatString = "dd/MM/yyyy";
        // Header tooltips keyed by field; a field left out of this dictionary keeps whatever
        // header tooltip it already had.
        var ayudas = new Dictionary<PivotGridField, string>
        {
            [fldHora] = "La hora del cobro, por hora completa: «09:00» es de 9:00 a 9:59.",
            [fldDiaSemana] = "De lunes a domingo.",
            [fldSubfamilia] = "La subfamilia capturada en la ficha del artículo.",
            [fldTipoArticulo] = "El «Tipo» capturado en la ficha del artículo.",
            [fldClave] = "La clave del artículo: distingue dos artículos con la misma descripción.",
            [fldArticulo] = "La descripción con que salió en el ticket.",
            [fldTipoCliente] = "El tipo capturado en la ficha del cliente; las variantes de escritura se juntan («Mayorista» y «MAYORISTA» son uno).",
            [fldAlmacen] = "El almacén de la venta.",
            [fldCaja] = "La caja que cobró, con su nombre del catálogo de cajas.",
            [fldCajero] = "Quién cobró el ticket.",
            [fldVendedor] = "El vendedor asignado al ticket.",
            [fldFolio] = "El folio del ticket: lleva del total al documento.",
            [fldImporte] = "Lo cobrado por cada partida, con impuestos y después del descuento.",
            [fldVentaSinImpuestos] = "El importe sin IVA ni IEPS.",
            [fldImpuestos] = "El IVA y el IEPS trasladados en cada partida.",
            [fldDescuento] = "Lo que se rebajó en la partida, en pesos. Los regalos se cuentan aparte.",
            [fldRegalado] = "Lo que se entregó sin cobrar, valuado al precio que se habría cobrado.",
            [fldCantidad] = "Las piezas o unidades vendidas.",
            [fldTickets] = "Los tickets distintos de la celda: un ticket con varias partidas cuenta una vez. Las devoluciones no cuentan.",
            [fldTicketPromedio] = "El importe de la celda entre su número de tickets.",
            [fldParticipacion] = "Lo que pesa cada renglón dentro del total de su columna.",
            [fldMovimiento] = "«Venta» o «Devolución». La devolución cae en el día en que se devolvió y conserva la tienda, la caja, el cajero, el cliente y el artículo de su venta.",
            [fldDevuelto] = "Lo devuelto en el periodo, sin impuestos: la parte del renglón del ticket que regresó.",
            [fldCantidadDevuelta] = "Las piezas o unidades devueltas en el periodo.",
            [fldVentaNeta] = "La venta sin impuestos menos lo devuelto. Es la base de la utilidad.",
            [fldCosto] = "El costo de lo vendido menos el de lo devuelto, con el costo que cada venta guardó y el método de costeo de la empresa.",
            [fldUtilidad] = "La venta neta menos su costo. Es la misma regla de «Utilidad por ventas».",
            [fldMargenVenta] = MargenBase.NombreLargo(BaseMargen.SobreVenta) + ": la utilidad de la celda entre su venta neta.",
            [fldUtilidadCosto] = MargenBase.NombreLargo(BaseMargen.SobreCosto) + ": la utilidad de la celda entre su costo.",
            [fldCostoDeHoy] = "Las partidas que se costearon con el costo de HOY porque la venta no guardó el suyo: su utilidad es aproximada.",
        };
        foreach (var (campo, texto) in ayudas)
            campo.ToolTips.HeaderText = texto;
    }

    private static void Formato(PivotGridField f, string formato)
    {
        // Affects only data cells; the field values in the row and column headers keep their own
        // format.
        f.CellFormat.FormatType = FormatType.Numeric;
        f.CellFormat.FormatString = formato;
    }

    private void FrmVentasCruzadas_Load(object? sender, EventArgs e)
    {
        // A failure while loading stores is reported without stopping the form from opening.
        try { ReporteFiltros.CargarTiendas(cboTiendas); } catch (Exception ex) { Error("Tiendas del filtro", ex); }
    }

    private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

    private void btnExportar_Click(object? sender, EventArgs e) => ExportarPivot();

    private void btnCampos_Click(object? sender, EventArgs e)
    {
        try { pivot.FieldsCustomization(); } catch (Exception ex) { Error("Lista de campos", ex); }
    }

    // Doble clic en el área de datos: las partidas que forman esa celda, en un grid.
    private void pivot_CellDoubleClick(object? sender, PivotCellEventArgs e)
    {
        // Errors while building the detail are caught so the pivot stays usable.
        try { MostrarDetalleCelda(e); } catch (Exception ex) { Error("Detalle de celda", ex); }
    }

    /// <summary>«Número de tickets» y «Ticket promedio» cuentan cada ticket una vez dentro de la celda, aunque
    /// tenga varias partidas, y sin las devoluciones. «Margen s/venta» y «Utilidad s/costo» se calculan sobre la
    /// suma de los registros de origen de la celda: la utilidad entre la venta neta o entre el costo.</summary>
    private void pivot_CustomSummary(object? sender, PivotGridCustomSummaryEventArgs e)
    {
        bool esTickets = Equals(e.DataField, fldTickets);
        bool esTicketPromedio = Equals(e.DataField, fldTicketPromedio);
        bool esMargen = Equals(e.DataField, fldMargenVenta);
        bool esUtilidad = Equals(e.DataField, fldUtilidadCosto);
        // Any other data field keeps the summary the pivot computes on its own.
        if (!esTickets && !esTicketPromedio && !esMargen && !esUtilidad) return;
        var dt = _datos;
        // Before the first successful query, or after a failed one, there are no rows to map, so
        // the cell gets no custom value.
        if (dt == null) return;

        var filas = new List<DataRow>();
        var ds = e.CreateDrillDownDataSource();
        // El origen de cada renglón es el propio índice del registro en la tabla cargada.
        for (int i = 0; i < ds.RowCount; i++)
        {
            // ListSourceRowIndex is the position in the bound list, and a bound DataTable is
            // exposed through its DefaultView, hence the lookup there; indices outside the view
            // are skipped.
            int idx = ds[i].ListSourceRowIndex;
            if (idx >= 0 && idx < dt.DefaultView.Count) filas.Add(dt.DefaultView[idx].Row);
        }

        if (esTickets || esTicketPromedio)
        {
            var (tickets, importe) = TicketsDe(filas);
            // Example: rows from tickets 10, 10 and 11 with amounts 100, 50 and 30 give 2 tickets
            // and an average of 180 / 2 = 90.00. A cell that holds only returns has 0 tickets and
            // gets null.
            e.CustomValue = esTickets ? (object)tickets : tickets == 0 ? null : (object)Math.Round(importe / tickets, 2, MidpointRounding.AwayFromZero);
            return;
        }

        // Both percentages take summed Utilidad as the numerator; only the divisor column changes.
        string divisor = esMargen ? "VentaNeta" : "Costo";
        e.CustomValue = PorcentajeUtilidad(filas, divisor);
    }

    /// <summary>Tickets únicos y su importe. Devoluciones fuera del conjunto: sin esta exclusión un ticket con
    /// venta Y devolución en el mismo periodo contaría dos, y su importe arrastraría también la devolución.</summary>
    internal static (int Tickets, decimal Importe) TicketsDe(IEnumerable<DataRow> filas)
    {
        // The set counts each IdVenta once; a row with a null IdVenta still adds its amount but
        // adds no ticket.
        var ids = new HashSet<long>();
        decimal importe = 0m;
        foreach (var r in filas)
        {
            // Returns are skipped before both counting and summing.
            if (EsDevolucion(r)) continue;
            if (r["IdVenta"] is not (DBNull or null)) ids.Add(Convert.ToInt64(r["IdVenta"]));
            if (r["Importe"] is not (DBNull or null)) importe += Convert.ToDecimal(r["Importe"]);
        }
        return (ids.Count, importe);
    }

    /// <summary>Utilidad del conjunto sobre el divisor pedido (VentaNeta o Costo), SIEMPRE en fracción: 0.50 es
    /// 50 %. Sólo el formato de la celda la convierte para mostrarla. null = divisor 0 (sin con qué dividir).</summary>
    internal static decimal? PorcentajeUtilidad(IEnumerable<DataRow> filas, string divisor)
    {
        decimal utilidad = 0m, otro = 0m;
        bool hallado = false;
        foreach (var r in filas)
        {
            // Columnas ausentes: no hay con qué calcularlo.
            if (!r.Table.Columns.Contains("Utilidad") || !r.Table.Columns.Contains(divisor)) return null;
            hallado = true;
            if (r["Utilidad"] is not (DBNull or null)) utilidad += Convert.ToDecimal(r["Utilidad"]);
            if (r[divisor] is not (DBNull or null)) otro += Convert.ToDecimal(r[divisor]);
        }
        // Example: Utilidad 30 and 20 over VentaNeta 200 and 300 gives 50 / 500 = 0.1, shown as
        // 10.00 %; a total divisor of zero or less gives null.
        return hallado && otro > 0m ? Math.Round(utilidad / otro, 6, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>Renglón de devolución según la columna «Movimiento». Sin esa columna, ninguno lo es.</summary>
    private static bool EsDevolucion(DataRow r) =>
        r.Table.Columns.Contains("Movimiento") && r["Movimiento"] is string m && string.Equals(m, "Devolución", StringComparison.Ordinal);

    // Nombres en pantalla: el mes como Enero…Diciembre y el día de la semana como Lunes…Domingo; en los
    // totales, «Total …». Sólo cambia el texto: el valor agrupado sigue siendo el número, así que ordenar y
    // filtrar no cambian.
    private void pivot_FieldValueDisplayText(object? sender, PivotFieldDisplayTextEventArgs e)
    {
        // Empty values keep the default text.
        if (e.Value == null || e.Value is DBNull) return;

        string? nombre = null;
        if (Equals(e.Field, fldMes))
        {
            // The grouped month value is converted to an int; anything outside 1–12 keeps its
            // default text.
            var n = Convert.ToInt32(e.Value);
            if (n is >= 1 and <= 12) nombre = Meses[n - 1];
        }
        else if (Equals(e.Field, fldDiaSemana))
            nombre = DiasSemana[IndiceLunesPrimero(e.Value)];

        if (nombre == null) return;
        // Total headers of the same field get the prefix, for example «Total Marzo».
        e.DisplayText = e.ValueType == PivotGridValueType.Total ? "Total " + nombre : nombre;
    }

    // El día de la semana se ordena de lunes a domingo, no por el número de .NET, que empieza en domingo.
    private void pivot_CustomFieldSort(object? sender, PivotGridCustomFieldSortEventArgs e)
    {
        // Other fields and null values keep the default order, because Handled is left unset.
        if (!Equals(e.Field, fldDiaSemana) || e.Value1 == null || e.Value2 == null) return;
        e.Result = IndiceLunesPrimero(e.Value1).CompareTo(IndiceLunesPrimero(e.Value2));
        e.Handled = true;
    }

    /// <summary>
    /// Shifts Sunday-first numbering to Monday-first: Sunday 0 → 6, Monday 1 → 0, Saturday 6 → 5.
    /// </summary>
    private static int IndiceLunesPrimero(object valor) => (Convert.ToInt32(valor) + 6) % 7;

    private async void Consultar()
    {
        // The flag is set by Ocupado(true) below and cleared in finally.
        if (_consultando) return;

        object eDesde = dtDesde.EditValue, eHasta = dtHasta.EditValue;
        // EditValue is null when a date box has been cleared, so both values must be DateTime to
        // continue.
        if (eDesde is not DateTime d0 || eHasta is not DateTime d1)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var desde = d0.Date;
        var hasta = d1.Date;
        // Equal dates are accepted as a one-day period.
        if (hasta < desde)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Filter, permission, costing method and catalogs are read on the UI thread, so the worker
        // lambda only uses captured values and its own connection; without the permission the
        // method is passed as its default value.
        string filtroTienda = ReporteFiltros.FiltroTiendaCandado("v.IdTienda", cboTiendas);
        var incluirCosto = RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");
        MetodoCosteo metodo = incluirCosto ? CosteoService.MetodoActual() : default;
        var catalogosExt = CatalogosExtendidosRepo.ActivosParaConsumo();

        // Disables Consultar and Exportar until finally runs.
        Ocupado(true);
        Estado("Consultando las ventas del periodo…");
        try
        {
            // The connection is opened and disposed on the worker thread.
            DataTable dt = await Task.Run(() =>
            {
                using var cn = SqlConnectionFactory.OpenNew(TextoConsultar);
                return VentasCruzadasSql.Leer(cn, null, filtroTienda, desde, hasta, incluirCosto, metodo, catalogosExt);
            });
            // The form may have closed during the await; then no control is touched, and finally
            // skips Ocupado.
            if (IsDisposed) return;
            // Catalog fields are added before Mostrar so that their columns are checked against
            // the table like every other field.
            PrepararCamposDeCatalogos(catalogosExt);
            var sinDato = Mostrar(dt, incluirCosto);
            Estado(Resumen(dt, sinDato));
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // Drops the table so custom summaries and export do not work on the previous period.
            _datos = null;
            pivot.DataSource = null;    // que el pivote no siga mostrando el periodo anterior
            Error(TextoConsultar, ex);
            Estado("No se pudo consultar. Revise la conexión y vuelva a presionar Consultar.", ColorSemantico.Neutro);
        }
        finally
        {
            if (!IsDisposed) Ocupado(false);
            // Cleared even when the form has been disposed.
            _consultando = false;
        }
    }

    // Un campo por catálogo extendido (columnas «CatExt_…»): los que siguen activos toman el nombre actual
    // del catálogo, los que ya no están se retiran y los nuevos se agregan ocultos en el área de filtros.
    private void PrepararCamposDeCatalogos(IReadOnlyList<CatalogoExt> catalogos)
    {
        // A null list counts as empty, so every existing «CatExt_» field is removed.
        catalogos ??= Array.Empty<CatalogoExt>();
        // Entries are removed as existing fields claim them, so whatever remains afterwards has no
        // field yet.
        var porColumna = new Dictionary<string, CatalogoExt>(StringComparer.Ordinal);
        foreach (var catalogo in catalogos)
            porColumna[CatalogosExtendidosSql.ColumnaDescripcion(catalogo.Id)] = catalogo;

        // BeginUpdate and EndUpdate batch all field changes into one refresh.
        pivot.BeginUpdate();
        try
        {
            // ToList copies the matches first, so Fields is not modified while it is being
            // enumerated.
            var existentes = pivot.Fields.Cast<PivotGridField>()
                .Where(f => (f.FieldName ?? string.Empty).StartsWith("CatExt_", StringComparison.Ordinal))
                .ToList();
            foreach (var f in existentes)
            {
                // Example: fields exist for catalogs A and B while active catalogs are B and C; B
                // is renamed to its current description, A is removed and disposed, and C is added
                // in the next loop.
                if (porColumna.Remove(f.FieldName, out var catalogo))
                    f.Caption = catalogo.Descripcion;
                else
                {
                    pivot.Fields.Remove(f);
                    f.Dispose();
                }
            }

            // Walking the original list keeps the catalog order for the new fields.
            foreach (var catalogo in catalogos)
            {
                var columna = CatalogosExtendidosSql.ColumnaDescripcion(catalogo.Id);
                if (!porColumna.ContainsKey(columna)) continue;
                var campo = new PivotGridField
                {
                    FieldName = columna,
                    Name = "fld" + columna,
                    Caption = catalogo.Descripcion,
                    Area = PivotArea.FilterArea,
                    DisplayFolder = "Artículo"
                };
                campo.ToolTips.HeaderText = "Catálogo extendido del artículo. Agrupa con el valor que el artículo tiene hoy.";
                pivot.Fields.Add(campo);
            }
        }
        finally { pivot.EndUpdate(); }
    }

    /// <summary>Carga la tabla en el pivote: oculta los campos cuyas columnas no trajo la consulta y devuelve
    /// sus rótulos para el resumen; los campos de costo sólo se citan si el usuario puede ver la utilidad.</summary>
    private List<string> Mostrar(DataTable dt, bool incluirCosto)
    {
        var sinDato = new List<string>();
        // Cost-related fields; without the permission their columns are expected to be absent, so
        // they are not listed as missing.
        var vacios = new HashSet<PivotGridField> { fldCosto, fldUtilidad, fldMargenVenta, fldUtilidadCosto, fldCostoDeHoy };
        pivot.BeginUpdate();
        try
        {
            // Solo los campos que la consulta trajo se ofrecen en la «Lista de campos».
            foreach (PivotGridField f in pivot.Fields)
            {
                bool trajo = dt.Columns.Contains(f.FieldName);
                // Fields without a column also leave the field list, and are hidden below so they
                // do not stay in an area with no data.
                f.Options.ShowInCustomizationForm = trajo;
                if (!trajo)
                {
                    f.Visible = false;
                    // Costo y Utilidad dependen del permiso y se quedan fuera del resumen si no entran.
                    if (incluirCosto || !vacios.Contains(f)) sinDato.Add(f.Caption);
                }
            }

            // Set together with DataSource, so CustomSummary resolves row indices against the same
            // table the pivot shows.
            _datos = dt;
            pivot.DataSource = dt;
        }
        finally { pivot.EndUpdate(); } // siempre: si no, el pivot gris y trabado.
        return sinDato;
    }

    /// <summary>Resumen de la consulta: partidas, tickets y devoluciones del periodo, las partidas costeadas con
    /// el costo de hoy y los campos que la base no registra.</summary>
    internal static string Resumen(DataTable dt, IReadOnlyCollection<string> sinDato)
    {
        // This note ends every summary, the empty-period one included.
        string avisar = sinDato.Count == 0 ? ""
            : $" Esta base no registra: {string.Join(", ", sinDato)}.";
        var filas = dt.AsEnumerable().ToList();
        int devoluciones = filas.Count(EsDevolucion);
        // Returns are counted separately, so partidas holds only sale rows.
        int partidas = filas.Count - devoluciones;
        // Checked after avisar is built, so the missing-fields note still shows when there are no
        // rows.
        if (filas.Count == 0) return "No hay ventas en el periodo elegido." + avisar;

        int tickets = TicketsDe(filas).Tickets;   // lo mismo que cuenta el pivote, y excluyendo las devoluciones
        string frase = $"{ConPlural(partidas, "partida", "partidas")} de {ConPlural(tickets, "ticket", "tickets")}";
        if (devoluciones > 0) frase += $" y {ConPlural(devoluciones, "devolución", "devoluciones")}";
        if (dt.Columns.Contains("CostoDeHoy"))
        {
            // Only positive values count; null or 0 means the sale kept its own cost.
            int conHoy = filas.Count(r => r["CostoDeHoy"] is not (DBNull or null) && Convert.ToInt32(r["CostoDeHoy"]) > 0);
            if (conHoy > 0) frase += $" · {ConPlural(conHoy, "partida se costeó", "partidas se costearon")} con el costo de hoy porque la venta no guardó el suyo";
        }
        return frase + " · arrastre campos entre áreas o presione «Campos…» para agregar otros; doble clic en una celda abre su detalle." + avisar;
    }

    /// <summary>
    /// Example: (1, "partida", "partidas") → "1 partida"; 0 and 1250 take the plural form, and N0
    /// adds the current culture's group separator.
    /// </summary>
    internal static string ConPlural(int n, string uno, string varios) => $"{n:N0} {(n == 1 ? uno : varios)}";

    private void Ocupado(bool ocupado)
    {
        // The only place the flag is set to true.
        _consultando = ocupado;
        btnConsultar.Enabled = !ocupado;
        btnConsultar.Text = ocupado ? "Consultando…" : TextoConsultar;
        btnExportar.Enabled = !ocupado;
        UseWaitCursor = ocupado;
    }

    private void Estado(string texto, Color? tono = null)
    {
        lblPivot.Text = texto;
        // Without a tone, both custom colors are switched off and the label goes back to its
        // default look.
        if (tono is { } c)
        {
            // Suave returns the background and text colors for the given semantic color.
            var (fondo, tinta) = ColorSemantico.Suave(c);
            lblPivot.Appearance.BackColor = fondo;
            lblPivot.Appearance.ForeColor = tinta;
            lblPivot.Appearance.Options.UseBackColor = true;
            lblPivot.Appearance.Options.UseForeColor = true;
        }
        else
        {
            lblPivot.Appearance.Options.UseBackColor = false;
            lblPivot.Appearance.Options.UseForeColor = false;
        }
    }

    private void MostrarDetalleCelda(PivotCellEventArgs e)
    {
        var ds = e.CreateDrillDownDataSource();
        // A cell with no source rows opens nothing.
        if (ds.RowCount == 0) return;

        // The using disposes the dialog, and the grid it contains, once ShowDialog returns.
        using var frm = new XtraForm
        {
            Text = $"Detalle — {e.DataField?.Caption}: {e.DisplayText}",
            ClientSize = new Size(880, 460),
            StartPosition = FormStartPosition.CenterParent
        };
        var grid = new GridControl { Dock = DockStyle.Fill };
        var gv = new GridView(grid);
        grid.MainView = gv;
        grid.DataSource = ds;
        gv.OptionsBehavior.Editable = false;
        frm.Controls.Add(grid);
        // A failure in the grid helper is only logged; the detail still opens.
        try { GridViewHelper.AplicarTodasMejoras(gv); } catch (Exception ex) { AppLogger.Debug("[VentasCruzadas] detalle: " + ex.Message); }
        // Captions and formats are applied to the columns gv has at this point.
        PresentarDetalle(gv);

        frm.ShowDialog(this);
    }

    private void PresentarDetalle(GridView gv)
    {
        // Maps source column names to pivot captions; TryAdd keeps the first caption found for a
        // column.
        var titulos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Fecha"] = "Fecha" };
        foreach (PivotGridField f in pivot.Fields)
        {
            if (f.SummaryType == PivotSummaryType.Custom) continue;                    // se calculan aparte, no son columnas del origen
            if (f.SummaryDisplayType != PivotSummaryDisplayType.Default) continue;     // «% of…» no es un campo del origen
            if (f.FieldName == "Fecha") continue;                                      // el encabezado ya dice «Fecha»
            titulos.TryAdd(f.FieldName, f.Caption);
        }

        var dolares = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Importe", "VentaSinImpuestos", "Impuestos", "Descuento", "Regalado", "Devuelto", "VentaNeta", "Costo", "Utilidad" };
        var enteros = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Cantidad", "CantidadDevuelta" };
        foreach (GridColumn col in gv.Columns)
        {
            // The internal ticket id stays out of view.
            if (string.Equals(col.FieldName, "IdVenta", StringComparison.OrdinalIgnoreCase)) { col.Visible = false; continue; }
            if (titulos.TryGetValue(col.FieldName, out var caption)) col.Caption = caption;
            // Overrides any caption taken from the pivot field for this column.
            if (string.Equals(col.FieldName, "CostoDeHoy", StringComparison.OrdinalIgnoreCase)) col.Caption = "Costeada con el costo de hoy (1 = sí)";

            if (dolares.Contains(col.FieldName))
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = FormatoDinero;
            }
            else if (enteros.Contains(col.FieldName))
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = "#,##0.###";
            }
            else if (string.Equals(col.FieldName, "Fecha", StringComparison.OrdinalIgnoreCase))
            {
                col.DisplayFormat.FormatType = FormatType.DateTime;
                col.DisplayFormat.FormatString = "dd/MM/yyyy";
            }
        }
    }

    private void ExportarPivot()
    {
        try
        {
            // After a failed query DataSource is null, so there is nothing to export.
            if (pivot.DataSource == null)
            {
                XtraMessageBox.Show(this, "Primero consulte las ventas del periodo.", "Exportar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = $"VentasCruzadas_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Writes the pivot as it is currently arranged, with its fields, filters and totals.
            pivot.ExportToXlsx(dlg.FileName);
            XtraMessageBox.Show(this, "Archivo generado.", "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Error("Exportar pivot", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Frees the components container when it exists, then lets the base form release its
        // controls.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the filter bar docked on top, the status label at the bottom and the pivot filling
    /// the rest; it also sets each field's starting area, order, visibility and summary type, and
    /// wires the pivot events that the handlers above rely on.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaDesde = new TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        tlpCeldaHasta = new TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        tlpCeldaTienda = new TableLayoutPanel();
        lblTienda = new LabelControl();
        cboTiendas = new CheckedComboBoxEdit();
        btnConsultar = new SimpleButton();
        btnCampos = new SimpleButton();
        btnExportar = new SimpleButton();
        lblPivot = new LabelControl();
        pivot = new PivotGridControl();
        fldAnio = new PivotGridField();
        fldTrimestre = new PivotGridField();
        fldMes = new PivotGridField();
        fldDia = new PivotGridField();
        fldDiaSemana = new PivotGridField();
        fldHora = new PivotGridField();
        fldFamilia = new PivotGridField();
        fldSubfamilia = new PivotGridField();
        fldCategoria = new PivotGridField();
        fldTipoArticulo = new PivotGridField();
        fldClave = new PivotGridField();
        fldArticulo = new PivotGridField();
        fldCliente = new PivotGridField();
        fldTipoCliente = new PivotGridField();
        fldTienda = new PivotGridField();
        fldAlmacen = new PivotGridField();
        fldCaja = new PivotGridField();
        fldCajero = new PivotGridField();
        fldVendedor = new PivotGridField();
        fldFolio = new PivotGridField();
        fldImporte = new PivotGridField();
        fldVentaSinImpuestos = new PivotGridField();
        fldImpuestos = new PivotGridField();
        fldDescuento = new PivotGridField();
        fldRegalado = new PivotGridField();
        fldCantidad = new PivotGridField();
        fldTickets = new PivotGridField();
        fldTicketPromedio = new PivotGridField();
        fldParticipacion = new PivotGridField();
        fldMovimiento = new PivotGridField();
        fldDevuelto = new PivotGridField();
        fldCantidadDevuelta = new PivotGridField();
        fldVentaNeta = new PivotGridField();
        fldCosto = new PivotGridField();
        fldUtilidad = new PivotGridField();
        fldMargenVenta = new PivotGridField();
        fldUtilidadCosto = new PivotGridField();
        fldCostoDeHoy = new PivotGridField();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((ISupportInitialize)dtHasta.Properties).BeginInit();
        tlpCeldaTienda.SuspendLayout();
        ((ISupportInitialize)cboTiendas.Properties).BeginInit();
        ((ISupportInitialize)pivot).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaDesde);
        flpFiltros.Controls.Add(tlpCeldaHasta);
        flpFiltros.Controls.Add(tlpCeldaTienda);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Controls.Add(btnCampos);
        flpFiltros.Controls.Add(btnExportar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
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
        tlpCeldaDesde.Controls.Add(dtDesde, 1, 0);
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
        // dtDesde
        //
        dtDesde.Anchor = AnchorStyles.Left;
        dtDesde.EditValue = null;
        dtDesde.Margin = new Padding(0, 3, 0, 3);
        dtDesde.Name = "dtDesde";
        dtDesde.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        dtDesde.Size = new Size(110, 20);
        dtDesde.TabIndex = 1;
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
        tlpCeldaHasta.Controls.Add(dtHasta, 1, 0);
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
        // dtHasta
        //
        dtHasta.Anchor = AnchorStyles.Left;
        dtHasta.EditValue = null;
        dtHasta.Margin = new Padding(0, 3, 0, 3);
        dtHasta.Name = "dtHasta";
        dtHasta.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new EditorButton[] { new EditorButton() });
        dtHasta.Size = new Size(110, 20);
        dtHasta.TabIndex = 1;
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
        tlpCeldaTienda.Controls.Add(cboTiendas, 1, 0);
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
        // cboTiendas
        //
        cboTiendas.Anchor = AnchorStyles.Left;
        cboTiendas.Margin = new Padding(0, 3, 0, 3);
        cboTiendas.Name = "cboTiendas";
        cboTiendas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        cboTiendas.Size = new Size(200, 20);
        cboTiendas.TabIndex = 1;
        //
        // btnConsultar
        //
        btnConsultar.Anchor = AnchorStyles.Left;
        btnConsultar.Margin = new Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new Size(110, 28);
        btnConsultar.TabIndex = 3;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;
        //
        // btnCampos
        //
        btnCampos.Anchor = AnchorStyles.Left;
        btnCampos.Margin = new Padding(0, 3, 12, 3);
        btnCampos.Name = "btnCampos";
        btnCampos.Size = new Size(100, 28);
        btnCampos.TabIndex = 4;
        btnCampos.Text = "Campos…";
        btnCampos.Click += btnCampos_Click;
        //
        // btnExportar
        //
        btnExportar.Anchor = AnchorStyles.Left;
        btnExportar.Margin = new Padding(0, 3, 12, 3);
        btnExportar.Name = "btnExportar";
        btnExportar.Size = new Size(120, 28);
        btnExportar.TabIndex = 5;
        btnExportar.Text = "Exportar Excel";
        btnExportar.Click += btnExportar_Click;
        //
        // lblPivot
        //
        lblPivot.Appearance.Options.UseTextOptions = true;
        lblPivot.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblPivot.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblPivot.Dock = DockStyle.Bottom;
        lblPivot.Name = "lblPivot";
        lblPivot.Padding = new Padding(8, 4, 8, 4);
        lblPivot.TabIndex = 1;
        lblPivot.Text = "Elija el periodo y presione Consultar. Después arrastre los campos entre las áreas, o presione «Campos…» para agregar otros (subfamilia, tipo de cliente, cajero, hora, número de tickets…); doble clic en una celda abre su detalle.";
        //
        // pivot
        //
        pivot.Dock = DockStyle.Fill;
        pivot.Fields.AddRange(new PivotGridField[]
        {
            fldAnio, fldTrimestre, fldMes, fldDia, fldDiaSemana, fldHora, fldFamilia, fldSubfamilia, fldCategoria, fldTipoArticulo,
            fldClave, fldArticulo, fldCliente, fldTipoCliente, fldTienda, fldAlmacen, fldCaja, fldCajero, fldVendedor, fldFolio,
            fldImporte, fldVentaSinImpuestos, fldImpuestos, fldDescuento, fldRegalado, fldCantidad, fldTickets, fldTicketPromedio,
            fldParticipacion, fldMovimiento, fldDevuelto, fldCantidadDevuelta, fldVentaNeta, fldCosto, fldUtilidad, fldMargenVenta,
            fldUtilidadCosto, fldCostoDeHoy
        });
        pivot.Name = "pivot";
        pivot.OptionsCustomization.AllowDrag = true;
        pivot.OptionsCustomization.AllowFilter = true;
        pivot.OptionsCustomization.CustomizationFormStyle = CustomizationFormStyle.Excel2007;
        pivot.OptionsView.ShowColumnGrandTotals = true;
        pivot.OptionsView.ShowDataHeaders = true;
        pivot.OptionsView.ShowFilterHeaders = true;
        pivot.OptionsView.ShowRowGrandTotals = true;
        pivot.TabIndex = 2;
        pivot.CellDoubleClick += pivot_CellDoubleClick;
        pivot.CustomSummary += pivot_CustomSummary;
        pivot.FieldValueDisplayText += pivot_FieldValueDisplayText;
        pivot.CustomFieldSort += pivot_CustomFieldSort;
        //
        // fldAnio
        //
        fldAnio.Area = PivotArea.ColumnArea;
        fldAnio.AreaIndex = 0;
        fldAnio.Caption = "Año";
        fldAnio.DisplayFolder = "Fecha y hora";
        fldAnio.FieldName = "Fecha";
        fldAnio.GroupInterval = PivotGroupInterval.DateYear;
        fldAnio.Name = "fldAnio";
        //
        // fldTrimestre
        //
        fldTrimestre.Area = PivotArea.ColumnArea;
        fldTrimestre.Caption = "Trimestre";
        fldTrimestre.DisplayFolder = "Fecha y hora";
        fldTrimestre.FieldName = "Fecha";
        fldTrimestre.GroupInterval = PivotGroupInterval.DateQuarter;
        fldTrimestre.Name = "fldTrimestre";
        fldTrimestre.Visible = false;
        //
        // fldMes
        //
        fldMes.Area = PivotArea.ColumnArea;
        fldMes.AreaIndex = 1;
        fldMes.Caption = "Mes";
        fldMes.DisplayFolder = "Fecha y hora";
        fldMes.FieldName = "Fecha";
        fldMes.GroupInterval = PivotGroupInterval.DateMonth;
        fldMes.Name = "fldMes";
        //
        // fldDia
        //
        fldDia.Area = PivotArea.ColumnArea;
        fldDia.Caption = "Día";
        fldDia.DisplayFolder = "Fecha y hora";
        fldDia.FieldName = "Fecha";
        fldDia.GroupInterval = PivotGroupInterval.Date;
        fldDia.Name = "fldDia";
        fldDia.Visible = false;
        //
        // fldDiaSemana
        //
        fldDiaSemana.Area = PivotArea.ColumnArea;
        fldDiaSemana.Caption = "Día de la semana";
        fldDiaSemana.DisplayFolder = "Fecha y hora";
        fldDiaSemana.FieldName = "Fecha";
        fldDiaSemana.GroupInterval = PivotGroupInterval.DateDayOfWeek;
        fldDiaSemana.Name = "fldDiaSemana";
        fldDiaSemana.SortMode = PivotSortMode.Custom;
        fldDiaSemana.Visible = false;
        //
        // fldHora
        //
        fldHora.Area = PivotArea.ColumnArea;
        fldHora.Caption = "Hora";
        fldHora.DisplayFolder = "Fecha y hora";
        fldHora.FieldName = "Hora";
        fldHora.Name = "fldHora";
        fldHora.Visible = false;
        //
        // fldFamilia
        //
        fldFamilia.Area = PivotArea.RowArea;
        fldFamilia.AreaIndex = 0;
        fldFamilia.Caption = "Familia";
        fldFamilia.DisplayFolder = "Artículo";
        fldFamilia.FieldName = "Familia";
        fldFamilia.Name = "fldFamilia";
        //
        // fldSubfamilia
        //
        fldSubfamilia.Area = PivotArea.FilterArea;
        fldSubfamilia.AreaIndex = 3;
        fldSubfamilia.Caption = "Subfamilia";
        fldSubfamilia.DisplayFolder = "Artículo";
        fldSubfamilia.FieldName = "Subfamilia";
        fldSubfamilia.Name = "fldSubfamilia";
        //
        // fldCategoria
        //
        fldCategoria.Area = PivotArea.RowArea;
        fldCategoria.AreaIndex = 1;
        fldCategoria.Caption = "Categoría";
        fldCategoria.DisplayFolder = "Artículo";
        fldCategoria.FieldName = "Categoria";
        fldCategoria.Name = "fldCategoria";
        //
        // fldTipoArticulo
        //
        fldTipoArticulo.Area = PivotArea.FilterArea;
        fldTipoArticulo.AreaIndex = 4;
        fldTipoArticulo.Caption = "Tipo de artículo";
        fldTipoArticulo.DisplayFolder = "Artículo";
        fldTipoArticulo.FieldName = "TipoArticulo";
        fldTipoArticulo.Name = "fldTipoArticulo";
        //
        // fldClave
        //
        fldClave.Area = PivotArea.RowArea;
        fldClave.Caption = "Clave del artículo";
        fldClave.DisplayFolder = "Artículo";
        fldClave.FieldName = "Clave";
        fldClave.Name = "fldClave";
        fldClave.Visible = false;
        //
        // fldArticulo
        //
        fldArticulo.Area = PivotArea.FilterArea;
        fldArticulo.AreaIndex = 2;
        fldArticulo.Caption = "Artículo";
        fldArticulo.DisplayFolder = "Artículo";
        fldArticulo.FieldName = "Articulo";
        fldArticulo.Name = "fldArticulo";
        //
        // fldCliente
        //
        fldCliente.Area = PivotArea.FilterArea;
        fldCliente.AreaIndex = 1;
        fldCliente.Caption = "Cliente";
        fldCliente.DisplayFolder = "Cliente";
        fldCliente.FieldName = "Cliente";
        fldCliente.Name = "fldCliente";
        //
        // fldTipoCliente
        //
        fldTipoCliente.Area = PivotArea.FilterArea;
        fldTipoCliente.AreaIndex = 5;
        fldTipoCliente.Caption = "Tipo de cliente";
        fldTipoCliente.DisplayFolder = "Cliente";
        fldTipoCliente.FieldName = "TipoCliente";
        fldTipoCliente.Name = "fldTipoCliente";
        //
        // fldTienda
        //
        fldTienda.Area = PivotArea.FilterArea;
        fldTienda.AreaIndex = 0;
        fldTienda.Caption = "Tienda";
        fldTienda.DisplayFolder = "Punto de venta";
        fldTienda.FieldName = "Tienda";
        fldTienda.Name = "fldTienda";
        //
        // fldAlmacen
        //
        fldAlmacen.Area = PivotArea.RowArea;
        fldAlmacen.Caption = "Almacén";
        fldAlmacen.DisplayFolder = "Punto de venta";
        fldAlmacen.FieldName = "Almacen";
        fldAlmacen.Name = "fldAlmacen";
        fldAlmacen.Visible = false;
        //
        // fldCaja
        //
        fldCaja.Area = PivotArea.RowArea;
        fldCaja.Caption = "Caja";
        fldCaja.DisplayFolder = "Punto de venta";
        fldCaja.FieldName = "Caja";
        fldCaja.Name = "fldCaja";
        fldCaja.Visible = false;
        //
        // fldCajero
        //
        fldCajero.Area = PivotArea.RowArea;
        fldCajero.Caption = "Cajero";
        fldCajero.DisplayFolder = "Punto de venta";
        fldCajero.FieldName = "Cajero";
        fldCajero.Name = "fldCajero";
        fldCajero.Visible = false;
        //
        // fldVendedor
        //
        fldVendedor.Area = PivotArea.RowArea;
        fldVendedor.Caption = "Vendedor";
        fldVendedor.DisplayFolder = "Punto de venta";
        fldVendedor.FieldName = "Vendedor";
        fldVendedor.Name = "fldVendedor";
        fldVendedor.Visible = false;
        //
        // fldFolio
        //
        fldFolio.Area = PivotArea.RowArea;
        fldFolio.Caption = "Folio del ticket";
        fldFolio.DisplayFolder = "Punto de venta";
        fldFolio.FieldName = "Folio";
        fldFolio.Name = "fldFolio";
        fldFolio.Visible = false;
        //
        // fldImporte
        //
        fldImporte.Area = PivotArea.DataArea;
        fldImporte.AreaIndex = 0;
        fldImporte.Caption = "Importe";
        fldImporte.DisplayFolder = "Valores";
        fldImporte.FieldName = "Importe";
        fldImporte.Name = "fldImporte";
        fldImporte.SummaryType = PivotSummaryType.Sum;
        //
        // fldVentaSinImpuestos
        //
        fldVentaSinImpuestos.Area = PivotArea.DataArea;
        fldVentaSinImpuestos.Caption = "Venta sin impuestos";
        fldVentaSinImpuestos.DisplayFolder = "Valores";
        fldVentaSinImpuestos.FieldName = "VentaSinImpuestos";
        fldVentaSinImpuestos.Name = "fldVentaSinImpuestos";
        fldVentaSinImpuestos.SummaryType = PivotSummaryType.Sum;
        fldVentaSinImpuestos.Visible = false;
        //
        // fldImpuestos
        //
        fldImpuestos.Area = PivotArea.DataArea;
        fldImpuestos.Caption = "Impuestos (IVA + IEPS)";
        fldImpuestos.DisplayFolder = "Valores";
        fldImpuestos.FieldName = "Impuestos";
        fldImpuestos.Name = "fldImpuestos";
        fldImpuestos.SummaryType = PivotSummaryType.Sum;
        fldImpuestos.Visible = false;
        //
        // fldDescuento
        //
        fldDescuento.Area = PivotArea.DataArea;
        fldDescuento.Caption = "Descuento otorgado";
        fldDescuento.DisplayFolder = "Valores";
        fldDescuento.FieldName = "Descuento";
        fldDescuento.Name = "fldDescuento";
        fldDescuento.SummaryType = PivotSummaryType.Sum;
        fldDescuento.Visible = false;
        //
        // fldRegalado
        //
        fldRegalado.Area = PivotArea.DataArea;
        fldRegalado.Caption = "Regalado (cortesías)";
        fldRegalado.DisplayFolder = "Valores";
        fldRegalado.FieldName = "Regalado";
        fldRegalado.Name = "fldRegalado";
        fldRegalado.SummaryType = PivotSummaryType.Sum;
        fldRegalado.Visible = false;
        //
        // fldCantidad
        //
        fldCantidad.Area = PivotArea.DataArea;
        fldCantidad.AreaIndex = 1;
        fldCantidad.Caption = "Cantidad";
        fldCantidad.DisplayFolder = "Valores";
        fldCantidad.FieldName = "Cantidad";
        fldCantidad.Name = "fldCantidad";
        fldCantidad.SummaryType = PivotSummaryType.Sum;
        //
        // fldTickets
        //
        fldTickets.Area = PivotArea.DataArea;
        fldTickets.Caption = "Número de tickets";
        fldTickets.DisplayFolder = "Valores";
        fldTickets.FieldName = "IdVenta";
        fldTickets.Name = "fldTickets";
        fldTickets.SummaryType = PivotSummaryType.Custom;
        fldTickets.Visible = false;
        //
        // fldTicketPromedio
        //
        fldTicketPromedio.Area = PivotArea.DataArea;
        fldTicketPromedio.Caption = "Ticket promedio";
        fldTicketPromedio.DisplayFolder = "Valores";
        fldTicketPromedio.FieldName = "Importe";
        fldTicketPromedio.Name = "fldTicketPromedio";
        fldTicketPromedio.SummaryType = PivotSummaryType.Custom;
        fldTicketPromedio.Visible = false;
        //
        // fldParticipacion
        //
        fldParticipacion.Area = PivotArea.DataArea;
        fldParticipacion.Caption = "Participación %";
        fldParticipacion.DisplayFolder = "Valores";
        fldParticipacion.FieldName = "Importe";
        fldParticipacion.Name = "fldParticipacion";
        fldParticipacion.SummaryDisplayType = PivotSummaryDisplayType.PercentOfColumn;
        fldParticipacion.SummaryType = PivotSummaryType.Sum;
        fldParticipacion.Visible = false;
        //
        // fldMovimiento
        //
        fldMovimiento.Area = PivotArea.FilterArea;
        fldMovimiento.Caption = "Venta o devolución";
        fldMovimiento.DisplayFolder = "Punto de venta";
        fldMovimiento.FieldName = "Movimiento";
        fldMovimiento.Name = "fldMovimiento";
        fldMovimiento.Visible = false;
        //
        // fldDevuelto
        //
        fldDevuelto.Area = PivotArea.DataArea;
        fldDevuelto.Caption = "Devuelto (sin impuestos)";
        fldDevuelto.DisplayFolder = "Valores";
        fldDevuelto.FieldName = "Devuelto";
        fldDevuelto.Name = "fldDevuelto";
        fldDevuelto.SummaryType = PivotSummaryType.Sum;
        fldDevuelto.Visible = false;
        //
        // fldCantidadDevuelta
        //
        fldCantidadDevuelta.Area = PivotArea.DataArea;
        fldCantidadDevuelta.Caption = "Cantidad devuelta";
        fldCantidadDevuelta.DisplayFolder = "Valores";
        fldCantidadDevuelta.FieldName = "CantidadDevuelta";
        fldCantidadDevuelta.Name = "fldCantidadDevuelta";
        fldCantidadDevuelta.SummaryType = PivotSummaryType.Sum;
        fldCantidadDevuelta.Visible = false;
        //
        // fldVentaNeta
        //
        fldVentaNeta.Area = PivotArea.DataArea;
        fldVentaNeta.Caption = "Venta neta (sin impuestos)";
        fldVentaNeta.DisplayFolder = "Valores";
        fldVentaNeta.FieldName = "VentaNeta";
        fldVentaNeta.Name = "fldVentaNeta";
        fldVentaNeta.SummaryType = PivotSummaryType.Sum;
        fldVentaNeta.Visible = false;
        //
        // fldCosto
        //
        fldCosto.Area = PivotArea.DataArea;
        fldCosto.Caption = "Costo de lo vendido";
        fldCosto.DisplayFolder = "Utilidad";
        fldCosto.FieldName = "Costo";
        fldCosto.Name = "fldCosto";
        fldCosto.SummaryType = PivotSummaryType.Sum;
        fldCosto.Visible = false;
        //
        // fldUtilidad
        //
        fldUtilidad.Area = PivotArea.DataArea;
        fldUtilidad.Caption = "Utilidad";
        fldUtilidad.DisplayFolder = "Utilidad";
        fldUtilidad.FieldName = "Utilidad";
        fldUtilidad.Name = "fldUtilidad";
        fldUtilidad.SummaryType = PivotSummaryType.Sum;
        fldUtilidad.Visible = false;
        //
        // fldMargenVenta
        //
        fldMargenVenta.Area = PivotArea.DataArea;
        fldMargenVenta.Caption = "Margen s/venta %";
        fldMargenVenta.DisplayFolder = "Utilidad";
        fldMargenVenta.FieldName = "Utilidad";
        fldMargenVenta.Name = "fldMargenVenta";
        fldMargenVenta.SummaryType = PivotSummaryType.Custom;
        fldMargenVenta.Visible = false;
        //
        // fldUtilidadCosto
        //
        fldUtilidadCosto.Area = PivotArea.DataArea;
        fldUtilidadCosto.Caption = "Utilidad s/costo %";
        fldUtilidadCosto.DisplayFolder = "Utilidad";
        fldUtilidadCosto.FieldName = "Utilidad";
        fldUtilidadCosto.Name = "fldUtilidadCosto";
        fldUtilidadCosto.SummaryType = PivotSummaryType.Custom;
        fldUtilidadCosto.Visible = false;
        //
        // fldCostoDeHoy
        //
        fldCostoDeHoy.Area = PivotArea.DataArea;
        fldCostoDeHoy.Caption = "Partidas con costo de hoy";
        fldCostoDeHoy.DisplayFolder = "Utilidad";
        fldCostoDeHoy.FieldName = "CostoDeHoy";
        fldCostoDeHoy.Name = "fldCostoDeHoy";
        fldCostoDeHoy.SummaryType = PivotSummaryType.Sum;
        fldCostoDeHoy.Visible = false;
        //
        // FrmVentasCruzadas
        //
        ClientSize = new Size(1180, 700);
        Controls.Add(pivot);
        Controls.Add(lblPivot);
        Controls.Add(flpFiltros);
        MinimumSize = new Size(880, 460);
        Name = "FrmVentasCruzadas";
        StartPosition = FormStartPosition.CenterScreen;
        Text = Titulo;
        Load += FrmVentasCruzadas_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaDesde.ResumeLayout(false);
        tlpCeldaDesde.PerformLayout();
        ((ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)dtDesde.Properties).EndInit();
        tlpCeldaHasta.ResumeLayout(false);
        tlpCeldaHasta.PerformLayout();
        ((ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((ISupportInitialize)dtHasta.Properties).EndInit();
        tlpCeldaTienda.ResumeLayout(false);
        tlpCeldaTienda.PerformLayout();
        ((ISupportInitialize)cboTiendas.Properties).EndInit();
        ((ISupportInitialize)pivot).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
