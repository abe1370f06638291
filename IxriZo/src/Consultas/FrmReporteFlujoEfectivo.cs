using System.ComponentModel;
using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Flujo de Efectivo: cuánto entró y cuánto salió de la caja en un periodo, agrupado por concepto.
/// Se lee de las ventas en efectivo, los cambios entregados y los movimientos de caja; el cálculo lo hace
/// `FlujoEfectivoCalculo.Armar`. Cada renglón muestra su efecto en el efectivo (`EfectoEnEfectivo`).
/// </summary>
public sealed class FrmReporteFlujoEfectivo : XtraForm
{
    private const string TextoConsultar = "Consultar";

    private const string TxtMegaMotivo = "Elija el periodo, las tiendas y las cajas, y presione Consultar.";
    private const string TxtTitulo = "Flujo de Efectivo";

    private IContainer components;
    private PanelControl barraFiltros;
    private LabelControl lblResumen;
    private GridControl grid;
    private GridView view;

    private readonly DateEdit _dtDesde = new();
    private readonly DateEdit _dtHasta = new();
    private readonly CheckedComboBoxEdit _cboTiendas = new();
    private readonly CheckedComboBoxEdit _cboCajas = new();
    private readonly SimpleButton _btnConsultar = new() { Text = TextoConsultar };
    private readonly DataTable _dt = new();

    public FrmReporteFlujoEfectivo()
    {
        InitializeComponent();
        ConfigurarFiltros();
        ConfigurarUi();
    }

    private void ConfigurarFiltros()
    {
        DateTime hoy = HorarioSistema.Ahora().Date;
        // The default period runs from the first day of the current month to today. For example,
        // if today is the 17th, the range is the 1st to the 17th.
        Fecha(_dtDesde, new DateTime(hoy.Year, hoy.Month, 1));
        Fecha(_dtHasta, hoy);

        // Elegir otras tiendas recarga las cajas del filtro.
        _cboTiendas.EditValueChanged += (_, _) => ReporteFiltros.CargarCajas(_cboCajas, ReporteFiltros.Seleccionados(_cboTiendas));
        _btnConsultar.Click += (_, _) => Consultar();

        UiReflujo.EnContenedor(barraFiltros, UiReflujo.Banda(
            UiReflujo.Campo("Desde:", _dtDesde, 115),
            UiReflujo.Campo("Hasta:", _dtHasta, 115),
            UiReflujo.Campo("Tiendas:", _cboTiendas, 230, 56),
            UiReflujo.Campo("Cajas:", _cboCajas, 210),
            UiReflujo.CampoSuelto(_btnConsultar, 110, 28)));

        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void ConfigurarUi()
    {
        _dt.Columns.Add("Concepto", typeof(string));
        _dt.Columns.Add("Tipo", typeof(string));
        _dt.Columns.Add("Movimientos", typeof(int));
        _dt.Columns.Add("Monto", typeof(decimal));
        _dt.Columns.Add("EfectoEnEfectivo", typeof(decimal));

        grid.DataSource = _dt;
        // Las columnas se generan de la tabla; se limpian sus resúmenes para que el pie sólo muestre el neto.
        view.PopulateColumns();
        view.OptionsView.ShowFooter = true;
        foreach (GridColumn c in view.Columns)
            c.Summary.Clear();

        GridColumn colMovs = view.Columns["Movimientos"];
        if (colMovs != null) { colMovs.DisplayFormat.FormatType = FormatType.Numeric; colMovs.DisplayFormat.FormatString = "n0"; }

        GridColumn colMonto = view.Columns["Monto"];
        if (colMonto != null) { colMonto.DisplayFormat.FormatType = FormatType.Numeric; colMonto.DisplayFormat.FormatString = "c2"; }

        GridColumn colEfecto = view.Columns["EfectoEnEfectivo"];
        if (colEfecto != null)
        {
            colEfecto.Caption = "Efecto en el efectivo";
            colEfecto.DisplayFormat.FormatType = FormatType.Numeric;
            colEfecto.DisplayFormat.FormatString = "c2";
            // The footer adds up `EfectoEnEfectivo` over the visible rows. Rows with an unknown
            // `Sentido` add zero.
            colEfecto.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "EfectoEnEfectivo", "Neto: {0:c2}");
        }

        GridColumn colConcepto = view.Columns["Concepto"];
        if (colConcepto != null) colConcepto.Width = 320;
    }

