using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Security;
using Microsoft.Data.SqlClient;

namespace IxriZo;

public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm,
    Recargas.IAvisoRecargas, Actualizacion.IDocumentoEnCurso
{
    internal string UltimoMotivoCapturaFranja { get; private set; } = string.Empty;

    protected virtual string MensajeCajaCerrada =>
        "La caja está CERRADA.\n\nDebe habilitar la caja antes de acceder al Punto de Venta.";

    protected virtual string NombreEntidadComercial
        => EsCompra ? "Proveedor" : "Cliente";

    protected virtual bool PermiteRecargas => false;

    /// <summary>Costo del artículo que se propone al capturarlo. Venta no usa costos.</summary>
    protected virtual decimal CostoUnitarioPropuesto(int idArticulo) => 0m;

    /// <summary>Término para los avisos visibles, según la serie: en la
    /// cotización ya no se dice "venta" sino "cotización".</summary>
    protected string NombreDocumentoActual
    {
        get
        {
            // A null series counts as empty. The comparison is case- and whitespace-insensitive,
            // so " tc" still reads as a quote.
            string serie = (SerieFolio ?? string.Empty).Trim().ToUpperInvariant();
            if (EsCompra || serie.StartsWith("CP", StringComparison.Ordinal)) return "compra";
            return serie switch
            {
                "TC" => "cotización",
                "TP" => "pedido",
                _    => "venta",
            };
        }
    }

    protected string NombreDocumentoConArticulo
        => NombreDocumentoActual == "pedido" ? "el pedido" : "la " + NombreDocumentoActual;

    protected virtual string NombrePublicoGeneral
        => EsCompra ? "PROVEEDOR GENERAL" : "PUBLICO EN GENERAL";

    protected virtual bool PermitirSuspenderVenta => !EsCompra;

    protected virtual bool PermiteFacturarEnPos => false;

    protected virtual void AbrirFacturacionDeVenta(int idVenta, string folioVenta) { }

    private bool FacturarTrasGuardarActivo
        => PermiteFacturarEnPos && radioFactura != null && radioFactura.Checked;

    private string _ofertaAplicadaNombre = string.Empty;

    private string _descripcionManualBusqueda = string.Empty;
    private readonly StringBuilder _escanerBuffer = new();
    private readonly object _escanerLock = new();
    private bool _mostrarPagos = true;
    private bool _mostrandoLogoIxriZo = true;

    private readonly Servicios.PrecioService _precioService = new();
    private int _nivelClientePromoCacheId = -1;
    private int _nivelClientePromoCacheVal = 1;
    private readonly Dictionary<int, decimal> _precioListaCache = [];
    protected DataTable dtPagos = new();
    private readonly List<string> _ordenesTerminalAprobadas = [];
    private readonly List<string> _txnNetPayAprobados = [];
    private DataTable dtFormasPago = new();
    private bool _usarIvaGlobal = true;
    private bool _usarIepsGlobal = true;
    private decimal _redondeoPaso = 0.10m;
    // Última vez que se precargó el monto pendiente en el campo de captura.
    private decimal _ultimoMontoAutocompletadoPago = -1m;

    private string _observacionesDocumento = string.Empty;
    // Datos de la recarga vendida.
    private string _recargaInvoiceNo = string.Empty;
    private string _recargaTransactionId = string.Empty;
    private string _recargaTelefono = string.Empty;
    private string _recargaProductName = string.Empty;
    private string _recargaAutorizacion = string.Empty;

    /// <summary>Recargas vendidas en este ticket.</summary>
    private readonly List<RecargaDelTicket> _recargasDelTicket = [];

    private readonly Dictionary<int, string> _unidadSalidaCache = [];
    private long _unidadSalidaGeneracion = -1;
    private int _idFormaPagoPredeterminada = -1;

    /// <summary>Reglas de descuento del convenio del cliente. Vacía si el cliente no
    /// tiene convenio.</summary>
    private List<Core.Clientes.ReglaDescuentoCliente> _convenioCliente = [];

    // Datos del cliente leídos una vez al elegirlo.
    private int _clienteDatosCargadosPara = -1;
    private string _tipoClienteCliente = string.Empty;

    // Huella de la última revisión de existencias y cuándo se hizo.
    private string _huellaExistenciaRevisada = string.Empty;
    private DateTime _huellaExistenciaAl = DateTime.MinValue;

    private readonly List<(int IdLocal, string ChargeId, decimal Monto)> _cargosLanvevikAplicados = [];
    private string _folioReservadoLanvevik = string.Empty;

    // === HELPERS DE MAQUETA ===
    private readonly Dictionary<Control, DevExpress.XtraEditors.LabelControl> _rotulosCaptura = [];
    private readonly Dictionary<Control, Rectangle> _maquetaOriginal = [];
    /// <summary>Fuente original de las etiquetas del pie, para que cada pasada parta
    /// del original.</summary>
    private readonly Dictionary<DevExpress.XtraEditors.LabelControl, Font> _fuenteOriginalPie = [];
    private readonly List<CeldaUi> _celdasEncabezado = [];
    private readonly List<CeldaUi> _celdasCaptura = [];
    private int _altoCabeceraTab = 25;
    private int _anchoBotoneraDecidido = -1;
    private readonly Dictionary<int, int> _caducadoCapturaPorLote = [];
    private string _capturaMontoTouch = string.Empty;
    /// <summary>Sin captura pendiente: el próximo tecleo es nuevo (reemplaza).</summary>
    private bool _montoTouchReemplazar = true;

    private readonly Dictionary<int, IxriZo.Ventas.TemaTouch.FamiliaPago> _paletaFormaTouch = [];
    private string _vendedorDocumentoDescripcion = string.Empty;

    public FrmDocumentoVentaBase()
    {
        InitializeComponent();
        InicializarGrid();
        InicializarGridPagos();
        ConfigurarBarraHerramientas();
        radioFactura.CheckedChanged += radioFactura_CheckedChanged;
        cmbTasa.SelectedIndexChanged += cmbTasa_SelectedIndexChanged;
        EngancharCandadoSinImpuestos();
        EngancharMenuPartida();
        barButtonItem1.ItemClick += barButtonItem1_ItemClick;
        txtDescuentoGeneral.EditValueChanged += (_, _) => { RecalcularDetalleConTasa(); ActualizarTotales(); };
        txtDescuentoGeneral.TextChanged += (_, _) => { RecalcularDetalleConTasa(); ActualizarTotales(); };
        txtDescuentoGeneral.Validating += TxtDescuentoGeneral_Validating;
        AplicarVisibilidadPagos();

        // Captura de código de barras global
        KeyPreview = true;
        KeyDown += FrmDocumentoVentaBase_KeyDown;
        KeyPress += FrmDocumentoVentaBase_KeyPress;
        // Cada vez que la forma gana foco, regresa el cursor al buscador.
        Activated += (_, _) =>
        {
            try { BeginInvoke(new Action(MantenerFocoEnCodigo)); } catch { }
        };

        // Candado de entrada a la pestaña de pagos.
        xtraTabControl1.SelectedPageChanging += xtraTabControl1_SelectedPageChanging;
    }

    // Al salir del campo se valida el descuento contra la política.
    private void TxtDescuentoGeneral_Validating(object? sender, CancelEventArgs e)
        => AsegurarDescuentoGlobalAutorizado();

    /// <summary>Contrasta el descuento global capturado contra la política. Si está
    /// <b>arriba del tope</b> lo acota al máximo permitido y avisa. Si exige autorización
    /// y no está ya autorizado, la pide; si se niega, regresa el campo a 0.</summary>
    private bool AsegurarDescuentoGlobalAutorizado()
    {
        if (txtDescuentoGeneral == null) return true;
        decimal pct = ObtenerDescuentoGeneralPorcentaje();
        if (pct <= 0) return true;

        var politica = Ventas.DescuentoPoliticaConfig.Vigente;
        var veredicto = Core.Ventas.DescuentoPolitica.Evaluar(
            pct, politica, RoleGuard.HasPermission("FUNC_VENTA_DESCUENTO_GLOBAL"),
            Core.Ventas.AmbitoDescuento.General);

        // When capped, the field is first rewritten to the allowed maximum and the rest of the
        // method works with that value. A cap of 0 ends here without asking for authorization.
        if (veredicto.Topado)
        {
            FijarDescuentoGeneralPct(veredicto.PctAplicable);
            pct = veredicto.PctAplicable;
            XtraMessageBox.Show(veredicto.Motivo, "Descuento",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (pct <= 0) return true;
        }
        if (!veredicto.ExigeAutorizacion)
        {
            RecordarDescuentoGlobalAutorizado(pct, politica);
            return true;
        }
        // A prior authorization covers any percentage up to the recorded one, so lowering the
        // discount or retyping the same value does not ask for a supervisor again.
        if (_descuentoGlobalAutorizado && pct <= _pctDescuentoGlobalAutorizado) return true;

        // A user who holds the permission still needs the supervisor dialog for an amount that
        // demands authorization; without the permission the generic permission-or-supervisor path
        // is used.
        bool autorizado = RoleGuard.HasPermission("FUNC_VENTA_DESCUENTO_GLOBAL")
            ? Security.SupervisorAuthDialog.Autorizar(this, "FUNC_VENTA_DESCUENTO_GLOBAL", veredicto.Motivo)
            : RoleGuard.RequirePermissionOSupervisor(this, "FUNC_VENTA_DESCUENTO_GLOBAL",
                "Aplicar descuento global");
        if (autorizado)
        {
            RecordarDescuentoGlobalAutorizado(pct, politica);
            return true;
        }
        // On refusal the whole global discount, not just the excess, goes back to 0 and totals are
        // recomputed.
        txtDescuentoGeneral.Text = "0";
        RecalcularDetalleConTasa();
        ActualizarTotales();
        return false;
    }

    /// <summary>Fija el descuento global al porcentaje dado sin revalidar.</summary>
    private void FijarDescuentoGeneralPct(decimal pct)
    {
        if (txtDescuentoGeneral == null) return;
        txtDescuentoGeneral.Text = pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        RecalcularDetalleConTasa();
        ActualizarTotales();
    }

    /// <summary>Recuerda el descuento global como autorizado: hasta el porcentaje dado si
    /// la política tiene banda libre, o por completo si no.</summary>
    private void RecordarDescuentoGlobalAutorizado(decimal pct, Core.Ventas.PoliticaDescuento politica)
    {
        _descuentoGlobalAutorizado = true;
        // With a free band the authorized ceiling only grows, keeping the highest percentage
        // approved so far. Without one, 100 marks every percentage as authorized for the rest of
        // this document.
        _pctDescuentoGlobalAutorizado = politica.HayBandaLibre ? Math.Max(_pctDescuentoGlobalAutorizado, pct) : 100m;
    }

    /// <summary>Recalcula el descuento automático por forma de pago (sólo ventas): el
    /// porcentaje que ofrezcan las formas capturadas se suma al descuento global tecleado,
    /// reemplazando el que se había sumado antes. Nunca lanza.</summary>
    private void AplicarDescuentoPorFormaPago()
    {
        if (EsCompra || txtDescuentoGeneral == null) return;
        try
        {
            var cobro = new List<Core.Ventas.CobroForma>();
            foreach (DataRow row in dtPagos.Rows)
            {
                if (row["IdFormaPago"] == DBNull.Value) continue;
                int idForma = Convert.ToInt32(row["IdFormaPago"]);
                decimal monto = row["Monto"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Monto"]);
                cobro.Add(new Core.Ventas.CobroForma(
                    idForma, monto, Cajas.FormasPagoFlags.De(idForma)?.DescuentoPct));
            }

            decimal nuevo = Core.Ventas.DescuentoFormaPago.Calcular(cobro).Pct;
            // Unchanged payment discount: return early so the field is not rewritten. Rewriting it
            // would fire EditValueChanged and TextChanged, each of which recalculates again.
            if (nuevo == _pctDescuentoFormaPagoAplicado) return;

            // Only the previously added payment-method share is swapped out, so the percentage
            // typed by the cashier is kept. Example: typed 5 plus a previous 3 shows 8; with a new
            // 2 it becomes 8 - 3 + 2 = 7.
            decimal total = ObtenerDescuentoGeneralPorcentaje() - _pctDescuentoFormaPagoAplicado + nuevo;
            if (total < 0m) total = 0m;
            if (total > 100m) total = 100m;

            _pctDescuentoFormaPagoAplicado = nuevo;
            // Lo que suma la forma de pago queda como autorizado, sin pedir aval extra.
            if (total > _pctDescuentoGlobalAutorizado)
            {
                _descuentoGlobalAutorizado = true;
                _pctDescuentoGlobalAutorizado = total;
            }
            FijarDescuentoGeneralPct(total);
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[VentasFrm.AplicarDescuentoPorFormaPago] " + ex.Message);
        }
    }
    /// <summary>Tope al porcentaje de descuento de UNA línea, según la política. null
    /// en compras.</summary>
    private decimal? TopeDescuentoLinea(int idArticulo)
    {
        if (EsCompra) return null;
        return Ventas.DescuentoPoliticaConfig.Vigente
            .TechoEfectivo(ObtenerDescuentoMaximoArticulo(idArticulo));
    }

    /// <summary>¿El descuento POR LÍNEA está habilitado? Llave
    /// POS_PERMITE_DESCUENTO_INDIVIDUAL, apagado por default.</summary>
    private bool PermiteDescuentoIndividual()
    {
        try
        {
            var v = _configService.Get("POS_PERMITE_DESCUENTO_INDIVIDUAL");
            // Only "TRUE" (any case) or "1" turn the flag on; any other value, or an error reading
            // it, means off.
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
        catch { return false; }
    }

    /// <summary>¿El cajero PUEDE teclear un descuento en una partida? Llave
    /// <c>POS_PIDE_DESCUENTO_LINEA</c>; sin ella cae a
    /// <see cref="PermiteDescuentoIndividual"/>.</summary>
    private bool PideDescuentoLinea()
    {
        try
        {
            var v = _configService.Get("POS_PIDE_DESCUENTO_LINEA");
            // An empty or missing key falls back to the per-line discount setting; any value
            // present, even "0", decides on its own.
            if (string.IsNullOrWhiteSpace(v)) return PermiteDescuentoIndividual();
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
        catch { return false; }
    }

    /// <summary>¿Se permite capturar un precio libre en la línea? Llave
    /// POS_VENDER_PRECIO_LIBRE, apagado por default.</summary>
    private bool VenderPrecioLibreHabilitado()
    {
        try
        {
            var v = _configService.Get("POS_VENDER_PRECIO_LIBRE");
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
        catch { return false; }
    }

    /// <summary>El artículo se vende a precio libre por condición propia, no por llave
    /// de tienda.</summary>
    private static bool ArticuloPrecioSiempreLibre(int idArticulo)
        => idArticulo > 0 && Articulos.ArticuloCache.Obtener(idArticulo).PrecioSiempreLibre;

    /// <summary>¿La captura de pagos es guiada? Siempre con la clave de forma en
    /// pantalla; si no, según la llave POS_PAGOS_GUIADO (default off).</summary>
    private bool PagosGuiadoHabilitado()
    {
        // With the form-code field on screen, guided capture is always on and the setting is not
        // read.
        if (_txtClaveForma != null) return true;
        try
        {
            var v = _configService.Get("POS_PAGOS_GUIADO");
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
        catch { return false; }
    }

    /// <summary>¿El punto de venta ofrece capturar el IVA? Requiere los impuestos
    /// prendidos y la llave POS_SOLICITAR_IVA.</summary>
    private bool SolicitarIvaHabilitado()
    {
        try
        {
            if (!ImpuestosPrendidos()) return false;
            var v = _configService.Get("POS_SOLICITAR_IVA");
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
        catch { return false; }
    }

    /// <summary>Hermano de SolicitarIvaHabilitado para el IEPS: requiere el IEPS global,
    /// los impuestos prendidos y la llave POS_SOLICITAR_IEPS.</summary>
    private bool SolicitarIepsHabilitado()
    {
        try
        {
            if (!_usarIepsGlobal || !ImpuestosPrendidos()) return false;
            var v = _configService.Get("POS_SOLICITAR_IEPS");
            return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
        }
        catch { return false; }
    }

    /// <summary>
    /// ¿Se habilita vender/comprar por la unidad de ENTRADA del artículo, según
    /// el ámbito del documento (compra o venta)?
    /// </summary>
    private bool HabilitaUnidadEntrada() =>
        Articulos.UnidadEntradaConfig.Habilitada(
            EsCompra ? Core.Articulos.AmbitoUnidadEntrada.MovimientosAlmacen
                     : Core.Articulos.AmbitoUnidadEntrada.PuntoVenta);

    /// <summary>Autoriza el descuento por línea una vez por instancia. Sin el permiso
    /// pide supervisor; si no se autoriza, devuelve false.</summary>
    private bool AutorizarDescuentoLinea()
    {
        // Authorization is remembered for the life of this form instance, so only the first line
        // discount may ask for a supervisor.
        if (_descuentoLineaAutorizado) return true;
        if (RoleGuard.HasPermission("FUNC_VENTA_DESCUENTO_LINEA")) { _descuentoLineaAutorizado = true; return true; }
        bool ok = RoleGuard.RequirePermissionOSupervisor(this, "FUNC_VENTA_DESCUENTO_LINEA", "Aplicar descuento por línea");
        if (ok) _descuentoLineaAutorizado = true;
        return ok;
    }

    /// <summary>Compuerta de ENTRAR a cobrar: cualquier cambio a la pestaña de pagos
    /// pasa por <see cref="RevisarAntesDeCobrar"/>.</summary>
    private void xtraTabControl1_SelectedPageChanging(object? sender, DevExpress.XtraTab.TabPageChangingEventArgs e)
    {
        // The flag is set by EntrarACobrar while it switches the page itself, so the checks that
        // already ran there are not repeated here; only a switch to the payments page is gated.
        if (_candadosDeCobroRevisados || _soloParaMedir) return;
        if (e.Page != xtraTabPagePagos) return;
        if (!RevisarAntesDeCobrar()) e.Cancel = true;
    }

    /// <summary>La puerta única del cobro. Devuelve false si NO se debe entrar.</summary>
    private bool RevisarAntesDeCobrar()
    {
        // Order matters: the price-range capture check runs first, and the global discount check
        // comes before the customer and stock checks. Its result is ignored, because a refused
        // authorization has already reset the field to 0 and payment may proceed without the
        // discount.
        if (!AsegurarSinCapturaEnFranja()) return false;
        AsegurarDescuentoGlobalAutorizado();
        if (!AsegurarClienteAntesDePagos()) return false;
        if (!AsegurarVendedorAntesDePagos()) return false;
        if (!AsegurarSinRenglonesEnCero()) return false;
        if (!AsegurarFacturaConImpuestos()) return false;
        if (!AsegurarRecetasDelTicket()) return false;
        if (!AsegurarExistenciasDelTicket()) return false;
        if (!AsegurarPreciosVigentes()) return false;
        // Promotion caps are applied but never block entry, unlike every earlier check.
        AsegurarTopesDePromocion();
        return true;
    }

    /// <summary>Entra a cobrar: pasa a la pestaña de pagos sólo si los candados lo permiten.</summary>
    private bool EntrarACobrar()
    {
        if (_ventanaSimplificada) return EntrarACobroSimplificado();
        if (xtraTabControl1 == null || xtraTabPagePagos == null) return false;
        if (xtraTabControl1.SelectedTabPage == xtraTabPagePagos) return true;
        if (!RevisarAntesDeCobrar()) return false;

        // Reset in finally so that an exception while switching pages cannot leave every later
        // page change unchecked.
        _candadosDeCobroRevisados = true;          // que el cambio de página no se revise dos veces
        try { xtraTabControl1.SelectedTabPage = xtraTabPagePagos; }
        finally { _candadosDeCobroRevisados = false; }
        // Returns the real resulting page, since another SelectedPageChanging handler may still
        // have cancelled the switch.
        return xtraTabControl1.SelectedTabPage == xtraTabPagePagos;
    }

    private void FrmDocumentoVentaBase_KeyPress(object? sender, KeyPressEventArgs e)
    {
        // Control characters such as Enter, Backspace and Tab are left to the focused control.
        if (char.IsControl(e.KeyChar)) return;
        if (txtArticuloCodigo == null || !txtArticuloCodigo.Enabled || !txtArticuloCodigo.Visible) return;

        var active = ControlEnfocado();

        // Si el foco está en el código o en algún campo de captura → no interferir
        if (active == txtArticuloCodigo || EsCampoDeCaptura(active))
            return;

        // Mover foco al txtArticuloCodigo y escribir el carácter ahí
        txtArticuloCodigo.Focus();
        // The character is appended at the end and the caret moved after it, so typing or a
        // scanner burst coming from any non-input control builds the code in order.
        txtArticuloCodigo.Text += e.KeyChar;
        txtArticuloCodigo.SelectionStart = txtArticuloCodigo.Text.Length;
        e.Handled = true;
    }

    private Control ControlEnfocado()
    {
        Control c = ActiveControl;
        // Walks down nested containers to the innermost focused control. The self-reference test
        // stops an endless loop.
        while (c is ContainerControl cc && cc.ActiveControl != null && cc.ActiveControl != c)
            c = cc.ActiveControl;
        return c;
    }

    private static bool EsCampoDeCaptura(Control c)
    {
        if (c is DevExpress.XtraEditors.BaseEdit) return true;
        if (c is TextBoxBase) return true;
        if (c is DevExpress.XtraGrid.GridControl gc)
        {
            // A grid counts as an input field only while one of its cells is being edited;
            // otherwise keystrokes are redirected to the code box.
            if (gc.FocusedView is DevExpress.XtraGrid.Views.Grid.GridView gv && gv.IsEditing)
                return true;
        }
        return false;
    }

    private void MantenerFocoEnCodigo()
    {
        if (txtArticuloCodigo == null || !txtArticuloCodigo.Enabled || !txtArticuloCodigo.Visible)
            return;

        var active = ControlEnfocado();

        // Ya hay un campo de captura con foco → no tocar
        if (EsCampoDeCaptura(active))
            return;

        // Cualquier otro control (grid, tab, label, botón) → asegurar foco al código
        try
        {
            txtArticuloCodigo.Focus();
            txtArticuloCodigo.SelectAll();
        }
        catch { }
    }

    /// <summary>Macros de teclado -> forma de pago, según la tecla asignada en el catálogo
    /// de formas de pago. Se leen una sola vez y quedan en caché.</summary>
    private Dictionary<Keys, (int IdFormaPago, string Nombre)> MacrosFormaPago()
    {
        // The cache is filled even when loading fails or the column is missing, so an empty map
        // stays in place until the form is recreated and no query runs again.
        if (_macrosFormaPago != null) return _macrosFormaPago;

        var macros = new Dictionary<Keys, (int IdFormaPago, string Nombre)>();
        try
        {
            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            using var existeColumna = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.FormasPago','MacroTeclas') IS NULL THEN 0 ELSE 1 END", cn);
            // The MacroTeclas column is optional in the schema; the query only runs when it
            // exists.
            if (Convert.ToInt32(existeColumna.ExecuteScalar() ?? 0) == 1)
            {
                using var cmd = new SqlCommand(
                    "SELECT IdFormaPago, ISNULL(Nombre,''), MacroTeclas FROM dbo.FormasPago " +
                    "WHERE ISNULL(Activo,1)=1 AND MacroTeclas IS NOT NULL AND LTRIM(RTRIM(MacroTeclas))<>''", cn);
                using var rd = cmd.ExecuteReader();
                var conversor = new KeysConverter();
                while (rd.Read())
                {
                    try
                    {
                        // Each text is parsed with the invariant culture. Text that cannot be
                        // parsed is skipped one row at a time. When two rows share a combination,
                        // the later row wins.
                        var teclas = (Keys)(conversor.ConvertFromInvariantString(rd.GetString(2)) ?? Keys.None);
                        if (teclas != Keys.None)
                            macros[teclas] = (Convert.ToInt32(rd.GetValue(0)), rd.GetString(1));
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[Macro FP] carga: " + ex.Message);
        }
        _macrosFormaPago = macros;
        return macros;
    }

    private bool TryEjecutarMacroFormaPago(Keys combo)
    {
        var macros = MacrosFormaPago();
        if (macros.Count == 0 || !macros.TryGetValue(combo, out var macro)) return false;

        // La tecla sí es una macro: aunque la forma no se ofrezca, se da por manejada.
        if (!EsCompra && !Cajas.FormasPagoOfrecidas.SeOfreceOAvisar(this, macro.IdFormaPago, macro.Nombre))
            return true;

        EjecutarMacroFormaPago(macro.IdFormaPago, macro.Nombre);
        return true;
    }

    /// <summary>Entra a cobrar, agrega una fila con la forma de pago de la macro,
    /// le pone el faltante y aplica el pago.</summary>
    private void EjecutarMacroFormaPago(int idFormaPago, string nombre)
    {
        try
        {
            // With a zero or negative total there is nothing to collect, and the macro does
            // nothing.
            if (CalculateSaleTotals().Total <= 0m) return;
            if (!EntrarACobrar()) return;

            AgregarFilaPago();
            int ultima = dtPagos.Rows.Count - 1;
            if (ultima >= 0)
                gridViewPagos.FocusedRowHandle = gridViewPagos.GetRowHandle(ultima);

            AplicarFormaPagoTouch(idFormaPago, nombre);

            if (ultima >= 0)
            {
                // The remaining amount is written only when it is positive, so an already covered
                // sale leaves the amount the row was given.
                decimal faltante = FaltantePago(gridViewPagos.GetDataSourceRowIndex(gridViewPagos.FocusedRowHandle));
                if (faltante > 0m) dtPagos.Rows[ultima]["Monto"] = faltante;
            }
            btnAplicarPago.PerformClick();
        }
        catch (Exception ex)
        {
            Helpers.AppLogger.Debug("[Macro FP] ejecutar: " + ex.Message);
        }
    }

    private void FrmDocumentoVentaBase_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled) return;

        // Macro de forma de pago: se revisa antes que los demás atajos.
        if (MostrarPagos && TryEjecutarMacroFormaPago(e.KeyData)) { MarcarEventoTeclado(e); return; }

        // Ctrl+Shift+R: alterna el renglón enfocado entre venta y regalo (sólo ventas).
        if (e.Control && e.Shift && e.KeyCode == Keys.R)
        {
            if (!EsCompra) AlternarRegaloEnPartidaEnfocada();
            MarcarEventoTeclado(e);
            return;
        }

        // Ctrl+R: recargas.
        if (e.Control && e.KeyCode == Keys.R && PermiteRecargas)
        {
            AbrirRecargasDesdeAtajo();
            MarcarEventoTeclado(e);
            return;
        }

        // Ctrl+Shift+O: Observaciones de la partida seleccionada.
        if (e.Control && e.Shift && e.KeyCode == Keys.O)
        {
            CapturarObservacionPartida();
            MarcarEventoTeclado(e);
            return;
        }

        // Ctrl+O: Observaciones del Documento
        if (e.Control && e.KeyCode == Keys.O)
        {
            AbrirModalObservacionesDocumento();
            MarcarEventoTeclado(e);
            return;
        }

        // Ctrl+P: Canjear Puntos
            if (e.Control && e.KeyCode == Keys.P)
            {
                CanjearPuntosDesdeAtajo();
                MarcarEventoTeclado(e);
                return;
            }

        // Alt+V: verificador de precios.
        if (e.Alt && e.KeyCode == Keys.V)
        {
            AbrirVerificadorPreciosDesdeAtajo();
            MarcarEventoTeclado(e);
            return;
        }

        // Alt+F: captura de faltante.
        if (e.Alt && e.KeyCode == Keys.F)
        {
            AbrirCapturaFaltanteDesdeAtajo();
            MarcarEventoTeclado(e);
            return;
        }

        // Alt alone only; Alt+Ctrl or Alt+Shift combinations skip this table.
        if (e.Alt && !e.Control && !e.Shift)
        {
            bool handled = e.KeyCode switch
            {
                Keys.C => EjecutarAtajoBarra(bbInsertCobrar),                 // Afirmativa (Salvar/Insertar)
                Keys.B => EjecutarAccionAtajo(AbrirBusquedaArticulos),        // Buscar artículo
                Keys.N => EjecutarAtajoBarra(bbF6AltaClientes),                // Alta/Buscar Cliente
                Keys.E => EjecutarAccionAtajo(() => btnEliminarLinea_Click(this, EventArgs.Empty)),   // Eliminar renglón
                Keys.A => EjecutarAccionAtajo(ManejarEscapeBase),             // Anular documento
                _ => false
            };
            if (handled) { MarcarEventoTeclado(e); return; }
        }

        // Ctrl+U: UOM Compra (alternar unidad del artículo seleccionado)
        if (e.Control && e.KeyCode == Keys.U)
        {
            if (UnidadCompraHabilitada())
            {
                DataRow? target = gridControlDetalle.ContainsFocus && gridViewDetalle.FocusedRowHandle >= 0
                    ? gridViewDetalle.GetDataRow(gridViewDetalle.FocusedRowHandle)
                    : (dtDetalle.Rows.Count > 0 ? dtDetalle.Rows[dtDetalle.Rows.Count - 1] : null);
                AlternarUnidadCompra(target);
            }
            MarcarEventoTeclado(e);
            return;
        }

        if (e.KeyCode == Keys.Escape)
        {
            ManejarEscapeBase();
            MarcarEventoTeclado(e);
            return;
        }

        // Insert: guarda la cotización o el pedido en curso.
        if (e.KeyCode == Keys.Insert)
        {
            var serieS = (SerieFolio ?? string.Empty).Trim().ToUpperInvariant();
            if (serieS == "TC" || serieS == "TP")
            {
                GuardarDocumentoActual();
                MarcarEventoTeclado(e);
            }
            return;
        }

        bool fkHandled = e.KeyCode switch
        {
            Keys.F1  => EjecutarAtajoBarra(barButtonItem1),            // Movimientos de Mostrador
            Keys.F3  => EjecutarAtajoBarra(bbF3Reimpresiones),          // Reimpresiones
            Keys.F5  => EjecutarAtajoBarra(bbF5Cobranza),               // F5 Cobranza
            Keys.F6  => EjecutarAtajoBarra(bbF6AltaClientes),           // Alta/Buscar Cliente
            Keys.F8  => EjecutarAtajoBarra(bbF8CantidadPrevia),         // Cantidad Previa
            Keys.F10 => EjecutarAtajoBarra(bbF10AbreCajon),             // F10 Abre Cajón
            Keys.F12 => EjecutarAtajoBarra(bbF12AltaArticulo),          // Alta Artículo
            Keys.PageUp => SeleccionarPrimerArticulo(),                 // UP: primer artículo del detalle
            Keys.PageDown => SeleccionarUltimoArticulo(),               // Dn: último artículo del detalle
            _ => false
        };
        if (fkHandled) MarcarEventoTeclado(e);
    }

    /// <summary>
    /// SuppressKeyPress also stops the KeyPress handler from copying the character into the code
    /// box.
    /// </summary>
    private static void MarcarEventoTeclado(KeyEventArgs e)
    {
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    /// <summary>Ejecuta la acción de un atajo y avisa que ya fue manejado.</summary>
    private static bool EjecutarAccionAtajo(Action accion)
    {
        accion();
        return true;
    }

}
