/*
 * Shows two kinds of production in one grid: the store's production records and the production
 * module's orders. Each row has a detail level with its products, and the user can reprint, save a
 * PDF, cancel a record or regenerate accounting entries. Load checks the opening permission and
 * probes the schema; if either fails, Negar queues the close and nothing else is set up. The
 * filter bar's Consultar event builds a Consulta snapshot, Leer reads the data in the background,
 * and Enlazar binds the result. The flags _consultando and _operando are shared by all actions and
 * gate every button through PintarBotones. Cancelling runs in the background and then repeats the
 * last query, while regenerating entries runs on the UI thread under a wait cursor.
 */
using System.ComponentModel;
using System.Data;
using Microsoft.Data.SqlClient;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Consultas;
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Sincronizacion;

namespace IxriZo.Produccion;

/// <summary>
/// Producción por documento: los registros de producción de la tienda y las órdenes del
/// módulo de producción como UN solo listado, con su detalle de productos por cada uno.
///
/// Desde aquí se reimprime, se guarda el PDF, se cancela un registro y se regeneran sus pólizas.
///
/// Una sola rutina de consulta: <c>ProduccionDocumentoConsultaSql</c>.
/// </summary>
public class FrmProduccionPorDocumento : XtraForm, Security.IAperturaAutorizada
{
     // Abrir esta ventana siempre pide consultar; las operaciones internas vuelven a exigir el permiso.
     string Security.IAperturaAutorizada.PermisoAutorizadoAlAbrir { get; set; }

    private const string Titulo = "Producción por documento";
    private const string TextoInicial = "Elija los filtros y presione Consultar.";

    /// <summary>
    /// Shown by SondaEsquema.Avisar when the Load probe reports the schema as unavailable; the
    /// window then closes through Negar.
    /// </summary>
    private const string TextoSinEsquema =
        "Esta base todavía no tiene las órdenes de producción: aplique las migraciones (Administración → Verificar y reparar tablas) y vuelva a abrir esta ventana.";

    /// <summary>
    /// Assigned in ConfigurarUi, which the constructor calls right after InitializeComponent, so
    /// every handler sees a mounted bar.
    /// </summary>
    private IxriZo.Consultas.FiltroMovimientosBar _filtros = null!;
    private SegundoPlanoUi _segundoPlano = null!;
    /// <summary>
    /// Read once in Load, and _esquemaLeido becomes true only after the probe succeeds, so
    /// Consultar never builds SQL from an unprobed schema, including when Load denied the window.
    /// </summary>
    private ProduccionDocumentoConsultaSql.Esquema _esquema;
    private bool _esquemaLeido;
    // La ventana se rehusó al abrir: ningún callback vuelve a tocarla.
    private bool _negada;
    /// <summary>
    /// Incremented with Interlocked in Leer, which runs in the background, and read with Volatile
    /// by ConsultasRealizadas, so tests see a current count across threads.
    /// </summary>
    private int _consultas;
    /// <summary>
    /// True from ConsultarEnSegundoPlano until FinDeConsulta. While set, Consultar, Limpiar, cancel
    /// and regenerate return early and PintarBotones disables every button.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// The last query that bound without error. A finished cancellation repeats it; FalloDeConsulta
    /// and Limpiar clear it so a failed or cleared listing is never repeated.
    /// </summary>
    private Consulta? _ultima;
    // Mientras corre la cancelación no se consulta ni se cancela otra vez, y el cierre se bloquea.
    private bool _operando;
    /// <summary>
    /// Folio of the record being cancelled; only the FormClosing message reads it.
    /// </summary>
    private string _cancelando = "";
    /// <summary>
    /// Drawn by gv_CustomDrawEmptyForeground over an empty grid, so it switches among the initial
    /// hint, the no-data text and the failure text as queries run.
    /// </summary>
    private string _textoVacio = TextoInicial;

    // Testigos para las pruebas. Solo lectura: ninguno cambia el estado de la ventana.
    internal int ConsultasRealizadas => Volatile.Read(ref _consultas);
    /// <summary>
    /// Set by Consultar and by the repeat after a cancellation, so a test can await whichever query
    /// started last.
    /// </summary>
    internal Task? ConsultaEnCurso { get; private set; }

    /// <summary>
    /// Testigo para las pruebas: la operación ya pedida que sigue en curso. Solo lectura.
    /// </summary>
    internal Task? OperacionEnCurso { get; private set; }
    internal FiltroMovimientosBar Filtros => _filtros;
    internal DevExpress.XtraGrid.Views.Grid.GridView VistaDocumentos => gvDocumentos;
    internal string TextoVacio => _textoVacio;
    internal string TextoResumen => lblResumen.Text;

    /// <summary>Testigos de los botones. Solo lectura: ninguno cambia el estado de la ventana.</summary>
    internal SimpleButton BotonReimprimir => btnReimprimir;
    internal SimpleButton BotonGuardarPdf => btnGuardarPdf;
    internal SimpleButton BotonCancelarDocumento => btnCancelarDocumento;
    internal SimpleButton BotonRegenerarPoliza => btnRegenerarPoliza;

    /// <summary>
    /// El aviso queda a la vista cuando la caja trabaja sin conexión,
    /// y los dos botones que escriben se encienden solo con conexión.
    /// </summary>
    internal bool AvisoSinConexionVisible => _sinConexion && lblSinConexion.Visible;
    internal string TextoSinConexionVentana => lblSinConexion.Text;

    /// <summary>
    /// Placed in lblSinConexion by ConfigurarUi; only its visibility changes afterwards, in
    /// PintarBotones, following _sinConexion.
    /// </summary>
    internal const string TextoSinConexion =
        "La caja trabaja sin conexión con el servidor central: cancelar un documento de " +
        "producción y regenerar sus pólizas se hace solo con conexión, porque ni el " +
        "documento ni el libro de pólizas viajan a la central con la sincronización. " +
        "Consultar, reimprimir y guardar el PDF siguen disponibles; los dos botones se " +
        "encienden en cuanto regrese la conexión.";

    /// <summary>
    /// Refreshed from DocumentoProduccionService.SinConexionCentral at Load, on every mode change,
    /// on every activation and again at the start of cancel and regenerate, so a stale value never
    /// lets a writing action through.
    /// </summary>
    private bool _sinConexion;
    /// <summary>
    /// Becomes true only once Load subscribes to ConexionRouter.ModoCambiado. FormClosed therefore
    /// unsubscribes only what was subscribed, and Activated does nothing on a denied window.
    /// </summary>
    private bool _suscrita;

    private IContainer? components = null;
    private GridControl gridDocumentos = null!;
    private GridView gvDocumentos = null!;
    private GridColumn colDocumento = null!;
    private GridColumn colFecha = null!;
    private GridColumn colTienda = null!;
    private GridColumn colCaja = null!;
    private GridColumn colAlmacenInsumos = null!;
    private GridColumn colAlmacenPT = null!;
    private GridColumn colProductos = null!;
    private GridColumn colCosto = null!;
    private GridColumn colQuien = null!;
    private GridColumn colEstado = null!;
    private GridColumn colOrigen = null!;
    private GridView gvProductos = null!;
    private GridColumn colPFolio = null!;
    private GridColumn colPClave = null!;
    private GridColumn colPProducto = null!;
    private GridColumn colPCantidad = null!;
    private GridColumn colPUnidad = null!;
    private GridColumn colPCostoUnitario = null!;
    private GridColumn colPCosto = null!;
    private GridColumn colPEstado = null!;
    private FlowLayoutPanel flpAcciones = null!;
    private SimpleButton btnReimprimir = null!;
    private SimpleButton btnGuardarPdf = null!;
    private SimpleButton btnCancelarDocumento = null!;
    private SimpleButton btnRegenerarPoliza = null!;
    private LabelControl lblSinConexion = null!;
    private LabelControl lblResumen = null!;

