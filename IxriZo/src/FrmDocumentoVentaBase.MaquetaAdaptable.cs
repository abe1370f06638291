using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Ui;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Security;
using IxriZo.Trazabilidad;

namespace IxriZo
{
    /// <summary>
    /// Ventana base de los documentos de venta (Ticket/Factura).
    /// </summary>
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        // ============================================================
        // MAQUETA ORIGINAL Y AJUSTE ADAPTABLE AL TAMAÑO DE LA VENTANA
        // ------------------------------------------------------------
        // Las posiciones de la maqueta se diseñaron para la anchura de un
        // monitor grande. En una ventana mediana los controles se montaban
        // unos sobre otros, porque la maqueta es de posiciones fijas.
        //
        // Se conserva la maqueta (bounds relativos a cada panel, capturados
        // después del InitializeComponent) y se la ajusta con el motor de
        // Core.Ui (BandaFluida para el encabezado y la captura, PieVentaLayout
        // para el pie). Con la anchura de la maqueta no se mueve un solo
        // control; más angosto, cada banda se reajusta sola.
        // ============================================================

        private void CapturarMaquetaOriginal()
        {
            // Capture must run only once and before any adaptation. If it ran again after a narrow
            // layout, the compact bounds would become the design ones.
            if (_maquetaCapturada) return;

            _celdasEncabezado.Clear();
            _celdasCaptura.Clear();

            // Superficie mínima de cada escritura con ancho fijo: por debajo de ella
            // se convertía en un punto.
            var compacto = new Dictionary<Control, int>();
            // Controls not registered here keep their original width as the compact width. The
            // numbers are minimum widths in pixels.
            void CompactoDe(Control c, int ancho) { if (c != null) compacto[c] = ancho; }
            CompactoDe(txtFecha, 85);
            CompactoDe(txtHora, 95);
            CompactoDe(txtCaja, 110);
            CompactoDe(txtCajero, 120);
            CompactoDe(txtDocumento, 105);
            CompactoDe(txtClienteNombre, 200);
            CompactoDe(txtNombreArticulo, 240);

            // Fila 1.
            AgregarCelda(_celdasEncabezado, compacto, "Fecha y hora", lblFecha, txtFecha, txtHora);
            AgregarCelda(_celdasEncabezado, compacto, "Caja", lblCaja, txtCaja);
            AgregarCelda(_celdasEncabezado, compacto, "Cajero", lblCajero, txtCajero);
            AgregarCelda(_celdasEncabezado, compacto, "Vendedor", lblVendedor, txtVendedor);
            AgregarCelda(_celdasEncabezado, compacto, "Nivel de precio", lblPrecio, cmbPrecio);
            AgregarCelda(_celdasEncabezado, compacto, "Tasa", lblTasa, cmbTasa);
            AgregarCelda(_celdasEncabezado, compacto, "Descuento general", lblDescuentoGeneral, txtDescuentoGeneral);
            AgregarCelda(_celdasEncabezado, compacto, "Almacén", lblAlmacen, txtAlmacen);
            AgregarCelda(_celdasEncabezado, compacto, "Documento", lblDocumento, txtDocumento);
            AgregarCelda(_celdasEncabezado, compacto, "Precio libre", chkVentaPrecioLibre);
            AgregarCelda(_celdasEncabezado, compacto, "Nota / Factura", radioTicket, radioFactura);
            AgregarCelda(_celdasEncabezado, compacto, "Cliente", labelControl3, txtClienteNombre, btnBuscarCliente);
            AgregarCelda(_celdasEncabezado, compacto, "Puntos del cliente", _lblPuntosCliente);
            AgregarCelda(_celdasEncabezado, compacto, "Lista de precio", _lblListaPrecioCliente);
            AgregarCelda(_celdasEncabezado, compacto, "Saldo a favor", _lblSaldoMonederoCliente);
            AgregarCelda(_celdasEncabezado, compacto, "Saldo Emida", _lblSaldoEmida);

            // Fila 2.
            AgregarCelda(_celdasEncabezado, compacto, "Aviso de oferta", _lblAvisoOferta);

            // Fila 3.
            AgregarCelda(_celdasEncabezado, compacto, "Convenio del cliente", _lblConvenioCliente);

            // Fila 4: anclada a la derecha.
            AgregarCelda(_celdasEncabezado, compacto, "Modo híbrido", _lblModoHibridoPos);
            // An anchored cell is left out of the design width and is not restored from the
            // layout; ColocarSemaforoHibrido places it instead.
            var celdaHibrido = _celdasEncabezado.LastOrDefault(c => c.Nombre == "Modo híbrido");
            if (celdaHibrido != null) celdaHibrido.Anclada = true;

            // Fila de captura.
            AgregarCelda(_celdasCaptura, compacto, "SKU", labelControl1, txtArticuloCodigo);
            AgregarCelda(_celdasCaptura, compacto, "Descripción", labelControl2, txtNombreArticulo);
            AgregarCelda(_celdasCaptura, compacto, "Existencia", lblExist, txtExistencia);
            AgregarCelda(_celdasCaptura, compacto, "Cantidad", RotuloDe(txtCantidad), txtCantidad);
            AgregarCelda(_celdasCaptura, compacto, "Precio unitario", RotuloDe(txtPrecioUnitario), txtPrecioUnitario);
            AgregarCelda(_celdasCaptura, compacto, "Descuento", RotuloDe(txtDescuento), txtDescuento);
            AgregarCelda(_celdasCaptura, compacto, "Importe", RotuloDe(txtImporteInput), txtImporteInput);
            // Extra input cells get no label, so each one is only its control.
            foreach (var (nombre, control) in CeldasDeCapturaEnFranja()) AgregarCelda(_celdasCaptura, compacto, nombre, control);

            // Se capturan también los controles que solo se reposicionan en los
            // escritorios Grid: si no, nacerían en compacto y jamás volverían.
            var solo = new Control?[] { pb_Logo_PDV_01, _lblMarcaFooter, _btnLupaFooter, _btnCobrarFooter,
                lblGeneral, lblItemCount, lblUnidades, lblUnidadesCount,
                lblAPagar, lblAPagarValor, lblPagado, lblPagadoValor, lblCambio, lblCambioValor,
                btnEliminarLinea };
            foreach (var c in solo)
                if (c != null && !_maquetaOriginal.ContainsKey(c)) _maquetaOriginal[c] = c.Bounds;

            // Los paneles de las bandas.
            foreach (var P in new[] { panelHeader, panelInput, panelFooter })
                if (P != null && !_maquetaOriginal.ContainsKey(P)) _maquetaOriginal[P] = P.Bounds;

            // The original fonts are saved because the compact footer replaces them with smaller
            // sizes; the designed layout restores them from here.
            foreach (var lbl in new[] { lblAPagar, lblAPagarValor, lblPagado, lblPagadoValor, lblCambio, lblCambioValor })
                if (lbl != null && !_fuenteOriginalPie.ContainsKey(lbl)) _fuenteOriginalPie[lbl] = lbl.Appearance.Font;

            // El botón COBRAR del pie y el semáforo se anclan arriba a la izquierda:
            // su sitio lo fija el ajuste adaptable.
            if (_btnCobrarFooter != null)
                _btnCobrarFooter.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            if (_lblModoHibridoPos != null)
                _lblModoHibridoPos.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // Anchura a la que cada banda muestra todo sin comprimir nada.
            _anchoDisenoEncabezado = AnchoDeDiseno(_celdasEncabezado);
            _anchoDisenoCaptura = AnchoDeDiseno(_celdasCaptura);

            // Holgura vertical por encima del panel de cada escritorio.
            // Se mide una vez y no se guarda en ningún .resx.
            if (xtraTabControl1 != null && xtraTabPagePuntoDeVenta != null)
            {
                // The tab header height is the difference between the tab control and its page.
                // Values of 0 or 120 px and up are discarded, which leaves _altoCabeceraTab
                // unchanged.
                var holgura = xtraTabControl1.Height - xtraTabPagePuntoDeVenta.Height;
                if (holgura > 0 && holgura < 120) _altoCabeceraTab = holgura;
            }

            _maquetaCapturada = true;
        }

