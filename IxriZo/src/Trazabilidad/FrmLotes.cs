/*
 * Loads and shows the lots in the current franchise scope, the movement history of one lot and the
 * lots nearing expiry, on three tabs fed by one TrazabilidadService. On Load the franchise lock is
 * built once and kept in _candado, and every later query reuses it. Then the catalogue loads, and
 * whether it threw decides if the alerts query may open its own error window. Search text, the
 * state combo, the buttons and grid double-clicks all call the same few async loaders. Each loader
 * has a turn counter, so only the newest result reaches the screen. Blocking and unblocking check
 * the state, ask for permission and a reason, call the service and reload the catalogue; both
 * grids can be exported to .xlsx.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// Consulta de lotes y caducidades: catálogo con búsqueda y filtro por estado, kardex de un lote,
    /// alertas de caducidades próximas y bloqueo o desbloqueo de un lote con autorización.
    /// </summary>
    public sealed class FrmLotes : XtraForm
    {
        /// <summary>
        /// Used as the form caption and as the title of the informational message boxes.
        /// </summary>
        private const string Titulo = "Lotes y Caducidades";

        /// <summary>
        /// One service instance is shared by all three loaders and by block/unblock.
        /// </summary>
        private readonly TrazabilidadService _servicio = new TrazabilidadService();
        /// <summary>
        /// The rows last bound to the catalogue grid, after the text filter. The lots export reads
        /// this list, so it holds the same rows the grid shows after the last published load.
        /// </summary>
        private List<Lote> _lotesActuales = new();
        /// <summary>
        /// Id of the lot whose kardex was last requested; it is set before the await and passed to
        /// ObtenerKardexLoteAsync.
        /// </summary>
        private int _idLoteActual;
        /// <summary>Candado de franquicia con que se armaron las consultas del catálogo vigente; lo usan después los botones de bloquear lote.</summary>
        private CandadoLotes _candado = CandadoLotes.SinRestriccion;

        // Turnos de recarga (uno por solapa) y bandera de arranque. Una recarga se publica sólo si sigue
        // siendo la última de su solapa y el formulario no se cerró, para que una consulta lenta no pise
        // los datos de una búsqueda o un lote más recientes. Ambos corren en el hilo de la interfaz, así
        // que los accesos no se intercalan.
        private bool _listo;
        private int _turnoCatalogo;
        private int _turnoKardex;
        private int _turnoAlertas;
        /// <summary>
        /// Folio of the last catalogue failure shown in the status line. A successful load clears
        /// it. Consecutive silent failures, such as one per keystroke in the search box, keep
        /// reusing it, so they log a single entry instead of many.
        /// </summary>
        private string _folioFallaCatalogo;

        /// <summary>
        /// Designer container, released in Dispose.
        /// </summary>
        private IContainer components;
        private DevExpress.XtraTab.XtraTabControl _tabs;
        private DevExpress.XtraTab.XtraTabPage _tabCatalog;
        private DevExpress.XtraGrid.GridControl _gridCat;
        private GridView _gridCatView;
        private GridColumn colCatClave;
        private GridColumn colCatArticulo;
        private GridColumn colCatLote;
        private GridColumn colCatEntrada;
        private GridColumn colCatCaducidad;
        private GridColumn colCatDias;
        private GridColumn colCatCantidadInicial;
        private GridColumn colCatDisponible;
        private GridColumn colCatConsumido;
        private GridColumn colCatAlmacen;
        private GridColumn colCatEstado;
        private GridColumn colCatProveedor;
        private LabelControl lblEstadoCatalogo;
        private FlowLayoutPanel flpBarraCatalogo;
        private TableLayoutPanel tlpCeldaBuscar;
        private LabelControl lblBuscar;
        private SearchControl _searchCat;
        private TableLayoutPanel tlpCeldaEstado;
        private LabelControl lblEstado;
        private ComboBoxEdit _cboEstado;
        private SimpleButton _btnKardex;
        private SimpleButton _btnBloquear;
        private SimpleButton _btnDesbloquear;
        private SimpleButton _btnExportLotes;
        private SimpleButton _btnTablero;
        private DevExpress.XtraTab.XtraTabPage _tabKardex;
        private DevExpress.XtraGrid.GridControl _gridKardex;
        private GridView _gridKardexView;
        private GridColumn colKarFecha;
        private GridColumn colKarTipo;
        private GridColumn colKarCantidad;
        private GridColumn colKarSaldoAnterior;
        private GridColumn colKarSaldoActual;
        private GridColumn colKarDocumento;
        private GridColumn colKarIdDocumento;
        private GridColumn colKarUsuario;
        private GridColumn colKarObservaciones;
        private FlowLayoutPanel flpTotalesKardex;
        private LabelControl _lblTotalEnt;
        private LabelControl _lblTotalSal;
        private LabelControl _lblSaldoAct;
        private LabelControl _lblLoteKardex;
        private DevExpress.XtraTab.XtraTabPage _tabAlertas;
        private DevExpress.XtraGrid.GridControl _gridAlertas;
        private GridView _gridAlertasView;
        private GridColumn colAlClave;
        private GridColumn colAlArticulo;
        private GridColumn colAlLote;
        private GridColumn colAlCaducidad;
        private GridColumn colAlDias;
        private GridColumn colAlDisponible;
        private GridColumn colAlAlmacen;
        private GridColumn colAlSemaforo;
        private LabelControl lblEstadoAlertas;
        private FlowLayoutPanel flpFiltrosAlertas;
        private TableLayoutPanel tlpCeldaDesdeCad;
        private LabelControl lblDesdeCad;
        private DateEdit _dteDesdeCad;
        private TableLayoutPanel tlpCeldaHastaCad;
        private LabelControl lblHastaCad;
        private DateEdit _dteHastaCad;
        private CheckEdit _chkSoloCrit;
        private SimpleButton _btnActualizarAlertas;
        private SimpleButton _btnExportAl;

        public FrmLotes()
        {
            // InitializeComponent must run first, because ConfigurarUi writes to the date editors
            // and to the block button that it creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // The default alert range runs from a week before the system's today to 60 days after
            // it.
            var hoy = HorarioSistema.Ahora().Date;
            _dteDesdeCad.EditValue = hoy.AddDays(-7);
            _dteHastaCad.EditValue = hoy.AddDays(60);
            // «Bloquear» sí, «Desbloquear» no: desbloquear es la vía que sigue para recuperar un lote mal
            // bloqueado y por eso va sin el resaltado de peligro.
            TemaTouch.AccionPeligrosa(_btnBloquear);
        }

        private async void FrmLotes_Load(object sender, EventArgs e)
        {
            // The lock is built once per opening of the window and reused by every catalogue and
            // alert query, so all tabs keep the same scope until the form is reopened.
            _candado = CandadoLotes.Armar();
            // Until this flag is set, filter-change events are ignored, so no catalogue query can
            // run before the lock exists.
            _listo = true;

            // Primero el catálogo, que es la vista principal de la ventana. Si falló ya avisó con una
            // ventana, así que las alertas sólo registran su error en lugar de abrir otra.
            var consulto = await CargarCatalogoAsync(avisarConVentana: true);
            // The window may have been closed while the catalogue was loading; in that case the
            // alerts query is not started.
            if (IsDisposed)
            {
                return;
            }
            // consulto is false only when the catalogue query threw. The alerts error is then
            // logged instead of opening a second window.
            await CargarAlertasAsync(avisarConVentana: consulto);
        }

        private void FiltroCatalogo_Changed(object sender, EventArgs e)
        {
            if (!_listo)
            {
                return;
            }
            // No se atasca el hilo de la interfaz: el error se avisa dentro del propio CargarCatalogoAsync
            // y el turno descarta el resultado si otra búsqueda ya venció.
            _ = CargarCatalogoAsync(avisarConVentana: false);
        }

        private Lote LoteEnfocado()
        {
            // A negative handle means no data row is focused, for example when the grid is empty.
            // Callers turn a null result into a "choose a lot" message.
            var handle = _gridCatView.FocusedRowHandle;
            if (handle < 0)
            {
                return null;
            }
            // The cast yields null if the bound row is not a Lote, and callers treat that the same
            // as having no selection.
            return _gridCatView.GetRow(handle) as Lote;
        }

        private void GridCatView_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0)
            {
                return;
            }
            // Only the expiry-date and days-left cells are coloured; every other cell keeps the
            // grid's even/odd row look.
            if (e.Column.FieldName != nameof(Lote.FechaCaducidad) && e.Column.FieldName != nameof(Lote.DiasRestantes))
            {
                return;
            }
            if (!(_gridCatView.GetRow(e.RowHandle) is Lote lote))
            {
                return;
            }
            // A traffic-light value the switch does not know leaves the cell's default appearance.
            if (!ColoresSemaforo(lote.Semaforo, out Color fondo, out Color texto))
            {
                return;
            }
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }

        /// <summary>
        /// Fondo y letra del semáforo. Caducado va en rojo pleno con letra blanca; crítico, próximo y en
        /// orden usan el par suave de rojo, ámbar y verde. Ver <see cref="ColorSemantico"/>.
        /// </summary>
        private static bool ColoresSemaforo(SemaforoCaducidad semaforo, out Color fondo, out Color texto)
        {
            switch (semaforo)
            {
                case SemaforoCaducidad.Caducado:
                    fondo = ColorSemantico.Malo;
                    texto = Color.White;
                    return true;
                case SemaforoCaducidad.Critico:
                    (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
                    return true;
                case SemaforoCaducidad.Proximo:
                    (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
                    return true;
                case SemaforoCaducidad.Ok:
                    (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Bueno);
                    return true;
                // Any other value gives empty colours and returns false, which makes both
                // RowCellStyle handlers skip the cell.
                default:
                    fondo = Color.Empty;
                    texto = Color.Empty;
                    return false;
            }
        }

        private async void GridCatView_DoubleClick(object sender, EventArgs e)
        {
            // MousePosition is in screen coordinates. Converting it to grid client coordinates
            // lets CalcHitInfo tell a row from the headers or from blank space, so only a
            // double-click on a row opens the kardex.
            var hit = _gridCatView.CalcHitInfo(_gridCat.PointToClient(Control.MousePosition));
            if (!hit.InRow)
            {
                return;
            }
            // VerKardexAsync works on the focused row rather than on the hit information.
            await VerKardexAsync();
        }

        private async void BtnKardex_Click(object sender, EventArgs e)
        {
            await VerKardexAsync();
        }

        private void BtnTablero_Click(object sender, EventArgs e)
        {
            // The dashboard is modal and disposed when it closes; nothing from it flows back into
            // this form's data.
            using var frm = new FrmTableroCaducidad();
            frm.ShowDialog(this);
        }

        // ---------------------------------------------------------------------
        // Catálogo de lotes
        // ---------------------------------------------------------------------

        private async Task<bool> CargarCatalogoAsync(bool avisarConVentana)
        {
            // Queries all lots in the lock's scope for the chosen state, filters them by the
            // search text on the client, binds the result and writes the status line. It returns
            // false only when the query threw, and true otherwise, including when a newer load
            // made this one stale. The turn is taken and both filters are read before the await,
            // which ties this call to the filters in effect when it started.
            var turno = ++_turnoCatalogo;
            var busq = _searchCat.Text.Trim();
            var estado = _cboEstado.Text == "TODOS" ? "" : _cboEstado.Text;

            lblEstadoCatalogo.Text = "Consultando…";
            try
            {
                var lectura = await _servicio.ObtenerTodosLotesAsync(_candado, null, string.IsNullOrEmpty(estado) ? null : estado);
                // If the call is stale or the form closed, the result is dropped without touching
                // the grid or the label, because a newer call now owns them.
                if (IsDisposed || turno != _turnoCatalogo)
                {
                    return true;
                }

                // The service gave a reason for having no figures, so the grid is emptied and that
                // reason replaces the count.
                if (lectura.SinLotes != MotivoSinCifras.Ninguno)
                {
                    // No es una falla: el aviso explica por qué no hay lotes que mostrar.
                    _lotesActuales = new List<Lote>();
                    _gridCat.DataSource = _lotesActuales;
                    _folioFallaCatalogo = null;
                    lblEstadoCatalogo.Text = FranquiciaAlcance.Aviso(lectura.SinLotes);
                    return true;
                }

                var filas = lectura.Filas;
                // The match is a case-insensitive substring test over four fields, applied after
                // the query. For example, «ab» matches lot «AB-12» or a supplier named «Cabrera».
                if (!string.IsNullOrEmpty(busq))
                {
                    var b = busq.ToLower();
                    filas = filas.Where(l =>
                        l.NumeroLote.ToLower().Contains(b)
                        || l.ClaveArticulo.ToLower().Contains(b)
                        || l.NombreArticulo.ToLower().Contains(b)
                        || l.NombreProveedor.ToLower().Contains(b)).ToList();
                }

                // The grid and _lotesActuales always receive the same list object, which keeps the
                // export in step with the screen.
                _lotesActuales = filas;
                _gridCat.DataSource = _lotesActuales;
                // A success clears the folio, so the next silent failure logs a new entry.
                _folioFallaCatalogo = null;

                // DeSusTiendas is a suffix placed after «lote(s)» in each message. A count of 1234
                // is formatted with N0 group separators for the current culture.
                var alcance = _candado.DeSusTiendas;
                // lotes reunidos sin errores: si había texto o un estado elegido, se avisa con qué filtro hubo 0 resultados
                var filtrado = busq.Length > 0 || estado.Length > 0;
                lblEstadoCatalogo.Text = filas.Count switch
                {
                    0 when filtrado => $"No hay lotes{alcance} que coincidan con la búsqueda y el estado elegidos.",
                    0 => $"No hay lotes registrados{alcance}.",
                    1 => $"1 lote{alcance}.",
                    _ => $"{filas.Count:N0} lotes{alcance}."
                };
                return true;
            }
            catch (Exception ex)
            {
                // A failure in a stale call is dropped as well, but it still returns false so the
                // caller knows the query threw.
                if (IsDisposed || turno != _turnoCatalogo)
                {
                    return false;
                }
                // El motivo queda a la vista con un folio en lugar de dejar la tabla en blanco.
                _lotesActuales = new List<Lote>();
                _gridCat.DataSource = _lotesActuales;
                // Only the Load and block paths ask for a window. Filter changes log quietly, once
                // per run of failures, because of the folio check below.
                if (avisarConVentana)
                {
                    _folioFallaCatalogo = ErroresUi.Mostrar(this, "FrmLotes.CargarCatalogo", "No se pudo consultar el catálogo de lotes.", ex);
                }
                else if (_folioFallaCatalogo == null)
                {
                    _folioFallaCatalogo = ErroresUi.Registrar("FrmLotes.CargarCatalogo", ex);
                }
                lblEstadoCatalogo.Text = $"No se pudo consultar el catálogo de lotes (folio {_folioFallaCatalogo}). Revise la conexión con el servidor y vuelva a buscar o a elegir el estado.";
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Alertas de caducidad
        // ---------------------------------------------------------------------

        private async Task CargarAlertasAsync(bool avisarConVentana)
        {
            // Turns the «Hasta» date into a day count, asks the service for the lots that expire
            // within it, and can keep only the critical and expired ones. It binds the result as a
            // DataTable with a text traffic-light column. A missing «Hasta» stops the method
            // before a turn is taken, so a query already running still publishes. The Actualizar
            // button stays disabled while this turn is the newest one.
            if (_dteHastaCad.EditValue is not DateTime limite)
            {
                XtraMessageBox.Show(this, "Elija la fecha «Hasta» y vuelva a presionar Actualizar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var turno = ++_turnoAlertas;
            var soloCriticos = _chkSoloCrit.Checked;

            // El «hoy» es el del sistema (HorarioSistema), no el de la PC en la que se mira.
            var hoy = HorarioSistema.Ahora().Date;
            // This is the whole number of days from the system's today to «Hasta», at least 1. If
            // «Hasta» is 60 days ahead, dias is 60. If it is 5 days in the past, -5 is raised to 1
            // and fechaLimite becomes tomorrow. Any time of day in «Hasta» is cut off by the int
            // cast.
            int dias = Math.Max(1, (int)(limite - hoy).TotalDays);
            // The date is rebuilt from the clamped count, so the messages show the limit that was
            // actually queried rather than the raw editor value.
            var fechaLimite = hoy.AddDays(dias);

            // Only the newest turn re-enables the button in finally; an older call that finishes
            // later leaves it to the newer one.
            _btnActualizarAlertas.Enabled = false;
            lblEstadoAlertas.Text = "Consultando…";
            try
            {
                var lectura = await _servicio.ObtenerAlertasCaducidadAsync(_candado, dias);

                if (IsDisposed || turno != _turnoAlertas)
                {
                    return; // otra consulta ya cargó una lista más reciente
                }

                if (lectura.SinLotes != MotivoSinCifras.Ninguno)
                {
                    // No es una falla: el aviso explica por qué no hay alertas que mostrar.
                    _gridAlertas.DataSource = null;
                    lblEstadoAlertas.Text = FranquiciaAlcance.Aviso(lectura.SinLotes);
                    return;
                }

                var filas = lectura.Filas;
                // Filtering happens on the client: Critico and Caducado rows are kept, Proximo and
                // Ok rows are dropped.
                if (soloCriticos)
                {
                    filas = filas.Where(a => a.Semaforo == SemaforoCaducidad.Critico
                                          || a.Semaforo == SemaforoCaducidad.Caducado).ToList();
                }

                // Tabla con tipos fijos; una caducidad vacía va como DBNull.
                var dt = new DataTable();
                // Column names must match the alert grid's FieldName values.
                // GridAlertasView_RowCellStyle reads «SemaforoStr» back, and the same names become
                // the export headers.
                dt.Columns.Add("IdLote", typeof(int));
                dt.Columns.Add("ClaveArticulo", typeof(string));
                dt.Columns.Add("NombreArticulo", typeof(string));
                dt.Columns.Add("NumeroLote", typeof(string));
                dt.Columns.Add("FechaCaducidad", typeof(object));
                dt.Columns.Add("DiasRestantes", typeof(int));
                dt.Columns.Add("CantidadActual", typeof(decimal));
                dt.Columns.Add("Almacen", typeof(string));
                dt.Columns.Add("SemaforoStr", typeof(string));

                foreach (var a in filas)
                {
                    // These texts are the keys that GridAlertasView_RowCellStyle maps back to
                    // colours. A critical lot with 0 days left reads «VENCE HOY» but gets the same
                    // colour as «CRÍTICO».
                    string semaforo = a.Semaforo switch
                    {
                        SemaforoCaducidad.Caducado => "CADUCADO",
                        SemaforoCaducidad.Critico => a.DiasRestantes == 0 ? "VENCE HOY" : "CRÍTICO",
                        SemaforoCaducidad.Proximo => "PRÓXIMO",
                        _ => "OK"
                    };
                    // Values are passed in the order the columns were declared, so adding or
                    // moving a column means changing both lists together.
                    dt.Rows.Add(
                        a.IdLote,
                        a.ClaveArticulo,
                        a.NombreArticulo,
                        a.NumeroLote,
                        a.FechaCaducidad.HasValue ? (object)a.FechaCaducidad.Value : DBNull.Value,
                        a.DiasRestantes,
                        a.CantidadActual,
                        a.Almacen,
                        semaforo);
                }

                // The bound DataTable is also what the alerts export reads; it checks DataSource
                // for a DataTable.
                _gridAlertas.DataSource = dt;

                var modoTxt = soloCriticos ? " (solo críticos y caducados)" : "";
                var alcance = _candado.DeSusTiendas;
                // For example, 3 rows with «Solo críticos» checked read «3 lotes… vencen a más
                // tardar el …(solo críticos y caducados); la lista incluye los ya caducados.»
                lblEstadoAlertas.Text = dt.Rows.Count switch
                {
                    0 => soloCriticos
                        ? $"No hay lotes{alcance} críticos ni caducados con existencia que venzan a más tardar el {fechaLimite:dd/MM/yyyy}."
                        : $"No hay lotes{alcance} con existencia que venzan a más tardar el {fechaLimite:dd/MM/yyyy}.",
                    1 => $"1 lote{alcance} con existencia vence a más tardar el {fechaLimite:dd/MM/yyyy}{modoTxt}; la lista incluye los ya caducados.",
                    _ => $"{dt.Rows.Count:N0} lotes{alcance} con existencia vencen a más tardar el {fechaLimite:dd/MM/yyyy}{modoTxt}; la lista incluye los ya caducados."
                };
            }
            catch (Exception ex)
            {
                // Mismo cuidado que con el catálogo: el mensaje ya no se queda en «Consultando…» y el folio
                // queda a la vista.
                if (IsDisposed || turno != _turnoAlertas)
                {
                    return;
                }
                _gridAlertas.DataSource = null;
                // A window opens when the caller asks for one: always from Actualizar, and at Load
                // only if the catalogue did not already fail. The day count is logged as context.
                var folioAl = avisarConVentana
                    ? ErroresUi.Mostrar(this, "FrmLotes.CargarAlertas", "No se pudieron consultar las alertas de caducidad.", ex, contexto: $"{dias} días")
                    : ErroresUi.Registrar("FrmLotes.CargarAlertas", ex, contexto: $"{dias} días");
                lblEstadoAlertas.Text = $"No se pudieron consultar las alertas de caducidad (folio {folioAl}). Presione Actualizar para volver a intentarlo.";
            }
            finally
            {
                // Only the newest turn re-enables the button, because a newer call disabled it for
                // its own run.
                if (!IsDisposed && turno == _turnoAlertas)
                {
                    _btnActualizarAlertas.Enabled = true;
                }
            }
        }

        private async void BtnActualizarAlertas_Click(object s, EventArgs e)
        {
            await CargarAlertasAsync(avisarConVentana: true);
        }

        private void GridAlertasView_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Only the Semáforo column is coloured, and its colour comes from the stored text.
            if (e.RowHandle < 0 || e.Column.FieldName != "SemaforoStr")
            {
                return;
            }
            // A text that matches no case, null included, falls to Ok and gets the green pair.
            var value = e.CellValue as string ?? "";
            var semaforo = value switch
            {
                "CADUCADO" => SemaforoCaducidad.Caducado,
                "CRÍTICO" or "VENCE HOY" => SemaforoCaducidad.Critico,
                "PRÓXIMO" => SemaforoCaducidad.Proximo,
                _ => SemaforoCaducidad.Ok
            };
            if (!ColoresSemaforo(semaforo, out Color fondo, out Color texto))
            {
                return;
            }
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }

        // ---------------------------------------------------------------------
        // Kardex de un lote
        // ---------------------------------------------------------------------

        private async Task VerKardexAsync()
        {
            // Shows the movement history of the focused catalogue lot on the kardex tab. The
            // header and totals are reset before the await, so a slow query never leaves the
            // previous lot's numbers under the new lot's header. Errors always open a window,
            // since only the button and a row double-click start this method.
            var lote = LoteEnfocado();
            if (lote == null)
            {
                XtraMessageBox.Show(this, "Elija un lote del catálogo y vuelva a presionar «Ver kardex».",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The turn is taken after the selection check, so a "choose a lot" message does not
            // cancel a load that is already running.
            var turno = ++_turnoKardex;
            _idLoteActual = lote.IdLote;
            var encabezado = $"Lote: {lote.NumeroLote}  —  [{lote.ClaveArticulo}] {lote.NombreArticulo}  " +
                             $"— Almacén: {lote.Almacen}  — Saldo: {lote.CantidadActual:N4}";
            _lblLoteKardex.Text = encabezado;

            _gridKardex.DataSource = null;
            _lblTotalEnt.Text = "Total entrado: —";
            _lblTotalSal.Text = "Total salido: —";
            _lblSaldoAct.Text = "Saldo actual: —";

            _btnKardex.Enabled = false;
            UseWaitCursor = true;
            try
            {
                var mov = await _servicio.ObtenerKardexLoteAsync(_idLoteActual);
                if (IsDisposed || turno != _turnoKardex)
                {
                    return; // otro lote se abrió después
                }
                _gridKardex.DataSource = mov;

                // The totals match the exact type strings, and any other movement type counts in
                // neither. For example, entries of 10 and 5 with one exit of 3 show 15.0000 in and
                // 3.0000 out.
                decimal totE = mov.Where(m => m.TipoMovimiento == "ENTRADA").Sum(m => m.Cantidad);
                decimal totS = mov.Where(m => m.TipoMovimiento == "SALIDA").Sum(m => m.Cantidad);

                _lblTotalEnt.Text = $"Total entrado: {totE:N4}";
                _lblTotalSal.Text = $"Total salido: {totS:N4}";
                // The balance comes from the catalogue row, not from the movements, so it is the
                // lot as of the last catalogue load.
                _lblSaldoAct.Text = $"Saldo actual: {lote.CantidadActual:N4}";

                if (mov.Count == 0)
                {
                    _lblLoteKardex.Text += "  · Sin movimientos registrados.";
                }

                // The tab switches only on success; a stale or failed call leaves the current tab
                // as it is.
                _tabs.SelectedTabPage = _tabKardex;
            }
            catch (Exception ex)
            {
                if (IsDisposed || turno != _turnoKardex)
                {
                    return;
                }
                var folio = ErroresUi.Mostrar(this, "FrmLotes.VerKardex", "No se pudo consultar el kardex del lote.", ex, contexto: $"lote {lote.IdLote}");
                _lblLoteKardex.Text = $"No se pudo consultar el kardex del lote {lote.NumeroLote} (folio {folio}). " +
                                      "Elija el lote en el catálogo y vuelva a presionar «Ver kardex».";
            }
            finally
            {
                // Only the newest turn restores the button and cursor, so an older call that ends
                // later cannot undo the wait state of a newer one.
                if (!IsDisposed && turno == _turnoKardex)
                {
                    _btnKardex.Enabled = true;
                    UseWaitCursor = false;
                }
            }
        }

        // ---------------------------------------------------------------------
        // Bloquear / desbloquear un lote
        // ---------------------------------------------------------------------

        private async void BtnBloquear_Click(object s, EventArgs e) => await CambiarBloqueoAsync(bloquear: true);

        /// <summary>
        /// Both handlers share one path. The flag picks the validation rule, the prompts, the
        /// service call and the messages.
        /// </summary>
        private async void BtnDesbloquear_Click(object s, EventArgs e) => await CambiarBloqueoAsync(bloquear: false);

        /// <summary>
        /// Bloquea o desbloquea el lote enfocado del catálogo. Pide autorización y motivo; el nuevo estado
        /// queda a la vista en la columna Estado al recargar el catálogo. Ver <see cref="BloqueoLote"/>.
        /// </summary>
        private async Task CambiarBloqueoAsync(bool bloquear)
        {
            // El título de los avisos sigue la acción elegida.
            var accion = bloquear ? "Bloquear lote" : "Desbloquear lote";

            var lote = LoteEnfocado();
            if (lote == null)
            {
                XtraMessageBox.Show(this, bloquear
                    ? "Elija en el catálogo el lote que desea bloquear."
                    : "Elija en el catálogo el lote que desea desbloquear.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // La regla depende del estado actual; se revisa antes de pedir autorización y motivo para no
            // pedirlos en vano y dejar claro por qué el botón no hizo nada.
            var falla = bloquear ? BloqueoLote.ValidarBloqueo(lote.Estado) : BloqueoLote.ValidarDesbloqueo(lote.Estado);
            // A non-null result means the lot's current state does not allow this action; the text
            // is shown together with the lot's identity.
            if (falla != null)
            {
                XtraMessageBox.Show(this, $"{falla} Lote «{lote.NumeroLote}» de [{lote.ClaveArticulo}] {lote.NombreArticulo}.",
                    accion, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The authorizer id returned here is what the service receives along with the reason.
            var (autorizado, autorizanteId) = RoleGuard.RequirePermissionConAutorizante(
                this, "FUNC_TRZ_AJUSTAR_LOTE", bloquear ? "Bloquear un lote" : "Desbloquear un lote");
            if (!autorizado)
            {
                return;
            }

            var pideMotivo = bloquear
                ? $"Motivo para bloquear el lote «{lote.NumeroLote}» de [{lote.ClaveArticulo}] {lote.NombreArticulo}.\n" +
                  "Mientras esté bloqueado no se ofrecerá para ventas ni salidas, aunque llegue más mercancía del mismo lote:"
                : $"Motivo para desbloquear el lote «{lote.NumeroLote}» de [{lote.ClaveArticulo}] {lote.NombreArticulo}.\n" +
                  "Volverá a ofrecerse para ventas y salidas:";
            var motivo = XtraInputBox.Show(this, pideMotivo, accion, string.Empty);
            // Cancel returns null and stops quietly. Any accepted text, even empty, goes on to
            // ValidarMotivo.
            if (motivo == null)
            {
                return; // canceló
            }
            var mensajeMotivo = BloqueoLote.ValidarMotivo(motivo);
            if (mensajeMotivo != null)
            {
                XtraMessageBox.Show(this, mensajeMotivo + (bloquear ? " El lote no se bloqueó." : " El lote sigue bloqueado."),
                    accion, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Both buttons are disabled during the call, so neither action can be started twice on
            // the same lot.
            _btnBloquear.Enabled = _btnDesbloquear.Enabled = false;
            string mensaje;
            try
            {
                // The service returns either a message to show or null for none.
                mensaje = bloquear
                    ? await _servicio.BloquearLoteAsync(lote.IdLote, autorizanteId, motivo.Trim())
                    : await _servicio.DesbloquearLoteAsync(lote.IdLote, autorizanteId, motivo.Trim());
            }
            catch (Exception ex)
            {
                // A failure does not reload anything, so the grid keeps the lot's previous state,
                // which matches the text that says it stayed as it was.
                if (!IsDisposed)
                {
                    ErroresUi.Mostrar(this, bloquear ? "FrmLotes.Bloquear" : "FrmLotes.Desbloquear",
                        bloquear
                            ? "No se pudo bloquear el lote. El lote sigue como estaba."
                            : "No se pudo desbloquear el lote. El lote sigue bloqueado.",
                        ex, contexto: $"lote {lote.IdLote}");
                }
                return;
            }
            finally
            {
                // finally also runs when the catch returns, so the buttons come back after either
                // outcome as long as the form is open.
                if (!IsDisposed)
                {
                    _btnBloquear.Enabled = _btnDesbloquear.Enabled = true;
                }
            }

            if (IsDisposed)
            {
                return;
            }
            // When the message is null no dialog opens, but the reload below still runs.
            if (mensaje != null)
            {
                XtraMessageBox.Show(this, mensaje, accion, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Se recarga el catálogo para que el lote muestre su nuevo estado.
            await CargarCatalogoAsync(avisarConVentana: true);
        }

        // ---------------------------------------------------------------------
        // Exportación a Excel
        // ---------------------------------------------------------------------

        private void BtnExportLotes_Click(object s, EventArgs e)
        {
            // Exports _lotesActuales, the last published catalogue rows after the text filter.
            if (_lotesActuales.Count == 0)
            {
                XtraMessageBox.Show(this, "No hay lotes en la lista para exportar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                ExportarExcelLotes(_lotesActuales);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmLotes.ExportarLotes", "No se pudo exportar el catálogo de lotes a Excel.", ex);
            }
        }

        private void BtnExportAlertas_Click(object s, EventArgs e)
        {
            // Anything other than a non-empty DataTable counts as nothing to export. That includes
            // null after a failure or after a no-figures reason.
            if (_gridAlertas.DataSource is not DataTable dt || dt.Rows.Count == 0)
            {
                XtraMessageBox.Show(this, "No hay alertas en la lista para exportar.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                ExportarExcelDataSource(dt, "Alertas_Caducidad");
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmLotes.ExportarAlertas", "No se pudieron exportar las alertas de caducidad a Excel.", ex);
            }
        }

        private void ExportarExcelLotes(List<Lote> lotes)
        {
            var filtro = "Excel|*.xlsx";
            // The default file name carries the system date as yyyyMMdd. A null path means no file
            // was chosen, and nothing is written.
            var path = PdfExportHelper.ResolverRutaExport(filtro, $"Lotes_{HorarioSistema.Ahora().Date:yyyyMMdd}.xlsx");
            if (path == null)
            {
                return;
            }

            // EPPlus needs the license context set before an ExcelPackage is created.
            ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            using var paquete = new ExcelPackage();
            var hoja = paquete.Workbook.Worksheets.Add("Lotes");
            string[] encabezados =
            {
                "ID Lote", "Clave", "Artículo", "N° Lote", "Fecha Entrada", "Caducidad", "Días Rest.",
                "Cant. Inicial", "Disponible", "% Cons.", "Almacén", "Proveedor", "Estado"
            };
            // EPPlus cells are 1-based: headers go in row 1 and lot i in row i + 2, so the first
            // lot lands in row 2.
            for (int col = 0; col < encabezados.Length; col++)
            {
                hoja.Cells[1, col + 1].Value = encabezados[col];
            }

            for (int i = 0; i < lotes.Count; i++)
            {
                var lote = lotes[i];
                int fila = i + 2;
                hoja.Cells[fila, 1].Value = lote.IdLote;
                hoja.Cells[fila, 2].Value = lote.ClaveArticulo;
                hoja.Cells[fila, 3].Value = lote.NombreArticulo;
                hoja.Cells[fila, 4].Value = lote.NumeroLote;
                // Dates are written as dd/MM/yyyy text, not as Excel dates, and a missing expiry
                // date becomes an empty string.
                hoja.Cells[fila, 5].Value = lote.FechaEntrada.ToString("dd/MM/yyyy");
                hoja.Cells[fila, 6].Value = lote.FechaCaducidad?.ToString("dd/MM/yyyy") ?? "";
                hoja.Cells[fila, 7].Value = lote.DiasRestantes;
                hoja.Cells[fila, 8].Value = lote.CantidadInicial;
                hoja.Cells[fila, 9].Value = lote.CantidadActual;
                hoja.Cells[fila, 10].Value = lote.PorcentajeConsumido;
                hoja.Cells[fila, 11].Value = lote.Almacen;
                hoja.Cells[fila, 12].Value = lote.NombreProveedor;
                hoja.Cells[fila, 13].Value = lote.Estado;
            }

            // Dimension spans the used range, headers included, so every written column is
            // auto-fitted.
            hoja.Cells[hoja.Dimension.Address].AutoFitColumns();
            // The file is written only here. An exception before this line writes nothing and
            // reaches the caller's ErroresUi window.
            paquete.SaveAs(new FileInfo(path));

            XtraMessageBox.Show(this, "Archivo exportado correctamente.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExportarExcelDataSource(DataTable dt, string nombreHoja)
        {
            var filtro = "Excel|*.xlsx";
            var path = PdfExportHelper.ResolverRutaExport(filtro, $"{nombreHoja}_{HorarioSistema.Ahora().Date:yyyyMMdd}.xlsx");
            if (path == null)
            {
                return;
            }

            ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            using var paquete = new ExcelPackage();
            var hoja = paquete.Workbook.Worksheets.Add(nombreHoja);
            // Headers are the DataTable column names as they stand, such as IdLote and
            // SemaforoStr, not the grid captions. IdLote is exported even though the grid has no
            // column for it.
            for (int col = 0; col < dt.Columns.Count; col++)
            {
                hoja.Cells[1, col + 1].Value = dt.Columns[col].ColumnName;
            }
            for (int fila = 0; fila < dt.Rows.Count; fila++)
            {
                for (int col = 0; col < dt.Columns.Count; col++)
                {
                    // Cell values are copied as stored in the table, so dates and decimals keep
                    // their types.
                    hoja.Cells[fila + 2, col + 1].Value = dt.Rows[fila][col];
                }
            }

            hoja.Cells[hoja.Dimension.Address].AutoFitColumns();
            paquete.SaveAs(new FileInfo(path));

            XtraMessageBox.Show(this, "Archivo exportado correctamente.", Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The designer container is released here, then the base form disposes its
                // controls.
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _tabs = new DevExpress.XtraTab.XtraTabControl();
            _tabCatalog = new DevExpress.XtraTab.XtraTabPage();
            _gridCat = new DevExpress.XtraGrid.GridControl();
            _gridCatView = new GridView();
            colCatClave = new GridColumn();
            colCatArticulo = new GridColumn();
            colCatLote = new GridColumn();
            colCatEntrada = new GridColumn();
            colCatCaducidad = new GridColumn();
            colCatDias = new GridColumn();
            colCatCantidadInicial = new GridColumn();
            colCatDisponible = new GridColumn();
            colCatConsumido = new GridColumn();
            colCatAlmacen = new GridColumn();
            colCatEstado = new GridColumn();
            colCatProveedor = new GridColumn();
            lblEstadoCatalogo = new LabelControl();
            flpBarraCatalogo = new FlowLayoutPanel();
            tlpCeldaBuscar = new TableLayoutPanel();
            lblBuscar = new LabelControl();
            _searchCat = new SearchControl();
            tlpCeldaEstado = new TableLayoutPanel();
            lblEstado = new LabelControl();
            _cboEstado = new ComboBoxEdit();
            _btnKardex = new SimpleButton();
            _btnBloquear = new SimpleButton();
            _btnDesbloquear = new SimpleButton();
            _btnExportLotes = new SimpleButton();
            _btnTablero = new SimpleButton();
            _tabKardex = new DevExpress.XtraTab.XtraTabPage();
            _gridKardex = new DevExpress.XtraGrid.GridControl();
            _gridKardexView = new GridView();
            colKarFecha = new GridColumn();
            colKarTipo = new GridColumn();
            colKarCantidad = new GridColumn();
            colKarSaldoAnterior = new GridColumn();
            colKarSaldoActual = new GridColumn();
            colKarDocumento = new GridColumn();
            colKarIdDocumento = new GridColumn();
            colKarUsuario = new GridColumn();
            colKarObservaciones = new GridColumn();
            flpTotalesKardex = new FlowLayoutPanel();
            _lblTotalEnt = new LabelControl();
            _lblTotalSal = new LabelControl();
            _lblSaldoAct = new LabelControl();
            _lblLoteKardex = new LabelControl();
            _tabAlertas = new DevExpress.XtraTab.XtraTabPage();
            _gridAlertas = new DevExpress.XtraGrid.GridControl();
            _gridAlertasView = new GridView();
            colAlClave = new GridColumn();
            colAlArticulo = new GridColumn();
            colAlLote = new GridColumn();
            colAlCaducidad = new GridColumn();
            colAlDias = new GridColumn();
            colAlDisponible = new GridColumn();
            colAlAlmacen = new GridColumn();
            colAlSemaforo = new GridColumn();
            lblEstadoAlertas = new LabelControl();
            flpFiltrosAlertas = new FlowLayoutPanel();
            tlpCeldaDesdeCad = new TableLayoutPanel();
            lblDesdeCad = new LabelControl();
            _dteDesdeCad = new DateEdit();
            tlpCeldaHastaCad = new TableLayoutPanel();
            lblHastaCad = new LabelControl();
            _dteHastaCad = new DateEdit();
            _chkSoloCrit = new CheckEdit();
            _btnActualizarAlertas = new SimpleButton();
            _btnExportAl = new SimpleButton();
            ((ISupportInitialize)_tabs).BeginInit();
            _tabs.SuspendLayout();
            _tabCatalog.SuspendLayout();
            ((ISupportInitialize)_gridCat).BeginInit();
            ((ISupportInitialize)_gridCatView).BeginInit();
            flpBarraCatalogo.SuspendLayout();
            tlpCeldaBuscar.SuspendLayout();
            ((ISupportInitialize)_searchCat.Properties).BeginInit();
            tlpCeldaEstado.SuspendLayout();
            ((ISupportInitialize)_cboEstado.Properties).BeginInit();
            _tabKardex.SuspendLayout();
            ((ISupportInitialize)_gridKardex).BeginInit();
            ((ISupportInitialize)_gridKardexView).BeginInit();
            flpTotalesKardex.SuspendLayout();
            _tabAlertas.SuspendLayout();
            ((ISupportInitialize)_gridAlertas).BeginInit();
            ((ISupportInitialize)_gridAlertasView).BeginInit();
            flpFiltrosAlertas.SuspendLayout();
            tlpCeldaDesdeCad.SuspendLayout();
            ((ISupportInitialize)_dteDesdeCad.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)_dteDesdeCad.Properties).BeginInit();
            tlpCeldaHastaCad.SuspendLayout();
            ((ISupportInitialize)_dteHastaCad.Properties.CalendarTimeProperties).BeginInit();
            ((ISupportInitialize)_dteHastaCad.Properties).BeginInit();
            ((ISupportInitialize)_chkSoloCrit.Properties).BeginInit();
            SuspendLayout();
            //
            // _tabs
            //
            _tabs.Dock = DockStyle.Fill;
            _tabs.Name = "_tabs";
            _tabs.SelectedTabPage = _tabCatalog;
            _tabs.Size = new Size(1000, 600);
            _tabs.TabIndex = 0;
            _tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { _tabCatalog, _tabKardex, _tabAlertas });
            //
            // _tabCatalog
            //
            _tabCatalog.Controls.Add(_gridCat);
            _tabCatalog.Controls.Add(lblEstadoCatalogo);
            _tabCatalog.Controls.Add(flpBarraCatalogo);
            _tabCatalog.Name = "_tabCatalog";
            _tabCatalog.Size = new Size(998, 575);
            _tabCatalog.Text = "Catálogo de lotes";
            //
            // _gridCat
            //
            _gridCat.Dock = DockStyle.Fill;
            _gridCat.MainView = _gridCatView;
            _gridCat.Name = "_gridCat";
            _gridCat.TabIndex = 2;
            _gridCat.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridCatView });
            //
            // _gridCatView
            //
            _gridCatView.Columns.AddRange(new GridColumn[] { colCatClave, colCatArticulo, colCatLote, colCatEntrada, colCatCaducidad, colCatDias, colCatCantidadInicial, colCatDisponible, colCatConsumido, colCatAlmacen, colCatEstado, colCatProveedor });
            _gridCatView.FocusRectStyle = DrawFocusRectStyle.RowFocus;
            _gridCatView.GridControl = _gridCat;
            _gridCatView.Name = "_gridCatView";
            _gridCatView.OptionsBehavior.Editable = false;
            _gridCatView.OptionsView.EnableAppearanceEvenRow = true;
            _gridCatView.OptionsView.EnableAppearanceOddRow = true;
            _gridCatView.OptionsView.ShowGroupPanel = false;
            _gridCatView.RowCellStyle += GridCatView_RowCellStyle;
            _gridCatView.DoubleClick += GridCatView_DoubleClick;
            //
            // colCatClave
            //
            colCatClave.Caption = "Clave";
            colCatClave.FieldName = "ClaveArticulo";
            colCatClave.Name = "colCatClave";
            colCatClave.Visible = true;
            colCatClave.VisibleIndex = 0;
            colCatClave.Width = 80;
            //
            // colCatArticulo
            //
            colCatArticulo.Caption = "Artículo";
            colCatArticulo.FieldName = "NombreArticulo";
            colCatArticulo.Name = "colCatArticulo";
            colCatArticulo.Visible = true;
            colCatArticulo.VisibleIndex = 1;
            colCatArticulo.Width = 200;
            //
            // colCatLote
            //
            colCatLote.Caption = "Número de lote";
            colCatLote.FieldName = "NumeroLote";
            colCatLote.Name = "colCatLote";
            colCatLote.Visible = true;
            colCatLote.VisibleIndex = 2;
            colCatLote.Width = 100;
            //
            // colCatEntrada
            //
            colCatEntrada.Caption = "Entrada";
            colCatEntrada.DisplayFormat.FormatString = "dd/MM/yyyy";
            colCatEntrada.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            colCatEntrada.FieldName = "FechaEntrada";
            colCatEntrada.Name = "colCatEntrada";
            colCatEntrada.Visible = true;
            colCatEntrada.VisibleIndex = 3;
            colCatEntrada.Width = 80;
            //
            // colCatCaducidad
            //
            colCatCaducidad.Caption = "Caducidad";
            colCatCaducidad.DisplayFormat.FormatString = "dd/MM/yyyy";
            colCatCaducidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            colCatCaducidad.FieldName = "FechaCaducidad";
            colCatCaducidad.Name = "colCatCaducidad";
            colCatCaducidad.Visible = true;
            colCatCaducidad.VisibleIndex = 4;
            colCatCaducidad.Width = 90;
            //
            // colCatDias
            //
            colCatDias.Caption = "Días restantes";
            colCatDias.FieldName = "DiasRestantes";
            colCatDias.Name = "colCatDias";
            colCatDias.Visible = true;
            colCatDias.VisibleIndex = 5;
            colCatDias.Width = 70;
            //
            // colCatCantidadInicial
            //
            colCatCantidadInicial.Caption = "Cantidad inicial";
            colCatCantidadInicial.DisplayFormat.FormatString = "N4";
            colCatCantidadInicial.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            colCatCantidadInicial.FieldName = "CantidadInicial";
            colCatCantidadInicial.Name = "colCatCantidadInicial";
            colCatCantidadInicial.Visible = true;
            colCatCantidadInicial.VisibleIndex = 6;
            colCatCantidadInicial.Width = 90;
            //
            // colCatDisponible
            //
            colCatDisponible.Caption = "Disponible";
            colCatDisponible.DisplayFormat.FormatString = "N4";
            colCatDisponible.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            colCatDisponible.FieldName = "CantidadActual";
            colCatDisponible.Name = "colCatDisponible";
            colCatDisponible.Visible = true;
            colCatDisponible.VisibleIndex = 7;
            colCatDisponible.Width = 90;
            //
            // colCatConsumido
            //
            colCatConsumido.Caption = "% consumido";
            colCatConsumido.DisplayFormat.FormatString = "N1";
            colCatConsumido.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            colCatConsumido.FieldName = "PorcentajeConsumido";
            colCatConsumido.Name = "colCatConsumido";
            colCatConsumido.Visible = true;
            colCatConsumido.VisibleIndex = 8;
            colCatConsumido.Width = 65;
            //
            // colCatAlmacen
            //
            colCatAlmacen.Caption = "Almacén";
            colCatAlmacen.FieldName = "Almacen";
            colCatAlmacen.Name = "colCatAlmacen";
            colCatAlmacen.Visible = true;
            colCatAlmacen.VisibleIndex = 9;
            colCatAlmacen.Width = 80;
            //
            // colCatEstado
            //
            colCatEstado.Caption = "Estado";
            colCatEstado.FieldName = "Estado";
            colCatEstado.Name = "colCatEstado";
            colCatEstado.Visible = true;
            colCatEstado.VisibleIndex = 10;
            colCatEstado.Width = 80;
            //
            // colCatProveedor
            //
            colCatProveedor.Caption = "Proveedor";
            colCatProveedor.FieldName = "NombreProveedor";
            colCatProveedor.Name = "colCatProveedor";
            colCatProveedor.Visible = true;
            colCatProveedor.VisibleIndex = 11;
            colCatProveedor.Width = 140;
            //
            // lblEstadoCatalogo
            //
            lblEstadoCatalogo.Appearance.Options.UseTextOptions = true;
            lblEstadoCatalogo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstadoCatalogo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstadoCatalogo.Dock = DockStyle.Top;
            lblEstadoCatalogo.Name = "lblEstadoCatalogo";
            lblEstadoCatalogo.Padding = new Padding(8, 2, 8, 4);
            lblEstadoCatalogo.TabIndex = 1;
            lblEstadoCatalogo.Text = "Consultando…";
            //
            // flpBarraCatalogo
            //
            flpBarraCatalogo.AutoSize = true;
            flpBarraCatalogo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarraCatalogo.Controls.Add(tlpCeldaBuscar);
            flpBarraCatalogo.Controls.Add(tlpCeldaEstado);
            flpBarraCatalogo.Controls.Add(_btnKardex);
            flpBarraCatalogo.Controls.Add(_btnBloquear);
            flpBarraCatalogo.Controls.Add(_btnDesbloquear);
            flpBarraCatalogo.Controls.Add(_btnExportLotes);
            flpBarraCatalogo.Controls.Add(_btnTablero);
            flpBarraCatalogo.Dock = DockStyle.Top;
            flpBarraCatalogo.Name = "flpBarraCatalogo";
            flpBarraCatalogo.Padding = new Padding(6, 4, 6, 4);
            flpBarraCatalogo.TabIndex = 0;
            //
            // tlpCeldaBuscar
            //
            tlpCeldaBuscar.Anchor = AnchorStyles.Left;
            tlpCeldaBuscar.AutoSize = true;
            tlpCeldaBuscar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaBuscar.ColumnCount = 2;
            tlpCeldaBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaBuscar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaBuscar.Controls.Add(lblBuscar, 0, 0);
            tlpCeldaBuscar.Controls.Add(_searchCat, 1, 0);
            tlpCeldaBuscar.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaBuscar.Name = "tlpCeldaBuscar";
            tlpCeldaBuscar.RowCount = 1;
            tlpCeldaBuscar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaBuscar.TabIndex = 0;
            //
            // lblBuscar
            //
            lblBuscar.Anchor = AnchorStyles.Left;
            lblBuscar.Margin = new Padding(0, 3, 6, 3);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Buscar:";
            //
            // _searchCat
            //
            _searchCat.Anchor = AnchorStyles.Left;
            _searchCat.Margin = new Padding(0, 3, 0, 3);
            _searchCat.Name = "_searchCat";
            _searchCat.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Repository.ClearButton(),
                new DevExpress.XtraEditors.Repository.SearchButton()
            });
            _searchCat.Properties.NullValuePrompt = "Lote, clave, artículo o proveedor";
            _searchCat.Size = new Size(260, 20);
            _searchCat.TabIndex = 1;
            _searchCat.EditValueChanged += FiltroCatalogo_Changed;
            //
            // tlpCeldaEstado
            //
            tlpCeldaEstado.Anchor = AnchorStyles.Left;
            tlpCeldaEstado.AutoSize = true;
            tlpCeldaEstado.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaEstado.ColumnCount = 2;
            tlpCeldaEstado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaEstado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaEstado.Controls.Add(lblEstado, 0, 0);
            tlpCeldaEstado.Controls.Add(_cboEstado, 1, 0);
            tlpCeldaEstado.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaEstado.Name = "tlpCeldaEstado";
            tlpCeldaEstado.RowCount = 1;
            tlpCeldaEstado.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaEstado.TabIndex = 1;
            //
            // lblEstado
            //
            lblEstado.Anchor = AnchorStyles.Left;
            lblEstado.Margin = new Padding(0, 3, 6, 3);
            lblEstado.Name = "lblEstado";
            lblEstado.TabIndex = 0;
            lblEstado.Text = "Estado:";
            //
            // _cboEstado
            //
            _cboEstado.Anchor = AnchorStyles.Left;
            _cboEstado.EditValue = "TODOS";
            _cboEstado.Margin = new Padding(0, 3, 0, 3);
            _cboEstado.Name = "_cboEstado";
            _cboEstado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cboEstado.Properties.Items.AddRange(new object[] { "TODOS", "ACTIVO", "AGOTADO", "CADUCADO", "BLOQUEADO" });
            _cboEstado.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cboEstado.Size = new Size(120, 20);
            _cboEstado.TabIndex = 1;
            _cboEstado.SelectedIndexChanged += FiltroCatalogo_Changed;
            //
            // _btnKardex
            //
            _btnKardex.Margin = new Padding(0, 3, 6, 3);
            _btnKardex.Name = "_btnKardex";
            _btnKardex.Size = new Size(100, 30);
            _btnKardex.TabIndex = 2;
            _btnKardex.Text = "Ver kardex";
            _btnKardex.Click += BtnKardex_Click;
            //
            // _btnBloquear
            //
            _btnBloquear.Margin = new Padding(0, 3, 6, 3);
            _btnBloquear.Name = "_btnBloquear";
            _btnBloquear.Size = new Size(110, 30);
            _btnBloquear.TabIndex = 3;
            _btnBloquear.Text = "Bloquear lote…";
            _btnBloquear.Click += BtnBloquear_Click;
            //
            // _btnDesbloquear
            //
            _btnDesbloquear.Margin = new Padding(0, 3, 6, 3);
            _btnDesbloquear.Name = "_btnDesbloquear";
            _btnDesbloquear.Size = new Size(130, 30);
            _btnDesbloquear.TabIndex = 4;
            _btnDesbloquear.Text = "Desbloquear lote…";
            _btnDesbloquear.Click += BtnDesbloquear_Click;
            //
            // _btnExportLotes
            //
            _btnExportLotes.Margin = new Padding(0, 3, 6, 3);
            _btnExportLotes.Name = "_btnExportLotes";
            _btnExportLotes.Size = new Size(120, 30);
            _btnExportLotes.TabIndex = 5;
            _btnExportLotes.Text = "Exportar a Excel";
            _btnExportLotes.Click += BtnExportLotes_Click;
            //
            // _btnTablero
            //
            _btnTablero.Margin = new Padding(0, 3, 6, 3);
            _btnTablero.Name = "_btnTablero";
            _btnTablero.Size = new Size(170, 30);
            _btnTablero.TabIndex = 6;
            _btnTablero.Text = "Tablero de caducidades…";
            _btnTablero.Click += BtnTablero_Click;
            //
            // _tabKardex
            //
            _tabKardex.Controls.Add(_gridKardex);
            _tabKardex.Controls.Add(flpTotalesKardex);
            _tabKardex.Controls.Add(_lblLoteKardex);
            _tabKardex.Name = "_tabKardex";
            _tabKardex.Size = new Size(998, 575);
            _tabKardex.Text = "Kardex del lote";
            //
            // _gridKardex
            //
            _gridKardex.Dock = DockStyle.Fill;
            _gridKardex.MainView = _gridKardexView;
            _gridKardex.Name = "_gridKardex";
            _gridKardex.TabIndex = 1;
            _gridKardex.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridKardexView });
            //
            // _gridKardexView
            //
            _gridKardexView.Columns.AddRange(new GridColumn[] { colKarFecha, colKarTipo, colKarCantidad, colKarSaldoAnterior, colKarSaldoActual, colKarDocumento, colKarIdDocumento, colKarUsuario, colKarObservaciones });
            _gridKardexView.GridControl = _gridKardex;
            _gridKardexView.Name = "_gridKardexView";
            _gridKardexView.OptionsBehavior.Editable = false;
            _gridKardexView.OptionsView.ShowGroupPanel = false;
            //
            // colKarFecha
            //
            colKarFecha.Caption = "Fecha";
            colKarFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
            colKarFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colKarFecha.FieldName = "Fecha";
            colKarFecha.Name = "colKarFecha";
            colKarFecha.Visible = true;
            colKarFecha.VisibleIndex = 0;
            colKarFecha.Width = 120;
            //
            // colKarTipo
            //
            colKarTipo.Caption = "Tipo";
            colKarTipo.FieldName = "TipoMovimiento";
            colKarTipo.Name = "colKarTipo";
            colKarTipo.Visible = true;
            colKarTipo.VisibleIndex = 1;
            colKarTipo.Width = 80;
            //
            // colKarCantidad
            //
            colKarCantidad.Caption = "Cantidad";
            colKarCantidad.DisplayFormat.FormatString = "N4";
            colKarCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colKarCantidad.FieldName = "Cantidad";
            colKarCantidad.Name = "colKarCantidad";
            colKarCantidad.Visible = true;
            colKarCantidad.VisibleIndex = 2;
            colKarCantidad.Width = 90;
            //
            // colKarSaldoAnterior
            //
            colKarSaldoAnterior.Caption = "Saldo anterior";
            colKarSaldoAnterior.DisplayFormat.FormatString = "N4";
            colKarSaldoAnterior.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colKarSaldoAnterior.FieldName = "SaldoAnterior";
            colKarSaldoAnterior.Name = "colKarSaldoAnterior";
            colKarSaldoAnterior.Visible = true;
            colKarSaldoAnterior.VisibleIndex = 3;
            colKarSaldoAnterior.Width = 90;
            //
            // colKarSaldoActual
            //
            colKarSaldoActual.Caption = "Saldo actual";
            colKarSaldoActual.DisplayFormat.FormatString = "N4";
            colKarSaldoActual.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colKarSaldoActual.FieldName = "SaldoActual";
            colKarSaldoActual.Name = "colKarSaldoActual";
            colKarSaldoActual.Visible = true;
            colKarSaldoActual.VisibleIndex = 4;
            colKarSaldoActual.Width = 90;
            //
            // colKarDocumento
            //
            colKarDocumento.Caption = "Documento";
            colKarDocumento.FieldName = "TipoDocumento";
            colKarDocumento.Name = "colKarDocumento";
            colKarDocumento.Visible = true;
            colKarDocumento.VisibleIndex = 5;
            colKarDocumento.Width = 90;
            //
            // colKarIdDocumento
            //
            colKarIdDocumento.Caption = "Id. del documento";
            colKarIdDocumento.FieldName = "IdDocumento";
            colKarIdDocumento.Name = "colKarIdDocumento";
            colKarIdDocumento.Visible = true;
            colKarIdDocumento.VisibleIndex = 6;
            colKarIdDocumento.Width = 60;
            //
            // colKarUsuario
            //
            colKarUsuario.Caption = "Usuario";
            colKarUsuario.FieldName = "Usuario";
            colKarUsuario.Name = "colKarUsuario";
            colKarUsuario.Visible = true;
            colKarUsuario.VisibleIndex = 7;
            colKarUsuario.Width = 90;
            //
            // colKarObservaciones
            //
            colKarObservaciones.Caption = "Observaciones";
            colKarObservaciones.FieldName = "Observaciones";
            colKarObservaciones.Name = "colKarObservaciones";
            colKarObservaciones.Visible = true;
            colKarObservaciones.VisibleIndex = 8;
            colKarObservaciones.Width = 200;
            //
            // flpTotalesKardex
            //
            flpTotalesKardex.AutoSize = true;
            flpTotalesKardex.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpTotalesKardex.Controls.Add(_lblTotalEnt);
            flpTotalesKardex.Controls.Add(_lblTotalSal);
            flpTotalesKardex.Controls.Add(_lblSaldoAct);
            flpTotalesKardex.Dock = DockStyle.Bottom;
            flpTotalesKardex.Name = "flpTotalesKardex";
            flpTotalesKardex.Padding = new Padding(6, 4, 6, 4);
            flpTotalesKardex.TabIndex = 2;
            //
            // _lblTotalEnt
            //
            _lblTotalEnt.Margin = new Padding(0, 3, 24, 3);
            _lblTotalEnt.Name = "_lblTotalEnt";
            _lblTotalEnt.TabIndex = 0;
            _lblTotalEnt.Text = "Total entrado: —";
            //
            // _lblTotalSal
            //
            _lblTotalSal.Margin = new Padding(0, 3, 24, 3);
            _lblTotalSal.Name = "_lblTotalSal";
            _lblTotalSal.TabIndex = 1;
            _lblTotalSal.Text = "Total salido: —";
            //
            // _lblSaldoAct
            //
            _lblSaldoAct.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblSaldoAct.Appearance.Options.UseFont = true;
            _lblSaldoAct.Margin = new Padding(0, 3, 24, 3);
            _lblSaldoAct.Name = "_lblSaldoAct";
            _lblSaldoAct.TabIndex = 2;
            _lblSaldoAct.Text = "Saldo actual: —";
            //
            // _lblLoteKardex
            //
            _lblLoteKardex.Appearance.FontSizeDelta = 1;
            _lblLoteKardex.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblLoteKardex.Appearance.Options.UseFont = true;
            _lblLoteKardex.Appearance.Options.UseTextOptions = true;
            _lblLoteKardex.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblLoteKardex.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblLoteKardex.Dock = DockStyle.Top;
            _lblLoteKardex.Name = "_lblLoteKardex";
            _lblLoteKardex.Padding = new Padding(8, 8, 8, 8);
            _lblLoteKardex.TabIndex = 0;
            _lblLoteKardex.Text = "Elija un lote en el catálogo y presione «Ver kardex».";
            //
            // _tabAlertas
            //
            _tabAlertas.Controls.Add(_gridAlertas);
            _tabAlertas.Controls.Add(lblEstadoAlertas);
            _tabAlertas.Controls.Add(flpFiltrosAlertas);
            _tabAlertas.Name = "_tabAlertas";
            _tabAlertas.Size = new Size(998, 575);
            _tabAlertas.Text = "Alertas de caducidad";
            //
            // _gridAlertas
            //
            _gridAlertas.Dock = DockStyle.Fill;
            _gridAlertas.MainView = _gridAlertasView;
            _gridAlertas.Name = "_gridAlertas";
            _gridAlertas.TabIndex = 2;
            _gridAlertas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _gridAlertasView });
            //
            // _gridAlertasView
            //
            _gridAlertasView.Columns.AddRange(new GridColumn[] { colAlClave, colAlArticulo, colAlLote, colAlCaducidad, colAlDias, colAlDisponible, colAlAlmacen, colAlSemaforo });
            _gridAlertasView.GridControl = _gridAlertas;
            _gridAlertasView.Name = "_gridAlertasView";
            _gridAlertasView.OptionsBehavior.Editable = false;
            _gridAlertasView.OptionsView.ShowGroupPanel = false;
            _gridAlertasView.RowCellStyle += GridAlertasView_RowCellStyle;
            //
            // colAlClave
            //
            colAlClave.Caption = "Clave";
            colAlClave.FieldName = "ClaveArticulo";
            colAlClave.Name = "colAlClave";
            colAlClave.Visible = true;
            colAlClave.VisibleIndex = 0;
            colAlClave.Width = 80;
            //
            // colAlArticulo
            //
            colAlArticulo.Caption = "Artículo";
            colAlArticulo.FieldName = "NombreArticulo";
            colAlArticulo.Name = "colAlArticulo";
            colAlArticulo.Visible = true;
            colAlArticulo.VisibleIndex = 1;
            colAlArticulo.Width = 200;
            //
            // colAlLote
            //
            colAlLote.Caption = "Número de lote";
            colAlLote.FieldName = "NumeroLote";
            colAlLote.Name = "colAlLote";
            colAlLote.Visible = true;
            colAlLote.VisibleIndex = 2;
            colAlLote.Width = 100;
            //
            // colAlCaducidad
            //
            colAlCaducidad.Caption = "Caducidad";
            colAlCaducidad.DisplayFormat.FormatString = "dd/MM/yyyy";
            colAlCaducidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colAlCaducidad.FieldName = "FechaCaducidad";
            colAlCaducidad.Name = "colAlCaducidad";
            colAlCaducidad.Visible = true;
            colAlCaducidad.VisibleIndex = 3;
            colAlCaducidad.Width = 90;
            //
            // colAlDias
            //
            colAlDias.Caption = "Días restantes";
            colAlDias.FieldName = "DiasRestantes";
            colAlDias.Name = "colAlDias";
            colAlDias.Visible = true;
            colAlDias.VisibleIndex = 4;
            colAlDias.Width = 70;
            //
            // colAlDisponible
            //
            colAlDisponible.Caption = "Disponible";
            colAlDisponible.DisplayFormat.FormatString = "N4";
            colAlDisponible.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colAlDisponible.FieldName = "CantidadActual";
            colAlDisponible.Name = "colAlDisponible";
            colAlDisponible.Visible = true;
            colAlDisponible.VisibleIndex = 5;
            colAlDisponible.Width = 90;
            //
            // colAlAlmacen
            //
            colAlAlmacen.Caption = "Almacén";
            colAlAlmacen.FieldName = "Almacen";
            colAlAlmacen.Name = "colAlAlmacen";
            colAlAlmacen.Visible = true;
            colAlAlmacen.VisibleIndex = 6;
            colAlAlmacen.Width = 80;
            //
            // colAlSemaforo
            //
            colAlSemaforo.Caption = "Semáforo";
            colAlSemaforo.FieldName = "SemaforoStr";
            colAlSemaforo.Name = "colAlSemaforo";
            colAlSemaforo.Visible = true;
            colAlSemaforo.VisibleIndex = 7;
            colAlSemaforo.Width = 80;
            //
            // lblEstadoAlertas
            //
            lblEstadoAlertas.Appearance.Options.UseTextOptions = true;
            lblEstadoAlertas.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblEstadoAlertas.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblEstadoAlertas.Dock = DockStyle.Top;
            lblEstadoAlertas.Name = "lblEstadoAlertas";
            lblEstadoAlertas.Padding = new Padding(8, 2, 8, 4);
            lblEstadoAlertas.TabIndex = 1;
            lblEstadoAlertas.Text = "Consultando…";
            //
            // flpFiltrosAlertas
            //
            flpFiltrosAlertas.AutoSize = true;
            flpFiltrosAlertas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltrosAlertas.Controls.Add(tlpCeldaDesdeCad);
            flpFiltrosAlertas.Controls.Add(tlpCeldaHastaCad);
            flpFiltrosAlertas.Controls.Add(_chkSoloCrit);
            flpFiltrosAlertas.Controls.Add(_btnActualizarAlertas);
            flpFiltrosAlertas.Controls.Add(_btnExportAl);
            flpFiltrosAlertas.Dock = DockStyle.Top;
            flpFiltrosAlertas.Name = "flpFiltrosAlertas";
            flpFiltrosAlertas.Padding = new Padding(6, 4, 6, 4);
            flpFiltrosAlertas.TabIndex = 0;
            //
            // tlpCeldaDesdeCad
            //
            tlpCeldaDesdeCad.Anchor = AnchorStyles.Left;
            tlpCeldaDesdeCad.AutoSize = true;
            tlpCeldaDesdeCad.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaDesdeCad.ColumnCount = 2;
            tlpCeldaDesdeCad.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesdeCad.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaDesdeCad.Controls.Add(lblDesdeCad, 0, 0);
            tlpCeldaDesdeCad.Controls.Add(_dteDesdeCad, 1, 0);
            tlpCeldaDesdeCad.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaDesdeCad.Name = "tlpCeldaDesdeCad";
            tlpCeldaDesdeCad.RowCount = 1;
            tlpCeldaDesdeCad.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaDesdeCad.TabIndex = 0;
            //
            // lblDesdeCad
            //
            lblDesdeCad.Anchor = AnchorStyles.Left;
            lblDesdeCad.Margin = new Padding(0, 3, 6, 3);
            lblDesdeCad.Name = "lblDesdeCad";
            lblDesdeCad.TabIndex = 0;
            lblDesdeCad.Text = "Desde:";
            //
            // _dteDesdeCad
            //
            _dteDesdeCad.Anchor = AnchorStyles.Left;
            _dteDesdeCad.EditValue = null;
            _dteDesdeCad.Margin = new Padding(0, 3, 0, 3);
            _dteDesdeCad.Name = "_dteDesdeCad";
            _dteDesdeCad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dteDesdeCad.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton()
            });
            _dteDesdeCad.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dteDesdeCad.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            _dteDesdeCad.Size = new Size(115, 20);
            _dteDesdeCad.TabIndex = 1;
            //
            // tlpCeldaHastaCad
            //
            tlpCeldaHastaCad.Anchor = AnchorStyles.Left;
            tlpCeldaHastaCad.AutoSize = true;
            tlpCeldaHastaCad.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tlpCeldaHastaCad.ColumnCount = 2;
            tlpCeldaHastaCad.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHastaCad.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpCeldaHastaCad.Controls.Add(lblHastaCad, 0, 0);
            tlpCeldaHastaCad.Controls.Add(_dteHastaCad, 1, 0);
            tlpCeldaHastaCad.Margin = new Padding(0, 3, 12, 3);
            tlpCeldaHastaCad.Name = "tlpCeldaHastaCad";
            tlpCeldaHastaCad.RowCount = 1;
            tlpCeldaHastaCad.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCeldaHastaCad.TabIndex = 1;
            //
            // lblHastaCad
            //
            lblHastaCad.Anchor = AnchorStyles.Left;
            lblHastaCad.Margin = new Padding(0, 3, 6, 3);
            lblHastaCad.Name = "lblHastaCad";
            lblHastaCad.TabIndex = 0;
            lblHastaCad.Text = "Hasta:";
            //
            // _dteHastaCad
            //
            _dteHastaCad.Anchor = AnchorStyles.Left;
            _dteHastaCad.EditValue = null;
            _dteHastaCad.Margin = new Padding(0, 3, 0, 3);
            _dteHastaCad.Name = "_dteHastaCad";
            _dteHastaCad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _dteHastaCad.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton()
            });
            _dteHastaCad.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dteHastaCad.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            _dteHastaCad.Size = new Size(115, 20);
            _dteHastaCad.TabIndex = 1;
            //
            // _chkSoloCrit
            //
            _chkSoloCrit.Anchor = AnchorStyles.Left;
            _chkSoloCrit.Margin = new Padding(0, 3, 12, 3);
            _chkSoloCrit.Name = "_chkSoloCrit";
            _chkSoloCrit.Properties.Caption = "Solo críticos";
            _chkSoloCrit.Size = new Size(110, 20);
            _chkSoloCrit.TabIndex = 2;
            //
            // _btnActualizarAlertas
            //
            _btnActualizarAlertas.Margin = new Padding(0, 3, 6, 3);
            _btnActualizarAlertas.Name = "_btnActualizarAlertas";
            _btnActualizarAlertas.Size = new Size(100, 30);
            _btnActualizarAlertas.TabIndex = 3;
            _btnActualizarAlertas.Text = "Actualizar";
            _btnActualizarAlertas.Click += BtnActualizarAlertas_Click;
            //
            // _btnExportAl
            //
            _btnExportAl.Margin = new Padding(0, 3, 6, 3);
            _btnExportAl.Name = "_btnExportAl";
            _btnExportAl.Size = new Size(120, 30);
            _btnExportAl.TabIndex = 4;
            _btnExportAl.Text = "Exportar a Excel";
            _btnExportAl.Click += BtnExportAlertas_Click;
            //
            // FrmLotes
            //
            ClientSize = new Size(1000, 600);
            Controls.Add(_tabs);
            MinimumSize = new Size(620, 420);
            Name = "FrmLotes";
            Text = Titulo;
            WindowState = FormWindowState.Maximized;
            Load += FrmLotes_Load;
            ((ISupportInitialize)_tabs).EndInit();
            _tabs.ResumeLayout(false);
            _tabCatalog.ResumeLayout(false);
            _tabCatalog.PerformLayout();
            ((ISupportInitialize)_gridCat).EndInit();
            ((ISupportInitialize)_gridCatView).EndInit();
            flpBarraCatalogo.ResumeLayout(false);
            flpBarraCatalogo.PerformLayout();
            tlpCeldaBuscar.ResumeLayout(false);
            tlpCeldaBuscar.PerformLayout();
            ((ISupportInitialize)_searchCat.Properties).EndInit();
            tlpCeldaEstado.ResumeLayout(false);
            tlpCeldaEstado.PerformLayout();
            ((ISupportInitialize)_cboEstado.Properties).EndInit();
            _tabKardex.ResumeLayout(false);
            _tabKardex.PerformLayout();
            ((ISupportInitialize)_gridKardex).EndInit();
            ((ISupportInitialize)_gridKardexView).EndInit();
            flpTotalesKardex.ResumeLayout(false);
            flpTotalesKardex.PerformLayout();
            _tabAlertas.ResumeLayout(false);
            _tabAlertas.PerformLayout();
            ((ISupportInitialize)_gridAlertas).EndInit();
            ((ISupportInitialize)_gridAlertasView).EndInit();
            flpFiltrosAlertas.ResumeLayout(false);
            flpFiltrosAlertas.PerformLayout();
            tlpCeldaDesdeCad.ResumeLayout(false);
            tlpCeldaDesdeCad.PerformLayout();
            ((ISupportInitialize)_dteDesdeCad.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)_dteDesdeCad.Properties).EndInit();
            tlpCeldaHastaCad.ResumeLayout(false);
            tlpCeldaHastaCad.PerformLayout();
            ((ISupportInitialize)_dteHastaCad.Properties.CalendarTimeProperties).EndInit();
            ((ISupportInitialize)_dteHastaCad.Properties).EndInit();
            ((ISupportInitialize)_chkSoloCrit.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
