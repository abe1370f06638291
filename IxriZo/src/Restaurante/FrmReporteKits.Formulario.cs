/*
 * Runs the kit (combo) sales report window. The filter bar and the origin selector build a
 * ConsultaKits; a background task runs it through VentasKitsService, and the returned
 * ResultadoKits fills the headline, the indicator band, the combo selector, the chart of choices
 * per slot and seven tabbed grids. _resultado and _ultima hold the last good result and the query
 * behind it, and the double click, export, print, PDF, mail and save-layout actions read them
 * instead of the live filters. The _consultando flag keeps a second query from starting over a
 * pending one, and Viva keeps a late reply off a closed window. Tab order, _vistas, _rejillas, the
 * tables listed in Mostrar and DimensionKits.Todas are matched by index, so all of them must
 * change together.
 */
using System;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Text;
using System.Globalization;
using System.Threading.Tasks;
using System.Linq;
using IxriZo.Consultas;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Reporte de ventas de kits: qué combos se venden y qué se elige en cada hueco, con una pestaña por
    /// combo, opción, pieza, día, canal, mesero y hora.
    ///
    /// La consulta se arma con TODOS los filtros, no solo con el periodo: al cambiar de origen o de
    /// tienda vacía los resultados viejos, y el título y el archivo llevan el periodo y el origen que
    /// rigieron la consulta, no los que se están tecleando.
    /// </summary>
    public class FrmReporteKits : DevExpress.XtraEditors.XtraForm,
        IxriZo.Consultas.ConsultaVistasLayoutHelper.IRejillasPropias,
        IxriZo.Consultas.ConsultaVistasLayoutHelper.IVistaRefrescable,
        IConsultaConTiendaDeLaCaja
    {
        /// <summary>
        /// Shown in the headline until a query succeeds. Vaciar puts it back, and
        /// Rejilla_DibujarVacia draws it in empty grids while _resultado is null.
        /// </summary>
        private const string TextoSinConsultar = "Elija el periodo, la tienda y el origen, y presione Consultar (F5).";

        /// <summary>
        /// The filter bar mounted on this form. It holds the period and store editors, raises
        /// Consultar and Limpiado, and builds the SQL where clause for the query.
        /// </summary>
        private IxriZo.Consultas.FiltroMovimientosBar _filtros;
        /// <summary>
        /// The items are added in the order of Origenes, so SelectedIndex is also the index into
        /// that array, and OrigenElegido relies on that.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cboOrigen;
        /// <summary>
        /// Index i here is the same index in _rejillas, tabs.TabPages and DimensionKits.Todas, and
        /// Enlazar, LlaveDe and the export and save actions all depend on that match.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView[] _vistas;
        private DevExpress.XtraGrid.GridControl[] _rejillas;

        /// <summary>El resultado de la última consulta; null mientras no se haya consultado bien.</summary>
        private ResultadoKits _resultado;

        /// <summary>La última consulta ejecutada, para el doble clic y para los encabezados.</summary>
        private ConsultaKits _ultima;

        /// <summary>Mientras dura la consulta, para no lanzar otra encima de la que sigue en la red.</summary>
        private bool _consultando;

        /// <summary>Para no tocar los controles ya destruidos si la red se tarda y el usuario cierra.</summary>
        private bool _cerrada;

        /// <summary>Mientras se llena el selector de combos, para que sus cambios no rehagan la gráfica.</summary>
        private bool _llenandoSelector;

        /// <summary>Los layouts guardados de cada pestaña, leídos de la base una sola vez.</summary>
        private System.Collections.Generic.Dictionary<string, string> _vistasGuardadas;

        /// <summary>
        /// Empty-chart text for both charts before any query. Once a result exists, PintarGrafica
        /// replaces it on the main chart with a more specific reason.
        /// </summary>
        private const string TextoGraficaSinConsultar = "Elija el periodo y presione Consultar para ver qué se elige en cada combo.";

        /// <summary>
        /// Cuántos combos distintos caben en la gráfica sin volverse ilegible. Al rebasarlo, se dibujan los
        /// primeros en el orden de venta y se avisa en la pantalla; la lista del selector sigue
        /// ofreciéndolos todos.
        /// </summary>
        internal const int MaxCombosGrafica = 8;

        /// <summary>
        /// Set through IConsultaConTiendaDeLaCaja. It only has an effect if it is set before Load
        /// runs, because Load is the only place that reads it.
        /// </summary>
        private bool _tiendaDeLaCaja;

        /// <summary>Lo único que el test de la lectura resumida sustituye.</summary>
        internal System.Func<ConsultaKits, ResultadoKits> LectorDePrueba;

        private void ConfigurarUi()
        {
            // Of the bar's filters, only the store filter is shown, because the where clause built
            // in Consultar maps only the date and store columns.
            _filtros = IxriZo.Consultas.FiltroMovimientosBar.Montar(this);
            _filtros.MostrarFiltros(tienda: true, almacen: false, caja: false, cajero: false, vendedor: false);

            _cboOrigen = new DevExpress.XtraEditors.ComboBoxEdit { Size = new System.Drawing.Size(140, 22) };
            ((DevExpress.XtraEditors.Repository.RepositoryItemButtonEdit)_cboOrigen.Properties).TextEditStyle =
                DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            foreach (var o in Origenes) _cboOrigen.Properties.Items.Add(o.Nombre);
            _cboOrigen.SelectedIndex = 0;
            _cboOrigen.ToolTip = "Restaurante: los tickets que cobró una comanda. Mostrador: los que no vienen de ninguna comanda.";
            // The origin field joins the bar's own row, so it is laid out with the other filters.
            _filtros.AgregarCampos(IxriZo.Helpers.UiReflujo.Campo("Origen:", _cboOrigen, _cboOrigen.Width));

            // The bar raises Consultar only when its own checks pass. Limpiado wipes the results
            // so that cleared filters never sit next to old numbers.
            _filtros.Consultar += Consultar;
            _filtros.Limpiado += Vaciar;

            // Cambiar un filtro deja de mostrar resultados viejos contra etiquetas que ya no coinciden.
            _filtros.Desde.EditValueChanged += (_, _) => FiltroCambiado();
            _filtros.Hasta.EditValueChanged += (_, _) => FiltroCambiado();
            _filtros.Tiendas.EditValueChanged += (_, _) => FiltroCambiado();
            _cboOrigen.SelectedIndexChanged += (_, _) => FiltroCambiado();

            // The body panel docks Fill. Bringing it to the front makes it dock last, so it takes
            // only the space left by the filter bar, labels, band and buttons.
            pnlCuerpo.BringToFront();

            IxriZo.Helpers.Diseno.Rotulo(lblPregunta, IxriZo.Helpers.Diseno.Tipo.Cuerpo, IxriZo.Helpers.Diseno.Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblHallazgo, IxriZo.Helpers.Diseno.Tipo.Realce, IxriZo.Helpers.Diseno.Paleta.Texto);
            IxriZo.Helpers.Diseno.Rotulo(lblCombo, IxriZo.Helpers.Diseno.Tipo.Cuerpo, IxriZo.Helpers.Diseno.Paleta.Texto);
            IxriZo.Helpers.Diseno.Rotulo(lblLimite, IxriZo.Helpers.Diseno.Tipo.Nota, IxriZo.Helpers.Diseno.Paleta.TextoSecundario);
            IxriZo.Helpers.Diseno.Rotulo(lblConsultando, IxriZo.Helpers.Diseno.Tipo.CuerpoFuerte, IxriZo.Helpers.Diseno.Paleta.TextoSecundario);
            cboCombo.ToolTip = "Marque uno o varios combos: la gráfica enseña cada uno, uno debajo de otro, con sus propios porcentajes. La lista va del más vendido al menos vendido.";
            // Any resize recomputes the tab row height, so the grids follow the window.
            pnlCuerpo.Resize += (_, _) => AjustarAltos();

            // Both arrays follow the designer's tab order: Por combo, Qué se elige, Piezas, Por
            // día, Por canal, Por mesero and Por hora.
            _vistas = new[] { gvPorCombo, gvQueSeElige, gvPiezas, gvPorDia, gvPorCanal, gvPorMesero, gvPorHora };
            _rejillas = new[] { gridPorCombo, gridQueSeElige, gridPiezas, gridPorDia, gridPorCanal, gridPorMesero, gridPorHora };
            foreach (var gv in _vistas)
            {
                // Antes de aplicar las demás mejoras: el doble clic de estas rejillas es del formulario.
                IxriZo.Reportes.GridDobleClic.Propio(gv);
                IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gv);
            }

            btnExportar.ToolTip = "Exporta a Excel la pestaña que se está viendo.";
            btnImprimir.ToolTip = "Vista previa del tablero —hallazgo, indicadores, gráfica y la pestaña que se está viendo—, lista para imprimir.";
            btnPdf.ToolTip = "Guarda el mismo documento que se imprime como PDF.";
            btnCorreo.ToolTip = "Manda por correo el PDF del tablero y el Excel de la pestaña que se está viendo.";
            btnGuardarVista.ToolTip = "Guarda las columnas, el orden y los anchos de la pestaña que se está viendo, para este usuario.";

            // Leaves the unqueried state: an empty selector, empty charts and unbound grids.
            Vaciar();
        }

        private void FrmReporteKits_Load(object sender, System.EventArgs e)
        {
            // Catalogs load at Load, after the constructor has mounted and wired the bar.
            _filtros.CargarCatalogos();
            // Only when UsarTiendaDeLaCaja was called earlier. The store filter is then pinned to
            // the register's scope.
            if (_tiendaDeLaCaja) _filtros.FijarTiendaDeLaCaja(TiendaRestauranteUi.Alcance());
            // Loading catalogs and pinning the store can change the filter editors. Ending with
            // Vaciar guarantees the unqueried state whatever those steps left.
            Vaciar();
        }

        void IConsultaConTiendaDeLaCaja.UsarTiendaDeLaCaja() => _tiendaDeLaCaja = true;

        /// <summary>
        /// F5 pide la consulta desde cualquier pestaña. No hace nada mientras una consulta está en curso,
        /// para que una pregunta a la red no se encime en otra.
        /// Alt/Ctrl/Shift quedan libres para lo que cada control quiera; por eso solo se atiende la tecla
        /// pelada.
        /// </summary>
        private void FrmReporteKits_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != System.Windows.Forms.Keys.F5 || e.Alt || e.Control || e.Shift) return;
            e.Handled = true;
            // SuppressKeyPress keeps F5 from also reaching the focused control. KeyPreview, set in
            // InitializeComponent, lets the form see the key first.
            e.SuppressKeyPress = true;
            PedirConsulta();
        }

        /// <summary>ConsultaVistasLayoutHelper exige este contrato para el menú contextual.</summary>
        public void RefrescarVista() => PedirConsulta();

        /// <summary>Cuántas veces se pidió la consulta con F5 o desde el menú contextual.</summary>
        internal int PeticionesF5 { get; private set; }

        private void PedirConsulta()
        {
            // Counts every request, including those that are ignored because a query is running or
            // the window is closing.
            PeticionesF5++;
            // Mientras dura una antes no se lanza otra encima —la misma garantía que BtnConsultar.Enabled—,
            // y sin tienda válida ni periodo correcto LanzarConsulta no hace nada: el mensaje lo pone la
            // propia barra, para el botón Consultar y para F5.
            if (!_consultando && Viva) _filtros.LanzarConsulta();
        }

        // Que la respuesta de la red no toque la ventana si ya la cerraron.
        private void FrmReporteKits_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // A cancelled close keeps the window alive and usable, so the flag is raised only when
            // the close goes ahead.
            if (!e.Cancel) _cerrada = true;
        }

        /// <summary>
        /// _cerrada is raised in FormClosing, before disposal starts. This covers an await
        /// continuation that resumes between closing and Dispose, when IsDisposed is still false.
        /// </summary>
        private bool Viva => !_cerrada && !IsDisposed && !Disposing;

        private void FiltroCambiado()
        {
            if (_consultando) return;   // aquí llegan los ajustes de los propios filtros que lanza la consulta
            Vaciar();
        }

        internal void Consultar()
        {
            // The same guard as PedirConsulta, for calls that arrive straight from the bar's
            // Consultar event.
            if (_consultando || !Viva) return;

            // Armar la consulta puede fallar con filtros que no cuadran: se avisa con folio antes de ir
            // a la red, igual que las consultas de siempre.
            ConsultaKits consulta;
            // ConstruirWhere gets the date column as v.Fecha and the store column as v.IdTienda. A
            // failure here never reaches the network.
            try
            {
                // La consulta lleva el periodo, los filtros, el origen y la tienda de ESTE momento;
                // Mostrar no vuelve a leer esos controles cuando regresa la red.
                consulta = new ConsultaKits(
                    _filtros.ConstruirWhere(new IxriZo.Consultas.FiltroMovimientosColumnas
                    {
                        ColFecha = "v.Fecha",
                        ColTienda = "v.IdTienda"
                    }),
                    _filtros.FechaDesde,
                    _filtros.FechaHasta,
                    OrigenElegido);
            }
            catch (Exception ex)
            {
                var folio = IxriZo.Diagnostico.ErroresUi.Registrar("FrmReporteKits.Consultar", ex);
                // Vaciar runs first so its TextoSinConsultar does not overwrite the error. The
                // null SQL number selects the generic message.
                Vaciar();
                lblHallazgo.Text = TextoError(null, folio);
                return;
            }

            // Clears the previous result before waiting, so nothing from the old query stays on
            // screen. Meanwhile the actions report that there is nothing yet.
            Vaciar();
            PonerConsultando(true);
            // EjecutarAsync runs synchronously up to its first await. If it has already finished,
            // its finally has already cleared ConsultaEnCurso, and storing the completed task
            // would leave a stale value, so null is kept.
            var tarea = EjecutarAsync(consulta);
            ConsultaEnCurso = tarea.IsCompleted ? null : tarea;
        }

        /// <summary>La consulta que está en curso, para los tests: await ConsultaEnCurso en vez de sondear.</summary>
        internal Task ConsultaEnCurso { get; private set; }

        private async Task EjecutarAsync(ConsultaKits consulta)
        {
            try
            {
                // La lista de vistas guardadas solo se lee la primera vez, junto con la consulta.
                bool leerVistas = _vistasGuardadas == null;
                // Read on the UI thread before Task.Run. 0 is used when there is no current user.
                int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
                // Copied to a local so the background delegate does not read the field from
                // another thread.
                var lector = LectorDePrueba;
                var (r, vistas) = await System.Threading.Tasks.Task.Run(delegate
                {
                    // A substitute reader skips the connection and the saved layouts. The null
                    // dictionary leaves _vistasGuardadas untouched.
                    if (lector != null) return (lector(consulta), (System.Collections.Generic.Dictionary<string, string>)null);
                    // The connection is disposed when the delegate returns, after both the report
                    // and the layouts have been read on it.
                    using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                    // No chart combo is requested. The result's IdComboGrafica then decides which
                    // combo starts checked in Mostrar.
                    var resultado = new VentasKitsService().Consultar(cnn, consulta.Where, Parametros(consulta),
                        consulta.Desde, consulta.Hasta, consulta.Origen, idComboGrafica: null);
                    return (resultado, leerVistas ? LeerVistasGuardadas(usuarioId) : null);
                });
                // The window was closed while the query ran, so the result is dropped and no
                // control is touched.
                if (!Viva) return;
                // Replaced only when this run actually read the layouts. Later runs keep layouts
                // saved in between by BtnGuardarVista.
                if (vistas != null) _vistasGuardadas = vistas;
                Mostrar(r, consulta);
            }
            catch (Exception ex)
            {
                // The incident log records the period and origin of the failed query along with
                // the folio.
                var folio = IxriZo.Diagnostico.ErroresUi.Registrar("FrmReporteKits.Consultar", ex,
                    $"desde {consulta.Desde:yyyy-MM-dd} hasta {consulta.Hasta:yyyy-MM-dd}, origen {consulta.Origen}");
                if (!Viva) return;
                Vaciar();
                // Only a SqlException yields a number. Any other exception passes null and gets
                // the generic message.
                lblHallazgo.Text = TextoError((ex as SqlException)?.Number, folio);
            }
            finally
            {
                // On a closed window the controls are not touched, but the flag is still cleared
                // so the state stays consistent.
                if (Viva) PonerConsultando(false);
                else _consultando = false;
                // Cleared on every path, so whoever awaits it never sees a finished query as
                // running.
                ConsultaEnCurso = null;
            }
        }

        /// <summary>
        /// Los parámetros que usan los WHERE de VentasKitsSql; el where de los filtros viene de la barra
        /// y usa los suyos, que son los mismos @desde y @hasta.
        /// </summary>
        internal static Action<SqlCommand> Parametros(ConsultaKits c) => cmd =>
        {
            // The values come from the query object, not the editors, so the ticket lists opened
            // later use the period of the query on screen.
            Poner(cmd, "@desde", c.Desde);
            Poner(cmd, "@hasta", c.Hasta);
        };

        private static void Poner(SqlCommand cmd, string nombre, DateTime valor)
        {
            // If the command already carries the name, its value is overwritten instead of a
            // second parameter with the same name being added. This keeps one parameter per name
            // whether or not the bar's where clause added it first.
            if (cmd.Parameters.Contains(nombre)) cmd.Parameters[nombre].Value = valor;
            else cmd.Parameters.Add(nombre, System.Data.SqlDbType.DateTime).Value = valor;
        }

        /// <summary>
        /// Las vistas que ya tenga guardadas este usuario para cada dimensión, leídas desde la base.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> LeerVistasGuardadas(int usuarioId)
        {
            // Ordinal keys, matched exactly against ClaveVista in Enlazar and BtnGuardarVista.
            var porDimension = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            var vistas = new IxriZo.Consultas.VistasService();
            // Every dimension gets an entry, even when its read fails, so the dictionary's shape
            // does not depend on errors.
            foreach (var d in DimensionKits.Todas)
            {
                try { porDimension[ClaveVista(d)] = vistas.ObtenerVistaDefault(usuarioId, ClaveVista(d)); }
                catch (Exception ex)
                {
                    // Sin la vista guardada la consulta no debe caer, pero tampoco se calla el motivo.
                    IxriZo.Helpers.AppLogger.Debug($"[{nameof(FrmReporteKits)}] vista guardada {d}: {ex.Message}");
                    // A null layout makes Enlazar skip the restore for that tab.
                    porDimension[ClaveVista(d)] = null;
                }
            }
            return porDimension;
        }

        /// <summary>
        /// The key is the form name, a dot and the dimension. For "Hora" it gives
        /// "FrmReporteKits.Hora".
        /// </summary>
        private static string ClaveVista(string dimension) => $"{nameof(FrmReporteKits)}.{dimension}";

        internal void PonerConsultando(bool consultando)
        {
            // The flag is what blocks PedirConsulta, Consultar and FiltroCambiado. The disabled
            // controls give the same lock on screen.
            _consultando = consultando;
            _filtros.Enabled = !consultando;
            cboCombo.Enabled = !consultando;
            tabs.Enabled = !consultando;
            // Botones builds a new array on each read, in the order of flpBotones, so all five
            // buttons follow the flag.
            foreach (var b in Botones) b.Enabled = !consultando;
            lblConsultando.Visible = consultando;
            UseWaitCursor = consultando;
        }

        /// <summary>
        /// El mensaje del error, con la parte accionable: se distingue un servidor que tardó de uno al que
        /// no se pudo llegar. El folio siempre va adentro del texto, para encontrarlo en el log.
        /// </summary>
        internal static string TextoError(int? numeroSql, string folio)
        {
            // The folio goes into every message so the user can quote it and it can be found in
            // the log.
            var folioTxt = $" (Folio de incidente: {folio}.)";
            // A SQL number of -2 gets the time-limit message, which suggests a shorter period or a
            // single store.
            if (numeroSql == -2)
                return "No se pudo terminar la consulta: tardó más de lo permitido. Acorte el periodo o elija una tienda y presione Consultar otra vez." + folioTxt;

            // The numbers listed below get the connection message. Any other number, or null,
            // falls through to the generic message.
            bool red;
            switch (numeroSql)
            {
                case 10061: case 10060:                 // conexión rechazada o vencida
                case 40613: case 40197: case 40501:     // la base no está disponible por ahora
                case 4060:                              // la base no abre en esa instancia
                case 53:                                // no se pudo establecer la conexión
                case 10053: case 10054:                 // la conexión se cortó
                case 233:                               // no hay proceso al otro lado de la conexión
                case 11001:                             // no se encontró el servidor
                case -1:                                // error de red
                case 2:                                 // el servidor no es accesible
                    red = true; break;
                default:
                    red = false; break;
            }
            if (red)
                return "No se pudo conectar con la base de datos. Revise la conexión de red y presione Consultar otra vez." + folioTxt;
            // Unlike the other two messages, the generic one names the folio inside the sentence
            // and points to the diagnostic export.
            return "No se pudo consultar «Ventas de kits». Presione Consultar otra vez; si el problema sigue, reporte el folio "
                + folio + " y mande el archivo de Administración → Exportar diagnóstico.";
        }

        internal void Vaciar()
        {
            // With both fields null, every action reports that there is nothing yet, and a double
            // click does nothing.
            _resultado = null;
            _ultima = null;
            lblHallazgo.Text = TextoSinConsultar;
            banda.Vaciar();
            banda.Visible = false;
            // The guard stops the clear from calling ElegirCombosGrafica. The finally resets it
            // even if clearing throws.
            _llenandoSelector = true;
            try { cboCombo.Properties.Items.Clear(); cboCombo.EditValue = null; }
            finally { _llenandoSelector = false; }
            lblLimite.Visible = false;
            // _resultado is already null, so PintarGrafica leaves the empty text alone and only
            // shrinks the chart row to what an empty chart needs. The next line then sets the
            // text.
            PintarGrafica(System.Array.Empty<IxriZo.Consultas.BloqueGrafica>(), System.Array.Empty<int>(), 0);
            chart.EmptyChartText.Text = TextoGraficaSinConsultar;
            // Only unbinds the grids. Their columns and layouts stay until Enlazar rebuilds them
            // on the next result.
            if (_rejillas != null) foreach (var r in _rejillas) r.DataSource = null;
            chartPorDia.Series.Clear();
            chartPorDia.EmptyChartText.Text = TextoGraficaSinConsultar;
        }

        internal void Mostrar(ResultadoKits r, ConsultaKits consulta)
        {
            // A null result is rejected because elsewhere a null _resultado means "not queried
            // yet".
            if (r == null) throw new ArgumentNullException(nameof(r));
            _resultado = r;
            _ultima = consulta;

            // An empty or blank finding is replaced by the "no combos sold" text, so the headline
            // never stays blank.
            lblHallazgo.Text = string.IsNullOrWhiteSpace(r.Hallazgo) ? "Sin combos vendidos en el periodo." : r.Hallazgo;
            // The band is hidden when there are no indicators, and is still given the empty list.
            banda.Visible = r.Indicadores.Count > 0;
            banda.Mostrar(r.Indicadores);

            // El IdCombo va como el valor del renglón y el nombre como su etiqueta; el combo de la gráfica
            // entra marcado.
            _llenandoSelector = true;
            try
            {
                cboCombo.Properties.Items.Clear();
                foreach (System.Data.DataRow f in r.PorCombo.Rows)
                {
                    // Rows without IdCombo are skipped, because the selector value and
                    // CombosElegidos need an integer id.
                    if (f["IdCombo"] is DBNull) continue;
                    var id = Convert.ToInt32(f["IdCombo"]);
                    // The id is the item value and the combo name its caption. Only the combo
                    // equal to IdComboGrafica enters checked.
                    cboCombo.Properties.Items.Add(id, Convert.ToString(f["Combo"]) ?? "", id == r.IdComboGrafica
                        ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked, true);
                }
                // EditValueType is List, so the value is a one-item list. It is null when the
                // result names no chart combo.
                cboCombo.EditValue = r.IdComboGrafica is int c ? (object)new System.Collections.Generic.List<object> { c } : null;
            }
            finally { _llenandoSelector = false; }
            // The guard has suppressed the change event, so the chart is drawn here with the same
            // single combo that was checked.
            ElegirCombosGrafica(r.IdComboGrafica is int cg ? new[] { cg } : System.Array.Empty<int>());

            // This order must match _rejillas and DimensionKits.Todas, because Enlazar uses index
            // i for both the grid and its saved-layout key.
            var datos = new[] { r.PorCombo, r.QueSeElige, r.PiezasSueltasYEnCombos,
                                r.PorDia, r.PorCanal, r.PorMesero, r.PorHora };
            for (int i = 0; i < _rejillas.Length; i++) Enlazar(i, datos[i]);

            // The daily line chart shares the PorDia table with the Por día grid.
            PintarPorDia(r.PorDia);
        }

        /// <summary>
        /// Lo marcado en el selector de la gráfica, sin repetidos y en el orden de la lista del selector,
        /// que es el de ventas del periodo. El EditValue puede llegar como texto separado, como lista o
        /// como un valor suelto.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<int> CombosElegidos
        {
            // Example: with items ordered 7, 3, 9 and an EditValue of "3, 7, 7", the split gives
            // 3, 7, 7, duplicates are dropped to 3, 7, and the result is sorted by list position
            // to 7, 3.
            get
            {
                var valor = cboCombo.EditValue;
                System.Collections.Generic.IEnumerable<object> crudos = valor switch
                {
                    null or DBNull => System.Array.Empty<object>(),
                    string s => s.Split(new[] { cboCombo.Properties.SeparatorChar, ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => (object)x.Trim()),
                    System.Collections.IEnumerable lote => lote.Cast<object>(),
                    _ => new[] { valor },
                };
                var marcados = new System.Collections.Generic.List<int>();
                foreach (var raw in crudos)
                {
                    // Null or DBNull entries and text that does not parse as an integer are
                    // skipped without error.
                    if (raw == null || raw is DBNull) continue;
                    var v = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
                    if (int.TryParse(v, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var id) && !marcados.Contains(id)) marcados.Add(id);
                }
                var orden = cboCombo.Properties.Items.Cast<DevExpress.XtraEditors.Controls.CheckedListBoxItem>()
                    .Select(i => Convert.ToInt32(i.Value)).ToList();
                // An id missing from the list sorts last (int.MaxValue), and ties keep the order
                // in which they were marked.
                return marcados.OrderBy(id => { var p = orden.IndexOf(id); return p < 0 ? int.MaxValue : p; }).ToList();
            }
        }

        private void CboCombo_EditValueChanged(object sender, System.EventArgs e)
        {
            // Ignores changes made while Vaciar or Mostrar refill the selector. Those callers draw
            // the chart themselves.
            if (_llenandoSelector) return;
            ElegirCombosGrafica(CombosElegidos);
        }

        public FrmReporteKits()
        {
            // The designer controls must exist before ConfigurarUi mounts the bar, builds the
            // arrays and calls Vaciar.
            InitializeComponent();
            ConfigurarUi();
        }

        internal string Pregunta => lblPregunta.Text;

        internal string Hallazgo => lblHallazgo.Text;

        internal DevExpress.XtraTab.XtraTabControl Pestanas => tabs;

        internal System.Collections.Generic.IReadOnlyList<DevExpress.XtraGrid.GridControl> Rejillas => _rejillas;

        internal IxriZo.Consultas.BandaIndicadores Banda => banda;

        internal DevExpress.XtraCharts.ChartControl Grafica => chart;

        /// <summary>El selector; el test marca lo que en la pantalla es clicar la casilla.</summary>
        internal DevExpress.XtraEditors.BaseEdit SelectorCombo => cboCombo;

        /// <summary>El aviso del límite de la gráfica; el test comprueba que la lista de ahí es la que se dibujó.</summary>
        internal DevExpress.XtraEditors.LabelControl AvisoLimiteGrafica => lblLimite;

        /// <summary>El alto de la gráfica; el test comprueba que crece cuando se dibujan sus combos.</summary>
        internal int AltoGrafica => (int)tlpCuerpo.RowStyles[1].Height;

        internal IxriZo.Consultas.FiltroMovimientosBar Filtros => _filtros;

        internal DevExpress.XtraEditors.LabelControl AvisoConsultando => lblConsultando;

        /// <summary>
        /// A new array on each read. PonerConsultando enables and disables through it.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<DevExpress.XtraEditors.SimpleButton> Botones =>
            new[] { btnExportar, btnImprimir, btnPdf, btnCorreo, btnGuardarVista };

        internal bool Consultando => _consultando;

        internal bool DobleClicPropio(DevExpress.XtraGrid.Views.Grid.GridView gv)
            => IxriZo.Reportes.GridDobleClic.EsPropio(gv);

        /// <summary>Los orígenes del combo, en el orden en que se ofrecen.</summary>
        private static readonly (string Nombre, OrigenKits Origen)[] Origenes =
        {
            ("Todos", OrigenKits.Todos),
            ("Restaurante", OrigenKits.Restaurante),
            ("Mostrador", OrigenKits.Mostrador),
        };

        /// <summary>El origen que rige la consulta todavía: lo que diga el combo en este instante.</summary>
        internal OrigenKits OrigenElegido =>
            Origenes[Math.Min(Origenes.Length - 1, Math.Max(0, _cboOrigen.SelectedIndex))].Origen;

        internal DevExpress.XtraEditors.ComboBoxEdit Origen => _cboOrigen;

        /// <summary>
        /// Los combos que se grafican: lo marcado en cboCombo. Si no caben todos, se dibujan los primeros
        /// en el orden de venta y lblLimite lo avisa.
        /// </summary>
        internal void ElegirCombosGrafica(System.Collections.Generic.IReadOnlyList<int> ids)
        {
            // Without a result there is nothing to chart. Vaciar draws the empty chart itself.
            if (_resultado == null) return;
            ids ??= System.Array.Empty<int>();
            // ArmarGrafica builds the blocks for the given ids from the per-combo and per-choice
            // tables of the last result.
            var bloques = VentasKitsService.ArmarGrafica(_resultado.PorCombo, _resultado.QueSeElige, ids);
            var elegidos = ids.Count;
            // Distinct combos that produced blocks. Marked combos without choices do not count
            // here.
            var hayAutomatico = bloques.Select(b => b.IdCombo).Distinct().Count();
            // CuantosCaben says how many of those combos fit within MaxCombosGrafica.
            int graficados = IxriZo.Consultas.GraficaTajadas.CuantosCaben(bloques, MaxCombosGrafica);
            if (graficados < hayAutomatico)
            {
                // The first combos in block order are kept. Example: if 9 combos have blocks and 8
                // fit, the ninth one's blocks are dropped and the notice is shown.
                var dibujados = new System.Collections.Generic.HashSet<int>(
                    bloques.Select(b => b.IdCombo).Distinct().Take(graficados));
                bloques = bloques.Where(b => dibujados.Contains(b.IdCombo)).ToList();
                lblLimite.Text = $"Se grafican los primeros {graficados} de los {elegidos} combos marcados, en el orden de venta. " +
                                 $"Para ver otros, desmarque los que no necesite.";
                lblLimite.Visible = true;
            }
            else lblLimite.Visible = false;
            // The count before trimming is passed, so the subtitle counts only the combos without
            // choices, not the ones cut off by the limit.
            PintarGrafica(bloques, ids, hayAutomatico);
        }

        /// <summary>
        /// The main chart; GraficaTajadas draws its blocks and sets its height through tlpCuerpo
        /// row 1.
        /// </summary>
        private DevExpress.XtraCharts.ChartControl chart;

        /// <summary>
        /// The blocks are drawn first, then the titles are rebuilt, and the row height is
        /// recomputed from both.
        /// </summary>
        private void PintarGrafica(System.Collections.Generic.IReadOnlyList<IxriZo.Consultas.BloqueGrafica> bloques,
            System.Collections.Generic.IReadOnlyList<int> elegidos, int combosConOpciones)
        {
            IxriZo.Consultas.GraficaTajadas.Pintar(chart, bloques);
            chart.Titles.Clear();
            if (_resultado != null)
            {
                // The empty reasons are checked in order: nothing sold in the period, then nothing
                // marked, then marked combos without choices.
                if (_resultado.PorCombo.Rows.Count == 0 && bloques.Count == 0)
                    chart.EmptyChartText.Text = "Sin combos vendidos en el periodo.\nCambie las fechas o los filtros y presione Consultar.";
                else if (elegidos.Count == 0)
                    chart.EmptyChartText.Text = "Marque al menos un combo en «Combos de la gráfica» para ver qué se elige en cada hueco.";
                else if (bloques.Count == 0)
                    chart.EmptyChartText.Text = "Los combos marcados no tienen opciones registradas en el periodo: no hay qué graficar.";
            }

            if (bloques.Count > 0)
            {
                chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle
                {
                    Text = "Qué se elige en cada hueco",
                    Font = IxriZo.Helpers.Diseno.Tipo.CuerpoFuerte,
                    TextColor = IxriZo.Helpers.Diseno.Paleta.Texto,
                    Alignment = System.Drawing.StringAlignment.Near,
                    Dock = DevExpress.XtraCharts.ChartTitleDockStyle.Top
                });
                // Example: 5 marked and 3 with choices gives 2, and the subtitle reads "2 de los
                // combos marcados…". With exactly 1 it uses the singular sentence.
                int sinOpciones = elegidos.Count - combosConOpciones;
                if (sinOpciones > 0)
                {
                    chart.Titles.Add(new DevExpress.XtraCharts.ChartTitle
                    {
                        Text = sinOpciones == 1
                            ? "Uno de los combos marcados no tiene opciones registradas en el periodo."
                            : $"{sinOpciones} de los combos marcados no tienen opciones registradas en el periodo.",
                        Font = IxriZo.Helpers.Diseno.Tipo.Nota,
                        TextColor = IxriZo.Helpers.Diseno.Paleta.TextoSecundario,
                        Alignment = System.Drawing.StringAlignment.Near,
                        Dock = DevExpress.XtraCharts.ChartTitleDockStyle.Top
                    });
                }
            }

            // El alto de la gráfica es el que piden sus bloques más el de sus títulos.
            int alto = IxriZo.Consultas.GraficaTajadas.AltoNecesario(bloques)
                + (bloques.Count > 0
                    ? System.Windows.Forms.TextRenderer.MeasureText("Ág", IxriZo.Helpers.Diseno.Tipo.CuerpoFuerte).Height * chart.Titles.Count + 8
                    : 0);
            // Example: if the blocks ask for 300 and a title line measures 17 with two titles, the
            // row becomes 300 + 34 + 8 = 342. It is written only when it changes, to avoid a
            // needless layout pass.
            if ((int)tlpCuerpo.RowStyles[1].Height != alto) tlpCuerpo.RowStyles[1].Height = alto;
            // The tab row takes what the new chart height leaves free.
            AjustarAltos();
        }

        private void AjustarAltos()
        {
            // The guard stops re-entry if writing the row height raises Resize again. The row
            // count check covers calls before the designer has added the three rows.
            if (_ajustandoAltos || tlpCuerpo.RowStyles.Count < 3) return;
            _ajustandoAltos = true;
            try
            {
                // Lo que no es la fila de las pestañas: el relleno, la fila del selector y la de la gráfica.
                // Las pestañas nunca bajan de su mínimo; lo que sobre lo resuelve el scroll del panel.
                int resto = tlpCuerpo.Padding.Vertical + flpCombo.Height + flpCombo.Margin.Vertical + (int)tlpCuerpo.RowStyles[1].Height;
                // Example: a body 620 high with 8 of padding, a 28-high selector with 6 of margin
                // and a 240 chart leaves 338. If MinimoPestanas asks for more, it wins and
                // AutoScroll on pnlCuerpo scrolls.
                int alto = Math.Max(MinimoPestanas(), pnlCuerpo.ClientSize.Height - resto);
                if ((int)tlpCuerpo.RowStyles[2].Height != alto) tlpCuerpo.RowStyles[2].Height = alto;
            }
            finally { _ajustandoAltos = false; }
        }

        /// <summary>El alto mínimo de la fila de las pestañas: la gráfica de por día más quince renglones
        /// de la rejilla, medidos con el tipo de letra de la rejilla.</summary>
        private int MinimoPestanas()
        {
            // The height of one text line in the grid's row font plus 12 of padding per row.
            int rengon = System.Windows.Forms.TextRenderer.MeasureText("Ág", gvPorDia.Appearance.Row.GetFont()).Height + 12;
            // The fixed height of the daily chart row in tlpPorDia (150 in the designer), or 0 if
            // the rows are missing.
            int banda = tlpPorDia.RowStyles.Count > 0 ? (int)tlpPorDia.RowStyles[0].Height : 0;
            // Example: a line of 15 gives rows of 27, so 150 + 15 × 27 = 555.
            return banda + 15 * rengon;
        }

        /// <summary>
        /// The tab control whose page index selects the grid, the dimension and the tab text in
        /// every action.
        /// </summary>
        private DevExpress.XtraTab.XtraTabControl tabs;
        /// <summary>
        /// Re-entry guard for AjustarAltos.
        /// </summary>
        private bool _ajustandoAltos;
        private DevExpress.XtraTab.XtraTabPage pagPorCombo;
        private DevExpress.XtraTab.XtraTabPage pagQueSeElige;
        private DevExpress.XtraTab.XtraTabPage pagPiezas;
        private DevExpress.XtraTab.XtraTabPage pagPorDia;

        /// <summary>
        /// Stacks the daily chart above the Por día grid; its first row height feeds
        /// MinimoPestanas.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tlpPorDia;
        private DevExpress.XtraCharts.ChartControl chartPorDia;

        /// <summary>
        /// BeginInit and EndInit batch the series rebuild. The finally ends the batch even if a row
        /// fails to convert.
        /// </summary>
        private void PintarPorDia(System.Data.DataTable porDia)
        {
            chartPorDia.BeginInit();
            try
            {
                chartPorDia.Series.Clear();
                // The series is built only when there are rows and both columns exist. Otherwise
                // the chart stays empty and shows Preparar's text.
                if (porDia.Rows.Count > 0 && porDia.Columns.Contains("Dia") && porDia.Columns.Contains("CombosVendidos"))
                {
                    var serie = new DevExpress.XtraCharts.Series("Combos vendidos", DevExpress.XtraCharts.ViewType.Line)
                    {
                        ArgumentScaleType = DevExpress.XtraCharts.ScaleType.DateTime,
                        ValueScaleType = DevExpress.XtraCharts.ScaleType.Numerical,
                        ShowInLegend = false
                    };
                    ((DevExpress.XtraCharts.LineSeriesView)serie.View).Color = IxriZo.Helpers.Diseno.Paleta.Categorias[0];
                    foreach (System.Data.DataRow f in porDia.Rows)
                    {
                        // Rows without a day are skipped, and a null count is plotted as 0.
                        if (f["Dia"] is DBNull) continue;
                        serie.Points.Add(new DevExpress.XtraCharts.SeriesPoint(
                            Convert.ToDateTime(f["Dia"]), f["CombosVendidos"] is DBNull ? 0d : Convert.ToDouble(f["CombosVendidos"])));
                    }
                    chartPorDia.Series.Add(serie);
                }
            }
            finally { chartPorDia.EndInit(); }
            // Styling runs after EndInit on the finished chart and sets the text for an empty
            // chart.
            IxriZo.Consultas.Estadisticas.GraficaEstilo.Preparar(chartPorDia,
                "Sin combos vendidos en el periodo.\nCambie las fechas o los filtros y presione Consultar.");
            if (chartPorDia.Diagram is DevExpress.XtraCharts.XYDiagram diagrama)
            {
                // Las etiquetas de los ejes con letra de nota; el eje de los días como día/mes.
                diagrama.AxisX.Label.Font = IxriZo.Helpers.Diseno.Tipo.Nota;
                diagrama.AxisX.Label.TextColor = IxriZo.Helpers.Diseno.Paleta.TextoSecundario;
                diagrama.AxisX.Label.TextPattern = "{A:dd/MM}";
                diagrama.AxisY.Label.Font = IxriZo.Helpers.Diseno.Tipo.Nota;
                diagrama.AxisY.Label.TextColor = IxriZo.Helpers.Diseno.Paleta.TextoSecundario;
            }
        }

        // Por dimensión: enlaza la rejilla de la pestaña con su tabla.
        private void Enlazar(int i, System.Data.DataTable dt)
        {
            // The view, grid and dimension all share index i.
            var gv = _vistas[i];
            var gc = _rejillas[i];
            gv.BeginUpdate();
            try
            {
                // Unbinding and clearing columns first keeps columns from the previous table from
                // surviving the rebind.
                gc.DataSource = null;
                gv.Columns.Clear();
                gc.DataSource = dt;
                // Columns are generated from the new table, so they follow whatever the query
                // returned.
                gv.PopulateColumns();

                foreach (DevExpress.XtraGrid.Columns.GridColumn c in gv.Columns)
                {
                    // Internal ids and the ClaveHueco, ClaveCanal and EsFijo columns are hidden.
                    // LlaveDe still reads them from the DataRow behind the grid.
                    if (IxriZo.Core.Reportes.PresentacionColumna.EsIdInterno(c.FieldName)
                        || c.FieldName is "ClaveHueco" or "ClaveCanal" or "EsFijo")
                    {
                        c.Visible = false;
                        // EsFijo tampoco se ofrece en la lista de columnas.
                        if (c.FieldName == "EsFijo") c.OptionsColumn.ShowInCustomizationForm = false;
                    }
                }

                // Antes del layout guardado, para que los nombres y los formatos queden puestos.
                IxriZo.Reportes.GridViewHelper.AplicarPresentacionColumnas(gv);

                IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gv);

                // La disposición que el usuario dejó guardada para esta pestaña, si tiene una.
                var clave = ClaveVista(DimensionKits.Todas[i]);
                // A missing key, a null value or blank text skips the restore and leaves the
                // default presentation.
                if (_vistasGuardadas != null && _vistasGuardadas.TryGetValue(clave, out var xml)
                    && !string.IsNullOrWhiteSpace(xml))
                {
                    try
                    {
                        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml));
                        // The layout text is read back as UTF-8 bytes, the same encoding
                        // BtnGuardarVista uses to store it.
                        gv.RestoreLayoutFromStream(ms);
                    }
                    catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[{nameof(FrmReporteKits)}] restaurar vista {clave}: {ex.Message}"); }   // layout incompatible o vacío: no se molesta con un mensaje
                }

                // Los totales solo se quedan en las columnas de cantidad y venta de cada pestaña.
                IxriZo.Reportes.GridViewHelper.DejarTotalesSoloEn(gv, ColumnasConTotal(
                    DimensionKits.Todas[i]));
            }
            finally { gv.EndUpdate(); }
        }

        /// <summary>
        /// Paints only when the view has no data rows, and sets Handled so the default empty
        /// drawing is skipped.
        /// </summary>
        private void Rejilla_DibujarVacia(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            if (sender is not DevExpress.XtraGrid.Views.Grid.GridView gv || gv.DataRowCount > 0) return;
            // Before any query it asks the user to query; after one, it says the filters left no
            // rows.
            string texto = _resultado == null ? TextoSinConsultar : "Sin renglones en el periodo con estos filtros.";
            using var formato = new System.Drawing.StringFormat
            {
                Alignment = System.Drawing.StringAlignment.Center,
                LineAlignment = System.Drawing.StringAlignment.Center
            };
            using var pincel = new System.Drawing.SolidBrush(IxriZo.Helpers.Diseno.Paleta.TextoSecundario);
            // A band 64 high, 24 below the top and inset 16 on each side. Max(0, …) keeps the
            // width from going negative in a narrow grid.
            var area = new System.Drawing.Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(texto, IxriZo.Helpers.Diseno.Tipo.Cuerpo, pincel, area, formato);
            e.Handled = true;
        }

        /// <summary>
        /// La llave con la que se buscan los tickets de un renglón: la dimensión de la pestaña y el valor
        /// que identifica al renglón en ella. Null si al renglón le falta lo que la identifica.
        /// </summary>
        internal (string Dimension, object Valor)? LlaveDe(int pestana, System.Data.DataRow row)
        {
            // A null row or a tab index outside DimensionKits.Todas gives no key, so the double
            // click does nothing.
            if (row == null || pestana < 0 || pestana >= DimensionKits.Todas.Count) return null;
            // A missing column or a DBNull value both read as null.
            object Valor(string col) => !row.Table.Columns.Contains(col) || row[col] is DBNull ? null : row[col];

            var dimension = DimensionKits.Todas[pestana];
            switch (dimension)
            {
                // A choice is keyed by combo, slot key and article. Without a combo or article
                // there is no key, and a missing slot key becomes "".
                case "Opcion":
                    var idCombo = Valor("IdCombo");
                    var idArticulo = Valor("IdArticulo");
                    if (idCombo == null || idArticulo == null) return null;
                    return (dimension, new LlaveOpcion(Convert.ToInt32(idCombo),
                        Convert.ToString(Valor("ClaveHueco")) ?? "", Convert.ToInt32(idArticulo)));
                case "Combo":
                    return LlaveEntera(dimension, Valor("IdCombo"));
                case "Articulo":
                    return LlaveEntera(dimension, Valor("IdArticulo"));
                case "Mesero":
                    return LlaveEntera(dimension, Valor("IdMesero"));
                case "Hora":
                    return LlaveEntera(dimension, Valor("Hora"));
                // The day is cut to its date part, so a value with a time still keys the whole
                // day.
                case "Dia":
                    var dia = Valor("Dia");
                    if (dia == null) return null;
                    return (dimension, Convert.ToDateTime(dia).Date);
                // The channel is keyed by the hidden ClaveCanal column, not by the channel name
                // shown.
                case "Canal":
                    var canal = Valor("ClaveCanal");
                    if (canal == null) return null;
                    return (dimension, Convert.ToString(canal) ?? "");
                // Any other dimension has no key.
                default:
                    return null;
            }
        }

        internal static (string Dimension, object Valor)? LlaveEntera(string dimension, object valor)
        {
            // Converted with Convert.ToInt32, so a numeric value of another type, such as a byte
            // or long hour, becomes an int key.
            if (valor != null) return (dimension, Convert.ToInt32(valor));
            return null;
        }

        /// <summary>
        /// Qué columnas traen fila total en cada pestaña: las de cantidad y de venta, nunca las de
        /// identificadores (IdCombo, Hueco, IdArticulo, IdMesero, Hora, ClaveHueco), porcentajes ni
        /// texto.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyCollection<string> ColumnasConTotal(string dimension)
        {
            // Any dimension not named, such as day, channel, waiter or hour, totals the five sales
            // and ticket columns.
            return dimension switch
            {
                "Combo" => new[] { "CombosVendidos", "VentaEnCombos" },
                "Opcion" => new[] { "Piezas" },
                "Articulo" => new[] { "PiezasSueltas", "PiezasEnCombos" },
                _ => new[] { "CombosVendidos", "VentaEnCombos", "CuentasConCombo", "Cuentas", "VentaTotal" },
            };
        }

        /// <summary>
        /// El título de la lista de tickets detrás de un renglón: qué renglón, de qué pestaña y de qué
        /// periodo.
        /// </summary>
        internal static string TituloTickets(string dimension, string descripcion, string pestana, ConsultaKits c)
        {
            // Example: ("Hora", "de 13:00 a 13:59", "Por hora", c) gives "Tickets con combo: de
            // 13:00 a 13:59 (por hora, del … al …)", with the query's period.
            var prefijo = dimension is "Dia" or "Canal" or "Mesero" or "Hora" ? "Tickets con combo" : "Tickets";
            return $"{prefijo}: {descripcion} ({pestana.ToLowerInvariant()}, " +
                   $"del {c.Desde:dd/MM/yyyy} al {c.Hasta:dd/MM/yyyy})";
        }

        private static string Describir(int pestana, System.Data.DataRow row)
        {
            // A missing column or a null value describes as "", so the title never fails on a
            // missing field.
            string T(string col) => row.Table.Columns.Contains(col) && row[col] is not DBNull ? Convert.ToString(row[col]) ?? "" : "";
            return DimensionKits.Todas[pestana] switch
            {
                "Combo" => T("Combo"),
                "Opcion" => $"{T("Combo")}, {T("Hueco")}: {T("Opcion")}",
                "Articulo" => T("Articulo"),
                "Dia" => row["Dia"] is DateTime d ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : T("Dia"),
                "Canal" => T("Canal"),
                "Mesero" => T("Mesero"),
                _ => $"de {T("Hora")}:00 a {T("Hora")}:59",
            };
        }

        private void Rejilla_DoubleClick(object sender, System.EventArgs e)
        {
            try
            {
                // Without a completed query there is no where clause to search with.
                if (sender is not DevExpress.XtraGrid.Views.Grid.GridView gv || _ultima == null) return;
                int i = System.Array.IndexOf(_vistas, gv);
                if (i < 0) return;
                // The hit is computed at the cursor's position at the moment of the double click.
                var hit = gv.CalcHitInfo(gv.GridControl.PointToClient(System.Windows.Forms.Cursor.Position));
                // Only data rows count. Headers, empty space and negative handles such as group
                // rows are ignored.
                if (!(hit.InRow || hit.InRowCell) || hit.RowHandle < 0) return;
                if (gv.GetDataRow(hit.RowHandle) is not System.Data.DataRow row) return;
                var pestana = i;
                var llave = LlaveDe(pestana, row);
                if (llave is null) return;

                // The query on screen is captured, so the ticket list keeps its period, filters
                // and origin even if the editors change while the dialog is open.
                var c = _ultima;
                var (dimension, valor) = llave.Value;
                // The lambda runs later, inside FrmTicketsDelRenglon, on the connection that form
                // provides. The dialog is disposed when it closes.
                using var frm = new IxriZo.Consultas.FrmTicketsDelRenglon(
                    TituloTickets(dimension, Describir(pestana, row), tabs.TabPages[pestana].Text, c),
                    cnn => new VentasKitsService().Tickets(cnn, c.Where, Parametros(c), c.Origen, dimension, valor),
                    VentasKitsSql.ColumnasConTotalTickets(dimension));
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteKits.DobleClic", "No se pudo abrir la lista de tickets del renglón.", ex);
            }
        }

        /// <summary>
        /// When no page is selected (-1), the first tab is used.
        /// </summary>
        private int PestanaActiva => Math.Max(0, tabs.SelectedTabPageIndex);

        private string TituloDocumento()
        {
            // El título lleva el periodo y el origen de la consulta en pantalla, para que el documento
            // diga cuándo son los datos.
            string t = Text;
            if (_ultima != null)
            {
                t += $", del {_ultima.Desde:dd/MM/yyyy} al {_ultima.Hasta:dd/MM/yyyy}";
                if (_ultima.Origen != OrigenKits.Todos)
                    t += " (" + Origenes.First(o => o.Origen == _ultima.Origen).Nombre.ToLowerInvariant() + ")";
            }
            return t;
        }

        /// <summary>
        /// Returns false after telling the user that nothing has been queried yet.
        /// </summary>
        private bool HayResultado(string accion)
        {
            if (_resultado != null) return true;
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                "Todavía no hay nada que " + accion + ". Elija el periodo y presione Consultar.",
                Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return false;
        }

        private void BtnExportar_Click(object sender, System.EventArgs e)
        {
            if (!HayResultado("exportar")) return;
            int i = PestanaActiva;
            // RowCount is taken from the view, so a tab filtered down to no rows also counts as
            // empty.
            if (_vistas[i].RowCount <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "La pestaña «" + tabs.TabPages[i].Text + "» no tiene renglones que exportar.",
                    Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The default name carries the tab name and a timestamp from HorarioSistema.Ahora,
                // so repeated exports do not collide.
                using var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    FileName = $"Ventas de kits - {tabs.TabPages[i].Text}_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
                };
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                _rejillas[i].ExportToXlsx(dlg.FileName);
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "Archivo de Excel generado.",
                    Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteKits.Exportar",
                    "No se pudo exportar a Excel.", ex);
            }
        }

        private void BtnImprimir_Click(object sender, System.EventArgs e)
        {
            if (!HayResultado("imprimir")) return;
            try
            {
                // Los pasos del armado viven en TableroImpresion, compartidos con el correo.
                using var composite = IxriZo.Consultas.TableroImpresion.Armar(
                    TituloDocumento(), lblHallazgo.Text, banda, chart, _rejillas[PestanaActiva]);
                composite.CreateDocument();
                composite.ShowPreviewDialog();
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteKits.Imprimir",
                    "No se pudo armar el documento del tablero.", ex);
            }
        }

        private void BtnPdf_Click(object sender, System.EventArgs e)
        {
            if (!HayResultado("guardar en PDF")) return;
            try
            {
                using var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    FileName = $"Ventas de kits_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.pdf"
                };
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                // The same document as the print preview, built only after the user picks a file.
                using var composite = IxriZo.Consultas.TableroImpresion.Armar(
                    TituloDocumento(), lblHallazgo.Text, banda, chart, _rejillas[PestanaActiva]);
                IxriZo.Consultas.TableroImpresion.ExportarPdf(composite, dlg.FileName);
                DevExpress.XtraEditors.XtraMessageBox.Show(this, "PDF guardado.",
                    Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteKits.Pdf",
                    "No se pudo guardar el PDF del tablero.", ex);
            }
        }

        /// <summary>
        /// async void: every failure is caught here, because there is no caller to receive it.
        /// </summary>
        private async void BtnCorreo_Click(object sender, System.EventArgs e)
        {
            if (!HayResultado("enviar")) return;
            // La pestaña se fija antes de esperar el envío.
            int i = PestanaActiva;
            try
            {
                // Exactamente lo que se imprime, más el Excel de la pestaña que se está viendo.
                await IxriZo.Consultas.TableroImpresion.EnviarCorreoAsync(
                    TituloDocumento(), "VentasKits", lblHallazgo.Text, banda, chart,
                    _rejillas[i], _vistas[i]);
            }
            catch (Exception ex)
            {
                // Si ya la cerraron, el diálogo muere con la ventana: se registra y se calla.
                if (Viva) IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmReporteKits.Correo",
                    "No se pudo enviar el tablero por correo.", ex);
                else IxriZo.Diagnostico.ErroresUi.Registrar("FrmReporteKits.Correo", ex);
            }
        }

        private void BtnGuardarVista_Click(object sender, System.EventArgs e)
        {
            if (!HayResultado("guardar")) return;
            // La pestaña activa se fija una vez, para que el diseño y la clave sean de la misma dimensión.
            int i = PestanaActiva;
            var clave = ClaveVista(DimensionKits.Todas[i]);
            // GuardarVista stores the layout for the user under the same key LeerVistasGuardadas
            // reads.
            IxriZo.Consultas.ConsultaVistasLayoutHelper.GuardarVista(this, _vistas[i], clave);

            // Recordar el layout que se guardó, para que la próxima consulta lo restaure en vez del que
            // se había leído al principio.
            try
            {
                using var ms = new MemoryStream();
                // The layout is saved through SinMinimosPropios before it is kept in memory.
                IxriZo.Helpers.DesplazamientoRejillas.SinMinimosPropios(_vistas[i], () =>
                    _vistas[i].SaveLayoutToStream(ms));
                (_vistasGuardadas ??= new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal))[clave]
                    = Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[{nameof(FrmReporteKits)}] recordar vista {clave}: {ex.Message}"); }
        }

        /// <summary>
        /// Holds designer components; Dispose releases them with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPorCombo;
        private DevExpress.XtraGrid.GridControl gridPorCombo;
        private DevExpress.XtraGrid.Views.Grid.GridView gvQueSeElige;
        private DevExpress.XtraGrid.GridControl gridQueSeElige;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPiezas;
        private DevExpress.XtraGrid.GridControl gridPiezas;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPorDia;
        private DevExpress.XtraGrid.GridControl gridPorDia;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPorCanal;
        private DevExpress.XtraGrid.GridControl gridPorCanal;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPorMesero;
        private DevExpress.XtraGrid.GridControl gridPorMesero;
        private DevExpress.XtraGrid.Views.Grid.GridView gvPorHora;
        private DevExpress.XtraGrid.GridControl gridPorHora;
        private System.Windows.Forms.Panel pnlCuerpo;
        private System.Windows.Forms.TableLayoutPanel tlpCuerpo;
        private DevExpress.XtraEditors.LabelControl lblPregunta;
        private DevExpress.XtraEditors.LabelControl lblHallazgo;
        private IxriZo.Consultas.BandaIndicadores banda;
        private System.Windows.Forms.FlowLayoutPanel flpCombo;
        private DevExpress.XtraEditors.LabelControl lblCombo;
        private DevExpress.XtraEditors.CheckedComboBoxEdit cboCombo;
        private DevExpress.XtraEditors.LabelControl lblLimite;
        private DevExpress.XtraTab.XtraTabPage pagPorCanal;
        private DevExpress.XtraTab.XtraTabPage pagPorMesero;
        private DevExpress.XtraTab.XtraTabPage pagPorHora;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnExportar;
        private DevExpress.XtraEditors.SimpleButton btnImprimir;
        private DevExpress.XtraEditors.SimpleButton btnPdf;
        private DevExpress.XtraEditors.SimpleButton btnCorreo;
        private DevExpress.XtraEditors.SimpleButton btnGuardarVista;
        private DevExpress.XtraEditors.LabelControl lblConsultando;

        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit dispose. Then the base form releases its
            // controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls: seven read-only grid views, each wired to Rejilla_DoubleClick and
        /// Rejilla_DibujarVacia. tlpCuerpo has three rows (selector, chart at 240, tabs at 420),
        /// and PintarGrafica and AjustarAltos overwrite the last two. It also sets KeyPreview and
        /// the form's close, key and load handlers.
        /// </summary>
        private void InitializeComponent()
        {
            gvPorCombo = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridPorCombo = new DevExpress.XtraGrid.GridControl();
            gvQueSeElige = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridQueSeElige = new DevExpress.XtraGrid.GridControl();
            gvPiezas = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridPiezas = new DevExpress.XtraGrid.GridControl();
            gvPorDia = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridPorDia = new DevExpress.XtraGrid.GridControl();
            gvPorCanal = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridPorCanal = new DevExpress.XtraGrid.GridControl();
            gvPorMesero = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridPorMesero = new DevExpress.XtraGrid.GridControl();
            gvPorHora = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridPorHora = new DevExpress.XtraGrid.GridControl();
            pnlCuerpo = new System.Windows.Forms.Panel();
            tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
            lblPregunta = new DevExpress.XtraEditors.LabelControl();
            lblHallazgo = new DevExpress.XtraEditors.LabelControl();
            banda = new IxriZo.Consultas.BandaIndicadores();
            flpCombo = new System.Windows.Forms.FlowLayoutPanel();
            lblCombo = new DevExpress.XtraEditors.LabelControl();
            cboCombo = new DevExpress.XtraEditors.CheckedComboBoxEdit();
            lblLimite = new DevExpress.XtraEditors.LabelControl();
            chart = new DevExpress.XtraCharts.ChartControl();
            tabs = new DevExpress.XtraTab.XtraTabControl();
            pagPorCombo = new DevExpress.XtraTab.XtraTabPage();
            pagQueSeElige = new DevExpress.XtraTab.XtraTabPage();
            pagPiezas = new DevExpress.XtraTab.XtraTabPage();
            pagPorDia = new DevExpress.XtraTab.XtraTabPage();
            tlpPorDia = new System.Windows.Forms.TableLayoutPanel();
            chartPorDia = new DevExpress.XtraCharts.ChartControl();
            pagPorCanal = new DevExpress.XtraTab.XtraTabPage();
            pagPorMesero = new DevExpress.XtraTab.XtraTabPage();
            pagPorHora = new DevExpress.XtraTab.XtraTabPage();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnExportar = new DevExpress.XtraEditors.SimpleButton();
            btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            btnPdf = new DevExpress.XtraEditors.SimpleButton();
            btnCorreo = new DevExpress.XtraEditors.SimpleButton();
            btnGuardarVista = new DevExpress.XtraEditors.SimpleButton();
            lblConsultando = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)gvPorCombo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridPorCombo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvQueSeElige).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridQueSeElige).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvPiezas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridPiezas).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvPorDia).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridPorDia).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvPorCanal).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridPorCanal).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvPorMesero).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridPorMesero).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gvPorHora).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridPorHora).BeginInit();
            pnlCuerpo.SuspendLayout();
            tlpCuerpo.SuspendLayout();
            flpCombo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboCombo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chart).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tabs).BeginInit();
            tabs.SuspendLayout();
            pagPorCombo.SuspendLayout();
            pagQueSeElige.SuspendLayout();
            pagPiezas.SuspendLayout();
            pagPorDia.SuspendLayout();
            tlpPorDia.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chartPorDia).BeginInit();
            pagPorCanal.SuspendLayout();
            pagPorMesero.SuspendLayout();
            pagPorHora.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // gvPorCombo
            //
            gvPorCombo.GridControl = gridPorCombo;
            gvPorCombo.Name = "gvPorCombo";
            gvPorCombo.OptionsBehavior.Editable = false;
            gvPorCombo.OptionsBehavior.ReadOnly = true;
            gvPorCombo.OptionsView.ShowGroupPanel = false;
            gvPorCombo.DoubleClick += Rejilla_DoubleClick;
            gvPorCombo.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridPorCombo
            //
            gridPorCombo.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPorCombo.Location = new System.Drawing.Point(0, 0);
            gridPorCombo.MainView = gvPorCombo;
            gridPorCombo.Name = "gridPorCombo";
            gridPorCombo.Size = new System.Drawing.Size(958, 287);
            gridPorCombo.TabIndex = 0;
            gridPorCombo.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPorCombo });
            //
            // gvQueSeElige
            //
            gvQueSeElige.GridControl = gridQueSeElige;
            gvQueSeElige.Name = "gvQueSeElige";
            gvQueSeElige.OptionsBehavior.Editable = false;
            gvQueSeElige.OptionsBehavior.ReadOnly = true;
            gvQueSeElige.OptionsView.ShowGroupPanel = false;
            gvQueSeElige.DoubleClick += Rejilla_DoubleClick;
            gvQueSeElige.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridQueSeElige
            //
            gridQueSeElige.Dock = System.Windows.Forms.DockStyle.Fill;
            gridQueSeElige.Location = new System.Drawing.Point(0, 0);
            gridQueSeElige.MainView = gvQueSeElige;
            gridQueSeElige.Name = "gridQueSeElige";
            gridQueSeElige.Size = new System.Drawing.Size(958, 287);
            gridQueSeElige.TabIndex = 0;
            gridQueSeElige.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvQueSeElige });
            //
            // gvPiezas
            //
            gvPiezas.GridControl = gridPiezas;
            gvPiezas.Name = "gvPiezas";
            gvPiezas.OptionsBehavior.Editable = false;
            gvPiezas.OptionsBehavior.ReadOnly = true;
            gvPiezas.OptionsView.ShowGroupPanel = false;
            gvPiezas.DoubleClick += Rejilla_DoubleClick;
            gvPiezas.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridPiezas
            //
            gridPiezas.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPiezas.Location = new System.Drawing.Point(0, 0);
            gridPiezas.MainView = gvPiezas;
            gridPiezas.Name = "gridPiezas";
            gridPiezas.Size = new System.Drawing.Size(958, 287);
            gridPiezas.TabIndex = 0;
            gridPiezas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPiezas });
            //
            // gvPorDia
            //
            gvPorDia.GridControl = gridPorDia;
            gvPorDia.Name = "gvPorDia";
            gvPorDia.OptionsBehavior.Editable = false;
            gvPorDia.OptionsBehavior.ReadOnly = true;
            gvPorDia.OptionsView.ShowGroupPanel = false;
            gvPorDia.DoubleClick += Rejilla_DoubleClick;
            gvPorDia.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridPorDia
            //
            gridPorDia.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPorDia.Location = new System.Drawing.Point(3, 133);
            gridPorDia.MainView = gvPorDia;
            gridPorDia.Name = "gridPorDia";
            gridPorDia.Size = new System.Drawing.Size(952, 151);
            gridPorDia.TabIndex = 1;
            gridPorDia.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPorDia });
            //
            // gvPorCanal
            //
            gvPorCanal.GridControl = gridPorCanal;
            gvPorCanal.Name = "gvPorCanal";
            gvPorCanal.OptionsBehavior.Editable = false;
            gvPorCanal.OptionsBehavior.ReadOnly = true;
            gvPorCanal.OptionsView.ShowGroupPanel = false;
            gvPorCanal.DoubleClick += Rejilla_DoubleClick;
            gvPorCanal.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridPorCanal
            //
            gridPorCanal.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPorCanal.Location = new System.Drawing.Point(0, 0);
            gridPorCanal.MainView = gvPorCanal;
            gridPorCanal.Name = "gridPorCanal";
            gridPorCanal.Size = new System.Drawing.Size(958, 287);
            gridPorCanal.TabIndex = 0;
            gridPorCanal.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPorCanal });
            //
            // gvPorMesero
            //
            gvPorMesero.GridControl = gridPorMesero;
            gvPorMesero.Name = "gvPorMesero";
            gvPorMesero.OptionsBehavior.Editable = false;
            gvPorMesero.OptionsBehavior.ReadOnly = true;
            gvPorMesero.OptionsView.ShowGroupPanel = false;
            gvPorMesero.DoubleClick += Rejilla_DoubleClick;
            gvPorMesero.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridPorMesero
            //
            gridPorMesero.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPorMesero.Location = new System.Drawing.Point(0, 0);
            gridPorMesero.MainView = gvPorMesero;
            gridPorMesero.Name = "gridPorMesero";
            gridPorMesero.Size = new System.Drawing.Size(958, 287);
            gridPorMesero.TabIndex = 0;
            gridPorMesero.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPorMesero });
            //
            // gvPorHora
            //
            gvPorHora.GridControl = gridPorHora;
            gvPorHora.Name = "gvPorHora";
            gvPorHora.OptionsBehavior.Editable = false;
            gvPorHora.OptionsBehavior.ReadOnly = true;
            gvPorHora.OptionsView.ShowGroupPanel = false;
            gvPorHora.DoubleClick += Rejilla_DoubleClick;
            gvPorHora.CustomDrawEmptyForeground += Rejilla_DibujarVacia;
            //
            // gridPorHora
            //
            gridPorHora.Dock = System.Windows.Forms.DockStyle.Fill;
            gridPorHora.Location = new System.Drawing.Point(0, 0);
            gridPorHora.MainView = gvPorHora;
            gridPorHora.Name = "gridPorHora";
            gridPorHora.Size = new System.Drawing.Size(958, 287);
            gridPorHora.TabIndex = 0;
            gridPorHora.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvPorHora });
            //
            // pnlCuerpo
            //
            pnlCuerpo.AutoScroll = true;
            pnlCuerpo.Controls.Add(tlpCuerpo);
            pnlCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlCuerpo.Location = new System.Drawing.Point(0, 0);
            pnlCuerpo.Name = "pnlCuerpo";
            pnlCuerpo.Size = new System.Drawing.Size(984, 620);
            pnlCuerpo.TabIndex = 0;
            //
            // tlpCuerpo
            //
            tlpCuerpo.AutoSize = true;
            tlpCuerpo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tlpCuerpo.Controls.Add(flpCombo, 0, 0);
            tlpCuerpo.Controls.Add(chart, 0, 1);
            tlpCuerpo.Controls.Add(tabs, 0, 2);
            tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Top;
            tlpCuerpo.Location = new System.Drawing.Point(0, 0);
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            tlpCuerpo.RowCount = 3;
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 240f));
            tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 420f));
            tlpCuerpo.Size = new System.Drawing.Size(984, 760);
            tlpCuerpo.TabIndex = 0;
            //
            // lblPregunta
            //
            lblPregunta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblPregunta.Dock = System.Windows.Forms.DockStyle.Top;
            lblPregunta.Location = new System.Drawing.Point(0, 0);
            lblPregunta.Name = "lblPregunta";
            lblPregunta.Padding = new System.Windows.Forms.Padding(12, 6, 12, 0);
            lblPregunta.Size = new System.Drawing.Size(984, 19);
            lblPregunta.TabIndex = 0;
            lblPregunta.Text = "Qué combos se venden y qué elige la gente en cada uno.";
            //
            // lblHallazgo
            //
            lblHallazgo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblHallazgo.Dock = System.Windows.Forms.DockStyle.Top;
            lblHallazgo.Location = new System.Drawing.Point(0, 19);
            lblHallazgo.Name = "lblHallazgo";
            lblHallazgo.Padding = new System.Windows.Forms.Padding(12, 4, 12, 4);
            lblHallazgo.Size = new System.Drawing.Size(984, 21);
            lblHallazgo.TabIndex = 1;
            lblHallazgo.Text = TextoSinConsultar;
            //
            // banda
            //
            banda.Dock = System.Windows.Forms.DockStyle.Top;
            banda.Location = new System.Drawing.Point(0, 40);
            banda.Name = "banda";
            banda.Size = new System.Drawing.Size(984, 96);
            banda.TabIndex = 2;
            //
            // flpCombo
            //
            flpCombo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            flpCombo.AutoSize = true;
            flpCombo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpCombo.Controls.Add(lblCombo);
            flpCombo.Controls.Add(cboCombo);
            flpCombo.Controls.Add(lblLimite);
            flpCombo.Location = new System.Drawing.Point(11, 64);
            flpCombo.Name = "flpCombo";
            flpCombo.Size = new System.Drawing.Size(962, 28);
            flpCombo.TabIndex = 3;
            //
            // lblCombo
            //
            lblCombo.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            lblCombo.Name = "lblCombo";
            lblCombo.Size = new System.Drawing.Size(103, 13);
            lblCombo.TabIndex = 0;
            lblCombo.Text = "Combos de la gráfica:";
            //
            // cboCombo
            //
            cboCombo.Name = "cboCombo";
            cboCombo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboCombo.Properties.DropDownRows = 12;
            cboCombo.Properties.EditValueType = DevExpress.XtraEditors.Repository.EditValueTypeCollection.List;
            cboCombo.Properties.NullText = "(Consulte para elegir combos)";
            cboCombo.Properties.SelectAllItemCaption = "(Todos)";
            cboCombo.Size = new System.Drawing.Size(360, 20);
            cboCombo.TabIndex = 1;
            cboCombo.EditValueChanged += CboCombo_EditValueChanged;
            //
            // lblLimite
            //
            lblLimite.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblLimite.Margin = new System.Windows.Forms.Padding(12, 7, 3, 3);
            lblLimite.Name = "lblLimite";
            lblLimite.Size = new System.Drawing.Size(560, 13);
            lblLimite.TabIndex = 2;
            lblLimite.Visible = false;
            //
            // chart
            //
            chart.Dock = System.Windows.Forms.DockStyle.Fill;
            chart.Location = new System.Drawing.Point(11, 98);
            chart.Name = "chart";
            chart.Size = new System.Drawing.Size(962, 234);
            chart.TabIndex = 4;
            //
            // tabs
            //
            tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            tabs.Location = new System.Drawing.Point(11, 338);
            tabs.Name = "tabs";
            tabs.SelectedTabPage = pagPorCombo;
            tabs.Size = new System.Drawing.Size(962, 324);
            tabs.TabIndex = 5;
            tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] {
                pagPorCombo, pagQueSeElige, pagPiezas, pagPorDia, pagPorCanal, pagPorMesero, pagPorHora });
            //
            // pagPorCombo
            //
            pagPorCombo.Controls.Add(gridPorCombo);
            pagPorCombo.Name = "pagPorCombo";
            pagPorCombo.Size = new System.Drawing.Size(958, 287);
            pagPorCombo.Text = "Por combo";
            //
            // pagQueSeElige
            //
            pagQueSeElige.Controls.Add(gridQueSeElige);
            pagQueSeElige.Name = "pagQueSeElige";
            pagQueSeElige.Size = new System.Drawing.Size(958, 287);
            pagQueSeElige.Text = "Qué se elige";
            //
            // pagPiezas
            //
            pagPiezas.Controls.Add(gridPiezas);
            pagPiezas.Name = "pagPiezas";
            pagPiezas.Size = new System.Drawing.Size(958, 287);
            pagPiezas.Text = "Piezas sueltas y en combos";
            //
            // pagPorDia
            //
            pagPorDia.Controls.Add(tlpPorDia);
            pagPorDia.Name = "pagPorDia";
            pagPorDia.Size = new System.Drawing.Size(958, 287);
            pagPorDia.Text = "Por día";
            //
            // tlpPorDia
            //
            tlpPorDia.ColumnCount = 1;
            tlpPorDia.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tlpPorDia.Controls.Add(chartPorDia, 0, 0);
            tlpPorDia.Controls.Add(gridPorDia, 0, 1);
            tlpPorDia.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpPorDia.Location = new System.Drawing.Point(0, 0);
            tlpPorDia.Name = "tlpPorDia";
            tlpPorDia.RowCount = 2;
            tlpPorDia.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 150f));
            tlpPorDia.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            tlpPorDia.Size = new System.Drawing.Size(958, 287);
            tlpPorDia.TabIndex = 0;
            //
            // chartPorDia
            //
            chartPorDia.Dock = System.Windows.Forms.DockStyle.Fill;
            chartPorDia.Location = new System.Drawing.Point(3, 3);
            chartPorDia.Name = "chartPorDia";
            chartPorDia.Size = new System.Drawing.Size(952, 124);
            chartPorDia.TabIndex = 0;
            //
            // pagPorCanal
            //
            pagPorCanal.Controls.Add(gridPorCanal);
            pagPorCanal.Name = "pagPorCanal";
            pagPorCanal.Size = new System.Drawing.Size(958, 287);
            pagPorCanal.Text = "Por canal";
            //
            // pagPorMesero
            //
            pagPorMesero.Controls.Add(gridPorMesero);
            pagPorMesero.Name = "pagPorMesero";
            pagPorMesero.Size = new System.Drawing.Size(958, 287);
            pagPorMesero.Text = "Por mesero";
            //
            // pagPorHora
            //
            pagPorHora.Controls.Add(gridPorHora);
            pagPorHora.Name = "pagPorHora";
            pagPorHora.Size = new System.Drawing.Size(958, 287);
            pagPorHora.Text = "Por hora";
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnExportar);
            flpBotones.Controls.Add(btnImprimir);
            flpBotones.Controls.Add(btnPdf);
            flpBotones.Controls.Add(btnCorreo);
            flpBotones.Controls.Add(btnGuardarVista);
            flpBotones.Controls.Add(lblConsultando);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.Location = new System.Drawing.Point(0, 620);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpBotones.Size = new System.Drawing.Size(984, 40);
            flpBotones.TabIndex = 1;
            //
            // btnExportar
            //
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new System.Drawing.Size(110, 26);
            btnExportar.TabIndex = 0;
            btnExportar.Text = "Exportar a Excel";
            btnExportar.Click += BtnExportar_Click;
            //
            // btnImprimir
            //
            btnImprimir.Name = "btnImprimir";
            btnImprimir.Size = new System.Drawing.Size(90, 26);
            btnImprimir.TabIndex = 1;
            btnImprimir.Text = "Imprimir…";
            btnImprimir.Click += BtnImprimir_Click;
            //
            // btnPdf
            //
            btnPdf.Name = "btnPdf";
            btnPdf.Size = new System.Drawing.Size(110, 26);
            btnPdf.TabIndex = 2;
            btnPdf.Text = "Guardar en PDF…";
            btnPdf.Click += BtnPdf_Click;
            //
            // btnCorreo
            //
            btnCorreo.Name = "btnCorreo";
            btnCorreo.Size = new System.Drawing.Size(115, 26);
            btnCorreo.TabIndex = 3;
            btnCorreo.Text = "Enviar por correo…";
            btnCorreo.Click += BtnCorreo_Click;
            //
            // btnGuardarVista
            //
            btnGuardarVista.Name = "btnGuardarVista";
            btnGuardarVista.Size = new System.Drawing.Size(100, 26);
            btnGuardarVista.TabIndex = 4;
            btnGuardarVista.Text = "Guardar vista";
            btnGuardarVista.Click += BtnGuardarVista_Click;
            //
            // lblConsultando
            //
            lblConsultando.Margin = new System.Windows.Forms.Padding(12, 9, 3, 3);
            lblConsultando.Name = "lblConsultando";
            lblConsultando.Size = new System.Drawing.Size(70, 13);
            lblConsultando.TabIndex = 5;
            lblConsultando.Text = "Consultando…";
            lblConsultando.Visible = false;
            //
            // FrmReporteKits
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(984, 660);
            Controls.Add(pnlCuerpo);
            Controls.Add(banda);
            Controls.Add(lblHallazgo);
            Controls.Add(lblPregunta);
            Controls.Add(flpBotones);
            KeyPreview = true;
            MinimumSize = new System.Drawing.Size(520, 380);
            Name = "FrmReporteKits";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Ventas de kits";
            FormClosing += FrmReporteKits_FormClosing;
            KeyDown += FrmReporteKits_KeyDown;
            Load += FrmReporteKits_Load;
            ((System.ComponentModel.ISupportInitialize)gvPorCombo).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridPorCombo).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvQueSeElige).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridQueSeElige).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvPiezas).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridPiezas).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvPorDia).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridPorDia).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvPorCanal).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridPorCanal).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvPorMesero).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridPorMesero).EndInit();
            ((System.ComponentModel.ISupportInitialize)gvPorHora).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridPorHora).EndInit();
            pnlCuerpo.ResumeLayout(false);
            pnlCuerpo.PerformLayout();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboCombo.Properties).EndInit();
            flpCombo.ResumeLayout(false);
            flpCombo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)chart).EndInit();
            ((System.ComponentModel.ISupportInitialize)tabs).EndInit();
            tabs.ResumeLayout(false);
            pagPorCombo.ResumeLayout(false);
            pagQueSeElige.ResumeLayout(false);
            pagPiezas.ResumeLayout(false);
            pagPorDia.ResumeLayout(false);
            tlpPorDia.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)chartPorDia).EndInit();
            pagPorCanal.ResumeLayout(false);
            pagPorMesero.ResumeLayout(false);
            pagPorHora.ResumeLayout(false);
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