    private void FrmReporteFlujoEfectivo_Load(object? sender, EventArgs e)
    {
        try
        {
            ReporteFiltros.CargarTiendas(_cboTiendas);
            ReporteFiltros.CargarCajas(_cboCajas, Array.Empty<int>());
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmReporteFlujoEfectivo) + ".Load",
                "No se pudieron cargar las tiendas y las cajas del filtro.", ex);
        }
    }

    // =========================================================
    //  CONSULTA
    // =========================================================

    private async void Consultar()
    {
        // Sólo corre si el botón está habilitado (no hay otra consulta en curso).
        if (!_btnConsultar.Enabled) return;

        // Un solo día se consulta con las dos fechas iguales; «Hasta» antes de «Desde» no cae. Le avisamos
        // y no consultamos nada.
        DateTime hoy = HorarioSistema.Ahora().Date;
        // An empty date editor falls back to today, so clearing both fields queries a single day.
        DateTime desde = _dtDesde.EditValue is DateTime fechaDesde ? fechaDesde.Date : hoy;
        DateTime hasta = _dtHasta.EditValue is DateTime fechaHasta ? fechaHasta.Date : hoy;
        // The two dates are compared after `.Date` has dropped the time. Equal dates are allowed
        // and mean one day.
        if (hasta < desde)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a consultar.",
                "Flujo de efectivo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The store condition is built twice because the sales queries filter on `v.IdTienda` and
        // the movements query on `mc.IdTienda`.
        var f = new Filtros(desde, hasta,
            ReporteFiltros.CandadoFranquicia("v.IdTienda", _cboTiendas),
            ReporteFiltros.CandadoFranquicia("mc.IdTienda", _cboTiendas),
            ReporteFiltros.Seleccionados(_cboCajas));

        // Disabling the button is what the guard at the top of `Consultar` relies on. If it stays
        // enabled, a second click starts an overlapping query.
        _btnConsultar.Enabled = false;
        _btnConsultar.Text = "Consultando…";
        UseWaitCursor = true;

        try
        {
            // Se lee en segundo plano; la pantalla sólo pinta al volver.
            FlujoEfectivoCalculo.Resultado r = await Task.Run(() => Leer(f));
            // The form can be closed while `Task.Run` is still working. Painting or showing an
            // error on a disposed form would throw, so the result is discarded.
            if (IsDisposed) return;   // el trabajo siguió; la pantalla se cerró a media consulta.
            Pintar(r);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            ErroresUi.Mostrar(this, nameof(FrmReporteFlujoEfectivo) + ".Consultar",
                "No se pudo generar el flujo de efectivo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
        }
        finally
        {
            // Restaura su estado si la pantalla sigue viva. Si ya se cerró, no toca nada.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _btnConsultar.Text = TextoConsultar;
                _btnConsultar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Lee las fuentes del flujo y delega el cálculo a <see cref="FlujoEfectivoCalculo"/>. Las columnas opcionales
    /// se detectan antes de armar cada consulta. Este método NO captura excepciones de esas lecturas —el llamador
    /// las convierte en el mensaje visible—.
    /// </summary>
    internal static FlujoEfectivoCalculo.Resultado Leer(Filtros f)
    {
        using SqlConnection cnn = SqlConnectionFactory.OpenNew();
        // A null transaction runs every read on its own. The overload that takes a connection lets
        // a caller reuse an open connection and transaction.
        return Leer(cnn, null, f);
    }

    internal static FlujoEfectivoCalculo.Resultado Leer(SqlConnection cnn, SqlTransaction? tx, Filtros f)
    {
        // Each optional column is checked once before the SQL is built, so the same code runs
        // against databases with and without these columns. Leaving out a check means a query
        // would name a column that may not exist.
        bool tienePagos = ReporteFiltros.ColExiste(cnn, "Pagos", "Tipo", tx);
        bool tienePagosFecha = ReporteFiltros.ColExiste(cnn, "Pagos", "Fecha", tx);
        bool tienePagosCobr = ReporteFiltros.ColExiste(cnn, "Pagos", "EsCobranza", tx);
        bool pagosTieneCaja = ReporteFiltros.ColExiste(cnn, "Pagos", "IdCaja", tx);
        bool ventasTieneCaja = ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja", tx);
        // Fecha del pago = la del pago capturado (`Pagos.Fecha`); si no, la de su venta.
        string fechaPago = tienePagosFecha ? "CAST(ISNULL(p.Fecha, v.Fecha) AS date)" : "CAST(v.Fecha AS date)";
        // La caja de una venta se lee (prioridad) de la del PAGO (`Pagos.IdCaja`: a la que entró el dinero); si no
        // trae, del TICKET (`Ventas.IdCaja`). El filtro de cajas actúa sobre esa caja.
        string? cajaCobro = pagosTieneCaja ? "p.IdCaja" : ventasTieneCaja ? "v.IdCaja" : null;
        // When neither `Pagos.IdCaja` nor `Ventas.IdCaja` exists, no cash-register condition is
        // added. Sales from every register are then read even if registers are picked in the
        // filter.
        string cajasVenta = cajaCobro != null ? ReporteFiltros.InClause(cajaCobro, f.Cajas) : string.Empty;

        // Ventas en efectivo: pagos con forma de pago en efectivo de ventas no canceladas.
        string efectivoTipos = tienePagos ? " AND ISNULL(p.Tipo, 'Pago') = 'Pago'" : string.Empty;   // fuera refunds
        string cobrEfectivo = tienePagosCobr ? " AND ISNULL(p.EsCobranza, 0) = 0" : string.Empty;       // fuera la cobranza de cartera
        // `f.CandadoVentas` and `cajasVenta` are pasted into the text as already-built fragments.
        // Only `@desde` and `@hasta` are sent as parameters.
        var efectivoVentas = Escalar(cnn, tx,
            $@"
                SELECT COUNT(*) AS N, ISNULL(SUM(p.Monto), 0) AS M
                FROM dbo.Pagos p
                INNER JOIN dbo.Ventas v      ON v.IdVenta = p.IdVenta
                INNER JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
                WHERE {FormasPagoFlags.ExprEsEfectivo("fp")}{efectivoTipos}{cobrEfectivo}
                  AND ISNULL(v.Cancelada, 0) = 0
                  AND {fechaPago} BETWEEN @desde AND @hasta{f.CandadoVentas}{cajasVenta}", f);

        // Cambios entregados: pagos tipo CAMBIO, sumados en valor absoluto.
        var cambiosEfectivo = tienePagos
            ? Escalar(cnn, tx,
                $@"
                    SELECT COUNT(*) AS N, ISNULL(SUM(ABS(p.Monto)), 0) AS M
                    FROM dbo.Pagos p
                    INNER JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
                    WHERE UPPER(ISNULL(p.Tipo, '')) = 'CAMBIO'
                      AND ISNULL(v.Cancelada, 0) = 0
                      AND {fechaPago} BETWEEN @desde AND @hasta{f.CandadoVentas}{cajasVenta}", f)
            : (0, 0m);     // sin `Pagos.Tipo` no hay cambios leídos

        // Movimientos de caja del periodo: se agrupan y se clasifican en `FlujoEfectivoCalculo`.
        var movimientos = LeerMovimientos(cnn, tx, f);

        // Catálogo de formas de pago.
        List<CorteCajaCalculo.FormaConfig> formas = CajaService.ObtenerCatalogoFormasPago(cnn, tx);

        return FlujoEfectivoCalculo.Armar(efectivoVentas, cambiosEfectivo, movimientos, formas);
    }

    /// <summary>
    /// Los movimientos de caja del periodo con forma de pago, motivo, origen, banderas, tipo y monto; lista vacía
    /// si la tabla no existe. Las filas se convierten con <c>CajaService.MovimientosDesdeFilas</c>.
    /// </summary>
    private static List<CorteCajaCalculo.MovtoCaja> LeerMovimientos(SqlConnection cnn, SqlTransaction? tx, Filtros f)
    {
        // When the table is missing, the result is an empty list rather than an error. Register
        // movements then add nothing to the report.
        if (!ReporteFiltros.TablaExiste(cnn, "movimientos_caja", tx))
            return new List<CorteCajaCalculo.MovtoCaja>();

        bool tieneLibro = FuenteLibroCaja.Disponible(cnn, tx);
        bool tieneOrigen = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "origen_documento", tx);
        bool tieneCobranza = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "es_cobranza", tx);
        bool tieneIdCaja = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "id_caja", tx);
        bool tieneIdTienda = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "id_tienda", tx);
        bool tieneAnticipo = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "es_anticipo", tx);
        bool tieneMonedero = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "es_monedero", tx);
        string fuenteMC = FuenteLibroCaja.Subconsulta("mc", tieneLibro, tieneOrigen, tieneCobranza, tieneIdCaja, tieneIdTienda, tieneAnticipo, tieneMonedero);

        string movSql =
            $@"
                SELECT mc.IdFormaPago, mc.Motivo, mc.Origen, mc.EsCobranza, mc.EsAnticipo, mc.EsMonedero, mc.Tipo, mc.Monto
                FROM {fuenteMC}
                WHERE CAST(mc.Fecha AS date) BETWEEN @desde AND @hasta{f.CandadoMovimientos}{ReporteFiltros.InClause("mc.IdCaja", f.Cajas)}";

        var dt = new DataTable();
        using (var cmd = new SqlCommand(movSql, cnn, tx))
        {
            // Both queries use a 60-second timeout. Long periods over many stores may need more.
            cmd.CommandTimeout = 60;
            cmd.Parameters.Add("@desde", SqlDbType.Date).Value = f.Desde;
            cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = f.Hasta;
            new SqlDataAdapter(cmd).Fill(dt);
        }
        // Las filas se convierten en movimientos en `CajaService`.
        return CajaService.MovimientosDesdeFilas(dt);
    }

    /// <summary>Devuelve (filas, monto) de una consulta escalar de dos columnas (N, M).</summary>
    private static (int Filas, decimal Monto) Escalar(SqlConnection cnn, SqlTransaction? tx, string sql, Filtros f)
    {
        using var cmd = new SqlCommand(sql, cnn, tx);
        cmd.CommandTimeout = 60;
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = f.Desde;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = f.Hasta;
        using var dr = cmd.ExecuteReader();
        // If the reader returns no row, the result is zero rows and zero amount. `ISNULL(SUM(...),
        // 0)` already turns an empty match into 0.
        if (!dr.Read()) return (0, 0m);
        int n = dr["N"] == DBNull.Value ? 0 : Convert.ToInt32(dr["N"]);
        decimal m = dr["M"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["M"]);
        return (n, m);
    }

    private void Pintar(FlujoEfectivoCalculo.Resultado r)
    {
        // `BeginDataUpdate` keeps the grid from redrawing after every added row. `EndDataUpdate`
        // sits in `finally` so the view is not left frozen if a row fails.
        view.BeginDataUpdate();
        try
        {
            _dt.Clear();
            foreach (FlujoEfectivoCalculo.Renglon c in r.Renglones)
            {
                // A row's effect is its amount with a sign from `Sentido`: "Entrada" keeps it,
                // "Salida" negates it, and any other value counts as zero. For example, an outflow
                // of 150.00 is stored as -150.00, so the footer sum nets it against the inflows.
                decimal efecto = c.Sentido == "Entrada" ? c.Monto
                               : c.Sentido == "Salida"  ? -c.Monto
                               : 0m;
                _dt.Rows.Add(c.Concepto, c.Sentido, c.Movimientos, c.Monto, efecto);
            }
        }
        finally { view.EndDataUpdate(); }

        // An empty result replaces the summary with a message instead of showing totals of zero.
        if (r.Renglones.Count == 0)
            lblResumen.Text = "No hubo movimientos de efectivo en el periodo y las cajas elegidas.";
        else
        {
            string txt = $"Entradas: {r.Entradas:c2}   ·   Salidas: {r.Salidas:c2}   ·   Efectivo neto: {r.Neto:c2}";
            // Movements with no payment method and movements whose type could not be read are
            // counted in the grouped rows but left out of the totals. Their count is added here so
            // the summary warns the user when something was left out.
            int noSumaron = r.SinForma + r.TipoNoLeido;   // lo que el agrupado contó y el Neto no incluyó
            if (noSumaron > 0) txt += $"   ·   {noSumaron:n0} movimiento(s) no se sumaron (ver «No se suma»)";
            lblResumen.Text = txt;
        }

    }

    // =========================================================
    //  HELPERS
    // =========================================================

    private static void Fecha(DateEdit d, DateTime val)
    {
        d.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        d.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        d.EditValue = val;
    }

    // =========================================================
    //  FILTROS
    // =========================================================

    internal sealed record Filtros(DateTime Desde, DateTime Hasta, string CandadoVentas, string CandadoMovimientos,
        List<int> Cajas);

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        barraFiltros = new PanelControl();
        lblResumen = new LabelControl();
        grid = new GridControl();
        view = new GridView();
        ((System.ComponentModel.ISupportInitialize)barraFiltros).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // barraFiltros
        //
        barraFiltros.Dock = DockStyle.Top;
        barraFiltros.Height = 84;
        barraFiltros.Name = "barraFiltros";
        barraFiltros.TabIndex = 0;
        //
        // lblResumen
        //
        lblResumen.Appearance.FontStyleDelta = FontStyle.Bold;
        lblResumen.Appearance.Options.UseFont = true;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
        lblResumen.Dock = DockStyle.Top;
        lblResumen.Height = 26;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(8, 4, 4, 4);
        lblResumen.TabIndex = 1;
        lblResumen.Text = TxtMegaMotivo;
        //
        // grid
        //
        grid.Dock = DockStyle.Fill;
        grid.MainView = view;
        grid.Name = "grid";
        grid.TabIndex = 2;
        grid.ViewCollection.AddRange(new BaseView[] { view });
        //
        // view
        //
        view.GridControl = grid;
        view.Name = "view";
        view.OptionsBehavior.Editable = false;
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteFlujoEfectivo
        //
        ClientSize = new Size(760, 540);
        Controls.Add(grid);
        Controls.Add(lblResumen);
        Controls.Add(barraFiltros);
        Name = "FrmReporteFlujoEfectivo";
        StartPosition = FormStartPosition.CenterParent;
        Text = TxtTitulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteFlujoEfectivo_Load;
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)barraFiltros).EndInit();
        ResumeLayout(false);
    }
}
