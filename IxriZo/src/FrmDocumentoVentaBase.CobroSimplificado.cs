/*
 * Builds the payment column docked on the right of the sale tab page, manages the payment-method
 * buttons, draws a background logo in the empty ticket grid, and switches the simplified window
 * into and out of payment mode. ArmarCobroLateralTactil tries the touch layout first and falls
 * back to ArmarCobroLateral, which stacks the totals, method bar, payments grid and buttons. Both
 * layouts hand their scrollable content to MontarCobroLateral, which fixes the charge button at
 * the bottom and keeps the panel width tied to the page. The methods share _panelCobroLateral,
 * _headerTotales, _flowFormasPagoSimplificada, dtPagos and the _cobrandoSimplificada flag.
 */
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Actualizacion;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Ventas;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        private void ArmarCobroLateral()
        {
            // El cobro vive a la derecha en un panel fijo: encabezado, forma de pago, rejilla,
            // botones y marca se apilan dentro de un contenedor desplazable.
            var raiz = CrearRaizCobroLateral();

            // The item and unit counts move out of the payment column and sit beside the capture
            // controls. If _capturaSimplificada is null the row is built but never shown.
            var conteos = CrearConteosCobro();
            conteos.Dock = DockStyle.None;
            conteos.Margin = new Padding(Esc(4), 0, 0, 0);
            _capturaSimplificada?.Controls.Add(conteos);

            // Lo que compartía renglón con el monto queda fuera del cobro simplificado.
            foreach (var sobra in new Control[]
            {
                lblTituloPago, lblTotalAPagar, lblCambioPago, lblMontoPago, txtMontoPago,
                btn50, btn100, btn200, btn500, btn1000
            })
            {
                // Null entries are skipped, so a designer control that was never created does not
                // stop the layout.
                if (sobra != null) sobra.Visible = false;
            }

            // The same header construction is used by the touch layout, so both layouts show total
            // and change with identical font sizes.
            _headerTotales = new PagosHeaderTotales(lblTotalAPagarValor, lblCambioPagoValor, TemaTouch.Panel, 10f, 24f, 13f, 22, true);
            var titulosCobro = _headerTotales.Control;
            titulosCobro.Dock = DockStyle.Top;
            titulosCobro.Margin = new Padding(0, 0, 0, Esc(6));

            var barraForma = CrearBarraClaveForma();
            // The key hint is hidden and the caption replaced. Only a FlowLayoutPanel bar gets
            // per-method buttons; any other bar type keeps just its text box.
            if (_ayudaClaveForma != null) _ayudaClaveForma.Visible = false;
            if (_rotuloClaveForma != null) _rotuloClaveForma.Text = "Forma de pago:";
            if (barraForma is FlowLayoutPanel flujoClave) EngancharBotonesFormaPagoSimplificada(flujoClave);

            // La rejilla de pagos llena lo que sobra a lo alto del cobro.
            if (gridControlPagos != null)
            {
                // Fill plus the 100 percent row makes the grid absorb spare height. MinimumSize is
                // what MinimoAltoCobro counts for this row, so changing it changes when scrolling
                // starts.
                gridControlPagos.Dock = DockStyle.Fill;
                gridControlPagos.MinimumSize = new Size(0, Esc(72));
            }

            var botones = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, Esc(4), 0, Esc(4))
            };
            // The stored reference lets other code reach the denomination row after layout.
            _pagDenoms = botones;

            // Cada botón del renglón toma la misma altura táctil y el ancho pedido.
            void AplicarMedidaBoton(SimpleButton boton, int ancho)
            {
                // All buttons share the touch height of Esc(48) and a right and bottom gap of
                // Esc(6). Adding them inside the helper keeps their order: denominations first,
                // then exact, add and remove.
                boton.Size = new Size(Esc(ancho), Esc(48));
                boton.Margin = new Padding(0, 0, Esc(6), Esc(6));
                botones.Controls.Add(boton);
            }

            // The cached list is used when present; otherwise it is read again. The "0.##" format
            // drops trailing zeros, so 50 shows "$50" and 0.5 shows "$0.5", with a dot in any
            // culture.
            foreach (var denominacion in _denominacionesPagos ?? LeerDenominaciones())
            {
                var boton = new SimpleButton { Text = "$" + denominacion.ToString("0.##", CultureInfo.InvariantCulture) };
                boton.Click += btnDenominacion_Click;
                AplicarMedidaBoton(boton, 76);
            }

            if (btnPagoExacto != null)
            {
                btnPagoExacto.Text = "Pago exacto";
                AplicarMedidaBoton(btnPagoExacto, 120);
            }

            if (btnAgregarPago != null)
            {
                btnAgregarPago.Text = "+ Agregar pago";
                AplicarMedidaBoton(btnAgregarPago, 120);
            }
            if (btnEliminarPago != null)
            {
                btnEliminarPago.Text = "− Quitar pago";
                AplicarMedidaBoton(btnEliminarPago, 120);
            }

            // The charge button is only restyled here; MontarCobroLateral gives it its own fixed
            // row.
            if (btnAplicarPago != null) TemaTouch.Estilo(btnAplicarPago, TemaTouch.Exito, Color.White, 16f, true);

            // Row indexes 0 to 4 must match the five row styles from CrearRaizCobroLateral, where
            // only row 2 (the grid) stretches.
            raiz.Controls.Add(titulosCobro, 0, 0);
            raiz.Controls.Add(barraForma, 0, 1);
            if (gridControlPagos != null) raiz.Controls.Add(gridControlPagos, 0, 2);
            raiz.Controls.Add(botones, 0, 3);
            AgregarMarcaAlCobro(raiz, 4);

            // The wrapper scrolls. The root is undocked in AjustarCobroLateral so it can grow
            // taller than the visible area.
            var desplazable = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Transparent };
            desplazable.Controls.Add(raiz);

            // La raíz toma el ancho del área desplazable y, de alto, lo que haya o su mínimo:
            // así la rejilla crece con el espacio y, si no cabe, el área se desplaza.
            void AjustarCobroLateral()
            {
                // Example: client 400 wide and 500 high, with a minimum of 650 at that width,
                // gives a 400 by 650 root. The extra 150 pixels make the panel scroll. If the
                // minimum is only 420, the root is 500 high and the grid takes the extra 80.
                var ancho = desplazable.ClientSize.Width;
                raiz.Dock = DockStyle.None;
                raiz.Width = ancho;
                raiz.Height = Math.Max(desplazable.ClientSize.Height, MinimoAltoCobro(raiz, ancho));
            }

            // Ya montado en la página: fija el ancho del panel y acomoda la raíz dentro.
            void LigarCobroAlPedazo()
            {
                // The panel width is set first, so the root is sized from the final width and not
                // from a stale one.
                AjustarAnchoCobroLateral();
                AjustarCobroLateral();
            }

            // Every resize of the scroll area recomputes the root, which keeps the grid filling
            // the space as the page grows or shrinks.
            desplazable.SizeChanged += (_, _) => AjustarCobroLateral();

            MontarCobroLateral(desplazable, btnAplicarPago, Esc(64));

            // Called once after mounting so the sizes are correct before any resize event fires.
            LigarCobroAlPedazo();
        }

        /// <summary>
        /// Exposes the method-button bar of the simplified layout; it is null until
        /// EngancharBotonesFormaPagoSimplificada has run.
        /// </summary>
        internal FlowLayoutPanel FormasPagoSimplificadaParaMedir => _flowFormasPagoSimplificada;

        private void EngancharBotonesFormaPagoSimplificada(FlowLayoutPanel flujoClave)
        {
            // A name is only assigned when the bar has none, so a name that already exists is
            // kept.
            _flowFormasPagoSimplificada = flujoClave;
            if (string.IsNullOrEmpty(flujoClave.Name)) flujoClave.Name = "formasPagoSimplificada";
            RefrescarBotonesFormaPagoSimplificada();

            // Both handlers re-highlight the active method, one when another payment row gets
            // focus and one when a row's IdFormaPago value changes, whatever the source of that
            // change.
            if (gridViewPagos != null)
                gridViewPagos.FocusedRowChanged += (_, _) => ResaltarFormaPagoSimplificadaActiva();

            if (dtPagos != null)
                dtPagos.ColumnChanged += (_, e) =>
                {
                    if (e.Column?.ColumnName == "IdFormaPago") ResaltarFormaPagoSimplificadaActiva();
                };
        }

        private void RefrescarBotonesFormaPagoSimplificada()
        {
            // Without the bar or the methods table there is nothing to build, and existing buttons
            // are left in place.
            if (_flowFormasPagoSimplificada == null || dtFormasPago == null) return;

            _flowFormasPagoSimplificada.SuspendLayout();
            try
            {
                // Only SimpleButtons whose Tag is an int are removed, which are the ones this
                // method adds. The caption and key text box in the same bar survive a refresh, and
                // ToList avoids changing the collection while enumerating it.
                foreach (var sobra in _flowFormasPagoSimplificada.Controls.Cast<Control>()
                    .Where(c => c is SimpleButton && c.Tag is int).ToList())
                {
                    _flowFormasPagoSimplificada.Controls.Remove(sobra);
                    sobra.Dispose();
                }

                // Button height matches the taller of the large icon size and the key text box, so
                // the whole bar lines up in one height.
                var alto = Math.Max(Esc(IconoBarraGrandePx), _txtClaveForma?.Height ?? 0);
                var hayClave = dtFormasPago.Columns.Contains("Clave");
                foreach (DataRow fila in dtFormasPago.Rows)
                {
                    // Rows without an id are skipped, so a blank or placeholder row produces no
                    // button.
                    if (fila["IdFormaPago"] == DBNull.Value) continue;
                    var id = Convert.ToInt32(fila["IdFormaPago"]);
                    var nombre = fila["Nombre"]?.ToString() ?? string.Empty;
                    // The key is optional. A missing "Clave" column or a DBNull value gives an
                    // empty key, and the text then shows just the name with no parentheses.
                    // "Efectivo" with key " 1 " shows "Efectivo  (1)".
                    var clave = hayClave && fila["Clave"] != DBNull.Value
                        ? (fila["Clave"]?.ToString() ?? string.Empty).Trim() : string.Empty;
                    // The palette is stored by id and overwritten on each refresh, so later
                    // colouring follows the current table.
                    _paletaFormaTouch[id] = PaletaFormaPago(fila);

                    // AutoSize with a maximum width of 0 lets the width follow the text, from
                    // Esc(80) upward, while the height stays fixed at alto.
                    var boton = new SimpleButton
                    {
                        Text = clave.Length > 0 ? $"{nombre}  ({clave})" : nombre,
                        Tag = id,
                        AutoSize = true,
                        MinimumSize = new Size(Esc(80), alto),
                        MaximumSize = new Size(0, alto),
                        Margin = new Padding(0, 0, Esc(6), Esc(6)),
                        ToolTip = clave.Length > 0
                            ? $"Cobrar con {nombre}. Con el teclado: {clave} y Enter en «Forma de pago (clave)»."
                            : $"Cobrar con {nombre}."
                    };
                    boton.Appearance.Font = TemaTouch.Fuente(10f);
                    boton.Appearance.Options.UseFont = true;
                    boton.LookAndFeel.UseDefaultLookAndFeel = false;
                    boton.LookAndFeel.Style = LookAndFeelStyle.Flat;
                    // The lambda captures this iteration's id and nombre, so each button applies
                    // its own method.
                    boton.Click += (_, _) => ElegirFormaPagoConBoton(id, nombre);
                    _flowFormasPagoSimplificada.Controls.Add(boton);
                }
            }
            finally
            {
                // ResumeLayout sits in finally so the bar lays out again even if a row throws part
                // way.
                _flowFormasPagoSimplificada.ResumeLayout();
            }

            // After a rebuild the highlight is restored for the focused payment row.
            ResaltarFormaPagoSimplificadaActiva();
        }

        private void ResaltarFormaPagoSimplificadaActiva()
        {
            if (_flowFormasPagoSimplificada == null || dtPagos == null) return;
            // The button whose Tag matches the focused row's method id is highlighted by
            // ResaltarBotonesFormaPago.
            ResaltarBotonesFormaPago(_flowFormasPagoSimplificada, IdFormaPagoDeLaFilaActiva());
        }

        private void ElegirFormaPagoConBoton(int idFormaPago, string nombre)
        {
            // A method button can be pressed from capture. The form first tries to enter payment,
            // and if that fails nothing is applied.
            if (!AsegurarEnCobro()) return;
            AplicarFormaPagoTouch(idFormaPago, nombre);
            ResaltarFormaPagoSimplificadaActiva();
            // The key box is cleared so a key that was typed earlier is not applied again. Focus
            // then goes to the amount of the target payment row.
            if (_txtClaveForma != null) _txtClaveForma.Text = string.Empty;
            IrAMontoDesdeClave(FilaPagoDestino());
        }

        private static int MinimoAltoCobro(TableLayoutPanel raiz, int ancho)
        {
            // Computes the smallest root height that still shows every row: padding plus, per row,
            // a fixed height, the control's minimum (percent rows) or its preferred height at the
            // inner width (auto rows). Example: padding 8 each side gives 16; rows of 66, 40, 72
            // plus 8, 110 and 24 give a total of 336.
            var interior = Math.Max(0, ancho - raiz.Padding.Horizontal);
            var alto = raiz.Padding.Vertical;
            for (var i = 0; i < raiz.RowStyles.Count; i++)
            {
                // Only column 0 is checked, which matches the single-column roots built here. An
                // empty non-absolute row adds nothing.
                var control = raiz.GetControlFromPosition(0, i);
                var estilo = raiz.RowStyles[i];
                if (estilo.SizeType == SizeType.Absolute) alto += (int)estilo.Height;
                else if (control != null)
                    alto += estilo.SizeType == SizeType.Percent
                        ? control.MinimumSize.Height + control.Margin.Vertical
                        : control.GetPreferredSize(new Size(Math.Max(0, interior - control.Margin.Horizontal), 0)).Height + control.Margin.Vertical;
            }
            return alto;
        }

        private void ArmarCobroLateralTactilParcial(ref bool armado)
        {
            // Returning before armado is set leaves it false, and the caller then builds the
            // simplified layout.
            if (panelPagos == null || xtraTabPagePuntoDeVenta == null) return;

            // La búsqueda táctil se aloja en su propio panel junto al cobro.
            var centro = new DevExpress.XtraEditors.PanelControl { Dock = DockStyle.Right, BorderStyle = BorderStyles.NoBorder };
            // The search panel is added to the page before the search is created, so a failure
            // still leaves the empty panel to be centred.
            xtraTabPagePuntoDeVenta.Controls.Add(centro);
            try
            {
                var busqueda = NuevaBusquedaTouch(false);
                busqueda.Incrustar();
                centro.Controls.Add(busqueda);
                // In the measuring window the search is embedded but not shown.
                if (!_simplificadaParaMedir) busqueda.Show();
                _busquedaIncrustada = busqueda;
            }
            catch (Exception ex)
            {
                // A failed search is only logged; the rest of the touch payment column is still
                // built.
                AppLogger.Warn("[VentanaSimplificada] no se pudo alojar la búsqueda táctil: " + ex.Message);
            }

            // The search panel is re-centred on each page resize and once now.
            xtraTabPagePuntoDeVenta.SizeChanged += (_, _) => CentroDelPiso(centro);
            CentroDelPiso(centro);
            // The flag marks that the touch layout is in use. It is set here, before the column is
            // built.
            _pagosTouchLayoutActivo = true;

            // Los controles del cobro clásico se ocultan; el cobro táctil los sustituye.
            foreach (var control in new Control[]
            {
                lblTituloPago, lblTotalAPagar, lblCambioPago, lblMontoPago, txtMontoPago, btnPagoExacto,
                btn50, btn100, btn200, btn500, btn1000, btnAgregarPago, btnEliminarPago
            })
            {
                if (control != null) control.Visible = false;
            }

            // Docked at the top and auto-sized, the root grows with its rows, and the scrollable
            // control below scrolls when the rows are taller than the panel.
            var raiz = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(Esc(8)),
                BackColor = Color.Transparent
            };
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Cada control táctil ocupa su propio renglón de la raíz: alto fijo o, con 0, a su medida.
            void AgregarControlTouchAlCobro(Control control, int alto)
            {
                // RowCount follows RowStyles.Count, and each control goes into the row just added,
                // so rows appear in call order. Example: the third call adds row index 2.
                raiz.RowStyles.Add(alto > 0 ? new RowStyle(SizeType.Absolute, alto) : new RowStyle(SizeType.AutoSize));
                raiz.RowCount = raiz.RowStyles.Count;
                control.Dock = DockStyle.Fill;
                raiz.Controls.Add(control, 0, raiz.RowStyles.Count - 1);
            }

            AgregarControlTouchAlCobro(CrearConteosCobro(), 0);

            _headerTotales = new PagosHeaderTotales(lblTotalAPagarValor, lblCambioPagoValor, TemaTouch.Panel, 10f, 24f, 13f, 22, true);
            AgregarControlTouchAlCobro(_headerTotales.Control, 0);

            // Large right-aligned amount display with a fixed row of Esc(52); it starts at
            // "$0.00".
            _montoDisplayTouch = new LabelControl { Text = "$0.00", AutoSizeMode = LabelAutoSizeMode.Horizontal };
            _montoDisplayTouch.Appearance.Font = TemaTouch.Fuente(22f, true);
            _montoDisplayTouch.Appearance.BackColor = TemaTouch.Panel;
            _montoDisplayTouch.Appearance.ForeColor = TemaTouch.Texto;
            _montoDisplayTouch.Appearance.Options.UseFont = true;
            _montoDisplayTouch.Appearance.Options.UseBackColor = true;
            _montoDisplayTouch.Appearance.Options.UseForeColor = true;
            _montoDisplayTouch.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _montoDisplayTouch.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            AgregarControlTouchAlCobro(_montoDisplayTouch, Esc(52));

            _flowFormasPagoTouch = new FlowLayoutPanel
            {
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, Esc(6), 0, 0)
            };
            AgregarControlTouchAlCobro(_flowFormasPagoTouch, 0);

            // Tres botones de acción: otra forma de pago, quitar y pago exacto.
            var botonera = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            // Column widths of 40, 30 and 30 percent give the wider "+ Otra forma" button more
            // room than Quitar and Exacto.
            botonera.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            botonera.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            botonera.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            botonera.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            botonera.Controls.Add(AplicarFormasBotonesGrandes(BotonTouch("+ Otra forma", Esc(150), Esc(48), TemaTouch.Acento, Color.White, (_, _) => AgregarFormaTouch())), 0, 0);
            botonera.Controls.Add(AplicarFormasBotonesGrandes(BotonTouch("Quitar", Esc(110), Esc(48), TemaTouch.Neutro, TemaTouch.Texto, (_, _) => QuitarFilaTouch())), 1, 0);
            // Exacto reuses the exact-payment button's handler through ClickBoton, even though
            // that button was hidden above.
            botonera.Controls.Add(AplicarFormasBotonesGrandes(BotonTouch("Exacto", Esc(110), Esc(48), TemaTouch.Neutro, TemaTouch.Texto, (_, _) => ClickBoton(btnPagoExacto))), 2, 0);
            AgregarControlTouchAlCobro(botonera, Esc(54));

            AgregarControlTouchAlCobro(ConstruirTecladoTouch(), Esc(216));

            // The denomination row is treated as a FlowLayoutPanel. AutoScroll is turned off and
            // auto size on, so it takes its full height inside the scrolling column and does not
            // scroll on its own.
            var denominacionesTouch = (FlowLayoutPanel)ConstruirDenominacionesTouch();
            denominacionesTouch.AutoScroll = false;
            denominacionesTouch.AutoSize = true;
            denominacionesTouch.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            AgregarControlTouchAlCobro(denominacionesTouch, 0);

            if (gridControlPagos != null)
            {
                gridControlPagos.Margin = new Padding(0, Esc(4), 0, Esc(4));
                // In this layout the payments grid gets a fixed Esc(110) row and does not stretch.
                AgregarControlTouchAlCobro(gridControlPagos, Esc(110));
            }
            if (btnAplicarPago != null)
                TemaTouch.Estilo(btnAplicarPago, TemaTouch.Exito, Color.White, 17f, true);

            if (_lblMarcaFooter != null)
            {
                // AgregarMarcaAlCobro adds no row style, so the row is appended first and its
                // index passed in.
                raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                AgregarMarcaAlCobro(raiz, raiz.RowStyles.Count - 1);
            }

            var desplazable = new DevExpress.XtraEditors.XtraScrollableControl { Dock = DockStyle.Fill, AutoScroll = true };
            desplazable.Controls.Add(raiz);
            // The charge row here is Esc(68), taller than the Esc(64) used by the simplified
            // layout.
            MontarCobroLateral(desplazable, btnAplicarPago, Esc(68));

            if (gridViewPagos != null)
                gridViewPagos.FocusedRowChanged += (_, _) => RefrescarBotonesFormaPagoTouch();

            RefrescarBotonesFormaPagoTouch();
            SincronizarDesdeFilaTouch();
            // Reached only when the page and payments panel exist, so the caller skips the
            // fallback.
            armado = true;
        }

        private void ArmarCobroLateralTactil()
        {
            // The flag starts false; any early return inside the touch builder leaves it false and
            // triggers the simplified layout.
            var yaArmado = false;
            ArmarCobroLateralTactilParcial(ref yaArmado);
            if (!yaArmado) ArmarCobroLateral();
        }

        /// <summary>La raíz del cobro lateral: cinco renglones, de los que solo la rejilla de pagos
        /// crece con el espacio disponible.</summary>
        private TableLayoutPanel CrearRaizCobroLateral()
        {
            // RowCount is declared as 5 because ArmarCobroLateral fills exactly rows 0 to 4.
            var raiz = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(Esc(8)),
                BackColor = Color.Transparent
            };
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // total y cambio
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // forma de pago
            raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // rejilla de pagos
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // denominaciones y botones
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // marca
            return raiz;
        }

        /// <summary>La fila de conteos de artículos y unidades, con los rótulos sin ajuste automático.</summary>
        private FlowLayoutPanel CrearConteosCobro()
        {
            var fila = Renglon();
            fila.Dock = DockStyle.Fill;
            // The four labels are switched off auto size before being paired, so each pair keeps
            // the size Par gives it.
            foreach (var numero in new LabelControl[] { lblGeneral, lblItemCount, lblUnidades, lblUnidadesCount })
                if (numero != null) numero.AutoSizeMode = LabelAutoSizeMode.None;
            fila.Controls.Add(Par(lblGeneral, lblItemCount));
            fila.Controls.Add(Par(lblUnidades, lblUnidadesCount));
            return fila;
        }

        /// <summary>Coloca la marca al pie del cobro, en el renglón indicado.</summary>
        private void AgregarMarcaAlCobro(TableLayoutPanel raiz, int renglon)
        {
            // With no brand label the call does nothing, and the row reserved for it stays empty.
            if (_lblMarcaFooter == null) return;
            _lblMarcaFooter.AutoSizeMode = LabelAutoSizeMode.None;
            _lblMarcaFooter.Dock = DockStyle.None;
            _lblMarcaFooter.Appearance.Font = TemaTouch.Fuente(8.5f);
            _lblMarcaFooter.Appearance.ForeColor = TemaTouch.TextoTenue;
            _lblMarcaFooter.Margin = new Padding(0, Esc(4), 0, 0);
            raiz.Controls.Add(_lblMarcaFooter, 0, renglon);
        }

        private void MontarCobroLateral(Control desplazable, DevExpress.XtraEditors.SimpleButton cobrar, int altoCobrar)
        {
            // A new bordered panel docked right is created on every call. It is stored in the
            // field that AjustarAnchoCobroLateral resizes.
            _panelCobroLateral = new DevExpress.XtraEditors.PanelControl
            {
                Dock = DockStyle.Right,
                BorderStyle = BorderStyles.Simple
            };

            var envoltura = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            envoltura.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            envoltura.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var margen = new Padding(Esc(8), Esc(4), Esc(8), Esc(8));
            // The bottom row holds the charge button at its height plus the vertical margin.
            // Esc(64) with margins of Esc(4) and Esc(8) gives 64 + 4 + 8 = 76 when Esc(n) is n.
            // Without a button the row is 0, and the scroll area gets all the height.
            envoltura.RowStyles.Add(new RowStyle(SizeType.Absolute, cobrar != null ? altoCobrar + margen.Vertical : 0));

            desplazable.Dock = DockStyle.Fill;
            desplazable.Margin = new Padding(0);
            envoltura.Controls.Add(desplazable, 0, 0);

            if (cobrar != null)
            {
                cobrar.Dock = DockStyle.Fill;
                cobrar.Margin = margen;
                envoltura.Controls.Add(cobrar, 0, 1);
            }

            _panelCobroLateral.Controls.Add(envoltura);
            xtraTabPagePuntoDeVenta.Controls.Add(_panelCobroLateral);

            // The detail grid is brought to the front after the right-docked panel is added, so
            // its docking is laid out against the remaining space and it does not sit under the
            // panel.
            gridControlDetalle?.BringToFront();

            // El ancho del cobro se recalcula cada vez que cambia el tamaño de la página.
            xtraTabPagePuntoDeVenta.SizeChanged += (_, _) => AjustarAnchoCobroLateral();
        }

        private void AjustarAnchoCobroLateral()
        {
            if (_panelCobroLateral == null || xtraTabPagePuntoDeVenta == null) return;

            // The width is 38 percent of the page, between Esc(380) and Esc(440) for the touch
            // simplified window or Esc(560) otherwise. When Esc(n) is n, a 1200-pixel page gives
            // 456, which is cut to 440 in touch mode. An 800-pixel page gives 304, raised to 380.
            var ancho = (int)Math.Round(xtraTabPagePuntoDeVenta.ClientSize.Width * 0.38d);
            ancho = Math.Max(Esc(380), Math.Min(Esc(_ventanaSimplificadaTactil ? 440 : 560), ancho));
            // The width is assigned only when it differs, which avoids a layout pass on every page
            // resize.
            if (_panelCobroLateral.Width != ancho) _panelCobroLateral.Width = ancho;
        }

        private void EngancharLogoDeFondoDelTicket()
        {
            // Both grid objects are needed, one for the draw event and one for invalidation.
            if (gridViewDetalle == null || gridControlDetalle == null) return;

            _logoTicketZaltanex = LogoDeFondo.DeIxriZo();

            // Con ambos logos disponibles se alternan con un temporizador; en la ventana para
            // medir solo se usa el de IxriZo.
            _logoTicketNegocio = _simplificadaParaMedir ? null : LogoDeFondo.DelNegocio();
            // The business logo is preferred. If neither logo loads, nothing is hooked and the
            // grid draws normally.
            _logoTicketActivo = _logoTicketNegocio ?? _logoTicketZaltanex;
            if (_logoTicketActivo == null) return;

            gridViewDetalle.CustomDrawEmptyForeground += GridViewDetalle_LogoDeFondo;
            if (_logoTicketNegocio != null && _logoTicketZaltanex != null)
            {
                // Interval is in milliseconds, so a value of 5 from Segundos() alternates the
                // logos every 5000 ms.
                _timerLogoTicket = new System.Windows.Forms.Timer { Interval = LogoDeFondo.Segundos() * 1000 };
                _timerLogoTicket.Tick += (_, _) =>
                {
                    // Each tick swaps to the other logo and invalidates the grid so the empty area
                    // is redrawn.
                    _logoTicketActivo = ReferenceEquals(_logoTicketActivo, _logoTicketZaltanex)
                        ? _logoTicketNegocio : _logoTicketZaltanex;
                    gridControlDetalle.Invalidate();
                };
                _timerLogoTicket.Start();
            }

            // El logo del negocio se suelta al cerrar la ventana.
            FormClosed += (_, _) =>
            {
                _timerLogoTicket?.Stop();
                _timerLogoTicket?.Dispose();
                // Only the business logo is disposed here. The IxriZo one is not released by
                // this form.
                _logoTicketNegocio?.Dispose();
            };
        }

        private void GridViewDetalle_LogoDeFondo(object sender, CustomDrawEventArgs e)
        {
            // The logo is copied to a local once, so the timer swapping it mid-draw cannot mix two
            // logos in one paint.
            var logo = _logoTicketActivo;
            if (logo == null || gridViewDetalle == null) return;

            var area = e.Bounds;
            if (gridViewDetalle.GetViewInfo() is GridViewInfo info && info.RowsInfo.Count > 0)
            {
                // With visible rows, the drawing area starts below the lowest row, so the logo
                // never covers ticket lines.
                var ultimaFila = info.RowsInfo.Max(r => r.Bounds.Bottom);
                area = Rectangle.FromLTRB(e.Bounds.Left, Math.Max(e.Bounds.Top, ultimaFila), e.Bounds.Right, e.Bounds.Bottom);
            }
            // Less than Esc(90) of free height draws nothing, which keeps the logo from being
            // squeezed under a nearly full ticket.
            if (area.Height < Esc(90)) return;

            // Colocar fits the logo into the free area using the factor 0.6.
            LogoDeFondo.Dibujar(e.Cache.Graphics, LogoDeFondo.Colocar(area, logo, 0.6f), logo);
        }

        private bool EntrarACobroSimplificado()
        {
            // Calling again while in payment mode succeeds at once, without repeating the checks
            // or notifying the keyboard controller again.
            if (_cobrandoSimplificada) return true;

            // If the pre-payment check fails, the flag is not set and the caller is told payment
            // could not start.
            if (!RevisarAntesDeCobrar()) return false;

            // The flag is set before the button and totals refresh, so they draw in payment mode.
            _cobrandoSimplificada = true;
            _pagoKeyboardController?.OnAbrirSeccionPagos();
            ActualizarBotonCobroSimplificada();
            ActualizarTotales();
            return true;
        }

        private void SalirDelCobroSimplificado()
        {
            // Outside the simplified window, or when not in payment mode, this does nothing.
            if (!_ventanaSimplificada || !_cobrandoSimplificada) return;

            // Pending payments are cleared while the flag still says payment mode. The button and
            // totals are then refreshed in capture mode.
            LimpiarPagosAlRegresarACaptura();
            _cobrandoSimplificada = false;
            ActualizarBotonCobroSimplificada();
            ActualizarTotales();
        }

        /// <summary>
        /// Si el ticket cambia mientras se está en el cobro, se sale del cobro.
        /// </summary>
        private void SalirDelCobroPorCambioDelTicket()
        {
            // The same check as inside SalirDelCobroSimplificado, applied before the call.
            if (_ventanaSimplificada && _cobrandoSimplificada) SalirDelCobroSimplificado();
        }

        private bool AsegurarEnCobro()
        {
            // Outside the simplified window this is always true. Inside it, the result of
            // EntrarACobrar decides whether payment actions may go ahead.
            return !_ventanaSimplificada || EntrarACobrar();
        }

        private void EnfocarCobroSimplificado()
        {
            // Focus moves only while in payment mode in the simplified window. The key box is
            // preferred when visible; otherwise focus goes to the payments grid if it exists.
            if (!_ventanaSimplificada || !_cobrandoSimplificada) return;

            if (_txtClaveForma != null && _txtClaveForma.Visible) EnfocarClaveForma();
            else gridControlPagos?.Focus();
        }
    }
}
