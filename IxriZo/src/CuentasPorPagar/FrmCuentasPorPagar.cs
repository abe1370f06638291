using System.Data;
using System.Globalization;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Cuentas por Pagar: lo que la empresa le debe a sus proveedores. Cinco consultas
/// independientes en cinco pestañas: los documentos por pagar con su vencimiento y, para los
/// que la factura trajo moneda extranjera, su saldo en esa moneda; los vencimientos próximos;
/// la antigüedad de saldos por proveedor; el estado de cuenta con su doble clic al detalle; y
/// las condiciones de pago pactadas con cada proveedor.
///
/// Cada consulta corre aparte, en su propia pestaña y con su propio turno. Se pide al entrar
/// por primera vez a la pestaña y se puede pedir otra vez para que refleje los pagos y compras
/// que el proveedor tenga ahora.
/// </summary>
public sealed partial class FrmCuentasPorPagar : XtraForm, ConsultaVistasLayoutHelper.IVistaRefrescable
{
    private const string Titulo = "Cuentas por Pagar";
    private const string NoSePudoConsultar = "No se pudo consultar";
    private const string Consultando = "Consultando…";

    private readonly CuentasPorPagarService _svc = new();

    private List<DocumentoPorPagar> _docs = new();
    private List<ProximoVencimiento> _venc = new();
    private List<AntiguedadSaldosProveedor> _ant = new();
    private List<AntiguedadSaldosProveedor> _provs = new();
    private List<CondicionPagoProveedor> _condiciones = new();

    /// <summary>
    /// Texto de la rejilla de documentos antes de la primera consulta, para que la pantalla
    /// no parezca muerta al entrar.
    /// </summary>
    private const string TextoDocsSinConsultar =
        "Presione «Consultar» para ver todo lo que se debe a los proveedores. Para ver solo " +
        "lo que vence en un periodo, encienda «Filtrar por vencimiento».";
    private string _textoDocsVacia = TextoDocsSinConsultar;

    /// <summary>
    /// Verdadero desde que se pide la primera consulta de documentos por pagar, para que un
    /// pago registrado solo rehaga esa rejilla si ya se había consultado.
    /// </summary>
    private bool _docsPedidos;

    // Cada pestaña se pide solo la primera vez que se entra a ella, para que abrir la
    // pantalla no lance cinco consultas pesadas al tiempo sobre la terminal.
    private bool _abierta, _vencPedida, _antPedida, _provsPedida, _condPedida;

    /// <summary>
    /// Cada consulta lleva su turno. Si se pide otra del mismo tipo antes de que termine la
    /// anterior, el resultado viejo se descarta y no pisa lo que ya se muestra en la rejilla.
    /// </summary>
    private int _turnoDocs, _turnoVenc, _turnoAnt, _turnoProvs, _turnoCond;

    /// <summary>
    /// Consultas con el cursor de "ocupado" encendido. Como pueden correr varias a la vez, el
    /// cursor sigue de "ocupado" hasta que la última termina; apagarlo al final de una
    /// cualquiera lo apagaría con otra todavía en curso.
    /// </summary>
    private int _consultasEnCurso;

    /// <summary>
    /// Verdadero si el doble clic cayó sobre un renglón y no sobre el encabezado ni el espacio
    /// en blanco bajo las filas.
    /// </summary>
    private static bool DobleClicEnRenglon(GridView vista)
    {
        GridControl? rejilla = vista.GridControl;
        // A view that is not attached to a grid never counts as a row hit.
        return rejilla is not null &&
               vista.CalcHitInfo(rejilla.PointToClient(Control.MousePosition)).InRow;
    }

