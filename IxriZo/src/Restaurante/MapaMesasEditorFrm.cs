/*
 * Loads the active tables of the chosen store and zone from MesasTiendaService and shows each one
 * as a MesaShape control on a scrollable canvas drawn with a 20-pixel grid. The store and zone
 * combos drive Cargar, which rebuilds every shape from scratch; _cargando blocks their change
 * events while they are being refilled. Dragging snaps a shape to the grid and saves its position
 * on mouse up. Failed saves are kept in _posicionPendiente, reported in the footer and offered
 * again on close. The selected table ids in _selecc feed the edit, delete/deactivate, join and
 * split actions, which call the service and then reload the selectors and the map through
 * RecargarTodo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// EDITOR DEL MAPA DE MESAS (restaurante). Muestra sobre una rejilla las
    /// mesas activas de la tienda y la zona elegidas y permite acomodarlas.
    ///
    ///   · Filtra por tienda y por zona: «Nueva mesa» la da de alta en la
    ///     tienda elegida.
    ///   · Arrastra para mover, doble clic en el lienzo para dar de alta, unir
    ///     (cuenta compartida), separar y borrar/deshabilitar (se desactivan en
    ///     vez de borrarse cuando ya se usaron).
    /// </summary>
    public sealed class MapaMesasEditorFrm : XtraForm
    {
        /// <summary>
        /// Spacing in pixels used both for the grid lines painted on the canvas and for the
        /// rounding done by SnapTo.
        /// </summary>
        private const int GRID_SNAP = 20;
        /// <summary>
        /// A plain string rather than a ZonaDeTienda, so the cast in ZonaElegida returns null while
        /// this item is selected.
        /// </summary>
        private const string TodasLasZonas = "(Todas las zonas)";

        /// <summary>
        /// Shapes currently on the canvas, rebuilt by Cargar. Their Count is the number the footer
        /// shows after a save, and their order is the order Guardar and Unir use.
        /// </summary>
        private readonly List<MesaShape> _shapes = new List<MesaShape>();
        /// <summary>
        /// Holds table ids (IdMesa), not shapes. A Ctrl+click toggles an id with one Remove-or-Add.
        /// Cargar clears the set because the ids may no longer be on the canvas.
        /// </summary>
        private readonly HashSet<int> _selecc = new HashSet<int>();
        // Mesas cuya posición se movió en el lienzo pero no se ha podido
        // guardar: si es distinto de vacío, el formulario avisa al cerrar.
        private readonly HashSet<int> _posicionPendiente = new HashSet<int>();
        /// <summary>
        /// Same items and order as cboTienda, so an index found here with FindIndex is a valid
        /// SelectedIndex for the combo.
        /// </summary>
        private readonly List<MesasTiendaService.OpcionTienda> _tiendas =
            new List<MesasTiendaService.OpcionTienda>();

        /// <summary>
        /// When false, the store panel is hidden and every service call receives a null store id.
        /// </summary>
        private bool _conTienda;        // columnas de tienda presentes en la base
        /// <summary>
        /// Always reset in a finally block, so an exception while filling never leaves the combo
        /// events blocked.
        /// </summary>
        private bool _cargando;         // ignora los cambios de los selectores mientras se llenan

        // ---- Arrastre con el ratón un control a la vez ----
        private MesaShape _dragging;
        /// <summary>
        /// Mouse position inside the shape at MouseDown. Subtracting it while moving keeps the grab
        /// point under the cursor instead of jumping the shape's corner to it.
        /// </summary>
        private Point _dragOffset;
        /// <summary>
        /// Set only when the dragged shape really changed position. MouseUp reads it to decide
        /// whether to save, and Shape_Click reads it to ignore the click that ends a drag.
        /// </summary>
        private bool _moved;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Designer-created controls. pnlTienda is hidden without store columns, and pnlLienzo
        /// hosts the MesaShape controls.
        /// </summary>
        private FlowLayoutPanel pnlFiltros;
        private FlowLayoutPanel pnlTienda;
        private LabelControl lblTienda;
        private ComboBoxEdit cboTienda;
        private FlowLayoutPanel pnlZona;
        private LabelControl lblZona;
        private ComboBoxEdit cboZona;
        private LabelControl lblAyuda;
        private FlowLayoutPanel pnlBarra;
        private SimpleButton btnNueva;
        private SimpleButton btnUnir;
        private SimpleButton btnSeparar;
        private SimpleButton btnEditar;
        private SimpleButton btnBorrar;
        private SimpleButton btnGuardar;
        private SimpleButton btnZonas;
        private SimpleButton btnCerrar;
        private Panel pnlLienzo;
        private LabelControl lblPie;

        /// <summary>
        /// InitializeComponent has to run first because ConfigurarUi styles the controls it
        /// creates. Data is read later, in Load.
        /// </summary>
        public MapaMesasEditorFrm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>Aplica el estilo de la aplicación sin tocar InitializeComponent.</summary>
        private void ConfigurarUi()
        {
            pnlLienzo.BackColor = Paleta.Fondo;

            // Only Nueva gets the filled green style and only Borrar the destructive one; every
            // other button uses the neutral style.
            Diseno.Boton(btnNueva, EstiloBoton.Relleno, Paleta.Verde);
            Diseno.Boton(btnUnir, EstiloBoton.Neutro);
            Diseno.Boton(btnSeparar, EstiloBoton.Neutro);
            Diseno.Boton(btnEditar, EstiloBoton.Neutro);
            Diseno.Boton(btnBorrar, EstiloBoton.Destructivo);
            Diseno.Boton(btnGuardar, EstiloBoton.Neutro);
            Diseno.Boton(btnZonas, EstiloBoton.Neutro);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);

            Diseno.Rotulo(lblAyuda, Tipo.Nota, Paleta.TextoSecundario);
            Diseno.Rotulo(lblPie, Tipo.Nota, Paleta.TextoSecundario);
            lblZona.Appearance.Font = Tipo.NotaFuerte;

            // El lienzo va con doble búfer para evitar el parpadeo al mover.
            typeof(Panel)
                .GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(pnlLienzo, true);
        }

        // ============================================================
        // CARGA
        // ============================================================

        private void MapaMesasEditorFrm_Load(object sender, EventArgs e)
        {
            // Columns, stores and zones are read inside a single try. If ColumnasDisponibles
            // throws, _conTienda keeps its default false and the map is then loaded without a
            // store filter.
            try
            {
                // Must run before LlenarTiendas, which decides from _conTienda whether the store
                // panel is shown at all.
                _conTienda = MesasTiendaService.ColumnasDisponibles();
                LlenarTiendas(conservar: false, idTienda: null);
                LlenarZonas();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this,
                    "No se pudieron leer las tiendas y las zonas: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Outside the try, so the map is attempted even when the selectors failed; Cargar
            // reports its own read errors.
            Cargar();
        }

        /// <summary>
        /// Llena el selector con las tiendas que ofrece MesasTiendaService.
        /// Con conservar, se vuelve a elegir la tienda idTienda si sigue en la
        /// lista; si no, la inicial que indique el servicio.
        /// </summary>
        private void LlenarTiendas(bool conservar, int? idTienda)
        {
            // With no store columns the method stops here and leaves cboTienda empty, so
            // TiendaElegida returns null from then on.
            pnlTienda.Visible = _conTienda;
            if (!_conTienda) return;

            var lista = MesasTiendaService.TiendasParaSelector(
                MesasTiendaService.Catalogo.Mesas);

            // Clearing the items and setting SelectedIndex both raise SelectedIndexChanged.
            // Without this flag, each of those changes would reload the zones and the map halfway
            // through the fill.
            _cargando = true;
            try
            {
                _tiendas.Clear();
                _tiendas.AddRange(lista);

                cboTienda.Properties.Items.Clear();
                foreach (var o in _tiendas) cboTienda.Properties.Items.Add(o);

                // With conservar false, the index is -1 and the service's initial index is used.
                // For example, if the previous store id 7 now sits at position 2, the combo
                // returns to index 2. If that store has vanished, FindIndex gives -1 and the
                // initial index applies again.
                int i = conservar ? _tiendas.FindIndex(t => t.IdTienda == idTienda) : -1;
                cboTienda.SelectedIndex = i >= 0 ? i : MesasTiendaService.IndiceInicial(_tiendas);
            }
            finally { _cargando = false; }
        }

        /// <summary>
        /// Las zonas de la tienda elegida. La primera opción del combo significa
        /// «todas»: ZonaElegida devuelve null para ella.
        /// </summary>
        private void LlenarZonas()
        {
            _cargando = true;
            try
            {
                // Se conserva la zona elegida por su id, no por su posición:
                // al cambiar de tienda la lista de arriba es otra.
                int? zona = (cboZona.SelectedItem as MesasTiendaService.ZonaDeTienda)?.IdZona;

                // The "all zones" item always goes first, at index 0, even when no store is
                // chosen.
                cboZona.Properties.Items.Clear();
                cboZona.Properties.Items.Add(TodasLasZonas);

                var tienda = TiendaElegida();
                // Without store columns, zones are read with a null store. With columns but no
                // store chosen, only the "all zones" item remains.
                if (!_conTienda || tienda != null)
                {
                    try
                    {
                        foreach (var z in MesasTiendaService.ZonasDeTienda(
                                             _conTienda ? tienda.IdTienda : (int?)null, soloActivas: true))
                            cboZona.Properties.Items.Add(z);
                    }
                    catch (Exception zex)
                    {
                        // Lectura secundaria de zonas: no tumba el selector.
                        AppLogger.Debug("[MapaMesasEditorFrm] zonas: " + zex.Message);
                    }
                }

                // Vuelve a elegir la zona anterior o «(Todas las zonas)».
                int indice = 0;
                // Starts at 1 to skip the string item. If the previous zone is not in the new
                // list, indice stays 0 and "all zones" is selected.
                for (int i = 1; i < cboZona.Properties.Items.Count; i++)
                    if (cboZona.Properties.Items[i] is MesasTiendaService.ZonaDeTienda z
                        && z.IdZona == zona) indice = i;
                // Set while _cargando is still true, so no map reload happens here; each caller
                // runs Cargar itself afterwards.
                cboZona.SelectedIndex = indice;
            }
            finally { _cargando = false; }
        }

        /// <summary>La OpcionTienda elegida, o null si el combo no tiene nada.</summary>
        private MesasTiendaService.OpcionTienda TiendaElegida() =>
            cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;

        /// <summary>La zona elegida, o null si es «(Todas las zonas)».</summary>
        private MesasTiendaService.ZonaDeTienda ZonaElegida() =>
            cboZona.SelectedItem as MesasTiendaService.ZonaDeTienda;

        /// <summary>
        /// Zones are refilled before Cargar because Cargar reads ZonaElegida. The previous zone
        /// survives only if the new store also has it.
        /// </summary>
        private void cboTienda_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_cargando) return;
            LlenarZonas();
            Cargar();
        }

        private void cboZona_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_cargando) return;
            Cargar();
        }

        /// <summary>
        /// Rebuilds the canvas completely: it removes the old shapes, reads the tables for the
        /// current filters and adds one shape per table. Every action that changes data ends here
        /// through RecargarTodo.
        /// </summary>
        private void Cargar()
        {
            _shapes.Clear();
            _selecc.Clear();

            // ToArray copies the list first, because removing controls while enumerating Controls
            // would change the collection being iterated.
            foreach (var s in pnlLienzo.Controls.OfType<MesaShape>().ToArray())
            {
                pnlLienzo.Controls.Remove(s);
                s.Dispose();
            }

            var tienda = TiendaElegida();
            var zona = ZonaElegida();

            // «Nueva mesa» necesita una tienda elegida; sin las columnas de
            // tienda se ve todo.
            btnNueva.Enabled = !_conTienda || tienda != null;

            // With store columns but no store chosen, the canvas stays empty and only the footer
            // explains why.
            if (_conTienda && tienda == null)
            {
                lblPie.Text = _tiendas.Count == 0
                    ? "El candado de franquicia de su usuario no deja ver ninguna tienda."
                    : "Elija una tienda.";
                return;
            }

            List<MesasTiendaService.MesaDelMapa> mesas;
            try
            {
                // The zone is passed as both id and name; both are null for "all zones".
                mesas = MesasTiendaService.MesasDelMapa(
                    _conTienda ? tienda.IdTienda : (int?)null, zona?.IdZona, zona?.Nombre);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las mesas: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblPie.Text = "No se pudieron leer las mesas: cierre el editor y vuelva a abrirlo.";
                return;
            }

            foreach (var m in mesas)
            {
                // Location adds AutoScrollPosition, which is zero or negative, to turn stored
                // canvas coordinates into client coordinates of the scrolled panel. For example,
                // PosX 300 with the panel scrolled 100 px gives AutoScrollPosition.X -100, so
                // Location.X is 200. Width and height are never below 40.
                var s = new MesaShape
                {
                    IdMesa    = m.IdMesa,
                    Numero    = m.Numero,
                    Zona      = m.Zona,
                    Capacidad = m.Capacidad,
                    Status    = m.Status,
                    Location  = new Point(m.PosX + pnlLienzo.AutoScrollPosition.X,
                                          m.PosY + pnlLienzo.AutoScrollPosition.Y),
                    Size      = new Size(Math.Max(40, m.Ancho), Math.Max(40, m.Alto)),
                    Forma     = m.Forma,
                    ColorHex  = m.Color,
                    IdGrupo   = m.IdGrupo,
                };

                s.Click          += Shape_Click;
                s.MouseDown      += Shape_MouseDown;
                // While the button is held, the shape keeps the mouse capture, so its move and up
                // events go to the same handlers as the panel's. Those handlers read
                // Cursor.Position, so either sender works.
                s.MouseMove      += pnlLienzo_MouseMove;
                s.MouseUp        += pnlLienzo_MouseUp;

                _shapes.Add(s);
                pnlLienzo.Controls.Add(s);
            }

            lblPie.Text = Pie(tienda, zona, mesas.Count);
        }

        /// <summary>
        /// Builds the footer text from a place description (store and zone), the number of active
        /// tables and a prefix for pending positions.
        /// </summary>
        private string Pie(MesasTiendaService.OpcionTienda tienda,
                           MesasTiendaService.ZonaDeTienda zona, int cuantas)
        {
            // "donde" is empty when there is no store column or no chosen store. Otherwise it
            // names the store, or says the tables have no store assigned.
            string donde = !_conTienda || tienda == null ? ""
                         : tienda.EsSinTienda ? "sin tienda asignada"
                         : "de «" + tienda.Nombre + "»";
            if (zona != null) donde = (donde.Length > 0 ? donde + ", " : "")
                                      + "zona «" + zona.Nombre + "»";

            string resultado;
            if (cuantas == 0)
            {
                // For the "no store" option, zero tables is worded as every table now having a
                // store.
                resultado = tienda?.EsSinTienda == true
                    ? "Ya no quedan mesas sin tienda asignada."
                    : "No hay mesas activas" + (donde.Length > 0 ? " " + donde : "")
                      + ". Doble clic en el lienzo da de alta la primera.";
            }
            else
            {
                // N0 with the invariant culture groups thousands with a comma, for example 1234
                // gives "1,234 mesas activas".
                resultado = (cuantas == 1 ? "1 mesa activa"
                             : cuantas.ToString("N0", CultureInfo.InvariantCulture) + " mesas activas")
                            + (donde.Length > 0 ? " " + donde : "") + ".";

                if (tienda?.EsSinTienda == true)
                    resultado += " No se ven en ningún plano: «Editar» les asigna su tienda.";
            }

            // The pending warning goes in front of the text, so it is never cut off by the wrapped
            // label.
            if (_posicionPendiente.Count > 0)
                resultado = $"⚠ {_posicionPendiente.Count} posición(es) sin guardar: presione «Guardar».  " + resultado;

            return resultado;
        }

        // ============================================================
        // RENDERIZADO
        // ============================================================

        private void pnlLienzo_Paint(object sender, PaintEventArgs e)
        {
            // Lines start at client coordinate 0 and are not shifted by the scroll position.
            var g = e.Graphics;
            using (var p = new Pen(Paleta.SeparadorSuave))
            {
                int w = pnlLienzo.ClientSize.Width, h = pnlLienzo.ClientSize.Height;
                for (int x = 0; x < w; x += GRID_SNAP)
                    g.DrawLine(p, x, 0, x, h);
                for (int y = 0; y < h; y += GRID_SNAP)
                    g.DrawLine(p, 0, y, w, y);
            }
        }

        // ============================================================
        // INTERACCIÓN
        // ============================================================

        private void Shape_Click(object sender, EventArgs e)
        {
            // Click also fires for shapes that were only pressed, so a drag must be filtered out
            // here.
            if (!(sender is MesaShape s)) return;

            // Si vino de un arrastre, lo ignora (no selecciona por error).
            if (_moved)
            {
                // _moved is cleared only once the drag has ended. While _dragging is still set,
                // the flag stays for MouseUp, which uses it to decide on saving.
                if (_dragging == null) _moved = false;
                return;
            }

            // A click without Ctrl replaces the selection; with Ctrl it adds to or removes from
            // it.
            if ((Control.ModifierKeys & Keys.Control) != Keys.Control) _selecc.Clear();

            // Remove returns false when the id was not selected, so the same line toggles in both
            // directions.
            if (!_selecc.Remove(s.IdMesa)) _selecc.Add(s.IdMesa);
            RepintarSeleccion();
        }

        private void Shape_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag.
            if (!(sender is MesaShape s) || e.Button != MouseButtons.Left) return;
            _dragging = s;
            // e.Location here is relative to the shape, which is the grab point used by
            // pnlLienzo_MouseMove.
            _dragOffset = e.Location;
            _moved = false;
            // Puts the dragged shape above its neighbours, so it is painted over them while
            // moving.
            s.BringToFront();
        }

        private void pnlLienzo_MouseDown(object sender, MouseEventArgs e)
        {
            // A left press on empty canvas clears the whole selection.
            if (!ReferenceEquals(sender, pnlLienzo) || e.Button != MouseButtons.Left) return;
            _selecc.Clear();
            RepintarSeleccion();
        }

        private void pnlLienzo_MouseMove(object sender, MouseEventArgs e)
        {
            // With nothing being dragged, plain mouse moves over the panel do nothing.
            if (_dragging == null) return;

            // Cursor.Position is used instead of e.Location because the events arrive from both
            // the shape and the panel, whose coordinate origins differ.
            var pos = pnlLienzo.PointToClient(Cursor.Position);
            var scroll = pnlLienzo.AutoScrollPosition;
            // Works in canvas coordinates: cursor 135, no scroll and grab offset 10 give 125,
            // which snaps to 120. Math.Max keeps shapes from going past the top or left edge.
            int x = Math.Max(0, SnapTo(pos.X - scroll.X - _dragOffset.X));
            int y = Math.Max(0, SnapTo(pos.Y - scroll.Y - _dragOffset.Y));
            // Converts back to client coordinates by adding the scroll offset again.
            var destino = new Point(x + scroll.X, y + scroll.Y);

            // A press with no resulting position change leaves _moved false, so it still counts as
            // a click.
            if (_dragging.Location != destino)
            {
                _dragging.Location = destino;
                _moved = true;
            }
        }

        private void pnlLienzo_MouseUp(object sender, MouseEventArgs e)
        {
            if (_dragging == null) return;
            // Only a real move is saved; in either case the drag ends here.
            if (_moved) GuardarPosicion(_dragging);
            _dragging = null;
        }

        /// <summary>
        /// Integer division truncates toward zero: 57 becomes 40. Negative values also round toward
        /// zero (-25 becomes -20), which is why callers clamp with Math.Max.
        /// </summary>
        private static int SnapTo(int valor) => (valor / GRID_SNAP) * GRID_SNAP;

        /// <summary>
        /// Saves one table's position, subtracting AutoScrollPosition to get canvas coordinates
        /// (the inverse of Cargar). A failure is recorded instead of thrown.
        /// </summary>
        private void GuardarPosicion(MesaShape s)
        {
            try
            {
                MesasTiendaService.GuardarPosicion(s.IdMesa,
                    s.Location.X - pnlLienzo.AutoScrollPosition.X,
                    s.Location.Y - pnlLienzo.AutoScrollPosition.Y);
                // A successful save also clears any earlier failure for this table.
                _posicionPendiente.Remove(s.IdMesa);
            }
            catch (Exception ex)
            {
                // Si la base no responde, se recuerda mesa a mesa en vez de
                // perder en silencio que «se movió pero no se guardó».
                AppLogger.Debug($"[MapaMesasEditorFrm] posición de la mesa {s.IdMesa}: {ex.Message}");
                _posicionPendiente.Add(s.IdMesa);
            }
            // Refreshed in both cases, so the pending warning appears or disappears at once.
            lblPie.Text = Pie(TiendaElegida(), ZonaElegida(), _shapes.Count);
        }

        /// <summary>
        /// Copies _selecc into each shape's Seleccionado flag and asks each shape to repaint.
        /// </summary>
        private void RepintarSeleccion()
        {
            foreach (var s in _shapes)
            {
                s.Seleccionado = _selecc.Contains(s.IdMesa);
                s.Invalidate();
            }
        }

        private void pnlLienzo_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Only double clicks on the empty canvas create a table; shapes have no handler for
            // this event.
            if (!ReferenceEquals(sender, pnlLienzo)) return;
            NuevaMesaEn(e.X, e.Y);
        }

        private void btnNueva_Click(object sender, EventArgs e)
        {
            // Roughly the centre of the visible canvas, moved up and left by 60 and 55 px.
            NuevaMesaEn(pnlLienzo.ClientSize.Width / 2 - 60,
                        pnlLienzo.ClientSize.Height / 2 - 55);
        }

        /// <summary>
        /// Alta de nueva mesa en la posición indicada (redondeada a la rejilla)
        /// y en la tienda elegida arriba. Sin columnas de tienda se da de alta
        /// sin tienda.
        /// </summary>
        private void NuevaMesaEn(int x, int y)
        {
            var tienda = TiendaElegida();
            // Does nothing when store columns exist but no store is chosen.
            if (_conTienda && tienda == null) return;

            // The dialog is opened with no table id and the chosen store, or a null store without
            // columns. The position is snapped and clamped to 0 or more.
            using var f = new FrmEditarMesa(null, _conTienda ? tienda.IdTienda : (int?)null)
            {
                PosicionNueva = new Point(Math.Max(0, SnapTo(x)), Math.Max(0, SnapTo(y))),
            };
            // Only an OK result reloads the map, passing the store where the dialog saved the
            // table.
            if (f.ShowDialog(this) == DialogResult.OK)
                RecargarTodo(f.IdTiendaGuardada);
        }

        private void btnEditar_Click(object sender, EventArgs e)
        {
            // Editing needs exactly one table; zero or several show the same message.
            if (_selecc.Count != 1)
            {
                XtraMessageBox.Show(this, "Seleccione UNA mesa (clic sobre ella) para editarla.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var f = new FrmEditarMesa(_selecc.First());
            if (f.ShowDialog(this) == DialogResult.OK)
                RecargarTodo(f.IdTiendaGuardada);
        }

        /// <summary>
        /// Recarga los selectores y el mapa conservando la tienda elegida. Si
        /// el formulario de la mesa reporta que la guardó en otra tienda, se
        /// avisa en el pie cuál elegir para verla.
        /// </summary>
        private void RecargarTodo(int? idTiendaGuardada)
        {
            var anterior = TiendaElegida();
            try
            {
                // Without a previous store, conservar is false and the service's initial store is
                // chosen.
                LlenarTiendas(anterior != null, anterior?.IdTienda);
                LlenarZonas();
            }
            catch (Exception ex)
            {
                // Selector errors are only logged, so the map below is still reloaded.
                AppLogger.Debug("[MapaMesasEditorFrm] selectores: " + ex.Message);
            }
            Cargar();

            // Si la mesa quedó en una tienda distinta de la elegida, se avisa
            // arriba del pie.
            if (_conTienda && idTiendaGuardada is int donde
                && TiendaElegida()?.IdTienda != donde)
            {
                // Looks up the name in the loaded list first, then asks the service. An empty name
                // falls back to "Tienda 12" for id 12.
                string nombre = _tiendas.FirstOrDefault(o => o.IdTienda == donde)?.Nombre
                                ?? MesasTiendaService.NombreTienda(donde);
                if (nombre.Length == 0) nombre = "Tienda " + donde.ToString(CultureInfo.InvariantCulture);
                lblPie.Text = "La mesa quedó en «" + nombre + "»: elija esa tienda arriba para verla.  " + lblPie.Text;
            }
        }

        private void btnBorrar_Click(object sender, EventArgs e)
        {
            if (_selecc.Count == 0)
            {
                XtraMessageBox.Show(this, "Seleccione las mesas (Ctrl+clic para varias).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // For a single table, the service's verdict decides between deleting it and offering
            // to deactivate it.
            if (_selecc.Count == 1)
            {
                int id = _selecc.First();
                string numero = _shapes.FirstOrDefault(s => s.IdMesa == id)?.Numero ?? "";

                MesasPorTienda.Veredicto v;
                try
                {
                    v = MesasTiendaService.RevisarBorradoMesa(id);
                }
                catch (Exception ex)
                {
                    // A failed check also reloads the map, because the selection may point at
                    // tables that changed.
                    XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    RecargarTodo(null);
                    return;
                }

                // When deletion is not allowed, deactivation is offered with No as the default
                // button.
                if (!v.Permitido)
                {
                    var r = XtraMessageBox.Show(this,
                        v.Explicacion + "\n\n¿Desactivarla? Deja de verse en el plano, conserva todo"
                        + " lo que la usó y se reactiva desde el catálogo de mesas.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if (r != DialogResult.Yes) return;

                    Ejecutar(() => MesasTiendaService.CambiarActiva(id, false));
                    return;
                }

                // Permanent deletion asks for confirmation with No as the default button.
                if (XtraMessageBox.Show(this, $"¿Borrar la mesa {numero}? Nunca se usó, así que se quita del catálogo.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                    != DialogResult.Yes) return;

                Ejecutar(() => MesasTiendaService.BorrarMesa(id));
                return;
            }

            // Varias: se desactivan todas (nunca se borran en serie).
            var ids = _selecc.ToList();
            // Several selected tables are only deactivated, never deleted one after another.
            if (XtraMessageBox.Show(this,
                    $"¿Desactivar {ids.Count} mesas? Dejan de verse en el plano y conservan"
                    + " todo lo que las usó.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            // ids is a list copied from _selecc before the lambda runs, so clearing _selecc during
            // the reload does not change it.
            Ejecutar(() => MesasTiendaService.DesactivarMesas(ids));
        }

        /// <summary>
        /// Ejecuta una operación del catálogo mapeando sus errores:
        /// InvalidOperationException son avisos de negocio con texto legible;
        /// cualquier otra cosa es un fallo real. En ambos casos se recarga el
        /// mapa: un cuadro parcial no puede quedar pintado.
        /// </summary>
        private void Ejecutar(Action accion)
        {
            // InvalidOperationException is shown as a warning and any other exception as an error.
            // Either way, RecargarTodo runs afterwards.
            try { accion(); }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RecargarTodo(null);
        }

        // UNIR / SEPARAR mesas: una MESA UNIDA comparte la cuenta con las demás
        // de su grupo. Las reglas de los grupos las aplican
        // MesasTiendaService.UnirEnGrupo/SepararDeGrupo.
        private void btnUnir_Click(object sender, EventArgs e)
        {
            // Joining needs at least two selected tables.
            if (_selecc.Count < 2)
            {
                XtraMessageBox.Show(this, "Seleccione al menos 2 mesas con Ctrl+clic para unirlas.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Table numbers are taken in canvas order, for example tables 4 and 7 give "Mesa unida
            // 4+7".
            string etiqueta = "Mesa unida " + string.Join("+", _shapes.Where(x => _selecc.Contains(x.IdMesa))
                                                                     .Select(x => x.Numero));
            try
            {
                // Reloads before the message so the map already shows the group. On an exception
                // the map is not reloaded.
                int idGrupo = MesasTiendaService.UnirEnGrupo(_selecc.ToList(), etiqueta);
                RecargarTodo(null);
                XtraMessageBox.Show(this, $"Mesas unidas en el grupo #{idGrupo}. La cuenta se comparte entre ellas.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Un error real (BD, comando) se muestra como error, no como
                // aviso de grupos.
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnSeparar_Click(object sender, EventArgs e)
        {
            // Nothing happens without a selection; the grouping rules themselves are applied by
            // the service.
            if (_selecc.Count == 0)
            {
                XtraMessageBox.Show(this, "Seleccione las mesas que desea separar de su grupo.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var ids = _selecc.ToList();
            Ejecutar(() => MesasTiendaService.SepararDeGrupo(ids));
        }

        /// <summary>
        /// Saves every shape on the canvas with its canvas coordinates and size in one call. Only
        /// on success is the pending list cleared and the footer updated.
        /// </summary>
        private void btnGuardar_Click(object sender, EventArgs e)
        {
            try
            {
                MesasTiendaService.GuardarDiseno(
                    _shapes.Select(s => (s.IdMesa, s.Location.X - pnlLienzo.AutoScrollPosition.X,
                                         s.Location.Y - pnlLienzo.AutoScrollPosition.Y, s.Width, s.Height)).ToList());
                _posicionPendiente.Clear();
                lblPie.Text = Pie(TiendaElegida(), ZonaElegida(), _shapes.Count);
                XtraMessageBox.Show(this, $"Diseño del mapa guardado ({_shapes.Count} mesa(s)).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo guardar el diseño: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnZonas_Click(object sender, EventArgs e)
        {
            // Las zonas de la tienda ELEGIDA; sin tienda elegida, todas.
            var tienda = TiendaElegida();
            // A store id is passed only when store columns exist and a store is chosen.
            using (var z = _conTienda && tienda != null
                       ? new ZonasFrm(tienda.IdTienda)
                       : new ZonasFrm())
                z.ShowDialog(this);

            // Se recargan los selectores y el mapa por si cambiaron las zonas.
            RecargarTodo(null);
        }

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Asks only when some moved position failed to save. Cancel keeps the form open, No closes
        /// without saving, and Yes tries a full save.
        /// </summary>
        private void MapaMesasEditorFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_posicionPendiente.Count == 0) return;

            var r = XtraMessageBox.Show(this,
                $"{_posicionPendiente.Count} mesa(s) se movieron y su posición no se pudo guardar.\n\n"
                + "¿Intentar guardar el diseño antes de cerrar?",
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (r == DialogResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (r != DialogResult.Yes) return;

            try
            {
                MesasTiendaService.GuardarDiseno(
                    _shapes.Select(s => (s.IdMesa, s.Location.X - pnlLienzo.AutoScrollPosition.X,
                                         s.Location.Y - pnlLienzo.AutoScrollPosition.Y, s.Width, s.Height)).ToList());
                _posicionPendiente.Clear();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo guardar el diseño: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed save keeps the form open, so the moved positions are not lost silently.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disposes the components container when present, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls are added to the form in the order canvas, footer, button bar, filters.
        /// WinForms docks the last-added ones first, so both top panels and the bottom footer take
        /// their edges before the Fill canvas gets the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            pnlFiltros = new FlowLayoutPanel();
            pnlTienda = new FlowLayoutPanel();
            lblTienda = new LabelControl();
            cboTienda = new ComboBoxEdit();
            pnlZona = new FlowLayoutPanel();
            lblZona = new LabelControl();
            cboZona = new ComboBoxEdit();
            lblAyuda = new LabelControl();
            pnlBarra = new FlowLayoutPanel();
            btnNueva = new SimpleButton();
            btnUnir = new SimpleButton();
            btnSeparar = new SimpleButton();
            btnEditar = new SimpleButton();
            btnBorrar = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnZonas = new SimpleButton();
            btnCerrar = new SimpleButton();
            pnlLienzo = new Panel();
            lblPie = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboZona.Properties).BeginInit();
            pnlFiltros.SuspendLayout();
            pnlTienda.SuspendLayout();
            pnlZona.SuspendLayout();
            pnlBarra.SuspendLayout();
            SuspendLayout();
            //
            // pnlFiltros
            //
            pnlFiltros.AutoSize = true;
            pnlFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlFiltros.Controls.Add(pnlTienda);
            pnlFiltros.Controls.Add(pnlZona);
            pnlFiltros.Controls.Add(lblAyuda);
            pnlFiltros.Dock = DockStyle.Top;
            pnlFiltros.Location = new Point(0, 0);
            pnlFiltros.Name = "pnlFiltros";
            pnlFiltros.Padding = new Padding(6, 4, 6, 0);
            pnlFiltros.Size = new Size(1100, 33);
            pnlFiltros.TabIndex = 0;
            //
            // pnlTienda
            //
            pnlTienda.AutoSize = true;
            pnlTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlTienda.Controls.Add(lblTienda);
            pnlTienda.Controls.Add(cboTienda);
            pnlTienda.Location = new Point(6, 4);
            pnlTienda.Margin = new Padding(0, 0, 12, 0);
            pnlTienda.Name = "pnlTienda";
            pnlTienda.Size = new Size(310, 29);
            pnlTienda.TabIndex = 0;
            pnlTienda.WrapContents = false;
            //
            // lblTienda
            //
            lblTienda.Location = new Point(3, 8);
            lblTienda.Margin = new Padding(3, 8, 3, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.Size = new Size(38, 13);
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";
            //
            // cboTienda
            //
            cboTienda.Location = new Point(47, 5);
            cboTienda.Margin = new Padding(3, 5, 3, 4);
            cboTienda.Name = "cboTienda";
            cboTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cboTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cboTienda.Size = new Size(260, 20);
            cboTienda.TabIndex = 1;
            cboTienda.SelectedIndexChanged += cboTienda_SelectedIndexChanged;
            //
            // pnlZona
            //
            pnlZona.AutoSize = true;
            pnlZona.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlZona.Controls.Add(lblZona);
            pnlZona.Controls.Add(cboZona);
            pnlZona.Location = new Point(328, 4);
            pnlZona.Margin = new Padding(0, 0, 12, 0);
            pnlZona.Name = "pnlZona";
            pnlZona.Size = new Size(224, 29);
            pnlZona.TabIndex = 1;
            pnlZona.WrapContents = false;
            //
            // lblZona
            //
            lblZona.Location = new Point(3, 8);
            lblZona.Margin = new Padding(3, 8, 3, 3);
            lblZona.Name = "lblZona";
            lblZona.Size = new Size(32, 13);
            lblZona.TabIndex = 0;
            lblZona.Text = "Zona:";
            //
            // cboZona
            //
            cboZona.Location = new Point(41, 5);
            cboZona.Margin = new Padding(3, 5, 3, 4);
            cboZona.Name = "cboZona";
            cboZona.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cboZona.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cboZona.Size = new Size(180, 20);
            cboZona.TabIndex = 1;
            cboZona.SelectedIndexChanged += cboZona_SelectedIndexChanged;
            //
            // lblAyuda
            //
            lblAyuda.Location = new Point(567, 12);
            lblAyuda.Margin = new Padding(3, 8, 3, 3);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(360, 13);
            lblAyuda.TabIndex = 2;
            lblAyuda.Text = "Arrastre para mover · doble clic en vacío: nueva mesa · Ctrl+clic: varias";
            //
            // pnlBarra
            //
            pnlBarra.AutoSize = true;
            pnlBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlBarra.Controls.Add(btnNueva);
            pnlBarra.Controls.Add(btnUnir);
            pnlBarra.Controls.Add(btnSeparar);
            pnlBarra.Controls.Add(btnEditar);
            pnlBarra.Controls.Add(btnBorrar);
            pnlBarra.Controls.Add(btnGuardar);
            pnlBarra.Controls.Add(btnZonas);
            pnlBarra.Controls.Add(btnCerrar);
            pnlBarra.Dock = DockStyle.Top;
            pnlBarra.Location = new Point(0, 33);
            pnlBarra.Name = "pnlBarra";
            pnlBarra.Padding = new Padding(6, 2, 6, 4);
            pnlBarra.Size = new Size(1100, 46);
            pnlBarra.TabIndex = 1;
            //
            // btnNueva
            //
            btnNueva.Location = new Point(9, 5);
            btnNueva.Name = "btnNueva";
            btnNueva.Size = new Size(124, 34);
            btnNueva.TabIndex = 0;
            btnNueva.Text = "➕ Nueva mesa";
            btnNueva.Click += btnNueva_Click;
            //
            // btnUnir
            //
            btnUnir.Location = new Point(139, 5);
            btnUnir.Name = "btnUnir";
            btnUnir.Size = new Size(100, 34);
            btnUnir.TabIndex = 1;
            btnUnir.Text = "🔗 Unir";
            btnUnir.Click += btnUnir_Click;
            //
            // btnSeparar
            //
            btnSeparar.Location = new Point(245, 5);
            btnSeparar.Name = "btnSeparar";
            btnSeparar.Size = new Size(100, 34);
            btnSeparar.TabIndex = 2;
            btnSeparar.Text = "✂ Separar";
            btnSeparar.Click += btnSeparar_Click;
            //
            // btnEditar
            //
            btnEditar.Location = new Point(351, 5);
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new Size(100, 34);
            btnEditar.TabIndex = 3;
            btnEditar.Text = "✎ Editar";
            btnEditar.Click += btnEditar_Click;
            //
            // btnBorrar
            //
            btnBorrar.Location = new Point(457, 5);
            btnBorrar.Name = "btnBorrar";
            btnBorrar.Size = new Size(100, 34);
            btnBorrar.TabIndex = 4;
            btnBorrar.Text = "🗑 Borrar";
            btnBorrar.Click += btnBorrar_Click;
            //
            // btnGuardar
            //
            btnGuardar.Location = new Point(563, 5);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(100, 34);
            btnGuardar.TabIndex = 5;
            btnGuardar.Text = "💾 Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // btnZonas
            //
            btnZonas.Location = new Point(669, 5);
            btnZonas.Name = "btnZonas";
            btnZonas.Size = new Size(100, 34);
            btnZonas.TabIndex = 6;
            btnZonas.Text = "📋 Zonas";
            btnZonas.Click += btnZonas_Click;
            //
            // btnCerrar
            //
            btnCerrar.Location = new Point(775, 5);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 34);
            btnCerrar.TabIndex = 7;
            btnCerrar.Text = "✓ Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // pnlLienzo
            //
            pnlLienzo.AutoScroll = true;
            pnlLienzo.Dock = DockStyle.Fill;
            pnlLienzo.Location = new Point(0, 79);
            pnlLienzo.Name = "pnlLienzo";
            pnlLienzo.Size = new Size(1100, 589);
            pnlLienzo.TabIndex = 2;
            pnlLienzo.Paint += pnlLienzo_Paint;
            pnlLienzo.MouseDoubleClick += pnlLienzo_MouseDoubleClick;
            pnlLienzo.MouseDown += pnlLienzo_MouseDown;
            pnlLienzo.MouseMove += pnlLienzo_MouseMove;
            pnlLienzo.MouseUp += pnlLienzo_MouseUp;
            //
            // lblPie
            //
            lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.AutoSizeMode = LabelAutoSizeMode.None;
            lblPie.Dock = DockStyle.Bottom;
            lblPie.Location = new Point(0, 668);
            lblPie.Name = "lblPie";
            lblPie.Padding = new Padding(12, 4, 12, 4);
            lblPie.Size = new Size(1100, 52);
            lblPie.TabIndex = 3;
            lblPie.Text = "El mapa de mesas de la tienda elegida.";
            //
            // MapaMesasEditorFrm
            //
            ClientSize = new Size(1100, 720);
            Controls.Add(pnlLienzo);
            Controls.Add(lblPie);
            Controls.Add(pnlBarra);
            Controls.Add(pnlFiltros);
            Name = "MapaMesasEditorFrm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Editor del mapa de mesas";
            WindowState = FormWindowState.Maximized;
            FormClosing += MapaMesasEditorFrm_FormClosing;
            Load += MapaMesasEditorFrm_Load;
            ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboZona.Properties).EndInit();
            pnlTienda.ResumeLayout(false);
            pnlTienda.PerformLayout();
            pnlZona.ResumeLayout(false);
            pnlZona.PerformLayout();
            pnlFiltros.ResumeLayout(false);
            pnlFiltros.PerformLayout();
            pnlBarra.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
