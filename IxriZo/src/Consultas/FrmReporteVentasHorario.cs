/*
 * Shows non-cancelled sales for a date range, grouped by hour of day or by day of the week, with
 * the number of sales, the total and the average ticket for each slot. On load it fills the store,
 * register, cashier and seller pickers, and changing the store selection reloads the registers.
 * Consultar checks the dates and copies every filter into a Filtros record on the UI thread. Leer
 * then runs on a worker thread with its own connection, checks which Ventas columns exist, builds
 * the SQL and returns a Lectura. Back on the UI thread, Pintar shows the table, or
 * MostrarSinVentas shows why there are no figures.
 */
using System.Data;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Franquicias;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Ventas por hora del día y por día de la semana (clásico): número de ventas, total y ticket
/// promedio del periodo, con filtros de tienda, caja, cajero y vendedor.
/// </summary>
public sealed class FrmReporteVentasHorario : XtraForm
{
    private const string Titulo = "Ventas por hora y día (clásico)";
    /// <summary>
    /// Restored as the button caption in Consultar's finally block, replacing the "Consultando…"
    /// text shown while a query runs.
    /// </summary>
    private const string TextoConsultar = "Consultar";

    // 0 = lunes … 6 = domingo (la semana empieza en lunes).
    private static readonly string[] DiasSemana = { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };

    /// <summary>
    /// Set before the await and cleared in finally, so a click that arrives while a query is in
    /// flight returns at once.
    /// </summary>
    private bool _consultando;

    private System.ComponentModel.IContainer components = null;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpDesde;
    private LabelControl lblDesde;
    private DateEdit dtDesde;
    private TableLayoutPanel tlpHasta;
    private LabelControl lblHasta;
    private DateEdit dtHasta;
    private RadioGroup rgModo;
    private TableLayoutPanel tlpTiendas;
    private LabelControl lblTiendas;
    private CheckedComboBoxEdit cboTiendas;
    private TableLayoutPanel tlpCajas;
    private LabelControl lblCajas;
    private CheckedComboBoxEdit cboCajas;
    private TableLayoutPanel tlpCajeros;
    private LabelControl lblCajeros;
    private CheckedComboBoxEdit cboCajeros;
    private TableLayoutPanel tlpVendedores;
    private LabelControl lblVendedores;
    private CheckedComboBoxEdit cboVendedores;
    private SimpleButton btnConsultar;
    private LabelControl lblEstado;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;

