using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Core.Impresion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Ventas;
using IxriZo.Compras;
using IxriZo.Compras.CfdiXml;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using DevExpress.XtraPrinting;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        private System.Data.DataTable _dtDetalle = new System.Data.DataTable();
        private readonly System.Data.DataTable _dtFormasPagoCompra = new System.Data.DataTable();
        private string _folioVentaPrecarga = string.Empty;
        private string _folioVentaDevolucion = string.Empty;
        private readonly List<string> _avisosLotePeps = new();
        private readonly Dictionary<int, decimal> _cantVendidaPorArticulo = new();
        private string _claveArticuloSeleccionado = string.Empty;
        private string _nombreArticuloSeleccionado = string.Empty;
        private string _tipoInicial = string.Empty;
        private readonly Dictionary<int, decimal> _costoPrecioOfrecido = new();
        private readonly Dictionary<string, int> _indiceColumnaCosto = new();
        private decimal _factorUnidadLinea = 1m;
        private string _uniSalidaLinea = string.Empty;
        private string _uniEntradaLinea = string.Empty;
        private int _idxEntradaCombo = -1;
        private string _folioCompraDevProv = string.Empty;
        private string _nombreProveedorDevProv = string.Empty;
        private string _avisoSinImpuestoDevProv = string.Empty;

        public FrmMovimientoInventario()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            cmbTipoMovimiento.Properties.Items.Clear();
            foreach (var tipo in IxriZo.Core.Security.PermisoMovimientoAlmacen.Tipos)
                cmbTipoMovimiento.Properties.Items.Add(tipo);
            IxriZo.Helpers.TablaAcomodo.RodarEnVezDeEncimar(this);
        }

        /// <summary>
        /// Abre el formulario para capturar un movimiento de un solo artículo.
        /// </summary>
        public FrmMovimientoInventario(int idArticulo) : this()
        {
            _idArticuloInicial = idArticulo;
        }

        /// <summary>
        /// Abre preseleccionado en tipo Devolución.
        /// </summary>
        public void IniciarEnDevolucion()
        {
            _iniciarEnDevolucion = true;
        }

        /// <summary>
        /// Abre el movimiento en un tipo concreto (p. ej. Merma):
        /// se selecciona al cargar el formulario.
        /// </summary>
        public void IniciarEnTipo(string tipo)
        {
            // La devolución a proveedor es un tipo aparte; las demás devoluciones abren en Devolución.
            _tipoInicial = (tipo ?? string.Empty).Trim();
            // Every type starting with "Devoluc" except the supplier return opens through the
            // Devolución flag, and the explicit type is then cleared.
            if (_tipoInicial.StartsWith("Devoluc", System.StringComparison.OrdinalIgnoreCase) && !EsDevolucionProveedor(_tipoInicial))
            {
                _iniciarEnDevolucion = true;
                _tipoInicial = string.Empty;
            }
        }

        /// <summary>Preselecciona el almacén origen (p. ej. desde conteo físico de inventario).</summary>
        internal void IniciarEnAlmacen(int idAlmacen)
        {
            _idAlmacenInicial = idAlmacen;
        }

        /// <summary>
        /// Abre en Devolución y precarga los artículos de la venta indicada al mostrarse el formulario.
        /// Debe invocarse ANTES del <c>ShowDialog</c>.
        /// </summary>
        public void CargarTicketParaDevolucion(int idVenta, string folioVenta = null)
        {
            // An id of zero or less is ignored completely. The form does not even switch to
            // Devolución.
            if (idVenta <= 0) return;
            _iniciarEnDevolucion = true;
            _idVentaPrecarga = idVenta;
            _folioVentaPrecarga = folioVenta?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Consulta el folio indicado en cuanto se abre la ventana.
        /// </summary>
        public void CargarFolioAlAbrir(string folio)
        {
            _folioConsultaAlAbrir = folio;
        }

        private void FrmMovimientoInventario_Load(object sender, EventArgs e)
        {
            Text = "Movimientos al almacén";
            lblTitulo.Text = "Movimientos al almacén";
            txtFechaHora.Text = FormatoFechaDocumento.FechaHora(HorarioSistema.Ahora());
            txtUsuario.Text = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? "";

            IxriZo.Ventas.CodigoBarrasPeso.ConfigurarDesdeConfig();
            InicializarGridDetalle();
            CargarAlmacenes();
            // The starting warehouse is applied only if it exists in the loaded list. Otherwise
            // the selection is left as CargarAlmacenes set it.
            if (_idAlmacenInicial > 0
                && lueAlmacenOrigen.Properties.DataSource is System.Data.DataTable dt
                && lueAlmacenOrigen.Properties.ValueMember is string colAlm && dt.Columns.Contains(colAlm)
                && dt.AsEnumerable().Any(r => r[colAlm] != DBNull.Value
                    && Convert.ToInt32(r[colAlm]) == _idAlmacenInicial))
            {
                lueAlmacenOrigen.EditValue = _idAlmacenInicial;
            }
            InicializarBuscadorEntidadMovimiento();
            CargarCatalogoClientes();
            CargarFormasPagoCompra();
            ConfigurarCampoCosto();
            ConfigurarCampoArticuloTexto();

            if (_idArticuloInicial > 0)
                lueArticuloBuscar.EditValue = _idArticuloInicial;

            // Seleccionar tipo por defecto
            cmbTipoMovimiento.SelectedIndex = 0;

            // Eventos
            cmbTipoMovimiento.SelectedIndexChanged += cmbTipoMovimiento_SelectedIndexChanged;
            lueAlmacenOrigen.EditValueChanged += lueAlmacenOrigen_EditValueChanged;
            lueArticuloBuscar.EditValueChanged += lueArticuloBuscar_EditValueChanged;
            lueArticuloBuscar.KeyDown += lueArticuloBuscar_KeyDown;
            spnCantidad.KeyDown += spnCantidad_KeyDown;
            KeyPreview = true;
            KeyDown += FrmMovimientoInventario_KeyDown;

            if (!string.IsNullOrWhiteSpace(_tipoInicial))
                SeleccionarTipo(_tipoInicial);

            if (_iniciarEnDevolucion)
            {
                int idxDev = cmbTipoMovimiento.Properties.Items.IndexOf(OrigenDevolucion);
                // If the list has no Devolución entry, the default type stays selected.
                if (idxDev >= 0) cmbTipoMovimiento.SelectedIndex = idxDev;

                if (_idVentaPrecarga > 0)
                {
                    // The id and folio are copied into locals so the lambda keeps the values held
                    // at Load time.
                    var idVentaPre = _idVentaPrecarga;
                    var folioPre = _folioVentaPrecarga;
                    // Defers the ticket preload until the form is visible, and then queues it
                    // again with BeginInvoke so it runs after the Shown handlers return. A failure
                    // here is only logged: the window stays open in Devolución with an empty
                    // detail.
                    Shown += (_, _) => BeginInvoke(new Action(() =>
                    {
                        try { CargarArticulosDeVentaParaDevolucion(idVentaPre, folioPre); }
                        catch (Exception ex) { IxriZo.Helpers.AppLogger.Warn("[Devolución] no se pudo precargar el ticket", ex); }
                    }));
                }
            }

            // These refreshes run after the type is settled, so they reflect the starting type
            // rather than index 0.
            ActualizarVisibilidadDestino();
            ActualizarConfiguracionEntidadMovimiento();
            ConfigurarDesgloseCompra();
            AplicarVistaCompra();
            ActualizarTotales();
            ActualizarBandaTipo();

            // Precargar el folio previsto del tipo inicial.
            RefrescarFolioPrevio();

            // Consultar de una vez el folio indicado al abrir.
            if (!string.IsNullOrWhiteSpace(_folioConsultaAlAbrir) && _txtFolioConsulta != null)
            {
                _txtFolioConsulta.Text = _folioConsultaAlAbrir.Trim();
                ConsultarFolioYAccionar();
            }
        }

        // ==========================================================
        //  PARTIDA EN CORRECCIÓN
        // ==========================================================

        /// <summary>
        /// Corrige una partida ya escaneada: la regresa a la captura y borra la fila.
        /// Al agregar con el MISMO artículo la fila vuelve con lo que el operador tecleó; si agrega
        /// uno DISTINTO se le sustituye y se le avisa.
        /// </summary>
        private void CorregirPartida(DataRow fila)
        {
            PartidaEnCaptura nueva = null;
            try
            {
                if (_consultaCargada)
                    return; // un movimiento consultado no se edita fila por fila
                // Commits any pending cell edit first. If the grid is still editing afterwards,
                // the edit was rejected, and the row is left alone so the typed value is not lost.
                gridViewDetalle.CloseEditor();
                if (gridViewDetalle.IsEditing)
                    return;
                gridViewDetalle.UpdateCurrentRow();
                // The row may already be gone from the table, for example when a reload or a
                // delete happened between the key press and this call.
                if (fila.RowState == DataRowState.Detached || fila.RowState == DataRowState.Deleted)
                    return;
                // Rows without an article have nothing to correct.
                int idArticulo = fila["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(fila["IdArticulo"]);
                if (idArticulo <= 0)
                    return;

                // Si ya había una captura en pausa, se regresa antes de tomar ésta.
                if (_partidaEnCaptura != null)
                    RegresarPartidaSinCambios(avisar: false, limpiarCaptura: true);

                // The snapshot (ItemArray and position) must be taken while the row is still
                // attached. Once it is removed, IndexOf returns -1 and the values can no longer be
                // read.
                nueva = new PartidaEnCaptura
                {
                    Valores = fila.ItemArray,
                    Indice = _dtDetalle.Rows.IndexOf(fila),
                    Partida = LeerPartida(fila, idArticulo),
                    Clave = Convert.ToString(fila["Clave"]) ?? string.Empty,
                    Nombre = Convert.ToString(fila["Nombre"]) ?? string.Empty,
                    IdAlmacen = ObtenerIdAlmacenOrigenSeguro(),
                    Tipo = cmbTipoMovimiento.Text ?? string.Empty
                };
                decimal cantidad = ToDecimal(fila["Cantidad"]);
                decimal costo = ToDecimal(fila["Costo"]);

                // Removing the row with the flag raised keeps the cell-change handlers from
                // reacting to it. The finally block always lowers the flag, even if the removal
                // throws.
                _suppressCellChange = true;
                try { _dtDetalle.Rows.Remove(fila); } finally { _suppressCellChange = false; }
                // The pending capture is set only after the row has actually left the table. The
                // catch relies on this: if _partidaEnCaptura is still not this one, nothing was
                // moved and there is nothing to undo.
                _partidaEnCaptura = nueva;

                gridControlDetalle.RefreshDataSource();
                ActualizarTotales();

                // La captura vuelve a empezar de cero, tal como al escanear una partida nueva.
                lueArticuloBuscar.Text = string.Empty;
                AsignarArticuloSeleccionado(idArticulo, nueva.Clave, nueva.Nombre);
                lueArticuloBuscar.Text = nueva.Clave;
                // A stored quantity of zero or less comes back as 1, which matches a fresh scan.
                spnCantidad.EditValue = cantidad > 0 ? cantidad : 1m;
                EstablecerCostoCampo(costo, true);
                AvisoCaptura(CorreccionPartida.Aviso(nueva.Partida, nueva.Clave, nueva.Nombre, cmbTipoMovimiento.Text), ColorSemantico.Alerta);
                spnCantidad.Focus();
                spnCantidad.SelectAll();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmMovimientoInventario] corregir partida", ex);
                // If the row was already taken out before the failure, it is put back so the line
                // is not lost from the movement.
                if (nueva != null && ReferenceEquals(_partidaEnCaptura, nueva))
                    RegresarPartidaSinCambios(avisar: false, limpiarCaptura: true);
                XtraMessageBox.Show(
                    "No se pudo pasar la partida a la captura; se quedó en el movimiento como estaba.\n\n" + ex.Message,
                    "Corregir partida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static CorreccionPartida.Partida LeerPartida(DataRow fila, int idArticulo)
        {
            var t = fila.Table;
            object Get(string col) => t.Columns.Contains(col) ? fila[col] : null;
            string Texto(string col) => Get(col) is DBNull or null ? null : Convert.ToString(Get(col));
            bool Marca(string col) => Get(col) is not (DBNull or null) && Convert.ToBoolean(Get(col));
            return new CorreccionPartida.Partida(
                idArticulo,
                Get("IdArticuloTalla") is DBNull or null ? null : Convert.ToInt32(Get("IdArticuloTalla")),
                Texto("Talla"),
                Texto("Lote"),
                Get("LoteCaducidad") is DBNull or null ? null : Convert.ToDateTime(Get("LoteCaducidad")),
                Marca("LotePeps"),
                Marca("LoteEsPieza"),
                Marca("PendienteAsignar"));
        }

        /// <summary>
        /// No había nada que corregir: la partida vuelve a su sitio y se borra la que estaba en captura,
        /// dejando todo como si nunca se hubiera salido de ella.
        /// </summary>
        private void RegresarPartidaSinCambios(bool avisar, bool limpiarCaptura = true)
        {
            // The field is cleared before the row is reinserted. Any handler that runs during the
            // insert then sees no line in correction and cannot return it twice.
            var guardada = _partidaEnCaptura;
            if (guardada == null)
                return;
            _partidaEnCaptura = null;

            var fila = _dtDetalle.NewRow();
            fila.ItemArray = guardada.Valores;
            // The saved position is rechecked against the current row count, because lines may
            // have been added or removed while this one was out.
            int indice = CorreccionPartida.IndiceDeRegreso(guardada.Indice, _dtDetalle.Rows.Count);
            _suppressCellChange = true;
            try
            {
                // The row is aligned before it is inserted and while the flag is still up, so
                // stock and cost corrections do not trigger the change handlers.
                AlinearConLaPantalla(fila, guardada);
                _dtDetalle.Rows.InsertAt(fila, indice);
            }
            finally { _suppressCellChange = false; }

            // With limpiarCaptura false the capture fields are kept. The caller uses this when the
            // operator chose another article that is still waiting to be added.
            if (limpiarCaptura)
                LimpiarCapturaCorreccion(enfocar: true);
            gridControlDetalle.RefreshDataSource();
            ActualizarTotales();

            // El operador sigue en el mismo listado: se le deja la fila a la vista.
            try
            {
                // The position is looked up again because the grid may be sorted or filtered
                // differently from the table order.
                int handle = gridViewDetalle.GetRowHandle(_dtDetalle.Rows.IndexOf(fila));
                if (handle >= 0)
                {
                    gridViewDetalle.ClearSelection();
                    gridViewDetalle.FocusedRowHandle = handle;
                    gridViewDetalle.SelectRow(handle);
                }
            }
            catch { /* el resaltado es accesorio */ }
            AvisoCaptura(
                avisar ? CorreccionPartida.AvisoRegresoSinCambios(guardada.Clave, guardada.Nombre) : string.Empty,
                avisar ? ColorSemantico.Neutro : Color.Empty);
        }

        /// <summary>
        /// Alinea una partida regresada con el almacén y el tipo actuales: si cambió alguno, recalcula
        /// la existencia y, si cambió el almacén (y no es compra), toma el costo de ese almacén.
        /// Ante una falla sólo se registra y la partida regresa como esté.
        /// </summary>
        private void AlinearConLaPantalla(DataRow r, PartidaEnCaptura p)
        {
            try
            {
                int idAlmacen = ObtenerIdAlmacenOrigenSeguro();
                string tipo = cmbTipoMovimiento.Text ?? string.Empty;
                // Without a valid warehouse the row returns exactly as it was saved.
                if (idAlmacen <= 0)
                    return;
                // Nothing is recalculated unless the warehouse or the movement type changed since
                // the line was taken. The type is compared with an ordinal comparison, exactly as
                // shown in the combo.
                bool almacenCambio = idAlmacen != p.IdAlmacen;
                if (!almacenCambio && string.Equals(tipo, p.Tipo, StringComparison.Ordinal))
                    return;
                int idArticulo = p.Partida.IdArticulo;
                decimal dispActual = InventarioService.ObtenerExistencia(idArticulo, idAlmacen);
                r["ExistenciaActual"] = dispActual;
                r["ExistenciaNueva"] = CalcularExistenciaNueva(tipo, dispActual, ToDecimal(r["Cantidad"]));
                // Purchases keep the captured cost. For other types the cost of the new warehouse
                // replaces the old one only when it is above zero, so a missing cost never wipes
                // out the stored one.
                if (almacenCambio && !EsTipoCompra())
                {
                    decimal costoAhora = ObtenerCostoArticulo(idArticulo, idAlmacen, null);
                    if (costoAhora > 0)
                        r["Costo"] = costoAhora;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmMovimientoInventario] alinear partida: " + ex.Message);
            }
        }

        /// <summary>La captura en pausa deja de pertenecer a este movimiento.</summary>
        private void DescartarPartidaEnCaptura()
        {
            if (_partidaEnCaptura == null)
                return;
            _partidaEnCaptura = null;
            LimpiarCapturaCorreccion(enfocar: false);
            AvisoCaptura(string.Empty, Color.Empty);
        }

        /// <summary>
        /// La partida en corrección llegó de vuelta al movimiento. Con el mismo artículo se avisa que
        /// quedó corregida; con uno distinto se avisa que se sustituyó.
        /// </summary>
        private void PartidaCorregidaAgregada(int idArticuloAgregado, string clave, string nombre)
        {
            var guardada = _partidaEnCaptura;
            if (guardada == null)
                return;
            // The line is cleared before the notice is shown, so a later Esc no longer tries to
            // return it.
            _partidaEnCaptura = null;
            bool sustituida = guardada.Partida.IdArticulo != idArticuloAgregado;
            AppLogger.Debug(sustituida
                ? $"[FrmMovimientoInventario] partida «{guardada.Clave}» sustituida por «{clave}»"
                : $"[FrmMovimientoInventario] partida corregida «{guardada.Clave}» regresó al movimiento");
            // El operador puede haber salido ya a OTRA corrección (AvisoCaptura la dejó en «Corrigiendo…»):
            // no se le pisa ese aviso.
            string avisoCaptura = lblAvisoCaptura.Text ?? string.Empty;
            // Only an empty notice or one starting with "Corrigiendo" is replaced. Any other
            // message currently shown stays.
            if (avisoCaptura.Length == 0 || avisoCaptura.StartsWith("Corrigiendo", StringComparison.Ordinal))
                AvisoCaptura(
                    sustituida
                        ? CorreccionPartida.AvisoSustituida(guardada.Clave, guardada.Nombre, clave, nombre)
                        : CorreccionPartida.AvisoCorregida(guardada.Clave, guardada.Nombre),
                    ColorSemantico.Neutro);
        }

        /// <summary>
        /// Deja la captura de artículo vacía: sin artículo seleccionado, cantidad 1 y costo 0.
        /// </summary>
        private void LimpiarCapturaCorreccion(bool enfocar)
        {
            LimpiarArticuloSeleccionado();
            lueArticuloBuscar.Text = string.Empty;
            spnCantidad.EditValue = 1m;
            EstablecerCostoCampo(0, false);
            // The stock label is reset by hand because no article is selected to compute it from.
            lblExistenciaDisp.Text = "Disp: 0.00";
            if (enfocar)
                lueArticuloBuscar.Focus();
        }

        // ==========================================================
        //  TALLA CONSERVADA DE LA PARTIDA EN CORRECCIÓN (CorreccionPartida.Decidir)
        // ==========================================================

        /// <summary>
        /// Resuelve el cruce de corrección al agregar:
        ///   · partida en corrección + artículo DISTINTO → pregunta si se sustituye;
        ///   · partida en corrección que sigue           → se decide con CorreccionPartida.Decidir.
        /// Devuelve false si el operador cancela y se queda en la captura.
        /// </summary>
        private bool ResolverCorreccionAlAgregar(int idArticulo, string clave, string nombre, string tipo, out CorreccionPartida.Decision? decision)
        {
            decision = null;
            // During a collector import no questions are asked, and any paused line stays paused.
            if (_partidaEnCaptura == null || _importandoColector)
                return true;
            var p = _partidaEnCaptura;
            if (p.Partida.IdArticulo != idArticulo)
            {
                var resp = XtraMessageBox.Show(
                    CorreccionPartida.PreguntaOtroArticulo(p.Clave, p.Nombre, clave, nombre),
                    "Partida en corrección", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                // Cancel leaves both the paused line and the new article in the capture, and
                // nothing is added.
                if (resp == DialogResult.Cancel)
                    return false; // se queda en la captura
                // "No" returns the paused line to its place and adds the new article. "Yes" falls
                // through, and the new article replaces the paused line under Decidir's rules.
                if (resp != DialogResult.Yes)
                {
                    // Se queda el artículo que se iba a agregar: la partida en corrección se regresa.
                    RegresarPartidaSinCambios(avisar: false, limpiarCaptura: false);
                    return true;
                }
            }
            decision = CorreccionPartida.Decidir(p.Partida, idArticulo, tipo);
            AppLogger.Debug($"[FrmMovimientoInventario] corrección «{p.Clave}»: {decision.Value.Motivo}");
            return true;
        }

        /// <summary>
        /// Talla que el operador había elegido antes, disponible todavía en este
        /// almacén; null si no aplica.
        /// </summary>
        private TallaElegida TallaConservada(CorreccionPartida.Decision? d, int idArticulo, int idAlmacen)
        {
            // The size is looked up again by its value in the current warehouse. It comes back
            // null when that size is no longer available there.
            if (d is not { ConservaTalla: true } || _partidaEnCaptura == null)
                return null;
            return SelectorTalla.PorValor(idArticulo, _partidaEnCaptura.Partida.Talla, idAlmacen);
        }

        // ==========================================================
        //  LOTE CONSERVADO DE LA PARTIDA EN CORRECCIÓN (CorreccionPartida.Decision.ConservaLote)
        // ==========================================================

        /// <summary>
        /// Lote que el operador había elegido antes, armado para <see cref="AgregarArticuloAlDetalle"/>
        /// ya con su cantidad encima. Null si la decisión no conserva el lote.
        /// </summary>
        private LoteCapturado? LoteConservado(CorreccionPartida.Decision? d, decimal cantidad)
        {
            if (d is not { ConservaLote: true } || _partidaEnCaptura == null)
                return null;
            System.Data.DataTable t = _dtDetalle;
            var p = _partidaEnCaptura.Partida;
            // Tone and width are read from the saved values using the current table's column
            // positions. This assumes the columns have not changed since the snapshot. A missing
            // column gives an empty tone and a width from ToDecimal of null.
            string tono = Valor("LoteTono") is DBNull or null
                ? string.Empty
                : Convert.ToString(Valor("LoteTono")) ?? string.Empty;
            decimal ancho = ToDecimal(Valor("LoteAncho"));
            return new LoteCapturado(
                (p.Lote ?? string.Empty).Trim(), p.Caducidad, cantidad, tono, ancho, p.EsPieza);

            object Valor(string col)
            {
                int i = t.Columns.IndexOf(col);
                var valores = _partidaEnCaptura.Valores;
                return i >= 0 && valores != null && i < valores.Length ? valores[i] : null;
            }
        }

        // ==========================================================
        //  TECLAS
        // ==========================================================
        //  • Esc regresa la partida en corrección, salvo que el Esc sea del control activo
        //    (celda del grid en edición o un editor con su lista abierta).
        //  • F2 corrige la partida seleccionada.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc is taken only while a line is paused and no grid cell or open drop-down needs
            // it. Otherwise it keeps its normal behavior.
            if (keyData == Keys.Escape && _partidaEnCaptura != null && !EscEsDelControlActivo())
            {
                RegresarPartidaSinCambios(avisar: true, limpiarCaptura: true);
                return true;
            }
            // F2 is always consumed, even when the shortcut does not apply. In that case the
            // reason appears in the capture notice.
            if (keyData == Keys.F2)
            {
                CorregirPartidaSeleccionada();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CorregirPartidaSeleccionada()
        {
            int handle = gridViewDetalle.FocusedRowHandle;
            DataRow fila = handle >= 0 ? gridViewDetalle.GetDataRow(handle) : null;
            // AtajoNoAplica returns the message to show when the shortcut cannot be used, or null
            // when it can.
            string negativa = CorreccionPartida.AtajoNoAplica(_consultaCargada, _dtDetalle.Rows.Count, fila != null, _partidaEnCaptura != null);
            if (negativa != null || fila == null)
            {
                AvisoCaptura(negativa ?? string.Empty, ColorSemantico.Neutro);
                return;
            }
            CorregirPartida(fila);
        }

        /// <summary>
        /// Deja enfocada, seleccionada y visible la partida indicada.
        /// </summary>
        private void EnfocarPartida(DataRow fila)
        {
            try
            {
                int handle = gridViewDetalle.GetRowHandle(_dtDetalle.Rows.IndexOf(fila));
                if (handle < 0)
                    return;
                gridViewDetalle.ClearSelection();
                gridViewDetalle.FocusedRowHandle = handle;
                gridViewDetalle.SelectRow(handle);
                gridViewDetalle.MakeRowVisible(handle);
            }
            catch { /* el resaltado es accesorio; no estorba */ }
        }

        /// <summary>
        /// True si el Esc le corresponde al control activo (una celda del grid en edición, o un
        /// editor del formulario con su lista abierta), para no robarle ese Esc.
        /// </summary>
        private bool EscEsDelControlActivo()
        {
            // Celda del grid editándose → es para ella.
            if (gridViewDetalle.IsEditing)
                return true;

            // Se baja hasta el control enfocado y se sube revisando si algún editor tiene su lista abierta.
            Control c = ActiveControl;
            // Walks down through nested containers to the control that actually has focus.
            while (c is ContainerControl cc && cc.ActiveControl != null && cc.ActiveControl != cc)
                c = cc.ActiveControl;

            // Then walks up through its parents, because the open drop-down may belong to an outer
            // editor.
            while (c != null && c != this)
            {
                if (c is PopupBaseEdit popup && popup.IsPopupOpen)
                    return true;
                c = c.Parent;
            }
            return false;
        }

        // ==========================================================
        //  COMPRA EN MONEDA EXTRANJERA
        // ==========================================================

        private void LlevarCapturaAPesos(MonedaProveedor.TipoCambioCompra tc)
        {
            // El descuento global se guarda junto con la captura original.
            CalcularDesgloseCompra(out _, out _, out _, out _, out decimal desc);

            // Copia del detalle con los costos llevados a pesos.
            var detalle = _dtDetalle.Copy();
            if (detalle.Columns.Contains("Costo"))
            {
                foreach (DataRow r in detalle.Rows)
                {
                    // Deleted rows cannot have their values read, and null costs are left as they
                    // are.
                    if (r.RowState != DataRowState.Deleted && r["Costo"] != DBNull.Value)
                        r["Costo"] = MonedaProveedor.PrecioAPesos(Convert.ToDecimal(r["Costo"]), tc.TipoCambio);
                }
            }

            _capturaEnMoneda = new CapturaEnMoneda(tc, desc, _dtDetalle);
            // From here on, the form works on the converted copy. Any later change to it is
            // dropped if the capture is restored.
            _dtDetalle = detalle;
        }

        /// <summary>Vuelve la captura a como estaba antes de llevarla a pesos.</summary>
        private void RestaurarCaptura()
        {
            var g = _capturaEnMoneda;
            // Without a saved capture there is nothing to restore, so a second call does nothing.
            if (g == null) return;
            _dtDetalle = g.Detalle;
            _capturaEnMoneda = null;
        }

        /// <summary>Costo que se muestra: en la moneda capturada.</summary>
        private decimal CostoEnMonedaDeCaptura(decimal costoPesos)
        {
            // Con un CFDI importado, o capturando en pesos, el costo se muestra tal cual.
            if (_cfdiImportado != null || _monedaCompra is not { EsPesos: false } m)
                return costoPesos;
            // A foreign currency with no factor shows 0 rather than the peso amount.
            if (m.Factor is not decimal factor)
                return 0;
            return MonedaProveedor.PrecioAMoneda(costoPesos, factor);
        }
    }
}
