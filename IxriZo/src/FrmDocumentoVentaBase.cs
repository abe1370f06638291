/*
 * Declares the state of a point-of-sale sales-document form built on a DevExpress XtraForm that
 * also implements two project interfaces. The form's controls cover a header, a detail grid with
 * an item input row, a payments tab, a footer with totals and a toolbar. Alongside them are
 * private flags, timers, caches, nullable fields and string constants used as configuration keys
 * and internal column names. The only code that runs here is the field initializers and the
 * Dispose override, which releases the designer's component container before deferring to the base
 * form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraPrintingLinks;
using DevExpress.XtraReports.UI;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraPrinting;
using System.Drawing;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Pagos;
using System.Threading;


namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {

        /// <summary>
        /// Starts as null; Dispose checks for null before calling Dispose on it, so a form whose
        /// container was never created still closes without error.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.PanelControl panelHeader;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.TextEdit txtClienteNombre;
        private DevExpress.XtraEditors.SimpleButton btnBuscarCliente;
        private DevExpress.XtraEditors.LabelControl lblFecha;
        private DevExpress.XtraEditors.TextEdit txtFecha;
        private DevExpress.XtraEditors.TextEdit txtHora;
        private DevExpress.XtraEditors.LabelControl lblCaja;
        private DevExpress.XtraEditors.TextEdit txtCaja;
        private DevExpress.XtraEditors.LabelControl lblCajero;
        private DevExpress.XtraEditors.TextEdit txtCajero;
        private DevExpress.XtraEditors.CheckEdit chkVentaPrecioLibre;
        /// <summary>
        /// Both ticket and invoice choices use plain WinForms RadioButton controls rather than
        /// DevExpress editors, unlike the surrounding inputs.
        /// </summary>
        private System.Windows.Forms.RadioButton radioTicket;
        private System.Windows.Forms.RadioButton radioFactura;
        private DevExpress.XtraEditors.LabelControl lblVendedor;
        /// <summary>
        /// Declared as ComboBoxEdit despite the txt prefix, as is txtAlmacen, so values come from
        /// the editor's item list or its typed text.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit txtVendedor;
        private DevExpress.XtraEditors.LabelControl lblPrecio;
        private DevExpress.XtraEditors.ComboBoxEdit cmbPrecio;
        private DevExpress.XtraEditors.LabelControl lblTasa;
        private DevExpress.XtraEditors.ComboBoxEdit cmbTasa;
        private DevExpress.XtraEditors.LabelControl lblDescuentoGeneral;
        private DevExpress.XtraEditors.TextEdit txtDescuentoGeneral;
        private DevExpress.XtraEditors.LabelControl lblAlmacen;
        private DevExpress.XtraEditors.ComboBoxEdit txtAlmacen;
        private DevExpress.XtraEditors.LabelControl lblDocumento;
        private DevExpress.XtraEditors.TextEdit txtDocumento;
        private DevExpress.XtraTab.XtraTabControl xtraTabControl1;
        private DevExpress.XtraTab.XtraTabPage xtraTabPagePuntoDeVenta;
        private DevExpress.XtraTab.XtraTabPage xtraTabPagePagos;
        private DevExpress.XtraGrid.GridControl gridControlDetalle;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewDetalle;
        private DevExpress.XtraEditors.PanelControl panelInput;
        private DevExpress.XtraEditors.TextEdit txtArticuloCodigo;
        private DevExpress.XtraEditors.TextEdit txtNombreArticulo;
        private DevExpress.XtraEditors.TextEdit txtCantidad;
        private DevExpress.XtraEditors.TextEdit txtPrecioUnitario;
        private DevExpress.XtraEditors.TextEdit txtDescuento;
        private DevExpress.XtraEditors.TextEdit txtImporteInput;
        private DevExpress.XtraEditors.LabelControl lblExist;
        private DevExpress.XtraEditors.TextEdit txtExistencia;
        private DevExpress.XtraEditors.PanelControl panelFooter;
        private DevExpress.XtraEditors.LabelControl lblGeneral;
        private DevExpress.XtraEditors.LabelControl lblUnidades;
        private DevExpress.XtraEditors.LabelControl lblUnidadesCount;
        private DevExpress.XtraEditors.LabelControl lblItemCount;
        private DevExpress.XtraEditors.LabelControl lblAPagar;
        private DevExpress.XtraEditors.LabelControl lblAPagarValor;
        private DevExpress.XtraEditors.LabelControl lblPagado;
        private DevExpress.XtraEditors.LabelControl lblPagadoValor;
        private DevExpress.XtraEditors.LabelControl lblCambio;
        private DevExpress.XtraEditors.LabelControl lblCambioValor;
        private DevExpress.XtraEditors.SimpleButton btnEliminarLinea;
        /// <summary>
        /// A System.Windows.Forms.Timer raises Tick on the UI thread, so its handler can update
        /// controls without marshalling; the same holds for every WinForms timer declared in this
        /// class.
        /// </summary>
        private System.Windows.Forms.Timer timerReloj;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        /// <summary>
        /// The four BarDockControl fields declared after the toolbar items are the docking surfaces
        /// this BarManager uses to host bar2 at the form edges.
        /// </summary>
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar2;
        private DevExpress.XtraBars.BarButtonItem barButtonItem1;
        private DevExpress.XtraBars.BarButtonItem bbAtajos;
        private DevExpress.XtraBars.BarButtonItem bbSalir;
        private DevExpress.XtraBars.BarButtonItem barButtonItem2;
        private DevExpress.XtraBars.BarButtonItem bbF2Retiros;
        private DevExpress.XtraBars.BarButtonItem bbTraspasosPorRecibir;
        private DevExpress.XtraBars.BarButtonItem bbF3Reimpresiones;
        private DevExpress.XtraBars.BarButtonItem bbF4Movimientos;
        private DevExpress.XtraBars.BarButtonItem bbF5Cobranza;
        private DevExpress.XtraBars.BarButtonItem bbF6AltaClientes;
        private DevExpress.XtraBars.BarButtonItem bbF7;
        private DevExpress.XtraBars.BarButtonItem bbF8CantidadPrevia;
        private DevExpress.XtraBars.BarButtonItem bbF9LocalizaCotizacion;
        private DevExpress.XtraBars.BarButtonItem bbF10AbreCajon;
        private DevExpress.XtraBars.BarButtonItem bbF11SuspenderVenta;
        private DevExpress.XtraBars.BarButtonItem bbF12AltaArticulo;
        private DevExpress.XtraBars.BarButtonItem bbInsertCobrar;
        private DevExpress.XtraBars.BarButtonItem bbAvPagPrimero;
        private DevExpress.XtraBars.BarButtonItem bbRetPagUltimo;
        private DevExpress.XtraBars.BarButtonItem bbDelBorrar;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraEditors.PanelControl panelPagos;
        private DevExpress.XtraEditors.LabelControl lblTituloPago;
        private DevExpress.XtraEditors.LabelControl lblTotalAPagar;
        private DevExpress.XtraEditors.LabelControl lblTotalAPagarValor;
        private DevExpress.XtraEditors.LabelControl lblMontoPago;
        private DevExpress.XtraEditors.TextEdit txtMontoPago;
        private DevExpress.XtraEditors.SimpleButton btnPagoExacto;
        private DevExpress.XtraEditors.SimpleButton btn50;
        private DevExpress.XtraEditors.SimpleButton btn100;
        private DevExpress.XtraEditors.SimpleButton btn200;
        private DevExpress.XtraEditors.SimpleButton btn500;
        private DevExpress.XtraEditors.SimpleButton btn1000;
        private DevExpress.XtraEditors.SimpleButton btnAplicarPago;
        private DevExpress.XtraEditors.LabelControl lblCambioPago;
        private DevExpress.XtraEditors.LabelControl lblCambioPagoValor;
        private DevExpress.XtraGrid.GridControl gridControlPagos;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewPagos;
        private DevExpress.XtraEditors.SimpleButton btnAgregarPago;
        private DevExpress.XtraEditors.SimpleButton btnEliminarPago;
        private System.Windows.Forms.PictureBox pb_Logo_PDV_01;
        private DevExpress.XtraBars.BarButtonItem barButtonItem3;
        /// <summary>
        /// Both values start at false and 0 and are kept together, a flag plus the amount it refers
        /// to.
        /// </summary>
        private bool _anticipoTrasGuardarPedido;
        private decimal _totalPedidoGuardado;

        /// <summary>Clave de Configuración que activa el aviso de oferta de
        /// anticipo en cotizaciones.</summary>
        public const string ClaveOfreceAnticipo = "COTIZACION_OFRECE_ANTICIPO";

        private DevExpress.XtraEditors.LabelControl _lblAvisoOferta;


        /// <summary>
        /// The value is 5000; being const, it is fixed at compile time and cannot be changed per
        /// terminal through configuration.
        /// </summary>
        private const int IntervaloBorradorMs = 5000;

        private System.Windows.Forms.Timer _timerBorrador;

        /// <summary>
        /// These three booleans start false, so the draft feature begins disabled, clean and not
        /// restoring until something sets them.
        /// </summary>
        private bool _borradorSucio;

        private bool _borradorHabilitado;

        private bool _restaurandoBorrador;

        /// <summary>
        /// Candado que evita armar dos veces el botón de recargas en una
        /// misma ventana.
        /// </summary>
        private bool _botonRecargasConfigurado;

        private FrmDocumentoVentaBase.CapturaFranjaEnCurso _capturaFranja;

        /// <summary>
        /// Candado que evita montar dos veces la franja de captura en una
        /// misma ventana.
        /// </summary>
        private bool _capturaEnFranjaEncendida;

        /// <summary>
        /// An int rather than a bool, so it can carry more than two states; it starts at 0.
        /// </summary>
        private int _capturaSoloVentana;

        /// <summary>
        /// Prueba de la franja compacta, encendida sólo para un usuario de pruebas.
        /// </summary>
        private bool _pantallaFranjaParaPruebas =
            string.Equals(Environment.UserName, "usuario.pruebas",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Apilado vertical de IVA e IEPS dentro de la franja.
        /// </summary>
        private System.Windows.Forms.FlowLayoutPanel _grupoImpuestosFranja;

        private bool _ivaEnFranja;

        private bool _iepsEnFranja;

        private DevExpress.XtraEditors.LabelControl _lblIvaFranja;

        private DevExpress.XtraEditors.LabelControl _lblIepsFranja;

        private DevExpress.XtraEditors.LabelControl _lblEstadoFranja;

        private DevExpress.XtraEditors.TextEdit _txtIvaFranja;

        private DevExpress.XtraEditors.TextEdit _txtIepsFranja;


        private System.Windows.Forms.Timer _relojPrecioFranja;


        public const string ClavePreguntaCondicion = "COTIZACION_PREGUNTA_CONDICION";

        public const string ClaveOrdenSurtimiento = "POS_ORDEN_SURTIMIENTO";

        /// <summary>Guardar la orden de surtimiento de inmediato al registrar un pedido.</summary>
        public const string ClaveOrdenSurtimientoAlGuardar = "POS_ORDEN_SURTIMIENTO_AL_GUARDAR";

        /// <summary>
        /// Reference field that is null until assigned, so readers must handle the null case.
        /// </summary>
        private CondicionCotizacion _condicionCotizacion;

        // ---------------------------------------------------------
        // Control del teclado de pagos
        // ---------------------------------------------------------
        private IxriZo.Pagos.PagoKeyboardController _pagoKeyboardController;
        /// <summary>
        /// Defaults to false and is tracked apart from the controller reference above it.
        /// </summary>
        private bool _pagoKeyboardControllerInicializado;

        private IxriZo.Crm.DestinoCotizacionCrm _crmDestino;

        private bool _crmRecotiza;

        /// <summary>
        /// Protected, so derived forms can read and replace the detail table directly; it is null
        /// until assigned.
        /// </summary>
        protected DataTable dtDetalle;

        /// <summary>
        /// Both start at zero; montoPrevia uses 0.00m, and because decimal keeps its scale,
        /// formatting it gives "0.00" rather than "0".
        /// </summary>
        private decimal cantidadPrevia = 0;
        private decimal montoPrevia = 0.00m;

        /// <summary>
        /// Precio que capturó el cajero a mano en la búsqueda y que hay que
        /// aplicar sólo a la partida recién agregada.
        /// </summary>
        private decimal _precioManualBusqueda = 0m;

        /// <summary>
        /// La partida en captura es una recarga surtida desde la búsqueda.
        /// </summary>
        private bool _partidaDeRecargaBusqueda = false;

        private bool _descuentoGlobalAutorizado;

        private decimal _pctDescuentoGlobalAutorizado;

        private decimal _pctDescuentoFormaPagoAplicado;

        private bool _descuentoLineaAutorizado;

        /// <summary>
        /// Port and OPOS scanner are two separate device fields, so either, both or neither can be
        /// set at once.
        /// </summary>
        private System.IO.Ports.SerialPort _serialEscaner;

        /// <summary>
        /// Pistola de escaneo por OPOS.
        /// </summary>
        private IxriZo.Dispositivos.Opos.OposScannerDevice _oposScanner;

        private PictureBox _picMiniatura;
        private System.Windows.Forms.Timer _timerArticuloImg;
        private System.Windows.Forms.Timer _timerLogo;
        private System.Windows.Forms.Timer _timerSaldoEmida;
        private DevExpress.XtraEditors.LabelControl _lblSaldoEmida;
        private bool _saldoEmidaActualizando;
        private Image _logoIxriZo;
        private Image _logoPersonalizado;
        private bool _actualizandoPagosAutomatico;
        private DevExpress.XtraEditors.LabelControl _lblListaPrecioCliente;
        /// <summary>
        /// Nullable, so "no manual level" (null) is distinct from any real level number, including
        /// 0.
        /// </summary>
        private int? _nivelPrecioManual;
        private bool _cargandoNivelPrecio;
        /// <summary>
        /// Text constant "Auto" kept alongside the nullable level fields.
        /// </summary>
        private const string NivelAutoTexto = "Auto";
        private int? _nivelDocumentoPendiente;
        private int _nivelPromoCarrito;
        /// <summary>
        /// A bool? with three states: null, true and false, so "not yet known" is different from
        /// false.
        /// </summary>
        private bool? _precioComoDescuentoCache;
        private bool _terminalRutaNetPay;
        private bool _ventaConCobrosComprometidos;
        /// <summary>
        /// Protected and an int starting at 0, so derived forms see 0 until a client id is stored.
        /// </summary>
        protected int _clienteIdSeleccionado;
        private DevExpress.XtraEditors.LabelControl _lblPuntosCliente;
        private DevExpress.XtraEditors.LabelControl _lblSaldoMonederoCliente;
        private decimal _puntosCanjeadosCantidad;
        private decimal _puntosCanjeadosPesos;
        private int _idFormaPagoPuntos;
        private string _avisoPuntosVenta;
        private int? _documentoOrigenId;
        private string _tipoDocumentoOrigen;
        /// <summary>
        /// Static, so one counter is shared by every instance of this form in the process and
        /// starts at 0 once per process.
        /// </summary>
        private static int _consecutivoFolio;
        private ConfigService _cfg;
        private bool _candadosDeCobroRevisados;
        private bool _redondeoActivo;
        private ModoRedondeo _redondeoModo;
        private DateTime? _inicioCaptura;
        private IxriZo.Core.Recargas.CategoriaRecarga _recargaCategoria;
        private decimal _recargaMonto;
        private decimal _recargaComision;
        private bool _recargaCobrada;
        /// <summary>
        /// Keyed by Keys, so each key value maps to at most one (int, string) pair; adding the same
        /// key twice with Add throws, while the indexer overwrites.
        /// </summary>
        private Dictionary<Keys, (int, string)> _macrosFormaPago;
        /// <summary>
        /// Fixed at 32 pixels as a compile-time constant.
        /// </summary>
        private const int IconoBarraGrandePx = 32;
        /// <summary>
        /// An int counter, not a flag, so it can record more than one pending suspension; it starts
        /// at 0.
        /// </summary>
        private int _refrescoDetalleSuspendido;
        private bool _altaDetalleDurantePausa;
        /// <summary>
        /// Configuration keys come in pairs, one for columns and one for widths, for the sales grid
        /// and again for the search grid.
        /// </summary>
        private const string CFG_GRID_VENTAS_COLS = "POS_GRID_VENTAS_COLS";
        private const string CFG_GRID_VENTAS_ANCHOS = "POS_GRID_VENTAS_ANCHOS";
        private bool _columnasVentaRestauradas;
        private const string CFG_GRID_BUSCADOR_COLS = "POS_GRID_BUSCADOR_COLS";
        private const string CFG_GRID_BUSCADOR_ANCHOS = "POS_GRID_BUSCADOR_ANCHOS";
        private bool _editandoDescuentoGrid;
        /// <summary>
        /// HashSet fields hold distinct article ids; adding a duplicate has no effect and lookups
        /// with Contains stay fast as the sets grow.
        /// </summary>
        private HashSet<int> _idsInsumo;
        private HashSet<int> _idsSinDescuento;
        private HashSet<int> _idsEnBaja;
        private bool _tallasDisponibles;
        private bool _tallasResueltas;
        private decimal _descFormaPagoPesos;
        /// <summary>
        /// Maps an int key to a decimal limit; a missing key must be checked with TryGetValue or
        /// ContainsKey, since the indexer throws on absent keys.
        /// </summary>
        private Dictionary<int, decimal> _topesDescuento;
        private bool _avisoTopesIlegibles;
        private int _rolloEscaneado;
        /// <summary>
        /// Nullable, so a sale with no terminal route chosen holds null rather than a default route
        /// value.
        /// </summary>
        private IxriZo.Bancario.RutaCobroTerminal? _rutaTerminalVenta;
        private string _referenciaCobroTerminal;
        private DevExpress.XtraEditors.SimpleButton _btnLupaFooter;

        private DevExpress.XtraEditors.SimpleButton _btnCobrarFooter;

        private bool _rotulosCapturaCreados;

        private bool _maquetaCapturada;

        private bool _ajustandoLayout;

        private int _anchoDisenoEncabezado;

        private int _anchoDisenoCaptura;

        /// <summary>
        /// Const 15 kept next to the flag that records whether the button bar is shown without
        /// icons.
        /// </summary>
        private const int GananciaMinimaBotonera = 15;
        private bool _botoneraSinIcono;


        /// <summary>
        /// Internal, so other classes in the same assembly can refer to these column names; both
        /// constants are inlined wherever they are used.
        /// </summary>
        internal const string ColLoteCaducadoAut = "LoteCaducadoAut";

        internal const string ColLoteCaducadoCant = "LoteCaducadoCant";

        /// <summary>
        /// Starts at -1 rather than 0, so the default differs from a zero id.
        /// </summary>
        private int _caducadoCapturaArticulo = -1;

        /// <summary>
        /// Named tuple whose elements are read as ArticuloId and Cantidad; it also starts with -1
        /// as the id.
        /// </summary>
        private (int ArticuloId, decimal Cantidad) _caducadoCapturaPeps = (-1, 0m);


        // ---------------------------------------------------------
        // Columnas ocultas internas del detalle
        // ---------------------------------------------------------
        // Regalo de Monedero ---------------------------------------
        private const string ColMonederoId = "MonederoId";

        /// <summary>
        /// Column-name constants for the detail table; as const strings they must match the
        /// DataTable column names exactly, including case, because DataTable column lookup by name
        /// is case-insensitive only when no exact match is ambiguous.
        /// </summary>
        private const string ColMonederoCodigo = "MonederoCodigo";

        private const string ColMonederoTope = "MonederoTope";

        private bool _procesandoMonedero = false;


        private bool _soloParaMedir = false;

        private bool _pagosLayoutAplicado = false;

        // ---------------------------------------------------------
        // Layout del panel de pagos
        // ---------------------------------------------------------
        private FlowLayoutPanel _pagDenoms;
        /// <summary>
        /// Array of decimal amounts; it is null until assigned, so code iterating it must allow for
        /// that.
        /// </summary>
        private decimal[] _denominacionesPagos;
        private IxriZo.Ventas.PagosHeaderTotales _headerTotales;
        private DevExpress.XtraEditors.TextEdit _txtClaveForma;
        private DevExpress.XtraEditors.LabelControl _ayudaClaveForma;
        private DevExpress.XtraEditors.LabelControl _rotuloClaveForma;


        // ---------------------------------------------------------
        // Pagos táctil
        // ---------------------------------------------------------
        private bool _pagosTouchHabilitado = false;
        private bool _pagosTouchHooked = false;
        private bool _pagosTouchLayoutActivo = false;
        private System.Windows.Forms.FlowLayoutPanel _flowFormasPagoTouch;
        private DevExpress.XtraEditors.LabelControl _montoDisplayTouch;

        /// <summary>
        /// A Guid field defaults to Guid.Empty, all zero bits, until a value is stored.
        /// </summary>
        private Guid _capturaRastro;
        private bool _rastroPorLigar;
        /// <summary>
        /// Nullable int, so the absence of a value is null and not 0.
        /// </summary>
        private int? _autorizoQuitarPartida;

        private bool _procesandoPuntos = false;

        private FrmDocumentoVentaBase.RecapturaEnCurso _recaptura;

        #region Revisión del checador al confirmar el cobro

        /// <summary>
        /// The int literal 0 converts implicitly to decimal zero.
        /// </summary>
        private decimal _recargoCliente = 0;

        #endregion

        #region Tasa por código

        private bool _tasaPorCodigo;

        #endregion

        #region Complemento en divisa al lado del A pagar

        /// <summary>
        /// The three "original" fields start null so that a stored original can be told apart from
        /// one never captured; the Color? fields use null in the same way.
        /// </summary>
        private string _textoAPagarOriginal = null;
        private Color? _colorAPagarOriginal = null;
        private Color? _colorAPagarValorOriginal = null;
        /// <summary>
        /// Nullable tuple of (int idAgregado, bool agrego, bool camposBloqueados); null means
        /// nothing has been stored yet.
        /// </summary>
        private (int idAgregado, bool agrego, bool camposBloqueados)? _tasaAntesDeRegla = null;

        #endregion

        #region Aviso de traspasos por recibir

        private IxriZo.Cajas.TraspasosAviso _avisoTraspasos;


        /// <summary>
        /// DevExpress AlertControl, which shows pop-up alert windows, kept next to the
        /// transfer-notice object.
        /// </summary>
        private DevExpress.XtraBars.Alerter.AlertControl _globoTraspasos;

        #endregion

        #region Dependiente dueño del ticket

        /// <summary>
        /// The flag starts false and the saved seller id starts at 0.
        /// </summary>
        private bool _vendedorDeOrigenActivo = false;

        private int _vendedorAntesDeOrigen = 0;

        #endregion

        #region Vendedor capturado por código de barras

        /// <summary>
        /// All four seller-by-barcode fields start cleared: id 0, null text and two false flags.
        /// </summary>
        private int _vendedorBloqueadoId = 0;

        private string _vendedorItemAgregado = null;

        private bool _cambiandoVendedorPorCodigo = false;

        private bool _vendedorCandadoEnganchado = false;

        #endregion

        #region Ventana SIMPLIFICADA

        private bool _ventanaSimplificada = false;

        private bool _ventanaSimplificadaTactil = false;

        private bool _cobrandoSimplificada = false;

        private DevExpress.XtraEditors.PanelControl _panelCobroLateral;

        private System.Windows.Forms.TableLayoutPanel _encabezadoSimplificado;

        private System.Windows.Forms.FlowLayoutPanel _capturaSimplificada;

        private DevExpress.XtraEditors.DropDownButton _btnOpcionesVenta;

        private DevExpress.XtraBars.PopupControlContainer _popupOpcionesVenta;

        private DevExpress.XtraEditors.SimpleButton _btnBuscarSimplificada;

        private System.Windows.Forms.FlowLayoutPanel _flowFormasPagoSimplificada;

        /// <summary>
        /// Three Image references, two sources plus the one currently active, and a timer, all null
        /// until created.
        /// </summary>
        private System.Drawing.Image _logoTicketZaltanex;

        private System.Drawing.Image _logoTicketNegocio;

        private System.Drawing.Image _logoTicketActivo;

        private System.Windows.Forms.Timer _timerLogoTicket;

        /// <summary>
        /// Holds a touch search form instance; null until one is created.
        /// </summary>
        private IxriZo.Ventas.FrmBusquedaArticulosTouch _busquedaIncrustada;

        private bool _simplificadaParaMedir = false;

        #endregion

        #region Modo híbrido

        private DevExpress.XtraEditors.LabelControl _lblModoHibridoPos;

        /// <summary>
        /// Int counter starting at 0.
        /// </summary>
        private int _tickModoHibrido = 0;

        #endregion

        #region Convenio del cliente a la entrada

        /// <summary>
        /// Nullable decimal paired with a failure flag, so "no value" (null), "value" and "lookup
        /// failed" are three states held across two fields.
        /// </summary>
        private decimal? _convenioGeneral;

        private bool _convenioFallo;

        /// <summary>Etiqueta del convenio del cliente.</summary>
        private DevExpress.XtraEditors.LabelControl _lblConvenioCliente;

        #endregion

        #region Los pendientes de terminal al cerrar el cobro

        /// <summary>
        /// Each entry pairs an action value, a description and an Action delegate to invoke; the
        /// list is null until created.
        /// </summary>
        private List<(IxriZo.Core.Ventas.DespuesDelCobro.Accion Accion, string Descripcion, Action Abrir)>
            _ofrecidosDespuesDelCobro;

        private List<string> _avisosDespuesDelCobro;

        #endregion

        #region Vigilancia de existencia durante la captura (60 s)

        /// <summary>
        /// The constant is 60, matching the region's stated period in seconds.
        /// </summary>
        private const int SegundosRevisionExistencia = 60;

        #endregion

        #region Catálogo global de formas de pago para comprobante

        /// <summary>
        /// DataTable reference, null until loaded.
        /// </summary>
        private DataTable _dtFormasPagoCatalogo;

        private bool _guardarPorServicio = false;

        private bool _procesandoLanvevik = false;

        /// <summary>
        /// Five column-name string constants for the hidden detail columns that follow the same
        /// naming pattern.
        /// </summary>
        private const string ColLanvevikChargeId = "LanvevikChargeId";

        private const string ColLanvevikIdLocal = "LanvevikIdLocal";

        private const string ColLanvevikCard = "LanvevikCard";

        private const string ColLanvevikSocio = "LanvevikSocio";

        private const string ColLanvevikAutorizado = "LanvevikAutorizado";


        private DevExpress.XtraEditors.LabelControl _lblMarcaFooter;

        #endregion

        /// <summary>
        /// Standard designer Dispose override: when disposing is true it releases the component
        /// container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // disposing is false when called from a finalizer, and in that case managed objects
            // are not touched.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Called in every case, after the container, so the base form releases its own handle
            // and controls.
            base.Dispose(disposing);
        }

    }
}
