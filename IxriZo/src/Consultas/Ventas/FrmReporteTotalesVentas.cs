/*
 * Shows sales totals for a date range as a grid or a chart. The data can be filtered by store,
 * register, warehouse, cashier and seller, and grouped along the axes the operator checks. On Load
 * the form checks the cost permission and preselects the costing method. It then loads the screen
 * once: it detects which tables and columns the database has, applies the preset, fills the
 * catalog combos and restores the saved settings. Consultar checks the dates, builds a request
 * with PrepararPeticion, runs Leer on a worker thread and hands the result to Pintar. The
 * _consultando flag makes sure only one query runs at a time. The schema flags set during loading
 * decide which filters, grouping options and checkboxes stay enabled, and every failure leaves
 * Consultar as the way to retry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Inventario;
using IxriZo.Core.Security;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Ventas
{
    public sealed partial class FrmReporteTotalesVentas : XtraForm
    {
        /// <summary>
        /// Caption that PonerConsultando puts back on the button once a query ends.
        /// </summary>
        private const string TextoConsultar = "Consultar";
        /// <summary>
        /// Standard numeric format with two decimals: 1234.5 shows as $1,234.50.
        /// </summary>
        private const string FormatoDinero = "$#,##0.00";

        /// <summary>
        /// Same money format inside a {V:…} value placeholder.
        /// </summary>
        private const string PatronDinero = "{V:$#,##0.00}";

        /// <summary>
        /// Axis variant without cents, so 1234.5 rounds to $1,235.
        /// </summary>
        private const string PatronEjeDinero = "{V:$#,##0}";
        /// <summary>
        /// Set once in the constructor; null means the default report, with no preset title and no
        /// utility-only restriction.
        /// </summary>
        private readonly PresetTotalesVentas _preset;

        private FiltroCatalogoBar _barCatalogo;
        /// <summary>
        /// True while code itself writes the dates, so FechaPeriodo_EditValueChanged does not
        /// switch the quick-period combo back to its first item.
        /// </summary>
        private bool _aplicandoPeriodo;
        /// <summary>
        /// Guard against a second query while one is awaiting; F5 still reaches Consultar even
        /// though the button is disabled, so this flag is what stops it.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Set only after CargarPantalla finishes every step; while false, Consultar retries the
        /// loading instead of querying.
        /// </summary>
        private bool _cargada;
        /// <summary>
        /// The _tiene* flags are filled by ResolverEsquema from table and column existence checks,
        /// and they decide which filters are enabled and which catalogs are loaded.
        /// </summary>
        private bool _tieneTienda;
        private bool _tieneCaja;
        private bool _tieneVendedor;
        private bool _tieneCancel;
        private bool _tieneIva;
        private bool _tieneIeps;
        private bool _tieneTotalLinea;
        private bool _tieneDescLinea;
        /// <summary>
        /// The movement-table flags are only checked when movimientos_inventario exists; otherwise
        /// they keep their default of false.
        /// </summary>
        private bool _tieneMovInv;
        private bool _tieneMovPrecio;
        private bool _tieneMovTienda;
        private bool _tieneMovCaja;
        private bool _tieneMovAlmacen;
        /// <summary>
        /// The invoice flags follow the same rule: they are read only when the Facturas table
        /// exists.
        /// </summary>
        private bool _tieneFacturas;
        private bool _tieneFactSerie;
        private bool _tieneFactCancel;
        private bool _tieneFactIdVenta;
        private bool _tieneCatArt;
        private bool _tieneFamArt;
        private bool _tieneSubfamArt;
        /// <summary>
        /// True only when Existencias has both IdArticulo and CostoPromedio.
        /// </summary>
        private bool _usarExistencias;
        /// <summary>
        /// Makes ResolverEsquema run its database checks only once; it is set only when every check
        /// succeeded.
        /// </summary>
        private bool _resuelto;
        private bool _compEnConsulta;
        /// <summary>
        /// Holds "Costo", "costo" or null, whichever exists first on Articulos.
        /// </summary>
        private string _colCostoArticulo;
        private bool _ncEnConsulta;
        private DateTime _antDesde;
        private DateTime _antHasta;
        private bool _comparandoEnConsulta;
        private DateTime _desdeConsultado;
        private DateTime _hastaConsultado;
        private bool _restarDevConsultado;
        private bool _tieneArtTipo;
        private bool _tieneArtProveedor;

        /// <summary>
        /// Starts as an empty context and is replaced by the one PedidoComprometidoSql.Resolver
        /// returns during schema resolution.
        /// </summary>
        private PedidoComprometidoSql.Contexto _ctxPedidos = new PedidoComprometidoSql.Contexto();
        private string _motivoComp = "";
        private List<string> _ejeConsultado = new List<string>();
        private string _avisoSinCifras = "";
        private string _avisoNc = "";
        private string _costeoConsultado = "";
        /// <summary>
        /// Starts as true but is overwritten by AplicarPermisoCosto on Load, before anything reads
        /// it.
        /// </summary>
        private bool _puedeVerCosto = true;
        private string _metaTipo = "";
        private string _avisoMeta = "";

        private bool _hayMeta;

        private IContainer components;
        private XtraTabControl _tabs;
        private XtraTabPage _pgInfo;
        private FlowLayoutPanel _flpInfo;
        private TableLayoutPanel _tlpDesde;
        private LabelControl _lblDesde;
        private DateEdit _dtDesde;
        private TableLayoutPanel _tlpHasta;
        private LabelControl _lblHasta;
        private DateEdit _dtHasta;
        private TableLayoutPanel _tlpPeriodo;
        private LabelControl _lblPeriodo;
        private ComboBoxEdit _cboPeriodo;
        private TableLayoutPanel _tlpTiendas;
        private LabelControl _lblTiendas;
        private CheckedComboBoxEdit _cboTiendas;
        private TableLayoutPanel _tlpCajas;
        private LabelControl _lblCajas;
        private CheckedComboBoxEdit _cboCajas;
        private TableLayoutPanel _tlpAlmacenes;
        private LabelControl _lblAlmacenes;
        private CheckedComboBoxEdit _cboAlmacenes;
        private TableLayoutPanel _tlpCajeros;
        private LabelControl _lblCajeros;
        private CheckedComboBoxEdit _cboCajeros;
        private TableLayoutPanel _tlpVendedores;
        private LabelControl _lblVendedores;
        private CheckedComboBoxEdit _cboVendedores;
        private TableLayoutPanel _tlpMetodo;
        private LabelControl _lblMetodo;
        private ComboBoxEdit _cboMetodo;
        private LabelControl _lblAyudaInfo;
        private XtraTabPage _pgFiltros;
        private FlowLayoutPanel _flpFiltros;
        private FlowLayoutPanel _flpColA;
        private CheckEdit _chkTienda;
        private CheckEdit _chkAlmacen;
        private CheckEdit _chkCaja;
        private CheckEdit _chkDia;
        private CheckEdit _chkHora;
        private CheckEdit _chkComprometido;
        private FlowLayoutPanel _flpColB;
        private CheckEdit _chkMes;
        private CheckEdit _chkRestarDev;
        private CheckEdit _chkTicketProm;
        private CheckEdit _chkArtProm;
        private CheckEdit _chkFechaPedido;
        private CheckEdit _chkSemana;
        private FlowLayoutPanel _flpColC;
        private CheckEdit _chkDiaSemana;
        private CheckEdit _chkCajero;
        private CheckEdit _chkVendedor;
        private CheckEdit _chkCliente;
        private CheckEdit _chkTasaIeps;
        private TableLayoutPanel _tlpAgrupador;
        private LabelControl _lblAgrupador;
        private RadioGroup _rgAgrupador;
        private FlowLayoutPanel _flpTurno;
        private CheckEdit _chkTurno;
        private TimeEdit _tedCorte;
        private FlowLayoutPanel _flpComparar;
        private CheckEdit _chkComparar;
        private ComboBoxEdit _cboComparaCon;
        private XtraTabPage _pgCatalogos;
        private LabelControl _lblAyudaCatalogos;
        private XtraTabPage _pgGraficas;
        private FlowLayoutPanel _flpGraficas;
        private TableLayoutPanel _tlpVista;
        private LabelControl _lblVista;
        private ComboBoxEdit _cboVista;
        private TableLayoutPanel _tlpMetrica;
        private LabelControl _lblMetrica;
        private ComboBoxEdit _cboMetrica;
        private TableLayoutPanel _tlpTipo;
        private LabelControl _lblTipo;
        private ComboBoxEdit _cboTipo;
        private LabelControl _lblAyudaGraficas;
        private PanelControl _areaResultado;
        private ChartControl _chart;
        private GridControl _grid;
        private GridView _view;
        private LabelControl _lblEstado;
        private FlowLayoutPanel _flpAcciones;
        private SimpleButton _btnConsultar;
        private SimpleButton _btnExcel;
        private SimpleButton _btnPdf;
        private SimpleButton _btnCorreo;

        /// <summary>
        /// Clave de la variante, para que la llamada diga cuál pidió sin comparar cadenas sueltas.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ClavePreset => _preset?.Clave ?? string.Empty;

        /// <summary>
        /// With no preset the form keeps its designer title and no utility-only check applies.
        /// </summary>
        public FrmReporteTotalesVentas()
            : this(preset: null)
        {
        }

        /// <param name="preset">
        /// Una variante del reporte: el mismo formulario, ya marcado sobre lo que responde
        /// (<see cref="PresetTotalesVentas"/>). <c>null</c> mantiene el «Totales de ventas» de cabecera.
        /// </param>
        public FrmReporteTotalesVentas(PresetTotalesVentas preset)
        {
            // Controls must exist before ConfigurarUi touches them, and _preset must be assigned
            // first because ConfigurarUi reads its title.
            InitializeComponent();
            _preset = preset;
            ConfigurarUi();
        }

        #region Preparación

        /// <summary>
        /// Sets up everything that needs no database: the title, the catalog filter bar, grid
        /// double-click, the default period, the shift cut time and label colours.
        /// </summary>
        private void ConfigurarUi()
        {
            if (_preset != null)
            {
                Text = _preset.Titulo;
            }

            // The bar is only mounted here; its data is loaded later by CargarCatalogos.
            _barCatalogo = FiltroCatalogoBar.Montar(_pgCatalogos);

            // El doble clic baja al detalle.
            GridDobleClic.Propio(_view);

            // Periodo por defecto: del día uno del mes en curso a hoy.
            var hoy = HorarioSistema.Ahora().Date;
            // Writing the two dates fires EditValueChanged; the flag keeps those events from
            // resetting the period combo. The finally block clears the flag even if a setter
            // throws.
            _aplicandoPeriodo = true;
            try
            {
                // On the 17th of a month, for example, the range covers day 1 through day 17.
                _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
                _dtHasta.DateTime = hoy;
            }
            finally
            {
                _aplicandoPeriodo = false;
            }

            // Corte de turno por omisión: 7 a.m.
            _tedCorte.EditValue = hoy.AddHours(7);

            TemaTouch.AccionPrincipal(_btnConsultar);

            foreach (var ayuda in new[] { _lblAyudaInfo, _lblAgrupador, _lblAyudaCatalogos, _lblAyudaGraficas })
            {
                ayuda.Appearance.ForeColor = TemaTouch.TextoTenue;
                ayuda.Appearance.Options.UseForeColor = true;
            }

            UiReflujo.ScrollCuandoNoCabe(this, 120);
        }

        /// <summary>
        /// The permission goes first because it can close the form; when it does, nothing else is
        /// loaded.
        /// </summary>
        private void FrmReporteTotalesVentas_Load(object sender, EventArgs e)
        {
            try
            {
                if (!AplicarPermisoCosto())
                {
                    return;
                }

                // Must follow AplicarPermisoCosto: without the permission the method combo is
                // disabled, and PreseleccionarMetodo then leaves it empty.
                PreseleccionarMetodo();
                CargarPantalla();
            }
            catch (Exception ex)
            {
                // _cargada stays false here, so the next Consultar repeats the loading instead of
                // querying.
                var id = ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.Load",
                    "No se pudieron cargar los filtros del reporte.", ex);
                Estado("No se pudieron cargar los filtros (folio " + id + "). Presione Consultar para volver a intentarlo.",
                    ColorSemantico.Neutro);
            }
        }

        /// <summary>
        /// Resuelve el esquema y arma los filtros UNA sola vez; después los intentos fallidos solo
        /// repiten la consulta, sin tocar lo que ya quedó elegido.
        /// </summary>
        private bool CargarPantalla()
        {
            // On failure ResolverEsquema has already shown the error and the status text, and
            // _cargada stays false.
            if (!ResolverEsquema())
            {
                return false;
            }

            // Exceptions from these steps reach the caller with _cargada still false. A retry
            // skips the database checks because _resuelto is already set, and repeats only these
            // steps.
            AplicarPreset();
            CargarCatalogos();
            RestaurarConfig();
            _cargada = true;
            return true;
        }

        /// <summary>
        /// F5 behaves like the button; Handled keeps the key from being processed further.
        /// </summary>
        private void FrmReporteTotalesVentas_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                Consultar();
                e.Handled = true;
            }
        }

        #endregion

        #region Ayudas de pantalla

        /// <summary>
        /// Switching tabs swaps the grid and the chart, and repaints the chart when its tab opens.
        /// </summary>
        private void _tabs_SelectedPageChanged(object sender, TabPageChangedEventArgs e)
        {
            AplicarModoPestana();
        }

        private void _btnConsultar_Click(object sender, EventArgs e)
        {
            Consultar();
        }

        private void _btnExcel_Click(object sender, EventArgs e)
        {
            Exportar("xlsx");
        }

        private void _btnPdf_Click(object sender, EventArgs e)
        {
            Exportar("pdf");
        }

        /// <summary>
        /// In an async void handler an uncaught exception would escape to the UI message loop, so
        /// it is caught here.
        /// </summary>
        private async void _btnCorreo_Click(object sender, EventArgs e)
        {
            try
            {
                await EnviarPorCorreo();
            }
            catch (Exception ex)
            {
                // If the form was closed while the send was awaiting, no error is shown over a
                // disposed owner.
                if (IsDisposed)
                {
                    return;
                }

                ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.EnviarPorCorreo",
                    "No se pudo enviar el reporte por correo.", ex);
            }
        }

        private void _view_DoubleClick(object sender, EventArgs e)
        {
            BajarAlDetalle();
        }

        private void _view_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
        {
            // Day-of-week numbers are turned into names; null and DBNull keep the grid's default
            // text.
            if (e.Column?.FieldName == "DiaSemana" && e.Value != null && e.Value != DBNull.Value)
            {
                e.DisplayText = NombreDiaSemana(e.Value);
                return;
            }

            // Unlike the other two columns, null and DBNull values are passed to TextoTasaIeps
            // too, so it decides what empty rates show.
            if (e.Column?.FieldName == "TasaIeps")
            {
                e.DisplayText = TextoTasaIeps(e.Value);
                return;
            }

            // The value is the first day of the week; the text spans that day plus six more, a
            // seven-day inclusive range with the year only on the end date.
            if (e.Column?.FieldName == "Semana" && e.Value != null && e.Value != DBNull.Value)
            {
                var inicio = Convert.ToDateTime(e.Value);
                e.DisplayText = inicio.ToString("dd/MM", CultureInfo.InvariantCulture) + " al "
                    + inicio.AddDays(6).ToString("dd/MM/yy", CultureInfo.InvariantCulture);
            }
        }

        private void AplicarModoPestana()
        {
            // Only the chart tab shows the chart; every other tab shows the grid.
            var grafica = ReferenceEquals(_tabs.SelectedTabPage, _pgGraficas);
            _grid.Visible = !grafica;
            _chart.Visible = grafica;
            if (grafica)
            {
                PintarGrafica();
            }
        }

        private void _cboPeriodo_SelectedIndexChanged(object sender, EventArgs e)
        {
            AplicarPeriodoRapido();
        }

        private void FechaPeriodo_EditValueChanged(object sender, EventArgs e)
        {
            // A manual edit of either date moves the quick-period combo to its first item;
            // code-driven edits are skipped through _aplicandoPeriodo.
            if (!_aplicandoPeriodo)
            {
                _cboPeriodo.SelectedIndex = 0;
            }
        }

        private void _cboTiendas_EditValueChanged(object sender, EventArgs e)
        {
            // Reloads the register list limited to the stores now checked.
            ReporteFiltros.CargarCajas(_cboCajas, ReporteFiltros.Seleccionados(_cboTiendas));
        }

        private void _chkComparar_CheckedChanged(object sender, EventArgs e)
        {
            // The comparison period can only be picked while comparison is on.
            _cboComparaCon.Enabled = _chkComparar.Checked;
        }

        private void _chkTurno_CheckedChanged(object sender, EventArgs e)
        {
            // The cut time is editable only while grouping by shift is on.
            _tedCorte.Enabled = _chkTurno.Checked;
        }

        /// <summary>
        /// Cambio de tipo, métrica o vista: repinta sin volver a consultar.
        /// </summary>
        private void CboGrafica_SelectedIndexChanged(object sender, EventArgs e)
        {
            PintarGrafica();
        }

        #endregion

        #region Estado y apariencia

        /// <summary>
        /// Pone el texto de la franja de estado y, con <paramref name="tono"/>, sus colores
        /// (<see cref="ColorSemantico.Suave"/>); sin tono, recupera los de la casa.
        /// </summary>
        private void Estado(string texto, Color? tono = null)
        {
            _lblEstado.Text = texto;
            if (tono is Color semantico)
            {
                var (fondo, textoColor) = ColorSemantico.Suave(semantico);
                _lblEstado.Appearance.BackColor = fondo;
                _lblEstado.Appearance.ForeColor = textoColor;
                _lblEstado.Appearance.Options.UseBackColor = true;
                _lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                // Turning the Use flags off lets the label fall back to the skin's default
                // colours.
                _lblEstado.Appearance.Options.UseBackColor = false;
                _lblEstado.Appearance.Options.UseForeColor = false;
            }
        }

        #endregion

        #region Consulta

        /// <summary>
        /// Resuelve qué columnas existen y deshabilita los filtros que la base no puede servir.
        /// </summary>
        private bool ResolverEsquema()
        {
            // After one successful run the checks are not repeated.
            if (_resuelto)
            {
                return true;
            }

            try
            {
                // One connection serves every existence check and is disposed when the block ends.
                using (var cn = SqlConnectionFactory.OpenNew())
                {
                    _tieneTienda = ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda");
                    _tieneCaja = ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja");
                    _tieneVendedor = ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor");
                    _tieneCancel = ReporteFiltros.ColExiste(cn, "Ventas", "Cancelada");
                    _tieneIva = ReporteFiltros.ColExiste(cn, "DetalleVentas", "IVA");
                    _tieneIeps = ReporteFiltros.ColExiste(cn, "DetalleVentas", "IEPS");
                    _tieneTotalLinea = ReporteFiltros.ColExiste(cn, "DetalleVentas", "Total");
                    _tieneDescLinea = ReporteFiltros.ColExiste(cn, "DetalleVentas", "Descuento");

                    _tieneMovInv = ReporteFiltros.TablaExiste(cn, "movimientos_inventario");
                    if (_tieneMovInv)
                    {
                        _tieneMovPrecio = ReporteFiltros.ColExiste(cn, "movimientos_inventario", "precio_venta");
                        _tieneMovTienda = ReporteFiltros.ColExiste(cn, "movimientos_inventario", "id_tienda");
                        _tieneMovCaja = ReporteFiltros.ColExiste(cn, "movimientos_inventario", "id_caja");
                        _tieneMovAlmacen = ReporteFiltros.ColExiste(cn, "movimientos_inventario", "id_almacen");
                    }

                    _tieneFacturas = ReporteFiltros.TablaExiste(cn, "Facturas");
                    if (_tieneFacturas)
                    {
                        _tieneFactSerie = ReporteFiltros.ColExiste(cn, "Facturas", "Serie");
                        _tieneFactCancel = ReporteFiltros.ColExiste(cn, "Facturas", "Cancelada");
                        _tieneFactIdVenta = ReporteFiltros.ColExiste(cn, "Facturas", "IdVenta");
                    }

                    _tieneCatArt = ReporteFiltros.ColExiste(cn, "Articulos", "IdCategoria");
                    _tieneFamArt = ReporteFiltros.ColExiste(cn, "Articulos", "IdFamilia");
                    _tieneSubfamArt = ReporteFiltros.ColExiste(cn, "Articulos", "IdSubfamilia");
                    _tieneArtTipo = ReporteFiltros.ColExiste(cn, "Articulos", "Tipo");
                    _tieneArtProveedor = ReporteFiltros.ColExiste(cn, "Articulos", "IdProveedor");
                    // The exact-case name "Costo" is checked first, then lowercase "costo"; with
                    // neither, no article cost column is used.
                    _colCostoArticulo = ReporteFiltros.ColExiste(cn, "Articulos", "Costo") ? "Costo"
                        : ReporteFiltros.ColExiste(cn, "Articulos", "costo") ? "costo" : null;

                    _usarExistencias = ReporteFiltros.ColExiste(cn, "Existencias", "IdArticulo")
                                       && ReporteFiltros.ColExiste(cn, "Existencias", "CostoPromedio");

                    // Pedidos comprometidos: la casilla se habilita solo si la base los sostiene, y se
                    // marca cuando hay pedidos que mirar.
                    _ctxPedidos = PedidoComprometidoSql.Resolver(cn);
                    _chkComprometido.Enabled = _ctxPedidos.Disponible;
                    // Checked only when pedidos are supported and some exist; otherwise it starts
                    // unchecked.
                    _chkComprometido.Checked = _ctxPedidos.Disponible
                        && PedidoComprometidoSql.HayPedidos(cn, _ctxPedidos);
                    if (!_ctxPedidos.Disponible)
                    {
                        _chkComprometido.ToolTip = "No disponible: " + _ctxPedidos.Motivo + ".";
                    }

                    _chkFechaPedido.Enabled = _ctxPedidos.PuedeFecharPorPedido;
                    if (!_ctxPedidos.PuedeFecharPorPedido)
                    {
                        _chkFechaPedido.ToolTip =
                            "No disponible: esta base no guarda de qué documento nació la venta.";
                    }

                    // Reached only after every check succeeded, so a failure part way through
                    // makes the next attempt start over.
                    _resuelto = true;
                }
            }
            catch (Exception ex)
            {
                var id = ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.ResolverEsquema",
                    "No se pudo leer la base de datos para preparar el reporte.", ex);
                Estado("No se pudo leer la base de datos (folio " + id + "). Revise la conexión y presione Consultar para volver a intentarlo.",
                    ColorSemantico.Neutro);
                return false;
            }

            // Filtros que la base no sostiene, ya deshabilitados.
            Deshabilitar(_cboTiendas, _tieneTienda, "esta base no registra tienda en la venta");
            Deshabilitar(_cboCajas, _tieneCaja, "esta base no registra caja en la venta");
            Deshabilitar(_cboVendedores, _tieneVendedor, "esta base no separa vendedor del cajero (V217)");
            Deshabilitar(_cboAlmacenes, _tieneMovInv && _tieneMovAlmacen, "esta base no registra el almacén del movimiento");

            _chkTienda.Enabled = _tieneTienda;
            _chkCaja.Enabled = _tieneCaja;
            _chkVendedor.Enabled = _tieneVendedor;
            if (!_tieneVendedor)
            {
                _chkVendedor.ToolTip = "Esta base no separa vendedor del cajero (migración V217).";
            }

            // The warehouse filter needs both the movement table and its id_almacen column.
            _chkAlmacen.Enabled = _tieneMovInv && _tieneMovAlmacen;

            // The indexes are positional: if the radio items were reordered, these lines would
            // enable or disable the wrong grouping options.
            _rgAgrupador.Properties.Items[2].Enabled = _tieneCatArt;
            _rgAgrupador.Properties.Items[3].Enabled = _tieneFamArt;
            _rgAgrupador.Properties.Items[4].Enabled = _tieneSubfamArt;
            _rgAgrupador.Properties.Items[5].Enabled = _tieneArtTipo;
            _rgAgrupador.Properties.Items[6].Enabled = _tieneArtProveedor;

            // Corte configurado en REST_HORA_CORTE; sin la clave se queda el de las 7 a.m.
            try
            {
                // A value such as "06:30" parses to 6 h 30 min and is added to today's date. A
                // missing or unparsable key keeps the 7 a.m. default.
                if (TimeSpan.TryParse(new ConfigService().Get("REST_HORA_CORTE"), CultureInfo.InvariantCulture,
                            out var corteHeredado))
                {
                    _tedCorte.EditValue = HorarioSistema.Ahora().Date.Add(corteHeredado);
                }
            }
            catch (Exception ex)
            {
                // A configuration read failure is only logged, so it never blocks the schema
                // result.
                AppLogger.Debug($"[{nameof(FrmReporteTotalesVentas)}] corte: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Costo y utilidad solo los ve quien tiene <c>FUNC_RPT_UTILIDAD</c>. Sin ese permiso se
        /// bloquea el método de costeo y se quitan las métricas y vistas que los muestran.
        /// </summary>
        private bool AplicarPermisoCosto()
        {
            // Read on each Load, which replaces the field's initial true.
            _puedeVerCosto = RoleGuard.HasPermission("FUNC_RPT_UTILIDAD");

            // Un preset de utilidad no tiene qué mostrar sin el permiso: se avisa y se cierra.
            if (!_puedeVerCosto && (_preset?.EsDeUtilidad ?? false))
            {
                XtraMessageBox.Show(this,
                    $"«{Text}» enseña COSTO y MARGEN, que protege el permiso de reportes de utilidad." +
                    "\n\nPara ver solo cuánto se vendió, use «Totales de venta» o «Ventas por período».",
                    "Permiso requerido", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Close is posted with BeginInvoke instead of called directly, so the form closes
                // after the Load handler returns. Returning false stops Load from loading the
                // filters.
                BeginInvoke(new Action(Close));
                return false;
            }

            if (_puedeVerCosto)
            {
                return true;
            }

            // With the combo emptied, MetodoElegido gets empty text and falls back to the
            // configured costing method.
            _cboMetodo.Enabled = false;
            _cboMetodo.Text = string.Empty;
            _cboMetodo.Properties.NullText = "(sin permiso)";
            _cboMetodo.ToolTip = "El costo y la utilidad los protege el permiso de reportes de utilidad.";

            // Sin costo no hay margen: se quitan las métricas que lo usan.
            foreach (var quitar in new[] { "Utilidad", "Costo" })
            {
                _cboMetrica.Properties.Items.Remove(quitar);
            }

            _cboVista.Properties.Items.Remove("Ventas vs Costo vs Utilidad");

            // Selection is reset to the first item because the removed entries might have been
            // selected.
            _cboMetrica.SelectedIndex = 0;
            _cboVista.SelectedIndex = 0;
            return true;
        }

        /// <summary>
        /// Does nothing when the filter is supported; otherwise the combo is disabled and shows the
        /// reason.
        /// </summary>
        private static void Deshabilitar(CheckedComboBoxEdit combo, bool disponible, string motivo)
        {
            if (disponible)
            {
                return;
            }

            combo.Enabled = false;
            combo.Properties.NullText = "(no disponible)";
            combo.ToolTip = motivo;
        }

        /// <summary>
        /// Loads only the combos the schema supports; cashiers are loaded unconditionally.
        /// </summary>
        private void CargarCatalogos()
        {
            if (_tieneTienda)
            {
                ReporteFiltros.CargarTiendas(_cboTiendas);
            }

            if (_tieneCaja)
            {
                // Registers start out unfiltered by store; choosing stores reloads them through
                // _cboTiendas_EditValueChanged.
                ReporteFiltros.CargarCajas(_cboCajas, Array.Empty<int>());
            }

            if (_tieneMovInv && _tieneMovAlmacen)
            {
                ReporteFiltros.CargarAlmacenes(_cboAlmacenes);
            }

            ReporteFiltros.CargarCajeros(_cboCajeros);
            if (_tieneVendedor)
            {
                ReporteFiltros.CargarVendedores(_cboVendedores);
            }

            _barCatalogo.Cargar();
            // The first three flags come from the schema; the other four are passed as true.
            _barCatalogo.MostrarFiltros(_tieneCatArt, _tieneFamArt, _tieneSubfamArt, true, true, true, true);
        }

        /// <summary>
        /// Does nothing when the combo is disabled for lack of permission.
        /// </summary>
        private void PreseleccionarMetodo()
        {
            if (!_cboMetodo.Enabled)
            {
                return;
            }

            // Último maps to Ultimo and PEPS to Peps; every other configured method shows as
            // "Promedio".
            _cboMetodo.Text = CosteoService.MetodoActual() switch
            {
                MetodoCosteo.Ultimo => "Último",
                MetodoCosteo.Peps => "PEPS",
                _ => "Promedio"
            };
        }

        // Sin método elegido se usa el de la configuración.
        private MetodoCosteo MetodoElegido()
        {
            var texto = _cboMetodo.Text ?? string.Empty;
            // Non-empty text is parsed; empty or null text uses the configured method.
            return texto.Length > 0 ? MetodoCosteoHelper.Parse(texto) : CosteoService.MetodoActual();
        }

        /// <summary>
        /// Flow: optional loading, date checks, building the request, a short exit when there are
        /// no sales, the query on a worker thread and painting. Each failure empties the results
        /// and shows a folio in the status bar.
        /// </summary>
        private async void Consultar()
        {
            if (_consultando)
            {
                return;
            }

            // Si los filtros aún no se cargaron, este clic los carga; el siguiente ya consulta.
            if (!_cargada)
            {
                try
                {
                    if (CargarPantalla())
                    {
                        Estado("Los filtros ya se cargaron. Revíselos y presione Consultar (F5).");
                    }
                }
                catch (Exception ex)
                {
                    var id = ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.Load",
                        "No se pudieron cargar los filtros del reporte.", ex);
                    Estado("No se pudieron cargar los filtros (folio " + id + "). Presione Consultar para volver a intentarlo.",
                        ColorSemantico.Neutro);
                }
                return;
            }

            // Both editors must hold a DateTime; an empty editor fails the pattern and the query
            // stops here.
            if (_dtDesde.EditValue is not DateTime desde || _dtHasta.EditValue is not DateTime hasta)
            {
                XtraMessageBox.Show(this, "Elija las dos fechas del periodo («Fecha de» y «Fecha a») y vuelva a presionar Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Times are dropped before comparing, so equal days (a one-day period) pass and only a
            // truly later start is rejected.
            desde = desde.Date;
            hasta = hasta.Date;
            if (desde > hasta)
            {
                XtraMessageBox.Show(this, "La fecha «de» no puede ser mayor que la fecha «a». Corrija el periodo y vuelva a presionar Consultar.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Cleared before each new request so an old notice does not carry over.
            _avisoSinCifras = "";

            Peticion p;
            try
            {
                p = PrepararPeticion(desde, hasta);
            }
            catch (Exception ex)
            {
                // Resolver los filtros todavía no es la consulta, pero un fallo aquí también se anota.
                Vaciar();
                var id = ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.Consultar",
                    "No se pudieron preparar los filtros de la consulta.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");

                Estado("No se pudo consultar (folio " + id + "). Vuelva a presionar Consultar.",
                    ColorSemantico.Neutro);
                return;
            }

            // Sin ventas que contar no se consulta: se muestra el motivo.
            if (p.SinVentas != MotivoSinCifras.Ninguno)
            {
                // The command is disposed here because Leer will not run to use it.
                p.Comando.Dispose();
                MostrarSinVentas(p);
                return;
            }

            _consultando = true;
            PonerConsultando(true);
            Estado("Consultando las ventas del periodo…");

            try
            {
                // Leer runs off the UI thread; the await resumes on the UI thread, so Pintar can
                // touch the controls.
                var resultado = await Task.Run(() => Leer(p));

                // Si el operador cerró la pantalla mientras corría, ningún control seguía vivo.
                if (IsDisposed)
                {
                    // Returning inside try still runs the finally block, which resets _consultando
                    // and skips touching disposed controls.
                    return;
                }

                Pintar(p, resultado);
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                // A failed query clears the grid and chart so the old result is not shown as
                // current.
                Vaciar();

                var id = ErroresUi.Mostrar(this, "FrmReporteTotalesVentas.Consultar",
                    "No se pudieron consultar los totales de ventas del periodo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}, eje {string.Join(",", p.Eje)}");

                Estado("No se pudo consultar (folio " + id + "). Revise la conexión y vuelva a presionar Consultar.",
                    ColorSemantico.Neutro);
            }
            finally
            {
                // Reset even on early returns and errors, so a later Consultar is not blocked
                // forever.
                _consultando = false;
                if (!IsDisposed)
                {
                    PonerConsultando(false);
                }
            }
        }

        /// <summary>
        /// Mientras corre la consulta se desactivan el botón y las pestañas, y se cambian el texto
        /// del botón y el cursor.
        /// </summary>
        private void PonerConsultando(bool consultando)
        {
            _btnConsultar.Enabled = !consultando;
            _btnConsultar.Text = consultando ? "Consultando…" : TextoConsultar;
            _tabs.Enabled = !consultando;
            UseWaitCursor = consultando;
        }

        /// <summary>
        /// Devuelve la cuadrícula — y la gráfica — a su estado de recién abiertas, columnas incluidas.
        /// </summary>
        private void Vaciar()
        {
            // Grouping and sorting are cleared before the columns are, and the chart is repainted
            // with the emptied grid so both views match.
            _grid.DataSource = null;
            _view.ClearGrouping();
            _view.ClearSorting();
            _view.Columns.Clear();
            PintarGrafica();
        }

        #endregion
    }
}
