/*
 * Lists the inventory movements of a date range grouped by type, putting transfers on their own
 * row when the database records each movement's origin. The constructor presets a default period
 * from the system clock, and Load fills the warehouse filter. Consultar validates the dates and
 * builds the franchise and warehouse filter on the UI thread. It then runs Leer on a worker
 * thread, and Pintar binds the returned table and writes the status band. The _consultando flag
 * and the disabled button keep one query in flight at a time.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;

namespace IxriZo.Consultas;

/// <summary>
/// «Qué se movió del almacén, por tipo»: los MOVIMIENTOS DE INVENTARIO del periodo
/// agrupados por tipo, con movimientos, artículos, unidades y documentos.
///
/// El TRASPASO va APARTE a propósito: esa mercancía no entró ni salió de la empresa,
/// solo cambió de almacén.
/// </summary>
public sealed partial class FrmReporteTotalesTipoMovimiento : XtraForm
{
    private const string Titulo = "Qué se movió del almacén, por tipo";
    private const string TextoConsultar = "Consultar";
    /// <summary>
    /// True while a query is running, so repeated clicks return early; it is cleared in the finally
    /// block even when the query fails.
    /// </summary>
    private bool _consultando;

    public FrmReporteTotalesTipoMovimiento()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    // Periodo según la hora del sistema, no DateTime.Today.
    private void ConfigurarUi()
    {
        DateTime hoy = Configuracion.HorarioSistema.Ahora().Date;
        // Both ends are date-only values; the default period starts 30 days before today and ends
        // today.
        dtDesde.EditValue = hoy.AddDays(-30);
        dtHasta.EditValue = hoy;
        Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void FrmReporteTotalesTipoMovimiento_Load(object sender, EventArgs e)
    {
        // A failure here is reported and swallowed, so the form still opens and can be used.
        try { ReporteFiltros.CargarAlmacenes(cboAlmacenes); }
        catch (Exception ex) { Diagnostico.ErroresUi.Mostrar(this, nameof(FrmReporteTotalesTipoMovimiento) + ".Load", "No se pudieron cargar los almacenes del filtro.", ex); }
    }

    private void btnConsultar_Click(object sender, EventArgs e)
    {
        Consultar();
    }

    private async void Consultar()
    {
        if (_consultando)
            return;
        // A cleared editor leaves EditValue null, which fails the pattern match and lands here.
        if (dtDesde.EditValue is not DateTime d || dtHasta.EditValue is not DateTime h)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Times are dropped so both the comparison and the query parameters work by whole days.
        DateTime desde = d.Date, hasta = h.Date;
        if (hasta < desde)
        {
            XtraMessageBox.Show(this,
                "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Candado de FRANQUICIA + filtro del ALMACÉN.
        string filtroAlm = ReporteFiltros.CandadoFranquicia(null, null, "m.id_almacen", cboAlmacenes, true);

        // The button, cursor and status text change before the await, so the user sees the busy
        // state while the worker runs.
        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        UseWaitCursor = true;
        Estado("Consultando los movimientos del almacén…");
        try
        {
            // Ida y vuelta FUERA del hilo de la UI.
            (DataTable dt, bool hayOrigen) = await Task.Run(() => Leer(desde, hasta, filtroAlm));
            // The form may have been closed while awaiting; painting a disposed grid would throw.
            if (IsDisposed)
                return;
            Pintar(dt, hayOrigen);
        }
        catch (Exception ex)
        {
            if (IsDisposed)
                return;
            // Clears the previous result so stale rows aren't shown next to the error message.
            grid.DataSource = null;
            string folio = Diagnostico.ErroresUi.Mostrar(this, nameof(FrmReporteTotalesTipoMovimiento) + ".Consultar",
                "No se pudo consultar qué se movió del almacén.", ex, $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            Estado("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.", Helpers.ColorSemantico.Neutro);
        }
        finally
        {
            _consultando = false;
            // The flag is always reset, but the controls are only restored while the form still
            // exists.
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                btnConsultar.Text = TextoConsultar;
                btnConsultar.Enabled = true;
            }
        }
    }

    private static (DataTable, bool hayOrigen) Leer(DateTime desde, DateTime hasta, string filtroAlm)
    {
        // The connection is opened on the worker thread and disposed when Leer returns.
        using var cn = Helpers.SqlConnectionFactory.OpenNew();

        // El origen del movimiento (movimientos_inventario.origen_documento) permite
        // apartar los TRASPASOS en un renglón propio. Bases sin esa columna: se lee
        // igual, sin traspasos y con aviso explícito en la pantalla.
        bool hayOrigen = ReporteFiltros.ColExiste(cn, "movimientos_inventario", "origen_documento");
        // A null reference tells the SQL builder that no origin column is available.
        string refOrigen = hayOrigen ? "m.origen_documento" : null;

        string sql = TotalesTipoMovimientoSql.Construir(refOrigen, filtroAlm);

        var dt = new DataTable();
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@desde", desde);
        cmd.Parameters.AddWithValue("@hasta", hasta);
        new SqlDataAdapter(cmd).Fill(dt);
        return (dt, hayOrigen);
    }

    private void Pintar(DataTable dt, bool hayOrigen)
    {
        grid.DataSource = dt;
        // PopulateColumns rebuilds the columns from the table, so the captions, formats and footer
        // sums below are reapplied after every query.
        view.PopulateColumns();

        // A column missing from the result simply fails the pattern match and is left alone.
        if (view.Columns["TipoMovimiento"] is GridColumn c)
            c.Caption = "Tipo de movimiento";
        Numero("Movimientos");
        Numero("Articulos");
        Numero("Documentos");
        if (view.Columns["Unidades"] is GridColumn u)
        {
            u.DisplayFormat.FormatType = FormatType.Numeric;
            // Units get four decimals, while the counting columns in Numero use none.
            u.DisplayFormat.FormatString = "n4";
            u.Summary.Add(DevExpress.Data.SummaryItemType.Sum, "Unidades", "{0:n4}");
        }
        view.BestFitColumns();

        // The missing-origin warning takes priority; an empty result only appends its note to it,
        // and the normal summary is skipped.
        if (!hayOrigen)
        {
            Estado("⚠ Esta base no guarda el origen del movimiento: los TRASPASOS no se pueden separar y se están contando como venta y como ajuste."
                + (dt.Rows.Count == 0 ? "   ⚠ No hay movimientos en el periodo y el almacén elegidos." : ""), Helpers.ColorSemantico.Alerta);
            return;
        }

        if (dt.Rows.Count == 0)
        {
            Estado("No hay movimientos en el periodo y el almacén elegidos.");
            return;
        }

        // Each row is one movement type, so four rows read as "4 tipo(s) de movimiento".
        Estado(
            $"{dt.Rows.Count:N0} tipo(s) de movimiento. El TRASPASO va aparte: esa mercancía " +
            "no entró ni salió de la empresa, solo cambió de almacén.");
    }

    private void Numero(string campo)
    {
        if (view.Columns[campo] is GridColumn c)
        {
            c.DisplayFormat.FormatType = FormatType.Numeric;
            c.DisplayFormat.FormatString = "n0";
            // The sum appears in the grid footer, which the view shows.
            c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:n0}");
        }
    }

    /// <summary>
    /// Muestra el mensaje en la banda de estado; con tono, la pinta con el color
    /// suave correspondiente, y sin tono deja los colores por defecto.
    /// </summary>
    private void Estado(string texto, Color? tono = null)
    {
        lblEstado.Text = texto;
        if (tono is { } c)
        {
            var (fondo, letra) = Helpers.ColorSemantico.Suave(c);
            lblEstado.Appearance.BackColor = fondo;
            lblEstado.Appearance.ForeColor = letra;
            lblEstado.Appearance.Options.UseBackColor = true;
            lblEstado.Appearance.Options.UseForeColor = true;
        }
        else
        {
            // Switching the flags off drops any tone left by an earlier call, so a plain message
            // returns to the default colors.
            lblEstado.Appearance.Options.UseBackColor = false;
            lblEstado.Appearance.Options.UseForeColor = false;
        }
    }
}
