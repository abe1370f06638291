using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Actualizacion;
using DevExpress.XtraEditors;
using IxriZo.Recargas;
using IxriZo.Ventas;
using System.Globalization;

namespace IxriZo
{
    /// <summary>
    /// Ventana base para documentos de venta: Ticket (venta directa), Factura,
    /// Cotización, Pedido. Reutiliza la misma interfaz y el motor (ProcesarVenta),
    /// variando cada documento solo el modo, título y los comportamientos exclusivos
    /// (imprimir ticket directo vs ver PDF; cotización no toca efectivo ni afecta existencias).
    /// </summary>
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        // =========================================================
        //  TECLADO DE COBRO: clave de forma de pago
        // =========================================================

        /// <summary>
        /// Captura la FORMA de pago por CLAVE. Si la clave resuelve una forma, se aplica al
        /// renglón destino (o a uno nuevo si procede pago mixto) y se pasa al monto.
        /// Enter vacío pasa directo al monto; Escape limpia la clave.
        /// </summary>
        private void TxtClaveForma_KeyDown(object sender, KeyEventArgs e)
        {
            if (_txtClaveForma == null) return;

            if (e.KeyCode == Keys.Escape)
            {
                _txtClaveForma.Text = string.Empty;
                e.Handled = e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;

            string clave = (_txtClaveForma.Text ?? string.Empty).Trim();
            // An empty Enter still goes through AsegurarEnCobro before moving to the amount.
            // Without it, the keypad could be reached outside the payment step.
            if (clave.Length == 0)
            {
                // Enter vacío: avanzar al monto (o crear renglón si no hay pagos).
                if (!AsegurarEnCobro()) return;
                IrAMontoDesdeClave(FilaPagoDestino());
                return;
            }

            // This check runs before resolving the code, so even a code that falls through to the
            // scan path needs the sale to be in payment.
            if (!AsegurarEnCobro()) return;

            var forma = ResolverFormaPorClave(clave);
            // A text that matches no method is offered to the scan path first. The beep and
            // select-all only happen when that path also rejects it, so the cashier can type over
            // the text.
            if (forma == null)
            {
                // No es clave de forma: se intenta tratar como escaneo de artículo.
                if (TratarClaveComoEscaneo(clave)) return;
                System.Media.SystemSounds.Beep.Play();
                _txtClaveForma.SelectAll();
                return;
            }

            // The row is chosen only after the method is resolved, because whether a new row is
            // needed depends on the chosen id compared with the row's current method. The same id
            // is then written by AplicarFormaClaveAFila.
            int idx = RenglonParaFormaElegida(Convert.ToInt32(forma["IdFormaPago"]));
            AplicarFormaClaveAFila(forma, idx);
            _txtClaveForma.Text = string.Empty;
            IrAMontoDesdeClave(idx);
        }

        /// <summary>
        /// Para la forma elegida decide el renglón: usa el renglón destino, o agrega uno
        /// nuevo si CapturaFormaPago lo considera pago adicional.
        /// </summary>
        private int RenglonParaFormaElegida(int idFormaPago)
        {
            int idx = FilaPagoDestino();
            // A negative index, or no payment table, is returned unchanged. Callers treat any
            // value below zero as nothing to apply.
            if (idx < 0 || dtPagos == null) return idx;
            var fila = dtPagos.Rows[idx];
            // A DBNull amount or method counts as 0. A row that was never filled therefore reads
            // as having no amount and no method.
            decimal monto = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
            int anterior = fila["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(fila["IdFormaPago"]);
            // The remaining amount is queried with -1, so no row is left out of the paid total.
            // CapturaFormaPago decides from the row's amount, its previous method, the new method
            // and that remaining amount.
            if (CapturaFormaPago.EsPagoAdicional(monto, anterior, idFormaPago, FaltantePago(-1)))
            {
                AgregarFilaPago();
                // AgregarFilaPago is assumed to append at the end, so the new row is the last
                // index in dtPagos.
                return dtPagos.Rows.Count - 1;
            }
            return idx;
        }

        private DataRow ResolverFormaPorClave(string clave)
        {
            if (dtFormasPago == null || dtFormasPago.Rows.Count == 0) return null;
            // 1º clave asignada (columna Clave, si existe);
            if (dtFormasPago.Columns.Contains("Clave"))
            {
                foreach (DataRow r in dtFormasPago.Rows)
                {
                    // Blank codes are skipped. Without this, an empty Clave column could never
                    // match, but a row with only spaces is also ignored after Trim.
                    var c = r["Clave"] == DBNull.Value ? "" : r["Clave"].ToString().Trim();
                    // The first matching code wins. A typed code that equals both an assigned code
                    // and some other method's numeric id resolves to the assigned code, because
                    // that loop runs before the id lookup.
                    if (c.Length > 0 && string.Equals(c, clave, StringComparison.OrdinalIgnoreCase))
                        return r;
                }
            }
            // luego IdFormaPago directo.
            if (int.TryParse(clave, out var id))
            {
                // This is the fallback when no assigned code matched and the text parses as an
                // integer. Rows with a null id are skipped.
                foreach (DataRow r in dtFormasPago.Rows)
                    if (r["IdFormaPago"] != DBNull.Value && Convert.ToInt32(r["IdFormaPago"]) == id)
                        return r;
            }
            return null;
        }

        /// <summary>Fila a capturar: la que está enfocada en la grilla, o la última.</summary>
        private int FilaPagoDestino()
        {
            if (dtPagos == null) return -1;
            // When the table is empty, one row is created first, so the returned index is at least
            // 0 whenever dtPagos exists.
            if (dtPagos.Rows.Count == 0) AgregarFilaPago();
            int focused = gridViewPagos.FocusedRowHandle;
            // The grid handle is mapped to the data row index, because sorting or filtering in the
            // grid can make the two differ. With no focused row, the last row is used.
            int idx = focused >= 0 ? gridViewPagos.GetDataSourceRowIndex(focused) : dtPagos.Rows.Count - 1;
            // An out-of-range mapping, such as a group row, falls back to the last row.
            if (idx < 0 || idx >= dtPagos.Rows.Count) idx = dtPagos.Rows.Count - 1;
            return idx;
        }

        /// <summary>Escribe el id y el nombre de la forma en la fila.</summary>
        private void AplicarFormaClaveAFila(DataRow forma, int idx)
        {
            if (dtPagos == null || idx < 0 || idx >= dtPagos.Rows.Count) return;

            int idNew = Convert.ToInt32(forma["IdFormaPago"]);
            string nombre = forma["Nombre"]?.ToString() ?? string.Empty;

            dtPagos.Rows[idx]["IdFormaPago"] = idNew;
            dtPagos.Rows[idx]["FormaPago"] = idNew + " - " + nombre;
        }

        /// <summary>Monto de un renglón: enfoca la grilla en esa fila y pasa a capturar su monto.</summary>
        private void IrAMontoDesdeClave(int idx)
        {
            try
            {
                // This clamps against the grid's visible RowCount, not dtPagos. With 3 rows and
                // idx 5, the result is 2. With no rows, the result is -1 and the method stops.
                if (idx < 0 || idx >= gridViewPagos.RowCount) idx = gridViewPagos.RowCount - 1;
                if (idx < 0) return;
                gridControlPagos.Focus();
                // The table index is turned into the grid's handle, so a sorted grid focuses this row.
                gridViewPagos.FocusedRowHandle = gridViewPagos.GetRowHandle(idx);
                IrAMontoDeFilaActual(true);
            }
            catch (Exception ex)
            {
                // Focus failures are only logged, so a grid that is not ready does not interrupt
                // the key handling.
                AppLogger.Debug("[PagosTeclado] ir a monto: " + ex.Message);
            }
        }

        // =========================================================
        //  UI TACTIL DE PAGOS (clases del TemaTouch, sin colores ad-hoc)
        // =========================================================

        /// <summary>
        /// Prellena con el faltante el monto del renglón enfocado. Si el renglón ya tiene
        /// monto queda intacto.
        /// </summary>
        private void PrellenarRestanteFilaEnfocada()
        {
            if (dtPagos == null) return;
            // A focused handle of -1 or lower maps to a negative index, and the method then does
            // nothing.
            int idx = gridViewPagos.GetDataSourceRowIndex(gridViewPagos.FocusedRowHandle);
            if (idx < 0 || idx >= dtPagos.Rows.Count) return;

            decimal actual = dtPagos.Rows[idx]["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dtPagos.Rows[idx]["Monto"]);
            // An amount the cashier already entered is never overwritten. Only rows at 0 or DBNull
            // are filled.
            if (actual > 0m) return;

            // The remaining amount is computed with this row's index, so this row's own amount is
            // not counted as already paid.
            decimal restante = FaltantePago(idx);
            if (restante > 0m) dtPagos.Rows[idx]["Monto"] = restante;
        }

        private void EnfocarClaveForma()
        {
            if (_txtClaveForma == null) return;
            try
            {
                if (dtPagos != null && dtPagos.Rows.Count == 0) AgregarFilaPago();
                _txtClaveForma.Focus();
                _txtClaveForma.SelectAll();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[PagosTeclado] enfocar clave: " + ex.Message);
            }
        }

        private void InicializarPagosTouch()
        {
            // The flag is set even when reading the configuration fails, so the setting is read at
            // most once per form.
            if (_pagosTouchHooked) return;
            try
            {
                var v = new ConfigService().Get("POS_BUSQUEDA_TOUCH");
                // Only "TRUE" in any case, or "1", turns the touch UI on. Any other value, or an
                // exception, leaves it off.
                _pagosTouchHabilitado = string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
            }
            catch { _pagosTouchHabilitado = false; }
            _pagosTouchHooked = true;
        }

        /// <summary>
        /// UI TACTIL DE PAGOS: izquierda = métodos de pago + grilla de renglones,
        /// derecha = monto grande + teclado numérico + aplicar. Fondo
        /// TemaTouch.Fondo. Oculta los controles de pago clásicos.
        /// </summary>
        private void ConstruirLayoutPagosTouch()
        {
            if (panelPagos == null) return;
            _pagosTouchLayoutActivo = true;

            var fondo = TemaTouch.Fondo;

            // The classic payment controls are hidden, not removed. The grid and the apply button
            // are moved into the new layout instead of being hidden.
            Control[] viejos = { lblTituloPago, lblTotalAPagar, lblCambioPago, lblMontoPago, txtMontoPago,
                               btnPagoExacto, btn50, btn100, btn200, btn500, btn1000, btnAgregarPago, btnEliminarPago };
            foreach (var c in viejos)
                if (c != null) c.Visible = false;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Padding = new Padding(Esc(8))
            };
            // Misma estructura que UI de búsqueda: izquierda métodos/edición, derecha monto/pago.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            root.Controls.Add(ConstruirIzquierdaTouch(fondo), 0, 0);
            root.Controls.Add(ConstruirDerechaTouch(), 1, 0);

            panelPagos.Controls.Add(root);
            // BringToFront keeps the new layout above any classic controls still docked in
            // panelPagos.
            root.BringToFront();

            // This handler is added on every build of the layout, so calling this method twice
            // would sync twice for each row change.
            if (gridViewPagos != null)
                gridViewPagos.FocusedRowChanged += (_, __) => SincronizarDesdeFilaTouch();

            // The buttons are built before the first sync, so the highlight has buttons to colour.
            RefrescarBotonesFormaPagoTouch();
            SincronizarDesdeFilaTouch();
        }

        private Control ConstruirIzquierdaTouch(Color fondo)
        {
            SimpleButton Accion(SimpleButton b)
            {
                b.Dock = DockStyle.Fill;
                b.Margin = new Padding(0, 0, Esc(6), Esc(6));
                return b;
            }

            var izq = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, Esc(8), 0)
            };
            izq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            izq.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            izq.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            izq.RowStyles.Add(new RowStyle(SizeType.Absolute, Esc(46)));
            izq.RowStyles.Add(new RowStyle(SizeType.Absolute, Esc(150)));

            izq.Controls.Add(CrearHeaderTouch(fondo), 0, 0);

            _flowFormasPagoTouch = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Margin = new Padding(0, Esc(6), 0, Esc(6))
            };
            izq.Controls.Add(_flowFormasPagoTouch, 0, 1);