        // La etiqueta del editor de la captura.
        private LabelControl? RotuloDe(Control editor)
            => _rotulosCaptura.TryGetValue(editor, out var l) ? l : null;

        /// <summary>Cuánto cabe de una celda: su contenido sin una sola separación de más.</summary>
        private static int MedirCelda(CeldaUi celda, bool compactar)
        {
            var ancho = 0;
            var primero = true;
            foreach (var m in celda.Miembros)
            {
                // Members marked SoloCompacto count only when compacting. A hidden member is
                // skipped unless it is SoloCompacto.
                if (m.SoloCompacto && !compactar) continue;
                if (!m.Control.Visible && !m.SoloCompacto) continue;
                if (!primero) ancho += m.Gap;
                ancho += compactar ? m.AnchoCompacto : m.AnchoOriginal;
                primero = false;
            }
            // The minimum is 1 so an empty cell never gets width 0 when passed to the engine.
            return Math.Max(1, ancho);
        }

        /// <summary>Anchura de la ventana a la que todo volvía a su sitio de siempre.</summary>
        private int AnchoDeDiseno(List<CeldaUi> celdas)
        {
            var ancho = 0;
            foreach (var c in celdas)
            {
                if (c.Anclada) continue;
                foreach (var m in c.Miembros)
                    if (!m.SoloCompacto && _maquetaOriginal.TryGetValue(m.Control, out var b))
                        ancho = Math.Max(ancho, b.Right);
            }
            // Adds an 8 px margin to the rightmost edge. With no captured bounds it returns 1, so
            // that band is never treated as narrow.
            return ancho > 0 ? ancho + 8 : 1;
        }

