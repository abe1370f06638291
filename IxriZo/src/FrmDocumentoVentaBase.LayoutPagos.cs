/*
 * Part of the sales and purchase document form that handles the payment section and the warehouse
 * picking slip. Saving a sale can print a picking slip from the detail rows; the lines are ordered
 * by warehouse route when one exists, and configuration keys decide whether it prints by itself,
 * is offered after payment, or is asked about first. Once the form handle exists, a payment
 * keyboard controller and tab-change handlers are hooked up, and they are removed when the form
 * closes. The payment panel is built once, as a touch or classic layout, with a denomination pad,
 * a pay button and a payment-method code box that is only active on the payments tab.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraBars;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraEditors.Repository;
using IxriZo.Clientes;
using IxriZo.Recargas;
using IxriZo.Dispositivos;
using Dapper;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Returns the trimmed note on OK, even when it is empty, so an empty string clears the
        /// note while null means the user cancelled and the caller should keep the current note.
        /// </summary>
        private string? PedirObservacion(string descripcion, string actual)
        {
            using (var dlg = new XtraForm
            {
                Text = "Observación de la partida",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(520, 200),
            })
            {
                var titulo = new LabelControl { Left = 14, Top = 14, Width = 490, AutoSizeMode = LabelAutoSizeMode.Vertical };
                titulo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
                // A blank description falls back to a generic caption so the dialog never shows an
                // empty title.
                titulo.Text = string.IsNullOrWhiteSpace(descripcion) ? "Partida seleccionada" : descripcion;

                var memo = new MemoEdit { Left = 14, Top = 46, Width = 490, Height = 90, Text = actual };
                // Notes are capped at 300 characters in the editor itself.
                memo.Properties.MaxLength = 300;
                memo.Properties.NullValuePrompt = "la condición con la que se vende: «sin garantía», «pedido especial», «se entrega el jueves»…";

                var nota = new LabelControl { Left = 14, Top = 142, Width = 340, AutoSizeMode = LabelAutoSizeMode.Vertical };
                nota.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
                nota.Appearance.ForeColor = Color.FromArgb(110, 110, 110);
                nota.Text = "Se imprime debajo de esta partida y queda guardada con el documento.";

                var btnAceptar = new SimpleButton { Text = "Aceptar", Left = 320, Top = 160, Width = 90 };
                btnAceptar.DialogResult = DialogResult.OK;
                var btnCancelar = new SimpleButton { Text = "Cancelar", Left = 414, Top = 160, Width = 90 };
                btnCancelar.DialogResult = DialogResult.Cancel;

                dlg.Controls.AddRange(new Control[] { titulo, memo, nota, btnAceptar, btnCancelar });
                // With no accept button, Enter inside the multi-line memo is not taken as OK, so
                // the dialog only closes with OK through the Aceptar button.
                dlg.AcceptButton = null;
                dlg.CancelButton = btnCancelar;

                // memo.Text is coalesced before Trim so a null editor value becomes an empty note
                // rather than an exception.
                return dlg.ShowDialog(this) == DialogResult.OK ? (memo.Text ?? string.Empty).Trim() : null;
            }
        }

        // -----------------------------------------------------------------------
        // Orden de surtimiento (POS_ORDEN_SURTIMIENTO)
        //
        // Es la papeleta que se imprime para juntar la mercancía en la bodega.
        //
        // Claves en POS_Config:
        //   POS_ORDEN_SURTIMIENTO          TRUE → ofrecer/imprimir la orden al guardar
        //   POS_ORDEN_SURTIMIENTO_AL_GUARDAR
        //     TRUE  → imprime sola al guardar
        //     FALSE → pregunta antes de imprimir
        // -----------------------------------------------------------------------
        private void OfrecerOrdenDeSurtimiento(string folio)
        {
            // Any failure while building or offering the slip is only logged at debug level, so a
            // printing problem never interrupts the save that called this.
            try
            {
                // A una compra no se le imprime orden de surtimiento.
                if (EsCompra) return;

                // The feature is off unless the key is explicitly set; a missing or blank value
                // reads as false.
                if (!LeerBoolConfig(ClaveOrdenSurtimiento, porOmision: false)) return;

                // porRecorrido reports whether a warehouse route was available and is passed
                // through so the slip can say how its lines were ordered.
                var lineas = ArmarLineasSurtidoDeLaVenta(out bool porRecorrido);
                if (lineas.Count == 0) return;   // todo eran servicios y no hay nada que juntar

                // With automatic printing off, the slip is first handed to the after-payment
                // offer; a true result means that offer now owns the print (with failures shown to
                // the user) and this method stops here.
                if (!LeerBoolConfig(ClaveOrdenSurtimientoAlGuardar, porOmision: false))
                {
                    // Si la impresión se ofrece después del cobro, ahí se avisa si no imprime;
                    // si no, se pregunta ahora.
                    if (OfrecerDespuesDelCobro(
                            IxriZo.Core.Ventas.DespuesDelCobro.Accion.OrdenSurtido,
                            $"Imprimir la orden de surtimiento ({lineas.Count} renglón(es) para juntar de la bodega)",
                            () => ImprimirOrdenDeSurtimiento(folio, lineas, porRecorrido,
                                avisarSiFalla: true)))
                        return;

                    var q = XtraMessageBox.Show(
                        "¿Imprimir la orden de surtimiento del documento " + folio + "?" +
                        Environment.NewLine + Environment.NewLine +
                        $"{lineas.Count} renglón(es) para juntar de la bodega. El papel no lleva " +
                        "importes: es para quien recorre los pasillos.",
                        "Orden de surtimiento",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Only an explicit Yes continues; No or closing the box skips the slip.
                    if (q != DialogResult.Yes) return;
                }

                // When the user chose to print, a failure is shown in a message box; when printing
                // is automatic, the failure is only logged so an unattended save isn't blocked by
                // a dialog.
                ImprimirOrdenDeSurtimiento(folio,
                    lineas, porRecorrido,
                    avisarSiFalla: !LeerBoolConfig(ClaveOrdenSurtimientoAlGuardar, porOmision: false));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm.OfrecerOrdenDeSurtimiento] " + ex.Message);
            }
        }

        /// <summary>
        /// Prints through ListaSurtidoPrintService using the trimmed customer name and the selected
        /// warehouse; the error text it returns is either shown or logged depending on
        /// avisarSiFalla.
        /// </summary>
        private void ImprimirOrdenDeSurtimiento(string folio,
            System.Collections.Generic.List<IxriZo.Core.Impresion.LineaSurtido> lineas,
            bool porRecorrido, bool avisarSiFalla)
        {
            string cliente = (txtClienteNombre?.Text ?? string.Empty).Trim();
            bool ok = new IxriZo.Impresion.ListaSurtidoPrintService()
                .ImprimirDeVenta(folio, cliente, ObtenerIdAlmacenSeleccionado(), lineas,
                    porRecorrido, out string error);

            if (!ok && avisarSiFalla)
                XtraMessageBox.Show(
                    "No se pudo imprimir la orden de surtimiento: " + error,
                    "Orden de surtimiento",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (!ok)
                IxriZo.Helpers.AppLogger.Warn("[OrdenSurtimiento] " + error);
        }

        /// <summary>
        /// Arma las líneas de la papeleta desde lo capturado en dtDetalle.
        /// Si hay recorrido configurado, se ordenan por ubicación en la bodega.
        /// </summary>
        private System.Collections.Generic.List<IxriZo.Core.Impresion.LineaSurtido> ArmarLineasSurtidoDeLaVenta(
            out bool porRecorrido)
        {
            // porRecorrido is reset first so every early return reports that no route was used.
            porRecorrido = false;
            var salida = new System.Collections.Generic.List<IxriZo.Core.Impresion.LineaSurtido>();
            if (dtDetalle == null || dtDetalle.Rows.Count == 0) return salida;

            // Recorrido de la bodega por artículo; sin recorrido se conserva el orden de captura.
            System.Collections.Generic.Dictionary<int, (int Orden, string Ubicacion)> ubic;
            try
            {
                // Maps article id to its position in the pick route and its location label; if the
                // lookup throws, an empty map is used and the slip keeps capture order.
                ubic = IxriZo.Inventario.UbicacionesService.RecorridoPorArticulo(ObtenerIdAlmacenSeleccionado());
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[VentasFrm.ArmarLineasSurtido] " + ex.Message);
                ubic = new System.Collections.Generic.Dictionary<int, (int, string)>();
            }

            // (orden, consecutivo, línea): lo que no tiene ubicación va al
            // final, en el orden en que se capturó.
            var ordenadas = new System.Collections.Generic.List<(int Orden, int Consecutivo, IxriZo.Core.Impresion.LineaSurtido L)>();
            // Capture sequence number used as a tie-breaker, because List.Sort is not stable and
            // would otherwise shuffle lines that share a route position.
            int consecutivo = 0;
            foreach (System.Data.DataRow row in dtDetalle.Rows)
            {
                // Deleted rows are skipped because reading their current values throws.
                if (row.RowState == System.Data.DataRowState.Deleted) continue;

                decimal cant = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                // Null and zero or negative quantities are left off the slip.
                if (cant <= 0m) continue;

                // The article id is optional: if the column is missing or null the id is 0, which
                // never matches a route entry.
                int artId = row.Table.Columns.Contains("ArticuloId") && row["ArticuloId"] != DBNull.Value
                    ? Convert.ToInt32(row["ArticuloId"]) : 0;

                string ubicacion = artId > 0 && ubic.TryGetValue(artId, out var u) ? u.Ubicacion : string.Empty;
                // Lines without a route position get int.MaxValue so they sort after every routed
                // line.
                int    orden     = artId > 0 && ubic.TryGetValue(artId, out var u2) ? u2.Orden : int.MaxValue;

                string sku  = row.Table.Columns.Contains("SKU") && row["SKU"] != DBNull.Value
                    ? (row["SKU"]?.ToString() ?? string.Empty) : string.Empty;
                string desc = row.Table.Columns.Contains("Descripcion") && row["Descripcion"] != DBNull.Value
                    ? (row["Descripcion"]?.ToString() ?? string.Empty) : string.Empty;

                ordenadas.Add((orden, consecutivo++,
                    new IxriZo.Core.Impresion.LineaSurtido(ubicacion, sku, desc, cant, cant)));
            }

            // Route ordering is used whenever the map has any entry, even if none of the sale's
            // articles matched it. Example: A at position 2, B unrouted, C at position 1 prints as
            // C, A, B.
            porRecorrido = ubic.Count > 0;
            if (porRecorrido)
            {
                ordenadas.Sort((a, b) => a.Orden != b.Orden
                    ? a.Orden.CompareTo(b.Orden)
                    : a.Consecutivo.CompareTo(b.Consecutivo));
            }

            foreach (var o in ordenadas) salida.Add(o.L);
            return salida;
        }

        /// <summary>
        /// Blank or missing values and any lookup exception give the default; otherwise only TRUE,
        /// SI (any case) or 1 count as true, and every other text reads as false.
        /// </summary>
        private static bool LeerBoolConfig(string clave, bool porOmision)
        {
            try
            {
                string v = (new IxriZo.Configuracion.ConfigService().Get(clave) ?? string.Empty).Trim();
                if (v.Length == 0) return porOmision;
                return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1"
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch { return porOmision; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // The controller is set up after the base call so the handle and designer controls
            // already exist; the flag inside makes repeated handle creation harmless.
            base.OnHandleCreated(e);
            InicializarPagoKeyboardController();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Only the two handlers added in InicializarPagoKeyboardController are detached here,
            // and the flag is cleared so a later initialization would subscribe them again.
            if (_pagoKeyboardControllerInicializado)
            {
                this.KeyDown -= FrmDocumentoVentaBase_PagoKeyboard_KeyDown;
                xtraTabControl1.SelectedPageChanged -= XtraTabControl1_SelectedPageChanged;
                _pagoKeyboardControllerInicializado = false;
            }

            // Closing the customer display is best effort; any exception is swallowed so the form
            // can still close.
            try { IxriZo.Dispositivos.VisorClienteService.Cerrar(); } catch { }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Runs once per form instance, guarded by _pagoKeyboardControllerInicializado.
        /// </summary>
        private void InicializarPagoKeyboardController()
        {
            if (_pagoKeyboardControllerInicializado)
            {
                return;
            }

            // El gridViewPagos y txtMontoPago existen tras InitializeComponent.
            _pagoKeyboardController = new IxriZo.Pagos.PagoKeyboardController(
                gridViewPagos,
                txtMontoPago,
                () => CalculateSaleTotals().Total,
                () => btnAplicarPago.PerformClick()
            );

            // The controller gets the payments grid, the amount box, a function that recomputes
            // the sale total when called, and an action that clicks the apply-payment button.
            this.KeyDown += FrmDocumentoVentaBase_PagoKeyboard_KeyDown;
            xtraTabControl1.SelectedPageChanged += XtraTabControl1_SelectedPageChanged;

            _pagoKeyboardControllerInicializado = true;
        }

        /// <summary>
        /// Form-level handler for payment shortcuts; each guard below hands the key back to normal
        /// processing, and only a key the controller reports as handled is consumed.
        /// </summary>
        private void FrmDocumentoVentaBase_PagoKeyboard_KeyDown(object? sender, KeyEventArgs e)
        {
            if (_pagoKeyboardController == null)
            {
                return;
            }

            // Atajos del cobro: sólo con el panel de pago visible y en cobro.
            if (!MostrarPagos || !EnCobro)
            {
                return;
            }

            // En la ventana simplificada sólo actúan con el foco en el panel de cobro.
            if (_ventanaSimplificada)
            {
                if (_panelCobroLateral == null || !_panelCobroLateral.ContainsFocus)
                {
                    return;
                }
            }

            // La tabla de pagos maneja su propio teclado.
            if (gridControlPagos.ContainsFocus)
            {
                return;
            }

            // El teclado que captura la clave de forma de pago no debe colarse a los atajos de cobro.
            if (_txtClaveForma != null && _txtClaveForma.ContainsFocus)
            {
                return;
            }

            // When the controller does not claim the key, it continues to the focused control
            // unchanged.
            if (!_pagoKeyboardController.TryHandleKeyDown(e, true))
            {
                return;
            }

            // Marking the key handled and suppressing the key press stops a consumed shortcut from
            // also typing into the focused control.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void XtraTabControl1_SelectedPageChanged(object? sender, DevExpress.XtraTab.TabPageChangedEventArgs e)
        {
            // Notifies the controller each time the payments tab becomes the selected page.
            if (e.Page == xtraTabPagePagos)
            {
                _pagoKeyboardController?.OnAbrirSeccionPagos();
            }
        }

        /// <summary>
        /// Scales a 96-dpi pixel size to the form's current DPI, falling back to 96 when DeviceDpi
        /// is not positive. Example: at 144 dpi, Esc(288) = 288 × 144 / 96 = 432.
        /// </summary>
        private int Esc(int px)
        {
            int dpi = DeviceDpi > 0 ? DeviceDpi : 96;
            return dpi == 96 ? px : (int)Math.Round(px * dpi / 96.0);
        }

        /// <summary>Arma el panel de cobro SIN abrir el formulario: para medir el rediseño touch fuera de la app.</summary>
        internal void PrepararPagosParaMedir(bool touch, decimal[] denominaciones)
        {
            // Builds the panel with the given mode and denominations instead of reading
            // configuration, then runs the remaining layout steps in the same order the form uses.
            AplicarLayoutPagos(touch, denominaciones);
            CrearRotulosCaptura();
            CapturarMaquetaOriginal();
            SuscribirReajustes();
            AjustarLayoutAdaptable();
        }

        /// <summary>
        /// Sets _soloParaMedir so the form can be used for layout measurement.
        /// </summary>
        internal void MedirSinCobrar() { _soloParaMedir = true; }

        /// <summary>
        /// These two properties expose the payments tab and its tab control for the measurement
        /// path.
        /// </summary>
        internal DevExpress.XtraTab.XtraTabPage PaginaPagosParaMedir => xtraTabPagePagos;
        internal DevExpress.XtraTab.XtraTabControl TabsParaMedir => xtraTabControl1;

        // Texto del botón de cobro: en una compra no se "cobra", se paga y se guarda.
        private string TextoBotonPagar
            => EsCompra ? "PAGAR Y GUARDAR" : "COBRAR";

        /// <summary>
        /// Aplica el layout del panel de pago según la configuración de pantalla táctil.
        /// </summary>
        private void AplicarLayoutPagosAdaptable()
        {
            // Both guards return before configuration is read when the panel is already built or
            // does not exist.
            if (_pagosLayoutAplicado) return;
            if (panelPagos == null) return;

            bool esPantallaTactil;
            try
            {
                var v = new IxriZo.Configuracion.ConfigService().Get("POS_BUSQUEDA_TOUCH");
                // Touch mode is on only for TRUE (any case) or 1; a missing key or a config error
                // gives the classic layout.
                esPantallaTactil = string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { esPantallaTactil = false; }

            AplicarLayoutPagos(esPantallaTactil, LeerDenominaciones());
        }

        /// <summary>
        /// Arma el panel de pago una sola vez; la bandera se arma sólo si el
        /// armado termina sin error.
        /// </summary>
        private void AplicarLayoutPagos(bool touch, decimal[] denominaciones)
        {
            // The denominations are stored before the build so the layout builders can read them
            // from _denominacionesPagos.
            if (_pagosLayoutAplicado || panelPagos == null) return;
            _denominacionesPagos = denominaciones;
            try
            {
                if (touch) ConstruirLayoutPagosTouch();
                else ConstruirLayoutPagosClasico();
                // The flag is set only after the build returns, so an exception leaves it false
                // and a later call tries again; the footer hook is skipped in that case.
                _pagosLayoutAplicado = true;
                OcultarPieEnPagos();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[PagosLayout] " + ex.Message);
            }
        }

        /// <summary>
        /// La barra inferior (Subtotal/IVA/IEPS/Descuento/Total/Fecha/
        /// Observaciones) se oculta al entrar a la sección de pago y regresa al salir.
        /// </summary>
        private void OcultarPieEnPagos()
        {
            if (xtraTabControl1 == null || panelFooter == null) return;

            // Hides the footer whenever the payments tab is selected and shows it on any other
            // tab.
            xtraTabControl1.SelectedPageChanged += (_, e) =>
                panelFooter.Visible = e.Page != xtraTabPagePagos;

            // The event fires only on later changes, so the footer is matched to the page selected
            // right now.
            panelFooter.Visible = xtraTabControl1.SelectedTabPage != xtraTabPagePagos;
        }

        private void ConstruirLayoutPagosClasico()
        {
            // Los rótulos viejos compiten por el mismo espacio; se ocultan en vez
            // de quedar encima.
            var btnCobrar = btnAplicarPago;

            var fondo = Color.FromArgb(247, 248, 250);

            if (lblTituloPago != null) lblTituloPago.Visible = false;
            if (lblTotalAPagar != null) lblTotalAPagar.Visible = false;
            if (lblCambioPago != null) lblCambioPago.Visible = false;

            // Two by two grid: the header spans the top row, and the bottom row holds the payments
            // table on the left and a fixed-width pay column on the right.
            var tlp = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.Transparent,
                Padding = new Padding(Esc(10)),
            };
            // Columna derecha de ancho fijo para la teclera y el botón de cobro.
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // 288 px at 96 dpi is wide enough for three 84 px denomination buttons with their 6 px
            // gaps.
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Esc(288)));
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // The header shows the totals using the existing value labels; ModoCompra follows
            // EsCompra so a purchase is shown as a purchase.
            _headerTotales = new IxriZo.Ventas.PagosHeaderTotales(
                lblTotalAPagarValor, lblCambioPagoValor, fondo,
                10.5f, 22f, 15f, 26, false)
            {
                ModoCompra = EsCompra,
            };
            var header = _headerTotales.Control;
            header.Margin = new Padding(0, 0, 0, Esc(8));

            // Panel de cobro: el botón, fijo abajo.
            var cobroPanel = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
            };
            if (btnCobrar != null)
            {
                // The pay button is docked to the bottom of the right column and restyled with its
                // cobrar or pagar text.
                btnCobrar.Dock = DockStyle.Bottom;
                btnCobrar.Height = Esc(66);
                btnCobrar.Text = TextoBotonPagar;
                btnCobrar.Appearance.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
                btnCobrar.Appearance.BackColor = Color.FromArgb(29, 158, 117);
                btnCobrar.Appearance.ForeColor = Color.White;
                btnCobrar.Appearance.Options.UseFont = true;
                btnCobrar.Appearance.Options.UseBackColor = true;
                btnCobrar.Appearance.Options.UseForeColor = true;
                cobroPanel.Controls.Add(btnCobrar);
            }

            // La parte superior: teclera de denominaciones, pago exacto y Agregar/Quitar.
            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(Esc(6), 0, 0, Esc(6)),
            };

            // The old amount box and fixed bill buttons are hidden; the pad below is rebuilt from
            // the configured denominations instead.
            if (lblMontoPago != null) lblMontoPago.Visible = false;
            if (txtMontoPago != null) txtMontoPago.Visible = false;
            foreach (var b in new SimpleButton[] { btn50, btn100, btn200, btn500, btn1000 })
            {
                if (b != null) b.Visible = false;
            }

            // Teclera de denominaciones, arriba.
            _pagDenoms = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MaximumSize = new Size(Esc(268), 0),
                MinimumSize = new Size(Esc(268), 0),
                Margin = new Padding(0, 0, 0, Esc(6)),
            };
            // Falls back to reading configuration when no denominations were stored.
            foreach (var d in _denominacionesPagos ?? LeerDenominaciones())
            {
                var b = new SimpleButton
                {
                    Text = "$" + d.ToString("0.##", CultureInfo.InvariantCulture),
                    Size = new Size(Esc(84), Esc(38)),
                    Margin = new Padding(0, 0, Esc(6), Esc(6)),
                };
                b.Appearance.Font = new Font("Segoe UI", 10.5f);
                b.Appearance.Options.UseFont = true;
                b.Click += btnDenominacion_Click;
                _pagDenoms.Controls.Add(b);
            }
            stack.Controls.Add(_pagDenoms);

            // Pago exacto va en una línea propia, debajo de la teclera.
            if (btnPagoExacto != null)
            {
                btnPagoExacto.Text = "Pago exacto";
                // AgregarBotonAlStack takes the button with 260 x 40 sizing and places it on its
                // own line in the stack.
                AgregarBotonAlStack(btnPagoExacto, 260, 40, ref stack);
            }

            // Agregar / Quitar, después del pago exacto.
            var botones = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, Esc(6)),
            };
            if (btnAgregarPago != null)
            {
                btnAgregarPago.Text = "+ Agregar";
                btnAgregarPago.Size = new Size(Esc(127), Esc(34));
                btnAgregarPago.Margin = new Padding(0, 0, Esc(6), 0);
                botones.Controls.Add(btnAgregarPago);
            }
            if (btnEliminarPago != null)
            {
                btnEliminarPago.Text = "- Quitar";
                btnEliminarPago.Size = new Size(Esc(127), Esc(34));
                btnEliminarPago.Margin = new Padding(0);
                botones.Controls.Add(btnEliminarPago);
            }
            stack.Controls.Add(botones);

            // The stack is added after the bottom-docked button and brought to the front, so it
            // docks last and fills only the space above the button.
            cobroPanel.Controls.Add(stack);
            stack.BringToFront();

            // El header ocupa ambas columnas.
            tlp.Controls.Add(header, 0, 0);
            tlp.SetColumnSpan(header, 2);

            // Izquierda: tabla de pagos · derecha: panel de cobro.
            var leftPanel = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyles.NoBorder,
                Margin = new Padding(0, 0, Esc(8), 0),
            };

            // Tabla de pagos + clave de forma de pago arriba, encima de ella.
            if (gridControlPagos != null)
            {
                gridControlPagos.Dock = DockStyle.Fill;
                leftPanel.Controls.Add(gridControlPagos);
            }
            // The code bar is added after the grid, which places it further back in z-order; it
            // therefore docks first and takes the top, and the grid fills what remains.
            leftPanel.Controls.Add(CrearBarraClaveForma());

            tlp.Controls.Add(leftPanel, 0, 1);
            tlp.Controls.Add(cobroPanel, 1, 1);

            panelPagos.Controls.Add(tlp);
            // BringToFront makes the table dock last in panelPagos, so it fills only the space
            // left by any other docked controls already there.
            tlp.BringToFront();
        }

        /// <summary>
        /// Parses POS_DENOMINACIONES, split on commas, semicolons, spaces or bars. Unparseable or
        /// non-positive entries are dropped and duplicates are removed, keeping first-seen order.
        /// Example: "100;50 abc 100" gives 100 and 50.
        /// </summary>
        private static decimal[] LeerDenominaciones()
        {
            string raw = "";
            try { raw = new IxriZo.Configuracion.ConfigService().Get("POS_DENOMINACIONES") ?? ""; }
            catch { }
            // A missing or blank key, or a config error, uses the standard bills 50 to 1000.
            if (string.IsNullOrWhiteSpace(raw)) raw = "50,100,200,500,1000";
            var lista = raw.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(s => decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m)
                           .Where(d => d > 0m)
                           .Distinct()
                           .ToArray();
            // If every entry was rejected, the same standard bills are returned so the pad is
            // never empty.
            return lista.Length == 0 ? new[] { 50m, 100m, 200m, 500m, 1000m } : lista;
        }

        private void RefrescarHeaderPagos(SaleTotals t)
        {
            // Does nothing until the header has been built; afterwards it passes every total,
            // including amount paid and change.
            _headerTotales?.Refrescar(t.SubtotalBruto, t.Descuento, t.Iva, t.Ieps, t.Total, t.TotalPagado, t.Cambio);
        }


        /// <summary>
        /// Entrada tipo buscador para la FORMA DE PAGO: el operador escribe la clave
        /// y con Enter elige la forma de pago; luego teclea el monto y Enter.
        /// </summary>
        private Control CrearBarraClaveForma()
        {
            // AutoSize with GrowAndShrink lets the Top-docked bar take only the height its
            // contents need, even when the label and box wrap onto two rows.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, Esc(6), 0, Esc(6)),
            };

            var rotulo = new LabelControl { Text = "Forma de pago (clave):", AutoSizeMode = LabelAutoSizeMode.Default };
            rotulo.Appearance.Font = new Font("Segoe UI", 11f);
            rotulo.Appearance.Options.UseFont = true;

            // The code box is stored in _txtClaveForma because the form-level key handler checks
            // its focus so typed codes are not taken as payment shortcuts.
            _txtClaveForma = new TextEdit { Width = Esc(110), Margin = new Padding(0, 0, Esc(10), 0) };
            _txtClaveForma.Properties.Appearance.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            _txtClaveForma.Properties.Appearance.Options.UseFont = true;
            _txtClaveForma.Properties.NullValuePrompt = "clave";
            _txtClaveForma.KeyDown += TxtClaveForma_KeyDown;

            var ayuda = new LabelControl
            {
                Text = "Enter para elegir  ·  luego teclee el monto y Enter",
                AutoSizeMode = LabelAutoSizeMode.Default,
            };
            ayuda.Appearance.Font = new Font("Segoe UI", 9f);
            ayuda.Appearance.ForeColor = Color.Gray;
            ayuda.Appearance.Options.UseFont = true;
            ayuda.Appearance.Options.UseForeColor = true;

            // El alto del editor se toma de CalcBestSize con la fuente ya puesta,
            // y los rótulos se centran verticalmente respecto a él.
            int altoEditor = _txtClaveForma.CalcBestSize().Height;
            _txtClaveForma.Height = altoEditor;
            int MargenParaCentrar(LabelControl l) => Math.Max(0, (altoEditor - l.CalcBestSize().Height) / 2);
            rotulo.Margin  = new Padding(Esc(2), MargenParaCentrar(rotulo), Esc(8), 0);
            ayuda.Margin   = new Padding(0, MargenParaCentrar(ayuda), 0, 0);

            bar.Controls.Add(rotulo);
            bar.Controls.Add(_txtClaveForma);
            bar.Controls.Add(ayuda);

            // These references let other layout code reach the help text and caption after the bar
            // has been built.
            _ayudaClaveForma = ayuda;
            _rotuloClaveForma = rotulo;

            if (xtraTabControl1 != null)
                xtraTabControl1.SelectedPageChanged += (_, e) =>
                {
                    try
                    {
                        var pag = e.Page;
                        // A null page is ignored before anything is changed.
                        if (pag == null) return;
                        Helpers.AppLogger.Info($"[PageChanged] Page={(pag.Name??"(sin-nombre)")}");

                        bool enCaptura = pag == xtraTabPagePagos;
                        Helpers.AppLogger.Info($"[PageChanged] Captura={enCaptura}");

                        // The code box is enabled and focusable only on the payments page; on any
                        // other page it is disabled and any pending search is cancelled.
                        _txtClaveForma.Enabled = enCaptura;
                        // On the payments page Enter does not move focus, so it stays with the
                        // box's own KeyDown handler to pick the payment method.
                        _txtClaveForma.EnterMoveNextControl = !enCaptura;
                        _txtClaveForma.TabStop = enCaptura;

                        // Entering the payments tab puts focus in the code box; leaving it cancels
                        // any pending search.
                        if (enCaptura)
                            _txtClaveForma.Focus();
                        else
                            CancelarBusqueda();

                        Helpers.AppLogger.Info("[PageChanged] -OK");
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the tab switch are logged and not rethrown, so a failure
                        // here does not stop the tab change.
                        Helpers.AppLogger.Error("[PageChanged]", ex);
                    }

                };

            return bar;
        }
    }
} // namespace IxriZo
