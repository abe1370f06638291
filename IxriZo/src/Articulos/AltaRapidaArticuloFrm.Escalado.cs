using DevExpress.Utils;
using IxriZo.Helpers;
using System.Globalization;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Servicios;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        // ---------------------------------------------------------------
        // Reacomodo de la ficha: a una fracción del ancho original el
        // layout de dos columnas se apretaba y los campos quedaban
        // encimados. En ventanas CHICAS las pestañas recogen sus
        // controles en una sola columna (ver ReacomodarPaginas); en
        // ventanas GRANDES la geometría de diseño se conserva.
        // ---------------------------------------------------------------

        private struct GeometriaDiseno
        {
            public System.Drawing.Rectangle Bounds;
            public DevExpress.XtraEditors.LabelAutoSizeMode? AutoSize;
            public DevExpress.Utils.WordWrap Wrap;
        }

        /// <summary>
        /// Guarda una sola vez la geometría de diseño de cada pestaña
        /// (las que no tienen controles acoplados ni anclados a la
        /// derecha) y reacomoda las pestañas cada vez que cambia el
        /// tamaño del control de pestañas.
        /// </summary>
        private void PrepararEscalado()
        {
            if (_escaladoPreparado)
                return;
            _escaladoPreparado = true;

            // Diferencia entre el control de pestañas y el área de la página.
            var seleccionada = tabControl.SelectedTabPage;
            // The page-to-tab-control offsets are measured only when the selected page has a
            // plausible size smaller than the control; otherwise the previous values of the fields
            // are kept.
            if (seleccionada != null && seleccionada.Width > 100 && seleccionada.Height > 100
                && seleccionada.Width < tabControl.Width && seleccionada.Height < tabControl.Height)
            {
                _dAnchoPagina = tabControl.Width - seleccionada.Width;
                _dAltoPagina = tabControl.Height - seleccionada.Height;
            }

            foreach (DevExpress.XtraTab.XtraTabPage pagina in tabControl.TabPages)
            {
                // Las páginas con controles acoplados o anclados a la
                // derecha ya se ajustan solas.
                if (pagina.Controls.Cast<Control>()
                    .Any(c => c.Dock != DockStyle.None || (c.Anchor & AnchorStyles.Right) != 0))
                    continue;

                // Scroll is reset first because the Bounds of a scrolled page are offset, and the
                // stored design geometry would then be wrong.
                pagina.AutoScrollPosition = System.Drawing.Point.Empty;
                var controles = new List<(Control Control, GeometriaDiseno Geometria)>();
                foreach (Control control in pagina.Controls)
                {
                    var geo = new GeometriaDiseno { Bounds = control.Bounds };
                    if (control is DevExpress.XtraEditors.LabelControl etiqueta)
                    {
                        geo.AutoSize = etiqueta.AutoSizeMode;
                        geo.Wrap = etiqueta.Appearance.TextOptions.WordWrap;
                    }
                    controles.Add((control, geo));
                }
                _geometriaPaginas[pagina] = controles;
            }

            // Geometry is captured once before this handler is attached, so later reflows always
            // start from design positions and never compound earlier changes.
            tabControl.SizeChanged += (_, _) => ReacomodarPaginas();
            ReacomodarPaginas();
        }

        /// <summary>
        /// Reacomoda los controles de cada pestaña al tamaño actual del
        /// control de pestañas: las rejillas de proveedores y compuestos
        /// se estiran, la pestaña general pasa a una columna cuando no
        /// cabe y las demás acotan el ancho de sus controles elásticos.
        /// </summary>
        private void ReacomodarPaginas()
        {
            // Guards against reentry: SetBounds and ResumeLayout inside the reflow can resize the
            // tab control and raise SizeChanged again.
            if (_reacomodando || IsDisposed)
                return;

            var anchoPagina = tabControl.Width - _dAnchoPagina;
            var altoPagina = tabControl.Height - _dAltoPagina;
            // Skip while the tab control is too small to mean anything, for example during
            // creation or minimizing.
            if (anchoPagina < 150 || altoPagina < 100)
                return;

            // Área útil = ancho de la pestaña menos la barra de
            // scroll vertical.
            var anchoUtil = anchoPagina - SystemInformation.VerticalScrollBarWidth;

            _reacomodando = true;
            try
            {
                foreach (var entrada in _geometriaPaginas)
                {
                    var pagina = entrada.Key;
                    var controles = entrada.Value;
                    pagina.SuspendLayout();
                    try
                    {
                        // Positions are set in unscrolled coordinates; without this reset a
                        // scrolled page would place controls off by the scroll offset.
                        pagina.AutoScrollPosition = System.Drawing.Point.Empty;

                        if (pagina == tabProveedores || pagina == tabCompuestos)
                        {
                            // La rejilla de proveedores/compuestos se
                            // estira al área de la pestaña.
                            EstirarRejillas(controles, anchoPagina, altoPagina);
                            continue;
                        }

                        if (pagina == tabGeneral)
                        {
                            // En ventana CHICA la ficha se recoge a una
                            // sola columna para que NADA se empalme.
                            ReacomodarGeneral(controles, anchoUtil);
                            continue;
                        }

                        Aplicar(controles,
                            controles.ToDictionary(t => t.Item1, t => t.Item2.Bounds.Location),
                            anchoUtil);
                    }
                    finally
                    {
                        pagina.ResumeLayout(true);
                    }
                }
            }
            finally
            {
                _reacomodando = false;
            }
        }

        private static void EstirarRejillas(List<(Control Control, GeometriaDiseno Geometria)> controles,
            int anchoPagina, int altoPagina)
        {
            foreach (var (control, geo) in controles)
            {
                if (control is not DevExpress.XtraGrid.GridControl)
                    continue;
                // Grids fill the page from their design origin, leaving 20 px on the right and 12
                // px at the bottom, but never drop below 300 x 150.
                var ancho = Math.Max(300, anchoPagina - geo.Bounds.Left - 20);
                var alto = Math.Max(150, altoPagina - geo.Bounds.Top - 12);
                control.SetBounds(geo.Bounds.Left, geo.Bounds.Top, ancho, alto);
            }
        }

        private void ReacomodarGeneral(
            List<(Control Control, GeometriaDiseno Geometria)> controles, int anchoUtil)
        {
            // Extremo derecho de la ficha contando cada control elástico
            // con su ancho mínimo: si ni así cabe, la ficha pasa a UNA
            // sola columna; si cabe, conserva las posiciones de diseño.
            var extremoIzq = controles.Max(t => EsElastico(t.Control, t.Geometria)
                ? t.Geometria.Bounds.Left + MinimoElastico(t.Control, t.Geometria)
                : t.Geometria.Bounds.Right) + 12;
            // Narrow window: one column. Wide enough: the design positions are kept and only
            // elastic widths get clamped.
            var posiciones = anchoUtil < extremoIzq
                ? PosicionesEnUnaColumna(controles)
                : controles.ToDictionary(t => t.Control, t => t.Geometria.Bounds.Location);
            Aplicar(controles, posiciones, anchoUtil);
        }

        /// <summary>
        /// Columna ÚNICA para la ficha en ventana angosta: en cada
        /// renglón, los controles de la columna derecha se colocan
        /// debajo de los de la izquierda, con sangría, para que no
        /// se empalmen.
        /// </summary>
        private static Dictionary<Control, System.Drawing.Point> PosicionesEnUnaColumna(
            List<(Control Control, GeometriaDiseno Geometria)> controles)
        {
            // Renglones de UNA fila (tolerancia de media línea) en
            // orden izquierda→derecha dentro de la fila; los controles
            // apilados sin separación se tratan como un mismo renglón.
            var filas = new List<List<(Control Control, GeometriaDiseno Geometria)>>();
            var topFila = int.MinValue;
            var bottomFila = int.MinValue;
            foreach (var t in controles.OrderBy(t => t.Geometria.Bounds.Top)
                                       .ThenBy(t => t.Geometria.Bounds.Left))
            {
                var b = t.Geometria.Bounds;
                // A control opens a new row only when its top is more than 8 px below the row's
                // top and at least 4 px below the row's lowest bottom so far; a control that
                // overlaps or touches the growing row, such as a label stacked right on its
                // editor, joins it. Example: row top 20, bottom 41; a control at top 43 joins (43
                // < 45), one at top 46 starts a new row.
                if (filas.Count == 0 || (b.Top > topFila + 8 && b.Top >= bottomFila + 4))
                {
                    filas.Add(new List<(Control, GeometriaDiseno)>());
                    topFila = b.Top;
                    bottomFila = b.Bottom;
                }
                filas.Last().Add(t);
                bottomFila = Math.Max(bottomFila, b.Bottom);
            }

            var posiciones = new Dictionary<Control, System.Drawing.Point>();
            var y = filas.Count > 0 ? filas[0].Min(t => t.Geometria.Bounds.Top) : 20;
            for (var i = 0; i < filas.Count; i++)
            {
                var fila = filas[i];
                var bottomOriginal = fila.Max(t => t.Geometria.Bounds.Bottom);
                var izquierda = fila.Where(t => t.Geometria.Bounds.Left < ESC_COLUMNA_DERECHA).ToList();
                var derecha = fila.Where(t => t.Geometria.Bounds.Left >= ESC_COLUMNA_DERECHA).ToList();
                var bottomFilaNueva = y;

                if (izquierda.Count > 0)
                {
                    var topIzq = izquierda.Min(t => t.Geometria.Bounds.Top);
                    foreach (var (control, geo) in izquierda)
                        posiciones[control] = new System.Drawing.Point(
                            geo.Bounds.Left, y + (geo.Bounds.Top - topIzq));
                    bottomFilaNueva = y + izquierda.Max(t => t.Geometria.Bounds.Bottom) - topIzq;
                }
                if (derecha.Count > 0)
                {
                    // Right-column controls go 8 px below the left part of the same row; with no
                    // left part they take the row's own y, so a row that is only right-column
                    // stays on one line.
                    var topFilaInicio = izquierda.Count > 0 ? bottomFilaNueva + 8 : y;
                    var topDer = derecha.Min(t => t.Geometria.Bounds.Top);
                    var minLeft = derecha.Min(t => t.Geometria.Bounds.Left);
                    const int sangriaColumna = 20;
                    foreach (var (control, geo) in derecha)
                        posiciones[control] = new System.Drawing.Point(
                            geo.Bounds.Left - minLeft + sangriaColumna,
                            topFilaInicio + (geo.Bounds.Top - topDer));
                    bottomFilaNueva = topFilaInicio + derecha.Max(t => t.Geometria.Bounds.Bottom) - topDer;
                }

                // El siguiente renglón conserva la separación de diseño
                // entre renglones (con una holgura mínima).
                var adelanto = i + 1 < filas.Count
                    ? filas[i + 1].Min(t => t.Geometria.Bounds.Top) - bottomOriginal
                    : 0;
                y = bottomFilaNueva + Math.Max(4, adelanto);
            }

            return posiciones;
        }


        /// <summary>
        /// Reposiciona cada control de la página y acota el ancho de
        /// los controles elásticos al área útil, sin bajar de su
        /// ancho mínimo.
        /// </summary>
        private static void Aplicar(
            List<(Control c, GeometriaDiseno geo)> controles,
            Dictionary<Control, System.Drawing.Point> posiciones,
            int anchoUtil)
        {
            foreach (var (control, geo) in controles)
            {
                if (control.IsDisposed)
                    continue;
                // Controls with no entry in the map keep their design position.
                var pos = posiciones.TryGetValue(control, out var p) ? p : geo.Bounds.Location;
                var ancho = geo.Bounds.Width;
                var expande = false;
                if (EsElastico(control, geo))
                {
                    // Widest the control can be without crossing the useful area, leaving a 12 px
                    // margin on the right. Elastic controls only ever shrink here, never grow past
                    // their design width.
                    var maximo = anchoUtil - pos.X - 12;
                    if (maximo < ancho)
                    {
                        // The minimum wins over the space available, so on a very narrow page the
                        // control can still cross the right edge and the page scrolls.
                        ancho = Math.Max(MinimoElastico(control, geo), maximo);
                        expande = ancho < geo.Bounds.Width;
                    }
                }
                if (control is DevExpress.XtraEditors.LabelControl lbl && geo.AutoSize.HasValue)
                {
                    // Only a label that was actually narrowed below its design width wraps; a
                    // label kept at full width gets its design AutoSize and WordWrap back, which
                    // undoes an earlier wrap once the window grows again.
                    if (expande && geo.AutoSize.Value == DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal)
                    {
                        // Partir el texto largo en varias líneas en lugar de
                        // que se salga hacia la derecha: el control deja de
                        // crecer a lo ancho y crece hacia abajo dentro del
                        // ancho que el reacomodo le dio.
                        lbl.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
                        lbl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
                        // Height is left out of the specified bounds so the vertical AutoSize can
                        // grow the label to fit the wrapped lines.
                        lbl.SetBounds(pos.X, pos.Y, ancho, geo.Bounds.Height,
                            BoundsSpecified.X | BoundsSpecified.Y | BoundsSpecified.Width);
                        continue;
                    }
                    lbl.AutoSizeMode = geo.AutoSize.Value;
                    lbl.Appearance.TextOptions.WordWrap = geo.Wrap;
                }
                control.SetBounds(pos.X, pos.Y, ancho, geo.Bounds.Height);
            }
        }

        /// <summary>
        /// Controles que pueden estrecharse sin perder nada en una
        /// ventana angosta: rejillas anchas, etiquetas largas que
        /// crecen a lo ancho y editores anchos. Las casillas y los
        /// demás controles conservan su ancho.
        /// </summary>
        private static bool EsElastico(Control c, GeometriaDiseno geo)
        {
            // Precedence: the last clause groups as (not CheckEdit && BaseEdit && width >= 250)
            // because && binds tighter than ||.
            return (c is DevExpress.XtraGrid.GridControl && geo.Bounds.Width > 300)
                || (c is DevExpress.XtraEditors.LabelControl
                    && geo.AutoSize == DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal
                    && geo.Bounds.Width > 200)
                || (c is DevExpress.XtraEditors.CheckEdit) == false
                    && c is DevExpress.XtraEditors.BaseEdit
                    && geo.Bounds.Width >= 250;
        }

        /// <summary>Ancho mínimo al que puede estrecharse un control
        /// elástico.</summary>
        private static int MinimoElastico(Control c, GeometriaDiseno geo)
        {
            // Math.Min keeps a control that is already narrower than the floor at its own width,
            // so the minimum never widens anything.
            return c is DevExpress.XtraGrid.GridControl
                ? Math.Min(geo.Bounds.Width, 250)
                : c is DevExpress.XtraEditors.LabelControl
                    ? Math.Min(geo.Bounds.Width, 160)
                    : Math.Min(geo.Bounds.Width, 220);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (DesignMode)
                return;

            // A layout failure is only logged, so the window still opens at its design layout.
            try
            {
                // The window is shrunk before the geometry is captured, so the first reflow
                // already uses the final size.
                AjustarVentanaAlArea();
                PrepararEscalado();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[AltaRapidaArticuloFrm] No se pudo reacomodar la ficha al tamaño de la pantalla.", ex);
            }
        }

        /// <summary>
        /// Cuando la ventana no cabe en el área visible se encoge UNA
        /// SOLA VEZ al entrar, acotada al área útil. Como hija MDI se
        /// acota contra el MdiClient del contenedor; como ventana
        /// independiente, contra el área de trabajo de la pantalla,
        /// conservando su centro.
        /// </summary>
        private void AjustarVentanaAlArea()
        {
            // Maximized or minimized windows are not resized here.
            if (WindowState != FormWindowState.Normal)
                return;

            Rectangle area;
            if (IsMdiChild && MdiParent != null)
            {
                var cliente = MdiParent.Controls.OfType<MdiClient>().FirstOrDefault();
                if (cliente == null)
                    return;
                area = cliente.ClientRectangle;
            }
            else
            {
                area = Screen.FromRectangle(Bounds).WorkingArea;
            }
            if (area.Width < 100 || area.Height < 100)
                return;

            // 8 px of slack keeps the borders inside the area. Example: a 1200-wide form in a
            // 1024-wide area becomes 1016.
            var anchoFinal = Math.Min(Width, area.Width - 8);
            var altoFinal = Math.Min(Height, area.Height - 8);
            // Nothing happens if the window already fits, so the design size is kept.
            if (anchoFinal >= Width && altoFinal >= Height)
                return;

            // The center is taken before resizing so the window shrinks around it.
            var centro = new System.Drawing.Point(Left + (Width / 2), Top + (Height / 2));
            Size = new System.Drawing.Size(anchoFinal, altoFinal);
            int izquierda, arriba;
            if (IsMdiChild)
            {
                // Un MDI child trae sus coordenadas en el cliente del
                // padre: basta con caber dentro de él.
                izquierda = Math.Min(Left, area.Width - Width);
                arriba = Math.Min(Top, area.Height - Height);
            }
            else
            {
                // Independiente: se encoge hacia su centro, conservándolo
                // en pantalla.
                izquierda = Math.Min(centro.X - (Width / 2), area.Right - Width);
                arriba = Math.Min(centro.Y - (Height / 2), area.Bottom - Height);
            }
            // The final clamp to the area's top-left keeps the title bar reachable when the window
            // is still larger than the area.
            Location = new System.Drawing.Point(Math.Max(area.Left, izquierda), Math.Max(area.Top, arriba));
        }

        /// <summary>Aplica al artículo el objeto de impuesto y la tasa
        /// efectivos del esquema elegido en el combo.</summary>
        private void MostrarImpuestoEfectivoDelEsquema()
        {
            try
            {
                var esq = LeerEsquemaElegido();
                if (!esq.ok)
                    return;

                // An empty field counts as 0 %; the field is in percent and the calculation takes
                // a fraction, hence /100 here and *100 on the way back.
                var iva = txtIVA.EditValue == null || txtIVA.EditValue == DBNull.Value
                ? 0m
                : Convert.ToDecimal(txtIVA.EditValue); // % tal como lo escribe el usuario
                var (obj, pct) = IxriZo.Core.Fiscal.EsquemaImpuestoArticulo.Efectivo(
                    esq.obj, esq.tasa,
                    ObtenerObjetoImpuestoNormalizado(lkpObjetoImpuesto.EditValue), iva / 100m);

                // A null object keeps the one already chosen, but the rate is always overwritten.
                if (obj != null)
                    lkpObjetoImpuesto.EditValue = obj;
                txtIVA.EditValue = pct * 100m;
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level; the fields keep what they had.
                AppLogger.Debug("[AltaRapida] MostrarImpuestoEfectivoDelEsquema: " + ex.Message);
            }
        }

        /// <summary>Esquema elegido en el combo: su objeto de impuesto y su
        /// tasa (fracción) como los reportó el SERVICIO de esquemas.</summary>
        private (bool ok, string obj, decimal? tasa) LeerEsquemaElegido()
        {
            var id = _lkpEsquemaImpuesto?.EditValue;
            if (id == null || id == DBNull.Value || _dtEsquemasImpuesto.Rows.Count == 0)
                return (false, null, null);
            var colId = EncontrarColumna(_dtEsquemasImpuesto, new[]
                { "IdEsquemaImpuesto", "id_esquema_impuesto", "IdEsquema", "id_esquema", "id" });
            if (string.IsNullOrWhiteSpace(colId))
                return (false, null, null);
            // Invariant text with an ordinal comparison, so the combo value matches the table id
            // whatever the column type or culture.
            var clave = Convert.ToString(id, CultureInfo.InvariantCulture) ?? string.Empty;
            var fila = _dtEsquemasImpuesto.Rows.Cast<DataRow>()
                .FirstOrDefault(r => string.Equals(
                    Convert.ToString(r[colId], CultureInfo.InvariantCulture), clave, StringComparison.Ordinal));
            if (fila == null)
                return (false, null, null);
            var obj = ObtenerObjetoImpuestoNormalizado(
                GetValue(fila, new[] { "ObjetoImp", "ObjetoImpuesto", "objeto_imp", "objeto_impuesto" }));
            var tasa = GetValue(fila, new[] { "TasaIVA", "TasaIva", "IVA", "iva" });
            // A missing rate stays null, which is kept apart from a zero rate.
            decimal? f = tasa == null ? (decimal?)null : IxriZo.Core.Fiscal.EsquemaImpuestoArticulo.Fraccion(Convert.ToDecimal(tasa));
            return (true, obj, f);
        }
    }
}