        /// <summary>Dispara el ajuste cuando cambia el tamaño de la ventana o de las bandas.</summary>
        private void SuscribirReajustes()
        {
            SizeChanged += ReajustarLayout;
            if (panelHeader != null) panelHeader.SizeChanged += ReajustarLayout;
            if (panelInput != null) panelInput.SizeChanged += ReajustarLayout;
            if (panelFooter != null)
            {
                panelFooter.SizeChanged += ReajustarLayout;
                panelFooter.ControlAdded += ReajustarLayout;
            }

            // Los indicadores de cliente se hacen visibles y se ocultan por su
            // cuenta; cada cambio pide reacomodar la franja.
            foreach (var c in new Control?[] { _lblPuntosCliente, _lblListaPrecioCliente, _lblSaldoEmida, _lblSaldoMonederoCliente, _lblAvisoOferta, _lblConvenioCliente })
                if (c != null) c.VisibleChanged += ReajustarLayout;
        }

        private void AjustarLayoutAdaptable()
        {
            // _ajustandoLayout blocks reentry: changing panel heights raises SizeChanged on the
            // panels, which are subscribed to ReajustarLayout.
            if (!_maquetaCapturada || _ajustandoLayout || IsDisposed) return;
            if (panelHeader == null || panelFooter == null || panelInput == null) return;
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

            _ajustandoLayout = true;
            try
            {
                // The toolbar goes first because its height changes the space left for the header
                // and footer. The header goes before the footer, whose available height depends on
                // the header and input heights.
                AjustarBotonera();
                AcomodarBanda(_celdasEncabezado, panelHeader, _anchoDisenoEncabezado);
                // The traffic light is only placed at the right edge when the header has its full
                // design width. When narrow, it is an anchored cell and keeps its captured
                // position.
                if (panelHeader.Width >= _anchoDisenoEncabezado)
                    ColocarSemaforoHibrido();   // la cuarta fila ancla el semáforo a su derecha
                AcomodarBanda(_celdasCaptura, panelInput, _anchoDisenoCaptura);
                AcomodarPie();
            }
            catch (Exception ex)
            {
                // Nunca se permite que un ajuste de layout rompa la captura de ventas.
                AppLogger.Debug("[LayoutAdaptable] " + ex.Message);
            }
            finally
            {
                _ajustandoLayout = false;
            }
        }

