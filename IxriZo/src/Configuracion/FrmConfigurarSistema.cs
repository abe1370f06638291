/*
 * Declares the state of the system settings form. It holds string constants that name stored
 * setting keys, plus DevExpress and WinForms editor fields for the options, grouped into regions
 * by business area. A further set of plain fields holds values, flags and pending lists alongside
 * those editors. The key constants are the text used to find stored settings, so their quoted
 * values decide which entry is read or written, whatever the constants are called. The editor,
 * service and list fields are only declared here, so they are null until code assigns them. The
 * other fields start at the language defaults (false, zero or null), except the search text, which
 * starts empty.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Licencias;
using IxriZo.Core.Impresion;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        #region "  CAMPOS  "

        /// <summary>
        /// Starts as an empty string rather than null, so it can be compared with new search text
        /// without a null check. It is the only instance field in this class body with an
        /// initializer.
        /// </summary>
        private string _ultimaBusqueda = "";
        /// <summary>
        /// From here on the KEY_ constants are stored setting names. Renaming a constant leaves
        /// stored data as it is. Editing its quoted text makes the code read and write a different
        /// entry, and values already stored under the old text are no longer reached.
        /// </summary>
        private const string KEY_TICKET_HEADER = "TICKET_HEADER";
        private const string KEY_TICKET_FOOTER = "TICKET_FOOTER";
        /// <summary>
        /// The quoted key ends in _DIAS and the constant name does not. A search of stored data by
        /// the constant name will not find it, so search by the string.
        /// </summary>
        private const string KEY_TICKET_REGALO_VIGENCIA = "TICKET_REGALO_VIGENCIA_DIAS";
        private const string KEY_TICKET_PREVIEW = "TICKET_PREVIEW";
        /// <summary>
        /// This key and KEY_POS_SOLICITAR_CLIENTE_LEGACY are two distinct strings. Only one check
        /// box field, _chkPosSolicitarCliente, carries the matching name.
        /// </summary>
        private const string KEY_POS_SOLICITAR_CLIENTE_EN_VENTAS = "POS_SOLICITAR_CLIENTE_EN_VENTAS";
        private const string KEY_POS_FORMA_PAGO_DEFAULT = "POS_FORMA_PAGO_DEFAULT";
        private const string KEY_POS_SOLICITAR_CLIENTE_LEGACY = "POS_SOLICITAR_CLIENTE"; // Legacy clave
        private const string KEY_POS_SOLICITAR_CANTIDAD = "POS_SOLICITAR_CANTIDAD";
        private const string KEY_POS_UNA_FILA_POR_PARTIDA = "POS_UNA_FILA_POR_PARTIDA";
        private const string KEY_POS_PRECIO_COMO_DESCUENTO = "POS_PRECIO_COMO_DESCUENTO";
        private const string KEY_POS_SOLICITAR_PRECIO = "POS_SOLICITAR_PRECIO";

        /// <summary>
        /// POS_USAR_IVA and the USAR_IVA text on the next line are separate stored entries. A value
        /// written under one is not seen by a lookup of the other, so renaming or removing either
        /// key affects data kept under that exact text only.
        /// </summary>
        private const string KEY_POS_USAR_IVA = "POS_USAR_IVA";
        private const string KEY_POS_USAR_IVA_LEGACY = "USAR_IVA";
        private const string KEY_POS_USAR_IEPS = "POS_USAR_IEPS";
        /// <summary>
        /// Price rounding uses three separate keys: an on/off value, a step and a mode. Each is its
        /// own stored entry, so a change to one leaves the other two as they were.
        /// </summary>
        private const string KEY_POS_REDONDEO_PRECIO = "POS_REDONDEO_PRECIO";
        private const string KEY_POS_REDONDEO_PASO = "POS_REDONDEO_PASO";
        private const string KEY_POS_REDONDEO_MODO = "POS_REDONDEO_MODO";
        /// <summary>
        /// KEY_POS_IMPUESTOS and KEY_POS_IMPUESTOS_EDITABLE share the prefix POS_IMPUESTOS. Any
        /// lookup that matches keys by prefix rather than by whole text would return both.
        /// </summary>
        private const string KEY_POS_IMPUESTOS = "POS_IMPUESTOS";
        private const string KEY_POS_IMPUESTOS_EDITABLE = "POS_IMPUESTOS_EDITABLE";
        private const string KEY_POS_PRECIO_INCLUYE_IVA = "POS_PRECIO_INCLUYE_IVA";
        private const string KEY_PRECIOS_GUARDA_HISTORIAL = "PRECIOS_GUARDA_HISTORIAL";
        private const string KEY_POS_SOLICITAR_OBSERVACIONES = "POS_SOLICITAR_OBSERVACIONES";
        private const string KEY_POS_BUSQUEDA_OCULTAR_EXISTENCIAS = "POS_BUSQUEDA_OCULTAR_EXISTENCIAS";
        private const string KEY_POS_BUSQUEDA_EXISTENCIA_SOLO_ALMACEN = "POS_BUSQUEDA_EXISTENCIA_SOLO_ALMACEN";
        private const string KEY_POS_BUSQUEDA_OCULTAR_NIVELES_PRECIO = "POS_BUSQUEDA_OCULTAR_NIVELES_PRECIO";
        private const string KEY_POS_BUSQUEDA_TOUCH = "POS_BUSQUEDA_TOUCH";
        /// <summary>
        /// The keys up to the bascula ones all begin with POS_, except the two COTIZACION_ keys.
        /// Those two sit among them in this list but are stored under a different prefix.
        /// </summary>
        private const string KEY_POS_TEXTO_DESCRIPCION = "POS_TEXTO_DESCRIPCION";
        private const string KEY_POS_CONFIRMAR_BORRAR_PARTIDA = "POS_CONFIRMAR_BORRAR_PARTIDA";
        private const string KEY_POS_AUTOGUARDA_BORRADOR = "POS_AUTOGUARDA_BORRADOR";
        private const string KEY_POS_PREGUNTAR_IMPRESION_TRAS_ENVIO = "POS_PREGUNTAR_IMPRESION_TRAS_ENVIO";
        private const string KEY_COTIZACION_PREGUNTA_CORREO = "COTIZACION_PREGUNTA_CORREO";
        private const string KEY_COTIZACION_PREGUNTA_WHATSAPP = "COTIZACION_PREGUNTA_WHATSAPP";
        private const string KEY_COTIZACION_OFRECE_ANTICIPO = "COTIZACION_OFRECE_ANTICIPO";
        private const string KEY_POS_MONTO_PREVIO = "POS_MONTO_PREVIO";
        private const string KEY_POS_PAGOS_GUIADO = "POS_PAGOS_GUIADO";
        private const string KEY_POS_BASCULA_AUTO_ACEPTAR = "POS_BASCULA_AUTO_ACEPTAR";
        /// <summary>
        /// The stored key text says the reading time is kept in milliseconds. The spinner declared
        /// for it, _spnPosBasculaTiempoLectura, holds a decimal, so any conversion to a whole
        /// millisecond count happens wherever the value is read or written.
        /// </summary>
        private const string KEY_POS_BASCULA_TIEMPO_LECTURA_MS = "POS_BASCULA_TIEMPO_LECTURA_MS";
        private const string KEY_POS_PREGUNTAR_ENVIO_WHATSAPP = "POS_PREGUNTAR_ENVIO_WHATSAPP";
        private const string KEY_POS_PREGUNTAR_ENVIO_EMAIL = "POS_PREGUNTAR_ENVIO_EMAIL";
        private const string KEY_POS_ARTICULO_LIBRE_HABILITADO = "POS_ARTICULO_LIBRE_HABILITADO";
        private const string KEY_POS_ARTICULO_LIBRE_CLAVE = "POS_ARTICULO_LIBRE_CLAVE";
        private const string KEY_POS_HABILITA_UNIDAD_COMPRA = "POS_HABILITA_UNIDAD_COMPRA";
        private const string KEY_REST_FILTRAR_PLATILLOS = "REST_FILTRAR_PLATILLOS";
        private const string KEY_REST_IMPRIMIR_CUENTA_AUTO = "REST_IMPRIMIR_CUENTA_AUTO";
        private const string KEY_REST_MOSTRAR_PRECIO_BOTON = "REST_MOSTRAR_PRECIO_BOTON";
        private const string KEY_REST_PEDIR_PERSONAS = "REST_PEDIR_PERSONAS";
        private const string KEY_REST_PEDIR_NOTAS = "REST_PEDIR_NOTAS";
        private const string KEY_REST_PARTIDA_FUNCIONES = "REST_PARTIDA_FUNCIONES";
        private const string KEY_REST_TASA_IVA = "REST_TASA_IVA";
        private const string KEY_REST_LEYENDA_CUENTA = "REST_LEYENDA_CUENTA";
        private const string KEY_REST_COMIDA_RAPIDA = "REST_COMIDA_RAPIDA";
        private const string KEY_REST_PEDIR_CANTIDAD = "REST_PEDIR_CANTIDAD";
        /// <summary>
        /// The constant name ends in PUNTOS_COBRO, but the stored key reads PUNTOS_AL_COBRAR. The
        /// same gap between name and text appears in KEY_REST_PAGOS_COBRO_DIRECTO,
        /// KEY_REST_MIN_DESATENDIDA, the KEY_REST_CUENTA_ constants, KEY_REST_RECIBE_ORDENES_PLAT
        /// and KEY_RPT_PLAT_COMISION_ESTIM. Match stored data by the quoted text.
        /// </summary>
        private const string KEY_REST_IMPRIMIR_PUNTOS_COBRO = "REST_IMPRIMIR_PUNTOS_AL_COBRAR";
        private const string KEY_REST_PAGOS_EN_CAJA = "REST_PAGOS_EN_CAJA";
        /// <summary>
        /// This key's text starts with the whole REST_PAGOS_EN_CAJA key from the line above. A
        /// prefix search for REST_PAGOS_EN_CAJA therefore also returns this entry, so compare keys
        /// as whole strings.
        /// </summary>
        private const string KEY_REST_PAGOS_COBRO_DIRECTO = "REST_PAGOS_EN_CAJA_COBRO_DIRECTO";
        private const string KEY_REST_COBRO_TIEMPO = "REST_COBRO_TIEMPO";
        private const string KEY_REST_MIN_DESATENDIDA = "REST_MINUTOS_MESA_DESATENDIDA";
        private const string KEY_REST_SURTIDO_AUTO = "REST_SURTIDO_AUTO";
        private const string KEY_REST_CUENTA_CAJERO = "REST_CUENTA_IMPRIME_CAJERO";
        private const string KEY_REST_CUENTA_TIEMPO = "REST_CUENTA_IMPRIME_TIEMPO";
        private const string KEY_REST_CUENTA_CANCELADOS = "REST_CUENTA_IMPRIME_CANCELADOS";
        private const string KEY_REST_CUENTA_ORDEN_CAT = "REST_CUENTA_ORDEN_CATEGORIAS";
        private const string KEY_REST_KIT_UN_RENGLON = "REST_KIT_UN_RENGLON";
        private const string KEY_REST_OCULTA_MODIFICADORES = "REST_OCULTA_MODIFICADORES";
        private const string KEY_REST_CLAVE_POR_CUENTA = "REST_CLAVE_POR_CUENTA";
        private const string KEY_REST_SEGUNDOS_INACTIVIDAD = "REST_SEGUNDOS_INACTIVIDAD";
        private const string KEY_REST_CLAVE_NUMERICA = "REST_CLAVE_NUMERICA";
        private const string KEY_REST_RECIBE_ORDENES_PLAT = "REST_RECIBE_ORDENES_PLATAFORMA";
        /// <summary>
        /// It is the only key in this list with the RPT_ prefix, even though it sits among the
        /// REST_ keys. Its stored entry lies outside any grouping of keys by REST_.
        /// </summary>
        private const string KEY_RPT_PLAT_COMISION_ESTIM = "RPT_PLATAFORMA_COMISION_ESTIMADA";
        private const string KEY_REST_COVER_ARTICULO = "REST_COVER_ARTICULO";
        /// <summary>
        /// Both service references start null. Any member access before something assigns them
        /// throws NullReferenceException.
        /// </summary>
        private ConfigService _configServiceLazy;
        private SystemConfigService _systemConfigServiceLazy;
        /// <summary>
        /// Typed as another form class and null by default. It holds no form instance until code
        /// assigns one.
        /// </summary>
        private ConfiguracionFrm _legacyConfiguracionFrm;

        private TextEdit _txtHuellaKey;
        private TextEdit _txtCajaEstaComputadora;
        private SimpleButton _btnCambiarCaja;
        /// <summary>
        /// A LookUpEdit keeps the key of the chosen row in EditValue, and EditValue is null while
        /// nothing is chosen. Code that reads the default payment form from it must allow for null.
        /// </summary>
        private LookUpEdit _lkpFormaPagoDefault;

        private CheckEdit _chkPosExigeVendedor;
        private CheckEdit _chkPosConservaVendedorOrigen;
        private LookUpEdit _lkpPosVendedorDefault;
        private CheckEdit _chkPuntosExcluirCredito;
        private CheckEdit _chkPuntosExcluirConDescuento;

        /// <summary>
        /// SpinEdit exposes its value as decimal. The residual balances for receivables and
        /// payables therefore keep exact cents, with no binary floating-point rounding.
        /// </summary>
        private SpinEdit _spnCxcSaldoResidual;
        private SpinEdit _spnCxpSaldoResidual;

        private CheckEdit _chkPosCajaPorCajero;
        private CheckEdit _chkPosSolicitarCliente;
        private CheckEdit _chkPosSolicitarCantidad;
        private CheckEdit _chkPosUnaFilaPorPartida;
        private CheckEdit _chkPosCapturaEnFranja;
        private CheckEdit _chkPosMuestraExistenciaCaptura;
        private CheckEdit _chkPosSolicitarPrecio;

        private CheckEdit _chkPosKitsHabilitados;
        private CheckEdit _chkPosUsarIva;
        private CheckEdit _chkPosUsarIeps;
        private CheckEdit _chkIepsContribuyente;
        private CheckEdit _chkPosRedondeoPrecio;
        private SpinEdit _spnPosRedondeoPaso;
        private SpinEdit _spnPosDescuentoSinAutorizacion;
        private SpinEdit _spnPosDescuentoMaximo;
        private SpinEdit _spnPrecioMargenMinimo;
        /// <summary>
        /// A ComboBoxEdit returns the selected or typed item through EditValue. While its text
        /// editing style allows typing, the user can enter text that matches no listed item.
        /// </summary>
        private ComboBoxEdit _cboOfertaBajoCosto;

        /// <summary>
        /// A RadioGroup reports the Value of its checked item through EditValue. It is null while
        /// no item is checked.
        /// </summary>
        private RadioGroup _rgMetodoUtilidad;
        private LabelControl _lblMetodoUtilidadNota;
        /// <summary>
        /// Declared nullable, so it can hold no value at all, which is different from any real
        /// method. _metodoUtilidadLeido, which starts false, is a separate flag and is not derived
        /// from this field.
        /// </summary>
        private BaseMargen? _metodoUtilidadCargado;
        private bool _metodoUtilidadLeido;
        /// <summary>
        /// Starts at 0m. It is a plain copy apart from the editors, so it does not follow later
        /// edits unless code assigns it again.
        /// </summary>
        private decimal _pisoUtilidadMarkUpCargado;
        /// <summary>
        /// Starts false, like the other bool flags in this class.
        /// </summary>
        private bool _cargandoMetodoUtilidad;
        private CheckEdit _chkPosImpuestos;
        private CheckEdit _chkPosImpuestosEditable;
        private CheckEdit _chkPosPrecioIncluyeIva;

        private CheckEdit _chkPreciosGuardaHistorial;

        private CheckEdit _chkPosPermiteDescuentoIndividual;
        private CheckEdit _chkPosPideDescuentoLinea;
        private CheckEdit _chkPosVenderPrecioLibre;
        private CheckEdit _chkPosPrecioComoDescuento;

        /// <summary>
        /// There are three separate check boxes for the unit-of-entry option: POS, inventory and
        /// counts. Each is its own control, so checking one leaves the other two unchanged.
        /// </summary>
        private CheckEdit _chkPosHabilitaUnidadEntrada;
        private CheckEdit _chkInvHabilitaUnidadEntrada;
        private CheckEdit _chkConteoHabilitaUnidadEntrada;

        private ComboBoxEdit _cmbPropuestaAgrupador;
        private CheckEdit _chkPropuestaImporteConImpuestos;
        private SimpleButton _btnPropuestaFabrica;
        private ComboBoxEdit _cmbCotizacionCliente;
        private CheckEdit _chkCotizacionCondicion;
        private CheckEdit _chkCotizacionSinExistencia;
        private CheckEdit _chkPedidoSinExistencia;

        private CheckEdit _chkCotizacionPreguntaCorreo;
        private CheckEdit _chkCotizacionPreguntaWhatsApp;

        private CheckEdit _chkCotizacionOfreceAnticipo;

        private CheckEdit _chkCotizacionVenderSoloUnaVez;

        private CheckEdit _chkConsolidadaMetodoAuto;

        private CheckEdit _chkPosAplicaOfertas;
        private CheckEdit _chkPosSoloAlmacenCaja;

        private CheckEdit _chkPosAplicaPromociones;
        private CheckEdit _chkConsolidadaAvisaOtroCliente;
        private CheckEdit _chkConsolidadaJuntaRenglones;
        private SpinEdit _spnConsolidadaMaxPartidas;

        private ComboBoxEdit _cmbGlobalTicketSinImpuestos;
        private ComboBoxEdit _cmbTicketEnGlobal;

        private CheckEdit _chkPreciosRedondeoActivo;
        private ComboBoxEdit _cboPreciosRedondeoFactor;
        private ComboBoxEdit _cboPreciosRedondeoModo;
        /// <summary>
        /// Starts false. It sits beside the rounding editors above and is not tied to them by
        /// anything in this declaration.
        /// </summary>
        private bool _cargandoRedondeo;

        private CheckEdit _chkPosSolicitarIva;
        private CheckEdit _chkPosSolicitarIeps;
        private CheckEdit _chkPosSolicitarObservaciones;
        private CheckEdit _chkPosOcultarExistenciasBusqueda;
        private CheckEdit _chkPosExistenciaSoloAlmacen;
        private CheckEdit _chkPosOcultarNivelesBusqueda;
        private CheckEdit _chkPosBusquedaTouch;
        private CheckEdit _chkPosTextoDescripcion;
        private CheckEdit _chkPosAvisaOferta;

        private CheckEdit _chkPosTouchDeshacer;
        private CheckEdit _chkPosVentanaSimplificada;
        private CheckEdit _chkPosVentanaTactil;
        private CheckEdit _chkPosOfreceFacturar;

        private CheckEdit _chkConteoCiclicoPos;
        /// <summary>
        /// A CheckedComboBoxEdit allows several items to be checked at once. By default its
        /// EditValue joins the checked values into one separated string, so a set of days arrives
        /// as a single text value that has to be split.
        /// </summary>
        private DevExpress.XtraEditors.CheckedComboBoxEdit _cboConteoCiclicoDias;
        /// <summary>
        /// TimeEdit holds a DateTime in EditValue. The editor shows a time of day, but the date
        /// part is still carried in the value.
        /// </summary>
        private DevExpress.XtraEditors.TimeEdit _tedConteoCiclicoDesde;
        private DevExpress.XtraEditors.TimeEdit _tedConteoCiclicoHasta;
        private CheckEdit _chkConteoCiclicoExistencia;
        private CheckEdit _chkConteoCiclicoCosto;

        private CheckEdit _chkAutzRemota;
        private CheckEdit _chkAutzRemotaMotivo;
        private SpinEdit _spnAutzRemotaMinutos;

        /// <summary>
        /// The maximum level is a SpinEdit, so it comes back as a decimal. Using it as a whole
        /// number needs a conversion.
        /// </summary>
        private SpinEdit _spnPosNivelMaximo;
        private ComboBoxEdit _cmbPosVolumenTraslape;

        private CheckEdit _chkPosConfirmarBorrarPartida;
        private CheckEdit _chkPosAutoguardaBorrador;
        private CheckEdit _chkPosIconosGrandes;

        private CheckEdit _chkPosMontoPrevio;

        private CheckEdit _chkPosPagosGuiado;

        private CheckEdit _chkPosBasculaAutoAceptar;
        private SpinEdit _spnPosBasculaTiempoLectura;

        /// <summary>
        /// A ButtonEdit is a text editor with buttons inside its box. What a button does depends on
        /// the handler attached to it. _iaClaveVisible starts false.
        /// </summary>
        private ButtonEdit _txtIaApiKey;
        private CheckEdit _chkIaActiva;
        private TextEdit _txtIaModelo;
        /// <summary>
        /// The confidence value comes back from the spinner as a decimal.
        /// </summary>
        private SpinEdit _spnIaConfianza;
        private SimpleButton _btnIaProbar;
        private LabelControl _lblIaEstado;
        private bool _iaClaveVisible;

        private TextEdit _txtEmidaEndpoint;
        private TextEdit _txtEmidaTerminalId;
        private TextEdit _txtEmidaClerkId;
        private TextEdit _txtEmidaMerchantId;
        private SpinEdit _spnEmidaTimeout;
        private SpinEdit _spnEmidaTimeoutServicio;
        private SpinEdit _spnEmidaRetry;
        private SpinEdit _spnEmidaRetryDelay;
        private SimpleButton _btnEmidaProbar;
        private LabelControl _lblEmidaEstado;
        /// <summary>
        /// This is a plain WinForms CheckBox, unlike the DevExpress CheckEdit fields around it. Its
        /// state is read through Checked, it has no EditValue, and code that walks the controls
        /// looking for CheckEdit will skip it. The same holds for the three other
        /// System.Windows.Forms.CheckBox fields in this region.
        /// </summary>
        private System.Windows.Forms.CheckBox _chkEmidaHabilitado;
        private SpinEdit _spnEmidaInvoice;
        /// <summary>
        /// An int that starts at 0. It is kept apart from the invoice spinner on the line above, so
        /// edits in the spinner do not change it unless code copies the value over.
        /// </summary>
        private int _emidaInvoiceBaseline;
        private System.Windows.Forms.CheckBox _chkEmidaIgnoreSsl;
        /// <summary>
        /// This is fully qualified, but it is the same DevExpress SpinEdit type as the unqualified
        /// SpinEdit fields. The using DevExpress.XtraEditors directive makes the two spellings
        /// interchangeable, and the same applies to CheckEdit, TextEdit and the other editors.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnEmidaComisionRecarga;
        private DevExpress.XtraEditors.SpinEdit _spnEmidaComisionServicio;
        private DevExpress.XtraEditors.SpinEdit _spnEmidaComisionOtro;
        /// <summary>
        /// The interval and attempts spinners return decimals. Using either as a count or a timer
        /// length needs a conversion to an integer type.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnEmidaLookupIntervalo;
        private DevExpress.XtraEditors.SpinEdit _spnEmidaLookupIntentos;

        private TextEdit _txtEmidaSiteId;
        private TextEdit _txtEmidaMarca;
        private TextEdit _txtEmidaChatWidget;

        /// <summary>
        /// The invoice type is picked in a ComboBoxEdit, so EditValue holds the chosen item or
        /// typed text, not a numeric code.
        /// </summary>
        private ComboBoxEdit _cmbEmidaTipoFactura;
        private System.Windows.Forms.CheckBox _chkEmidaMostrarSaldo;
        private System.Windows.Forms.CheckBox _chkEmidaOmiteMensaje;

        private ButtonEdit _txtBanxicoToken;
        private SimpleButton _btnBanxicoProbar;
        private LabelControl _lblBanxicoEstado;
        /// <summary>
        /// Starts false. It is the Banxico counterpart of _iaClaveVisible above.
        /// </summary>
        private bool _banxicoTokenVisible;

        private CheckEdit _chkPosPreguntarWhatsApp;
        private CheckEdit _chkPosPreguntarEmail;
        private CheckEdit _chkPosPreguntarImpresionTrasEnvio;
        private SimpleButton _btnConfigurarWaCloud;
        private CheckEdit _chkPosArticuloLibre;
        /// <summary>
        /// The free-item key is plain text in a TextEdit. Whether it names an existing article is
        /// not checked by the editor itself.
        /// </summary>
        private TextEdit _txtPosArticuloLibreClave;

        #region Sistema de puntos / promociones

        private CheckEdit _chkPuntosHabilitado;
        private SpinEdit _spnPuntosPesosPorPunto;
        private SpinEdit _spnPuntosValorCanje;
        private SpinEdit _spnPuntosMinimoCanje;
        private SpinEdit _spnPuntosDiasVigencia;
        private CheckEdit _chkPuntosExcluirEspeciales;
        /// <summary>
        /// Client types are captured in a single TextEdit. A list of several types therefore has to
        /// be packed into one string and parsed back out.
        /// </summary>
        private TextEdit _txtPuntosTiposCliente;

        private RadioGroup _rgPuntosMetodo;
        private LabelControl _lblPuntosMetodo;
        /// <summary>
        /// Nullable, so "no method held" is different from every real method. The bool
        /// _puntosMetodoLeido on the next line starts false and is kept separately.
        /// </summary>
        private MetodoPuntos? _puntosMetodoCargado;
        private bool _puntosMetodoLeido;
        /// <summary>
        /// The expected redemption comes back as a decimal from the spinner, like the other point
        /// amounts in this region.
        /// </summary>
        private SpinEdit _spnPuntosCanjeEsperado;

        /// <summary>
        /// Starts false. It sits with _lblMermasNormales in the points region, although region
        /// placement has no effect on behaviour.
        /// </summary>
        private bool _mermasNormalesLeidas;
        private LabelControl _lblMermasNormales;

        #endregion

        #region Cajón de dinero

        private ComboBoxEdit _cmbCajonMetodo;

        #endregion Cajón de dinero

        #region Visor POS

        private DevExpress.XtraEditors.SpinEdit _spnVisorColumnas;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbVisorTipo;
        private DevExpress.XtraEditors.SpinEdit _spnVisorMonitor;
        private DevExpress.XtraEditors.TextEdit _txtVisorImagen;
        private DevExpress.XtraEditors.SpinEdit _spnVisorImagenSegundos;
        private DevExpress.XtraEditors.TextEdit _txtVisorTitulo;
        private DevExpress.XtraEditors.TextEdit _txtVisorReposo1;
        private DevExpress.XtraEditors.TextEdit _txtVisorReposo2;

        #endregion Visor POS

        #region Báscula

        /// <summary>
        /// This field is declared in the Báscula region although its name belongs with the
        /// cash-drawer field above. Regions only group source text and change nothing at run time.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cmbCajonTipoComando;

        /// <summary>
        /// Both _suppress flags start false. They are ordinary fields, so any code that sets one is
        /// responsible for setting it back.
        /// </summary>
        private bool _suppressCajonPrefill;

        private DevExpress.XtraEditors.ComboBoxEdit _cmbBasculaModelo;
        private bool _suppressBasculaModelo;

        #endregion Báscula

        private DevExpress.XtraEditors.SpinEdit _spnPosTasaIva;

        #region Datos de la empresa

        private DevExpress.XtraEditors.TextEdit _txtEmpresa;
        private DevExpress.XtraEditors.TextEdit _txtNombreComercial;
        private DevExpress.XtraEditors.TextEdit _txtDomicilioExpedicion;
        private DevExpress.XtraEditors.TextEdit _txtRfc;

        private DevExpress.XtraEditors.TextEdit _txtDireccion;
        /// <summary>
        /// The tooltip text is a compile-time constant embedded at each use. Its wording tells
        /// users to enter the address on a single line.
        /// </summary>
        private const string TOOLTIP_DOMICILIO_BASE =
            "Domicilio que se imprime en tickets, facturas, cotizaciones y demás documentos. Captúrelo en una sola línea.";
        private DevExpress.XtraEditors.TextEdit _txtTelefono;
        private DevExpress.XtraEditors.TextEdit _txtCorreo;
        private DevExpress.XtraEditors.TextEdit _txtRegimenFiscalRo;
        private DevExpress.XtraEditors.TextEdit _txtLugarExpedicionRo;
        private LabelControl _lblEmpresaFiscal;
        /// <summary>
        /// Starts false. It is a plain flag beside the address editor and does not change when the
        /// editor text changes.
        /// </summary>
        private bool _direccionVieneDeRespaldo;

        #endregion

        #region  Pagaré

        private DevExpress.XtraEditors.TextEdit _txtPagareLugarSuscripcion;
        private DevExpress.XtraEditors.TextEdit _txtPagareLugarPago;

        /// <summary>
        /// Interest is a TextEdit, not a SpinEdit. It holds free text, so any number in it must be
        /// parsed, and empty or non-numeric input has to be handled.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtPagareInteres;
        private DevExpress.XtraEditors.CheckEdit _chkPagareNoNegociable;
        /// <summary>
        /// The number of instalments and the days between them come back as decimals. They need
        /// conversion before use as whole counts.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnPagareParcialidades;
        private DevExpress.XtraEditors.SpinEdit _spnPagareDiasEntre;

        private DevExpress.XtraEditors.LabelControl _lblPagareEstado;

        #endregion

        #region  Carpeta de documentos

        /// <summary>
        /// The folder path is text in a ButtonEdit. The editor does not check that the folder
        /// exists.
        /// </summary>
        private DevExpress.XtraEditors.ButtonEdit _txtRutaDocumentos;

        #endregion

        #region Azure

        private DevExpress.XtraEditors.CheckEdit _chkAzureServidor;
        private DevExpress.XtraEditors.CheckEdit _chkCajaAlmacenOtraTienda;
        /// <summary>
        /// A plain copy kept apart from _chkCajaAlmacenOtraTienda, so it keeps whatever value was
        /// stored in it even after the user changes the check box. Comparing the two shows whether
        /// the option was changed.
        /// </summary>
        private bool _cajaAlmacenOtraTiendaAlCargar;

        private DevExpress.XtraEditors.ComboBoxEdit _cmbAzureOffset;
        /// <summary>
        /// An int that starts at 0 and is kept apart from _cmbAzureOffset. Later edits in the combo
        /// leave it unchanged unless code assigns it again.
        /// </summary>
        private int _azureMinutosAlCargar;

        private ComboBoxEdit _cmbZonaHoraria;
        private LabelControl _lblZonaHoraria;
        /// <summary>
        /// A nullable int. Null means no minute value is held, which is different from 0 minutes, a
        /// real offset.
        /// </summary>
        private int? _minutosServidorSql;

        #endregion Azure

        #region Clientes

        private DevExpress.XtraEditors.CheckEdit _chkClientePermitirCredito;
        private DevExpress.XtraEditors.CheckEdit _chkClienteBloquearMorosos;
        /// <summary>
        /// Credit days, prompt-payment days and percentages, and late-charge values are all
        /// TextEdits rather than SpinEdits. Their text must be parsed into numbers, and blank or
        /// invalid text has to be handled by whoever reads them.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtClienteDiasCredito;
        private DevExpress.XtraEditors.TextEdit _txtProntoPagoDias;
        private DevExpress.XtraEditors.TextEdit _txtProntoPagoPct;
        private DevExpress.XtraEditors.TextEdit _txtMoraPct;
        private DevExpress.XtraEditors.TextEdit _txtMoraGracia;
        private DevExpress.XtraEditors.LabelControl _lblProntoPago;

        private CheckEdit _chkCliTarjeta;
        private CheckEdit _chkCajaSoloCotiza;

        private TextEdit _txtCliTarjetaPrefijo;
        /// <summary>
        /// The card length spinner returns a decimal. Comparing it with the character count of a
        /// card number needs a conversion to int.
        /// </summary>
        private SpinEdit _spnCliTarjetaLongitud;
        /// <summary>
        /// The default client is held as a LookUpEdit key value, which is null while no row is
        /// chosen.
        /// </summary>
        private LookUpEdit _lkpClientePredeterminado;

        #endregion

        #region Movimientos de almacén

        private DevExpress.XtraEditors.CheckEdit _chkMovSolicitarMotivo;
        private DevExpress.XtraEditors.CheckEdit _chkMovPermitirNegativo;
        private DevExpress.XtraEditors.CheckEdit _chkMovEscribirLegacy;
        private DevExpress.XtraEditors.CheckEdit _chkMovSalidaCaducidadPeps;
        private DevExpress.XtraEditors.CheckEdit _chkMovConciliarConteo;

        private SimpleButton _btnMovVerificarParidad;
        /// <summary>
        /// The costing method is chosen in a ComboBoxEdit, so the method arrives as the item or
        /// text shown, not as a typed enum.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cmbMovMetodoCosto;

        #endregion

        #region Inventarios

        private DevExpress.XtraEditors.CheckEdit _chkInvSoloAlmacenCaja;
        private DevExpress.XtraEditors.CheckEdit _chkInvDocUbicacion;
        private DevExpress.XtraEditors.CheckEdit _chkInvDocFamilia;
        private DevExpress.XtraEditors.LabelControl _lblInvDocExtras;
        private DevExpress.XtraEditors.CheckEdit _chkInvExistenciasAux;
        private DevExpress.XtraEditors.CheckEdit _chkInvCapturaRapida;
        private DevExpress.XtraEditors.CheckEdit _chkInvSurtidoRecorrido;
        private DevExpress.XtraEditors.CheckEdit _chkComprasCapturaRapida;
        private DevExpress.XtraEditors.LabelControl _lblCapturaRapida;
        private DevExpress.XtraEditors.CheckEdit _chkConteoDoble;
        private DevExpress.XtraEditors.CheckEdit _chkConteoDobleTodo;
        private DevExpress.XtraEditors.CheckEdit _chkConteoDobleOtro;
        /// <summary>
        /// The double-count tolerance is free text in a TextEdit and must be parsed before any
        /// comparison.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtConteoDobleTol;
        private DevExpress.XtraEditors.LabelControl _lblConteoDoble;
        /// <summary>
        /// The cycle count figures (per day, and days for classes A, B and C) are TextEdits. Each
        /// value is parsed separately, and one can be empty while the others are filled.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtCicloPorDia;
        private DevExpress.XtraEditors.TextEdit _txtCicloDiasA;
        private DevExpress.XtraEditors.TextEdit _txtCicloDiasB;
        private DevExpress.XtraEditors.TextEdit _txtCicloDiasC;
        private DevExpress.XtraEditors.LabelControl _lblCiclo;
        /// <summary>
        /// The free and maximum exit limits are text fields. Whether the maximum is above the free
        /// amount is not enforced by the editors themselves.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtSalidaLibre;
        private DevExpress.XtraEditors.TextEdit _txtSalidaMaximo;
        private DevExpress.XtraEditors.LabelControl _lblSalidaTope;
        private DevExpress.XtraEditors.CheckEdit _chkComisionSoloCobrado;
        private DevExpress.XtraEditors.CheckEdit _chkAvisaCambioPrecio;
        /// <summary>
        /// The minimum for the price-change warning comes from a SpinEdit as a decimal.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnAvisaCambioPrecioMin;
        private DevExpress.XtraEditors.TextEdit _txtComisionMinimo;
        private DevExpress.XtraEditors.LabelControl _lblInvSoloAlmacenCaja;
        private DevExpress.XtraEditors.CheckEdit _chkInvCostoPonderado;
        private DevExpress.XtraEditors.CheckEdit _chkInvCostoPropaga;
        private DevExpress.XtraEditors.CheckEdit _chkInvTraspasoCosto;
        private DevExpress.XtraEditors.CheckEdit _chkInvCostoReceta;
        private DevExpress.XtraEditors.CheckEdit _chkInvEtiquetasEntrada;
        private DevExpress.XtraEditors.SpinEdit _spnInvEtiquetasTope;
        private DevExpress.XtraEditors.CheckEdit _chkInvDesglosaImpuestos;
        private DevExpress.XtraEditors.CheckEdit _chkIepsEsCosto;
        private DevExpress.XtraEditors.CheckEdit _chkInvTraspasoTransito;
        private DevExpress.XtraEditors.CheckEdit _chkComprasRepreciar;
        private DevExpress.XtraEditors.CheckEdit _chkComprasRepreciarCompuestos;
        private DevExpress.XtraEditors.CheckEdit _chkComprasRepreciarSiempre;
        private DevExpress.XtraEditors.CheckEdit _chkComprasPrecioResumen;
        private DevExpress.XtraEditors.SpinEdit _spnCotizacionVigencia;
        /// <summary>
        /// The article decimals value is text in a TextEdit, not a spinner, so a value like "2" has
        /// to be parsed before it can set a decimal count.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtArtDecimales;
        private DevExpress.XtraEditors.CheckEdit _chkArtLeerCb25;
        private DevExpress.XtraEditors.CheckEdit _chkArtLeerCb26;

        #endregion

        private DevExpress.XtraEditors.CheckEdit _chkPosMostrarMiniatura;
        private DevExpress.XtraEditors.SpinEdit _spnPosMiniaturaSeg;
        private DevExpress.XtraEditors.SimpleButton _btnSubirLogoPOS;
        private DevExpress.XtraEditors.PictureEdit _picLogoPOSPreview;
        private DevExpress.XtraEditors.SpinEdit _spnPosGridFontSize;
        private DevExpress.XtraEditors.CheckEdit _chkPosRenglonesIntercalados;

        #region Ticket

        /// <summary>
        /// The ticket format is picked from a ComboBoxEdit. FORMATO_IMPRESION_HEREDA further down
        /// is a fixed display text of the kind such a combo can list.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cmbDocFormatoTicket;
        private OpcionesDocumentoGrid _gridOpcionesDocumento;
        private DevExpress.XtraEditors.MemoEdit _txtTicketHeader;
        private DevExpress.XtraEditors.MemoEdit _txtTicketFooter;
        private DevExpress.XtraEditors.MemoEdit _txtReciboLeyenda;
        private DevExpress.XtraEditors.ButtonEdit _txtTicketLogo;
        private DevExpress.XtraEditors.ButtonEdit _txtTicketLogoPie;
        private DevExpress.XtraEditors.PictureEdit _picTicketLogo;
        private DevExpress.XtraEditors.PictureEdit _picTicketLogoPie;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbTicketLogoTratamiento;
        private DevExpress.XtraEditors.SpinEdit _spnTicketLogoNivel;
        private DevExpress.XtraEditors.SpinEdit _spnTicketLogoAlto;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbTicketPieTratamiento;
        private DevExpress.XtraEditors.SpinEdit _spnTicketPieNivel;
        private DevExpress.XtraEditors.SpinEdit _spnTicketPieAlto;
        private DevExpress.XtraEditors.LabelControl _lblTicketLogoHeredado;
        private DevExpress.XtraEditors.SimpleButton _btnQuitarLogoHeredado;
        /// <summary>
        /// A layout item wraps a control together with its caption. Keeping the items lets code
        /// hide or show the caption and the control in one step by switching the item's visibility.
        /// </summary>
        private DevExpress.XtraLayout.LayoutControlItem _itemLogoHeredado;
        private DevExpress.XtraLayout.LayoutControlItem _itemQuitarLogoHeredado;
        /// <summary>
        /// A byte array that starts null. Null (no image held) is different from an empty array.
        /// </summary>
        private byte[] _logoHeredado;
        /// <summary>
        /// Starts false. It is a plain flag, separate from _logoHeredado, so setting it does not
        /// clear the bytes held there.
        /// </summary>
        private bool _quitarLogoHeredado;

        private DevExpress.XtraEditors.SpinEdit _spnTicketRegaloVigencia;
        private DevExpress.XtraEditors.CheckEdit _chkTicketPreview;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbAnchoPapel;
        private DevExpress.XtraEditors.ComboBoxEdit _cmbModoImpresora;

        #endregion

        #region Rubros del corte de caja

        /// <summary>
        /// Check boxes for cash-cut sections are split between this region and the later "Rubros de
        /// corte de caja" region. Code that goes over all of them has to cover both groups.
        /// </summary>
        private DevExpress.XtraEditors.CheckEdit _chkCorteDesgloseOperaciones;
        private DevExpress.XtraEditors.CheckEdit _chkCorteDesgloseFormaPago;
        private DevExpress.XtraEditors.CheckEdit _chkCorteArticulosVendidos;
        private DevExpress.XtraEditors.CheckEdit _chkCortePorFamilia;
        private DevExpress.XtraEditors.CheckEdit _chkCortePorSubfamilia;
        private DevExpress.XtraEditors.CheckEdit _chkCortePorCategoria;
        private DevExpress.XtraEditors.CheckEdit _chkCortePorTipo;
        private DevExpress.XtraEditors.CheckEdit _chkCorteRetiros;
        private DevExpress.XtraEditors.CheckEdit _chkCorteDescuentos;

        #endregion

        /// <summary>
        /// These check boxes sit outside any region. Their place in the source has no effect on how
        /// they behave.
        /// </summary>
        private CheckEdit _chkCajaNoFactura;
        private CheckEdit _chkDevRequiereCliente;
        private CheckEdit _chkDevExigeTicket;
        private CheckEdit _chkVentaEliminarSoloDia;
        private CheckEdit _chkCliDatosObligatorios;
        private CheckEdit _chkPosProhibePrecioCero;

        #region Parámetros por estación

        private SpinEdit _spnSesionInactividad;
        private SpinEdit _spnCatalogoSondeo;

        #endregion

        #region Rubros de corte de caja

        /// <summary>
        /// This is the second group of cash-cut check boxes. It belongs with the group in "Rubros
        /// del corte de caja" despite the separate region.
        /// </summary>
        private DevExpress.XtraEditors.CheckEdit _chkCorteTotalesOperaciones;
        private DevExpress.XtraEditors.CheckEdit _chkCorteTiempoAire;
        private DevExpress.XtraEditors.CheckEdit _chkCorteCotizacionesPend;

        #endregion

        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirUnidadAux;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirCantidadAux;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirPrecioUnitario;
        private DevExpress.XtraEditors.CheckEdit _chkTicketDesglosaIva;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirLogo;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirCliente;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirPuntos;
        private DevExpress.XtraEditors.CheckEdit _chkTicketPuntosSaldos;
        private DevExpress.XtraEditors.CheckEdit _chkTicketAhorro;
        /// <summary>
        /// The ticket identifier is picked in a ComboBoxEdit, so the choice arrives as item or
        /// typed text.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cmbTicketIdentificador;

        private CheckEdit _chkTicketObsPartida;
        private CheckEdit _chkTicketSeparaRenglones;
        /// <summary>
        /// The minimum savings amount is a TextEdit, so it is text that must be parsed, unlike the
        /// decimal spinners used elsewhere.
        /// </summary>
        private TextEdit _txtTicketAhorroMin;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimirEntrega;
        private DevExpress.XtraEditors.CheckEdit _chkTicketImprimeAlmacen;
        private DevExpress.XtraEditors.CheckEdit _chkOrdenSurtimiento;
        private DevExpress.XtraEditors.CheckEdit _chkOrdenSurtimientoAuto;

        #region Escape del ticket

        /// <summary>
        /// The start and end escape sequences are free text in TextEdits. Whatever the user types
        /// is held as entered, with no check by the editor.
        /// </summary>
        private TextEdit _txtEscapeInicial;
        private TextEdit _txtEscapeFinal;
        private LabelControl _lblEscape;

        #endregion

        #region POS-Restaurante · comandera compacta

        private CheckEdit _chkTicketCompacto;
        private CheckEdit _chkTicketFolioBarras;

        #endregion

        private CheckEdit _chkPreguntaImpresorasInicio;

        private SimpleButton _btnEditarFormatos;

        /// <summary>
        /// The left and right margins come back from the spinners as decimals.
        /// </summary>
        private SpinEdit _spnMargenIzquierdo;
        private SpinEdit _spnMargenDerecho;

        /// <summary>
        /// A fixed display text compiled into each use. Comparisons against it only match text that
        /// came from this same constant.
        /// </summary>
        private const string FORMATO_IMPRESION_HEREDA = "Como está configurado hoy";

        #region FIFO de rollo + reporte de inventarios de papelería

        private DevExpress.XtraEditors.CheckEdit _chkRolloActivo;
        private DevExpress.XtraEditors.SpinEdit _spnRolloUmbralRetazo;
        private DevExpress.XtraEditors.SpinEdit _spnRolloRemanenteUtil;
        private DevExpress.XtraEditors.CheckEdit _chkRolloExigeTono;
        private DevExpress.XtraEditors.CheckEdit _chkRolloMulti;
        /// <summary>
        /// The maximum number of cuts comes back from the spinner as a decimal and needs conversion
        /// for use as a count.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnRolloMaxCortes;
        private DevExpress.XtraEditors.CheckEdit _chkCatalogosExtendidos;

        #endregion FIFO de rollo + reporte de inventarios de papelería

        #region Impresión de genéricos por unidad

        private DevExpress.XtraEditors.CheckEdit _chkGenericoActivo;
        private DevExpress.XtraEditors.CheckEdit _chkGenericoExigeCat;
        private DevExpress.XtraEditors.CheckEdit _chkGenericoRecorta;
        private DevExpress.XtraEditors.SpinEdit _spnGenericoMaxRen;

        #endregion Impresión de genéricos por unidad

        #region Catálogo de códigos de barras

        /// <summary>
        /// Prefix lists for weight, piece and amount barcodes are single TextEdits, so several
        /// prefixes share one string. Lengths and decimals sit in spinners and come back as decimal
        /// values.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit _txtCbPesoPrefijos;
        private DevExpress.XtraEditors.SpinEdit _spnCbPesoLongTotal;
        private DevExpress.XtraEditors.SpinEdit _spnCbPesoLongClave;
        private DevExpress.XtraEditors.SpinEdit _spnCbPesoDecimales;

        private DevExpress.XtraEditors.TextEdit _txtCbPiezaPrefijos;
        private DevExpress.XtraEditors.SpinEdit _spnCbPiezaDecimales;

        private DevExpress.XtraEditors.CheckEdit _chkCbMontoHabilitado;
        private DevExpress.XtraEditors.TextEdit _txtCbMontoPrefijos;
        private DevExpress.XtraEditors.SpinEdit _spnCbMontoDecimales;
        private DevExpress.XtraEditors.CheckEdit _chkCbMontoCeroEsPieza;

        private DevExpress.XtraEditors.CheckEdit _chkCbRolloHabilitado;
        private DevExpress.XtraEditors.TextEdit _txtCbRolloPrefC128;
        private DevExpress.XtraEditors.TextEdit _txtCbRolloPrefEan;
        /// <summary>
        /// The roll barcode format is chosen in a ComboBoxEdit, so it arrives as item or text.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cboCbRolloFormato;
        private DevExpress.XtraEditors.CheckEdit _chkCbClaveIncluyePrefijo;

        #endregion

        private DevExpress.XtraEditors.CheckEdit _chkRestFiltrarPlatillos;
        private DevExpress.XtraEditors.CheckEdit _chkRestImprimirCuentaAuto;

        private CheckEdit _chkRestMostrarPrecioBoton;
        private CheckEdit _chkRestPedirPersonas;
        private CheckEdit _chkRestPedirNotas;
        private CheckEdit _chkRestPartidaFunciones;
        private CheckEdit _chkRestComidaRapida;
        private CheckEdit _chkRestPedirCantidad;
        private CheckEdit _chkRestImprimirPuntosCobro;
        private CheckEdit _chkRestPagosEnCaja;
        private CheckEdit _chkRestPagosCobroDirecto;
        private CheckEdit _chkRestCobroTiempo;
        private CheckEdit _chkRestSurtidoAuto;

        private CheckEdit _chkRestCuentaCajero;
        private CheckEdit _chkRestCuentaTiempo;
        private CheckEdit _chkRestCuentaCancelados;
        private CheckEdit _chkRestCuentaOrdenCat;

        private CheckEdit _chkRestKitUnRenglon;
        private CheckEdit _chkRestOcultaModif;

        private CheckEdit _chkRestClavePorCuenta;
        private CheckEdit _chkRestClaveNumerica;

        /// <summary>
        /// The card size, initial grouping, kiosk grouping and grid fit settings are ComboBoxEdits.
        /// The column and row counts are spinners returning decimals.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit _cboRestTamanoTarjetas;
        private DevExpress.XtraEditors.ComboBoxEdit _cboRestAgrupadorInicial;
        private DevExpress.XtraEditors.ComboBoxEdit _cboKioskoAgrupador;
        private DevExpress.XtraEditors.SpinEdit _spnRestGruposColumnas;
        private DevExpress.XtraEditors.SpinEdit _spnRestGruposFilas;
        private DevExpress.XtraEditors.ComboBoxEdit _cboRestGruposAjuste;

        // Plataformas de pedidos.
        private CheckEdit _chkRestRecibeOrdenesPlat;
        private CheckEdit _chkRptPlatComisionEstimada;

        private DevExpress.XtraEditors.LabelControl _lblRestAvisoInactividad;
        /// <summary>
        /// Both the warning label and the layout item that contains it are kept, so the warning's
        /// caption area can be shown or hidden as a unit.
        /// </summary>
        private DevExpress.XtraLayout.LayoutControlItem _itemRestAvisoInactividad;
        /// <summary>
        /// Starts false. It is independent of the inactivity spinner declared two lines below.
        /// </summary>
        private bool _avisoInactividadRechazado;

        private DevExpress.XtraEditors.SpinEdit _spnRestSegInactividad;

        private DevExpress.XtraEditors.SpinEdit _spnRestCoverArticulo;

        private DevExpress.XtraEditors.SpinEdit _spnRestMinDesatendida;
        private DevExpress.XtraEditors.SpinEdit _spnRestProtectorMin;

        /// <summary>
        /// The restaurant VAT rate has its own spinner, separate from _spnPosTasaIva, so the two
        /// rates can differ.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnRestTasaIva;
        /// <summary>
        /// The account legend is multi-line text in a MemoEdit, so it can contain line breaks.
        /// </summary>
        private DevExpress.XtraEditors.MemoEdit _txtRestLeyendaCuenta;

        #region FacturaIntegral híbrida · eslabón 1

        private CheckEdit _chkHibActivo;
        private TextEdit _txtHibServidor;
        private TextEdit _txtHibBd;
        private CheckEdit _chkHibWinAuth;
        private TextEdit _txtHibUsuario;
        private TextEdit _txtHibPassword;
        private SimpleButton _btnHibProbarLocal;
        private LabelControl _lblHibEstadoLocal;

        private CheckEdit _chkSyncActivo;
        /// <summary>
        /// The remote value is a MemoEdit, so it holds multi-line text rather than a single line.
        /// </summary>
        private MemoEdit _txtSyncRemoto;
        /// <summary>
        /// The sync interval and batch size come back from the spinners as decimals.
        /// </summary>
        private SpinEdit _spnSyncIntervalo;
        private SpinEdit _spnSyncLote;
        private SimpleButton _btnSyncProbar;
        private LabelControl _lblSyncEstado;

        #endregion

        #region Cobro con tarjeta de débito y crédito

        private CheckEdit _chkNetpayHab;
        private TextEdit _txtNetpayUrl;
        private TextEdit _txtNetpayStore;
        private TextEdit _txtNetpaySerial;
        private TextEdit _txtNetpayCallback;
        private TextEdit _txtNetpayUser;
        private TextEdit _txtNetpayPass;
        /// <summary>
        /// The card-terminal timeout comes from a spinner as a decimal.
        /// </summary>
        private SpinEdit _spnNetpayTimeout;
        private CheckEdit _chkNetpaySandbox;
        private CheckEdit _chkNetpayComprobantePropio;
        private CheckEdit _chkNetpayCopiaNegocio;
        private CheckEdit _chkNetpayPropina;
        /// <summary>
        /// The tip cap comes back from the spinner as a decimal, like the other amounts in this
        /// region.
        /// </summary>
        private SpinEdit _spnNetpayPropinaTope;
        private TextEdit _txtNetpayAuth;
        private TextEdit _txtNetpayCbSecret;
        private TextEdit _txtNetpaySalePath;
        private TextEdit _txtNetpayOAuthPath;
        private TextEdit _txtNetpayCancelPath;
        private TextEdit _txtNetpayReprintPath;
        private SpinEdit _spnNetpayWake;
        private TextEdit _txtNetpayDevApiKey;
        private TextEdit _txtNetpayDevUrlTicket;
        private TextEdit _txtNetpayDevUrl;
        private SimpleButton _btnNetpayProbar;
        private LabelControl _lblNetpayEstado;
        /// <summary>
        /// The terminal provider is chosen in a ComboBoxEdit, so the choice is the item or text
        /// shown in the combo.
        /// </summary>
        private ComboBoxEdit _cmbTermProveedor;
        private CheckEdit _chkMpHab;
        private TextEdit _txtMpToken;
        private TextEdit _txtMpTerminal;
        private TextEdit _txtMpStore;
        private TextEdit _txtMpPos;
        private SpinEdit _spnMpTimeout;
        private CheckEdit _chkMpImprimeTerminal;
        private SimpleButton _btnMpProbar;
        private LabelControl _lblMpEstado;
        /// <summary>
        /// A ComboBoxEdit for terminals. Its items are only what code adds to it, so it can be
        /// empty.
        /// </summary>
        private ComboBoxEdit _cmbMpTerminales;
        private SimpleButton _btnMpBuscar;
        private SimpleButton _btnMpPdv;

        #endregion

        #region Cortes de caja comandados

        private CheckEdit _chkCajaObligarCorte2359;
        /// <summary>
        /// The forced-cut hour is a TimeEdit, so its value is a DateTime whose date part is carried
        /// along with the time.
        /// </summary>
        private TimeEdit _tedCajaHoraCorteForzado;
        private SpinEdit _spnCajaAvisoCorteMinAntes;
        private CheckEdit _chkCajaAbrirCajonPostVenta;
        private CheckEdit _chkCajaPideConteoCorte;
        private CheckEdit _chkCajaHabilitarEnCero;
        private CheckEdit _chkCorteImpideCotizaciones;
        private CheckEdit _chkCorteImpideComandas;
        private CheckEdit _chkCorteImpideFacturas;
        /// <summary>
        /// The maximum cut amount and the withdrawal warning and no-sale amounts are SpinEdit
        /// decimals.
        /// </summary>
        private SpinEdit _spnCorteMontoMaximo;
        private CheckEdit _chkCorteNoDesglosaImpuestos;
        private CheckEdit _chkCorteXOcultaImportes;
        private CheckEdit _chkCorteMuestraComisionBancaria;
        private LabelControl _lblCorteComisionBancaria;
        private CheckEdit _chkRetiroPermiteExceder;
        private SpinEdit _spnRetiroAvisaMonto;
        private SpinEdit _spnNoVenderMonto;
        private CheckEdit _chkTraspasoRequiereAceptacion;
        private RadioGroup _rgTraspasoAlCerrar;
        private LabelControl _lblTraspasoAlCerrar;
        private LabelControl _lblTraspasoAlcance;
        private CheckEdit _chkTraspasoCierreSaldoCero;

        /// <summary>
        /// A nullable bool with three states. Null means no value is held, which is different from
        /// both false and true.
        /// </summary>
        private bool? _traspasoAceptacionCargada;
        /// <summary>
        /// A string that starts null. Null is different from an empty action text.
        /// </summary>
        private string _traspasoAccionCargada;

        #endregion

        #region Compras

        private CheckEdit _chkComprasSoloArtProveedor;
        private CheckEdit _chkComprasExigirProveedor;
        private CheckEdit _chkComprasPermitirSinProveedor;
        private CheckEdit _chkComprasCostoIncluyeImpuesto;
        private CheckEdit _chkComprasDescuentoIncluyeImpuesto;
        private CheckEdit _chkComprasPredominaImpuestosXml;
        private CheckEdit _chkComprasDescuentaCaja;
        private CheckEdit _chkComprasExigeReferencia;
        /// <summary>
        /// Purchase order signatures are one TextEdit, so several names have to share a single
        /// string.
        /// </summary>
        private TextEdit _txtOcFirmas;
        private CheckEdit _chkComprasBonificacion;
        private LabelControl _lblComprasBonificacion;
        private LabelControl _lblComprasExigeReferencia;

        private CheckEdit _chkCorteDesglosaRepartidor;
        private LabelControl _lblCorteDesglosaRepartidor;
        private LabelControl _lblComprasDescuentaCaja;

        #endregion

        #region Caja

        private CheckEdit _chkCajaLibroUnico;
        private LabelControl _lblCajaLibroUnico;

        private CheckEdit _chkCajaAlertaDiferencia;
        /// <summary>
        /// The difference threshold is a percentage held as a decimal in a SpinEdit.
        /// </summary>
        private SpinEdit _spnCajaUmbralDiferenciaPct;

        private CheckEdit _chkCajaRetiroProgramado;
        private TimeEdit _tedCajaRetiroProgramadoHora;
        /// <summary>
        /// The scheduled withdrawal amount comes from a spinner as a decimal. Its hour comes from
        /// the TimeEdit above as a DateTime.
        /// </summary>
        private SpinEdit _spnCajaRetiroProgramadoMonto;

        /// <summary>
        /// These constants sit inside the Caja region along with the COMPRAS_ keys. Being const,
        /// they are fixed at compile time whatever region they are placed in.
        /// </summary>
        private const string KEY_CAJA_OBLIGAR_CORTE_2359 = "CAJA_OBLIGAR_CORTE_2359";
        private const string KEY_CAJA_HORA_CORTE_FORZADO = "CAJA_HORA_CORTE_FORZADO";
        private const string KEY_CAJA_AVISO_CORTE_MIN = "CAJA_AVISO_CORTE_MIN_ANTES";
        private const string KEY_CAJA_ABRIR_CAJON_POSTVENTA = "CAJA_ABRIR_CAJON_POSTVENTA";
        private const string KEY_CAJA_PIDE_CONTEO_CORTE = "CAJA_PIDE_CONTEO_CORTE";
        private const string KEY_CAJA_HABILITAR_EN_CERO = "CAJA_HABILITAR_EN_CERO";
        private const string KEY_COMPRAS_SOLO_ARTICULOS_PROVEEDOR = "COMPRAS_SOLO_ARTICULOS_PROVEEDOR";
        private const string KEY_COMPRAS_EXIGIR_PROVEEDOR = "COMPRAS_EXIGIR_PROVEEDOR";
        private const string KEY_COMPRAS_PERMITIR_SIN_PROVEEDOR = "COMPRAS_PERMITIR_SIN_PROVEEDOR";
        private const string KEY_COMPRAS_COSTO_INCLUYE_IMPUESTO = "COMPRAS_COSTO_INCLUYE_IMPUESTO";
        private const string KEY_COMPRAS_DESCUENTO_INCLUYE_IMPUESTO = "COMPRAS_DESCUENTO_INCLUYE_IMPUESTO";
        private const string KEY_COMPRAS_PREDOMINA_IMPUESTOS_XML = "COMPRAS_PREDOMINA_IMPUESTOS_XML";
        private const string KEY_COMPRAS_DESCUENTA_CAJA = "COMPRAS_DESCUENTA_CAJA";
        private const string KEY_COMPRAS_EXIGE_REFERENCIA = "COMPRAS_EXIGE_REFERENCIA";
        private const string KEY_CAJA_ALERTA_DIFERENCIA = "CAJA_ALERTA_DIFERENCIA_HABILITADA";
        private const string KEY_CAJA_UMBRAL_DIFERENCIA_PCT = "CAJA_UMBRAL_DIFERENCIA_PCT";
        private const string KEY_CAJA_RETIRO_PROGRAMADO_HABILITADO = "CAJA_RETIRO_PROGRAMADO_HABILITADO";
        private const string KEY_CAJA_RETIRO_PROGRAMADO_HORA = "CAJA_RETIRO_PROGRAMADO_HORA";
        private const string KEY_CAJA_RETIRO_PROGRAMADO_MONTO = "CAJA_RETIRO_PROGRAMADO_MONTO";

        #endregion

        #region Guardado

        /// <summary>
        /// A list of key/value pairs keeps insertion order and allows the same key more than once,
        /// unlike a Dictionary. It is null until assigned.
        /// </summary>
        private List<KeyValuePair<string, string>> _capturaGuardado;
        /// <summary>
        /// Holds delegates in insertion order, so iterating runs them in the order they were added.
        /// It is null until assigned.
        /// </summary>
        private List<Action> _alGuardar;
        /// <summary>
        /// Element type is nested in ConfigAlcanceService. The list starts null.
        /// </summary>
        private List<ConfigAlcanceService.EscrituraGlobal> _globalesGuardado;
        /// <summary>
        /// The tuple elements are unnamed, so code reaches them as Item1 (the string) and Item2
        /// (the Action).
        /// </summary>
        private List<(string, Action)> _trasGuardar;
        /// <summary>
        /// A fixed display text compiled into each use, so comparisons only match text taken from
        /// this constant.
        /// </summary>
        private const string TextoFuentePorDocumento = "(la de cada documento)";
        /// <summary>
        /// Named in a different style from the KEY_ constants, but like them it is a stored key
        /// whose quoted text decides the entry used.
        /// </summary>
        private const string ClaveCrmDiasSinActividad = "CRM_DIAS_SIN_ACTIVIDAD";
        /// <summary>
        /// An int that starts at 0.
        /// </summary>
        private int _guardadosIntentados;
        private bool _cerradaPorCambioDeCaja;

        #endregion

        #region Controles del formulario

        /// <summary>
        /// An IContainer field of the kind WinForms forms use to hold components.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpBuscar;
        private DevExpress.XtraEditors.LabelControl lblBuscar;
        private DevExpress.XtraEditors.TextEdit _txtBuscarOpcion;
        private DevExpress.XtraEditors.LabelControl _lblBuscarResultado;
        private DevExpress.XtraTab.XtraTabControl _tabControl;
        private System.Windows.Forms.TableLayoutPanel tlpPie;
        private DevExpress.XtraEditors.LabelControl _lblAplicarA;
        private System.Windows.Forms.FlowLayoutPanel flpAplicarA;
        private DevExpress.XtraEditors.LabelControl lblAplicarACaption;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCopiarCajas;
        private DevExpress.XtraEditors.SimpleButton btnImportar;
        private DevExpress.XtraEditors.SimpleButton btnExportar;

        /// <summary>
        /// Two integer layout limits. The maximum for captions is 20 above the minimum for check
        /// boxes.
        /// </summary>
        private const int AnchoMinimoCasilla = 220;
        private const int AnchoMaximoRotulo = 240;
        /// <summary>
        /// As internal constants, these titles can be read by other types in the same assembly and
        /// are compiled into that code as literals.
        /// </summary>
        internal const string TituloCorreo = "Correo electrónico";
        internal const string TituloFacturaElectronica = "Factura electrónica";
        internal const string TituloImpresoras = "Impresoras";

        #endregion

        #region Lavandería y Tintorería

        private DevExpress.XtraEditors.CheckEdit _chkLavReciboFechas;
        private DevExpress.XtraEditors.CheckEdit _chkLavReciboUbicacion;
        private DevExpress.XtraEditors.CheckEdit _chkLavReciboEstado;
        private DevExpress.XtraEditors.CheckEdit _chkLavReciboContrato;
        private DevExpress.XtraEditors.CheckEdit _chkLavReciboFirma;
        private DevExpress.XtraEditors.CheckEdit _chkLavTicketFolio;
        private DevExpress.XtraEditors.CheckEdit _chkLavTicketFechas;
        private DevExpress.XtraEditors.CheckEdit _chkLavTicketEstado;
        private DevExpress.XtraEditors.CheckEdit _chkLavTicketContrato;
        private DevExpress.XtraEditors.MemoEdit _txtLavContrato;
        private DevExpress.XtraEditors.CheckEdit _chkLavPromesaPorServicio;
        /// <summary>
        /// The promised and abandonment days come back from the spinners as decimals.
        /// </summary>
        private DevExpress.XtraEditors.SpinEdit _spnLavDiasPromesa;
        private DevExpress.XtraEditors.SpinEdit _spnLavDiasAbandono;
        /// <summary>
        /// The advance payment form is a LookUpEdit key value, which is null while no row is
        /// chosen.
        /// </summary>
        private DevExpress.XtraEditors.LookUpEdit _lkpLavFormaAnticipo;
        private DevExpress.XtraEditors.MemoEdit _txtLavMensajeListo;
        private DevExpress.XtraEditors.CheckEdit _chkLavInsumos;

        #endregion Lavandería y Tintorería

        /// <summary>
        /// A HashSet ignores duplicates, and Add returns false when the tab is already present. The
        /// set is null until assigned.
        /// </summary>
        private HashSet<Pestana> _pestanasEnCarga;
        /// <summary>
        /// Both _cargaInicial and _cargado start false, as plain bool fields.
        /// </summary>
        private bool _cargaInicial;
        private bool _cargado;

        #endregion
    }
}