    public FrmCuentasPorPagar()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Colores del tema, formato de los importes y tarjetas en blanco.
    /// </summary>
    private void ConfigurarUi()
    {
        flpTarjetasDocs.BackColor = TemaTouch.Fondo;
        flpBuckets.BackColor = TemaTouch.Fondo;
        lblTotalVenc.Appearance.BackColor = TemaTouch.Fondo;
        lblTotalVenc.Appearance.Options.UseBackColor = true;

        // Tarjetas: fondo del panel y títulos en tono tenue.
        flpTarjetasVenc.BackColor = TemaTouch.Fondo;
        foreach (Panel p in new[]
        {
            pnlTarjetaTotal, pnlTarjetaVencido,
            pnlTarjetaVencidoProx, pnlTarjetaPorVencer,
            pnlCorriente, pnlD1_30, pnlD31_60, pnlD61_90, pnlMas90,
        })
        {
            p.BackColor = TemaTouch.Panel;
        }
        foreach (LabelControl l in new[]
        {
            lblTotalDocsTitulo, lblVencidoDocsTitulo,
            lblVencidoProxTitulo, lblPorVencerTitulo,
            lblCorrienteTitulo, lblD1_30Titulo, lblD31_60Titulo, lblD61_90Titulo, lblMas90Titulo,
        })
        {
            l.Appearance.ForeColor = TemaTouch.TextoTenue;
            l.Appearance.Options.UseForeColor = true;
        }

        // Renglón alterno discreto.
        foreach (GridView gv in new[] { viewDocs, viewVenc, viewAnt, viewProvs, viewCond })
        {
            gv.Appearance.EvenRow.BackColor = TemaTouch.FilaAlterna;
            gv.Appearance.EvenRow.Options.UseBackColor = true;
        }

        // Las grillas guardan los importes como número; el formato $ + 2 decimales queda
        // fijado por columna para ordenar bien y verse como pesos.
        FormatoDinero(colDocTotal, colDocSaldo, colVencSaldo,
            colAntCorriente, colAntDias1_30, colAntDias31_60, colAntDias61_90, colAntMas90, colAntTotal,
            colProvCorriente, colProvDias1_30, colProvDias31_60, colProvDias61_90, colProvMas90, colProvTotal,
            colCondLimite, colCondSaldoActual, colCondSaldoVencido, colCondDisponible);

        // % Vencido: la rejilla de antigüedad.
        colAntPorcentajeVencido.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        // The quoted " %" is literal text, so the value is not multiplied by 100. 12.5 is shown as
        // "12.50 %".
        colAntPorcentajeVencido.DisplayFormat.FormatString = "#,##0.00' %'";

        // Totales de documentos.
        TarjetasDocumentos("—", "—", juicio: false);

        // Vencimientos.
        TarjetasVencimientos("—", "—", juicio: false);
        // The due-dates summary starts with a neutral dash until the first query runs.
        TotalVencimientos("—", ColorSemantico.Neutro);

        // Antigüedad.
        TarjetasAntiguedad(null);
    }

    private static void FormatoDinero(params GridColumn[] columnas)
    {
        foreach (GridColumn c in columnas)
        {
            c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            // The grouping and decimal marks come from the current culture. With comma grouping,
            // 1234.5 is shown as "$1,234.50".
            c.DisplayFormat.FormatString = "$#,##0.00";
        }
    }

    private static string Dinero(decimal importe) => importe.ToString("$#,##0.00");

    /// <summary>
    /// Fija el periodo por defecto (el mes en curso) y el corte (hoy) con la fecha del sistema,
    /// y muestra el aviso de alcance cuando hay candado de franquicia. Si algo falla, la
    /// pantalla no queda marcada como abierta.
    /// </summary>
    private void FrmCuentasPorPagar_Load(object? sender, EventArgs e)
    {
        try
        {
            DateTime hoy = HorarioSistema.Ahora().Date;
            dDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            // The first day of next month minus one day gives the last day of the current month.
            // February therefore ends on the 28th or 29th, and 31-day months end on the 31st.
            dHasta.DateTime = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(1).AddDays(-1);
            dCorte.DateTime = hoy;
            // The scope notice is shown only when a franchise lock is active.
            lblAlcance.Visible = ReporteFiltros.HayCandadoDeFranquicia();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.Abrir",
                "No se pudo preparar el periodo de la pantalla de cuentas por pagar.", ex);
            return;
        }

