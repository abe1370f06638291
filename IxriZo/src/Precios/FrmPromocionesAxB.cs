/*
 * Edits one A×B promotion at a time and keeps every change in memory until Guardar passes the
 * header, articles, group rules, scope and price levels to PromocionesAxBService.GuardarConDetalle
 * in one call. The working contents live in the DataTable _dtDetalle. Each row is either a single
 * article (IdArticulo > 0) or a group rule (non-empty Ambito). LimpiarFormulario, CargarPromocion
 * and RecargarDetalleDesdeBase rebuild that table, and the add, remove and group actions change it
 * and set _hayCambios. Code that writes to controls raises _cargando so the edit handlers ignore
 * those writes. OnLayout folds the boxes and narrows the transfer buttons based on the client
 * size.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Ventas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Precios
{
    /// <summary>
    /// Formulario de ALTA/EDICIÓN de promociones A×B
    /// (llevas A piezas, pagas B, menos que A; se regala la más barata).
    ///
    /// Los botones Agregar/Quitar/Nueva y los filtros son locales; lo ÚNICO
    /// que guarda a base es "Guardar" — cabecera + artículos + grupos +
    /// tiendas + niveles, todo o nada.
    /// Siempre se avisa de los cambios sin guardar (barra de estado,
    /// recordatorio al cambiar de promoción, empezar una nueva o cerrar):
    /// no se guarda en silencio.
    /// </summary>
    public partial class FrmPromocionesAxB : XtraForm
    {
        // ── Controles ──
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Controls created in InitializeComponent; ConfigurarUi later places most of them inside
        /// reflowing bands, which is why none of them gets a Location there.
        /// </summary>
        private PanelControl pnlTop;
        private LookUpEdit luePromocion;
        private SimpleButton btnNueva;
        private SimpleButton btnGuardar;
        private SimpleButton btnEliminar;
        private SimpleButton btnCerrar;
        /// <summary>
        /// Toggles the configuration box; its caption follows the fold state through
        /// SincronizarBotones.
        /// </summary>
        private SimpleButton btnVerDatos;
        private SimpleButton btnVerFiltros;
        private GroupControl gcPromocion;
        private TextEdit txtNombre;
        private CheckEdit chkActivo;
        private SpinEdit spnCantidadA;
        private SpinEdit spnCantidadB;
        /// <summary>
        /// Shows A minus B and is written only by ActualizarRegaladas.
        /// </summary>
        private LabelControl lblRegaladas;
        private RadioGroup rgVigencia;
        private DateEdit dtpFechaInicio;
        private DateEdit dtpFechaFin;
        private SpinEdit spnCantidadLimite;
        /// <summary>
        /// Usage count read from the database; shown only for count-based vigencia and never edited
        /// here.
        /// </summary>
        private LabelControl lblVecesUsada;
        private LabelControl lblArts;
        private LabelControl lblUnid;
        private GroupControl gcFiltros;
        private LookUpEdit lkpFamilia;
        private LookUpEdit lkpSubfamilia;
        private LookUpEdit lkpCategoria;
        private LookUpEdit lkpProveedor;
        private TextEdit txtBuscar;
        private SimpleButton btnBuscar;
        private SplitContainerControl split;
        private GroupControl gcDisponibles;
        private GridControl gridDisponibles;
        /// <summary>
        /// Multi-select by row, so Agregar can copy several articles at once.
        /// </summary>
        private GridView gridViewDisp;
        private PanelControl pnlTransfer;
        private SimpleButton btnAgregar;
        private SimpleButton btnQuitar;
        private GroupControl gcDetalle;
        private GridControl gridDetalle;
        private GridView gridViewDetalle;
        private LabelControl lblStats;

        // ── Bandas que reacomodan los campos según el ancho ──
        private FlowLayoutPanel bandaTop;
        /// <summary>
        /// Also receives the "Dónde aplica…" button at load, so disabling this band in
        /// AplicarSoloLectura disables the scope dialog too.
        /// </summary>
        private FlowLayoutPanel bandaPromocion;
        private FlowLayoutPanel bandaFiltros;
        /// <summary>
        /// Fold handles returned by UiReflujo.EnContenedor. They are null until ConfigurarUi runs,
        /// and a layout pass can happen before that, so every method that uses them checks for null
        /// first.
        /// </summary>
        private UiReflujo.BandaAcoplada plegadoPromocion;
        private UiReflujo.BandaAcoplada plegadoFiltros;
        /// <summary>
        /// Cells swapped by AplicarVisibilidadVigencia: the date pair shows for vigencia "F", and
        /// the limit and usage pair for "C".
        /// </summary>
        private UiReflujo.CampoPanel celdaDesde;
        private UiReflujo.CampoPanel celdaHasta;
        private UiReflujo.CampoPanel celdaLimite;
        private UiReflujo.CampoPanel celdaUsadas;

        // ── Promoción en pantalla ──
        private int? _idPromocionActual;
        /// <summary>
        /// Raised while code writes to controls. luePromocion_EditValueChanged,
        /// spnCantidades_EditValueChanged and MarcarCambio return early while it is set, so loading
        /// a promotion neither triggers another load nor counts as an edit.
        /// </summary>
        private bool _cargando;
        private bool _botonAlcanceInit;
        private string _motivoSoloLectura;   // null = se puede editar
        private SimpleButton _btnAlcance;

        // ── Cambios sin guardar ──
        private bool _hayCambios;          // hay cambios que GUARDAR todavía
        // ── Edición: los eventos de cambio se cablean una sola vez ──
        private bool _edicionCableada;
        // Cuerpo visible mínimo del formulario (grilla + split).
        private const int CuerpoMinimo = 240;
        // Ancho apretado para elegir entre Agregar/Quitar (anchos) y ▶/◀ (angostos).
        private const int AnchoApretado = 780;
        // Histéresis del plegado automático: no re-decidir por pocos píxeles.
        private const int Histeresis = 48;
        // Si el operador plegó a mano un recuadro, el acomodador lo respeta.
        private bool _plegadoManualPromocion;
        private bool _plegadoManualFiltros;
        private bool _acomodando;                // evita re-decidir mientras se acomoda (sin bucle)
        private bool _transferAcomodado;         // last horizontal state already applied?
        /// <summary>
        /// Width state last applied by AcomodarPorAncho; together with _transferAcomodado it lets
        /// that method redo the buttons only when the width crosses AnchoApretado.
        /// </summary>
        private bool _transferApretado;
        /// <summary>
        /// Set once RepartirSplit has centered the divider, so later layout passes keep whatever
        /// position the operator drags it to.
        /// </summary>
        private bool _splitRepartido;
        // ── Agrupador de artículos (Promo 3x2 + Acumulativa por TIPO) ──
        // El MISMO principio que todo el juego de venta: cualquiera de los
        // artículos cuenta igual.
        //   · artículo concreto (IdArticulo > 0, Ambito vacío) → cuenta él solo,
        //     como hasta hoy;
        //   · grupo (Ambito Familia/Subfamilia/Categoria/Tipo) → cuenta CUALQUIER
        //     artículo del grupo, EN VIVO (alta nueva incluida).
        private const string ColAmbito = "Ambito";
        /// <summary>
        /// IdAmbito holds the family, subfamily or category id and stays 0 for Tipo rules. Texto
        /// holds the Tipo text and stays empty for the other scopes; AgregarReglaAlDetalle writes
        /// them that way.
        /// </summary>
        private const string ColIdAmbito = "IdAmbito";
        private const string ColTexto = "Texto";
        /// <summary>
        /// Created in InicializarAgrupacion rather than with the other controls, which is why
        /// TipoFiltro tolerates it being null.
        /// </summary>
        private ComboBoxEdit _cmbTipo;
        private bool _agrupacionInit;
        /// <summary>
        /// Kept so AplicarSoloLectura can disable it, because it sits in the filter band, which
        /// stays enabled in read-only mode.
        /// </summary>
        private SimpleButton _btnGrupoCompleto;
        /// <summary>
        /// Working copy of the promotion bound to gridDetalle. It is replaced with a new table, not
        /// cleared, on every load, so gridDetalle.DataSource has to be reassigned after each
        /// replacement.
        /// </summary>
        private DataTable _dtDetalle = new DataTable();
        /// <summary>
        /// The columns are built once; later calls to ConfigurarGridDisponibles and
        /// ConfigurarGridDetalle do nothing, so the field names must match every table bound
        /// afterwards.
        /// </summary>
        private bool _gridDispConfigurado;
        private bool _gridDetConfigurado;
        // Columnas de la grilla de disponibles (detectadas para no
        // reventar en bases de esquema distinto).
        private string _colSku = "Clave";
        /// <summary>
        /// Replaced at load by DetectarColumna. These values are written into the SQL text of
        /// CargarArticulosDisponibles as column names.
        /// </summary>
        private string _colNombre = "Descripcion";
        private string _colPrecio = "PrecioBase";

        // ── Dónde aplica la promoción (tiendas, almacenes, niveles de precio) ──
        // Sin marcar nada = aplica en todas.
        private List<int> _alcanceTiendas = new List<int>();
        private List<int> _alcanceAlmacenes = new List<int>();
        private List<int> _alcanceNiveles = new List<int>();
        /// <summary>
        /// Starts as SinRestriccion until Load reads AlcancePromocionesRepo.UsuarioActual(). It is
        /// passed to every scope check, to the save and to the delete.
        /// </summary>
        private IxriZo.Core.Franquicias.UsuarioPromociones _usuario = IxriZo.Core.Franquicias.UsuarioPromociones.SinRestriccion;

        // Último movimiento local (agregar/quitar/grupo) — para la barra de estado.
        private string _ultimoMovimiento = string.Empty;

        // Alto de cada recuadro cuando está desplegado (para decidir el plegado).
        private int _altoPromocionAbierto = 105;
        /// <summary>
        /// These defaults match the box heights set in InitializeComponent; AcomodarPorAlto
        /// replaces them with the real heights whenever a box is open.
        /// </summary>
        private int _altoFiltrosAbierto = 95;

        /// <summary>
        /// ConfigurarUi needs the controls InitializeComponent creates; all database work waits for
        /// Load.
        /// </summary>
        public FrmPromocionesAxB()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Keeps Agregar and Quitar centered whenever the transfer panel is resized, including when
        /// AcomodarPorAncho narrows it.
        /// </summary>
        private void pnlTransfer_SizeChanged(object sender, EventArgs e)
        {
            CentrarBotonesTransfer();
        }

        /// <summary>
        /// Wraps the controls in UiReflujo bands so fields can wrap onto new rows on narrow
        /// screens. bandaTop goes into pnlTop, and the promotion and filter bands go into foldable
        /// containers whose handles drive the fold buttons and AcomodarPorAlto.
        /// </summary>
        private void ConfigurarUi()
        {
            IxriZo.Ventas.TemaTouch.AccionPrincipal(btnGuardar);
            IxriZo.Ventas.TemaTouch.AccionPeligrosa(btnEliminar);

            // A wider left margin sets Cerrar and the fold toggles apart from the edit actions.
            var celdaCerrar = UiReflujo.CampoSuelto(btnCerrar, 0, 26);
            celdaCerrar.Margin = new Padding(24, 3, 12, 3);
            var celdaVerDatos = UiReflujo.CampoSuelto(btnVerDatos, 0, 26);
            celdaVerDatos.Margin = new Padding(24, 3, 6, 3);

            bandaTop = UiReflujo.Banda(new Control[]
            {
                UiReflujo.Campo("Promoción:", luePromocion, 300, 66, 26),
                UiReflujo.CampoSuelto(btnNueva, 0, 26),
                UiReflujo.CampoSuelto(btnGuardar, 0, 26),
                UiReflujo.CampoSuelto(btnEliminar, 0, 26),
                celdaCerrar,
                celdaVerDatos,
                UiReflujo.CampoSuelto(btnVerFiltros, 0, 26)
            });
            UiReflujo.EnContenedor(pnlTop, bandaTop);

            celdaDesde = UiReflujo.Campo("Desde:", dtpFechaInicio, 120, 50, 26);
            celdaHasta = UiReflujo.Campo("Hasta:", dtpFechaFin, 120, 50, 26);
            celdaLimite = UiReflujo.Campo("Límite (veces):", spnCantidadLimite, 90, 88, 26);
            celdaUsadas = UiReflujo.CampoMulti("Usadas:", 52, new Control[] { lblVecesUsada });
            // Hidden at start because the default vigencia is "F"; AplicarVisibilidadVigencia
            // switches them later.
            celdaLimite.Visible = false;
            celdaUsadas.Visible = false;

            bandaPromocion = UiReflujo.Banda(new Control[]
            {
                UiReflujo.Campo("Nombre:", txtNombre, 300, 78, 26),
                UiReflujo.CampoSuelto(chkActivo, 0, 26),
                UiReflujo.CampoMulti("Al llevar:", 62, new Control[] { spnCantidadA, lblArts, spnCantidadB }),
                UiReflujo.CampoMulti("Se regalan:", 72, new Control[] { lblRegaladas, lblUnid }),
                UiReflujo.Campo("Vigencia:", rgVigencia, 230, 78, 26),
                celdaDesde,
                celdaHasta,
                celdaLimite,
                celdaUsadas
            });
            plegadoPromocion = UiReflujo.EnContenedor(gcPromocion, bandaPromocion);

            bandaFiltros = UiReflujo.Banda(new Control[]
            {
                UiReflujo.Campo("Familia:", lkpFamilia, 150, 58, 26),
                UiReflujo.Campo("Subfamilia:", lkpSubfamilia, 150, 72, 26),
                UiReflujo.Campo("Categoría:", lkpCategoria, 150, 66, 26),
                UiReflujo.Campo("Proveedor:", lkpProveedor, 160, 68, 26),
                UiReflujo.CampoMulti(string.Empty, 0, new Control[] { txtBuscar, btnBuscar })
            });
            plegadoFiltros = UiReflujo.EnContenedor(gcFiltros, bandaFiltros);

            UiReflujo.ScrollCuandoNoCabe(this, CuerpoMinimo);
        }

        /// <summary>
        /// Order matters here. Tables are ensured before any query runs. Article column names are
        /// detected before any SQL is built. The user is read before the list is narrowed to what
        /// they may see. The scope and group buttons join their bands before LimpiarFormulario
        /// applies the read-only state.
        /// </summary>
        private void FrmPromocionesAxB_Load(object sender, EventArgs e)
        {
            PromocionesAxBSchemaHelper.AsegurarTablas();
            // Example: if Articulos has Codigo but no Clave, _colSku becomes "Codigo"; if no
            // candidate exists or the query fails, the first candidate is kept.
            _colSku = DetectarColumna("Articulos", "Clave", "Codigo", "SKU");
            _colNombre = DetectarColumna("Articulos", "Descripcion", "Nombre");
            _colPrecio = DetectarColumna("Articulos", "PrecioBase", "PrecioVenta", "Precio");
            _usuario = AlcancePromocionesRepo.UsuarioActual();
            CargarFiltros();
            InicializarBotonAlcancePromo();
            InicializarAgrupacion();
            ConfigurarGridDisponibles();
            ConfigurarGridDetalle();
            CablearEdicion();
            RefrescarListaPromociones();
            // Starts on a blank promotion; the lookup is empty after the refresh because
            // _idPromocionActual is still null.
            LimpiarFormulario();
            SincronizarBotones();
        }

        // ══════════════════════════════════════════════════════════════
        //  Agrupador de artículos
        // ══════════════════════════════════════════════════════════════

        private void InicializarAgrupacion()
        {
            // Guard so the Tipo combo and the group button are added to bandaFiltros only once.
            if (_agrupacionInit)
            {
                return;
            }
            _agrupacionInit = true;

            _cmbTipo = new ComboBoxEdit { Name = "cmbTipo" };
            _cmbTipo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbTipo.Properties.Items.Add(string.Empty);
            _cmbTipo.Properties.NullValuePrompt = "(Todos)";
            _cmbTipo.Properties.NullValuePromptShowForEmptyValue = true;
            // The list holds the Tipo texts already captured on articles and is read only here, so
            // types added later appear only after the form is opened again.
            foreach (string tipo in AgrupadorArticulosRepo.TiposCapturados())
            {
                _cmbTipo.Properties.Items.Add(tipo);
            }
            // Changing the Tipo refilters the available grid at once, while the search box waits
            // for Enter or Buscar.
            _cmbTipo.SelectedIndexChanged += (_, _) => CargarArticulosDisponibles();
            _cmbTipo.ToolTip = "Tipo del artículo (texto de su ficha). Filtra los disponibles y se puede agregar completo.";

            var btnGrupo = new SimpleButton { Text = "★ Grupo completo…", Size = new Size(140, 26) };
            btnGrupo.ToolTip = "Agrega a la promoción, COMPLETA, la familia, subfamilia, categoría o tipo puesta en los filtros: sus artículos de hoy y los que se den de alta después. Cualquiera de ellos cuenta igual para el juego.";
            btnGrupo.Click += (_, _) => AgregarAgrupacionCompleta();
            _btnGrupoCompleto = btnGrupo;

            // Appended after the other fields, so Tipo and the group button come last in the
            // filter band.
            bandaFiltros.Controls.Add(UiReflujo.Campo("Tipo:", _cmbTipo, 130, 40, 26));
            bandaFiltros.Controls.Add(UiReflujo.CampoSuelto(btnGrupo, 0, 26));
        }

        /// <summary>
        /// Returns the trimmed Tipo, or an empty string when the combo is missing, empty or holds a
        /// non-string value; empty means no Tipo filter.
        /// </summary>
        private string TipoFiltro()
        {
            return ((_cmbTipo?.EditValue as string) ?? string.Empty).Trim();
        }

        /// <summary>
        /// Makes any detail table, whether built here or returned by ObtenerDetalle, carry the
        /// three grouping columns. It then replaces DBNull in existing rows with empty text or 0,
        /// so EsRegla and the id filters read them as plain article rows.
        /// </summary>
        private static void AsegurarColumnasAgrupacion(DataTable dt)
        {
            if (!dt.Columns.Contains(ColAmbito))
            {
                // DefaultValue also covers rows later added by position with only five values, so
                // a newly added article never looks like a rule.
                dt.Columns.Add(ColAmbito, typeof(string)).DefaultValue = string.Empty;
            }
            if (!dt.Columns.Contains(ColIdAmbito))
            {
                dt.Columns.Add(ColIdAmbito, typeof(int)).DefaultValue = 0;
            }
            if (!dt.Columns.Contains(ColTexto))
            {
                dt.Columns.Add(ColTexto, typeof(string)).DefaultValue = string.Empty;
            }
            foreach (DataRow fila in dt.Rows)
            {
                if (fila[ColAmbito] is DBNull)
                {
                    fila[ColAmbito] = string.Empty;
                }
                if (fila[ColIdAmbito] is DBNull)
                {
                    fila[ColIdAmbito] = 0;
                }
                if (fila[ColTexto] is DBNull)
                {
                    fila[ColTexto] = string.Empty;
                }
            }
        }

        /// <summary>
        /// A row is a group rule exactly when the Ambito column exists and holds non-empty text; a
        /// table without the column has no rules.
        /// </summary>
        private static bool EsRegla(DataRow r)
        {
            return r.Table.Columns.Contains(ColAmbito)
                && !(r[ColAmbito] is DBNull)
                && !string.IsNullOrEmpty(r[ColAmbito].ToString());
        }

        /// <summary>
        /// Article ids for the save and the stats. Rule rows and ids of 0 or less are dropped and
        /// repeats collapse, so two rows for id 15 count once.
        /// </summary>
        private List<int> IdsArticulosDelDetalle()
        {
            return _dtDetalle.Rows.Cast<DataRow>()
                .Where(r => !EsRegla(r) && !(r["IdArticulo"] is DBNull))
                .Select(r => Convert.ToInt32(r["IdArticulo"]))
                .Where(i => i > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Turns rule rows into VolumenAgrupado.Miembro values for the save and for the duplicate
        /// check. The promotion id is 0 when unsaved, and an IdAmbito of 0 becomes null, as it does
        /// for Tipo rules.
        /// </summary>
        private List<VolumenAgrupado.Miembro> ReglasDelDetalle()
        {
            return _dtDetalle.Rows.Cast<DataRow>()
                .Where(EsRegla)
                .Select(r => new VolumenAgrupado.Miembro(
                    _idPromocionActual.GetValueOrDefault(),
                    r[ColAmbito].ToString(),
                    !(r[ColIdAmbito] is DBNull) && Convert.ToInt32(r[ColIdAmbito]) > 0
                        ? Convert.ToInt32(r[ColIdAmbito])
                        : (int?)null,
                    r[ColTexto] is DBNull ? null : r[ColTexto].ToString()))
                .ToList();
        }

        /// <summary>
        /// Puts a promotion's saved group rules back on top of the article rows. Callers run it
        /// right after replacing _dtDetalle; without it the rules would vanish from the grid and
        /// from the next save, which reads them from this table.
        /// </summary>
        private void AgregarAgrupacionesAlDetalle(int idPromocion)
        {
            AsegurarColumnasAgrupacion(_dtDetalle);
            List<VolumenAgrupado.Miembro> grupos = PromocionesAxBService.ObtenerAgrupaciones(idPromocion);
            if (grupos.Count == 0)
            {
                return;
            }
            // Names are looked up by (Ambito, id); a missing or empty name is shown as "#" plus
            // the id, e.g. "#12".
            var nombres = AgrupadorArticulosRepo.Nombres();
            // Cada grupo se inserta arriba: se recorren al revés para conservar su orden.
            for (int i = grupos.Count - 1; i >= 0; i--)
            {
                VolumenAgrupado.Miembro grupo = grupos[i];
                string nombre;
                // A Tipo group has no id, so its text serves as its name.
                if (grupo.Ambito == "Tipo")
                {
                    nombre = grupo.Texto ?? "";
                }
                else
                {
                    nombre = nombres.TryGetValue((grupo.Ambito, grupo.IdAmbito.GetValueOrDefault()), out string encontrado) && encontrado.Length > 0
                        ? encontrado
                        : $"#{grupo.IdAmbito}";
                }
                AgregarReglaAlDetalle(grupo.Ambito, grupo.IdAmbito.GetValueOrDefault(), grupo.Texto, nombre);
            }
        }

        /// <summary>
        /// Builds a display row for a group and inserts it at the top of the grid. An IdArticulo of
        /// 0 keeps it out of IdsArticulosDelDetalle. Clave shows a star and the scope in capitals,
        /// e.g. "★ CATEGORÍA".
        /// </summary>
        private void AgregarReglaAlDetalle(string ambito, int id, string texto, string nombre)
        {
            AsegurarColumnasAgrupacion(_dtDetalle);
            DataRow fila = _dtDetalle.NewRow();
            fila["IdDetalle"] = 0;
            fila["IdArticulo"] = 0;
            fila["Clave"] = "★ " + NombreAmbito(ambito).ToUpperInvariant();
            fila["NombreArticulo"] = nombre + " — todos sus artículos, incluidos los que se den de alta después";
            fila["PrecioVenta"] = DBNull.Value;
            fila[ColAmbito] = ambito;
            // Tipo rules store only text and the other scopes only an id, so the duplicate check
            // and ReglasDelDetalle read one field per kind.
            fila[ColIdAmbito] = ambito == "Tipo" ? 0 : id;
            // Falls back to the display name when no text is given, trimmed so " Bebidas " and
            // "Bebidas" are stored alike.
            fila[ColTexto] = ambito == "Tipo" ? (texto ?? nombre).Trim() : string.Empty;
            _dtDetalle.Rows.InsertAt(fila, 0);
        }

        /// <summary>
        /// Lower-case Spanish label for messages and the star key; any unknown scope is returned
        /// unchanged.
        /// </summary>
        private static string NombreAmbito(string ambito)
        {
            switch (ambito)
            {
                case "Familia":
                    return "familia";
                case "Subfamilia":
                    return "subfamilia";
                case "Categoria":
                    return "categoría";
                case "Tipo":
                    return "tipo";
                default:
                    return ambito;
            }
        }

        /// <summary>
        /// Turns the current filter selection into a group rule. Nothing reaches the database here:
        /// the rule joins _dtDetalle and waits for Guardar like any article.
        /// </summary>
        private void AgregarAgrupacionCompleta()
        {
            if (_motivoSoloLectura != null)
            {
                return;
            }
            // Checked before the filters are read, so the operator learns up front when this
            // database cannot store group rules.
            if (!PromocionesAxBService.HayTablaAgrupacion())
            {
                XtraMessageBox.Show(this, "Esta base todavía no tiene la tabla de promociones por agrupador (migración 1.9.320.99). Aplíquela en Administración → Verificar tablas y vuelva a intentarlo.", "Grupo completo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Candidates follow the filter order: family, subfamily, category, then Tipo. The
            // supplier filter never becomes a group.
            var opciones = new List<(string Ambito, int Id, string Nombre)>();
            // Only an int value above 0 counts as a chosen filter; a null or empty lookup adds no
            // candidate.
            if (lkpFamilia.EditValue is int idFamilia && idFamilia > 0)
            {
                opciones.Add(("Familia", idFamilia, lkpFamilia.Text));
            }
            if (lkpSubfamilia.EditValue is int idSubfamilia && idSubfamilia > 0)
            {
                opciones.Add(("Subfamilia", idSubfamilia, lkpSubfamilia.Text));
            }
            if (lkpCategoria.EditValue is int idCategoria && idCategoria > 0)
            {
                opciones.Add(("Categoria", idCategoria, lkpCategoria.Text));
            }
            string tipo = TipoFiltro();
            if (tipo.Length > 0)
            {
                opciones.Add(("Tipo", 0, tipo));
            }
            if (opciones.Count == 0)
            {
                XtraMessageBox.Show(this, "Elija primero una familia, subfamilia, categoría o tipo en los filtros de arriba: ése es el que se agrega completo a la promoción, con los artículos que tenga hoy y los que se den de alta después.", "Grupo completo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With a single candidate it is used directly; e.g. with only a family set, that
            // family is added without a question.
            var elegida = opciones[0];
            if (opciones.Count > 1)
            {
                // Items go in the same order as opciones, so SelectedIndex maps straight back to
                // the chosen tuple.
                var cmbOpciones = new ComboBoxEdit();
                cmbOpciones.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
                foreach (var opcion in opciones)
                {
                    cmbOpciones.Properties.Items.Add(NombreAmbito(opcion.Ambito) + ": " + opcion.Nombre);
                }
                cmbOpciones.SelectedIndex = 0;

                var args = new XtraInputBoxArgs();
                args.Caption = "Grupo completo";
                args.Prompt = "Hay más de un filtro puesto. ¿Cuál se agrega completo a la promoción?";
                args.Editor = cmbOpciones;
                args.DefaultResponse = cmbOpciones.EditValue;
                args.Owner = this;
                // A null result means the operator cancelled. Otherwise the choice is read from
                // the editor's SelectedIndex, not from the returned value.
                if (XtraInputBox.Show(args) == null)
                {
                    return;
                }
                int indice = cmbOpciones.SelectedIndex;
                if (indice < 0)
                {
                    return;
                }
                elegida = opciones[indice];
            }

            // The scope must match, and then the text (normalized) for Tipo or the id for the
            // other scopes; so family 4 and category 4 are different rules.
            bool yaEsta = ReglasDelDetalle().Any(r =>
                r.Ambito == elegida.Ambito
                && (elegida.Ambito == "Tipo"
                    ? VolumenAgrupado.NormalizarTexto(r.Texto) == VolumenAgrupado.NormalizarTexto(elegida.Nombre)
                    : r.IdAmbito == elegida.Id));
            if (yaEsta)
            {
                // A repeat only updates the status bar; the table and _hayCambios stay as they
                // were.
                _ultimoMovimiento = $"La {NombreAmbito(elegida.Ambito)} «{elegida.Nombre}» ya está completa en la promoción.";
                ActualizarStats();
                return;
            }

            // Text is passed only for Tipo; for the other scopes AgregarReglaAlDetalle stores the
            // id and leaves Texto empty.
            AgregarReglaAlDetalle(elegida.Ambito, elegida.Id, elegida.Ambito == "Tipo" ? elegida.Nombre : null, elegida.Nombre);
            MarcarCambio();
            CargarArticulosDisponibles();
            _ultimoMovimiento = $"Se agregó la {NombreAmbito(elegida.Ambito)} «{elegida.Nombre}» completa — falta GUARDAR.";
            ActualizarStats();
        }

        // ══════════════════════════════════════════════════════════════
        //  Dónde aplica
        // ══════════════════════════════════════════════════════════════

        private void InicializarBotonAlcancePromo()
        {
            if (_botonAlcanceInit)
            {
                return;
            }
            _botonAlcanceInit = true;

            // Added to bandaPromocion, so it is disabled along with the rest of the configuration
            // when the promotion is read-only.
            var btn = new SimpleButton { Text = "Dónde aplica…", Size = new Size(120, 26) };
            btn.ToolTip = "Tiendas, almacenes y niveles de precio donde aplica esta promoción (sin marcar = en todas).";
            _btnAlcance = btn;
            btn.Click += (_, _) =>
            {
                // No dialog opens for a read-only promotion.
                if (_motivoSoloLectura != null)
                {
                    return;
                }
                // The dialog gets the current lists and the user. Only OK replaces the lists and
                // marks the form dirty; any other result leaves both untouched.
                using (var frm = new FrmAlcanceTiendaAlmacen(_alcanceTiendas, _alcanceAlmacenes, _alcanceNiveles, _usuario))
                {
                    if (frm.ShowDialog(this) == DialogResult.OK)
                    {
                        _alcanceTiendas = frm.Tiendas;
                        _alcanceAlmacenes = frm.Almacenes;
                        _alcanceNiveles = frm.Niveles;
                        MarcarCambio();
                    }
                }
            };
            bandaPromocion.Controls.Add(UiReflujo.CampoSuelto(btn, 0, 26));
        }

        // ══════════════════════════════════════════════════════════════
        //  Lista y carga de promociones
        // ══════════════════════════════════════════════════════════════

        private void RefrescarListaPromociones()
        {
            // _cargando stops the lookup's EditValueChanged from loading or clearing a promotion
            // while its source and value are replaced.
            _cargando = true;
            try
            {
                DataTable lista;
                try
                {
                    lista = PromocionesAxBService.ObtenerPromociones();
                    // Narrows the list to promotions this user may see under the PromocionesAxB
                    // scope. This runs inside the try, so a failure here also falls back to the
                    // empty list.
                    AlcancePromocionesRepo.AcotarLista(lista, "IdPromocion", AlcancePromocionesRepo.Propiedades(TablaAlcance.PromocionesAxB, _usuario));
                }
                catch (Exception ex)
                {
                    // An empty table with the columns the lookup shows, so the binding below still
                    // works after an error.
                    lista = new DataTable();
                    lista.Columns.Add("IdPromocion", typeof(int));
                    lista.Columns.Add("Nombre", typeof(string));
                    lista.Columns.Add("CantidadA", typeof(int));
                    lista.Columns.Add("CantidadB", typeof(int));
                    ErroresUi.Mostrar(this, "FrmPromocionesAxB.RefrescarListaPromociones", "No se pudo leer la lista de promociones.", ex, null);
                }

                // When the query marks read-only rows, a text column Acceso is derived: true
                // becomes "Solo consulta", and anything else becomes an empty cell.
                if (lista.Columns.Contains("SoloLectura") && !lista.Columns.Contains("Acceso"))
                {
                    lista.Columns.Add("Acceso", typeof(string));
                    foreach (DataRow fila in lista.Rows)
                    {
                        fila["Acceso"] = fila["SoloLectura"] is bool soloLectura && soloLectura ? "Solo consulta" : "";
                    }
                }

                luePromocion.Properties.DataSource = lista;
                luePromocion.Properties.ValueMember = "IdPromocion";
                luePromocion.Properties.DisplayMember = "Nombre";
                luePromocion.Properties.Columns.Clear();
                luePromocion.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Nombre", 200));
                luePromocion.Properties.Columns.Add(new LookUpColumnInfo("CantidadA", "Lleva", 50));
                luePromocion.Properties.Columns.Add(new LookUpColumnInfo("CantidadB", "Paga", 50));
                if (lista.Columns.Contains("Acceso"))
                {
                    luePromocion.Properties.Columns.Add(new LookUpColumnInfo("Acceso", "Acceso", 90));
                }
                luePromocion.Properties.ShowHeader = true;
                // Reselects the promotion on screen, or none for a new one; no load runs because
                // _cargando is still set.
                luePromocion.EditValue = _idPromocionActual.HasValue ? (object)_idPromocionActual.Value : null;
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// Handles a pick in the lookup. The chosen value is captured before asking about pending
        /// changes, because a save in between refreshes the list and resets the lookup to the saved
        /// promotion.
        /// </summary>
        private void luePromocion_EditValueChanged(object sender, EventArgs e)
        {
            if (_cargando)
            {
                return;
            }
            object elegido = luePromocion.EditValue;
            // Cancel, or a save that fails, puts the lookup back on the promotion still on screen
            // and keeps its edits.
            if (_hayCambios && !ResolverCambiosPendientes("cambiar de promoción"))
            {
                RestaurarSeleccionDePromocion();
                return;
            }
            // Guardar pudo refrescar la lista: se vuelve a poner la elegida.
            if (!Equals(luePromocion.EditValue, elegido))
            {
                _cargando = true;
                try
                {
                    luePromocion.EditValue = elegido;
                }
                finally
                {
                    _cargando = false;
                }
            }
            // Clearing the lookup starts a new promotion.
            if (elegido == null || elegido is DBNull)
            {
                LimpiarFormulario();
                return;
            }
            // The value is parsed from its text, so both a boxed int and its text form work.
            if (int.TryParse(elegido.ToString(), out int idPromocion))
            {
                CargarPromocion(idPromocion);
            }
        }

        /// <summary>
        /// Loads in two stages. The header is read first with _cargando set. Then come the detail,
        /// groups, scope and levels, and any failure in that second stage clears the whole form
        /// rather than show a partial promotion. If no header row exists, the method returns and
        /// the fields keep what they showed.
        /// </summary>
        private void CargarPromocion(int idPromocion)
        {
            _cargando = true;
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
SELECT IdPromocion, Nombre, CantidadA, CantidadB, TipoVigencia,
       FechaInicio, FechaFin, CantidadLimite, VecesUsada, Activo
FROM   PromocionesAxB WHERE IdPromocion = @Id", cn))
                {
                    cmd.Parameters.AddWithValue("@Id", idPromocion);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (!rd.Read())
                        {
                            return;
                        }
                        // Set only once the row exists, so an id with no row never becomes
                        // current.
                        _idPromocionActual = idPromocion;
                        txtNombre.Text = rd["Nombre"].ToString();
                        spnCantidadA.Value = Convert.ToDecimal(rd["CantidadA"]);
                        spnCantidadB.Value = Convert.ToDecimal(rd["CantidadB"]);
                        chkActivo.Checked = Convert.ToBoolean(rd["Activo"]);
                        string tipoVigencia = rd["TipoVigencia"].ToString();
                        rgVigencia.EditValue = tipoVigencia;
                        // For "F" the dates are filled; any other type fills the usage limit and
                        // the count of uses instead.
                        if (tipoVigencia == "F")
                        {
                            dtpFechaInicio.EditValue = rd["FechaInicio"] is DBNull ? DBNull.Value : (object)Convert.ToDateTime(rd["FechaInicio"]);
                            dtpFechaFin.EditValue = rd["FechaFin"] is DBNull ? DBNull.Value : (object)Convert.ToDateTime(rd["FechaFin"]);
                        }
                        else
                        {
                            // A missing limit shows as 1, the spin's minimum, and a missing count
                            // of uses as 0.
                            spnCantidadLimite.Value = rd["CantidadLimite"] is DBNull ? 1m : Convert.ToDecimal(rd["CantidadLimite"]);
                            lblVecesUsada.Text = rd["VecesUsada"] is DBNull ? "0" : rd["VecesUsada"].ToString();
                        }
                    }
                }
            }
            finally
            {
                _cargando = false;
            }

            // These run after _cargando is cleared; they only refresh a label and the vigencia
            // cells from the values just loaded.
            ActualizarRegaladas();
            AplicarVisibilidadVigencia();

            try
            {
                // Replaces the working table, then puts the group rules on top from their own
                // query.
                _dtDetalle = PromocionesAxBService.ObtenerDetalle(idPromocion);
                AgregarAgrupacionesAlDetalle(idPromocion);
                var (tiendas, almacenes) = PromocionesAxBService.ObtenerAlcance(idPromocion);
                _alcanceTiendas = tiendas;
                _alcanceAlmacenes = almacenes;
                _alcanceNiveles = PromocionesAxBService.ObtenerNiveles(idPromocion);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmPromocionesAxB.CargarPromocion", "No se pudo abrir la promoción completa (sus artículos, grupos, dónde aplica o sus niveles), así que no se enseña a medias.", ex, $"promoción {idPromocion}");
                LimpiarFormulario();
                return;
            }

            // Ownership check against the user's stores. If the user may not see this promotion,
            // they are told why, the screen is cleared and the list is refreshed.
            var propiedad = AlcancePromocion.Clasificar(_usuario, _alcanceTiendas, _alcanceAlmacenes);
            if (!AlcancePromocion.SeEnsena(propiedad))
            {
                XtraMessageBox.Show(AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.PromocionAxB, propiedad), "Promoción de otras tiendas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LimpiarFormulario();
                RefrescarListaPromociones();
                return;
            }
            // A catalog-level read-only reason takes priority; otherwise the scope check supplies
            // one, and null means the promotion is editable.
            _motivoSoloLectura = IxriZo.Sincronizacion.SiempreLocalTienda.MotivoCatalogo()
                ?? AlcancePromocion.MotivoParaCambiar(_usuario, TextoPromocion.PromocionAxB, propiedad);
            AplicarSoloLectura();

            // Does nothing after the first call; the grid keeps the columns built then.
            ConfigurarGridDetalle();
            gridDetalle.DataSource = _dtDetalle;
            CargarArticulosDisponibles();
            // A freshly loaded promotion counts as having no pending changes.
            _hayCambios = false;
            _ultimoMovimiento = string.Empty;
            ActualizarStats();
        }

        /// <summary>
        /// Resets the screen to a new promotion: 2×1, date-based vigencia with no dates, an empty
        /// detail table, and the scope the user starts with.
        /// </summary>
        private void LimpiarFormulario()
        {
            _idPromocionActual = null;
            _cargando = true;
            try
            {
                // Clearing the lookup while _cargando is set avoids re-entering
                // luePromocion_EditValueChanged.
                luePromocion.EditValue = null;
                txtNombre.Text = string.Empty;
                spnCantidadA.Value = 2;
                spnCantidadB.Value = 1;
                chkActivo.Checked = true;
                rgVigencia.EditValue = "F";
                dtpFechaInicio.EditValue = DBNull.Value;
                dtpFechaFin.EditValue = DBNull.Value;
                spnCantidadLimite.Value = 1;
                lblVecesUsada.Text = "0";
            }
            finally
            {
                _cargando = false;
            }
            ActualizarRegaladas();
            AplicarVisibilidadVigencia();

            // Column order matters: AgregarSeleccionDisponibles adds rows by position as
            // IdDetalle, IdArticulo, Clave, NombreArticulo, PrecioVenta.
            _dtDetalle = new DataTable();
            _dtDetalle.Columns.Add("IdDetalle", typeof(int));
            _dtDetalle.Columns.Add("IdArticulo", typeof(int));
            _dtDetalle.Columns.Add("Clave", typeof(string));
            _dtDetalle.Columns.Add("NombreArticulo", typeof(string));
            _dtDetalle.Columns.Add("PrecioVenta", typeof(decimal));
            AsegurarColumnasAgrupacion(_dtDetalle);

            // A restricted user starts with the scope AlcancePromocion gives; the levels always
            // start empty, which means all levels.
            var (tiendas, almacenes) = AlcancePromocion.AlcanceInicial(_usuario);
            _alcanceTiendas = tiendas;
            _alcanceAlmacenes = almacenes;
            _alcanceNiveles = new List<int>();
            // Null means the user may create promotions; any reason makes the whole screen
            // read-only.
            _motivoSoloLectura = IxriZo.Sincronizacion.SiempreLocalTienda.MotivoCatalogo()
                ?? AlcancePromocion.MotivoParaCrear(_usuario, TextoPromocion.PromocionAxB);
            AplicarSoloLectura();

            ConfigurarGridDetalle();
            gridDetalle.DataSource = _dtDetalle;
            CargarArticulosDisponibles();
            _hayCambios = false;
            _ultimoMovimiento = string.Empty;
            ActualizarStats();
        }

        // ══════════════════════════════════════════════════════════════
        //  Mecánica A×B y vigencia
        // ══════════════════════════════════════════════════════════════

        private void spnCantidades_EditValueChanged(object sender, EventArgs e)
        {
            // Keeps B below A as soon as either spin changes. Example: with A=3 and B raised to 3,
            // B becomes 2; with A lowered to 2 while B is 4, B becomes 1. The write to B runs with
            // _cargando set, so it does not re-enter this handler.
            if (_cargando)
            {
                return;
            }
            int cantidadA = (int)spnCantidadA.Value;
            if ((int)spnCantidadB.Value >= cantidadA)
            {
                _cargando = true;
                // Math.Max keeps B at 1 or more, the spin's minimum.
                spnCantidadB.Value = Math.Max(1, cantidadA - 1);
                _cargando = false;
            }
            ActualizarRegaladas();
        }

        /// <summary>
        /// Shows A minus B, never below 0; e.g. 5×3 shows 2 free pieces.
        /// </summary>
        private void ActualizarRegaladas()
        {
            int regaladas = Math.Max(0, (int)spnCantidadA.Value - (int)spnCantidadB.Value);
            lblRegaladas.Text = regaladas.ToString();
        }

        private void rgVigencia_SelectedIndexChanged(object sender, EventArgs e)
        {
            AplicarVisibilidadVigencia();
        }

        private void AplicarVisibilidadVigencia()
        {
            // "F" shows Desde and Hasta; any other value shows Límite and Usadas.
            bool porFechas = rgVigencia.EditValue?.ToString() == "F";
            celdaDesde.Visible = porFechas;
            celdaHasta.Visible = porFechas;
            celdaLimite.Visible = !porFechas;
            celdaUsadas.Visible = !porFechas;
        }

        // ══════════════════════════════════════════════════════════════
        //  Filtros y artículos disponibles
        // ══════════════════════════════════════════════════════════════

        private void CargarFiltros()
        {
            // Each lookup is filled at load, unfiltered and sorted by name; only Subfamilia is
            // reloaded later, when the family changes.
            CargarLookup(lkpFamilia, "SELECT IdFamilia, Nombre FROM Familias ORDER BY Nombre", "IdFamilia", "Nombre");
            CargarLookup(lkpSubfamilia, "SELECT IdSubfamilia, Nombre FROM Subfamilias ORDER BY Nombre", "IdSubfamilia", "Nombre");
            CargarLookup(lkpCategoria, "SELECT IdCategoria, Nombre FROM Categorias ORDER BY Nombre", "IdCategoria", "Nombre");
            CargarLookup(lkpProveedor, "SELECT IdProveedor, Nombre FROM Proveedores ORDER BY Nombre", "IdProveedor", "Nombre");
        }

        /// <summary>
        /// Fills a lookup from a two-column query and shows only the display column without a
        /// header. On failure it logs at debug level and the lookup keeps its previous source.
        /// </summary>
        private static void CargarLookup(LookUpEdit lue, string sql, string valueMember, string displayMember)
        {
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    var dt = new DataTable();
                    using (var cmd = new SqlCommand(sql, cn))
                    using (var da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                        lue.Properties.DataSource = dt;
                        lue.Properties.ValueMember = valueMember;
                        lue.Properties.DisplayMember = displayMember;
                        lue.Properties.Columns.Clear();
                        lue.Properties.Columns.Add(new LookUpColumnInfo(displayMember, displayMember, 200));
                        lue.Properties.ShowHeader = false;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmPromocionesAxB] " + ex.Message, null);
            }
        }

        /// <summary>
        /// A chosen family narrows the subfamily list to that family, and no family restores the
        /// full list. The subfamily choice is cleared either way, since it may not belong to the
        /// new family.
        /// </summary>
        private void lkpFamilia_EditValueChanged(object sender, EventArgs e)
        {
            if (lkpFamilia.EditValue == null || lkpFamilia.EditValue is DBNull)
            {
                CargarLookup(lkpSubfamilia, "SELECT IdSubfamilia, Nombre FROM Subfamilias ORDER BY Nombre", "IdSubfamilia", "Nombre");
            }
            else
            {
                int idFamilia = Convert.ToInt32(lkpFamilia.EditValue);
                // The id comes from Convert.ToInt32 and is written into the SQL text as a number.
                CargarLookup(lkpSubfamilia, $"SELECT IdSubfamilia, Nombre FROM Subfamilias WHERE IdFamilia={idFamilia} ORDER BY Nombre", "IdSubfamilia", "Nombre");
            }
            lkpSubfamilia.EditValue = null;
            CargarArticulosDisponibles();
        }

        private void lkpFiltro_EditValueChanged(object sender, EventArgs e)
        {
            CargarArticulosDisponibles();
        }

        private void txtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                CargarArticulosDisponibles();
            }
        }

        private void btnBuscar_Click(object sender, EventArgs e)
        {
            CargarArticulosDisponibles();
        }

        /// <summary>
        /// Rebuilds the available grid from the database each time. It returns active articles not
        /// already in the detail, narrowed by every filter that is set, at most 500 rows ordered by
        /// code. The price comes from the base price list when one exists.
        /// </summary>
        private void CargarArticulosDisponibles()
        {
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    // Los que ya están en la promoción no se ofrecen.
                    string excluidos = "0";
                    // The list starts as "0" so NOT IN is never empty, which SQL Server rejects;
                    // rule rows add their IdArticulo of 0 as well.
                    if (_dtDetalle.Rows.Count > 0)
                    {
                        var ids = new StringBuilder();
                        foreach (DataRow fila in _dtDetalle.Rows)
                        {
                            ids.Append(fila["IdArticulo"]).Append(',');
                        }
                        excluidos = ids.ToString().TrimEnd(',');
                    }

                    var where = new StringBuilder("a.IdArticulo NOT IN (" + excluidos + ")");
                    // Each lookup filter applies only with a positive int and is appended to the
                    // text as a number, while Tipo and the search text go in as parameters.
                    if (lkpFamilia.EditValue is int idFamilia && idFamilia > 0)
                    {
                        where.Append($" AND a.IdFamilia = {idFamilia}");
                    }
                    if (lkpSubfamilia.EditValue is int idSubfamilia && idSubfamilia > 0)
                    {
                        where.Append($" AND a.IdSubfamilia = {idSubfamilia}");
                    }
                    if (lkpCategoria.EditValue is int idCategoria && idCategoria > 0)
                    {
                        where.Append($" AND a.IdCategoria = {idCategoria}");
                    }
                    if (lkpProveedor.EditValue is int idProveedor && idProveedor > 0)
                    {
                        where.Append($" AND a.IdProveedor = {idProveedor}");
                    }
                    string tipo = TipoFiltro();
                    // Skipped when Articulos has no Tipo column. The stored value is trimmed and
                    // upper-cased before comparing, so " agua " matches "AGUA".
                    if (tipo.Length > 0 && ColumnaExiste("Articulos", "Tipo"))
                    {
                        where.Append(" AND UPPER(LTRIM(RTRIM(a.Tipo))) = UPPER(@Tipo)");
                    }
                    // Searches both the detected code column and the name column, with a pattern
                    // built by TextoBusqueda.ParametroLikeContiene.
                    string buscar = txtBuscar.Text.Trim();
                    if (!string.IsNullOrEmpty(buscar))
                    {
                        where.Append($" AND (a.{_colSku} LIKE @B OR a.{_colNombre} LIKE @B)");
                    }

                    // Precio de la lista base (la más usada) si la base tiene tabla de precios.
                    string joinPrecio = string.Empty;
                    // The default price is the article's own detected price column, or 0 when
                    // null.
                    string exprPrecio = "ISNULL(a." + _colPrecio + ", 0)";
                    bool usaLista = false;
                    int idLista = 0;
                    // The price list is used only when dbo.Precios has a Precio column. Its
                    // article and list columns are each tried under two spellings, defaulting to
                    // ArticuloId and ListaPrecioId.
                    if (ColumnaExiste("Precios", "Precio"))
                    {
                        string colArticulo = ColumnaExiste("Precios", "ArticuloId") ? "ArticuloId"
                            : ColumnaExiste("Precios", "IdArticulo") ? "IdArticulo" : "ArticuloId";
                        string colLista = ColumnaExiste("Precios", "ListaPrecioId") ? "ListaPrecioId"
                            : ColumnaExiste("Precios", "IdListaPrecio") ? "IdListaPrecio" : "ListaPrecioId";
                        // A result of 0 means no list could be chosen, and the article's own price
                        // is kept.
                        idLista = ResolverListaBase(cn, colLista);
                        if (idLista > 0)
                        {
                            string filtroActivo = ColumnaExiste("Precios", "Activo") ? "AND ISNULL(p.Activo,1)=1" : "";
                            // Prefers the row whose minimum quantity is 1 (a null minimum is read
                            // as 1), then the lowest minimum. Example: minimums of 6 and 1 give
                            // distances of 5 and 0, so the 1-piece price wins.
                            string orden = ColumnaExiste("Precios", "CantidadMinima") ? "ORDER BY ABS(ISNULL(p.CantidadMinima,1)-1), p.CantidadMinima" : "";
                            joinPrecio = $@"
OUTER APPLY (
    SELECT TOP 1 p.Precio
    FROM dbo.Precios p
    WHERE p.[{colArticulo}] = a.IdArticulo AND p.[{colLista}] = @IdLista {filtroActivo}
    {orden}
) pr";
                            // Falls back to the article price when the article has no row in the
                            // chosen list.
                            exprPrecio = "ISNULL(pr.Precio, ISNULL(a." + _colPrecio + ",0))";
                            usaLista = true;
                        }
                    }

                    // Result columns are aliased Clave, Nombre and PrecioVenta, the names
                    // ConfigurarGridDisponibles and AgregarSeleccionDisponibles read.
                    string sql = $@"
SELECT TOP 500 a.IdArticulo,
       a.{_colSku}    AS Clave,
       a.{_colNombre} AS Nombre,
       ISNULL({exprPrecio}, 0) AS PrecioVenta
FROM   Articulos a
{joinPrecio}
WHERE  a.Activo = 1 AND {where}
ORDER  BY a.{_colSku}";

                    var dt = new DataTable();
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        if (!string.IsNullOrEmpty(buscar))
                        {
                            cmd.Parameters.AddWithValue("@B", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(buscar));
                        }
                        // Same test as when the WHERE was built, so @Tipo is supplied exactly when
                        // the text uses it.
                        if (tipo.Length > 0 && ColumnaExiste("Articulos", "Tipo"))
                        {
                            cmd.Parameters.AddWithValue("@Tipo", tipo);
                        }
                        if (usaLista)
                        {
                            cmd.Parameters.AddWithValue("@IdLista", idLista);
                        }
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(dt);
                            ConfigurarGridDisponibles();
                            gridDisponibles.DataSource = dt;
                            ActualizarStats();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the grid keeps its previous rows.
                XtraMessageBox.Show("Error al cargar artículos:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Columns bind by field name to the SELECT aliases, and all of them are read-only.
        /// </summary>
        private void ConfigurarGridDisponibles()
        {
            if (_gridDispConfigurado)
            {
                return;
            }
            _gridDispConfigurado = true;
            gridViewDisp.Columns.Clear();
            AgregarColumna(gridViewDisp, "Clave", "Clave", 80, true);
            AgregarColumna(gridViewDisp, "Nombre", "Nombre", 300, true);
            AgregarColumna(gridViewDisp, "PrecioVenta", "Precio Venta", 90, true, "N2");
        }

        /// <summary>
        /// Field names follow the detail table, where the name column is NombreArticulo rather than
        /// Nombre.
        /// </summary>
        private void ConfigurarGridDetalle()
        {
            if (_gridDetConfigurado)
            {
                return;
            }
            _gridDetConfigurado = true;
            gridViewDetalle.Columns.Clear();
            AgregarColumna(gridViewDetalle, "Clave", "Clave", 80, true);
            AgregarColumna(gridViewDetalle, "NombreArticulo", "Nombre", 300, true);
            AgregarColumna(gridViewDetalle, "PrecioVenta", "Precio Venta", 90, true, "N2");
        }

        /// <summary>
        /// Appends a column at the end of the visible order. A format string also makes it numeric;
        /// e.g. "N2" shows 1234.5 with two decimals and group separators in the current culture.
        /// </summary>
        private static void AgregarColumna(GridView view, string fieldName, string caption, int width, bool readOnly, string formatStr = null)
        {
            GridColumn col = view.Columns.AddField(fieldName);
            col.Caption = caption;
            col.Width = width;
            col.OptionsColumn.ReadOnly = readOnly;
            col.OptionsColumn.AllowEdit = !readOnly;
            col.Visible = true;
            col.VisibleIndex = view.VisibleColumns.Count;
            if (formatStr != null)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formatStr;
            }
        }

        // ══════════════════════════════════════════════════════════════
        //  Agregar / Quitar (locales, hasta Guardar)
        // ══════════════════════════════════════════════════════════════

        private void btnAgregar_Click(object sender, EventArgs e)
        {
            AgregarSeleccionDisponibles();
        }

        /// <summary>
        /// Copies the selected available rows into _dtDetalle, skipping ids already there, then
        /// reloads the available list so the added articles drop out of it. Nothing is saved yet.
        /// </summary>
        private void AgregarSeleccionDisponibles()
        {
            if (_motivoSoloLectura != null)
            {
                return;
            }
            int[] seleccion = gridViewDisp.GetSelectedRows();
            if (seleccion.Length == 0)
            {
                return;
            }
            int agregados = 0;
            foreach (int handle in seleccion)
            {
                // A handle that is not a data row, such as a group row, gives no DataRowView and
                // is skipped.
                if (!(gridViewDisp.GetRow(handle) is DataRowView fila))
                {
                    continue;
                }
                int idArticulo = Convert.ToInt32(fila["IdArticulo"]);
                string clave = fila["Clave"].ToString();
                string nombre = fila["Nombre"].ToString();
                decimal precio = Convert.ToDecimal(fila["PrecioVenta"]);
                bool yaEsta = false;
                // Linear scan of the detail. Rule rows carry IdArticulo 0, so they never match an
                // article with a positive id.
                foreach (DataRow existente in _dtDetalle.Rows)
                {
                    if (Convert.ToInt32(existente["IdArticulo"]) == idArticulo)
                    {
                        yaEsta = true;
                        break;
                    }
                }
                if (!yaEsta)
                {
                    // Added by position in the order LimpiarFormulario builds, with IdDetalle 0;
                    // the grouping columns take their defaults.
                    _dtDetalle.Rows.Add(0, idArticulo, clave, nombre, precio);
                    agregados++;
                }
            }
            // Selecting only rows already in the detail adds nothing and leaves the dirty flag
            // alone.
            if (agregados > 0)
            {
                MarcarCambio();
            }
            CargarArticulosDisponibles();
            if (agregados > 0)
            {
                _ultimoMovimiento = $"Se agregaron {agregados} artículo(s) — falta GUARDAR.";
            }
            ActualizarStats();
        }

        private void btnQuitar_Click(object sender, EventArgs e)
        {
            QuitarSeleccionDetalle();
        }

        /// <summary>
        /// Removes the selected detail rows, whether they are articles or group rules.
        /// </summary>
        private void QuitarSeleccionDetalle()
        {
            if (_motivoSoloLectura != null)
            {
                return;
            }
            int[] seleccion = gridViewDetalle.GetSelectedRows();
            if (seleccion.Length == 0)
            {
                return;
            }
            // Rows are collected first and removed afterwards, because removing them while looping
            // would shift the handles still to be read.
            var filas = new List<DataRow>();
            foreach (int handle in seleccion)
            {
                if (gridViewDetalle.GetRow(handle) is DataRowView fila)
                {
                    filas.Add(fila.Row);
                }
            }
            if (filas.Count == 0)
            {
                return;
            }
            foreach (DataRow fila in filas)
            {
                _dtDetalle.Rows.Remove(fila);
            }
            MarcarCambio();
            CargarArticulosDisponibles();
            // The count includes removed group rules, since both kinds share the grid.
            _ultimoMovimiento = $"Se quitaron {filas.Count} artículo(s) — falta GUARDAR.";
            ActualizarStats();
        }

        /// <summary>
        /// Composes the status bar: the counts and the A×B rule, followed by either the last local
        /// action or a generic unsaved warning. Example: 120 available, 8 articles, 1 group and 3×2
        /// give "…en la promoción: 8 + 1 grupo(s) completo(s) | Por cada 3 piezas se regalan 1…".
        /// </summary>
        private void ActualizarStats()
        {
            int disponibles = (gridDisponibles.DataSource as DataTable)?.Rows.Count ?? 0;
            int enPromocion = IdsArticulosDelDetalle().Count;
            int grupos = ReglasDelDetalle().Count;
            int cantidadA = (int)spnCantidadA.Value;
            int cantidadB = (int)spnCantidadB.Value;

            string texto = $"Artículos disponibles: {disponibles}   |   Artículos en la promoción: {enPromocion}"
                + (grupos > 0 ? $" + {grupos} grupo(s) completo(s)" : "")
                + $"   |   Por cada {cantidadA} piezas se regalan {cantidadA - cantidadB} (las más baratas)";
            if (!string.IsNullOrEmpty(_ultimoMovimiento))
            {
                texto = texto + "   |   " + _ultimoMovimiento;
            }
            else if (_hayCambios)
            {
                texto += "   |   Cambios SIN GUARDAR.";
            }
            // A read-only promotion replaces the whole text with its reason.
            if (_motivoSoloLectura != null)
            {
                texto = "Solo consulta. " + _motivoSoloLectura;
            }
            lblStats.Text = texto;
            // Neutral colour when read-only, a warning colour while changes are pending, and the
            // default text colour otherwise.
            lblStats.Appearance.ForeColor = _motivoSoloLectura != null
                ? ColorSemantico.Neutro
                : _hayCambios ? Color.FromArgb(176, 60, 0) : SystemColors.ControlText;
            lblStats.Appearance.Options.UseForeColor = true;
        }

        // ══════════════════════════════════════════════════════════════
        //  Nueva / Guardar / Eliminar / Cerrar
        // ══════════════════════════════════════════════════════════════

        private void btnNueva_Click(object sender, EventArgs e)
        {
            // Unsaved edits must be saved or discarded before the form is reset.
            if (_hayCambios && !ResolverCambiosPendientes("empezar una promoción nueva"))
            {
                return;
            }
            LimpiarFormulario();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            GuardarPromocion();
        }

        /// <summary>
        /// Validates step by step and stops at the first failure with a message. It then saves
        /// everything in one service call and reloads from the database. It returns true only when
        /// the save went through, which lets ResolverCambiosPendientes continue with the pending
        /// action.
        /// </summary>
        private bool GuardarPromocion()
        {
            if (_motivoSoloLectura != null)
            {
                XtraMessageBox.Show(_motivoSoloLectura, "Solo consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // Checks that the chosen stores and warehouses are allowed for this user before any
            // field is validated.
            string motivoAlcance = AlcancePromocion.MotivoParaGuardar(_usuario, TextoPromocion.PromocionAxB, _alcanceTiendas, _alcanceAlmacenes);
            if (motivoAlcance != null)
            {
                XtraMessageBox.Show(motivoAlcance, "Dónde aplica", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string nombre = txtNombre.Text.Trim();
            if (string.IsNullOrEmpty(nombre))
            {
                XtraMessageBox.Show("Ingrese el nombre de la promoción.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return false;
            }
            int cantidadA = (int)spnCantidadA.Value;
            int cantidadB = (int)spnCantidadB.Value;
            // Repeats the spin rule, so a promotion is never saved with B greater than or equal to
            // A.
            if (cantidadB >= cantidadA)
            {
                XtraMessageBox.Show("La cantidad que paga (B) debe ser menor a la que lleva (A).", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Counts rule rows too, so a promotion made only of groups passes this check.
            if (_dtDetalle.Rows.Count == 0)
            {
                XtraMessageBox.Show("Agregue al menos un artículo a la promoción.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // "C" saves a usage limit and no dates; any other value saves dates and no limit.
            char vigencia = rgVigencia.EditValue?.ToString() == "C" ? 'C' : 'F';
            DateTime? inicio = null;
            DateTime? fin = null;
            int? limite = null;
            if (vigencia == 'F')
            {
                if (dtpFechaInicio.EditValue == null || dtpFechaInicio.EditValue is DBNull
                    || dtpFechaFin.EditValue == null || dtpFechaFin.EditValue is DBNull)
                {
                    XtraMessageBox.Show("Ingrese las fechas de vigencia.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Times are dropped, so the same day for start and end passes the check below.
                inicio = Convert.ToDateTime(dtpFechaInicio.EditValue).Date;
                fin = Convert.ToDateTime(dtpFechaFin.EditValue).Date;
                if (fin < inicio)
                {
                    XtraMessageBox.Show("La fecha fin debe ser mayor o igual a la fecha inicio.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // The cast drops decimals, e.g. 2.7 becomes 2; values of 0 or less are refused.
                limite = (int)spnCantidadLimite.Value;
                if (limite <= 0)
                {
                    XtraMessageBox.Show("El límite de usos debe ser mayor a 0.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    spnCantidadLimite.Focus();
                    return false;
                }
            }

            try
            {
                List<int> articulos = IdsArticulosDelDetalle();
                List<VolumenAgrupado.Miembro> reglas = ReglasDelDetalle();
                // Articles and rules are split from the same table; the scope lists and levels go
                // along, so the service receives the whole promotion in one call.
                int idPromocion = PromocionesAxBService.GuardarConDetalle(
                    _idPromocionActual, nombre, cantidadA, cantidadB, vigencia, inicio, fin, limite,
                    chkActivo.Checked, articulos, reglas,
                    _alcanceTiendas, _alcanceAlmacenes, _alcanceNiveles, _usuario);
                _idPromocionActual = idPromocion;
                // Cleared as soon as the service returns, before the screen is rebuilt from the
                // database.
                _hayCambios = false;
                RefrescarListaPromociones();
                // If the reload fails, the save still happened, so true is returned without the
                // success message; RecargarDetalleDesdeBase has already told the operator.
                if (!RecargarDetalleDesdeBase(idPromocion))
                {
                    return true;
                }
                XtraMessageBox.Show(
                    $"Promoción {cantidadA}×{cantidadB} guardada. Quedó con {IdsArticulosDelDetalle().Count} artículo(s)"
                    + (ReglasDelDetalle().Count > 0 ? $" y {ReglasDelDetalle().Count} grupo(s) completo(s)." : ".")
                    + "\n\nEn la caja, cualquiera de sus artículos cuenta igual para el juego y se regala la pieza más barata.",
                    "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (PromocionNegadaException ex)
            {
                // A scope refusal from the service is shown with its own message, and nothing was
                // saved.
                XtraMessageBox.Show(ex.Message, "No se guardó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmPromocionesAxB.GuardarPromocion", "No se pudo guardar la promoción; no se cambió nada en la base.", ex, nombre);
                return false;
            }
        }

        /// <summary>
        /// Replaces the local detail with what the database now holds, so the grid shows the stored
        /// ids and group rules.
        /// </summary>
        private bool RecargarDetalleDesdeBase(int idPromocion)
        {
            try
            {
                _dtDetalle = PromocionesAxBService.ObtenerDetalle(idPromocion);
                AgregarAgrupacionesAlDetalle(idPromocion);
                gridDetalle.DataSource = _dtDetalle;
                CargarArticulosDisponibles();
                _ultimoMovimiento = string.Empty;
                ActualizarStats();
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged and the returned folio is quoted to the operator; the form
                // is cleared, and the operator reopens the promotion from the list.
                string folio = ErroresUi.Registrar("FrmPromocionesAxB.RecargarDetalleDesdeBase", ex, null);
                LimpiarFormulario();
                XtraMessageBox.Show("Se guardó, pero no se pudo volver a leer la promoción (folio " + folio + "). Elíjala de nuevo en la lista para seguir.", "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Deletes the current saved promotion after confirmation; a read-only or never-saved
        /// promotion is refused before the question.
        /// </summary>
        private void btnEliminar_Click(object sender, EventArgs e)
        {
            if (_motivoSoloLectura != null)
            {
                XtraMessageBox.Show(_motivoSoloLectura, "Solo consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!_idPromocionActual.HasValue)
            {
                XtraMessageBox.Show("Seleccione una promoción para eliminar.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (XtraMessageBox.Show("¿Eliminar la promoción seleccionada?\nSe eliminarán también todos sus artículos.", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                PromocionesAxBService.Eliminar(_idPromocionActual.Value, _usuario);
                // Cleared first so _idPromocionActual is null when the list is rebound, which
                // leaves the lookup empty.
                LimpiarFormulario();
                RefrescarListaPromociones();
            }
            catch (PromocionNegadaException ex)
            {
                XtraMessageBox.Show(ex.Message, "No se eliminó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmPromocionesAxB.Eliminar", "No se pudo eliminar la promoción; no se cambió nada en la base.", ex, $"promoción {_idPromocionActual}");
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Turns editing on or off in one place: the configuration band (which holds Dónde aplica),
        /// the transfer buttons, the group button, Guardar and Eliminar. Double-click and Supr
        /// still fire on the grids, but the add and remove methods check _motivoSoloLectura
        /// themselves.
        /// </summary>
        private void AplicarSoloLectura()
        {
            bool editable = _motivoSoloLectura == null;
            if (bandaPromocion != null)
            {
                bandaPromocion.Enabled = editable;
            }
            pnlTransfer.Enabled = editable;
            if (_btnGrupoCompleto != null)
            {
                _btnGrupoCompleto.Enabled = editable;
            }
            btnGuardar.Enabled = editable;
            btnEliminar.Enabled = editable;
            ActualizarStats();
        }

        // ══════════════════════════════════════════════════════════════
        //  Esquema de la base
        // ══════════════════════════════════════════════════════════════

        private static string DetectarColumna(string tabla, params string[] candidatas)
        {
            // Tests each candidate in order with COL_LENGTH, which returns NULL for a missing
            // column, and returns the first that exists. With none found, or on any error, it
            // returns the first candidate.
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    foreach (string candidata in candidatas)
                    {
                        using (var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cn))
                        {
                            cmd.Parameters.AddWithValue("@t", tabla);
                            cmd.Parameters.AddWithValue("@c", candidata);
                            object r = cmd.ExecuteScalar();
                            if (r != null && !(r is DBNull))
                            {
                                return candidata;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmPromocionesAxB] " + ex.Message, null);
            }
            return candidatas[0];
        }

        /// <summary>
        /// True only when COL_LENGTH finds the column in dbo.&lt;tabla&gt;. A missing table or any
        /// error gives false, so the optional filter or price join is simply left out. Each call
        /// opens its own connection.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>La lista de precios con más renglones se toma como la base.</summary>
        private static int ResolverListaBase(SqlConnection cnn, string colLista)
        {
            // Rows with a null list are ignored, and ties in the row count have no fixed winner.
            // An empty table or a failed query gives 0, which turns off the price join.
            try
            {
                using (var cmd = new SqlCommand($@"SELECT TOP 1 p.[{colLista}]
                       FROM dbo.Precios p
                       WHERE p.[{colLista}] IS NOT NULL
                       GROUP BY p.[{colLista}]
                       ORDER BY COUNT(*) DESC", cnn))
                {
                    object r = cmd.ExecuteScalar();
                    return r != null && !(r is DBNull) ? Convert.ToInt32(r) : 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Releases the components container when disposing; the base call then disposes the rest
        /// of the form.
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
        /// Creates and sets up every control, then docks them. Docking works from the end of the
        /// Controls array backwards: pnlTop takes the top edge first, the two boxes stack beneath
        /// it, lblStats takes the bottom and split fills the rest. Handlers wired here run before
        /// those CablearEdicion adds, so spnCantidades_EditValueChanged sees a spin change before
        /// MarcarCambioPorEdicion does.
        /// </summary>
        private void InitializeComponent()
        {
            pnlTop = new PanelControl();
            luePromocion = new LookUpEdit();
            btnNueva = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnEliminar = new SimpleButton();
            btnCerrar = new SimpleButton();
            btnVerDatos = new SimpleButton();
            btnVerFiltros = new SimpleButton();
            gcPromocion = new GroupControl();
            txtNombre = new TextEdit();
            chkActivo = new CheckEdit();
            spnCantidadA = new SpinEdit();
            spnCantidadB = new SpinEdit();
            lblRegaladas = new LabelControl();
            rgVigencia = new RadioGroup();
            dtpFechaInicio = new DateEdit();
            dtpFechaFin = new DateEdit();
            spnCantidadLimite = new SpinEdit();
            lblVecesUsada = new LabelControl();
            gcFiltros = new GroupControl();
            lkpFamilia = new LookUpEdit();
            lkpSubfamilia = new LookUpEdit();
            lkpCategoria = new LookUpEdit();
            lkpProveedor = new LookUpEdit();
            txtBuscar = new TextEdit();
            btnBuscar = new SimpleButton();
            split = new SplitContainerControl();
            gcDisponibles = new GroupControl();
            gridDisponibles = new GridControl();
            gridViewDisp = new GridView();
            pnlTransfer = new PanelControl();
            btnAgregar = new SimpleButton();
            btnQuitar = new SimpleButton();
            gcDetalle = new GroupControl();
            gridDetalle = new GridControl();
            gridViewDetalle = new GridView();
            lblStats = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)pnlTop).BeginInit();
            ((System.ComponentModel.ISupportInitialize)luePromocion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gcPromocion).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadA.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadB.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgVigencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtpFechaInicio.Properties).BeginInit();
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
            pnlTop.BorderStyle = BorderStyles.NoBorder;

            // luePromocion
            luePromocion.Properties.NullText = "-- Nueva promoción --";
            luePromocion.Properties.ShowHeader = false;
            luePromocion.EditValueChanged += luePromocion_EditValueChanged;
            luePromocion.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            btnNueva.Size = new Size(90, 27);
            btnNueva.Text = "Nueva";
            btnNueva.Click += btnNueva_Click;

            btnGuardar.Size = new Size(90, 27);
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;

            btnEliminar.Size = new Size(90, 27);
            btnEliminar.Text = "Eliminar";
            btnEliminar.Click += btnEliminar_Click;

            btnCerrar.Size = new Size(90, 27);
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;

            btnVerDatos.Size = new Size(150, 27);
            btnVerDatos.Text = "Ocultar configuración";
            btnVerDatos.ToolTip = "Muestra u oculta la configuración de la promoción (nombre, A×B, vigencia).";
            btnVerDatos.Click += btnVerDatos_Click;

            btnVerFiltros.Size = new Size(120, 27);
            btnVerFiltros.Text = "Ocultar filtros";
            btnVerFiltros.ToolTip = "Muestra u oculta los filtros de búsqueda de artículos.";
            btnVerFiltros.Click += btnVerFiltros_Click;

            // gcPromocion
            gcPromocion.Dock = DockStyle.Top;
            gcPromocion.Height = 105;
            gcPromocion.Text = "Configuración de la promoción";

            txtNombre.Size = new Size(300, 20);

            chkActivo.Size = new Size(70, 20);
            chkActivo.Properties.Caption = "Activo";
            chkActivo.Checked = true;

            spnCantidadA.Size = new Size(55, 20);
            spnCantidadA.Properties.MinValue = 2;
            spnCantidadA.Properties.MaxValue = 99;
            spnCantidadA.Properties.Increment = 1;
            spnCantidadA.Value = 2;
            spnCantidadA.EditValueChanged += spnCantidades_EditValueChanged;
            spnCantidadA.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            spnCantidadB.Size = new Size(55, 20);
            spnCantidadB.Properties.MinValue = 1;
            spnCantidadB.Properties.MaxValue = 98;
            spnCantidadB.Properties.Increment = 1;
            spnCantidadB.Value = 1;
            spnCantidadB.EditValueChanged += spnCantidades_EditValueChanged;
            spnCantidadB.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            lblRegaladas.AutoSizeMode = LabelAutoSizeMode.None;
            lblRegaladas.Size = new Size(28, 20);
            lblRegaladas.Text = "1";
            lblRegaladas.Appearance.Font = new Font("Tahoma", 10f, FontStyle.Bold);
            lblRegaladas.Appearance.Options.UseFont = true;
            lblRegaladas.Appearance.ForeColor = Color.FromArgb(0, 122, 204);
            lblRegaladas.Appearance.Options.UseForeColor = true;

            rgVigencia.Size = new Size(230, 26);
            rgVigencia.Properties.Items.Add(new RadioGroupItem("F", "Por fechas"));
            rgVigencia.Properties.Items.Add(new RadioGroupItem("C", "Por cantidad"));
            rgVigencia.Properties.Columns = 2;
            rgVigencia.EditValue = "F";
            rgVigencia.SelectedIndexChanged += rgVigencia_SelectedIndexChanged;

            dtpFechaInicio.Size = new Size(120, 20);
            dtpFechaInicio.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpFechaInicio.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaInicio.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtpFechaInicio.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaInicio.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtpFechaInicio.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtpFechaInicio.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dtpFechaInicio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            dtpFechaFin.Size = new Size(120, 20);
            dtpFechaFin.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtpFechaFin.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaFin.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtpFechaFin.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            dtpFechaFin.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTime;
            dtpFechaFin.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtpFechaFin.Properties.CalendarTimeEditing = DevExpress.Utils.DefaultBoolean.False;
            dtpFechaFin.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            spnCantidadLimite.Size = new Size(90, 20);
            spnCantidadLimite.Properties.MinValue = 1;
            spnCantidadLimite.Properties.MaxValue = 9999999;
            spnCantidadLimite.Properties.Increment = 1;
            spnCantidadLimite.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            lblVecesUsada.AutoSizeMode = LabelAutoSizeMode.None;
            lblVecesUsada.Size = new Size(70, 20);
            lblVecesUsada.Text = "0";
            lblVecesUsada.Appearance.Font = new Font("Tahoma", 9f, FontStyle.Bold);
            lblVecesUsada.Appearance.Options.UseFont = true;

            lblArts = new LabelControl();
            lblArts.Text = "artículos, pagan";
            lblArts.AutoSizeMode = LabelAutoSizeMode.None;
            lblArts.Size = new Size(92, 16);

            lblUnid = new LabelControl();
            lblUnid.Text = "unidad(es)";
            lblUnid.AutoSizeMode = LabelAutoSizeMode.None;
            lblUnid.Size = new Size(64, 16);

            // gcFiltros
            gcFiltros.Dock = DockStyle.Top;
            gcFiltros.Height = 95;
            gcFiltros.Text = "Filtrar artículos disponibles";

            lkpFamilia.Size = new Size(150, 20);
            lkpFamilia.Properties.NullText = "-- Todas --";
            lkpFamilia.Properties.ShowHeader = false;
            lkpFamilia.EditValueChanged += lkpFamilia_EditValueChanged;
            lkpFamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            lkpSubfamilia.Size = new Size(150, 20);
            lkpSubfamilia.Properties.NullText = "-- Todas --";
            lkpSubfamilia.Properties.ShowHeader = false;
            lkpSubfamilia.EditValueChanged += lkpFiltro_EditValueChanged;
            lkpSubfamilia.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            lkpCategoria.Size = new Size(150, 20);
            lkpCategoria.Properties.NullText = "-- Todas --";
            lkpCategoria.Properties.ShowHeader = false;
            lkpCategoria.EditValueChanged += lkpFiltro_EditValueChanged;
            lkpCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            lkpProveedor.Size = new Size(160, 20);
            lkpProveedor.Properties.NullText = "-- Todos --";
            lkpProveedor.Properties.ShowHeader = false;
            lkpProveedor.EditValueChanged += lkpFiltro_EditValueChanged;
            lkpProveedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });

            txtBuscar.Size = new Size(165, 20);
            txtBuscar.Properties.NullValuePrompt = "Buscar clave o nombre...";
            txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
            txtBuscar.KeyDown += txtBuscar_KeyDown;

            btnBuscar.Size = new Size(80, 26);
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
            pnlTransfer.BorderStyle = BorderStyles.NoBorder;

            btnAgregar.Size = new Size(90, 30);
            btnAgregar.Anchor = AnchorStyles.None;
            btnAgregar.Text = "Agregar ▶";
            btnAgregar.Appearance.BackColor = Color.FromArgb(0, 122, 204);
            btnAgregar.Appearance.ForeColor = Color.White;
            btnAgregar.Appearance.Options.UseBackColor = true;
            btnAgregar.Appearance.Options.UseForeColor = true;
            btnAgregar.Click += btnAgregar_Click;

            btnQuitar.Size = new Size(90, 30);
            btnQuitar.Anchor = AnchorStyles.None;
            btnQuitar.Text = "◀ Quitar";
            btnQuitar.Click += btnQuitar_Click;

            pnlTransfer.Controls.AddRange(new Control[] { btnAgregar, btnQuitar });
            pnlTransfer.SizeChanged += pnlTransfer_SizeChanged;

            split.Panel1.Controls.Add(gcDisponibles);
            split.Panel1.Controls.Add(pnlTransfer);

            // gcDetalle
            gcDetalle.Dock = DockStyle.Fill;
            gcDetalle.Text = "Artículos en la promoción";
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

            // FrmPromocionesAxB
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1192, 675);
            MinimumSize = new Size(520, 360);
            WindowState = FormWindowState.Maximized;
            Controls.AddRange(new Control[] { split, lblStats, gcFiltros, gcPromocion, pnlTop });
            Name = "FrmPromocionesAxB";
            Text = "Alta de Promociones A×B";
            Load += FrmPromocionesAxB_Load;

            ((System.ComponentModel.ISupportInitialize)luePromocion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)pnlTop).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadA.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadB.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgVigencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtpFechaInicio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtpFechaFin.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidadLimite.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gcPromocion).EndInit();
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

        /// <summary>
        /// Centers the two buttons as one block: 68 is two 30-pixel buttons plus an 8-pixel gap,
        /// and Quitar sits 38 below Agregar. Example: a 104×400 panel with 90-wide buttons puts
        /// Agregar at (7, 166) and Quitar at (7, 204). A height of 0 skips the update.
        /// </summary>
        private void CentrarBotonesTransfer()
        {
            int alto = pnlTransfer.ClientSize.Height;
            if (alto <= 0)
            {
                return;
            }
            int y = Math.Max(4, (alto - 68) / 2);
            btnAgregar.Location = new Point(Math.Max(2, (pnlTransfer.ClientSize.Width - btnAgregar.Width) / 2), y);
            btnQuitar.Location = new Point(Math.Max(2, (pnlTransfer.ClientSize.Width - btnQuitar.Width) / 2), y + 38);
        }

        // ══════════════════════════════════════════════════════════════
        //  Cambios sin guardar
        // ══════════════════════════════════════════════════════════════

        private void MarcarCambio()
        {
            // Writes done while a load runs are not edits.
            if (_cargando)
            {
                return;
            }
            _hayCambios = true;
        }

        /// <summary>
        /// Runs once at load. Every header editor marks the form dirty when it changes. The grids
        /// get search, double-click and Supr shortcuts that call the same add and remove methods as
        /// the buttons.
        /// </summary>
        private void CablearEdicion()
        {
            if (_edicionCableada)
            {
                return;
            }
            _edicionCableada = true;

            txtNombre.EditValueChanged += MarcarCambioPorEdicion;
            chkActivo.CheckedChanged += MarcarCambioPorEdicion;
            spnCantidadA.EditValueChanged += MarcarCambioPorEdicion;
            spnCantidadB.EditValueChanged += MarcarCambioPorEdicion;
            rgVigencia.SelectedIndexChanged += MarcarCambioPorEdicion;
            dtpFechaInicio.EditValueChanged += MarcarCambioPorEdicion;
            dtpFechaFin.EditValueChanged += MarcarCambioPorEdicion;
            spnCantidadLimite.EditValueChanged += MarcarCambioPorEdicion;

            IxriZo.Reportes.GridViewHelper.AplicarBusqueda(gridViewDetalle);
            gridViewDisp.OptionsFind.AllowFindPanel = true;

            // Double-click acts only on a data row, so clicks on headers or empty space do
            // nothing.
            gridViewDetalle.DoubleClick += (s, e) =>
            {
                if (EnRenglon(gridViewDetalle))
                {
                    QuitarSeleccionDetalle();
                }
            };
            gridViewDisp.DoubleClick += (s, e) =>
            {
                if (EnRenglon(gridViewDisp))
                {
                    AgregarSeleccionDisponibles();
                }
            };
            // Supr removes the selection; Handled stops the grid from acting on the key as well.
            gridViewDetalle.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Delete)
                {
                    return;
                }
                e.Handled = true;
                QuitarSeleccionDetalle();
            };
            gcDetalle.Text = "Artículos en la promoción  (Supr o doble clic para quitar)";
        }

        /// <summary>
        /// Hit-tests the current mouse position in grid coordinates. Negative row handles, which
        /// DevExpress uses for group rows and the new-item row, are rejected.
        /// </summary>
        private static bool EnRenglon(GridView vista)
        {
            GridControl grid = vista.GridControl;
            if (grid == null)
            {
                return false;
            }
            var hit = vista.CalcHitInfo(grid.PointToClient(Control.MousePosition));
            return hit.InRow && hit.RowHandle >= 0;
        }

        /// <summary>
        /// Asks save, discard or cancel, and returns whether the caller may go on. Cancel is the
        /// default button. No clears the dirty flags and leaves it to the caller to reload or clear
        /// the form. Yes returns the save's own result, so a failed validation keeps the operator
        /// here.
        /// </summary>
        private bool ResolverCambiosPendientes(string queSeVaAHacer)
        {
            if (!_hayCambios)
            {
                return true;
            }
            // The count in the question is the row count, group rules included.
            DialogResult respuesta = XtraMessageBox.Show(
                $"La promoción tiene cambios sin guardar (quedaría con {_dtDetalle.Rows.Count} artículo(s)).\n\n"
                + $"¿Guardar antes de {queSeVaAHacer}?\n\n"
                + "Sí = guardar y continuar   ·   No = descartar los cambios   ·   Cancelar = quedarse aquí",
                "Cambios sin guardar",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button3);
            if (respuesta == DialogResult.Cancel)
            {
                return false;
            }
            if (respuesta == DialogResult.No)
            {
                _hayCambios = false;
                _ultimoMovimiento = string.Empty;
                return true;
            }
            return GuardarPromocion();
        }

        /// <summary>
        /// Puts the lookup back on the promotion still shown, without triggering a load.
        /// </summary>
        private void RestaurarSeleccionDePromocion()
        {
            _cargando = true;
            try
            {
                luePromocion.EditValue = _idPromocionActual.HasValue ? (object)_idPromocionActual.Value : null;
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// Cancelling keeps the form open with its edits; the base call still runs so other
        /// handlers see the final Cancel value.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_hayCambios && !ResolverCambiosPendientes("cerrar"))
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        // ══════════════════════════════════════════════════════════════
        //  Plegado y reparto de la pantalla
        // ══════════════════════════════════════════════════════════════

        private void btnVerDatos_Click(object sender, EventArgs e)
        {
            if (plegadoPromocion == null)
            {
                return;
            }
            // Once a box is toggled by hand, AcomodarPorAlto leaves it alone for the rest of the
            // form's life.
            _plegadoManualPromocion = true;
            plegadoPromocion.Plegado = !plegadoPromocion.Plegado;
            SincronizarBotones();
        }

        private void btnVerFiltros_Click(object sender, EventArgs e)
        {
            if (plegadoFiltros == null)
            {
                return;
            }
            _plegadoManualFiltros = true;
            plegadoFiltros.Plegado = !plegadoFiltros.Plegado;
            SincronizarBotones();
        }

        /// <summary>
        /// Updates the toggle captions from the fold state. _acomodando is raised so a layout pass
        /// caused by a caption change does not rerun AcomodarPorAlto.
        /// </summary>
        private void SincronizarBotones()
        {
            _acomodando = true;
            try
            {
                if (plegadoPromocion != null)
                {
                    btnVerDatos.Text = plegadoPromocion.Plegado ? "Ver configuración" : "Ocultar configuración";
                }
                if (plegadoFiltros != null)
                {
                    btnVerFiltros.Text = plegadoFiltros.Plegado ? "Ver filtros" : "Ocultar filtros";
                }
            }
            finally
            {
                _acomodando = false;
            }
        }

        /// <summary>
        /// A lo alto: si la grilla quedaría con menos de <see cref="CuerpoMinimo"/>,
        /// se pliegan primero los filtros y después la configuración. Para volver a
        /// desplegar hace falta <see cref="Histeresis"/> de más. Un recuadro que el
        /// operador plegó o desplegó a mano no se toca.
        /// </summary>
        private void AcomodarPorAlto()
        {
            // Skips nested calls and calls made before ConfigurarUi has created the fold handles.
            if (_acomodando || plegadoPromocion == null || plegadoFiltros == null)
            {
                return;
            }
            if (ClientSize.Height <= 0)
            {
                return;
            }
            // The open height is recorded only while a box is open; a folded box reports a folded
            // height, which would overstate the body left after unfolding.
            if (!plegadoPromocion.Plegado && gcPromocion.Height > 1)
            {
                _altoPromocionAbierto = gcPromocion.Height;
            }
            if (!plegadoFiltros.Plegado && gcFiltros.Height > 1)
            {
                _altoFiltrosAbierto = gcFiltros.Height;
            }

            // Example with pnlTop 42 and lblStats 20 (fijos 62) and boxes of 105 and 95. At a
            // height of 480 the body with both boxes is 218, below 240, so the filters fold.
            // Without them it is 313, so the configuration stays open. The filters reopen only
            // once the body with both reaches 288, i.e. a height of 550.
            int fijos = Math.Max(0, pnlTop.Height) + Math.Max(0, lblStats.Height);
            int cuerpoConAmbos = ClientSize.Height - fijos - _altoPromocionAbierto - _altoFiltrosAbierto;
            int cuerpoSinFiltros = ClientSize.Height - fijos - _altoPromocionAbierto;

            _acomodando = true;
            try
            {
                if (!_plegadoManualFiltros)
                {
                    // The filters fold first because their test subtracts both boxes; the
                    // configuration folds only when the body is short even without the filters.
                    plegadoFiltros.Plegado = cuerpoConAmbos < (plegadoFiltros.Plegado ? CuerpoMinimo + Histeresis : CuerpoMinimo);
                }
                if (!_plegadoManualPromocion)
                {
                    plegadoPromocion.Plegado = cuerpoSinFiltros < (plegadoPromocion.Plegado ? CuerpoMinimo + Histeresis : CuerpoMinimo);
                }
            }
            finally
            {
                _acomodando = false;
            }
            SincronizarBotones();
        }

        /// <summary>
        /// A lo ancho: los botones ▶ y ◀ (angostos, sin el texto) cuando la
        /// pantalla no alcanza. Decide SOLO al cruzar el umbral — no en cada
        /// tirón de píxeles que pide algún layout.
        /// </summary>
        private void AcomodarPorAncho()
        {
            // Can run from OnLayout before the controls exist.
            if (pnlTransfer == null || btnAgregar == null || btnQuitar == null)
            {
                return;
            }
            // Below 780 pixels the panel shrinks to 46 and the buttons to 38 with arrows only; at
            // 780 or more they return to 104 and 90 with text.
            var apretado = ClientSize.Width < AnchoApretado;
            if (_transferAcomodado && apretado == _transferApretado)
            {
                return;
            }
            _transferAcomodado = true;
            _transferApretado = apretado;
            pnlTransfer.Width = apretado ? 46 : 104;
            if (split != null)
            {
                // Botones de transferencia + el mínimo de la grilla
                split.Panel1.MinSize = pnlTransfer.Width + 160;
            }
            btnAgregar.Size = new System.Drawing.Size(apretado ? 38 : 90, 30);
            btnQuitar.Size = new System.Drawing.Size(apretado ? 38 : 90, 30);
            btnAgregar.Text = apretado ? "▶" : "Agregar ▶";
            btnQuitar.Text = apretado ? "◀" : "◀ Quitar";
            // Tooltips are set in both states and are the only label the narrow arrow buttons
            // carry.
            btnAgregar.ToolTip = "Agrega a la promoción los artículos seleccionados (o doble clic sobre uno).";
            btnQuitar.ToolTip = "Quita de la promoción los artículos seleccionados (o Supr, o doble clic sobre uno).";
            CentrarBotonesTransfer();
        }

        /// <summary>Reparte el ancho entre los dos paneles al detectar el ancho
        /// REAL (solo una vez). El operador mueve el divisor y respetamos lo que deja.</summary>
        private void RepartirSplit()
        {
            // Waits until the split has a width, then halves it once; e.g. a width of 1100 puts
            // the divider at 550.
            if (_splitRepartido || split == null || split.Width <= 0)
            {
                return;
            }
            _splitRepartido = true;
            split.SplitterPosition = split.Width / 2;
        }

        /// <summary>
        /// Runs after the base layout on every pass: the split first, then the width, then the
        /// height, each with its own guard against redoing work.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            RepartirSplit();
            AcomodarPorAncho();
            AcomodarPorAlto();
        }

        /// <summary>
        /// Shared handler for the header editors. It does not refresh the status bar, so the
        /// unsaved hint appears at the next ActualizarStats call.
        /// </summary>
        private void MarcarCambioPorEdicion(object sender, EventArgs e)
        {
            MarcarCambio();
        }
    }
}