        /// <summary>
        /// Acomoda una banda con el motor BandaFluida: con un ancho que le sobre
        /// es la maqueta exacta de siempre; con uno estrecho las celdas bajan o
        /// se estrechan, y el alto que el panel necesita se vuelve el suyo.
        /// </summary>
        private void AcomodarBanda(List<CeldaUi> celdas, PanelControl panel, int anchoDiseno)
        {
            if (celdas.Count == 0 || panel.Width <= 0) return;

            // Narrow means the panel is narrower than the design width. At exactly that width the
            // layout is restored unchanged.
            var estrecha = panel.Width < anchoDiseno;

            // Los rótulos de la captura solo se muestran cuando la banda es
            // estrecha; lo decide la anchura de la banda, no la del propio control.
            if (ReferenceEquals(celdas, _celdasCaptura))
                foreach (var rotulo in _rotulosCaptura.Values)
                    rotulo.Visible = estrecha;

            if (!estrecha)
            {
                // Con la anchura de la maqueta cada pieza recupera su sitio exacto:
                // así el escritorio de diseño queda tal cual se lo diseñó.
                foreach (var celda in celdas)
                {
                    if (celda.Anclada) continue;
                    foreach (var m in celda.Miembros)
                        if (!m.SoloCompacto && _maquetaOriginal.TryGetValue(m.Control, out var b))
                            m.Control.Bounds = b;
                }
                // If no positive height was captured, the panel keeps its current height.
                panel.Height = _maquetaOriginal.TryGetValue(panel, out var orig) && orig.Height > 0 ? orig.Height : panel.Height;
                return;
            }

            // Cells are measured in their compact version, because the engine only runs when the
            // band is already narrow.
            var celdasMotor = celdas.Select(c => new Celda(c.Nombre, MedirCelda(c, true), c.Alto, c.Visible)).ToList();
            var plan = BandaFluida.Acomodar(celdasMotor, panel.Width);
            // ToDictionary throws if two cells share a name, and the catch in
            // AjustarLayoutAdaptable would cut the adaptation short. Cell names must be unique per
            // band.
            var colocadas = plan.Celdas.ToDictionary(c => c.Nombre);

            foreach (var celda in celdas)
            {
                // A cell that the plan did not place keeps its previous bounds.
                if (!colocadas.TryGetValue(celda.Nombre, out var c)) continue;
                var x = c.X;
                var primero = true;
                foreach (var m in celda.Miembros)
                {
                    if (m.SoloCompacto == false && !m.Control.Visible) continue;
                    if (!primero) x += m.Gap;
                    m.Control.Bounds = new Rectangle(x, c.Y + m.OffsetY, m.AnchoCompacto, m.Control.Height);
                    x += m.AnchoCompacto;
                    primero = false;
                }
            }

            // The band takes the height the plan asks for, at least 1 px.
            panel.Height = Math.Max(1, plan.Alto);
            foreach (var aviso in plan.Avisos)
                AppLogger.Debug($"[LayoutAdaptable] {panel.Name}: {aviso}");
        }

        /// <summary>
        /// El semáforo de venta híbrida va a la derecha del encabezado, a 10 px
        /// del borde y al frente de los demás controles. Solo se reacomoda cuando
        /// la maqueta ya cabe.
        /// </summary>
        private void ColocarSemaforoHibrido()
        {
            if (_lblModoHibridoPos == null || panelHeader == null) return;
            _lblModoHibridoPos.Location = new Point(
                Math.Max(0, panelHeader.Width - _lblModoHibridoPos.Width - 10), 4);
            _lblModoHibridoPos.BringToFront();
        }

        // ------------------------------------------------------------
        // BOTONERA: en una ventana estrecha se quitan los iconos
        // ------------------------------------------------------------
        // La decisión es por medición real, no por umbral de píxeles: se compara
        // el alto que la botonera pide mostrando todo contra el que pide sin
        // iconos, y solo se quitan estos últimos si se recupera al menos
        // GananciaMinimaBotonera px. En el escritorio de diseño nada cambia:
        // allí la botonera cabe completa y se deja exactamente como la entregó
        // su diseñador.

