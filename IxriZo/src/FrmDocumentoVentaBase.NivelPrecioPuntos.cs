/*
 * Handles the sale screen's toolbar and shortcut actions, the customer's header labels, the
 * price-level selector and loyalty-point redemption. Choosing a customer triggers a chain: name
 * lookup, header labels, a reset of the price level to Auto, a reprice of the cart and the
 * customer's fixed discount. The selector and the handler for its changes share
 * `_nivelPrecioManual`, `_nivelDocumentoPendiente` and the `_cargandoNivelPrecio` guard, which
 * lets code move the selection without triggering a reprice. A point redemption is added as a
 * payment row in `dtPagos`, and a redemption already applied is saved first so it can be put back
 * if the new one is not applied.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Security;
using IxriZo.Recargas;
using IxriZo.Actualizacion;

namespace IxriZo
{
    /// <summary>
    /// Pantalla de Cotizar/Vender: editor de renglones y cobro de los documentos de venta.
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        private void bbF10AbreCajon_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                // The printer is resolved from the receipt-roll configuration. An empty or blank
                // name stops here with a warning and sends nothing.
                string impresora = IxriZo.Impresion.ImpresoraPorDocumento.DelTicketEnRollo();
                if (string.IsNullOrWhiteSpace(impresora))
                {
                    XtraMessageBox.Show(
                        "Esta caja no tiene impresora asignada al ticket de venta: ni al documento, " +
                        "ni a su papel, ni la de «Ticket». Asígnela en el menú Configurar sistema → Configurar impresoras.",
                        "Abrir cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The byte sequence is sent unchanged, as a raw print job named "Apertura de
                // cajón". A false return only shows a warning; exceptions are logged through
                // `ErroresUi` and shown with their message.
                byte[] secuencia = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
                bool ok = IxriZo.Restaurante.RawPrinterHelper.SendBytesToPrinter(impresora, secuencia, "Apertura de cajón", out _);
                if (!ok)
                {
                    XtraMessageBox.Show("No fue posible enviar el comando de apertura a la impresora.",
                        "Abrir cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.bbF10AbreCajon_ItemClick", ex);
                XtraMessageBox.Show("Error al abrir cajón: " + ex.Message,
                    "Abrir cajón", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void bbF11SuspenderVenta_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Suspending a sale saves it through `GuardarCotizacion` with its flag set to true. No
            // other step is taken here.
            GuardarCotizacion(true);
        }

        private void bbF12AltaArticulo_ItemClick(object sender, ItemClickEventArgs e)
        {
            using (var frm = new AltaRapidaArticuloFrm())
            {
                // The captured SKU is copied to the code box only when the dialog ends with OK and
                // the SKU is not blank. The box gets focus and a full selection in every case, so
                // the next scan or keystroke replaces its text.
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(frm.SkuCapturado))
                    {
                        txtArticuloCodigo.Text = frm.SkuCapturado;
                    }
                }

                txtArticuloCodigo.Focus();
                txtArticuloCodigo.SelectAll();
            }
        }

        private void bbInsertCobrar_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Sin panel de pagos no se cobra: se guarda el documento actual.
            if (!MostrarPagos) { GuardarDocumentoActual(); return; }

            if (!EntrarACobrar()) return;
            // Focus changes are queued with `BeginInvoke`, so they run after the current click or
            // key event has been handled. The simplified window has its own focus routine.
            if (_ventanaSimplificada) { BeginInvoke(new Action(EnfocarCobroSimplificado)); return; }
            BeginInvoke(new Action(() =>
            {
                if (!xtraTabPagePagos.PageVisible) return;
                gridControlPagos.Focus();
                if (gridViewPagos.RowCount > 0)
                {
                    // With no focused payment row (a negative handle), the first row, handle 0, is
                    // focused. The cursor is placed on the `FormaPago` column so the payment
                    // method can be picked straight away; nothing is focused inside an empty grid.
                    int handle = gridViewPagos.FocusedRowHandle >= 0 ? gridViewPagos.FocusedRowHandle : 0;
                    gridViewPagos.FocusedRowHandle = handle;
                    GridColumn formaPagoCol = gridViewPagos.Columns["FormaPago"];
                    if (formaPagoCol != null) gridViewPagos.FocusedColumn = formaPagoCol;
                }
            }));
        }

        private void bbAvPagPrimero_ItemClick(object sender, ItemClickEventArgs e)
        {
            SeleccionarPrimerArticulo();
        }

        private void bbRetPagUltimo_ItemClick(object sender, ItemClickEventArgs e)
        {
            SeleccionarUltimoArticulo();
        }

        private void bbDelBorrar_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Payment mode is left before the focused line is deleted, so the ticket is not
            // changed while it is being charged.
            SalirDelCobroPorCambioDelTicket();
            EliminarLineaDetalleEnfocada();
        }

        private void barButtonItem2_ItemClick(object sender, ItemClickEventArgs e)
        {
            AplicarPagoConTerminalGuiado();
        }

        // Salida del formulario (incluida la X): liberar el scanner serie para que no quede
        // el puerto COM tomado al volver al menú.
        private void VentasFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CerrarEscanerSerial();
        }

        private bool ProcedimientoExiste(string nombre, SqlTransaction trx)
        {
            // `OBJECT_ID` with type 'P' returns NULL unless a stored procedure by that name
            // exists, so the query yields 1 or 0. The name is prefixed with "dbo.". The command
            // runs on the given transaction's connection, so `trx` must be open and not null.
            using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@sp, 'P') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx))
            {
                cmd.Parameters.AddWithValue("@sp", "dbo." + nombre);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        private void btnBuscarCliente_Click(object sender, EventArgs e)
        {
            MostrarBuscadorClientes();
        }

        protected virtual void AsignarClienteSeleccionado(int clienteId)
        {
            // Ids of 0 or below are ignored and leave the current customer unchanged. A blank
            // name, or any error in the lookup, shows "PUBLICO EN GENERAL" and the rest of the
            // chain still runs.
            if (clienteId <= 0) return;
            _clienteIdSeleccionado = clienteId;
            try
            {
                using (SqlConnection connection = SqlConnectionFactory.OpenNew("AsignarClienteSeleccionado", @"C:\ixrizo-inst\IxriZo\VentasFrm.cs"))
                using (SqlCommand command = new SqlCommand("SELECT TOP 1 ISNULL(Nombre, '') FROM Clientes WHERE IdCliente = @id", connection))
                {
                    command.Parameters.AddWithValue("@id", clienteId);
                    string nombre = command.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                    txtClienteNombre.Text = string.IsNullOrWhiteSpace(nombre) ? "PUBLICO EN GENERAL" : nombre;
                }
            }
            catch
            {
                txtClienteNombre.Text = "PUBLICO EN GENERAL";
            }
            MostrarListaPrecioCliente(clienteId);
            MostrarSaldoMonederoCliente(clienteId);
            MostrarPuntosCliente(clienteId);
            MostrarConvenioCliente();
            // The level is reset to Auto before `RepreciarCarrito`, so the reprice runs with the
            // selector on Auto rather than on a level chosen while a previous customer was
            // selected. The fixed discount is applied last, after the reprice.
            ResetNivelPrecioAuto();
            RepreciarCarrito();
            AplicarDescuentoFijoCliente();
            txtArticuloCodigo.Focus();
        }

        // Aplica el convenio general del cliente como descuento global, limitado al techo de la política vigente.
        private void AplicarDescuentoFijoCliente()
        {
            // Purchase documents never get a customer discount.
            if (txtDescuentoGeneral == null || EsCompra) return;
            try
            {
                AsegurarDatosComercialesCliente();
                // The agreement percentage is clamped to 0–100 and then capped by the policy
                // ceiling, when there is one. For example, 150 becomes 100, and with a ceiling of
                // 20 it ends at 20; a missing value gives 0.
                decimal convenio = _convenioGeneral.HasValue
                    ? Math.Min(100m, Math.Max(0m, _convenioGeneral.Value))
                    : 0m;
                decimal? techo = IxriZo.Ventas.DescuentoPoliticaConfig.Vigente.TechoEfectivo(null);
                if (techo.HasValue && convenio > techo.Value) convenio = techo.Value;

                // When `TieneConvenioCliente` is true, the global discount is set to zero
                // regardless of the computed percentage.
                if (TieneConvenioCliente) convenio = 0m;

                _descuentoGlobalAutorizado = convenio > 0m;
                _pctDescuentoGlobalAutorizado = convenio;
                // Formatted with the invariant culture and at most two decimals, so 12.5 shows as
                // "12.5" and 10 shows as "10". A failure is only logged at debug level and the
                // discount box keeps its value.
                txtDescuentoGeneral.Text = convenio.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                ActualizarTotales();
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm.AplicarDescuentoFijoCliente] {ex.Message}");
            }
        }

        private void InicializarEtiquetaListaPrecio()
        {
            // Every header label is created hidden at a fixed position in `panelHeader`. The
            // `Mostrar*` methods fill in their text and visibility later.
            _lblListaPrecioCliente = new LabelControl
            {
                Location = new Point(620, 84),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(275, 18),
                Visible = false
            };
            // The quotes-only banner is added only when that box mode is active and the document
            // is not a purchase. It is brought to the front so the other header controls do not
            // hide it.
            if (IxriZo.Ventas.CajaSoloCotizacionesConfig.Activa && !EsCompra)
            {
                var lblModo = new LabelControl
                {
                    Location = new Point(8, 4),
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Size = new Size(560, 18),
                    Text = Core.Ventas.CajaSoloCotizaciones.Aviso(true)
                };
                lblModo.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.Naranja;
                lblModo.Appearance.Font = new Font("Tahoma", 8f, FontStyle.Bold);
                panelHeader.Controls.Add(lblModo);
                lblModo.BringToFront();
            }
            _lblListaPrecioCliente.Appearance.ForeColor = Color.DarkGreen;
            _lblListaPrecioCliente.Appearance.Font = new Font("Tahoma", 8f, FontStyle.Bold);
            panelHeader.Controls.Add(_lblListaPrecioCliente);

            _lblSaldoMonederoCliente = new LabelControl
            {
                Location = new Point(384, 102),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(230, 18),
                Visible = false
            };
            _lblSaldoMonederoCliente.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.AzulFuerte;
            _lblSaldoMonederoCliente.Appearance.Font = new Font("Tahoma", 8f, FontStyle.Bold);
            panelHeader.Controls.Add(_lblSaldoMonederoCliente);

            _lblAvisoOferta = new LabelControl
            {
                Location = new Point(635, 102),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(300, 18),
                Visible = false
            };
            _lblAvisoOferta.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.Exito;
            _lblAvisoOferta.Appearance.Font = new Font("Tahoma", 8f, FontStyle.Bold);
            panelHeader.Controls.Add(_lblAvisoOferta);

            _lblPuntosCliente = new LabelControl
            {
                Location = new Point(384, 84),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(230, 18),
                Visible = false
            };
            _lblPuntosCliente.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.Naranja;
            _lblPuntosCliente.Appearance.Font = new Font("Tahoma", 8f, FontStyle.Bold);
            panelHeader.Controls.Add(_lblPuntosCliente);

            _lblConvenioCliente = new LabelControl
            {
                Location = new Point(941, 102),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size = new Size(300, 18),
                Visible = false
            };
            _lblConvenioCliente.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.AzulFuerte;
            _lblConvenioCliente.Appearance.Font = new Font("Tahoma", 8f, FontStyle.Bold);
            panelHeader.Controls.Add(_lblConvenioCliente);
        }

        private void InicializarSelectorNivelPrecio()
        {
            if (cmbPrecio == null) return;

            // While `_cargandoNivelPrecio` is set, `CmbPrecioNivel_Changed` returns at once, so
            // filling and preselecting the list does not reprice the cart. The `finally` clears
            // the flag even if loading throws.
            _cargandoNivelPrecio = true;
            try
            {
                if (lblPrecio != null) lblPrecio.Text = "Nivel:";

                int max = 1;
                if (!EsCompra)
                {
                    // Purchases always get a single level. If the service throws or returns less
                    // than 1, the maximum falls back to 1.
                    try { max = _precioService.MaxNivelDisponible(); }
                    catch { max = 1; }
                }
                if (max < 1) max = 1;

                cmbPrecio.Properties.Items.Clear();
                cmbPrecio.Properties.Items.Add(NivelAutoTexto);
                // Index 0 is always the Auto entry and index i is level i, written as text. For
                // example, a maximum of 3 gives [Auto, "1", "2", "3"]. Lookups elsewhere match
                // levels by this text.
                for (int i = 1; i <= max; i++) cmbPrecio.Properties.Items.Add(i.ToString());

                cmbPrecio.SelectedIndex = 0;
                _nivelPrecioManual = null;

                // Documento recargado: restaurar el nivel con el que se capturó; si ya no existe, queda en Auto.
                if (_nivelDocumentoPendiente.HasValue && !EsCompra)
                {
                    // This consumes the pending level stored by `RestaurarNivelPrecioDocumento`
                    // when the list was still empty. The pending value is cleared whether or not
                    // the level still exists.
                    int idx = cmbPrecio.Properties.Items.IndexOf(_nivelDocumentoPendiente.Value.ToString());
                    if (idx >= 0)
                    {
                        cmbPrecio.SelectedIndex = idx;
                        _nivelPrecioManual = _nivelDocumentoPendiente.Value;
                    }
                    else
                    {
                        AppLogger.Warn($"[NivelPrecio] El documento recargado se capturó a nivel {_nivelDocumentoPendiente.Value}, " +
                            "que ya no existe en el catálogo de precios; el selector queda en Auto.");
                    }
                    _nivelDocumentoPendiente = null;
                }

                // Unsubscribing before subscribing keeps one handler attached even when this
                // method runs more than once.
                cmbPrecio.SelectedIndexChanged -= CmbPrecioNivel_Changed;
                cmbPrecio.SelectedIndexChanged += CmbPrecioNivel_Changed;
                if (lblPrecio != null) lblPrecio.Visible = !EsCompra;
                cmbPrecio.Visible = !EsCompra;
            }
            finally
            {
                _cargandoNivelPrecio = false;
            }
        }

        private void CmbPrecioNivel_Changed(object sender, EventArgs e)
        {
            if (_cargandoNivelPrecio) return;
            string manual = cmbPrecio.SelectedItem?.ToString() ?? NivelAutoTexto;
            // Only a positive integer becomes a manual level; the Auto text or anything that does
            // not parse gives null. For example, selecting "2" sets 2 and then reprices the cart.
            _nivelPrecioManual = int.TryParse(manual, out int n) && n > 0 ? n : (int?)null;
            RepreciarCarrito();
            txtArticuloCodigo.Focus();
        }

        private void ResetNivelPrecioAuto()
        {
            _nivelPrecioManual = null;
            _nivelDocumentoPendiente = null;
            if (cmbPrecio == null) return;
            // The guard keeps the switch back to index 0 from firing the change handler. Both the
            // manual and the pending level are cleared even when there is no combo.
            _cargandoNivelPrecio = true;
            try
            {
                if (cmbPrecio.Properties.Items.Count > 0) cmbPrecio.SelectedIndex = 0;
            }
            finally
            {
                _cargandoNivelPrecio = false;
            }
        }

        /// <summary>Nivel de precio guardado en la tabla del documento; null si la venta se
        /// capturó en Auto (o el documento/columna ya no existe).</summary>
        private static int? ObtenerNivelPrecioDocumento(string tabla, string columnaId, int id)
        {
            try
            {
                // When the table has no `NivelPrecio` column, the result is null, the same as
                // Auto.
                if (!ColumnaExiste(tabla, "NivelPrecio")) return null;
                using (var connection = SqlConnectionFactory.OpenNew("ObtenerNivelPrecioDocumento", @"C:\ixrizo-inst\IxriZo\VentasFrm.cs"))
                using (var command = new SqlCommand($"SELECT NivelPrecio FROM dbo.[{tabla.Replace("]", "]]")}] WHERE [{columnaId.Replace("]", "]]")}] = @Id", connection))
                {
                    command.Parameters.AddWithValue("@Id", id);
                    object valor = command.ExecuteScalar();
                    return (valor == null || valor == DBNull.Value) ? null : Convert.ToInt32(valor);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FrmDocumentoVentaBase] {ex.Message}");
                return null;
            }
        }

        /// <summary>Deja el selector en el nivel con el que se capturó el documento recargado.
        /// Sin catálogo cargado todavía la intención queda pendiente y se aplica al repoblar
        /// las opciones; si el nivel no existe hoy, queda en Auto.</summary>
        private void RestaurarNivelPrecioDocumento(int? nivel, string documento)
        {
            _nivelDocumentoPendiente = null;
            // A null or non-positive level means the document was captured in Auto.
            if (!nivel.HasValue || nivel.Value <= 0)
            {
                ResetNivelPrecioAuto();
                return;
            }
            // When the options are not loaded yet, the level is applied as manual at once and also
            // kept as pending. `InicializarSelectorNivelPrecio` then selects it, or drops it if
            // the level no longer exists.
            if (cmbPrecio == null || cmbPrecio.Properties.Items.Count == 0)
            {
                _nivelPrecioManual = nivel.Value;
                _nivelDocumentoPendiente = nivel.Value;
                return;
            }

            _cargandoNivelPrecio = true;
            try
            {
                // The level is matched by its text in the list. If it is missing, the selector
                // returns to Auto and a warning names the document. The guard prevents a reprice
                // here.
                int idx = cmbPrecio.Properties.Items.IndexOf(nivel.Value.ToString());
                if (idx >= 0)
                {
                    cmbPrecio.SelectedIndex = idx;
                    _nivelPrecioManual = nivel.Value;
                }
                else
                {
                    _nivelPrecioManual = null;
                    if (cmbPrecio.Properties.Items.Count > 0) cmbPrecio.SelectedIndex = 0;
                    AppLogger.Warn($"[NivelPrecio] {documento} se capturó a nivel {nivel.Value}, que ya no existe " +
                        "en el catálogo de precios; el selector queda en Auto.");
                }
            }
            finally
            {
                _cargandoNivelPrecio = false;
            }
        }

        private void MostrarPuntosCliente(int idCliente)
        {
            if (_lblPuntosCliente == null) return;
            try
            {
                // The points label shows only when the points system is enabled and this customer
                // can redeem. Any error hides it and is logged at debug level.
                if (!Clientes.PuntosClientesService.Habilitado() || !Clientes.PuntosClientesService.ClienteCanjea(idCliente))
                {
                    _lblPuntosCliente.Visible = false; return;
                }
                decimal puntos = Clientes.PuntosClientesService.ObtenerSaldo(idCliente);
                decimal pesos = Clientes.PuntosClientesService.PuntosAPesos(puntos);
                // Points are shown with no decimals and their value in pesos with two decimals.
                _lblPuntosCliente.Text = $"★ Puntos: {puntos:N0}  (≈ ${pesos:N2})   [Ctrl+P canjear]";
                _lblPuntosCliente.Visible = true;
            }
            catch (Exception ex)
            {
                _lblPuntosCliente.Visible = false;
                AppLogger.Debug($"[Puntos.Etiqueta] cliente {idCliente}: {ex.Message}");
            }
        }

        private int ObtenerIdFormaPagoPuntos()
        {
            // The id is read again from the service on every call and stored in
            // `_idFormaPagoPuntos`. A value of 0 or below means no payment method is marked for
            // points.
            _idFormaPagoPuntos = Clientes.PuntosClientesService.IdFormaPagoPuntos();
            return _idFormaPagoPuntos;
        }

        private void CanjearPuntosDesdeAtajo()
        {
            if (!Clientes.PuntosClientesService.Habilitado())
            {
                XtraMessageBox.Show("El sistema de puntos no está habilitado.", "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int idForma = ObtenerIdFormaPagoPuntos();
            // When a points payment method exists but is not offered at this box,
            // `SeOfreceOAvisar` takes care of telling the user and the redemption stops.
            if (idForma > 0 && !Cajas.FormasPagoOfrecidas.SeOfreceOAvisar(this, idForma))
                return;
            if (!Clientes.PuntosClientesService.ClienteCanjea(_clienteIdSeleccionado))
            {
                XtraMessageBox.Show("Seleccione un cliente registrado para canjear puntos.", "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Canjear puntos requiere el permiso o la autorización de un supervisor.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_PUNTOS_CANJE", "Canjear puntos de lealtad"))
                return;
            decimal saldo = Clientes.PuntosClientesService.ObtenerSaldo(_clienteIdSeleccionado);
            decimal minimo = Clientes.PuntosClientesService.MinimoCanje();
            // The check on `saldo <= 0` also stops a zero balance when the minimum is 0.
            if (saldo < minimo || saldo <= 0)
            {
                XtraMessageBox.Show($"El cliente no tiene puntos suficientes para canjear (mínimo {minimo:N0}, disponible {saldo:N0}).",
                    "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A sale with no positive total cannot take a redemption.
            decimal totalVenta = CalculateSaleTotals().Total;
            if (totalVenta <= 0)
            {
                XtraMessageBox.Show("Agregue artículos a la venta antes de canjear puntos.", "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Si ya hay un canje aplicado, se quita antes de recalcular el total.
            var canjePrevio = new System.Collections.Generic.List<object[]>();
            // Rows of a redemption already applied are copied as value arrays before they are
            // removed, so every exit below that does not apply a new redemption can add them back.
            foreach (DataRow r in dtPagos.Rows)
                if (r.RowState != DataRowState.Deleted && r["IdFormaPago"] != DBNull.Value
                    && Clientes.PuntosClientesService.EsFormaPorPuntos(Convert.ToInt32(r["IdFormaPago"])))
                    canjePrevio.Add(r.ItemArray);
            QuitarCanjePuntosPrevio();
            // The total is read again after the old points row has been removed, and this new
            // total is what `MaximoCanjeable` receives.
            totalVenta = CalculateSaleTotals().Total;

            // La forma y el valor del punto salen de la forma de pago marcada «Por puntos».
            int idFormaCanje = ObtenerIdFormaPagoPuntos();
            decimal? valorPunto = idFormaCanje > 0 ? Clientes.PuntosClientesService.ValorCanjeDeForma(idFormaCanje) : (decimal?)null;
            // Both a missing points payment method and a missing point value stop the process with
            // separate guidance, and the previous redemption is restored.
            if (idFormaCanje <= 0 || !valorPunto.HasValue)
            {
                XtraMessageBox.Show(idFormaCanje <= 0
                    ? "No hay ninguna forma de pago marcada «Por puntos».\n\nMárquela en Catálogos → Formas de pago y capture cuánto vale un punto."
                    : "La forma de pago «Por puntos» no tiene capturado cuánto vale un punto.\n\nCaptúrelo en Catálogos → Formas de pago → «Valor del punto al canjear».",
                    "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RestaurarCanjePuntosPrevio(canjePrevio);
                return;
            }
            decimal valorPuntoEf = valorPunto.Value;

            // The limit comes from the balance, the sale total, the point value and the minimum. A
            // result of 0 or below means the sale cannot take even the minimum, and the previous
            // redemption is put back.
            decimal maxPuntos = Core.Clientes.PuntosCalculo.MaximoCanjeable(saldo, totalVenta, valorPuntoEf, minimo);
            if (maxPuntos <= 0)
            {
                XtraMessageBox.Show($"El total de la venta no alcanza para canjear el mínimo ({minimo:N0} puntos).",
                    "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RestaurarCanjePuntosPrevio(canjePrevio);
                return;
            }

            // Cancelling the dialog, or entering an amount it rejects, restores the previous
            // redemption.
            if (!PedirPuntosACanjear(saldo, minimo, maxPuntos, valorPuntoEf, out decimal puntosCanjear)) { RestaurarCanjePuntosPrevio(canjePrevio); return; }

            decimal pesos = Core.Clientes.PuntosCalculo.PuntosAPesos(puntosCanjear, valorPuntoEf);

            var row = dtPagos.NewRow();
            row["IdFormaPago"] = idFormaCanje;
            // The row takes the payment method's catalog name, or "Puntos" when there is none.
            // `RecargaEmidaOk` is set to false for this row.
            row["FormaPago"] = IxriZo.Cajas.FormasPagoFlags.De(idFormaCanje)?.Nombre ?? "Puntos";
            row["Monto"] = pesos;
            row["RecargaEmidaOk"] = false;
            dtPagos.Rows.Add(row);
            // The redemption counters are rebuilt from the payment rows before the totals are
            // refreshed.
            RecalcularCanjeDesdePagos();
            ActualizarTotales();
            XtraMessageBox.Show($"Canje aplicado: {puntosCanjear:N0} puntos = ${pesos:N2}.", "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Quita del carrito de pagos la línea de puntos que hubiera aplicada antes de capturar una
        // nueva cantidad, para no encoger el máximo del canje con un valor que se reemplaza.
        private void QuitarCanjePuntosPrevio()
        {
            // The loop runs backwards because `RemoveAt` shifts the rows that follow. Deleted rows
            // are skipped, and a null `IdFormaPago` is checked as 0.
            for (int i = dtPagos.Rows.Count - 1; i >= 0; i--)
            {
                var row = dtPagos.Rows[i];
                if (row.RowState == DataRowState.Deleted) continue;
                int idRow = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                if (Clientes.PuntosClientesService.EsFormaPorPuntos(idRow))
                    dtPagos.Rows.RemoveAt(i);
            }
            // The redemption counters are set to zero here. They are rebuilt only when a row is
            // added again through `RecalcularCanjeDesdePagos`.
            _puntosCanjeadosCantidad = 0m;
            _puntosCanjeadosPesos = 0m;
        }

        // Vuelve a poner las líneas de puntos que había antes cuando no se aplica un canje nuevo.
        private void RestaurarCanjePuntosPrevio(System.Collections.Generic.List<object[]> previos)
        {
            if (previos == null || previos.Count == 0) return;
            // Each saved array is added back as a new row. The counters and totals are then
            // recalculated from the restored rows.
            foreach (object[] valores in previos) dtPagos.Rows.Add(valores);
            RecalcularCanjeDesdePagos();
            ActualizarTotales();
        }

        private bool PedirPuntosACanjear(decimal saldo, decimal minimo, decimal maxPuntos, decimal valorPunto, out decimal puntos)
        {
            puntos = 0m;
            using (var frm = new XtraForm
            {
                Text = "Canjear Puntos", Size = new Size(420, 220), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
            })
            {
                var lblInfo = new LabelControl { Location = new Point(16, 14), AutoSizeMode = LabelAutoSizeMode.None, Width = 380, Height = 16,
                    Text = $"Disponible: {saldo:N0} pts · Mínimo: {minimo:N0} · Máx aplicable: {maxPuntos:N0}" };
                var lblLbl = new LabelControl { Text = "Puntos a canjear:", Location = new Point(16, 50), AutoSizeMode = LabelAutoSizeMode.None, Width = 110 };
                // The spinner starts at the largest allowed amount, accepts only whole numbers and
                // is limited to 0 through `maxPuntos`.
                var spnP = new SpinEdit { Location = new Point(130, 47), Width = 130, EditValue = maxPuntos };
                spnP.Properties.MinValue = 0; spnP.Properties.MaxValue = maxPuntos; spnP.Properties.IsFloatValue = false; spnP.Properties.EditMask = "n0";
                var lblEq = new LabelControl { Location = new Point(16, 84), AutoSizeMode = LabelAutoSizeMode.None, Width = 380, Height = 16 };
                lblEq.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.Exito;
                // The peso equivalent is worked out again on every change and once at start, so
                // the label is filled before the dialog opens.
                void Act() => lblEq.Text = $"Equivale a: ${IxriZo.Core.Clientes.PuntosCalculo.PuntosAPesos(spnP.Value, valorPunto):N2}";
                spnP.EditValueChanged += (_, __) => Act(); Act();
                var btnOk = new SimpleButton { Text = "Canjear", Location = new Point(130, 130), Width = 130, Height = 30, DialogResult = DialogResult.OK };
                var btnCn = new SimpleButton { Text = "Cancelar", Location = new Point(270, 130), Width = 120, Height = 30, DialogResult = DialogResult.Cancel };
                frm.Controls.AddRange(new Control[] { lblInfo, lblLbl, spnP, lblEq, btnOk, btnCn });
                frm.AcceptButton = btnOk; frm.CancelButton = btnCn;
                if (frm.ShowDialog(this) != DialogResult.OK) return false;
                // Values below the minimum are rejected with a warning and return false. Values
                // above the maximum are trimmed to the maximum. For example, with a minimum of 100
                // and a maximum of 350, entering 50 is rejected and entering 400 becomes 350. True
                // comes back only for a positive amount.
                puntos = spnP.EditValue == null ? 0m : Convert.ToDecimal(spnP.EditValue);
                if (puntos < minimo) { XtraMessageBox.Show($"Debe canjear al menos {minimo:N0} puntos.", "Puntos", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                if (puntos > maxPuntos) puntos = maxPuntos;
                return puntos > 0;
            }
        }
    }
}
