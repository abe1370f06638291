using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Clientes;
using IxriZo.Core.Restaurante;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using Timer = System.Windows.Forms.Timer;

namespace IxriZo.Restaurante
{
    public partial class FrmComanda : XtraForm
    {
        #region Las dos barras de botones

        // Copia repetida del primer commit (ya declarada en otra pieza de FrmComanda), fuera de la compilación.
#if COPIA_REPETIDA
        private SimpleButton _btnDescuento;
        private SimpleButton _btnJuntar;
        private SimpleButton _btnPreCuenta;
        private SimpleButton _btnTerminar;
        private SimpleButton _btnDividir;
        private SimpleButton _btnMesero;

        private Panel _bandaBarra;
        private Panel _hostBarra;
#endif

        // Cerrojo para que el acomodo de la barra no se vuelva a disparar a sí mismo.
        // Copia repetida del primer commit (ya declarada en otra pieza de FrmComanda), fuera de la compilación.
#if COPIA_REPETIDA
        private bool _acomodandoBarra;
#endif
        private bool _barraSucia;

        // Dimensiones de la barra de abajo.
        private const int AltoBotonBarra = 52;
        private const int AnchoMinBoton = 104;
        private const int AireTexto = 22;
        private const int AltoTituloCajon = 15;
        private const int SepBoton = 8;
        private const int SepCajon = 16;
        private const int MargenBarra = 12;

        #endregion

        #region Cobro directo

        // Copia repetida del primer commit (ya declarada en otra pieza de FrmComanda), fuera de la compilación.
#if COPIA_REPETIDA
        private bool _cobroDirectoLanzado;
#endif

        #endregion

        #region Comensales

        private ModoComensal _modoComensal = ModoComensal.Apagado;

        private bool _agregaComensales;

        private SimpleButton _btnComensal;
        private SimpleButton _btnMoverComensal;
        private SimpleButton _btnCuentaComensal;

        #endregion

        private int _idMesa;
        private string _numMesa;
        // Folio de la comanda que se está viendo.
        private int _idComanda;
        private int? _idListaPrecioComanda;
        private int? _tipoServicioComanda;
        private decimal _recargoDomicilioPct;
        private bool _listaComandaCargada;

        private bool _esNuevaComanda;
        private IDisposable _ambitoActor = null;
        private bool _entroSupervisor;
        private string _almacenPantalla;
        private int? _folioMeseroPantalla;
        private string _listaPantalla;
        private bool _extrasAtiendeLeidos;
        private bool _esOrdenPlataforma;
        private bool _imprimirCuentaAuto;

        private bool _comidaRapida;

        private bool _imprimirPuntosAlCobrar;
        private bool _pagosEnCaja;

        private bool _cobroDirectoEnCaja;
        private bool _pedirCantidad;

        private bool _ocultaModificadores;

        private bool _motivoCancelarObligatorio;
        private bool _motivoEliminarObligatorio;
        private bool _muestraQuitados;
        private bool _obsCliente = false;

        // Logos de la esquina superior izquierda de la pantalla de comanda.
        private Image _logoIxriZoComanda;
        private Image _logoPersonalizadoComanda;
        private Image _logoActivoComanda;
        private Timer _timerLogoComanda;
        private int _idCategoriaActual;
        private static bool _tablaImgAsegurada = false;
        private ModoAgrupacion _modoAgrupacion = ModoAgrupacion.Categoria;
        private TextEdit _txtCodigo;
        private Timer _timerInactividad;
        private FiltroActividad _filtroActividad;
        private TamanoTarjetasComanda _tamanoTarjetas = TamanoTarjetasComanda.Normal;
        private bool _anchoManual;
        private bool _ajustandoAncho = false;
        private bool _reservarFotoCarga;
        private bool _filtrarPlatillos = false;
        // Cliente de lealtad de esta cuenta.
        private int _idClienteLealtad = 0;
        private LabelControl _lblClienteLealtad;