        // The form is marked open only after the periods were set. If loading fails, tab changes
        // and RefrescarVista do nothing, because the date fields may be empty.
        _abierta = true;
    }

    // ================================================================
    // PESTAÑA 1: DOCUMENTOS POR PAGAR
    // ================================================================

    private void ChkFiltrarVenc_CheckedChanged(object? sender, EventArgs e)
    {
        dDesde.Enabled = chkFiltrarVenc.Checked;
        dHasta.Enabled = chkFiltrarVenc.Checked;
    }

    private async void Tabs_SelectedPageChanged(object? sender, DevExpress.XtraTab.TabPageChangedEventArgs e)
    {
        // Before a successful load there are no dates, so tab changes load nothing.
        if (!_abierta) return;
        if (ReferenceEquals(e.Page, tabVenc) && !_vencPedida)
        {
            // The flag is set before the await, so a quick second tab change does not start a
            // duplicate first load.
            _vencPedida = true;
            await CargarVencimientosAsync();
        }
        else if (ReferenceEquals(e.Page, tabAnt) && !_antPedida)
        {
            _antPedida = true;
            await CargarAntiguedadAsync();
        }
        else if (ReferenceEquals(e.Page, tabEdoCta) && !_provsPedida)
        {
            _provsPedida = true;
            await CargarProveedoresAsync(reconsultar: false);
        }
        else if (ReferenceEquals(e.Page, tabCondiciones) && !_condPedida)
        {
            _condPedida = true;
            await CargarCondicionesAsync();
        }
    }

    /// <summary>
    /// Vuelve a consultar la pestaña que se está viendo.
    /// </summary>
    public void RefrescarVista()
    {
        if (!_abierta || IsDisposed) return;

        XtraTabPage? seleccionada = tabs.SelectedTabPage;
        // The tasks are discarded. Each loader catches its own errors and reports them through
        // ErroresUi.
        if (ReferenceEquals(seleccionada, tabVenc)) _ = CargarVencimientosAsync();
        else if (ReferenceEquals(seleccionada, tabAnt)) _ = CargarAntiguedadAsync();
        else if (ReferenceEquals(seleccionada, tabEdoCta)) _ = CargarProveedoresAsync(reconsultar: true);
        else if (ReferenceEquals(seleccionada, tabCondiciones)) _ = CargarCondicionesAsync();
        else _ = CargarDocumentosAsync();
    }

    private void EmpiezaConsulta()
    {
        _consultasEnCurso++;
        UseWaitCursor = true;
    }

    /// <summary>
    /// Apaga el cursor de ocupado solo cuando termina la última consulta, y no toca la ventana
    /// si ya se cerró.
    /// </summary>
    private void TerminaConsulta()
    {
        // This keeps the counter from going negative if a finish is reported without a matching
        // start. Otherwise a later query could clear the wait cursor too early.
        if (_consultasEnCurso > 0) _consultasEnCurso--;
        // The cursor stays busy while any other query is still running. Example: two queries start
        // and one finishes, so the counter is 1 and the cursor stays busy.
        if (!IsDisposed) UseWaitCursor = _consultasEnCurso > 0;
    }

    private async void BtnFiltrar_Click(object? sender, EventArgs e) => await CargarDocumentosAsync();

    /// <summary>
    /// Todo lo que hay por pagar a los proveedores, y con el filtro de «Filtrar por
    /// vencimiento» encendido los que vencen entre las dos fechas.
    /// </summary>
    private async Task CargarDocumentosAsync()
    {
        bool porVencimiento = chkFiltrarVenc.Checked;
        DateTime? venceDesde = null;
        DateTime? venceHasta = null;
        // Con el filtro encendido se exigen las dos fechas y en orden.
        if (porVencimiento)
        {
            // Both editors must hold a DateTime. A cleared editor has a null EditValue and stops
            // the query with a message.
            if (dDesde.EditValue is not DateTime cdDesde || dHasta.EditValue is not DateTime cdHasta)
            {
                XtraMessageBox.Show(this, "Elija las dos fechas de vencimiento («Vencen desde» y " +
                    "«hasta») o apague «Filtrar por vencimiento», y vuelva a presionar Consultar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only the dates are compared, so an equal start and end are accepted as a one-day
            // period.
            if (cdHasta.Date < cdDesde.Date)
            {
                XtraMessageBox.Show(this, "La fecha «hasta» es anterior a «Vencen desde». Corrija " +
                    "el periodo y vuelva a presionar Consultar.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            venceDesde = cdDesde.Date;
            venceHasta = cdHasta.Date;
        }
        bool soloVencidos = chkSoloVenc.Checked;
        CandadoCxP candado = CandadoCxP.Armar();

        int turno = ++_turnoDocs;
        // This is marked before the query runs, so a payment made while it is still loading still
        // refreshes this grid.
        _docsPedidos = true;
        btnFiltrar.Enabled = false;
        TarjetasDocumentos(Consultando, Consultando, juicio: false);
        lblTotalDocsTitulo.Text = porVencimiento ? "Vencen en el periodo" : "Total por pagar";
        _textoDocsVacia = "Consultando los documentos por pagar…";
        viewDocs.Invalidate();
        EmpiezaConsulta();
        try
        {
            FiltroCxP filtro = new()
            {
                VenceDesde = venceDesde, VenceHasta = venceHasta,
                SoloVencidos = soloVencidos, SoloPendientes = true,
            };

            List<DocumentoPorPagar> datos = await _svc.ObtenerDocumentosPorPagarAsync(filtro, candado);
            // A newer request raises _turnoDocs. A reply for an older turn is dropped here so it
            // cannot replace fresher rows. If the form is already closed, the controls are not
            // touched.
            if (IsDisposed || turno != _turnoDocs) return;

            _docs = datos;
            gridDocs.DataSource = _docs;
            // La columna de saldo en otra moneda se asoma solo si hay facturas así.
            colDocSaldoMoneda.Visible = _docs.Any(d => d.EnOtraMoneda);
            // VisibleIndex is set after the column becomes visible, so it lands right after the
            // pending balance. If the outstanding-balance column (Saldo Pendiente) is at position
            // 6, this column goes to 7.
            if (colDocSaldoMoneda.Visible) colDocSaldoMoneda.VisibleIndex = colDocSaldo.VisibleIndex + 1;
            viewDocs.BestFitColumns();

            // Total y vencido se resumen con la fecha de hoy que trae la consulta.
            VencimientoDocumento.Resumen res = VencimientoDocumento.Resumir(
                _docs.Select(d => (d.FechaVencimiento, d.SaldoPendiente)), _docs.Count > 0 ? _docs[0].Hoy : DateTime.MinValue);
            TarjetasDocumentos(Dinero(res.Total), Dinero(res.Vencido), juicio: true);
            // The empty-grid text reflects both filters, so an empty result names what was
            // searched.
            _textoDocsVacia = soloVencidos
                ? (porVencimiento ? "No hay documentos vencidos que venzan en el periodo elegido."
                    : "No hay documentos vencidos por pagar.")
                : (porVencimiento ? "No hay documentos por pagar que venzan en el periodo elegido."
                    : "No hay documentos por pagar.");
        }
        catch (Exception ex)
        {
            if (IsDisposed || turno != _turnoDocs) return;
            _docs = new();
            gridDocs.DataSource = null;
            TarjetasDocumentos(NoSePudoConsultar, NoSePudoConsultar, juicio: false);
            // El folio del error queda escrito en la rejilla vacía para poder reportarlo.
            string folio = ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.Documentos",
                "No se pudieron consultar los documentos por pagar.", ex,
                porVencimiento
                    ? $"vencen desde {venceDesde:yyyy-MM-dd} hasta {venceHasta:yyyy-MM-dd}; solo vencidos={soloVencidos}"
                    : $"todo lo que se debe; solo vencidos={soloVencidos}");
            _textoDocsVacia = "No se pudieron consultar los documentos por pagar " +
                $"(folio {folio}). Presione «Consultar» para volver a intentarlo.";
        }
        finally
        {
            TerminaConsulta();
            // Only the latest turn re-enables the button and repaints. An older request that
            // finishes late leaves the UI to the newer one.
            if (!IsDisposed && turno == _turnoDocs)
            {
                btnFiltrar.Enabled = true;
                viewDocs.Invalidate();
            }
        }
    }

    /// <summary>Texto centrado en la rejilla de documentos vacía.</summary>
    private void ViewDocs_CustomDrawEmptyForeground(object? sender, CustomDrawEventArgs e)
    {
        // The text is drawn only when the grid has no rows and there is something to show.
        if (viewDocs.DataRowCount > 0 || string.IsNullOrEmpty(_textoDocsVacia)) return;
        using StringFormat sf = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using SolidBrush brush = new(ColorSemantico.Neutro);
        // The drawing area is inset 16 px on each side and 24 px from the top, with a height of 64
        // px. In a 600 px wide grid the text is centred in a 568 px box. Math.Max keeps the width
        // from going negative in very narrow grids.
        Rectangle area = new(e.Bounds.X + 16, e.Bounds.Y + 24,
                             Math.Max(0, e.Bounds.Width - 32), 64);
        e.Graphics.DrawString(_textoDocsVacia, gridDocs.Font, brush, area, sf);
    }

    /// <summary>Dos tarjetas del saldo pendiente: el total y lo que ya venció. Sin juicio
    /// ambas se pintan en tono neutro.</summary>
    private void TarjetasDocumentos(string total, string vencido, bool juicio)
    {
        Valor(lblTotalDocs, total, juicio ? TemaTouch.AzulFuerte : ColorSemantico.Neutro);
        Valor(lblVencidoDocs, vencido, juicio ? ColorSemantico.Malo : ColorSemantico.Neutro);
    }

    private void BtnPagar_Click(object? sender, EventArgs e)
    {
        if (viewDocs.GetRow(viewDocs.FocusedRowHandle) is not DocumentoPorPagar seleccion)
        {
            XtraMessageBox.Show(this, "Seleccione un documento para aplicar el pago.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        AbrirPago(seleccion.IdProveedor, desdeVencimientos: false);
    }

    private void ViewDocs_DoubleClick(object? sender, EventArgs e)
    {
        if (!DobleClicEnRenglon(viewDocs)) return;
        if (viewDocs.GetRow(viewDocs.FocusedRowHandle) is DocumentoPorPagar d)
            AbrirPago(d.IdProveedor, desdeVencimientos: false);
    }

    /// <summary>
    /// Abre el registro del pago para el proveedor elegido y, si se acreditó alguno, rehace
    /// las pestañas que dependen del saldo.
    /// </summary>
    private void AbrirPago(int idProveedor, bool desdeVencimientos)
    {
        DialogResult aplicado;
        try
        {
            using FrmAplicarPagoProveedor pago = new(idProveedor, _svc);
            aplicado = pago.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.AplicarPago",
                "No se pudo abrir el registro del pago al proveedor.", ex,
                $"IdProveedor={idProveedor}");
            return;
        }
        // Only an accepted payment triggers reloads. Nothing reloads if the window was closed
        // meanwhile.
        if (aplicado != DialogResult.OK || IsDisposed) return;

        // Solo las pestañas que ya se habían pedido: las que sigan en espera salen al día la primera vez que se entren.
        if (_docsPedidos) _ = CargarDocumentosAsync();
        // A payment made from the due-dates tab reloads that tab at once. Otherwise the tab is
        // marked as not requested, so it reloads with the new balances the next time it is
        // entered.
        if (desdeVencimientos) _ = CargarVencimientosAsync(); else _vencPedida = false;
        // Aging, statement and conditions all depend on the balance. Clearing their flags makes
        // each one query again on its next entry, instead of showing figures from before the
        // payment.
        _antPedida = _provsPedida = _condPedida = false;
        // This empties the cached aging so that CargarProveedoresAsync cannot reuse it as the
        // supplier list. The statement tab would otherwise list balances from before the payment.
        _ant = new();
    }

    // ================================================================
    // PESTAÑA 2: PRÓXIMOS VENCIMIENTOS
    // ================================================================

    private async void BtnRefVenc_Click(object? sender, EventArgs e) => await CargarVencimientosAsync();

    private async Task CargarVencimientosAsync()
    {
        // The spin editor allows whole values from 1 to 365, so the cast does not truncate
        // anything.
        int dias = (int)spnDias.Value;
        CandadoCxP candado = CandadoCxP.Armar();
        int turno = ++_turnoVenc;
        btnRefVenc.Enabled = false;
        // The title uses the singular for 1 and the plural otherwise, for example "Por vencer en 1
        // día" versus "Por vencer en 30 días".
        lblPorVencerTitulo.Text = $"Por vencer en {dias} {(dias == 1 ? "día" : "días")}";
        TarjetasVencimientos(Consultando, Consultando, juicio: false);
        TotalVencimientos(Consultando, ColorSemantico.Neutro);
        EmpiezaConsulta();
        try
        {
            List<ProximoVencimiento> datos = await _svc.ObtenerProximosVencimientosAsync(candado, dias);
            if (IsDisposed || turno != _turnoVenc) return;

            _venc = datos;
            gridVenc.DataSource = _venc;
            viewVenc.BestFitColumns();

            VencimientoDocumento.Resumen res = VencimientoDocumento.Resumir(
                _venc.Select(v => ((DateTime?)v.FechaVencimiento, v.SaldoPendiente)), _venc.Count > 0 ? _venc[0].Hoy : DateTime.MinValue, dias);
            TarjetasVencimientos(Dinero(res.Vencido), Dinero(res.PorVencer), juicio: true);
            string dlg = dias == 1 ? "día" : "días";
            TotalVencimientos(
                $"Vencidos: {Documentos(res.DocumentosVencidos)}  ·  " +
                $"Por vencer en los próximos {dias} {dlg}: {Documentos(res.DocumentosPorVencer)}, " +
                $"{res.Urgentes} de ellos en 7 días o menos",
                ColorSemantico.Neutro);
        }
        catch (Exception ex)
        {
            if (IsDisposed || turno != _turnoVenc) return;
            _venc = new();
            gridVenc.DataSource = null;
            // The flag is cleared on failure, so entering the tab again retries the query instead
            // of leaving it empty.
            _vencPedida = false;
            TarjetasVencimientos(NoSePudoConsultar, NoSePudoConsultar, juicio: false);
            TotalVencimientos("No se pudieron consultar los próximos vencimientos.", ColorSemantico.Neutro);
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.Vencimientos",
                "No se pudieron consultar los próximos vencimientos a proveedores.", ex,
                $"dias={dias}");
        }
        finally
        {
            TerminaConsulta();
            if (!IsDisposed && turno == _turnoVenc) btnRefVenc.Enabled = true;
        }
    }

    private void TotalVencimientos(string texto, System.Drawing.Color color) => Valor(lblTotalVenc, texto, color);

    /// <summary>
    /// Lo que ya venció y lo que está por vencer en la ventana de días, en dos tarjetas.
    /// </summary>
    private void TarjetasVencimientos(string vencido, string porVencer, bool juicio)
    {
        Valor(lblVencidoProx, vencido, juicio ? ColorSemantico.Malo : ColorSemantico.Neutro);
        Valor(lblPorVencer, porVencer, juicio ? ColorSemantico.Alerta : ColorSemantico.Neutro);
    }

    /// <summary>
    /// The invariant culture keeps counts free of grouping marks, for example "1200 documentos".
    /// </summary>
    private static string Documentos(int n) =>
        n == 1 ? "1 documento" : n.ToString(CultureInfo.InvariantCulture) + " documentos";

    /// <summary>Doble clic sobre un vencimiento abre el pago de ese proveedor.</summary>
    private void ViewVenc_DoubleClick(object? sender, EventArgs e)
    {
        if (!DobleClicEnRenglon(viewVenc)) return;
        if (viewVenc.GetRow(viewVenc.FocusedRowHandle) is ProximoVencimiento v)
            AbrirPago(v.IdProveedor, desdeVencimientos: true);
    }

    // ================================================================
    // PESTAÑA 3: ANTIGÜEDAD DE SALDOS
    // ================================================================

    private async void BtnRefAnt_Click(object? sender, EventArgs e) => await CargarAntiguedadAsync();

    private async Task CargarAntiguedadAsync()
    {
        if (dCorte.EditValue is not DateTime corte)
        {
            XtraMessageBox.Show(this, "Elija la fecha de corte y vuelva a presionar Actualizar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Without a cut-off date nothing is queried. The flag goes back to false so the next
            // entry to the tab asks again.
            _antPedida = false;
            return;
        }
        CandadoCxP candado = CandadoCxP.Armar();

        int turno = ++_turnoAnt;
        btnRefAnt.Enabled = false;
        TarjetasAntiguedad(Consultando);
        EmpiezaConsulta();
        try
        {
            FiltroCxP filtro = new() { FechaCorte = corte.Date };
            List<AntiguedadSaldosProveedor> datos = await _svc.ObtenerAntiguedadSaldosAsync(filtro, candado);
            if (IsDisposed || turno != _turnoAnt) return;

            _ant = datos;
            gridAnt.DataSource = _ant;
            viewAnt.BestFitColumns();

            Valor(lblCorriente, Dinero(_ant.Sum(a => a.Corriente)), ColorSemantico.Bueno);
            Valor(lblD1_30, Dinero(_ant.Sum(a => a.Dias1_30)), ColorSemantico.Alerta);
            Valor(lblD31_60, Dinero(_ant.Sum(a => a.Dias31_60)), ColorSemantico.Alerta);
            Valor(lblD61_90, Dinero(_ant.Sum(a => a.Dias61_90)), ColorSemantico.Malo);
            Valor(lblMas90, Dinero(_ant.Sum(a => a.Mas90)), ColorSemantico.Malo);
        }
        catch (Exception ex)
        {
            if (IsDisposed || turno != _turnoAnt) return;
            _ant = new();
            gridAnt.DataSource = null;
            // The flag is cleared on failure, so the next entry to the tab retries.
            _antPedida = false;
            TarjetasAntiguedad(NoSePudoConsultar);
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.Antiguedad",
                "No se pudo consultar la antigüedad de saldos de proveedores.", ex,
                $"corte {corte:yyyy-MM-dd}");
        }
        finally
        {
            TerminaConsulta();
            if (!IsDisposed && turno == _turnoAnt) btnRefAnt.Enabled = true;
        }
    }

    /// <summary>Pone el mismo texto, en tono neutro, en las cinco tarjetas de antigüedad;
    /// sin texto, un guion.</summary>
    private void TarjetasAntiguedad(string? texto)
    {
        foreach (LabelControl l in new[] { lblCorriente, lblD1_30, lblD31_60, lblD61_90, lblMas90 })
            Valor(l, texto ?? "—", ColorSemantico.Neutro);
    }

    // ================================================================
    // PESTAÑA 4: ESTADO DE CUENTA
    // ================================================================

    /// <summary>
    /// Lista de proveedores con saldo para el estado de cuenta. Si no se pide reconsultar y la
    /// antigüedad ya se había traído, se reutiliza sin ir a la base de datos.
    /// </summary>
    private async Task CargarProveedoresAsync(bool reconsultar)
    {
        // The aging rows are reused only on a first entry to the tab and only if they are cached.
        // An explicit refresh (reconsultar) always goes back to the service.
        if (!reconsultar && _ant.Count > 0)
        {
            _provs = _ant;
            gridProvs.DataSource = _provs;
            viewProvs.BestFitColumns();
            return;
        }

        CandadoCxP candado = CandadoCxP.Armar();
        int turno = ++_turnoProvs;
        EmpiezaConsulta();
        try
        {
            // A list loaded directly for the statement uses today's date as its cut-off, not the
            // date chosen on the aging tab.
            FiltroCxP filtro = new() { FechaCorte = HorarioSistema.Ahora().Date };
            List<AntiguedadSaldosProveedor> datos =
                await _svc.ObtenerAntiguedadSaldosAsync(filtro, candado);
            if (IsDisposed || turno != _turnoProvs) return;

            // Si la antigüedad aún no se había consultado, queda servida con estos datos.
            if (!reconsultar && _ant.Count == 0) _ant = datos;

            _provs = datos;
            gridProvs.DataSource = _provs;
            viewProvs.BestFitColumns();
        }
        catch (Exception ex)
        {
            if (IsDisposed || turno != _turnoProvs) return;
            _provs = new();
            gridProvs.DataSource = null;
            // The flag is cleared on failure, so the next entry to the tab retries.
            _provsPedida = false;
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.Proveedores",
                "No se pudo consultar la lista de proveedores con saldo.", ex);
        }
        finally { TerminaConsulta(); }
    }

    /// <summary>
    /// This returns null when no row has focus or the focused row is of another type.
    /// </summary>
    private AntiguedadSaldosProveedor? ProveedorElegido() =>
        viewProvs.GetRow(viewProvs.FocusedRowHandle) as AntiguedadSaldosProveedor;

    private void BtnVerEdoCta_Click(object? sender, EventArgs e)
    {
        if (ProveedorElegido() is not { } proveedor)
        {
            XtraMessageBox.Show(this, "Seleccione el proveedor cuyo estado de cuenta desea ver.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        AbrirEstadoCuenta(proveedor.IdProveedor);
    }

    private void ViewProvs_DoubleClick(object? sender, EventArgs e)
    {
        if (!DobleClicEnRenglon(viewProvs)) return;
        if (ProveedorElegido() is { } proveedor) AbrirEstadoCuenta(proveedor.IdProveedor);
    }

    private void AbrirEstadoCuenta(int idProveedor)
    {
        try
        {
            using FrmEstadoCuentaProveedor ventana = new(idProveedor, _svc);
            ventana.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.EstadoCuenta",
                "No se pudo abrir el estado de cuenta del proveedor.", ex, $"IdProveedor={idProveedor}");
        }
    }

    /// <summary>
    /// Exporta el estado de cuenta del proveedor elegido a un archivo CSV en la carpeta que
    /// indique el usuario.
    /// </summary>
    private async void BtnExportarEdoCta_Click(object? sender, EventArgs e)
    {
        if (ProveedorElegido() is not { } item)
        {
            XtraMessageBox.Show(this, "Seleccione el proveedor cuyo estado de cuenta desea exportar.",
                "Exportar CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using FolderBrowserDialog dlg = new()
        {
            Description = "Elija la carpeta donde se guardará el archivo CSV",
            ShowNewFolderButton = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string carpeta = dlg.SelectedPath;

        CandadoCxP candado = CandadoCxP.Armar();
        btnExportarEdoCta.Enabled = false;
        EmpiezaConsulta();
        try
        {
            EstadoCuentaProveedor? encabezado = await _svc.GenerarEstadoCuentaAsync(item.IdProveedor, candado);
            // Every await is followed by a check that the form is still open before touching its
            // controls.
            if (IsDisposed) return;
            // A null header means the supplier is no longer found. The export stops there and no
            // file is written.
            if (encabezado is null)
            {
                XtraMessageBox.Show(this,
                    "No se encontró el proveedor en la base de datos; pudo haberse eliminado desde otra caja.\n\n" +
                    "Vuelva a consultar la lista de proveedores.", "Exportar CSV",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The service picks the file name and returns the full path that is shown to the user.
            string ruta = await _svc.ExportarEstadoCuentaExcelAsync(encabezado, carpeta);
            if (IsDisposed) return;
            XtraMessageBox.Show(this, "Archivo exportado:\n" + ruta, "Exportar CSV",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.ExportarEstadoCuenta",
                "No se pudo exportar el estado de cuenta del proveedor a CSV.", ex,
                $"IdProveedor={item.IdProveedor}; carpeta={carpeta}");
        }
        finally
        {
            TerminaConsulta();
            if (!IsDisposed) btnExportarEdoCta.Enabled = true;
        }
    }

    // ================================================================
    // PESTAÑA 5: CONDICIONES DE PAGO
    // ================================================================

    private async Task CargarCondicionesAsync()
    {
        CandadoCxP candado = CandadoCxP.Armar();

        int turno = ++_turnoCond;
        btnEditarCond.Enabled = false;
        EmpiezaConsulta();
        try
        {
            List<CondicionPagoProveedor> datos = await _svc.ObtenerCondicionesPagoAsync(candado);
            if (IsDisposed || turno != _turnoCond) return;

            // El crédito disponible se oculta cuando el candado restringe la consulta.
            if (colCondDisponible.Visible == candado.Restringido)
            {
                colCondDisponible.Visible = !candado.Restringido;
                // Position 9 puts it back as the last column, matching its place in the designer.
                if (colCondDisponible.Visible) colCondDisponible.VisibleIndex = 9;
            }

            _condiciones = datos;
            gridCond.DataSource = _condiciones;
            viewCond.BestFitColumns();
        }
        catch (Exception ex)
        {
            if (IsDisposed || turno != _turnoCond) return;
            _condiciones = new();
            gridCond.DataSource = null;
            // The flag is cleared on failure, so the next entry to the tab retries.
            _condPedida = false;
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.Condiciones",
                "No se pudieron consultar las condiciones de pago de los proveedores.", ex);
        }
        finally
        {
            TerminaConsulta();
            if (!IsDisposed && turno == _turnoCond) btnEditarCond.Enabled = true;
        }
    }

    private void BtnEditarCondicion_Click(object? sender, EventArgs e)
    {
        if (viewCond.GetRow(viewCond.FocusedRowHandle) is not CondicionPagoProveedor condicion)
        {
            XtraMessageBox.Show(this, "Seleccione el proveedor cuya condición de pago desea editar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        EditarCondicion(condicion);
    }

    private void ViewCond_DoubleClick(object? sender, EventArgs e)
    {
        if (!DobleClicEnRenglon(viewCond)) return;
        if (viewCond.GetRow(viewCond.FocusedRowHandle) is CondicionPagoProveedor c)
            EditarCondicion(c);
    }

    /// <summary>
    /// Edita la condición pactada con el proveedor elegido. El formulario recibe una copia:
    /// si se cancela, la grilla queda como estaba.
    /// </summary>
    private void EditarCondicion(CondicionPagoProveedor item)
    {
        // Cambiar la condición pide el permiso de la función; el autorizante, si lo hay, pasa
        // al formulario de edición.
        (bool, int?) aut = RoleGuard.RequirePermissionConAutorizante(this, "FUNC_CXP_CONDICIONES",
            "Cambiar la condición de pago de un proveedor");
        // The permission result is a pair: whether the user may proceed, and the authorizer's id
        // if there is one.
        bool puede = aut.Item1;
        int? idAutorizante = aut.Item2;
        if (!puede) return;

        bool editada;
        try
        {
            using FrmCondicionPago dialogo = new(Copia(item), _svc, idAutorizante);
            editada = dialogo.ShowDialog(this) == DialogResult.OK;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "CuentasPorPagar.FrmCuentasPorPagar.CondicionPago",
                "No se pudo abrir la edición de la condición de pago.", ex,
                $"IdProveedor={item.IdProveedor}");
            return;
        }
        // The grid reloads after a save, so it shows the stored values rather than the copy.
        if (editada && !IsDisposed) _ = CargarCondicionesAsync();
    }

    private static CondicionPagoProveedor Copia(CondicionPagoProveedor c) => new()
    {
        IdCondicion = c.IdCondicion, IdProveedor = c.IdProveedor, NombreProveedor = c.NombreProveedor,
        DiasCredito = c.DiasCredito, LimiteCredito = c.LimiteCredito,
        FormaPagoPreferida = c.FormaPagoPreferida, DescuentoProntoPago = c.DescuentoProntoPago,
        DiasDescuento = c.DiasDescuento, Observaciones = c.Observaciones, Usuario = c.Usuario,
        SaldoActual = c.SaldoActual, SaldoVencido = c.SaldoVencido, DocumentosPendientes = c.DocumentosPendientes,
    };

    // ================================================================
    // COLOREADOS Y UTILIDADES
    // ================================================================

    /// <summary>
    /// Escribe el valor de una tarjeta con su color.
    /// </summary>
    private static void Valor(LabelControl etiqueta, string texto, Color color)
    {
        etiqueta.Text = texto;
        etiqueta.Appearance.ForeColor = color;
        etiqueta.Appearance.Options.UseForeColor = true;
    }

    /// <summary>Dibuja el marco de una tarjeta: el fondo lo da el tema y este borde fino la
    /// separa del que queda debajo.</summary>
    private void Tarjeta_Paint(object? sender, PaintEventArgs e)
    {
        if (sender is not Control tarjeta) return;
        using Pen pluma = new(TemaTouch.Separador);
        // One pixel is subtracted from the width and height so the right and bottom edges of the
        // border fall inside the panel and are not clipped.
        e.Graphics.DrawRectangle(pluma, 0, 0, tarjeta.Width - 1, tarjeta.Height - 1);
    }

    /// <summary>
    /// Colorea los documentos vencidos, los que vencen en 7 días o menos y los que vencen en
    /// 30 días o menos.
    /// </summary>
    private void ViewDocs_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        if (viewDocs.GetRow(e.RowHandle) is not DocumentoPorPagar d) return;
        // An overdue document always wins. It returns before the due-in-days ranges are checked.
        if (d.EsVencido) { e.Appearance.BackColor = ColorSemantico.MaloSuave; e.Appearance.ForeColor = ColorSemantico.SobreMalo; return; }

        // A document without a due date gets no highlight.
        if (!d.FechaVencimiento.HasValue) return;
        // The 7-day check comes before the 30-day check, so each document gets a single colour.
        // Example: 5 days left is amber, 20 days left is green, and 45 days left has no colour.
        if (d.DiasRestantes <= 7 && d.DiasRestantes >= 0)
        { e.Appearance.BackColor = ColorSemantico.AlertaSuave; e.Appearance.ForeColor = ColorSemantico.SobreAlerta; }
        else if (d.DiasRestantes <= 30 && d.DiasRestantes >= 0)
        { e.Appearance.BackColor = ColorSemantico.BuenoSuave; e.Appearance.ForeColor = ColorSemantico.SobreBueno; }
    }

    private void ViewDocs_CustomColumnDisplayText(object? sender, CustomColumnDisplayTextEventArgs e)
    {
        // Negative ListSourceRowIndex values are skipped because they do not point to a data row.
        if (!ReferenceEquals(e.Column, colDocDias) || e.ListSourceRowIndex < 0) return;
        object? fecha = viewDocs.GetListSourceRowCellValue(e.ListSourceRowIndex, "FechaVencimiento");
        // Rows without a due date show text here instead of an empty number of days.
        if (fecha is null or DBNull) e.DisplayText = "Sin vencimiento";
    }

    private void ViewVenc_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        if (viewVenc.GetRow(e.RowHandle) is not ProximoVencimiento v) return;
        // Vencido en rojo; urgente en ámbar.
        if (v.EsVencido) { e.Appearance.BackColor = ColorSemantico.MaloSuave; e.Appearance.ForeColor = ColorSemantico.SobreMalo; }
        else if (v.EsUrgente) { e.Appearance.BackColor = ColorSemantico.AlertaSuave; e.Appearance.ForeColor = ColorSemantico.SobreAlerta; }
    }

    private void ViewAnt_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        if (viewAnt.GetRow(e.RowHandle) is not AntiguedadSaldosProveedor a) return;

        // Importes de 61 días o más resaltados; la fila entera en rojo si más del 80 % ya venció.
        if (e.Column.FieldName == nameof(AntiguedadSaldosProveedor.Mas90) && a.Mas90 > 0m)
            e.Appearance.ForeColor = ColorSemantico.SobreMalo;
        else if (e.Column.FieldName == nameof(AntiguedadSaldosProveedor.Dias61_90) && a.Dias61_90 > 0m)
            e.Appearance.ForeColor = ColorSemantico.SobreAlerta;

        // This runs after the per-column colour, so a row that is more than 80 % overdue turns
        // fully red. Exactly 80 does not qualify.
        if (a.PorcentajeVencido > 80m) { e.Appearance.BackColor = ColorSemantico.MaloSuave; e.Appearance.ForeColor = ColorSemantico.SobreMalo; }
    }
}