    /// <summary>
    /// InitializeComponent must come first, because ConfigurarUi formats the columns and buttons it
    /// creates and mounts the filter bar beside the grid.
    /// </summary>
    public FrmProduccionPorDocumento()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void FrmProduccionPorDocumento_Load(object? sender, EventArgs e)
    {
        // Permission is checked before anything else; on refusal Negar queues the close and Load
        // returns before probing the schema or subscribing to mode changes.
        if (!IxriZo.Security.RoleGuard.RequirePermissionAlAbrir(
                this, "FUNC_PROD_REPORTE", "consultar la producción por documento"))
        {
            Negar();
            return;
        }

        // Filled only inside the probe callback; it is read after the probe only when the result
        // is available, so the default placeholder is never used.
        ProduccionDocumentoConsultaSql.Esquema esquema = default!;
        // The callback's boolean is HayOrdenes, so availability depends on the production-order
        // tables. A base that lacks the PR register still opens, and Enlazar adds a note saying
        // only module orders are listed.
        ResultadoSonda estado = SondaEsquema.Preguntar("FrmProduccionPorDocumento.Esquema", cnn =>
        {
            esquema = ProduccionDocumentoConsultaSql.Sondear(cnn, null);
            return esquema.HayOrdenes;
        }, null);

        if (!estado.Disponible)
        {
            SondaEsquema.Avisar(this, estado, "FrmProduccionPorDocumento.Esquema", TextoSinEsquema,
                Titulo, MessageBoxIcon.Information);
            Negar();
            return;
        }

        // Stored before the try block, so even if loading the filters fails below, Consultar can
        // still run against the probed schema.
        _esquema = esquema;
        _esquemaLeido = true;

        // A failure here is shown but does not close the window; the connection-mode subscription
        // below still happens.
        try
        {
            _filtros.Cargar();
            // Filters whose columns the probed schema lacks are hidden, matching the WHERE that
            // ConstruirWhere builds from the same column set.
            _filtros.SincronizarVisibilidad(ProduccionDocumentoConsultaSql.Columnas(_esquema));
            // Applies the cost permission before any data arrives; Enlazar applies it again with
            // the permission captured by each query.
            MostrarCostos(CostosVisibles.Permitido());
            FuenteGridPos.Aplicar(gvDocumentos, false);
            FuenteGridPos.Aplicar(gvProductos, false);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmProduccionPorDocumento.Load",
                "No se pudieron cargar los filtros de la consulta.", ex);
        }

