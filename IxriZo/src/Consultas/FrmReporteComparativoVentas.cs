/*
 * Compares two date ranges of non-cancelled sales side by side in a read-only grid. On load the
 * filter combos are filled, and changing the checked stores reloads the register list. The button
 * runs Consultar, which checks the four dates on the UI thread and packs them, the filter
 * selections and the profit permission into a Filtros record. It then hands that record to Leer on
 * a background task. Leer opens one connection, builds the shared filter text once, calls Metricas
 * once per period and turns each metric pair into a row through Fila. Pintar then binds the table
 * back on the UI thread and writes the summary line.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Reporte «Comparativo de ventas»: pone frente a frente dos periodos de fechas elegidos por el cajero (el periodo A y el periodo B) y
/// muestra la diferencia y la variacion en porcentaje de las ventas netas (con IVA) y los tickets, mas las unidades vendidas y, solo a
/// quien tenga permitido verla, la utilidad calculada con el costo guardado en el detalle de cada venta (sin costo cuenta como cero).
/// Los dos periodos se leen con la misma conexion y la misma consulta, una vez por periodo, asi los filtros de tienda, caja, cajero y
/// vendedor se aplican igual a los dos. Solo lee. Las fechas por defecto salen en hora de la tienda (HorarioSistema).
/// </summary>
public sealed class FrmReporteComparativoVentas : XtraForm
{
    /// <summary>
    /// Used both as the window caption and as the title of every message box the form shows.
    /// </summary>
    private const string Titulo = "Comparativo de Ventas";

    // Texto del boton: «Comparar». Consultando… mientras se lee.
    private const string TextoConsultar = "Comparar";

    // Evita consultas encimadas: mientras una consulta esta en curso, «Comparar» no hace nada.
    private bool _consultando;

    private System.ComponentModel.IContainer components;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaPeriodoA;
    private LabelControl lblADesde;
    private DateEdit dtADesde;
    private LabelControl lblAHasta;
    private DateEdit dtAHasta;
    private TableLayoutPanel tlpCeldaPeriodoB;
    private LabelControl lblBDesde;
    private DateEdit dtBDesde;
    private LabelControl lblBHasta;
    private DateEdit dtBHasta;
    private TableLayoutPanel tlpCeldaTiendas;
    private LabelControl lblTiendas;
    private CheckedComboBoxEdit cboTiendas;
    private TableLayoutPanel tlpCeldaCajas;
    private LabelControl lblCajas;
    private CheckedComboBoxEdit cboCajas;
    private TableLayoutPanel tlpCeldaCajeros;
    private LabelControl lblCajeros;
    private CheckedComboBoxEdit cboCajeros;
    private TableLayoutPanel tlpCeldaVendedores;
    private LabelControl lblVendedores;
    private CheckedComboBoxEdit cboVendedores;
    private SimpleButton btnConsultar;
    private LabelControl lblResumen;
    private DevExpress.XtraGrid.GridControl grid;
    private GridView view;

    // -------- clases internas --------
    // Los parametros del reporte y lo que devuelve Leer.
    private sealed record Filtros(
        DateTime ADesde, DateTime AHasta, DateTime BDesde, DateTime BHasta,
        string CandadoTienda, List<int> Cajas, List<int> Cajeros, List<int> Vendedores, bool PuedeVerUtilidad);

    /// <summary>
    /// The ticket counts travel apart from the table so that Pintar can tell when both periods came
    /// back empty without reading grid rows.
    /// </summary>
    private sealed record Resultado(DataTable Tabla, int TicketsA, int TicketsB);

    public FrmReporteComparativoVentas()
    {
        // InitializeComponent must run first, because ConfigurarUi writes into the date editors it
        // creates.
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Fechas-sin-hora del periodo actual (mes en curso) y del anterior (el mes completo de antes) en cada <c>DateEdit</c>.</summary>
    private void ConfigurarUi()
    {
        // Defaults example: if today is the 15th, A runs from the 1st to the 15th of this month. B
        // runs from the 1st of the previous month to the day before A starts, so B is that whole
        // month. In January, AddMonths(-1) rolls B back into December of the previous year.
        var hoy = HorarioSistema.Ahora().Date;
        var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
        dtADesde.EditValue = inicioMes;
        dtAHasta.EditValue = hoy;
        dtBDesde.EditValue = inicioMes.AddMonths(-1);
        dtBHasta.EditValue = inicioMes.AddDays(-1);
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteComparativoVentas_Load(object sender, EventArgs e)
    {
        // The register list is first loaded with an empty store selection.
        // cboTiendas_EditValueChanged reloads it each time the checked stores change. If any load
        // throws, the error is shown and the form stays open with whatever was already filled.
        try
        {
            ReporteFiltros.CargarTiendas(cboTiendas);
            ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
            ReporteFiltros.CargarCajeros(cboCajeros);
            ReporteFiltros.CargarVendedores(cboVendedores);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteComparativoVentas.Load", "No se pudieron cargar las tiendas, las cajas, los cajeros y los vendedores del filtro.", ex);
        }
    }

    private void cboTiendas_EditValueChanged(object sender, EventArgs e) => ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    /// <summary>
    /// Lee las cuatro fechas, valida que el rango de cada periodo no venga al reves, manda calcular los dos lados en segundo plano
    /// y los pinta en el grid: una fila por metrica, el Periodo A, el Periodo B, la diferencia (Periodo A menos Periodo B) y la variacion en porcentaje.
    /// <para>Si la consulta falla, el grid se vacia y el resumen muestra el folio del error.</para></summary>
    private async void Consultar()
    {
        // Con la consulta en curso «Comparar» no hace nada.
        if (_consultando)
        {
            return;
        }

        // Any empty date editor stops the query before anything is read.
        if (dtADesde.EditValue is not DateTime aDe || dtAHasta.EditValue is not DateTime aHa ||
            dtBDesde.EditValue is not DateTime bDe || dtBHasta.EditValue is not DateTime bHa)
        {
            XtraMessageBox.Show(this, "Elija las fechas «desde» y «hasta» de los dos periodos y vuelva a presionar Comparar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // El rango de cada periodo viene al reves: con «hasta» anterior a «desde» no cae ninguna venta en ese lado y
        // la comparacion saldria en cero sin aviso.
        if (aHa.Date < aDe.Date || bHa.Date < bDe.Date)
        {
            // When both ranges are reversed, only A is named because it is checked first. After A
            // is corrected, B gets its own message on the next press.
            var que = aHa.Date < aDe.Date ? "A" : "B";
            XtraMessageBox.Show(this, $"En el periodo {que} la fecha «hasta» es anterior a la fecha «desde». Corrija el periodo y vuelva a presionar Comparar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Recoge los datos de la IU aqui, en el hilo de la pantalla.
        var f = new Filtros(
            aDe.Date, aHa.Date, bDe.Date, bHa.Date,
            ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas),
            ReporteFiltros.Seleccionados(cboCajas),
            ReporteFiltros.Seleccionados(cboCajeros),
            ReporteFiltros.Seleccionados(cboVendedores),
            RoleGuard.HasPermission("FUNC_RPT_UTILIDAD"));

        // The flag, the disabled button and the wait cursor are all set before the await. A second
        // click that arrives while Leer runs therefore returns at the guard above.
        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        lblResumen.Text = "Consultando…";
        UseWaitCursor = true;
        try
        {
            // Leer runs on a pool thread, so it only receives the Filtros values copied above and
            // never touches controls. The await resumes on the UI thread, which lets Pintar write
            // to the grid.
            var resultado = await Task.Run(() => Leer(f));
            // If the form was closed during the query, its controls are gone, so nothing is
            // painted.
            if (IsDisposed) return; // se cerro la pantalla mientras se consultaba
            Pintar(resultado, f);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return; // se cerro la pantalla mientras se consultaba
            // Clearing the grid keeps the previous comparison from staying on screen next to the
            // error message.
            grid.DataSource = null;
            // The two date ranges are passed as extra context, so the logged error shows which
            // periods failed.
            var folio = ErroresUi.Mostrar(this, "FrmReporteComparativoVentas.Consultar", "No se pudo consultar el comparativo de ventas.", ex,
                $"A {f.ADesde:yyyy-MM-dd}..{f.AHasta:yyyy-MM-dd}, B {f.BDesde:yyyy-MM-dd}..{f.BHasta:yyyy-MM-dd}");
            lblResumen.Text = $"No se pudo consultar (folio {folio}). Vuelva a presionar {TextoConsultar}.";
        }
        finally
        {
            // The flag is reset even when the form was disposed. Only the control updates are
            // skipped in that case.
            _consultando = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Manda calcular las metricas de los dos periodos (ventas, tickets, unidades y, si se puede ver la utilidad y el detalle guarda costo,
    /// el costo) y arma el reporte con una fila por metrica. Devuelve la tabla y los tickets de cada periodo.
    /// </summary>
    private static Resultado Leer(Filtros f)
    {
        // One connection serves the column checks and both period queries, and it is disposed when
        // Leer returns.
        using var cnn = SqlConnectionFactory.OpenNew();

        // Los filtros de tienda, caja, cajero y vendedor se arman una sola vez y valen igual para los dos periodos.
        var caja = ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja") ? ReporteFiltros.InClause("v.IdCaja", f.Cajas) : "";
        // Cost needs both the stored column and the profit permission. When either is missing, no
        // profit or margin rows are added, and Metricas returns a cost of zero.
        var conCosto = ReporteFiltros.ColExiste(cnn, "DetalleVentas", "CostoUnitario") && f.PuedeVerUtilidad;
        var vend = ReporteFiltros.ColExiste(cnn, "Ventas", "IdVendedor") ? ReporteFiltros.InClause("v.IdVendedor", f.Vendedores) : "";
        // The pieces are joined in this order and inserted right after the date condition of every
        // subquery in Metricas.
        var filtrosExtra = f.CandadoTienda + caja + ReporteFiltros.InClause("v.IdUsuario", f.Cajeros) + vend;

        // Both calls use the same filter text and the same cost flag, so the only difference
        // between the two sides is the date range.
        var (ventasA, ticketsA, unidadesA, costoA) = Metricas(cnn, f.ADesde, f.AHasta, filtrosExtra, conCosto);
        var (ventasB, ticketsB, unidadesB, costoB) = Metricas(cnn, f.BDesde, f.BHasta, filtrosExtra, conCosto);

        var tabla = new DataTable();
        tabla.Columns.Add("Métrica", typeof(string));
        tabla.Columns.Add("Período A", typeof(decimal));
        tabla.Columns.Add("Período B", typeof(decimal));
        tabla.Columns.Add("Δ", typeof(decimal));
        tabla.Columns.Add("Δ %", typeof(decimal));

        Fila(tabla, "Ventas netas (con IVA)", ventasA, ventasB);
        Fila(tabla, "Tickets", ticketsA, ticketsB);
        // Example: sales of 12,000 over 40 tickets give an average of 300. A period with zero
        // tickets shows 0 instead of dividing by zero.
        Fila(tabla, "Ticket promedio (con IVA)", ticketsA > 0 ? ventasA / ticketsA : 0m, ticketsB > 0 ? ventasB / ticketsB : 0m);
        Fila(tabla, "Unidades", unidadesA, unidadesB);
        if (conCosto)
        {
            // Profit is the sale total including VAT minus the stored cost. For example, 10,000 in
            // sales against 7,000 in cost gives 3,000.
            Fila(tabla, "Utilidad (contra la venta con IVA)", ventasA - costoA, ventasB - costoB);
            // Las dos formas del margen (todo con IVA): primero la base configurada para reportes y despues la otra.
            var mbase = MetodoUtilidadConfig.ParaReporte(BaseMargen.SobreVenta);
            foreach (var b in new[] { mbase, MargenBase.Otra(mbase) })
            {
                var mA = MargenBase.DeVenta(ventasA, costoA, b) ?? 0m;
                var mB = MargenBase.DeVenta(ventasB, costoB, b) ?? 0m;
                Fila(tabla, b == BaseMargen.SobreVenta ? "Margen % sobre la venta (con IVA)" : "Utilidad % sobre el costo (venta con IVA)", Math.Round(mA, 2), Math.Round(mB, 2));
            }
        }

        return new Resultado(tabla, (int)ticketsA, (int)ticketsB);
    }

    /// <summary>Ventas, tickets, unidades y, si <paramref name="tieneCosto"/>, costo total del detalle de las ventas no canceladas entre dos fechas.
    /// Un detalle sin costo guardado cuenta como cero.</summary>
    private static (decimal Ventas, int Tickets, decimal Unidades, decimal Costo) Metricas(SqlConnection cnn, DateTime desde, DateTime hasta, string fExtra, bool tieneCosto)
    {
        // The cost subquery is built only when cost is wanted; otherwise the literal 0 takes its
        // place. Casting Fecha to a date makes the last day fully included, so a sale late on the
        // "hasta" day still counts. A null Cancelada value counts as not cancelled.
        var costo = tieneCosto ? $@"(SELECT ISNULL(SUM(dv.Cantidad*ISNULL(dv.CostoUnitario,0)),0)
                      FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta
                      WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @d AND @h{fExtra})" : "0";
        // All four figures come from scalar subqueries in one SELECT, which means one round trip
        // per period. Unidades sums detail quantities, so it is read as a decimal.
        using var cmd = new SqlCommand($@"
                SELECT
                    (SELECT ISNULL(SUM(v.Total),0) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @d AND @h{fExtra}) AS Ventas,
                    (SELECT COUNT(*) FROM dbo.Ventas v WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @d AND @h{fExtra}) AS Tickets,
                    (SELECT ISNULL(SUM(dv.Cantidad),0) FROM dbo.DetalleVentas dv JOIN dbo.Ventas v ON v.IdVenta=dv.IdVenta WHERE ISNULL(v.Cancelada,0)=0 AND CAST(v.Fecha AS date) BETWEEN @d AND @h{fExtra}) AS Unidades,
                    {costo} AS Costo", cnn);
        cmd.Parameters.AddWithValue("@d", desde);
        cmd.Parameters.AddWithValue("@h", hasta);
        using var rd = cmd.ExecuteReader();
        // A SELECT made only of scalar subqueries returns one row. The zero tuple covers the case
        // where Read finds none.
        return rd.Read() ? (ToDec(rd["Ventas"]), ToInt(rd["Tickets"]), ToDec(rd["Unidades"]), ToDec(rd["Costo"])) : (0m, 0, 0m, 0m);
    }

    /// <summary>Agrega una fila a la tabla: la diferencia (A menos B) y la variacion en porcentaje sobre B —si B es cero y A trae algo la variacion se marca en 100%; si no, cero—.</summary>
    private static void Fila(DataTable dt, string metrica, decimal a, decimal b)
    {
        // Example: A = 150 and B = 120 give a difference of 30 and a variation of 25.00%. Dividing
        // by the absolute value of B keeps the sign of the change. With B = -50 and A = -20, the
        // difference is 30 and the variation is +60%. With B = 0, A = 80 shows 100%, and A = 0
        // shows 0%.
        var delta = a - b;
        var pct = b != 0 ? Math.Round(delta * 100m / Math.Abs(b), 2) : (a != 0 ? 100m : 0m);
        dt.Rows.Add(metrica, Math.Round(a, 2), Math.Round(b, 2), Math.Round(delta, 2), pct);
    }

    /// <summary>Pone la tabla, formatea las columnas y pinta el resumen, o el mensaje si los dos periodos vinieron sin una venta.</summary>
    private void Pintar(Resultado r, Filtros f)
    {
        // PopulateColumns rebuilds the columns from the new table on every query, so the formats
        // below are applied again each time.
        grid.DataSource = r.Tabla;
        view.PopulateColumns();
        foreach (var c in new[] { "Período A", "Período B", "Δ" })
        {
            // A missing column is skipped instead of throwing.
            var col = view.Columns[c];
            if (col != null) { col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; col.DisplayFormat.FormatString = "n2"; }
        }
        var colPct = view.Columns["Δ %"];
        if (colPct != null) { colPct.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; colPct.DisplayFormat.FormatString = "n2"; }
        var colMetrica = view.Columns["Métrica"];
        if (colMetrica != null) colMetrica.Width = 160;
        view.BestFitColumns();

        // Both counts being zero is the only case that shows the no-sales message. One empty side
        // still shows the date ranges.
        lblResumen.Text = r.TicketsA == 0 && r.TicketsB == 0
            ? "No hay ventas en ninguno de los dos periodos elegidos."
            : $"Periodo A: {f.ADesde:dd/MM/yyyy} a {f.AHasta:dd/MM/yyyy}   ·   Periodo B: {f.BDesde:dd/MM/yyyy} a {f.BHasta:dd/MM/yyyy}";
    }

    /// <summary>Lee una celda decimal de SQL, con <c>DBNull</c> como cero.</summary>
    private static decimal ToDec(object? o) => o == DBNull.Value ? 0m : Convert.ToDecimal(o);

    /// <summary>Lee un entero de SQL, con <c>DBNull</c> como cero.</summary>
    private static int ToInt(object? o) => o == DBNull.Value ? 0 : Convert.ToInt32(o);

    protected override void Dispose(bool disposing)
    {
        // Only managed components are released, and only when called from Dispose rather than from
        // the finalizer.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the filter strip, the bold summary label and the read-only grid. Grid, summary and
    /// filter strip are added in that order, so the strip docks at the top first, the summary sits
    /// below it and the grid fills the rest. The date editors start empty until ConfigurarUi fills
    /// them, and the store combo's change event is wired here.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaPeriodoA = new TableLayoutPanel();
        lblADesde = new LabelControl();
        dtADesde = new DateEdit();
        lblAHasta = new LabelControl();
        dtAHasta = new DateEdit();
        tlpCeldaPeriodoB = new TableLayoutPanel();
        lblBDesde = new LabelControl();
        dtBDesde = new DateEdit();
        lblBHasta = new LabelControl();
        dtBHasta = new DateEdit();
        tlpCeldaTiendas = new TableLayoutPanel();
        lblTiendas = new LabelControl();
        cboTiendas = new CheckedComboBoxEdit();
        tlpCeldaCajas = new TableLayoutPanel();
        lblCajas = new LabelControl();
        cboCajas = new CheckedComboBoxEdit();
        tlpCeldaCajeros = new TableLayoutPanel();
        lblCajeros = new LabelControl();
        cboCajeros = new CheckedComboBoxEdit();
        tlpCeldaVendedores = new TableLayoutPanel();
        lblVendedores = new LabelControl();
        cboVendedores = new CheckedComboBoxEdit();
        btnConsultar = new SimpleButton();
        lblResumen = new LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaPeriodoA.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtADesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtADesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtAHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtAHasta.Properties).BeginInit();
        tlpCeldaPeriodoB.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtBDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtBDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtBHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtBHasta.Properties).BeginInit();
        tlpCeldaTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
        tlpCeldaCajas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
        tlpCeldaCajeros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).BeginInit();
        tlpCeldaVendedores.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaPeriodoA);
        flpFiltros.Controls.Add(tlpCeldaPeriodoB);
        flpFiltros.Controls.Add(tlpCeldaTiendas);
        flpFiltros.Controls.Add(tlpCeldaCajas);
        flpFiltros.Controls.Add(tlpCeldaCajeros);
        flpFiltros.Controls.Add(tlpCeldaVendedores);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpCeldaPeriodoA
        //
        tlpCeldaPeriodoA.Anchor = AnchorStyles.Left;
        tlpCeldaPeriodoA.AutoSize = true;
        tlpCeldaPeriodoA.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaPeriodoA.ColumnCount = 4;
        tlpCeldaPeriodoA.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoA.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoA.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoA.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoA.Controls.Add(lblADesde, 0, 0);
        tlpCeldaPeriodoA.Controls.Add(dtADesde, 1, 0);
        tlpCeldaPeriodoA.Controls.Add(lblAHasta, 2, 0);
        tlpCeldaPeriodoA.Controls.Add(dtAHasta, 3, 0);
        tlpCeldaPeriodoA.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaPeriodoA.Name = "tlpCeldaPeriodoA";
        tlpCeldaPeriodoA.RowCount = 1;
        tlpCeldaPeriodoA.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaPeriodoA.TabIndex = 0;
        //
        // lblADesde
        //
        lblADesde.Anchor = AnchorStyles.Left;
        lblADesde.Margin = new Padding(0, 3, 6, 3);
        lblADesde.Name = "lblADesde";
        lblADesde.TabIndex = 0;
        lblADesde.Text = "Periodo A desde:";
        //
        // dtADesde
        //
        dtADesde.Anchor = AnchorStyles.Left;
        dtADesde.EditValue = null;
        dtADesde.Margin = new Padding(0, 3, 6, 3);
        dtADesde.Name = "dtADesde";
        dtADesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtADesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtADesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtADesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtADesde.Size = new Size(115, 20);
        dtADesde.TabIndex = 1;
        //
        // lblAHasta
        //
        lblAHasta.Anchor = AnchorStyles.Left;
        lblAHasta.Margin = new Padding(6, 3, 6, 3);
        lblAHasta.Name = "lblAHasta";
        lblAHasta.TabIndex = 2;
        lblAHasta.Text = "hasta:";
        //
        // dtAHasta
        //
        dtAHasta.Anchor = AnchorStyles.Left;
        dtAHasta.EditValue = null;
        dtAHasta.Margin = new Padding(0, 3, 0, 3);
        dtAHasta.Name = "dtAHasta";
        dtAHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtAHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtAHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtAHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtAHasta.Size = new Size(115, 20);
        dtAHasta.TabIndex = 3;
        //
        // tlpCeldaPeriodoB
        //
        tlpCeldaPeriodoB.Anchor = AnchorStyles.Left;
        tlpCeldaPeriodoB.AutoSize = true;
        tlpCeldaPeriodoB.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaPeriodoB.ColumnCount = 4;
        tlpCeldaPeriodoB.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoB.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoB.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoB.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaPeriodoB.Controls.Add(lblBDesde, 0, 0);
        tlpCeldaPeriodoB.Controls.Add(dtBDesde, 1, 0);
        tlpCeldaPeriodoB.Controls.Add(lblBHasta, 2, 0);
        tlpCeldaPeriodoB.Controls.Add(dtBHasta, 3, 0);
        tlpCeldaPeriodoB.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaPeriodoB.Name = "tlpCeldaPeriodoB";
        tlpCeldaPeriodoB.RowCount = 1;
        tlpCeldaPeriodoB.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaPeriodoB.TabIndex = 1;
        //
        // lblBDesde
        //
        lblBDesde.Anchor = AnchorStyles.Left;
        lblBDesde.Margin = new Padding(0, 3, 6, 3);
        lblBDesde.Name = "lblBDesde";
        lblBDesde.TabIndex = 0;
        lblBDesde.Text = "Periodo B desde:";
        //
        // dtBDesde
        //
        dtBDesde.Anchor = AnchorStyles.Left;
        dtBDesde.EditValue = null;
        dtBDesde.Margin = new Padding(0, 3, 6, 3);
        dtBDesde.Name = "dtBDesde";
        dtBDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtBDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtBDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtBDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtBDesde.Size = new Size(115, 20);
        dtBDesde.TabIndex = 1;
        //
        // lblBHasta
        //
        lblBHasta.Anchor = AnchorStyles.Left;
        lblBHasta.Margin = new Padding(6, 3, 6, 3);
        lblBHasta.Name = "lblBHasta";
        lblBHasta.TabIndex = 2;
        lblBHasta.Text = "hasta:";
        //
        // dtBHasta
        //
        dtBHasta.Anchor = AnchorStyles.Left;
        dtBHasta.EditValue = null;
        dtBHasta.Margin = new Padding(0, 3, 0, 3);
        dtBHasta.Name = "dtBHasta";
        dtBHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtBHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtBHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtBHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtBHasta.Size = new Size(115, 20);
        dtBHasta.TabIndex = 3;
        //
        // tlpCeldaTiendas
        //
        tlpCeldaTiendas.Anchor = AnchorStyles.Left;
        tlpCeldaTiendas.AutoSize = true;
        tlpCeldaTiendas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaTiendas.ColumnCount = 2;
        tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTiendas.Controls.Add(lblTiendas, 0, 0);
        tlpCeldaTiendas.Controls.Add(cboTiendas, 1, 0);
        tlpCeldaTiendas.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaTiendas.Name = "tlpCeldaTiendas";
        tlpCeldaTiendas.RowCount = 1;
        tlpCeldaTiendas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTiendas.TabIndex = 2;
        //
        // lblTiendas
        //
        lblTiendas.Anchor = AnchorStyles.Left;
        lblTiendas.Margin = new Padding(0, 3, 6, 3);
        lblTiendas.Name = "lblTiendas";
        lblTiendas.TabIndex = 0;
        lblTiendas.Text = "Tiendas:";
        //
        // cboTiendas
        //
        cboTiendas.Anchor = AnchorStyles.Left;
        cboTiendas.Margin = new Padding(0, 3, 0, 3);
        cboTiendas.Name = "cboTiendas";
        cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboTiendas.Size = new Size(230, 20);
        cboTiendas.TabIndex = 1;
        cboTiendas.EditValueChanged += cboTiendas_EditValueChanged;
        //
        // tlpCeldaCajas
        //
        tlpCeldaCajas.Anchor = AnchorStyles.Left;
        tlpCeldaCajas.AutoSize = true;
        tlpCeldaCajas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaCajas.ColumnCount = 2;
        tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCajas.Controls.Add(lblCajas, 0, 0);
        tlpCeldaCajas.Controls.Add(cboCajas, 1, 0);
        tlpCeldaCajas.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCajas.Name = "tlpCeldaCajas";
        tlpCeldaCajas.RowCount = 1;
        tlpCeldaCajas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCajas.TabIndex = 3;
        //
        // lblCajas
        //
        lblCajas.Anchor = AnchorStyles.Left;
        lblCajas.Margin = new Padding(0, 3, 6, 3);
        lblCajas.Name = "lblCajas";
        lblCajas.TabIndex = 0;
        lblCajas.Text = "Cajas:";
        //
        // cboCajas
        //
        cboCajas.Anchor = AnchorStyles.Left;
        cboCajas.Margin = new Padding(0, 3, 0, 3);
        cboCajas.Name = "cboCajas";
        cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCajas.Size = new Size(210, 20);
        cboCajas.TabIndex = 1;
        //
        // tlpCeldaCajeros
        //
        tlpCeldaCajeros.Anchor = AnchorStyles.Left;
        tlpCeldaCajeros.AutoSize = true;
        tlpCeldaCajeros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaCajeros.ColumnCount = 2;
        tlpCeldaCajeros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCajeros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCajeros.Controls.Add(lblCajeros, 0, 0);
        tlpCeldaCajeros.Controls.Add(cboCajeros, 1, 0);
        tlpCeldaCajeros.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaCajeros.Name = "tlpCeldaCajeros";
        tlpCeldaCajeros.RowCount = 1;
        tlpCeldaCajeros.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCajeros.TabIndex = 4;
        //
        // lblCajeros
        //
        lblCajeros.Anchor = AnchorStyles.Left;
        lblCajeros.Margin = new Padding(0, 3, 6, 3);
        lblCajeros.Name = "lblCajeros";
        lblCajeros.TabIndex = 0;
        lblCajeros.Text = "Cajeros:";
        //
        // cboCajeros
        //
        cboCajeros.Anchor = AnchorStyles.Left;
        cboCajeros.Margin = new Padding(0, 3, 0, 3);
        cboCajeros.Name = "cboCajeros";
        cboCajeros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCajeros.Size = new Size(210, 20);
        cboCajeros.TabIndex = 1;
        //
        // tlpCeldaVendedores
        //
        tlpCeldaVendedores.Anchor = AnchorStyles.Left;
        tlpCeldaVendedores.AutoSize = true;
        tlpCeldaVendedores.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCeldaVendedores.ColumnCount = 2;
        tlpCeldaVendedores.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaVendedores.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaVendedores.Controls.Add(lblVendedores, 0, 0);
        tlpCeldaVendedores.Controls.Add(cboVendedores, 1, 0);
        tlpCeldaVendedores.Margin = new Padding(0, 3, 12, 3);
        tlpCeldaVendedores.Name = "tlpCeldaVendedores";
        tlpCeldaVendedores.RowCount = 1;
        tlpCeldaVendedores.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaVendedores.TabIndex = 5;
        //
        // lblVendedores
        //
        lblVendedores.Anchor = AnchorStyles.Left;
        lblVendedores.Margin = new Padding(0, 3, 6, 3);
        lblVendedores.Name = "lblVendedores";
        lblVendedores.TabIndex = 0;
        lblVendedores.Text = "Vendedores:";
        //
        // cboVendedores
        //
        cboVendedores.Anchor = AnchorStyles.Left;
        cboVendedores.Margin = new Padding(0, 3, 0, 3);
        cboVendedores.Name = "cboVendedores";
        cboVendedores.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboVendedores.Size = new Size(210, 20);
        cboVendedores.TabIndex = 1;
        //
        // btnConsultar
        //
        btnConsultar.Anchor = AnchorStyles.Left;
        btnConsultar.Margin = new Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new Size(110, 28);
        btnConsultar.TabIndex = 6;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;
        //
        // lblResumen
        //
        lblResumen.Appearance.FontStyleDelta = FontStyle.Bold;
        lblResumen.Appearance.Options.UseFont = true;
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Top;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(8, 4, 8, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = "Elija los dos periodos y presione Comparar.";
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteComparativoVentas
        //
        ClientSize = new Size(820, 520);
        Controls.Add(grid);
        Controls.Add(lblResumen);
        Controls.Add(flpFiltros);
        Name = "FrmReporteComparativoVentas";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteComparativoVentas_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaPeriodoA.ResumeLayout(false);
        tlpCeldaPeriodoA.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtADesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtADesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtAHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtAHasta.Properties).EndInit();
        tlpCeldaPeriodoB.ResumeLayout(false);
        tlpCeldaPeriodoB.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtBDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtBDesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtBHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtBHasta.Properties).EndInit();
        tlpCeldaTiendas.ResumeLayout(false);
        tlpCeldaTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
        tlpCeldaCajas.ResumeLayout(false);
        tlpCeldaCajas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
        tlpCeldaCajeros.ResumeLayout(false);
        tlpCeldaCajeros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).EndInit();
        tlpCeldaVendedores.ResumeLayout(false);
        tlpCeldaVendedores.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