        private void AjustarBotonera()
        {
            if (barManager1 == null || barDockControlTop == null) return;
            if (panelHeader == null) return;

            var ancho = panelHeader.Width;
            if (ancho <= 0) return;

            // Se vuelve a medir solo cuando la ventana de verdad cambió de anchura.
            if (ancho == _anchoBotoneraDecidido) return;
            _anchoBotoneraDecidido = ancho;

            // En el escritorio de diseño la botonera cabe completa y se deja tal
            // cual la entregó su diseñador.
            if (ancho >= _anchoDisenoEncabezado) { AplicarEstiloBotonera(false); _botoneraSinIcono = false; return; }

            // Both measurements apply a style and read the resulting dock height. The final
            // AplicarEstiloBotonera then leaves the style that was chosen, not the last one
            // measured.
            var conIcono = MedirBotonera(false);
            var sinIcono = MedirBotonera(true);
            // Icons are dropped only if that saves at least GananciaMinimaBotonera px of height. A
            // small gain keeps the icons.
            _botoneraSinIcono = conIcono - sinIcono >= GananciaMinimaBotonera;
            AplicarEstiloBotonera(_botoneraSinIcono);
            if (_botoneraSinIcono)
                AppLogger.Debug($"[LayoutAdaptable] botonera: sin icono ahorra {conIcono - sinIcono} px " +
                                $"({conIcono} → {sinIcono}) con {ancho} px de ancho.");
        }

        private int MedirBotonera(bool sinIcono)
        {
            AplicarEstiloBotonera(sinIcono);
            return barDockControlTop.Height;
        }

        private void AplicarEstiloBotonera(bool sinIcono)
        {
            var sitio = sinIcono ? BarItemPaintStyle.Caption : BarItemPaintStyle.CaptionGlyph;
            barManager1.BeginUpdate();
            try
            {
                foreach (BarItem item in barManager1.Items)
                    if (item is BarButtonItem b)
                        b.PaintStyle = sitio;
            }
            finally { barManager1.EndUpdate(); }

            // PerformLayout makes barDockControlTop recompute its height, so MedirBotonera reads
            // the height for the style just applied.
            PerformLayout();
        }

