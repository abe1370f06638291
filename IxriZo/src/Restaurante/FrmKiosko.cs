using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Sincronizacion;
using IxriZo.Configuracion;
using IxriZo.Security;
using IxriZo.Helpers;
using Ventas = IxriZo.Ventas;
using IxriZo.Articulos;
using IxriZo.Precios;
using IxriZo.Inventario;
using IxriZo.Bancario;
using IxriZo.Cajas;
using IxriZo.Pagos.NetPay;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Restaurante;
using CoreBan = IxriZo.Core.Bancario;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Kiosko de autoservicio del restaurante: el cliente arma su pedido en una pantalla táctil y la orden
    /// llega a cocina.
    /// - Se muestra a pantalla completa y no se cierra con las teclas ni con el botón de cerrar.
    /// - A los 90 segundos sin actividad vuelve a la bienvenida y se olvida el pedido.
    /// - Para salir, 5 toques seguidos en la esquina superior izquierda y el permiso del módulo de restaurante.
    ///
    /// La existencia se revisa al agregar cada producto y otra vez al ordenar. Con terminal ligada a la caja,
    /// el cliente elige pagar con tarjeta en el kiosko o pagar en caja; el cobro con tarjeta entrega la orden
    /// a cocina y cierra la venta.
    /// </summary>
    public sealed class FrmKiosko : XtraForm
    {
        private readonly ComandaService _service = new ComandaService();
        private readonly List<ItemCarrito> _carrito = new List<ItemCarrito>();
        /// <summary>
        /// Orden abierta con el total por cobrar, pero sin mandar a cocina ni cerrar. Se forma en
        /// «Ordenar» cuando hay terminal ligada: el cliente elige entre pagar con tarjeta o en caja,
        /// y solo al confirmar el cargo se registra la venta y se entrega a cocina.
        /// </summary>
        private int? _idComandaPendiente;
        private decimal _totalPendiente;
        private int _idFormaTarjeta;
        /// <summary>Motor del cobro del kiosko, creado al primer cobro y reusado después.</summary>
        private NetPayCobroDesatendido _cobroKiosko;
        /// <summary>Espera del cobro en la terminal; el cierre del kiosko la cancela.</summary>
        private CancellationTokenSource _esperaCobro;
        /// <summary>Fin de la espera del cobro, en ms del reloj monótono. El cliente recibe conteo, no solo «espere».</summary>
        private long _cobroLimite;
        /// <summary>Cobro o revisión en curso con la terminal: no se empieza otro a la vez.</summary>
        private bool _terminalOcupada;
        /// <summary>Reverso en curso: mientras, el kiosko no vuelve a la bienvenida.</summary>
        private bool _reversando;
        /// <summary>Orden cuyo cobro quedó sin confirmar.</summary>
        private int? _comandaSinConfirmar;
        /// <summary>Hay una ronda de vigilancia en curso: no se empiezan dos a la vez.</summary>
        private bool _vigilando;
        /// <summary>Si este kiosko cobra con NetPay; se resuelve en el primer cobro o en la primera ronda del vigía.</summary>
        private bool? _cobraConNetPay;
        /// <summary>Después de un tardío se vigila cada 15 s (ver <see cref="VigiaDeCercaMs"/>) y al rato se afloja.</summary>
        private long _vigiaDeCercaHasta;
        private const int VigiaDeCercaMs = 15 * 1000;
        private const int VigiaEnReposoMs = 5 * 60 * 1000;
        private const int VigiaDeCercaMinutos = 10;

        /// <summary>
        /// Logos de la bienvenida: el del cliente y el de IxriZo. La pantalla muestra el primero y lo alterna
        /// con el segundo a intervalos.
        /// </summary>
        private Image _logoIxriZo;
        private Image _logoCliente;

        /// <summary>Toques seguidos en la esquina superior izquierda; al quinto en menos de 3 s se pide permiso para salir.</summary>
        private int _toquesSalida;

        private const float TxtCuerpo = 13F;
        private const float TxtTitulo = 16F;
        private const float TxtAccion = 22F;
        private const float TxtEncabezado = 36F;
        private const float TxtCifra = 72F;
        private const string TarjetaYaCobrada = "SU TARJETA YA FUE COBRADA — PASE A CAJA CON ESTE NÚMERO Y NO PAGUE OTRA VEZ";
        private static Color[] _paleta => Ventas.TemaTouch.Categorias;
        private readonly Color _colorPrimario = Ventas.TemaTouch.AzulFuerte;
        private string _tituloPago = "";
        private string _rotuloCancelar = "";
        private bool _mostrandoZaltanex = true;
        private DateTime _primerToque = DateTime.MinValue;
        private bool _salidaAutorizada;
        private readonly List<BotonCategoria> _botonesCategoria = new List<BotonCategoria>();
        private readonly Dictionary<int, Image> _fotoArt = new Dictionary<int, Image>();
        private readonly Dictionary<int, Image> _fotoGrupo = new Dictionary<int, Image>();
        /// <summary>
        /// int.MinValue can never be a database id. It marks the "back to families" tile, while -1
        /// marks "see all" for the family.
        /// </summary>
        private const int IdRegresarFamilias = int.MinValue;
        /// <summary>Nivel por el que se agrupa la carta. Define qué se lee y con qué llave se bajan los productos.</summary>
        private AgrupadorComanda _agrupador;
        /// <summary>Familia de la que se están viendo sus subfamilias; null cuando se ven las familias.</summary>
        private int? _idFamiliaAbierta;
        private int _idElegido;

        public FrmKiosko()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            lblMarca.Font = Ventas.TemaTouch.Fuente(TxtEncabezado, bold: true);
            lblMarca.BackColor = _colorPrimario;
            lblMarca.ForeColor = Color.White;

            _lblCategoriaTitulo.Font = Ventas.TemaTouch.Fuente(TxtAccion, bold: true);
            _lblCategoriaTitulo.ForeColor = Ventas.TemaTouch.Texto;
            _lblCategoriaTitulo.BackColor = Ventas.TemaTouch.Fondo;
            _flowArticulos.BackColor = Ventas.TemaTouch.Fondo;
            _pnlCarrito.BackColor = Ventas.TemaTouch.Fondo;
            lblCarritoTitulo.Font = Ventas.TemaTouch.Fuente(TxtTitulo, bold: true);
            lblCarritoTitulo.ForeColor = _colorPrimario;
            Ventas.TemaTouch.Estilo(_btnOrdenar, Ventas.TemaTouch.Exito, Color.White, TxtAccion, bold: true);
            Ventas.TemaTouch.Estilo(btnVaciar, Ventas.TemaTouch.Panel, Ventas.TemaTouch.Peligro, TxtCuerpo, bold: true);
            _lblTotal.Font = Ventas.TemaTouch.Fuente(TxtAccion, bold: true);
            _lblTotal.ForeColor = Ventas.TemaTouch.Texto;
            _flowCategorias.BackColor = Ventas.TemaTouch.Panel2;

            _pnlConfirmacion.BackColor = Ventas.TemaTouch.Exito;
            lblGracias.Font = Ventas.TemaTouch.Fuente(TxtEncabezado, bold: true);
            lblGracias.ForeColor = Color.White;
            _lblFolio.Font = Ventas.TemaTouch.Fuente(TxtCifra, bold: true);
            _lblFolio.ForeColor = Color.White;
            _lblPaga.Font = Ventas.TemaTouch.Fuente(TxtAccion, bold: true);
            _lblPaga.ForeColor = Color.White;

            lblTituloPago.Font = Ventas.TemaTouch.Fuente(TxtAccion, bold: true);
            lblTituloPago.ForeColor = Ventas.TemaTouch.TextoTenue;
            _lblTotalPago.Font = Ventas.TemaTouch.Fuente(TxtCifra, bold: true);
            _lblTotalPago.ForeColor = Ventas.TemaTouch.Texto;
            _lblPagoAviso.Font = Ventas.TemaTouch.Fuente(TxtTitulo, bold: true);
            _lblPagoAviso.ForeColor = ColorSemantico.Malo;
            Ventas.TemaTouch.Estilo(btnTarjeta, Ventas.TemaTouch.Exito, Color.White, TxtAccion, bold: true);
            Ventas.TemaTouch.Estilo(btnEnCaja, Ventas.TemaTouch.AzulFuerte, Color.White, TxtAccion, bold: true);
            Ventas.TemaTouch.Estilo(btnCancelarPedido, Ventas.TemaTouch.TextoTenue, Color.White, TxtTitulo, bold: true);
            _tituloPago = lblTituloPago.Text;
            _rotuloCancelar = btnCancelarPedido.Text;

            // El área de escape se dibuja hasta el frente: si quedara tras el panel de bienvenida, ese panel
            // se la comería y el único ángulo para cerrar el kiosko dejaría de existir.
            pnlEsquina.BringToFront();
        }

        private void FrmKiosko_Load(object sender, EventArgs e)
        {
            InicializarLogos();
            // El nivel por el que se agrupa la carta se lee una vez al abrir.
            _agrupador = CuadriculaGruposConfig.LeerAgrupadorKiosko();
            MostrarBienvenida();
            VigilarDeCerca();
        }

        private void FrmKiosko_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Timers are disposed first so that no Tick runs on a form being torn down.
            _timerCobro.Dispose();
            _timerVigia.Dispose();
            // Cancelling lets an awaiting payment finish. Its IsDisposed checks then stop it
            // before it touches controls.
            try { _esperaCobro?.Cancel(); } catch (ObjectDisposedException) { }
            _timerInactividad.Dispose();
            _timerConfirmacion.Dispose();
            LiberarLogos();
            _timerLogo.Dispose();
            LiberarFotos(_fotoArt);
            LiberarFotos(_fotoGrupo);
        }

        private void pnlEsquina_Click(object sender, EventArgs e)
        {
            ToqueSalida();
        }

        private void Bienvenida_Click(object sender, EventArgs e)
        {
            MostrarMenu();
        }

        private void _pnlConfirmacion_Click(object sender, EventArgs e)
        {
            MostrarBienvenida();
        }

        private void btnVaciar_Click(object sender, EventArgs e)
        {
            VaciarConConfirmacion();
        }

        private void _btnOrdenar_Click(object sender, EventArgs e)
        {
            Ordenar();
        }

        private void btnTarjeta_Click(object sender, EventArgs e)
        {
            PagarConTarjeta();
        }

        private void btnEnCaja_Click(object sender, EventArgs e)
        {
            PagarEnCaja();
        }

        private void btnCancelarPedido_Click(object sender, EventArgs e)
        {
            CancelarPedidoODejarDeEsperar();
        }

        private void _timerInactividad_Tick(object sender, EventArgs e)
        {
            MostrarBienvenida();
        }

        private void _timerConfirmacion_Tick(object sender, EventArgs e)
        {
            MostrarBienvenida();
        }

        private void _timerLogo_Tick(object sender, EventArgs e)
        {
            AlternarLogo();
        }

        private void _timerCobro_Tick(object sender, EventArgs e)
        {
            PintarEspera();
        }

        private void _timerVigia_Tick(object sender, EventArgs e)
        {
            _ = VigilarAsync();
        }

        private void _pnlPago_Resize(object sender, EventArgs e)
        {
            // Los botones miden 520 de ancho: se centran con el padding del panel de opciones para que queden
            // alineados con el total y el aviso, que ocupan todo el ancho.
            flowPago.Padding = new Padding(Math.Max(0, (_pnlPago.Width - 520) / 2), VigiaDeCercaMinutos, 0, 0);
        }

        // ===== Salir del kiosko =====

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the user's close is blocked. Application exit, Windows shutdown and the
            // authorized Close() pass through.
            if (e.CloseReason == CloseReason.UserClosing && !_salidaAutorizada)
            {
                // Ctrl+F4, Alt+F4 y el cerrar de la ventana llegan por aquí; el kiosko no se cierra por eso.
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        // ===== Vistas =====

        private void MostrarBienvenida()
        {
            // A live wait token or a reversal in progress means money may be moving. Clearing the
            // cart or cancelling the pending order here could leave a charge with no order behind
            // it.
            if (_esperaCobro != null || _reversando)
            {
                // Hay un cobro con la terminal en curso: la bienvenida no lo tapa, ni borra el carrito, ni se lleva
                // la orden de cocina. Lo que decida el cliente espera a que la terminal conteste.
                return;
            }
            _timerInactividad.Stop();
            _timerConfirmacion.Stop();
            _carrito.Clear();
            // Each new customer starts with no unconfirmed order.
            _comandaSinConfirmar = null;

            // Una orden formada para pagar y abandonada no se queda abierta: se cancela.
            if (_idComandaPendiente.HasValue)
            {
                // The field is cleared before cancelling, so a cancellation that throws is not
                // tried again on the next welcome screen.
                int pendiente = _idComandaPendiente.Value;
                _idComandaPendiente = null;
                try { _service.CancelarComanda(pendiente, "Kiosko: pedido abandonado sin pagar"); }
                catch (Exception ex) { AppLogger.Debug("[Kiosko.CancelarPendiente] " + ex.Message); }
            }

            _pnlMenu.Visible = false;
            _pnlConfirmacion.Visible = false;
            if (_pnlPago != null) _pnlPago.Visible = false;
            _pnlBienvenida.Visible = true;
            _pnlBienvenida.BringToFront();
            IniciarAlternanciaLogo();
        }

        private void MostrarMenu()
        {
            _timerLogo.Stop();
            _pnlBienvenida.Visible = false;
            _pnlConfirmacion.Visible = false;
            _pnlPago.Visible = false;
            _pnlMenu.Visible = true;
            _pnlMenu.BringToFront();
            // Cada cliente empieza por el primer grupo de la carta.
            _idElegido = 0;
            CargarCategorias();
            PintarCarrito();
            ReiniciarInactividad();
        }

        /// <summary>
        /// El pedido queda abierto con el total por cobrar y el cliente decide si paga ahí mismo con tarjeta
        /// o en caja. A cocina solo va al confirmar el pago, o al elegir pagar en caja.
        /// </summary>
        private void MostrarPago()
        {
            _lblTotalPago.Text = _totalPendiente.ToString("C2");
            AvisoDePago("");
            flowPago.Enabled = true;
            btnTarjeta.Enabled = true;
            _pnlMenu.Visible = false;
            _pnlBienvenida.Visible = false;
            _pnlConfirmacion.Visible = false;
            _pnlPago.Visible = true;
            _pnlPago.BringToFront();
            ReiniciarInactividad();
        }

        private void MostrarConfirmacion(int idComanda, bool pagado)
        {
            // The order is cleared here so that the next welcome screen does not cancel an order
            // already sent or closed.
            _idComandaPendiente = null;
            // El aviso de «SU TARJETA YA FUE COBRADA» lo pone después quien lo necesita.
            string folio = ObtenerFolio(idComanda);
            _lblFolio.Text = folio;
            _lblPaga.Text = pagado
                ? "PAGO RECIBIDO — RECOJA CON ESTE NÚMERO"
                : "PASE A CAJA PARA PAGAR CON ESTE NÚMERO";
            _pnlMenu.Visible = false;
            _pnlPago.Visible = false;
            _pnlConfirmacion.Visible = true;
            _pnlConfirmacion.BringToFront();

            // La pantalla vuelve sola unos segundos después para el siguiente cliente; tocarla la despeja de una vez.
            _timerInactividad.Stop();
            _timerConfirmacion.Start();
        }

        private void ReiniciarInactividad()
        {
            _timerInactividad.Stop();
            _timerInactividad.Start();
        }

        private void InicializarLogos()
        {
            try
            {
                _logoIxriZo = Ventas.PosMiniaturasService.CrearLogoIxriZo(700, 480);
                _logoCliente = Ventas.PosMiniaturasService.LogoPersonalizadoAImagen();
                // If the logos fail to load, the timer keeps its designer interval and the welcome
                // screen may show no image.
                _timerLogo.Interval = ObtenerSegundosLogo() * 1000;
            }
            catch (Exception ex) { AppLogger.Debug("[Kiosko] logos: " + ex.Message); }
        }

        /// <summary>Arranca la alternancia entre el logo del cliente y el de IxriZo.</summary>
        private void IniciarAlternanciaLogo()
        {
            // Si no hay logo personalizado, queda el de IxriZo y no se alterna con nada.
            _mostrandoZaltanex = _logoCliente == null;
            _picLogo.Image = _logoCliente ?? _logoIxriZo;
            _timerLogo.Stop();
            if (_logoCliente != null) _timerLogo.Start();
        }

        private void AlternarLogo()
        {
            if (_mostrandoZaltanex)
            {
                if (_logoCliente != null) { _mostrandoZaltanex = false; _picLogo.Image = _logoCliente; }
            }
            else
            {
                _mostrandoZaltanex = true;
                _picLogo.Image = _logoIxriZo;
            }
        }

        /// <summary>Intervalo de la alternancia, el mismo «Tiempo entre imágenes» de la miniatura. Entre 1 y 30; 5 si no hay.</summary>
        private static int ObtenerSegundosLogo()
        {
            try
            {
                // Values below 1 or unreadable fall back to 5 s, and anything above 30 is capped.
                // "0" gives 5 and "45" gives 30.
                if (int.TryParse(new ConfigService().Get("ART_MINIATURA_SEGUNDOS"), out int n) && n >= 1)
                    return Math.Min(n, 30);
            }
            catch (Exception ex) { AppLogger.Debug("[Kiosko] " + ex.Message); }
            return 5;
        }

        /// <summary>
        /// Detiene la alternancia y suelta los dos logos; la imagen se quita del control antes de liberarla.
        /// </summary>
        private void LiberarLogos()
        {
            try
            {
                _timerLogo.Stop();
                // The image is detached before disposal. A PictureBox painting a disposed image
                // throws.
                _picLogo.Image = null;
                _logoIxriZo?.Dispose(); _logoIxriZo = null;
                _logoCliente?.Dispose(); _logoCliente = null;
            }
            catch { }
        }

        // ===== Categorías y artículos =====

        private (string Titulo, string Columna, string Grupo) Nivel()
        {
            switch (_agrupador)
            {
                case AgrupadorComanda.Familias: return ("Familias", "IdFamilia", "IdFamilia");
                case AgrupadorComanda.Subfamilias: return ("Subfamilias", "IdSubfamilia", "IdSubfamilia");
                default: return ("Categorias", "IdCategoria", "IdCategoria");
            }
        }

        /// <summary>
        /// Regla de restaurante: solo lo que se prepara. Cada local decide en Restaurante y Bares si el
        /// catálogo se filtra por la marca ArticulosEsPlatillos (REST_FILTRAR_PLATILLOS); apagado se
        /// muestra todo lo activo.
        /// </summary>
        private static bool FiltrarPlatillos()
        {
            try
            {
                string v = (new ConfigService().Get("REST_FILTRAR_PLATILLOS") ?? "").Trim();
                // Only "TRUE" (any case) or "1" turn the filter on. Any other value, empty or a
                // read error means everything active is shown.
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { return false; }
        }

        /// <summary>Fragmento SQL del filtro de platillo; vacío si la BD aún no tiene la marca o el switch está apagado.</summary>
        private static string FiltroPlatillo(SqlConnection cnn)
        {
            if (!FiltrarPlatillos()) return "";
            // Without the EsPlatillo column the filter is dropped rather than failing the menu
            // query.
            using (SqlCommand cmdCol = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EsPlatillo') IS NULL THEN 0 ELSE 1 END", cnn))
                return Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0) == 1
                    ? "AND ISNULL(a.EsPlatillo,0) = 1"
                    : "";
        }

        /// <summary>
        /// Un grupo solo aparece si tiene al menos un producto activo, con el filtro de platillo y el de la
        /// tienda; si no, el cliente elige una cuadrícula vacía y no entiende por qué no pasa nada.
        /// </summary>
        private static string ConProductos(string colArticulo, string colId, string filtroPlatillo, string filtroTienda)
        {
            return $" AND EXISTS (SELECT 1 FROM dbo.Articulos a WHERE a.{colArticulo} = b.{colId} AND ISNULL(a.Activo,1) = 1 {filtroPlatillo}{filtroTienda})";
        }

        private void CargarCategorias()
        {
            _idFamiliaAbierta = null;
            try
            {
                var nv = Nivel();
                DataTable dt;
                var mosaicos = new List<(int, string, Color, Image)>();
                int i = 0;
                BotonCategoria destino;

                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    string debeSerPlatillo = FiltroPlatillo(cnn);
                    // Solo los grupos visibles en el touch y con productos de esta tienda.
                    string filtroGrupo = MenuTouchSql.FiltroVisibleTouch(cnn, nv.Titulo, "b")
                                         + ConProductos(nv.Grupo, nv.Columna, debeSerPlatillo, CatalogoTiendaConfig.ClausulaSql("a"));
                    MenuTouchCajaConfig.Fragmentos color = MenuTouchCajaConfig.ParaAgrupador(nv.Titulo, "b", "b.ColorBoton");

                    using (SqlCommand cmd = new SqlCommand(MenuTouchSql.Categorias(nv.Titulo, nv.Columna, filtroGrupo, color), cnn))
                    {
                        color.AgregarParametros(cmd);
                        dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);

                        // The old cache is released before the new preload. Previous photos could
                        // still be in use by buttons, but those hold their own copies (see
                        // PonerFoto).
                        LiberarFotos(_fotoGrupo);
                        MenuTouchFotos.Precargar(cnn, nv.Titulo, nv.Columna, "Imagen", Ids(dt, "Id"), _fotoGrupo);
                    }
                }

                // Tal como las tiene el catálogo: el color que el administrador les puso y la foto que tienen.
                foreach (DataRow r in dt.Rows)
                {
                    int id = Convert.ToInt32(r["Id"]);
                    // A group without a stored color cycles through the palette by position. With
                    // 6 colors, the 7th group gets the 1st color.
                    mosaicos.Add((id, r["Nombre"]?.ToString() ?? "", LeerColor(r["ColorBoton"]) ?? _paleta[i % _paleta.Length],
                                  _fotoGrupo.GetValueOrDefault(id)));
                    i++;
                }

                PintarGrupos(mosaicos);

                // El grupo que ya estaba elegido (al regresar de las subfamilias) o, si no, el primero que haya.
                destino = _botonesCategoria.FirstOrDefault(b => b.Id == _idElegido && b.Id > 0)
                          ?? _botonesCategoria.FirstOrDefault();
                if (destino == null)
                {
                    _idElegido = 0;
                    _lblCategoriaTitulo.Text = "";
                    AvisoArticulos("Por ahora no hay productos disponibles. Por favor, pida ayuda en caja.");
                }
                else
                {
                    _flowCategorias.ScrollControlIntoView(destino.Boton);
                    Elegir(destino.Id, destino.Nombre);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("[Kiosko] no se pudo leer el menú", ex);
                AvisoArticulos("En este momento no se puede mostrar el menú. Por favor, pida ayuda en caja.");
            }
        }

        /// <summary>
        /// Toque en un grupo de la cuadrícula. Con la carta por familias, una familia abre sus subfamilias si
        /// las tiene.
        /// </summary>
        private void TocarGrupo(int id, string nombre)
        {
            ReiniciarInactividad();
            if (id == IdRegresarFamilias) { RegresarAFamilias(); return; }
            if (id > 0 && _agrupador == AgrupadorComanda.Familias && _idFamiliaAbierta == null
                && AbrirSubfamilias(id, nombre))
                return;

            Elegir(id, nombre);
        }

        private void Elegir(int id, string titulo)
        {
            _idElegido = id;
            MarcarCategoria(id);
            _lblCategoriaTitulo.Text = titulo;
            CargarArticulos();
        }

        /// <summary>
        /// Reemplaza la cuadrícula de familias por sus subfamilias; «◀ Familias» y «Ver todo» regresan.
        /// Devuelve false si la familia no tiene subfamilias con productos y el kiosko debe mostrar la categoría
        /// como siempre — sin esa salida la familia quedaba seleccionada, sin productos y sin forma de volver.
        /// </summary>
        private bool AbrirSubfamilias(int idFamilia, string nombreFamilia)
        {
            DataTable dt;
            var mosaicos = new List<(int, string, Color, Image)>();
            int i;

            try
            {
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();

                    // Solo se consultan si la base liga las subfamilias a su familia.
                    bool ligadaAFamilia = MenuTouchSql.SubfamiliaLigadaAFamilia(cnn);

                    dt = new DataTable();
                    if (ligadaAFamilia)
                    {
                        string filtroGrupo = MenuTouchSql.FiltroVisibleTouch(cnn, "Subfamilias", "b")
                            + ConProductos("IdSubfamilia", "IdSubfamilia", FiltroPlatillo(cnn), CatalogoTiendaConfig.ClausulaSql("a"));
                        MenuTouchCajaConfig.Fragmentos color = MenuTouchCajaConfig.ParaAgrupador("Subfamilias", "b", "b.ColorBoton");
                        using (SqlCommand cmd = new SqlCommand(MenuTouchSql.SubfamiliasDeFamilia(filtroGrupo, color), cnn))
                        {
                            cmd.Parameters.Add("@idFam", SqlDbType.Int).Value = idFamilia;
                            color.AgregarParametros(cmd);
                            new SqlDataAdapter(cmd).Fill(dt);
                        }
                    }

                    // When no submenu opens, the method returns before the photos are released.
                    // The family photos stay for the current grid.
                    if (!CartaFamilias.AbreSubfamilias(true, false, ligadaAFamilia, dt.Rows.Count))
                        return false;

                    LiberarFotos(_fotoGrupo);
                    MenuTouchFotos.Precargar(cnn, "Subfamilias", "IdSubfamilia", "Imagen", Ids(dt, "Id"), _fotoGrupo);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[Kiosko] subfamilias de la familia {idFamilia}: {ex.Message}");
                return false;
            }

            // The two navigation tiles always come first, ahead of the subfamilies.
            mosaicos.Add((IdRegresarFamilias, "◀  Familias", Ventas.TemaTouch.Texto, null));
            mosaicos.Add((-1, $"Ver todo\n{nombreFamilia}", Ventas.TemaTouch.TextoTenue, null));

            i = 0;
            foreach (DataRow r in dt.Rows)
            {
                int id = Convert.ToInt32(r["Id"]);
                mosaicos.Add((id, r["Nombre"]?.ToString() ?? "", LeerColor(r["ColorBoton"]) ?? _paleta[i % _paleta.Length],
                              _fotoGrupo.GetValueOrDefault(id)));
                i++;
            }

            _idFamiliaAbierta = idFamilia;
            PintarGrupos(mosaicos);
            // Scrolls back to the top so the back tile is in view after the grid is replaced.
            _flowCategorias.AutoScrollPosition = new Point(0, 0);
            // -1 shows the whole family's products until a subfamily is chosen.
            Elegir(-1, nombreFamilia);
            return true;
        }

        private void RegresarAFamilias()
        {
            // Returning preselects the family that was open, so the customer lands where they
            // were.
            _idElegido = _idFamiliaAbierta ?? 0;
            CargarCategorias();
        }

        /// <summary>
        /// Pinta la cuadrícula de grupos con el color de cada uno. Si algún grupo trae foto, la foto se encaja
        /// en la mitad del alto del mosaico.
        /// </summary>
        private void PintarGrupos(List<(int Id, string Nombre, Color Color, Image Foto)> mosaicos)
        {
            _flowCategorias.SuspendLayout();
            ControlesUi.VaciarYLiberar(_flowCategorias, this);
            _botonesCategoria.Clear();

            // Dos columnas fijas: el panel de la izquierda no crece y tres botones cortarían el texto.
            int ancho = Math.Max(48, (_flowCategorias.ClientSize.Width - _flowCategorias.Padding.Horizontal
                                      - SystemInformation.VerticalScrollBarWidth) / 2 - 8);
            // Si algún grupo trae imagen todos crecen, o lo que no la tiene quedaba chico al lado de los que sí.
            int alto = mosaicos.Any(m => m.Foto != null) ? ancho : 84;

            foreach (var m in mosaicos)
            {
                var btn = new SimpleButton { Width = ancho, Height = alto, Margin = new Padding(4) };
                btn.Appearance.Font = Ventas.TemaTouch.Fuente(TxtCuerpo, bold: true);
                btn.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                btn.Appearance.Options.UseBackColor = true;
                btn.Appearance.Options.UseForeColor = true;
                btn.Appearance.Options.UseFont = true;

                if (m.Foto != null) PonerFoto(btn, m.Foto, ancho - 16, alto / 2);

                int id = m.Id;
                string nombre = m.Nombre.Replace("\n", " ");
                btn.Click += (_, _) => TocarGrupo(id, nombre);

                _botonesCategoria.Add(new BotonCategoria(id, m.Nombre, m.Color, btn));
                _flowCategorias.Controls.Add(btn);
            }

            MarcarCategoria(null);
            _flowCategorias.ResumeLayout();
        }

        /// <summary>
        /// El grupo elegido se nota: fondo claro y el texto en su color. Un cliente que deja de mirar la pantalla
        /// por alguien en la fila no tiene cómo saber dónde iba.
        /// </summary>
        private void MarcarCategoria(int? idActiva)
        {
            foreach (var b in _botonesCategoria)
            {
                bool activa = idActiva.HasValue && b.Id == idActiva.Value;

                // El nombre se marca dentro del botón y no cambiando el tamaño de la letra: el alto de la fila sale
                // del texto y un renglón más alto la haría saltar al pasar por ese grupo.
                b.Boton.Text = activa ? $"▶  {b.Nombre}" : b.Nombre;
                b.Boton.Appearance.BackColor = activa ? Ventas.TemaTouch.Panel : b.Color;
                b.Boton.Appearance.ForeColor = activa ? b.Color : Color.White;
            }
        }

        /// <summary>
        /// Texto del botón de un producto: el nombre y, debajo, el precio más grande y en negritas. Un nombre
        /// con '&lt;' se muestra sin formato HTML para que no se interprete como marca.
        /// </summary>
        private static void TextoProducto(SimpleButton b, string nombre, decimal precio)
        {
            string etiqueta = precio.ToString("C2");

            // A name containing '<' would be read as an HTML tag, so it is shown as plain text.
            if (nombre.Contains('<'))
            {
                b.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.False;
                b.Text = $"{nombre}\n{etiqueta}";
                return;
            }

            b.AllowHtmlDraw = DevExpress.Utils.DefaultBoolean.True;
            b.Text = $"{nombre}<br><size=+3><b>{etiqueta}</b></size>";
        }

        private void CargarArticulos()
        {
            var categoria = CartaFamilias.FiltroArticulos(Nivel().Grupo, _idFamiliaAbierta, _idElegido);
            if (!categoria.Acotado)
            {
                AvisoArticulos("Elija una categoría de la izquierda.");
                return;
            }
            int idCategoria = categoria.Id;

            try
            {
                DataTable dt;
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    MenuTouchCajaConfig.Fragmentos color = MenuTouchCajaConfig.ParaArticulos("a", "a.ColorBoton");
                    string debeSerPlatillo = FiltroPlatillo(cnn);
                    using (SqlCommand cmd = new SqlCommand(MenuTouchSql.Articulos(
                               true, categoria.Columna, debeSerPlatillo,
                               CatalogoTiendaConfig.ClausulaSql("a"), color,
                               PrecioVigenteSql.DeEstaCaja(cnn, "a", null, true)), cnn))
                    {
                        cmd.Parameters.Add("@idCat", SqlDbType.Int).Value = idCategoria;
                        color.AgregarParametros(cmd);
                        dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);

                        // Solo la imagen principal de cada artículo, la miniatura si la tiene.
                        MenuTouchFotos.Precargar(cnn, "ArticulosImagenes", "IdArticulo", "ISNULL(Miniatura, Imagen)",
                            Ids(dt, "IdArticulo"), _fotoArt, "Principal = 1");
                    }
                }

                _flowArticulos.SuspendLayout();
                ControlesUi.VaciarYLiberar(_flowArticulos, this);

                // A una categoría sin productos se le dice algo.
                if (dt.Rows.Count == 0)
                    _flowArticulos.Controls.Add(Aviso("Sin productos por ahora. Elija otra categoría."));

                // Al menos dos columnas; más si el ancho da para botones de 190.
                int disponible = _flowArticulos.ClientSize.Width - _flowArticulos.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
                // Example: 600 px available gives 3 columns of 600/3−12 = 188 px. Under 380 px it
                // still keeps 2 columns.
                int columnasKiosko = Math.Max(2, disponible / 190);
                int ancho = Math.Max(48, disponible / columnasKiosko - 12);

                // Si algún producto trae foto, todos los botones crecen para que las filas queden parejas.
                bool hayFotos = dt.Rows.Cast<DataRow>().Any(r => _fotoArt.GetValueOrDefault(Convert.ToInt32(r["IdArticulo"])) != null);
                // With a 188 px button the photo gets 116 px and the button 116+96 = 212 px.
                int altoFoto = hayFotos ? (int)(ancho * 0.62) : 0;
                int alto = altoFoto + 96;

                foreach (DataRow r in dt.Rows)
                {
                    int idArt = Convert.ToInt32(r["IdArticulo"]);
                    string nombre = r["Nombre"]?.ToString() ?? "";
                    // A missing price shows as 0.
                    decimal precio = r["PrecioVenta"] == DBNull.Value ? 0 : Convert.ToDecimal(r["PrecioVenta"]);
                    Color? colorArt = LeerColor(r["ColorBoton"]);

                    var btn = new SimpleButton
                    {
                        Width = ancho,
                        Height = alto,
                        Margin = new Padding(6)
                    };
                    btn.Appearance.BackColor = colorArt ?? Ventas.TemaTouch.Panel;
                    btn.Appearance.ForeColor = colorArt.HasValue ? Color.White : Ventas.TemaTouch.Texto;

                    btn.Appearance.Font = Ventas.TemaTouch.Fuente(TxtCuerpo, bold: false);
                    btn.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                    btn.Appearance.Options.UseBackColor = true;
                    btn.Appearance.Options.UseForeColor = true;
                    btn.Appearance.Options.UseFont = true;

                    Image foto = _fotoArt.GetValueOrDefault(idArt);
                    if (foto != null)
                    {
                        PonerFoto(btn, foto, ancho - 12, altoFoto);
                    }

                    TextoProducto(btn, nombre, precio);

                    // The values are copied per button so each handler adds its own product.
                    int idArtCap = idArt;
                    string nombreCap = nombre;
                    decimal precioCap = precio;
                    btn.Click += (_, _) =>
                    {
                        AgregarAlCarrito(idArtCap, nombreCap, precioCap);
                        ReiniciarInactividad();
                    };

                    _flowArticulos.Controls.Add(btn);
                }

                _flowArticulos.ResumeLayout();
                // Primero se arma y luego se regresa al origen, para que la primera hilera quede completa a la vista.
                _flowArticulos.AutoScrollPosition = new Point(0, 0);
            }
            catch (Exception ex)
            {
                // Operación desatendida: su traza va al log de la caja.
                AppLogger.Error("[Kiosko] no se pudieron leer los productos", ex);
                AvisoArticulos("En este momento no se pueden mostrar los productos. Por favor, pida ayuda en caja.");
            }
        }

        private void AvisoArticulos(string texto)
        {
            _flowArticulos.SuspendLayout();
            ControlesUi.VaciarYLiberar(_flowArticulos, this);
            _flowArticulos.Controls.Add(Aviso(texto));
            _flowArticulos.ResumeLayout();
        }

        private static Label Aviso(string texto)
        {
            return new Label
            {
                Text = texto,
                Margin = new Padding(10),
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Font = Ventas.TemaTouch.Fuente(TxtCuerpo),
                ForeColor = Ventas.TemaTouch.TextoTenue
            };
        }

        private static void PonerFoto(SimpleButton btn, Image foto, int ancho, int alto)
        {
            // Copia encajada al tamaño del botón: la foto original sigue en la caché y se libera aparte.
            Image copia = MenuTouchFotos.Encajada(foto, ancho, alto);
            btn.ImageOptions.Image = copia;
            btn.ImageOptions.ImageToTextAlignment = ImageAlignToText.TopCenter;
            btn.ImageOptions.ImageToTextIndent = 6;
            // The fitted copy belongs to the button and is freed with it. The cached original is
            // freed by LiberarFotos.
            btn.Disposed += (_, _) => copia.Dispose();
        }

        private static IEnumerable<int> Ids(DataTable dt, string col)
        {
            return dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[col]));
        }

        private static void LiberarFotos(Dictionary<int, Image> cache)
        {
            // The cache may hold null entries for items without a photo.
            foreach (Image img in cache.Values)
                img?.Dispose();
            cache.Clear();
        }

        // El color viene de la columna ColorBoton; si no trae valor o no se puede leer, queda el color automático.
        private static Color? LeerColor(object v)
        {
            if (v == null || v == DBNull.Value) return null;
            try
            {
                return Ventas.TemaTouch.ColorGuardado(Convert.ToInt32(v));
            }
            catch { return null; }
        }

        // ===== Carrito =====

        private void AgregarAlCarrito(int idArticulo, string nombre, decimal precio)
        {
            if (EsKit(idArticulo))
            {
                // Un kit pide elegir sus componentes; cada selección entra al carrito como su propio renglón.
                ItemCarrito kit = ElegirComponentes(idArticulo, nombre, precio);
                if (kit == null) return;
                // The kit is checked as a new row of 1 before it enters the cart.
                if (!CabeEnAlmacen(kit, 1, esNuevo: true)) return;
                kit.Cantidad = 1;
                _carrito.Add(kit);
                PintarCarrito();
                return;
            }

            // Only plain rows are merged. A kit always takes its own row, because two kits may
            // have different components.
            var nuevo = _carrito.FirstOrDefault(x => x.IdArticulo == idArticulo && x.Componentes == null);
            var item = nuevo ?? new ItemCarrito { IdArticulo = idArticulo, Nombre = nombre, Precio = precio, Cantidad = 0 };
            // A new row starts at 0, so the check asks for 1. An existing row asks for its current
            // quantity plus 1.
            if (!CabeEnAlmacen(item, item.Cantidad + 1, esNuevo: nuevo == null)) return;

            item.Cantidad++;
            if (nuevo == null) _carrito.Add(item);
            PintarCarrito();
        }

        /// <summary>El artículo es kit si la base trae la marca. Las bases sin ella no rompen: ninguno es kit.</summary>
        internal static bool EsKit(int idArticulo)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    using (SqlCommand cmdCol = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EsKit') IS NULL THEN 0 ELSE 1 END", cnn))
                    {
                        // On databases without EsKit, no item is a kit and the per-item query
                        // never runs.
                        if (Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0) == 0) return false;
                        using (SqlCommand cmd = new SqlCommand("SELECT CAST(ISNULL(EsKit, 0) AS INT) FROM dbo.Articulos WHERE IdArticulo = @id", cnn))
                        {
                            cmd.Parameters.AddWithValue("@id", idArticulo);
                            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[Kiosko] no se pudo saber si {idArticulo} es kit: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Pide al cliente los componentes del kit. Si el kit no se puede surtir, el motivo va al log y el cliente
        /// solo ve que no está disponible. Quien cancele no se lleva nada; devuelve null y el kit no entra al carrito.
        /// </summary>
        private ItemCarrito ElegirComponentes(int idArticulo, string nombre, decimal precio)
        {
            // The inactivity timer is paused while the kit dialog is open, so the kiosk does not
            // reset mid-choice. The finally block restarts it.
            _timerInactividad.Stop();
            try
            {
                using (var frm = new FrmSeleccionarComponentesKit(idArticulo, nombre) { MostrarAviso = motivo =>
                {
                    AppLogger.Warn("[Kiosko] " + motivo);
                    XtraMessageBox.Show(
                        $"Por ahora «{nombre}» no está disponible.\n\nElija otro producto o pida ayuda en caja.",
                        "Kiosko", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } })
                {
                    if (frm.ShowDialog(this) != DialogResult.OK) return null;

                    var item = new ItemCarrito
                    {
                        IdArticulo = idArticulo,
                        Nombre = nombre,
                        Cantidad = 0,
                        // Los cambios con costo extra se suman al precio; los que valen menos no lo bajan.
                        Precio = precio + Math.Max(0, frm.ImporteExtraCambios),
                        Componentes = frm.Seleccionados.ToList()
                    };
                    return item;
                }
            }
            finally { ReiniciarInactividad(); }
        }

        /// <summary>Almacén de la caja del kiosko, del que se descarga lo que se vende.</summary>
        private static int AlmacenKiosko => ContextoCaja.IdAlmacenRequerido;

        /// <summary>
        /// La caja del kiosko debe tener su contexto completo para tomar pedidos; si no, se le pide ayuda al
        /// cliente en vez de dejarlo en el aire.
        /// </summary>
        private bool KioskoPuedeTomarPedidos()
        {
            return ContextoCaja.EfectivoOAvisar(
                this, "En este momento el kiosko no puede tomar pedidos. Por favor, pida ayuda en caja.") != null;
        }

        /// <summary>
        /// Lo que descargaría un ítem del carrito: el artículo por su cantidad y, si es kit, cada componente. El
        /// mismo criterio se usa para revisar y para surtir.
        /// </summary>
        private static List<ExistenciaSalidaService.RenglonSalida> RenglonesDe(ItemCarrito it, decimal cantidad)
        {
            return RenglonesDe(it.IdArticulo, cantidad, it.Componentes);
        }

        /// <summary>La misma regla del carrito, con el artículo y sus componentes sueltos.</summary>
        internal static List<ExistenciaSalidaService.RenglonSalida> RenglonesDe(int idArticulo, decimal cantidad, List<FrmSeleccionarComponentesKit.ComponenteElegido> componentes)
        {
            // La cantidad va a la línea entera, padre y componentes, para que lo que se revisa sea lo que se descarga.
            return ComandaService.RenglonesDePartida(idArticulo, cantidad, ComandaService.ComponentesElegidos(componentes), null);
        }

        /// <summary>
        /// Revisa si cabe el carrito entero con <paramref name="cantidadNueva"/> para <paramref name="item"/>:
        /// se compara contra la suma del carrito, porque dos renglones del mismo artículo pueden destapar un
        /// faltante que por separado ninguno ve. Con <paramref name="esNuevo"/> el ítem se revisa como añadido,
        /// sin meterlo al carrito.
        /// </summary>
        private bool CabeEnAlmacen(ItemCarrito item, decimal cantidadNueva, bool esNuevo = false)
        {
            if (!KioskoPuedeTomarPedidos()) return false;

            var renglones = esNuevo
                ? RenglonesCarrito(cambiado: null, cantidadCambiada: cantidadNueva, nuevo: item)
                : RenglonesCarrito(item, cantidadNueva);

            // Los faltantes se limitan a lo que descarga este ítem.
            var renglonesDelItem = RenglonesDe(item, cantidadNueva);
            var faltantes = ExistenciaSalidaService.Faltantes(AlmacenKiosko, renglones, renglonesDelItem, out _);
            if (faltantes.Count == 0) return true;

            AppLogger.Warn("[Kiosko] " + ExistenciaSalida.Aviso(faltantes, $"agregar «{item.Nombre}»").Replace(Environment.NewLine, " "));
            XtraMessageBox.Show(
                $"Por ahora no hay suficiente para «{item.Nombre}».\n\nElija otro producto o pida ayuda en caja.",
                "Kiosko", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Revisa el carrito entero antes de mandarlo. Si algo falta, avisa y se queda: una orden mandada sin el
        /// inventario comprobado es la que la venta después tiene que revertir renglón por renglón.
        /// </summary>
        private bool CarritoCabeEnAlmacen()
        {
            if (!KioskoPuedeTomarPedidos()) return false;

            var renglones = RenglonesCarrito(null, 0);
            var faltantes = ExistenciaSalidaService.Faltantes(AlmacenKiosko, renglones, null, out _);
            if (faltantes.Count == 0) return true;

            AppLogger.Warn("[Kiosko] " + ExistenciaSalida.Aviso(faltantes, "mandar la orden").Replace(Environment.NewLine, " "));

            // El aviso nombra los ítems que tienen algún faltante.
            var faltantesPorItem = new List<string>();
            // Each item is checked against the whole cart's demand, so an item short only because
            // of another row is still named.
            foreach (var it in _carrito)
            {
                var descargo = RenglonesDe(it, it.Cantidad);
                if (ExistenciaSalidaService.Faltantes(AlmacenKiosko, renglones, descargo, out _).Count > 0)
                    faltantesPorItem.Add(it.Nombre);
            }

            XtraMessageBox.Show(
                "Por ahora no hay suficiente para:\n\n• " + (faltantesPorItem.Count > 0 ? string.Join("\n• ", faltantesPorItem) : "algo de su orden")
                + "\n\nQuítelo de su orden o pida ayuda en caja.",
                "Kiosko", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Renglones que descargaría el carrito con <paramref name="cantidadCambiada"/> en lugar de la cantidad de
        /// <paramref name="cambiado"/> (null = el carrito actual). <paramref name="nuevo"/>, si viene, es un ítem que
        /// todavía no está en el carrito y se suma con esa misma cantidad.
        /// </summary>
        private List<ExistenciaSalidaService.RenglonSalida> RenglonesCarrito(ItemCarrito cambiado, decimal cantidadCambiada, ItemCarrito nuevo = null)
        {
            var renglones = new List<ExistenciaSalidaService.RenglonSalida>();
            foreach (var it in _carrito)
                renglones.AddRange(RenglonesDe(it, ReferenceEquals(it, cambiado) ? cantidadCambiada : it.Cantidad));
            if (nuevo != null)
                renglones.AddRange(RenglonesDe(nuevo, cantidadCambiada));
            return renglones;
        }

        private void PintarCarrito()
        {
            _flowCarrito.SuspendLayout();
            ControlesUi.VaciarYLiberar(_flowCarrito, this);

            // Un renglón por ítem, con las cantidades y el monto del importe.
            int anchoRenglon = Math.Max(200, _flowCarrito.ClientSize.Width - _flowCarrito.Padding.Horizontal
                                                                            - SystemInformation.VerticalScrollBarWidth - 4);
            if (_carrito.Count == 0)
            {
                _flowCarrito.Controls.Add(new Label
                {
                    Width = anchoRenglon,
                    Height = 96,
                    Margin = new Padding(2),
                    Text = "Toque un producto para agregarlo a su pedido.",
                    Font = Ventas.TemaTouch.Fuente(TxtCuerpo),
                    ForeColor = Ventas.TemaTouch.TextoTenue,
                    TextAlign = ContentAlignment.MiddleCenter
                });
            }

            foreach (var it in _carrito)
            {
                // Nombre arriba e importe abajo; a la derecha, los botones de menos y más.
                var renglon = new TableLayoutPanel
                {
                    Width = anchoRenglon,
                    Height = 72,
                    Margin = new Padding(2, 2, 2, 6),
                    ColumnCount = 3,
                    RowCount = 2,
                    BackColor = Ventas.TemaTouch.Panel
                };
                renglon.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                renglon.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
                renglon.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
                renglon.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                renglon.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

                Label nombre = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoEllipsis = true,
                    Padding = new Padding(6, 0, 0, 0),
                    Text = $"{it.Cantidad:0} × {it.Nombre}{(it.Detalle.Length > 0 ? " · " + it.Detalle : string.Empty)}",
                    TextAlign = ContentAlignment.BottomLeft,
                    Font = Ventas.TemaTouch.Fuente(TxtCuerpo),
                    ForeColor = Ventas.TemaTouch.Texto
                };
                Label importe = new Label
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(6, 0, 0, 0),
                    Text = it.Importe.ToString("C2"),
                    TextAlign = ContentAlignment.TopLeft,
                    Font = Ventas.TemaTouch.Fuente(TxtCuerpo, bold: true),
                    ForeColor = Ventas.TemaTouch.Texto
                };
                SimpleButton menos = new SimpleButton { Dock = DockStyle.Fill, Margin = new Padding(4, 12, 4, 12), Text = "−" };
                SimpleButton mas = new SimpleButton { Dock = DockStyle.Fill, Margin = new Padding(4, 12, 4, 12), Text = "+" };
                Ventas.TemaTouch.Estilo(menos, Ventas.TemaTouch.Panel2, Ventas.TemaTouch.Texto, TxtTitulo, bold: true);
                Ventas.TemaTouch.Estilo(mas, Ventas.TemaTouch.Panel2, Ventas.TemaTouch.Texto, TxtTitulo, bold: true);

                ItemCarrito it2 = it;
                menos.Click += (_, _) =>
                {
                    // Lowering a quantity needs no stock check. At 0 the row leaves the cart.
                    it2.Cantidad--;
                    if (it2.Cantidad <= 0) _carrito.Remove(it2);
                    PintarCarrito();
                    ReiniciarInactividad();
                };
                mas.Click += (_, _) =>
                {
                    ReiniciarInactividad();
                    // The stock check comes before the increment, so a refusal leaves the quantity
                    // unchanged.
                    if (!CabeEnAlmacen(it2, it2.Cantidad + 1)) return;
                    it2.Cantidad++;
                    PintarCarrito();
                };

                renglon.Controls.Add(nombre, 0, 0);
                renglon.Controls.Add(importe, 0, 1);
                renglon.Controls.Add(menos, 1, 0);
                renglon.SetRowSpan(menos, 2);
                renglon.Controls.Add(mas, 2, 0);
                renglon.SetRowSpan(mas, 2);

                _flowCarrito.Controls.Add(renglon);
            }

            _flowCarrito.ResumeLayout();

            // The total is the sum of rows at the cart price. The order's own total is read back
            // later, after offers.
            decimal total = _carrito.Sum(x => x.Importe);
            _lblTotal.Text = $"Total: {total:C2}";
            // Con el carrito vacío ORDENAR y vaciar no hacen nada: el kiosko no espera que el cliente lea por qué.
            _btnOrdenar.Enabled = _carrito.Count > 0;
            btnVaciar.Enabled = _carrito.Count > 0;
        }

        /// <summary>
        /// Vaciar solo pide confirmación al cliente: en el kiosko no hay supervisor a quien pedir permiso.
        /// </summary>
        private void VaciarConConfirmacion()
        {
            ReiniciarInactividad();
            if (_carrito.Count == 0) return;
            if (XtraMessageBox.Show(this, "¿Desea vaciar su pedido?", "Kiosko",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            _carrito.Clear();
            PintarCarrito();
        }

        private void Ordenar()
        {
            if (_carrito.Count == 0) return;
            if (!CarritoCabeEnAlmacen()) return;

            _btnOrdenar.Enabled = false;
            try
            {
                // The context was already checked by CarritoCabeEnAlmacen, so its Value reads hold
                // on this path.
                var ctx = ContextoCaja.EfectivoRequerido();
                int idTienda = ctx.IdTienda.Value;
                int idCaja = ctx.IdCaja.Value;
                // El kiosko toma los pedidos a nombre de su propio mesero.
                int idMesero = MeserosService.AsegurarMeseroKiosko();

                // Orden sin mesa, marcada como pedido del kiosko.
                int idComanda = _service.AbrirComandaSinMesa(
                    2, idMesero, idTienda, idCaja, "KIOSKO", "", "", null, null, 0m,
                    "Pedido de kiosko de autoservicio", false);

                foreach (var it in _carrito)
                {
                    // La oferta vigente se resuelve por artículo, sin descuento de categoría.
                    var (precioLista, precioOferta) = _service.ResolverOfertaComanda(it.IdArticulo, it.Precio, it.Cantidad, 0);
                    _service.AgregarArticulo(idComanda, it.IdArticulo, it.Cantidad,
                        precioOferta, 0, precioLista, "", null, it.Componentes,
                        null, null, false, null, null, null, null);
                }

                // Con terminal ligada la orden queda abierta con su total y el cliente elige cómo pagar;
                // sin terminal, a cocina de una vez.
                int? formaTarjeta = AutopagoDisponible();
                decimal totalOrden = LeerTotalComanda(idComanda);
                // A zero total skips card payment, and LeerTotalComanda also returns 0 on a read
                // error. The order then goes straight to the kitchen to be paid at the till.
                if (formaTarjeta.HasValue && totalOrden > 0)
                {
                    _idComandaPendiente = idComanda;
                    _idFormaTarjeta = formaTarjeta.Value;
                    _totalPendiente = totalOrden;
                    MostrarPago();
                    return;
                }

                _service.EnviarACocina(idComanda);
                MostrarConfirmacion(idComanda, false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[Kiosko] fallo al ordenar", ex);
                XtraMessageBox.Show("No se pudo enviar su orden. Pida ayuda en caja.",
                    "Kiosko", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on every exit, success or error, so ORDENAR comes back only while the cart
                // still has items.
                _btnOrdenar.Enabled = _carrito.Count > 0;
            }
        }

        /// <summary>
        /// Forma de tarjeta por la que el kiosko puede cobrar solo, o null: o la caja no tiene terminal ligada, o
        /// no hay forma de pago que sirva. La FP se busca por la marca de la base (no por un código fijo): cada
        /// tienda tiene la suya.
        /// </summary>
        private int? AutopagoDisponible()
        {
            try
            {
                // Una caja sin terminal configurada no cobra tarjeta: no hay a donde mandar el cargo.
                if (CobroTerminal.RutaActiva() == RutaCobroTerminal.Ninguna) return null;

                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    return FormaDeAutopago(cnn);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Kiosko.Autopago] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// La primera forma de pago activa que la base marca con terminal (FormasPago.UsaTerminal) y que esta caja
        /// ofrece; null si la base no tiene la marca o ninguna aplica.
        /// </summary>
        internal static int? FormaDeAutopago(SqlConnection cnn)
        {
            using (SqlCommand cmdCol = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.FormasPago','UsaTerminal') IS NULL THEN 0 ELSE 1 END", cnn))
            {
                // On databases without UsaTerminal, no payment form qualifies and the kiosk offers
                // no card payment.
                if (Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0) == 0) return null;   // base sin la marca
            }

            // Las candidatas se leen primero y se revisan después, con el lector ya cerrado: otra consulta sobre
            // la misma conexión con el lector abierto fallaría.
            var candidatas = new List<int>();
            using (SqlCommand cmd = new SqlCommand(@"
SELECT IdFormaPago FROM dbo.FormasPago
WHERE UsaTerminal = 1 AND ISNULL(Activo,1) = 1
ORDER BY IdFormaPago", cnn))
            using (SqlDataReader dr = cmd.ExecuteReader())
                while (dr.Read()) candidatas.Add(Convert.ToInt32(dr.GetValue(0)));

            foreach (int idFormaPago in candidatas)
                if (FormasPagoOfrecidas.SeOfrece(idFormaPago)) return idFormaPago;
            return null;
        }

        /// <summary>Total de la orden según dbo.MaestroComandas; 0 si no se puede leer.</summary>
        private static decimal LeerTotalComanda(int idComanda)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    using (SqlCommand cmd = new SqlCommand(
                               "SELECT ISNULL(Total, 0) FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn))
                    {
                        cmd.Parameters.AddWithValue("@c", idComanda);
                        // A missing order reads as 0, the same as a read error.
                        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>Venta con la que quedó cobrada la orden, o null si todavía no se registra. Distingue «cobrada de más» de un fallo real al cerrar.</summary>
        private static int? LeerVentaDeComanda(int idComanda)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    using (SqlCommand cmd = new SqlCommand(
                               "SELECT IdVenta FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn))
                    {
                        cmd.Parameters.AddWithValue("@c", idComanda);
                        object v = cmd.ExecuteScalar();
                        // A NULL IdVenta means the order has not been closed into a sale yet.
                        return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>El cliente pagará en caja: la orden va a cocina y se le muestra su número.</summary>
        private void PagarEnCaja()
        {
            // Without a pending order, for example after a reset, the button just goes back to the
            // start.
            if (!_idComandaPendiente.HasValue) { MostrarBienvenida(); return; }
            int idComanda = _idComandaPendiente.Value;
            // The pending order is cleared first. If sending fails, the welcome screen shown
            // afterwards does not cancel it.
            _idComandaPendiente = null;
            try
            {
                _service.EnviarACocina(idComanda);
                MostrarConfirmacion(idComanda, false);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[Kiosko] fallo al enviar a cocina", ex);
                XtraMessageBox.Show("No se pudo enviar su orden. Pida ayuda en caja.",
                    "Kiosko", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                MostrarBienvenida();
            }
        }

        /// <summary>
        /// Cobra la orden abierta con la terminal ligada a la caja del kiosko y, con el cargo aprobado, la entrega a
        /// cocina y cierra la venta. Si la venta no se registra, el cargo se reversa; si el reverso no se aprueba,
        /// queda anotado para cancelarlo a mano y el cliente ve que su tarjeta ya fue cobrada.
        /// </summary>
        private void PagarConTarjeta()
        {
            if (!_idComandaPendiente.HasValue) { MostrarBienvenida(); return; }
            int idComanda = _idComandaPendiente.Value;

            var ctx = ContextoCaja.EfectivoOAvisar(
                this, "En este momento el kiosko no puede cobrar. Por favor, pida ayuda en caja.");
            if (ctx == null) { ReiniciarInactividad(); return; }

            decimal total = _totalPendiente;

            // Con NetPay el cobro es desatendido y asíncrono; con otra terminal se cobra aquí mismo.
            bool netpay;
            // Working out the terminal can throw while reading configuration. It is reported as a
            // connection failure and the order stays open for another try.
            try { netpay = CobraConNetPay(); }
            catch (Exception ex)
            {
                AppLogger.Error("[Kiosko] no se pudo saber con qué terminal se cobra", ex);
                PagoRechazado("No se pudo conectar con la terminal");
                return;
            }
            // The answer is cached so the watcher does not have to work it out again on each
            // round.
            _cobraConNetPay = netpay;
            if (netpay)
            {
                // Fire and forget: PagarConNetPayAsync catches its own exceptions and reports them
                // on screen. Nothing awaits it here.
                _ = PagarConNetPayAsync(idComanda, total, ctx);
                return;
            }

            // Stops the inactivity timer so the welcome screen cannot fire during the blocking
            // charge. PagoRechazado and PagoSinConfirmar start it again.
            _timerInactividad.Stop();
            string referencia;
            string ordenDelCargo;
            try
            {
                string idTransaccion = CobroTerminal.GenerarOrderId(ctx.IdCaja);
                var respuesta = CobroTerminal.Cobrar(this, total, idTransaccion, null, $"COMANDA:{idComanda}", 0m);
                if (!respuesta.Aprobado)
                {
                    // Confirmación perdida: el cargo pudo haberse aplicado, así que no se cancela a ciegas ni se
                    // le ofrece al cliente pagar otra vez.
                    if (CoreBan.NetPayDespacho.EsSinConfirmar(respuesta.CodigoRespuesta))
                    {
                        PagoSinConfirmar();
                        return;
                    }
                    PagoRechazado(respuesta.Mensaje);
                    return;
                }
                // The customer's reference is the bank authorization when present. Otherwise the
                // kiosk's own transaction id is used, so the payment never has an empty reference.
                referencia = !string.IsNullOrWhiteSpace(respuesta.Autorizacion)
                    ? respuesta.Autorizacion
                    : idTransaccion;

                // Sin OrderId de la terminal, el cargo se identifica con el id propio.
                ordenDelCargo = string.IsNullOrWhiteSpace(respuesta.OrderId) ? idTransaccion : respuesta.OrderId;
            }
            catch (Exception ex)
            {
                AppLogger.Error("[Kiosko] fallo al cobrar con terminal", ex);
                PagoRechazado("No se pudo conectar con la terminal");
                return;
            }

            // Registrada and YaEstabaCobrada both leave the charge as it is. Only NoRegistrada
            // falls through to the reversal below. Reversing when the order already had a sale
            // would refund a customer whose order stays paid.
            switch (CerrarVentaPagada(idComanda, total, ctx, referencia, ordenDelCargo, null, ordenDelCargo))
            {
                case CierreKiosko.Registrada: return;
                case CierreKiosko.YaEstabaCobrada: return;   // ver CerrarVentaPagada: NO se reversa
            }

            // El cargo está en la terminal y no hay venta registrada: se reversa para no cobrar dos veces el mismo
            // pedido.
            bool quedoCobrado = false;
            try
            {
                var rev = CobroTerminal.Cancelar(this, ordenDelCargo);
                if (!rev.Aprobado)
                {
                    // The reversal was answered but not approved. The charge stands, and the log
                    // line carries what is needed to cancel it by hand.
                    quedoCobrado = true;
                    AppLogger.Error($"[Kiosko] REVERSO NO APROBADO — cancelar el cargo manualmente (orden '{ordenDelCargo}', comanda {idComanda}, {total:0.00}): {rev.Mensaje}");
                }
            }
            catch (Exception ex)
            {
                quedoCobrado = true;
                AppLogger.Error("[Kiosko] REVERSO FALLÓ — cancelar el cargo manualmente en el portal", ex);
            }
            // Una marca local mientras nadie la concilie: sin ella el cargo quedaría sin huella alguna.
            if (quedoCobrado)
                ReversosPendientes.Registrar(new[]
                {
                    new ReversosPendientes.Pendiente(ordenDelCargo, false, total,
                        $"kiosko: venta no registrada (comanda {idComanda})", HorarioSistema.AhoraDelServidorOLocal())
                });
            // The confirmation shows "pay at till" (pagado false) because no sale exists. The
            // label is then overwritten when the card is still charged.
            MostrarConfirmacion(idComanda, false);
            if (quedoCobrado)
                _lblPaga.Text = TarjetaYaCobrada;
        }

        /// <summary>Si la caja cobra con NetPay: por la ruta del ini o por la terminal configurada con proveedor NetPay.</summary>
        private static bool CobraConNetPay()
        {
            RutaCobroTerminal ruta = CobroTerminal.RutaActiva();
            return ruta == RutaCobroTerminal.NetPayDelIni
                   || ruta == RutaCobroTerminal.Terminal && TerminalFactory.ProveedorActivo() == TerminalProveedor.NetPay;
        }

        /// <summary>
        /// Motor del cobro NetPay desatendido para la caja de esta estación, creado al primer uso; null si la
        /// estación no tiene caja.
        /// </summary>
        private IxriZo.Pagos.NetPay.NetPayCobroDesatendido MotorDelKiosko()
        {
            if (_cobroKiosko != null) return _cobroKiosko;
            // Without a till there is no engine. The payment is then reported as declined and the
            // order stays open.
            int? idCaja = Program.IdCaja;
            if (idCaja == null) return null;
            return _cobroKiosko = new IxriZo.Pagos.NetPay.NetPayCobroDesatendido(idCaja, null, Program.IdTienda, Program.UsuarioActual?.IdUsuario);
        }

        /// <summary>
        /// El cobro NetPay de la orden del kiosko: espera la respuesta del motor y, con el cargo aprobado, entrega
        /// la orden a cocina y registra la venta. Si la venta no se registra, reversa el cargo.
        /// </summary>
        private async Task PagarConNetPayAsync(int idComanda, decimal total, ResultadoContextoCaja ctxCaja)
        {
            try
            {
                var motor = MotorDelKiosko();
                if (motor == null) { PagoRechazado(); return; }

                // Si la terminal sigue con otra operación, no se empiezan dos a la vez.
                if (_terminalOcupada || motor.TerminalEnOtraOperacion())
                {
                    AvisoDePago("La terminal está terminando otra operación. Espere un momento e intente de nuevo, o pague en caja.", alerta: true);
                    ReiniciarInactividad();
                    return;
                }
                // Mientras la terminal cobra, el kiosko no vuelve a la bienvenida.
                _timerInactividad.Stop();
                _terminalOcupada = true;
                NetPayCobroResult respuesta;
                using (var espera = new CancellationTokenSource())
                {
                    // The token is exposed so the "stop waiting" button and FormClosed can cancel
                    // the wait. The using block disposes it, which is why those callers catch
                    // ObjectDisposedException.
                    _esperaCobro = espera;
                    try
                    {
                        EsperandoTerminal(true, motor.EsperaSegundos);
                        respuesta = await motor.CobrarAsync(total, idComanda, espera.Token);
                    }
                    finally
                    {
                        // Cleared in finally so an exception or cancellation from CobrarAsync
                        // still unblocks the welcome screen, the watcher and the next payment.
                        _esperaCobro = null;
                        _terminalOcupada = false;
                        if (!IsDisposed) EsperandoTerminal(false);
                    }
                }
                // The form can close during the await. Touching controls after that would act on
                // disposed objects, so every await in this method is followed by this check.
                if (IsDisposed) return;

                if (!respuesta.Aprobada)
                {
                    // Sin confirmación a tiempo: el cliente no debe pagar otra vez con tarjeta; puede pagar en caja
                    // y el vigía revisa si el cargo llega tarde.
                    if (respuesta.SinConfirmar)
                    {
                        // The order whose outcome is unknown is remembered. MostrarBienvenida
                        // clears it when the kiosk resets.
                        _comandaSinConfirmar = idComanda;
                        // The card button stays disabled until the panel is shown again. A second
                        // tap could charge the same order twice while the first charge is still
                        // unresolved.
                        btnTarjeta.Enabled = false;   // que no lo intente de nuevo hasta ver qué pasa
                        AvisoDePago("No se recibió la confirmación de su pago. Si la terminal lo cobra, el cargo se cancela automáticamente. Puede pagar en caja con su número de orden.", alerta: true);
                        // A late confirmation is most likely in the next minutes, so the watcher
                        // switches to 15 s checks.
                        VigilarDeCerca();
                        ReiniciarInactividad();
                        return;
                    }
                    // Only an explicit RECHAZADA status is a bank decline with a reason worth
                    // showing. The trailing period is trimmed because PagoRechazado adds its own.
                    if (string.Equals(respuesta.Estatus, "RECHAZADA", StringComparison.OrdinalIgnoreCase))
                    {
                        PagoRechazado((respuesta.Mensaje ?? string.Empty).Trim().TrimEnd('.'));
                        return;
                    }
                    // No es un rechazo del banco: el cobro no llegó a la terminal y el cliente no tiene el dinero
                    // cobrado.
                    AppLogger.Error($"[Kiosko] el cobro de la orden {idComanda} no se pudo mandar a la terminal: {respuesta.Mensaje}");
                    PagoRechazado();
                    return;
                }

                // El recibo del cliente lleva el autorizador del banco, como el de mostrador; si no vino, el order.
                string referencia = !string.IsNullOrWhiteSpace(respuesta.AuthCode) ? respuesta.AuthCode : respuesta.OrderId;

                string folioNetPay = respuesta.Folio;
                string idTxnNetPay = respuesta.ZaltanexTxnId;
                // El cargo se identifica con el 'order' de la terminal y, si no viene, con su folio.
                string ordenDelCargo = string.IsNullOrWhiteSpace(respuesta.OrderId) ? folioNetPay : respuesta.OrderId;

                var cierre = CerrarVentaPagada(idComanda, total, ctxCaja, referencia, folioNetPay, idTxnNetPay, ordenDelCargo);
                // Same rule as the synchronous path: only NoRegistrada reverses. Registrada and
                // YaEstabaCobrada have already painted the confirmation screen.
                if (cierre != CierreKiosko.NoRegistrada) return;

                // El cargo está cobrado y no hay venta registrada: se reversa para no cobrar dos veces el mismo
                // pedido. Mientras dura el reverso, la terminal queda ocupada y el cliente no puede cobrar ni cancelar.
                bool reverso = false;
                bool quedoCobrado = false;
                // While _reversando is set, MostrarBienvenida returns early. The inactivity or
                // confirmation timer cannot wipe the screen or cancel the order until the terminal
                // answers the reversal.
                _reversando = true;
                // Marking the terminal busy stops the watcher from starting a review during the
                // reversal. It also makes a new card payment get the "terminal busy" notice.
                _terminalOcupada = true;
                flowPago.Enabled = false;
                AvisoDePago("No se pudo registrar su pedido. Se está cancelando el cargo en la terminal…", alerta: true);
                try
                {
                    reverso = (await motor.ReversarAsync(ordenDelCargo, total, $"kiosko: venta no registrada (comanda {idComanda})")).Confirmada;
                }
                finally
                {
                    // Cleared in finally so that a reversal that throws cannot leave the kiosk
                    // stuck: it would never return to the welcome screen and would reject every
                    // later card payment.
                    _reversando = false;
                    _terminalOcupada = false;
                }
                // The reversal is awaited and the form may have closed meanwhile, so the
                // confirmation screen is only painted if it still exists.
                if (IsDisposed) return;
                // Only a reversal with Confirmada counts as undone. A false result or a refusal
                // leaves the customer told that the card was charged.
                quedoCobrado = !reverso;
                MostrarConfirmacion(idComanda, false);
                // Sin el reverso confirmado, el cliente ve que su tarjeta ya fue cobrada.
                if (quedoCobrado)
                    _lblPaga.Text = TarjetaYaCobrada;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[Kiosko] el cobro con tarjeta de la orden {idComanda} terminó con error", ex);
                if (!IsDisposed)
                {
                    // An unexpected error after the charge was sent may hide an approved charge.
                    // It is treated as unconfirmed: no retry is offered, and the watcher is
                    // tightened to catch a late charge.
                    PagoSinConfirmar();
                    VigilarDeCerca();
                }
            }
        }

        /// <summary>
        /// Entrega la orden a cocina y la cierra con el pago de tarjeta por el total y la referencia del cargo.
        /// Devuelve <see cref="CierreKiosko.Registrada"/> si la venta quedó asentada, <see cref="CierreKiosko.YaEstabaCobrada"/>
        /// si la orden ya tenía venta, o <see cref="CierreKiosko.NoRegistrada"/> para que el llamador reverse el cargo.
        /// </summary>
        private CierreKiosko CerrarVentaPagada(int idComanda, decimal total, ResultadoContextoCaja ctxCaja, string referencia,
            string ordenTerminal, string txnNetPay, string ordenDelCargo)
        {
            try
            {
                // The order goes to the kitchen before the sale is closed. If closing throws, the
                // kitchen already has it, and the caller only reverses the charge.
                _service.EnviarACocina(idComanda);
                // The card payment form chosen in Ordenar is used both as the closing form and as
                // the single payment line for the full total. The user id falls back to 1 when no
                // user is signed in.
                int idVenta = _service.CerrarComanda(idComanda, _idFormaTarjeta, 1, Program.UsuarioActual?.IdUsuario ?? 1,
                    ctxCaja.IdTienda.Value, ctxCaja.IdCaja.Value, ctxCaja.IdAlmacen.Value, 0m,
                    new List<ComandaService.PagoVenta>
                    {
                        new ComandaService.PagoVenta { IdFormaPago = _idFormaTarjeta, Monto = total, Referencia = referencia }
                    }, null, false);
                // El pago se liga a su transacción: por referencia en la de la terminal y por id en la de NetPay.
                if (ordenTerminal != null) TransaccionTerminalRepo.VincularVentaPorReferencia(idVenta, ordenTerminal);
                if (txnNetPay != null) NetPayPagoService.VincularVenta(txnNetPay, idVenta);
                MostrarConfirmacion(idComanda, true);
                return CierreKiosko.Registrada;
            }
            catch (Exception ex)
            {
                // Cargo aprobado y venta no registrada. Si la cuenta ya tenía venta, el cargo no se reversa: queda
                // en el log para conciliarlo a mano. En cualquier otro caso el llamador reversa el cargo.
                int? yaCobrada = LeerVentaDeComanda(idComanda);
                // && binds tighter than ||, so the message test applies only to an
                // InvalidOperationException. A sale already recorded for the order counts on its
                // own, whatever exception was thrown.
                if (yaCobrada != null || ex is InvalidOperationException && ex.Message.Contains("ya fue cobrada", StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Error($"[Kiosko] cuenta ya cobrada: el cargo aprobado NO se reversa y NO quedó en dbo.Pagos — conciliar a mano (comanda {idComanda}, venta previa {(yaCobrada == null ? "desconocida" : "#" + yaCobrada)}, ref '{referencia}', orden '{ordenDelCargo}'). {ex.Message}", ex);
                    // pagado is true because the order already has a sale. The next line replaces
                    // the text with the "already paid" wording.
                    MostrarConfirmacion(idComanda, true);
                    _lblPaga.Text = "SU CUENTA YA ESTÁ PAGADA — RECOJA CON ESTE NÚMERO Y CONFIRME EN CAJA";
                    return CierreKiosko.YaEstabaCobrada;
                }
                AppLogger.Error($"[Kiosko] venta no registrada tras cargo aprobado (comanda {idComanda}, orden '{ordenDelCargo}', {total:0.00}); reversando", ex);
                return CierreKiosko.NoRegistrada;
            }
        }

        /// <summary>
        /// Mientras la terminal cobra, el título dice «PAGUE EN LA TERMINAL», se ocultan las opciones de pago y el
        /// botón de cancelar pasa a «DEJAR DE ESPERAR», con la cuenta regresiva en el aviso.
        /// </summary>
        private void EsperandoTerminal(bool esperando, int segundos = 0)
        {
            lblTituloPago.Text = esperando ? "PAGUE EN LA TERMINAL" : _tituloPago;
            btnTarjeta.Visible = !esperando;
            btnEnCaja.Visible = !esperando;
            btnCancelarPedido.Text = esperando ? "✖  DEJAR DE ESPERAR" : _rotuloCancelar;

            // Deadline on the monotonic clock, immune to wall-clock changes. With segundos = 60
            // the deadline is now + 60 000 ms.
            if (esperando) { _cobroLimite = Environment.TickCount64 + segundos * 1000L; PintarEspera(); _timerCobro.Start(); }
            else _timerCobro.Stop();
        }

        private void PintarEspera()
        {
            // Rounds up so the countdown shows 1 until the very end. 1 500 ms left →
            // (1500+999)/1000 = 2; 0 ms → 0, never negative.
            int quedan = (int)Math.Max(0, (_cobroLimite - Environment.TickCount64 + 999) / 1000);
            AvisoDePago(CoreBan.CobroKiosko.Esperando(quedan));
        }

        private void AvisoDePago(string texto, bool alerta = false)
        {
            _lblPagoAviso.ForeColor = alerta ? ColorSemantico.Malo : Ventas.TemaTouch.Texto;
            _lblPagoAviso.Text = texto;
        }

        /// <summary>
        /// Con la terminal cobrando, deja de esperar el cobro; sin espera, vuelve a la bienvenida y cancela la
        /// orden formada.
        /// </summary>
        private void CancelarPedidoODejarDeEsperar()
        {
            // A local copy is taken because the async method may null the field between the check
            // and Cancel.
            var espera = _esperaCobro;
            // The token can be disposed between the copy and Cancel when the payment finishes at
            // that same moment; that race is ignored.
            if (espera != null) { try { espera.Cancel(); } catch (ObjectDisposedException) { } return; }
            MostrarBienvenida();
        }

        /// <summary>
        /// Pone al vigía de los cargos tardíos a revisar cada 15 s durante los próximos 10 minutos.
        /// </summary>
        private void VigilarDeCerca()
        {
            // The close watch lasts 10 minutes from the last call. Each late charge found restarts
            // the window.
            _vigiaDeCercaHasta = Environment.TickCount64 + 10 * 60 * 1000;
            _timerVigia.Stop();
            _timerVigia.Interval = VigiaDeCercaMs;
            _timerVigia.Start();
        }

        private async Task VigilarAsync()
        {
            // Con un cobro en curso se espera al siguiente lazo: la revisión necesita la terminal para sí.
            if (_vigilando || _terminalOcupada || IsDisposed) return;
            _vigilando = true;
            try
            {
                if (!_cobraConNetPay.HasValue)
                {
                    try { _cobraConNetPay = CobraConNetPay(); }
                    catch (Exception ex) { AppLogger.Debug("[Kiosko] vigía, terminal del kiosko: " + ex.Message); return; }
                }
                // A kiosk that does not charge through NetPay has nothing to watch, so the timer
                // stops for good until VigilarDeCerca starts it again.
                if (_cobraConNetPay != true) { _timerVigia.Stop(); return; }   // otro motor: la vigilancia no aplica

                var motor = MotorDelKiosko();
                if (motor == null) return;

                // Solo se consulta a la terminal cuando hay cobros tardíos que revisar.
                bool hayQueRevisar = await Task.Run(() =>
                {
                    try { return motor.Tardios().Count > 0; }
                    catch (Exception ex) { AppLogger.Debug("[Kiosko] vigía: " + ex.Message); return false; }
                });
                if (IsDisposed) return;
                // Checked again after the await, because a payment may have begun while the list
                // was being read.
                if (hayQueRevisar && !_terminalOcupada)
                {
                    VigilarDeCerca();
                    // Ocupada durante la revisión y sus reversos: no se empieza un cobro a la vez.
                    _terminalOcupada = true;
                    IReadOnlyList<ResultadoTardio> tardios;
                    try { tardios = await motor.RevisarAsync(); }
                    finally { _terminalOcupada = false; }
                    if (IsDisposed) return;
                    foreach (var tardio in tardios)
                    {
                        if (tardio.Desenlace == CoreBan.DesenlaceCobroTardio.Cancelado)
                            AvisarAlCliente(CoreBan.CobroKiosko.CanceladoTarde(tardio.Cobro.Monto));
                        else if (tardio.Desenlace == CoreBan.DesenlaceCobroTardio.Pendiente)
                            AvisarAlCliente(CoreBan.CobroKiosko.TardioSinCancelar(tardio.Cobro.Monto));
                        if (IsDisposed) return;
                    }
                    return;
                }
                // After the window ends the watcher drops to every 5 minutes. The condition avoids
                // resetting the interval on every round.
                if (Environment.TickCount64 >= _vigiaDeCercaHasta && _timerVigia.Interval != VigiaEnReposoMs)
                    _timerVigia.Interval = VigiaEnReposoMs;   // ya pasó la ventana de después de un tardío
            }
            catch (Exception ex) { AppLogger.Error("[Kiosko] el vigía de los cargos fuera de tiempo terminó con error", ex); }
            finally { _vigilando = false; }
        }

        /// <summary>
        /// Aviso al cliente que se cierra solo a los 20 s, con la cuenta en el botón Aceptar: un mensaje común se
        /// quedaría abierto esperando a alguien.
        /// </summary>
        private void AvisarAlCliente(string texto)
        {
            try
            {
                // AutoClose makes the notice go away after 20 s with a countdown on OK. An
                // unattended kiosk would otherwise sit on a dialog no one closes.
                XtraMessageBox.Show(new XtraMessageBoxArgs
                {
                    Owner = this,
                    Caption = "Kiosko",
                    Text = texto,
                    Buttons = new[] { DialogResult.OK },
                    Icon = SystemIcons.Information,
                    AutoCloseOptions = { Delay = 20000, ShowTimerOnDefaultButton = true }
                });
            }
            catch (Exception ex) { AppLogger.Debug("[Kiosko] aviso al cliente: " + ex.Message); }
        }

        /// <summary>
        /// El pago no quedó confirmado: el cargo pudo haberse aplicado. No se cobra otra vez (doble cobro) ni se
        /// cancela a ciegas; el cliente pide ayuda al personal.
        /// </summary>
        private void PagoSinConfirmar()
        {
            AvisoDePago("No se pudo confirmar su pago. Por favor, no vuelva a pagar: solicite ayuda al personal.", alerta: true);
            ReiniciarInactividad();
        }

        /// <summary>
        /// Pago no cobrado: la orden sigue abierta y el cliente puede reintentar o pagar en caja. Con motivo, el
        /// aviso lo incluye.
        /// </summary>
        private void PagoRechazado(string motivo = null)
        {
            AvisoDePago(string.IsNullOrWhiteSpace(motivo)
                ? "No se pudo cobrar. Intente de nuevo o pague en caja."
                : "No se pudo cobrar: " + motivo + ". Intente de nuevo o pague en caja.", alerta: true);
            ReiniciarInactividad();
        }

        /// <summary>Folio de la orden o, si no tiene, su número.</summary>
        private static string ObtenerFolio(int idComanda)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cnn.Open();
                    // An order with no folio shows its id as text. The same id is used if the read
                    // fails.
                    using (SqlCommand cmd = new SqlCommand("SELECT ISNULL(Folio, CAST(IdComanda AS NVARCHAR(20))) FROM dbo.MaestroComandas WHERE IdComanda = @c", cnn))
                    {
                        cmd.Parameters.AddWithValue("@c", idComanda);
                        return cmd.ExecuteScalar()?.ToString() ?? idComanda.ToString();
                    }
                }
            }
            catch { return idComanda.ToString(); }
        }

        // ===== Salida del kiosko =====

        private void ToqueSalida()
        {
            DateTime ahora = DateTime.UtcNow;
            // Counting restarts when more than 3 s have passed since the first tap of the series.
            // The initial DateTime.MinValue always starts a new series. Taps at 0, 1, 2, 2.5 and
            // 2.9 s exit; a fifth tap at 3.2 s starts over at 1.
            if ((ahora - _primerToque).TotalSeconds > 3)
            {
                _toquesSalida = 0;
                _primerToque = ahora;
            }
            _toquesSalida++;
            if (_toquesSalida < 5) return;

            _toquesSalida = 0;
            // Salir pide el permiso del módulo de restaurante; sin él, el kiosko sigue como estaba.
            if (!RoleGuard.RequirePermission(this, "FUNC_MODULO_RESTAURANTE", "Salir del modo kiosko")) return;
            // Antes de dejar ir a alguien frente a un cargo suelto, el kiosko se lo enseña.
            string aviso = NetPayCobroDesatendido.AvisoAlPersonal();
            if (aviso != null) XtraMessageBox.Show(this, aviso, "Cargos con tarjeta por cancelar",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The flag is set just before Close(). Without it OnFormClosing would cancel the exit
            // itself.
            _salidaAutorizada = true;
            Close();
        }

        private enum CierreKiosko { Registrada, YaEstabaCobrada, NoRegistrada }

        /// <summary>
        /// Botón de un grupo en la cuadrícula, con el nombre y el color con que se pinta.
        /// </summary>
        private sealed record BotonCategoria(int Id, string Nombre, Color Color, SimpleButton Boton);

        /// <summary>
        /// Un renglón del carrito del kiosko: el artículo, su precio, la cantidad y, si es kit, sus componentes.
        /// El total del carrito sale de sumar los importes.
        /// </summary>
        private sealed class ItemCarrito
        {
            public int IdArticulo;
            public string Nombre = "";
            public decimal Precio;
            public decimal Cantidad;

            /// <summary>Surtido del kit (null si el artículo no es kit), exacto para que se descargue igual que en el POS.</summary>
            public List<FrmSeleccionarComponentesKit.ComponenteElegido> Componentes;

            /// <summary>Importe del renglón: el precio por la cantidad.</summary>
            public decimal Importe => Precio * Cantidad;

            /// <summary>Nombres de los componentes elegidos del kit; vacío si el artículo no es kit.</summary>
            public string Detalle => Componentes == null ? ""
                : string.Join(", ", Componentes.Select(c => (c.NombreArticulo ?? "").Trim()).Where(n => n.Length > 0));
        }

        // ===== Diseño =====

        private System.ComponentModel.IContainer components;
        private Panel pnlEsquina;
        private Panel _pnlBienvenida;
        private PictureBox _picLogo;
        private Label lblMarca;
        private Panel _pnlMenu;
        private FlowLayoutPanel _flowArticulos;
        private Label _lblCategoriaTitulo;
        private TableLayoutPanel tblCarritoEncabezado;
        private FlowLayoutPanel _flowCategorias;
        private Panel _pnlCarrito;
        private FlowLayoutPanel _flowCarrito;
        private Label _lblTotal;
        private SimpleButton btnVaciar;
        private SimpleButton _btnOrdenar;
        private Label lblCarritoTitulo;
        private Panel _pnlConfirmacion;
        private Label _lblFolio;
        private Label lblGracias;
        private Label _lblPaga;
        private Panel _pnlPago;
        private FlowLayoutPanel flowPago;
        private SimpleButton btnTarjeta;
        private SimpleButton btnEnCaja;
        private SimpleButton btnCancelarPedido;
        private Label _lblPagoAviso;
        private Label _lblTotalPago;
        private Label lblTituloPago;
        private System.Windows.Forms.Timer _timerInactividad;
        private System.Windows.Forms.Timer _timerConfirmacion;
        private System.Windows.Forms.Timer _timerLogo;
        private System.Windows.Forms.Timer _timerCobro;
        private System.Windows.Forms.Timer _timerVigia;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pnlEsquina = new Panel();
            this._pnlBienvenida = new Panel();
            this._picLogo = new PictureBox();
            this.lblMarca = new Label();
            this._pnlMenu = new Panel();
            this._flowArticulos = new FlowLayoutPanel();
            this._lblCategoriaTitulo = new Label();
            this._flowCategorias = new FlowLayoutPanel();
            this._pnlCarrito = new Panel();
            this.tblCarritoEncabezado = new TableLayoutPanel();
            this._flowCarrito = new FlowLayoutPanel();
            this._lblTotal = new Label();
            this.btnVaciar = new SimpleButton();
            this._btnOrdenar = new SimpleButton();
            this.lblCarritoTitulo = new Label();
            this._pnlConfirmacion = new Panel();
            this._lblFolio = new Label();
            this.lblGracias = new Label();
            this._lblPaga = new Label();
            this._pnlPago = new Panel();
            this.flowPago = new FlowLayoutPanel();
            this.btnTarjeta = new SimpleButton();
            this.btnEnCaja = new SimpleButton();
            this.btnCancelarPedido = new SimpleButton();
            this._lblPagoAviso = new Label();
            this._lblTotalPago = new Label();
            this.lblTituloPago = new Label();
            this._timerInactividad = new System.Windows.Forms.Timer(this.components);
            this._timerConfirmacion = new System.Windows.Forms.Timer(this.components);
            this._timerLogo = new System.Windows.Forms.Timer(this.components);
            this._timerCobro = new System.Windows.Forms.Timer(this.components);
            this._timerVigia = new System.Windows.Forms.Timer(this.components);
            this._pnlBienvenida.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._picLogo)).BeginInit();
            this._pnlMenu.SuspendLayout();
            this._pnlCarrito.SuspendLayout();
            this.tblCarritoEncabezado.SuspendLayout();
            this._pnlConfirmacion.SuspendLayout();
            this._pnlPago.SuspendLayout();
            this.flowPago.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlEsquina
            //
            this.pnlEsquina.BackColor = Color.Transparent;
            this.pnlEsquina.Location = new Point(0, 0);
            this.pnlEsquina.Name = "pnlEsquina";
            this.pnlEsquina.Size = new Size(70, 70);
            this.pnlEsquina.TabIndex = 0;
            this.pnlEsquina.Click += new EventHandler(this.pnlEsquina_Click);
            //
            // _pnlBienvenida
            //
            this._pnlBienvenida.BackColor = Color.White;
            this._pnlBienvenida.Controls.Add(this._picLogo);
            this._pnlBienvenida.Controls.Add(this.lblMarca);
            this._pnlBienvenida.Dock = DockStyle.Fill;
            this._pnlBienvenida.Name = "_pnlBienvenida";
            this._pnlBienvenida.TabIndex = 1;
            this._pnlBienvenida.Click += new EventHandler(this.Bienvenida_Click);
            //
            // _picLogo
            //
            this._picLogo.BackColor = Color.White;
            this._picLogo.Dock = DockStyle.Fill;
            this._picLogo.Name = "_picLogo";
            this._picLogo.Padding = new Padding(60);
            this._picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this._picLogo.TabStop = false;
            this._picLogo.Click += new EventHandler(this.Bienvenida_Click);
            //
            // lblMarca
            //
            this.lblMarca.Dock = DockStyle.Bottom;
            this.lblMarca.Name = "lblMarca";
            this.lblMarca.Size = new Size(1024, 170);
            this.lblMarca.Text = "TOQUE PARA ORDENAR";
            this.lblMarca.TextAlign = ContentAlignment.MiddleCenter;
            this.lblMarca.Click += new EventHandler(this.Bienvenida_Click);
            //
            // _pnlMenu
            //
            this._pnlMenu.Controls.Add(this._flowArticulos);
            this._pnlMenu.Controls.Add(this._lblCategoriaTitulo);
            this._pnlMenu.Controls.Add(this._flowCategorias);
            this._pnlMenu.Controls.Add(this._pnlCarrito);
            this._pnlMenu.Dock = DockStyle.Fill;
            this._pnlMenu.Name = "_pnlMenu";
            this._pnlMenu.TabIndex = 2;
            this._pnlMenu.Visible = false;
            //
            // _flowArticulos
            //
            this._flowArticulos.AutoScroll = true;
            this._flowArticulos.Dock = DockStyle.Fill;
            this._flowArticulos.Name = "_flowArticulos";
            this._flowArticulos.Padding = new Padding(12);
            this._flowArticulos.TabIndex = 0;
            //
            // _lblCategoriaTitulo
            //
            this._lblCategoriaTitulo.Dock = DockStyle.Top;
            this._lblCategoriaTitulo.Name = "_lblCategoriaTitulo";
            this._lblCategoriaTitulo.Padding = new Padding(16, 0, 0, 0);
            this._lblCategoriaTitulo.Size = new Size(392, 64);
            this._lblCategoriaTitulo.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _flowCategorias
            //
            this._flowCategorias.AutoScroll = true;
            this._flowCategorias.Dock = DockStyle.Left;
            this._flowCategorias.Name = "_flowCategorias";
            this._flowCategorias.Padding = new Padding(8);
            this._flowCategorias.Size = new Size(272, 600);
            this._flowCategorias.TabIndex = 1;
            //
            // _pnlCarrito
            //
            this._pnlCarrito.Controls.Add(this._flowCarrito);
            this._pnlCarrito.Controls.Add(this._lblTotal);
            this._pnlCarrito.Controls.Add(this._btnOrdenar);
            this._pnlCarrito.Controls.Add(this.tblCarritoEncabezado);
            this._pnlCarrito.Dock = DockStyle.Right;
            this._pnlCarrito.Name = "_pnlCarrito";
            this._pnlCarrito.Size = new Size(360, 600);
            this._pnlCarrito.TabIndex = 2;
            //
            // tblCarritoEncabezado
            //
            this.tblCarritoEncabezado.ColumnCount = 2;
            this.tblCarritoEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tblCarritoEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
            this.tblCarritoEncabezado.Controls.Add(this.lblCarritoTitulo, 0, 0);
            this.tblCarritoEncabezado.Controls.Add(this.btnVaciar, 1, 0);
            this.tblCarritoEncabezado.Dock = DockStyle.Top;
            this.tblCarritoEncabezado.Name = "tblCarritoEncabezado";
            this.tblCarritoEncabezado.RowCount = 1;
            this.tblCarritoEncabezado.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tblCarritoEncabezado.Size = new Size(360, 64);
            this.tblCarritoEncabezado.TabIndex = 3;
            //
            // _flowCarrito
            //
            this._flowCarrito.AutoScroll = true;
            this._flowCarrito.Dock = DockStyle.Fill;
            this._flowCarrito.FlowDirection = FlowDirection.TopDown;
            this._flowCarrito.Name = "_flowCarrito";
            this._flowCarrito.Padding = new Padding(8);
            this._flowCarrito.TabIndex = 0;
            this._flowCarrito.WrapContents = false;
            //
            // _lblTotal
            //
            this._lblTotal.Dock = DockStyle.Bottom;
            this._lblTotal.Name = "_lblTotal";
            this._lblTotal.Padding = new Padding(0, 0, 14, 0);
            this._lblTotal.Size = new Size(360, 64);
            this._lblTotal.Text = "Total: $0.00";
            this._lblTotal.TextAlign = ContentAlignment.MiddleRight;
            //
            // btnVaciar
            //
            this.btnVaciar.Dock = DockStyle.Fill;
            this.btnVaciar.Enabled = false;
            this.btnVaciar.Margin = new Padding(4, 8, 8, 8);
            this.btnVaciar.Name = "btnVaciar";
            this.btnVaciar.Size = new Size(148, 48);
            this.btnVaciar.Text = "Vaciar pedido";
            this.btnVaciar.Click += new EventHandler(this.btnVaciar_Click);
            //
            // _btnOrdenar
            //
            this._btnOrdenar.Dock = DockStyle.Bottom;
            this._btnOrdenar.Enabled = false;
            this._btnOrdenar.Name = "_btnOrdenar";
            this._btnOrdenar.Size = new Size(360, 84);
            this._btnOrdenar.Text = "ORDENAR";
            this._btnOrdenar.Click += new EventHandler(this._btnOrdenar_Click);
            //
            // lblCarritoTitulo
            //
            this.lblCarritoTitulo.Dock = DockStyle.Fill;
            this.lblCarritoTitulo.Name = "lblCarritoTitulo";
            this.lblCarritoTitulo.Padding = new Padding(8, 0, 0, 0);
            this.lblCarritoTitulo.Size = new Size(200, 64);
            this.lblCarritoTitulo.Text = "SU PEDIDO";
            this.lblCarritoTitulo.TextAlign = ContentAlignment.MiddleLeft;
            //
            // _pnlConfirmacion
            //
            this._pnlConfirmacion.Controls.Add(this._lblFolio);
            this._pnlConfirmacion.Controls.Add(this.lblGracias);
            this._pnlConfirmacion.Controls.Add(this._lblPaga);
            this._pnlConfirmacion.Dock = DockStyle.Fill;
            this._pnlConfirmacion.Name = "_pnlConfirmacion";
            this._pnlConfirmacion.TabIndex = 3;
            this._pnlConfirmacion.Visible = false;
            this._pnlConfirmacion.Click += new EventHandler(this._pnlConfirmacion_Click);
            //
            // _lblFolio
            //
            this._lblFolio.Dock = DockStyle.Fill;
            this._lblFolio.Name = "_lblFolio";
            this._lblFolio.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblGracias
            //
            this.lblGracias.Dock = DockStyle.Top;
            this.lblGracias.Name = "lblGracias";
            this.lblGracias.Size = new Size(1024, 160);
            this.lblGracias.Text = "¡GRACIAS! SU ORDEN ES:";
            this.lblGracias.TextAlign = ContentAlignment.BottomCenter;
            //
            // _lblPaga
            //
            this._lblPaga.Dock = DockStyle.Bottom;
            this._lblPaga.Name = "_lblPaga";
            this._lblPaga.Size = new Size(1024, 140);
            this._lblPaga.Text = "PASE A CAJA PARA PAGAR CON ESTE NÚMERO";
            this._lblPaga.TextAlign = ContentAlignment.TopCenter;
            //
            // _pnlPago
            //
            this._pnlPago.BackColor = Color.White;
            this._pnlPago.Controls.Add(this.flowPago);
            this._pnlPago.Controls.Add(this._lblPagoAviso);
            this._pnlPago.Controls.Add(this._lblTotalPago);
            this._pnlPago.Controls.Add(this.lblTituloPago);
            this._pnlPago.Dock = DockStyle.Fill;
            this._pnlPago.Name = "_pnlPago";
            this._pnlPago.TabIndex = 4;
            this._pnlPago.Visible = false;
            this._pnlPago.Resize += new EventHandler(this._pnlPago_Resize);
            //
            // flowPago
            //
            this.flowPago.AutoScroll = true;
            this.flowPago.Controls.Add(this.btnTarjeta);
            this.flowPago.Controls.Add(this.btnEnCaja);
            this.flowPago.Controls.Add(this.btnCancelarPedido);
            this.flowPago.Dock = DockStyle.Fill;
            this.flowPago.FlowDirection = FlowDirection.TopDown;
            this.flowPago.Name = "flowPago";
            this.flowPago.Padding = new Padding(0, 10, 0, 0);
            this.flowPago.TabIndex = 0;
            this.flowPago.WrapContents = false;
            //
            // btnTarjeta
            //
            this.btnTarjeta.Margin = new Padding(0, 8, 0, 8);
            this.btnTarjeta.Name = "btnTarjeta";
            this.btnTarjeta.Size = new Size(520, 96);
            this.btnTarjeta.Text = "💳  PAGAR AQUÍ CON TARJETA";
            this.btnTarjeta.Click += new EventHandler(this.btnTarjeta_Click);
            //
            // btnEnCaja
            //
            this.btnEnCaja.Margin = new Padding(0, 8, 0, 8);
            this.btnEnCaja.Name = "btnEnCaja";
            this.btnEnCaja.Size = new Size(520, 96);
            this.btnEnCaja.Text = "💵  PAGAR EN CAJA";
            this.btnEnCaja.Click += new EventHandler(this.btnEnCaja_Click);
            //
            // btnCancelarPedido
            //
            this.btnCancelarPedido.Margin = new Padding(0, 8, 0, 8);
            this.btnCancelarPedido.Name = "btnCancelarPedido";
            this.btnCancelarPedido.Size = new Size(520, 64);
            this.btnCancelarPedido.Text = "✖  CANCELAR PEDIDO";
            this.btnCancelarPedido.Click += new EventHandler(this.btnCancelarPedido_Click);
            //
            // _lblPagoAviso
            //
            this._lblPagoAviso.Dock = DockStyle.Bottom;
            this._lblPagoAviso.Name = "_lblPagoAviso";
            this._lblPagoAviso.Size = new Size(1024, 110);
            this._lblPagoAviso.TextAlign = ContentAlignment.MiddleCenter;
            //
            // _lblTotalPago
            //
            this._lblTotalPago.Dock = DockStyle.Top;
            this._lblTotalPago.Name = "_lblTotalPago";
            this._lblTotalPago.Size = new Size(1024, 130);
            this._lblTotalPago.Text = "$0.00";
            this._lblTotalPago.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblTituloPago
            //
            this.lblTituloPago.Dock = DockStyle.Top;
            this.lblTituloPago.Name = "lblTituloPago";
            this.lblTituloPago.Size = new Size(1024, 120);
            this.lblTituloPago.Text = "TOTAL A PAGAR";
            this.lblTituloPago.TextAlign = ContentAlignment.BottomCenter;
            //
            // _timerInactividad
            //
            this._timerInactividad.Interval = 90000;
            this._timerInactividad.Tick += new EventHandler(this._timerInactividad_Tick);
            //
            // _timerConfirmacion
            //
            this._timerConfirmacion.Interval = 15000;
            this._timerConfirmacion.Tick += new EventHandler(this._timerConfirmacion_Tick);
            //
            // _timerLogo
            //
            this._timerLogo.Tick += new EventHandler(this._timerLogo_Tick);
            //
            // _timerCobro
            //
            this._timerCobro.Interval = 1000;
            this._timerCobro.Tick += new EventHandler(this._timerCobro_Tick);
            //
            // _timerVigia
            //
            this._timerVigia.Interval = 15000;
            this._timerVigia.Tick += new EventHandler(this._timerVigia_Tick);
            //
            // FrmKiosko
            //
            this.BackColor = Color.White;
            this.ClientSize = new Size(1024, 700);
            this.Controls.Add(this.pnlEsquina);
            this.Controls.Add(this._pnlBienvenida);
            this.Controls.Add(this._pnlMenu);
            this.Controls.Add(this._pnlConfirmacion);
            this.Controls.Add(this._pnlPago);
            this.FormBorderStyle = FormBorderStyle.None;
            this.KeyPreview = true;
            this.Name = "FrmKiosko";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Kiosko de autoservicio";
            this.WindowState = FormWindowState.Maximized;
            this.FormClosed += new FormClosedEventHandler(this.FrmKiosko_FormClosed);
            this.Load += new EventHandler(this.FrmKiosko_Load);
            this._pnlBienvenida.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._picLogo)).EndInit();
            this._pnlMenu.ResumeLayout(false);
            this.tblCarritoEncabezado.ResumeLayout(false);
            this._pnlCarrito.ResumeLayout(false);
            this._pnlConfirmacion.ResumeLayout(false);
            this.flowPago.ResumeLayout(false);
            this._pnlPago.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
