/*
 * Shows a cash-register closing report in a form: for a date range and an optional set of stores
 * and registers, it lists each closing with its amounts by payment method, credit given,
 * collections and cash difference, and can export the grid to Excel. On Load the store filter is
 * filled, then the register filter is filled from the checked stores. Consultar checks the dates,
 * builds SQL filter text from the combos on the UI thread, and runs Leer on a background thread.
 * Leer opens one connection, runs several queries and merges their results into one DataTable,
 * which Pintar binds and formats. The _consultando flag blocks a second query until the first
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
namespace IxriZo.Consultas;

public sealed class FrmReporteCortesCaja : XtraForm
{
    private const string Titulo = "Corte de Caja";
    private const string TextoConsultar = "Consultar";
    /// <summary>
    /// Composite format for the footer sums that Hdv adds to each money column; the {0} slot
    /// receives the summed value.
    /// </summary>
    private const string FormatoDineroPie = "{0:$#,##0.00}";

    /// <summary>
    /// True from just before the background read until the finally block in Consultar. A click that
    /// arrives meanwhile returns at once, so two reads never overlap.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// Raised while the store combo is being filled on Load, so its EditValueChanged handler does
    /// not reload the registers halfway through. Load then reloads them once.
    /// </summary>
    private bool _cargandoCatalogos;

    // ----- Designer-style instance fields -----
    private System.ComponentModel.IContainer components = null;
    private FlowLayoutPanel flpFiltros;
    private TableLayoutPanel tlpCeldaDesde;
    private DevExpress.XtraEditors.LabelControl lblDesde;
    private DevExpress.XtraEditors.DateEdit _dtDesde;
    private TableLayoutPanel tlpCeldaHasta;
    private DevExpress.XtraEditors.LabelControl lblHasta;
    private DevExpress.XtraEditors.DateEdit _dtHasta;
    private TableLayoutPanel tlpCeldaTiendas;
    private DevExpress.XtraEditors.LabelControl lblTiendas;
    private DevExpress.XtraEditors.CheckedComboBoxEdit _cboTiendas;
    private TableLayoutPanel tlpCeldaCajas;
    private DevExpress.XtraEditors.LabelControl lblCajas;
    private DevExpress.XtraEditors.CheckedComboBoxEdit _cboCajas;
    private DevExpress.XtraEditors.SimpleButton _btnConsultar;
    private DevExpress.XtraEditors.SimpleButton _btnExcel;
    private DevExpress.XtraEditors.LabelControl _lblEstado;
    private DevExpress.XtraGrid.GridControl _grid;
    private DevExpress.XtraGrid.Views.Grid.GridView _view;

    public FrmReporteCortesCaja()
    {
        // The controls must exist before ConfigurarUi sets their values and hooks their events.
        InitializeComponent();
        ConfigurarUi();
    }

    // ----- UI config -----

    private void ConfigurarUi()
    {
        // Default period runs from the first day of the previous month through today. For example,
        // on the 15th of a month, Desde becomes day 1 of the month before and Hasta becomes the
        // 15th.
        var hoy = HorarioSistema.Ahora().Date;
        _dtDesde.EditValue = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-1);
        _dtHasta.EditValue = hoy;

        // Colors only the Diferencia cells; see View_RowCellStyle.
        _view.RowCellStyle += View_RowCellStyle;

        UiReflujo.ScrollCuandoNoCabe(this, 180);
    }

    // ----- events -----

    private void FrmReporteCortesCaja_Load(object sender, EventArgs e)
    {
        try
        {
            _cargandoCatalogos = true;
            // The finally clears the flag even when filling fails, so later store changes still
            // reload the registers. Any failure here or in CargarCajas ends in the single message
            // below.
            try { ReporteFiltros.CargarTiendas(_cboTiendas); }
            finally { _cargandoCatalogos = false; }
            CargarCajas();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteCortesCaja.Load", "No se pudieron cargar las tiendas y las cajas del filtro.", ex);
        }
    }

    private void CboTiendas_EditValueChanged(object sender, EventArgs e)
    {
        // Ignores the changes caused by filling the catalog itself.
        if (_cargandoCatalogos) return;
        CargarCajas();
    }

    /// <summary>
    /// (Re)carga el combo de cajas acotándolas a las tiendas marcadas. Sin caja marcada,
    /// la consulta incluye todas las cajas de las tiendas elegidas.
    /// </summary>
    private void CargarCajas()
    {
        try
        {
            // Checked store ids are joined into an IN list. For example, ids 3 and 7 give " AND
            // IdTienda IN (3,7)". With no store checked the fragment is empty and every active
            // register is listed.
            var idsTiendas = ReporteFiltros.Seleccionados(_cboTiendas);
            var filtroTienda = idsTiendas.Count > 0
                ? " AND IdTienda IN (" + string.Join(",", idsTiendas) + ")"
                : "";
            var dt = new DataTable();
            // A register with a blank description is listed as "Caja " plus its NumeroCaja, or
            // plus its IdCaja when NumeroCaja is null. The list is sorted by that display name.
            using (var cnn = SqlConnectionFactory.OpenNew("CargarCajas", "Consultas/FrmReporteCortesCaja.cs"))
            using (var da = new SqlDataAdapter(
                "SELECT IdCaja AS Id, " +
                "ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(Descripcion,''))),''), 'Caja ' + CAST(ISNULL(NumeroCaja,IdCaja) AS NVARCHAR(10))) AS Nombre " +
                "FROM dbo.Cajas WHERE ISNULL(Activo,1)=1" + filtroTienda + " ORDER BY Nombre", cnn))
            {
                da.Fill(dt);
            }
            _cboCajas.Properties.DataSource = dt;
            _cboCajas.Properties.DisplayMember = "Nombre";
            _cboCajas.Properties.ValueMember = "Id";
            // Clearing the value drops any registers checked for the previous set of stores, so a
            // stale register id is never sent with a new store filter.
            _cboCajas.EditValue = null;
        }
        catch (Exception ex)
        {
            // On failure the combo is left empty, which matches the no-register-checked case that
            // the message describes.
            _cboCajas.Properties.DataSource = null;
            _cboCajas.EditValue = null;
            ErroresUi.Mostrar(this, "FrmReporteCortesCaja.Cajas",
                "No se pudieron cargar las cajas del filtro. Sin caja marcada, la consulta incluye todas las cajas de las tiendas elegidas.", ex);
        }
    }

    private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();
    private void BtnExcel_Click(object sender, EventArgs e) => ExportarExcel();

    // ----- async query -----

    private async void Consultar()
    {
        // Re-entry guard; see _consultando.
        if (_consultando) return;

        // An editor with no date holds null, which fails the pattern, so the user is asked for
        // both dates.
        if (_dtDesde.EditValue is not DateTime dtDesde || _dtHasta.EditValue is not DateTime dtHasta)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "Elija las fechas «Desde» y «Hasta» y vuelva a presionar Consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Times are dropped; both bounds are whole days and the SQL compares dates inclusively.
        var desde = dtDesde.Date;
        var hasta = dtHasta.Date;
        if (hasta < desde)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "La fecha «Hasta» es anterior a la fecha «Desde». Corrija el periodo y vuelva a consultar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The flag is set before the await so a second click during the read is rejected. The
        // finally block always resets it and restores the controls.
        _consultando = true;
        PonerConsultando(true);

        try
        {
            // The filter fragments read the combos, so they are built here on the UI thread. The
            // lambda passed to Task.Run receives only plain strings and dates and never touches a
            // control.
            var fT = ReporteFiltros.FiltroTiendaCandado("cc.IdTienda", _cboTiendas);
            var idsCajas = ReporteFiltros.Seleccionados(_cboCajas);
            var fC = idsCajas.Count > 0
                ? " AND cc.IdCaja IN (" + string.Join(",", idsCajas) + ")"
                : "";

            // --- Query en background (ADO.NET clásico, sin EF) ---
            var resultado = await Task.Run(() => Leer(desde, hasta, fT, fC));

            // The form may have been closed while the read was running; in that case there is
            // nothing to paint.
            if (IsDisposed) return;

            Pintar(resultado, desde, hasta);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // Clears the previous result so the grid never shows rows from an earlier period under
            // an error message.
            _grid.DataSource = null;
            _view.Columns.Clear();
            var completo = ErroresUi.Mostrar(this, "FrmReporteCortesCaja.Consultar", "No se pudieron consultar los cortes de caja del periodo.",
                ex, $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
            // The value that ErroresUi.Mostrar returns is quoted to the user as the folio of the
            // error.
            Estado("No se pudo consultar (folio " + completo + "). Revise la conexión y vuelva a presionar Consultar.", true);
        }
        finally
        {
            _consultando = false;
            if (!IsDisposed) PonerConsultando(false);
        }
    }

    private void PonerConsultando(bool consultando)
    {
        // Disabling the whole filter panel also disables both buttons, because Consultar and
        // Exportar Excel sit inside it.
        flpFiltros.Enabled = !consultando;
        _btnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
        UseWaitCursor = consultando;
        if (consultando) Estado("Consultando los cortes de caja del periodo…", false);
    }

    private void Estado(string texto, bool neutro)
    {
        // With neutro false, UseForeColor is switched off, so the label falls back to its default
        // color. The neutral color stays stored but is not used.
        _lblEstado.Text = texto;
        if (neutro) _lblEstado.Appearance.ForeColor = ColorSemantico.Neutro;
        _lblEstado.Appearance.Options.UseForeColor = neutro;
    }

    // ----- lectura (background) -----

    private static ResultadoCortes Leer(DateTime desde, DateTime hasta, string fT, string fC)
    {
        // Runs on a worker thread. Every query and schema probe below shares this one connection,
        // which is disposed when Leer returns.
        using var cnn = SqlConnectionFactory.OpenNew("Leer", "Consultas/FrmReporteCortesCaja.cs");

        // Each probe checks whether a column exists in the connected database. When one is
        // missing, its expression is replaced by a fallback, so the same report runs against
        // databases with different columns.
        var tieneCajero  = ReporteFiltros.ColExiste(cnn, "CorteCaja",  "IdCajero");
        var tieneIncr    = ReporteFiltros.ColExiste(cnn, "CorteCaja",  "Incrementos");
        var tieneHoraFin = ReporteFiltros.ColExiste(cnn, "CorteCaja",  "HoraFin");
        var pagosIdCaja  = ReporteFiltros.ColExiste(cnn, "Pagos",      "IdCaja");
        var pagosFecha   = ReporteFiltros.ColExiste(cnn, "Pagos",      "Fecha");
        var ventasHora   = ReporteFiltros.ColExiste(cnn, "Ventas",     "Hora");

        // The displayed date uses the opening or closing expression only when HoraFin exists;
        // otherwise it is the plain closing date. The WHERE clause below always uses
        // ExprFechaLista.
        var exprFecha = tieneHoraFin ? ExprFechaLista(cnn) : "CAST(cc.Fecha AS datetime)";

        // Without IdCajero there is no user join and Cajero is an empty string. Without
        // Incrementos the column is zero.
        var joinCajero = tieneCajero
            ? " LEFT JOIN dbo.Usuarios u ON u.IdUsuario = cc.IdCajero" : "";
        var nombreCajero = tieneCajero ? "ISNULL(u.Nombre,'')" : "''";
        var exprIncr = tieneIncr ? "cc.Incrementos" : "CAST(0 AS decimal(18,2))";

        // Returns one row per closing. A blank Folio becomes "CC-" plus the id. The closing's date
        // must fall inclusively between @desde and @hasta, and the store and register fragments
        // are appended as they are. Rows are sorted newest first, with IdCorteCaja breaking ties.
        var sql = $@"
                    SELECT cc.IdCorteCaja AS IdCorte,
                           ISNULL(NULLIF(LTRIM(RTRIM(cc.Folio)),''), 'CC-'+CAST(cc.IdCorteCaja AS NVARCHAR(12))) AS Folio,
                           {exprFecha} AS Fecha,
                           ISNULL(t.Nombre,'') AS Tienda,
                           ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(caj.Descripcion,''))),''),'Caja '+CAST(ISNULL(caj.NumeroCaja,cc.IdCaja) AS NVARCHAR(10))) AS Caja,
                           {nombreCajero} AS Cajero,
                           cc.FondoInicial     AS Fondo,
                           cc.TotalVentas      AS TotalVentas,
                           cc.Retiros          AS Retiros,
                           {exprIncr}           AS Incrementos,
                           cc.EfectivoEsperado AS EfectivoEsperado,
                           cc.EfectivoReal     AS EfectivoReal,
                           cc.Diferencia       AS Diferencia
                    FROM dbo.CorteCaja cc
                    LEFT JOIN dbo.Tiendas t   ON t.IdTienda = cc.IdTienda
                    LEFT JOIN dbo.Cajas   caj ON caj.IdCaja = cc.IdCaja{joinCajero}
                    WHERE CAST({ExprFechaLista(cnn)} AS DATE) BETWEEN @desde AND @hasta{fT}{fC}
                    ORDER BY {exprFecha} DESC, cc.IdCorteCaja DESC";

        DataTable meta;
        using (var cmd = new SqlCommand(sql, cnn))
        {
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
            meta = ConsultaSqlDiag.Llenar(cmd, "FrmReporteCortesCaja");
        }

        // Desglose por forma de pago de lo cobrado en el turno: cada pago cae en la
        // caja de su propio registro.
        var tsP = pagosFecha
            ? $"ISNULL(p.Fecha, {VentaTs("v", ventasHora)})"
            : VentaTs("v", ventasHora);
        // When payments record a register, a payment counts only for the closing of that same
        // register. A closing whose IdCaja is null becomes 0 in the CTE and accepts any register
        // of its store.
        var joinCajaPago = pagosIdCaja
            ? " AND (c.IdCaja = 0 OR p.IdCaja = c.IdCaja)" : "";

        // CTE C repeats the main query's selection of closings together with each shift's opening
        // and closing times. Each non-cancelled payment of type 'Pago' (a null type counts as
        // 'Pago') is matched to a closing of the same store whose window holds its timestamp, both
        // ends included, and is summed per closing and per method name. The v.Fecha bounds keep
        // only sales dated from one day before the earliest opening to one day after the latest
        // closing.
        var refund = $@"
                    ;WITH C AS (
                        SELECT cc.IdCorteCaja AS IdCorte,
                               cc.IdTienda AS IdTienda,
                               ISNULL(cc.IdCaja,0) AS IdCaja,
                               {ExprApertura(cnn)} AS Apertura,
                               {ExprCierre(cnn)} AS Cierre
                        FROM dbo.CorteCaja cc
                        WHERE CAST({ExprFechaLista(cnn)} AS DATE) BETWEEN @desde AND @hasta{fT}{fC}
                    )
                    SELECT c.IdCorte AS IdCorte, fp.Nombre AS Forma, ISNULL(SUM(p.Monto),0) AS Total
                    FROM dbo.Pagos p
                    INNER JOIN dbo.Ventas v      ON v.IdVenta = p.IdVenta AND ISNULL(v.Cancelada,0)=0
                    INNER JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
                    INNER JOIN C c ON c.IdTienda = v.IdTienda{joinCajaPago}
                                  AND {tsP} >= c.Apertura
                                  AND {tsP} <= c.Cierre
                    WHERE ISNULL(p.Tipo,'Pago') = 'Pago'
                      AND v.Fecha >= (SELECT DATEADD(DAY,-1,CAST(MIN(c2.Apertura) AS DATE)) FROM C c2)
                          AND v.Fecha <= (SELECT DATEADD(DAY,1,CAST(MAX(c2.Cierre) AS DATE)) FROM C c2)
                    GROUP BY c.IdCorte, fp.Nombre";

        // Key is (closing id, trimmed method name) and the value is the summed amount. formas
        // gathers each distinct method name once.
        var recibido = new Dictionary<(int, string), decimal>();
        var formas = new List<string>();
        using (var cmd = new SqlCommand(refund, cnn))
        {
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var idCorte = Convert.ToInt32(rd["IdCorte"]);
                var nombreForma = rd["Forma"]?.ToString()?.Trim() ?? "";
                // A null or blank method name is grouped under "(Sin forma)".
                if (nombreForma.Length == 0) nombreForma = "(Sin forma)";
                var monto = rd["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Total"]);
                recibido[(idCorte, nombreForma)] = monto;
                if (!formas.Contains(nombreForma)) formas.Add(nombreForma);
            }
        }

        // Columnas extra de contexto:
        //  · A crédito (fiado) — lo aporta CreditoOtorgadoCalculo por cada turno.
        //  · Cobranza          — incrementos de cobranza del turno.
        var creditoPorCorte = ObtenerCreditoPorCorte(cnn, desde, hasta, fT, fC,
            tsP, joinCajaPago, ventasHora, pagosIdCaja);
        var cobranzaPorCorte = ObtenerCobranzaPorCorte(cnn, desde, hasta, fT, fC,
            out var motivoSinCobranza);

        // Sorted only after all readers are closed. This order sets both the method columns in the
        // table and the order in which FormatearGrid formats them.
        formas.Sort(StringComparer.CurrentCultureIgnoreCase);
        return new ResultadoCortes
        {
            Tabla = ConstruirTabla(meta, recibido, formas, creditoPorCorte, cobranzaPorCorte),
            Formas = formas,
            CreditoVacio = creditoPorCorte == null ? "no se pudo leer" : null,
            CobranzaVacia = motivoSinCobranza
        };
    }

    /// <summary>
    /// Both helpers pass the alias "cc", so every query that uses them must alias dbo.CorteCaja as
    /// cc. The connection argument is passed along and not used.
    /// </summary>
    private static string ExprApertura(Microsoft.Data.SqlClient.SqlConnection cnn)
        => CajaService.ExprAperturaTurno("cc");

    private static string ExprCierre(Microsoft.Data.SqlClient.SqlConnection cnn)
        => CajaService.ExprCierreTurno("cc");

    /// <summary>Fecha/hora visible del corte: apertura si está ABIERTO, cierre si no.</summary>
    private static string ExprFechaLista(Microsoft.Data.SqlClient.SqlConnection cnn)
        => $"CASE WHEN cc.Estatus = N'Abierta' THEN {CajaService.ExprAperturaTurno("cc")} ELSE {CajaService.ExprCierreTurno("cc")} END";

    /// <summary>Timestamp de la venta: su Fecha con Hora real.</summary>
    private static string VentaTs(string alias, bool tieneHora)
        => tieneHora
            ? $"(CAST({alias}.Fecha AS datetime) + CAST(ISNULL({alias}.Hora, CAST('00:00:00' AS time)) AS datetime))"
            : $"CAST({alias}.Fecha AS datetime)";

    /// <summary>
    /// Crédito otorgado por turno («venta al fiado»); null = no se pudo leer.
    /// </summary>
    private static Dictionary<int, decimal> ObtenerCreditoPorCorte(Microsoft.Data.SqlClient.SqlConnection cnn,
        DateTime desde, DateTime hasta, string filtroTienda, string filtroCaja,
        string tsPago, string joinCajaPago, bool ventasTieneHora, bool pagosTieneIdCaja)
    {
        // The SQL returns the sales still owed at each shift's close. They are grouped here by
        // closing, and CreditoOtorgadoCalculo.Calcular turns each group into that closing's credit
        // figure. Any exception is logged and null is returned, which marks the credit column as
        // unreadable.
        var porCorte = new Dictionary<int, decimal>();
        try
        {
            var tsV = VentaTs("v", ventasTieneHora);
            // A sale is tied to a register only when both Pagos and Ventas have IdCaja. A closing
            // with register 0 accepts every register of its store, as in the payment breakdown.
            var joinCajaPago2 = pagosTieneIdCaja && ReporteFiltros.ColExiste(cnn, "Ventas", "IdCaja")
                ? " AND (c.IdCaja = 0 OR v.IdCaja = c.IdCaja)" : "";

            // For each non-cancelled sale whose timestamp falls in a shift's window, Cobrado sums
            // its 'Pago' payments made up to that shift's close. Only sales with money still owed
            // are returned. For example, Total 500 with Cobrado 200 comes back with 300 pending,
            // while Total 500 with Cobrado 500 is left out.
            var sql = $@"
                    ;WITH C AS (
                        SELECT cc.IdCorteCaja AS IdCorte,
                               cc.IdTienda AS IdTienda,
                               ISNULL(cc.IdCaja,0) AS IdCaja,
                               {ExprApertura(cnn)} AS Apertura,
                               {ExprCierre(cnn)} AS Cierre
                        FROM dbo.CorteCaja cc
                        WHERE CAST({ExprFechaLista(cnn)} AS DATE) BETWEEN @desde AND @hasta{filtroTienda}{filtroCaja}
                    ), V AS (
                        SELECT c.IdCorte AS IdCorte,
                               v.IdVenta  AS IdVenta,
                               ISNULL(v.Total,0) AS Total,
                               ISNULL((SELECT SUM(ISNULL(p.Monto,0))
                                       FROM dbo.Pagos p
                                       WHERE p.IdVenta = v.IdVenta
                                         AND ISNULL(p.Tipo,'Pago') = 'Pago'
                                         AND {tsPago} <= c.Cierre{joinCajaPago}), 0) AS Cobrado
                        FROM C c
                        INNER JOIN dbo.Ventas v ON v.IdTienda = c.IdTienda{joinCajaPago2}
                                               AND {tsV} >= c.Apertura
                                               AND {tsV} <= c.Cierre
                        WHERE ISNULL(v.Cancelada,0) = 0
                          AND v.Fecha >= (SELECT DATEADD(DAY,-1,CAST(MIN(c2.Apertura) AS DATE)) FROM C c2)
                          AND v.Fecha <= (SELECT DATEADD(DAY,1,CAST(MAX(c2.Cierre) AS DATE)) FROM C c2)
                    )
                    SELECT IdCorte, IdVenta, Total, Cobrado FROM V WHERE Total - Cobrado > 0";

            var porTurno = new Dictionary<int, List<CreditoOtorgadoCalculo.VentaTurno>>();
            using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 })
            {
                cmd.Parameters.AddWithValue("@desde", desde);
                cmd.Parameters.AddWithValue("@hasta", hasta);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var idCorte = Convert.ToInt32(rd["IdCorte"]);
                    // The first sale seen for a closing creates that closing's list.
                    if (!porTurno.TryGetValue(idCorte, out var lista))
                        porTurno[idCorte] = lista = new List<CreditoOtorgadoCalculo.VentaTurno>();
                    lista.Add(new CreditoOtorgadoCalculo.VentaTurno
                    {
                        IdVenta = Convert.ToInt32(rd["IdVenta"]),
                        Total = rd["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Total"]),
                        CobradoEnTurno = rd["Cobrado"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Cobrado"]),
                    });
                }
            }

            // Closings with no pending sales get no entry, and ConstruirTabla shows 0 for them.
            foreach (var kv in porTurno)
                porCorte[kv.Key] = CreditoOtorgadoCalculo.Calcular(kv.Value).Credito;
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmReporteCortesCaja] crédito por corte: no se pudo leer", ex);
            return null;
        }
        return porCorte;
    }

    /// <summary>
    /// Cobranza (recuperación de cartera) por turno: el dinero que recibió la caja por
    /// fiados anteriores. Las filas sin turno (AperturaId NULL) se omiten.
    /// </summary>
    private static Dictionary<int, decimal> ObtenerCobranzaPorCorte(Microsoft.Data.SqlClient.SqlConnection cnn,
        DateTime desde, DateTime hasta, string filtroTienda, string filtroCaja,
        out string motivoVacia)
    {
        // A null reason means the column could be read, even when no closing has collections.
        motivoVacia = null;
        var porCorte = new Dictionary<int, decimal>();
        try
        {
            // Without apertura_id a cash movement cannot be tied to a closing, so the column is
            // reported as empty with this reason.
            if (!ReporteFiltros.ColExiste(cnn, "movimientos_caja", "apertura_id"))
            {
                motivoVacia = "esta base no registra a qué corte pertenece cada movimiento de caja";
                return null;
            }
            // These probes decide which columns the mc subquery exposes and which of them the
            // collection test may use. An empty string is passed for a column that neither the
            // table nor the cash book provides.
            var tieneEsCobranza = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "es_cobranza");
            var tieneOrigen     = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "origen_documento");
            var tieneIdCaja     = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "id_caja");
            var tieneIdTienda   = ReporteFiltros.ColExiste(cnn, "movimientos_caja", "id_tienda");
            var usarLibro = FuenteLibroCaja.Disponible(cnn);
            var subMc = FuenteLibroCaja.Subconsulta("mc", usarLibro, tieneOrigen, tieneEsCobranza, tieneIdCaja, tieneIdTienda);
            var filtroCob = CobranzaCaja.ExprEsCobranza(
                tieneEsCobranza || usarLibro ? "mc.EsCobranza" : "",
                tieneOrigen     || usarLibro ? "mc.Origen"     : "",
                "mc.Motivo");

            // Sums the 'Incremento' movements that count as collections, per closing they belong
            // to. The inner join to CorteCaja lets the same date, store and register filters
            // apply, because those fragments refer to alias cc.
            var sql = $@"
                    SELECT mc.AperturaId AS IdCorte, ISNULL(SUM(mc.Monto), 0) AS Cobranza
                    FROM {subMc}
                    INNER JOIN dbo.CorteCaja cc ON cc.IdCorteCaja = mc.AperturaId
                    WHERE mc.Tipo = 'Incremento'
                      AND {filtroCob}
                      AND CAST({ExprFechaLista(cnn)} AS DATE) BETWEEN @desde AND @hasta{filtroTienda}{filtroCaja}
                    GROUP BY mc.AperturaId";

            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Movements with no closing form a null group after GROUP BY, and that group is
                // skipped.
                if (rd["IdCorte"] == DBNull.Value) continue;
                porCorte[Convert.ToInt32(rd["IdCorte"])] =
                    rd["Cobranza"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Cobranza"]);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmReporteCortesCaja] cobranza por corte: no se pudo leer", ex);
            motivoVacia = "no se pudo leer";
            return null;
        }
        return porCorte;
    }

    // ----- tabla / grid -----

    private static DataTable ConstruirTabla(
        DataTable meta,
        Dictionary<(int, string), decimal> recibido,
        List<string> formas,
        Dictionary<int, decimal> creditoPorCorte,
        Dictionary<int, decimal> cobranzaPorCorte)
    {
        // Column order here becomes the grid's column order: fixed columns, then one decimal
        // column per payment method in sorted order, then credit, totals and cash columns. A
        // method named like a column that already exists at that point gets no column of its own.
        var dt = new DataTable();
        dt.Columns.Add("IdCorte", typeof(int));
        dt.Columns.Add("Folio", typeof(string));
        dt.Columns.Add("Fecha", typeof(DateTime));
        dt.Columns.Add("Tienda", typeof(string));
        dt.Columns.Add("Caja", typeof(string));
        dt.Columns.Add("Cajero", typeof(string));
        dt.Columns.Add("Fondo", typeof(decimal));

        foreach (var f in formas)
        {
            if (!dt.Columns.Contains(f))
                dt.Columns.Add(f, typeof(decimal));
        }

        if (!dt.Columns.Contains("ACredito")) dt.Columns.Add("ACredito", typeof(decimal));
        dt.Columns.Add("TotalVentas", typeof(decimal));
        dt.Columns.Add("Retiros", typeof(decimal));
        dt.Columns.Add("Incrementos", typeof(decimal));
        if (!dt.Columns.Contains("Cobranza")) dt.Columns.Add("Cobranza", typeof(decimal));
        dt.Columns.Add("EfectivoEsperado", typeof(decimal));
        dt.Columns.Add("EfectivoReal", typeof(decimal));
        dt.Columns.Add("Diferencia", typeof(decimal));

        foreach (DataRow mr in meta.Rows)
        {
            var idCorte = Convert.ToInt32(mr["IdCorte"]);
            var r = dt.NewRow();
            r["IdCorte"] = idCorte;
            r["Folio"] = mr["Folio"];
            r["Fecha"] = mr["Fecha"];
            r["Tienda"] = mr["Tienda"];
            r["Caja"] = mr["Caja"];
            r["Cajero"] = mr["Cajero"];
            r["Fondo"] = mr["Fondo"];

            // sum adds every method's amount for this closing, including methods with no column.
            // It is compared with TotalVentas below.
            decimal sum = 0m;
            foreach (var f in formas)
            {
                var v = recibido.TryGetValue((idCorte, f), out var m) ? m : 0m;
                if (dt.Columns.Contains(f)) r[f] = v;
                sum += v;
            }

            // Credit counts as 0 when the dictionary is null or the closing has no pending sales.
            var credito = creditoPorCorte != null && creditoPorCorte.TryGetValue(idCorte, out var c) ? c : 0m;
            var totalVentas = mr["TotalVentas"] == DBNull.Value ? 0m : Convert.ToDecimal(mr["TotalVentas"]);

            // DBNull leaves the cell blank, so an unreadable value does not show as $0.00.
            r["ACredito"] = creditoPorCorte == null ? (object)DBNull.Value : credito;

            // When there is credit and the stored TotalVentas equals the sum of payments to within
            // 0.05, the credit is added to the total. For example, payments of 1000, TotalVentas
            // 1000.03 and credit 150 give a difference of 0.03, so 1150.03 is shown. With
            // TotalVentas 1150 the difference is 150 and the total is left as it is.
            var sumado = credito > 0m && Math.Abs(totalVentas - sum) <= 0.05m;
            r["TotalVentas"] = sumado ? totalVentas + credito : totalVentas;

            r["Retiros"] = mr["Retiros"];
            r["Incrementos"] = mr["Incrementos"];
            // Blank when collections could not be read, 0 when the closing simply has none.
            r["Cobranza"] = cobranzaPorCorte == null ? (object)DBNull.Value
                          : (cobranzaPorCorte.TryGetValue(idCorte, out var cb) ? cb : 0m);
            r["EfectivoEsperado"] = mr["EfectivoEsperado"];
            r["EfectivoReal"] = mr["EfectivoReal"];
            r["Diferencia"] = mr["Diferencia"];

            dt.Rows.Add(r);
        }
        return dt;
    }

    private void Pintar(ResultadoCortes resultado, DateTime desde, DateTime hasta)
    {
        // The table is bound before FormatearGrid, because columns are rebuilt from the bound
        // table.
        _grid.DataSource = resultado.Tabla;
        FormatearGrid(resultado.Formas);

        var n = resultado.Tabla.Rows.Count;
        if (n == 0)
        {
            Estado($"No hay cortes de caja del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy} con esos filtros.", false);
        }
        else
        {
            var msg = $"{n:n0} corte(s) del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}.";
            if (resultado.CreditoVacio != null)
                msg += "   La columna «A crédito (fiado)» sale vacía: " + resultado.CreditoVacio + ".";
            if (resultado.CobranzaVacia != null)
                msg += "   La columna «Cobranza» sale vacía: " + resultado.CobranzaVacia + ".";
            // The label gets the neutral color only when a column note was appended; otherwise it
            // keeps its default color.
            Estado(msg, resultado.CreditoVacio != null || resultado.CobranzaVacia != null);
        }
    }

    private void FormatearGrid(List<string> formas)
    {
        // The method columns change from one query to the next, so the view's columns are
        // regenerated from the current table before any caption, format or footer sum is applied.
        _view.PopulateColumns();

        var colId = _view.Columns["IdCorte"];
        // The id stays in the table but is hidden in the view.
        if (colId != null) colId.Visible = false;

        var colFecha = _view.Columns["Fecha"];
        if (colFecha != null)
        {
            colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            colFecha.Caption = "Fecha / hora corte";
        }

        var colFolio = _view.Columns["Folio"];
        if (colFolio != null) colFolio.Caption = "Folio corte";

        // The order of these calls only sets captions, formats and footer sums; column order comes
        // from ConstruirTabla.
        Hdv("Fondo", "Fondo inicial");

        foreach (var f in formas)
            Hdv(f, f);

        Hdv("ACredito", "A crédito (fiado)");
        Hdv("TotalVentas", "Total Ventas");
        Hdv("Retiros", "Retiros");
        Hdv("Incrementos", "Incrementos");
        Hdv("Cobranza", "Cobranza (dentro de Incrementos)");
        Hdv("EfectivoEsperado", "Efvo esperado");
        Hdv("EfectivoReal", "Efvo real");
        Hdv("Diferencia", "Diferencia");

        // Widths are fitted after the captions are set, so the new captions are measured.
        _view.BestFitColumns();
    }

    private void Hdv(string field, string caption)
    {
        // A column missing from the view is skipped without error.
        var col = _view.Columns[field];
        if (col == null) return;
        col.Caption = caption;
        col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        col.DisplayFormat.FormatString = "$#,##0.00";
        col.Summary.Add(SummaryItemType.Sum, field, FormatoDineroPie);
    }

    private void View_RowCellStyle(object sender, RowCellStyleEventArgs e)
    {
        // Colors only non-zero Diferencia values; a blank DBNull cell is not a decimal and keeps
        // its default look. A negative difference uses Malo and a positive one uses Alerta.
        if (e.Column.FieldName != "Diferencia") return;
        if (e.CellValue is not decimal d || d == 0m) return;
        var (back, fore) = ColorSemantico.Suave(d < 0m ? ColorSemantico.Malo : ColorSemantico.Alerta);
        e.Appearance.BackColor = back;
        e.Appearance.ForeColor = fore;
    }

    // ----- Excel export -----

    private void ExportarExcel()
    {
        // After a failed query DataSource is null, and an empty result has no rows; both cases get
        // the same prompt.
        if (_grid.DataSource is not DataTable dt || dt.Rows.Count == 0)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "No hay datos para exportar. Elija el periodo, presione Consultar y después exporte.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The suggested file name carries the current date and time to the minute, so repeated
        // exports do not suggest the same name.
        using var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"Cortes_{HorarioSistema.Ahora():yyyyMMdd_HHmm}.xlsx"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // Exports the view rather than the DataTable, so the file is built from the view's
            // columns.
            _view.ExportToXlsx(dlg.FileName);
            DevExpress.XtraEditors.XtraMessageBox.Show(this, "Exportado a:\n" + dlg.FileName,
                "Excel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmReporteCortesCaja.Exportar", "No se pudo exportar la lista de cortes a Excel.", ex, dlg.FileName);
        }
    }

    // ----- designer -----

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Filters sit in a FlowLayoutPanel docked at the top, the status label is docked at the
    /// bottom, and the grid fills the rest. The grid is added to Controls first so it is laid out
    /// last and takes the space the docked panels leave. The Load, EditValueChanged and Click
    /// handlers are hooked up here, and the view is read-only with a footer for the sums.
    /// </summary>
    private void InitializeComponent()
    {
        flpFiltros = new FlowLayoutPanel();
        tlpCeldaDesde = new TableLayoutPanel();
        lblDesde = new DevExpress.XtraEditors.LabelControl();
        _dtDesde = new DevExpress.XtraEditors.DateEdit();
        tlpCeldaHasta = new TableLayoutPanel();
        lblHasta = new DevExpress.XtraEditors.LabelControl();
        _dtHasta = new DevExpress.XtraEditors.DateEdit();
        tlpCeldaTiendas = new TableLayoutPanel();
        lblTiendas = new DevExpress.XtraEditors.LabelControl();
        _cboTiendas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        tlpCeldaCajas = new TableLayoutPanel();
        lblCajas = new DevExpress.XtraEditors.LabelControl();
        _cboCajas = new DevExpress.XtraEditors.CheckedComboBoxEdit();
        _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
        _btnExcel = new DevExpress.XtraEditors.SimpleButton();
        _lblEstado = new DevExpress.XtraEditors.LabelControl();
        _grid = new DevExpress.XtraGrid.GridControl();
        _view = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpFiltros.SuspendLayout();
        tlpCeldaDesde.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
        tlpCeldaHasta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
        tlpCeldaTiendas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboTiendas.Properties).BeginInit();
        tlpCeldaCajas.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboCajas.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        SuspendLayout();
        //
        // flpFiltros
        //
        flpFiltros.AutoSize = true;
        flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpFiltros.Controls.Add(tlpCeldaDesde);
        flpFiltros.Controls.Add(tlpCeldaHasta);
        flpFiltros.Controls.Add(tlpCeldaTiendas);
        flpFiltros.Controls.Add(tlpCeldaCajas);
        flpFiltros.Controls.Add(_btnConsultar);
        flpFiltros.Controls.Add(_btnExcel);
        flpFiltros.Dock = DockStyle.Top;
        flpFiltros.Name = "flpFiltros";
        flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        flpFiltros.TabIndex = 0;
        //
        // tlpCeldaDesde
        //
        tlpCeldaDesde.Anchor = AnchorStyles.Left;
        tlpCeldaDesde.AutoSize = true;
        tlpCeldaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaDesde.ColumnCount = 2;
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaDesde.Controls.Add(lblDesde, 0, 0);
        tlpCeldaDesde.Controls.Add(_dtDesde, 1, 0);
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
        _dtDesde.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _dtDesde.Name = "_dtDesde";
        _dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        _dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        _dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        _dtDesde.Size = new System.Drawing.Size(120, 22);
        _dtDesde.TabIndex = 1;
        //
        // tlpCeldaHasta
        //
        tlpCeldaHasta.Anchor = AnchorStyles.Left;
        tlpCeldaHasta.AutoSize = true;
        tlpCeldaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaHasta.ColumnCount = 2;
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaHasta.Controls.Add(lblHasta, 0, 0);
        tlpCeldaHasta.Controls.Add(_dtHasta, 1, 0);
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
        _dtHasta.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _dtHasta.Name = "_dtHasta";
        _dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        _dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        _dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        _dtHasta.Size = new System.Drawing.Size(120, 22);
        _dtHasta.TabIndex = 1;
        //
        // tlpCeldaTiendas
        //
        tlpCeldaTiendas.Anchor = AnchorStyles.Left;
        tlpCeldaTiendas.AutoSize = true;
        tlpCeldaTiendas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaTiendas.ColumnCount = 2;
        tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaTiendas.Controls.Add(lblTiendas, 0, 0);
        tlpCeldaTiendas.Controls.Add(_cboTiendas, 1, 0);
        tlpCeldaTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaTiendas.Name = "tlpCeldaTiendas";
        tlpCeldaTiendas.RowCount = 1;
        tlpCeldaTiendas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaTiendas.TabIndex = 2;
        //
        // lblTiendas
        //
        lblTiendas.Anchor = AnchorStyles.Left;
        lblTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblTiendas.Name = "lblTiendas";
        lblTiendas.TabIndex = 0;
        lblTiendas.Text = "Tiendas:";
        //
        // _cboTiendas
        //
        _cboTiendas.Anchor = AnchorStyles.Left;
        _cboTiendas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _cboTiendas.Name = "_cboTiendas";
        _cboTiendas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _cboTiendas.Properties.IncrementalSearch = true;
        _cboTiendas.Properties.NullText = "(Todas las tiendas)";
        _cboTiendas.Properties.SelectAllItemVisible = true;
        _cboTiendas.Size = new System.Drawing.Size(300, 22);
        _cboTiendas.TabIndex = 1;
        _cboTiendas.EditValueChanged += CboTiendas_EditValueChanged;
        //
        // tlpCeldaCajas
        //
        tlpCeldaCajas.Anchor = AnchorStyles.Left;
        tlpCeldaCajas.AutoSize = true;
        tlpCeldaCajas.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpCeldaCajas.ColumnCount = 2;
        tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCeldaCajas.Controls.Add(lblCajas, 0, 0);
        tlpCeldaCajas.Controls.Add(_cboCajas, 1, 0);
        tlpCeldaCajas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        tlpCeldaCajas.Name = "tlpCeldaCajas";
        tlpCeldaCajas.RowCount = 1;
        tlpCeldaCajas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCeldaCajas.TabIndex = 3;
        //
        // lblCajas
        //
        lblCajas.Anchor = AnchorStyles.Left;
        lblCajas.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        lblCajas.Name = "lblCajas";
        lblCajas.TabIndex = 0;
        lblCajas.Text = "Cajas:";
        //
        // _cboCajas
        //
        _cboCajas.Anchor = AnchorStyles.Left;
        _cboCajas.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _cboCajas.Name = "_cboCajas";
        _cboCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _cboCajas.Properties.IncrementalSearch = true;
        _cboCajas.Properties.NullText = "(Todas las cajas)";
        _cboCajas.Properties.SelectAllItemVisible = true;
        _cboCajas.Size = new System.Drawing.Size(300, 22);
        _cboCajas.TabIndex = 1;
        //
        // _btnConsultar
        //
        _btnConsultar.Anchor = AnchorStyles.Left;
        _btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _btnConsultar.Name = "_btnConsultar";
        _btnConsultar.Size = new System.Drawing.Size(110, 30);
        _btnConsultar.TabIndex = 4;
        _btnConsultar.Text = TextoConsultar;
        _btnConsultar.Click += BtnConsultar_Click;
        //
        // _btnExcel
        //
        _btnExcel.Anchor = AnchorStyles.Left;
        _btnExcel.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _btnExcel.Name = "_btnExcel";
        _btnExcel.Size = new System.Drawing.Size(120, 30);
        _btnExcel.TabIndex = 5;
        _btnExcel.Text = "Exportar Excel";
        _btnExcel.Click += BtnExcel_Click;
        //
        // _lblEstado
        //
        _lblEstado.Appearance.Options.UseTextOptions = true;
        _lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        _lblEstado.Dock = DockStyle.Bottom;
        _lblEstado.Name = "_lblEstado";
        _lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
        _lblEstado.TabIndex = 1;
        _lblEstado.Text = "Elija el periodo, las tiendas y las cajas, y presione Consultar.";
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
        _view.OptionsView.ShowGroupPanel = false;
        //
        // FrmReporteCortesCaja
        //
        ClientSize = new System.Drawing.Size(1100, 620);
        Controls.Add(_grid);
        Controls.Add(_lblEstado);
        Controls.Add(flpFiltros);
        Name = "FrmReporteCortesCaja";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmReporteCortesCaja_Load;
        flpFiltros.ResumeLayout(false);
        flpFiltros.PerformLayout();
        tlpCeldaDesde.ResumeLayout(false);
        tlpCeldaDesde.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
        tlpCeldaHasta.ResumeLayout(false);
        tlpCeldaHasta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
        tlpCeldaTiendas.ResumeLayout(false);
        tlpCeldaTiendas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboTiendas.Properties).EndInit();
        tlpCeldaCajas.ResumeLayout(false);
        tlpCeldaCajas.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboCajas.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

    // ----- resultado -----

    private sealed class ResultadoCortes
    {
        /// <summary>
        /// Carries Leer's output back to the UI thread. Tabla and Formas are never null, even when
        /// created without values.
        /// </summary>
        public DataTable Tabla { get; init; } = new();
        /// <summary>
        /// Method names in sorted order, matching the method columns of Tabla.
        /// </summary>
        public List<string> Formas { get; init; } = new();
        /// <summary>null = se pudo leer; de lo contrario, la razón para mostrar en el estado.</summary>
        public string CreditoVacio { get; init; }
        /// <summary>null = se pudo leer; de lo contrario, la razón para mostrar en el estado.</summary>
        public string CobranzaVacia { get; init; }
    }
}
