/*
 * Runs a three-tab window for moving money between cash registers: sending a transfer, accepting
 * or rejecting what other registers sent here, and querying the transfer history with reprint and
 * cancel. Reads go through two looping runners, one for the session's context and one for the
 * incoming list, started or re-armed by PedirLectura so that overlapping refresh requests collapse
 * into one more read. Each operation marks the window busy through Ocupar, calls
 * TraspasoCajaService on a worker thread, and shows a rejection through TextoDe or prints a
 * receipt before asking for a reread. The blind-cut policy task started in Load is awaited before
 * every paint, so hidden amounts stay hidden in combos, labels, history reasons and receipts.
 * ActualizarBotones recomputes every button's enabled state from the shared flags after each step,
 * and the delegate and hook fields let a test harness replace the dialog boxes.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Cajas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;

namespace IxriZo.Cajas;

/// <summary>
/// Envío, recepción e historial de los traspasos de dinero entre cajas.
/// La regla vive en <see cref="TraspasoCajaService"/>; aquí no hay SQL.
/// </summary>
public class FrmTraspasosCaja : XtraForm,
    ConsultaVistasLayoutHelper.IRejillasPropias, ConsultaVistasLayoutHelper.IVistaRefrescable
{
    /// <summary>
    /// Tab keys returned by PestanaActual, matched by Pagina and RefrescarVista, and the only
    /// values Normalizar produces from whatever AbrirEn receives.
    /// </summary>
    public const string PestanaEnviar = "Enviar";
    public const string PestanaPorRecibir = "PorRecibir";
    public const string PestanaHistorial = "Historial";

    /// <summary>
    /// Empty-grid text of the history before the first query and again after any filter change
    /// resets the grid through VaciarHistorial.
    /// </summary>
    private const string TextoHistorialSinConsultar = "Elija el periodo y los filtros, y presione Consultar (F5).";

    // Las direcciones del historial, en el orden del combo de Dirección.
    private const string Direcciones = "todos|enviados|recibidos";

    /// <summary>
    /// The history filter controls are built in ConfigurarUi, which the constructor runs right
    /// after InitializeComponent, so they exist before any event handler can reach them.
    /// </summary>
    private FiltroMovimientosBar _filtros = null!;
    private ComboBoxEdit _cboEstatus = null!;
    private ComboBoxEdit _cboDireccion = null!;

    /// <summary>
    /// Last context read successfully; null before the first read and after a failed one, and that
    /// null disables Enviar, empties the offered lists and makes PintarAvisoEnviar show the failure
    /// text instead.
    /// </summary>
    private TraspasoCajaService.Contexto? _contexto;
    /// <summary>
    /// Failure text of the last context read, cleared on each successful read; PintarAvisoEnviar
    /// shows it while there is no context.
    /// </summary>
    private string? _motivoSinContexto;
    /// <summary>El historial arranca sin leer nada: muestra el aviso vacío y espera a «Consultar».</summary>
    private bool _historialConsultado;
    /// <summary>Los catálogos del historial se cargan la primera vez que se necesitan, no al
    /// abrir la ventana.</summary>
    private bool _catalogosHistorial;
    /// <summary>
    /// True while ConsultarHistorialAsync runs; it blocks a second query and keeps VaciarHistorial
    /// from wiping the grid the running query is about to fill.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// Set and cleared only through Ocupar around each operation; while true, closing is refused,
    /// the operation methods return at once and most buttons are disabled.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Set in FormClosed; together with _negada and the disposal state it makes Viva false, so late
    /// continuations stop touching controls.
    /// </summary>
    private bool _cerrada;
    /// <summary>
    /// Set when Load finds no permission; the form then closes itself, FormClosing skips its
    /// prompts and Viva stays false.
    /// </summary>
    private bool _negada;
    /// <summary>
    /// Set in Load only after the permission check passes; AbrirEn and RefrescarVista do nothing
    /// before it, and Tabs_SelectedPageChanged only loads catalogs once it is true.
    /// </summary>
    private bool _cargado;
    /// <summary>
    /// Mirror of ConexionRouter.EnModoLocal, refreshed on each mode change; while true every action
    /// that needs the network is disabled, but Reimprimir stays available.
    /// </summary>
    private bool _sinConexion;
    /// <summary>El corte a ciegas del cajero: si está prendido, los importes disponibles no se enseñan.</summary>
    private bool _ocultaImportes;
    /// <summary>
    /// Started once in Load on a worker thread and awaited by every read through
    /// AplicarPoliticaCiegaAsync; while null, no blind-cut policy is applied.
    /// </summary>
    private Task<bool>? _politicaCiega;
    /// <summary>
    /// Register of the session as of the latest read; the history's Cancelar button is enabled only
    /// when the selected transfer left from this register.
    /// </summary>
    private int? _idCajaSesion;
    // El «corredor» del contexto y el de la pestaña Por recibir: cada corredor relee mientras
    // haya algo pendiente.
    private Task _cicloContexto = Task.CompletedTask;
    /// <summary>
    /// Task of the latest incoming-list runner; PedirLectura hands it back to callers while a read
    /// is still running.
    /// </summary>
    private Task _cicloPorRecibir = Task.CompletedTask;
    /// <summary>
    /// Reread flags: PedirLectura sets them when a runner is already reading, and the runner loops
    /// once more when it sees them after its current read.
    /// </summary>
    private bool _releerContexto;
    private bool _releerPorRecibir;

    /// <summary>
    /// Placeholder of the destination combo when nothing is chosen, used as is when no destination
    /// lacks the needed version and when there is no context at all.
    /// </summary>
    private const string TextoElijaDestino = "(Elija la caja que recibe)";

    /// <summary>
    /// Las costuras de la demo de pruebas: confirmar, pedir un motivo y avisar se muestran como
    /// cuadros salvo que se reemplacen; <see cref="AntesDeOperarParaPrueba"/> corre justo antes
    /// del registro en la base.
    /// </summary>
    internal Func<string, string, bool> Confirmar = null!;
    /// <summary>
    /// Receives title, prompt and proposed text; a null result means the user backed out, and
    /// callers then stop without registering anything.
    /// </summary>
    internal Func<string, string, string, string?> PedirMotivo = null!;
    /// <summary>
    /// Receives title then message; the default shows a warning box.
    /// </summary>
    internal Action<string, string> Avisar = null!;
    /// <summary>
    /// Runs on the worker thread, inside Task.Run, immediately before each service call that
    /// writes.
    /// </summary>
    internal Action? AntesDeOperarParaPrueba;
    /// <summary>
    /// Runs on the worker thread before each read and receives "contexto" or "porRecibir", so a
    /// harness can tell the two runners apart.
    /// </summary>
    internal Action<string>? AntesDeLeerParaPrueba;

    /// <summary>
    /// Backing flags of LeyendoContexto and LeyendoPorRecibir, set and cleared only by the two
    /// runner loops.
    /// </summary>
    private bool _leyendoContexto;
    private bool _leyendoPorRecibir;

    /// <summary>
    /// Tab requested through AbrirEn, possibly before Load; Load uses it to select the starting tab
    /// and to choose which permission to demand.
    /// </summary>
    private string _pestanaInicial = PestanaEnviar;
    /// <summary>
    /// Empty-grid text of the incoming list; replaced after the first read by the "nothing pending"
    /// text or by the failure text.
    /// </summary>
    private string _textoVacioPorRecibir = "Leyendo lo que hay por recibir en esta caja…";
    private string _textoVacioHistorial = TextoHistorialSinConsultar;
    /// <summary>
    /// Last result text, exposed through TextoUltimo and written together with both result labels
    /// in Resultado.
    /// </summary>
    private string _ultimoResultado = "";
    // Un envío repetido sale con la misma clave: volver a apretar no puede mandar dos traspasos.
    private Guid _idOperacion = Guid.NewGuid();

    /// <summary>
    /// InitializeComponent must run first because ConfigurarUi configures controls it creates and
    /// hooks their events.
    /// </summary>
    public FrmTraspasosCaja()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>La pestaña en la que está el cajero ahora mismo.</summary>
    internal string PestanaActual => ReferenceEquals(tabs.SelectedTabPage, tabPorRecibir)
        ? PestanaPorRecibir : ReferenceEquals(tabs.SelectedTabPage, tabHistorial) ? PestanaHistorial
        : PestanaEnviar;

    /// <summary>La petición de lectura más reciente.</summary>
    internal Task CargaEnCurso { get; private set; }

    /// <summary>La última acción de la caja (Enviar, Aceptar, Rechazar, Reimprimir, Cancelar).</summary>
    internal Task OperacionEnCurso { get; private set; }

    /// <summary>La última consulta del Historial.</summary>
    internal Task ConsultaEnCurso { get; private set; }

    /// <summary>Las costuras del historial, para que la demo de pruebas elija periodo y filtros.</summary>
    internal FiltroMovimientosBar Filtros => _filtros;
    internal ComboBoxEdit Estatus => _cboEstatus;
    internal ComboBoxEdit Direccion => _cboDireccion;

    /// <summary>Lo que tiene escrito el cajero para enviar: destino, forma de pago, monto y motivo.</summary>
    internal LookUpEdit Destino => lueDestino;
    internal LookUpEdit Forma => lueForma;
    internal TextEdit Monto => txtMonto;
    internal MemoEdit Motivo => memoMotivo;

    /// <summary>Los botones de la ventana, para que la demo los pulse igual que el cajero.</summary>
    internal SimpleButton BotonEnviar => btnEnviar;
    internal SimpleButton BotonActualizarEnviar => btnActualizarEnviar;
    internal SimpleButton BotonAceptar => btnAceptar;
    internal SimpleButton BotonRechazar => btnRechazar;
    internal SimpleButton BotonActualizarPorRecibir => btnActualizarPorRecibir;
    internal SimpleButton BotonCancelarTraspaso => btnCancelarTraspaso;
    internal SimpleButton BotonReimprimir => btnReimprimir;
    /// <summary>Las grillas de la ventana.</summary>
    internal GridView VistaPorRecibir => gvPorRecibir;
    internal GridView VistaHistorial => gvHistorial;

    /// <summary>El importe disponible en la forma de pago elegida, tal como se enseña en pantalla.</summary>
    internal string TextoDisponible => lblDisponible.Text;
    /// <summary>El último resultado de un envío, aceptación, rechazo o cancelación.</summary>
    internal string TextoUltimo => _ultimoResultado;
    /// <summary>Lo que se explica bajo los campos de la pestaña Enviar.</summary>
    internal string TextoAvisoEnviar => lblAvisoEnviar.Text;
    /// <summary>La caja de la sesión tal como aparece arriba de la ventana.</summary>
    internal string TextoCaja => lblCaja.Text;

    /// <summary>Verdadero mientras no haya red y el aviso se vea.</summary>
    internal bool AvisoSinConexionVisible => _sinConexion && lblSinConexion.Visible;
    internal string TextoSinConexion => lblSinConexion.Text;

    /// <summary>Las formas de pago y los destinos ofrecidos de verdad (datos, no lo que quedó pintado).</summary>
    internal IReadOnlyList<int> FormasOfrecidas =>
        _contexto?.Formas.Select(f => f.IdFormaPago).ToList() ?? new List<int>();
    /// <summary>
    /// Both offered lists come from the data, not from the combos, and are empty while there is no
    /// context.
    /// </summary>
    internal IReadOnlyList<int> DestinosOfrecidos =>
        _contexto?.Destinos.Select(d => d.IdCaja).ToList() ?? new List<int>();

    /// <summary>El texto del combo de destino cuando no hay nada elegido.</summary>
    internal string TextoSinElegirDestino => lueDestino.Properties.NullText;

    /// <summary>El texto del combo de destino sin elegir, con cuántas cajas no tienen la versión que acepta traspasos.</summary>
    internal static string TextoSinElegir(int sinVersion)
        => sinVersion <= 0 ? TextoElijaDestino
            : $"(Elija la caja que recibe · {sinVersion} sin la versión que acepta traspasos)";

    // ------------------------------------------------------------------- UI

    private void ConfigurarUi()
    {
        // Las costuras comunes: el cajero pregunta y avisa con cuadros; la consola de pruebas las reemplaza.
        Confirmar = ConfirmarConCuadro;
        // The defaults open dialog boxes owned by this form; a harness may overwrite these fields
        // after construction.
        PedirMotivo = PedirMotivoConCuadro;
        Avisar = AvisarConCuadro;

        // Same 300-character limit as the reason editor in PedirMotivoConCuadro, so a typed send
        // reason and a prompted one fit the same length.
        memoMotivo.Properties.MaxLength = 300;
        TemaTouch.AccionPrincipal(btnEnviar);
        TemaTouch.AccionPrincipal(btnAceptar);
        TemaTouch.AccionPeligrosa(btnCancelarTraspaso);
        btnEnviar.ToolTip = "Registra el traspaso e imprime su comprobante.";
        btnAceptar.ToolTip = "Acepta el traspaso elegido después de contar el dinero, e imprime el comprobante de esta caja.";
        btnRechazar.ToolTip = "Rechaza el traspaso elegido con un motivo (por ejemplo, la cantidad que se contó). No imprime nada.";
        btnReimprimir.ToolTip = "Vuelve a imprimir el comprobante del traspaso elegido, marcado como reimpresión.";
        btnCancelarTraspaso.ToolTip = "Cancela un traspaso pendiente que envió esta caja. El dinero no se movió: se libera lo apartado.";

        // Suave turns the alert color into a soft background and a matching ink; the Use flags
        // make the label honor them over the skin.
        var (fondoOfflineSuave, tintaOffline) = ColorSemantico.Suave(ColorSemantico.Alerta);
        lblSinConexion.Appearance.BackColor = fondoOfflineSuave;
        lblSinConexion.Appearance.ForeColor = tintaOffline;
        lblSinConexion.Appearance.Options.UseBackColor = true;
        lblSinConexion.Appearance.Options.UseForeColor = true;
        // The offline banner reuses the text of the "sin_conexion" rejection, so it reads the same
        // as when the service refuses for that reason.
        lblSinConexion.Text = TraspasoCajaReglas.RechazoDe("sin_conexion").Texto;

        // Historial — la barra de filtros de los reportes, con Usuario como cajero, un estatus y la dirección.
        _filtros = FiltroMovimientosBar.Montar(tabHistorial);
        _filtros.MostrarFiltros(true, false, true, true, false);
        _filtros.RotularFiltro(_filtros.Cajeros, "Usuario:");

        _cboEstatus = new ComboBoxEdit { Size = new Size(130, 22) };
        _cboEstatus.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        // Item 0 means no status filter: EstatusElegido returns null for it and the item text,
        // such as "Aceptado", for every other index.
        _cboEstatus.Properties.Items.AddRange(new object[] { "(Todos)", "Pendiente", "Aceptado", "Rechazado", "Cancelado" });
        _cboEstatus.SelectedIndex = 0;

        _cboDireccion = new ComboBoxEdit { Size = new Size(170, 22) };
        _cboDireccion.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        _cboDireccion.Properties.Items.AddRange(new object[] { "Enviados y recibidos", "Enviados", "Recibidos" });
        _cboDireccion.SelectedIndex = 0;
        _cboDireccion.ToolTip = "Con tienda, caja o usuario elegidos, de qué lado se buscan: del que envía, del que recibe o de cualquiera de los dos. En «Enviados», el usuario es quien envió; en «Recibidos», quien aceptó o rechazó en la caja que recibe (una cancelación la hace la caja que envía y no cuenta como recibida).";

        _filtros.AgregarCampos(
            UiReflujo.Campo("Estatus:", _cboEstatus, 130, 56, 26),
            UiReflujo.Campo("Dirección:", _cboDireccion, 170, 66, 26));

        // Consultar fires when the bar's query is launched, by its button or by F5 through
        // LanzarConsulta; Limpiado resets the grid to the unqueried state.
        _filtros.Consultar += ConsultarHistorial;
        _filtros.Limpiado += VaciarHistorial;
        // Tocar un filtro deja la grilla vacía hasta volver a consultar.
        _cboEstatus.SelectedIndexChanged += (_, _) => VaciarHistorial();
        _cboDireccion.SelectedIndexChanged += (_, _) => VaciarHistorial();
        _filtros.Desde.EditValueChanged += (_, _) => VaciarHistorial();
        _filtros.Hasta.EditValueChanged += (_, _) => VaciarHistorial();
        _filtros.Tiendas.EditValueChanged += (_, _) => VaciarHistorial();
        _filtros.Cajas.EditValueChanged += (_, _) => VaciarHistorial();
        _filtros.Cajeros.EditValueChanged += (_, _) => VaciarHistorial();
        // A destination change repaints the notice because PintarAvisoEnviar warns when the chosen
        // register has no open shift.
        lueDestino.EditValueChanged += (_, _) => PintarAvisoEnviar();

        GridDobleClic.Propio(gvPorRecibir);
        GridDobleClic.Propio(gvHistorial);
        // Las fechas llevan hora.
        foreach (var col in new[] { colHFechaRegistro, colHFechaResolucion })
        {
            // Applied only to the two date columns of the history; the incoming list shows elapsed
            // time as text instead.
            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            col.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        // An empty column list leaves the history with no footer totals after the common grid
        // improvements are applied.
        GridViewHelper.AplicarTodasMejoras(gvHistorial);
        GridViewHelper.DejarTotalesSoloEn(gvHistorial, Array.Empty<string>());
    }

    /// <summary>Abre la ventana ya parada en la pestaña que se pida (Enviar por defecto).</summary>
    public void AbrirEn(string pestana)
    {
        // Before Load the value is only stored for Load to use; once loaded and alive the tab
        // switches at once, and only Por recibir asks for a fresh incoming list.
        _pestanaInicial = Normalizar(pestana);
        if (_cargado && Viva)
        {
            tabs.SelectedTabPage = Pagina(_pestanaInicial);
            if (_pestanaInicial == PestanaPorRecibir)
            {
                _ = PedirLectura(contexto: false, porRecibir: true);
            }
        }
    }

    /// <summary>
    /// Trims and compares ignoring case; "Por recibir" with a space is also accepted, and null,
    /// empty or unknown input falls back to Enviar, so "  historial " becomes Historial and "x"
    /// becomes Enviar.
    /// </summary>
    private static string Normalizar(string? pestana)
    {
        var p = (pestana ?? "").Trim();
        if (p.Equals(PestanaPorRecibir, StringComparison.OrdinalIgnoreCase)
            || p.Equals("Por recibir", StringComparison.OrdinalIgnoreCase))
        {
            return PestanaPorRecibir;
        }
        return p.Equals(PestanaHistorial, StringComparison.OrdinalIgnoreCase) ? PestanaHistorial : PestanaEnviar;
    }

    /// <summary>
    /// Maps a normalized key to its page; any other value lands on Enviar, matching Normalizar.
    /// </summary>
    private XtraTabPage Pagina(string pestana) => pestana switch
    {
        PestanaPorRecibir => tabPorRecibir,
        PestanaHistorial => tabHistorial,
        _ => tabEnviar,
    };

    // ----------------------------------------------------------- ventana

    private void FrmTraspasosCaja_Load(object? sender, EventArgs e)
    {
        // Holding either permission is enough to open the window; only when both checks fail is
        // RequirePermission consulted, for the permission that matches the requested tab, and a
        // false answer closes the form.
        if (!RoleGuard.HasPermission("FUNC_CAJA_TRASPASO_ENVIAR")
            && !RoleGuard.HasPermission("FUNC_CAJA_TRASPASO_RECIBIR")
            && !RoleGuard.RequirePermission(this,
                _pestanaInicial == PestanaPorRecibir ? "FUNC_CAJA_TRASPASO_RECIBIR" : "FUNC_CAJA_TRASPASO_ENVIAR",
                "abrir «Traspasos entre cajas»"))
        {
            // The close goes through BeginInvoke so it happens after Load returns; _negada makes
            // FormClosing skip its prompts and keeps every later callback from painting.
            _negada = true;
            BeginInvoke(new Action(Close));
            return;
        }

        // La política se lee de la base fuera del hilo de la ventana.
        _politicaCiega = Task.Run<bool>(RetiroPolitica.OcultaImportesAlCajero);

        // The initial mode is read before subscribing, and FormClosed unsubscribes so the router
        // no longer calls back into a closed form.
        _sinConexion = ConexionRouter.EnModoLocal;
        ConexionRouter.ModoCambiado += AlCambiarModo;
        PintarSinConexion();

        _cargado = true;
        // When this changes the page, SelectedPageChanged already loads the history catalogs, and
        // the explicit call below is then harmless because CargarCatalogosHistorial runs once.
        tabs.SelectedTabPage = Pagina(_pestanaInicial);
        if (_pestanaInicial == PestanaHistorial)
        {
            CargarCatalogosHistorial();
        }
        ActualizarBotones();
        // The first read fetches both the context and the incoming list, whichever tab is shown.
        _ = PedirLectura(contexto: true, porRecibir: true);
    }

    private void FrmTraspasosCaja_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // A close already canceled elsewhere, a denied window or a Windows shutdown passes without
        // questions.
        if (e.Cancel || _negada || e.CloseReason == CloseReason.WindowsShutDown)
        {
            return;
        }

        // While an operation is registering, closing is refused, so the result of that call still
        // has a window to report to.
        if (_ocupado)
        {
            e.Cancel = true;
            Avisar("Traspaso en curso", "Se está registrando el traspaso: espere a que termine.");
            return;
        }

        // Asks only when an amount above zero or a non-blank reason was typed; the default button
        // is No, so Enter keeps the window open.
        if (HayCaptura() && XtraMessageBox.Show(this,
                "El traspaso que está capturando NO se ha enviado.\n\n¿Cerrar y descartarlo?",
                "Traspaso sin enviar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Marks the window dead before unsubscribing, so a mode change already queued sees Viva false
    /// and does nothing.
    /// </summary>
    private void FrmTraspasosCaja_FormClosed(object? sender, FormClosedEventArgs e)
    {
        _cerrada = true;
        ConexionRouter.ModoCambiado -= AlCambiarModo;
    }

    /// <summary>
    /// A chosen destination or payment form alone does not count as unsent work.
    /// </summary>
    private bool HayCaptura()
        => LeerMonto() > 0m || !string.IsNullOrWhiteSpace(memoMotivo.Text);

    /// <summary>Falso mientras la ventana se cierra (o terminó de cerrarse): el trabajo en
    /// segundo plano no debe tocar unos controles que ya se están destruyendo.</summary>
    private bool Viva => !_cerrada && !_negada && !IsDisposed && !Disposing;

    /// <summary>
    /// KeyPreview lets the form see F5 and Escape before the focused control; F5 counts only with
    /// no modifier held.
    /// </summary>
    private void FrmTraspasosCaja_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F5 && !e.Alt && !e.Control && !e.Shift)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            RefrescarVista();
            return;
        }
        // Escape solo cierra la ventana cuando está abierta como diálogo.
        if (e.KeyCode == Keys.Escape && Modal)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            Close();
        }
    }

    // ConsultaVistasLayoutHelper.IVistaRefrescable.
    public void RefrescarVista()
    {
        // Ignored before Load and once the window is closing.
        if (!_cargado || !Viva)
        {
            return;
        }

        // F5 refreshes only what the current tab shows: History repeats the query with the current
        // filters unless one is running, Por recibir rereads the incoming list and Enviar rereads
        // the context.
        switch (PestanaActual)
        {
            case PestanaHistorial:
                if (!_consultando)
                {
                    _filtros.LanzarConsulta();
                }
                break;
            case PestanaPorRecibir:
                _ = PedirLectura(contexto: false, porRecibir: true);
                break;
            default:
                _ = PedirLectura(contexto: true, porRecibir: false);
                break;
        }
    }

    private void Tabs_SelectedPageChanged(object? sender, DevExpress.XtraTab.TabPageChangedEventArgs e)
    {
        // The history catalogs load on the first visit to that tab; buttons are recomputed on
        // every tab change.
        if (_cargado && ReferenceEquals(e.Page, tabHistorial))
        {
            CargarCatalogosHistorial();
        }
        ActualizarBotones();
    }

    /// <summary>Llena los catálogos del historial la primera vez que se abre su pestaña.</summary>
    private void CargarCatalogosHistorial()
    {
        // The flag is set before loading, so only the first call reaches CargarCatalogos; the grid
        // is then reset to the "press Consultar" text.
        if (_catalogosHistorial)
        {
            return;
        }
        _catalogosHistorial = true;
        _filtros.CargarCatalogos();
        VaciarHistorial();
    }

    // ------------------------------------------------------- lectura del contexto

    private void AlCambiarModo(string modo)
    {
        // The router may raise this from any thread, so the work is marshaled with BeginInvoke;
        // without a handle or after disposal the change is ignored, and a BeginInvoke that races
        // disposal is only logged.
        try
        {
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(() =>
            {
                if (!Viva)
                {
                    return;
                }
                // The mode is read again on the UI thread instead of trusting the argument, so the
                // banner and buttons reflect the router's current state.
                _sinConexion = ConexionRouter.EnModoLocal;
                PintarSinConexion();
                ActualizarBotones();
            }));
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[{nameof(FrmTraspasosCaja)}] cambio de modo: {ex.Message}");
        }
    }

    private void PintarSinConexion()
    {
        lblSinConexion.Visible = _sinConexion;
    }

    /// <summary>Verdadero mientras el contexto se está leyendo.</summary>
    private bool LeyendoContexto => _leyendoContexto;

    private bool LeyendoPorRecibir => _leyendoPorRecibir;

    /// <summary>
    /// Pide la lectura de lo pintado y entrega la petición: si la lectura ya corre, el pedido
    /// queda anotado y se relee apenas termina — una recarga nunca se pierde.
    /// </summary>
    private Task PedirLectura(bool contexto, bool porRecibir)
    {
        // Example: two clicks on Actualizar during one context read set _releerContexto twice, and
        // the running loop performs exactly one extra read; both callers get the same running
        // task.
        var pendientes = new List<Task>(2);
        if (contexto)
        {
            if (LeyendoContexto)
            {
                _releerContexto = true;
            }
            else
            {
                // The async loop runs synchronously up to its first await, so _leyendoContexto is
                // already true when this returns and a second request in the same turn is only
                // flagged.
                _cicloContexto = CicloContextoAsync();
            }
            pendientes.Add(_cicloContexto);
        }
        if (porRecibir)
        {
            if (LeyendoPorRecibir)
            {
                _releerPorRecibir = true;
            }
            else
            {
                _cicloPorRecibir = CicloPorRecibirAsync();
            }
            pendientes.Add(_cicloPorRecibir);
        }
        // No request yields a completed task, one request yields that runner's task, and two yield
        // a task that waits for both runners.
        var carga = pendientes.Count == 0 ? Task.CompletedTask
            : pendientes.Count == 1 ? pendientes[0] : Task.WhenAll(pendientes);
        // Stored for the test harness, which waits on the latest read request.
        CargaEnCurso = carga;
        if (Viva)
        {
            ActualizarBotones();
        }
        return carga;
    }

    private async Task CicloContextoAsync()
    {
        _leyendoContexto = true;
        try
        {
            do
            {
                // Cleared before each read, so a request that arrives during the read re-arms the
                // loop for one more pass; a closed window ends the loop.
                _releerContexto = false;
                await LeerContextoUnaVezAsync();
            } while (_releerContexto && Viva);
        }
        finally
        {
            // Reset in finally, so a failed read never leaves the runner looking busy and blocking
            // its Actualizar button.
            _leyendoContexto = false;
            if (Viva)
            {
                ActualizarBotones();
            }
        }
    }

    private async Task CicloPorRecibirAsync()
    {
        _leyendoPorRecibir = true;
        try
        {
            do
            {
                _releerPorRecibir = false;
                await LeerPorRecibirUnaVezAsync();
            } while (_releerPorRecibir && Viva);
        }
        finally
        {
            _leyendoPorRecibir = false;
            if (Viva)
            {
                ActualizarBotones();
            }
        }
    }

    /// <summary>
    /// On a reload the old values stay painted until the new ones arrive; only the very first read
    /// shows "Leyendo…".
    /// </summary>
    private async Task LeerContextoUnaVezAsync()
    {
        // Solo la primera vez se avisa en pantalla: una recarga deja lo pintado hasta que termina.
        if (_contexto is null)
        {
            lblDisponible.Text = "Leyendo…";
        }
        try
        {
            // The service read runs on a worker thread; the await resumes on the UI thread, where
            // painting is allowed.
            var ctx = await Task.Run(LeerContextoConCostura);
            // La política se aplica antes de pintar el contexto.
            await AplicarPoliticaCiegaAsync();
            // A window closed during the read gets nothing painted and keeps its previous state.
            if (!Viva)
            {
                return;
            }
            _motivoSinContexto = null;
            _idCajaSesion = ctx.IdCaja;
            MostrarContexto(ctx);
        }
        catch (Exception ex)
        {
            if (!Viva)
            {
                return;
            }
            // On failure the context is dropped, which disables Enviar and shows the failure text
            // in the header and the notice.
            var texto = TextoDeFalla(ex, "FrmTraspasosCaja.LeerContexto");
            _motivoSinContexto = texto;
            _contexto = null;
            MostrarSinContexto(texto);
        }
        finally
        {
            if (Viva)
            {
                ActualizarBotones();
            }
        }
    }

    /// <summary>
    /// Reads the incoming list for the session's register together with a server clock, so the
    /// elapsed times do not depend on the local clock.
    /// </summary>
    private async Task LeerPorRecibirUnaVezAsync()
    {
        try
        {
            // Se lee la caja de la sesión en cada vuelta.
            var (caja, pendientes, ahora) = await Task.Run(() =>
            {
                // The register is re-read on each pass; if the session has none, the nullable
                // access throws and the catch below shows it as a read failure.
                var c = Configuracion.ContextoCaja.EfectivoRequerido().IdCaja!.Value;
                var p = PorRecibirConCostura(c);
                var h = HorarioSistema.AhoraDelServidorOLocal();
                return (c, p, h);
            });
            await AplicarPoliticaCiegaAsync();
            if (!Viva)
            {
                return;
            }
            _idCajaSesion = caja; // Cancelar exige que la caja de la sesión siga siendo la de origen
            MostrarPorRecibir(pendientes, ahora);
        }
        catch (Exception ex)
        {
            if (!Viva)
            {
                return;
            }
            // On failure the grid is emptied and its empty text carries the failure message; the
            // tab caption keeps its last count.
            gridPorRecibir.DataSource = null;
            _textoVacioPorRecibir = TextoDeFalla(ex, "FrmTraspasosCaja.PorRecibir");
            gvPorRecibir.Invalidate();
        }
        finally
        {
            if (Viva)
            {
                ActualizarBotones();
            }
        }
    }

    /// <summary>
    /// Corte a ciegas del cajero, leído fuera del hilo de la ventana. Si cambia, se muestra u
    /// oculta la columna del disponible en el combo de formas de pago.
    /// </summary>
    private async Task AplicarPoliticaCiegaAsync()
    {
        // Null only before Load starts the task, in which case amounts are shown.
        if (_politicaCiega is null)
        {
            return;
        }

        bool ocultar;
        try
        {
            // Awaiting the same finished task again returns its stored result, so only the first
            // await can wait on the database.
            ocultar = await _politicaCiega;
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[{nameof(FrmTraspasosCaja)}] corte a ciegas: {ex.Message}");
            // A failed policy read is logged and treated as not blind, so amounts are shown.
            ocultar = false;
        }

        // Only a change of the policy touches the combo; a repeated value leaves everything as it
        // is.
        if (ocultar == _ocultaImportes)
        {
            return;
        }
        _ocultaImportes = ocultar;
        // Looked up by the field name given to the combo column in InitializeComponent; renaming
        // either side silently stops the hiding.
        var columnaDisponible = lueForma.Properties.Columns["DisponibleTexto"];
        if (columnaDisponible != null)
        {
            columnaDisponible.Visible = !ocultar;
        }
    }

    /// <summary>Lectura del contexto, con la costura de la demo por delante.</summary>
    private TraspasoCajaService.Contexto LeerContextoConCostura()
    {
        // The hook runs on the worker thread, right before the service read.
        AntesDeLeerParaPrueba?.Invoke("contexto");
        return TraspasoCajaService.LeerContexto();
    }

    private IReadOnlyList<TraspasoCajaService.Traspaso> PorRecibirConCostura(int idCaja)
    {
        AntesDeLeerParaPrueba?.Invoke("porRecibir");
        return TraspasoCajaService.PorRecibir(idCaja);
    }

    /// <summary>
    /// El texto corto de una falla de lectura. Una <see cref="InvalidOperationException"/>
    /// lanzada por el propio programa va tal cual; cualquier otra se registra y se muestra
    /// con su folio de incidente.
    /// </summary>
    private static string TextoDeFalla(Exception ex, string origen)
    {
        // One level of AggregateException is unwrapped, so the first inner exception is what gets
        // judged and registered.
        var causa = ex is AggregateException { InnerException: { } inner } ? inner : ex;
        // The message is shown as is only for an InvalidOperationException raised from a method
        // whose type lives under the IxriZo namespace. Anything else, including an
        // InvalidOperationException from a library, is logged and shown with an incident number.
        if (causa is InvalidOperationException
            && causa.TargetSite?.DeclaringType?.Namespace is { } espacio
            && espacio.StartsWith(nameof(IxriZo), StringComparison.Ordinal))
        {
            return causa.Message;
        }
        // Registrar returns the incident number shown to the user, and MotivoLegible gives the
        // short cause in front of it.
        var folio = ErroresUi.Registrar(origen, causa);
        return $"{ErroresUi.MotivoLegible(causa)} (folio de incidente {folio}).";
    }

    /// <summary>
    /// Stores the context first, because ActualizarDisponible and PintarAvisoEnviar below read
    /// _contexto.
    /// </summary>
    private void MostrarContexto(TraspasoCajaService.Contexto ctx)
    {
        _contexto = ctx;
        var turno = ctx.IdTurno.HasValue ? "con turno abierto" : "sin turno abierto";
        lblCaja.Text = $"Caja de esta sesión: {ctx.NombreCaja} ({turno})";
        lblOrigen.Text = $"{ctx.NombreCaja} — {turno}";

        // Una recarga conserva lo que el cajero había elegido mientras siga siendo válido.
        var destinoAntes = lueDestino.EditValue;
        // Both previous values are taken before the data sources are replaced, so the reload can
        // restore them.
        var formaAntes = lueForma.EditValue;

        // Texto is the display member; for example a register "Caja 2" in store "Centro" without
        // an open shift shows as "Caja 2 — Centro (sin turno abierto)".
        var destinos = ctx.Destinos.Select(d => new DestinoFila(
            d.IdCaja, d.Nombre, d.Tienda, d.TurnoAbierto ? "Abierto" : "Sin turno",
            $"{d.Nombre} — {d.Tienda}" + (d.TurnoAbierto ? "" : " (sin turno abierto)"),
            d.TurnoAbierto)).ToList();
        // DisponibleTexto is "—" under the blind cut and otherwise the formatted amount; the raw
        // decimal is kept for the label.
        var formas = ctx.Formas.Select(f => new FormaFila(
            f.IdFormaPago, f.Nombre, f.Disponible,
            _ocultaImportes ? "—" : Dinero(f.Disponible), f.EsEfectivo)).ToList();

        lueDestino.Properties.DataSource = destinos;
        // The placeholder also tells how many registers lack the version that accepts transfers.
        lueDestino.Properties.NullText = TextoSinElegir(ctx.DestinosSinVersion);
        lueForma.Properties.DataSource = formas;
        // A previous destination survives only if it is still offered; otherwise the combo is
        // cleared and the user must choose again.
        lueDestino.EditValue = destinos.Any(d => Equals(d.IdCaja, destinoAntes)) ? destinoAntes : null;
        // Payment form: keep the previous one if offered, else the first cash form, else the first
        // form at all, else null when the list is empty.
        lueForma.EditValue = formas.Any(f => Equals(f.IdFormaPago, formaAntes))
            ? formaAntes
            : (formas.FirstOrDefault(f => f.EsEfectivo) ?? formas.FirstOrDefault())?.IdFormaPago;

        // Assigning EditValue fires the change handlers only when the value changes, so both
        // refreshes are called explicitly to cover an unchanged selection.
        ActualizarDisponible();
        PintarAvisoEnviar();
    }

    /// <summary>
    /// Clears both combos and uses the failure text both as header and as the send notice.
    /// </summary>
    private void MostrarSinContexto(string texto)
    {
        lblCaja.Text = texto;
        lblOrigen.Text = "—";
        lblDisponible.Text = "—";
        lueDestino.Properties.DataSource = null;
        lueDestino.Properties.NullText = TextoElijaDestino;
        lueForma.Properties.DataSource = null;
        lueDestino.EditValue = null;
        lueForma.EditValue = null;
        lblAvisoEnviar.Text = texto;
    }

    private void LueForma_EditValueChanged(object? sender, EventArgs e)
    {
        ActualizarDisponible();
    }

    /// <summary>
    /// Cases in order: no form chosen gives "—"; no open shift gives "$0.00" with a note, or only
    /// the note under the blind cut; blind cut with a shift gives the hidden-amount text; otherwise
    /// the form's available amount.
    /// </summary>
    private void ActualizarDisponible()
    {
        var forma = FormaElegida();
        lblDisponible.Text = forma is null ? "—"
            : _contexto?.IdTurno is null ? (_ocultaImportes ? "La caja no tiene turno abierto" : $"{Dinero(0m)} (la caja no tiene turno abierto)")
            : _ocultaImportes ? "No se enseña en esta caja (corte a ciegas). Al enviar, el sistema revisa que alcance."
            : Dinero(forma.Disponible);
    }

    /// <summary>
    /// Lo que explica bajo los datos por qué no se puede enviar ahora (o cómo sale el dinero,
    /// si sí se puede).
    /// </summary>
    private void PintarAvisoEnviar()
    {
        // Without a context the notice is the last read failure, or empty if there was none.
        var ctx = _contexto;
        if (ctx is null)
        {
            lblAvisoEnviar.Text = _motivoSinContexto ?? "";
            return;
        }

        string aviso;
        // The reasons are checked in order (no own shift, no enabled payment form, no
        // destination), and only the first that applies is shown.
        if (!ctx.IdTurno.HasValue)
        {
            aviso = TraspasoCajaReglas.RechazoDe("turno_cerrado").Texto + ": para enviar, primero se habilita la caja.";
        }
        else if (ctx.Formas.Count == 0)
        {
            aviso = "Ninguna forma de pago está habilitada para traspasos entre cajas (Catálogos → Formas de pago).";
        }
        else if (ctx.Destinos.Count == 0)
        {
            // When some registers were left out for lacking the version, the generic text is used
            // here and the version notice appended below gives the detail.
            aviso = ctx.DestinosSinVersion > 0
                ? "No hay otra caja a la cual enviar."
                : "No hay otra caja activa de la misma razón social a la cual enviar.";
        }
        else
        {
            // The text depends on whether the service requires the destination to accept before
            // the money moves.
            aviso = ctx.RequiereAceptacion
                ? "El dinero sale de esta caja cuando la caja destino lo acepte; mientras tanto queda apartado y no se puede retirar. El comprobante se imprime al enviar."
                : "El traspaso queda aceptado al enviarlo: el dinero pasa a la otra caja en ese momento. Sale un solo comprobante, con las dos firmas.";
            // Only a chosen destination without an open shift adds the warning; no choice adds
            // nothing.
            if (DestinoElegido() is { TurnoAbierto: false })
            {
                aviso += " " + TraspasoCajaReglas.RechazoDe("destino_sin_turno").Texto +
                         ": el traspaso no se podrá registrar hasta que la abra.";
            }
        }
        // The version notice is appended whenever the session has a shift and payment forms,
        // including the case with no destinations at all.
        if (ctx.IdTurno.HasValue && ctx.Formas.Count > 0)
        {
            var avisoDestinos = TraspasoCajaReglas.AvisoDestinosSinVersion(ctx.DestinosSinVersion);
            if (avisoDestinos != null)
            {
                aviso += " " + avisoDestinos + ".";
            }
        }
        lblAvisoEnviar.Text = aviso;
    }

    /// <summary>
    /// Looks the chosen value up in the combo's own data list; null when there is no list or no
    /// match.
    /// </summary>
    private FormaFila? FormaElegida()
        => (lueForma.Properties.DataSource as List<FormaFila>)?
            .FirstOrDefault(f => Equals(f.IdFormaPago, lueForma.EditValue));

    private DestinoFila? DestinoElegido()
        => (lueDestino.Properties.DataSource as List<DestinoFila>)?
            .FirstOrDefault(d => Equals(d.IdCaja, lueDestino.EditValue));

    /// <summary>
    /// A decimal edit value is used as is, null or DBNull count as zero, and anything else is
    /// parsed with the current culture, falling back to zero; for example "1,250.50" in a culture
    /// grouping with commas gives 1250.50.
    /// </summary>
    private decimal LeerMonto()
    {
        var raw = txtMonto.EditValue;
        if (raw is decimal d)
        {
            return d;
        }
        if (raw is null or DBNull)
        {
            return 0m;
        }
        return decimal.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.CurrentCulture),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture, out var v) ? v : 0m;
    }

    // ------------------------------------------------------------- recibir

    private void MostrarPorRecibir(IReadOnlyList<TraspasoCajaService.Traspaso> pendientes, DateTime ahora)
    {
        // Se recuerda qué traspaso estaba seleccionado y se le devuelve el foco después de recargar.
        var folioAntes = RenglonPorRecibirActual()?.Folio;
        // Each row keeps the full service record, which accept and reject need for the transfer's
        // id.
        var renglones = pendientes.Select(t => new RenglonPorRecibir
        {
            Folio = t.Folio,
            Hace = Hace(t.FechaRegistro, ahora),
            Origen = t.Origen,
            TiendaOrigen = t.TiendaOrigen,
            FormaPago = t.FormaPago,
            Monto = t.Monto,
            EnviadoPor = t.EnviadoPor,
            Motivo = t.Motivo,
            Traspaso = t
        }).ToList();
        // BeginUpdate and EndUpdate batch the data swap and the formatting into one repaint;
        // finally keeps the grid from staying frozen after an exception.
        gvPorRecibir.BeginUpdate();
        try
        {
            gridPorRecibir.DataSource = renglones;
            GridViewHelper.AplicarFormatoPorNaturaleza(gvPorRecibir);
            GridViewHelper.AplicarTotalesPie(gvPorRecibir);
            // Solo el monto lleva total al pie.
            GridViewHelper.DejarTotalesSoloEn(gvPorRecibir, new[] { nameof(RenglonPorRecibir.Monto) });
            GridViewHelper.AsegurarScroll(gvPorRecibir);
        }
        finally
        {
            gvPorRecibir.EndUpdate();
        }

        // Focus returns to the same folio if it is still pending; a transfer resolved elsewhere
        // simply disappears from the list.
        var idxPrevio = folioAntes is null ? -1 : renglones.FindIndex(f => f.Folio == folioAntes);
        if (idxPrevio >= 0)
        {
            gvPorRecibir.FocusedRowHandle = gvPorRecibir.GetRowHandle(idxPrevio);
        }

        _textoVacioPorRecibir = "No hay traspasos por recibir en esta caja.";
        // The caption counts what is pending, for example "Por recibir (3)", and drops the count
        // at zero.
        tabPorRecibir.Text = renglones.Count == 0 ? "Por recibir" : $"Por recibir ({renglones.Count})";
        gvPorRecibir.Invalidate();
    }

    /// <summary>
    /// Examples: 45 seconds gives "menos de un minuto", 59 minutes "59 min", 2 h 5 min "2 h 5 min",
    /// 1 day 3 h "1 día", 3.9 days "3 días"; a registration later than the clock also falls under a
    /// minute.
    /// </summary>
    private static string Hace(DateTime registro, DateTime ahora)
    {
        // Sin reloj de referencia no hay nada que decir.
        if (ahora == default)
        {
            return "";
        }
        var t = ahora - registro;
        if (t < TimeSpan.FromMinutes(1))
        {
            return "menos de un minuto";
        }
        if (t < TimeSpan.FromHours(1))
        {
            return $"{(int)t.TotalMinutes} min";
        }
        if (t < TimeSpan.FromDays(1))
        {
            return $"{(int)t.TotalHours} h {t.Minutes} min";
        }
        var dias = (int)t.TotalDays;
        return dias == 1 ? "1 día" : $"{dias} días";
    }

    /// <summary>
    /// Negative handles mean no data row is focused, so nothing counts as selected.
    /// </summary>
    private RenglonPorRecibir? RenglonPorRecibirActual()
    {
        return gvPorRecibir.FocusedRowHandle < 0
            ? null
            : gvPorRecibir.GetRow(gvPorRecibir.FocusedRowHandle) as RenglonPorRecibir;
    }

    private void GvPorRecibir_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        ActualizarBotones();
    }

    /// <summary>Texto de una grilla vacía, en el color tenue del tema.</summary>
    private void GvPorRecibir_CustomDrawEmptyForeground(object? sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        => DibujarVacia(sender as GridView, e, _textoVacioPorRecibir);

    private void GvHistorial_CustomDrawEmptyForeground(object? sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        => DibujarVacia(sender as GridView, e, _textoVacioHistorial);

    /// <summary>
    /// Draws only on a grid with no data rows and a non-blank text, inset 16 pixels on the sides
    /// and 20 from the top; Math.Max keeps a tiny grid from getting a negative rectangle, and
    /// Handled suppresses the default drawing.
    /// </summary>
    private static void DibujarVacia(GridView? gv, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e, string texto)
    {
        if (gv is null || gv.DataRowCount > 0 || string.IsNullOrWhiteSpace(texto))
        {
            return;
        }

        var rect = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 20, Math.Max(0, e.Bounds.Width - 32), Math.Max(0, e.Bounds.Height - 24));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
        using var brush = new SolidBrush(TemaTouch.TextoTenue);
        e.Graphics.DrawString(texto, gv.Appearance.Row.GetFont() ?? SystemFonts.DefaultFont, brush, rect, format);
        e.Handled = true;
    }

    /// <summary>
    /// Rereads only the incoming list; the context runner is left alone.
    /// </summary>
    private void BtnActualizarPorRecibir_Click(object? sender, EventArgs e)
    {
        _ = PedirLectura(contexto: false, porRecibir: true);
    }

    private void BtnActualizarEnviar_Click(object? sender, EventArgs e)
    {
        _ = PedirLectura(contexto: true, porRecibir: false);
    }

    /// <summary>
    /// Enviar needs network, no operation running, and a context with an open shift, at least one
    /// destination and at least one payment form; Aceptar and Rechazar need a focused pending row.
    /// </summary>
    private void ActualizarBotones()
    {
        var permitido = !_sinConexion && !_ocupado;
        // The property pattern fails on a null context, so Enviar stays disabled until a read
        // succeeds.
        btnEnviar.Enabled = permitido && _contexto is { IdTurno: not null, Destinos.Count: > 0, Formas.Count: > 0 };

        var enPor = RenglonPorRecibirActual() != null;
        btnAceptar.Enabled = permitido && enPor;
        btnRechazar.Enabled = permitido && enPor;

        // Reimprimir no necesita red; Cancelar sí, y solo si el pendiente es de esta caja.
        var elegido = TraspasoHistorialActual();
        btnReimprimir.Enabled = !_ocupado && elegido != null;
        btnCancelarTraspaso.Enabled = permitido && elegido != null
            && elegido.Estatus == "Pendiente"
            && _idCajaSesion is int idCaja && elegido.IdCajaOrigen == idCaja;

        // Cada pestaña trae su propio Actualizar y solo se apaga mientras ella misma está leyendo.
        btnActualizarEnviar.Enabled = !_ocupado && !LeyendoContexto;
        btnActualizarPorRecibir.Enabled = !_ocupado && !LeyendoPorRecibir;
    }

    /// <summary>
    /// Sets the wait cursor along with the flag; buttons are only recomputed while the window is
    /// alive.
    /// </summary>
    private void Ocupar(bool ocupado)
    {
        _ocupado = ocupado;
        UseWaitCursor = ocupado;
        if (Viva)
        {
            ActualizarBotones();
        }
    }

    /// <summary>
    /// El texto de un rechazo del servicio: el de saldo insuficiente sale sin importes cuando
    /// el corte a ciegas está puesto.
    /// </summary>
    private string TextoDe(TraspasoCajaReglas.Rechazo no)
    {
        // Only a "saldo_insuficiente" rejection under the blind cut is rewritten: its text is
        // taken from RechazoDe instead of the text the service returned.
        if (!_ocultaImportes || no.Codigo != "saldo_insuficiente")
        {
            return no.Texto;
        }
        return TraspasoCajaReglas.RechazoDe("saldo_insuficiente").Texto;
    }

    private void BtnEnviar_Click(object? sender, EventArgs e)
    {
        // Kept for the test harness, which waits on the last operation started.
        OperacionEnCurso = EnviarAsync();
    }

    private async Task EnviarAsync()
    {
        // A click during another operation, or without a context, does nothing.
        if (_ocupado || _contexto is not { } ctx)
        {
            return;
        }

        var destino = DestinoElegido();
        var forma = FormaElegida();
        if (destino is null)
        {
            Avisar("Traspaso entre cajas", "Elija la caja que recibe el dinero.");
            lueDestino.Focus();
            return;
        }
        if (forma is null)
        {
            Avisar("Traspaso entre cajas", "Elija la forma de pago del traspaso.");
            lueForma.Focus();
            return;
        }

        // The amount is not checked here: with zero or less no confirmation is asked and the
        // service's rejection is what the user sees.
        var monto = LeerMonto();
        var motivo = string.IsNullOrWhiteSpace(memoMotivo.Text) ? null : memoMotivo.Text.Trim();

        // The permission result goes to the service; when it is false no confirmation is asked
        // here and the request still reaches the service.
        var permiso = RoleGuard.RequirePermission(this, "FUNC_CAJA_TRASPASO_ENVIAR", null);
        if (permiso && monto > 0m && !Confirmar("Confirmar traspaso",
                $"¿Enviar {Dinero(monto)} en {forma.Nombre} a {destino.Texto}?\n\n"
                + (ctx.RequiereAceptacion ? "El dinero sale de esta caja cuando la caja destino lo acepte."
                                          : "El traspaso queda aceptado al enviarlo: el dinero pasa a la otra caja en este momento.")))
        {
            return;
        }

        // The key is captured before the worker starts; it stays the same until a send succeeds or
        // the service answers "operacion_distinta", so a retry after an unclear failure reuses it.
        var operacion = _idOperacion;
        // Rereading is the default; only a rejection that does not depend on the current state
        // skips it.
        var releer = true;
        Ocupar(true);
        try
        {
            TraspasoCajaService.Resultado respuesta;
            try
            {
                respuesta = await Task.Run(() =>
                {
                    AntesDeOperarParaPrueba?.Invoke();
                    return TraspasoCajaService.Enviar(permiso, operacion, destino.IdCaja, forma.IdFormaPago, monto, motivo);
                });
            }
            catch (Exception ex)
            {
                if (!Viva)
                {
                    return;
                }
                // When the call fails the key is kept and the method returns before the reread, so
                // a resend with the same data carries the same key.
                Diagnostico.ErroresUi.Mostrar(this, "FrmTraspasosCaja.Enviar",
                    "No se pudo confirmar si el traspaso se registró. Revise el Historial antes de volver a enviarlo: si lo vuelve a enviar sin cambiar nada, no se registra dos veces.", ex);
                return;
            }
            if (!Viva)
            {
                return;
            }
            if (respuesta.Rechazo is { } no)
            {
                // Con otra operación de por medio, el siguiente intento lleva una clave nueva.
                if (no.Codigo == "operacion_distinta")
                {
                    _idOperacion = Guid.NewGuid();
                }
                // The service rules decide whether the rejection reflects changed data worth
                // rereading.
                releer = TraspasoCajaReglas.NegativaDependeDelEstado(no.Codigo);
                Avisar("Traspaso no enviado", TextoDe(no));
            }
            else
            {
                var t = respuesta.Traspaso!;
                // A new key after success, so the next send is a separate transfer; the typed
                // amount and reason are cleared.
                _idOperacion = Guid.NewGuid();
                txtMonto.EditValue = null;
                memoMotivo.Text = "";
                Resultado($"{(respuesta.Repetido ? "Este envío ya estaba registrado: " : "Último envío: ")}" +
                          $"{t.Folio} · {Dinero(t.Monto)} en {t.FormaPago} a {t.Destino} — " +
                          (t.Estatus == "Pendiente"
                              ? "pendiente de que la caja destino lo acepte."
                              : t.Estatus == "Aceptado"
                                  ? "aceptado: el dinero ya cambió de caja."
                                  : $"{t.Estatus}."));
                // Un envío repetido solo se imprime si su comprobante nunca salió.
                if (!respuesta.Repetido || BitacoraImpresionService.VecesImpreso(
                        "TRASPASO_CAJA",
                        TraspasoCajaPrintService.FolioDeBitacora(t, ctx.IdCaja)) == 0)
                {
                    ImprimirComprobante(t, reimpresion: false);
                }
            }
        }
        finally
        {
            Ocupar(false);
        }

        // The reread happens after Ocupar(false), so the context runner is not started while the
        // window is busy.
        if (releer)
        {
            await RecargarAsync(contexto: true, porRecibir: false);
        }
    }

    /// <summary>
    /// A closed window skips the reread instead of starting a runner that would stop at once.
    /// </summary>
    private async Task RecargarAsync(bool contexto, bool porRecibir)
    {
        if (!Viva)
        {
            return;
        }
        await PedirLectura(contexto, porRecibir);
    }

    private void BtnAceptar_Click(object? sender, EventArgs e)
    {
        OperacionEnCurso = AceptarAsync();
    }

    private void BtnRechazar_Click(object? sender, EventArgs e)
    {
        OperacionEnCurso = RechazarAsync();
    }

    /// <summary>
    /// After a failed call an empty result makes both branches below skip, but the incoming list is
    /// still reread; the context is reread only after a successful accept.
    /// </summary>
    private async Task AceptarAsync()
    {
        if (_ocupado || RenglonPorRecibirActual() is not { } pr)
        {
            return;
        }

        // Without permission no confirmation is asked and the request still reaches the service
        // with the false flag.
        var permiso = RoleGuard.RequirePermission(this, "FUNC_CAJA_TRASPASO_RECIBIR", null);
        if (permiso && !Confirmar("Aceptar el traspaso",
                $"Confirme que contó {Dinero(pr.Monto)} en {pr.FormaPago} que envió {pr.Origen} (folio {pr.Folio}).\n\n"
                + "Si contó otra cantidad, no lo acepte: rechácelo con lo que contó y la caja que lo envió lo vuelve a mandar.\n\n¿Aceptar el traspaso?"))
        {
            return;
        }

        var aceptado = false;
        Ocupar(true);
        try
        {
            TraspasoCajaService.Resultado respuesta;
            try
            {
                respuesta = await Task.Run(() =>
                {
                    AntesDeOperarParaPrueba?.Invoke();
                    return TraspasoCajaService.Aceptar(permiso, pr.Traspaso.IdTraspasoCaja);
                });
            }
            catch (Exception ex)
            {
                if (!Viva)
                {
                    return;
                }
                Diagnostico.ErroresUi.Mostrar(this, "FrmTraspasosCaja.Aceptar",
                    "No se pudo confirmar si el traspaso quedó aceptado. Actualice la lista antes de volver a intentarlo: un traspaso ya aceptado no se acepta dos veces.", ex);
                respuesta = new TraspasoCajaService.Resultado(null, null, false);
            }
            if (!Viva)
            {
                return;
            }
            if (respuesta.Rechazo is { } no)
            {
                // Cuando el traspaso ya no se puede aceptar, se ofrece rechazarlo con ese mismo motivo.
                var texto = TextoDe(no);
                // For these three codes the reject prompt is offered with the rejection text as
                // the proposed reason; any other rejection is just shown.
                var ofrecer = no.Codigo == "turno_origen_cerrado"
                    || no.Codigo == "turno_origen_cambio"
                    || no.Codigo == "saldo_insuficiente";
                if (ofrecer)
                {
                    var motivo = PedirMotivo("Rechazar el traspaso",
                        $"El traspaso {pr.Folio} no se puede aceptar: {texto}.\n\n"
                        + "Escriba el motivo del rechazo (se propone el de arriba) o cancele para dejarlo pendiente.", texto);
                    if (motivo != null)
                    {
                        // The rejection runs while the window is still busy, inside this
                        // operation.
                        await ResolverRechazoEnCursoAsync(pr, permiso, motivo);
                    }
                }
                else
                {
                    Avisar("Traspaso no aceptado", texto);
                }
            }
            else if (respuesta.Traspaso is { } t)
            {
                aceptado = true;
                Resultado($"Aceptado: {t.Folio} · {Dinero(t.Monto)} en {t.FormaPago} de {t.Origen}.");
                ImprimirComprobante(t, reimpresion: false);
            }
        }
        finally
        {
            Ocupar(false);
        }

        // The context is reread only when money actually moved into this register.
        await RecargarAsync(contexto: aceptado, porRecibir: true);
    }

    /// <summary>
    /// Without permission no reason is prompted and an empty reason goes to the service with the
    /// false flag; a null reason from the prompt cancels without registering anything.
    /// </summary>
    private async Task RechazarAsync()
    {
        if (_ocupado || RenglonPorRecibirActual() is not { } pr)
        {
            return;
        }

        var permiso = RoleGuard.RequirePermission(this, "FUNC_CAJA_TRASPASO_RECIBIR", null);
        var motivo = permiso
            ? PedirMotivo("Rechazar el traspaso",
                $"Motivo del rechazo del traspaso {pr.Folio} por {Dinero(pr.Monto)} de {pr.Origen} (obligatorio). "
                + "Si se contó otra cantidad, escríbala: por ejemplo, «Se contaron $4,950.00».", "")
            : "";
        if (motivo == null)
        {
            return;
        }

        Ocupar(true);
        try
        {
            await ResolverRechazoEnCursoAsync(pr, permiso, motivo);
        }
        finally
        {
            Ocupar(false);
        }
        await RecargarAsync(contexto: false, porRecibir: true);
    }

    /// <summary>Registra el rechazo de un traspaso por recibir con el motivo dado.</summary>
    private async Task ResolverRechazoEnCursoAsync(RenglonPorRecibir pr, bool permiso, string motivo)
    {
        TraspasoCajaService.Resultado respuesta;
        try
        {
            respuesta = await Task.Run(() =>
            {
                AntesDeOperarParaPrueba?.Invoke();
                return TraspasoCajaService.Rechazar(permiso, pr.Traspaso.IdTraspasoCaja, motivo);
            });
        }
        catch (Exception ex)
        {
            if (!Viva)
            {
                return;
            }
            Diagnostico.ErroresUi.Mostrar(this, "FrmTraspasosCaja.Rechazar",
                "No se pudo confirmar si el traspaso quedó rechazado. Actualice la lista antes de volver a intentarlo.", ex);
            return;
        }
        if (!Viva)
        {
            return;
        }
        if (respuesta.Rechazo is { } no)
        {
            Avisar("Traspaso no rechazado", TextoDe(no));
            return;
        }
        // The confirmation shows the reason the service stored, falling back to the typed reason
        // when the service returned none.
        Resultado($"Rechazado: {pr.Folio} · {Dinero(pr.Monto)} de {pr.Origen}. " +
                  $"Motivo: {respuesta.Traspaso?.MotivoResolucion ?? motivo.Trim()}");
    }

    // -----------------------------------------------------------------------
    // Historial
    // -----------------------------------------------------------------------

    /// <summary>La dirección elegida en el combo, como la entiende el servicio.</summary>
    private string DireccionElegida() => Direcciones.Split('|')[Math.Clamp(_cboDireccion.SelectedIndex, 0, 2)];

    private string? EstatusElegido() => _cboEstatus.SelectedIndex > 0 ? Convert.ToString(_cboEstatus.SelectedItem, System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Builds one where clause for the sending side and one for the receiving side, and the service
    /// combines them according to the direction; an error building them shows in the grid's empty
    /// text instead of querying.
    /// </summary>
    private void ConsultarHistorial()
    {
        if (_consultando || !Viva)
        {
            return;
        }
        string filtro;
        DateTime desde, hasta;
        var estatus = EstatusElegido();
        try
        {
            filtro = TraspasoCajaService.FiltroPorDireccion(DireccionElegida(),
                _filtros.ConstruirWhere(TraspasoCajaService.ColumnasLadoOrigen),
                _filtros.ConstruirWhere(TraspasoCajaService.ColumnasLadoDestino));
            desde = _filtros.FechaDesde;
            hasta = _filtros.FechaHasta;
        }
        catch (Exception ex)
        {
            _textoVacioHistorial = TextoDeFalla(ex, "FrmTraspasosCaja.ConsultarHistorial");
            gridHistorial.DataSource = null;
            gvHistorial.Invalidate();
            return;
        }
        // Captured on the UI thread before starting, so the worker only sees plain values, not
        // controls.
        ConsultaEnCurso = ConsultarHistorialAsync(filtro, desde, hasta, estatus);
    }

    private async Task ConsultarHistorialAsync(string filtro, DateTime desde, DateTime hasta, string? estatus)
    {
        // The grid is cleared and shows "Consultando…" until the result arrives.
        _consultando = true;
        gridHistorial.DataSource = null;
        _textoVacioHistorial = "Consultando…";
        gvHistorial.Invalidate();
        ActualizarBotones();
        try
        {
            var lista = await Task.Run(() => TraspasoCajaService.Historial(filtro, desde, hasta, estatus));
            if (!Viva)
            {
                return;
            }
            // The policy is awaited after the data arrives and before painting, so a blind
            // register never shows the unfiltered reasons.
            await AplicarPoliticaCiegaAsync();
            if (!Viva)
            {
                return;
            }
            if (_ocultaImportes)
            {
                // El motivo de un rechazo por saldo puede llevar importes: a ciegas no se enseñan.
                lista = lista.Select(SinImportesEnElMotivo).ToList();
            }
            gvHistorial.BeginUpdate();
            try
            {
                // The grid is given its own list copy, not the service's.
                gridHistorial.DataSource = lista.ToList();
                GridViewHelper.AplicarTodasMejoras(gvHistorial);
                GridViewHelper.DejarTotalesSoloEn(gvHistorial, Array.Empty<string>());
            }
            finally
            {
                gvHistorial.EndUpdate();
            }
            // Recorded so a cancellation knows whether there is a query worth repeating.
            _historialConsultado = true;
            _textoVacioHistorial = "Sin traspasos con estos filtros en el periodo.";
        }
        catch (Exception ex)
        {
            if (!Viva)
            {
                return;
            }
            _textoVacioHistorial = TextoDeFalla(ex, "FrmTraspasosCaja.Historial");
            gridHistorial.DataSource = null;
        }
        finally
        {
            // Cleared in finally, so a failed query leaves the filters usable and VaciarHistorial
            // working again.
            _consultando = false;
            if (Viva)
            {
                gvHistorial.Invalidate();
                ActualizarBotones();
            }
        }
    }

    /// <summary>
    /// Los filtros son la consulta: tocar uno deja la grilla sin datos hasta volver a consultar.
    /// Mientras una consulta corre, no se vacía.
    /// </summary>
    private void VaciarHistorial()
    {
        // Skipped during a query, so filter changes then do not wipe the incoming result.
        if (_consultando || gridHistorial == null)
        {
            return;
        }
        gridHistorial.DataSource = null;
        _historialConsultado = false;
        _textoVacioHistorial = TextoHistorialSinConsultar;
        gvHistorial.Invalidate();
        ActualizarBotones();
    }

    /// <summary>
    /// History rows are the service records themselves, so a negative handle or any other row type
    /// gives null.
    /// </summary>
    private TraspasoCajaService.Traspaso? TraspasoHistorialActual()
    {
        return gvHistorial.FocusedRowHandle < 0
            ? null
            : gvHistorial.GetRow(gvHistorial.FocusedRowHandle) as TraspasoCajaService.Traspaso;
    }

    private void GvHistorial_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        ActualizarBotones();
    }

    private void BtnReimprimir_Click(object? sender, EventArgs e)
    {
        OperacionEnCurso = ReimprimirAsync();
    }

    private void BtnCancelarTraspaso_Click(object? sender, EventArgs e)
    {
        OperacionEnCurso = CancelarAsync();
    }

    /// <summary>
    /// Reimprime el comprobante del traspaso elegido en el Historial, marcado como reimpresión,
    /// sin tocar nada en la base. El comprobante sale de la copia en BD, no de los datos pintados.
    /// </summary>
    private async Task ReimprimirAsync()
    {
        // Does not require the network state flag; a read that fails under it is reported like any
        // other error.
        if (_ocupado || TraspasoHistorialActual() is not { } elegido)
        {
            return;
        }

        Ocupar(true);
        try
        {
            TraspasoCajaService.Traspaso? fresco;
            try
            {
                // The receipt is printed from a fresh read, not from the grid row, so it reflects
                // the stored data.
                fresco = await Task.Run(() => TraspasoCajaService.Obtener(elegido.IdTraspasoCaja));
            }
            catch (Exception ex)
            {
                if (!Viva)
                {
                    return;
                }
                Diagnostico.ErroresUi.Mostrar(this, "FrmTraspasosCaja.Reimprimir",
                    "No se pudo leer el traspaso " + elegido.Folio + " para reimprimirlo.", ex);
                return;
            }
            if (!Viva)
            {
                return;
            }

            if (fresco == null)
            {
                Avisar("Reimprimir", "El traspaso " + elegido.Folio + " ya no existe.");
                return;
            }

            ImprimirComprobante(fresco, reimpresion: true);
        }
        finally
        {
            Ocupar(false);
        }
    }

    /// <summary>
    /// Cancela un traspaso pendiente que envió esta caja (FUNC_CAJA_TRASPASO_ENVIAR), con
    /// motivo y sin mover dinero.
    /// </summary>
    private async Task CancelarAsync()
    {
        // Only the sending register can cancel, as enforced by ActualizarBotones; without
        // permission the service receives an empty reason and the false flag.
        if (_ocupado || TraspasoHistorialActual() is not { } elegido)
        {
            return;
        }

        var permiso = RoleGuard.RequirePermission(this, "FUNC_CAJA_TRASPASO_ENVIAR", null);
        var motivo = permiso
            ? PedirMotivo("Cancelar el traspaso",
                $"Motivo de la cancelación del traspaso {elegido.Folio} por {Dinero(elegido.Monto)} a {elegido.Destino} (obligatorio). "
                + "El dinero no se movió: lo apartado vuelve a estar disponible en esta caja.", "")
            : "";
        if (motivo == null)
        {
            return;
        }

        var mandado = false;
        Ocupar(true);
        try
        {
            TraspasoCajaService.Resultado respuesta;
            try
            {
                respuesta = await Task.Run(() =>
                {
                    AntesDeOperarParaPrueba?.Invoke();
                    return TraspasoCajaService.Cancelar(permiso, elegido.IdTraspasoCaja, motivo);
                });
            }
            catch (Exception ex)
            {
                if (!Viva)
                {
                    return;
                }
                Diagnostico.ErroresUi.Mostrar(this, "FrmTraspasosCaja.Cancelar",
                    "No se pudo confirmar si el traspaso quedó cancelado. Vuelva a consultar antes de intentarlo otra vez.", ex);
                return;
            }
            if (!Viva)
            {
                return;
            }
            if (respuesta.Rechazo is { } no)
            {
                Avisar("Traspaso no cancelado", TextoDe(no));
                return;
            }
            // Marked only after a confirmed cancellation; errors and rejections return early and
            // refresh nothing.
            mandado = true;
            Resultado($"Cancelado: {elegido.Folio} · {Dinero(elegido.Monto)} a {elegido.Destino}.");
        }
        finally
        {
            Ocupar(false);
        }

        if (!mandado || !Viva)
        {
            return;
        }

        // Se vuelve a consultar el historial y se espera antes de releer el contexto.
        if (_historialConsultado)
        {
            // The history is re-queried only if it had been queried; the awaited task is whatever
            // ConsultaEnCurso holds next, the new query when one starts, otherwise the last
            // finished one.
            _filtros.LanzarConsulta();
        }
        if (ConsultaEnCurso != null)
        {
            await ConsultaEnCurso;
        }
        // The context is reread last, so the amount released by the cancellation shows as
        // available again.
        await RecargarAsync(contexto: true, porRecibir: false);
    }

    /// <summary>
    /// El traspaso con el motivo de resolución sin importes, para el corte a ciegas.
    /// </summary>
    private static TraspasoCajaService.Traspaso SinImportesEnElMotivo(TraspasoCajaService.Traspaso t)
    {
        // A blank reason returns the same record; otherwise `with` yields a copy, and the record
        // shown in the grid keeps its value.
        return string.IsNullOrWhiteSpace(t.MotivoResolucion)
            ? t
            : t with { MotivoResolucion = TraspasoCajaReglas.MotivoResolucionSinImportes(t.MotivoResolucion) };
    }

    /// <summary>Imprime el comprobante; con el corte a ciegas, el motivo va sin importes.</summary>
    private void ImprimirComprobante(TraspasoCajaService.Traspaso t, bool reimpresion)
    {
        // A print failure never undoes a registration; the message tells the user whether it was a
        // reprint or a fresh transfer whose receipt can be reprinted from History.
        try
        {
            var fresco = _ocultaImportes ? SinImportesEnElMotivo(t) : t;
            new TraspasoCajaPrintService().Imprimir(fresco, reimpresion, false);
        }
        catch (Exception ex)
        {
            Diagnostico.ErroresUi.Mostrar(this, "FrmTraspasosCaja.Imprimir",
                reimpresion
                    ? "No se pudo reimprimir el comprobante del traspaso " + t.Folio + "."
                    : "El traspaso " + t.Folio + " SÍ quedó registrado; lo que no salió fue su comprobante. Reimprímalo desde la pestaña Historial.",
                ex);
        }
    }

    /// <summary>
    /// Both tabs show the same last result, so an accept or reject is visible from Enviar as well.
    /// </summary>
    private void Resultado(string texto)
    {
        _ultimoResultado = texto;
        lblUltimo.Text = texto;
        lblResultadoPorRecibir.Text = texto;
    }

    /// <summary>
    /// Warning-style box with a single OK button, owned by this window.
    /// </summary>
    private void AvisarConCuadro(string titulo, string texto)
        => XtraMessageBox.Show(this, texto, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// The default button is No, so Enter never confirms a transfer by accident.
    /// </summary>
    private bool ConfirmarConCuadro(string titulo, string texto)
        => XtraMessageBox.Show(this, texto, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
               MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>
    /// A null or DBNull answer means the box was canceled and gives null; anything else is
    /// converted and trimmed, so OK on a blank box gives an empty string.
    /// </summary>
    private string? PedirMotivoConCuadro(string titulo, string pregunta, string propuesto)
    {
        var memo = new MemoEdit();
        memo.Properties.MaxLength = 300;
        var dlg = new XtraInputBoxArgs { Caption = titulo, Prompt = pregunta, DefaultResponse = propuesto, Editor = memo };
        var resultado = XtraInputBox.Show(dlg);
        return resultado == null || resultado == DBNull.Value
            ? null
            : (Convert.ToString(resultado, System.Globalization.CultureInfo.CurrentCulture) ?? "").Trim();
    }

    /// <summary>
    /// Invariant culture keeps the output fixed regardless of the machine: 4950 gives "$4,950.00",
    /// and a negative value gets a leading minus.
    /// </summary>
    private static string Dinero(decimal d)
        => d.ToString("$#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    // ------------------------------------------------------------- diseño

    private System.ComponentModel.IContainer? components;
    private LabelControl lblCaja = null!;
    private LabelControl lblSinConexion = null!;
    private XtraTabControl tabs = null!;
    private XtraTabPage tabEnviar = null!;
    private XtraScrollableControl scrEnviar = null!;
    private TableLayoutPanel tlpEnviar = null!;
    private LabelControl lblOrigenCap = null!;
    private LabelControl lblOrigen = null!;
    private LabelControl lblDestinoCap = null!;
    private LookUpEdit lueDestino = null!;
    private LabelControl lblFormaCap = null!;
    private LookUpEdit lueForma = null!;
    private LabelControl lblDisponibleCap = null!;
    private LabelControl lblDisponible = null!;
    private LabelControl lblMontoCap = null!;
    private TextEdit txtMonto = null!;
    private LabelControl lblMotivoCap = null!;
    private MemoEdit memoMotivo = null!;
    private LabelControl lblAvisoEnviar = null!;
    private FlowLayoutPanel flpEnviar = null!;
    private SimpleButton btnEnviar = null!;
    private SimpleButton btnActualizarEnviar = null!;
    private LabelControl lblUltimo = null!;
    private XtraTabPage tabPorRecibir = null!;
    private GridControl gridPorRecibir = null!;
    private GridView gvPorRecibir = null!;
    private GridColumn colPrFolio = null!;
    private GridColumn colPrHace = null!;
    private GridColumn colPrOrigen = null!;
    private GridColumn colPrTiendaOrigen = null!;
    private GridColumn colPrForma = null!;
    private GridColumn colPrMonto = null!;
    private GridColumn colPrEnviadoPor = null!;
    private GridColumn colPrMotivo = null!;
    private FlowLayoutPanel flpPorRecibir = null!;
    private SimpleButton btnAceptar = null!;
    private SimpleButton btnRechazar = null!;
    private SimpleButton btnActualizarPorRecibir = null!;
    private LabelControl lblAvisoPorRecibir = null!;
    private LabelControl lblResultadoPorRecibir = null!;
    private XtraTabPage tabHistorial = null!;
    private GridControl gridHistorial = null!;
    private GridView gvHistorial = null!;
    private GridColumn colHFolio = null!;
    private GridColumn colHEstatus = null!;
    private GridColumn colHFechaRegistro = null!;
    private GridColumn colHOrigen = null!;
    private GridColumn colHTiendaOrigen = null!;
    private GridColumn colHDestino = null!;
    private GridColumn colHTiendaDestino = null!;
    private GridColumn colHForma = null!;
    private GridColumn colHMonto = null!;
    private GridColumn colHEnviadoPor = null!;
    private GridColumn colHResueltoPor = null!;
    private GridColumn colHFechaResolucion = null!;
    private GridColumn colHMotivo = null!;
    private GridColumn colHMotivoResolucion = null!;
    private GridColumn colHCanal = null!;
    private FlowLayoutPanel flpHistorial = null!;
    private SimpleButton btnReimprimir = null!;
    private SimpleButton btnCancelarTraspaso = null!;

    /// <summary>
    /// Only the designer's component container is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: the column field names must match the properties of RenglonPorRecibir and
    /// of the service's transfer record, and the payment combo's "DisponibleTexto" column is looked
    /// up by name elsewhere; the action buttons start disabled until ActualizarBotones runs.
    /// </summary>
    private void InitializeComponent()
    {
        lblCaja = new LabelControl();
        lblSinConexion = new LabelControl();
        tabs = new XtraTabControl();
        tabEnviar = new XtraTabPage();
        scrEnviar = new XtraScrollableControl();
        tlpEnviar = new TableLayoutPanel();
        lblOrigenCap = new LabelControl();
        lblOrigen = new LabelControl();
        lblDestinoCap = new LabelControl();
        lueDestino = new LookUpEdit();
        lblFormaCap = new LabelControl();
        lueForma = new LookUpEdit();
        lblDisponibleCap = new LabelControl();
        lblDisponible = new LabelControl();
        lblMontoCap = new LabelControl();
        txtMonto = new TextEdit();
        lblMotivoCap = new LabelControl();
        memoMotivo = new MemoEdit();
        lblAvisoEnviar = new LabelControl();
        flpEnviar = new FlowLayoutPanel();
        btnEnviar = new SimpleButton();
        btnActualizarEnviar = new SimpleButton();
        lblUltimo = new LabelControl();
        tabPorRecibir = new XtraTabPage();
        gridPorRecibir = new GridControl();
        gvPorRecibir = new GridView();
        colPrFolio = new GridColumn();
        colPrHace = new GridColumn();
        colPrOrigen = new GridColumn();
        colPrTiendaOrigen = new GridColumn();
        colPrForma = new GridColumn();
        colPrMonto = new GridColumn();
        colPrEnviadoPor = new GridColumn();
        colPrMotivo = new GridColumn();
        flpPorRecibir = new FlowLayoutPanel();
        btnAceptar = new SimpleButton();
        btnRechazar = new SimpleButton();
        btnActualizarPorRecibir = new SimpleButton();
        lblAvisoPorRecibir = new LabelControl();
        lblResultadoPorRecibir = new LabelControl();
        tabHistorial = new XtraTabPage();
        gridHistorial = new GridControl();
        gvHistorial = new GridView();
        colHFolio = new GridColumn();
        colHEstatus = new GridColumn();
        colHFechaRegistro = new GridColumn();
        colHOrigen = new GridColumn();
        colHTiendaOrigen = new GridColumn();
        colHDestino = new GridColumn();
        colHTiendaDestino = new GridColumn();
        colHForma = new GridColumn();
        colHMonto = new GridColumn();
        colHEnviadoPor = new GridColumn();
        colHResueltoPor = new GridColumn();
        colHFechaResolucion = new GridColumn();
        colHMotivo = new GridColumn();
        colHMotivoResolucion = new GridColumn();
        colHCanal = new GridColumn();
        flpHistorial = new FlowLayoutPanel();
        btnReimprimir = new SimpleButton();
        btnCancelarTraspaso = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
        tabs.SuspendLayout();
        tabEnviar.SuspendLayout();
        scrEnviar.SuspendLayout();
        tlpEnviar.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)lueDestino.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueForma.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtMonto.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).BeginInit();
        flpEnviar.SuspendLayout();
        tabPorRecibir.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridPorRecibir).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvPorRecibir).BeginInit();
        flpPorRecibir.SuspendLayout();
        tabHistorial.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridHistorial).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvHistorial).BeginInit();
        flpHistorial.SuspendLayout();
        SuspendLayout();
        //
        // lblCaja
        //
        lblCaja.Appearance.FontStyleDelta = FontStyle.Bold;
        lblCaja.Appearance.Options.UseFont = true;
        lblCaja.Appearance.Options.UseTextOptions = true;
        lblCaja.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblCaja.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblCaja.Dock = DockStyle.Top;
        lblCaja.Name = "lblCaja";
        lblCaja.Padding = new Padding(10, 8, 10, 6);
        lblCaja.TabIndex = 0;
        lblCaja.Text = "Leyendo la caja de esta sesión…";
        //
        // lblSinConexion
        //
        lblSinConexion.Appearance.Options.UseTextOptions = true;
        lblSinConexion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblSinConexion.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblSinConexion.Dock = DockStyle.Top;
        lblSinConexion.Name = "lblSinConexion";
        lblSinConexion.Padding = new Padding(10, 6, 10, 6);
        lblSinConexion.TabIndex = 1;
        lblSinConexion.Visible = false;
        //
        // tabs
        //
        tabs.Dock = DockStyle.Fill;
        tabs.Name = "tabs";
        tabs.SelectedTabPage = tabEnviar;
        tabs.TabIndex = 2;
        tabs.TabPages.AddRange(new XtraTabPage[] { tabEnviar, tabPorRecibir, tabHistorial });
        tabs.SelectedPageChanged += Tabs_SelectedPageChanged;
        //
        // tabEnviar
        //
        tabEnviar.Controls.Add(scrEnviar);
        tabEnviar.Name = "tabEnviar";
        tabEnviar.Text = "Enviar";
        //
        // scrEnviar
        //
        scrEnviar.AutoScroll = true;
        scrEnviar.Controls.Add(tlpEnviar);
        scrEnviar.Dock = DockStyle.Fill;
        scrEnviar.Name = "scrEnviar";
        scrEnviar.TabIndex = 0;
        //
        // tlpEnviar
        //
        tlpEnviar.AutoSize = true;
        tlpEnviar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpEnviar.ColumnCount = 2;
        tlpEnviar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpEnviar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpEnviar.Controls.Add(lblOrigenCap, 0, 0);
        tlpEnviar.Controls.Add(lblOrigen, 1, 0);
        tlpEnviar.Controls.Add(lblDestinoCap, 0, 1);
        tlpEnviar.Controls.Add(lueDestino, 1, 1);
        tlpEnviar.Controls.Add(lblFormaCap, 0, 2);
        tlpEnviar.Controls.Add(lueForma, 1, 2);
        tlpEnviar.Controls.Add(lblDisponibleCap, 0, 3);
        tlpEnviar.Controls.Add(lblDisponible, 1, 3);
        tlpEnviar.Controls.Add(lblMontoCap, 0, 4);
        tlpEnviar.Controls.Add(txtMonto, 1, 4);
        tlpEnviar.Controls.Add(lblMotivoCap, 0, 5);
        tlpEnviar.Controls.Add(memoMotivo, 1, 5);
        tlpEnviar.Controls.Add(lblAvisoEnviar, 0, 6);
        tlpEnviar.Controls.Add(flpEnviar, 0, 7);
        tlpEnviar.Controls.Add(lblUltimo, 0, 8);
        tlpEnviar.Dock = DockStyle.Top;
        tlpEnviar.Name = "tlpEnviar";
        tlpEnviar.Padding = new Padding(10, 10, 10, 10);
        tlpEnviar.RowCount = 9;
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpEnviar.Size = new Size(600, 330);
        tlpEnviar.TabIndex = 0;
        //
        // lblOrigenCap
        //
        lblOrigenCap.Anchor = AnchorStyles.Left;
        lblOrigenCap.Margin = new Padding(3, 6, 10, 6);
        lblOrigenCap.Name = "lblOrigenCap";
        lblOrigenCap.TabIndex = 0;
        lblOrigenCap.Text = "Envía:";
        //
        // lblOrigen
        //
        lblOrigen.Appearance.Options.UseTextOptions = true;
        lblOrigen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblOrigen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblOrigen.Dock = DockStyle.Fill;
        lblOrigen.Margin = new Padding(3, 6, 3, 6);
        lblOrigen.Name = "lblOrigen";
        lblOrigen.TabIndex = 1;
        lblOrigen.Text = "—";
        //
        // lblDestinoCap
        //
        lblDestinoCap.Anchor = AnchorStyles.Left;
        lblDestinoCap.Margin = new Padding(3, 6, 10, 6);
        lblDestinoCap.Name = "lblDestinoCap";
        lblDestinoCap.TabIndex = 2;
        lblDestinoCap.Text = "Caja destino:";
        //
        // lueDestino
        //
        lueDestino.Dock = DockStyle.Fill;
        lueDestino.Margin = new Padding(3, 4, 3, 4);
        lueDestino.Name = "lueDestino";
        lueDestino.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        lueDestino.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
        {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Caja"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Tienda", "Tienda"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Turno", "Turno")
        });
        lueDestino.Properties.DisplayMember = "Texto";
        lueDestino.Properties.NullText = TextoElijaDestino;
        lueDestino.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        lueDestino.Properties.ValueMember = "IdCaja";
        lueDestino.Size = new Size(400, 22);
        lueDestino.TabIndex = 3;
        //
        // lblFormaCap
        //
        lblFormaCap.Anchor = AnchorStyles.Left;
        lblFormaCap.Margin = new Padding(3, 6, 10, 6);
        lblFormaCap.Name = "lblFormaCap";
        lblFormaCap.TabIndex = 4;
        lblFormaCap.Text = "Forma de pago:";
        //
        // lueForma
        //
        lueForma.Dock = DockStyle.Fill;
        lueForma.Margin = new Padding(3, 4, 3, 4);
        lueForma.Name = "lueForma";
        lueForma.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        lueForma.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
        {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Forma de pago"),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("DisponibleTexto", "Disponible")
        });
        lueForma.Properties.DisplayMember = "Nombre";
        lueForma.Properties.NullText = "(Elija la forma de pago)";
        lueForma.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
        lueForma.Properties.ValueMember = "IdFormaPago";
        lueForma.Size = new Size(400, 22);
        lueForma.TabIndex = 5;
        lueForma.EditValueChanged += LueForma_EditValueChanged;
        //
        // lblDisponibleCap
        //
        lblDisponibleCap.Anchor = AnchorStyles.Left;
        lblDisponibleCap.Margin = new Padding(3, 6, 10, 6);
        lblDisponibleCap.Name = "lblDisponibleCap";
        lblDisponibleCap.TabIndex = 6;
        lblDisponibleCap.Text = "Disponible:";
        //
        // lblDisponible
        //
        lblDisponible.Appearance.FontSizeDelta = 2;
        lblDisponible.Appearance.FontStyleDelta = FontStyle.Bold;
        lblDisponible.Appearance.Options.UseFont = true;
        lblDisponible.Appearance.Options.UseTextOptions = true;
        lblDisponible.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblDisponible.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblDisponible.Dock = DockStyle.Fill;
        lblDisponible.Margin = new Padding(3, 6, 3, 6);
        lblDisponible.Name = "lblDisponible";
        lblDisponible.TabIndex = 7;
        lblDisponible.Text = "—";
        //
        // lblMontoCap
        //
        lblMontoCap.Anchor = AnchorStyles.Left;
        lblMontoCap.Margin = new Padding(3, 6, 10, 6);
        lblMontoCap.Name = "lblMontoCap";
        lblMontoCap.TabIndex = 8;
        lblMontoCap.Text = "Monto:";
        //
        // txtMonto
        //
        txtMonto.Anchor = AnchorStyles.Left;
        txtMonto.Margin = new Padding(3, 4, 3, 4);
        txtMonto.Name = "txtMonto";
        txtMonto.Properties.Appearance.FontSizeDelta = 2;
        txtMonto.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
        txtMonto.Properties.Appearance.Options.UseFont = true;
        txtMonto.Properties.Mask.EditMask = "n2";
        txtMonto.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
        txtMonto.Properties.Mask.UseMaskAsDisplayFormat = true;
        txtMonto.Size = new Size(180, 28);
        txtMonto.TabIndex = 9;
        //
        // lblMotivoCap
        //
        lblMotivoCap.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        lblMotivoCap.Margin = new Padding(3, 8, 10, 6);
        lblMotivoCap.Name = "lblMotivoCap";
        lblMotivoCap.TabIndex = 10;
        lblMotivoCap.Text = "Motivo (opcional):";
        //
        // memoMotivo
        //
        memoMotivo.Dock = DockStyle.Fill;
        memoMotivo.Margin = new Padding(3, 4, 3, 4);
        memoMotivo.MinimumSize = new Size(0, 56);
        memoMotivo.Name = "memoMotivo";
        memoMotivo.Properties.MaxLength = 300;
        memoMotivo.Size = new Size(400, 56);
        memoMotivo.TabIndex = 11;
        //
        // lblAvisoEnviar
        //
        lblAvisoEnviar.Appearance.Options.UseTextOptions = true;
        lblAvisoEnviar.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAvisoEnviar.AutoSizeMode = LabelAutoSizeMode.Vertical;
        tlpEnviar.SetColumnSpan(lblAvisoEnviar, 2);
        lblAvisoEnviar.Dock = DockStyle.Fill;
        lblAvisoEnviar.Margin = new Padding(3, 8, 3, 4);
        lblAvisoEnviar.Name = "lblAvisoEnviar";
        lblAvisoEnviar.TabIndex = 12;
        //
        // flpEnviar
        //
        flpEnviar.AutoSize = true;
        flpEnviar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpEnviar.SetColumnSpan(flpEnviar, 2);
        flpEnviar.Controls.Add(btnEnviar);
        flpEnviar.Controls.Add(btnActualizarEnviar);
        flpEnviar.Dock = DockStyle.Fill;
        flpEnviar.FlowDirection = FlowDirection.RightToLeft;
        flpEnviar.Margin = new Padding(0, 6, 0, 0);
        flpEnviar.Name = "flpEnviar";
        flpEnviar.TabIndex = 13;
        //
        // btnEnviar
        //
        btnEnviar.Enabled = false;
        btnEnviar.Name = "btnEnviar";
        btnEnviar.Size = new Size(150, 36);
        btnEnviar.TabIndex = 0;
        btnEnviar.Text = "Enviar";
        btnEnviar.Click += BtnEnviar_Click;
        //
        // btnActualizarEnviar
        //
        btnActualizarEnviar.Name = "btnActualizarEnviar";
        btnActualizarEnviar.Size = new Size(150, 36);
        btnActualizarEnviar.TabIndex = 1;
        btnActualizarEnviar.Text = "Actualizar";
        btnActualizarEnviar.Click += BtnActualizarEnviar_Click;
        //
        // lblUltimo
        //
        lblUltimo.Appearance.Options.UseTextOptions = true;
        lblUltimo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblUltimo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        tlpEnviar.SetColumnSpan(lblUltimo, 2);
        lblUltimo.Dock = DockStyle.Fill;
        lblUltimo.Margin = new Padding(3, 8, 3, 4);
        lblUltimo.Name = "lblUltimo";
        lblUltimo.TabIndex = 14;
        //
        // tabPorRecibir
        //
        tabPorRecibir.Controls.Add(gridPorRecibir);
        tabPorRecibir.Controls.Add(lblResultadoPorRecibir);
        tabPorRecibir.Controls.Add(flpPorRecibir);
        tabPorRecibir.Controls.Add(lblAvisoPorRecibir);
        tabPorRecibir.Name = "tabPorRecibir";
        tabPorRecibir.Text = "Por recibir";
        //
        // gridPorRecibir
        //
        gridPorRecibir.Dock = DockStyle.Fill;
        gridPorRecibir.MainView = gvPorRecibir;
        gridPorRecibir.Name = "gridPorRecibir";
        gridPorRecibir.TabIndex = 0;
        gridPorRecibir.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPorRecibir });
        //
        // gvPorRecibir
        //
        gvPorRecibir.Columns.AddRange(new GridColumn[]
        {
            colPrFolio, colPrHace, colPrOrigen, colPrTiendaOrigen, colPrForma, colPrMonto, colPrEnviadoPor, colPrMotivo
        });
        gvPorRecibir.GridControl = gridPorRecibir;
        gvPorRecibir.Name = "gvPorRecibir";
        gvPorRecibir.OptionsBehavior.Editable = false;
        gvPorRecibir.OptionsSelection.MultiSelect = false;
        gvPorRecibir.OptionsView.ShowGroupPanel = false;
        gvPorRecibir.FocusedRowChanged += GvPorRecibir_FocusedRowChanged;
        gvPorRecibir.CustomDrawEmptyForeground += GvPorRecibir_CustomDrawEmptyForeground;
        //
        // colPrFolio
        //
        colPrFolio.Caption = "Folio";
        colPrFolio.FieldName = "Folio";
        colPrFolio.Name = "colPrFolio";
        colPrFolio.Visible = true;
        colPrFolio.VisibleIndex = 0;
        //
        // colPrHace
        //
        colPrHace.Caption = "Hace";
        colPrHace.FieldName = "Hace";
        colPrHace.Name = "colPrHace";
        colPrHace.Visible = true;
        colPrHace.VisibleIndex = 1;
        //
        // colPrOrigen
        //
        colPrOrigen.Caption = "Caja que envía";
        colPrOrigen.FieldName = "Origen";
        colPrOrigen.Name = "colPrOrigen";
        colPrOrigen.Visible = true;
        colPrOrigen.VisibleIndex = 2;
        //
        // colPrTiendaOrigen
        //
        colPrTiendaOrigen.Caption = "Tienda que envía";
        colPrTiendaOrigen.FieldName = "TiendaOrigen";
        colPrTiendaOrigen.Name = "colPrTiendaOrigen";
        colPrTiendaOrigen.Visible = true;
        colPrTiendaOrigen.VisibleIndex = 3;
        //
        // colPrForma
        //
        colPrForma.Caption = "Forma de pago";
        colPrForma.FieldName = "FormaPago";
        colPrForma.Name = "colPrForma";
        colPrForma.Visible = true;
        colPrForma.VisibleIndex = 4;
        //
        // colPrMonto
        //
        colPrMonto.Caption = "Monto";
        colPrMonto.FieldName = "Monto";
        colPrMonto.Name = "colPrMonto";
        colPrMonto.Visible = true;
        colPrMonto.VisibleIndex = 5;
        //
        // colPrEnviadoPor
        //
        colPrEnviadoPor.Caption = "Envió";
        colPrEnviadoPor.FieldName = "EnviadoPor";
        colPrEnviadoPor.Name = "colPrEnviadoPor";
        colPrEnviadoPor.Visible = true;
        colPrEnviadoPor.VisibleIndex = 6;
        //
        // colPrMotivo
        //
        colPrMotivo.Caption = "Motivo";
        colPrMotivo.FieldName = "Motivo";
        colPrMotivo.Name = "colPrMotivo";
        colPrMotivo.Visible = true;
        colPrMotivo.VisibleIndex = 7;
        //
        // flpPorRecibir
        //
        flpPorRecibir.AutoSize = true;
        flpPorRecibir.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpPorRecibir.Controls.Add(btnAceptar);
        flpPorRecibir.Controls.Add(btnRechazar);
        flpPorRecibir.Controls.Add(btnActualizarPorRecibir);
        flpPorRecibir.Dock = DockStyle.Bottom;
        flpPorRecibir.Name = "flpPorRecibir";
        flpPorRecibir.Padding = new Padding(6, 4, 6, 4);
        flpPorRecibir.TabIndex = 1;
        //
        // btnAceptar
        //
        btnAceptar.Enabled = false;
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new Size(150, 36);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Aceptar";
        btnAceptar.Click += BtnAceptar_Click;
        //
        // btnRechazar
        //
        btnRechazar.Enabled = false;
        btnRechazar.Name = "btnRechazar";
        btnRechazar.Size = new Size(150, 36);
        btnRechazar.TabIndex = 1;
        btnRechazar.Text = "Rechazar…";
        btnRechazar.Click += BtnRechazar_Click;
        //
        // btnActualizarPorRecibir
        //
        btnActualizarPorRecibir.Name = "btnActualizarPorRecibir";
        btnActualizarPorRecibir.Size = new Size(150, 36);
        btnActualizarPorRecibir.TabIndex = 2;
        btnActualizarPorRecibir.Text = "Actualizar";
        btnActualizarPorRecibir.Click += BtnActualizarPorRecibir_Click;
        //
        // lblAvisoPorRecibir
        //
        lblAvisoPorRecibir.Appearance.Options.UseTextOptions = true;
        lblAvisoPorRecibir.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAvisoPorRecibir.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAvisoPorRecibir.Dock = DockStyle.Top;
        lblAvisoPorRecibir.Name = "lblAvisoPorRecibir";
        lblAvisoPorRecibir.Padding = new Padding(10, 8, 10, 6);
        lblAvisoPorRecibir.TabIndex = 2;
        lblAvisoPorRecibir.Text = "Lo que otras cajas le enviaron a esta caja. Cuente el dinero antes de aceptarlo: si no coincide, rechácelo con lo que contó (por ejemplo, «Se contaron $4,950.00») y la caja que lo envió lo vuelve a mandar por esa cantidad.";
        //
        // lblResultadoPorRecibir
        //
        lblResultadoPorRecibir.Appearance.Options.UseTextOptions = true;
        lblResultadoPorRecibir.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblResultadoPorRecibir.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResultadoPorRecibir.Dock = DockStyle.Bottom;
        lblResultadoPorRecibir.Name = "lblResultadoPorRecibir";
        lblResultadoPorRecibir.Padding = new Padding(10, 4, 10, 2);
        lblResultadoPorRecibir.TabIndex = 3;
        //
        // tabHistorial
        //
        tabHistorial.Controls.Add(gridHistorial);
        tabHistorial.Controls.Add(flpHistorial);
        tabHistorial.Name = "tabHistorial";
        tabHistorial.Text = "Historial";
        //
        // gridHistorial
        //
        gridHistorial.Dock = DockStyle.Fill;
        gridHistorial.MainView = gvHistorial;
        gridHistorial.Name = "gridHistorial";
        gridHistorial.TabIndex = 0;
        gridHistorial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvHistorial });
        //
        // gvHistorial
        //
        gvHistorial.Columns.AddRange(new GridColumn[]
        {
            colHFolio, colHEstatus, colHFechaRegistro, colHOrigen, colHTiendaOrigen, colHDestino, colHTiendaDestino,
            colHForma, colHMonto, colHEnviadoPor, colHResueltoPor, colHFechaResolucion, colHMotivo,
            colHMotivoResolucion, colHCanal
        });
        gvHistorial.GridControl = gridHistorial;
        gvHistorial.Name = "gvHistorial";
        gvHistorial.OptionsBehavior.Editable = false;
        gvHistorial.OptionsSelection.MultiSelect = false;
        gvHistorial.OptionsView.ShowGroupPanel = false;
        gvHistorial.FocusedRowChanged += GvHistorial_FocusedRowChanged;
        gvHistorial.CustomDrawEmptyForeground += GvHistorial_CustomDrawEmptyForeground;
        //
        // colHFolio
        //
        colHFolio.Caption = "Folio";
        colHFolio.FieldName = "Folio";
        colHFolio.Name = "colHFolio";
        colHFolio.Visible = true;
        colHFolio.VisibleIndex = 0;
        //
        // colHEstatus
        //
        colHEstatus.Caption = "Estatus";
        colHEstatus.FieldName = "Estatus";
        colHEstatus.Name = "colHEstatus";
        colHEstatus.Visible = true;
        colHEstatus.VisibleIndex = 1;
        //
        // colHFechaRegistro
        //
        colHFechaRegistro.Caption = "Fecha y hora";
        colHFechaRegistro.FieldName = "FechaRegistro";
        colHFechaRegistro.Name = "colHFechaRegistro";
        colHFechaRegistro.Visible = true;
        colHFechaRegistro.VisibleIndex = 2;
        //
        // colHOrigen
        //
        colHOrigen.Caption = "Caja que envía";
        colHOrigen.FieldName = "Origen";
        colHOrigen.Name = "colHOrigen";
        colHOrigen.Visible = true;
        colHOrigen.VisibleIndex = 3;
        //
        // colHTiendaOrigen
        //
        colHTiendaOrigen.Caption = "Tienda que envía";
        colHTiendaOrigen.FieldName = "TiendaOrigen";
        colHTiendaOrigen.Name = "colHTiendaOrigen";
        colHTiendaOrigen.Visible = true;
        colHTiendaOrigen.VisibleIndex = 4;
        //
        // colHDestino
        //
        colHDestino.Caption = "Caja que recibe";
        colHDestino.FieldName = "Destino";
        colHDestino.Name = "colHDestino";
        colHDestino.Visible = true;
        colHDestino.VisibleIndex = 5;
        //
        // colHTiendaDestino
        //
        colHTiendaDestino.Caption = "Tienda que recibe";
        colHTiendaDestino.FieldName = "TiendaDestino";
        colHTiendaDestino.Name = "colHTiendaDestino";
        colHTiendaDestino.Visible = true;
        colHTiendaDestino.VisibleIndex = 6;
        //
        // colHForma
        //
        colHForma.Caption = "Forma de pago";
        colHForma.FieldName = "FormaPago";
        colHForma.Name = "colHForma";
        colHForma.Visible = true;
        colHForma.VisibleIndex = 7;
        //
        // colHMonto
        //
        colHMonto.Caption = "Monto";
        colHMonto.FieldName = "Monto";
        colHMonto.Name = "colHMonto";
        colHMonto.Visible = true;
        colHMonto.VisibleIndex = 8;
        //
        // colHEnviadoPor
        //
        colHEnviadoPor.Caption = "Envió";
        colHEnviadoPor.FieldName = "EnviadoPor";
        colHEnviadoPor.Name = "colHEnviadoPor";
        colHEnviadoPor.Visible = true;
        colHEnviadoPor.VisibleIndex = 9;
        //
        // colHResueltoPor
        //
        colHResueltoPor.Caption = "Resolvió";
        colHResueltoPor.FieldName = "ResueltoPor";
        colHResueltoPor.Name = "colHResueltoPor";
        colHResueltoPor.Visible = true;
        colHResueltoPor.VisibleIndex = 10;
        //
        // colHFechaResolucion
        //
        colHFechaResolucion.Caption = "Resuelto (fecha y hora)";
        colHFechaResolucion.FieldName = "FechaResolucion";
        colHFechaResolucion.Name = "colHFechaResolucion";
        colHFechaResolucion.Visible = true;
        colHFechaResolucion.VisibleIndex = 11;
        //
        // colHMotivo
        //
        colHMotivo.Caption = "Motivo del envío";
        colHMotivo.FieldName = "Motivo";
        colHMotivo.Name = "colHMotivo";
        colHMotivo.Visible = true;
        colHMotivo.VisibleIndex = 12;
        //
        // colHMotivoResolucion
        //
        colHMotivoResolucion.Caption = "Motivo del rechazo o la cancelación";
        colHMotivoResolucion.FieldName = "MotivoResolucion";
        colHMotivoResolucion.Name = "colHMotivoResolucion";
        colHMotivoResolucion.Visible = true;
        colHMotivoResolucion.VisibleIndex = 13;
        //
        // colHCanal
        //
        colHCanal.Caption = "Canal";
        colHCanal.FieldName = "Canal";
        colHCanal.Name = "colHCanal";
        colHCanal.Visible = true;
        colHCanal.VisibleIndex = 14;
        //
        // flpHistorial
        //
        flpHistorial.AutoSize = true;
        flpHistorial.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpHistorial.Controls.Add(btnReimprimir);
        flpHistorial.Controls.Add(btnCancelarTraspaso);
        flpHistorial.Dock = DockStyle.Bottom;
        flpHistorial.Name = "flpHistorial";
        flpHistorial.Padding = new Padding(6, 4, 6, 4);
        flpHistorial.TabIndex = 1;
        //
        // btnReimprimir
        //
        btnReimprimir.Enabled = false;
        btnReimprimir.Name = "btnReimprimir";
        btnReimprimir.Size = new Size(150, 36);
        btnReimprimir.TabIndex = 0;
        btnReimprimir.Text = "Reimprimir";
        btnReimprimir.Click += BtnReimprimir_Click;
        //
        // btnCancelarTraspaso
        //
        btnCancelarTraspaso.Enabled = false;
        btnCancelarTraspaso.Name = "btnCancelarTraspaso";
        btnCancelarTraspaso.Size = new Size(190, 36);
        btnCancelarTraspaso.TabIndex = 1;
        btnCancelarTraspaso.Text = "Cancelar el traspaso…";
        btnCancelarTraspaso.Click += BtnCancelarTraspaso_Click;
        //
        // FrmTraspasosCaja
        //
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(900, 600);
        Controls.Add(tabs);
        Controls.Add(lblSinConexion);
        Controls.Add(lblCaja);
        KeyPreview = true;
        MinimumSize = new Size(480, 360);
        Name = "FrmTraspasosCaja";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Traspasos entre cajas";
        FormClosing += FrmTraspasosCaja_FormClosing;
        FormClosed += FrmTraspasosCaja_FormClosed;
        Load += FrmTraspasosCaja_Load;
        KeyDown += FrmTraspasosCaja_KeyDown;
        ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
        tabs.ResumeLayout(false);
        tabEnviar.ResumeLayout(false);
        scrEnviar.ResumeLayout(false);
        scrEnviar.PerformLayout();
        tlpEnviar.ResumeLayout(false);
        tlpEnviar.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)lueDestino.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueForma.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtMonto.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).EndInit();
        flpEnviar.ResumeLayout(false);
        tabPorRecibir.ResumeLayout(false);
        tabPorRecibir.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridPorRecibir).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvPorRecibir).EndInit();
        flpPorRecibir.ResumeLayout(false);
        tabHistorial.ResumeLayout(false);
        tabHistorial.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)gridHistorial).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvHistorial).EndInit();
        flpHistorial.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>Filas de los combos.</summary>
    private sealed record DestinoFila(int IdCaja, string Nombre, string Tienda, string Turno, string Texto, bool TurnoAbierto);

    /// <summary>
    /// Disponible feeds the available label while DisponibleTexto feeds the combo column, so the
    /// blind cut can hide one without touching the other.
    /// </summary>
    private sealed record FormaFila(int IdFormaPago, string Nombre, decimal Disponible, string DisponibleTexto, bool EsEfectivo);

    /// <summary>
    /// Property names match the FieldName of each incoming-list column; Folio is also the key used
    /// to restore focus after a reload.
    /// </summary>
    internal sealed class RenglonPorRecibir
    {
        public string Folio { get; init; } = "";
        public decimal Monto { get; init; }
        public string Hace { get; init; } = "";
        public string Origen { get; init; } = "";
        public string TiendaOrigen { get; init; } = "";
        public string FormaPago { get; init; } = "";
        public string EnviadoPor { get; init; } = "";
        public string? Motivo { get; init; }
        /// <summary>
        /// The full service record behind the row, used for the transfer's id when accepting or
        /// rejecting.
        /// </summary>
        internal TraspasoCajaService.Traspaso Traspaso { get; init; } = null!;
    }
}