        private System.ComponentModel.IContainer components;
        // Copia repetida del primer commit (ya declarada en otra pieza de FrmComanda), fuera de la compilación.
#if COPIA_REPETIDA
        private PanelControl pnlIzq;
        private PanelControl pnlCategoriasWrap;
        private LabelControl lblCategoriaTitulo;
        private Panel pnlGrupos;
        private Panel pnlFlechasGrupos;
        private SimpleButton btnGruposArriba;
        private SimpleButton btnGruposAbajo;
        private FlowLayoutPanel flowCategorias;
        private SeparatorControl separadorH;
        private LabelControl lblArticulosTitulo;
        private FlowLayoutPanel flowArticulos;
        private PanelControl pnlDer;
        private LabelControl lblMesa;
        private LabelControl lblAtiende;
        private LabelControl lblObsCliente;
#endif
        private GridControl gridComanda;
        private GridView gridViewComanda;
        private PanelControl pnlTotales;
        private LabelControl lblSubtotal;
        private LabelControl lblDescuento;
        private LabelControl lblTotal;
        private PanelControl pnlBotones;
        private SimpleButton btnCancelarLinea;
        private SimpleButton btnEnviarCocina;
        private SimpleButton btnImprimirCuenta;
        private SimpleButton btnDividirCuenta;
        private SimpleButton btnReimprimir;
        private SimpleButton btnCancelarCom;
        private SimpleButton btnCobrar;
        // Copia repetida del primer commit (ya declarada en otra pieza de FrmComanda), fuera de la compilación.
#if COPIA_REPETIDA
        private Splitter splitter1;
#endif

        private int? _idFamiliaAbierta;
        private const int TagRegresarFamilias = int.MinValue;
        private SimpleButton _btnMesa;
        private SimpleButton _btnCerrarVentana;
        private SimpleButton _btnObsCliente;
        private bool _noEnviarAlSalir;
        private SimpleButton _btnQuitados;

        private TiempoMesaService _tiempoSvc;
        private TarifaMesaInfo _tarifaMesa;
        private PeriodoTiempo _periodoAbierto;
        private SimpleButton _btnTiempo;
        private Timer _timerTiempo;
        private bool _tiemposActivos;
        private bool _tiempoAsignaUltimo;
        private bool _tiempoPreguntar;
        private bool _tiempoCancelarAgrega;
        private int? _tiempoLlamado;
        private SimpleButton _btnTiempoPartida;
        private SimpleButton _btnMandarTiempo;
        private CatalogoTiempos _catTiempos;

        #region Funciones de la partida

        private static (bool, int?) PermisoConAutorizante(Form owner, string permiso, string descripcion)
        {
            return RoleGuard.RequirePermissionConAutorizante(owner, permiso, descripcion);
        }

        private void MostrarMenuPartida(Point pantalla)
        {
            int idDetalle = IdDetalleEnfocado();
            if (idDetalle <= 0)
                return;

            var menu = new ContextMenuStrip();
            menu.Items.Add("Corregir cantidad o precio...", null, (s, ev) => OpCorregirPartida(idDetalle));
            menu.Items.Add("Cortesía / descuento...", null, (s, ev) => OpAjustarPartida(idDetalle));
            menu.Items.Add("Quitar cortesía / descuento", null, (s, ev) => OpQuitarAjuste(idDetalle));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Descuento a TODA la cuenta...", null, (s, ev) => OpDescuentoCuenta());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Transferir partidas a otra mesa...", null, (s, ev) => OpTransferirPartidas());
            FrmMenuTactil.Mostrar(this, "La partida", menu);
        }

