/*
 * Lists the comprobantes of a date range that the code's own summary describes as not stamped. On
 * Consultar it checks both dates, then probes the database for which CFDI tables and columns
 * exist. Those flags are handed to CfdiPendientesSql.Construir, and the SQL it returns is read and
 * bound to the grid. Probing and reading each open their own connection on a pool thread.
 * _consultando and the disabled button stop a second query from starting while one runs, and each
 * await is followed by an IsDisposed check before controls are touched.
 */
using System.Data;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.Data;
using DevExpress.Utils;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Consultas;

public sealed partial class FrmReporteCfdiPendientes : XtraForm
{
    public FrmReporteCfdiPendientes()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// The default period is the last 30 days up to today by HorarioSistema's clock, both at
    /// midnight because .Date drops the time.
    /// </summary>
    private void ConfigurarUi()
    {
        var hoy = HorarioSistema.Ahora().Date;
        dtDesde.EditValue = hoy.AddDays(-30);
        dtHasta.EditValue = hoy;
        TemaTouch.AccionPrincipal(btnConsultar);
        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

    /// <summary>
    /// Being async void, any exception escaping here would not reach the caller, so the catch below
    /// handles every failure.
    /// </summary>
    private async void Consultar()
    {
        // Re-entry guard: a click while a query is running is ignored silently.
        if (_consultando) return;
        // A cleared editor leaves EditValue null, so the pattern match both extracts the dates and
        // rejects that case.
        if (dtDesde.EditValue is not DateTime fechaDesde || dtHasta.EditValue is not DateTime fechaHasta)
        {
            XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Only dates are compared, so a one-day period with Desde equal to Hasta is allowed.
        if (fechaHasta.Date < fechaDesde.Date)
        {
            XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var desde = fechaDesde.Date;
        var hasta = fechaHasta.Date;
        int tipo = cboTipo.SelectedIndex;

        _consultando = true;
        btnConsultar.Enabled = false;
        btnConsultar.Text = "Consultando…";
        lblResumen.Text = "Consultando…";
        UseWaitCursor = true;
        try
        {
            var sondeo = await Task.Run(Sondear);
            if (IsDisposed) return;

            if (!sondeo.HayFacturas && !sondeo.HayPagosCfdi)
            {
                VaciarRejilla();
                lblResumen.Text = "Esta base no tiene el esquema de CFDI (ni Facturas ni PagosCFDI): no hay nada que revisar.";
                return;
            }

            // Candado lets the builder request the franchise restriction from ReporteFiltros for
            // whatever column it names.
            var sql = CfdiPendientesSql.Construir(new CfdiPendientesSql.Opciones
            {
                HayFacturas = sondeo.HayFacturas, HayEstatusFactura = sondeo.HayEstatusFactura,
                HayPagosCfdi = sondeo.HayPagosCfdi, HayEstatusPago = sondeo.HayEstatusPago, Tipo = tipo,
                HayFacturaIdVenta = sondeo.HayFacturaIdVenta, HayFacturaOrigen = sondeo.HayFacturaOrigen,
                HayFacturasVentas = sondeo.HayFacturasVentas, HayVentasTienda = sondeo.HayVentasTienda,
                HayFacturaTienda = sondeo.HayFacturaTienda,
                HayVentas = sondeo.HayVentas, HayVentasFolio = sondeo.HayVentasFolio,
                HayDetalleComplementos = sondeo.HayDetalleComplementos,
                Candado = col => ReporteFiltros.CandadoFranquicia(col)
            });

            // An empty string from the builder means the chosen type cannot be queried with the
            // schema found.
            if (sql.Length == 0)
            {
                VaciarRejilla();
                lblResumen.Text = "El tipo elegido no existe en esta base.";
                return;
            }

            var dt = await Task.Run(() => Leer(sql, desde, hasta));
            if (IsDisposed) return;
            Pintar(dt);
        }
        catch (Exception ex)
        {
            // The form may have closed while the query ran, so no control is touched then.
            if (IsDisposed) return;
            VaciarRejilla();
            var folio = ErroresUi.Mostrar(this, "FrmReporteCfdiPendientes.Consultar",
                "No se pudieron revisar los CFDI pendientes de timbrar del periodo.", ex,
                $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, tipo {tipo}");
            lblResumen.Text = "No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.";
        }
        finally
        {
            // The flag is reset even after disposal; the button and cursor are restored only while
            // the form is alive.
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
    /// If neither Facturas.UUID nor PagosCFDI.UUID exists, the remaining probes are skipped. Flags
    /// about Facturas are ANDed with hf, so they stay false without Facturas.UUID even when the
    /// column exists. Arguments are positional and must follow the Sondeo parameter order.
    /// </summary>
    private static Sondeo Sondear()
    {
        using var con = SqlConnectionFactory.OpenNew();
        bool hf = ReporteFiltros.ColExiste(con, "Facturas", "UUID");
        bool he = ReporteFiltros.ColExiste(con, "Facturas", "Estatus");
        bool hp = ReporteFiltros.ColExiste(con, "PagosCFDI", "UUID");
        bool hep = hp && ReporteFiltros.ColExiste(con, "PagosCFDI", "Estatus");
        if (!hf && !hp)
            return new Sondeo(false, he, false, false, false, false, false, false, false, false, false, false);
        return new Sondeo(hf, he, hp, hep,
            hf && ReporteFiltros.ColExiste(con, "Facturas", "IdVenta"),
            hf && ReporteFiltros.ColExiste(con, "Facturas", "DocumentoOrigenId") && ReporteFiltros.ColExiste(con, "Facturas", "TipoDocumentoOrigen"),
            ReporteFiltros.ColExiste(con, "FacturasVentas", "IdVenta") && ReporteFiltros.ColExiste(con, "FacturasVentas", "IdFactura"),
            ReporteFiltros.ColExiste(con, "Ventas", "IdTienda"),
            hf && ReporteFiltros.ColExiste(con, "Facturas", "IdTienda"),
            ReporteFiltros.TablaExiste(con, "Ventas"), ReporteFiltros.ColExiste(con, "Ventas", "Folio"),
            ReporteFiltros.ColExiste(con, "PagosCFDIDetalle", "IdFactura"));
    }

    private static DataTable Leer(string sql, DateTime desde, DateTime hasta)
    {
        using var con = SqlConnectionFactory.OpenNew();
        using var cmd = new SqlCommand(sql, con);
        cmd.Parameters.AddWithValue("@desde", desde);
        cmd.Parameters.AddWithValue("@hasta", hasta);
        var dt = new DataTable();
        new SqlDataAdapter(cmd).Fill(dt);
        return dt;
    }

    /// <summary>
    /// Clearing the columns lets the next Pintar regenerate them from a different result shape.
    /// BeginUpdate and EndUpdate batch the change into one redraw.
    /// </summary>
    private void VaciarRejilla()
    {
        view.BeginUpdate();
        try
        {
            view.Columns.Clear();
            grid.DataSource = null;
        }
        finally { view.EndUpdate(); }
    }

    /// <summary>
    /// Columns come from whatever the SQL returned, so each named column is looked up and formatted
    /// only if present.
    /// </summary>
    private void Pintar(DataTable dt)
    {
        grid.DataSource = dt;
        view.PopulateColumns();
        Dinero("Total");
        var d = view.Columns["DiasSinTimbrar"]; if (d != null) d.Caption = "Días sin timbrar";
        var f = view.Columns["Fecha"];
        if (f != null) { f.DisplayFormat.FormatType = FormatType.DateTime; f.DisplayFormat.FormatString = "dd/MM/yyyy"; }
        view.BestFitColumns();

        // A count of 1234 prints as 1,234 under N0, with separators depending on the current
        // culture.
        lblResumen.Text = dt.Rows.Count == 0
            ? "No hay CFDI pendientes de timbrar en el periodo elegido. (Un comprobante ya timbrado no aparece aquí; para ver los timbrados, use la consulta de facturas.)"
            : $"{dt.Rows.Count:N0} comprobante(s) SIN TIMBRAR: existen en el sistema y el SAT no los tiene. " +
              "Cada uno tiene su folio consumido.";
        if (ReporteFiltros.HayCandadoDeFranquicia())
            lblResumen.Text += "  (Solo los comprobantes de ventas de sus tiendas.)";
    }

    /// <summary>
    /// Applies currency display and adds a Sum to the footer, which the designer turns on with
    /// ShowFooter. A missing column is skipped.
    /// </summary>
    private void Dinero(string campo)
    {
        var c = view.Columns[campo];
        if (c == null) return;
        c.DisplayFormat.FormatType = FormatType.Numeric;
        c.DisplayFormat.FormatString = "$#,##0.00";
        c.Summary.Add(DevExpress.Data.SummaryItemType.Sum, campo, "{0:$#,##0.00}");
    }

    /// <summary>
    /// Positional record of schema probe results; the constructor calls in Sondear depend on this
    /// field order.
    /// </summary>
    private sealed record Sondeo(
        bool HayFacturas,
        bool HayEstatusFactura,
        bool HayPagosCfdi,
        bool HayEstatusPago,
        bool HayFacturaIdVenta,
        bool HayFacturaOrigen,
        bool HayFacturasVentas,
        bool HayVentasTienda,
        bool HayFacturaTienda,
        bool HayVentas,
        bool HayVentasFolio,
        bool HayDetalleComplementos);
}