            var acciones = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            acciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            acciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            acciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            acciones.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            acciones.Controls.Add(Accion(BotonTouch(
                "+ Otra forma", Esc(150), Esc(40),
                TemaTouch.Acento, Color.White,
                (s, e) => AgregarFormaTouch())), 0, 0);
            acciones.Controls.Add(Accion(BotonTouch(
                "Quitar", Esc(110), Esc(40),
                TemaTouch.Neutro, TemaTouch.Texto,
                (s, e) => QuitarFilaTouch())), 1, 0);
            acciones.Controls.Add(Accion(BotonTouch(
                "Exacto", Esc(110), Esc(40),
                TemaTouch.Neutro, TemaTouch.Texto,
                (s, e) => ExactoTouch())), 2, 0);
            izq.Controls.Add(acciones, 0, 2);

            if (gridControlPagos != null)
            {
                gridControlPagos.Dock = DockStyle.Fill;
                gridControlPagos.Margin = new Padding(0, Esc(4), 0, 0);
                // Adding the existing grid to a new parent moves it out of its previous container.
                izq.Controls.Add(gridControlPagos, 0, 3);
            }
            return izq;
        }

        private Control CrearHeaderTouch(Color fondo)
        {
            _headerTotales = new PagosHeaderTotales(
                lblTotalAPagarValor, lblCambioPagoValor, fondo, 10F, 20F, 13F, 22);
            _headerTotales.ModoCompra = EsCompra;
            return _headerTotales.Control;
        }

        private Control ConstruirDerechaTouch()
        {
            var der = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Color.Transparent
            };
            der.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Monto arriba, teclado al centro, denominaciones y botón de pago abajo.
            der.RowStyles.Add(new RowStyle(SizeType.Absolute, Esc(70)));
            der.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            der.RowStyles.Add(new RowStyle(SizeType.Absolute, Esc(100)));
            der.RowStyles.Add(new RowStyle(SizeType.Absolute, Esc(78)));

            _montoDisplayTouch = new LabelControl
            {
                Text = "$0.00",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, Esc(6))
            };
            _montoDisplayTouch.Appearance.Font = TemaTouch.Fuente(26F, true);
            _montoDisplayTouch.Appearance.BackColor = TemaTouch.Panel;
            _montoDisplayTouch.Appearance.ForeColor = TemaTouch.Texto;
            _montoDisplayTouch.Appearance.Options.UseFont = true;
            _montoDisplayTouch.Appearance.Options.UseBackColor = true;
            _montoDisplayTouch.Appearance.Options.UseForeColor = true;
            _montoDisplayTouch.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            _montoDisplayTouch.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _montoDisplayTouch.AutoSizeMode = LabelAutoSizeMode.None;
            der.Controls.Add(_montoDisplayTouch, 0, 0);

            der.Controls.Add(ConstruirTecladoTouch(), 0, 1);
            der.Controls.Add(ConstruirDenominacionesTouch(), 0, 2);

            if (btnAplicarPago != null)
            {
                btnAplicarPago.Dock = DockStyle.Fill;
                btnAplicarPago.Margin = new Padding(0, Esc(6), 0, 0);
                btnAplicarPago.Text = TextoBotonPagar;
                btnAplicarPago.Appearance.Font = TemaTouch.Fuente(17F, true);
                btnAplicarPago.Appearance.BackColor = TemaTouch.Exito;
                btnAplicarPago.Appearance.ForeColor = Color.White;
                btnAplicarPago.Appearance.Options.UseFont = true;
                btnAplicarPago.Appearance.Options.UseBackColor = true;
                btnAplicarPago.Appearance.Options.UseForeColor = true;
                der.Controls.Add(btnAplicarPago, 0, 3);
            }

            return der;
        }

        /// <summary>
        /// Teclado 3x3 (1-9) con una última fila de ".", "0" y "⌫".
        /// Cada tecla pasa su texto a AplicarDigitoTouch.
        /// </summary>
        private Control ConstruirTecladoTouch()
        {
            var tec = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 4,
                BackColor = Color.Transparent
            };

            void Tecla(string texto, int col, int fila, EventHandler onClick)
            {
                var b = BotonTouch(texto, Esc(60), Esc(60), TemaTouch.Neutro, TemaTouch.Texto, onClick);
                b.Dock = DockStyle.Fill;
                tec.Controls.Add(b, col, fila);
            }

            // Three columns of 33.34% add up to just over 100%, and the TableLayoutPanel scales
            // them to fit.
            for (int c = 0; c < 3; c++) tec.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            for (int r = 0; r < 4; r++) tec.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            string[,] digs =
            {
                { "1", "2", "3" },
                { "4", "5", "6" },
                { "7", "8", "9" }
            };
            for (int fila = 0; fila < 3; fila++)
            {
                for (int col = 0; col < 3; col++)
                {
                    string d = digs[fila, col];
                    // d is declared inside the loop body, so each lambda captures its own digit
                    // rather than the last one.
                    Tecla(d, col, fila, (s, e) => AplicarDigitoTouch(d));
                }
            }
            Tecla(".", 0, 3, (s, e) => AplicarDigitoTouch("."));
            Tecla("0", 1, 3, (s, e) => AplicarDigitoTouch("0"));
            Tecla("⌫", 2, 3, (s, e) => AplicarDigitoTouch("⌫"));
            return tec;
        }

        private Control ConstruirDenominacionesTouch()
        {
            // FlowLayout con autoscroll para las denominaciones y la tecla "C".
            var den = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = true,
                AutoScroll = true
            };
            // The cached denominations are preferred. LeerDenominaciones is used only when no
            // cached list exists.
            var denominaciones = _denominacionesPagos ?? LeerDenominaciones();
            for (int i = 0; i < denominaciones.Length; i++)
            {
                // v is copied for each loop pass, so each button adds its own denomination.
                decimal v = denominaciones[i];
                // The label is built with InvariantCulture and "0.##". For example, 50 shows as
                // "$50" and 0.5 shows as "$0.5", whatever the machine's locale.
                var b = BotonTouch("$" + v.ToString("0.##", CultureInfo.InvariantCulture), Esc(86), Esc(42),
                                   TemaTouch.PagoEfectivo.Suave, TemaTouch.PagoEfectivo.Solido,
                                   (s, e) => SumarDenominacionTouch(v));
                den.Controls.Add(b);
            }
            den.Controls.Add(BotonTouch("C", Esc(62), Esc(42), TemaTouch.Neutro, TemaTouch.Texto,
                                        (s, e) => LimpiarMontoTouch()));
            return den;
        }

        private static SimpleButton BotonTouch(string text, int w, int h, Color back, Color fore, EventHandler onClick)
        {
            var b = new SimpleButton
            {
                Text = text,
                Size = new Size(w, h),
                Margin = new Padding(0, 0, 6, 6)
            };
            b.Appearance.Font = TemaTouch.Fuente(11F, true);
            b.Appearance.BackColor = back;
            b.Appearance.ForeColor = fore;
            b.Appearance.Options.UseFont = true;
            b.Appearance.Options.UseBackColor = true;
            b.Appearance.Options.UseForeColor = true;
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Clasifica la familia de una forma de pago para asignarle un color fijo
        /// que no depende del orden de la consulta SQL. Catálogo abierto: lo que
        /// no matchee cae en Otros (gris), sin romper nada.
        /// </summary>
        private static TemaTouch.FamiliaPago PaletaFormaPago(DataRow forma)
        {
            // Names are compared in lower case, so matching ignores case. Accented and plain
            // spellings are listed separately because no accent folding is done.
            string nombre = (forma["Nombre"]?.ToString() ?? string.Empty).ToLowerInvariant();
            bool esEfectivo = forma.Table.Columns.Contains("EsEfectivo")
                              && forma["EsEfectivo"] != DBNull.Value
                              && Convert.ToBoolean(forma["EsEfectivo"]);
            bool credito = forma.Table.Columns.Contains("CreditoClientes")
                           && forma["CreditoClientes"] != DBNull.Value
                           && Convert.ToBoolean(forma["CreditoClientes"]);

            // The order of checks matters. The cash flag or cash words come first, then customer
            // credit, and only then the generic "credito" word. Otherwise a customer-credit method
            // would be coloured as a card.
            if (esEfectivo || nombre.Contains("efectivo") || nombre.Contains("contado"))
                return TemaTouch.PagoEfectivo;
            // The customer-credit flag, or the phrases "credito cliente" and "fiado", are checked
            // before the card test, because that test also matches "credito".
            if (credito || nombre.Contains("fiado") || nombre.Contains("credito cliente") || nombre.Contains("crédito cliente"))
                return TemaTouch.PagoCredito;
            if (nombre.Contains("tarjeta") || nombre.Contains("debito") || nombre.Contains("débito") ||
                nombre.Contains("credito") || nombre.Contains("crédito") || nombre.Contains("visa") ||
                nombre.Contains("master") || nombre.Contains("terminal"))
                return TemaTouch.PagoTarjeta;
            if (nombre.Contains("transfer") || nombre.Contains("spei") || nombre.Contains("deposito") || nombre.Contains("depósito"))
                return TemaTouch.PagoTransferencia;
            if (nombre.Contains("vale") || nombre.Contains("monedero") || nombre.Contains("cupon") || nombre.Contains("cupón") || nombre.Contains("punto"))
                return TemaTouch.PagoVales;
            return TemaTouch.PagoOtros;
        }

        /// <summary>
        /// Reconstruye los botones de método de pago con TODAS las formas activas
        /// (ej. Efectivo, Efectivo DOLAR, Tarjetas, Depositos, Fiado). Cada forma
        /// lleva su color FIJO (familia), no depende del orden de la consulta.
        /// Al tocar uno se aplica sobre el pago SELECCIONADO en la grilla izquierda.
        /// </summary>
        private void RefrescarBotonesFormaPagoTouch()
        {
            if (_flowFormasPagoTouch == null || dtFormasPago == null) return;

            _flowFormasPagoTouch.SuspendLayout();
            // The old buttons are copied out before Clear, because the collection cannot be walked
            // while it is being emptied. Clear does not dispose the removed controls, so they are
            // disposed here.
            var viejos = new Control[_flowFormasPagoTouch.Controls.Count];
            _flowFormasPagoTouch.Controls.CopyTo(viejos, 0);
            _flowFormasPagoTouch.Controls.Clear();
            foreach (var c in viejos) c.Dispose();
            // The palette map is rebuilt along with the buttons, so ids removed from dtFormasPago
            // lose their colour entry.
            _paletaFormaTouch.Clear();

            // Repopular con TODAS las formas activas, sin filtrar por ID.
            foreach (DataRow forma in dtFormasPago.Rows)
            {
                // Methods without an id get no button, since the Tag and the click both need the
                // id.
                if (forma["IdFormaPago"] == DBNull.Value) continue;
                int id = Convert.ToInt32(forma["IdFormaPago"]);
                string nombre = forma["Nombre"]?.ToString() ?? "";

                _paletaFormaTouch[id] = PaletaFormaPago(forma);

                var b = new SimpleButton
                {
                    Text = nombre,
                    Size = new Size(Esc(152), Esc(64)),
                    Tag = id,
                    Margin = new Padding(0, 0, Esc(8), Esc(8))
                };
                b.Appearance.Font = TemaTouch.Fuente(12F, true);
                b.LookAndFeel.UseDefaultLookAndFeel = false;
                b.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Flat;
                b.Appearance.Options.UseFont = true;
                b.Appearance.Options.UseBackColor = true;
                b.Appearance.Options.UseForeColor = true;
                b.Appearance.Options.UseBorderColor = true;
                // Activo por COLOR (Solido de la familia), no por un borde rojo/gris fijo.
                b.Click += (s, e) => AplicarFormaPagoTouch(id, nombre);
                _flowFormasPagoTouch.Controls.Add(b);
            }
            _flowFormasPagoTouch.ResumeLayout();
            // Colours are assigned only here through the highlight pass. Until it runs, the
            // buttons have no family colour.
            ResaltarFormaPagoTouchActiva();
        }

        /// <summary>
        /// Aplica la forma al renglón que indique RenglonParaFormaElegida (el seleccionado
        /// o uno nuevo si es pago adicional). Si el renglón no tiene monto, lo prellena
        /// con el faltante.
        /// </summary>
        private void AplicarFormaPagoTouch(int idFormaPago, string nombre)
        {
            if (!AsegurarEnCobro()) return;
            if (dtPagos == null) return;
            // An empty table gets one row first, so RenglonParaFormaElegida has a row to inspect.
            if (dtPagos.Rows.Count == 0) AgregarFilaPago();

            int idx = RenglonParaFormaElegida(idFormaPago);
            if (idx < 0) return;

            dtPagos.Rows[idx]["IdFormaPago"] = idFormaPago;
            dtPagos.Rows[idx]["FormaPago"] = idFormaPago + " - " + nombre;

            decimal monto = dtPagos.Rows[idx]["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(dtPagos.Rows[idx]["Monto"]);
            // Only a row with an amount of zero or less is prefilled. A typed amount is kept.
            if (monto <= 0m)
            {
                var faltante = FaltantePago(idx);
                if (faltante > 0m) dtPagos.Rows[idx]["Monto"] = faltante;
            }

            // The table index is turned into the grid's handle, so a sorted grid focuses this row.
            if (idx >= 0 && idx < gridViewPagos.RowCount) gridViewPagos.FocusedRowHandle = gridViewPagos.GetRowHandle(idx);
            // The display is synced before the method-specific processing, so those steps see the
            // current row focused.
            SincronizarDesdeFilaTouch();
            ProcesarLanvevikPorSeleccion(idx);
            ProcesarMonederoPorSeleccion(idx);
        }

        private void ResaltarFormaPagoTouchActiva()
        {
            if (_flowFormasPagoTouch == null || dtPagos == null) return;
            ResaltarBotonesFormaPago(_flowFormasPagoTouch, IdFormaPagoDeLaFilaActiva());
        }

        private int IndiceFilaPagoActiva()
        {
            if (dtPagos == null || dtPagos.Rows.Count == 0) return -1;
            int handle = gridViewPagos?.FocusedRowHandle ?? -1;
            // With no grid or no focused row, the last row of the table is the active one.
            int idx = handle >= 0 && gridViewPagos != null ? gridViewPagos.GetDataSourceRowIndex(handle) : dtPagos.Rows.Count - 1;
            if (idx < 0 || idx >= dtPagos.Rows.Count) idx = dtPagos.Rows.Count - 1;
            return idx;
        }

        private int IdFormaPagoDeLaFilaActiva()
        {
            int idx = IndiceFilaPagoActiva();
            // A deleted row, or a row without a method, yields -1, so no button is highlighted.
            if (idx < 0 || dtPagos.Rows[idx].RowState == DataRowState.Deleted || dtPagos.Rows[idx]["IdFormaPago"] == DBNull.Value)
                return -1;
            return Convert.ToInt32(dtPagos.Rows[idx]["IdFormaPago"]);
        }

        private void ResaltarBotonesFormaPago(FlowLayoutPanel flujo, int activo)
        {
            if (flujo == null) return;
            foreach (Control c in flujo.Controls)
            {
                if (!(c is SimpleButton b)) continue;
                if (b.Tag is not int id) continue;

                // An id missing from the palette map falls back to the Otros colours.
                var paleta = _paletaFormaTouch.TryGetValue(id, out var p) ? p : TemaTouch.PagoOtros;
                // Exactly one button is solid, namely the one whose id equals the active id. With
                // -1, all buttons stay soft.
                bool esActivo = id == activo;
                b.Appearance.BackColor = esActivo ? paleta.Solido : paleta.Suave;
                b.Appearance.ForeColor = esActivo ? Color.White : paleta.Solido;
                b.Appearance.BorderColor = paleta.Solido;
                b.Appearance.Options.UseBackColor = true;
                b.Appearance.Options.UseForeColor = true;
                b.Appearance.Options.UseBorderColor = true;
            }
        }

        /// <summary>
        /// Teclado: acumula dígitos (o '.') en _capturaMontoTouch y lo pasa a la fila
        /// de pago con CommitMontoTouch. Si _montoTouchReemplazar está activo la captura
        /// empieza desde cero. '.' se agrega solo si no hay ya uno. Tope: 12 caracteres.
        /// </summary>
        private void AplicarDigitoTouch(string d)
        {
            if (!AsegurarEnCobro()) return;
            if (dtPagos == null) return;
            if (dtPagos.Rows.Count == 0) AgregarFilaPago();

            // After the flag is set, the next key starts a new amount instead of appending to the
            // shown one; backspace edits the shown one. The flag is cleared so later keys append again.
            if (_montoTouchReemplazar)
            {
                if (d != "⌫") _capturaMontoTouch = string.Empty;
                _montoTouchReemplazar = false;
            }

            if (d == ".")
            {
                // A second decimal point is ignored, and the amount is not recommitted either.
                if (_capturaMontoTouch.Contains('.')) return;
                // A leading point becomes "0.", so the text stays a parsable number. For example,
                // "." followed by "5" gives "0.5".
                if (_capturaMontoTouch.Length == 0) _capturaMontoTouch = "0";
                _capturaMontoTouch += ".";
            }
            else if (d == "⌫")
            {
                if (_capturaMontoTouch.Length > 0) _capturaMontoTouch = _capturaMontoTouch.Substring(0, _capturaMontoTouch.Length - 1);
            }
            else if (_capturaMontoTouch.Length < 12)
            {
                // Keys are dropped silently once the text reaches 12 characters, but the current
                // value is still committed.
                _capturaMontoTouch += d;
            }

            // Every accepted key commits immediately, so the payment row always mirrors the typed
            // text.
            CommitMontoTouch();
        }
    }
}