    public FrmReporteVentasHorario()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Arranca con el mes en curso: del 1 del mes a hoy.
        DateTime hoy = IxriZo.Configuracion.HorarioSistema.Ahora().Date;
        // If today is the 17th, the starting range runs from the 1st through the 17th of the same
        // month.
        dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1);
        dtHasta.EditValue = hoy;

        // Si los filtros no caben, la ventana se baja con una barra de scroll.
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteVentasHorario_Load(object sender, EventArgs e)
    {
        try
        {
            // Registers start with an empty store selection and are reloaded by
            // cboTiendas_EditValueChanged when the selection changes. All four loads share one
            // catch, so a failure stops the loads that follow it.
            ReporteFiltros.CargarTiendas(cboTiendas);
            ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());
            ReporteFiltros.CargarCajeros(cboCajeros);
            ReporteFiltros.CargarVendedores(cboVendedores);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteVentasHorario.Load", "No se pudieron cargar las tiendas, cajas, cajeros y vendedores del filtro.", ex);
        }
    }

    // ---------- filtros de acción ----------------------------------------------------------------

    private void cboTiendas_EditValueChanged(object? sender, EventArgs e) =>
        ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));

    /// <summary>
    /// Clearing the grid keeps the previous mode's rows from staying on screen under the new mode's
    /// heading. The next Consultar reads the mode again.
    /// </summary>
    private void rgModo_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Antes de Consultar no hay tabla que mostrar: dejar el aviso, no pintar una tabla vacía
        // con las columnas del modo anterior.
        if (grid.DataSource is null) return;
        grid.DataSource = null;
        Estado(PorHora() ? "Presione Consultar para ver las ventas por hora del día." : "Presione Consultar para ver las ventas por día de la semana.");
    }

    /// <summary>
    /// A null EditValue counts as hour mode, and any value other than "hora" means weekday mode.
    /// </summary>
    private bool PorHora() => (rgModo.EditValue?.ToString() ?? "hora") == "hora";

    // ---------- consulta -------------------------------------------------------------------------

    private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

    private async void Consultar()
    {
        if (_consultando) return; // el botón ya quedó deshabilitado; nunca entran dos a la vez

        // Both pattern checks also bind the chosen dates, so an empty picker stops the query
        // before any filter is read.
        if (dtDesde.EditValue is not DateTime pideDesde || dtHasta.EditValue is not DateTime pideHasta)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The time part is dropped because Leer treats Hasta as a whole day, using an exclusive
        // upper bound of Hasta plus one day.
        DateTime desde = pideDesde.Date;
        DateTime hasta = pideHasta.Date;
        if (hasta < desde)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every filter is read here, because Leer runs off the UI thread and must not touch
        // controls. Both store-lock variants and both no-sales reasons are prepared ahead of time,
        // since only Leer learns whether Ventas.IdTienda exists.
        bool porHora = PorHora();
        Filtros filtros = new(
            Desde: desde,
            Hasta: hasta,
            PorHora: porHora,
            CandadoConTienda: ReporteFiltros.CandadoFranquicia("v.IdTienda", cboTiendas),
            CandadoSinTienda: ReporteFiltros.CandadoFranquicia(null, cboTiendas),
            Cajas: ReporteFiltros.Seleccionados(cboCajas),
            Cajeros: ReporteFiltros.Seleccionados(cboCajeros),
            Vendedores: ReporteFiltros.Seleccionados(cboVendedores),
            MotivoConTienda: ReporteFiltros.MotivoSinVentas(hayColumnaTienda: true, cboTiendas),
            MotivoSinTienda: ReporteFiltros.MotivoSinVentas(hayColumnaTienda: false, cboTiendas));

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        UseWaitCursor = true;
        Estado("Consultando las ventas del periodo…");

        try
        {
            Lectura lectura = await Task.Run(() => Leer(filtros)); // el SQL va fuera del hilo de la UI
            // The form may have been closed during the await. In that case nothing is drawn onto
            // disposed controls.
            if (IsDisposed) return;

            if (lectura.SinVentas != MotivoSinCifras.Ninguno)
            {
                MostrarSinVentas(lectura.SinVentas, desde, hasta);
                return;
            }

            Pintar(lectura.Tabla, porHora);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // The grid is cleared so that earlier results don't sit next to an error message.
            grid.DataSource = null;
            // The folio that ErroresUi.Mostrar returns is repeated in the status line, together
            // with the period and the mode.
            string folio = ErroresUi.Mostrar(this, "FrmReporteVentasHorario.Consultar", "No se pudo consultar la venta por hora y día de la semana.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd} {(porHora ? "por hora" : "por día")}");
            Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.", ColorSemantico.Neutro);
        }
        finally
        {
            // The flag is reset even when the form is disposed. The controls are touched only
            // while the form is still alive.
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
    /// Runs on a worker thread and only reads the immutable Filtros record. Its column probes
    /// decide which filters take part in the SQL.
    /// </summary>
    private static Lectura Leer(Filtros f)
    {
        using SqlConnection cn = SqlConnectionFactory.OpenNew();

        bool tieneVtaIdTienda = ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda");
        // A reason other than Ninguno returns early without running the sales query. Lectura's
        // Tabla is then null, and Consultar checks SinVentas before touching it.
        MotivoSinCifras faltaTienda = tieneVtaIdTienda ? f.MotivoConTienda : f.MotivoSinTienda;
        if (faltaTienda != MotivoSinCifras.Ninguno)
            return new Lectura(null, faltaTienda);

        // El periodo cubre el día completo: desde medianoche y antes del día siguiente. Se compara
        // Ventas.Fecha directo (sin CONVERT(DATE, …)) para que lo aproveche el índice por fecha.
        string horaCol = ReporteFiltros.ColExiste(cn, "Ventas", "Hora") ? "v.Hora" : "v.Fecha";
        string candado = tieneVtaIdTienda ? f.CandadoConTienda : f.CandadoSinTienda;
        // The register and seller filters are dropped when their columns are missing. The cashier
        // filter is always applied to IdUsuario.
        string whereCaj = ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja") ? ReporteFiltros.InClause("v.IdCaja", f.Cajas) : "";
        string whereUsu = ReporteFiltros.InClause("v.IdUsuario", f.Cajeros);
        string whereVnd = ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor") ? ReporteFiltros.InClause("v.IdVendedor", f.Vendedores) : "";

        // Se agrupa por hora o por día de la semana; con @@DATEFIRST el día sale 0 = lunes sin
        // importar la configuración regional del servidor.
        string sql = f.PorHora
            ? $@"SELECT DATEPART(HOUR, {horaCol}) AS Orden, COUNT(*) AS NumVentas, SUM(ISNULL(v.Total,0)) AS Total
                         FROM dbo.Ventas v
                         WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta){candado}{whereCaj}{whereUsu}{whereVnd}
                         GROUP BY DATEPART(HOUR, {horaCol}) ORDER BY Orden"
            : $@"SELECT ((DATEPART(WEEKDAY, v.Fecha) + @@DATEFIRST + 5) % 7) AS Orden,
                                COUNT(*) AS NumVentas, SUM(ISNULL(v.Total,0)) AS Total
                         FROM dbo.Ventas v
                         WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta){candado}{whereCaj}{whereUsu}{whereVnd}
                         GROUP BY ((DATEPART(WEEKDAY, v.Fecha) + @@DATEFIRST + 5) % 7) ORDER BY Orden";

        using SqlCommand cmd = new(sql, cn);
        // The dates go in as date-only parameters. With Desde and Hasta on the same day, the WHERE
        // clause covers that day from midnight up to, but not including, the next midnight.
        cmd.Parameters.AddWithValue("@desde", f.Desde);
        cmd.Parameters.AddWithValue("@hasta", f.Hasta);

        // The raw rows are copied into a fixed-shape table, so the grid and the status totals
        // always see these four columns.
        DataTable raw = ConsultaSqlDiag.Llenar(cmd, nameof(FrmReporteVentasHorario));
        DataTable resultado = new();
        resultado.Columns.Add("Franja", typeof(string));
        resultado.Columns.Add("NumVentas", typeof(int));
        resultado.Columns.Add("Total", typeof(decimal));
        // The column name contains a space and must match the name that Pintar passes to Dinero.
        resultado.Columns.Add("Ticket Promedio", typeof(decimal));
        foreach (DataRow row in raw.Rows)
        {
            int orden = Convert.ToInt32(row["Orden"]);
            int num = Convert.ToInt32(row["NumVentas"]);
            // A NULL SUM becomes 0, so the average ticket and the footer never see DBNull.
            decimal total = row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);
            // In hour mode, an Orden of 9 shows as "09:00 - 09:59". In weekday mode with DATEFIRST
            // 7, Monday has WEEKDAY 2, so (2+7+5)%7 = 0 gives "Lunes" and Sunday gives (1+7+5)%7 =
            // 6, "Domingo". With DATEFIRST 1, Monday gives (1+1+5)%7 = 0. A value outside 0–6
            // shows as the bare number.
            string franja = f.PorHora ? $"{orden:00}:00 - {orden:00}:59" : (orden >= 0 && orden < 7 ? DiasSemana[orden] : orden.ToString());
            // The average is rounded to two decimals, so 3 sales worth 100 give 33.33. When the
            // count is zero it shows 0 instead of dividing.
            resultado.Rows.Add(franja, num, total, num > 0 ? decimal.Round(total / num, 2) : 0m);
        }
        return new Lectura(resultado, MotivoSinCifras.Ninguno);
    }

    private void MostrarSinVentas(MotivoSinCifras motivo, DateTime desde, DateTime hasta)
    {
        // The reason text comes from FranquiciaAlcance, and the period is added so the user can
        // see which range had no figures.
        grid.DataSource = null;
        Estado(
            FranquiciaAlcance.Aviso(motivo) + $"   ·   Periodo consultado: {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.",
            ColorSemantico.Neutro);
    }

    private void Pintar(DataTable dt, bool porHora)
    {
        // The table is bound even when it is empty, so the headers and footer still appear above
        // the empty-result message.
        grid.DataSource = dt;
        view.PopulateColumns(); // autocolumnas tal como salgan: cambiar el SELECT no obliga a tocar el grid
        // The column captions depend on the mode, so they are set again after each PopulateColumns
        // call.
        if (view.Columns["Franja"] is { } franja) franja.Caption = porHora ? "Hora" : "Día";
        Dinero("Total", "Total", conSuma: true);
        Dinero("Ticket Promedio", "Ticket promedio");
        if (view.Columns["NumVentas"] is { } num)
        {
            num.Caption = "# Ventas";
            num.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "NumVentas", "{0:n0}");
        }
        view.BestFitColumns();

        if (dt.Rows.Count == 0)
        {
            Estado("No hay ventas en el periodo y los filtros elegidos.");
            return;
        }
        // The status line adds up the rows itself. With rows of 2 sales for 50 and 3 sales for
        // 100, it reports 5 sales for $150.00.
        int totalVentas = 0;
        decimal totalDinero = 0m;
        foreach (DataRow row in dt.Rows)
        {
            totalVentas += Convert.ToInt32(row["NumVentas"]);
            totalDinero += Convert.ToDecimal(row["Total"]);
        }
        Estado($"{totalVentas:N0} ventas por {totalDinero:$#,##0.00} en el periodo, " +
               (porHora ? "repartidas por hora del día." : "repartidas por día de la semana."));
    }

    // ---------- helpers de UI --------------------------------------------------------------------

    private void Dinero(string campo, string titulo, bool conSuma = false)
    {
        // A column missing from the view is skipped silently.
        if (view.Columns[campo] is not { } col) return;
        col.Caption = titulo;
        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        col.DisplayFormat.FormatString = "$#,##0.00";
        if (conSuma) col.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
    }

    /// <summary>
    /// Without a tone, the label goes back to its default colours. This undoes any neutral tint
    /// left by an earlier error or no-sales message.
    /// </summary>
    private void Estado(string texto, System.Drawing.Color? tono = null)
    {
        lblEstado.Text = texto;
        if (tono is { } color)
        {
            (System.Drawing.Color fondo, System.Drawing.Color letra) = ColorSemantico.Suave(color);
            lblEstado.Appearance.BackColor = fondo;
            lblEstado.Appearance.ForeColor = letra;
            lblEstado.Appearance.Options.UseBackColor = true;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            lblEstado.Appearance.Options.UseBackColor = false;
            lblEstado.Appearance.Options.UseForeColor = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the designer container is disposed here. Controls added to the form are handled by
        // the base Dispose.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---------- diseño ---------------------------------------------------------------------------

    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpDesde = new TableLayoutPanel();
        lblDesde = new LabelControl();
        dtDesde = new DateEdit();
        tlpHasta = new TableLayoutPanel();
        lblHasta = new LabelControl();
        dtHasta = new DateEdit();
        rgModo = new RadioGroup();
        tlpTiendas = new TableLayoutPanel();
        lblTiendas = new LabelControl();
        cboTiendas = new CheckedComboBoxEdit();
        tlpCajas = new TableLayoutPanel();
        lblCajas = new LabelControl();
        cboCajas = new CheckedComboBoxEdit();
        tlpCajeros = new TableLayoutPanel();
        lblCajeros = new LabelControl();
        cboCajeros = new CheckedComboBoxEdit();
        tlpVendedores = new TableLayoutPanel();
        lblVendedores = new LabelControl();
        cboVendedores = new CheckedComboBoxEdit();
        btnConsultar = new SimpleButton();
        lblEstado = new LabelControl();
        grid = new DevExpress.XtraGrid.GridControl();
        view = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpFiltros.SuspendLayout();
        tlpDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).BeginInit();
        tlpHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)rgModo.Properties).BeginInit();
        tlpTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
        tlpCajas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
        tlpCajeros.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).BeginInit();
        tlpVendedores.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpDesde);
        flpFiltros.Controls.Add(tlpHasta);
        flpFiltros.Controls.Add(rgModo);
        flpFiltros.Controls.Add(tlpTiendas);
        flpFiltros.Controls.Add(tlpCajas);
        flpFiltros.Controls.Add(tlpCajeros);
        flpFiltros.Controls.Add(tlpVendedores);
        flpFiltros.Controls.Add(btnConsultar);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new Padding(8, 6, 8, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpDesde
        //
        tlpDesde.Anchor = AnchorStyles.Left;
        tlpDesde.AutoSize = true;
        tlpDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpDesde.ColumnCount = 2;
        tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpDesde.Controls.Add(lblDesde, 0, 0);
        tlpDesde.Controls.Add(dtDesde, 1, 0);
        tlpDesde.Margin = new Padding(0, 3, 12, 3);
        tlpDesde.Name = "tlpDesde";
        tlpDesde.RowCount = 1;
        tlpDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpDesde.TabIndex = 0;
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
        dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        dtDesde.Size = new System.Drawing.Size(120, 24);
        dtDesde.TabIndex = 1;
        //
        // tlpHasta
        //
        tlpHasta.Anchor = AnchorStyles.Left;
        tlpHasta.AutoSize = true;
        tlpHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpHasta.ColumnCount = 2;
        tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpHasta.Controls.Add(lblHasta, 0, 0);
        tlpHasta.Controls.Add(dtHasta, 1, 0);
        tlpHasta.Margin = new Padding(0, 3, 12, 3);
        tlpHasta.Name = "tlpHasta";
        tlpHasta.RowCount = 1;
        tlpHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpHasta.TabIndex = 1;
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
        dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
        dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
        dtHasta.Size = new System.Drawing.Size(120, 24);
        dtHasta.TabIndex = 1;
        //
        // rgModo
        //
        rgModo.Anchor = AnchorStyles.Left;
        rgModo.EditValue = "hora";
        rgModo.Margin = new Padding(0, 3, 12, 3);
        rgModo.Name = "rgModo";
        rgModo.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
        rgModo.Properties.Appearance.Options.UseBackColor = true;
        rgModo.Properties.Columns = 2;
        rgModo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
        {
            new DevExpress.XtraEditors.Controls.RadioGroupItem("hora", "Por hora del día"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem("dia", "Por día de la semana")
        });
        rgModo.Size = new System.Drawing.Size(300, 28);
        rgModo.TabIndex = 2;
        rgModo.SelectedIndexChanged += rgModo_SelectedIndexChanged;
        //
        // tlpTiendas
        //
        tlpTiendas.Anchor = AnchorStyles.Left;
        tlpTiendas.AutoSize = true;
        tlpTiendas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpTiendas.ColumnCount = 2;
        tlpTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTiendas.Controls.Add(lblTiendas, 0, 0);
        tlpTiendas.Controls.Add(cboTiendas, 1, 0);
        tlpTiendas.Margin = new Padding(0, 3, 12, 3);
        tlpTiendas.Name = "tlpTiendas";
        tlpTiendas.RowCount = 1;
        tlpTiendas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTiendas.TabIndex = 3;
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
        cboTiendas.Size = new System.Drawing.Size(280, 24);
        cboTiendas.TabIndex = 1;
        cboTiendas.EditValueChanged += cboTiendas_EditValueChanged;
        //
        // tlpCajas
        //
        tlpCajas.Anchor = AnchorStyles.Left;
        tlpCajas.AutoSize = true;
        tlpCajas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCajas.ColumnCount = 2;
        tlpCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCajas.Controls.Add(lblCajas, 0, 0);
        tlpCajas.Controls.Add(cboCajas, 1, 0);
        tlpCajas.Margin = new Padding(0, 3, 12, 3);
        tlpCajas.Name = "tlpCajas";
        tlpCajas.RowCount = 1;
        tlpCajas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCajas.TabIndex = 4;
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
        cboCajas.Size = new System.Drawing.Size(280, 24);
        cboCajas.TabIndex = 1;
        //
        // tlpCajeros
        //
        tlpCajeros.Anchor = AnchorStyles.Left;
        tlpCajeros.AutoSize = true;
        tlpCajeros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCajeros.ColumnCount = 2;
        tlpCajeros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCajeros.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCajeros.Controls.Add(lblCajeros, 0, 0);
        tlpCajeros.Controls.Add(cboCajeros, 1, 0);
        tlpCajeros.Margin = new Padding(0, 3, 12, 3);
        tlpCajeros.Name = "tlpCajeros";
        tlpCajeros.RowCount = 1;
        tlpCajeros.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCajeros.TabIndex = 5;
        //
        // lblCajeros
        //
        lblCajeros.Anchor = AnchorStyles.Left;
        lblCajeros.Margin = new Padding(0, 3, 6, 3);
        lblCajeros.Name = "lblCajeros";
        lblCajeros.TabIndex = 0;
        lblCajeros.Text = "Cajero:";
        //
        // cboCajeros
        //
        cboCajeros.Anchor = AnchorStyles.Left;
        cboCajeros.Margin = new Padding(0, 3, 0, 3);
        cboCajeros.Name = "cboCajeros";
        cboCajeros.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboCajeros.Size = new System.Drawing.Size(280, 24);
        cboCajeros.TabIndex = 1;
        //
        // tlpVendedores
        //
        tlpVendedores.Anchor = AnchorStyles.Left;
        tlpVendedores.AutoSize = true;
        tlpVendedores.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpVendedores.ColumnCount = 2;
        tlpVendedores.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpVendedores.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpVendedores.Controls.Add(lblVendedores, 0, 0);
        tlpVendedores.Controls.Add(cboVendedores, 1, 0);
        tlpVendedores.Margin = new Padding(0, 3, 12, 3);
        tlpVendedores.Name = "tlpVendedores";
        tlpVendedores.RowCount = 1;
        tlpVendedores.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpVendedores.TabIndex = 6;
        //
        // lblVendedores
        //
        lblVendedores.Anchor = AnchorStyles.Left;
        lblVendedores.Margin = new Padding(0, 3, 6, 3);
        lblVendedores.Name = "lblVendedores";
        lblVendedores.TabIndex = 0;
        lblVendedores.Text = "Vendedor:";
        //
        // cboVendedores
        //
        cboVendedores.Anchor = AnchorStyles.Left;
        cboVendedores.Margin = new Padding(0, 3, 0, 3);
        cboVendedores.Name = "cboVendedores";
        cboVendedores.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        cboVendedores.Size = new System.Drawing.Size(260, 24);
        cboVendedores.TabIndex = 1;
        //
        // btnConsultar
        //
        btnConsultar.Anchor = AnchorStyles.Left;
        btnConsultar.Margin = new Padding(0, 3, 12, 3);
        btnConsultar.Name = "btnConsultar";
        btnConsultar.Size = new System.Drawing.Size(110, 28);
        btnConsultar.TabIndex = 7;
        btnConsultar.Text = TextoConsultar;
        btnConsultar.Click += btnConsultar_Click;
        //
        // lblEstado
        //
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblEstado.Dock = DockStyle.Bottom;
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new Padding(10, 5, 10, 5);
        lblEstado.TabIndex = 2;
        lblEstado.Text = "Elija el periodo y presione Consultar.";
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
        view.OptionsView.ShowFooter = true;
        view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteVentasHorario
        //
        ClientSize = new System.Drawing.Size(760, 560);
        Controls.Add(grid);
        Controls.Add(flpFiltros);
        Controls.Add(lblEstado);
        Name = "FrmReporteVentasHorario";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteVentasHorario_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpDesde.ResumeLayout(false);
        tlpDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtDesde.Properties).EndInit();
        tlpHasta.ResumeLayout(false);
        tlpHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)dtHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)rgModo.Properties).EndInit();
        tlpTiendas.ResumeLayout(false);
        tlpTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
        tlpCajas.ResumeLayout(false);
        tlpCajas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
        tlpCajeros.ResumeLayout(false);
        tlpCajeros.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).EndInit();
        tlpVendedores.ResumeLayout(false);
        tlpVendedores.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// A snapshot of the form's filters, taken on the UI thread and then passed to the worker
    /// thread.
    /// </summary>
    private sealed record Filtros(
        DateTime Desde,
        DateTime Hasta,
        bool PorHora,
        string CandadoConTienda,
        string CandadoSinTienda,
        List<int> Cajas,
        List<int> Cajeros,
        List<int> Vendedores,
        MotivoSinCifras MotivoConTienda,
        MotivoSinCifras MotivoSinTienda);

    /// <summary>
    /// Leer returns a null Tabla only together with a SinVentas value other than Ninguno. Otherwise
    /// it returns a table with Ninguno.
    /// </summary>
    private sealed record Lectura(DataTable? Tabla, MotivoSinCifras SinVentas);
}