        // The current mode is read before subscribing, so the buttons are correct even if no mode
        // change ever fires.
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        _suscrita = true;
        ConexionRouter.ModoCambiado += AlCambiarModo;
        PintarBotones();
    }

    /// <summary>
    /// Marshals the refresh to the UI thread with BeginInvoke. IsHandleCreated is checked first
    /// because BeginInvoke needs a window handle, and Viva is checked again inside because the
    /// window may close between queueing and running. Any exception is only logged at debug level,
    /// so a mode change never surfaces an error to the user.
    /// </summary>
    private void AlCambiarModo(string modo)
    {
        try
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                if (!Viva) return;
                _sinConexion = DocumentoProduccionService.SinConexionCentral;
                PintarBotones();
            }));
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FrmProduccionPorDocumento] cambio de modo: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-reads the connection mode each time the window regains focus; _suscrita keeps this from
    /// running on a window that Load denied.
    /// </summary>
    private void FrmProduccionPorDocumento_Activated(object? sender, EventArgs e)
    {
        if (!_suscrita || !Viva) return;
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        PintarBotones();
    }

    /// <summary>
    /// Removes the handler from the router's event, so later mode changes no longer reach a closed
    /// form.
    /// </summary>
    private void FrmProduccionPorDocumento_FormClosed(object? sender, FormClosedEventArgs e)
    {
        if (_suscrita) ConexionRouter.ModoCambiado -= AlCambiarModo;
        _suscrita = false;
    }

    /// <summary>
    /// While a cancellation runs, closing is refused and the message names the folio in
    /// _cancelando; FinDeOperacion clears _operando to allow closing again.
    /// </summary>
    private void FrmProduccionPorDocumento_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!_operando) return;
        e.Cancel = true;
        XtraMessageBox.Show(this,
            "La cancelación del documento " + _cancelando + " está en curso. Espere a que " +
            "termine para cerrar esta ventana.",
            Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Rehúsa la ventana desde Load: el cierre se encola con BeginInvoke.
    /// </summary>
    private void Negar()
    {
        // Set first so Viva is already false for any callback queued before the close runs.
        _negada = true;
        // Queued rather than called inside Load, so Close runs after Load has returned.
        BeginInvoke(new Action(Close));
    }

    /// <summary>Ventana viva: no negada ni desechada.</summary>
    private bool Viva => !_negada && !IsDisposed && !Disposing;

    /// <summary>
    /// When costs are not allowed, the three cost columns are hidden and removed from the
    /// customization form, so the user cannot bring them back. When allowed, visibility is left
    /// untouched: a column the user hid stays hidden, and it becomes available again in the form.
    /// </summary>
    private void MostrarCostos(bool verCostos)
    {
        foreach (GridColumn c in new[] { colCosto, colPCosto, colPCostoUnitario })
        {
            if (!verCostos)
                c.Visible = false;
            c.OptionsColumn.ShowInCustomizationForm = verCostos;
        }
    }

    // ------------------------------------------------------------------
    // Consulta
    // ------------------------------------------------------------------
    private void Consultar()
    {
        // Returns silently while a query or a cancellation runs, on a denied or disposed window,
        // or before the schema probe succeeded.
        if (_consultando || _operando || !Viva || !_esquemaLeido) return;

        Consulta clic;
        try
        {
            // Two WHERE clauses are built: one over the columns with date for the listing, and one
            // over the columns without date, used by Leer to count undated finished orders. The
            // dates and the cost permission are frozen here, so a repeat after a cancellation uses
            // exactly the same filters.
            clic = new Consulta(
                _filtros.ConstruirWhere(ProduccionDocumentoConsultaSql.Columnas(_esquema)),
                _filtros.ConstruirWhere(ProduccionDocumentoConsultaSql.ColumnasSinFecha(_esquema)),
                _filtros.FechaDesde, _filtros.FechaHasta, CostosVisibles.Permitido());
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmProduccionPorDocumento.Filtros",
                "No se pudieron leer los filtros de la consulta.", ex);
            return;
        }

        // No row to focus: a user's query starts with the grid's default focus.
        ConsultaEnCurso = ConsultarEnSegundoPlano(clic, null);
    }

    /// <summary>
    /// Marks the window busy and shows "Consultando…" before starting. The success path binds only
    /// on a living window and records _ultima only after Enlazar succeeds. Both paths end in
    /// FinDeConsulta, so _consultando is always released.
    /// </summary>
    private Task ConsultarEnSegundoPlano(Consulta consulta, string? enfocar)
    {
        _consultando = true;
        PintarBotones();
        Resumen("Consultando…");
        UseWaitCursor = true;

        // Copied to a local so the background read uses the schema as it was when the query
        // started.
        var esquema = _esquema;
        return _segundoPlano.Correr(
            () => Leer(consulta, esquema),
            resultado =>
            {
                try
                {
                    if (!Viva) return;
                    Enlazar(resultado.Ds, consulta.VerCostos, consulta.Desde, consulta.Hasta, enfocar,
                        resultado.SinFecha);
                    _ultima = consulta;
                }
                catch (Exception ex)
                {
                    FalloDeConsulta(ex, consulta);
                }
                finally
                {
                    FinDeConsulta();
                }
            },
            ex =>
            {
                // The finally keeps FinDeConsulta running even if showing the error throws.
                try { FalloDeConsulta(ex, consulta); }
                finally { FinDeConsulta(); }
            });
    }

    /// <summary>
    /// El detalle del fallo queda en el log de respaldo: el mensaje de pantalla lleva solo su
    /// folio.
    /// </summary>
    private void FalloDeConsulta(Exception ex, Consulta consulta)
    {
        // Empties the grid and forgets _ultima, so a cancellation finishing later does not repeat
        // a failed query. The folio returned by ErroresUi.Mostrar is repeated in the summary label
        // for the user to quote.
        if (!Viva) return;
        gridDocumentos.DataSource = null;
        _ultima = null;
        _textoVacio = "No se pudo consultar. Vuelva a presionar Consultar.";
        string folio = ErroresUi.Mostrar(this, "FrmProduccionPorDocumento.Consultar",
            "No se pudo consultar la producción del periodo.", ex,
            $"desde {consulta.Desde:yyyy-MM-dd} hasta {consulta.Hasta:yyyy-MM-dd}");
        Resumen("No se pudo consultar (folio " + folio + "). Revise la conexión y vuelva a presionar Consultar.");
    }

    /// <summary>
    /// _consultando is cleared before the Viva check, so the flag is released even when the window
    /// is already gone.
    /// </summary>
    private void FinDeConsulta()
    {
        _consultando = false;
        if (!Viva) return;
        UseWaitCursor = false;
        // Sin llamar a Refresh: el grid se redibuja en su turno.
        gvDocumentos.Invalidate();
        PintarBotones();
    }

    /// <summary>
    /// Corre en segundo plano: solo lectura y nunca toca la UI.
    /// </summary>
    private (DataSet Ds, int SinFecha) Leer(Consulta consulta, ProduccionDocumentoConsultaSql.Esquema esquema)
    {
        // Counts every attempt, including those that fail afterwards.
        Interlocked.Increment(ref _consultas);
        // One connection serves all four commands and is disposed when Leer returns or throws.
        using var cnn = SqlConnectionFactory.OpenNew();

        // The listing and its product rows use the same WHERE and date parameters, so the detail
        // covers the same documents as the master.
        DataTable dt = Llenar(cnn, ProduccionDocumentoConsultaSql.PorDocumento(
            consulta.Where, consulta.VerCostos, esquema),
            consulta, "FrmProduccionPorDocumento.Documentos");
        DataTable det = Llenar(cnn, ProduccionDocumentoConsultaSql.RenglonesDeDocumentos(
            consulta.Where, consulta.VerCostos, esquema),
            consulta, "FrmProduccionPorDocumento.Productos");

        // Runs on the document table before Armar combines it with the detail, so the assembled
        // DataSet carries its result.
        ProduccionDocumentoConsultaSql.CompletarCajas(cnn, null, dt);

        // Cuántas órdenes terminadas no tienen fecha de aplicación y no entran en ningún periodo.
        int sinFecha;
        using (var op = new SqlCommand(ProduccionDocumentoConsultaSql.SinFecha(
                   consulta.WhereSinFecha, esquema), cnn))
        {
            Parametros(op, consulta);
            // ExecuteScalar gives null when no row comes back; the ?? 0 turns that into a count of
            // zero.
            sinFecha = Convert.ToInt32(op.ExecuteScalar() ?? 0);
        }

        // Enlazar expects a table named "Documentos" in this DataSet, and the grid's detail level
        // follows a relation named "Productos".
        return (ProduccionDocumentoConsultaSql.Armar(dt, det), sinFecha);
    }

    private static DataTable Llenar(SqlConnection cnn, string sql, Consulta consulta, string origen)
    {
        using var cmd = new SqlCommand(sql, cnn);
        Parametros(cmd, consulta);
        return ConsultaSqlDiag.Llenar(cmd, origen);
    }

    /// <summary>
    /// Only the two dates travel as parameters; the rest of the filter is already part of the WHERE
    /// text built by the filter bar.
    /// </summary>
    private static void Parametros(SqlCommand cmd, Consulta consulta)
    {
        cmd.Parameters.AddWithValue("@desde", consulta.Desde);
        cmd.Parameters.AddWithValue("@hasta", consulta.Hasta);
    }

    // ------------------------------------------------------------------
    // Helpers testables sin abrir la ventana
    // ------------------------------------------------------------------

    /// <summary>Enlaza el resultado al grid y arma el resumen; si se indica, enfoca el renglón con esa clave.</summary>
    internal void Enlazar(DataSet ds, bool verCostos, DateTime desde, DateTime hasta, string? enfocar,
        int sinFecha = 0)
    {
        // The ! assumes Armar always names the master table "Documentos".
        DataTable dt = ds.Tables["Documentos"]!;
        // BeginUpdate/EndUpdate batch the rebinding and formatting into one redraw; the finally
        // keeps the view from staying locked if formatting throws.
        gvDocumentos.BeginUpdate();
        try
        {
            // DataMember names the master table; gvProductos reaches the products through the
            // "Productos" relation set in InitializeComponent.
            gridDocumentos.DataMember = "Documentos";
            gridDocumentos.DataSource = ds;
            MostrarCostos(verCostos);
            GridViewHelper.AplicarFormatoPorNaturaleza(gvDocumentos);
            GridViewHelper.AsegurarScroll(gvDocumentos);
        }
        finally
        {
            gvDocumentos.EndUpdate();
        }

        // total includes cancelled rows. For example, 5 rows with 2 not vigente give "5 documentos
        // del <desde> al <hasta>; 2 cancelados, que se enseñan con su estado y no suman en los
        // totales."
        int total = dt.Rows.Count;
        int canceladas = 0;
        foreach (DataRow r in dt.Rows)
            if (!EsVigente(r)) canceladas++;

        // Changed even when rows exist, so if the user's own grid search leaves nothing visible,
        // the empty text speaks of no production rather than the initial hint.
        _textoVacio = "No hay producción registrada en el periodo con los filtros elegidos.";
        string resumen = total == 0
            ? _textoVacio
            : $"{Plural(total, "documento", "documentos")} del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}" +
              (canceladas == 0 ? "." : "; " + Plural(canceladas, "cancelado", "cancelados") +
                                       ", que se enseñan con su estado y no suman en los totales.");
        resumen += TextoSinFecha(sinFecha);
        // The missing-cost note is added only when there are rows whose cost is being withheld.
        if (total > 0 && !verCostos)
            resumen += " Los costos no se enseñan: su usuario no tiene el permiso de ver costos.";
        if (!_esquema.HayDocumentos)
            resumen += " Esta base todavía no tiene el registro de producción: solo se enseñan las órdenes del módulo.";
        Resumen(resumen);

        // Looks for the first data row whose Clave matches exactly, with an ordinal comparison. If
        // none matches, for example because the document no longer falls inside the filters, focus
        // stays where the grid put it.
        if (enfocar != null)
        {
            for (int h = 0; h < gvDocumentos.DataRowCount; h++)
            {
                object? v = gvDocumentos.GetDataRow(h)?["Clave"];
                if (string.Equals(Convert.ToString(v), enfocar, StringComparison.Ordinal))
                {
                    gvDocumentos.FocusedRowHandle = h;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Nombra las órdenes terminadas que no se enseñaron por no tener fecha de aplicación.
    /// </summary>
    internal static string TextoSinFecha(int sinFecha) => sinFecha switch
    {
        <= 0 => "",
        1 => " 1 orden terminada sin fecha de aplicación no entra en ningún periodo.",
        _ => $" {sinFecha:n0} órdenes terminadas sin fecha de aplicación no entran en ningún periodo.",
    };

    /// <summary>
    /// 1 gives "1 documento", 3 gives "3 documentos", 0 gives "0 documentos", and 1234 gives "1,234
    /// documentos", with the thousands separator of the current culture.
    /// </summary>
    private static string Plural(int n, string uno, string varios) =>
        n == 1 ? "1 " + uno : $"{n:n0} {varios}";

    /// <summary>
    /// Ignored while busy. Otherwise it returns the window to its opening state and forgets
    /// _ultima, so a later cancellation does not repeat the cleared query.
    /// </summary>
    private void Limpiar()
    {
        if (_consultando || _operando) return;
        gridDocumentos.DataSource = null;
        _ultima = null;
        _textoVacio = TextoInicial;
        gvDocumentos.Invalidate();
        Resumen(TextoInicial);
        PintarBotones();
    }

    private void Resumen(string texto) => lblResumen.Text = texto;

    /// <summary>
    /// The message is painted only when the view has no rows; with at least one row the grid draws
    /// normally.
    /// </summary>
    private void gv_CustomDrawEmptyForeground(object? sender, CustomDrawEventArgs e)
    {
        if (sender is GridView gv && gv.RowCount > 0) return;
        e.Appearance.DrawString(e.Cache, _textoVacio, e.Bounds);
    }

    /// <summary>Un renglón es vigente solo si su columna Vigente vale 1.</summary>
    private static bool EsVigente(DataRow? r) =>
        r is not null &&
        r.Table.Columns.Contains("Vigente") &&
        r["Vigente"] != DBNull.Value &&
        Convert.ToInt32(r["Vigente"]) == 1;

    /// <summary>
    /// Cuenta solo lo vigente: las canceladas no suman. En «Documento» se cuenta uno por
    /// renglón; en las demás columnas se suma su valor.
    /// </summary>
    private void gvDocumentos_CustomSummaryCalculate(object? sender, CustomSummaryEventArgs e)
    {
        // The running total lives in the summary item's Tag, so anything other than a
        // GridSummaryItem is left to the grid.
        if (e.Item is not GridSummaryItem item) return;

        switch (e.SummaryProcess)
        {
            case CustomSummaryProcess.Start:
                // Tag is reset to 0m at the start of every pass, so footer and group totals never
                // carry over from an earlier calculation.
                item.Tag = 0m;
                break;
            case CustomSummaryProcess.Calculate:
                // Cancelled rows are skipped entirely. For example, a group with costs 100, 50 and
                // 20, where the 20 is cancelled, shows "Vigentes: 2" and $150.00.
                if (!EsVigente(gvDocumentos.GetDataRow(e.RowHandle))) break;
                decimal acum = item.Tag is decimal d ? d : 0m;
                // The Documento column counts rows instead of adding its text value; every other
                // column adds its numeric value, skipping null and DBNull.
                if (string.Equals(item.FieldName, "Documento", StringComparison.Ordinal))
                    acum += 1m;
                else if (e.FieldValue is not null && e.FieldValue is not DBNull)
                    acum += Convert.ToDecimal(e.FieldValue);
                item.Tag = acum;
                break;
            case CustomSummaryProcess.Finalize:
                // Falls back to 0 if the Tag was never set to a decimal.
                e.TotalValue = item.Tag is decimal abierto ? abierto : 0m;
                break;
        }
    }

    /// <summary>Un documento cancelado se ve apagado y con su leyenda, no se esconde.</summary>
    private void gvDocumentos_RowStyle(object? sender, RowStyleEventArgs e)
    {
        // Negative handles are not data rows, for example group rows, and keep their default
        // style.
        if (e.RowHandle < 0) return;
        DataRow? r = gvDocumentos.GetDataRow(e.RowHandle);
        // Vigente rows keep their style; every other data row gets the colors for
        // JuicioEstado.Malo.
        if (r is null || EsVigente(r)) return;
        (Color fondo, Color texto) = JuicioEstadoUi.Colores(JuicioEstado.Malo);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = texto;
        e.Appearance.Options.UseBackColor = true;
        e.Appearance.Options.UseForeColor = true;
    }

    // ------------------------------------------------------------------
    // Acciones sobre el renglón elegido
    // ------------------------------------------------------------------

    /// <summary>
    /// Describe el renglón de la vista: un registro (PR) o una orden del módulo.
    /// Un encabezado de grupo no es renglón.
    /// </summary>
    private static Renglon? RenglonDe(GridView vista, int handle)
    {
        // DBNull in an id column becomes null rather than failing the conversion.
        int? Entero(object? v) => v == DBNull.Value ? null : Convert.ToInt32(v);
        // Group rows and invalid handles give null, and every caller treats null as "no row
        // chosen".
        if (handle < 0 || vista.IsGroupRow(handle)) return null;
        DataRow? dr = vista.GetDataRow(handle);
        if (dr is null) return null;
        // Null text fields become "", so the string comparisons in EsRegistro and Aplicado simply
        // fail instead of throwing.
        return new Renglon(
            Convert.ToString(dr["Clave"]) ?? "",
            Convert.ToString(dr["Tipo"]) ?? "",
            Entero(dr["IdDocumento"]),
            Entero(dr["IdOrden"]),
            Convert.ToString(dr["Documento"]) ?? "",
            Convert.ToString(dr["Estado"]) ?? "");
    }

    private Renglon? RenglonActual() => RenglonDe(gvDocumentos, gvDocumentos.FocusedRowHandle);

    private void gvDocumentos_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
    {
        PintarBotones();
    }

    /// <summary>Activa los botones según el renglón elegido.</summary>
    private void PintarBotones()
    {
        // Without a data source there is no row, so only the filter buttons can be on. For an
        // idle, online, applied PR row all four actions are on. If that row is cancelled, Cancelar
        // turns off and Regenerar stays on. A module order with IdOrden > 0 allows only Reimprimir
        // and Regenerar.
        Renglon? r = gridDocumentos.DataSource is null ? null : RenglonActual();
        bool ocupada = _consultando || _operando;
        btnReimprimir.Enabled = !ocupada && r is not null;
        btnGuardarPdf.Enabled = !ocupada && r is { EsRegistro: true };

        // Las operaciones no se superponen ni se hacen sin conexión.
        btnCancelarDocumento.Enabled = !ocupada && !_sinConexion && r is { EsRegistro: true, Aplicado: true };
        btnRegenerarPoliza.Enabled = !ocupada && !_sinConexion && r is not null &&
            (r.EsRegistro || (r.IdOrden ?? 0) > 0);

        lblSinConexion.Visible = _sinConexion;
        // The filter bar's own buttons are disabled too, so no query or clearing starts in the
        // middle of a query or a cancellation.
        _filtros.BtnConsultar.Enabled = !ocupada;
        _filtros.BtnLimpiar.Enabled = !ocupada;
    }

    private void ConfigurarUi()
    {
        // Both helpers are attached to this form, which is why ConfigurarUi runs from the
        // constructor after InitializeComponent.
        _segundoPlano = new SegundoPlanoUi(this);
        _filtros = FiltroMovimientosBar.Montar(this);
        // The grid is docked Fill, and WinForms docks the front-most control last, so bringing it
        // to the front makes it take the space the mounted filter bar leaves.
        gridDocumentos.BringToFront();
        _filtros.MostrarFiltros(true, true, true, true, false);
        // El usuario de esta ventana es el que registró la producción.
        _filtros.RotularFiltro(_filtros.Cajeros, "Registró:");
        // Both events go through the guarded methods, which ignore clicks while the window is
        // busy.
        _filtros.Consultar += () => Consultar();
        _filtros.Limpiado += () => Limpiar();

        // Shows up to four decimals only when present: 2.5 shows as "2.5" and 1234.56789 as
        // "1,234.5679", with culture separators.
        const string fmtCantidad = "#,##0." + "####";
        Numero(colProductos, "#,##0");
        Numero(colCosto, "$#,##0.00");
        Numero(colPCantidad, fmtCantidad);
        Numero(colPCosto, "$#,##0.00");
        // At least two and at most four decimals, so a unit cost of 0.125 keeps its third digit
        // instead of rounding to 0.13.
        Numero(colPCostoUnitario, "$#,##0.00##");

        colFecha.DisplayFormat.FormatType = FormatType.DateTime;
        colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";

        // Los totales cuentan solo lo vigente (ver gvDocumentos_CustomSummaryCalculate).
        colDocumento.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Custom, "Documento", "Vigentes: {0:n0}"));
        colCosto.Summary.Add(new GridColumnSummaryItem(SummaryItemType.Custom, "Costo", "{0:$#,##0.00}"));
        gvDocumentos.GroupSummary.Add(new GridGroupSummaryItem(SummaryItemType.Custom, "Documento", colDocumento, "Vigentes: {0:n0}"));
        gvDocumentos.GroupSummary.Add(new GridGroupSummaryItem(SummaryItemType.Custom, "Costo", colCosto, "{0:$#,##0.00}"));

        GridDobleClic.Propio(gvDocumentos);
        GridDobleClic.Propio(gvProductos);

        GridViewHelper.AplicarBusqueda(gvDocumentos);

        // Primera columna congelada a la izquierda: Documento no desaparece al mover la barra.
        GridViewHelper.FijarPrimeraColumna(gvDocumentos);

        GridViewHelper.AsegurarScroll(gvDocumentos);

        colCosto.ToolTip = "Lo que costó lo que entró al proceso desde fuera. De lo que el mismo documento produjo y usó (la masa dentro del pan) solo cuenta la parte que salió de existencia: la que produjo ya está en su harina. En una orden del módulo, su costo de material.";

        btnReimprimir.ToolTip = "Imprime otra vez el documento elegido por su impresora; sale con la marca de REIMPRESIÓN.";
        btnGuardarPdf.ToolTip = "Guarda en PDF un registro de producción (folio PR). Una orden del módulo se consulta y se exporta con doble clic sobre su renglón.";
        btnCancelarDocumento.ToolTip = "Cancela un registro de producción aplicado (folio PR): regresan los insumos y sale el producto terminado. Una orden del módulo se cancela en Producción › Órdenes de producción.";
        btnRegenerarPoliza.ToolTip = "Registra la póliza contable que les falte a las órdenes del documento elegido —la de producción, o la de cancelación si el documento se canceló—, con los costos que guardaron. Lo que ya tiene su póliza no se duplica.";

        (Color avisoBack, Color avisoFore) = ColorSemantico.Suave(ColorSemantico.Alerta);
        lblSinConexion.Appearance.BackColor = avisoBack;
        lblSinConexion.Appearance.ForeColor = avisoFore;
        lblSinConexion.Appearance.Options.UseBackColor = true;
        lblSinConexion.Appearance.Options.UseForeColor = true;
        lblSinConexion.Text = TextoSinConexion;

        UiReflujo.ScrollCuandoNoCabe(this, 180);
        // On first paint there is no data source, so the four action buttons start disabled.
        PintarBotones();
    }

    /// <summary>
    /// Applies the numeric format and right-aligns both the cell and the header so the column lines
    /// up.
    /// </summary>
    private static void Numero(GridColumn col, string formato)
    {
        col.DisplayFormat.FormatType = FormatType.Numeric;
        col.DisplayFormat.FormatString = formato;
        col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
        col.AppearanceCell.Options.UseTextOptions = true;
        col.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Far;
        col.AppearanceHeader.Options.UseTextOptions = true;
    }

    /// <summary>
    /// A hit test is used so that double clicks on headers, the group panel or empty space open
    /// nothing; group rows produce null in RenglonDe and are ignored by Abrir.
    /// </summary>
    private void gvDocumentos_DoubleClick(object? sender, EventArgs e)
    {
        if (sender is not GridView gv || gv.GridControl is null) return;
        GridHitInfo hit = gv.CalcHitInfo(gv.GridControl.PointToClient(Control.MousePosition));
        if (!hit.InRowCell) return;

        Abrir(RenglonDe(gv, hit.RowHandle));
    }

    /// <summary>
    /// Doble clic sobre un producto: abre el documento al que pertenece.
    /// </summary>
    private void gvProductos_DoubleClick(object? sender, EventArgs e)
    {
        if (sender is not GridView gv || gv.GridControl is null) return;
        GridHitInfo hit = gv.CalcHitInfo(gv.GridControl.PointToClient(Control.MousePosition));
        if (!hit.InRowCell) return;

        // The product view is a detail of the master. SourceRowHandle is the master row that owns
        // this detail, so double clicking a product opens its document.
        if (gv.ParentView is not GridView padre) return;
        Abrir(RenglonDe(padre, gv.SourceRowHandle));
    }

    /// <summary>
    /// A PR record opens its print preview; a module order opens its modal detail window, which is
    /// disposed when it closes. EsRegistro already requires IdDocumento &gt; 0, so the value is
    /// present. Nothing opens during a cancellation.
    /// </summary>
    private void Abrir(Renglon? r)
    {
        if (r is null || _operando) return;
        if (r.EsRegistro)
            ProduccionDocumentoPrintService.VistaPrevia(this, r.IdDocumento!.Value);
        else if (r.IdOrden is { } orden)
        {
            using FrmConsultaOrdenProduccion ficha = new(orden);
            ficha.ShowDialog(this);
        }
    }

    /// <summary>
    /// Tells apart "nothing queried yet" from "no row focused or a group header focused", so the
    /// message says which step the user is missing.
    /// </summary>
    private bool HayRenglon(out Renglon? renglon)
    {
        Renglon? r = gridDocumentos.DataSource is null ? null : RenglonActual();
        if (r is null)
        {
            XtraMessageBox.Show(this, gridDocumentos.DataSource is null
                    ? "Consulte primero: elija los filtros y presione Consultar; después elija un documento de la lista."
                    : "Elija un documento de la lista (un renglón, no el encabezado de un grupo).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            renglon = null;
            return false;
        }
        renglon = r;
        return true;
    }

    /// <summary>
    /// A PR record prints through the document print service and a module order through the order
    /// print service; a row that is neither does nothing.
    /// </summary>
    private void btnReimprimir_Click(object? sender, EventArgs e)
    {
        if (_operando || !HayRenglon(out var r)) return;

        if (r!.EsRegistro)
            ProduccionDocumentoPrintService.Imprimir(this, r.IdDocumento!.Value);
        else if (r.IdOrden is { } orden)
            OrdenProduccionPrintService.Imprimir(this, orden);
    }

    private void btnGuardarPdf_Click(object? sender, EventArgs e)
    {
        // Only PR records export from here; an order row gets a message pointing to its
        // double-click detail window.
        if (_operando || !HayRenglon(out var r)) return;

        if (!r!.EsRegistro)
        {
            XtraMessageBox.Show(this,
                r.Documento + " es una orden del módulo de Producción: se consulta y se exporta " +
                "con doble clic sobre su renglón.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A null path means the user dismissed the save dialog, so it returns quietly.
        string? destino = PdfExportHelper.ResolverRutaExport(
            "PDF (*.pdf)|*.pdf", "Produccion_" + r.Documento + ".pdf");
        if (destino is null) return;

        // Success is announced only when GuardarPdf returns true.
        if (ProduccionDocumentoPrintService.GuardarPdf(this, r.IdDocumento!.Value, destino))
        {
            XtraMessageBox.Show(this,
                $"El documento {r.Documento} se guardó en PDF:\n\n{destino}",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ------------------------------------------------------------------
    // Cancelar el documento (registro PR)
    // ------------------------------------------------------------------
    // Una orden del módulo NO se cancela aquí: se cancela en Producción › Órdenes de producción,
    // con el reverso de su inventario.

    private void btnCancelarDocumento_Click(object? sender, EventArgs e)
    {
        // Refused while a query runs as well, because the repeat after the cancellation needs the
        // query flag free.
        if (_operando || _consultando || !HayRenglon(out var r)) return;

        if (!r!.EsRegistro)
        {
            XtraMessageBox.Show(this,
                r.Documento + " es una orden del módulo de Producción: se cancela en " +
                "Producción › Órdenes de producción, con el reverso de su inventario.",
                Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Aplicado compares Estado to exactly "Aplicado", case-sensitive, so any other state text
        // counts as already cancelled.
        if (!r.Aplicado)
        {
            XtraMessageBox.Show(this,
                "El documento " + r.Documento + " ya está cancelado.",
                Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Checked again at the click, since the flag could be out of date even though the button
        // was enabled.
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        if (_sinConexion)
        {
            PintarBotones();
            XtraMessageBox.Show(this,
                "La caja trabaja sin conexión con el servidor central, y un documento de " +
                "producción se cancela solo con conexión: su cancelación todavía no viaja a " +
                "la central con la sincronización, así que hecha aquí la central lo seguiría " +
                "viendo aplicado y se podría cancelar otra vez. Espere a que regrese la " +
                "conexión y vuelva a cancelarlo; lo demás de la caja sigue funcionando.",
                Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The permission is asked for only after the row checks pass and before asking for the
        // reason, so a refused user is not asked for one.
        if (!RoleGuard.RequirePermission(this, "FUNC_PROD_ORDEN_CANCELAR",
                "cancelar el documento de producción " + r.Documento))
            return;

        // null means the user closed the prompt; no state has changed yet.
        string? motivo = PedirMotivo(r.Documento);
        if (motivo is null) return;

        // Button2, No, is the default, so pressing Enter does not cancel the record.
        if (XtraMessageBox.Show(this,
                "¿Cancelar el documento " + r.Documento + "?\n\nSe revierte todo su " +
                "inventario: los insumos regresan al almacén y los productos terminados salen " +
                "de él. El documento se conserva, marcado como cancelado y con su motivo.",
                Titulo,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes)
            return;

        // Busy state is set before the background call starts, which blocks closing, queries and
        // further cancellations until FinDeOperacion.
        _operando = true;
        _cancelando = r.Documento;
        PintarBotones();
        UseWaitCursor = true;

        // Copied into locals so the background call does not read the row record or the current
        // user later; a missing current user is sent as 0.
        int idDocumento = r.IdDocumento!.Value;
        int idUsuario = Program.UsuarioActual?.IdUsuario ?? 0;

        // The last callback runs instead of the success one when the window is no longer there,
        // per its own comment, so the outcome is logged rather than shown.
        OperacionEnCurso = _segundoPlano.Correr(
            () => DocumentoProduccionService.CancelarConResultado(idDocumento, motivo, idUsuario),
            hecha =>
            {
                // The busy flags are released before the Viva check, so they never stay set on a
                // closed window.
                FinDeOperacion();
                if (!Viva) return;
                XtraMessageBox.Show(this, hecha.Mensaje, Titulo,
                    MessageBoxButtons.OK,
                    hecha.PolizaPendiente ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                // Repeats the last successful query with the same filters and focuses the same
                // Clave, so the user sees the record's new state. It is skipped when there is no
                // earlier query or one is already running.
                Consulta? ultima = _ultima;
                if (ultima is not null && !_consultando)
                    ConsultaEnCurso = ConsultarEnSegundoPlano(ultima, r.Clave);
            },
            ex =>
            {
                FinDeOperacion();
                if (Viva) AvisarFallaDeCancelacion(ex, r);
            },
            hecha =>
            {
                // La ventana ya no está: el resultado queda en el log.
                AppLogger.Warn("[FrmProduccionPorDocumento] Se canceló " + r.Documento +
                               " sin ventana a quién decírselo: " + hecha.Mensaje);
            });
    }

    // ------------------------------------------------------------------
    // Regenerar pólizas
    // ------------------------------------------------------------------

    /// <summary>
    /// Revisa las órdenes del renglón elegido, enseña qué pólizas les faltan y, con la
    /// confirmación del usuario, las registra.
    /// </summary>
    private void btnRegenerarPoliza_Click(object? sender, EventArgs e)
    {
        if (_operando || _consultando || !HayRenglon(out var r)) return;

        // The connection is checked again at the click for the same reason as in the cancellation:
        // the button state may be out of date.
        _sinConexion = DocumentoProduccionService.SinConexionCentral;
        if (_sinConexion)
        {
            PintarBotones();
            XtraMessageBox.Show(this,
                "La caja trabaja sin conexión con el servidor central, y las pólizas de " +
                "producción se registran solo con conexión: el libro de pólizas no viaja a la " +
                "central con la sincronización. Espere a que regrese la conexión y vuelva a " +
                "presionar «Regenerar póliza»; lo demás de la caja sigue funcionando.",
                Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Quien consulta la producción no necesariamente puede regenerar sus pólizas.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_VER_POLIZAS",
                "Regenerar la póliza de una orden de producción")) return;

        IReadOnlyList<DocumentoProduccionService.PolizaPorOrden> planes;
        // Planning and registering run on the UI thread, so only the cursor shows the wait.
        Cursor = Cursors.WaitCursor;
        try
        {
            // A PR record expands to all of its orders; a module order stands alone, with its
            // folio taken from the Documento column.
            IReadOnlyList<(int IdOrden, string Folio)> ordenes = r!.EsRegistro
                ? DocumentoProduccionService.OrdenesDelDocumento(r.IdDocumento!.Value)
                : new[] { (r.IdOrden!.Value, r.Documento) };
            if (ordenes.Count == 0)
            {
                // Reset before each message box so the dialog does not appear under a wait cursor;
                // the finally restores it again either way.
                Cursor = Cursors.Default;
                XtraMessageBox.Show(this,
                    "El documento " + r.Documento + " no tiene órdenes de producción: no hay " +
                    "póliza que registrar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            planes = DocumentoProduccionService.PlanearPolizas(ordenes);
        }
        catch (NegativaProduccionException ex)
        {
            Cursor = Cursors.Default;
            XtraMessageBox.Show(this, ex.Message, Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            ErroresUi.Mostrar(this, "FrmProduccionPorDocumento.PlanearPolizas",
                "No se pudo revisar la póliza del documento " + r.Documento + ".", ex,
                $"IdDocumento={r.IdDocumento} IdOrden={r.IdOrden}");
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // procede counts the plans whose verdict allows registering, while detalle lists every
        // verdict. For example, 3 plans of which 2 proceed ask "¿Registrar las 2 pólizas?" under
        // all three messages.
        int procede = planes.Count(p => p.Veredicto.Procede);
        string detalle = string.Join("\n\n", planes.Select(p => "• " + p.Veredicto.Mensaje));

        if (procede == 0)
        {
            XtraMessageBox.Show(this,
                "No hay póliza que registrar para " + r.Documento + ":\n\n" + detalle,
                "Regenerar póliza", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string aVista = procede == 1 ? "¿Registrar la póliza?" : $"¿Registrar las {procede} pólizas?";
        if (XtraMessageBox.Show(this, detalle + "\n\n" + aVista, "Regenerar póliza",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes)
            return;

        IReadOnlyList<DocumentoProduccionService.PolizaRegenerada> resultados;
        Cursor = Cursors.WaitCursor;
        try
        {
            // The cursor is restored in the finally whether RegenerarPolizas returns or throws.
            resultados = DocumentoProduccionService.RegenerarPolizas(planes);
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        // Only results for orders whose plan proceeded decide the icon. If order A proceeded and
        // was registered while order B did not proceed, the icon is still Information; with no
        // matching result, All over an empty set also gives Information.
        bool todasRegistradas = resultados.Where(h =>
                planes.Any(p => p.IdOrden == h.IdOrden && p.Veredicto.Procede))
            .All(h => h.Registrada);
        XtraMessageBox.Show(this,
            string.Join("\n\n", resultados.Select(h => "• " + h.FolioOrden + ": " + h.Mensaje)),
            "Regenerar póliza",
            MessageBoxButtons.OK,
            todasRegistradas ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// _operando is cleared before the Viva check, so closing is allowed again even if the window
    /// is being torn down.
    /// </summary>
    private void FinDeOperacion()
    {
        _operando = false;
        if (!Viva) return;
        UseWaitCursor = false;
        PintarBotones();
    }

    /// <summary>
    /// Avisa por qué no se pudo cancelar: falta de existencia, negativa del servicio o un
    /// error con su folio.
    /// </summary>
    private void AvisarFallaDeCancelacion(Exception ex, Renglon r)
    {
        // The checks run in this order, so an exception that counts as a stock shortage gets the
        // instructions for restocking even if it is also a NegativaProduccionException.
        if (DocumentoProduccionService.EsFaltaDeExistenciaAlCancelar(ex))
        {
            XtraMessageBox.Show(this,
                ex.Message +
                "\n\nPara cancelarlo, primero hay que reponer en ese almacén lo que falta: con una entrada del " +
                "producto en Inventarios › Movimientos al almacén, o volviendo a registrar su producción. " +
                "Después se cancela el documento.",
                Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (ex is NegativaProduccionException)
        {
            XtraMessageBox.Show(this, ex.Message,
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ErroresUi.Mostrar(this, "FrmProduccionPorDocumento.Cancelar",
            "No se pudo cancelar el documento de producción " + r.Documento + ".", ex,
            $"IdDocumento={r.IdDocumento}");
    }

    /// <summary>
    /// Loops until the user writes something other than spaces or closes the prompt.
    /// </summary>
    private string? PedirMotivo(string folio)
    {
        // El motivo no admite vacío: se vuelve a pedir hasta que se escriba o se cancele.
        while (true)
        {
            string? motivo = XtraInputBox.Show(this,
                "Motivo de la cancelación del documento " + folio + " (queda guardado en el documento):",
                Titulo, "");
            // A null result is a cancel from the user, passed up so the cancellation stops before
            // any confirmation.
            if (motivo is null) return null;
            // The trimmed text is what gets stored: "  sobró masa  " is saved as "sobró masa", and
            // a reason made only of spaces asks again.
            if (motivo.Trim().Length > 0) return motivo.Trim();

            XtraMessageBox.Show(this,
                "Escriba el motivo de la cancelación: es obligatorio y queda en el documento " +
                "para explicar por qué se canceló.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Disposes the component container when present, then lets the base form release its controls.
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
    /// Builds the two-level grid: gvProductos is the level template for the "Productos" relation of
    /// gvDocumentos, and both are listed in the grid's view collection. Controls are added grid
    /// first, then the bottom-docked controls. Because later-added controls dock first, lblResumen
    /// ends at the very bottom, with flpAcciones and then lblSinConexion stacked above it.
    /// </summary>
    private void InitializeComponent()
    {
        GridLevelNode gridLevelNode1 = new GridLevelNode();
        gvProductos = new GridView();
        colPFolio = new GridColumn();
        colPClave = new GridColumn();
        colPProducto = new GridColumn();
        colPCantidad = new GridColumn();
        colPUnidad = new GridColumn();
        colPCostoUnitario = new GridColumn();
        colPCosto = new GridColumn();
        colPEstado = new GridColumn();
        gridDocumentos = new GridControl();
        gvDocumentos = new GridView();
        colDocumento = new GridColumn();
        colFecha = new GridColumn();
        colTienda = new GridColumn();
        colCaja = new GridColumn();
        colAlmacenInsumos = new GridColumn();
        colAlmacenPT = new GridColumn();
        colProductos = new GridColumn();
        colCosto = new GridColumn();
        colQuien = new GridColumn();
        colEstado = new GridColumn();
        colOrigen = new GridColumn();
        flpAcciones = new FlowLayoutPanel();
        btnReimprimir = new SimpleButton();
        btnGuardarPdf = new SimpleButton();
        btnCancelarDocumento = new SimpleButton();
        btnRegenerarPoliza = new SimpleButton();
        lblSinConexion = new LabelControl();
        lblResumen = new LabelControl();
        ((ISupportInitialize)gvProductos).BeginInit();
        ((ISupportInitialize)gridDocumentos).BeginInit();
        ((ISupportInitialize)gvDocumentos).BeginInit();
        flpAcciones.SuspendLayout();
        SuspendLayout();
        //
        // gvProductos
        //
        gvProductos.Columns.AddRange(new GridColumn[]
        {
            colPFolio, colPClave, colPProducto, colPCantidad, colPUnidad, colPCostoUnitario, colPCosto, colPEstado
        });
        gvProductos.GridControl = gridDocumentos;
        gvProductos.Name = "gvProductos";
        gvProductos.OptionsBehavior.Editable = false;
        gvProductos.OptionsBehavior.ReadOnly = true;
        gvProductos.OptionsView.ShowGroupPanel = false;
        gvProductos.ViewCaption = "Productos del documento";
        gvProductos.DoubleClick += gvProductos_DoubleClick;
        //
        // colPFolio
        //
        colPFolio.Caption = "Orden";
        colPFolio.FieldName = "FolioOrden";
        colPFolio.Name = "colPFolio";
        colPFolio.Visible = true;
        colPFolio.VisibleIndex = 0;
        colPFolio.Width = 110;
        //
        // colPClave
        //
        colPClave.Caption = "Clave";
        colPClave.FieldName = "ClaveArticulo";
        colPClave.Name = "colPClave";
        colPClave.Visible = true;
        colPClave.VisibleIndex = 1;
        colPClave.Width = 100;
        //
        // colPProducto
        //
        colPProducto.Caption = "Producto terminado";
        colPProducto.FieldName = "Producto";
        colPProducto.Name = "colPProducto";
        colPProducto.Visible = true;
        colPProducto.VisibleIndex = 2;
        colPProducto.Width = 240;
        //
        // colPCantidad
        //
        colPCantidad.Caption = "Cantidad";
        colPCantidad.FieldName = "Cantidad";
        colPCantidad.Name = "colPCantidad";
        colPCantidad.Visible = true;
        colPCantidad.VisibleIndex = 3;
        colPCantidad.Width = 100;
        //
        // colPUnidad
        //
        colPUnidad.Caption = "Unidad";
        colPUnidad.FieldName = "Unidad";
        colPUnidad.Name = "colPUnidad";
        colPUnidad.Visible = true;
        colPUnidad.VisibleIndex = 4;
        colPUnidad.Width = 70;
        //
        // colPCostoUnitario
        //
        colPCostoUnitario.Caption = "Costo unitario";
        colPCostoUnitario.FieldName = "CostoUnitario";
        colPCostoUnitario.Name = "colPCostoUnitario";
        colPCostoUnitario.Visible = true;
        colPCostoUnitario.VisibleIndex = 5;
        colPCostoUnitario.Width = 110;
        //
        // colPCosto
        //
        colPCosto.Caption = "Costo del producto";
        colPCosto.FieldName = "Costo";
        colPCosto.Name = "colPCosto";
        colPCosto.Visible = true;
        colPCosto.VisibleIndex = 6;
        colPCosto.Width = 120;
        //
        // colPEstado
        //
        colPEstado.Caption = "Estado de la orden";
        colPEstado.FieldName = "Estado";
        colPEstado.Name = "colPEstado";
        colPEstado.Visible = true;
        colPEstado.VisibleIndex = 7;
        colPEstado.Width = 120;
        //
        // gridDocumentos
        //
        gridDocumentos.Dock = DockStyle.Fill;
        gridLevelNode1.LevelTemplate = gvProductos;
        gridLevelNode1.RelationName = "Productos";
        gridDocumentos.LevelTree.Nodes.AddRange(new GridLevelNode[] { gridLevelNode1 });
        gridDocumentos.MainView = gvDocumentos;
        gridDocumentos.Name = "gridDocumentos";
        gridDocumentos.TabIndex = 0;
        gridDocumentos.ViewCollection.AddRange(new BaseView[] { gvDocumentos, gvProductos });
        //
        // gvDocumentos
        //
        gvDocumentos.Columns.AddRange(new GridColumn[]
        {
            colDocumento, colFecha, colTienda, colCaja, colAlmacenInsumos, colAlmacenPT,
            colProductos, colCosto, colQuien, colEstado, colOrigen
        });
        gvDocumentos.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
        gvDocumentos.GridControl = gridDocumentos;
        gvDocumentos.Name = "gvDocumentos";
        gvDocumentos.OptionsBehavior.Editable = false;
        gvDocumentos.OptionsBehavior.ReadOnly = true;
        gvDocumentos.OptionsDetail.ShowDetailTabs = false;
        gvDocumentos.OptionsSelection.EnableAppearanceFocusedCell = false;
        gvDocumentos.OptionsView.ShowFooter = true;
        gvDocumentos.OptionsView.ShowGroupPanel = true;
        gvDocumentos.CustomDrawEmptyForeground += gv_CustomDrawEmptyForeground;
        gvDocumentos.CustomSummaryCalculate += gvDocumentos_CustomSummaryCalculate;
        gvDocumentos.RowStyle += gvDocumentos_RowStyle;
        gvDocumentos.FocusedRowChanged += gvDocumentos_FocusedRowChanged;
        gvDocumentos.DoubleClick += gvDocumentos_DoubleClick;
        //
        // colDocumento
        //
        colDocumento.Caption = "Documento";
        colDocumento.FieldName = "Documento";
        colDocumento.Name = "colDocumento";
        colDocumento.Visible = true;
        colDocumento.VisibleIndex = 0;
        colDocumento.Width = 120;
        //
        // colFecha
        //
        colFecha.Caption = "Fecha y hora";
        colFecha.FieldName = "Fecha";
        colFecha.Name = "colFecha";
        colFecha.Visible = true;
        colFecha.VisibleIndex = 1;
        colFecha.Width = 120;
        //
        // colTienda
        //
        colTienda.Caption = "Tienda";
        colTienda.FieldName = "Tienda";
        colTienda.Name = "colTienda";
        colTienda.Visible = true;
        colTienda.VisibleIndex = 2;
        colTienda.Width = 120;
        //
        // colCaja
        //
        colCaja.Caption = "Caja";
        colCaja.FieldName = "Caja";
        colCaja.Name = "colCaja";
        colCaja.Visible = true;
        colCaja.VisibleIndex = 3;
        colCaja.Width = 110;
        //
        // colAlmacenInsumos
        //
        colAlmacenInsumos.Caption = "Almacén de insumos";
        colAlmacenInsumos.FieldName = "AlmacenInsumos";
        colAlmacenInsumos.Name = "colAlmacenInsumos";
        colAlmacenInsumos.Visible = true;
        colAlmacenInsumos.VisibleIndex = 4;
        colAlmacenInsumos.Width = 140;
        //
        // colAlmacenPT
        //
        colAlmacenPT.Caption = "Almacén de producto terminado";
        colAlmacenPT.FieldName = "AlmacenPT";
        colAlmacenPT.Name = "colAlmacenPT";
        colAlmacenPT.Visible = true;
        colAlmacenPT.VisibleIndex = 5;
        colAlmacenPT.Width = 140;
        //
        // colProductos
        //
        colProductos.Caption = "Productos";
        colProductos.FieldName = "Productos";
        colProductos.Name = "colProductos";
        colProductos.Visible = true;
        colProductos.VisibleIndex = 6;
        colProductos.Width = 80;
        //
        // colCosto
        //
        colCosto.Caption = "Costo de insumos";
        colCosto.FieldName = "Costo";
        colCosto.Name = "colCosto";
        colCosto.Visible = true;
        colCosto.VisibleIndex = 7;
        colCosto.Width = 120;
        //
        // colQuien
        //
        colQuien.Caption = "Quién lo registró";
        colQuien.FieldName = "Quien";
        colQuien.Name = "colQuien";
        colQuien.Visible = true;
        colQuien.VisibleIndex = 8;
        colQuien.Width = 130;
        //
        // colEstado
        //
        colEstado.Caption = "Estado";
        colEstado.FieldName = "Estado";
        colEstado.Name = "colEstado";
        colEstado.Visible = true;
        colEstado.VisibleIndex = 9;
        colEstado.Width = 90;
        //
        // colOrigen
        //
        colOrigen.Caption = "Origen";
        colOrigen.FieldName = "Origen";
        colOrigen.Name = "colOrigen";
        colOrigen.Visible = true;
        colOrigen.VisibleIndex = 10;
        colOrigen.Width = 150;
        //
        // flpAcciones
        //
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(btnReimprimir);
        flpAcciones.Controls.Add(btnGuardarPdf);
        flpAcciones.Controls.Add(btnCancelarDocumento);
        flpAcciones.Controls.Add(btnRegenerarPoliza);
        flpAcciones.Dock = DockStyle.Bottom;
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Padding = new Padding(6, 2, 6, 2);
        flpAcciones.TabIndex = 1;
        //
        // btnReimprimir
        //
        btnReimprimir.Margin = new Padding(0, 3, 12, 3);
        btnReimprimir.Name = "btnReimprimir";
        btnReimprimir.Size = new Size(150, 30);
        btnReimprimir.TabIndex = 0;
        btnReimprimir.Text = "Reimprimir";
        btnReimprimir.Click += btnReimprimir_Click;
        //
        // btnGuardarPdf
        //
        btnGuardarPdf.Margin = new Padding(0, 3, 12, 3);
        btnGuardarPdf.Name = "btnGuardarPdf";
        btnGuardarPdf.Size = new Size(150, 30);
        btnGuardarPdf.TabIndex = 1;
        btnGuardarPdf.Text = "Guardar PDF";
        btnGuardarPdf.Click += btnGuardarPdf_Click;
        //
        // btnCancelarDocumento
        //
        btnCancelarDocumento.Margin = new Padding(0, 3, 12, 3);
        btnCancelarDocumento.Name = "btnCancelarDocumento";
        btnCancelarDocumento.Size = new Size(170, 30);
        btnCancelarDocumento.TabIndex = 2;
        btnCancelarDocumento.Text = "Cancelar documento";
        btnCancelarDocumento.Click += btnCancelarDocumento_Click;
        //
        // btnRegenerarPoliza
        //
        btnRegenerarPoliza.Margin = new Padding(0, 3, 12, 3);
        btnRegenerarPoliza.Name = "btnRegenerarPoliza";
        btnRegenerarPoliza.Size = new Size(160, 30);
        btnRegenerarPoliza.TabIndex = 3;
        btnRegenerarPoliza.Text = "Regenerar póliza";
        btnRegenerarPoliza.Click += btnRegenerarPoliza_Click;
        //
        // lblSinConexion
        //
        lblSinConexion.Appearance.Options.UseTextOptions = true;
        lblSinConexion.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblSinConexion.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblSinConexion.Dock = DockStyle.Bottom;
        lblSinConexion.Name = "lblSinConexion";
        lblSinConexion.Padding = new Padding(10, 5, 10, 5);
        lblSinConexion.TabIndex = 3;
        lblSinConexion.Visible = false;
        //
        // lblResumen
        //
        lblResumen.Appearance.Options.UseTextOptions = true;
        lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblResumen.Dock = DockStyle.Bottom;
        lblResumen.Name = "lblResumen";
        lblResumen.Padding = new Padding(10, 5, 10, 5);
        lblResumen.TabIndex = 2;
        lblResumen.Text = TextoInicial;
        //
        // FrmProduccionPorDocumento
        //
        ClientSize = new Size(1180, 640);
        Controls.Add(gridDocumentos);
        Controls.Add(lblSinConexion);
        Controls.Add(flpAcciones);
        Controls.Add(lblResumen);
        Name = "FrmProduccionPorDocumento";
        StartPosition = FormStartPosition.CenterParent;
        Text = Titulo;
        WindowState = FormWindowState.Maximized;
        Load += FrmProduccionPorDocumento_Load;
        FormClosing += FrmProduccionPorDocumento_FormClosing;
        FormClosed += FrmProduccionPorDocumento_FormClosed;
        Activated += FrmProduccionPorDocumento_Activated;
        ((ISupportInitialize)gvProductos).EndInit();
        ((ISupportInitialize)gridDocumentos).EndInit();
        ((ISupportInitialize)gvDocumentos).EndInit();
        flpAcciones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// An immutable snapshot of one click's filters. _ultima keeps it so the repeat after a
    /// cancellation uses the same WHERE, dates and cost permission.
    /// </summary>
    private sealed record Consulta(string Where, string WhereSinFecha, DateTime Desde, DateTime Hasta,
        bool VerCostos);

    /// <summary>
    /// Renglón elegido de la pantalla: ¿es un documento registrado (PR) o una orden
    /// del módulo, con su folio y su estado actual?
    /// </summary>
    private sealed record Renglon(string Clave, string Tipo, int? IdDocumento, int? IdOrden,
        string Documento, string Estado)
    {
        /// <summary>
        /// Both conditions are required: type "PR" and a positive IdDocumento. A row with type "PR"
        /// but no id is handled like a module order.
        /// </summary>
        public bool EsRegistro => Tipo == "PR" && (IdDocumento ?? 0) > 0;
        /// <summary>
        /// Exact, case-sensitive comparison, so only a state text of "Aplicado" allows cancelling.
        /// </summary>
        public bool Aplicado => string.Equals(Estado, "Aplicado", StringComparison.Ordinal);
    }
}
