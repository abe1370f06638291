using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Servicios;
using IxriZo.Ventas;
using ContextoCaja = IxriZo.Configuracion.ContextoCaja;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    /// <summary>
    /// Ventana POS: cajero + cliente.
    /// </summary>
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        #region Miniatura de artículo en panel PDV

        /// <summary>
        /// A missing, non-numeric or below-1 setting gives 5 seconds. Values above 30 are capped at
        /// 30, so "45" becomes 30.
        /// </summary>
        private int ObtenerSegundosMiniatura()
        {
            try
            {
                string val = _configService.Get("ART_MINIATURA_SEGUNDOS");
                if (int.TryParse(val, out int seg) && seg >= 1)
                {
                    // Máximo 30 segundos para no bloquear indefinidamente
                    return Math.Min(seg, 30);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
            return 5; // Default 5 segundos
        }

        private void InicializarMiniaturaPreview()
        {
            _picMiniatura = pb_Logo_PDV_01;
            _picMiniatura.SizeMode = PictureBoxSizeMode.Zoom;

            // Logo pintado por código con el tamaño del PictureBox (o un tamaño por defecto si aún no lo tiene).
            int anchoLogo = pb_Logo_PDV_01.Width > 0 ? pb_Logo_PDV_01.Width : 379;
            int alturaLogo = pb_Logo_PDV_01.Height > 0 ? pb_Logo_PDV_01.Height : 100;
            _logoIxriZo = PosMiniaturasService.CrearLogoIxriZo(anchoLogo, alturaLogo);
            _logoPersonalizado = PosMiniaturasService.LogoPersonalizadoAImagen();

            // Logo inicial: el personalizado si existe; si no, el de IxriZo pintado por código.
            _mostrandoLogoIxriZo = _logoPersonalizado == null;
            _picMiniatura.Image = _logoPersonalizado ?? _logoIxriZo;

            int segundos = ObtenerSegundosMiniatura();
            int ms = segundos * 1000;

            // Timer para mostrar imagen de artículo (solo una vez).
            _timerArticuloImg = new System.Windows.Forms.Timer { Interval = ms };
            // The product timer is one-shot: it stops itself and goes back to the logo, which
            // restarts the alternating timer.
            _timerArticuloImg.Tick += (_, _) => { _timerArticuloImg.Stop(); RevertirALogo(); };

            // Timer para alternar entre logo IxriZo y logo tenant.
            _timerLogo = new System.Windows.Forms.Timer { Interval = ObtenerSegundosMiniatura() * 1000 };
            _timerLogo.Tick += (_, _) => AlternarLogo();
            _timerLogo.Start();

            // Suscribirse al DataTable para detectar nuevos artículos.
            dtDetalle.RowChanged += DetalleMiniatura_RowChanged;

            // También escuchar el evento FocusedRowChanged del grid.
            gridViewDetalle.FocusedRowChanged += GridDetalle_FocusedRowChanged;

            // Limpiar recursos al cerrar.
            this.FormClosed += (_, _) =>
            {
                // Unsubscribing on close keeps late row or grid events from reaching a form that
                // has been disposed.
                dtDetalle.RowChanged -= DetalleMiniatura_RowChanged;
                gridViewDetalle.FocusedRowChanged -= GridDetalle_FocusedRowChanged;
                _timerArticuloImg?.Stop();
                _timerLogo?.Stop();
                _timerSaldoEmida?.Stop();
                _timerArticuloImg?.Dispose();
                _timerLogo?.Dispose();
                _timerSaldoEmida?.Dispose();
                // The logos are disposed together with the form. Images loaded by CargarLogoPdv
                // are not kept in these fields.
                _logoIxriZo?.Dispose();
                _logoPersonalizado?.Dispose();
            };
        }

        /// <summary>
        /// Pone en el PictureBox el logo personalizado o, si no hay, el de IxriZo pintado por código.
        /// No hace nada si la miniatura viva ya está inicializada.
        /// </summary>
        private void CargarLogoPdv()
        {
            // Once the live thumbnail exists, this method leaves it alone so it does not overwrite
            // the image the timers control.
            if (_picMiniatura != null) return;
            try
            {
                pb_Logo_PDV_01.SizeMode = PictureBoxSizeMode.Zoom;
                var img = PosMiniaturasService.LogoPersonalizadoAImagen();
                if (img != null) { pb_Logo_PDV_01.Image = img; return; }
                pb_Logo_PDV_01.Image = PosMiniaturasService.CrearLogoIxriZo(
                    pb_Logo_PDV_01.Width > 0 ? pb_Logo_PDV_01.Width : 379,
                    pb_Logo_PDV_01.Height > 0 ? pb_Logo_PDV_01.Height : 128);
            }
            catch (Exception ex) { AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
        }

        /// <summary>
        /// Detecta cuando se agrega una nueva fila al dtDetalle y muestra la imagen del artículo de esa fila.
        /// </summary>
        private void DetalleMiniatura_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            // Only added rows show a thumbnail. Edits, deletions and commits of existing lines are
            // ignored.
            if (e.Action != DataRowAction.Add) return;
            if (e.Row["ArticuloId"] == DBNull.Value) return;
            int idArticulo = Convert.ToInt32(e.Row["ArticuloId"]);
            CargarYMostrarMiniatura(idArticulo);
        }

        /// <summary>Cuando el cajero navega entre filas del detalle, la miniatura sigue al producto seleccionado.</summary>
        private void GridDetalle_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            // Negative handles are group or new-item rows that have no DataRow, so they are
            // skipped.
            if (_picMiniatura == null || e.FocusedRowHandle < 0) return;
            DataRow dr = gridViewDetalle.GetDataRow(e.FocusedRowHandle);
            if (dr == null || dr["ArticuloId"] == DBNull.Value) return;
            int idArticulo = Convert.ToInt32(dr["ArticuloId"]);
            CargarYMostrarMiniatura(idArticulo);
        }

        /// <summary>Carga la miniatura principal del artículo en background thread y la muestra.</summary>
        private void CargarYMostrarMiniatura(int idArticulo)
        {
            // Ids of 0 or less are skipped. The image is loaded off the UI thread, so the cashier
            // can keep typing while it loads.
            if (idArticulo <= 0 || _picMiniatura == null) return;
            Task.Run(() =>
            {
                try
                {
                    var bytes = IxriZo.Articulos.ArticulosImagenesService.ObtenerMiniaturaPrincipal(idArticulo);
                    if (bytes == null || bytes.Length == 0) return;
                    var img = IxriZo.Articulos.ArticulosImagenesService.AImage(bytes);
                    if (img == null) return;
                    // The PictureBox must be set on the UI thread. When loads finish out of order,
                    // the last one to arrive wins.
                    this.BeginInvoke(new Action(() => MostrarImagenArticulo(img)));
                }
                catch (Exception ex) { AppLogger.Debug("[FrmDocumentoVentaBase] " + ex.Message); }
            });
        }

        private void MostrarImagenArticulo(Image img)
        {
            if (_picMiniatura == null) return;
            // Both timers are stopped before showing the product image. The product timer is then
            // restarted so each new product gets the full display time.
            _timerLogo?.Stop();
            _timerArticuloImg?.Stop();
            _picMiniatura.Image = img;
            _timerArticuloImg?.Start();
        }

        private void RevertirALogo()
        {
            if (_picMiniatura == null) return;
            _mostrandoLogoIxriZo = true;
            // Going back always shows the generated logo first. Alternation then moves to the
            // custom logo on the next tick.
            _picMiniatura.Image = _logoIxriZo;
            _timerLogo?.Start();
        }

        /// <summary>Alterna el logo entre el de IxriZo y el personalizado del tenant (timer periódico).</summary>
        private void AlternarLogo()
        {
            if (_picMiniatura == null) return;
            if (_mostrandoLogoIxriZo)
            {
                // With no custom logo the flag stays true, so nothing changes on each tick.
                if (_logoPersonalizado != null)
                {
                    _mostrandoLogoIxriZo = false;
                    _picMiniatura.Image = _logoPersonalizado;
                }
            }
            else
            {
                _mostrandoLogoIxriZo = true;
                _picMiniatura.Image = _logoIxriZo;
            }
        }

        #endregion

        #region Helpers PDV

        /// <summary>Reinicia la pantalla para la siguiente venta (carga nuevo folio). Usa después de GUARDAR una venta.</summary>
        protected void LimpiarFormularioVenta() => LimpiarFormularioVentaInterno(recargarFolio: true);

        /// <summary>
        /// Reinicia la captura SIN tocar el folio del documento, para casos donde no se guardó nada todavía
        /// y el folio actual no debe consumirse.
        /// </summary>
        protected void LimpiarFormularioVentaSinNuevoFolio() => LimpiarFormularioVentaInterno(recargarFolio: false);

        private void LimpiarFormularioVentaInterno(bool recargarFolio)
        {
            CancelarCapturaFranja();
            // Salida del documento sin cobrar: lo que se había cargado se devuelve.
            if (!_ventaConCobrosComprometidos)
            {
                ReversarCobrosTerminalTrasFallo(); // primero la terminal: reversa los cargos que se cobraron físicamente
            }
            if (!_ventaConCobrosComprometidos) DevolverCargosLanvevikTrasFallo();
            _folioReservadoLanvevik = string.Empty;
            _referenciaCobroTerminal = null;
            // This flag is reset only after both reversal steps above. Resetting it earlier would
            // make them run against charges that have already been committed.
            _ventaConCobrosComprometidos = false;
            _precioComoDescuentoCache = null;
            _precioListaCache.Clear();
            DescartarBorradorVenta();
            dtDetalle.Clear();
            dtPagos.Clear();
            ReiniciarRastro();
            _inicioCaptura = null;
            _ultimoMontoAutocompletadoPago = -1;
            _observacionesDocumento = string.Empty;
            AvisarRecargaSinCobrar();
            _recargasDelTicket.Clear(); // la sesión de recargas empieza de cero
            _recargaInvoiceNo = string.Empty; _recargaTransactionId = string.Empty; _recargaTelefono = string.Empty;
            _recargaCategoria = default; _recargaProductName = string.Empty; _recargaAutorizacion = string.Empty;
            _recargaMonto = 0m; _recargaComision = 0m; _recargaCobrada = false;
            _descripcionManualBusqueda = string.Empty;
            // Payment methods are reset before the empty payment row is added, so the new row uses
            // the settings for the new ticket.
            ReacotarFormasPagoAlEmpezarTicket();
            AgregarFilaPago();
            _clienteIdSeleccionado = 0;
            ResetNivelPrecioAuto(); // nivel de precio sugerido: vuelve al estado base para el nuevo ticket
            _puntosCanjeadosCantidad = 0;
            _puntosCanjeadosPesos = 0;
            LimpiarOrigenDocumento();
            txtClienteNombre.Text = NombrePublicoGeneral;
            if (_lblListaPrecioCliente != null) _lblListaPrecioCliente.Visible = false;
            if (_lblPuntosCliente != null) _lblPuntosCliente.Visible = false;
            if (_lblSaldoMonederoCliente != null) _lblSaldoMonederoCliente.Visible = false;
            if (_lblConvenioCliente != null) _lblConvenioCliente.Visible = false;
            LimpiarCamposCapturaArticulo();
            txtArticuloCodigo.Text = string.Empty;
            txtCantidad.Text = "1.00";
            txtDescuento.Text = "0";
            txtDescuentoGeneral.Text = "0";
            if (txtMontoPago != null) txtMontoPago.Text = "0.00";
            // Reseteo de los descuentos autorizados del documento.
            _descuentoGlobalAutorizado = false;
            _pctDescuentoGlobalAutorizado = 0;
            _pctDescuentoFormaPagoAplicado = 0;
            _descFormaPagoPesos = 0;
            _descuentoLineaAutorizado = false;
            AplicarClientePredeterminado();
            // The folio is reloaded only after the form has been cleared. When recargarFolio is
            // false, the current folio is kept so it is not used up.
            if (recargarFolio) CargarFolio();
            ActualizarTotales();
            xtraTabControl1.SelectedTabPage = xtraTabPagePuntoDeVenta;
            _cobrandoSimplificada = false;
            ActualizarBotonCobroSimplificada();
            txtArticuloCodigo.Focus();

            // El ticket quedó limpio: se entregan los avisos de recarga pendientes. Va por BeginInvoke y tras verificar
            // el handle para no lanzar antes de que el formulario esté abierto ni durante el cierre.
            if (PermiteRecargas && IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(() => IxriZo.Recargas.RecargaPendientesService.EntregarAvisos()));
        }

        protected void ActualizarTotales()
        {
            var totals = CalculateSaleTotals();

            lblAPagarValor.Text = totals.Total.ToString("N2");
            lblItemCount.Text = dtDetalle.Rows.Count.ToString();

            // Suma de Cantidad (no cuenta del DataTable): permite fracciones como 1.5
            decimal unidades = 0m;
            foreach (DataRow dr in dtDetalle.Rows)
            {
                if (dr["Cantidad"] != DBNull.Value)
                    unidades += Convert.ToDecimal(dr["Cantidad"]);
            }
            // Quantities are summed, so fractions count. Rows of 2 and 1.5 show "3.5", while the
            // item count shows 2.
            lblUnidadesCount.Text = unidades.ToString("0.###");

            lblPagadoValor.Text = totals.TotalPagado.ToString("N2");
            lblCambioValor.Text = totals.Cambio.ToString("N2");

            // Pie inferior del PDV.
            lblTotalAPagarValor.Text = "$" + totals.Total.ToString("N2");
            lblCambioPagoValor.Text = "$" + totals.Cambio.ToString("N2");

            AplicarAvisoSinImpuestos();

            AplicarJerarquiaPie(totals.TotalPagado);
            RefrescarHeaderPagos(totals);
            ActualizarVisorCliente(totals);
            // Gancho para las subclases cuando cambian los totales.
            OnTotalesActualizadosDocumento();
        }

        /// <summary>
        /// Gancho virtual llamado al final de ActualizarTotales. La base no hace nada; las subclases
        /// lo sobrescriben para reacomodar su panel. Se dispara en cada cambio de totales: los overrides
        /// no deben hacer cálculos pesados.
        /// </summary>
        protected virtual void OnTotalesActualizadosDocumento() { }

        /// <summary>
        /// Grid del carrito de artículos para las subclases (el campo `gridViewDetalle` es privado).
        /// </summary>
        protected DevExpress.XtraGrid.Views.Grid.GridView GridDetalleView => gridViewDetalle;

        /// <summary>
        /// Caja del descuento general del documento, para las subclases (el campo es privado).
        /// </summary>
        protected DevExpress.XtraEditors.TextEdit DescuentoGeneralEdit => txtDescuentoGeneral;

        /// <summary>
        /// Totales de la venta: lo pagado sale de las líneas de pago (o del monto capturado si es mayor, salvo con
        /// captura por clave de forma o layout táctil) y el sobrante sobre el total es el cambio.
        /// </summary>
        private SaleTotals CalculateSaleTotals()
        {
            var (bruto, descuento, iva, ieps, total) = CalcularTotalesDocumento();
            // The subtotal is clamped at zero, so rounded taxes larger than the total cannot
            // produce a negative subtotal.
            decimal subtotal = Math.Max(0m, Math.Round(total - iva - ieps, 2));

            decimal totalPagado = dtPagos.Rows.Cast<DataRow>()
                .Sum(r => r["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Monto"]));
            totalPagado = Math.Max(0m, Math.Round(totalPagado, 2));
            decimal montoPago = 0m;

            if (txtMontoPago != null && decimal.TryParse(txtMontoPago.Text, out var mp))
            {
                montoPago = Math.Max(0m, Math.Round(mp, 2));
            }

            // With payment captured by method code, or with the touch layout, only the payment
            // lines count as paid. Otherwise the typed amount can stand in for them. Example:
            // lines add up to 50, the typed amount is 200, the total is 180. The amount paid is
            // 200 and the change is 20.
            decimal totalPagadoEfectivo = (_txtClaveForma != null || _pagosTouchLayoutActivo)
                ? totalPagado
                : Math.Max(totalPagado, montoPago);

            // The change is never negative. An underpayment shows 0.00, not a balance still owed.
            decimal cambio = Math.Max(0m, Math.Round(totalPagadoEfectivo - total, 2));
            return new SaleTotals(subtotal, iva, ieps, total, montoPago, totalPagadoEfectivo, cambio, bruto, descuento);
        }

        /// <summary>
        /// Guardado unificado de documento según serie y config (uso desde otro formulario que tenga la venta cargada).
        /// </summary>
        protected virtual void GuardarDocumentoActual()
        {
            // Con una captura a medias en la franja no se guarda el documento.
            if (!EsCompra && !AsegurarSinCapturaEnFranja()) return;

            if (EsCompra) { GuardarCompra(); return; }
            // An empty series goes straight to sale. Only "TC" and "TP", in any case and with
            // spaces trimmed, go to quote or order.
            string ser = (SerieFolio ?? string.Empty).Trim().ToUpperInvariant();
            if (ser == "TC") { GuardarCotizacion(); return; }
            if (ser == "TP") { GuardarPedido(); return; }

            // Observaciones del documento: SOLO si el parámetro POS_SOLICITAR_OBSERVACIONES está activo. Si el cajero
            // cancela el modal, NO se guarda: se vuelve al ticket.
            if (string.Equals(_configService.Get("POS_SOLICITAR_OBSERVACIONES"), "TRUE", StringComparison.OrdinalIgnoreCase)
                && !AbrirModalObservacionesDocumento())
                return;

            GuardarVenta();
        }

        protected virtual void GuardarCompra()
        {
            GuardarVenta();
        }

        protected string GenerarFolioUnico()
        {
            // Caja por la que se está cobrando.
            var ctx = ContextoCaja.EfectivoRequerido();
            // The service lanza when there is no register or store. The null-forgiving operators
            // assume EfectivoRequerido has already resolved both.
            return new FolioService().GenerarFolio(TipoFolioDocumento(), ctx.IdCaja!.Value, ctx.IdTienda!.Value);
        }

        /// <summary>
        /// Cliente al que se consigna la venta: el que el cajero escogió; si no hay, el predeterminado
        /// de "Público en general".
        /// </summary>
        private int ClienteDelDocumento()
        {
            if (_clienteIdSeleccionado > 0) return _clienteIdSeleccionado;
            // Si no se encuentra el predeterminado, se usa el 1.
            int pid = IxriZo.Clientes.ClienteMostrador.IdPredeterminado();
            // When there is no default counter customer, the sale falls back to customer id 1.
            return pid > 0 ? pid : 1;
        }

        /// <summary>
        /// Serie→tipo de folio: TV venta, TC cotización, TP pedido; compras (o series CP) usan C.
        /// </summary>
        private string TipoFolioDocumento()
        {
            // An empty series is treated as TV. An unknown series gives "C" only for a purchase or
            // a CP prefix; otherwise it gives "T".
            var serie = string.IsNullOrWhiteSpace(SerieFolio) ? "TV" : SerieFolio.Trim().ToUpperInvariant();
            switch (serie)
            {
                case "TV": return "T";
                case "TC": return "Q";
                case "TP": return "P";
                default:
                    return EsCompra || serie.StartsWith("CP", StringComparison.OrdinalIgnoreCase) ? "C" : "T";
            }
        }

        /// <summary>
        /// A folio already reserved for Lanvevik is reused so the same number is not taken twice.
        /// Otherwise a new folio is drawn inside the caller's transaction, so a rollback does not
        /// use it up.
        /// </summary>
        private string FolioDeLaVentaEnTx(SqlTransaction trx)
            => !string.IsNullOrWhiteSpace(_folioReservadoLanvevik)
                ? _folioReservadoLanvevik
                : new FolioService().GenerarFolioEnTx(trx.Connection, trx, TipoFolioDocumento(), ObtenerNumeroCajaParaFolio());

        /// <summary>
        /// El folio lleva la caja a la que se le cobra, resuelta por ContextoCaja.
        /// </summary>
        private static int ObtenerNumeroCajaParaFolio()
            => IxriZo.Configuracion.ContextoCaja.IdCajaRequerida;

        /// <summary>
        /// Toma el siguiente folio de cotización del talonario de la caja activa. Sin caja o tienda
        /// resuelta el service lanza: la cotización no sale sin folio.
        /// </summary>
        private static string GenerarFolioCotizacion()
        {
            var ctx = ContextoCaja.EfectivoRequerido();
            return new FolioService().GenerarFolio("Q", ctx.IdCaja!.Value, ctx.IdTienda!.Value);
        }

        private void GuardarVenta()
        {
            // Una caja configurada sólo para cotizaciones no registra ventas.
            var veredicto = IxriZo.Core.Ventas.CajaSoloCotizaciones.Puede(
                IxriZo.Ventas.CajaSoloCotizacionesConfig.Activa, IxriZo.Core.Ventas.OperacionCaja.Venta);
            // Quote-only registers stop here, before the double-click guard, so the blocked click
            // does not hold the key.
            if (!veredicto.SePuede)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(veredicto.Motivo, "Caja de cotizaciones",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // El cajero sin caja/tienda no vende.
            if (ContextoCaja.EfectivoOAvisar(this) is null) return;

            // The key includes the form's hash code, so two open sale windows do not block each
            // other. A second click within 3 seconds is dropped, and Exit in the finally block
            // frees the key even if the save throws.
            string claveGuardado = $"VentasFrm.GuardarVenta_{Name}_{GetHashCode()}";
            if (!AntiDoubleClickGuard.TryEnter(claveGuardado, TimeSpan.FromSeconds(3)))
            {
                AppLogger.Warn("VentasFrm.GuardarVenta: doble-click bloqueado");
                return;
            }

            // The running-sale mark is released by using even when GuardarVentaCore throws.
            using (OperacionEnCurso.MarcarVenta("VentasFrm.GuardarVenta"))
            {
                try
                {
                    GuardarVentaCore();
                }
                finally
                {
                    AntiDoubleClickGuard.Exit(claveGuardado);
                }
            }
        }

        /// <summary>
        /// Cobra por terminal las líneas marcadas con «Usa Terminal» y exige aprobación antes de registrar la venta.
        /// Sin terminal habilitada se pregunta si se registra como captura manual.
        /// Devuelve true si se puede seguir guardando la venta; false si se canceló/falló
        /// y NO debe registrarse.
        /// </summary>
        private bool CobrarTarjetasEnTerminal()
        {
            bool hayEnTerminal = false;
            try
            {
                // En compra no se cobra a nadie.
                if (EsCompra) return true;

                // A failed read does not pass as "no card lines": the sale is not saved.
                var tarjetas = FormasConTerminalOAviso();
                if (tarjetas == null) return false;
                // Deleted rows, rows with no method and rows with an amount of zero or less are
                // ignored. If no line qualifies, the sale is saved with no terminal step at all.
                hayEnTerminal = tarjetas.Count > 0 && dtPagos.Rows.Cast<DataRow>().Any(fp =>
                    fp.RowState != DataRowState.Deleted &&
                    fp["IdFormaPago"] != DBNull.Value &&
                    tarjetas.Contains(Convert.ToInt32(fp["IdFormaPago"])) &&
                    fp["Monto"] != DBNull.Value && Convert.ToDecimal(fp["Monto"]) > 0);
                // No hay línea por terminal: se registra la venta tal cual.
                if (!hayEnTerminal) return true;

                var ruta = RutaTerminalDeLaVenta();
                bool usarNetPay = ruta == Bancario.RutaCobroTerminal.NetPayDelIni;
                bool usarTerminal = ruta == Bancario.RutaCobroTerminal.Terminal;

                // Terminal NO configurada: el cajero decide si registra el pago SIN cobrar en la terminal.
                if (!usarNetPay && !usarTerminal)
                {
                    var automaticamente = DevExpress.XtraEditors.XtraMessageBox.Show(
                        "La forma de pago está marcada como «Usa Terminal (NetPay)», pero la terminal bancaria NO está " +
                        "configurada/habilitada en este equipo.\n\nConfigúrela en Configuración del sistema → Integración de " +
                        "terminales, o desmarque «Usa Terminal» en la forma de pago.\n\n" +
                        "¿Registrar el pago SIN pasar por la terminal (captura manual)?",
                        "Terminal no configurada", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // If the cashier answers No, the sale is not saved. If the answer is Yes, the
                    // card lines are saved with no terminal charge behind them.
                    return automaticamente == DialogResult.Yes;
                }

                var cobradasTexto = new List<string>();
                // These lists are rebuilt on every attempt. Lines that were already approved are
                // added back from their stamped columns in the loop below.
                _ordenesTerminalAprobadas.Clear();
                _txnNetPayAprobados.Clear();
                _terminalRutaNetPay = usarNetPay;

                // Al reintentar el guardado, las líneas ya aprobadas NO se vuelven a cobrar.
                foreach (DataRow fp in dtPagos.Rows)
                {
                    if (fp.RowState == DataRowState.Deleted) continue;
                    int idFormaPago = fp["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(fp["IdFormaPago"]);
                    decimal monto = fp["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fp["Monto"]);
                    if (monto <= 0 || !tarjetas.Contains(idFormaPago)) continue;

                    string ordenYaAprobada = LeerColTexto(fp, "OrderIdTerminal");
                    // A line that already holds an order id was charged in an earlier attempt. It
                    // is counted as approved and is not sent to the terminal again.
                    if (!string.IsNullOrEmpty(ordenYaAprobada))
                    {
                        _ordenesTerminalAprobadas.Add(ordenYaAprobada);
                        string txnYaAprobada = LeerColTexto(fp, "TxnTerminal");
                        if (usarNetPay && txnYaAprobada.Length > 0)
                            _txnNetPayAprobados.Add(txnYaAprobada);
                        cobradasTexto.Add($"{monto:C2}");
                        continue;
                    }

                    var res = CobrarLineaEnTerminal(monto, usarNetPay);
                    if (res.Cancelada)
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            "No se completó el cobro con la terminal. La venta no se registró.",
                            "Terminal bancaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // A cancelled charge returns false without reversing earlier lines. Their
                        // marks stay on the rows, so a retry skips them and does not charge twice.
                        return false;
                    }
                    if (!res.Aprobada)
                    {
                        // When a charge is declined, the amounts already charged are listed so the
                        // cashier can cancel them by hand. This path does not reverse them
                        // automatically.
                        string aviso = cobradasTexto.Count > 0
                            ? "\n\nATENCIÓN: ya se cobraron en la terminal (cancélelas en «Operaciones de terminal»):\n  • "
                              + string.Join("\n  • ", cobradasTexto)
                            : "";
                        MostrarFalloCobroLinea(res, monto, aviso);
                        return false;
                    }

                    // The row is stamped right away, so a later failure or a retry can find this
                    // order from the row alone.
                    MarcarLineaCobrada(fp, res); // guarda la autorización en la fila
                    if (!string.IsNullOrEmpty(res.OrderId))
                        _ordenesTerminalAprobadas.Add(res.OrderId);
                    if (usarNetPay && !string.IsNullOrEmpty(res.Txn))
                        _txnNetPayAprobados.Add(res.Txn);
                    cobradasTexto.Add($"{monto:C2} (aut. {(string.IsNullOrEmpty(res.AuthCode) ? "-" : res.AuthCode)})");
                }
                return true;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[VentasFrm] terminal: " + ex.Message, ex);
                // Si YA se cobraron líneas en la terminal antes de fallar, se reversan.
                if (_ordenesTerminalAprobadas.Count > 0) ReversarCobrosTerminalTrasFallo();
                // Si hubo una línea por terminal, NO se puede confirmar el cobro ⇒ no se guarda la venta.
                if (hayEnTerminal)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "Ocurrió un error al cobrar en la terminal y NO se pudo confirmar el pago.\n" +
                        "La venta NO se guardó. Revise la terminal e intente de nuevo.\n\nDetalle: " + ex.Message,
                        "Terminal bancaria", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // Si no había líneas por terminal, seguimos a registrar la venta.
                return true;
            }
        }

        /// <summary>
        /// ¿La respuesta de NetPay es ambigua (sin confirmar, timeout o falla de comunicación)?
        /// </summary>
        private static bool EsRespuestaAmbigua(string? estatus, string? mensaje)
        {
            // Besides the explicit "unconfirmed" status, the status and message are matched as
            // lowercase substrings. Any mention of a timeout, no answer or a communication problem
            // counts as ambiguous.
            if (IxriZo.Core.Bancario.NetPayDespacho.EsSinConfirmar(estatus)) return true;
            var que = ((estatus ?? string.Empty) + " " + (mensaje ?? string.Empty)).ToLowerInvariant();
            // "comunic" is a prefix, so it matches any word built on that stem.
            return que.Contains("timeout") || que.Contains("time out") || que.Contains("no respond")
                || que.Contains("sin respuesta") || que.Contains("no contest") || que.Contains("comunic");
        }

        /// <summary>
        /// Cancela en la terminal los cobros ya aprobados cuando la venta no llegó a guardarse, para
        /// que el cliente no quede cobrado sin recibo. Incluye las líneas que tienen la orden sellada en la tabla.
        /// </summary>
        private void ReversarCobrosTerminalTrasFallo()
        {
            // Se juntan las órdenes aprobadas en este intento y las selladas en las líneas de pago.
            var ordenesPorReversar = new System.Collections.Generic.Dictionary<string, bool>(); // orden → ¿la ruta es NetPay?
            foreach (var oa in _ordenesTerminalAprobadas)
                if (!string.IsNullOrEmpty(oa)) ordenesPorReversar[oa] = _terminalRutaNetPay;
            if (dtPagos.Columns.Contains("OrderIdTerminal"))
                foreach (DataRow p in dtPagos.Rows)
                {
                    if (p.RowState == DataRowState.Deleted) continue;
                    string oa = LeerColTexto(p, "OrderIdTerminal");
                    if (!string.IsNullOrEmpty(oa))
                        ordenesPorReversar[oa] = _terminalRutaNetPay || !string.IsNullOrEmpty(LeerColTexto(p, "TxnTerminal"));
                }
            if (ordenesPorReversar.Count == 0) return;

            // Se registra el pendiente de reverso ANTES de empezar: si la aplicación se cierra o las reversas
            // fallan, queda anotado en el equipo.
            IxriZo.Bancario.ReversosPendientes.Registrar(ordenesPorReversar.Select(kv =>
                new IxriZo.Bancario.ReversosPendientes.Pendiente(kv.Key, kv.Value,
                    RutaRecuperacion(kv.Key), "venta no guardada en el POS", IxriZo.Configuracion.HorarioSistema.AhoraDelServidorOLocal())));

            bool pantallaDeEspera = false;
            try
            {
                DevExpress.XtraSplashScreen.SplashScreenManager.ShowDefaultWaitForm(
                    "Reversando el cobro con tarjeta", "No cierre IxriZo: se está cancelando el cargo…");
                pantallaDeEspera = true;
            }
            catch
            {
                // Si no se puede mostrar la pantalla de espera, la reversa se hace de todas formas.
            }
            var reversoFallo = new System.Collections.Generic.List<string>();
            try
            {
                // A failed order does not stop the loop. Every order gets its own attempt, and the
                // failures are collected so they can be reported together.
                foreach (var kv in ordenesPorReversar)
                {
                    if (ReversarUnaOrden(kv.Key, kv.Value))
                    {
                        IxriZo.Bancario.ReversosPendientes.MarcarResuelto(kv.Key);
                    }
                    else
                    {
                        reversoFallo.Add(kv.Key);
                    }
                }
            }
            finally
            {
                if (pantallaDeEspera)
                {
                    try { DevExpress.XtraSplashScreen.SplashScreenManager.CloseDefaultWaitForm(); }
                    catch { /* se cerró sola: no hay nada que hacer */ }
                }
            }

            // Las que el reverso no alcanzó quedan anotadas en el equipo; se avisa al cajero.
            if (reversoFallo.Count > 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "La venta NO se guardó, pero SÍ se cobró en la terminal y el REVERSO AUTOMÁTICO falló para:\n  • "
                    + string.Join("\n  • ", reversoFallo)
                    + "\n\nCancélelas MANUALMENTE en «Operaciones de terminal» para no cobrar de más al cliente."
                    + "\n\n(Quedaron anotadas en el equipo, así que no se pierden aunque se cierre IxriZo.)",
                    "Reverso pendiente", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "La venta no se guardó; el cobro con tarjeta se reversó automáticamente en la terminal.",
                    "Cobro reversado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // The in-memory lists and the line marks are cleared even when some reversals failed.
            // Those failures now live only in ReversosPendientes and in the message shown to the
            // cashier.
            _ordenesTerminalAprobadas.Clear();
            _txnNetPayAprobados.Clear();
            // Se borra la marca de cobro de las líneas para que un reintento vuelva a cobrar.
            LimpiarMarcasCobroTerminal();
        }

        /// <summary>
        /// Pide a la terminal la reversa de UNA orden por la ruta indicada. Los errores no escapan: se registran
        /// y se devuelve false.
        /// </summary>
        private bool ReversarUnaOrden(string orderId, bool netpay)
        {
            // An empty order id has nothing to cancel, so it counts as success. The caller then
            // marks it resolved and does not report it as a failure.
            if (string.IsNullOrEmpty(orderId)) return true;
            try
            {
                if (netpay)
                {
                    // On the NetPay route, success means the cancel call returned without
                    // throwing. On the other route, the terminal's Aprobado flag decides.
                    new IxriZo.Pagos.NetPay.NetPayPagoService().CancelarAsync(orderId).GetAwaiter().GetResult();
                    return true;
                }
                return IxriZo.Bancario.CobroTerminal.Cancelar(this, orderId).Aprobado;
            }
            catch (Exception ex)
            {
                AppLogger.Error("[VentasFrm] reverso terminal " + orderId + ": " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Ruta de los cobros de ESTA venta: si ya hay líneas cobradas se conserva la ruta con la que se cobraron;
        /// si no, se toma la ruta activa.
        /// </summary>
        private IxriZo.Bancario.RutaCobroTerminal RutaTerminalDeLaVenta()
        {
            // The route saved earlier is reused only while some line still has an order id. This
            // keeps reversals and later charges on the route the money went through, even if the
            // active route changed after that.
            if (dtPagos.Columns.Contains("OrderIdTerminal") &&
                dtPagos.Rows.Cast<DataRow>().Any(p => p.RowState != DataRowState.Deleted &&
                                                      !string.IsNullOrEmpty(LeerColTexto(p, "OrderIdTerminal"))) &&
                _rutaTerminalVenta.HasValue)
            {
                return _rutaTerminalVenta.Value;
            }
            // With no charged lines, the active route is read again and remembered for this sale.
            _rutaTerminalVenta = IxriZo.Bancario.CobroTerminal.RutaActiva();
            return _rutaTerminalVenta.Value;
        }

        /// <summary>Texto de una columna de la fila, o vacío si falta o viene nulo.</summary>
        private static string LeerColTexto(DataRow p, string col)
            => p.Table.Columns.Contains(col) && p[col] != DBNull.Value ? p[col]?.ToString() ?? "" : "";

        /// <summary>Sella en la línea de pago lo que devolvió la terminal: autorización, orden y transacción.</summary>
        private static void MarcarLineaCobrada(DataRow p, CobroLineaResultado r)
        {
            if (p.Table.Columns.Contains("Autorizacion")) p["Autorizacion"] = r.Detalle ?? "";
            if (p.Table.Columns.Contains("OrderIdTerminal")) p["OrderIdTerminal"] = r.OrderId ?? "";
            if (p.Table.Columns.Contains("TxnTerminal")) p["TxnTerminal"] = r.Txn ?? "";
        }

        /// <summary>
        /// Borra la marca de cobro terminal (OrderIdTerminal / TxnTerminal) de las líneas, para que un reintento
        /// del mismo ticket vuelva a cobrar.
        /// </summary>
        private void LimpiarMarcasCobroTerminal()
        {
            if (!dtPagos.Columns.Contains("OrderIdTerminal")) return;
            foreach (DataRow p in dtPagos.Rows)
            {
                if (p.RowState == DataRowState.Deleted) continue;
                // An empty string, not DBNull, marks a line as not charged. LeerColTexto treats
                // both the same way.
                p["OrderIdTerminal"] = "";
                if (p.Table.Columns.Contains("TxnTerminal")) p["TxnTerminal"] = "";
            }
        }

        /// <summary>
        /// Referencia del cliente para el cobro: única por intento de esta venta; se genera la primera vez que se pide.
        /// </summary>
        private string ReferenciaCobroTerminal()
            => _referenciaCobroTerminal ?? (_referenciaCobroTerminal = "POS:" + Guid.NewGuid().ToString("N"));

        #endregion
    }
}