        private void MostrarFuncionesPartida(int rowIdx, int idDetalle)
        {
            bool yaEnviada = true;
            bool esKit = false;
            string nombre = "";
            try
            {
                var linea = _service.ObtenerLineaEditable(idDetalle);
                nombre = linea.Item2;
                esKit = linea.Item4;
                yaEnviada = linea.Item5 != 1;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Partida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool tieneAjuste = true;
            try
            {
                object valor = gridViewComanda.GetRowCellValue(rowIdx, "Descuento");
                if (valor != null && valor != DBNull.Value)
                    tieneAjuste = Convert.ToDecimal(valor) > 0m;
            }
            catch
            {
            }

            decimal cantidad = 0m;
            decimal precio = 0m;
            try
            {
                cantidad = Convert.ToDecimal(gridViewComanda.GetRowCellValue(rowIdx, "Cantidad") ?? 0m);
                precio = Convert.ToDecimal(gridViewComanda.GetRowCellValue(rowIdx, "Precio") ?? 0m);
            }
            catch
            {
            }

            AccionPartida accion;
            string titulo = $"{nombre}   —   {cantidad:0.###} x {precio:N2}"
                + (yaEnviada ? "   (ya enviada a cocina)" : "   (aún no enviada)");
            using (var frm = new FrmFuncionesPartida(titulo, yaEnviada, esKit, tieneAjuste, FuenteGridPos.Tamano()))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                    return;
                accion = frm.Accion;
            }

            switch (accion)
            {
                case AccionPartida.Cantidad:
                    EditarCantidadPendiente(idDetalle);
                    break;
                case AccionPartida.Componentes:
                    EditarComponentesKit(idDetalle);
                    break;
                case AccionPartida.CorregirEnviada:
                    OpCorregirPartida(idDetalle);
                    break;
                case AccionPartida.Cortesia:
                    OpAjustarPartida(idDetalle);
                    break;
                case AccionPartida.QuitarAjuste:
                    OpQuitarAjuste(idDetalle);
                    break;
                case AccionPartida.DescuentoCuenta:
                    OpDescuentoCuenta();
                    break;
                case AccionPartida.Dividir:
                    OpDividirPlatillo();
                    break;
                case AccionPartida.Transferir:
                    OpTransferirPartidas();
                    break;
                case AccionPartida.Observaciones:
                    OpObservaciones(rowIdx, idDetalle, nombre, yaEnviada);
                    break;
                case AccionPartida.Cancelar:
                    CancelarLineaDeFila(rowIdx);
                    break;
            }
        }

