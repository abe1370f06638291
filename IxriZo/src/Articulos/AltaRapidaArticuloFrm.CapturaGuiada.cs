/*
 * Builds the single "General" page of the quick item form: it moves labels and editors from other
 * tabs onto that page in stacked sections, then hides the prices tab whose controls it took. It
 * also defines the Enter-driven guided capture. ProcessCmdKey sends a bare Enter to
 * AvanzarCapturaGuiada, which finds the focused field in _secuenciaGuiada, skips ineligible
 * fields, and moves focus to the next one. The last field is the volume-price grid, where Enter
 * works row by row, and an empty new row ends the sequence with a save.
 * ConstruirPestanaGeneralUnificada must run first, because it fills _secuenciaGuiada and the tab
 * order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraTab;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Edicion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Catálogo de artículos y servicios presentado por módulo, en el orden útil de captura.
    /// </summary>
    public partial class AltaRapidaArticuloFrm : XtraForm
    {
        #region Formulario unificado

        /// <summary>Construye, una sola vez, el acomodo unificado de la pestaña General.</summary>
        private void ConstruirPestanaGeneralUnificada()
        {
            // The flag makes the layout a one-time operation, so later calls leave the page
            // unchanged.
            if (_generalUnificada)
            {
                return;
            }

            // The flag is set before any control moves, so an exception partway through does not
            // lead to a second, duplicated layout pass.
            _generalUnificada = true;
            // Layout is suspended while dozens of controls change parent and bounds, and the
            // finally block always resumes it.
            this.tabControl.SuspendLayout();
            try
            {
                // El contenido puede superar el alto de la ventana: la página debe poder desplazarse.
                tabGeneral.AutoScroll = true;

                // Factor: cuántas unidades de venta trae una de compra.
                lblRelacionCompraVenta.Text = "Factor";
                txtRelacionCompraVenta.ToolTip = "Unidades de VENTA que trae una unidad de COMPRA.";

                lblCosto.Text = "Último costo";

                // y is the running top coordinate. Each section or row adds its height, so every
                // block below is positioned relative to the one above it.
                int y = GEN_FILA0;

                // ══ Identificación ══
                Seccion(tabGeneral, "Identificación", y);
                y += GEN_TITULO;
                // MoverIzq and MoverDer put a label and editor pair in the left or right column of
                // the same row, so each row holds two fields.
                MoverIzq(lblSKU, txtSKU, y);
                MoverDer(lblCodigoBarras, txtCodigoBarras, y);
                y += GEN_DFILA;
                MoverLargo(lblNombre, txtNombre, y);
                y += GEN_DFILA;
                MoverIzq(lblCategoria, lkpCategoria, y);
                MoverDer(lblFamilia, lkpFamilia, y);
                y += GEN_DFILA;
                MoverIzq(lblSubFamilia, lkpSubFamilia, y);
                MoverDer(lblUnidadSalida, lkpUnidadSalida, y);

                // ══ Costo y precio ══
                y += 44;
                Seccion(tabGeneral, "Costo y precio", y);
                y += GEN_TITULO;
                // Mover is called directly here because these editors need widths other than the
                // standard column widths.
                Mover(lblCosto, txtCosto, GEN_LBL_IZQ, y, GEN_LBL_ANCHO, GEN_ED_IZQ, 150);

                // El IEPS va a la derecha del IVA.
                Mover(lblIva, txtIVA, GEN_LBL_DER, y, 60, 555, 90);
                // With numeric N2 formatting, the VAT value is displayed with two decimals, for
                // example 16 shows as 16.00.
                txtIVA.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                txtIVA.Properties.DisplayFormat.FormatString = "N2";

                // The IEPS label and editor may be null. Mover skips the move entirely when the
                // editor is null and only skips the label when the label is null.
                Mover(_lblIeps, _txtIeps, 665, y, 65, 735, 90);
                y += GEN_DFILA;
                Mover(lblPrecioVenta, txtPrecioVenta, GEN_LBL_IZQ, y, GEN_LBL_ANCHO, GEN_ED_IZQ, 140);
                Mover(lblMargenVenta, txtMargenVenta, 300, y, 65, 370, 85);

                // La opción de precio con impuestos se coloca en la página, a la derecha del precio de venta.
                if (_chkPrecioConImpuesto != null)
                {
                    // The price-with-taxes checkbox is re-parented onto the page at x 490 on the
                    // sale price row, with a small vertical offset.
                    _chkPrecioConImpuesto.Parent = tabGeneral;
                    _chkPrecioConImpuesto.Properties.AutoWidth = false;
                    _chkPrecioConImpuesto.SetBounds(490, y + 2, CFG_ANCHO_COL, CFG_SANGRIA);
                }

                // Resumen de margen y precio, visible antes de guardar.
                y += 30;
                // The price and margin summary gets its own 20-pixel row directly under the sale
                // price row.
                lblResumenPrecio.Location = new System.Drawing.Point(150, y);
                lblResumenPrecio.Size = new System.Drawing.Size(780, 20);
                // The net advance from the price row to the next section title is 30 − 16 + 44 =
                // 58 pixels.
                y += -16;

                // ══ Almacén y existencia ══
                y += 44;
                Seccion(tabGeneral, "Almacén y existencia", y);
                y += GEN_TITULO;
                // Mover places the label at the usual position, then the block below overrides its
                // bounds so the text can wrap onto two lines.
                Mover(_lblExistenciaInicial, txtExistenciaInicial, GEN_LBL_IZQ, y, GEN_LBL_ANCHO, GEN_ED_IZQ, 150);
                if (_lblExistenciaInicial != null)
                {
                    _lblExistenciaInicial.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                    _lblExistenciaInicial.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                    _lblExistenciaInicial.Appearance.Options.UseTextOptions = true;
                    // The label becomes 32 pixels tall and starts at x 20, which is wider and
                    // taller than the default 22-pixel label row.
                    _lblExistenciaInicial.SetBounds(20, y - 1, 125, 32);
                }

                // Ayuda junto al campo: solo se muestra al editar un artículo existente o si no hay campo de existencia.
                _lblAyudaExistencia = new LabelControl
                {
                    Name = "lblAyudaExistencia",
                    Location = new System.Drawing.Point(20, y),
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Size = new System.Drawing.Size(435, 32),
                    Text = "La existencia de un artículo que ya existe se cambia con un movimiento al almacén.",
                    Visible = _idArticuloEdicionActivo.HasValue || txtExistenciaInicial == null
                };
                // Wrapping and vertical centering need UseTextOptions set to true, otherwise the
                // appearance settings above are ignored.
                _lblAyudaExistencia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                _lblAyudaExistencia.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
                _lblAyudaExistencia.Appearance.Options.UseTextOptions = true;
                _lblAyudaExistencia.Appearance.ForeColor = TemaTouch.TextoTenue;
                _lblAyudaExistencia.Appearance.Options.UseForeColor = true;
                // The help label occupies the same (20, y) spot as the initial stock label. Its
                // Visible value is evaluated once, when the page is built.
                tabGeneral.Controls.Add(_lblAyudaExistencia);
                lblAlmacenInv.Text = "Almacén";
                // The warehouse selector uses the right column of the same row as the stock field.
                MoverDer(lblAlmacenInv, lueAlmacenInv, y);

                // ══ Datos complementarios ══
                y += 44;
                // The "more data" heading is an existing label that gets repositioned, not one
                // created by Seccion.
                lblSeccionMasDatos.Location = new System.Drawing.Point(20, y);
                lblSeccionMasDatos.Size = new System.Drawing.Size(910, 22);
                y += 30;
                MoverLargo(lblDescripcionDetalle, memoDescripcion, y);
                // The description memo is 48 pixels tall, and the next step advances y by 56,
                // leaving an 8-pixel gap before the following row.
                memoDescripcion.Height = 48;

                txtEquivalentes.Parent = tabGeneral;
                txtEquivalentes.Location = new System.Drawing.Point(150, y);

                y += 56;
                MoverIzq(lblUnidadEntrada, lkpUnidadEntrada, y);
                MoverDer(lblRelacionCompraVenta, txtRelacionCompraVenta, y);
                y += GEN_DFILA;
                MoverIzq(_lblTipo, _txtTipo, y);
                MoverDer(lblListasPrecios, lkpListaPrecios, y);
                y += GEN_DFILA;

                if (_lblDescuentoMaximo != null)
                {
                    _lblDescuentoMaximo.Text = "Descuento máximo %";
                }

                // The label is renamed before Mover so the wider 128-pixel label has the correct
                // text.
                Mover(_lblDescuentoMaximo, _spnDescuentoMaximo, GEN_LBL_IZQ, y, 128, GEN_ED_IZQ, 150);

                // Activo va en el mismo renglón, a la derecha del descuento máximo.
                chkActivo.Parent = tabGeneral;
                // Active is aligned with the right-column editors (GEN_ED_DER) on the discount
                // row, and placed 2 pixels lower like the checkbox above.
                chkActivo.Location = new System.Drawing.Point(GEN_ED_DER, y + 2);

                // La nota de preparación solo aplica cuando el módulo Restaurante está activo.
                if (_lblNotaPreparacion != null && _txtNotaPreparacion != null)
                {
                    // The module check runs only once, because the guard flag prevents a rebuild.
                    // A change to the module afterwards does not re-lay out this row.
                    bool hayRestaurante = HayRestaurante();
                    _lblNotaPreparacion.Visible = hayRestaurante;
                    _txtNotaPreparacion.Visible = hayRestaurante;

                    if (hayRestaurante)
                    {
                        // The note row starts one standard row down, and the 40-pixel text box
                        // then adds 22 more to y.
                        y += GEN_DFILA;
                        _lblNotaPreparacion.Location = new System.Drawing.Point(20, y + 2);
                        _txtNotaPreparacion.Location = new System.Drawing.Point(150, y);
                        _txtNotaPreparacion.Width = 780;
                        _txtNotaPreparacion.Height = 40;
                        y += 22;
                    }
                    else
                    {
                        // Sin restaurante la opción pasa a la pestaña oculta y no ocupa renglón.
                        _lblNotaPreparacion.Parent = tabPrecios;
                        _txtNotaPreparacion.Parent = tabPrecios;
                    }
                }

                // Niveles de precio por volumen a la izquierda y otros códigos de barras a la derecha.
                int yDatosMasivos = y + GEN_DFILA + 6;
                int yMallaPrecios = yDatosMasivos + 26;
                lblPreciosVolumen.Parent = tabGeneral;
                lblPreciosVolumen.Location = new System.Drawing.Point(20, yDatosMasivos + 3);
                lblPreciosVolumen.Size = new System.Drawing.Size(300, 22);
                gridPreciosVolumen.Parent = tabGeneral;
                gridPreciosVolumen.Location = new System.Drawing.Point(20, yMallaPrecios);
                gridPreciosVolumen.Size = new System.Drawing.Size(560, 178);

                lblEquivalentes.Parent = tabGeneral;
                lblEquivalentes.Text = "Otros códigos de barras";
                lblEquivalentes.Location = new System.Drawing.Point(600, yDatosMasivos + 3);
                lblEquivalentes.Size = new System.Drawing.Size(330, 22);
                gridEquivalencias.Parent = tabGeneral;
                gridEquivalencias.Location = new System.Drawing.Point(600, yMallaPrecios);
                gridEquivalencias.Size = new System.Drawing.Size(330, 178);
                // Each grid is 178 pixels tall, so the help line sits 12 pixels below the bottom
                // of the grids.
                int yContenidoUnificado = yMallaPrecios + 178 + 12;

                // Precio base queda oculto.
                lblPrecioBase.Visible = false;
                // The base price editor stays hidden but parented to this page, at the help line's
                // position.
                txtPrecioBase.Visible = false;
                txtPrecioBase.Parent = tabGeneral;
                txtPrecioBase.Location = new System.Drawing.Point(150, yContenidoUnificado);

                // The help text is chosen from the current mode at build time and is not refreshed
                // later.
                var ayuda = new LabelControl
                {
                    Location = new System.Drawing.Point(20, yContenidoUnificado),
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Size = new System.Drawing.Size(970, 18),
                    Text = TextoAyudaCaptura()
                };
                ayuda.Appearance.ForeColor = TemaTouch.TextoTenue;
                ayuda.Appearance.Options.UseForeColor = true;
                tabGeneral.Controls.Add(ayuda);

                // These three steps come after all moves: the guided sequence and the tab order
                // both refer to the controls in their final positions.
                MarcarObligatorios();
                ArmarSecuenciaGuiada();
                OrdenarTabulacionComplementarios();

                // The prices tab is hidden only after its controls have been moved out, so nothing
                // still needed is left on a hidden page.
                tabPrecios.PageVisible = false;
                ReacomodarPestanasOrigen();
                AcomodarPestanaConfiguracion();
                tabControl.SelectedTabPage = tabGeneral;
            }
            finally
            {
                // ResumeLayout(true) forces the pending layout to run, even if an exception
                // interrupted the moves.
                this.tabControl.ResumeLayout(true);
            }
        }

        private string TextoAyudaCaptura()
        {
            // Consultation mode gets a read-only notice. The other texts depend on
            // EntregaAlGuardar and on whether the form is editing an existing item.
            switch (_modo)
            {
                case ModoCapturaConsulta.Consultar:
                    return "Consulta: los datos no se pueden modificar.";

                // The case guard sends editing with EntregaAlGuardar true to the default branch,
                // which uses the text for returning the item.
                case ModoCapturaConsulta.Editar when !EntregaAlGuardar:
                    return "Enter avanza y termina en los niveles de precio: ahí, Enter con «Desde cantidad» "
                        + "vacío guarda. * = obligatorio.";

                // Default covers every mode other than Consultar, plus editing with delivery. What
                // happens after saving is phrased according to EntregaAlGuardar.
                default:
                    return EntregaAlGuardar
                        ? "Enter avanza y termina en los niveles de precio: ahí, Enter con «Desde cantidad» "
                          + "vacío guarda y regresa el artículo. * = obligatorio."
                        : "Enter avanza y termina en los niveles de precio: ahí, Enter con «Desde cantidad» "
                          + "vacío guarda y pregunta si captura otro. * = obligatorio.";
            }
        }

        private void MarcarObligatorios()
        {
            // The asterisk marks required fields. This method changes label text only and attaches
            // no check.
            lblSKU.Text = "Clave *";
            lblCodigoBarras.Text = "Código de barras";
            lblNombre.Text = "Nombre *";
            lblUnidadSalida.Text = "Unidad de venta *";
            lblUnidadEntrada.Text = "Unidad de compra";
            lblPrecioVenta.Text = "Precio de venta *";
        }

        /// <summary>
        /// Creates a bold, 910-pixel-wide section title with a bottom rule at x 20, adds it to the
        /// page and returns it.
        /// </summary>
        private static LabelControl Seccion(Control pagina, string texto, int y)
        {
            var lbl = new LabelControl
            {
                Text = texto,
                Location = new System.Drawing.Point(20, y),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Size = new System.Drawing.Size(910, 22),
                LineVisible = true,
                LineLocation = DevExpress.XtraEditors.LineLocation.Bottom
            };
            lbl.Appearance.FontStyleDelta = FontStyle.Bold;
            lbl.Appearance.Options.UseFont = true;
            pagina.Controls.Add(lbl);
            return lbl;
        }

        #endregion

        /// <summary>
        /// ¿Está activo el módulo Restaurante? Si el módulo no se puede leer, se elige mostrar
        /// la opción antes que esconderla por error en un restaurante.
        /// </summary>
        private static bool HayRestaurante()
        {
            // When reading the module fails, the method returns true, so the preparation note is
            // shown rather than hidden.
            try { return ModulosMenu.GrupoVisible("Restaurante"); }
            catch (Exception ex) { AppLogger.Debug("[AltaRapida] ¿hay restaurante?: " + ex.Message); return true; }
        }

        /// <summary>
        /// MoverIzq, MoverDer and MoverLargo fix the column x positions and widths, so callers only
        /// pass the row's y.
        /// </summary>
        private void MoverIzq(LabelControl etiqueta, Control editor, int y)
        {
            Mover(etiqueta, editor, GEN_LBL_IZQ, y, GEN_LBL_ANCHO, GEN_ED_IZQ, GEN_ED_ANCHO);
        }

        private void MoverDer(LabelControl etiqueta, Control editor, int y)
        {
            Mover(etiqueta, editor, GEN_LBL_DER, y, GEN_LBL_DER_ANCHO, GEN_ED_DER, GEN_ED_DER_ANCHO);
        }

        private void MoverLargo(LabelControl etiqueta, Control editor, int y)
        {
            Mover(etiqueta, editor, GEN_LBL_IZQ, y, GEN_LBL_ANCHO, GEN_ED_IZQ, GEN_ED_LARGO);
        }

        /// <summary>Coloca etiqueta y editor en su renglón y en el ancho indicado.</summary>
        private void Mover(LabelControl etiqueta, Control editor, int xEtiqueta, int y,
            int anchoEtiqueta, int xEditor, int anchoEditor)
        {
            // A null editor leaves the label untouched as well, so the label stays wherever it
            // was.
            if (editor == null)
            {
                return; // sin editor no hay nada que acomodar.
            }

            if (etiqueta != null)
            {
                // The label is re-parented onto tabGeneral whatever tab it came from, and set to
                // manual size so Size takes effect.
                etiqueta.Parent = tabGeneral;
                etiqueta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
                // The label is placed 4 pixels below the editor's top and given a fixed height of
                // 22.
                etiqueta.Location = new System.Drawing.Point(xEtiqueta, y + 4);
                etiqueta.Size = new System.Drawing.Size(anchoEtiqueta, 22);
            }

            editor.Parent = tabGeneral;
            editor.Location = new System.Drawing.Point(xEditor, y);
            editor.Width = anchoEditor;
        }

        /// <summary>
        /// Orden de la captura guiada con Enter: identificación, costo y precio, existencia inicial
        /// y al final los niveles de precio.
        /// </summary>
        private void ArmarSecuenciaGuiada()
        {
            // The list is cleared first so a rebuild does not duplicate entries. IndexOf depends
            // on each field appearing once.
            _secuenciaGuiada.Clear();
            _secuenciaGuiada.Add(txtSKU);
            _secuenciaGuiada.Add(txtCodigoBarras);
            _secuenciaGuiada.Add(txtNombre);
            _secuenciaGuiada.Add(lkpCategoria);
            _secuenciaGuiada.Add(lkpFamilia);
            _secuenciaGuiada.Add(lkpSubFamilia);
            _secuenciaGuiada.Add(lkpUnidadSalida);
            _secuenciaGuiada.Add(txtCosto);
            _secuenciaGuiada.Add(txtIVA);
            _secuenciaGuiada.Add(txtPrecioVenta);

            // The initial stock editor can be null, so it joins the sequence only when it exists.
            if (txtExistenciaInicial != null)
            {
                _secuenciaGuiada.Add(txtExistenciaInicial);
            }

            // The grid is always last, so Enter inside it is handled by AvanzarEnNivelesDePrecio
            // and then by the final save.
            _secuenciaGuiada.Add(gridPreciosVolumen);
        }

        /// <summary>
        /// Orden de tabulación de todos los editores, en el orden en que quedan acomodados.
        /// </summary>
        private void OrdenarTabulacionComplementarios()
        {
            // Tab numbers are consecutive and null controls consume none. For example, if _txtIeps
            // is null, txtPrecioVenta gets 9 instead of 10.
            int orden = 0;

            foreach (Control control in new Control[]
            {
                txtSKU, txtCodigoBarras, txtNombre, lkpCategoria, lkpFamilia, lkpSubFamilia, lkpUnidadSalida, txtCosto,
                txtIVA, _txtIeps, txtPrecioVenta, txtMargenVenta, txtExistenciaInicial, lueAlmacenInv,
                memoDescripcion, lkpUnidadEntrada, txtRelacionCompraVenta, _txtTipo, lkpListaPrecios,
                _spnDescuentoMaximo, chkActivo, _txtNotaPreparacion, gridPreciosVolumen, gridEquivalencias
            })
            {
                if (control != null)
                {
                    control.TabIndex = orden++;
                }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only a bare Enter matches, because keyData includes modifier keys. Ctrl+Enter
            // therefore falls through to the check below.
            if (keyData == Keys.Enter && AvanzarCapturaGuiada())
            {
                return true;
            }

            // Ctrl+Enter en la descripción inserta un salto de línea, porque Enter avanza en la
            // captura guiada.
            if (keyData == (Keys.Control | Keys.Return)
                && memoDescripcion.ContainsFocus
                && _modo != ModoCapturaConsulta.Consultar
                && !memoDescripcion.Properties.ReadOnly)
            {
                // The selection is replaced by a line break. For example, in "abcd" with "bc"
                // selected (start 1, length 2), the result is "a", a newline, then "d", with the
                // caret right after the newline.
                int inicio = memoDescripcion.SelectionStart;
                string actual = memoDescripcion.Text ?? string.Empty;
                memoDescripcion.Text = actual.Remove(inicio, memoDescripcion.SelectionLength)
                    .Insert(inicio, Environment.NewLine);
                memoDescripcion.SelectionStart = inicio + Environment.NewLine.Length;
                memoDescripcion.SelectionLength = 0;
                return true;
            }

            // Any other key, or an Enter the guided capture declined, gets standard form handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Avance guiado con Enter: del campo con foco al siguiente de la secuencia; al final de la
        /// secuencia guarda. Sin foco en la secuencia o con un combo desplegado, devuelve false y
        /// el Enter sigue su camino.
        /// </summary>
        private bool AvanzarCapturaGuiada()
        {
            // In consultation mode Enter is never intercepted.
            if (_modo == ModoCapturaConsulta.Consultar)
            {
                return false;
            }

            Control campo = CampoGuiadoConFoco();
            if (campo == null)
            {
                return false;
            }

            var combo = campo as PopupBaseEdit;
            // While a dropdown is open, Enter is left to the editor so it can accept the
            // highlighted item.
            if (combo != null && combo.IsPopupOpen)
            {
                return false;
            }

            // When the grid handles Enter itself, the method stops. When the grid returns false,
            // the method goes on to find the next field or save.
            if (campo == gridPreciosVolumen && AvanzarEnNivelesDePrecio())
            {
                return true;
            }

            // campo came from the sequence, so its index is valid. The search starts just after
            // it.
            Control siguiente = SiguienteCampoGuiado(_secuenciaGuiada.IndexOf(campo));
            if (siguiente != null)
            {
                EnfocarCampo(siguiente);
                return true;
            }

            // No eligible field remains after the current one, so Enter ends the capture by
            // saving.
            TerminarSecuenciaGuiada();
            return true;
        }

        /// <summary>Campo de la secuencia guiada que contiene el foco; el primero si hay varios.</summary>
        private Control CampoGuiadoConFoco()
        {
            // The search follows sequence order, so the earliest field wins when nested controls
            // report focus.
            foreach (Control campo in _secuenciaGuiada)
            {
                // ContainsFocus catches composite editors whose inner text box or in-grid editor
                // holds the real focus.
                if (campo.Focused || campo.ContainsFocus)
                {
                    return campo;
                }
            }

            return null;
        }

        /// <summary>
        /// Siguiente campo visible y habilitado. Se salta el almacén cuando el artículo no maneja
        /// inventario, los combos de clasificación sin opciones y el grid de niveles de precio
        /// cuando no es editable.
        /// </summary>
        private Control SiguienteCampoGuiado(int desde)
        {
            // The search starts at desde + 1, so an index of −1 would start at the first field.
            for (int i = desde + 1; i < _secuenciaGuiada.Count; i++)
            {
                Control candidato = _secuenciaGuiada[i];
                // Disabled or hidden fields are never landed on, which is how optional sections
                // such as IEPS are passed over.
                if (!candidato.Enabled || !candidato.Visible)
                {
                    continue;
                }

                // The warehouse field is skipped whenever the "maneja inventario" box is
                // unchecked.
                if (!chkManejaInventario.Checked && candidato == lueAlmacenInv)
                {
                    continue;
                }

                // Only the three classification combos are skipped when they have no options. The
                // unit combo is never skipped for that reason.
                var combo = candidato as LookUpEdit;
                if (combo != null
                    && (candidato == lkpCategoria || candidato == lkpFamilia || candidato == lkpSubFamilia)
                    && !TieneOpciones(combo))
                {
                    continue;
                }

                // A read-only volume-price grid is skipped, so Enter from the previous field leads
                // to the save.
                if (candidato == gridPreciosVolumen
                    && viewPreciosVolumen.OptionsBehavior.Editable == false)
                {
                    continue;
                }

                return candidato;
            }

            return null;
        }

        private void EnfocarCampo(Control campo)
        {
            // Text is selected so typing replaces the previous value.
            campo.Focus();

            var texto = campo as TextEdit;
            if (texto != null)
            {
                texto.SelectAll();
            }
            else if (campo == gridPreciosVolumen)
            {
                // Focusing the grid opens a new row in its quantity column at once.
                AbrirNivelNuevo();
            }
        }

        /// <summary>¿El combo trae al menos una fila con clave? Sin tabla de datos se supone que sí.</summary>
        private static bool TieneOpciones(LookUpEdit combo)
        {
            // A data source that is not a DataTable counts as having options, so the combo is not
            // skipped.
            if (!(combo.Properties.DataSource is DataTable tabla))
            {
                return true;
            }

            string clave = combo.Properties.ValueMember;
            if (string.IsNullOrEmpty(clave) || !tabla.Columns.Contains(clave))
            {
                // Without a usable key column, any row counts as an option.
                return tabla.Rows.Count > 0;
            }

            foreach (DataRow fila in tabla.Rows)
            {
                // Deleted rows are checked first because reading a field from a deleted DataRow
                // throws. A table whose keys are all DBNull counts as empty.
                if (fila.RowState != DataRowState.Deleted && fila[clave] != DBNull.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enter dentro de los niveles de precio: en cantidad mínima pasa al precio; en el precio
        /// guarda el renglón y abre uno nuevo. Un renglón nuevo sin cantidad se descarta y
        /// devuelve false.
        /// </summary>
        private bool AvanzarEnNivelesDePrecio()
        {
            GridView vista = viewPreciosVolumen;
            // Columns are found by field name. If either is missing, or the view is read-only, the
            // method declines and the caller treats the grid as finished.
            GridColumn columnaCantidad = vista.Columns.ColumnByFieldName("CantidadMinima");
            GridColumn columnaPrecio = vista.Columns.ColumnByFieldName("Precio");
            if (columnaCantidad == null || columnaPrecio == null
                || vista.OptionsBehavior.Editable == false)
            {
                return false;
            }

            try
            {
                if (vista.FocusedColumn == columnaCantidad)
                {
                    // The active editor's value is read first because the typed quantity has not
                    // been posted to the row yet.
                    object cantidad = vista.ActiveEditor != null
                        ? vista.ActiveEditor.EditValue
                        : vista.GetFocusedRowCellValue(columnaCantidad);

                    // An empty new row is discarded and the method returns false. Since the grid
                    // is last, AvanzarCapturaGuiada then finds no next field and saves.
                    if (vista.IsNewItemRow(vista.FocusedRowHandle)
                        && !EsCantidadCapturada(cantidad))
                    {
                        vista.HideEditor();
                        vista.CancelUpdateCurrentRow();
                        return false;
                    }

                    // The typed quantity is posted before the focus moves to the price column,
                    // which then opens with its text selected.
                    vista.PostEditor();
                    vista.FocusedColumn = columnaPrecio;
                    vista.ShowEditor();
                    (vista.ActiveEditor as TextEdit)?.SelectAll();
                    return true;
                }

                // Enter in the price column, or any column other than quantity, commits the whole
                // row.
                vista.CloseEditor();
                // If committing fails, Enter is still consumed and the focus stays on the row.
                if (!vista.UpdateCurrentRow())
                {
                    return true;
                }

                // After a committed row, a fresh new row is opened. If that fails, the caller
                // moves on to the next field or the save.
                return AbrirNivelNuevo();
            }
            catch (Exception ex)
            {
                // Any grid exception is logged and returns false, which lets Enter continue to the
                // save.
                AppLogger.Warn("[AltaRapida] Enter en los niveles de precio.", ex);
                return false;
            }
        }

        /// <summary>Nuevo renglón vacío en cantidad mínima, con el editor abierto y el texto seleccionado.</summary>
        private bool AbrirNivelNuevo()
        {
            try
            {
                // The grid must hold the focus before its focused row can move to the new-item
                // row.
                if (!gridPreciosVolumen.ContainsFocus)
                {
                    gridPreciosVolumen.Focus();
                }

                // The new-item row has a fixed handle in the grid.
                viewPreciosVolumen.FocusedRowHandle = DevExpress.XtraGrid.GridControl.NewItemRowHandle;
                GridColumn columnaCantidad = viewPreciosVolumen.Columns.ColumnByFieldName("CantidadMinima");
                if (columnaCantidad != null)
                {
                    viewPreciosVolumen.FocusedColumn = columnaCantidad;
                }

                // If the view shows no new-item row, the handle does not land on one, so the
                // method reports failure.
                if (!viewPreciosVolumen.IsNewItemRow(viewPreciosVolumen.FocusedRowHandle))
                {
                    return false;
                }

                // The editor is opened on the quantity cell with its text selected, so a number
                // can be typed straight away.
                viewPreciosVolumen.ShowEditor();
                (viewPreciosVolumen.ActiveEditor as TextEdit)?.SelectAll();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[AltaRapida] renglón nuevo de los niveles de precio: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A quantity counts as captured only when it is a number greater than zero. For example,
        /// "5" and 2.5 count, while "0", "", −1 and DBNull do not.
        /// </summary>
        private static bool EsCantidadCapturada(object valor)
        {
            if (valor == null || valor == DBNull.Value)
            {
                return false;
            }

            if (valor is string texto)
            {
                // Text is parsed with the current culture, so the decimal separator follows the
                // regional settings.
                return decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal enTexto)
                    && enTexto > 0;
            }

            try
            {
                // Boxed numeric values go through Convert.ToDecimal. Values that cannot be
                // converted count as not captured, with no exception thrown.
                return Convert.ToDecimal(valor, CultureInfo.CurrentCulture) > 0;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException
                || ex is OverflowException)
            {
                return false;
            }
        }

        private void TerminarSecuenciaGuiada()
        {
            // The toolbar's save is used when the toolbar exists. Otherwise the method calls
            // GuardarArticulo directly with true.
            if (_barra != null)
            {
                _barra.Guardar();
            }
            else
            {
                GuardarArticulo(true);
            }
        }

        /// <summary>Lleva la pestaña del campo al frente antes de darle foco; sin esto un campo de otra pestaña no recibe el foco.</summary>
        private void IrACampo(Control campo)
        {
            // The method walks up the parent chain to the first visible tab page and selects it
            // before setting focus.
            for (Control actual = campo; actual != null; actual = actual.Parent)
            {
                if (actual is XtraTabPage pestana && pestana.PageVisible)
                {
                    tabControl.SelectedTabPage = pestana;
                    break;
                }
            }

            // Focus is set only after the tab switch, because a control on a non-selected page
            // does not take the focus.
            campo.Focus();
        }
    }
}