        /// <summary>
        /// El pie (cobro y total a pagar) se achica cuando la ventana es estrecha
        /// o baja; con la anchura y el alto de diseño vuelve a la maqueta y no
        /// cambia nada.
        /// </summary>
        private void AcomodarPie()
        {
            if (panelFooter == null || panelFooter.Width <= 0) return;
            var barras = (barDockControlTop?.Height ?? 0) + (barDockControlBottom?.Height ?? 0);
            // The fixed 120 px is reserved space outside header, input band, tab header and bars;
            // if what is left is under 180 px the footer goes to the compact plan even at full
            // width.
            var altoDisponible = ClientSize.Height - barras - panelHeader.Height - _altoCabeceraTab - panelInput.Height - 120;
            var touch = _btnCobrarFooter != null || _btnLupaFooter != null;

            // Both conditions must hold for the designed footer: width at least AnchoDeDisenoPie
            // and at least 180 px of available height. Failing either hands the whole footer to
            // PieVentaLayout.
            if (panelFooter.Width >= AnchoDeDisenoPie(touch) && altoDisponible >= 180)
            {
                // El pie tiene su sitio de diseño: se devuelve lo que se le hubiera encogido
                // para que quepa en ventanas estrechas y se deja todo como la maqueta.
                foreach (var c in ControlesPie())
                    if (c != null && c != _btnCobrarFooter)
                    {
                        if (_maquetaOriginal.TryGetValue(c, out var b)) c.Bounds = b;
                        // The compact plan may have hidden counters, logo, brand or magnifier;
                        // they are shown again so the full layout is complete.
                        c.Visible = true;
                    }
                foreach (var kv in _fuenteOriginalPie)
                {
                    kv.Key.Appearance.Font = kv.Value;
                    kv.Key.Appearance.Options.UseFont = true;
                }
                if (_maquetaOriginal.TryGetValue(panelFooter, out var orig) && orig.Height > 0)
                    panelFooter.Height = orig.Height;
                else
                    panelFooter.Height = 180;
                if (_btnCobrarFooter != null)
                {
                    // COBRAR va al extremo derecho del pie.
                    _btnCobrarFooter.Visible = true;
                    _btnCobrarFooter.Bounds = new Rectangle(
                        Math.Max(430, panelFooter.Width - 256), 15, 240, 150);
                }
                return;
            }

            // Ventana estrecha o baja: el pie lo calcula PieVentaLayout.
            var plan = PieVentaLayout.Calcular(panelFooter.Width, altoDisponible, touch);

            panelFooter.Height = plan.AltoPie;

            Poner(lblAPagar, plan.RotuloAPagar, plan.PuntosFuente);
            Poner(lblAPagarValor, plan.ValorAPagar, plan.PuntosFuente);
            Poner(lblPagado, plan.RotuloPagado, plan.PuntosFuente);
            Poner(lblPagadoValor, plan.ValorPagado, plan.PuntosFuente);
            Poner(lblCambio, plan.RotuloCambio, plan.PuntosFuente);
            Poner(lblCambioValor, plan.ValorCambio, plan.PuntosFuente);
            Poner(btnEliminarLinea, plan.Basurero);
            Mostrar(lblGeneral, plan.RotuloArticulos, plan.MostrarContadores);
            Mostrar(lblItemCount, plan.ValorArticulos, plan.MostrarContadores);
            Mostrar(lblUnidades, plan.RotuloUnidades, plan.MostrarContadores);
            Mostrar(lblUnidadesCount, plan.ValorUnidades, plan.MostrarContadores);
            Mostrar(pb_Logo_PDV_01, plan.Logo, plan.MostrarLogo);
            if (pb_Logo_PDV_01 != null && plan.MostrarLogo) pb_Logo_PDV_01.SizeMode = PictureBoxSizeMode.Zoom;
            Mostrar(_lblMarcaFooter, plan.Marca, plan.MostrarMarca);
            Mostrar(_btnLupaFooter, plan.Lupa, plan.MostrarLupa);
            Mostrar(_btnCobrarFooter, plan.BotonCobrar, plan.MostrarBotonCobrar);

            foreach (var a in plan.Avisos) AppLogger.Debug("[LayoutAdaptable] pie: " + a);
        }

        private System.Collections.Generic.IEnumerable<Control> ControlesPie()
        {
            yield return pb_Logo_PDV_01;
            yield return _lblMarcaFooter;
            yield return _btnLupaFooter;
            yield return _btnCobrarFooter;
            yield return lblGeneral;
            yield return lblItemCount;
            yield return lblUnidades;
            yield return lblUnidadesCount;
            yield return lblAPagar;
            yield return lblAPagarValor;
            yield return lblPagado;
            yield return lblPagadoValor;
            yield return lblCambio;
            yield return lblCambioValor;
            yield return btnEliminarLinea;
        }

        /// <summary>Ancho al que el pie se ve igual que en el diseñador (todas las escrituras a su sitio).</summary>
        private int AnchoDeDisenoPie(bool touch)
        {
            var ancho = 0;
            foreach (var c in ControlesPie())
                // El botón COBRAR se coloca aparte: su posición no cuenta para la
                // anchura de diseño.
                if (c != null && c != _btnCobrarFooter && _maquetaOriginal.TryGetValue(c, out var b))
                    ancho = Math.Max(ancho, b.Right);
            // Right edge of the rightmost footer control plus 60 px margin; with no captured
            // bounds it falls back to 1280. With touch buttons 256 px is added for COBRAR, e.g.
            // rightmost edge 900 gives 960, or 1216 with touch.
            var original = ancho <= 0 ? 1280 : ancho + 60;
            return touch ? original + 256 : original;
        }

        // Las cajitas del pie: cada control toma la posición y el tamaño que le da el plan.
        private static void Poner(Control? c, Core.Ui.Caja caja)
        {
            if (c == null) return;
            c.Bounds = new Rectangle(caja.X, caja.Y, caja.Ancho, caja.Alto);
        }

