/*
 * Prepares the sales or purchase capture window when it loads and drives the payment grid while
 * the operator pays. The load handler checks the permission and the open register, then applies
 * the register's settings and fills the header fields. It then loads sellers, warehouses and a
 * preview of the next folio, requires a customer, and loads the payment methods before the grid's
 * combo is built from them. The payment helpers share dtPagos (the rows entered) and dtFormasPago
 * (the methods offered). They compare the sum of Monto against CalculateSaleTotals().Total to move
 * to the next row, put the remaining amount there, or ask to confirm the change. A separate timer
 * refreshes an Emida balance label, and a busy flag keeps two refreshes from overlapping.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using System.Drawing;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using DevExpress.XtraBars;
using IxriZo.Cajas;
using IxriZo.Clientes;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.Recargas;
using IxriZo.Inventario;
using IxriZo.Servicios;
using IxriZo.Ventas;
using IxriZo.Helpers;
using DevExpress.Utils.Menu;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        // Pago guiado: después de Enter en Monto avanzar al siguiente campo de forma de pago.
        private void AvanzarDesdeMontoGuiado()
        {
            // Commits the cell being edited into dtPagos, so the amount just typed is counted in
            // the sum below.
            gridViewPagos.CloseEditor();
            gridViewPagos.UpdateCurrentRow();

            // Sums every payment row and treats an empty Monto as zero.
            decimal total = CalculateSaleTotals().Total;
            decimal sumaPagos = 0m;
            for (int i = 0; i < dtPagos.Rows.Count; i++)
                sumaPagos += dtPagos.Rows[i]["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dtPagos.Rows[i]["Monto"]);

            // Something is still owed only if the difference, rounded to cents, is above half a
            // cent. For example, a total of 150.00 with 100.00 paid leaves 50.00, so focus moves
            // on; with 150.00 paid the difference is 0.00 and the change confirmation runs.
            bool falta = Math.Round(total - sumaPagos, 2) > 0.005m;
            if (falta)
            {
                // This is the row after the focused one. If it lies past the last row, a new
                // payment row is appended so the index exists.
                int siguiente = gridViewPagos.FocusedRowHandle + 1;
                if (siguiente >= dtPagos.Rows.Count)
                    AgregarFilaPago();

                // When the key field exists, focus goes to that row's key entry with the remaining
                // amount prefilled. Otherwise focus goes to the grid's payment method dropdown for
                // the row.
                if (_txtClaveForma != null)
                {
                    // Posted with BeginInvoke, so it runs after the current key handler has
                    // returned and the grid has settled on the new row.
                    BeginInvoke(new Action(() =>
                    {
                        // The row count is checked again because it may have changed by the time
                        // the posted delegate runs.
                        if (siguiente >= 0 && siguiente < gridViewPagos.RowCount)
                            gridViewPagos.FocusedRowHandle = siguiente;
                        PrellenarRestanteFilaEnfocada();
                        EnfocarClaveForma();
                    }));
                    return;
                }

                // Cajero: siguiente fila, forma y abrir selector forma de pago.
                BeginInvoke(new Action(() => EnfocarFormaPagoFila(siguiente)));
                return;
            }

            // Overpayment becomes change, clamped at zero and rounded to cents. For example, a
            // total of 87.50 with 100.00 paid gives 12.50.
            decimal cambio = Math.Max(0m, Math.Round(sumaPagos - total, 2));
            string msg = $"Total:   {total:C2}\nPagado:  {sumaPagos:C2}\nCambio:  {cambio:C2}\n\n¿El cambio es correcto?";
            // Yes is the default button and applies the payment through the button's click. No
            // leaves the grid open for corrections.
            if (XtraMessageBox.Show(msg, "Confirmar cobro", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                btnAplicarPago.PerformClick();
        }

        // Selecciona fila, activa editor y abre el dropdown de forma de pago.
        private void EnfocarFormaPagoFila(int rowHandle)
        {
            try
            {
                // Refreshes first, so RowCount includes a row that was just appended to dtPagos.
                gridViewPagos.RefreshData();
                // An out-of-range handle falls back to the last row. For example, handle 5 with 3
                // rows becomes 2, and an empty grid gives -1, which stops the method.
                if (rowHandle < 0 || rowHandle >= gridViewPagos.RowCount)
                    rowHandle = gridViewPagos.RowCount - 1;
                if (rowHandle < 0) return;

                // The grid gets focus before the row and column are set, so ShowEditor opens the
                // editor on the intended cell.
                gridControlPagos.Focus();
                gridViewPagos.FocusedRowHandle = rowHandle;
                var col = gridViewPagos.Columns["FormaPago"];
                if (col == null) return;
                gridViewPagos.FocusedColumn = col;
                gridViewPagos.ShowEditor();

                // The dropdown opens only if the active editor is a combo box.
                if (TryObtenerEditorFormaPago(out var combo))
                    combo.ShowPopup();
            }
            catch (Exception ex)
            {
                // Any failure while moving focus is only logged, and the operator can still click
                // the cell by hand.
                AppLogger.Debug("[VentasFrm] enfocar forma pago: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the grid's active editor as a combo, opening the editor once if none is active.
        /// It returns false when the focused column's editor is not a ComboBoxEdit.
        /// </summary>
        private bool TryObtenerEditorFormaPago(out ComboBoxEdit combo)
        {
            combo = gridViewPagos.ActiveEditor as ComboBoxEdit;
            if (combo != null) return true;

            gridViewPagos.ShowEditor();
            combo = gridViewPagos.ActiveEditor as ComboBoxEdit;
            return combo != null;
        }

        /// <summary>
        /// Moves a row's payment method through dtFormasPago in table order by delta steps and
        /// wraps at both ends. It does nothing for an invalid row or an empty method list.
        /// </summary>
        private void CambiarFormaPagoConFlechas(int rowHandle, int delta)
        {
            if (rowHandle < 0 || rowHandle >= dtPagos.Rows.Count || dtFormasPago.Rows.Count == 0)
                return;

            // A row with no method yet is treated as id 0.
            int idActual = dtPagos.Rows[rowHandle]["IdFormaPago"] == DBNull.Value
                ? 0
                : Convert.ToInt32(dtPagos.Rows[rowHandle]["IdFormaPago"]);

            // If the current id is not in the list, the search starts from index 0.
            int indice = 0;
            for (int i = 0; i < dtFormasPago.Rows.Count; i++)
            {
                if (Convert.ToInt32(dtFormasPago.Rows[i]["IdFormaPago"]) == idActual)
                {
                    indice = i;
                    break;
                }
            }

            // The wrap is shown with 4 methods: at index 3 with delta +1 the result is 4, which
            // wraps to 0, and at index 0 with delta -1 the result is -1, which wraps to 3.
            int nuevoIndice = indice + delta;
            if (nuevoIndice < 0)
                nuevoIndice = dtFormasPago.Rows.Count - 1;
            else if (nuevoIndice >= dtFormasPago.Rows.Count)
                nuevoIndice = 0;

            DataRow drForma = dtFormasPago.Rows[nuevoIndice];
            dtPagos.Rows[rowHandle]["IdFormaPago"] = Convert.ToInt32(drForma["IdFormaPago"]);
            // Writes the display text in the same "id - name" form used for the combo items, so
            // the cell matches an item in the list.
            dtPagos.Rows[rowHandle]["FormaPago"] = ((drForma["IdFormaPago"]?.ToString()) + " - " + (drForma["Nombre"]?.ToString() ?? string.Empty));
        }


        /// <summary>
        /// Called after a row is edited. When rows 0 through rowHandle do not yet cover the total,
        /// the remainder is written into the next row, and that row is created if needed.
        /// </summary>
        private void AutocompletarMontoFaltante(int rowHandle)
        {
            // Al editar una fila, si sigue faltando, pone el restante en la fila siguiente
            // (varias formas de pago: efectivo+crédito, etc.). Si no falta nada, no hace nada.
            if (_actualizandoPagosAutomatico) return;
            // A zero or negative total never autocompletes anything.
            if (rowHandle < 0 || rowHandle >= dtPagos.Rows.Count) return;

            decimal total = CalculateSaleTotals().Total;
            if (total <= 0m) return;

            decimal sumaPrevias = 0m;
            // Only rows up to and including the edited one are summed, so later rows are
            // overwritten rather than counted. For example, with a total of 500 and row 0 at 300,
            // row 1 receives 200.
            for (int i = 0; i <= rowHandle && i < dtPagos.Rows.Count; i++)
                sumaPrevias += dtPagos.Rows[i]["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dtPagos.Rows[i]["Monto"]);

            decimal falta = Math.Round(total - sumaPrevias, 2);
            if (falta <= 0m) return;

            // While the flag is set, any call that arrives here during the write to Monto returns
            // at the first check, so the write cannot trigger itself again.
            _actualizandoPagosAutomatico = true;
            int idx;
            try
            {
                // Relies on AgregarFilaPago to append a row, so that Rows[next] exists on the next
                // line.
                int next = rowHandle + 1;
                if (next >= dtPagos.Rows.Count)
                    AgregarFilaPago();
                dtPagos.Rows[next]["Monto"] = falta;
                idx = next;
            }
            finally
            {
                // Cleared in finally, so a failed write does not leave autocompletion switched off
                // for good.
                _actualizandoPagosAutomatico = false;
            }

            // The per-method processing runs on the row that received the remainder, after the
            // flag is cleared.
            ProcesarLanvevikPorSeleccion(idx);
            ProcesarMonederoPorSeleccion(idx);
            ProcesarPuntosPorSeleccion(idx);
        }

        /// <summary>
        /// Rebuilds the payment method combo items from dtFormasPago as "id - name". It must run
        /// after dtFormasPago has been filtered, or the grid would offer methods that were removed.
        /// </summary>
        private void CargarFormasPagoEnGrid()
        {
            var repo = gridViewPagos.Columns["FormaPago"]?.ColumnEdit as RepositoryItemComboBox;
            // Without a combo editor on the FormaPago column, both the item list and the button
            // refresh are skipped.
            if (repo == null) return;
            repo.Items.Clear();
            foreach (DataRow r in dtFormasPago.Rows)
                repo.Items.Add(r["IdFormaPago"]?.ToString() + " - " + r["Nombre"]?.ToString());
            RefrescarBotonesFormaPagoSimplificada();
        }

        /// <summary>
        /// Appends each bar button's shortcut to its caption as "(shortcut)" and skips buttons that
        /// have no shortcut text.
        /// </summary>
        private void MostrarAtajosEnBotones()
        {
            foreach (var item in barManager1.Items)
            {
                if (item is not DevExpress.XtraBars.BarButtonItem bb)
                    continue;

                string atajo = (bb.ShortcutKeyDisplayString ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(atajo))
                    continue;

                string sufijo = $"({atajo})";
                string caption = (bb.Caption ?? string.Empty).Trim();
                // Strips any existing copies of the suffix first, so running the method again
                // keeps "Cobrar (F12)" as "Cobrar (F12)" instead of doubling it.
                while (caption.EndsWith(sufijo, StringComparison.OrdinalIgnoreCase))
                    caption = caption.Substring(0, caption.Length - sufijo.Length).TrimEnd();

                bb.Caption = $"{caption} {sufijo}";
            }
        }

        private void AplicarConfiguracionDeLaCaja()
        {
            // Radios Ticket/Factura: solo si esta caja factura.
            AplicarIconosGrandesDeLaCaja();

            // The radios are only shown and set to Ticket here; nothing in this method hides them
            // when the condition is false.
            if (PermiteFacturarEnPos && !CajaFacturaConfig.CajaNoFactura)
            {
                radioTicket.Visible = true;
                radioFactura.Visible = true;
                radioTicket.Checked = true;
            }

            // The same setting enables both the discount text box and discount editing in the
            // grid.
            bool descuentoIndividual = PermiteDescuentoIndividual();
            if (txtDescuento != null)
                txtDescuento.Enabled = descuentoIndividual;
            ConfigurarEdicionDescuentoGrid(descuentoIndividual);
            RestaurarColumnasVenta();
            InicializarPagosTouch();
        }

        private void VentasFrm_Load(object sender, EventArgs e)
        {
            // Without permission the form closes right away and none of the setup below runs.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, PermisoParaAbrir, NombreParaPermiso)) {
                Close();
                return;
            }
            if (ExigeCajaAbierta)
            {
                if (!CajaService.ValidarCajaAbierta(null, null))
                {
                    XtraMessageBox.Show(MensajeCajaCerrada, "Caja Cerrada",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // When the register is closed, the close is posted with BeginInvoke, so it
                    // happens after Load has returned.
                    BeginInvoke(new Action(Close));
                    return;
                }
            }

            AplicarConfiguracionDeLaCaja();

            // Date and time come from two separate clock reads, one for each field.
            txtFecha.Text = HorarioSistema.AhoraDelServidorOLocal().ToString("dd/MM/yyyy");
            txtHora.Text = HorarioSistema.AhoraDelServidorOLocal().ToString("hh:mm:ss tt");

            // A user with no register takes the configured default register, which only counts
            // when it is positive. This must happen before ObtenerTextoCaja reads IdCaja.
            if (Program.UsuarioActual != null && !Program.UsuarioActual.IdCaja.HasValue)
            {
                int? idDef = IxriZo.Configuracion.AppConfig.IdCajaDefault;
                if (idDef.HasValue && idDef.Value > 0)
                    Program.UsuarioActual.IdCaja = idDef.Value;
            }

            txtCaja.Text = ObtenerTextoCaja();
            txtCajero.Text = Program.UsuarioActual?.NombreCompleto ?? "";

            CrearSemaforoHibridoPos();
            IniciarAvisoTraspasos();
            txtCantidad.Text = "1.00";
            txtDescuento.Text = "0";
            txtDescuentoGeneral.Text = "0";
            txtMontoPago.Text = "0.00";
            txtClienteNombre.Text = NombrePublicoGeneral;
            labelControl3.Text = NombreEntidadComercial + ":";
            bbF5Cobranza.Caption = EsCompra ? "Ctas. x Pagar" : "Cobranza";
            bbF5Cobranza.Hint    = EsCompra ? "Pagos a proveedores" : "Cobranza";
            bbF6AltaClientes.Caption = EsCompra ? "Alta Proveedor" : "Clientes";
            bbF6AltaClientes.Hint = EsCompra ? "Alta de proveedores" : "Buscar o dar de alta un cliente";

            // Si la caja prohibe dejar ventas pendientes, ocultar el boton Suspender.
            bbF11SuspenderVenta.Visibility = PermitirSuspenderVenta
                ? DevExpress.XtraBars.BarItemVisibility.Always
                : DevExpress.XtraBars.BarItemVisibility.Never;

            MostrarAtajosEnBotones();
            InicializarSelectorNivelPrecio();
            FijarTasaPorCodigo(1);
            _usarIvaGlobal = UsarIvaGlobalHabilitado();
            _usarIepsGlobal = UsarIepsHabilitado();

            LeerConfigRedondeo();
            AplicarInterruptorImpuestos();
            // Copies the capture options into VentaCantidadHelper before any article is captured.
            VentaCantidadHelper.DebeSolicitarCantidadManual = SolicitarCantidadManualHabilitado;
            VentaCantidadHelper.DebeSolicitarPrecioManual = SolicitarPrecioManualHabilitado;
            VentaCantidadHelper.PrecioLibreHabilitado = VenderPrecioLibreHabilitado;
            VentaCantidadHelper.DescuentoIndividualHabilitado = PideDescuentoLinea;
            VentaCantidadHelper.SolicitarIvaHabilitado = SolicitarIvaHabilitado;
            VentaCantidadHelper.SolicitarIepsHabilitado = SolicitarIepsHabilitado;
            PrepararCapturaEnFranja(false, false, false);
            CargarVendedores();
            CargarAlmacenes();
            CargarFolio();
            AplicarTituloConTienda();
            InicializarEtiquetaListaPrecio();
            // The configured default customer is applied first. If no valid customer results from
            // the prompt, the window is closed after Load returns.
            AplicarClientePredeterminado();
            // La venta solo nace con cliente válido.
            if (!SolicitarClienteAlInicioSiAplica())
            {
                XtraMessageBox.Show(
                    "Debe seleccionar o registrar un cliente para iniciar la venta.",
                    "Cliente requerido",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                BeginInvoke(new Action(Close));
                return;
            }

            // Payment methods and the first empty payment row are loaded only when the payment
            // section is shown.
            if (MostrarPagos)
            {
                CargarFormasPagoDesdeDB();
                if (dtPagos.Rows.Count == 0) AgregarFilaPago();
            }

            AplicarVisibilidadPagos();
            timerReloj.Start();
            ActualizarTotales();
            InicializarEscanerSerial();
            InicializarCodigoBarrasPeso();
            if (!EsCompra)
                ConfigurarLogoFooter();

            if (!EsCompra)
                InicializarMiniaturaPreview();

            AplicarFuenteGridDetalle();
            CargarLogoPdv();
            InicializarSaldoEmida();
            InicializarBorradorVenta();

            // Leaves the cursor on the article code so the operator can start scanning.
            txtArticuloCodigo.Focus();
        }

        // Una vez al cargar la ventana: consulta el saldo de Emida y lo pone en el
        // encabezado, y deja un timer actualizando el saldo cada 30 s mientras la venta
        // esta abierta. Solo si la configuracion de recargas lo pide (MostrarSaldoPOS).
        private void InicializarSaldoEmida()
        {
            // The label and timer are created only when the recharge configuration asks for the
            // balance on the POS screen.
            if (!RecargaService.BuildDefaultOptionsFromConfig().MostrarSaldoPOS)
                return;

            // The label is placed at a fixed position inside the header panel.
            _lblSaldoEmida = new LabelControl
            {
                Text = "Emida: consultando…",
                Location = new Point(903, 84),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(255, 16)
            };
            _lblSaldoEmida.Appearance.Font = new Font("Tahoma", 9f);
            _lblSaldoEmida.Appearance.ForeColor = Color.DimGray;
            _lblSaldoEmida.Appearance.Options.UseFont = true;
            _lblSaldoEmida.Appearance.Options.UseForeColor = true;
            panelHeader.Controls.Add(_lblSaldoEmida);

            // Refreshes every 30 seconds, and the first query is started right away without
            // waiting for it.
            _timerSaldoEmida = new System.Windows.Forms.Timer { Interval = 30_000 };
            _timerSaldoEmida.Tick += TimerSaldoEmida_Tick;
            _timerSaldoEmida.Start();

            _ = ActualizarSaldoEmidaAsync();
        }

        /// <summary>
        /// An async void handler is used because the timer event cannot await; any exception thrown
        /// past the await is not observed by the caller.
        /// </summary>
        private async void TimerSaldoEmida_Tick(object sender, EventArgs e)
        {
            await ActualizarSaldoEmidaAsync();
        }

        // Saldo con color: verde si hay saldo, rojo si no.
        private async System.Threading.Tasks.Task ActualizarSaldoEmidaAsync()
        {
            // Skips the refresh when one is still running, so a slow query that spans a tick does
            // not start a second one. It also skips when the label no longer exists.
            if (_saldoEmidaActualizando || _lblSaldoEmida == null || _lblSaldoEmida.IsDisposed)
                return;
            _saldoEmidaActualizando = true;
            try
            {
                // The 25-second timeout ends the query before the next 30-second tick.
                using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(25));
                // ConfigureAwait(true) resumes on the UI thread, where the label can be updated.
                decimal? saldo = await RecargaService.ObtenerSaldoRapidoAsync(cts.Token).ConfigureAwait(true);
                // The form may have closed during the await, so disposal is checked again.
                if (_lblSaldoEmida.IsDisposed) return;

                if (saldo is null)
                {
                    // A null balance is shown as no connection, in gray.
                    _lblSaldoEmida.Text = "Emida: sin conexión";
                    _lblSaldoEmida.Appearance.ForeColor = Color.DimGray;
                    return;
                }

                decimal v = saldo.Value;
                _lblSaldoEmida.Text = $"Emida: ${v:N2}";
                // A positive balance is shown in green; zero or a negative value is shown in red.
                if (v > 0)
                {
                    _lblSaldoEmida.Appearance.ForeColor = Color.DarkGreen;
                }
                else
                {
                    _lblSaldoEmida.Appearance.ForeColor = Color.Firebrick;
                }
            }
            finally
            {
                _saldoEmidaActualizando = false;
            }
        }

        private void AplicarTituloConTienda()
        {
            // No toco this.Text a mano: TituloCaja guarda el titulo aqui y lo mantiene
            // con el nombre de la tienda.
            string nombreVentana = Text;
            // The current title is captured in a local variable, so the delegate keeps returning
            // the original window name even after TituloCaja changes Text.
            IxriZo.Cajas.TituloCaja.Mantener(this, () => nombreVentana);
        }

        // Texto con el que se identifica la caja en la captura de venta (campo "Caja").
        private string ObtenerTextoCaja()
        {
            // Priority order: the user's register name when the user's IdCaja equals the current
            // register, then the current register number, then the user's IdCaja, then "00". Two
            // nullables also compare equal when both are null.
            int? numero = IxriZo.Cajas.CajaService.CajaActual;

            if (!string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCaja) &&
                Program.UsuarioActual.IdCaja == numero)
            {
                return Program.UsuarioActual.NombreCaja;
            }

            if (numero.HasValue && numero.Value > 0)
            {
                // Two-digit padding, so register 3 shows as "03".
                return numero.Value.ToString("D2");
            }

            if (Program.UsuarioActual?.IdCaja is int caja)
            {
                return caja.ToString("D2");
            }

            return "00";
        }

        private void CargarFolio()
        {
            try
            {
                // An empty series means "TV". Known series map to one letter, so "tc " becomes
                // "TC" and then "Q". Any other series gives "C" for a purchase or a series
                // starting with "CP", and "T" otherwise.
                string serieNormalizada = string.IsNullOrWhiteSpace(SerieFolio) ? "TV" : SerieFolio.Trim().ToUpperInvariant();
                string serieFolio = serieNormalizada switch
                {
                    "TV" => "T",
                    "TC" => "Q",
                    "TP" => "P",
                    _ => (EsCompra || serieNormalizada.StartsWith("CP", StringComparison.OrdinalIgnoreCase)) ? "C" : "T"
                };

                int cajaId = ObtenerNumeroCajaParaFolio();
                // A store id that is not positive is sent as 0.
                int tiendaId = Program.IdTienda > 0 ? Program.IdTienda : 0;

                // Aqui solo se muestra cual folio sigue, sin consumirlo.
                txtDocumento.Text = new FolioService().ObtenerFolioSiguiente(serieFolio, cajaId, tiendaId);
            }
            catch (Exception foliosEx)
            {
                // Diagnostico de porque no carga el foliador al entrar a la venta.
                AppLogger.Debug($"[VentasFrm.CargarFolio] vista previa del folio falló: {foliosEx.Message}");
                // The fallback uses the trimmed, uppercased series as entered, not the mapped
                // letter, followed by ten zeros.
                txtDocumento.Text = (string.IsNullOrWhiteSpace(SerieFolio) ? "T" : SerieFolio.Trim().ToUpperInvariant()) + "0000000000";
            }
        }

        private void CargarVendedores()
        {
            try
            {
                // Limpiar primero para evitar duplicados "id - nombre" al recargar.
                txtVendedor.Properties.Items.Clear();

                // El combo de la ventana solo trae los vendedores de la tienda actual
                // (+ los globales con IdTienda NULL).
                int miTienda = Program.IdTienda;
                // Queries are given in order of preference. The second one has no store filter and
                // no parameters.
                var dt = EjecutarConsultaConFallback(new[]
                {
                    ("SELECT v.IdVendedor AS Id, v.Nombre AS Nombre\r\n" +
                     "                          FROM Vendedores v\r\n" +
                     "                          WHERE ISNULL(v.Activo, 1) = 1\r\n" +
                     "                            AND (v.IdTienda IS NULL OR v.IdTienda = @IdTienda)\r\n" +
                     "                          ORDER BY v.Nombre",
                        new Action<SqlCommand>(cmd => cmd.Parameters.AddWithValue("@IdTienda", miTienda))),
                    ("SELECT IdVendedor AS Id, Nombre FROM Vendedores WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", (Action<SqlCommand>?)null)
                });

                // Column names are found without regard to case, so either query's result shape
                // can be read.
                string idCol = BuscarColumna(dt, "Id", "IdVendedor", "idvendedor");
                string nombreCol = BuscarColumna(dt, "Nombre", "nombre", "Descripcion", "descripcion");

                if (!string.IsNullOrWhiteSpace(idCol) && !string.IsNullOrWhiteSpace(nombreCol))
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        if (r[idCol] == DBNull.Value) continue;
                        // Ids that are not numeric or not positive are left out of the combo.
                        if (!int.TryParse(r[idCol]?.ToString(), out int id) || id <= 0) continue;
                        string nombre = r[nombreCol]?.ToString() ?? string.Empty;
                        txtVendedor.Properties.Items.Add(id.ToString() + " - " + nombre);
                    }
                }

                // Preseleccionar el vendedor del usuario.
                if (Program.UsuarioActual?.IdVendedor is int idVendedor && idVendedor > 0)
                    SeleccionarVendedorPorId(idVendedor);
                // Si no quedo ninguno, el vendedor POS configurado.
                if (txtVendedor.SelectedIndex < 0 && VendedorPosConfig.IdDefault > 0)
                    SeleccionarVendedorPorId(VendedorPosConfig.IdDefault);
                // Sin vendedor del usuario ni el configurado y sin exigir uno, cae al primero.
                if (txtVendedor.SelectedIndex < 0 && txtVendedor.Properties.Items.Count > 0
                    && !VendedorPosConfig.Exige)
                    txtVendedor.SelectedIndex = 0;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the warehouse combo with "id - name" items and preselects the user's warehouse, or
        /// the first item.
        /// </summary>
        private void CargarAlmacenes()
        {
            try
            {
                // If the store filter returns null, the unfiltered table is kept.
                var dtAlmacen = ObtenerAlmacenesParaCombo();
                // Filtra a los almacenes de la tienda.
                dtAlmacen = IxriZo.Inventario.AlmacenPredeterminado.AcotarParaVenta(dtAlmacen, "IdAlmacen") ?? dtAlmacen;

                txtAlmacen.Properties.Items.Clear();
                foreach (DataRow r in dtAlmacen.Rows)
                    txtAlmacen.Properties.Items.Add(r["IdAlmacen"] + " - " + r["Nombre"]);

                if (txtAlmacen.Properties.Items.Count > 0)
                {
                    // Preseleccion el almacen asignado al usuario (si existe en la lista).
                    int almUsuario = Program.IdAlmacen ?? 0;
                    int idxPreferido = -1;
                    if (almUsuario > 0)
                    {
                        for (int i = 0; i < txtAlmacen.Properties.Items.Count; i++)
                        {
                            string tok = (txtAlmacen.Properties.Items[i]?.ToString() ?? string.Empty);
                            // Item: "<id> - <nombre>"
                            int sep = tok.IndexOf('-');
                            // The id is the text before the first hyphen, so "12 - Central" gives
                            // 12. An item with no hyphen is parsed whole.
                            if (int.TryParse(sep > 0 ? tok.Substring(0, sep).Trim() : tok.Trim(), out int idAlm) && idAlm == almUsuario)
                            {
                                idxPreferido = i;
                                break;
                            }
                        }
                    }
                    // When the user's warehouse is not in the list, the first item is selected.
                    txtAlmacen.SelectedIndex = idxPreferido >= 0 ? idxPreferido : 0;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Normalizes whichever query result comes back into a two-column table of IdAlmacen and
        /// Nombre. The later fallbacks select all columns and are unsorted, so the result is sorted
        /// by name here.
        /// </summary>
        private DataTable ObtenerAlmacenesParaCombo()
        {
            var dtAlmacen = EjecutarConsultaConFallback(new[]
            {
                ("SELECT IdAlmacen, Nombre FROM vwAlmacenes WHERE ISNULL(Activo, 1) = 1 ORDER BY Nombre", (Action<SqlCommand>?)null),
                ("SELECT IdAlmacen, Nombre FROM Almacenes WHERE ISNULL(Activo, 1) = 1 ORDER BY Nombre", (Action<SqlCommand>?)null),
                ("SELECT idAlmacen AS IdAlmacen, Nombre FROM almacenes ORDER BY Nombre", (Action<SqlCommand>?)null),
                ("SELECT * FROM Almacenes", (Action<SqlCommand>?)null),
                ("SELECT * FROM almacenes", (Action<SqlCommand>?)null)
            });

            var salida = new DataTable();
            salida.Columns.Add("IdAlmacen", typeof(int));
            salida.Columns.Add("Nombre", typeof(string));

            // A result with no columns, or one where no id or name column is recognized, gives an
            // empty table with the two columns.
            if (dtAlmacen.Columns.Count == 0)
                return salida;

            string idCol = BuscarColumna(dtAlmacen, "IdAlmacen", "idAlmacen", "Id", "id");
            string nombreCol = BuscarColumna(dtAlmacen, "Nombre", "DESCRIPCION", "Descripcion", "descripcion", "Almacen", "almacen");

            if (string.IsNullOrWhiteSpace(idCol) || string.IsNullOrWhiteSpace(nombreCol))
                return salida;

            // Rows with a null or non-integer id, or a blank name, are skipped.
            foreach (DataRow r in dtAlmacen.Rows)
            {
                if (r[idCol] == DBNull.Value)
                    continue;

                if (!int.TryParse(r[idCol].ToString(), out int idAlmacen))
                    continue;

                string nombre = r[nombreCol]?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(nombre))
                    continue;

                salida.Rows.Add(idAlmacen, nombre);
            }

            return salida.AsEnumerable()
                .OrderBy(r => r["Nombre"]?.ToString())
                .CopyToDataTableOrEmpty(salida);
        }

        /// <summary>
        /// Returns the actual name of the first column that matches any candidate without regard to
        /// case, or null when none matches. The order of the candidates sets the priority, so
        /// "Nombre" wins over "Descripcion".
        /// </summary>
        private static string BuscarColumna(DataTable dt, params string[] candidatos)
        {
            foreach (var candidato in candidatos)
            {
                var col = dt.Columns.Cast<DataColumn>()
                    .FirstOrDefault(x => string.Equals(x.ColumnName, candidato, StringComparison.OrdinalIgnoreCase));
                if (col != null)
                    return col.ColumnName;
            }
            return null;
        }

        private void CargarFormasPagoDesdeDB()
        {
            try
            {
                // Columns that may not exist in the table are checked first and replaced by
                // constants when absent, so the result always has the same six columns.
                string colCredito = ColumnaExiste("FormasPago", "CreditoClientes")
                    ? "ISNULL(CreditoClientes, 0)"
                    : "CAST(0 AS bit)";
                string colEfectivo = "CASE WHEN " + IxriZo.Cajas.FormasPagoFlags.ExprEsEfectivo("") + " THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END";
                string colClave = ColumnaExiste("FormasPago", "Clave")
                    ? "[Clave]"
                    : "IdFormaPago";
                // Clave is cast to text for the result, while the ORDER BY uses the raw column, or
                // IdFormaPago when Clave is absent.
                string colClaveJs = ColumnaExiste("FormasPago", "Clave")
                    ? "CAST([Clave] AS nvarchar(50))"
                    : "CAST(IdFormaPago AS nvarchar(50))";
                string colTicket = ColumnaExiste("FormasPago", "ImprimePagare")
                    ? "ISNULL(ImprimePagare, 0)"
                    : "CAST(0 AS bit)";

                string query =
                    $"SELECT IdFormaPago, Nombre, {colCredito} AS CreditoClientes, {colEfectivo} AS EsEfectivo, {colClaveJs} AS Clave, {colTicket} AS ImprimePagare " +
                    $"FROM FormasPago WHERE Activo = 1 ORDER BY {colClave}, Nombre";

                using (var conn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(query, conn))
                {
                    // Each call replaces dtFormasPago with a new table rather than adding rows to
                    // the old one.
                    dtFormasPago = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dtFormasPago);

                    if (EsCompra)
                        AcotarFormasPagoDeCompra();
                    else
                    {
                        // Venta: guardar el catalogo completo y acotar las que se ofrecen
                        // segun la tienda.
                        _dtFormasPagoCatalogo = dtFormasPago.Copy();
                        AcotarFormasPagoDeLaTienda();
                    }
                    // The combo is built only after filtering, so it shows just the methods that
                    // are offered.
                    CargarFormasPagoEnGrid();
                }
            }
            catch (Exception ex)
            {
                // Errors are recorded and shown to the user, and loading continues without an
                // updated combo.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.CargarFormasPagoDesdeDB", ex, null);
                XtraMessageBox.Show($"Error al cargar formas de pago: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Una COMPRA solo ofrece las formas que tienen sentido en una compra a proveedor;
        // las demas se quitan de la lista.
        private void AcotarFormasPagoDeCompra()
        {
            // Iterates backwards, so RemoveAt does not shift rows that have not been visited yet.
            // Only ids stored as int are tested; any other value keeps its row.
            for (int i = dtFormasPago.Rows.Count - 1; i >= 0; i--)
            {
                object raw = dtFormasPago.Rows[i]["IdFormaPago"];
                if (raw is int idFp && !FormasPagoFlags.SeOfreceAlCapturarCompra(idFp))
                    dtFormasPago.Rows.RemoveAt(i);
            }
        }

        // Acota la lista de formas a las que ofrece la tienda. El catalogo completo
        // ya quedo guardado en _dtFormasPagoCatalogo.
        private void AcotarFormasPagoDeLaTienda()
        {
            // Filters dtFormasPago itself by the IdFormaPago column; the saved catalog copy is not
            // touched.
            IxriZo.Cajas.FormasPagoOfrecidas.Acotar(dtFormasPago, "IdFormaPago");
        }
    }
}
