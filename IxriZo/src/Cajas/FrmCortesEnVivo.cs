using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Impresion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Ventas;
using static IxriZo.Cajas.CortesEnVivoService;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Cortes en vivo: el mismo corte de caja que sale impreso, pero contado AHORA MISMO desde los registros
    /// de la base. También se puede volver a pintar uno ya cerrado para compararlo contra lo que se entregó.
    /// </summary>
    public sealed partial class FrmCortesEnVivo : XtraForm
    {
        private List<TurnoCorte> _turnos = new List<TurnoCorte>();
        private readonly List<string> _filtrosSinLista = new List<string>();
        private string _estadoTexto = string.Empty;
        private bool _dibujando;
        private const int TopeTiraAviso = 12;
        private string _folioFalla;
        private bool _estadoFalla;

        public FrmCortesEnVivo()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnConsultar);
        }

        private void FrmCortesEnVivo_Load(object sender, EventArgs e)
        {
            Inicializar();
        }

        private void FrmCortesEnVivo_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stopping the timer on close keeps a tick from drawing into a form that is closing.
            tmrRefresco.Stop();
        }

        private void tmrRefresco_Tick(object sender, EventArgs e)
        {
            RefrescarAutomatico();
        }

        private void cboTiendas_EditValueChanged(object sender, EventArgs e)
        {
            CargarCajas();
        }

        private void chkCerrados_CheckedChanged(object sender, EventArgs e)
        {
            AplicarModoCerrados();
        }

        private void chkAuto_CheckedChanged(object sender, EventArgs e)
        {
            AplicarAutoRefresco();
        }

        private void spnSegundos_EditValueChanged(object sender, EventArgs e)
        {
            AplicarAutoRefresco();
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            Consultar();
        }

        private void view_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            DibujarSeleccionado();
        }

        private void btnAnterior_Click(object sender, EventArgs e)
        {
            Mover(-1);
        }

        private void btnSiguiente_Click(object sender, EventArgs e)
        {
            Mover(1);
        }

        private void btnVerTodos_Click(object sender, EventArgs e)
        {
            VerTodos();
        }

        private void Inicializar()
        {
            try
            {
                // Los mismos filtros que Corte de caja, para que los dos reportes digan lo mismo de la
                // misma época. La diferencia es el estado: aquí el rango aplica sólo si se pide cerrados.
                DateTime hoy = HorarioSistema.AhoraDelServidorOLocal().Date;
                dtDesde.EditValue = hoy.AddDays(-7);
                dtHasta.EditValue = hoy;

                // AnotarFiltro va ANTES del aviso de Estado(), marcar una lista como no leida despues de
                // llamarlo dejaria su "No se pudo consultar" sin aparecer hasta la siguiente consulta.
                AnotarFiltro("tiendas", Llenar(cboTiendas, ReporteFiltros.CargarTiendas));
                AnotarFiltro("almacenes", Llenar(cboAlmacenes, ReporteFiltros.CargarAlmacenes));
                AnotarFiltro("cajeros", Llenar(cboCajeros, ReporteFiltros.CargarCajeros));
                CargarCajas();
                // Applied once at load so the date editors match the checkbox. Both editors start
                // disabled in the designer.
                AplicarModoCerrados();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmCortesEnVivo.Inicializar", "No se pudieron preparar los filtros de «Cortes en vivo».", ex, null);
            }

            // The query still runs if filter preparation failed. Unread filters are empty, and
            // AvisoFiltros reports them.
            Consultar();
        }

        private static bool Llenar(CheckedComboBoxEdit combo, Action<CheckedComboBoxEdit> cargar)
        {
            combo.Properties.DataSource = null;
            cargar(combo);
            // DataSource is cleared before loading, so a non-null value afterwards can only come
            // from the loader. A loader that fails without throwing is therefore still detected as
            // not read.
            bool leida = combo.Properties.DataSource != null;
            if (!leida)
            {
                // Sin DataSource el combo conservaria los valores marcados de la lista anterior.
                combo.EditValue = null;
            }
            return leida;
        }

        /// <summary>Anota si la lista del filtro se pudo leer, para que el aviso de Estado() sepa de que
        /// filtro hablar.</summary>
        private void AnotarFiltro(string lista, bool leida)
        {
            if (leida)
            {
                _filtrosSinLista.Remove(lista);
                return;
            }
            // A list is listed at most once, even if it fails on every tienda change.
            if (!_filtrosSinLista.Contains(lista))
            {
                _filtrosSinLista.Add(lista);
            }
        }

        private void CargarCajas()
        {
            // Las cajas dependen de las tiendas elegidas.
            bool leida;
            try
            {
                leida = Llenar(cboCajas, c => ReporteFiltros.CargarCajas(c, ReporteFiltros.Seleccionados(cboTiendas)));
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmCortesEnVivo.CargarCajas", ex, null);
                leida = false;
            }
            AnotarFiltro("cajas", leida);
            // «Cargar cajas» se llama al abrir el formulario y al cambiar la tienda, o sea ANTES del primer
            // Estado() y sin esperar que el cajero pulse algo: si la lista no se leyó, hay que enterarse.
            Estado(_estadoTexto, _estadoFalla);
        }

        private void AplicarModoCerrados()
        {
            bool rango = chkCerrados.Checked;
            dtDesde.Enabled = rango;
            dtHasta.Enabled = rango;
        }

        private void AplicarAutoRefresco()
        {
            // The timer is stopped first so that any change of checkbox or seconds restarts the
            // countdown from zero. Unchecking the box leaves it stopped.
            tmrRefresco.Stop();
            if (!chkAuto.Checked)
            {
                return;
            }

            int seg = Convert.ToInt32(spnSegundos.EditValue ?? 60);
            // The 15-second floor repeats the spinner's minimum in case EditValue arrives out of
            // range. Example: 60 gives Interval = 60000 ms, and a null value falls back to 60.
            tmrRefresco.Interval = Math.Max(15, seg) * 1000;
            tmrRefresco.Start();
        }

        // ------------------------------------------------------------ consulta y dibujo

        private void Consultar()
        {
            bool listaDibujada = false;
            try
            {
                Cursor = Cursors.WaitCursor;
                Estado("Consultando los cortes…");

                Filtros filtros = new Filtros
                {
                    Tiendas = ReporteFiltros.Seleccionados(cboTiendas),
                    Almacenes = ReporteFiltros.Seleccionados(cboAlmacenes),
                    Cajas = ReporteFiltros.Seleccionados(cboCajas),
                    Cajeros = ReporteFiltros.Seleccionados(cboCajeros),
                    SoloAbiertos = !chkCerrados.Checked,
                    Desde = dtDesde.DateTime,
                    Hasta = dtHasta.DateTime,
                    Candado = ReporteFiltros.CandadoFranquicia("cc.IdTienda", cboTiendas, "cj.IdAlmacen", cboAlmacenes, false)
                };

                _turnos = ObtenerTurnos(filtros);
                listaDibujada = true;
                Publicar();
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Mostrar(this, "FrmCortesEnVivo.Consultar", "No se pudo consultar la lista de cortes.", ex, null);
                // listaDibujada tells where the failure happened. If ObtenerTurnos threw, _turnos
                // and the grid still hold the previous query, so the message says the visible list
                // is the old one. If Publicar threw, the new list was already assigned, and the
                // plain message is used instead.
                Estado(!listaDibujada && view.RowCount > 0
                        ? $"No se pudo consultar la lista de cortes (folio {folio}): la lista que se ve es la de la consulta anterior."
                        : $"No se pudo consultar la lista de cortes (folio {folio}). Revise la conexión y presione Consultar.",
                    falla: true);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void Publicar()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Estado", typeof(string));
            dt.Columns.Add("Tienda", typeof(string));
            dt.Columns.Add("Caja", typeof(string));
            dt.Columns.Add("Cajero", typeof(string));
            dt.Columns.Add("Apertura", typeof(DateTime));
            dt.Columns.Add("Cierre", typeof(DateTime));
            dt.Columns.Add("Folio", typeof(int));

            foreach (TurnoCorte t in _turnos)
            {
                DataRow row = dt.NewRow();
                row["Estado"] = t.EstadoTexto;
                row["Tienda"] = t.TiendaNombre;
                row["Caja"] = t.CajaNombre;
                row["Cajero"] = t.Cajero;
                row["Apertura"] = t.FechaApertura;
                // An open shift has no closing time, so DBNull is stored in the nullable DateTime
                // column.
                row["Cierre"] = (object)t.FechaCierre ?? DBNull.Value;
                row["Folio"] = t.IdCorteCaja;
                dt.Rows.Add(row);
            }

            grid.DataSource = dt;
            GridViewHelper.AplicarTodasMejoras(view);

            if (dt.Rows.Count == 0)
            {
                // An empty result clears the viewer, so no paper from the previous query stays on
                // screen next to an empty list.
                visor.DocumentSource = null;
                Estado(chkCerrados.Checked
                        ? "No hay cortes en ese rango con los filtros elegidos."
                        : "No hay ninguna caja con el corte abierto ahora mismo. " +
                          "Marque «Incluir cortes ya cerrados» para ver los del histórico.");
                return;
            }

            Estado($"{dt.Rows.Count} corte(s). Elija uno en la lista para verlo.");

            // DibujarSeleccionado is called explicitly, so the first shift is drawn even if moving
            // the focus to row 0 does not raise FocusedRowChanged.
            view.FocusedRowHandle = 0;
            DibujarSeleccionado();
        }

        /// <summary>Turno al que apunta la fila con el foco.</summary>
        private TurnoCorte Seleccionado()
        {
            // The focused row handle is mapped to the data-source index because the grid may be
            // sorted or filtered. DataTable rows are added in _turnos order, so that index is also
            // the position in _turnos. With no focused row the index is negative and null is
            // returned.
            int src = view.GetDataSourceRowIndex(view.FocusedRowHandle);
            return (src < 0 || src >= _turnos.Count) ? null : _turnos[src];
        }

        private void Mover(int delta)
        {
            if (_turnos.Count == 0)
            {
                return;
            }

            int src = view.GetDataSourceRowIndex(view.FocusedRowHandle);
            // With no focused row the move starts from the first shift.
            if (src < 0)
            {
                src = 0;
            }

            // Clamp keeps the move at the ends. From the last of 5 shifts (index 4), Siguiente
            // gives 5, which is clamped back to 4.
            int nuevo = Math.Clamp(src + delta, 0, _turnos.Count - 1);
            // GetRowHandle takes a data-source index, so Anterior and Siguiente step through
            // _turnos order. If the user has sorted the grid, that can differ from the order on
            // screen.
            view.FocusedRowHandle = view.GetRowHandle(nuevo);
        }

        private void DibujarSeleccionado(bool avisarConVentana = true)
        {
            TurnoCorte t = Seleccionado();
            if (t == null)
            {
                return;
            }
            Dibujar(new[] { t }, $"{t.CajaNombre} — {t.TiendaNombre}", avisarConVentana);
        }

        private void VerTodos()
        {
            if (_turnos.Count == 0)
            {
                return;
            }

            // Confirmation is only asked above TopeTiraAviso (12) shifts. Each shift in the strip
            // is a full query of its own.
            if (_turnos.Count > TopeTiraAviso
                && XtraMessageBox.Show(this,
                    $"Se van a dibujar {_turnos.Count} cortes, uno tras otro.\n\n" +
                    "Cada corte vuelve a consultarse completo contra la base, así que puede tardar " +
                    "y carga la misma base en la que las cajas están cobrando.\n\n¿Continuar?",
                    "Cortes en vivo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            Dibujar(_turnos, $"{_turnos.Count} cortes seguidos");
        }

        private void Dibujar(IReadOnlyList<TurnoCorte> turnos, string queEs, bool avisarConVentana = true)
        {
            // _dibujando blocks a nested draw while one is still building. Examples are a focus
            // change or a timer tick arriving mid-draw. An empty list draws nothing and leaves the
            // viewer as it was.
            if (_dibujando || turnos.Count == 0)
            {
                return;
            }

            try
            {
                _dibujando = true;
                Cursor = Cursors.WaitCursor;
                Estado($"Dibujando {queEs}…");

                XtraReport primero = ConstruirReporte(turnos[0]);
                primero.CreateDocument();

                // La tira va sobre el mismo XtraReport: las páginas de cada corte se añaden una tras otra.
                for (int i = 1; i < turnos.Count; i++)
                {
                    XtraReport siguiente = ConstruirReporte(turnos[i]);
                    siguiente.CreateDocument();
                    // Every later report is rendered on its own, and its pages are appended to the
                    // first report. The viewer therefore shows a single document with the shifts
                    // in list order.
                    primero.Pages.AddRange(siguiente.Pages);
                }

                visor.DocumentSource = primero;
                // Clearing the folio after a successful draw means the next auto-refresh failure
                // is logged again, once, with a new folio. Without this, a later outage would
                // reuse the folio of an earlier, unrelated failure.
                _folioFalla = null;
                Estado(turnos.Count == 1
                    ? $"{queEs} — al {FormatoFechaDocumento.FechaHora(HorarioSistema.AhoraDelServidorOLocal())}"
                    : $"{queEs} — use las flechas del visor para pasar de un corte a otro.");
            }
            catch (Exception ex)
            {
                // All the folios in the strip go into the log, because the exception does not say
                // which shift failed.
                string queCorte = "IdCorteCaja: " + string.Join(", ", turnos.Select(t => t.IdCorteCaja));

                if (avisarConVentana)
                {
                    // The viewer is cleared on a manual draw failure, so an earlier shift's paper
                    // is never shown as if it were the one requested.
                    visor.DocumentSource = null;
                    _folioFalla = ErroresUi.Mostrar(this, "FrmCortesEnVivo.Dibujar",
                        $"No se pudo dibujar el corte ({queEs}).", ex, queCorte);
                    Estado($"No se pudo dibujar el corte ({queEs}; folio {_folioFalla}).", falla: true);
                    return;
                }

                // Refresco automatico: el timer vuelve a llamar cada tantos segundos y una falla suele ser un
                // lapso de red pasajero. Se registra una vez y se sigue, conservando el papel ya dibujado y
                // explicando por que no cambia.
                if (_folioFalla == null)
                {
                    _folioFalla = ErroresUi.Registrar("FrmCortesEnVivo.Dibujar", ex, queCorte);
                }
                string cuando = IxriZo.Configuracion.HorarioSistema.Ahora().ToString("HH:mm:ss");
                // The interval is in milliseconds, so dividing by 1000 gives the seconds shown in
                // the message.
                int seg = tmrRefresco.Interval / 1000;
                Estado(visor.DocumentSource != null
                    ? $"No se pudo actualizar el corte ({queEs}) a las {cuando} (folio {_folioFalla}): el papel que se ve es " +
                      $"el de la última vez que se dibujó. Se vuelve a intentar cada {seg} segundos."
                    : $"No se pudo dibujar el corte ({queEs}) a las {cuando} (folio {_folioFalla}). " +
                      $"Se vuelve a intentar cada {seg} segundos.",
                    falla: true);
            }
            finally
            {
                _dibujando = false;
                Cursor = Cursors.Default;
            }
        }

        private void RefrescarAutomatico()
        {
            TurnoCorte t = Seleccionado();
            // Only open shifts are refreshed, because a closed shift's figures no longer change.
            // The _dibujando check means a tick that lands during a draw is skipped, not queued.
            if (t == null || !t.Abierto || _dibujando)
            {
                return;
            }
            DibujarSeleccionado(avisarConVentana: false);
        }

        // ------------------------------------------------------------ barra de estado

        private void Estado(string texto, bool falla = false)
        {
            _estadoTexto = texto;
            _estadoFalla = falla;
            string aviso = AvisoFiltros();
            // The query message and the filter notice are shown together. If either one is empty,
            // only the other is shown.
            lblEstado.Text = texto.Length == 0 ? aviso
                           : aviso.Length == 0 ? texto
                           : texto + "  ·  " + aviso;
            // El color sólo se aplica con falla o con aviso de filtros; si no, la etiqueta usa el habitual.
            lblEstado.Appearance.ForeColor = ColorSemantico.Neutro;
            // The colour is only used when there is a failure or a filter notice. Otherwise the
            // label keeps its normal colour.
            lblEstado.Appearance.Options.UseForeColor = falla || aviso.Length > 0;
            // Se pinta ya: lo que sigue a Estado() suele ocupar el hilo de la ventana hasta terminar.
            lblEstado.Update();
        }

        /// <summary>Los filtros cuya lista no se leyó, en el orden en que están a la vista; así el aviso
        /// los nombra siempre igual aunque el fallo se anotara primero por caja.</summary>
        private static readonly string[] OrdenFiltros = { "tiendas", "almacenes", "cajas", "cajeros" };

        private string AvisoFiltros()
        {
            // Sin este aviso una lista que no se leyó deja el filtro SIN opciones con la ventana ya abierta
            // y la consulta sigue pasando sin que se sepa por qué. Se repite en cada Estado() para que el
            // mensaje de resultado no lo tape.
            List<string> sin = OrdenFiltros.Where(_filtrosSinLista.Contains).ToList();
            int n = sin.Count;
            if (n == 0)
            {
                return string.Empty;
            }

            // Example: with tiendas, almacenes and cajas unread this gives "tiendas, almacenes y
            // cajas". A single list is named on its own.
            string nombres = n == 1 ? sin[0] : string.Join(", ", sin.Take(n - 1)) + " y " + sin[n - 1];
            return n == 1
                ? $"No se pudo consultar la lista de {nombres}: ese filtro queda sin opciones. Vuelva a abrir la ventana cuando haya conexión."
                : $"No se pudieron consultar las listas de {nombres}: esos filtros quedan sin opciones. Vuelva a abrir la ventana cuando haya conexión.";
        }
    }
}