        // Lo mismo para los LabelControl de DevExpress: la cajita manda la altura
        // completa y la fuente baja lo justo para caber.
        private static void Poner(LabelControl? lbl, Core.Ui.Caja caja, int puntos)
        {
            if (lbl == null) return;
            lbl.Bounds = new Rectangle(caja.X, caja.Y, caja.Ancho, caja.Alto);
            var fuente = lbl.Appearance.Font;
            // The font is only replaced when the size differs by 0.1 points or more, which avoids
            // creating a new Font on every adjustment.
            if (Math.Abs(fuente.SizeInPoints - puntos) < 0.1f) return;
            lbl.Appearance.Font = new Font(fuente.FontFamily, puntos, fuente.Style);
            lbl.Appearance.Options.UseFont = true;
        }

        private static void Mostrar(Control? c, Core.Ui.Caja caja, bool visible)
        {
            if (c == null) return;
            c.Visible = visible;
            // A hidden control keeps its last bounds.
            if (visible) c.Bounds = new Rectangle(caja.X, caja.Y, caja.Ancho, caja.Alto);
        }

        // ------------------------------------------------------------
        // LOTES CADUCADOS EN LA CAPTURA
        // ------------------------------------------------------------

        private void IniciarCapturaLoteCaducado(int idArticulo)
        {
            _caducadoCapturaArticulo = idArticulo;
            _caducadoCapturaPorLote.Clear();
            // Resetting the batch map on each new article keeps one article's authorizations from
            // being carried over to another.
            _caducadoCapturaPeps = (0, 0m);
        }

        /// <summary>Guarda quién autorizó el lote vencido elegido en el selector.</summary>
        private void AnotarAutorizacionDelSelector(FrmSeleccionarLote sel)
        {
            // Only a selected batch with a positive authorizer id is recorded. Without one, any
            // previous entry for that batch is kept.
            if (sel.IdLoteSeleccionado <= 0) return;
            if (sel.IdUsuarioAutorizaCaducado is int idAutoriza && idAutoriza > 0)
                _caducadoCapturaPorLote[sel.IdLoteSeleccionado] = idAutoriza;
        }

        /// <summary>
        /// Una pieza escaneada de un lote vencido solo pasa con la autorización
        /// de un supervisor; si no se pide, se vuelve a la lista de lotes.
        /// </summary>
        private bool AutorizarLoteEscaneado(Lote pieza, decimal cantidad, string descripcion)
        {
            var ahora = HorarioSistema.Ahora();
            // The same moment is used both to test expiry and to describe the batch, so both refer
            // to the same instant.
            if (!LoteCaducado.EstaCaducado(pieza.FechaCaducidad, pieza.Estado, ahora)) return true;

            var nombre = string.IsNullOrWhiteSpace(pieza.NombreArticulo) ? descripcion : pieza.NombreArticulo;
            var lotes = new[] { new LoteParaSalida(pieza.IdLote, pieza.NumeroLote, pieza.FechaCaducidad, pieza.Estado, pieza.CantidadActual) };
            var detalle = LoteCaducado.DescripcionAutorizacion(nombre, cantidad, lotes, TipoSalidaLote.Venta, ahora);

            var respuesta = XtraMessageBox.Show(this,
                $"La pieza escaneada es de un lote VENCIDO: {detalle}.\r\n\r\n" +
                "Sí: se pide la autorización de un supervisor (FUNC_TRZ_LOTE_CADUCADO).\r\n" +
                "No: se abre la lista de lotes para elegir uno vigente.",
                "Lote vencido", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (respuesta != DialogResult.Yes) return false;

            var (autorizado, idAutorizante) = RoleGuard.RequirePermissionConAutorizante(this, "FUNC_TRZ_LOTE_CADUCADO", detalle);
            if (!autorizado) return false;

            // If the guard returns no authorizer, the current user is recorded. Ids of 0 or less
            // are not recorded, but the sale is still allowed.
            var idUsuario = idAutorizante ?? Program.UsuarioActual?.IdUsuario;
            if (idUsuario is int id && id > 0)
                _caducadoCapturaPorLote[pieza.IdLote] = id;
            return true;
        }
    }
}