        private void OpObservaciones(int rowIdx, int idDetalle, string nombre, bool yaEnviada)
        {
            try
            {
                string notas;
                try
                {
                    notas = gridViewComanda.GetRowCellValue(rowIdx, "Notas")?.ToString() ?? "";
                }
                catch
                {
                    notas = _service.ObtenerNotasLinea(idDetalle);
                }

                int idArticulo = 0;
                try
                {
                    idArticulo = Convert.ToInt32(gridViewComanda.GetRowCellValue(rowIdx, "IdArticulo") ?? 0);
                }
                catch
                {
                }

                bool obligatoria = ObservacionesRapidasCache.EsObligatoria(idArticulo);
                using (var frm = new FrmNotasPartida(idArticulo, nombre, notas, obligatoria))
                {
                    if (frm.ShowDialog(this) != DialogResult.OK)
                        return;

                    _service.ActualizarNotasLinea(idDetalle, frm.Notas);
                    CargarDetalleComanda();

                    if (yaEnviada && XtraMessageBox.Show(
                            "La partida YA está en cocina con el papel anterior. ¿Reimprimir la comanda para que la cocina vea la observación nueva?",
                            "Observaciones", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        btnReimprimir_Click(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Observaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private int IdDetalleEnfocado()
        {
            try
            {
                int fila = gridViewComanda.FocusedRowHandle;
                if (fila < 0)
                    return 0;
                object valor = gridViewComanda.GetRowCellValue(fila, "IdDetalleComanda");
                return valor == null || valor == DBNull.Value ? 0 : Convert.ToInt32(valor);
            }
            catch
            {
                return 0;
            }
        }

        private void OpCorregirPartida(int idDetalle)
        {
            var (permitido, idAutorizante) = PermisoConAutorizante(this, "FUNC_REST_CORREGIR_ENVIADA", "Corregir una partida ya enviada");
            if (!permitido)
                return;

            decimal cantidad = 1m;
            decimal precio = 0m;
            int idArticulo = 0;
            try
            {
                int fila = gridViewComanda.FocusedRowHandle;
                cantidad = Convert.ToDecimal(gridViewComanda.GetRowCellValue(fila, "Cantidad") ?? 1m);
                precio = Convert.ToDecimal(gridViewComanda.GetRowCellValue(fila, "Precio") ?? 0m);
                idArticulo = Convert.ToInt32(gridViewComanda.GetRowCellValue(fila, "IdArticulo") ?? 0);
            }
            catch
            {
            }

            using (var frm = new FrmCorregirPartida(cantidad, precio))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    decimal? precioNuevo = null;
                    if (frm.Precio != precio)
                        precioNuevo = PrecioUnitarioDesdeNeto(idArticulo, frm.Precio);

                    _service.CorregirPartida(idDetalle, frm.Cantidad, precioNuevo, _tasaIva, frm.Motivo, IdUsuarioActor, idAutorizante);
                    CargarDetalleComanda();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Corregir partida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // Convierte un precio capturado con impuestos al precio base del artículo.
        private decimal PrecioUnitarioDesdeNeto(int idArticulo, decimal neto)
        {
            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    PrecargarFiscal(cn, new[] { idArticulo });
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmComanda] fiscal corregir: " + ex.Message, null);
            }

            if (_fiscalArt.TryGetValue(idArticulo, out var fiscal) && !fiscal.Item4)
                return CalculosPrecio.BaseDesdeNeto(neto, fiscal.Item1, fiscal.Item2, fiscal.Item3);

            return neto;
        }

        private void OpAjustarPartida(int idDetalle)
        {
            var (permitido, idAutorizante) = PermisoConAutorizante(this, "FUNC_REST_CORTESIA", "Aplicar cortesía o descuento a una partida");
            if (!permitido)
                return;

            DataTable motivos;
            try
            {
                motivos = _service.ObtenerMotivosAjuste(true, null);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Cortesía", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (motivos.Rows.Count == 0)
            {
                XtraMessageBox.Show(
                    "No hay motivos capturados. Agréguelos en el catálogo de motivos de cortesía.\n\n" +
                    "El motivo no es papeleo: es lo único que después permite saber cuánto se regaló y por qué.",
                    "Cortesía", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new FrmCortesiaPartida(motivos))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                    return;

                if (frm.RequiereAutorizacion && !idAutorizante.HasValue)
                {
                    idAutorizante = SupervisorAuthDialog.AutorizarConUsuario(this, "FUNC_REST_CORTESIA",
                        "Autorizar la cortesía «" + frm.NombreMotivo + "»", null);
                    if (!idAutorizante.HasValue)
                        return;
                }

                try
                {
                    string aviso = _service.AplicarAjustePartida(idDetalle, frm.IdMotivo, frm.Porcentaje, _tasaIva, frm.Nota, IdUsuarioActor, idAutorizante);
                    CargarDetalleComanda();
                    if (aviso.Length > 0)
                        XtraMessageBox.Show(aviso + "\n\nSe aplicó el máximo que admite.", "Cortesía", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Cortesía", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void OpDescuentoCuenta()
        {
            var (permitido, idAutorizante) = PermisoConAutorizante(this, "FUNC_REST_DESCUENTO_CUENTA", "Aplicar un descuento del catálogo a la cuenta completa");
            if (!permitido)
                return;

            DataTable motivos;
            try
            {
                motivos = _service.ObtenerMotivosAjuste(true, null);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Descuento a la cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (motivos.Rows.Count == 0)
            {
                XtraMessageBox.Show(
                    "No hay motivos capturados. Agréguelos en el catálogo de motivos de cortesía y descuento.\n\n" +
                    "El motivo no es papeleo: es lo único que después permite saber cuánto se descontó y por qué.",
                    "Descuento a la cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new FrmCortesiaPartida(motivos))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                    return;

                string nombreCliente = "";
                if (OpcionesRestauranteConfig.Casilla("REST_DESCUENTO_PIDE_CLIENTE"))
                {
                    if (_idClienteLealtad <= 0)
                    {
                        using (var sel = new FrmSeleccionClientePuntos(0) { ParaDescuento = true })
                        {
                            if (sel.ShowDialog(this) == DialogResult.OK && sel.IdCliente > 0)
                            {
                                _idClienteLealtad = sel.IdCliente;
                                _nombreClienteLealtad = sel.NombreCliente;
                                RefrescarEtiquetaLealtad();
                            }
                        }
                    }

                    string impedimento = PantallaComanda.MotivoDescuentoSinCliente(true, _idClienteLealtad);
                    if (impedimento != null)
                    {
                        XtraMessageBox.Show(impedimento, "Descuento a la cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    nombreCliente = _nombreClienteLealtad;
                }

                ComandaService.DescuentoCuentaPlan plan;
                try
                {
                    plan = _service.PrevisualizarDescuentoCuenta(_idComanda, frm.IdMotivo, frm.Porcentaje);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Descuento a la cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (plan.Impedimento.Length > 0)
                {
                    XtraMessageBox.Show(plan.Impedimento, "Descuento a la cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (plan.RequiereAutorizacion && !idAutorizante.HasValue)
                {
                    idAutorizante = SupervisorAuthDialog.AutorizarConUsuario(this, "FUNC_REST_DESCUENTO_CUENTA",
                        "Autorizar el descuento «" + plan.Motivo + "» a toda la cuenta", null);
                    if (!idAutorizante.HasValue)
                        return;
                }

                string aviso = plan.Aviso.Length > 0 ? "\n\n" + plan.Aviso : string.Empty;
                string confirmacion =
                    $"Descuento «{plan.Motivo}» del {plan.Porcentaje:0.##} % a TODA la cuenta.\n\n" +
                    $"Se descontarán  {plan.ImporteEstimado:C2}\n" +
                    $"La cuenta queda en  {plan.TotalDespues:C2}{aviso}\n\n¿Aplicar?";
                if (XtraMessageBox.Show(confirmacion, "Confirmar descuento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                try
                {
                    _service.AplicarDescuentoCuenta(_idComanda, plan.IdMotivoAjuste, plan.Porcentaje,
                        idAutorizante ?? IdUsuarioActor, nombreCliente, IdUsuarioActor);
                    CargarDetalleComanda();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Descuento a la cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void OpQuitarAjuste(int idDetalle)
        {
            var (permitido, idAutorizante) = PermisoConAutorizante(this, "FUNC_REST_CORTESIA", "Quitar una cortesía o descuento");
            if (!permitido)
                return;

            try
            {
                _service.QuitarAjustePartida(idDetalle, _tasaIva, IdUsuarioActor, idAutorizante);
                CargarDetalleComanda();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Cortesía", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // true si alguna de las partidas indicadas ya no está pendiente de enviar.
        private bool HayPartidasEnviadas(IEnumerable<int> ids)
        {
            var buscadas = new HashSet<int>(ids);
            foreach (DataRow fila in _dtDetalle.Rows)
            {
                if (fila["IdDetalleComanda"] != DBNull.Value && buscadas.Contains(Convert.ToInt32(fila["IdDetalleComanda"])))
                {
                    if (fila["Status"] == DBNull.Value || Convert.ToInt32(fila["Status"]) != 1)
                        return true;
                }
            }
            return false;
        }

        private void OpTransferirPartidas()
        {
            List<(int, string)> partidas = LeerPartidasVigentes();
            if (partidas.Count == 0)
            {
                XtraMessageBox.Show("No hay partidas que transferir.", "Transferir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var frm = new FrmTransferirPartidas(partidas))
            {
                if (frm.ShowDialog(this) != DialogResult.OK || frm.Seleccionadas.Count == 0)
                    return;

                bool permitido;
                int? idAutorizante;
                if (!HayPartidasEnviadas(frm.Seleccionadas))
                    (permitido, idAutorizante) = PermisoConAutorizante(this, "FUNC_REST_TRANSFERIR_MESA", "Transferir partidas a otra cuenta");
                else
                    (permitido, idAutorizante) = PermisoConAutorizante(this, "FUNC_REST_MOVER_PARTIDA", "Pasar a otra mesa partidas que ya salieron a cocina");

                if (!permitido)
                    return;

                int? idMesaDestino = PedirMesa("Transferir partidas", "Pasar las partidas a la mesa:", false);
                if (!idMesaDestino.HasValue)
                    return;

                try
                {
                    int idCuentaDestino = _service.TransferirPartidas(_idComanda, frm.Seleccionadas, idMesaDestino.Value, _idMesero,
                        ContextoCaja.IdTiendaRequerida, ContextoCaja.IdCajaRequerida, IdUsuarioActor, idAutorizante);
                    XtraMessageBox.Show($"Se transfirieron {frm.Seleccionadas.Count} partida(s) a la cuenta #{idCuentaDestino}.",
                        "Transferir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    CargarDetalleComanda();
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show(ex.Message, "Transferir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // Partidas que no están canceladas, con el texto que se muestra al elegirlas.
        private List<(int, string)> LeerPartidasVigentes()
        {
            var partidas = new List<(int, string)>();
            foreach (DataRow fila in _dtDetalle.Rows)
            {
                if (fila["Status"] == DBNull.Value || Convert.ToInt32(fila["Status"]) != 5)
                {
                    int idDetalle = Convert.ToInt32(fila["IdDetalleComanda"]);
                    string texto = $"{Convert.ToDecimal(fila["Cantidad"]):0.###} × {fila["Articulo"]}   —   {Convert.ToDecimal(fila["Total"]):C2}";
                    partidas.Add((idDetalle, texto));
                }
            }
            return partidas;
        }

        #endregion
    }
}
