/*
 * Maintains price offers on a DevExpress form. A combo lists the offers the user may see; choosing
 * one reads its header with SQL and its detail, stores, warehouses and price levels through
 * OfertasService, and saving sends the whole capture through OfertasService.GuardarCompleta and
 * then rereads the detail. The in-memory table _dtDetalle holds both single articles and whole
 * family, subfamily or category rules, told apart by the Ambito column, and the available-articles
 * grid is requeried so it leaves out what the detail already holds. _cargando suppresses event
 * reactions while the code fills controls itself, _hayCambios makes switching, starting anew or
 * closing ask first, and a non-null _motivoSoloLectura disables every editing path. Before saving,
 * the capture is checked against each article's price and the configured minimum margin, with
 * grouping rules expanded into the articles they cover at that moment.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Articulos;
using IxriZo.Consultas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Precios
{
    public partial class FrmOfertas : XtraForm
    {
        // =================== Grupos de la regla activa (familia/subfamilia/categoría) =====
        // Las reglas de agrupación van como renglones del mismo detalle, marcados con
        // Ambito/IdAmbito; los artículos siguen siendo una lista de IdArticulo.

        /// <summary>
        /// true cuando una revisión de agrupación no se pudo hacer y el guardado tiene que avisar
        /// antes de seguir — el monto y la utilidad no se comprueban para esas reglas.
        /// </summary>
        private bool _agrupacionSinRevisar;

        /// <summary>Indica si un renglón del detalle es una regla de agrupación (tiene ámbito).</summary>
        private static bool EsRegla(System.Data.DataRow r)
            => r.Table.Columns.Contains("Ambito") && r["Ambito"] != DBNull.Value
               && !string.IsNullOrEmpty(r["Ambito"].ToString());

        /// <summary>
        /// IdArticulo del detalle IGNORANDO los renglones de familia/subfamilia/categoría, para no
        /// confundir el id de una agrupación con el de un artículo. Las reglas van por
        /// <see cref="ReglasDelDetalle"/>.
        /// </summary>
        private List<int> IdsArticulosDelDetalle()
            => _dtDetalle.Rows.Cast<System.Data.DataRow>()
                .Where(r => !EsRegla(r) && r["IdArticulo"] != DBNull.Value)
                .Select(r => Convert.ToInt32(r["IdArticulo"]))
                .Where(i => i > 0).Distinct().ToList();

        /// <summary>Las reglas de agrupación completa que hay en el detalle, como (ámbito, id).</summary>
        private List<(AgrupacionBusqueda ambito, int id)> ReglasDelDetalle()
            => _dtDetalle.Rows.Cast<System.Data.DataRow>().Where(r => EsRegla(r))
                .Select(r => (ambito: OfertaAgrupacion.AmbitoDeTexto(r["Ambito"].ToString()),
                              id: r["IdAmbito"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdAmbito"])))
                .Where(x => x.ambito != AgrupacionBusqueda.Ninguna && x.id > 0)
                .Distinct().ToList();

        /// <summary>
        /// Ids que se revisan al guardar: lo elegido a mano + lo que dan las reglas de
        /// agrupación ahora mismo, SIN las reglas como tal (ésas no son artículos).
        /// </summary>
        private List<int> IdsParaValidar()
        {
            // Hand-picked articles come first. EsRegla keeps grouping rows out of this list,
            // because they carry IdArticulo 0 and their real id lives in IdAmbito; null and
            // non-positive ids are also dropped.
            List<int> ids = IdsArticulosDelDetalle();
            // Rule rows are read as (ámbito, id) pairs. Rows whose Ambito text maps to Ninguna, or
            // whose IdAmbito is null or not positive, are skipped, and repeated pairs collapse to
            // one.
            List<(AgrupacionBusqueda ambito, int id)> reglas = ReglasDelDetalle();
            // Cleared before each evaluation, so a failed read in an earlier save attempt does not
            // make a later, successful one ask again.
            _agrupacionSinRevisar = false;
            if (reglas.Count > 0)
            {
                // The service expands the rules into the article ids they cover right now, and its
                // out flag reports whether that expansion could be read. When there are no rules,
                // the flag keeps the false set above.
                ids.AddRange(OfertasService.ArticulosPorAgrupacion(reglas, out bool sinRevisar));
                _agrupacionSinRevisar = sinRevisar;
            }
            // Distinct is needed because a hand-picked article can also belong to a rule: manual
            // [5, 7] plus a family that yields [7, 9] gives [5, 7, 9].
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Agrega de un jalón la familia/subfamilia/categoría que el cajero dejó puesta en los
        /// filtros de ARRIBA (los mismos que acotan qué artículos salen en los listados de abajo).
        /// </summary>
        private void AgregarAgrupacionCompleta()
        {
            // A non-null read-only reason blocks every editing path in this form. The method just
            // returns; AplicarSoloLectura has already disabled the button and shown the reason in
            // the status bar.
            if (_motivoSoloLectura != null) return;

            var candidatas = new List<(AgrupacionBusqueda ambito, int id, string nombre)>();
            // The type pattern only matches a boxed int, so an empty filter (null or DBNull) adds
            // no candidate. The lookup's visible text becomes the display name of the new detail
            // row.
            if (lkpFamilia.EditValue is int fam && fam > 0) candidatas.Add((AgrupacionBusqueda.Familia, fam, lkpFamilia.Text));
            if (lkpSubfamilia.EditValue is int sub && sub > 0) candidatas.Add((AgrupacionBusqueda.Subfamilia, sub, lkpSubfamilia.Text));
            if (lkpCategoria.EditValue is int cat && cat > 0) candidatas.Add((AgrupacionBusqueda.Categoria, cat, lkpCategoria.Text));

            // With no filter set there is nothing to add, so the cashier is told where to pick one
            // and the detail stays untouched.
            if (candidatas.Count == 0)
            {
                XtraMessageBox.Show(
                    "Elija primero una familia, una subfamilia o una categoría en los filtros de arriba: "
                  + "ésa es la que se agrega completa a la oferta, con los artículos que tenga hoy y los que se den de alta después.",
                    "Agrupación completa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            (AgrupacionBusqueda ambito, int id, string nombre) elegida;
            // A single filter is used directly. When two or three are set, a dialog asks which
            // one; cancelling or returning no choice leaves the offer unchanged.
            if (candidatas.Count == 1)
            {
                elegida = candidatas[0];
            }
            else
            {
                using var dlg = new FrmElegirAgrupacionOferta(candidatas);
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Elegida is null) return;
                elegida = dlg.Elegida.Value;
            }

            // This method does not add the same (ámbito, id) pair twice. A repeat only updates the
            // status message, with no new row and no change mark.
            if (ReglasDelDetalle().Any(r => r.ambito == elegida.ambito && r.id == elegida.id))
            {
                _ultimoMovimiento = $"La {OfertaAgrupacion.Nombre(elegida.ambito)} «{elegida.nombre}» ya está completa en la oferta.";
                ActualizarStats();
                return;
            }

            // Order matters here. The row goes in first, then the change is marked, then the
            // available list is reloaded so it reads the updated detail, and finally the status
            // bar shows the pending-save message.
            AgregarReglaAlDetalle(elegida.ambito, elegida.id, elegida.nombre);
            MarcarCambio();
            CargarArticulosDisponibles();
            _ultimoMovimiento = $"Se agregó la {OfertaAgrupacion.Nombre(elegida.ambito)} «{elegida.nombre}» completa — falta GUARDAR.";
            ActualizarStats();
        }

        /// <summary>
        /// Renglón de familia/subfamilia/categoría completa en la cuadrícula del detalle, con
        /// IdArticulo=0 y su ámbito en Ambito/IdAmbito.
        /// </summary>
        private void AgregarReglaAlDetalle(AgrupacionBusqueda ambito, int id, string nombre)
        {
            // Detail tables read from the service may lack these columns, so they are added on
            // demand. Their defaults (empty text and 0) make article rows later added with a
            // five-value Rows.Add count as articles for EsRegla.
            if (!_dtDetalle.Columns.Contains("Ambito")) { var ca = _dtDetalle.Columns.Add("Ambito", typeof(string)); ca.DefaultValue = string.Empty; }
            if (!_dtDetalle.Columns.Contains("IdAmbito")) { var ci = _dtDetalle.Columns.Add("IdAmbito", typeof(int)); ci.DefaultValue = 0; }

            var row = _dtDetalle.NewRow();
            // New rows carry IdDetalle 0, the same as articles added from the grid. IdArticulo 0
            // keeps the row out of every article-id list and matches the 0 already present in the
            // NOT IN list of the available query.
            row["IdDetalle"] = 0;
            row["IdArticulo"] = 0;                 // no es un artículo
            // The key and name texts come from the service, so the rule row reads sensibly in the
            // Clave and Nombre columns of the detail grid.
            row["Clave"] = OfertasService.ClaveDeRegla(ambito);
            row["NombreArticulo"] = OfertasService.NombreDeRegla(nombre);
            row["PrecioVenta"] = DBNull.Value;     // una regla no tiene precio de pieza
            // Ambito stores the scope as text, which ReglasDelDetalle turns back into the enum
            // with AmbitoDeTexto. IdAmbito holds the family, subfamily or category id.
            row["Ambito"] = OfertaAgrupacion.Ambito(ambito);
            row["IdAmbito"] = id;
            _dtDetalle.Rows.InsertAt(row, 0);      // arriba: así no se le pierde de vista al que la acaba de poner
        }

        // =================== Estado de datos ===================
        private DataTable _dtDetalle = new DataTable();
        /// <summary>
        /// Default column names, used until FrmOfertas_Load detects the real ones in Articulos.
        /// They are spliced into SQL text in CargarArticulosDisponibles and
        /// RefrescarPreciosDetallePorNivel, and are only ever set from DetectarColumna's fixed
        /// candidate lists.
        /// </summary>
        private string _colSku = "Clave";
        private string _colNombre = "Descripcion";
        private string _colPrecio = "PrecioBase";

        // Alcance de la oferta: en qué tiendas, almacenes y niveles de precio aplica.
        private List<int> _alcanceTiendas = new List<int>();
        /// <summary>
        /// The store and warehouse lists are replaced whole, by the scope dialog or by a load. They
        /// decide visibility through AlcancePromocion.Clasificar and whether saving is allowed
        /// through MotivoParaGuardar.
        /// </summary>
        private List<int> _alcanceAlmacenes = new List<int>();
        /// <summary>
        /// Empty means every price level. The same list goes to the amount and margin checks and is
        /// saved with the offer.
        /// </summary>
        private List<int> _alcanceNiveles = new List<int>();

        /// <summary>El usuario actual, con su alcance de promociones.</summary>
        private UsuarioPromociones _usuario = UsuarioPromociones.SinRestriccion;

        /// <summary>Último movimiento del detalle, para la barra de estado.</summary>
        private string _ultimoMovimiento = string.Empty;

        // =================== Configuración de la oferta ===================
        private bool _cargando;
        private bool _hayCambios;                  // hay ediciones SIN guardar (detalle o encabezado)
        /// <summary>
        /// Null while editing an offer that has never been saved. It is set only once the header
        /// row is found in CargarOferta, or after GuardarCompleta returns the saved id, and it is
        /// passed to GuardarCompleta with the capture.
        /// </summary>
        private int? _idOfertaActual;
        /// <summary>
        /// Created once at run time by InicializarFiltroTipoYBotones; CargarArticulosDisponibles
        /// reads it through a null-conditional.
        /// </summary>
        private ComboBoxEdit _cmbTipo;
        private bool _tieneTipo;
        /// <summary>
        /// Price level used to show prices in both grids. Its value is the int Nivel from
        /// ObtenerNivelesPrecio; anything that is not a positive int is read as level 1.
        /// </summary>
        private LookUpEdit _lkpNivelPrecio;
        /// <summary>
        /// Null means the offer may be edited. A non-null text disables the editing controls and is
        /// shown as the reason in the status bar and in the save and delete messages.
        /// </summary>
        private string _motivoSoloLectura;
        /// <summary>
        /// These run-time buttons are kept in fields only so AplicarSoloLectura can enable or
        /// disable them along with the other editing controls.
        /// </summary>
        private SimpleButton _btnTodosAdd;
        private SimpleButton _btnTodosQuitar;
        private SimpleButton _btnAgrupacion;

        // =================== Reflujo (bandas que se acomodan al ancho) ===================
        // Cada campo va en un contenedor con su etiqueta y las bandas lo bajan a otra línea
        // cuando el ancho no alcanza. La configuración de la oferta y los filtros se pliegan
        // solos cuando el alto no deja sitio a los artículos (o a mano con "Ver/Ocultar"), y la
        // columna de transferencia se angosta bajo AnchoApretado.
        private Helpers.UiReflujo.BandaAcoplada plegadoOferta;     // gcOferta (configuración de la oferta)
        /// <summary>
        /// Fold wrappers returned by UiReflujo.EnContenedor for gcOferta and gcFiltros; setting
        /// Plegado collapses or reopens the group. Both stay null until ConfigurarUi runs, and the
        /// layout methods check for that.
        /// </summary>
        private Helpers.UiReflujo.BandaAcoplada plegadoFiltros;    // gcFiltros (Familia/Subfamilia/Proveedor/...)
        /// <summary>
        /// Set once the cashier toggles a group by hand. From then on AcomodarPorAlto leaves that
        /// group alone, and nothing in this form sets them back to false.
        /// </summary>
        private bool _plegadoManualOferta, _plegadoManualFiltros;
        /// <summary>
        /// Re-entry guard. Folding a group or changing a button text starts new layout passes, and
        /// while this is true AcomodarPorAlto returns at once.
        /// </summary>
        private bool _acomodando;
        /// <summary>
        /// Remember the last width decision, so AcomodarPorAncho resizes the transfer column only
        /// when the window crosses AnchoApretado, not on every layout pass.
        /// </summary>
        private bool _transferAcomodado, _transferApretado;
        /// <summary>
        /// Ensures the splitter is centred only once, on the first layout pass in which the split
        /// has a real width.
        /// </summary>
        private bool _splitRepartido;

        // Bandas y celdas que se encienden y apagan según el tipo de descuento y la vigencia.
        private FlowLayoutPanel bandaTop, bandaOferta, bandaFiltros;
        /// <summary>
        /// Cells kept as fields so AplicarTipoDescuento and AplicarVisibilidadVigencia can show or
        /// hide them; hiding a cell lets the band reflow the remaining fields.
        /// </summary>
        private Helpers.UiReflujo.CampoPanel celdaRespeta;
        private Helpers.UiReflujo.CampoPanel celdaDesde, celdaHasta;
        private Helpers.UiReflujo.CampoPanel celdaHoraIni, celdaHoraFin;
        private Helpers.UiReflujo.CampoPanel celdaLimite, celdaVendidas;

        /// <summary>
        /// The start values match the designer heights of gcOferta and gcFiltros. AcomodarPorAlto
        /// overwrites them with the real height whenever the group is open, so the space reserved
        /// for a folded group is its last open height.
        /// </summary>
        private int _altoOfertaAbierto = 105;      // alto que tiene gcOferta CUANDO no está plegado
        private int _altoFiltrosAbierto = 95;      // alto que tiene gcFiltros CUANDO no está plegado

        /// <summary>
        /// Only builds the controls and wraps them in bands. No data is read until the Load event,
        /// because all the connection-dependent setup lives in FrmOfertas_Load.
        /// </summary>
        public FrmOfertas()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because ConfigurarUi moves the designer-created
            // editors into the flow bands and would otherwise find null fields.
            ConfigurarUi();
        }

        /// <summary>
        /// Reacomoda los botones de transferencia al centro cuando el panel ensancha/encoge.
        /// </summary>
        private void pnlTransfer_SizeChanged(object sender, EventArgs e) => CentrarBotonesTransfer();

        private void ConfigurarUi()
        {
            // Touch-theme styling marks Guardar as the main action and Eliminar as the dangerous
            // one.
            Ventas.TemaTouch.AccionPrincipal(btnGuardar);
            Ventas.TemaTouch.AccionPeligrosa(btnEliminar);

            // ---------- Bandas ----------
            // Cada campo -> contenedor con etiqueta arriba; todo se acomoda por flujo, así
            // que redimensionar el formulario o la división no aplasta ni deja espacios.
            var cerrarCampo = Helpers.UiReflujo.CampoSuelto(btnCerrar, 0, 26);
            cerrarCampo.Margin = new Padding(24, 3, 12, 3);      // aire para no topar con los de al lado

            var editarCampo = Helpers.UiReflujo.CampoSuelto(btnVerDatos, 0, 26);
            editarCampo.Margin = new Padding(24, 3, 6, 3);

            // The array order is the reading order of the top band; when the width runs short,
            // fields wrap to a new line in that order.
            bandaTop = Helpers.UiReflujo.Banda(new Control[]
            {
                Helpers.UiReflujo.Campo("Oferta:", lueOferta, 300, 50, 26),
                Helpers.UiReflujo.CampoSuelto(btnNueva, 0, 26),
                Helpers.UiReflujo.CampoSuelto(btnGuardar, 0, 26),
                Helpers.UiReflujo.CampoSuelto(btnEliminar, 0, 26),
                cerrarCampo,
                editarCampo,
                Helpers.UiReflujo.CampoSuelto(btnVerFiltros, 0, 26)
            });
            // The top band's wrapper is not kept, because unlike the offer and filter groups it is
            // never folded.
            Helpers.UiReflujo.EnContenedor(pnlTop, bandaTop);

            // These cells are created separately because later code toggles their visibility; the
            // other fields are created inline and never hidden.
            celdaRespeta = Helpers.UiReflujo.CampoSuelto(chkRespetaPrecioMejor, 0, 26);
            celdaDesde = Helpers.UiReflujo.Campo("Desde:", dtpFechaInicio, 120, 50, 26);
            celdaHasta = Helpers.UiReflujo.Campo("Hasta:", dtpFechaFin, 120, 50, 26);
            celdaHoraIni = Helpers.UiReflujo.Campo("De las:", tmeHoraInicio, 100, 56, 26);
            celdaHoraFin = Helpers.UiReflujo.Campo("a las:", tmeHoraFin, 100, 44, 26);
            celdaLimite = Helpers.UiReflujo.Campo("Límite (unid.):", spnCantidadLimite, 90, 88, 26);
            celdaVendidas = Helpers.UiReflujo.CampoMulti("Vendidas:", 62, lblVendidasValor);

            // Quedan ocultos según la vigencia; el acomode los muestra al aplicarla.
            celdaRespeta.Visible = false;
            celdaLimite.Visible = false;
            celdaVendidas.Visible = false;

            // Orden por lectura: identifica la oferta (nombre, si está activa) y PLANTEA el
            // descuento ANTES que la vigencia, que reacomoda lo que sigue.
            bandaOferta = Helpers.UiReflujo.Banda(new Control[]
            {
                Helpers.UiReflujo.Campo("Nombre:", txtNombre, 250, 78, 26),
                Helpers.UiReflujo.CampoSuelto(chkActivo, 0, 26),
                celdaRespeta,
                Helpers.UiReflujo.Campo("Descuento:", rgTipoDescuento, 330, 78, 26),
                Helpers.UiReflujo.CampoMulti("Valor:", 46, spnDescuento, lblPct),
                Helpers.UiReflujo.Campo("Vigencia:", rgVigencia, 230, 78, 26),
                celdaDesde,
                celdaHasta,
                celdaHoraIni,
                celdaHoraFin,
                celdaLimite,
                celdaVendidas
            });
            // The returned wrapper is what the fold buttons and AcomodarPorAlto act on.
            plegadoOferta = Helpers.UiReflujo.EnContenedor(gcOferta, bandaOferta);

            bandaFiltros = Helpers.UiReflujo.Banda(new Control[]
            {
                Helpers.UiReflujo.Campo("Familia:", lkpFamilia, 150, 58, 26),
                Helpers.UiReflujo.Campo("Subfamilia:", lkpSubfamilia, 150, 72, 26),
                Helpers.UiReflujo.Campo("Categoría:", lkpCategoria, 150, 66, 26),
                Helpers.UiReflujo.Campo("Proveedor:", lkpProveedor, 160, 68, 26),
                Helpers.UiReflujo.CampoMulti(string.Empty, 0, txtBuscar, btnBuscar)
            });
            // Same for the filter group. InicializarFiltroTipoYBotones later appends its run-time
            // fields and buttons to bandaFiltros, so it needs this band to exist first.
            plegadoFiltros = Helpers.UiReflujo.EnContenedor(gcFiltros, bandaFiltros);

            // Si aun así no cabe, el formulario muestra barras de desplazamiento.
            Helpers.UiReflujo.ScrollCuandoNoCabe(this, 180);
        }

        /// <summary>
        /// The order here is required. Tables are ensured before any query, column names are
        /// detected before the queries that splice them in, the user is read before the list is
        /// filtered by scope, and the type and level selectors exist before the first
        /// available-article load in LimpiarFormulario.
        /// </summary>
        private void FrmOfertas_Load(object sender, EventArgs e)
        {
            OfertasSchemaHelper.AsegurarTablas();
            // When none of the candidates exists, DetectarColumna returns the first one, so these
            // never end up empty.
            _colSku = DetectarColumna("Articulos", "Clave", "Codigo", "SKU");
            _colNombre = DetectarColumna("Articulos", "Descripcion", "Nombre");
            _colPrecio = DetectarColumna("Articulos", "PrecioBase", "PrecioVenta", "Precio");
            _tieneTipo = ColumnaExiste("Articulos", "Tipo");
            // Replaces the unrestricted default; every scope and read-only decision below depends
            // on it.
            _usuario = AlcancePromocionesRepo.UsuarioActual();

            CargarFiltros();
            InicializarFiltroTipoYBotones();
            ConfigurarGridDisponibles();
            ConfigurarGridDetalle();
            // Change tracking is wired before LimpiarFormulario. That reset runs under _cargando
            // and ends by clearing _hayCambios, so the initial values never count as edits.
            CablearEdicion();
            RefrescarListaOfertas();
            LimpiarFormulario();
            // Brings the fold button texts in line with the groups' current state.
            SincronizarBotones();
        }

        private void RefrescarListaOfertas()
        {
            // Raised for the whole rebuild so that rebinding the combo and restoring its value do
            // not fire lueOferta_EditValueChanged and reload the offer. The finally always lowers
            // it.
            _cargando = true;
            try
            {
                DataTable dt;
                try
                {
                    dt = OfertasService.ObtenerOfertas();
                    // AcotarLista narrows the table by IdOferta using the user's scope properties
                    // for the offers table, so the combo only lists what this user may see.
                    AlcancePromocionesRepo.AcotarLista(dt, "IdOferta",
                        AlcancePromocionesRepo.Propiedades(TablaAlcance.Ofertas, _usuario));
                }
                catch (Exception ex)
                {
                    // On failure the combo still gets a table with the two columns it binds to, so
                    // it shows an empty list instead of breaking, and the error is reported to the
                    // cashier.
                    dt = new DataTable();
                    dt.Columns.Add("IdOferta", typeof(int));
                    dt.Columns.Add("Nombre", typeof(string));
                    IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmOfertas.RefrescarListaOfertas", "No se pudo leer la lista de ofertas."
                        , ex, null);
                }

                // Columna de acceso: "Solo consulta" en las que no se pueden cambiar.
                if (dt.Columns.Contains("SoloLectura") && !dt.Columns.Contains("Acceso"))
                {
                    // Derived only when the service supplies SoloLectura and no Acceso column
                    // exists yet. A true boolean gives the read-only label; anything else,
                    // including DBNull, gives an empty cell.
                    dt.Columns.Add("Acceso", typeof(string));
                    foreach (DataRow r in dt.Rows)
                        r["Acceso"] = (r["SoloLectura"] is bool s && s) ? "Solo consulta" : string.Empty;
                }

                // Columna de descuento unificada para mostrar en una sola línea dentro del combo.
                if (!dt.Columns.Contains("Descuento"))
                {
                    // Built only if the service did not already supply it, so the three discount
                    // kinds share one column.
                    dt.Columns.Add("Descuento", typeof(string));
                    foreach (DataRow r in dt.Rows)
                    {
                        // A missing TipoDescuento column, or a DBNull value (whose text is empty),
                        // falls through to percentage. Examples: M with 15 shows "$15.00", N with
                        // level 3 shows "Nivel 3", P with 10 shows "10.00 %"; separators follow
                        // the current culture.
                        var tipo = dt.Columns.Contains("TipoDescuento") ? (r["TipoDescuento"]?.ToString()?.Trim().ToUpperInvariant() ?? "P") : "P";
                        string desc = tipo == "M"
                            ? $"${(r["MontoDescuento"] != DBNull.Value ? Convert.ToDecimal(r["MontoDescuento"]) : 0):N2}"
                            : tipo == "N"
                                ? $"Nivel {(dt.Columns.Contains("NivelPrecioDestino") && r["NivelPrecioDestino"] != DBNull.Value ? Convert.ToInt32(r["NivelPrecioDestino"]) : 0)}"
                                : $"{(r["PorcentajeDescuento"] != DBNull.Value ? Convert.ToDecimal(r["PorcentajeDescuento"]) : 0):N2} %";
                        r["Descuento"] = desc;
                    }
                }

                // Columns are cleared and rebuilt on every refresh so repeated calls don't stack
                // duplicates; Descuento and Acceso are shown only when present.
                lueOferta.Properties.DataSource = dt;
                lueOferta.Properties.ValueMember = "IdOferta";
                lueOferta.Properties.DisplayMember = "Nombre";
                lueOferta.Properties.Columns.Clear();
                lueOferta.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 200));
                if (dt.Columns.Contains("Descuento"))
                    lueOferta.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descuento", "Descuento", 90));
                if (dt.Columns.Contains("Acceso"))
                    lueOferta.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Acceso", "Acceso", 90));
                lueOferta.Properties.ShowHeader = true;

                // Keeps the open offer selected after the refresh, for example right after saving.
                // Because _cargando is set, this does not reload it.
                if (_idOfertaActual.HasValue)
                    lueOferta.EditValue = _idOfertaActual.Value;
                else
                    lueOferta.EditValue = null;
            }
            finally
            {
                _cargando = false;
            }
        }

        private void lueOferta_EditValueChanged(object sender, EventArgs e)
        {
            // Changes the code makes itself while loading, clearing or restoring are ignored.
            if (_cargando) return;

            // Cambiar de oferta TIRARÍA el detalle en el que se está trabajando: se pregunta,
            // y si se arrepiente, se vuelve a la oferta que estaba abierta.
            var pedida = lueOferta.EditValue;
            // Cancel, or a save that fails, keeps the current offer and its unsaved edits. No
            // discards them, and the new offer loads below.
            if (_hayCambios && !ResolverCambiosPendientes("cambiar de oferta"))
            {
                RestaurarSeleccionDeOferta();
                return;
            }
            // Si durante el aviso la selección se movió a otra cosa, se vuelve a poner la que
            // eligió el cajero.
            if (!Equals(lueOferta.EditValue, pedida))
            {
                _cargando = true;
                try { lueOferta.EditValue = pedida; }
                finally { _cargando = false; }
            }

            // An empty choice (the "Nueva oferta" null text) clears the form for a new offer.
            if (lueOferta.EditValue == null || lueOferta.EditValue == DBNull.Value)
            {
                LimpiarFormulario();
                return;
            }

            // Only an integer value loads an offer; anything else is ignored.
            if (int.TryParse(lueOferta.EditValue.ToString(), out int idOferta))
                CargarOferta(idOferta);
        }

        private void CargarOferta(int idOferta)
        {
            // The header is filled under _cargando so the control events do not mark the offer as
            // changed.
            _cargando = true;
            try
            {
                // This method opens its own connection, and each ColumnaExiste call that follows
                // opens another.
                using var conn = SqlConnectionFactory.OpenNew(nameof(CargarOferta));

                // Older schemas may lack these columns, so each missing one is replaced by a
                // constant with the same alias and the reader always sees the same column names.
                // Example: without TipoDescuento, the offer loads as a percentage with amount 0.
                bool tieneTipo = ColumnaExiste("Ofertas", "TipoDescuento") && ColumnaExiste("Ofertas", "MontoDescuento");
                bool tieneNivel = ColumnaExiste("Ofertas", "NivelPrecioDestino") && ColumnaExiste("Ofertas", "RespetaPrecioMejor");
                string selTipo = tieneTipo ? "ISNULL(TipoDescuento,'P')" : "'P'";
                string selMonto = tieneTipo ? "ISNULL(MontoDescuento,0)" : "CAST(0 AS DECIMAL(18,4))";
                string selNivel = tieneNivel ? "ISNULL(NivelPrecioDestino,0)" : "CAST(0 AS INT)";
                string selRpm = tieneNivel ? "ISNULL(RespetaPrecioMejor,1)" : "CAST(1 AS BIT)";
                // The hour columns are selected only when both exist; LeerHora looks them up by
                // name and yields DBNull when they are absent.
                string selHorario = ColumnaExiste("Ofertas", "HoraInicio") && ColumnaExiste("Ofertas", "HoraFin")
                    ? ", HoraInicio, HoraFin"
                    : string.Empty;
                using var cmd = new SqlCommand($@"
SELECT IdOferta, Nombre, PorcentajeDescuento,
       {selTipo}  AS TipoDescuento,
       {selMonto} AS MontoDescuento,
       {selNivel} AS NivelPrecioDestino,
       {selRpm} AS RespetaPrecioMejor,
       TipoVigencia,
       FechaInicio, FechaFin, CantidadLimite, CantidadVendida, Activo{selHorario}
FROM   Ofertas WHERE IdOferta = @Id", conn);
                // The id goes as a parameter; only the fixed column fragments above are
                // interpolated.
                cmd.Parameters.AddWithValue("@Id", idOferta);
                using var rd = cmd.ExecuteReader();
                // If the row is gone, the method ends here. The finally lowers _cargando, but
                // _idOfertaActual, the detail and the cell visibility stay as they were.
                if (!rd.Read()) return;

                _idOfertaActual = idOferta;
                txtNombre.Text = rd["Nombre"].ToString();
                chkActivo.Checked = Convert.ToBoolean(rd["Activo"]);

                // DBNull reads as empty text, so an unknown or empty type is treated as a
                // percentage.
                string tipo = rd["TipoDescuento"]?.ToString()?.Trim().ToUpperInvariant() ?? "P";
                bool esMonto = tipo == "M";
                bool esNivel = tipo == "N";
                // A null value counts as checked, matching the constant 1 used when the column is
                // missing.
                chkRespetaPrecioMejor.Checked = rd["RespetaPrecioMejor"] == DBNull.Value || Convert.ToBoolean(rd["RespetaPrecioMejor"]);
                // The type is set, and its ranges applied, before the value, because the spinner
                // limits depend on the mode and setting the value first could clip it. Example: an
                // amount of 250 would be cut to 100 under the percentage range.
                rgTipoDescuento.EditValue = esNivel ? "N" : (esMonto ? "M" : "P");
                AplicarTipoDescuento();
                // En nivel, el valor es el NIVEL DE PRECIO (1 = precio de lista).
                decimal valor = esNivel
                    ? (rd["NivelPrecioDestino"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["NivelPrecioDestino"]))
                    : (esMonto
                        ? (rd["MontoDescuento"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["MontoDescuento"]))
                        : Convert.ToDecimal(rd["PorcentajeDescuento"]));
                // Acota al rango del control para no romper si un valor viejo quedó fuera (p.ej. monto > 100 en modo %).
                if (valor < spnDescuento.Properties.MinValue) valor = spnDescuento.Properties.MinValue;
                // Clamp to the range just set; for example, level 7 when only levels 1 to 3 exist
                // loads as 3.
                if (valor > spnDescuento.Properties.MaxValue) valor = spnDescuento.Properties.MaxValue;
                spnDescuento.Value = valor;

                string vigencia = rd["TipoVigencia"].ToString();
                // "F" loads the dates; any other value loads the unit limit and the sold count
                // instead.
                rgVigencia.EditValue = vigencia;
                // La franja horaria vale con las dos vigencias y se guarda con ambas: se carga siempre.
                tmeHoraInicio.EditValue = LeerHora(rd, "HoraInicio");
                tmeHoraFin.EditValue = LeerHora(rd, "HoraFin");
                if (vigencia == "F")
                {
                    dtpFechaInicio.EditValue = rd["FechaInicio"] == DBNull.Value ? DBNull.Value : Convert.ToDateTime(rd["FechaInicio"]);
                    dtpFechaFin.EditValue = rd["FechaFin"] == DBNull.Value ? DBNull.Value : Convert.ToDateTime(rd["FechaFin"]);
                }
                else
                {
                    // A null limit loads as 1, the spinner's minimum, and a null sold count shows
                    // 0.
                    spnCantidadLimite.Value = rd["CantidadLimite"] == DBNull.Value ? 1 : Convert.ToDecimal(rd["CantidadLimite"]);
                    lblVendidasValor.Text = rd["CantidadVendida"] == DBNull.Value ? "0" : rd["CantidadVendida"].ToString();
                }
            }
            finally
            {
                _cargando = false;
            }

            // Runs after _cargando is lowered, to show the date or quantity cells for the loaded
            // vigencia.
            AplicarVisibilidadVigencia();

            try
            {
                // Detail, scope and levels are read as one step; any failure leaves the form
                // cleared rather than partly loaded.
                _dtDetalle = OfertasService.ObtenerDetalle(idOferta);
                (_alcanceTiendas, _alcanceAlmacenes) = OfertasService.ObtenerAlcance(idOferta);
                _alcanceNiveles = OfertasService.ObtenerNiveles(idOferta);
            }
            catch (Exception ex)
            {
                // Si no se pudo leer todo, se deja el formulario limpio y se le avisa al cajero.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmOfertas.CargarOferta", "No se pudo abrir la oferta completa (sus artículos, dónde aplica o sus niveles), así que no se enseña a medias.", ex, $"oferta {idOferta}");
                LimpiarFormulario();
                return;
            }

            // Una oferta cuyo alcance no le toca al usuario no se enseña.
            var clase = AlcancePromocion.Clasificar(_usuario, _alcanceTiendas, _alcanceAlmacenes);
            // An offer this user may not even see is not shown: the reason is given, the form is
            // cleared and the list is refreshed.
            if (!AlcancePromocion.SeEnsena(clase))
            {
                XtraMessageBox.Show(
                    AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.Oferta, clase),
                    "Oferta de otras tiendas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LimpiarFormulario();
                RefrescarListaOfertas();
                return;
            }
            // Lo que se puede mirar pero no cambiar queda en solo consulta.
            _motivoSoloLectura = Sincronizacion.SiempreLocalTienda.MotivoCatalogo()
                                 ?? AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.Oferta, clase);
            AplicarSoloLectura();

            // Only builds the columns on its first call; later calls return at once.
            ConfigurarGridDetalle();
            gridDetalle.DataSource = _dtDetalle;
            // Prices are recalculated at the selected level before the available list is reloaded,
            // and that reload leaves out the articles now in the detail.
            RefrescarPreciosDetallePorNivel();
            CargarArticulosDisponibles();
            // Recién abierta la oferta no tiene pendiente NINGÚN cambio: lo que los eventos
            // dispararon durante la carga no cuenta.
            _hayCambios = false;
            _ultimoMovimiento = string.Empty;
            ActualizarStats();
        }

        private void LimpiarFormulario()
        {
            // The id is cleared first, so a later save sends no id for this capture.
            _idOfertaActual = null;
            _cargando = true;
            try
            {
                // Done under _cargando so that resetting the controls does not trigger a load or a
                // change mark.
                lueOferta.EditValue = null;
                txtNombre.Text = string.Empty;
                rgTipoDescuento.EditValue = "P";
                chkRespetaPrecioMejor.Checked = true;
                // AplicarTipoDescuento sets the percentage range before the value 0 is written.
                AplicarTipoDescuento();
                spnDescuento.Value = 0;
                chkActivo.Checked = true;
                rgVigencia.EditValue = "F";
                dtpFechaInicio.EditValue = DBNull.Value;
                tmeHoraInicio.EditValue = DBNull.Value;
                tmeHoraFin.EditValue = DBNull.Value;
                dtpFechaFin.EditValue = DBNull.Value;
                spnCantidadLimite.Value = 1;
                lblVendidasValor.Text = "0";
            }
            finally
            {
                _cargando = false;
            }

            AplicarVisibilidadVigencia();

            // A fresh table with the seven columns the rest of the form expects. The Ambito and
            // IdAmbito defaults make rows added with five values count as articles.
            _dtDetalle = new DataTable();
            _dtDetalle.Columns.Add("IdDetalle", typeof(int));
            _dtDetalle.Columns.Add("IdArticulo", typeof(int));
            _dtDetalle.Columns.Add("Clave", typeof(string));
            _dtDetalle.Columns.Add("NombreArticulo", typeof(string));
            _dtDetalle.Columns.Add("PrecioVenta", typeof(decimal));
            _dtDetalle.Columns.Add("Ambito", typeof(string)).DefaultValue = string.Empty;
            _dtDetalle.Columns.Add("IdAmbito", typeof(int)).DefaultValue = 0;

            // A new offer starts with the user's default stores and warehouses.
            var alcance = AlcancePromocion.AlcanceInicial(_usuario);
            _alcanceTiendas = alcance.Tiendas;
            _alcanceAlmacenes = alcance.Almacenes;
            _alcanceNiveles = new List<int>();       // en blanco = en todos los niveles

            // For a new offer, the scope reason is whether this user may create one at all.
            _motivoSoloLectura = Sincronizacion.SiempreLocalTienda.MotivoCatalogo()
                                 ?? AlcancePromocion.MotivoParaCrear(_usuario, TextoPromocion.Oferta);
            AplicarSoloLectura();

            ConfigurarGridDetalle();
            gridDetalle.DataSource = _dtDetalle;
            CargarArticulosDisponibles();
            _hayCambios = false;
            _ultimoMovimiento = string.Empty;
            ActualizarStats();
        }

        // =================== Tipo de descuento (Monto / Porcentaje / Nivel) ===================
        private bool EsDescuentoMonto
            => rgTipoDescuento.EditValue?.ToString() == "M";

        /// <summary>
        /// Both properties compare the radio value as text. A null value gives false for each, so
        /// the form then behaves as percentage.
        /// </summary>
        private bool EsDescuentoNivel
            => rgTipoDescuento.EditValue?.ToString() == "N";

        /// <summary>
        /// CablearEdicion also hooks CampoEditado to this radio, so changing the type both applies
        /// the mode and marks a change.
        /// </summary>
        private void rgTipoDescuento_SelectedIndexChanged(object sender, EventArgs e) => AplicarTipoDescuento();

        private void AplicarTipoDescuento()
        {
            // The "respect better price" box only applies to level discounts, so it is shown only
            // in that mode.
            celdaRespeta.Visible = EsDescuentoNivel;
            if (EsDescuentoNivel)
            {
                // El "descuento" es el NIVEL DE PRECIO al que se venderá (entero, tipo lista).
                // Se acota con los niveles que de verdad existen.
                spnDescuento.Properties.IsFloatValue = false;
                // Level mode uses whole numbers between 1 and the highest level found. Example:
                // with levels 1 to 3, a value of 0 becomes 1, and 12.50 left over from percentage
                // mode becomes 3.
                spnDescuento.Properties.EditMask = "n0";
                spnDescuento.Properties.MinValue = 1;
                spnDescuento.Properties.MaxValue = MaxNivelCapturado();
                if (spnDescuento.Value < 1) spnDescuento.Value = 1;
                if (spnDescuento.Value > spnDescuento.Properties.MaxValue) spnDescuento.Value = spnDescuento.Properties.MaxValue;
                lblPct.Text = "= nivel de precio (lista)";
                spnDescuento.ToolTip = "Número de la lista de precios a la que se vende el artículo mientras dure la oferta. Solo afecta a su renglón, no al ticket completo.";
                return;
            }

            // Percentage and amount modes share decimal input with two places and a minimum of 0.
            spnDescuento.Properties.IsFloatValue = true;
            spnDescuento.Properties.EditMask = "n2";
            spnDescuento.Properties.MinValue = 0;

            if (EsDescuentoMonto)
            {
                // Amount mode has a large fixed cap; whether the amount fits each article's price
                // is checked on save by ValidarMontoContraArticulos.
                spnDescuento.Properties.MaxValue = 9999999m;
                lblPct.Text = "$ por pieza (con impuestos)";
                spnDescuento.ToolTip = "Pesos que se le rebajan a CADA pieza, como se anuncian: con IVA/IEPS incluidos, igual que el precio del anaquel.";
            }
            else
            {
                // Tope a 100%: un % sobre 100 saca el precio a negativo.
                spnDescuento.Properties.MaxValue = 100m;
                // Switching from amount to percentage clamps the value, so 250 becomes 100.
                if (spnDescuento.Value > 100m) spnDescuento.Value = 100m;
                lblPct.Text = "%";
                spnDescuento.ToolTip = "Porcentaje que se le rebaja al precio.";
            }
        }

        /// <summary>El número más alto de LISTA de precios que existe, para acotar el "nivel".</summary>
        private int MaxNivelCapturado()
        {
            // Starts at 1 and keeps the highest non-null Nivel. Any error also gives 1, which
            // limits level mode to the list price.
            try
            {
                var niveles = ObtenerNivelesPrecio();
                int max = 1;
                foreach (DataRow r in niveles.Rows)
                    if (r["Nivel"] != DBNull.Value) max = Math.Max(max, Convert.ToInt32(r["Nivel"]));
                return max;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas] MaxNivelCapturado: {ex.Message}");
                return 1;
            }
        }

        // =================== Ocultar campos de vigencia según modo ===================
        private void rgVigencia_SelectedIndexChanged(object sender, EventArgs e) => AplicarVisibilidadVigencia();

        private void AplicarVisibilidadVigencia()
        {
            // Only "F" counts as dates; "C", null or any other value shows the unit limit and the
            // sold count instead.
            bool esFechas = rgVigencia.EditValue?.ToString() == "F";

            celdaDesde.Visible = esFechas;
            celdaHasta.Visible = esFechas;

            celdaLimite.Visible = !esFechas;
            celdaVendidas.Visible = !esFechas;

            // Las celdas de hora no se ocultan: la franja horaria es opcional.
        }

        // =================== Filtros de artículos ===================
        private void CargarFiltros()
        {
            // Each lookup loads on its own. If one query fails, CargarLookup only logs it and that
            // filter stays without data.
            CargarLookup(lkpFamilia, "SELECT IdFamilia, Nombre FROM Familias ORDER BY Nombre",
                "IdFamilia", "Nombre");
            CargarLookup(lkpSubfamilia, "SELECT IdSubfamilia, Nombre FROM Subfamilias ORDER BY Nombre",
                "IdSubfamilia", "Nombre");
            CargarLookup(lkpCategoria, "SELECT IdCategoria, Nombre FROM Categorias ORDER BY Nombre",
                "IdCategoria", "Nombre");
            CargarLookup(lkpProveedor, "SELECT IdProveedor, Nombre FROM Proveedores ORDER BY Nombre",
                "IdProveedor", "Nombre");
        }

        private void InicializarFiltroTipoYBotones()
        {
            // Guard so the run-time controls and their handlers are created only once.
            if (_cmbTipo != null) return;

            _cmbTipo = new ComboBoxEdit { Size = new System.Drawing.Size(200, 20) };
            _cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            // Any type change reloads the available grid with the new filter.
            _cmbTipo.EditValueChanged += (_, _) => CargarArticulosDisponibles();

            // Selector del NIVEL DE PRECIO con el que se muestran los precios.
            _lkpNivelPrecio = new LookUpEdit { Size = new System.Drawing.Size(200, 20) };
            _lkpNivelPrecio.Properties.ShowHeader = false;
            try
            {
                var dtNiv = ObtenerNivelesPrecio();
                _lkpNivelPrecio.Properties.DataSource = dtNiv;
                _lkpNivelPrecio.Properties.DisplayMember = "Nombre";
                _lkpNivelPrecio.Properties.ValueMember = "Nivel";
                _lkpNivelPrecio.Properties.Columns.Clear();
                _lkpNivelPrecio.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nivel de precio", 180));
                // The value is the int Nivel of the first row, the lowest given the ORDER BY in
                // ObtenerNivelesPrecio, which keeps the int checks in the price queries working.
                // On failure the selector stays empty and those queries use level 1.
                _lkpNivelPrecio.EditValue = dtNiv.Rows.Count > 0 ? dtNiv.Rows[0]["Nivel"] : 1;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas] niveles: {ex.Message}");
            }
            // A level change updates both grids: the available list is requeried, and the prices
            // already in the detail are recalculated.
            _lkpNivelPrecio.EditValueChanged += (_, _) =>
            {
                CargarArticulosDisponibles();
                RefrescarPreciosDetallePorNivel();
            };

            var btnTodosAdd = new SimpleButton { Text = "▶▶ Agregar todos", Size = new System.Drawing.Size(140, 26) };
            btnTodosAdd.Click += BtnAgregarTodos_Click;
            var btnTodosQuitar = new SimpleButton { Text = "◀◀ Quitar todos", Size = new System.Drawing.Size(140, 26) };
            btnTodosQuitar.Click += BtnQuitarTodos_Click;
            // Kept in fields so AplicarSoloLectura can toggle them.
            _btnTodosAdd = btnTodosAdd;
            _btnTodosQuitar = btnTodosQuitar;

            var btnAlcance = new SimpleButton { Text = "Dónde aplica…", Size = new System.Drawing.Size(120, 26) };
            btnAlcance.ToolTip = "Tiendas, almacenes y niveles de precio donde aplica esta oferta (sin marcar = en todas).";
            btnAlcance.Click += BtnAlcance_Click;

            // Agrega de un jalón la familia/subfamilia/categoría que el cajero dejó EN LOS FILTROS;
            // queda como RENGLÓN visible en el detalle.
            var btnAgrupacion = new SimpleButton { Text = "★ Familia completa…", Size = new System.Drawing.Size(150, 26) };
            btnAgrupacion.ToolTip = "Agrega COMPLETA la familia, subfamilia o categoría que está puesta en los filtros: alcanza también a los artículos que se den de alta después.";
            // The grouping button delegates to AgregarAgrupacionCompleta, which reads the family,
            // subfamily and category filters in this same band.
            btnAgrupacion.Click += (_, _) => AgregarAgrupacionCompleta();
            _btnAgrupacion = btnAgrupacion;

            // Appended after the designer fields, so they wrap after Proveedor and the search box.
            bandaFiltros.Controls.Add(Helpers.UiReflujo.Campo("Tipo:", _cmbTipo, 200, 45, 26));
            bandaFiltros.Controls.Add(Helpers.UiReflujo.Campo("Nivel precio:", _lkpNivelPrecio, 200, 78, 26));
            bandaFiltros.Controls.Add(Helpers.UiReflujo.CampoSuelto(btnTodosAdd, 0, 26));
            bandaFiltros.Controls.Add(Helpers.UiReflujo.CampoSuelto(btnTodosQuitar, 0, 26));
            bandaFiltros.Controls.Add(Helpers.UiReflujo.CampoSuelto(btnAgrupacion, 0, 26));

            // ---------- Alcance: tiendas / almacenes ----------
            // Va en la banda de la oferta: es un dato más de la oferta y así no le quita
            // espacio a los filtros de artículos.
            bandaOferta.Controls.Add(Helpers.UiReflujo.CampoSuelto(btnAlcance, 0, 26));

            // Fills the type list now that the combo exists.
            CargarValoresTipo();
        }

        private void BtnAlcance_Click(object sender, EventArgs e)
        {
            // Blocked when read-only, like every other editing path.
            if (_motivoSoloLectura != null) return;
            // The dialog receives the current lists and the user. Only OK replaces them and marks
            // the offer as changed; cancelling keeps them.
            using var dlg = new FrmAlcanceTiendaAlmacen(_alcanceTiendas, _alcanceAlmacenes, _alcanceNiveles, _usuario);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _alcanceTiendas = dlg.Tiendas;
                _alcanceAlmacenes = dlg.Almacenes;
                _alcanceNiveles = dlg.Niveles;
                MarcarCambio();
            }
        }

        private void CargarValoresTipo()
        {
            // Nothing to fill before the combo has been created.
            if (_cmbTipo == null) return;

            _cmbTipo.Properties.Items.Clear();
            _cmbTipo.Properties.Items.Add("(Todos)");

            if (_tieneTipo)
            {
                try
                {
                    using var conn = SqlConnectionFactory.OpenNew(nameof(CargarValoresTipo));
                    using var cmd = new SqlCommand(@"
SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS Tipo
FROM   Articulos
WHERE  ISNULL(LTRIM(RTRIM(Tipo)),'') <> ''
ORDER  BY 1", conn);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                        _cmbTipo.Properties.Items.Add(rd["Tipo"].ToString());
                }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas.Tipo] {ex.Message}");
                }
            }

            // Setting the value raises the combo's EditValueChanged, which reloads the available
            // grid.
            _cmbTipo.EditValue = "(Todos)";
        }

        /// <summary>Agrega al detalle todos los artículos que están en el grid de disponibles.</summary>
        private void BtnAgregarTodos_Click(object sender, EventArgs e)
        {
            // Read-only offers cannot be changed; this guard backs up the disabled state of the
            // button.
            if (_motivoSoloLectura != null) return;

            var dtDisp = gridDisponibles.DataSource as DataTable;
            // Only what the available grid currently holds is added, and its query returns at most
            // 500 rows.
            if (dtDisp == null || dtDisp.Rows.Count == 0) return;

            foreach (DataRow r in dtDisp.Rows)
            {
                // Each article is checked against every detail row and skipped if already present,
                // so pressing the button twice adds nothing new.
                int idA = Convert.ToInt32(r["IdArticulo"]);
                bool yaExiste = false;
                foreach (DataRow row in _dtDetalle.Rows)
                    if (Convert.ToInt32(row["IdArticulo"]) == idA) { yaExiste = true; break; }
                if (yaExiste) continue;
                // The five values fill IdDetalle (0), IdArticulo, Clave, NombreArticulo and
                // PrecioVenta. A null price is stored as 0, and Ambito and IdAmbito take their
                // column defaults.
                _dtDetalle.Rows.Add(0, idA, r["Clave"].ToString(), r["Nombre"].ToString(),
                    r["PrecioVenta"] == DBNull.Value ? 0m : Convert.ToDecimal(r["PrecioVenta"]));
            }

            MarcarCambio();
            // Reloading removes the rows just added from the available list.
            CargarArticulosDisponibles();
            ActualizarStats();
        }

        /// <summary>Quita todo el detalle de la oferta.</summary>
        private void BtnQuitarTodos_Click(object sender, EventArgs e)
        {
            if (_motivoSoloLectura != null) return;

            // Nothing to remove on an empty detail; otherwise the cashier must confirm.
            if (_dtDetalle.Rows.Count == 0) return;
            if (XtraMessageBox.Show("¿Quitar TODOS los artículos de la oferta?", "Confirmar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Clear removes grouping rows as well as articles.
            _dtDetalle.Clear();
            MarcarCambio();
            CargarArticulosDisponibles();
            ActualizarStats();
        }

        private static bool ColumnaExiste(string tabla, string columna)
        {
            try
            {
                // COL_LENGTH returns NULL when the table or column does not exist, and the dbo
                // schema is prefixed here. Any error returns false, so a failed connection looks
                // like a missing column and callers fall back to their defaults.
                using var conn = SqlConnectionFactory.OpenNew(nameof(ColumnaExiste));
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", conn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        private DataTable ObtenerNivelesPrecio()
        {
            // The returned table always has Nivel and Nombre and at least one row, so the level
            // selector and MaxNivelCapturado always have data.
            var dt = new DataTable();
            dt.Columns.Add("Nivel", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            try
            {
                // Tries three spellings of the level column and also requires a Precio column. The
                // chosen literal is the only text interpolated into the query.
                string colNivel = ColumnaExiste("Precios", "NivelPrecio") ? "NivelPrecio"
                               : ColumnaExiste("Precios", "nivel_precio") ? "nivel_precio"
                               : ColumnaExiste("Precios", "nivel") ? "nivel" : "";
                if (!string.IsNullOrEmpty(colNivel) && ColumnaExiste("Precios", "Precio"))
                {
                    using var conn = SqlConnectionFactory.OpenNew(nameof(ObtenerNivelesPrecio));
                    // NULL levels are read as 1 and merged by DISTINCT. Example: stored levels 1,
                    // 2 and NULL give rows 1 and 2.
                    using var cmd = new SqlCommand(
                        $"SELECT DISTINCT ISNULL([{colNivel}],1) AS Nivel FROM dbo.Precios ORDER BY 1", conn);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        int lvl = Convert.ToInt32(rd["Nivel"]);
                        dt.Rows.Add(lvl, $"Nivel {lvl}");
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas] ObtenerNivelesPrecio: {ex.Message}");
            }
            // Fallback when nothing was found or the query failed: only level 1, the list price.
            if (dt.Rows.Count == 0) dt.Rows.Add(1, "Nivel 1");
            return dt;
        }

        private static void CargarLookup(LookUpEdit lue, string sql, string valueMember, string displayMember)
        {
            try
            {
                // Rebinding replaces the data source and the display column. On error only a debug
                // log is written and the previous data stays bound.
                using var conn = SqlConnectionFactory.OpenNew(nameof(CargarLookup));
                var dt = new DataTable();
                using var cmd = new SqlCommand(sql, conn);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                lue.Properties.DataSource = dt;
                lue.Properties.ValueMember = valueMember;
                lue.Properties.DisplayMember = displayMember;
                lue.Properties.Columns.Clear();
                lue.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(displayMember, displayMember, 200));
                lue.Properties.ShowHeader = false;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas] {ex.Message}");
            }
        }

        private void lkpFamilia_EditValueChanged(object sender, EventArgs e)
        {
            // With no family chosen, all subfamilies are listed; with a family, only its own. The
            // id comes from Convert.ToInt32, so the interpolated filter is always a number.
            if (lkpFamilia.EditValue == null || lkpFamilia.EditValue == DBNull.Value)
                CargarLookup(lkpSubfamilia, "SELECT IdSubfamilia, Nombre FROM Subfamilias ORDER BY Nombre",
                    "IdSubfamilia", "Nombre");
            else
            {
                int fam = Convert.ToInt32(lkpFamilia.EditValue);
                CargarLookup(lkpSubfamilia,
                    $"SELECT IdSubfamilia, Nombre FROM Subfamilias WHERE IdFamilia={fam} ORDER BY Nombre",
                    "IdSubfamilia", "Nombre");
            }
            // The subfamily choice is cleared because it may not belong to the new family, and
            // then the available grid is reloaded.
            lkpSubfamilia.EditValue = null;
            CargarArticulosDisponibles();
        }

        /// <summary>
        /// Subfamily, category and supplier share this handler, so each change reloads the
        /// available grid.
        /// </summary>
        private void lkpFiltro_EditValueChanged(object sender, EventArgs e) => CargarArticulosDisponibles();

        private void txtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers the search; typing alone runs no query.
            if (e.KeyCode == Keys.Enter) CargarArticulosDisponibles();
        }

        private void btnBuscar_Click(object sender, EventArgs e) => CargarArticulosDisponibles();

        private void CargarArticulosDisponibles()
        {
            try
            {
                using var conn = SqlConnectionFactory.OpenNew(nameof(CargarArticulosDisponibles));

                // IDs ya agregados (los renglones de agrupación llevan IdArticulo=0, que no es
                // ningún artículo).
                string excluido = "0";
                // Every detail row's IdArticulo goes into the exclusion list, and rule rows add 0.
                // Example: rows 12 and 40 plus a family rule give NOT IN (12,40,0); an empty
                // detail gives NOT IN (0).
                if (_dtDetalle.Rows.Count > 0)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (DataRow r in _dtDetalle.Rows) sb.Append(r["IdArticulo"]).Append(',');
                    excluido = sb.ToString().TrimEnd(',');
                }
                var where = new System.Text.StringBuilder($"a.IdArticulo NOT IN ({excluido})");

                // Each filter is added only for a positive int value and is written as a number
                // literal.
                if (lkpFamilia.EditValue is int fam && fam > 0)
                    where.Append($" AND a.IdFamilia = {fam}");
                if (lkpSubfamilia.EditValue is int sub && sub > 0)
                    where.Append($" AND a.IdSubfamilia = {sub}");
                if (lkpCategoria.EditValue is int cat && cat > 0)
                    where.Append($" AND a.IdCategoria = {cat}");
                if (lkpProveedor.EditValue is int prov && prov > 0)
                    where.Append($" AND a.IdProveedor = {prov}");

                string tipo = _cmbTipo?.EditValue?.ToString() ?? string.Empty;
                // The type condition needs the Tipo column and a real choice; its text goes in the
                // @Tipo parameter.
                bool filtrarTipo = _tieneTipo && !string.IsNullOrWhiteSpace(tipo) && tipo != "(Todos)";
                if (filtrarTipo)
                    where.Append(" AND LTRIM(RTRIM(ISNULL(a.Tipo,''))) = @Tipo");

                string buscar = txtBuscar.Text.Trim();
                // The search text goes in @B, built by ParametroLikeContiene; only the detected
                // column names are interpolated.
                if (!string.IsNullOrEmpty(buscar))
                    where.Append($" AND (a.{_colSku} LIKE @B OR a.{_colNombre} LIKE @B)");

                // A missing or non-positive level is read as 1.
                int nivel = (_lkpNivelPrecio?.EditValue is int n && n > 0) ? n : 1;
                // ConstruirPorNivel returns the net price expression, optional OUTER APPLY and
                // join fragments, and their parameters. AgregarParametros must be called on the
                // same command that uses the expression.
                var expr = PrecioNetoSqlHelper.ConstruirPorNivel(conn, nivel, "a", "IdArticulo", _colPrecio);
                // PrecioVenta = PRECIO NETO (con IVA/IEPS), en el nivel elegido en el filtro
                // "Nivel precio".
                string sql = $@"
SELECT TOP 500 a.IdArticulo,
       a.{_colSku}    AS Clave,
       a.{_colNombre} AS Nombre,
       {expr.Expr} AS PrecioVenta
FROM   Articulos a{expr.OuterApply}{expr.JoinEsquema}
WHERE  a.Activo = 1 AND {where}
ORDER  BY a.{_colSku}";

                // The query returns at most 500 active articles, ordered by the detected key
                // column.
                var dt = new DataTable();
                using var cmd = new SqlCommand(sql, conn);
                if (!string.IsNullOrEmpty(buscar))
                    cmd.Parameters.AddWithValue("@B", Core.Datos.TextoBusqueda.ParametroLikeContiene(buscar));
                if (filtrarTipo)
                    cmd.Parameters.AddWithValue("@Tipo", tipo.Trim());
                expr.AgregarParametros(cmd);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);

                // Columns are built on the first load only; later calls just rebind the data.
                ConfigurarGridDisponibles();
                gridDisponibles.DataSource = dt;
            }
            catch (Exception ex)
            {
                // Load errors are shown directly with the exception message, and the grid keeps
                // its previous data.
                XtraMessageBox.Show($"Error al cargar artículos:\n{ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recalcula el <b>PrecioVenta</b> (precio neto, = precio con IVA) de los artículos YA agregados
        /// a la oferta, mostrándolos en el nivel elegido en el filtro "Nivel precio". No cambia clave/nombre.
        /// </summary>
        private void RefrescarPreciosDetallePorNivel()
        {
            // Nothing to do on an empty detail, or on one without the columns this method needs.
            if (_dtDetalle == null || _dtDetalle.Rows.Count == 0) return;
            if (!_dtDetalle.Columns.Contains("IdArticulo") || !_dtDetalle.Columns.Contains("PrecioVenta")) return;
            try
            {
                // Los renglones de familia/subfamilia/categoría llevan IdArticulo=0:
                // no hay artículo que resolver y se dejan igual.
                var ids = new List<int>();
                foreach (DataRow r in _dtDetalle.Rows)
                {
                    if (r["IdArticulo"] == DBNull.Value) continue;
                    // Only positive ids are looked up; rule rows with IdArticulo 0 are skipped.
                    if (int.TryParse(r["IdArticulo"].ToString(), out int idA) && idA > 0) ids.Add(idA);
                }
                // A detail that holds only rule rows has no prices to look up.
                if (ids.Count == 0) return;

                int nivel = (_lkpNivelPrecio?.EditValue is int n && n > 0) ? n : 1;
                using var conn = SqlConnectionFactory.OpenNew(nameof(RefrescarPreciosDetallePorNivel));
                var expr = PrecioNetoSqlHelper.ConstruirPorNivel(conn, nivel, "a", "IdArticulo", _colPrecio);
                // The IN list is built from parsed ints, so it holds only numbers.
                string sqlPrecios =
                    $"SELECT a.IdArticulo, {expr.Expr} AS PrecioNeto FROM Articulos a" +
                    $"{expr.OuterApply}{expr.JoinEsquema}" +
                    $" WHERE a.IdArticulo IN ({string.Join(",", ids)})";
                var precioPorArticulo = new Dictionary<int, decimal>();
                using (var cmd = new SqlCommand(sqlPrecios, conn))
                {
                    expr.AgregarParametros(cmd);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        int idA = Convert.ToInt32(rd["IdArticulo"]);
                        // A null net price is stored as 0.
                        precioPorArticulo[idA] = rd["PrecioNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["PrecioNeto"]);
                    }
                }

                foreach (DataRow r in _dtDetalle.Rows)
                {
                    int idA = r["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdArticulo"]);
                    // Rows with no match, such as rule rows or articles the query did not return,
                    // keep their previous price.
                    if (precioPorArticulo.TryGetValue(idA, out decimal p))
                        r["PrecioVenta"] = p;
                }
                // The values changed in place, so the grid is told to refresh its display.
                gridDetalle.RefreshDataSource();
            }
            catch (Exception ex)
            {
                // Errors are only logged; the detail keeps the prices it had.
                IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas] RefrescarPreciosDetallePorNivel: {ex.Message}");
            }
        }

        // ---------- Grids ----------
        private bool _gridDispConfigurado, _gridDetConfigurado;

        private void ConfigurarGridDisponibles()
        {
            // Built once per form; later calls just return.
            if (_gridDispConfigurado) return;
            _gridDispConfigurado = true;

            gridViewDisp.Columns.Clear();
            AgregarColumna(gridViewDisp, "Clave", "Clave", 80, true);
            AgregarColumna(gridViewDisp, "Nombre", "Nombre", 300, true);
            AgregarColumna(gridViewDisp, "PrecioVenta", "Precio Neto", 95, true, "N2");  // neto (con impuestos)
        }

        private void ConfigurarGridDetalle()
        {
            if (_gridDetConfigurado) return;
            _gridDetConfigurado = true;

            gridViewDetalle.Columns.Clear();
            AgregarColumna(gridViewDetalle, "Clave", "Clave", 80, true);
            AgregarColumna(gridViewDetalle, "NombreArticulo", "Nombre", 300, true);
            AgregarColumna(gridViewDetalle, "PrecioVenta", "Precio Neto", 95, true, "N2");  // neto en nivel del filtro
        }

        private static void AgregarColumna(GridView view, string fieldName, string caption, int width, bool readOnly, string formatStr = null)
        {
            // AddField creates a column bound to the data field. Its visible index is the current
            // count, so columns appear in the order they are added.
            var col = view.Columns.AddField(fieldName);
            col.Caption = caption;
            col.Width = width;
            col.OptionsColumn.ReadOnly = readOnly;
            col.OptionsColumn.AllowEdit = !readOnly;
            col.Visible = true;
            col.VisibleIndex = view.VisibleColumns.Count;
            // Only numeric formatting is supported; a null format leaves the default display.
            if (formatStr != null)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formatStr;
            }
        }

        // ---------- Mover artículos ----------
        private void btnAgregar_Click(object sender, EventArgs e) => AgregarSeleccionDisponibles();

        private void AgregarSeleccionDisponibles()
        {
            if (_motivoSoloLectura != null) return;
            // Nothing to add before the available grid has been loaded.
            if (!(gridDisponibles.DataSource is DataTable)) return;
            var rows = gridViewDisp.GetSelectedRows();
            if (rows.Length == 0) return;

            int agregados = 0;
            foreach (int h in rows)
            {
                // Handles that do not map to a DataRowView are skipped.
                if (gridViewDisp.GetRow(h) is DataRowView drv)
                {
                    int idA = Convert.ToInt32(drv["IdArticulo"]);
                    string clave = drv["Clave"].ToString();
                    string nom = drv["Nombre"].ToString();
                    decimal precio = drv["PrecioVenta"] == DBNull.Value ? 0m : Convert.ToDecimal(drv["PrecioVenta"]);

                    bool yaExiste = false;
                    // Each article is checked against every detail row, so one already in the
                    // offer is not added twice.
                    foreach (DataRow row in _dtDetalle.Rows)
                        if (Convert.ToInt32(row["IdArticulo"]) == idA) { yaExiste = true; break; }

                    if (!yaExiste)
                    {
                        _dtDetalle.Rows.Add(0, idA, clave, nom, precio);
                        agregados++;
                    }
                }
            }

            // The change mark and the status message happen only when something was actually
            // added; the reload always runs.
            if (agregados > 0) MarcarCambio();
            CargarArticulosDisponibles();
            if (agregados > 0) _ultimoMovimiento = $"Se agregaron {agregados} artículo(s) — falta GUARDAR.";
            ActualizarStats();
        }

        private void btnQuitar_Click(object sender, EventArgs e) => QuitarSeleccionDetalle();

        private void QuitarSeleccionDetalle()
        {
            if (_motivoSoloLectura != null) return;
            var rows = gridViewDetalle.GetSelectedRows();
            if (rows.Length == 0) return;

            // Capturar las DataRow ANTES de borrar: el índice GetRow(h) se corre al mutar la tabla.
            var filas = new List<DataRow>();
            foreach (int h in rows)
                if (gridViewDetalle.GetRow(h) is DataRowView drv) filas.Add(drv.Row);
            if (filas.Count == 0) return;

            // Grouping rows can be removed too. Removed articles come back in the available list
            // on the reload if they match the filters.
            foreach (var fila in filas) _dtDetalle.Rows.Remove(fila);

            MarcarCambio();
            CargarArticulosDisponibles();
            _ultimoMovimiento = $"Se quitaron {filas.Count} artículo(s) — falta GUARDAR.";
            ActualizarStats();
        }

        private void ActualizarStats()
        {
            // The available count is the number of rows the grid holds, at most 500.
            int disp = (gridDisponibles.DataSource as DataTable)?.Rows.Count ?? 0;
            // En el detalle cuentan solo los artículos distintos: un renglón de
            // familia/subfamilia/categoría no es un artículo y se cuenta aparte.
            int enOferta = IdsArticulosDelDetalle().Count;
            int reglas = ReglasDelDetalle().Count;
            // Example: 120 available, 3 articles, 1 rule and a pending message give "Artículos
            // disponibles: 120 | Artículos en la oferta: 3 | Agrupaciones completas: 1 | Se agregó
            // …".
            string aviso = $"Artículos disponibles: {disp}   |   Artículos en la oferta: {enOferta}";
            if (reglas > 0) aviso += $"   |   Agrupaciones completas: {reglas}";
            // The last movement takes the place of the generic unsaved notice, which only shows
            // when there is no message.
            if (!string.IsNullOrEmpty(_ultimoMovimiento)) aviso += "   |   " + _ultimoMovimiento;
            else if (_hayCambios) aviso += "   |   Cambios SIN GUARDAR.";
            // In read-only mode the whole text is replaced by the reason.
            if (_motivoSoloLectura != null) aviso = "Solo consulta. " + _motivoSoloLectura;
            lblStats.Text = aviso;
            // A neutral colour for read-only, a warm warning colour for unsaved changes and normal
            // text otherwise; UseForeColor makes the colour take effect.
            lblStats.Appearance.ForeColor = _motivoSoloLectura != null ? Helpers.ColorSemantico.Neutro
                : _hayCambios ? System.Drawing.Color.FromArgb(176, 60, 0)
                : System.Drawing.SystemColors.ControlText;
            lblStats.Appearance.Options.UseForeColor = true;
        }

        // ---------- Botones ----------
        private void btnNueva_Click(object sender, EventArgs e)
        {
            // Starting over with unsaved changes asks first; Cancel or a failed save keeps the
            // current offer.
            if (_hayCambios && !ResolverCambiosPendientes("empezar una oferta nueva")) return;
            LimpiarFormulario();
        }

        private void btnGuardar_Click(object sender, EventArgs e) => GuardarOferta();

        private static object LeerHora(IDataRecord r, string columna)
        {
            try
            {
                // The hour columns are selected only when both exist, so the field is searched by
                // name, ignoring case; an absent column ends at DBNull.
                for (int i = 0; i < r.FieldCount; i++)
                {
                    if (!string.Equals(r.GetName(i), columna, StringComparison.OrdinalIgnoreCase)) continue;
                    // The stored TimeSpan is added to today's date from the system clock because
                    // the TimeEdit holds a DateTime; on save only TimeOfDay is read back. Any cast
                    // failure is swallowed and yields DBNull.
                    return r.IsDBNull(i) ? DBNull.Value : (object)(IxriZo.Configuracion.HorarioSistema.Ahora().Date + (TimeSpan)r.GetValue(i));
                }
            }
            catch { }
            return DBNull.Value;
        }

        /// <summary>
        /// Checks run in a fixed order, and each failure shows a message and returns false:
        /// read-only, scope, name, value, level 1, percentage cap, non-empty detail, grouping
        /// storage, grouping readability, amount fit, margin, vigencia and hours. Only a completed
        /// GuardarCompleta returns true, which ResolverCambiosPendientes relies on.
        /// </summary>
        private bool GuardarOferta()
        {
            if (_motivoSoloLectura != null)
            {
                XtraMessageBox.Show(_motivoSoloLectura, "Solo consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // El alcance también se valida antes: una oferta que no aplica a ningún lado no se guarda.
            string motivoAlcance = AlcancePromocion.MotivoParaGuardar(_usuario, TextoPromocion.Oferta, _alcanceTiendas, _alcanceAlmacenes);
            // A non-null reason from MotivoParaGuardar stops the save, including a scope that
            // applies nowhere.
            if (motivoAlcance != null)
            {
                XtraMessageBox.Show(motivoAlcance, "Dónde aplica", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            string nombre = txtNombre.Text.Trim();
            if (string.IsNullOrEmpty(nombre))
            {
                XtraMessageBox.Show("Ingrese el nombre de la oferta.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return false;
            }

            bool esMonto = EsDescuentoMonto;
            bool esNivel = EsDescuentoNivel;
            decimal descuento = spnDescuento.Value;
            // Zero or less is rejected in every mode.
            if (descuento <= 0m)
            {
                XtraMessageBox.Show(
                    esNivel ? "Elija el nivel de precio (lista) al que se venderá el artículo." :
                    esMonto ? "El descuento debe ser mayor a $0.00." : "El descuento debe ser mayor a 0%.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnDescuento.Focus();
                return false;
            }
            // En nivel de precio, el valor ES el nivel destino: el nivel 1 respetando el precio no rebaja nada.
            if (esNivel && descuento == 1m && chkRespetaPrecioMejor.Checked)
            {
                // Level 1 with the box checked never lowers a price, so the save is refused;
                // unchecking the box allows fixing the level-1 price for everyone.
                XtraMessageBox.Show(
                    "El nivel 1 es el precio de lista, así que esta oferta no rebajaría nada.\n\n"
                    + "Elija un nivel con precio menor, o quite la casilla \"No cobrar más caro que su precio actual\" "
                    + "si lo que quiere es FIJAR el precio del nivel 1 para todos.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnDescuento.Focus();
                return false;
            }
            // A percentage above 100 is refused; the spinner's range normally prevents it already.
            if (!esMonto && !esNivel && descuento > 100m)
            {
                XtraMessageBox.Show(
                    "El descuento no puede pasar del 100%.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnDescuento.Focus();
                return false;
            }

            // Grouping rows count here, so an offer that holds only a family rule passes.
            if (_dtDetalle.Rows.Count == 0)
            {
                XtraMessageBox.Show("Agregue al menos un artículo a la oferta.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var reglas = ReglasDelDetalle();
            // Rules need the grouping table. If the schema lacks it, the save is refused before
            // anything is written.
            if (reglas.Count > 0 && !OfertasService.HayTablaAgrupacion())
            {
                XtraMessageBox.Show(
                    "Esta base todavía no tiene la tabla de agrupaciones de oferta (migración 1.9.320.24), "
                    + "así que la familia, subfamilia o categoría completa no se puede guardar.\n\n"
                    + "Aplique las migraciones (Administración → Verificar tablas) o quite el renglón ★ de la oferta.",
                    "Falta la migración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Se leen los artículos que hoy dan las agrupaciones completas; si no se pudieron
            // leer, se avisa antes de seguir.
            IdsParaValidar();
            // IdsParaValidar, called just above for its flag, reports whether the grouping
            // expansion could be read. If not, the cashier must confirm, and No is the default
            // button.
            if (_agrupacionSinRevisar && XtraMessageBox.Show(
                "No se pudieron leer los artículos de las agrupaciones completas de esta oferta, "
                + "así que el monto y la utilidad no se revisaron para ellos.\n\n¿Guardar de todas formas?",
                "No se pudo revisar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;

            // Only amount offers are checked against each article's price.
            if (esMonto && !ValidarMontoContraArticulos(descuento))
                return false;

            // The margin check may lower descuento through ref when the cashier accepts the
            // trimmed value.
            if (!ValidarCostoContraArticulos(esMonto, esNivel, ref descuento))
                return false;

            // Any vigencia other than "C" is saved as dates.
            char tipo = rgVigencia.EditValue?.ToString() == "C" ? 'C' : 'F';
            DateTime? fi = null, ff = null;
            int? cantLimite = null;

            if (tipo == 'F')
            {
                if (dtpFechaInicio.EditValue == null || dtpFechaInicio.EditValue == DBNull.Value ||
                    dtpFechaFin.EditValue == null || dtpFechaFin.EditValue == DBNull.Value)
                {
                    XtraMessageBox.Show("Ingrese las fechas de vigencia.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Dates are cut to their date part. The same day for start and end is allowed; an
                // end before the start is not.
                fi = Convert.ToDateTime(dtpFechaInicio.EditValue).Date;
                ff = Convert.ToDateTime(dtpFechaFin.EditValue).Date;
                if (ff < fi)
                {
                    XtraMessageBox.Show("La fecha fin debe ser mayor o igual a la fecha inicio.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // The cast drops any decimals, and the limit must be at least 1.
                cantLimite = (int)spnCantidadLimite.Value;
                if (cantLimite <= 0)
                {
                    XtraMessageBox.Show("El límite de unidades debe ser mayor a 0.", "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    spnCantidadLimite.Focus();
                    return false;
                }
            }

            try
            {
                // Only article ids go in this list; the grouping rules travel separately as
                // reglas.
                List<int> idsArticulos = IdsArticulosDelDetalle();
                TimeSpan? horaIni = tmeHoraInicio.EditValue == null || tmeHoraInicio.EditValue == DBNull.Value
                    ? null : Convert.ToDateTime(tmeHoraInicio.EditValue).TimeOfDay;
                TimeSpan? horaFin = tmeHoraFin.EditValue == null || tmeHoraFin.EditValue == DBNull.Value
                    ? null : Convert.ToDateTime(tmeHoraFin.EditValue).TimeOfDay;
                // PuedeCapturar decides whether the pair of optional hours is acceptable and
                // supplies the message when it is not.
                var horario = Core.Ventas.VigenciaHoraOferta.PuedeCapturar(horaIni, horaFin);
                if (!horario.ok)
                {
                    XtraMessageBox.Show(horario.mensaje, "Franja horaria",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Each mode fills its own field and zeroes the others. Example: level 3 sends
                // percentage 0, type 'N', amount 0 and level 3; a 15 % offer sends 15, 'P', 0 and
                // a null level.
                int idGuardado = OfertasService.GuardarCompleta(
                    new OfertasService.OfertaCaptura(
                        _idOfertaActual,
                        nombre,
                        (esMonto || esNivel) ? 0m : descuento,  // % en modo Porcentaje; en Monto/Nivel va en su propia columna
                        tipo,
                        fi,
                        ff,
                        cantLimite,
                        chkActivo.Checked,
                        esNivel ? 'N' : (esMonto ? 'M' : 'P'),
                        esMonto ? descuento : 0m,               // $ por pieza en modo Monto
                        esNivel ? (int)descuento : (int?)null,  // nivel de precio en modo Nivel
                        chkRespetaPrecioMejor.Checked,
                        horaIni,
                        horaFin,
                        idsArticulos, reglas, _alcanceTiendas, _alcanceAlmacenes, _alcanceNiveles),
                    _usuario);

                // The returned id becomes the open offer, and the pending flag is cleared before
                // the list refresh, which reselects the offer under _cargando without reloading
                // it.
                _idOfertaActual = idGuardado;
                _hayCambios = false;

                RefrescarListaOfertas();

                // False means the reread failed, the form has already been cleared and the cashier
                // told; the save itself succeeded, so true is still returned.
                if (!RecargarDetalleDesdeBase(idGuardado))
                    return true;   // se guardó bien; la relectura ya avisó que hay que volver a elegirla

                // The counts come from the detail as reread from the database, not from the
                // capture.
                int reglasFinal = ReglasDelDetalle().Count;
                XtraMessageBox.Show(
                    $"Oferta guardada. Quedó con {IdsArticulosDelDetalle().Count} artículo(s)"
                    + (reglasFinal > 0 ? $" y {reglasFinal} agrupación(es) completa(s)." : "."),
                    "Éxito",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (PromocionNegadaException ex)
            {
                // Se rechazó la escritura (usuario sin permiso / caja de otra tienda).
                // No se guardó nada; se le explica al cajero.
                XtraMessageBox.Show(ex.Message, "No se guardó",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                // ErroresUi deja el detalle técnico en el log y al cajero le muestra solo lo útil.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmOfertas.GuardarOferta", "No se pudo guardar la oferta; no se cambió nada en la base.", ex, nombre);
                // Other errors are logged and reported, and false keeps the form and its edits for
                // another try.
                return false;
            }
        }

        /// <summary>
        /// Vuelve a leer de la base la oferta recién guardada y re-enseña su detalle, para que el
        /// detalle en memoria no se quede atrás de lo guardado.
        /// <para>
        /// Si la relectura falla se DEJA EL FORMULARIO LIMPIO y se le pide al cajero que vuelva a
        /// elegir la oferta.
        /// </para>
        /// </summary>
        private bool RecargarDetalleDesdeBase(int idOferta)
        {
            // Rebinds the reread detail, refreshes its prices at the chosen level and the
            // available list, and clears the movement message.
            try
            {
                _dtDetalle = OfertasService.ObtenerDetalle(idOferta);
                gridDetalle.DataSource = _dtDetalle;
                RefrescarPreciosDetallePorNivel();
                CargarArticulosDisponibles();
                _ultimoMovimiento = string.Empty;
                ActualizarStats();
                return true;
            }
            catch (Exception exRecarga)
            {
                // Registrar logs the exception and returns a reference that is shown to the
                // cashier. The form is cleared so it does not show a detail that may differ from
                // what was saved.
                string folio = IxriZo.Diagnostico.ErroresUi.Registrar(
                    "FrmOfertas.RecargarDetalleDesdeBase", exRecarga, null);
                LimpiarFormulario();
                XtraMessageBox.Show(
                    $"Se guardó, pero no se pudo volver a leer la oferta (folio {folio}). "
                    + "Elíjala de nuevo en la lista para seguir.",
                    "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        // =================== Costo vs descuento ===================
        /// <summary>
        /// Revisa que ningún artículo de la oferta quede bajo el mínimo de utilidad configurado
        /// (si la caja tiene uno). Trabaja sobre importes sin impuestos, como se guarda el costo.
        /// <para>
        /// Según el modo configurado: pregunta antes de guardar, no deja guardar, o propone
        /// recortar el descuento al máximo que respeta el mínimo.
        /// </para>
        /// <para>
        /// <paramref name="esNivel"/>: el tipo de descuento es NIVEL DE PRECIO. Ahí el valor no es
        /// un porcentaje, así que no se puede recortar — se vende al precio de ese nivel o no.
        /// </para>
        /// <para>
        /// <paramref name="valor"/>: el descuento capturado; si el cajero acepta recortarlo al
        /// máximo permitido, esta misma variable sale con el valor nuevo para guardarlo.
        /// </para>
        /// </summary>
        private bool ValidarCostoContraArticulos(bool esMonto, bool esNivel, ref decimal valor)
        {
            // The minimum is a percentage taken from the register's configuration.
            decimal minimoPct = Ventas.MargenMinimoConfig.MargenMinimoPct;
            if (minimoPct <= 0m) return true;   // la caja tiene apagada la validación

            // Se consultan los artículos de la lista + los que dan las agrupaciones completas
            // ahora mismo.
            List<int> idsRevisar = IdsParaValidar();

            List<OfertasService.ConflictoCosto> conflictos;
            // Set by the service's out parameter when the price and cost query could not run.
            bool fallo = false;
            var cursorAntes = Cursor;
            // A wait cursor is shown during the query, and the finally restores the previous
            // cursor even if the service throws.
            Cursor = Cursors.WaitCursor;   // es una consulta a la base
            try
            {
                // The service returns the articles whose resulting price would fall below the
                // minimum, each with key, name, level, base, cost and margin verdict.
                conflictos = OfertasService.RevisarCostoContraPrecios(
                    idsRevisar, _alcanceNiveles, esMonto, esNivel, valor, minimoPct,
                    out fallo);
            }
            finally
            {
                Cursor = cursorAntes;
            }

            // A failed check never blocks silently: the cashier decides, with No as the default.
            if (fallo)
            {
                // No se pudo comprobar: no se bloquea en silencio, pero se le dice.
                return XtraMessageBox.Show(
                    "No se pudo comprobar que esta oferta respete el mínimo de utilidad "
                    + $"({minimoPct:0.##} %): la consulta de precios y costos no se pudo hacer.\n\n"
                    + "¿Guardar de todas formas, sin esa comprobación?",
                    "No se pudo revisar la utilidad", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            // No conflicts means every checked article keeps the minimum margin.
            if (conflictos.Count == 0) return true;

            // Articles that would sell below cost are listed when there are any; otherwise all
            // conflicts are listed.
            var peores = conflictos.Where(c => c.Margen.Veredicto == VeredictoMargen.BajoCosto).ToList();

            // Lists up to eight articles and counts the rest. Example: 11 conflicts give eight
            // lines followed by "… y 3 artículo(s) más."
            string Detalle(IEnumerable<OfertasService.ConflictoCosto> cs)
            {
                var lista = cs.ToList();
                var sb = new System.Text.StringBuilder();
                foreach (var c in lista.Take(8))
                    sb.AppendLine($"   • {c.Clave} — {c.Nombre} (nivel {c.Nivel}): quedaría en {c.BaseFinal:C2}"
                                  + $" contra un costo de {c.Costo:C2} "
                                  + $"(utilidad: {c.Margen.MargenPct.Texto(MetodoUtilidadConfig.Metodo)})");
                if (lista.Count > 8)
                    sb.AppendLine($"   … y {lista.Count - 8} artículo(s) más.");
                return sb.ToString();
            }

            string resumen =
                $"{conflictos.Count} artículo(s) quedarían por debajo del mínimo de utilidad "
                + $"({minimoPct:0.##} %) que tiene configurado esta caja"
                + (peores.Count > 0 ? $", y {peores.Count} de ellos POR DEBAJO DE SU COSTO:\n\n" : ":\n\n")
                + Detalle(peores.Count > 0 ? peores : conflictos)
                + "\n(Importes sin impuestos, que es como se guarda el costo.)\n";

            // Avisar asks and Bloquear refuses; any other mode falls through to the trimming
            // below.
            switch (Ventas.MargenMinimoConfig.ModoOferta)
            {
                case ModoOfertaBajoCosto.Avisar:
                    return XtraMessageBox.Show(resumen + "\n¿Guardar la oferta de todas formas?",
                        "La oferta deja artículos bajo el mínimo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) == DialogResult.Yes;

                case ModoOfertaBajoCosto.Bloquear:
                    XtraMessageBox.Show(
                        resumen + $"\nEsta caja está configurada para NO permitir ofertas por debajo del mínimo. "
                        + "Baje el descuento, o quite esos artículos de la oferta.",
                        "La oferta deja artículos bajo el mínimo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    spnDescuento.Focus();
                    return false;
            }

            // ---- Recortar el descuento al máximo que respeta el mínimo de utilidad ----
            if (esNivel)
            {
                // A level is a fixed price list, so there is no smaller value to trim to, and the
                // save is refused.
                XtraMessageBox.Show(
                    resumen
                    + "\nUna oferta por NIVEL de precio no se puede recortar: se vende al precio de ese "
                    + "nivel o no. Elija otro nivel, o quite esos artículos de la oferta.",
                    "La oferta deja artículos bajo el mínimo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnDescuento.Focus();
                return false;
            }

            // Only the conflicting articles take part in working out the largest allowed value.
            decimal recortado = MaximoQueRespetaElPiso(conflictos, esMonto, minimoPct);

            // Zero means at least one article has no room above its floor even without a discount.
            if (recortado <= 0m)
            {
                // No hay donde recortar: algún artículo ya nace por debajo del piso.
                XtraMessageBox.Show(
                    resumen
                    + "\nNo hay descuento posible que respete el mínimo: alguno de estos artículos ya está "
                    + "por debajo del piso a su precio normal. Quítelo de la oferta o revise su precio.",
                    "No se puede recortar la oferta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnDescuento.Focus();
                return false;
            }

            // Shown in the unit of the mode: currency for amount, percentage otherwise.
            string mostrado = esMonto ? $"{recortado:C2}" : $"{recortado:0.##} %";
            if (XtraMessageBox.Show(
                    resumen + $"\nEl mayor descuento que respeta el mínimo es {mostrado}."
                    + "\n\n¿Recortar la oferta a ese valor y guardar?",
                    "Recortar la oferta al mínimo de utilidad", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            {
                spnDescuento.Focus();
                return false;
            }

            // Writing the trimmed value to the spinner raises CampoEditado, but GuardarOferta
            // clears _hayCambios after a successful save.
            valor = recortado;
            spnDescuento.Value = recortado;   // la casilla, en la unidad que se ve
            return true;
        }

        /// <summary>
        /// El descuento MÁXIMO que ningún artículo de la lista deja por debajo de su piso.
        /// <para>
        /// Para cada artículo se toma el tope (BaseActual − Piso): en monto se convierte a neto con
        /// <see cref="OfertaDescuento.FactorNetoPorBase"/>, y en porcentaje se expresa sobre la base
        /// actual. Gana el menor de todos.
        /// </para>
        /// <para>
        /// El resultado se BAJA a centésimo, para que el redondeo no vuelva a pisar el piso.
        /// </para>
        /// </summary>
        private static decimal MaximoQueRespetaElPiso(
            List<OfertasService.ConflictoCosto> conflictos,
            bool esMonto, decimal minimoPct)
        {
            // Starts at decimal.MaxValue so the first valid candidate wins; if every conflict is
            // skipped, the result is 0.
            decimal mejor = decimal.MaxValue;

            foreach (var c in conflictos)
            {
                // Articles without a base price or a cost give no bound and are skipped.
                if (c.BaseActual <= 0m || c.Costo <= 0m) continue;

                // The floor is the price that keeps the minimum margin over cost, as computed by
                // CalculosPrecio.PrecioConMargen.
                decimal piso = IxriZo.Articulos.CalculosPrecio.PrecioConMargen(c.Costo, minimoPct);
                decimal tope = c.BaseActual - piso;
                // Any article already at or below its floor ends the search with 0.
                if (tope <= 0m) return 0m;   // este artículo ya nace en el piso o por debajo

                // Amount mode turns the room above the floor into a net amount with the article's
                // fiscal factor; percentage mode divides it by the base. Example: base 100 with
                // floor 88 gives 12 %, base 50 with floor 46 gives 8 %, so 8 % wins.
                decimal candidato = esMonto
                    ? tope * OfertaDescuento.FactorNetoPorBase(c.Fiscal)
                    : tope / c.BaseActual * 100m;

                if (candidato < mejor) mejor = candidato;
            }

            if (mejor == decimal.MaxValue) return 0m;

            // Rounded down to hundredths so rounding cannot cross the floor: 8.337 becomes 8.33.
            decimal bajado = Math.Floor(mejor * 100m) / 100m;
            return bajado > 0m ? bajado : 0m;
        }

        /// <summary>
        /// Revisa que el monto por pieza quepa en el precio de cada artículo de la oferta. Si no
        /// cabe, se le dice al cajero con el artículo y los valores; si deja artículos en cero o
        /// sin precio capturado, se le pregunta.
        /// </summary>
        private bool ValidarMontoContraArticulos(decimal monto)
        {
            // Lists up to eight conflicts. An article without a positive net price is shown as
            // having no price; otherwise its price and the most that can be deducted are shown.
            string Detalle(System.Collections.Generic.IEnumerable<OfertasService.ConflictoMonto> cs)
            {
                var lista = cs.ToList();
                var sb = new System.Text.StringBuilder();
                foreach (var c in lista.Take(8))
                    sb.AppendLine(c.PrecioNeto <= 0m
                        ? $"   • {c.Clave} — {c.Nombre} (nivel {c.Nivel}): sin precio capturado"
                        : $"   • {c.Clave} — {c.Nombre} (nivel {c.Nivel}): precio {c.PrecioNeto:C2}, "
                          + $"máximo a descontar {c.TopeDescontable:C2}");
                if (lista.Count > 8)
                    sb.AppendLine($"   … y {lista.Count - 8} artículo(s) más.");
                return sb.ToString();
            }

            // Se revisan los artículos de la lista + los de las agrupaciones completas.
            List<int> idsRevisar = IdsParaValidar();

            List<OfertasService.ConflictoMonto> conflictos;
            var cursorAntes = Cursor;
            Cursor = Cursors.WaitCursor;   // es una consulta a la base
            try
            {
                // Unlike the margin check, this call has no failure flag; the cursor is still
                // restored in the finally.
                conflictos = OfertasService.RevisarMontoContraPrecios(idsRevisar, _alcanceNiveles, monto);
            }
            finally
            {
                Cursor = cursorAntes;
            }

            // No conflicts means the amount fits every checked article.
            if (conflictos.Count == 0) return true;

            // 1) El monto no cabe: la venta quedaría en NEGATIVO → no se guarda.
            var negativos = conflictos.Where(c => c.Veredicto == ValidacionMonto.ExcedePrecio).ToList();
            // An amount larger than the price blocks the save, and the value stays in the spinner
            // for correction.
            if (negativos.Count > 0)
            {
                XtraMessageBox.Show(
                    $"El descuento de {monto:C2} es mayor que el precio de {negativos.Count} artículo(s) "
                    + $"de la oferta, así que la venta quedaría en negativo:\n\n" + Detalle(negativos)
                    + "\nBaje el monto, o quite esos artículos de la oferta.\n\n"
                    + "(El máximo a descontar puede ser menor que el precio en artículos con IEPS por cuota: esa parte se causa aunque se regale el producto.)",
                    "El monto no cabe en el precio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnDescuento.Focus();   // el valor está en la casilla; no se pierde capturándolo de nuevo
                return false;
            }

            // 2) Quedan en CERO (regalados): avisar y preguntar, no bloquear.
            var ceros = conflictos.Where(c => c.Veredicto == ValidacionMonto.IgualAlPrecio).ToList();
            // Articles left at exactly zero only need confirmation; declining stops here, before
            // the no-price question.
            if (ceros.Count > 0)
            {
                var r = XtraMessageBox.Show(
                    $"El descuento de {monto:C2} deja en {0m:C2} a {ceros.Count} artículo(s): se "
                    + $"entregarían sin cobrar nada.\n\n" + Detalle(ceros) + "\n¿Continuar?",
                    "Artículos que quedarían regalados", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return false;
            }

            // 3) Sin precio capturado: no se pudo comprobar; se pregunta.
            var sinPrecio = conflictos.Where(c => c.Veredicto == ValidacionMonto.SinPrecio).ToList();
            // Articles without a price could not be checked, so they also need confirmation, with
            // No as the default.
            if (sinPrecio.Count > 0)
            {
                var r = XtraMessageBox.Show(
                    $"{sinPrecio.Count} artículo(s) de la oferta no tienen precio capturado, así que no "
                    + $"se pudo comprobar que el descuento les quepa:\n\n" + Detalle(sinPrecio)
                    + "\n¿Guardar de todas formas?",
                    "Artículos sin precio", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return false;
            }

            return true;
        }

        /// <summary>Elimina la oferta abierta, previa confirmación.</summary>
        private void btnEliminar_Click(object sender, EventArgs e)
        {
            // Read-only offers cannot be deleted, and the reason is shown.
            if (_motivoSoloLectura != null)
            {
                XtraMessageBox.Show(_motivoSoloLectura, "Solo consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A new, unsaved offer has nothing to delete.
            if (!_idOfertaActual.HasValue)
            {
                XtraMessageBox.Show("Seleccione una oferta para eliminar.", "Información",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (XtraMessageBox.Show("¿Eliminar la oferta seleccionada?\nSe eliminarán también todos sus artículos.",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                // Clearing before refreshing matters: LimpiarFormulario drops _idOfertaActual, so
                // the refresh does not reselect the deleted id.
                OfertasService.Eliminar(_idOfertaActual.Value, _usuario);
                LimpiarFormulario();
                RefrescarListaOfertas();
            }
            catch (PromocionNegadaException ex)
            {
                // On a refused delete, the form keeps the offer open.
                XtraMessageBox.Show(ex.Message, "No se eliminó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // ErroresUi: el detalle técnico queda en el log y al cajero le llega lo útil.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmOfertas.Eliminar", "No se pudo eliminar la oferta; no se cambió nada en la base."
                    , ex, $"oferta {_idOfertaActual}");
            }
        }

        /// <summary>
        /// Close goes through OnFormClosing, which asks about unsaved changes.
        /// </summary>
        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Habilita o bloquea la edición según haya motivo de solo consulta.
        /// </summary>
        private void AplicarSoloLectura()
        {
            // Only editing is blocked. The offer combo, Nueva, the filters and the grids stay
            // usable, so other offers can still be browsed.
            bool enabled = _motivoSoloLectura == null;
            // The null checks cover calls made before the bands or the run-time buttons exist.
            if (bandaOferta != null) bandaOferta.Enabled = enabled;
            pnlTransfer.Enabled = enabled;
            foreach (var b in new[] { _btnTodosAdd, _btnTodosQuitar, _btnAgrupacion })
                if (b != null) b.Enabled = enabled;
            btnGuardar.Enabled = enabled;
            btnEliminar.Enabled = enabled;
            ActualizarStats();   // enseña el motivo de una vez, sin esperar a agregar un artículo
        }

        private static string DetectarColumna(string tabla, params string[] candidatas)
        {
            try
            {
                // One connection serves all candidates, tried in the given order; unlike
                // ColumnaExiste, the table name is passed without a schema.
                using var conn = SqlConnectionFactory.OpenNew(nameof(DetectarColumna));
                foreach (var col in candidatas)
                {
                    using var cmd = new SqlCommand(
                        "SELECT COL_LENGTH(@t, @c)", conn);
                    cmd.Parameters.AddWithValue("@t", tabla);
                    cmd.Parameters.AddWithValue("@c", col);
                    var res = cmd.ExecuteScalar();
                    // A non-null COL_LENGTH means the column exists. Example: with Codigo but no
                    // Clave, the second candidate, "Codigo", is returned.
                    if (res != null && res != DBNull.Value) return col;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmOfertas] {ex.Message}");
            }
            // No match, or an error, returns the first candidate.
            return candidatas[0];
        }

        #region Diseñador

        private System.ComponentModel.IContainer components = null;
        private PanelControl pnlTop;
        private LookUpEdit lueOferta;
        private SimpleButton btnNueva;
        private SimpleButton btnGuardar;
        private SimpleButton btnEliminar;
        private SimpleButton btnCerrar;
        private SimpleButton btnVerDatos;
        private SimpleButton btnVerFiltros;
        private GroupControl gcOferta;
        private TextEdit txtNombre;
        private CheckEdit chkActivo;
        private RadioGroup rgTipoDescuento;
        private CheckEdit chkRespetaPrecioMejor;
        private SpinEdit spnDescuento;
        private LabelControl lblPct;
        private RadioGroup rgVigencia;
        private DateEdit dtpFechaInicio;
        private TimeEdit tmeHoraInicio;
        private TimeEdit tmeHoraFin;
        private DateEdit dtpFechaFin;
        private SpinEdit spnCantidadLimite;
        private LabelControl lblVendidasValor;
        private GroupControl gcFiltros;
        private LookUpEdit lkpFamilia;
        private LookUpEdit lkpSubfamilia;
        private LookUpEdit lkpCategoria;
        private LookUpEdit lkpProveedor;
        private TextEdit txtBuscar;
        private SimpleButton btnBuscar;
        private SplitContainerControl split;
        private GroupControl gcDisponibles;
        private DevExpress.XtraGrid.GridControl gridDisponibles;
        private GridView gridViewDisp;
        private PanelControl pnlTransfer;
        private SimpleButton btnAgregar;
        private SimpleButton btnQuitar;
        private GroupControl gcDetalle;
        private DevExpress.XtraGrid.GridControl gridDetalle;
        private GridView gridViewDetalle;
        private LabelControl lblStats;

        /// <summary>
        /// Disposes the components container when there is one; the base Dispose handles the form
        /// and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and wires the designer events. The editors of the top band, the
        /// offer and the filters are not placed in their panels here; ConfigurarUi moves them into
        /// flow bands. Later controls in Controls.AddRange dock first, so pnlTop, gcOferta and
        /// gcFiltros stack at the top, lblStats docks at the bottom and split fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            pnlTop = new PanelControl();
            lueOferta = new LookUpEdit();
            btnNueva = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnEliminar = new SimpleButton();
            btnCerrar = new SimpleButton();
            btnVerDatos = new SimpleButton();
            btnVerFiltros = new SimpleButton();
            gcOferta = new GroupControl();
            txtNombre = new TextEdit();
            chkActivo = new CheckEdit();
            rgTipoDescuento = new RadioGroup();
            chkRespetaPrecioMejor = new CheckEdit();
            spnDescuento = new SpinEdit();
            lblPct = new LabelControl();
            rgVigencia = new RadioGroup();
            dtpFechaInicio = new DateEdit();
            tmeHoraInicio = new TimeEdit();
            tmeHoraFin = new TimeEdit();
            dtpFechaFin = new DateEdit();
            spnCantidadLimite = new SpinEdit();
            lblVendidasValor = new LabelControl();
            gcFiltros = new GroupControl();
            lkpFamilia = new LookUpEdit();
            lkpSubfamilia = new LookUpEdit();
            lkpCategoria = new LookUpEdit();
            lkpProveedor = new LookUpEdit();
            txtBuscar = new TextEdit();
            btnBuscar = new SimpleButton();
            split = new SplitContainerControl();
            gcDisponibles = new GroupControl();
            gridDisponibles = new DevExpress.XtraGrid.GridControl();
            gridViewDisp = new GridView();
            pnlTransfer = new PanelControl();
            btnAgregar = new SimpleButton();
            btnQuitar = new SimpleButton();
            gcDetalle = new GroupControl();
            gridDetalle = new DevExpress.XtraGrid.GridControl();
            gridViewDetalle = new GridView();
            lblStats = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)pnlTop).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueOferta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gcOferta).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgTipoDescuento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkRespetaPrecioMejor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnDescuento.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgVigencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtpFechaInicio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tmeHoraInicio.Properties).BeginInit();
            tmeHoraInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            ((System.ComponentModel.ISupportInitialize)tmeHoraFin.Properties).BeginInit();
            tmeHoraFin.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            ((System.ComponentModel.ISupportInitialize)dtpFechaFin.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadLimite.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gcFiltros).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpProveedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)split).BeginInit();
            split.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gcDisponibles).BeginInit();
            gcDisponibles.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridDisponibles).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDisp).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pnlTransfer).BeginInit();
            pnlTransfer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gcDetalle).BeginInit();
            gcDetalle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).BeginInit();
            SuspendLayout();

            // pnlTop
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 42;
            pnlTop.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;

            // lueOferta
            lueOferta.Properties.NullText = "-- Nueva oferta --";
            lueOferta.Properties.ShowHeader = false;
            lueOferta.EditValueChanged += lueOferta_EditValueChanged;
            lueOferta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            // Botones de arriba
            btnNueva.Size = new System.Drawing.Size(90, 27);
            btnNueva.Text = "Nueva";
            btnNueva.Click += btnNueva_Click;
            btnGuardar.Size = new System.Drawing.Size(90, 27);
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            btnEliminar.Size = new System.Drawing.Size(90, 27);
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += btnEliminar_Click;
            btnCerrar.Size = new System.Drawing.Size(90, 27);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            btnVerDatos.Size = new System.Drawing.Size(150, 27);
            btnVerDatos.Text = "Ocultar configuración";
            btnVerDatos.ToolTip = "Muestra u oculta la configuración de la oferta (nombre, descuento, vigencia).";
            btnVerDatos.Click += btnVerDatos_Click;
            btnVerFiltros.Size = new System.Drawing.Size(120, 27);
            btnVerFiltros.Text = "Ocultar filtros";
            btnVerFiltros.ToolTip = "Muestra u oculta los filtros de búsqueda de artículos.";
            btnVerFiltros.Click += btnVerFiltros_Click;

            // gcOferta
            gcOferta.Dock = DockStyle.Top;
            gcOferta.Height = 105;
            gcOferta.Text = "Configuración de la oferta";

            txtNombre.Size = new System.Drawing.Size(250, 20);

            chkActivo.Size = new System.Drawing.Size(70, 20);
            chkActivo.Properties.Caption = "Activo";
            chkActivo.Checked = true;

            rgTipoDescuento.Size = new System.Drawing.Size(330, 26);
            rgTipoDescuento.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem("P", "Porcentaje"));
            rgTipoDescuento.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem("M", "Monto $"));
            rgTipoDescuento.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem("N", "Nivel de precio"));
            rgTipoDescuento.Properties.Columns = 3;
            rgTipoDescuento.EditValue = "P";
            rgTipoDescuento.SelectedIndexChanged += rgTipoDescuento_SelectedIndexChanged;

            spnDescuento.Size = new System.Drawing.Size(85, 20);
            spnDescuento.Properties.IsFloatValue = true;
            spnDescuento.Properties.MinValue = 0m;
            spnDescuento.Properties.MaxValue = 100m;
            spnDescuento.Properties.Increment = 1m;
            spnDescuento.Properties.EditMask = "n2";
            spnDescuento.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lblPct.AutoSizeMode = LabelAutoSizeMode.None;
            lblPct.Size = new System.Drawing.Size(175, 20);
            lblPct.Text = "%";

            chkRespetaPrecioMejor.Size = new System.Drawing.Size(270, 20);
            chkRespetaPrecioMejor.Properties.Caption = "No cobrar más caro que su precio actual";
            chkRespetaPrecioMejor.Checked = true;
            chkRespetaPrecioMejor.ToolTip = "Marcada: si al cliente ya le tocaba un precio igual o mejor, se le respeta el suyo.\r\nSin marcar: la oferta FIJA el precio de esos días para todos, aunque a alguno le suba.";

            rgVigencia.Size = new System.Drawing.Size(230, 26);
            rgVigencia.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem("F", "Por fechas"));
            rgVigencia.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem("C", "Por cantidad"));
            rgVigencia.Properties.Columns = 2;
            rgVigencia.EditValue = "F";
            rgVigencia.SelectedIndexChanged += rgVigencia_SelectedIndexChanged;

            dtpFechaInicio.Size = new System.Drawing.Size(120, 20);
            dtpFechaInicio.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpFechaInicio.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaInicio.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtpFechaInicio.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaInicio.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtpFechaInicio.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtpFechaInicio.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dtpFechaInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            dtpFechaFin.Size = new System.Drawing.Size(120, 20);
            dtpFechaFin.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpFechaFin.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaFin.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtpFechaFin.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaFin.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtpFechaFin.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtpFechaFin.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dtpFechaFin.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            spnCantidadLimite.Size = new System.Drawing.Size(90, 20);
            spnCantidadLimite.Properties.MinValue = 1m;
            spnCantidadLimite.Properties.MaxValue = 9999999m;
            spnCantidadLimite.Properties.Increment = 1m;
            spnCantidadLimite.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lblVendidasValor.AutoSizeMode = LabelAutoSizeMode.None;
            lblVendidasValor.Size = new System.Drawing.Size(70, 20);
            lblVendidasValor.Text = "0";
            lblVendidasValor.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            lblVendidasValor.Appearance.Options.UseFont = true;

            // gcFiltros
            gcFiltros.Dock = DockStyle.Top;
            gcFiltros.Height = 95;
            gcFiltros.Text = "Filtrar artículos disponibles";

            lkpFamilia.Size = new System.Drawing.Size(150, 20);
            lkpFamilia.Properties.NullText = "-- Todas --";
            lkpFamilia.Properties.ShowHeader = false;
            lkpFamilia.EditValueChanged += lkpFamilia_EditValueChanged;
            lkpFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lkpSubfamilia.Size = new System.Drawing.Size(150, 20);
            lkpSubfamilia.Properties.NullText = "-- Todas --";
            lkpSubfamilia.Properties.ShowHeader = false;
            lkpSubfamilia.EditValueChanged += lkpFiltro_EditValueChanged;
            lkpSubfamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lkpCategoria.Size = new System.Drawing.Size(150, 20);
            lkpCategoria.Properties.NullText = "-- Todas --";
            lkpCategoria.Properties.ShowHeader = false;
            lkpCategoria.EditValueChanged += lkpFiltro_EditValueChanged;
            lkpCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lkpProveedor.Size = new System.Drawing.Size(160, 20);
            lkpProveedor.Properties.NullText = "-- Todos --";
            lkpProveedor.Properties.ShowHeader = false;
            lkpProveedor.EditValueChanged += lkpFiltro_EditValueChanged;
            lkpProveedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            txtBuscar.Size = new System.Drawing.Size(165, 20);
            txtBuscar.Properties.NullValuePrompt = "Buscar clave o nombre...";
            txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
            txtBuscar.KeyDown += txtBuscar_KeyDown;

            btnBuscar.Size = new System.Drawing.Size(80, 26);
            btnBuscar.Text = "Buscar";
            btnBuscar.Click += btnBuscar_Click;

            // split
            split.Dock = DockStyle.Fill;
            split.Horizontal = true;
            split.Panel1.Text = string.Empty;
            split.Panel2.Text = string.Empty;
            split.FixedPanel = SplitFixedPanel.None;
            split.Panel1.MinSize = 264;
            split.Panel2.MinSize = 160;

            // gcDisponibles
            gcDisponibles.Dock = DockStyle.Fill;
            gcDisponibles.Text = "Artículos disponibles";
            gridDisponibles.Dock = DockStyle.Fill;
            gridDisponibles.MainView = gridViewDisp;
            gridDisponibles.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewDisp });
            gcDisponibles.Controls.Add(gridDisponibles);
            gridViewDisp.GridControl = gridDisponibles;
            gridViewDisp.Name = "gridViewDisp";
            gridViewDisp.OptionsView.ShowGroupPanel = false;
            gridViewDisp.OptionsBehavior.Editable = false;
            gridViewDisp.OptionsSelection.MultiSelect = true;
            gridViewDisp.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;

            // pnlTransfer
            pnlTransfer.Dock = DockStyle.Right;
            pnlTransfer.Width = 104;
            pnlTransfer.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;

            btnAgregar.Size = new System.Drawing.Size(90, 30);
            btnAgregar.Anchor = AnchorStyles.None;
            btnAgregar.Text = "Agregar ▶";
            btnAgregar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            btnAgregar.Appearance.ForeColor = System.Drawing.Color.White;
            btnAgregar.Appearance.Options.UseBackColor = true;
            btnAgregar.Appearance.Options.UseForeColor = true;
            btnAgregar.Click += btnAgregar_Click;

            btnQuitar.Size = new System.Drawing.Size(90, 30);
            btnQuitar.Anchor = AnchorStyles.None;
            btnQuitar.Text = "◀ Quitar";
            btnQuitar.Click += btnQuitar_Click;

            pnlTransfer.Controls.AddRange(new Control[] { btnAgregar, btnQuitar });
            pnlTransfer.SizeChanged += pnlTransfer_SizeChanged;

            split.Panel1.Controls.Add(gcDisponibles);
            split.Panel1.Controls.Add(pnlTransfer);

            // gcDetalle
            gcDetalle.Dock = DockStyle.Fill;
            gcDetalle.Text = "Artículos en la oferta";
            gridDetalle.Dock = DockStyle.Fill;
            gridDetalle.MainView = gridViewDetalle;
            gridDetalle.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewDetalle });
            gcDetalle.Controls.Add(gridDetalle);
            gridViewDetalle.GridControl = gridDetalle;
            gridViewDetalle.Name = "gridViewDetalle";
            gridViewDetalle.OptionsView.ShowGroupPanel = false;
            gridViewDetalle.OptionsBehavior.Editable = false;
            gridViewDetalle.OptionsSelection.MultiSelect = true;
            gridViewDetalle.OptionsSelection.MultiSelectMode = GridMultiSelectMode.RowSelect;

            split.Panel2.Controls.Add(gcDetalle);

            // lblStats
            lblStats.Dock = DockStyle.Bottom;
            lblStats.Height = 20;
            lblStats.AutoSizeMode = LabelAutoSizeMode.None;
            lblStats.Padding = new Padding(8, 3, 8, 0);
            lblStats.Text = "";

            // FrmOfertas
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1192, 707);
            MinimumSize = new System.Drawing.Size(520, 360);
            WindowState = FormWindowState.Maximized;
            Controls.AddRange(new Control[] { split, lblStats, gcFiltros, gcOferta, pnlTop });
            Name = "FrmOfertas";
            Text = "Gestión de Ofertas";
            Load += FrmOfertas_Load;

            ((System.ComponentModel.ISupportInitialize)lueOferta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlTop).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgTipoDescuento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkRespetaPrecioMejor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnDescuento.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgVigencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtpFechaInicio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)tmeHoraInicio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)tmeHoraFin.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtpFechaFin.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadLimite.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gcOferta).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpProveedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gcFiltros).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDisp).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridDisponibles).EndInit();
            gcDisponibles.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gcDisponibles).EndInit();
            pnlTransfer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pnlTransfer).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
            gcDetalle.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gcDetalle).EndInit();
            split.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)split).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Centra los dos botones de transferencia dentro de su panel.</summary>
        private void CentrarBotonesTransfer()
        {
            // Nothing to place before the panel has a height.
            int alto = pnlTransfer.ClientSize.Height;
            if (alto <= 0) return;

            // 68 covers the two 30-pixel buttons plus the gap implied by the 38 offset below, and
            // Math.Max keeps at least 4 pixels at the top and 2 at the side. Example: a panel 300
            // high and 104 wide puts Agregar at (7, 116) and Quitar at (7, 154).
            int y = Math.Max(4, (alto - 68) / 2);
            int xAgregar = Math.Max(2, (pnlTransfer.ClientSize.Width - btnAgregar.Width) / 2);
            btnAgregar.Location = new System.Drawing.Point(xAgregar, y);
            btnQuitar.Location = new System.Drawing.Point(Math.Max(2, (pnlTransfer.ClientSize.Width - btnQuitar.Width) / 2), y + 38);
        }

        #endregion

        #region Designer-like (plegadores + reacomodo + cableado de cambios)

        // =================================================================================
        // PLEGADORES + REACOMODO + CABLEADO DE CAMBIOS
        //
        // Los cambios sin guardar se detectan, y antes de tirar la captura o cerrar se
        // pregunta SÍ/NO/CANCELAR.
        // =================================================================================
        // Dimensiones para el acomodo
        private const int CuerpoMinimo = 240;             // piso vertical del cuerpo de artículos
        /// <summary>
        /// Below this client width the transfer column narrows; AcomodarPorAncho compares the width
        /// against it.
        /// </summary>
        private const int AnchoApretado = 780;            // bajo este ancho se angosta la transferencia
        private const int Histeresis = 48;


        // ---------- Cableado de cambios y guardado al salir ----------

        private void MarcarCambio()
        {
            // Changes raised while the form fills itself are ignored.
            if (_cargando) return;
            _hayCambios = true;
        }

        /// <summary>
        /// ¿El doble clic cayó sobre un renglón de la cuadrícula? Sobre rejilla vacía no se hace
        /// nada.
        /// </summary>
        private static bool EnRenglon(GridView vista)
        {
            var dc = vista.GridControl;
            if (dc == null) return false;
            // Uses the current mouse position converted to grid coordinates; group rows and other
            // negative handles do not count as rows.
            var hit = vista.CalcHitInfo(dc.PointToClient(Control.MousePosition));
            return hit.InRow && hit.RowHandle >= 0;
        }

        /// <summary>
        /// Pregunta qué hacer con los cambios SIN GUARDAR antes de seguir, diciendo cuántos
        /// renglones tiene la oferta.
        /// <para>
        /// true = se puede seguir (se guardó o se descartó a conciencia);
        /// false = cancelado y se queda.
        /// </para>
        /// </summary>
        private bool ResolverCambiosPendientes(string queSeVaAHacer)
        {
            // Nothing pending means nothing to ask.
            if (_hayCambios == false) return true;

            // The count shown is all detail rows, grouping rows included.
            var r = XtraMessageBox.Show(
                $"La oferta tiene cambios sin guardar (quedaría con {_dtDetalle.Rows.Count} artículo(s)).\n\n"
                + $"¿Guardar antes de {queSeVaAHacer}?\n\n"
                + "Sí = guardar y continuar   ·   No = descartar los cambios   ·   Cancelar = quedarse aquí",
                "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button3);   // Cancelar por defecto: estorbar cuesta poco, perder cuesta todo

            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.No)
            {
                // No discards the edits: the flag and the message are cleared so the caller can go
                // on and replace the detail.
                _hayCambios = false;
                _ultimoMovimiento = string.Empty;
                return true;
            }
            // Yes returns the save result, so a failed validation keeps the cashier here with the
            // edits intact.
            return GuardarOferta();
        }

        /// <summary>
        /// Deja el combo señalando la oferta que sigue abierta, sin disparar su carga.
        /// </summary>
        private void RestaurarSeleccionDeOferta()
        {
            _cargando = true;
            // Set under _cargando so putting back the previous value does not trigger a load.
            try { lueOferta.EditValue = _idOfertaActual.HasValue ? _idOfertaActual.Value : (object)null; }
            finally { _cargando = false; }
        }

        /// <summary>
        /// Un cierre con cambios pendientes pregunta antes; si se cancela, la forma no se cierra.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancel or a failed save keeps the form open; base.OnFormClosing then raises
            // FormClosing with Cancel already set.
            if (_hayCambios && !ResolverCambiosPendientes("cerrar"))
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        #endregion

        #region Designer-like (reacomodo de las bandas de gcOferta y gcFiltros)

        // =================================================================================
        // PLEGADO DE LOS GRUPOS Y REACOMODO
        // =================================================================================
        private void btnVerDatos_Click(object sender, EventArgs e)
        {
            if (plegadoOferta == null) return;
            _plegadoManualOferta = true;             // el cajero mandó acá: no se toca solo
            plegadoOferta.Plegado = !plegadoOferta.Plegado;
            SincronizarBotones();
        }

        private void btnVerFiltros_Click(object sender, EventArgs e)
        {
            if (plegadoFiltros == null) return;
            // Same for the filters: a manual toggle stops automatic folding of this group.
            _plegadoManualFiltros = true;
            plegadoFiltros.Plegado = !plegadoFiltros.Plegado;
            SincronizarBotones();
        }

        /// <summary>Sincroniza el texto de ambos botones con el estado real de cada tira.</summary>
        private void SincronizarBotones()
        {
            // Changing a button text can cause a layout pass, and this flag keeps AcomodarPorAlto
            // from running during it.
            _acomodando = true;
            try
            {
                if (plegadoOferta != null) btnVerDatos.Text = plegadoOferta.Plegado ? "Ver configuración" : "Ocultar configuración";
                if (plegadoFiltros != null) btnVerFiltros.Text = plegadoFiltros.Plegado ? "Ver filtros" : "Ocultar filtros";
            }
            finally { _acomodando = false; }
        }

        /// <summary>
        /// Pliega/expande cada grupo según el alto libre para los artículos. Los filtros se
        /// pliegan cuando no caben los dos grupos abiertos; la configuración, cuando ni sola cabe.
        /// </summary>
        private void AcomodarPorAlto()
        {
            // Skipped during its own changes, before ConfigurarUi has run, and while the form has
            // no height.
            if (_acomodando || plegadoOferta == null || plegadoFiltros == null) return;
            if (ClientSize.Height <= 0) return;

            // Se recuerda el alto real que tuvo cada grupo cuando NO estaba plegado, para
            // reservarle su sitio al acomodar.
            if (!plegadoOferta.Plegado && gcOferta.Height > 1) _altoOfertaAbierto = gcOferta.Height;
            if (!plegadoFiltros.Plegado && gcFiltros.Height > 1) _altoFiltrosAbierto = gcFiltros.Height;

            // Example: a client height of 700 with a 42-pixel top and a 20-pixel status bar
            // reserves 62. With open heights of 105 and 95, 438 pixels remain with both groups
            // open and 533 with only the configuration, so both stay open. At a height of 500 only
            // 238 remain, so the filters fold.
            int reservado = Math.Max(0, pnlTop.Height) + Math.Max(0, lblStats.Height);
            // Disponible con los DOS grupos abiertos.
            int libreCon2 = ClientSize.Height - reservado - _altoOfertaAbierto - _altoFiltrosAbierto;
            // Disponible con solo la configuración abierta.
            int libreSinFiltros = ClientSize.Height - reservado - _altoOfertaAbierto;

            _acomodando = true;
            try
            {
                // Un grupo plegado solo se vuelve a abrir con más holgura (288) que la que hace
                // falta para plegarlo, así no aletea. Se colapsa PRIMERO el grupo de FILTROS y
                // solo después la CONFIGURACIÓN de la oferta.
                if (!_plegadoManualFiltros)
                    plegadoFiltros.Plegado = libreCon2 < (plegadoFiltros.Plegado ? 288 : CuerpoMinimo);
                // A group folds below CuerpoMinimo but reopens only at 288. In the example above,
                // folded filters reopen once the space with both groups open reaches 288, which is
                // at a client height of 550. A group the cashier toggled by hand is never changed
                // here.
                if (!_plegadoManualOferta)
                    plegadoOferta.Plegado = libreSinFiltros < (plegadoOferta.Plegado ? 288 : CuerpoMinimo);
            }
            finally { _acomodando = false; }
            // The button texts follow whatever state the groups ended in.
            SincronizarBotones();
        }

        /// <summary>
        /// Bajo <see cref="AnchoApretado"/> la columna de transferencia se angosta a 46 px y sus
        /// botones quedan solo con la flecha; arriba de ese ancho vuelve a 104 px.
        /// </summary>
        private void AcomodarPorAncho()
        {
            if (pnlTransfer == null || btnAgregar == null || btnQuitar == null) return;

            // Nothing changes until the width crosses AnchoApretado in either direction, so
            // ordinary resizes do no work here.
            bool apretado = ClientSize.Width < AnchoApretado;
            if (_transferAcomodado && apretado == _transferApretado) return;
            _transferAcomodado = true;
            _transferApretado = apretado;

            pnlTransfer.Width = apretado ? 46 : 104;
            // The left pane's minimum follows the column width: 104 + 160 = 264, which is the
            // designer value, or 46 + 160 = 206 when narrow.
            if (split != null) split.Panel1.MinSize = pnlTransfer.Width + 160;

            btnAgregar.Size = new System.Drawing.Size(apretado ? 38 : 90, 30);
            btnQuitar.Size = new System.Drawing.Size(apretado ? 38 : 90, 30);
            btnAgregar.Text = apretado ? "▶" : "Agregar ▶";
            btnQuitar.Text = apretado ? "◀" : "◀ Quitar";
            // The tooltips keep the actions clear when the buttons show only arrows.
            btnAgregar.ToolTip = "Agrega a la oferta los artículos seleccionados (o doble clic sobre uno).";
            btnQuitar.ToolTip = "Quita de la oferta los artículos seleccionados (o Supr, o doble clic sobre uno).";
            CentrarBotonesTransfer();
        }

        /// <summary>
        /// La primera vez que el split tiene tamaño, se reparte a la mitad de su ancho real.
        /// </summary>
        private void RepartirSplit()
        {
            // Runs only once, and only when the split has a width, so later splitter moves by the
            // user are kept.
            if (_splitRepartido || split == null || split.Width <= 0) return;
            _splitRepartido = true;
            split.SplitterPosition = split.Width / 2;
        }

        /// <summary>Acomoda en cada pasada de layout: el ancho primero y después el alto.</summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Width before height: the transfer column and the splitter are settled before
            // AcomodarPorAlto decides what to fold.
            RepartirSplit();
            AcomodarPorAncho();
            AcomodarPorAlto();
        }

        #endregion

        #region Designer-like (cableado de detección de cambios y atajos de teclado)

        private bool _edicionCableada;

        /// <summary>
        /// Cuelga UNA sola vez los avisos de cambio del encabezado, la búsqueda en las
        /// cuadrículas y los gestos de doble clic y Supr.
        /// </summary>
        private void CablearEdicion()
        {
            // Guard so the handlers are attached only once; a second attachment would run each
            // handler twice.
            if (_edicionCableada) return;
            _edicionCableada = true;

            // Header edits mark the offer as changed through CampoEditado, and MarcarCambio
            // ignores them during loads.
            txtNombre.EditValueChanged += CampoEditado;
            chkActivo.CheckedChanged += CampoEditado;
            rgTipoDescuento.SelectedIndexChanged += CampoEditado;
            chkRespetaPrecioMejor.CheckedChanged += CampoEditado;
            spnDescuento.EditValueChanged += CampoEditado;
            rgVigencia.SelectedIndexChanged += CampoEditado;
            dtpFechaInicio.EditValueChanged += CampoEditado;
            dtpFechaFin.EditValueChanged += CampoEditado;
            spnCantidadLimite.EditValueChanged += CampoEditado;

            // GridViewHelper.AplicarBusqueda sets up search on the detail grid, while the
            // available grid uses the built-in find panel.
            Reportes.GridViewHelper.AplicarBusqueda(gridViewDetalle);

            // Panel de búsqueda dentro de la cuadrícula de disponibles.
            gridViewDisp.OptionsFind.AllowFindPanel = true;

            // Doble clic sobre un renglón con dato ⇒ acción directa; sobre rejilla vacía no pasa nada.
            gridViewDetalle.DoubleClick += (s, e) => { if (EnRenglon(gridViewDetalle)) QuitarSeleccionDetalle(); };
            // Double-click and Delete call the same methods as the buttons, so the read-only guard
            // applies to them as well.
            gridViewDisp.DoubleClick += (s, e) => { if (EnRenglon(gridViewDisp)) AgregarSeleccionDisponibles(); };

            gridViewDetalle.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Delete) return;
                // Handled stops the grid from processing Delete itself.
                e.Handled = true;
                QuitarSeleccionDetalle();
            };

            // La etiqueta del detalle promete el atajo y el gesto
            gcDetalle.Text = "Artículos en la oferta  (Supr o doble clic para quitar)";
        }

        /// <summary>
        /// Shared handler for every header editor wired in CablearEdicion.
        /// </summary>
        private void CampoEditado(object sender, EventArgs e)
        {
            MarcarCambio();
        }

        #endregion
    }
}
