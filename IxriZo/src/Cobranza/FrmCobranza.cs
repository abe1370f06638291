/*
 * Runs a four-tab receivables screen: client balances with summary cards, an aging view at a
 * cut-off date, per-client credit control with its block history, and exchange rates. Each tab
 * loader follows the same pattern. It takes a new turn from its own counter, disables its button,
 * posts a notice for the empty grid and awaits CobranzaService, then drops the result if a newer
 * turn has started in the meantime. The constructor builds the controls and then sets the dates,
 * cards and notices. Load fills the client-type combos, subscribes their change events, sets
 * _cargada and starts the first query, so tab and filter events do nothing before that.
 * _creditoActual, the focused credit-grid row, is shared by the credit buttons and by every credit
 * reload that refocuses the same client. Each write goes through a store-side check first, and
 * credit writes also need a permission check.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Cobranza;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;

namespace IxriZo.Cobranza;

/// <summary>
/// Estado de cuenta de los clientes y control de crédito.
///
/// Reparte en cuatro pestañas la cartera de los clientes (estado de cuenta), la antigüedad de
/// sus saldos, el control de crédito (límite, plazo y bloqueo) y los tipos de cambio.
/// Las consultas solo leen; se escriben el control de crédito, los bloqueos y los tipos de cambio.
/// </summary>
public sealed class FrmCobranza : XtraForm
{
    /// <summary>
    /// Window caption, also used as the title of many of this form's message boxes.
    /// </summary>
    private const string Titulo = "Estado de Cuenta / Cobranza";
    /// <summary>
    /// Inclusive upper bound for the block reason checked in PedirMotivoBloqueo: 300 characters
    /// pass, while 301 are refused and the user is asked again.
    /// </summary>
    private const int LargoMaximoMotivo = 300;

    /// <summary>
    /// One service instance handles all queries and writes here. It is also handed to the
    /// statement, send and bulk-send dialogs opened from this form.
    /// </summary>
    private readonly CobranzaService _svc = new();
    /// <summary>
    /// The credit-grid row that has focus, or null on a group row or an empty grid.
    /// CargarDetalleCreditoAsync sets it. The save, block and unblock actions read it, and each
    /// credit reload uses it to return to the same client.
    /// </summary>
    private ControlCredito? _creditoActual;
    /// <summary>
    /// Stays false until Load has filled the combos and hooked their events; the tab-change and
    /// grouping handlers return early while it is false.
    /// </summary>
    private bool _cargada;
    /// <summary>
    /// True while a save, block or unblock is awaiting the service; ActualizarBotonesCredito then
    /// disables all three credit buttons.
    /// </summary>
    private bool _operandoCredito;
    /// <summary>
    /// One turn counter per asynchronous load: statement, aging, credit list, block history and
    /// rates. A load takes ++counter and, after its await, goes on only if the counter still holds
    /// that value. Example: Generar takes turn 1 and a combo change takes turn 2. When turn 1's
    /// answer arrives, 1 != 2, so it neither paints nor re-enables the button and leaves both to
    /// turn 2.
    /// </summary>
    private int _turnoEdo, _turnoAnt, _turnoCred, _turnoHist, _turnoTc;
    /// <summary>
    /// Notice text per grid view, drawn by Rejilla_DibujarVacia when that view has no data rows;
    /// Avisar overwrites the entry for a view.
    /// </summary>
    private readonly Dictionary<GridView, string> _avisoVacio = new();
    /// <summary>
    /// Normal colour of each card's value label. PrepararTarjeta records it so MostrarImporte can
    /// restore it after a "Consultando…" or error text was painted in neutral.
    /// </summary>
    private readonly Dictionary<DevExpress.XtraEditors.LabelControl, Color> _colorImporte = new();

    /// <summary>Nombre del campo del tipo de cliente en las grillas de esta pantalla.</summary>
    private const string CampoTipo = "TipoCliente";

    /// <summary>
    /// InitializeComponent must run first because ConfigurarUi writes to the date editors, cards
    /// and grid views that it creates.
    /// </summary>
    public FrmCobranza()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    #region Arranque

    /// <summary>
    /// Sets the initial filter dates, styles the summary cards and posts the first empty-grid
    /// notices; no data is queried here.
    /// </summary>
    private void ConfigurarUi()
    {
        // La pantalla arranca al mes en curso: rango y corte = “hoy” (ver fecha de sucursal).
        var hoy = HorarioSistema.Ahora().Date;
        // Example: if today is the 17th, Desde becomes the 1st of this month, and Hasta and the
        // cut-off date become the 17th.
        _dDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
        _dHasta.DateTime = hoy;
        _dCorte.DateTime = hoy;

        // Guardar es la acción principal de la ficha; lo demás va plano, como en Clientes.
        TemaTouch.AccionPrincipal(_btnGuardCC);

        // Statement cards: the total in neutral, overdue in the bad colour, current in the good
        // colour, and the client count in the theme's text colour.
        PrepararTarjeta(tlpTarjetaCartera, lblTituloCartera, _lblTotalCartera, ColorSemantico.Neutro);
        PrepararTarjeta(tlpTarjetaVencido, lblTituloVencido, _lblTotalVencido, ColorSemantico.Malo);
        PrepararTarjeta(tlpTarjetaVigente, lblTituloVigente, _lblTotalVigente, ColorSemantico.Bueno);
        PrepararTarjeta(tlpTarjetaClientes, lblTituloClientes, _lblNumClientes, TemaTouch.Texto);

        // Aging cards escalate from good (current) through alert (1-60 days) to bad (61 days and
        // more).
        PrepararTarjeta(tlpBucketCorriente, lblTituloCorriente, _lblCorriente, ColorSemantico.Bueno);
        PrepararTarjeta(tlpBucket1_30, lblTitulo1_30, _lblD1_30, ColorSemantico.Alerta);
        PrepararTarjeta(tlpBucket31_60, lblTitulo31_60, _lblD31_60, ColorSemantico.Alerta);
        PrepararTarjeta(tlpBucket61_90, lblTitulo61_90, _lblD61_90, ColorSemantico.Malo);
        PrepararTarjeta(tlpBucketMas90, lblTituloMas90, _lblMas90, ColorSemantico.Malo);

        // Passes a callback that reloads the credit detail for whichever row has focus in the
        // credit view.
        GridViewHelper.ReforzarSeleccion(_viewCred, () => CargarDetalleCreditoAsync(_viewCred.FocusedRowHandle));

        // Aviso propio para los tres estados (cargando / sin dato / error); nunca
        // «No se encontraron registros».
        Avisar(_viewEdo, "Elija los filtros y presione «Generar».");
        Avisar(_viewAnt, "Elija la fecha de corte y presione «Actualizar».");
        Avisar(_viewCred, "Presione «Actualizar» para consultar el control de crédito de los clientes con saldo.");
        Avisar(_viewHist, "Elija un cliente de la lista para ver su historial de bloqueos.");
        Avisar(_viewTC, "Presione «Actualizar» para consultar los tipos de cambio.");
    }

    /// <summary>
    /// Runs once the controls exist. It prepares the optional client-type filter, then enables the
    /// event-driven reloads and starts the statement query.
    /// </summary>
    private void FrmCobranza_Load(object? sender, EventArgs e)
    {
        // El filtro por tipo de cliente es un arreglo adicional: si el catálogo no sale, la
        // pantalla sigue de pie sin ese filtro. Lo que falle aquí se registra en el monitor
        // de errores sin esconderlo.
        var hayTipo = false;
        try
        {
            // If Disponible or any of the three CargarCombo calls throws, the catch turns the
            // filter off on all three tabs, not only on the one that failed.
            hayTipo = TipoClienteReporte.Disponible;
            TipoClienteReporte.CargarCombo(_cmbTipoEdo);
            TipoClienteReporte.CargarCombo(_cmbTipoAnt);
            TipoClienteReporte.CargarCombo(_cmbTipoCred);
        }
        catch (Exception fallo)
        {
            // Reset here because Disponible may already have returned true before a combo failed.
            hayTipo = false;
            ErroresUi.Mostrar(this, "FrmCobranza.Load",
                "No se pudo preparar el filtro por tipo de cliente. La pantalla sigue sin ese filtro.",
                fallo);
        }
        // Runs on both outcomes, so the type controls are either all shown or all hidden.
        MostrarTipoCliente(hayTipo);

        // Subscribed only after the combos are filled, so filling them does not fire three
        // queries.
        _cmbTipoEdo.SelectedIndexChanged += CmbTipoEdo_SelectedIndexChanged;
        _cmbTipoAnt.SelectedIndexChanged += CmbTipoAnt_SelectedIndexChanged;
        _cmbTipoCred.SelectedIndexChanged += CmbTipoCred_SelectedIndexChanged;

        // Recién aquí la pantalla está lista: antes de este punto el cambio de pestaña
        // o del filtro no dispara nada, para no recargar en cada pintado del formulario.
        _cargada = true;

        // Estado de arranque: la cartera se consulta al abrir; las otras pestañas se
        // cargan cuando se les pide.
        _ = CargarTab1Async();
    }

    /// <summary>
    /// Muestra u oculta el filtro «Tipo cliente» y su columna en la grilla. Se oculta del
    /// todo —no se deja deshabilitado— mientras la tabla de tipos de cliente no exista en
    /// la base de datos.
    /// </summary>
    private void MostrarTipoCliente(bool hayTipo)
    {
        // The labels, combos and grouping checks of all three tabs follow hayTipo together.
        foreach (var c in new Control[] { lblTipoEdo, _cmbTipoEdo, _chkAgruparEdo,
                                          lblTipoAnt, _cmbTipoAnt, _chkAgruparAnt,
                                          lblTipoCred, _cmbTipoCred, _chkAgruparCred })
            c.Visible = hayTipo;

        // Columns are only hidden here; with hayTipo true they keep the visibility set in
        // InitializeComponent.
        if (!hayTipo)
        {
            colEdoTipo.Visible = false;
            colAntTipo.Visible = false;
            colCredTipo.Visible = false;
        }
    }

    #endregion

    #region Cambio de pestaña y de filtros

    /// <summary>
    /// Al elegir una pestaña, su información se vuelve a consultar. El turno que cada
    /// pestaña toma al pedir sus datos descarta las respuestas atrasadas: al terminar, una
    /// consulta ya rebasada no pinta sobre la más reciente.
    /// </summary>
    private void Tabs_SelectedPageChanged(object sender, TabPageChangedEventArgs e)
    {
        if (!_cargada) return; // este evento se dispara mientras el formulario aún se arma

        // Only the aging, credit and rates tabs reload on selection. Returning to the statement
        // tab keeps its last result until Generar or a type change. The credit reload passes the
        // current client so that focus comes back to it.
        if (ReferenceEquals(e.Page, _tabAntiguedad))
            _ = CargarTab2Async();
        else if (ReferenceEquals(e.Page, _tabCredito))
            _ = CargarTab3Async(_creditoActual?.IdCliente);
        else if (ReferenceEquals(e.Page, _tabTC))
            _ = CargarTab4Async();
    }

    /// <summary>
    /// Each type-combo change reloads only its own tab; the credit one keeps the current client
    /// focused.
    /// </summary>
    private void CmbTipoEdo_SelectedIndexChanged(object? sender, EventArgs e) => _ = CargarTab1Async();
    private void CmbTipoAnt_SelectedIndexChanged(object? sender, EventArgs e) => _ = CargarTab2Async();
    private void CmbTipoCred_SelectedIndexChanged(object? sender, EventArgs e) => _ = CargarTab3Async(_creditoActual?.IdCliente);

    /// <summary>
    /// The grouping checks regroup the grid in memory through TipoClienteReporte.PrepararGrid; no
    /// query is made.
    /// </summary>
    private void ChkAgruparEdo_CheckedChanged(object? sender, EventArgs e) => AgruparPorTipo(_viewEdo, _chkAgruparEdo);
    private void ChkAgruparAnt_CheckedChanged(object? sender, EventArgs e) => AgruparPorTipo(_viewAnt, _chkAgruparAnt);
    private void ChkAgruparCred_CheckedChanged(object? sender, EventArgs e) => AgruparPorTipo(_viewCred, _chkAgruparCred);

    private void AgruparPorTipo(GridView vista, DevExpress.XtraEditors.CheckEdit chk)
    {
        // Guards against CheckedChanged firing before Load has finished.
        if (!_cargada) return;
        TipoClienteReporte.PrepararGrid(vista, chk.Checked, CampoTipo);
    }
    #endregion

    #region Pestaña 1 · Estado de cuenta

    /// <summary>
    /// The handler is async void, but it only awaits CargarTab1Async, which catches its own
    /// exceptions.
    /// </summary>
    private async void BtnGenerar_Click(object? sender, EventArgs e) => await CargarTab1Async();

    /// <summary>
    /// Loads the statement tab. Unlike the other loaders, it does not clear the grid first, so the
    /// previous rows stay visible while the new query runs; the notice only shows on an empty grid.
    /// </summary>
    private async Task CargarTab1Async()
    {
        // Taking the turn before any await makes this call the newest at once, so a query still
        // running from an earlier click is superseded immediately.
        var turno = ++_turnoEdo;
        _btnGenerar.Enabled = false;
        Avisar(_viewEdo, "Consultando la cartera…");
        // The cards switch to the loading text in neutral, so stale totals are not left showing.
        MostrarSinDato("Consultando…", _lblTotalCartera, _lblTotalVencido, _lblTotalVigente, _lblNumClientes);

        try
        {
            // The period comes from the two date editors, and FechaCorte takes the same Hasta
            // date, so the cut-off equals the end of the period.
            var filtro = new FiltroEstadoCuenta
            {
                Desde = _dDesde.DateTime.Date,
                Hasta = _dHasta.DateTime.Date,
                SoloConSaldo = _chkSoloSaldo.Checked,
                FechaCorte = _dHasta.DateTime.Date,
                TipoCliente = TipoClienteReporte.Seleccionado(_cmbTipoEdo)
            };

            var todos = await _svc.ObtenerAntiguedadSaldosAsync(filtro);
            if (turno != _turnoEdo) return; // el usuario cambió los filtros mientras se consultaba

            // La búsqueda se aplica en memoria sobre lo ya consultado: no vuelve a la base.
            var q = _searchEdo.Text.Trim().ToLower();
            if (!string.IsNullOrEmpty(q))
                todos = todos.FindAll(a =>
                    a.Cliente.ToLower().Contains(q)
                    || a.Clave.ToLower().Contains(q)
                    || a.RFC.ToLower().Contains(q)
                    || a.Telefono.ToLower().Contains(q)
                    // El «(Sin tipo)» de los clientes sin tipo asignado no se busca:
                    // debe poder encontrarse a un cliente escribiendo «sin».
                    || (!"(Sin tipo)".Equals(a.TipoCliente, StringComparison.Ordinal)
                        && a.TipoCliente.ToLower().Contains(q)));

            // The "no clients" notice is posted before binding, so it is already in place if the
            // filtered list comes back empty.
            Avisar(_viewEdo, "Ningún cliente con estos filtros. Ajústelos y presione «Generar».");
            _gridEdo.DataSource = todos;
            TipoClienteReporte.PrepararGrid(_viewEdo, _chkAgruparEdo.Checked, CampoTipo);

            // Total is summed as it comes from the service. Vencido adds the four overdue buckets
            // and leaves Corriente out, and Vigente is shown as the difference. Example: a Total
            // of 10,000.00 with 2,000.00 in 1-30 and 500.00 over 90 gives Vencido 2,500.00 and
            // Vigente 7,500.00.
            var cartera = todos.Sum(a => a.Total);
            var vencido = todos.Sum(a => a.Dias1_30 + a.Dias31_60 + a.Dias61_90 + a.Mas90);

            // "C2" formats with the current culture's currency symbol and two decimals.
            MostrarImporte(_lblTotalCartera, cartera.ToString("C2"));
            MostrarImporte(_lblTotalVencido, vencido.ToString("C2"));
            MostrarImporte(_lblTotalVigente, (cartera - vencido).ToString("C2"));
            MostrarImporte(_lblNumClientes, todos.Count.ToString("N0") + " clientes");
        }
        catch (Exception ex)
        {
            // A failure from a superseded turn is dropped silently; only the newest turn reports
            // its error.
            if (turno != _turnoEdo) return;
            Avisar(_viewEdo, "No se pudo consultar la cartera. Presione «Generar» para volver a intentarlo.");
            // The grid is emptied so the error notice becomes visible.
            _gridEdo.DataSource = null;
            MostrarSinDato("No se pudo consultar", _lblTotalCartera, _lblTotalVencido, _lblTotalVigente, _lblNumClientes);
            ErroresUi.Mostrar(this, "FrmCobranza.CargarCartera", "No se pudo consultar la cartera de clientes.", ex);
        }
        finally
        {
            // Only the newest turn re-enables the button; an older one finishing late would
            // otherwise enable it while a newer query is still running.
            if (turno == _turnoEdo)
                _btnGenerar.Enabled = true;
        }
    }

    #endregion

    #region Pestaña 2 · Antigüedad de saldos

    private async void BtnRefAnt_Click(object? sender, EventArgs e) => await CargarTab2Async();

    /// <summary>
    /// Loads the aging tab with the same turn pattern as the statement tab, but with buckets at the
    /// cut-off date instead of a period.
    /// </summary>
    private async Task CargarTab2Async()
    {
        var turno = ++_turnoAnt;
        _btnRefAnt.Enabled = false;
        // Clearing the grid first makes the "Consultando…" notice visible during the query.
        _gridAnt.DataSource = null;
        Avisar(_viewAnt, "Consultando la antigüedad de saldos…");
        MostrarSinDato("Consultando…", _lblCorriente, _lblD1_30, _lblD31_60, _lblD61_90, _lblMas90);

        try
        {
            // No period is sent, only the cut-off, the overdue-only check and the type. Clients
            // without a balance are excluded here because SoloConSaldo is fixed to true.
            var filtro = new FiltroEstadoCuenta
            {
                SoloConSaldo = true,
                SoloVencidos = _chkSoloVenc.Checked,
                FechaCorte = _dCorte.DateTime.Date,
                TipoCliente = TipoClienteReporte.Seleccionado(_cmbTipoAnt)
            };

            var lista = await _svc.ObtenerAntiguedadSaldosAsync(filtro);
            if (turno != _turnoAnt) return;

            Avisar(_viewAnt, "Ningún cliente con saldo a la fecha de corte con estos filtros.");
            _gridAnt.DataSource = lista;
            TipoClienteReporte.PrepararGrid(_viewAnt, _chkAgruparAnt.Checked, CampoTipo);

            // Each card totals one bucket across the listed clients, so the five cards match the
            // column sums of the grid.
            MostrarImporte(_lblCorriente, lista.Sum(a => a.Corriente).ToString("C2"));
            MostrarImporte(_lblD1_30, lista.Sum(a => a.Dias1_30).ToString("C2"));
            MostrarImporte(_lblD31_60, lista.Sum(a => a.Dias31_60).ToString("C2"));
            MostrarImporte(_lblD61_90, lista.Sum(a => a.Dias61_90).ToString("C2"));
            MostrarImporte(_lblMas90, lista.Sum(a => a.Mas90).ToString("C2"));
        }
        catch (Exception ex)
        {
            if (turno != _turnoAnt) return;
            Avisar(_viewAnt, "No se pudo consultar la antigüedad de saldos. Presione «Actualizar» para volver a intentarlo.");
            MostrarSinDato("No se pudo consultar", _lblCorriente, _lblD1_30, _lblD31_60, _lblD61_90, _lblMas90);
            ErroresUi.Mostrar(this, "FrmCobranza.CargarAntiguedad", "No se pudo consultar la antigüedad de saldos.", ex);
        }
        finally
        {
            if (turno == _turnoAnt)
                _btnRefAnt.Enabled = true;
        }
    }
    #endregion

    #region Pestaña 3 · Control de crédito

    /// <summary>
    /// Refresh keeps the current client focused after the reload.
    /// </summary>
    private async void BtnActualizarCred_Click(object? sender, EventArgs e) => await CargarTab3Async(_creditoActual?.IdCliente);

    /// <summary>
    /// Carga o recarga la lista de control de crédito. Si se pide con un cliente en
    /// curso, se regresa al mismo cliente (por su clave y no por su renglón).
    /// </summary>
    private async Task CargarTab3Async(int? enfocarIdCliente = null)
    {
        // Turn for the credit list, separate from the history turn, so a list reload and a detail
        // load do not cancel each other.
        var turno = ++_turnoCred;
        _btnActualizarCred.Enabled = false;
        _gridCred.DataSource = null;
        Avisar(_viewCred, "Consultando el control de crédito…");

        try
        {
            // Only clients with a balance are listed, filtered by the selected type.
            var lista = await _svc.ObtenerListaControlCreditoAsync(
                soloConSaldo: true, tipoCliente: TipoClienteReporte.Seleccionado(_cmbTipoCred));
            if (turno != _turnoCred) return;

            Avisar(_viewCred, "Ningún cliente con saldo con este filtro.");
            _gridCred.DataSource = lista;
            TipoClienteReporte.PrepararGrid(_viewCred, _chkAgruparCred.Checked, CampoTipo);

            // Refocuses by IdCliente rather than by position, because row positions can change
            // between queries.
            if (enfocarIdCliente is { } id)
                EnfocarCliente(id);
            // Sin cliente en curso, la selección se queda donde la pone el propio grid:
            // el primer renglón, y su detalle lo carga el evento FocusedRowChanged.
        }
        catch (Exception ex)
        {
            if (turno != _turnoCred) return;
            Avisar(_viewCred, "No se pudo consultar el control de crédito. Presione «Actualizar» para volver a intentarlo.");
            ErroresUi.Mostrar(this, "FrmCobranza.CargarControlCredito",
                "No se pudo consultar el control de crédito de los clientes.", ex);
        }
        finally
        {
            if (turno == _turnoCred)
                _btnActualizarCred.Enabled = true;
        }
    }

    /// <summary>Deja seleccionado el renglón del cliente si sigue en la lista.</summary>
    private void EnfocarCliente(int idCliente)
    {
        // Scans the data row handles 0..DataRowCount-1; group rows have negative handles and are
        // not visited. If the client is no longer listed, focus stays where the grid left it.
        // Setting FocusedRowHandle raises FocusedRowChanged, which reloads that client's detail.
        for (int h = 0; h < _viewCred.DataRowCount; h++)
        {
            if (_viewCred.GetRow(h) is ControlCredito cc && cc.IdCliente == idCliente)
            {
                _viewCred.FocusedRowHandle = h;
                return;
            }
        }
    }
    #endregion

    #region Pestaña 4 · Tipos de cambio

    private async void BtnActualizarTC_Click(object? sender, EventArgs e) => await CargarTab4Async();

    /// <summary>
    /// Los últimos tipos de cambio capturados (hasta 100). NUNCA toca la API de Banxico:
    /// el acceso a Internet vive en la rutina manual de abajo.
    /// </summary>
    private async Task CargarTab4Async()
    {
        // Loads the rates tab with the same turn pattern; it reads only what is stored through the
        // service.
        var turno = ++_turnoTc;
        _btnActualizarTC.Enabled = false;
        _gridTC.DataSource = null;
        Avisar(_viewTC, "Consultando los tipos de cambio…");

        try
        {
            // Asks for at most 100 rates.
            var tc = await _svc.ObtenerTiposCambioAsync(100);
            if (turno != _turnoTc) return;
            Avisar(_viewTC, "No hay tipos de cambio capturados. Agréguelos con «Agregar tipo de cambio» u «Obtener FIX de Banxico».");
            _gridTC.DataSource = tc;
        }
        catch (Exception ex)
        {
            if (turno != _turnoTc) return;
            Avisar(_viewTC, "No se pudieron consultar los tipos de cambio. Presione «Actualizar» para volver a intentarlo.");
            ErroresUi.Mostrar(this, "FrmCobranza.CargarTiposCambio",
                "No se pudieron consultar los tipos de cambio.", ex);
        }
        finally
        {
            if (turno == _turnoTc)
                _btnActualizarTC.Enabled = true;
        }
    }
    #endregion

    #region Doble clic: abrir el estado de cuenta del cliente

    /// <summary>
    /// Doble clic en un RENGLÓN de cualquiera de las dos grillas: abre el estado de cuenta
    /// del cliente que ese renglón representa.
    /// Doble clic en un ENCABEZADO no abre nada: si no, un doble clic mientras se ordena o
    /// se mueve una columna terminaría abriendo un estado de cuenta.
    /// </summary>
    private void ViewEdo_DoubleClick(object? sender, EventArgs e)
    {
        // Opens the statement only when the double click landed on a row.
        if (DobleClicEnRenglon(_viewEdo))
            AbrirEstadoCuenta(_viewEdo);
    }

    private void ViewAnt_DoubleClick(object? sender, EventArgs e)
    {
        if (DobleClicEnRenglon(_viewAnt))
            AbrirEstadoCuenta(_viewAnt);
    }

    /// <summary>
    /// Hit-tests the current mouse position, converted to grid-client coordinates. A header, the
    /// empty area or a scroll bar gives false. InRow is also true on group rows, and
    /// AbrirEstadoCuenta rejects those by type.
    /// </summary>
    private static bool DobleClicEnRenglon(GridView vista)
    {
        // A view that is not attached to a grid control has no coordinates to test.
        if (vista.GridControl == null) return false;
        var hit = vista.CalcHitInfo(vista.GridControl.PointToClient(Control.MousePosition));
        return hit.InRow || hit.InRowCell;
    }

    private void AbrirEstadoCuenta(GridView vista)
    {
        // Negative handles, such as group rows, carry no client.
        if (vista.FocusedRowHandle < 0) return;
        if (vista.GetRow(vista.FocusedRowHandle) is not AntiguedadSaldos a) return;

        // The dialog shares this form's service and is disposed when it closes.
        using var frm = new FrmEstadoCuenta(a.IdCliente, _svc);
        frm.ShowDialog(this);
    }
    #endregion

    #region Acciones de estado de cuenta (exportar y enviar)

    /// <summary>
    /// Exportar a Excel el estado de cuenta del cliente seleccionado en la pestaña 1, con el
    /// periodo de los filtros de esa misma pestaña.
    /// </summary>
    private async void BtnExcelTab1_Click(object? sender, EventArgs e)
    {
        // With no focused data row (an empty grid or a group row), the result is not an
        // AntiguedadSaldos and only the hint is shown.
        if (_viewEdo.GetRow(_viewEdo.FocusedRowHandle) is not AntiguedadSaldos cli)
        {
            XtraMessageBox.Show(this, "Seleccione un cliente para exportar su estado de cuenta.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Disabled to prevent a second export while this one awaits. The finally re-enables it on
        // every exit, including a cancel and the not-found return.
        _btnExcel.Enabled = false;
        try
        {
            var resultado = await _svc.GenerarEstadoCuentaAsync(
                cli.IdCliente, _dDesde.DateTime.Date, _dHasta.DateTime.Date);
            // A null from GenerarEstadoCuentaAsync is treated as the client missing from the
            // catalog.
            if (resultado == null)
            {
                XtraMessageBox.Show(this,
                    $"No se encontró al cliente «{cli.Cliente}» en el catálogo. Presione «Generar» para actualizar la lista.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The folder is asked for only after the statement was built, so a cancel here
            // discards it without writing a file.
            using var dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // The value returned by the export is shown to the user as the path of the exported
            // file.
            var archivo = await _svc.ExportarEstadoCuentaExcelAsync(resultado, dlg.SelectedPath);
            XtraMessageBox.Show(this, $"Estado de cuenta exportado:\n{archivo}", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmCobranza.ExportarExcel", "No se pudo exportar a Excel el estado de cuenta del cliente.", ex);
        }
        finally
        {
            _btnExcel.Enabled = true;
        }
    }

    /// <summary>
    /// Chooses between three outcomes from the focused row. A client row opens the single send. A
    /// group header only explains what to do. Anything else, such as an empty grid, opens the bulk
    /// send for the current filters.
    /// </summary>
    private void BtnEnviar_Click(object? sender, EventArgs e)
    {
        // ¿De quién es el estado de cuenta? Del renglón donde está parado el cursor del grid.
        var actual = _viewEdo.GetRow(_viewEdo.FocusedRowHandle) as AntiguedadSaldos;

        if (actual != null)
        {
            using var frm = new FrmEnviarEstadoCuenta(actual.IdCliente, _svc);
            frm.ShowDialog(this);
            return;
        }
        // A group header carries no client, so the user is told instead of a bulk send starting
        // unexpectedly.
        if (_viewEdo.IsGroupRow(_viewEdo.FocusedRowHandle))
        {
            XtraMessageBox.Show(this,
                "Está parado en un encabezado de grupo.\n\n"
                + "Seleccione un CLIENTE para enviarle su estado de cuenta, o quite la selección si lo que "
                + "quiere es el envío masivo.",
                "Enviar estado de cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Ningún cliente elegido: envío MASIVO, uno a uno, a los de la cartera de estos filtros.
        using var frmMasivo = new FrmEnvioMasivoEdoCuenta(_svc, new FiltroEstadoCuenta
        {
            Desde = _dDesde.DateTime.Date,
            Hasta = _dHasta.DateTime.Date,
            SoloConSaldo = true,
            TipoCliente = TipoClienteReporte.Seleccionado(_cmbTipoEdo)
        });
        // The bulk-send filter uses the tab's period and type and forces SoloConSaldo. It ignores
        // the search box and the "Solo con saldo" check of the grid.
        frmMasivo.ShowDialog(this);
    }

    #endregion

    #region Pestaña 3 · Control de crédito

    /// <summary>
    /// Fire-and-forget: CargarDetalleCreditoAsync handles its own errors and uses its turn to
    /// ignore late answers.
    /// </summary>
    private void ViewCred_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        => _ = CargarDetalleCreditoAsync(e.FocusedRowHandle);

    /// <summary>
    /// Carga el control del cliente del renglón que tiene el foco y su bitácora de bloqueos.
    /// Cada clic en un renglón toma su propio turno: la respuesta de un clic ya rebasado no
    /// vuelve a pintar sobre el cliente que se eligió después.
    /// </summary>
    private async Task CargarDetalleCreditoAsync(int rowHandle)
    {
        // Each focus change takes a new history turn, even one that lands on a group row, so any
        // pending history answer is discarded.
        var turno = ++_turnoHist;
        // _creditoActual is updated immediately, before the history arrives, so the buttons and
        // the form match the newly focused row at once.
        _creditoActual = _viewCred.GetRow(rowHandle) as ControlCredito;
        _gridHist.DataSource = null;
        // Runs before the null check so the buttons are disabled when no client is focused.
        ActualizarBotonesCredito();

        if (_creditoActual == null)
        {
            Avisar(_viewHist, "Elija un cliente de la lista para ver su historial de bloqueos.");
            return;
        }

        // The editors take the row's stored values, which discards any unsaved edits made for the
        // previously focused client.
        CargarFormularioCredito(_creditoActual);
        // The id is captured before the await, so the query uses the client that was focused when
        // it started.
        var idCliente = _creditoActual.IdCliente;
        Avisar(_viewHist, "Consultando el historial de bloqueos…");

        try
        {
            var historial = await _svc.ObtenerHistorialBloqueosAsync(idCliente);
            // A late answer for a client that is no longer focused is dropped, so it cannot
            // overwrite the newer selection's history.
            if (turno != _turnoHist) return;
            Avisar(_viewHist, "Este cliente no tiene bloqueos ni desbloqueos registrados.");
            _gridHist.DataSource = historial;
        }
        catch (Exception ex)
        {
            if (turno != _turnoHist) return;
            // The error is logged and its folio is shown inside the history grid instead of a
            // dialog, because this runs on every focus change.
            var folio = ErroresUi.Registrar("FrmCobranza.HistorialBloqueos", ex);
            Avisar(_viewHist, $"No se pudo consultar el historial de bloqueos de este cliente (folio {folio}). Vuelva a elegirlo para intentarlo de nuevo.");
        }
    }

    private void CargarFormularioCredito(ControlCredito cc)
    {
        // Each editor takes one row value; GuardarCreditoAsync reads them back with the same
        // mapping.
        _spnLimite.Value = cc.LimiteCredito;
        _spnDias.Value = cc.DiasCredito;
        _chkBloqAuto.Checked = cc.BloqueoAutomatico;
        _spnDiasBloq.Value = cc.DiasVencidoBloqueo;
        _spnMontoBloq.Value = cc.MontoVencidoBloqueo;
    }

    /// <summary>
    /// While an operation runs, sel is null and all three buttons are off. Otherwise Guardar needs
    /// a client, Bloquear needs a client not yet blocked and Desbloquear needs a blocked one, so at
    /// most one of the block pair is enabled.
    /// </summary>
    private void ActualizarBotonesCredito()
    {
        var sel = _operandoCredito ? null : _creditoActual; // la operación en curso manda
        _btnGuardCC.Enabled = sel != null;
        _btnBloquear.Enabled = sel != null && !sel.Bloqueado;
        _btnDesbloquear.Enabled = sel != null && sel.Bloqueado;
    }

    private bool PuedeEditarCredito(string accion)
    {
        // The store check runs first, so a store user gets the central-office explanation rather
        // than a permission prompt.
        if (NegadoEnLaTienda("El límite, el plazo y el bloqueo del crédito de los clientes los administra la "
            + "oficina central. Desde esta tienda se consultan; el cambio se hace en la oficina y llega con la "
            + "siguiente sincronización."))
            return false;
        // Outside a store, RoleGuard.RequirePermission decides with the given action text.
        return RoleGuard.RequirePermission(this, "FUNC_CLI_EDITAR", accion);
    }

    /// <summary>
    /// En una tienda, lo que administra la oficina central solo se consulta: se avisa y se niega
    /// la acción (ver <see cref="SiempreLocalTienda.EstaBaseLoEs"/>).
    /// </summary>
    private bool NegadoEnLaTienda(string aviso)
    {
        // Outside a store the action is allowed and nothing is shown.
        if (!SiempreLocalTienda.EstaBaseLoEs())
            return false;

        // Returning true tells the caller to abort its action.
        XtraMessageBox.Show(this, aviso, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private async void BtnGuardCC_Click(object? sender, EventArgs e) => await GuardarCreditoAsync();
    private async void BtnBloquear_Click(object? sender, EventArgs e) => await BloquearAsync();
    private async void BtnDesbloquear_Click(object? sender, EventArgs e) => await DesbloquearAsync();
    private async void BtnVerifMasivo_Click(object? sender, EventArgs e) => await VerificarBloqueosAsync();

    private async Task GuardarCreditoAsync()
    {
        // Saves the edited limit, term and automatic-block policy for the focused client, then
        // reloads and confirms.
        if (_creditoActual == null) { AvisarSinCliente(); return; }
        if (!PuedeEditarCredito("Cambiar el límite o el plazo de crédito del cliente")) return;

        var cliente = _creditoActual; // el renglón puede cambiar mientras se espera la base
        // A new object is built from the editors. The grid row itself is not modified and shows
        // the saved values only after the reload below.
        var cc = new ControlCredito
        {
            IdCliente = cliente.IdCliente,
            LimiteCredito = _spnLimite.Value,
            DiasCredito = (int)_spnDias.Value,
            BloqueoAutomatico = _chkBloqAuto.Checked,
            DiasVencidoBloqueo = (int)_spnDiasBloq.Value,
            MontoVencidoBloqueo = _spnMontoBloq.Value
        };

        _operandoCredito = true;
        ActualizarBotonesCredito();
        // The return inside catch skips the reload and the success message, while the finally
        // still clears _operandoCredito and restores the buttons.
        try { await _svc.GuardarControlCreditoAsync(cc); }
        catch (Exception ex) { ErroresUi.Mostrar(this, "FrmCobranza.GuardarCredito", $"No se guardó el control de crédito de {cliente.NombreCliente}.", ex); return; }
        finally { _operandoCredito = false; ActualizarBotonesCredito(); }

        // The reload returns to the same client, and the success message appears only after the
        // list is refreshed.
        await CargarTab3Async(cliente.IdCliente);
        XtraMessageBox.Show(this, $"Control de crédito de {cliente.NombreCliente} guardado.", Titulo,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task BloquearAsync()
    {
        if (_creditoActual == null) { AvisarSinCliente(); return; }
        if (!PuedeEditarCredito("Bloquear el crédito del cliente")) return;

        var cliente = _creditoActual;
        // The reason is asked after the permission check and before _operandoCredito is set, so
        // cancelling leaves the buttons as they were.
        var motivo = PedirMotivoBloqueo();
        if (motivo == null) return; // canceló: el motivo es obligatorio para bloquear

        _operandoCredito = true;
        ActualizarBotonesCredito();
        try { await _svc.BloquearClienteAsync(cliente.IdCliente, motivo); }
        catch (Exception ex) { ErroresUi.Mostrar(this, "FrmCobranza.Bloquear", $"No se bloqueó el crédito de {cliente.NombreCliente}.", ex); return; }
        finally { _operandoCredito = false; ActualizarBotonesCredito(); }

        // Reloading brings back the now-blocked client, so Bloquear turns off and Desbloquear
        // turns on.
        await CargarTab3Async(cliente.IdCliente);
    }

    /// <summary>
    /// Pide el motivo del bloqueo en un diálogo propio y VERIFICA, ANTES de guardar, que lo haya
    /// escrito y que no pase del largo admitido: un bloqueo sin motivo deja la bitácora inútil.
    /// Devuelve null si el usuario canceló.
    /// </summary>
    private string? PedirMotivoBloqueo()
    {
        // Loops until a valid reason or a cancel. Each rejection shows a warning, and the next
        // pass creates a new capture dialog. Example: 301 characters produce "…el capturado tiene
        // 301" and the user is asked again.
        while (true)
        {
            using var captura = new FrmCapturaTexto("Motivo de bloqueo:");
            if (captura.ShowDialog(this) != DialogResult.OK)
                return null;

            var motivo = captura.Resultado;
            // Only a zero-length result is refused as missing.
            if (motivo.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Escriba el motivo del bloqueo. Un bloqueo sin motivo no se puede auditar, así que no se guardó.\n\n"
                    + "Al aceptar se le pedirá de nuevo; si no desea bloquear, presione «Cancelar» en esa ventana.",
                    "Motivo requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }
            // A reason of exactly LargoMaximoMotivo characters is accepted.
            if (motivo.Length > LargoMaximoMotivo)
            {
                XtraMessageBox.Show(this,
                    $"El motivo admite hasta {LargoMaximoMotivo} caracteres y el capturado tiene {motivo.Length}. "
                    + "Resúmalo; el bloqueo no se guardó.",
                    "Motivo demasiado largo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }
            return motivo;
        }
    }

    private async Task DesbloquearAsync()
    {
        if (_creditoActual == null) { AvisarSinCliente(); return; }
        if (!PuedeEditarCredito("Desbloquear el crédito del cliente")) return;

        var cliente = _creditoActual;
        _operandoCredito = true;
        ActualizarBotonesCredito();
        // Unblocking asks for no input; the fixed reason "Desbloqueo manual" is sent to the
        // service.
        try { await _svc.DesbloquearClienteAsync(cliente.IdCliente, "Desbloqueo manual"); }
        catch (Exception ex) { ErroresUi.Mostrar(this, "FrmCobranza.Desbloquear", $"No se desbloqueó el crédito de {cliente.NombreCliente}.", ex); return; }
        finally { _operandoCredito = false; ActualizarBotonesCredito(); }

        await CargarTab3Async(cliente.IdCliente);
    }

    private void AvisarSinCliente()
        => XtraMessageBox.Show(this, "Seleccione un cliente en la lista.", Titulo,
            MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Works on all clients rather than the focused one, so it needs only the edit permission and
    /// no selection.
    /// </summary>
    private async Task VerificarBloqueosAsync()
    {
        if (!PuedeEditarCredito("Verificación masiva: bloquear a los clientes con saldo vencido")) return;

        _btnVerifMasivo.Enabled = false;
        try
        {
            // On failure the list is still reloaded, so whatever the run changed before failing
            // becomes visible. The completion message is shown only on success.
            try { await _svc.VerificarBloqueosAsync(); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCobranza.VerificacionMasiva",
                    "La verificación masiva de bloqueos de crédito no terminó. La lista se vuelve a consultar "
                    + "para que se vea cómo quedó cada cliente.", ex);
                await CargarTab3Async(_creditoActual?.IdCliente);
                return;
            }

            await CargarTab3Async(_creditoActual?.IdCliente);
            XtraMessageBox.Show(this, "Verificación completada.\n\nSe revisaron los clientes que "
                + "tienen su control de crédito capturado.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            // The inner returns still pass through this finally, so the button is re-enabled on
            // every path.
            _btnVerifMasivo.Enabled = true;
        }
    }
    #endregion

    #region Pestaña 4 · Tipos de cambio

    /// <summary>Captura manual del tipo de cambio de una moneda en una fecha.</summary>
    private void BtnNuevoTC_Click(object? sender, EventArgs e)
    {
        // The rates store check uses the same central-office text as ObtenerFixBanxicoAsync.
        if (NegadoEnLaTienda("El tipo de cambio lo administra la oficina central. Desde esta tienda se "
            + "consulta; se captura u obtiene de Banxico en la oficina y llega con la siguiente sincronización."))
            return;

        using var frm = new FrmNuevoTipoCambio(_svc);
        // The rates list reloads only when the capture dialog closes with OK.
        if (frm.ShowDialog(this) == DialogResult.OK)
            _ = CargarTab4Async();
    }

    /// <summary>
    /// Obtiene de Banxico el FIX del dólar y lo guarda con la fecha del dato. Requiere el token
    /// del portal de Banxico, capturado en Configuración del sistema → Módulos. Si ya hay un
    /// tipo de cambio del dólar para esa fecha, pregunta antes de reemplazarlo.
    /// </summary>
    private async void BtnObtFix_Click(object? sender, EventArgs e) => await ObtenerFixBanxicoAsync();

    /// <summary>
    /// Runs in order: store check, reading the configured token, querying the FIX, comparing with
    /// any USD rate already stored for the data's date, then saving and reloading. Failures before
    /// a reading offer manual capture. A failure after the reading reports the value and date that
    /// were obtained. The outer finally re-enables the button on every return.
    /// </summary>
    private async Task ObtenerFixBanxicoAsync()
    {
        if (NegadoEnLaTienda("El tipo de cambio lo administra la oficina central. Desde esta tienda se "
            + "consulta; se captura u obtiene de Banxico en la oficina y llega con la siguiente sincronización."))
            return;

        _btnObtFix.Enabled = false;
        try
        {
            TipoCambioBanxico.Lectura lectura;
            try
            {
                // LeerToken returns a state and the token, and only Capturado goes on. Ilegible
                // gets its own text because in that case a token does exist.
                var (estado, token) = BanxicoTipoCambioService.LeerToken();
                if (estado != BanxicoTipoCambioService.EstadoToken.Capturado)
                {
                    // Un token capturado en otra caja sigue siendo un token capturado: no es el
                    // mismo aviso que el de «falta».
                    OfrecerCapturaManual(estado == BanxicoTipoCambioService.EstadoToken.Ilegible
                        ? "El token de Banxico está capturado, pero esta computadora no puede leerlo: se guardó en otra "
                          + "caja sin llave de despliegue. Captúrelo también en esta caja, en Configuración del sistema → "
                          + "Módulos → «Tipo de cambio (Banxico)»."
                        : "Para obtener el tipo de cambio en línea hace falta el token del Sistema de Información "
                          + "Económica de Banxico. Es gratuito: se solicita en el portal de Banxico (SIE API) y se captura "
                          + "en Configuración del sistema → Módulos → «Tipo de cambio (Banxico)».");
                    return;
                }

                // This try also wraps the query, so an exception from ConsultarAsync is reported
                // here with the token-reading message.
                lectura = await BanxicoTipoCambioService.ConsultarAsync(token);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCobranza.ObtenerFixBanxico",
                    "No se pudo leer el token de Banxico de la configuración.", ex);
                return;
            }

            // A reading without Ok is not an exception; its Motivo goes into the manual-capture
            // offer.
            if (!lectura.Ok)
            {
                OfrecerCapturaManual(lectura.Motivo);
                return;
            }

            try
            {
                // ¿Ya hay un USD capturado para esa misma fecha?
                var yaExiste = await _svc.ObtenerTipoCambioDelDiaAsync("USD", lectura.Fecha);
                // Only a USD rate on the reading's date is compared; other currencies and dates
                // are left untouched.
                if (yaExiste != null)
                {
                    // If the same value and source are already stored, nothing is written; the
                    // user is told and the list reloads.
                    if (TipoCambioBanxico.YaEstaGuardado(lectura, yaExiste.ValorCambio, yaExiste.Fuente))
                    {
                        XtraMessageBox.Show(this,
                            TipoCambioBanxico.MensajeGuardado(lectura) + "\n\nYa estaba guardado; no se cambió nada.",
                            "Tipo de cambio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        await CargarTab4Async();
                        return;
                    }
                    // With a different value or source, the new rate is saved only on Yes; No
                    // returns without writing.
                    if (XtraMessageBox.Show(this,
                            TipoCambioBanxico.PreguntaReemplazo(lectura, yaExiste.ValorCambio, yaExiste.Fuente),
                            "Tipo de cambio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                }

                // La fecha es la del dato, no la del día de la consulta.
                var tc = new TipoCambio
                {
                    Moneda = "USD",
                    Fecha = lectura.Fecha,
                    ValorCambio = lectura.Valor,
                    Fuente = "BANXICO FIX"
                };

                // Saved as Moneda "USD" with Fuente "BANXICO FIX", the same currency and date that
                // were checked above.
                await _svc.GuardarTipoCambioAsync(tc);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCobranza.ObtenerFixBanxico",
                    $"Se obtuvo el FIX del dólar ({lectura.Valor:N4} del {lectura.Fecha:dd/MM/yyyy}), pero no se pudo guardar.",
                    ex);
                return;
            }

            // The reload happens before the confirmation, so the new row is already listed when
            // the message appears.
            await CargarTab4Async();
            XtraMessageBox.Show(this, TipoCambioBanxico.MensajeGuardado(lectura), "Tipo de cambio obtenido",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            _btnObtFix.Enabled = true;
        }
    }

    /// <summary>Ofrece la captura manual cuando la obtención automática no se pudo hacer.</summary>
    private void OfrecerCapturaManual(string? motivo)
    {
        // A null motivo concatenates as empty text, which leaves only the question. Yes reuses the
        // manual-capture click handler, which repeats the store check and reloads on OK.
        var r = XtraMessageBox.Show(this,
            motivo + "\n\n¿Desea capturar el tipo de cambio a mano ahora?",
            "Tipo de cambio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r == DialogResult.Yes)
            BtnNuevoTC_Click(this, EventArgs.Empty);
    }

    #endregion

    #region Colores semánticos y aviso de rejilla vacía

    /// <summary>Cliente bloqueado → letra Malo; con vencido → Alerta; al corriente → sin color.</summary>
    private void ViewEdo_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // Runs for every cell of the row. Blocked takes precedence and only turns the font red,
        // with no background. Overdue adds the four overdue buckets, so a balance only in
        // Corriente leaves the row uncoloured.
        if (_viewEdo.GetRow(e.RowHandle) is not AntiguedadSaldos a) return;
        if (a.Bloqueado)
            e.Appearance.ForeColor = ColorSemantico.Malo;
        else if (a.Dias1_30 + a.Dias31_60 + a.Dias61_90 + a.Mas90 > 0)
            PintarSuave(e, ColorSemantico.Alerta);
    }

    /// <summary>Bloqueado → Malo; Mas90 → Malo; 61-90 → Alerta; al corriente → sin color.</summary>
    private void ViewAnt_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // A blocked client gets a soft background on all its cells. Otherwise only the "Mas90" and
        // "Dias61_90" cells that hold an amount are coloured, by font. Example: Mas90 0 and
        // Dias61_90 150 colour only the 61-90 cell, in Alerta. These field-name strings must match
        // the FieldName values set in InitializeComponent.
        if (_viewAnt.GetRow(e.RowHandle) is not AntiguedadSaldos a) return;
        if (a.Bloqueado)
            PintarSuave(e, ColorSemantico.Malo);
        else if (e.Column.FieldName == "Mas90" && a.Mas90 > 0)
            e.Appearance.ForeColor = ColorSemantico.Malo;
        else if (e.Column.FieldName == "Dias61_90" && a.Dias61_90 > 0)
            e.Appearance.ForeColor = ColorSemantico.Alerta;
    }

    /// <summary>Bloqueado → Malo; con saldo vencido → Alerta; al corriente → sin color.</summary>
    private void ViewCred_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // Colours the whole row from the row's own Bloqueado flag and SaldoVencido; a blocked
        // client takes precedence over overdue.
        if (_viewCred.GetRow(e.RowHandle) is not ControlCredito c) return;
        if (c.Bloqueado)
            PintarSuave(e, ColorSemantico.Malo);
        else if (c.SaldoVencido > 0)
            PintarSuave(e, ColorSemantico.Alerta);
    }

    /// <summary>Fondo de color suave y letra del mismo tono firme: las cuentas rojas se leen rojas, no gris oscuro.</summary>
    private static void PintarSuave(RowCellCustomDrawEventArgs e, Color lleno)
    {
        // Suave returns a pale background and a firm text tone derived from the given colour.
        var (suave, firme) = ColorSemantico.Suave(lleno);
        e.Appearance.BackColor = suave;
        e.Appearance.ForeColor = firme;
    }

    /// <summary>
    /// Cuando una grilla se queda sin renglones, en lugar del recuadro vacío aparece un
    /// aviso centrado: «Consultando…», «Elija los filtros…», «Ningún cliente…»
    /// o el error con su folio.
    /// </summary>
    private void Rejilla_DibujarVacia(object? sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
    {
        // Draws only on a view with no data rows.
        if (sender is not GridView vista || vista.DataRowCount > 0) return;
        // If the view never got a notice, or its notice is empty, the grid's own empty drawing is
        // left in place.
        if (!_avisoVacio.TryGetValue(vista, out var texto) || string.IsNullOrEmpty(texto)) return;

        // Insets the text 16 px on each side and 24 px from the top, clamping to zero on tiny
        // grids. Example: bounds 0,0,992,513 give a 960×489 area starting at 16,24.
        var area = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), Math.Max(0, e.Bounds.Height - 24));
        using var centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
        using var pincel = new SolidBrush(ColorSemantico.Neutro);
        // La fuente con la que pinta la propia vista: no hay que cargar una propia.
        e.Graphics.DrawString(texto, e.Appearance.Font, pincel, area, centro);
        // Marks the event as handled so DevExpress does not draw its own empty-grid text over the
        // notice.
        e.Handled = true;
    }

    /// <summary>Guarda el aviso de una vista y fuerza su repintado (también cuando siguen 0 renglones).</summary>
    private void Avisar(GridView vista, string texto)
    {
        _avisoVacio[vista] = texto;
        // Swapping the notice on a grid that already shows no rows changes no data, so without
        // this nothing would repaint it.
        vista.GridControl?.Invalidate();
    }
    #endregion

    #region Tarjetas de resumen

    /// <summary>Arma una tarjeta: fondo de ficha, título del color de su importe y el número grande debajo.</summary>
    private void PrepararTarjeta(System.Windows.Forms.TableLayoutPanel tarjeta,
                                 DevExpress.XtraEditors.LabelControl titulo,
                                 DevExpress.XtraEditors.LabelControl valor,
                                 Color color)
    {
        tarjeta.BackColor = TemaTouch.Fondo;
        Pintar(titulo, color);                 // el título va del color del importe: se ve a qué pertenece
        _colorImporte[valor] = color;          // el color de normalidad del importe, por si queda en «—»
        Pintar(valor, ColorSemantico.Neutro);  // y arranca en «—», como el total de la cuenta al entrar
    }

    /// <summary>Importe de la tarjeta con el color de su cartera.</summary>
    private void MostrarImporte(DevExpress.XtraEditors.LabelControl valor, string texto)
    {
        valor.Text = texto;
        // A label that PrepararTarjeta never registered falls back to neutral.
        Pintar(valor, _colorImporte.TryGetValue(valor, out var c) ? c : ColorSemantico.Neutro);
    }

    /// <summary>Pone un aviso en lugar del dato (consultando, o la consulta se cayó).</summary>
    private static void MostrarSinDato(string texto, params DevExpress.XtraEditors.LabelControl[] valores)
    {
        // Paints every given label in neutral; each label's normal colour stays in _colorImporte
        // for the next MostrarImporte.
        foreach (var v in valores)
        {
            v.Text = texto;
            Pintar(v, ColorSemantico.Neutro);
        }
    }

    private static void Pintar(DevExpress.XtraEditors.LabelControl etiqueta, Color color)
    {
        // Shared by the cards, the titles and the loading and error texts.
        etiqueta.Appearance.ForeColor = color;
        etiqueta.Appearance.Options.UseForeColor = true; // sin esto, DevExpress pinta el ColorStyle del diseñador
    }
    #endregion

    #region Diseño

    /// <summary>
    /// Dispose releases this container only when it has been set.
    /// </summary>
    private System.ComponentModel.IContainer? components = null;
    /// <summary>
    /// Its SelectedPageChanged drives the per-tab reloads once _cargada is true.
    /// </summary>
    private XtraTabControl _tabs = null!;
    private XtraTabPage _tabEdo = null!;
    private TableLayoutPanel tlpEdo = null!;
    private FlowLayoutPanel flpFiltrosEdo = null!;
    /// <summary>
    /// The search text is read only inside CargarTab1Async, so typing filters nothing until Generar
    /// or a type change runs the query.
    /// </summary>
    private SearchControl _searchEdo = null!;
    private LabelControl lblDesde = null!;
    /// <summary>
    /// The period also feeds the Excel export and both send paths, not only the statement query.
    /// </summary>
    private DateEdit _dDesde = null!;
    private LabelControl lblHasta = null!;
    private DateEdit _dHasta = null!;
    private CheckEdit _chkSoloSaldo = null!;
    private LabelControl lblTipoEdo = null!;
    private ComboBoxEdit _cmbTipoEdo = null!;
    private SimpleButton _btnGenerar = null!;
    private SimpleButton _btnExcel = null!;
    private SimpleButton _btnEnviar = null!;
    private FlowLayoutPanel flpTarjetasEdo = null!;
    private TableLayoutPanel tlpTarjetaCartera = null!;
    private LabelControl lblTituloCartera = null!;
    private LabelControl _lblTotalCartera = null!;
    private TableLayoutPanel tlpTarjetaVencido = null!;
    private LabelControl lblTituloVencido = null!;
    private LabelControl _lblTotalVencido = null!;
    private TableLayoutPanel tlpTarjetaVigente = null!;
    private LabelControl lblTituloVigente = null!;
    private LabelControl _lblTotalVigente = null!;
    private TableLayoutPanel tlpTarjetaClientes = null!;
    private LabelControl lblTituloClientes = null!;
    private LabelControl _lblNumClientes = null!;
    private CheckEdit _chkAgruparEdo = null!;
    private GridControl _gridEdo = null!;
    private GridView _viewEdo = null!;
    private GridColumn colEdoCliente = null!;
    private GridColumn colEdoClave = null!;
    private GridColumn colEdoRfc = null!;
    private GridColumn colEdoTelefono = null!;
    private GridColumn colEdoTipo = null!;
    private GridColumn colEdoCorriente = null!;
    private GridColumn colEdoDias1_30 = null!;
    private GridColumn colEdoDias31_60 = null!;
    private GridColumn colEdoDias61_90 = null!;
    private GridColumn colEdoMas90 = null!;
    private GridColumn colEdoTotal = null!;
    private GridColumn colEdoPorcentajeVencido = null!;
    private GridColumn colEdoBloqueado = null!;
    private GridColumn colEdoLimite = null!;
    private XtraTabPage _tabAntiguedad = null!;
    private TableLayoutPanel tlpAnt = null!;
    private FlowLayoutPanel flpFiltrosAnt = null!;
    private LabelControl lblCorte = null!;
    /// <summary>
    /// Used only by the aging query, as its cut-off date.
    /// </summary>
    private DateEdit _dCorte = null!;
    private CheckEdit _chkSoloVenc = null!;
    private LabelControl lblTipoAnt = null!;
    private ComboBoxEdit _cmbTipoAnt = null!;
    private CheckEdit _chkAgruparAnt = null!;
    private SimpleButton _btnRefAnt = null!;
    private FlowLayoutPanel flpBucketsAnt = null!;
    private TableLayoutPanel tlpBucketCorriente = null!;
    private LabelControl lblTituloCorriente = null!;
    private LabelControl _lblCorriente = null!;
    private TableLayoutPanel tlpBucket1_30 = null!;
    private LabelControl lblTitulo1_30 = null!;
    private LabelControl _lblD1_30 = null!;
    private TableLayoutPanel tlpBucket31_60 = null!;
    private LabelControl lblTitulo31_60 = null!;
    private LabelControl _lblD31_60 = null!;
    private TableLayoutPanel tlpBucket61_90 = null!;
    private LabelControl lblTitulo61_90 = null!;
    private LabelControl _lblD61_90 = null!;
    private TableLayoutPanel tlpBucketMas90 = null!;
    private LabelControl lblTituloMas90 = null!;
    private LabelControl _lblMas90 = null!;
    private GridControl _gridAnt = null!;
    private GridView _viewAnt = null!;
    private GridColumn colAntCliente = null!;
    private GridColumn colAntRfc = null!;
    private GridColumn colAntTipo = null!;
    private GridColumn colAntCorriente = null!;
    private GridColumn colAntDias1_30 = null!;
    private GridColumn colAntDias31_60 = null!;
    private GridColumn colAntDias61_90 = null!;
    private GridColumn colAntMas90 = null!;
    private GridColumn colAntTotal = null!;
    private GridColumn colAntPorcentajeVencido = null!;
    private GridColumn colAntBloqueado = null!;
    private GridColumn colAntLimite = null!;
    private XtraTabPage _tabCredito = null!;
    private SplitContainerControl splitCred = null!;
    private TableLayoutPanel tlpCredLista = null!;
    private FlowLayoutPanel flpBarraCred = null!;
    private LabelControl lblTipoCred = null!;
    private ComboBoxEdit _cmbTipoCred = null!;
    private CheckEdit _chkAgruparCred = null!;
    private SimpleButton _btnActualizarCred = null!;
    private SimpleButton _btnVerifMasivo = null!;
    private GridControl _gridCred = null!;
    private GridView _viewCred = null!;
    private GridColumn colCredCliente = null!;
    private GridColumn colCredTipo = null!;
    private GridColumn colCredLimite = null!;
    private GridColumn colCredDias = null!;
    private GridColumn colCredBloqueado = null!;
    private GridColumn colCredDiasVencido = null!;
    private GridColumn colCredSaldoVencido = null!;
    private GridColumn colCredFechaBloqueo = null!;
    private GridColumn colCredMotivo = null!;
    private TableLayoutPanel tlpCredDetalle = null!;
    private TableLayoutPanel tlpCredCampos = null!;
    private LabelControl lblLimite = null!;
    /// <summary>
    /// Maximum 9,999,999, shown with two decimals; _spnMontoBloq has the same limit.
    /// </summary>
    private SpinEdit _spnLimite = null!;
    private LabelControl lblDias = null!;
    /// <summary>
    /// Integer editor with a maximum of 9999; GuardarCreditoAsync casts its value to int.
    /// </summary>
    private SpinEdit _spnDias = null!;
    private CheckEdit _chkBloqAuto = null!;
    private LabelControl lblDiasBloq = null!;
    private SpinEdit _spnDiasBloq = null!;
    private LabelControl lblMontoBloq = null!;
    private SpinEdit _spnMontoBloq = null!;
    private FlowLayoutPanel flpBotonesCred = null!;
    /// <summary>
    /// The three credit buttons start disabled; ActualizarBotonesCredito enables them once a client
    /// row has focus.
    /// </summary>
    private SimpleButton _btnGuardCC = null!;
    private SimpleButton _btnBloquear = null!;
    private SimpleButton _btnDesbloquear = null!;
    private TableLayoutPanel tlpHist = null!;
    private LabelControl lblHist = null!;
    private GridControl _gridHist = null!;
    private GridView _viewHist = null!;
    private GridColumn colHistFecha = null!;
    private GridColumn colHistAccion = null!;
    private GridColumn colHistMotivo = null!;
    private GridColumn colHistUsuario = null!;
    private XtraTabPage _tabTC = null!;
    private TableLayoutPanel tlpTC = null!;
    private FlowLayoutPanel flpBarraTC = null!;
    private SimpleButton _btnActualizarTC = null!;
    private SimpleButton _btnNuevoTC = null!;
    private SimpleButton _btnObtFix = null!;
    private GridControl _gridTC = null!;
    /// <summary>
    /// No cell colouring here, only the empty-grid notice.
    /// </summary>
    private GridView _viewTC = null!;
    private GridColumn colTcMoneda = null!;
    private GridColumn colTcFecha = null!;
    private GridColumn colTcValor = null!;
    private GridColumn colTcFuente = null!;
    private GridColumn colTcUsuario = null!;

    /// <summary>
    /// Releases components only on explicit disposal; base.Dispose then takes care of the child
    /// controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns a new array and a new button on each call, so no two editors share the same button
    /// instance.
    /// </summary>
    private static DevExpress.XtraEditors.Controls.EditorButton[] BotonCombo()
        => new[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) };

    /// <summary>
    /// Creates and lays out the four tabs and wires the form's handlers, except the three
    /// type-combo SelectedIndexChanged handlers, which Load attaches later. The column FieldName
    /// values set here are the property names that the custom-draw handlers and CampoTipo depend
    /// on. Each BeginInit or SuspendLayout at the top is matched by an EndInit or ResumeLayout at
    /// the end.
    /// </summary>
    private void InitializeComponent()
    {
        _tabs = new XtraTabControl();
        _tabEdo = new XtraTabPage();
        tlpEdo = new TableLayoutPanel();
        flpFiltrosEdo = new FlowLayoutPanel();
        _searchEdo = new SearchControl();
        lblDesde = new LabelControl();
        _dDesde = new DateEdit();
        lblHasta = new LabelControl();
        _dHasta = new DateEdit();
        _chkSoloSaldo = new CheckEdit();
        lblTipoEdo = new LabelControl();
        _cmbTipoEdo = new ComboBoxEdit();
        _btnGenerar = new SimpleButton();
        _btnExcel = new SimpleButton();
        _btnEnviar = new SimpleButton();
        flpTarjetasEdo = new FlowLayoutPanel();
        tlpTarjetaCartera = new TableLayoutPanel();
        lblTituloCartera = new LabelControl();
        _lblTotalCartera = new LabelControl();
        tlpTarjetaVencido = new TableLayoutPanel();
        lblTituloVencido = new LabelControl();
        _lblTotalVencido = new LabelControl();
        tlpTarjetaVigente = new TableLayoutPanel();
        lblTituloVigente = new LabelControl();
        _lblTotalVigente = new LabelControl();
        tlpTarjetaClientes = new TableLayoutPanel();
        lblTituloClientes = new LabelControl();
        _lblNumClientes = new LabelControl();
        _chkAgruparEdo = new CheckEdit();
        _gridEdo = new GridControl();
        _viewEdo = new GridView();
        colEdoCliente = new GridColumn();
        colEdoClave = new GridColumn();
        colEdoRfc = new GridColumn();
        colEdoTelefono = new GridColumn();
        colEdoTipo = new GridColumn();
        colEdoCorriente = new GridColumn();
        colEdoDias1_30 = new GridColumn();
        colEdoDias31_60 = new GridColumn();
        colEdoDias61_90 = new GridColumn();
        colEdoMas90 = new GridColumn();
        colEdoTotal = new GridColumn();
        colEdoPorcentajeVencido = new GridColumn();
        colEdoBloqueado = new GridColumn();
        colEdoLimite = new GridColumn();
        _tabAntiguedad = new XtraTabPage();
        tlpAnt = new TableLayoutPanel();
        flpFiltrosAnt = new FlowLayoutPanel();
        lblCorte = new LabelControl();
        _dCorte = new DateEdit();
        _chkSoloVenc = new CheckEdit();
        lblTipoAnt = new LabelControl();
        _cmbTipoAnt = new ComboBoxEdit();
        _chkAgruparAnt = new CheckEdit();
        _btnRefAnt = new SimpleButton();
        flpBucketsAnt = new FlowLayoutPanel();
        tlpBucketCorriente = new TableLayoutPanel();
        lblTituloCorriente = new LabelControl();
        _lblCorriente = new LabelControl();
        tlpBucket1_30 = new TableLayoutPanel();
        lblTitulo1_30 = new LabelControl();
        _lblD1_30 = new LabelControl();
        tlpBucket31_60 = new TableLayoutPanel();
        lblTitulo31_60 = new LabelControl();
        _lblD31_60 = new LabelControl();
        tlpBucket61_90 = new TableLayoutPanel();
        lblTitulo61_90 = new LabelControl();
        _lblD61_90 = new LabelControl();
        tlpBucketMas90 = new TableLayoutPanel();
        lblTituloMas90 = new LabelControl();
        _lblMas90 = new LabelControl();
        _gridAnt = new GridControl();
        _viewAnt = new GridView();
        colAntCliente = new GridColumn();
        colAntRfc = new GridColumn();
        colAntTipo = new GridColumn();
        colAntCorriente = new GridColumn();
        colAntDias1_30 = new GridColumn();
        colAntDias31_60 = new GridColumn();
        colAntDias61_90 = new GridColumn();
        colAntMas90 = new GridColumn();
        colAntTotal = new GridColumn();
        colAntPorcentajeVencido = new GridColumn();
        colAntBloqueado = new GridColumn();
        colAntLimite = new GridColumn();
        _tabCredito = new XtraTabPage();
        splitCred = new SplitContainerControl();
        tlpCredLista = new TableLayoutPanel();
        flpBarraCred = new FlowLayoutPanel();
        lblTipoCred = new LabelControl();
        _cmbTipoCred = new ComboBoxEdit();
        _chkAgruparCred = new CheckEdit();
        _btnActualizarCred = new SimpleButton();
        _btnVerifMasivo = new SimpleButton();
        _gridCred = new GridControl();
        _viewCred = new GridView();
        colCredCliente = new GridColumn();
        colCredTipo = new GridColumn();
        colCredLimite = new GridColumn();
        colCredDias = new GridColumn();
        colCredBloqueado = new GridColumn();
        colCredDiasVencido = new GridColumn();
        colCredSaldoVencido = new GridColumn();
        colCredFechaBloqueo = new GridColumn();
        colCredMotivo = new GridColumn();
        tlpCredDetalle = new TableLayoutPanel();
        tlpCredCampos = new TableLayoutPanel();
        lblLimite = new LabelControl();
        _spnLimite = new SpinEdit();
        lblDias = new LabelControl();
        _spnDias = new SpinEdit();
        _chkBloqAuto = new CheckEdit();
        lblDiasBloq = new LabelControl();
        _spnDiasBloq = new SpinEdit();
        lblMontoBloq = new LabelControl();
        _spnMontoBloq = new SpinEdit();
        flpBotonesCred = new FlowLayoutPanel();
        _btnGuardCC = new SimpleButton();
        _btnBloquear = new SimpleButton();
        _btnDesbloquear = new SimpleButton();
        tlpHist = new TableLayoutPanel();
        lblHist = new LabelControl();
        _gridHist = new GridControl();
        _viewHist = new GridView();
        colHistFecha = new GridColumn();
        colHistAccion = new GridColumn();
        colHistMotivo = new GridColumn();
        colHistUsuario = new GridColumn();
        _tabTC = new XtraTabPage();
        tlpTC = new TableLayoutPanel();
        flpBarraTC = new FlowLayoutPanel();
        _btnActualizarTC = new SimpleButton();
        _btnNuevoTC = new SimpleButton();
        _btnObtFix = new SimpleButton();
        _gridTC = new GridControl();
        _viewTC = new GridView();
        colTcMoneda = new GridColumn();
        colTcFecha = new GridColumn();
        colTcValor = new GridColumn();
        colTcFuente = new GridColumn();
        colTcUsuario = new GridColumn();
        ((System.ComponentModel.ISupportInitialize)_tabs).BeginInit();
        _tabs.SuspendLayout();
        _tabEdo.SuspendLayout();
        tlpEdo.SuspendLayout();
        flpFiltrosEdo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_searchEdo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dDesde.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dDesde.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dHasta.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dHasta.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkSoloSaldo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cmbTipoEdo.Properties).BeginInit();
        flpTarjetasEdo.SuspendLayout();
        tlpTarjetaCartera.SuspendLayout();
        tlpTarjetaVencido.SuspendLayout();
        tlpTarjetaVigente.SuspendLayout();
        tlpTarjetaClientes.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_chkAgruparEdo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_gridEdo).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewEdo).BeginInit();
        _tabAntiguedad.SuspendLayout();
        tlpAnt.SuspendLayout();
        flpFiltrosAnt.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dCorte.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dCorte.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkSoloVenc.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_cmbTipoAnt.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkAgruparAnt.Properties).BeginInit();
        flpBucketsAnt.SuspendLayout();
        tlpBucketCorriente.SuspendLayout();
        tlpBucket1_30.SuspendLayout();
        tlpBucket31_60.SuspendLayout();
        tlpBucket61_90.SuspendLayout();
        tlpBucketMas90.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridAnt).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewAnt).BeginInit();
        _tabCredito.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitCred).BeginInit();
        ((System.ComponentModel.ISupportInitialize)splitCred.Panel1).BeginInit();
        splitCred.Panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitCred.Panel2).BeginInit();
        splitCred.Panel2.SuspendLayout();
        splitCred.SuspendLayout();
        tlpCredLista.SuspendLayout();
        flpBarraCred.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cmbTipoCred.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkAgruparCred.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_gridCred).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewCred).BeginInit();
        tlpCredDetalle.SuspendLayout();
        tlpCredCampos.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnLimite.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_spnDias.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkBloqAuto.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_spnDiasBloq.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_spnMontoBloq.Properties).BeginInit();
        flpBotonesCred.SuspendLayout();
        tlpHist.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridHist).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewHist).BeginInit();
        _tabTC.SuspendLayout();
        tlpTC.SuspendLayout();
        flpBarraTC.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_gridTC).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_viewTC).BeginInit();
        SuspendLayout();
        //
        // _tabs
        //
        _tabs.Dock = DockStyle.Fill;
        _tabs.Name = "_tabs";
        _tabs.SelectedTabPage = _tabEdo;
        _tabs.Size = new Size(1000, 650);
        _tabs.TabIndex = 0;
        _tabs.TabPages.AddRange(new XtraTabPage[] { _tabEdo, _tabAntiguedad, _tabCredito, _tabTC });
        _tabs.SelectedPageChanged += Tabs_SelectedPageChanged;
        //
        // _tabEdo
        //
        _tabEdo.Controls.Add(tlpEdo);
        _tabEdo.Name = "_tabEdo";
        _tabEdo.Size = new Size(998, 625);
        _tabEdo.Text = "Estado de Cuenta";
        //
        // tlpEdo
        //
        tlpEdo.ColumnCount = 1;
        tlpEdo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpEdo.Controls.Add(flpFiltrosEdo, 0, 0);
        tlpEdo.Controls.Add(flpTarjetasEdo, 0, 1);
        tlpEdo.Controls.Add(_gridEdo, 0, 2);
        tlpEdo.Dock = DockStyle.Fill;
        tlpEdo.Name = "tlpEdo";
        tlpEdo.RowCount = 3;
        tlpEdo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEdo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEdo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpEdo.Size = new Size(998, 625);
        tlpEdo.TabIndex = 0;
        //
        // flpFiltrosEdo
        //
        flpFiltrosEdo.AutoSize = true;
        flpFiltrosEdo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltrosEdo.Controls.Add(_searchEdo);
        flpFiltrosEdo.Controls.Add(lblDesde);
        flpFiltrosEdo.Controls.Add(_dDesde);
        flpFiltrosEdo.Controls.Add(lblHasta);
        flpFiltrosEdo.Controls.Add(_dHasta);
        flpFiltrosEdo.Controls.Add(_chkSoloSaldo);
        flpFiltrosEdo.Controls.Add(lblTipoEdo);
        flpFiltrosEdo.Controls.Add(_cmbTipoEdo);
        flpFiltrosEdo.Controls.Add(_btnGenerar);
        flpFiltrosEdo.Controls.Add(_btnExcel);
        flpFiltrosEdo.Controls.Add(_btnEnviar);
        flpFiltrosEdo.Dock = DockStyle.Fill;
        flpFiltrosEdo.Name = "flpFiltrosEdo";
        flpFiltrosEdo.Padding = new Padding(4, 2, 4, 2);
        flpFiltrosEdo.Size = new Size(992, 44);
        flpFiltrosEdo.TabIndex = 0;
        //
        // _searchEdo
        //
        _searchEdo.Margin = new Padding(3, 10, 3, 3);
        _searchEdo.Name = "_searchEdo";
        _searchEdo.Properties.NullValuePrompt = "Buscar cliente, clave, RFC o teléfono";
        _searchEdo.Size = new Size(240, 20);
        _searchEdo.TabIndex = 0;
        //
        // lblDesde
        //
        lblDesde.Margin = new Padding(9, 13, 3, 3);
        lblDesde.Name = "lblDesde";
        lblDesde.TabIndex = 1;
        lblDesde.Text = "Desde:";
        //
        // _dDesde
        //
        _dDesde.EditValue = null;
        _dDesde.Margin = new Padding(3, 10, 3, 3);
        _dDesde.Name = "_dDesde";
        _dDesde.Properties.Buttons.AddRange(BotonCombo());
        _dDesde.Properties.CalendarTimeProperties.Buttons.AddRange(BotonCombo());
        _dDesde.Size = new Size(110, 20);
        _dDesde.TabIndex = 2;
        //
        // lblHasta
        //
        lblHasta.Margin = new Padding(9, 13, 3, 3);
        lblHasta.Name = "lblHasta";
        lblHasta.TabIndex = 3;
        lblHasta.Text = "Hasta:";
        //
        // _dHasta
        //
        _dHasta.EditValue = null;
        _dHasta.Margin = new Padding(3, 10, 3, 3);
        _dHasta.Name = "_dHasta";
        _dHasta.Properties.Buttons.AddRange(BotonCombo());
        _dHasta.Properties.CalendarTimeProperties.Buttons.AddRange(BotonCombo());
        _dHasta.Size = new Size(110, 20);
        _dHasta.TabIndex = 4;
        //
        // _chkSoloSaldo
        //
        _chkSoloSaldo.EditValue = true;
        _chkSoloSaldo.Margin = new Padding(9, 10, 3, 3);
        _chkSoloSaldo.Name = "_chkSoloSaldo";
        _chkSoloSaldo.Properties.AutoWidth = true;
        _chkSoloSaldo.Properties.Caption = "Solo con saldo";
        _chkSoloSaldo.Size = new Size(100, 20);
        _chkSoloSaldo.TabIndex = 5;
        //
        // lblTipoEdo
        //
        lblTipoEdo.Margin = new Padding(9, 13, 3, 3);
        lblTipoEdo.Name = "lblTipoEdo";
        lblTipoEdo.TabIndex = 6;
        lblTipoEdo.Text = "Tipo cliente:";
        //
        // _cmbTipoEdo
        //
        _cmbTipoEdo.Margin = new Padding(3, 10, 3, 3);
        _cmbTipoEdo.Name = "_cmbTipoEdo";
        _cmbTipoEdo.Properties.Buttons.AddRange(BotonCombo());
        _cmbTipoEdo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbTipoEdo.Size = new Size(150, 20);
        _cmbTipoEdo.TabIndex = 7;
        //
        // _btnGenerar
        //
        _btnGenerar.Margin = new Padding(9, 4, 3, 4);
        _btnGenerar.Name = "_btnGenerar";
        _btnGenerar.Size = new Size(100, 32);
        _btnGenerar.TabIndex = 8;
        _btnGenerar.Text = "Generar";
        _btnGenerar.ToolTip = "Consulta la cartera de clientes con estos filtros";
        _btnGenerar.Click += BtnGenerar_Click;
        //
        // _btnExcel
        //
        _btnExcel.Margin = new Padding(6, 4, 3, 4);
        _btnExcel.Name = "_btnExcel";
        _btnExcel.Size = new Size(130, 32);
        _btnExcel.TabIndex = 9;
        _btnExcel.Text = "Exportar a Excel";
        _btnExcel.ToolTip = "Exporta a Excel el estado de cuenta del cliente elegido, en el periodo de los filtros";
        _btnExcel.Click += BtnExcelTab1_Click;
        //
        // _btnEnviar
        //
        _btnEnviar.Margin = new Padding(6, 4, 3, 4);
        _btnEnviar.Name = "_btnEnviar";
        _btnEnviar.Size = new Size(170, 32);
        _btnEnviar.TabIndex = 10;
        _btnEnviar.Text = "Enviar estado de cuenta";
        _btnEnviar.ToolTip = "Al cliente elegido; sin cliente elegido, a toda la cartera de los filtros (envío masivo)";
        _btnEnviar.Click += BtnEnviar_Click;
        //
        // flpTarjetasEdo
        //
        flpTarjetasEdo.AutoSize = true;
        flpTarjetasEdo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpTarjetasEdo.Controls.Add(tlpTarjetaCartera);
        flpTarjetasEdo.Controls.Add(tlpTarjetaVencido);
        flpTarjetasEdo.Controls.Add(tlpTarjetaVigente);
        flpTarjetasEdo.Controls.Add(tlpTarjetaClientes);
        flpTarjetasEdo.Controls.Add(_chkAgruparEdo);
        flpTarjetasEdo.Dock = DockStyle.Fill;
        flpTarjetasEdo.Name = "flpTarjetasEdo";
        flpTarjetasEdo.Padding = new Padding(4, 2, 4, 2);
        flpTarjetasEdo.Size = new Size(992, 56);
        flpTarjetasEdo.TabIndex = 1;
        //
        // tlpTarjetaCartera
        //
        tlpTarjetaCartera.AutoSize = true;
        tlpTarjetaCartera.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpTarjetaCartera.ColumnCount = 1;
        tlpTarjetaCartera.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTarjetaCartera.Controls.Add(lblTituloCartera, 0, 0);
        tlpTarjetaCartera.Controls.Add(_lblTotalCartera, 0, 1);
        tlpTarjetaCartera.Margin = new Padding(3, 3, 6, 3);
        tlpTarjetaCartera.MinimumSize = new Size(190, 0);
        tlpTarjetaCartera.Name = "tlpTarjetaCartera";
        tlpTarjetaCartera.Padding = new Padding(6, 4, 6, 4);
        tlpTarjetaCartera.RowCount = 2;
        tlpTarjetaCartera.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaCartera.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaCartera.TabIndex = 0;
        //
        // lblTituloCartera
        //
        lblTituloCartera.Appearance.FontSizeDelta = -1;
        lblTituloCartera.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTituloCartera.Appearance.Options.UseFont = true;
        lblTituloCartera.Margin = new Padding(0, 0, 0, 2);
        lblTituloCartera.Name = "lblTituloCartera";
        lblTituloCartera.TabIndex = 0;
        lblTituloCartera.Text = "Cartera Total";
        //
        // _lblTotalCartera
        //
        _lblTotalCartera.Appearance.FontSizeDelta = 2;
        _lblTotalCartera.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblTotalCartera.Appearance.Options.UseFont = true;
        _lblTotalCartera.Margin = new Padding(0);
        _lblTotalCartera.Name = "_lblTotalCartera";
        _lblTotalCartera.TabIndex = 1;
        _lblTotalCartera.Text = "—";
        //
        // tlpTarjetaVencido
        //
        tlpTarjetaVencido.AutoSize = true;
        tlpTarjetaVencido.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpTarjetaVencido.ColumnCount = 1;
        tlpTarjetaVencido.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTarjetaVencido.Controls.Add(lblTituloVencido, 0, 0);
        tlpTarjetaVencido.Controls.Add(_lblTotalVencido, 0, 1);
        tlpTarjetaVencido.Margin = new Padding(3, 3, 6, 3);
        tlpTarjetaVencido.MinimumSize = new Size(190, 0);
        tlpTarjetaVencido.Name = "tlpTarjetaVencido";
        tlpTarjetaVencido.Padding = new Padding(6, 4, 6, 4);
        tlpTarjetaVencido.RowCount = 2;
        tlpTarjetaVencido.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaVencido.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaVencido.TabIndex = 1;
        //
        // lblTituloVencido
        //
        lblTituloVencido.Appearance.FontSizeDelta = -1;
        lblTituloVencido.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTituloVencido.Appearance.Options.UseFont = true;
        lblTituloVencido.Margin = new Padding(0, 0, 0, 2);
        lblTituloVencido.Name = "lblTituloVencido";
        lblTituloVencido.TabIndex = 0;
        lblTituloVencido.Text = "Vencido";
        //
        // _lblTotalVencido
        //
        _lblTotalVencido.Appearance.FontSizeDelta = 2;
        _lblTotalVencido.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblTotalVencido.Appearance.Options.UseFont = true;
        _lblTotalVencido.Margin = new Padding(0);
        _lblTotalVencido.Name = "_lblTotalVencido";
        _lblTotalVencido.TabIndex = 1;
        _lblTotalVencido.Text = "—";
        //
        // tlpTarjetaVigente
        //
        tlpTarjetaVigente.AutoSize = true;
        tlpTarjetaVigente.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpTarjetaVigente.ColumnCount = 1;
        tlpTarjetaVigente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTarjetaVigente.Controls.Add(lblTituloVigente, 0, 0);
        tlpTarjetaVigente.Controls.Add(_lblTotalVigente, 0, 1);
        tlpTarjetaVigente.Margin = new Padding(3, 3, 6, 3);
        tlpTarjetaVigente.MinimumSize = new Size(190, 0);
        tlpTarjetaVigente.Name = "tlpTarjetaVigente";
        tlpTarjetaVigente.Padding = new Padding(6, 4, 6, 4);
        tlpTarjetaVigente.RowCount = 2;
        tlpTarjetaVigente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaVigente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaVigente.TabIndex = 2;
        //
        // lblTituloVigente
        //
        lblTituloVigente.Appearance.FontSizeDelta = -1;
        lblTituloVigente.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTituloVigente.Appearance.Options.UseFont = true;
        lblTituloVigente.Margin = new Padding(0, 0, 0, 2);
        lblTituloVigente.Name = "lblTituloVigente";
        lblTituloVigente.TabIndex = 0;
        lblTituloVigente.Text = "Vigente";
        //
        // _lblTotalVigente
        //
        _lblTotalVigente.Appearance.FontSizeDelta = 2;
        _lblTotalVigente.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblTotalVigente.Appearance.Options.UseFont = true;
        _lblTotalVigente.Margin = new Padding(0);
        _lblTotalVigente.Name = "_lblTotalVigente";
        _lblTotalVigente.TabIndex = 1;
        _lblTotalVigente.Text = "—";
        //
        // tlpTarjetaClientes
        //
        tlpTarjetaClientes.AutoSize = true;
        tlpTarjetaClientes.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpTarjetaClientes.ColumnCount = 1;
        tlpTarjetaClientes.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpTarjetaClientes.Controls.Add(lblTituloClientes, 0, 0);
        tlpTarjetaClientes.Controls.Add(_lblNumClientes, 0, 1);
        tlpTarjetaClientes.Margin = new Padding(3, 3, 6, 3);
        tlpTarjetaClientes.MinimumSize = new Size(190, 0);
        tlpTarjetaClientes.Name = "tlpTarjetaClientes";
        tlpTarjetaClientes.Padding = new Padding(6, 4, 6, 4);
        tlpTarjetaClientes.RowCount = 2;
        tlpTarjetaClientes.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaClientes.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTarjetaClientes.TabIndex = 3;
        //
        // lblTituloClientes
        //
        lblTituloClientes.Appearance.FontSizeDelta = -1;
        lblTituloClientes.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTituloClientes.Appearance.Options.UseFont = true;
        lblTituloClientes.Margin = new Padding(0, 0, 0, 2);
        lblTituloClientes.Name = "lblTituloClientes";
        lblTituloClientes.TabIndex = 0;
        lblTituloClientes.Text = "Clientes";
        //
        // _lblNumClientes
        //
        _lblNumClientes.Appearance.FontSizeDelta = 2;
        _lblNumClientes.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblNumClientes.Appearance.Options.UseFont = true;
        _lblNumClientes.Margin = new Padding(0);
        _lblNumClientes.Name = "_lblNumClientes";
        _lblNumClientes.TabIndex = 1;
        _lblNumClientes.Text = "—";
        //
        // _chkAgruparEdo
        //
        _chkAgruparEdo.Margin = new Padding(12, 18, 3, 3);
        _chkAgruparEdo.Name = "_chkAgruparEdo";
        _chkAgruparEdo.Properties.AutoWidth = true;
        _chkAgruparEdo.Properties.Caption = "Agrupar por tipo";
        _chkAgruparEdo.Size = new Size(110, 20);
        _chkAgruparEdo.TabIndex = 4;
        _chkAgruparEdo.CheckedChanged += ChkAgruparEdo_CheckedChanged;
        //
        // _gridEdo
        //
        _gridEdo.Dock = DockStyle.Fill;
        _gridEdo.MainView = _viewEdo;
        _gridEdo.Name = "_gridEdo";
        _gridEdo.Size = new Size(992, 513);
        _gridEdo.TabIndex = 2;
        _gridEdo.ViewCollection.AddRange(new BaseView[] { _viewEdo });
        //
        // _viewEdo
        //
        _viewEdo.Columns.AddRange(new GridColumn[] { colEdoCliente, colEdoClave, colEdoRfc, colEdoTelefono, colEdoTipo, colEdoCorriente, colEdoDias1_30, colEdoDias31_60, colEdoDias61_90, colEdoMas90, colEdoTotal, colEdoPorcentajeVencido, colEdoBloqueado, colEdoLimite });
        _viewEdo.GridControl = _gridEdo;
        _viewEdo.Name = "_viewEdo";
        _viewEdo.OptionsBehavior.Editable = false;
        _viewEdo.OptionsView.ColumnAutoWidth = false;
        _viewEdo.OptionsView.ShowGroupPanel = false;
        _viewEdo.CustomDrawCell += ViewEdo_CustomDrawCell;
        _viewEdo.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
        _viewEdo.DoubleClick += ViewEdo_DoubleClick;
        //
        // columnas de _viewEdo
        //
        colEdoCliente.Caption = "Cliente";
        colEdoCliente.FieldName = "Cliente";
        colEdoCliente.Name = "colEdoCliente";
        colEdoCliente.Visible = true;
        colEdoCliente.VisibleIndex = 0;
        colEdoCliente.Width = 200;
        colEdoClave.Caption = "Clave";
        colEdoClave.FieldName = "Clave";
        colEdoClave.Name = "colEdoClave";
        colEdoClave.Visible = true;
        colEdoClave.VisibleIndex = 1;
        colEdoClave.Width = 90;
        colEdoRfc.Caption = "RFC";
        colEdoRfc.FieldName = "RFC";
        colEdoRfc.Name = "colEdoRfc";
        colEdoRfc.Visible = true;
        colEdoRfc.VisibleIndex = 2;
        colEdoRfc.Width = 110;
        colEdoTelefono.Caption = "Teléfono";
        colEdoTelefono.FieldName = "Telefono";
        colEdoTelefono.Name = "colEdoTelefono";
        colEdoTelefono.Visible = true;
        colEdoTelefono.VisibleIndex = 3;
        colEdoTelefono.Width = 110;
        colEdoTipo.Caption = "Tipo de cliente";
        colEdoTipo.FieldName = CampoTipo;
        colEdoTipo.Name = "colEdoTipo";
        colEdoTipo.Visible = true;
        colEdoTipo.VisibleIndex = 4;
        colEdoTipo.Width = 140;
        colEdoCorriente.Caption = "Corriente";
        colEdoCorriente.DisplayFormat.FormatString = "N2";
        colEdoCorriente.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoCorriente.FieldName = "Corriente";
        colEdoCorriente.Name = "colEdoCorriente";
        colEdoCorriente.Visible = true;
        colEdoCorriente.VisibleIndex = 5;
        colEdoCorriente.Width = 100;
        colEdoDias1_30.Caption = "1-30 días";
        colEdoDias1_30.DisplayFormat.FormatString = "N2";
        colEdoDias1_30.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoDias1_30.FieldName = "Dias1_30";
        colEdoDias1_30.Name = "colEdoDias1_30";
        colEdoDias1_30.Visible = true;
        colEdoDias1_30.VisibleIndex = 6;
        colEdoDias1_30.Width = 90;
        colEdoDias31_60.Caption = "31-60 días";
        colEdoDias31_60.DisplayFormat.FormatString = "N2";
        colEdoDias31_60.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoDias31_60.FieldName = "Dias31_60";
        colEdoDias31_60.Name = "colEdoDias31_60";
        colEdoDias31_60.Visible = true;
        colEdoDias31_60.VisibleIndex = 7;
        colEdoDias31_60.Width = 90;
        colEdoDias61_90.Caption = "61-90 días";
        colEdoDias61_90.DisplayFormat.FormatString = "N2";
        colEdoDias61_90.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoDias61_90.FieldName = "Dias61_90";
        colEdoDias61_90.Name = "colEdoDias61_90";
        colEdoDias61_90.Visible = true;
        colEdoDias61_90.VisibleIndex = 8;
        colEdoDias61_90.Width = 90;
        colEdoMas90.Caption = "+90 días";
        colEdoMas90.DisplayFormat.FormatString = "N2";
        colEdoMas90.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoMas90.FieldName = "Mas90";
        colEdoMas90.Name = "colEdoMas90";
        colEdoMas90.Visible = true;
        colEdoMas90.VisibleIndex = 9;
        colEdoMas90.Width = 90;
        colEdoTotal.Caption = "Total";
        colEdoTotal.DisplayFormat.FormatString = "N2";
        colEdoTotal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoTotal.FieldName = "Total";
        colEdoTotal.Name = "colEdoTotal";
        colEdoTotal.Visible = true;
        colEdoTotal.VisibleIndex = 10;
        colEdoTotal.Width = 110;
        colEdoPorcentajeVencido.Caption = "% Vencido";
        colEdoPorcentajeVencido.FieldName = "PorcentajeVencido";
        colEdoPorcentajeVencido.Name = "colEdoPorcentajeVencido";
        colEdoPorcentajeVencido.Visible = true;
        colEdoPorcentajeVencido.VisibleIndex = 11;
        colEdoPorcentajeVencido.Width = 85;
        colEdoBloqueado.Caption = "Bloqueado";
        colEdoBloqueado.FieldName = "Bloqueado";
        colEdoBloqueado.Name = "colEdoBloqueado";
        colEdoBloqueado.Visible = true;
        colEdoBloqueado.VisibleIndex = 12;
        colEdoBloqueado.Width = 75;
        colEdoLimite.Caption = "Límite";
        colEdoLimite.DisplayFormat.FormatString = "N2";
        colEdoLimite.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colEdoLimite.FieldName = "LimiteCredito";
        colEdoLimite.Name = "colEdoLimite";
        colEdoLimite.Visible = true;
        colEdoLimite.VisibleIndex = 13;
        colEdoLimite.Width = 100;
        //
        // _tabAntiguedad
        //
        _tabAntiguedad.Controls.Add(tlpAnt);
        _tabAntiguedad.Name = "_tabAntiguedad";
        _tabAntiguedad.Size = new Size(998, 625);
        _tabAntiguedad.Text = "Antigüedad de Saldos";
        //
        // tlpAnt
        //
        tlpAnt.ColumnCount = 1;
        tlpAnt.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpAnt.Controls.Add(flpFiltrosAnt, 0, 0);
        tlpAnt.Controls.Add(flpBucketsAnt, 0, 1);
        tlpAnt.Controls.Add(_gridAnt, 0, 2);
        tlpAnt.Dock = DockStyle.Fill;
        tlpAnt.Name = "tlpAnt";
        tlpAnt.RowCount = 3;
        tlpAnt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpAnt.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpAnt.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpAnt.Size = new Size(998, 625);
        tlpAnt.TabIndex = 0;
        //
        // flpFiltrosAnt
        //
        flpFiltrosAnt.AutoSize = true;
        flpFiltrosAnt.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpFiltrosAnt.Controls.Add(lblCorte);
        flpFiltrosAnt.Controls.Add(_dCorte);
        flpFiltrosAnt.Controls.Add(_chkSoloVenc);
        flpFiltrosAnt.Controls.Add(lblTipoAnt);
        flpFiltrosAnt.Controls.Add(_cmbTipoAnt);
        flpFiltrosAnt.Controls.Add(_chkAgruparAnt);
        flpFiltrosAnt.Controls.Add(_btnRefAnt);
        flpFiltrosAnt.Dock = DockStyle.Fill;
        flpFiltrosAnt.Name = "flpFiltrosAnt";
        flpFiltrosAnt.Padding = new Padding(4, 2, 4, 2);
        flpFiltrosAnt.Size = new Size(992, 44);
        flpFiltrosAnt.TabIndex = 0;
        //
        // lblCorte
        //
        lblCorte.Margin = new Padding(9, 13, 3, 3);
        lblCorte.Name = "lblCorte";
        lblCorte.TabIndex = 0;
        lblCorte.Text = "Fecha de corte:";
        //
        // _dCorte
        //
        _dCorte.EditValue = null;
        _dCorte.Margin = new Padding(3, 10, 3, 3);
        _dCorte.Name = "_dCorte";
        _dCorte.Properties.Buttons.AddRange(BotonCombo());
        _dCorte.Properties.CalendarTimeProperties.Buttons.AddRange(BotonCombo());
        _dCorte.Size = new Size(110, 20);
        _dCorte.TabIndex = 1;
        //
        // _chkSoloVenc
        //
        _chkSoloVenc.Margin = new Padding(9, 10, 3, 3);
        _chkSoloVenc.Name = "_chkSoloVenc";
        _chkSoloVenc.Properties.AutoWidth = true;
        _chkSoloVenc.Properties.Caption = "Solo vencidos";
        _chkSoloVenc.Size = new Size(95, 20);
        _chkSoloVenc.TabIndex = 2;
        //
        // lblTipoAnt
        //
        lblTipoAnt.Margin = new Padding(9, 13, 3, 3);
        lblTipoAnt.Name = "lblTipoAnt";
        lblTipoAnt.TabIndex = 3;
        lblTipoAnt.Text = "Tipo cliente:";
        //
        // _cmbTipoAnt
        //
        _cmbTipoAnt.Margin = new Padding(3, 10, 3, 3);
        _cmbTipoAnt.Name = "_cmbTipoAnt";
        _cmbTipoAnt.Properties.Buttons.AddRange(BotonCombo());
        _cmbTipoAnt.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbTipoAnt.Size = new Size(150, 20);
        _cmbTipoAnt.TabIndex = 4;
        //
        // _chkAgruparAnt
        //
        _chkAgruparAnt.Margin = new Padding(9, 10, 3, 3);
        _chkAgruparAnt.Name = "_chkAgruparAnt";
        _chkAgruparAnt.Properties.AutoWidth = true;
        _chkAgruparAnt.Properties.Caption = "Agrupar por tipo";
        _chkAgruparAnt.Size = new Size(110, 20);
        _chkAgruparAnt.TabIndex = 5;
        _chkAgruparAnt.CheckedChanged += ChkAgruparAnt_CheckedChanged;
        //
        // _btnRefAnt
        //
        _btnRefAnt.Margin = new Padding(9, 4, 3, 4);
        _btnRefAnt.Name = "_btnRefAnt";
        _btnRefAnt.Size = new Size(100, 32);
        _btnRefAnt.TabIndex = 6;
        _btnRefAnt.Text = "Actualizar";
        _btnRefAnt.ToolTip = "Consulta la antigüedad de saldos a la fecha de corte";
        _btnRefAnt.Click += BtnRefAnt_Click;
        //
        // flpBucketsAnt
        //
        flpBucketsAnt.AutoSize = true;
        flpBucketsAnt.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBucketsAnt.Controls.Add(tlpBucketCorriente);
        flpBucketsAnt.Controls.Add(tlpBucket1_30);
        flpBucketsAnt.Controls.Add(tlpBucket31_60);
        flpBucketsAnt.Controls.Add(tlpBucket61_90);
        flpBucketsAnt.Controls.Add(tlpBucketMas90);
        flpBucketsAnt.Dock = DockStyle.Fill;
        flpBucketsAnt.Name = "flpBucketsAnt";
        flpBucketsAnt.Padding = new Padding(4, 2, 4, 2);
        flpBucketsAnt.Size = new Size(992, 56);
        flpBucketsAnt.TabIndex = 1;
        //
        // tlpBucketCorriente
        //
        tlpBucketCorriente.AutoSize = true;
        tlpBucketCorriente.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpBucketCorriente.ColumnCount = 1;
        tlpBucketCorriente.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBucketCorriente.Controls.Add(lblTituloCorriente, 0, 0);
        tlpBucketCorriente.Controls.Add(_lblCorriente, 0, 1);
        tlpBucketCorriente.Margin = new Padding(3, 3, 6, 3);
        tlpBucketCorriente.MinimumSize = new Size(155, 0);
        tlpBucketCorriente.Name = "tlpBucketCorriente";
        tlpBucketCorriente.Padding = new Padding(6, 4, 6, 4);
        tlpBucketCorriente.RowCount = 2;
        tlpBucketCorriente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucketCorriente.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucketCorriente.TabIndex = 0;
        //
        // lblTituloCorriente
        //
        lblTituloCorriente.Appearance.FontSizeDelta = -1;
        lblTituloCorriente.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTituloCorriente.Appearance.Options.UseFont = true;
        lblTituloCorriente.Margin = new Padding(0, 0, 0, 2);
        lblTituloCorriente.Name = "lblTituloCorriente";
        lblTituloCorriente.TabIndex = 0;
        lblTituloCorriente.Text = "Corriente";
        //
        // _lblCorriente
        //
        _lblCorriente.Appearance.FontSizeDelta = 2;
        _lblCorriente.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblCorriente.Appearance.Options.UseFont = true;
        _lblCorriente.Margin = new Padding(0);
        _lblCorriente.Name = "_lblCorriente";
        _lblCorriente.TabIndex = 1;
        _lblCorriente.Text = "—";
        //
        // tlpBucket1_30
        //
        tlpBucket1_30.AutoSize = true;
        tlpBucket1_30.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpBucket1_30.ColumnCount = 1;
        tlpBucket1_30.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBucket1_30.Controls.Add(lblTitulo1_30, 0, 0);
        tlpBucket1_30.Controls.Add(_lblD1_30, 0, 1);
        tlpBucket1_30.Margin = new Padding(3, 3, 6, 3);
        tlpBucket1_30.MinimumSize = new Size(155, 0);
        tlpBucket1_30.Name = "tlpBucket1_30";
        tlpBucket1_30.Padding = new Padding(6, 4, 6, 4);
        tlpBucket1_30.RowCount = 2;
        tlpBucket1_30.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucket1_30.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucket1_30.TabIndex = 1;
        //
        // lblTitulo1_30
        //
        lblTitulo1_30.Appearance.FontSizeDelta = -1;
        lblTitulo1_30.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTitulo1_30.Appearance.Options.UseFont = true;
        lblTitulo1_30.Margin = new Padding(0, 0, 0, 2);
        lblTitulo1_30.Name = "lblTitulo1_30";
        lblTitulo1_30.TabIndex = 0;
        lblTitulo1_30.Text = "1-30 días";
        //
        // _lblD1_30
        //
        _lblD1_30.Appearance.FontSizeDelta = 2;
        _lblD1_30.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblD1_30.Appearance.Options.UseFont = true;
        _lblD1_30.Margin = new Padding(0);
        _lblD1_30.Name = "_lblD1_30";
        _lblD1_30.TabIndex = 1;
        _lblD1_30.Text = "—";
        //
        // tlpBucket31_60
        //
        tlpBucket31_60.AutoSize = true;
        tlpBucket31_60.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpBucket31_60.ColumnCount = 1;
        tlpBucket31_60.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBucket31_60.Controls.Add(lblTitulo31_60, 0, 0);
        tlpBucket31_60.Controls.Add(_lblD31_60, 0, 1);
        tlpBucket31_60.Margin = new Padding(3, 3, 6, 3);
        tlpBucket31_60.MinimumSize = new Size(155, 0);
        tlpBucket31_60.Name = "tlpBucket31_60";
        tlpBucket31_60.Padding = new Padding(6, 4, 6, 4);
        tlpBucket31_60.RowCount = 2;
        tlpBucket31_60.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucket31_60.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucket31_60.TabIndex = 2;
        //
        // lblTitulo31_60
        //
        lblTitulo31_60.Appearance.FontSizeDelta = -1;
        lblTitulo31_60.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTitulo31_60.Appearance.Options.UseFont = true;
        lblTitulo31_60.Margin = new Padding(0, 0, 0, 2);
        lblTitulo31_60.Name = "lblTitulo31_60";
        lblTitulo31_60.TabIndex = 0;
        lblTitulo31_60.Text = "31-60 días";
        //
        // _lblD31_60
        //
        _lblD31_60.Appearance.FontSizeDelta = 2;
        _lblD31_60.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblD31_60.Appearance.Options.UseFont = true;
        _lblD31_60.Margin = new Padding(0);
        _lblD31_60.Name = "_lblD31_60";
        _lblD31_60.TabIndex = 1;
        _lblD31_60.Text = "—";
        //
        // tlpBucket61_90
        //
        tlpBucket61_90.AutoSize = true;
        tlpBucket61_90.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpBucket61_90.ColumnCount = 1;
        tlpBucket61_90.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBucket61_90.Controls.Add(lblTitulo61_90, 0, 0);
        tlpBucket61_90.Controls.Add(_lblD61_90, 0, 1);
        tlpBucket61_90.Margin = new Padding(3, 3, 6, 3);
        tlpBucket61_90.MinimumSize = new Size(155, 0);
        tlpBucket61_90.Name = "tlpBucket61_90";
        tlpBucket61_90.Padding = new Padding(6, 4, 6, 4);
        tlpBucket61_90.RowCount = 2;
        tlpBucket61_90.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucket61_90.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucket61_90.TabIndex = 3;
        //
        // lblTitulo61_90
        //
        lblTitulo61_90.Appearance.FontSizeDelta = -1;
        lblTitulo61_90.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTitulo61_90.Appearance.Options.UseFont = true;
        lblTitulo61_90.Margin = new Padding(0, 0, 0, 2);
        lblTitulo61_90.Name = "lblTitulo61_90";
        lblTitulo61_90.TabIndex = 0;
        lblTitulo61_90.Text = "61-90 días";
        //
        // _lblD61_90
        //
        _lblD61_90.Appearance.FontSizeDelta = 2;
        _lblD61_90.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblD61_90.Appearance.Options.UseFont = true;
        _lblD61_90.Margin = new Padding(0);
        _lblD61_90.Name = "_lblD61_90";
        _lblD61_90.TabIndex = 1;
        _lblD61_90.Text = "—";
        //
        // tlpBucketMas90
        //
        tlpBucketMas90.AutoSize = true;
        tlpBucketMas90.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpBucketMas90.ColumnCount = 1;
        tlpBucketMas90.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpBucketMas90.Controls.Add(lblTituloMas90, 0, 0);
        tlpBucketMas90.Controls.Add(_lblMas90, 0, 1);
        tlpBucketMas90.Margin = new Padding(3, 3, 6, 3);
        tlpBucketMas90.MinimumSize = new Size(155, 0);
        tlpBucketMas90.Name = "tlpBucketMas90";
        tlpBucketMas90.Padding = new Padding(6, 4, 6, 4);
        tlpBucketMas90.RowCount = 2;
        tlpBucketMas90.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucketMas90.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpBucketMas90.TabIndex = 4;
        //
        // lblTituloMas90
        //
        lblTituloMas90.Appearance.FontSizeDelta = -1;
        lblTituloMas90.Appearance.FontStyleDelta = FontStyle.Bold;
        lblTituloMas90.Appearance.Options.UseFont = true;
        lblTituloMas90.Margin = new Padding(0, 0, 0, 2);
        lblTituloMas90.Name = "lblTituloMas90";
        lblTituloMas90.TabIndex = 0;
        lblTituloMas90.Text = "+90 días";
        //
        // _lblMas90
        //
        _lblMas90.Appearance.FontSizeDelta = 2;
        _lblMas90.Appearance.FontStyleDelta = FontStyle.Bold;
        _lblMas90.Appearance.Options.UseFont = true;
        _lblMas90.Margin = new Padding(0);
        _lblMas90.Name = "_lblMas90";
        _lblMas90.TabIndex = 1;
        _lblMas90.Text = "—";
        //
        // _gridAnt
        //
        _gridAnt.Dock = DockStyle.Fill;
        _gridAnt.MainView = _viewAnt;
        _gridAnt.Name = "_gridAnt";
        _gridAnt.Size = new Size(992, 513);
        _gridAnt.TabIndex = 2;
        _gridAnt.ViewCollection.AddRange(new BaseView[] { _viewAnt });
        //
        // _viewAnt
        //
        _viewAnt.Columns.AddRange(new GridColumn[] { colAntCliente, colAntRfc, colAntTipo, colAntCorriente, colAntDias1_30, colAntDias31_60, colAntDias61_90, colAntMas90, colAntTotal, colAntPorcentajeVencido, colAntBloqueado, colAntLimite });
        _viewAnt.GridControl = _gridAnt;
        _viewAnt.Name = "_viewAnt";
        _viewAnt.OptionsBehavior.Editable = false;
        _viewAnt.OptionsView.ColumnAutoWidth = false;
        _viewAnt.OptionsView.ShowGroupPanel = false;
        _viewAnt.CustomDrawCell += ViewAnt_CustomDrawCell;
        _viewAnt.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
        _viewAnt.DoubleClick += ViewAnt_DoubleClick;
        //
        // columnas de _viewAnt
        //
        colAntCliente.Caption = "Cliente";
        colAntCliente.FieldName = "Cliente";
        colAntCliente.Name = "colAntCliente";
        colAntCliente.Visible = true;
        colAntCliente.VisibleIndex = 0;
        colAntCliente.Width = 200;
        colAntRfc.Caption = "RFC";
        colAntRfc.FieldName = "RFC";
        colAntRfc.Name = "colAntRfc";
        colAntRfc.Visible = true;
        colAntRfc.VisibleIndex = 1;
        colAntRfc.Width = 100;
        colAntTipo.Caption = "Tipo de cliente";
        colAntTipo.FieldName = CampoTipo;
        colAntTipo.Name = "colAntTipo";
        colAntTipo.Visible = true;
        colAntTipo.VisibleIndex = 2;
        colAntTipo.Width = 140;
        colAntCorriente.Caption = "Corriente";
        colAntCorriente.DisplayFormat.FormatString = "N2";
        colAntCorriente.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntCorriente.FieldName = "Corriente";
        colAntCorriente.Name = "colAntCorriente";
        colAntCorriente.Visible = true;
        colAntCorriente.VisibleIndex = 3;
        colAntCorriente.Width = 100;
        colAntDias1_30.Caption = "1-30 días";
        colAntDias1_30.DisplayFormat.FormatString = "N2";
        colAntDias1_30.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntDias1_30.FieldName = "Dias1_30";
        colAntDias1_30.Name = "colAntDias1_30";
        colAntDias1_30.Visible = true;
        colAntDias1_30.VisibleIndex = 4;
        colAntDias1_30.Width = 90;
        colAntDias31_60.Caption = "31-60 días";
        colAntDias31_60.DisplayFormat.FormatString = "N2";
        colAntDias31_60.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntDias31_60.FieldName = "Dias31_60";
        colAntDias31_60.Name = "colAntDias31_60";
        colAntDias31_60.Visible = true;
        colAntDias31_60.VisibleIndex = 5;
        colAntDias31_60.Width = 90;
        colAntDias61_90.Caption = "61-90 días";
        colAntDias61_90.DisplayFormat.FormatString = "N2";
        colAntDias61_90.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntDias61_90.FieldName = "Dias61_90";
        colAntDias61_90.Name = "colAntDias61_90";
        colAntDias61_90.Visible = true;
        colAntDias61_90.VisibleIndex = 6;
        colAntDias61_90.Width = 90;
        colAntMas90.Caption = "+90 días";
        colAntMas90.DisplayFormat.FormatString = "N2";
        colAntMas90.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntMas90.FieldName = "Mas90";
        colAntMas90.Name = "colAntMas90";
        colAntMas90.Visible = true;
        colAntMas90.VisibleIndex = 7;
        colAntMas90.Width = 90;
        colAntTotal.Caption = "Total";
        colAntTotal.DisplayFormat.FormatString = "N2";
        colAntTotal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntTotal.FieldName = "Total";
        colAntTotal.Name = "colAntTotal";
        colAntTotal.Visible = true;
        colAntTotal.VisibleIndex = 8;
        colAntTotal.Width = 110;
        colAntPorcentajeVencido.Caption = "% Vencido";
        colAntPorcentajeVencido.FieldName = "PorcentajeVencido";
        colAntPorcentajeVencido.Name = "colAntPorcentajeVencido";
        colAntPorcentajeVencido.Visible = true;
        colAntPorcentajeVencido.VisibleIndex = 9;
        colAntPorcentajeVencido.Width = 85;
        colAntBloqueado.Caption = "Bloqueado";
        colAntBloqueado.FieldName = "Bloqueado";
        colAntBloqueado.Name = "colAntBloqueado";
        colAntBloqueado.Visible = true;
        colAntBloqueado.VisibleIndex = 10;
        colAntBloqueado.Width = 75;
        colAntLimite.Caption = "Límite";
        colAntLimite.DisplayFormat.FormatString = "N2";
        colAntLimite.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colAntLimite.FieldName = "LimiteCredito";
        colAntLimite.Name = "colAntLimite";
        colAntLimite.Visible = true;
        colAntLimite.VisibleIndex = 11;
        colAntLimite.Width = 100;
        //
        // _tabCredito
        //
        _tabCredito.Controls.Add(splitCred);
        _tabCredito.Name = "_tabCredito";
        _tabCredito.Size = new Size(998, 625);
        _tabCredito.Text = "Control de Crédito";
        //
        // splitCred
        //
        splitCred.Dock = DockStyle.Fill;
        splitCred.FixedPanel = SplitFixedPanel.Panel2;
        splitCred.Horizontal = false;
        splitCred.Name = "splitCred";
        splitCred.Panel1.Controls.Add(tlpCredLista);
        splitCred.Panel1.MinSize = 120;
        splitCred.Panel1.Text = "Panel1";
        splitCred.Panel2.Controls.Add(tlpCredDetalle);
        splitCred.Panel2.MinSize = 200;
        splitCred.Panel2.Text = "Panel2";
        splitCred.Size = new Size(998, 625);
        splitCred.SplitterPosition = 230;
        splitCred.TabIndex = 0;
        //
        // tlpCredLista
        //
        tlpCredLista.ColumnCount = 1;
        tlpCredLista.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpCredLista.Controls.Add(flpBarraCred, 0, 0);
        tlpCredLista.Controls.Add(_gridCred, 0, 1);
        tlpCredLista.Dock = DockStyle.Fill;
        tlpCredLista.Name = "tlpCredLista";
        tlpCredLista.RowCount = 2;
        tlpCredLista.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredLista.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpCredLista.Size = new Size(998, 389);
        tlpCredLista.TabIndex = 0;
        //
        // flpBarraCred
        //
        flpBarraCred.AutoSize = true;
        flpBarraCred.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBarraCred.Controls.Add(lblTipoCred);
        flpBarraCred.Controls.Add(_cmbTipoCred);
        flpBarraCred.Controls.Add(_chkAgruparCred);
        flpBarraCred.Controls.Add(_btnActualizarCred);
        flpBarraCred.Controls.Add(_btnVerifMasivo);
        flpBarraCred.Dock = DockStyle.Fill;
        flpBarraCred.Name = "flpBarraCred";
        flpBarraCred.Padding = new Padding(4, 2, 4, 2);
        flpBarraCred.Size = new Size(992, 44);
        flpBarraCred.TabIndex = 0;
        //
        // lblTipoCred
        //
        lblTipoCred.Margin = new Padding(9, 13, 3, 3);
        lblTipoCred.Name = "lblTipoCred";
        lblTipoCred.TabIndex = 0;
        lblTipoCred.Text = "Tipo cliente:";
        //
        // _cmbTipoCred
        //
        _cmbTipoCred.Margin = new Padding(3, 10, 3, 3);
        _cmbTipoCred.Name = "_cmbTipoCred";
        _cmbTipoCred.Properties.Buttons.AddRange(BotonCombo());
        _cmbTipoCred.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cmbTipoCred.Size = new Size(150, 20);
        _cmbTipoCred.TabIndex = 1;
        //
        // _chkAgruparCred
        //
        _chkAgruparCred.Margin = new Padding(9, 10, 3, 3);
        _chkAgruparCred.Name = "_chkAgruparCred";
        _chkAgruparCred.Properties.AutoWidth = true;
        _chkAgruparCred.Properties.Caption = "Agrupar por tipo";
        _chkAgruparCred.Size = new Size(110, 20);
        _chkAgruparCred.TabIndex = 2;
        _chkAgruparCred.CheckedChanged += ChkAgruparCred_CheckedChanged;
        //
        // _btnActualizarCred
        //
        _btnActualizarCred.Margin = new Padding(9, 4, 3, 4);
        _btnActualizarCred.Name = "_btnActualizarCred";
        _btnActualizarCred.Size = new Size(100, 32);
        _btnActualizarCred.TabIndex = 3;
        _btnActualizarCred.Text = "Actualizar";
        _btnActualizarCred.ToolTip = "Vuelve a consultar el control de crédito de los clientes con saldo";
        _btnActualizarCred.Click += BtnActualizarCred_Click;
        //
        // _btnVerifMasivo
        //
        _btnVerifMasivo.Margin = new Padding(18, 4, 3, 4);
        _btnVerifMasivo.Name = "_btnVerifMasivo";
        _btnVerifMasivo.Size = new Size(160, 32);
        _btnVerifMasivo.TabIndex = 4;
        _btnVerifMasivo.Text = "Verificación masiva";
        _btnVerifMasivo.ToolTip = "Revisa a los clientes con control de crédito capturado y bloquea a los que llegan a su política de vencido";
        _btnVerifMasivo.Click += BtnVerifMasivo_Click;
        //
        // _gridCred
        //
        _gridCred.Dock = DockStyle.Fill;
        _gridCred.MainView = _viewCred;
        _gridCred.Name = "_gridCred";
        _gridCred.Size = new Size(992, 339);
        _gridCred.TabIndex = 1;
        _gridCred.ViewCollection.AddRange(new BaseView[] { _viewCred });
        //
        // _viewCred
        //
        _viewCred.Columns.AddRange(new GridColumn[] { colCredCliente, colCredTipo, colCredLimite, colCredDias, colCredBloqueado, colCredDiasVencido, colCredSaldoVencido, colCredFechaBloqueo, colCredMotivo });
        _viewCred.GridControl = _gridCred;
        _viewCred.Name = "_viewCred";
        _viewCred.OptionsBehavior.Editable = false;
        _viewCred.OptionsView.ColumnAutoWidth = false;
        _viewCred.OptionsView.ShowGroupPanel = false;
        _viewCred.CustomDrawCell += ViewCred_CustomDrawCell;
        _viewCred.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
        _viewCred.FocusedRowChanged += ViewCred_FocusedRowChanged;
        //
        // columnas de _viewCred
        //
        colCredCliente.Caption = "Cliente";
        colCredCliente.FieldName = "NombreCliente";
        colCredCliente.Name = "colCredCliente";
        colCredCliente.Visible = true;
        colCredCliente.VisibleIndex = 0;
        colCredCliente.Width = 200;
        colCredTipo.Caption = "Tipo de cliente";
        colCredTipo.FieldName = CampoTipo;
        colCredTipo.Name = "colCredTipo";
        colCredTipo.Visible = true;
        colCredTipo.VisibleIndex = 1;
        colCredTipo.Width = 140;
        colCredLimite.Caption = "Límite";
        colCredLimite.DisplayFormat.FormatString = "N2";
        colCredLimite.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colCredLimite.FieldName = "LimiteCredito";
        colCredLimite.Name = "colCredLimite";
        colCredLimite.Visible = true;
        colCredLimite.VisibleIndex = 2;
        colCredLimite.Width = 95;
        colCredDias.Caption = "Días de crédito";
        colCredDias.FieldName = "DiasCredito";
        colCredDias.Name = "colCredDias";
        colCredDias.Visible = true;
        colCredDias.VisibleIndex = 3;
        colCredDias.Width = 90;
        colCredBloqueado.Caption = "Bloqueado";
        colCredBloqueado.FieldName = "Bloqueado";
        colCredBloqueado.Name = "colCredBloqueado";
        colCredBloqueado.Visible = true;
        colCredBloqueado.VisibleIndex = 4;
        colCredBloqueado.Width = 75;
        colCredDiasVencido.Caption = "Días vencido";
        colCredDiasVencido.FieldName = "DiasVencidoMax";
        colCredDiasVencido.Name = "colCredDiasVencido";
        colCredDiasVencido.Visible = true;
        colCredDiasVencido.VisibleIndex = 5;
        colCredDiasVencido.Width = 85;
        colCredSaldoVencido.Caption = "Saldo vencido";
        colCredSaldoVencido.DisplayFormat.FormatString = "N2";
        colCredSaldoVencido.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colCredSaldoVencido.FieldName = "SaldoVencido";
        colCredSaldoVencido.Name = "colCredSaldoVencido";
        colCredSaldoVencido.Visible = true;
        colCredSaldoVencido.VisibleIndex = 6;
        colCredSaldoVencido.Width = 100;
        colCredFechaBloqueo.Caption = "Fecha de bloqueo";
        colCredFechaBloqueo.FieldName = "FechaBloqueo";
        colCredFechaBloqueo.Name = "colCredFechaBloqueo";
        colCredFechaBloqueo.Visible = true;
        colCredFechaBloqueo.VisibleIndex = 7;
        colCredFechaBloqueo.Width = 110;
        colCredMotivo.Caption = "Motivo del bloqueo";
        colCredMotivo.FieldName = "MotivoBloqueo";
        colCredMotivo.Name = "colCredMotivo";
        colCredMotivo.Visible = true;
        colCredMotivo.VisibleIndex = 8;
        colCredMotivo.Width = 200;
        //
        // tlpCredDetalle
        //
        tlpCredDetalle.ColumnCount = 2;
        tlpCredDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCredDetalle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpCredDetalle.Controls.Add(tlpCredCampos, 0, 0);
        tlpCredDetalle.Controls.Add(tlpHist, 1, 0);
        tlpCredDetalle.Dock = DockStyle.Fill;
        tlpCredDetalle.Name = "tlpCredDetalle";
        tlpCredDetalle.Padding = new Padding(4);
        tlpCredDetalle.RowCount = 1;
        tlpCredDetalle.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpCredDetalle.Size = new Size(998, 230);
        tlpCredDetalle.TabIndex = 0;
        //
        // tlpCredCampos
        //
        tlpCredCampos.AutoSize = true;
        tlpCredCampos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCredCampos.ColumnCount = 2;
        tlpCredCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCredCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCredCampos.Controls.Add(lblLimite, 0, 0);
        tlpCredCampos.Controls.Add(_spnLimite, 1, 0);
        tlpCredCampos.Controls.Add(lblDias, 0, 1);
        tlpCredCampos.Controls.Add(_spnDias, 1, 1);
        tlpCredCampos.Controls.Add(_chkBloqAuto, 0, 2);
        tlpCredCampos.Controls.Add(lblDiasBloq, 0, 3);
        tlpCredCampos.Controls.Add(_spnDiasBloq, 1, 3);
        tlpCredCampos.Controls.Add(lblMontoBloq, 0, 4);
        tlpCredCampos.Controls.Add(_spnMontoBloq, 1, 4);
        tlpCredCampos.Controls.Add(flpBotonesCred, 0, 5);
        tlpCredCampos.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        tlpCredCampos.Name = "tlpCredCampos";
        tlpCredCampos.RowCount = 6;
        tlpCredCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCredCampos.TabIndex = 0;
        //
        // lblLimite
        //
        lblLimite.Anchor = AnchorStyles.Left;
        lblLimite.Margin = new Padding(3, 3, 9, 3);
        lblLimite.Name = "lblLimite";
        lblLimite.TabIndex = 0;
        lblLimite.Text = "Límite de crédito:";
        //
        // _spnLimite
        //
        _spnLimite.EditValue = 0m;
        _spnLimite.Margin = new Padding(3);
        _spnLimite.Name = "_spnLimite";
        _spnLimite.Properties.Buttons.AddRange(BotonCombo());
        _spnLimite.Properties.DisplayFormat.FormatString = "N2";
        _spnLimite.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnLimite.Properties.MaxValue = 9999999m;
        _spnLimite.Size = new Size(140, 20);
        _spnLimite.TabIndex = 1;
        //
        // lblDias
        //
        lblDias.Anchor = AnchorStyles.Left;
        lblDias.Margin = new Padding(3, 3, 9, 3);
        lblDias.Name = "lblDias";
        lblDias.TabIndex = 2;
        lblDias.Text = "Días de crédito:";
        //
        // _spnDias
        //
        _spnDias.EditValue = 0m;
        _spnDias.Margin = new Padding(3);
        _spnDias.Name = "_spnDias";
        _spnDias.Properties.Buttons.AddRange(BotonCombo());
        _spnDias.Properties.IsFloatValue = false;
        _spnDias.Properties.MaxValue = 9999m;
        _spnDias.Size = new Size(140, 20);
        _spnDias.TabIndex = 3;
        //
        // _chkBloqAuto
        //
        tlpCredCampos.SetColumnSpan(_chkBloqAuto, 2);
        _chkBloqAuto.Margin = new Padding(3, 6, 3, 3);
        _chkBloqAuto.Name = "_chkBloqAuto";
        _chkBloqAuto.Properties.AutoWidth = true;
        _chkBloqAuto.Properties.Caption = "Bloqueo automático";
        _chkBloqAuto.Size = new Size(120, 20);
        _chkBloqAuto.TabIndex = 4;
        //
        // lblDiasBloq
        //
        lblDiasBloq.Anchor = AnchorStyles.Left;
        lblDiasBloq.Margin = new Padding(3, 3, 9, 3);
        lblDiasBloq.Name = "lblDiasBloq";
        lblDiasBloq.TabIndex = 5;
        lblDiasBloq.Text = "Días vencido → bloquear:";
        //
        // _spnDiasBloq
        //
        _spnDiasBloq.EditValue = 0m;
        _spnDiasBloq.Margin = new Padding(3);
        _spnDiasBloq.Name = "_spnDiasBloq";
        _spnDiasBloq.Properties.Buttons.AddRange(BotonCombo());
        _spnDiasBloq.Properties.IsFloatValue = false;
        _spnDiasBloq.Properties.MaxValue = 9999m;
        _spnDiasBloq.Size = new Size(140, 20);
        _spnDiasBloq.TabIndex = 6;
        //
        // lblMontoBloq
        //
        lblMontoBloq.Anchor = AnchorStyles.Left;
        lblMontoBloq.Margin = new Padding(3, 3, 9, 3);
        lblMontoBloq.Name = "lblMontoBloq";
        lblMontoBloq.TabIndex = 7;
        lblMontoBloq.Text = "Monto vencido → bloquear:";
        //
        // _spnMontoBloq
        //
        _spnMontoBloq.EditValue = 0m;
        _spnMontoBloq.Margin = new Padding(3);
        _spnMontoBloq.Name = "_spnMontoBloq";
        _spnMontoBloq.Properties.Buttons.AddRange(BotonCombo());
        _spnMontoBloq.Properties.DisplayFormat.FormatString = "N2";
        _spnMontoBloq.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnMontoBloq.Properties.MaxValue = 9999999m;
        _spnMontoBloq.Size = new Size(140, 20);
        _spnMontoBloq.TabIndex = 8;
        //
        // flpBotonesCred
        //
        flpBotonesCred.AutoSize = true;
        flpBotonesCred.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCredCampos.SetColumnSpan(flpBotonesCred, 2);
        flpBotonesCred.Controls.Add(_btnGuardCC);
        flpBotonesCred.Controls.Add(_btnBloquear);
        flpBotonesCred.Controls.Add(_btnDesbloquear);
        flpBotonesCred.Margin = new Padding(0, 6, 0, 0);
        flpBotonesCred.Name = "flpBotonesCred";
        flpBotonesCred.TabIndex = 9;
        //
        // _btnGuardCC
        //
        _btnGuardCC.Enabled = false;
        _btnGuardCC.Margin = new Padding(3, 3, 6, 3);
        _btnGuardCC.Name = "_btnGuardCC";
        _btnGuardCC.Size = new Size(110, 32);
        _btnGuardCC.TabIndex = 0;
        _btnGuardCC.Text = "Guardar";
        _btnGuardCC.ToolTip = "Guarda el límite, el plazo y la política de bloqueo del cliente elegido";
        _btnGuardCC.Click += BtnGuardCC_Click;
        //
        // _btnBloquear
        //
        _btnBloquear.Enabled = false;
        _btnBloquear.Margin = new Padding(3, 3, 6, 3);
        _btnBloquear.Name = "_btnBloquear";
        _btnBloquear.Size = new Size(110, 32);
        _btnBloquear.TabIndex = 1;
        _btnBloquear.Text = "Bloquear";
        _btnBloquear.ToolTip = "Bloquea el crédito del cliente elegido; pide el motivo";
        _btnBloquear.Click += BtnBloquear_Click;
        //
        // _btnDesbloquear
        //
        _btnDesbloquear.Enabled = false;
        _btnDesbloquear.Margin = new Padding(3, 3, 6, 3);
        _btnDesbloquear.Name = "_btnDesbloquear";
        _btnDesbloquear.Size = new Size(120, 32);
        _btnDesbloquear.TabIndex = 2;
        _btnDesbloquear.Text = "Desbloquear";
        _btnDesbloquear.ToolTip = "Desbloquea el crédito del cliente elegido";
        _btnDesbloquear.Click += BtnDesbloquear_Click;
        //
        // tlpHist
        //
        tlpHist.ColumnCount = 1;
        tlpHist.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpHist.Controls.Add(lblHist, 0, 0);
        tlpHist.Controls.Add(_gridHist, 0, 1);
        tlpHist.Dock = DockStyle.Fill;
        tlpHist.Margin = new Padding(12, 0, 0, 0);
        tlpHist.Name = "tlpHist";
        tlpHist.RowCount = 2;
        tlpHist.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpHist.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpHist.TabIndex = 1;
        //
        // lblHist
        //
        lblHist.Appearance.FontStyleDelta = FontStyle.Bold;
        lblHist.Appearance.Options.UseFont = true;
        lblHist.Margin = new Padding(3, 6, 3, 3);
        lblHist.Name = "lblHist";
        lblHist.TabIndex = 0;
        lblHist.Text = "Historial de bloqueos";
        //
        // _gridHist
        //
        _gridHist.Dock = DockStyle.Fill;
        _gridHist.MainView = _viewHist;
        _gridHist.Name = "_gridHist";
        _gridHist.TabIndex = 1;
        _gridHist.ViewCollection.AddRange(new BaseView[] { _viewHist });
        //
        // _viewHist
        //
        _viewHist.Columns.AddRange(new GridColumn[] { colHistFecha, colHistAccion, colHistMotivo, colHistUsuario });
        _viewHist.GridControl = _gridHist;
        _viewHist.Name = "_viewHist";
        _viewHist.OptionsBehavior.Editable = false;
        _viewHist.OptionsView.ShowGroupPanel = false;
        _viewHist.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
        //
        // columnas de _viewHist
        //
        colHistFecha.Caption = "Fecha";
        colHistFecha.FieldName = "Fecha";
        colHistFecha.Name = "colHistFecha";
        colHistFecha.Visible = true;
        colHistFecha.VisibleIndex = 0;
        colHistFecha.Width = 110;
        colHistAccion.Caption = "Acción";
        colHistAccion.FieldName = "TipoAccion";
        colHistAccion.Name = "colHistAccion";
        colHistAccion.Visible = true;
        colHistAccion.VisibleIndex = 1;
        colHistAccion.Width = 80;
        colHistMotivo.Caption = "Motivo";
        colHistMotivo.FieldName = "Motivo";
        colHistMotivo.Name = "colHistMotivo";
        colHistMotivo.Visible = true;
        colHistMotivo.VisibleIndex = 2;
        colHistMotivo.Width = 160;
        colHistUsuario.Caption = "Usuario";
        colHistUsuario.FieldName = "Usuario";
        colHistUsuario.Name = "colHistUsuario";
        colHistUsuario.Visible = true;
        colHistUsuario.VisibleIndex = 3;
        colHistUsuario.Width = 80;
        //
        // _tabTC
        //
        _tabTC.Controls.Add(tlpTC);
        _tabTC.Name = "_tabTC";
        _tabTC.Size = new Size(998, 625);
        _tabTC.Text = "Tipos de Cambio";
        //
        // tlpTC
        //
        tlpTC.ColumnCount = 1;
        tlpTC.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpTC.Controls.Add(flpBarraTC, 0, 0);
        tlpTC.Controls.Add(_gridTC, 0, 1);
        tlpTC.Dock = DockStyle.Fill;
        tlpTC.Name = "tlpTC";
        tlpTC.RowCount = 2;
        tlpTC.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpTC.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpTC.Size = new Size(998, 625);
        tlpTC.TabIndex = 0;
        //
        // flpBarraTC
        //
        flpBarraTC.AutoSize = true;
        flpBarraTC.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpBarraTC.Controls.Add(_btnActualizarTC);
        flpBarraTC.Controls.Add(_btnNuevoTC);
        flpBarraTC.Controls.Add(_btnObtFix);
        flpBarraTC.Dock = DockStyle.Fill;
        flpBarraTC.Name = "flpBarraTC";
        flpBarraTC.Padding = new Padding(4, 2, 4, 2);
        flpBarraTC.Size = new Size(992, 44);
        flpBarraTC.TabIndex = 0;
        //
        // _btnActualizarTC
        //
        _btnActualizarTC.Margin = new Padding(6, 4, 3, 4);
        _btnActualizarTC.Name = "_btnActualizarTC";
        _btnActualizarTC.Size = new Size(100, 32);
        _btnActualizarTC.TabIndex = 0;
        _btnActualizarTC.Text = "Actualizar";
        _btnActualizarTC.ToolTip = "Vuelve a consultar los tipos de cambio capturados";
        _btnActualizarTC.Click += BtnActualizarTC_Click;
        //
        // _btnNuevoTC
        //
        _btnNuevoTC.Margin = new Padding(6, 4, 3, 4);
        _btnNuevoTC.Name = "_btnNuevoTC";
        _btnNuevoTC.Size = new Size(170, 32);
        _btnNuevoTC.TabIndex = 1;
        _btnNuevoTC.Text = "Agregar tipo de cambio";
        _btnNuevoTC.ToolTip = "Captura a mano el tipo de cambio de una moneda en una fecha";
        _btnNuevoTC.Click += BtnNuevoTC_Click;
        //
        // _btnObtFix
        //
        _btnObtFix.Margin = new Padding(6, 4, 3, 4);
        _btnObtFix.Name = "_btnObtFix";
        _btnObtFix.Size = new Size(180, 32);
        _btnObtFix.TabIndex = 2;
        _btnObtFix.Text = "Obtener FIX de Banxico";
        _btnObtFix.ToolTip = "Consulta en Banxico el tipo de cambio FIX del dólar y lo guarda con la fecha del dato (requiere el token de Banxico en Configuración del sistema)";
        _btnObtFix.Click += BtnObtFix_Click;
        //
        // _gridTC
        //
        _gridTC.Dock = DockStyle.Fill;
        _gridTC.MainView = _viewTC;
        _gridTC.Name = "_gridTC";
        _gridTC.Size = new Size(992, 575);
        _gridTC.TabIndex = 1;
        _gridTC.ViewCollection.AddRange(new BaseView[] { _viewTC });
        //
        // _viewTC
        //
        _viewTC.Columns.AddRange(new GridColumn[] { colTcMoneda, colTcFecha, colTcValor, colTcFuente, colTcUsuario });
        _viewTC.GridControl = _gridTC;
        _viewTC.Name = "_viewTC";
        _viewTC.OptionsBehavior.Editable = false;
        _viewTC.OptionsView.ShowGroupPanel = false;
        _viewTC.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
        //
        // columnas de _viewTC
        //
        colTcMoneda.Caption = "Moneda";
        colTcMoneda.FieldName = "Moneda";
        colTcMoneda.Name = "colTcMoneda";
        colTcMoneda.Visible = true;
        colTcMoneda.VisibleIndex = 0;
        colTcMoneda.Width = 80;
        colTcFecha.Caption = "Fecha";
        colTcFecha.FieldName = "Fecha";
        colTcFecha.Name = "colTcFecha";
        colTcFecha.Visible = true;
        colTcFecha.VisibleIndex = 1;
        colTcFecha.Width = 110;
        colTcValor.Caption = "Tipo de Cambio";
        colTcValor.DisplayFormat.FormatString = "N4";
        colTcValor.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        colTcValor.FieldName = "ValorCambio";
        colTcValor.Name = "colTcValor";
        colTcValor.Visible = true;
        colTcValor.VisibleIndex = 2;
        colTcValor.Width = 130;
        colTcFuente.Caption = "Fuente";
        colTcFuente.FieldName = "Fuente";
        colTcFuente.Name = "colTcFuente";
        colTcFuente.Visible = true;
        colTcFuente.VisibleIndex = 3;
        colTcFuente.Width = 100;
        colTcUsuario.Caption = "Usuario";
        colTcUsuario.FieldName = "Usuario";
        colTcUsuario.Name = "colTcUsuario";
        colTcUsuario.Visible = true;
        colTcUsuario.VisibleIndex = 4;
        colTcUsuario.Width = 90;
        //
        // FrmCobranza
        //
        ClientSize = new Size(1000, 650);
        Controls.Add(_tabs);
        Name = "FrmCobranza";
        StartPosition = FormStartPosition.CenterScreen;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmCobranza_Load;
        ((System.ComponentModel.ISupportInitialize)_viewTC).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridTC).EndInit();
        flpBarraTC.ResumeLayout(false);
        flpBarraTC.PerformLayout();
        tlpTC.ResumeLayout(false);
        tlpTC.PerformLayout();
        _tabTC.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_viewHist).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridHist).EndInit();
        tlpHist.ResumeLayout(false);
        tlpHist.PerformLayout();
        flpBotonesCred.ResumeLayout(false);
        flpBotonesCred.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMontoBloq.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnDiasBloq.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkBloqAuto.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnDias.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_spnLimite.Properties).EndInit();
        tlpCredCampos.ResumeLayout(false);
        tlpCredCampos.PerformLayout();
        tlpCredDetalle.ResumeLayout(false);
        tlpCredDetalle.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_viewCred).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridCred).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkAgruparCred.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cmbTipoCred.Properties).EndInit();
        flpBarraCred.ResumeLayout(false);
        flpBarraCred.PerformLayout();
        tlpCredLista.ResumeLayout(false);
        tlpCredLista.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)splitCred.Panel1).EndInit();
        splitCred.Panel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitCred.Panel2).EndInit();
        splitCred.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitCred).EndInit();
        splitCred.ResumeLayout(false);
        _tabCredito.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_viewAnt).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridAnt).EndInit();
        tlpBucketMas90.ResumeLayout(false);
        tlpBucketMas90.PerformLayout();
        tlpBucket61_90.ResumeLayout(false);
        tlpBucket61_90.PerformLayout();
        tlpBucket31_60.ResumeLayout(false);
        tlpBucket31_60.PerformLayout();
        tlpBucket1_30.ResumeLayout(false);
        tlpBucket1_30.PerformLayout();
        tlpBucketCorriente.ResumeLayout(false);
        tlpBucketCorriente.PerformLayout();
        flpBucketsAnt.ResumeLayout(false);
        flpBucketsAnt.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_chkAgruparAnt.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_cmbTipoAnt.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkSoloVenc.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dCorte.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dCorte.Properties).EndInit();
        flpFiltrosAnt.ResumeLayout(false);
        flpFiltrosAnt.PerformLayout();
        tlpAnt.ResumeLayout(false);
        tlpAnt.PerformLayout();
        _tabAntiguedad.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_viewEdo).EndInit();
        ((System.ComponentModel.ISupportInitialize)_gridEdo).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkAgruparEdo.Properties).EndInit();
        tlpTarjetaClientes.ResumeLayout(false);
        tlpTarjetaClientes.PerformLayout();
        tlpTarjetaVigente.ResumeLayout(false);
        tlpTarjetaVigente.PerformLayout();
        tlpTarjetaVencido.ResumeLayout(false);
        tlpTarjetaVencido.PerformLayout();
        tlpTarjetaCartera.ResumeLayout(false);
        tlpTarjetaCartera.PerformLayout();
        flpTarjetasEdo.ResumeLayout(false);
        flpTarjetasEdo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cmbTipoEdo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkSoloSaldo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dHasta.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dHasta.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dDesde.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dDesde.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_searchEdo.Properties).EndInit();
        flpFiltrosEdo.ResumeLayout(false);
        flpFiltrosEdo.PerformLayout();
        tlpEdo.ResumeLayout(false);
        tlpEdo.PerformLayout();
        _tabEdo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_tabs).EndInit();
        _tabs.ResumeLayout(false);
        ResumeLayout(false);
    }
    #endregion
}
