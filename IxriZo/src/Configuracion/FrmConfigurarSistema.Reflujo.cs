/*
 * Keeps form controls readable when their container narrows. One routine measures the wrapped
 * caption of each layout check item and fixes that item's height. Another groups a tab page's
 * designer-placed controls into rows by vertical overlap, then on every resize or layout event
 * shrinks the widest piece of an overflowing row and moves pieces that still don't fit onto new
 * lines below. Both routines use a flag to block re-entry, because the size changes they make
 * raise fresh layout work, and both return early when the width-derived state matches their last
 * run. Two small records describe tabs whose content is created on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        internal sealed partial class EnvolturaLayout
        {
            /// <summary>
            /// Sets each check item's height to fit its caption wrapped at the item's current
            /// width, and skips the work when no item width has changed since the last completed
            /// run.
            /// </summary>
            public void Ajustar()
            {
                if (_ajustando || _lc.Width <= 0)
                    return;

                // Rolling hash of all item widths (seed 17, factor 31). For widths 200 and 300 it
                // gives (17*31+200)*31+300 = 22837, and it is compared with the value stored at
                // the end of the previous run.
                int firma = 17;
                foreach (var casilla in _casillas)
                    firma = firma * 31 + casilla.Item1.Width;
                if (firma == _ultimaFirma)
                    return;

                _ajustando = true;
                try
                {
                    // Up to two passes: the second pass measures again after the layout has
                    // applied the first round of heights, because that can change item widths. The
                    // loop stops early once no item needs a change.
                    for (int pasada = 0; pasada < 2; pasada++)
                    {
                        var cambios = new List<(LayoutControlItem Item, int Alto)>();
                        foreach (var (item, check, altoMinimo) in _casillas)
                        {
                            // Text width is the item width minus its padding and 24 px for the
                            // check glyph. For example, 300 wide with 10 of padding leaves 266;
                            // nothing above zero means the item is skipped.
                            int anchoTexto = item.Width - item.Padding.Width - 24;
                            if (anchoTexto <= 0)
                                continue;

                            var medida = TextRenderer.MeasureText(
                                check.Properties.Caption ?? check.Text ?? string.Empty,
                                check.Font,
                                new Size(anchoTexto, int.MaxValue),
                                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                            // Measured height plus 8 px, but never below the item's own minimum
                            // height.
                            int alto = Math.Max(altoMinimo, medida.Height + 8);
                            if (item.MinSize.Height != alto)
                                cambios.Add((item, alto));
                        }

                        if (cambios.Count == 0)
                            break;

                        // Batches all size changes so the layout recalculates once per pass, not
                        // once per item.
                        _lc.BeginUpdate();
                        try
                        {
                            foreach (var (item, alto) in cambios)
                            {
                                // Equal minimum and maximum heights pin the height, while a zero
                                // maximum width leaves the width free.
                                item.MinSize = new Size(AnchoMinimoCasilla, alto);
                                item.MaxSize = new Size(0, alto);
                            }
                        }
                        finally
                        {
                            _lc.EndUpdate();
                        }
                    }

                    // The hash is taken again after adjusting, since widths may have moved, so the
                    // next call with these same widths returns at once.
                    _ultimaFirma = 17;
                    foreach (var casilla in _casillas)
                        _ultimaFirma = _ultimaFirma * 31 + casilla.Item1.Width;
                }
                finally
                {
                    _ajustando = false;
                }
            }
        }

        private sealed class PestanaIncrustada
        {
            public required string Titulo { get; init; }
            public required string Permiso { get; init; }
            public required string Accion { get; init; }
            public required Func<XtraForm> Crear { get; init; }
            public required XtraTabPage Pagina { get; init; }
            public XtraForm Ventana { get; set; }
        }

        /// <summary>
        /// Reflows the controls of one tab page into rows derived from their designer positions,
        /// wrapping pieces onto extra lines when the page is narrower than the design.
        /// </summary>
        internal sealed class ReflujoPorRenglones
        {
            private const int MargenDerecho = 12;
            private const int SeparacionLinea = 4;

            private readonly XtraTabPage _contenedor;
            private bool _acomodando;
            private readonly List<Renglon> _renglones = new List<Renglon>();
            /// <summary>
            /// Starts at -1 so that the first real width always triggers a layout.
            /// </summary>
            private int _ultimoAncho = -1;

            public ReflujoPorRenglones(XtraTabPage contenedor)
            {
                _contenedor = contenedor ?? throw new ArgumentNullException(nameof(contenedor));

                // Designer bounds are captured once here. Every later layout is computed from
                // these snapshots, never from the controls' current, already-moved bounds.
                var piezas = contenedor.Controls.Cast<Control>()
                    .Select(c => new Pieza { Control = c, Diseno = c.Bounds })
                    .OrderBy(p => p.Diseno.Top)
                    .ThenBy(p => p.Diseno.Left)
                    .ToList();

                Renglon actual = null;
                foreach (var pieza in piezas)
                {
                    // A piece opens a new row only when its top is at or below the current row's
                    // bottom. Pieces at top 10 (bottom 30) and top 15 share a row, while a piece
                    // at top 30 starts the next one.
                    if (actual == null || pieza.Diseno.Top >= actual.BottomDiseno)
                    {
                        actual = new Renglon { TopDiseno = pieza.Diseno.Top, BottomDiseno = pieza.Diseno.Bottom };
                        _renglones.Add(actual);
                    }
                    actual.Piezas.Add(pieza);
                    actual.BottomDiseno = Math.Max(actual.BottomDiseno, pieza.Diseno.Bottom);
                }

                // Pieces were added in top order, so each row is sorted again by left edge, which
                // the wrapping pass relies on.
                foreach (var renglon in _renglones)
                    renglon.Piezas.Sort((a, b) => a.Diseno.Left.CompareTo(b.Diseno.Left));

                foreach (var pieza in piezas)
                    PrepararEnvoltura(pieza.Control);

                contenedor.AutoScroll = true;
                // Both events call the same method; the re-entry flag and the same-width check
                // stop the bounds changes from looping.
                contenedor.Resize += (_, _) => Acomodar();
                contenedor.Layout += (_, _) => Acomodar();
            }

            public void Acomodar()
            {
                AcomodarA(_contenedor.ClientSize.Width);
            }

            /// <summary>
            /// Lays out every row for the given client width and sizes the scroll area to the
            /// result.
            /// </summary>
            public void AcomodarA(int ancho)
            {
                if (_acomodando || ancho <= 0)
                    return;
                if (ancho == _ultimoAncho)
                    return;

                _acomodando = true;
                try
                {
                    _ultimoAncho = ancho;
                    // Usable width is the client width minus a right margin, never below 120.
                    int limite = Math.Max(120, ancho - MargenDerecho);
                    // AutoScrollPosition is negative when scrolled, so adding it turns content
                    // coordinates into client coordinates.
                    var desplazamiento = _contenedor.AutoScrollPosition;
                    int fondo = 0;
                    int bottomAnterior = 0;
                    foreach (var renglon in _renglones)
                    {
                        // Keeps the designer's vertical gap between rows. If the previous row
                        // ended at 40 in design, this row starts at 50 and the laid-out bottom so
                        // far is 60, then it goes at 70.
                        int top = fondo + Math.Max(0, renglon.TopDiseno - bottomAnterior);
                        fondo = AcomodarRenglon(renglon, top, limite, desplazamiento);
                        bottomAnterior = renglon.BottomDiseno;
                    }

                    // Scroll area covers the lowest piece plus 16 px. It is assigned only on
                    // change to avoid extra layout events.
                    var minimo = new Size(0, fondo + 16);
                    if (_contenedor.AutoScrollMinSize != minimo)
                        _contenedor.AutoScrollMinSize = minimo;
                }
                finally
                {
                    _acomodando = false;
                }

                // Changing the scroll size can show or hide a scrollbar and so change the client
                // width; in that case the layout runs again for the new width.
                if (_contenedor.ClientSize.Width != _ultimoAncho)
                    AcomodarA(_contenedor.ClientSize.Width);
            }

            /// <summary>
            /// Places one row starting at top and returns the lowest bottom edge it used.
            /// </summary>
            private static int AcomodarRenglon(Renglon r, int top, int limite, Point desp)
            {
                var piezas = r.Piezas;
                int[] izquierdas = piezas.Select(p => p.Diseno.Left).ToArray();
                int[] anchos = piezas.Select(p => p.Diseno.Width).ToArray();
                // Overflow is the row's rightmost designer edge minus the limit. Edges at 500 with
                // a limit of 400 give 100.
                int exceso = izquierdas.Select((x, i) => x + anchos[i]).DefaultIfEmpty(0).Max() - limite;

                if (exceso > 0)
                {
                    int mayor = 0;
                    // Only the widest piece is shrunk; on a tie the first one wins.
                    for (int i = 1; i < piezas.Count; i++)
                    {
                        if (anchos[i] > anchos[mayor])
                            mayor = i;
                    }

                    // The cut stops at the control's minimum width, so some overflow may remain
                    // for wrapping to handle.
                    int nuevoAncho = Math.Max(AnchoMinimo(piezas[mayor].Control), anchos[mayor] - exceso);
                    int recorte = anchos[mayor] - nuevoAncho;
                    if (recorte > 0)
                    {
                        anchos[mayor] = nuevoAncho;
                        for (int i = 0; i < piezas.Count; i++)
                        {
                            // Pieces to the right of the shrunk one move left by the same amount,
                            // which keeps their gaps.
                            if (i != mayor && izquierdas[i] > izquierdas[mayor])
                                izquierdas[i] -= recorte;
                        }
                    }
                }

                int topLinea = top;
                int altoLinea = 0;
                int fondo = top;
                int izquierdaInicial = piezas.Count > 0 ? izquierdas[0] : 0;
                int corrimiento = 0;

                for (int i = 0; i < piezas.Count; i++)
                {
                    var pieza = piezas[i];
                    int izquierda = izquierdas[i] - corrimiento;
                    // Wraps a piece that would cross the limit, but never the first piece and
                    // never onto a line that has no height yet.
                    if (i > 0 && izquierda + anchos[i] > limite && altoLinea > 0)
                    {
                        topLinea += altoLinea + SeparacionLinea;
                        altoLinea = 0;
                        // Later pieces shift by the same offset, so their spacing is kept. With
                        // lefts 10, 200, 320 and a wrap at the second piece, the offset is 190, so
                        // they land at 10 and 130.
                        corrimiento = izquierdas[i] - izquierdaInicial;
                        izquierda = izquierdaInicial;
                    }

                    // A piece that still overflows is narrowed to the remaining space, with at
                    // least 40 px.
                    if (izquierda + anchos[i] > limite)
                        anchos[i] = Math.Max(40, limite - izquierda);

                    int alto = AltoNecesario(pieza, anchos[i]);
                    // Keeps the piece's designer vertical offset within its row.
                    int y = topLinea + (pieza.Diseno.Top - r.TopDiseno);
                    pieza.Control.Bounds = new Rectangle(izquierda + desp.X, y + desp.Y, anchos[i], alto);
                    altoLinea = Math.Max(altoLinea, y - topLinea + alto);
                    fondo = Math.Max(fondo, y + alto);
                }

                return fondo;
            }

            /// <summary>
            /// Smallest width a piece may be shrunk to, chosen by control type.
            /// </summary>
            private static int AnchoMinimo(Control c)
            {
                switch (c)
                {
                    case SimpleButton boton:
                        return TextRenderer.MeasureText(boton.Text ?? string.Empty, boton.Font).Width + 24;
                    // ButtonEdit derives from TextEdit, so it has to be matched before the
                    // TextEdit case.
                    case ButtonEdit _:
                        return 160;
                    case TextEdit _:
                        return 120;
                    default:
                        return 80;
                }
            }

            private static bool EsTextoEnvolvible(Control c)
            {
                return (c is LabelControl etiqueta && etiqueta.AutoSizeMode == LabelAutoSizeMode.Vertical)
                       || c is CheckEdit
                       || c is CheckBox;
            }

            /// <summary>
            /// Turns on word wrapping for controls whose height can grow. Labels get it only when
            /// they autosize vertically.
            /// </summary>
            private static void PrepararEnvoltura(Control c)
            {
                switch (c)
                {
                    case LabelControl etiqueta:
                        if (etiqueta.AutoSizeMode != LabelAutoSizeMode.Vertical)
                            return;
                        etiqueta.Appearance.Options.UseTextOptions = true;
                        etiqueta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                        return;
                    case CheckEdit casilla:
                        // With automatic height off, the height assigned through Bounds is kept.
                        casilla.Properties.AutoHeight = false;
                        casilla.Properties.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
                        casilla.Properties.Appearance.Options.UseTextOptions = true;
                        return;
                    case CheckBox caja:
                        caja.AutoSize = false;
                        return;
                }
            }

            /// <summary>
            /// Height of a piece at the given width: wrappable text that was narrowed below its
            /// design width is measured again, and the result is never less than the design height.
            /// </summary>
            private static int AltoNecesario(Pieza p, int ancho)
            {
                var control = p.Control;
                if (!EsTextoEnvolvible(control) || ancho >= p.Diseno.Width)
                    return p.Diseno.Height;

                string texto = control is CheckEdit casilla
                    ? casilla.Properties.Caption ?? casilla.Text ?? string.Empty
                    : control.Text ?? string.Empty;
                if (texto.Length == 0)
                    return p.Diseno.Height;

                bool esEtiqueta = control is LabelControl;
                // Check controls reserve 24 px of width for the glyph, while labels use the full
                // width.
                int margen = esEtiqueta ? 0 : 24;
                var medida = TextRenderer.MeasureText(
                    texto,
                    control.Font,
                    new Size(Math.Max(20, ancho - margen), int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                return Math.Max(p.Diseno.Height, medida.Height + (esEtiqueta ? 2 : 6));
            }

            private sealed class Pieza
            {
                public Control Control;
                public Rectangle Diseno;
            }

            private sealed class Renglon
            {
                /// <summary>
                /// Row extent in designer coordinates; the bottom grows as taller pieces join the
                /// row.
                /// </summary>
                public int TopDiseno;
                public int BottomDiseno;
                public readonly List<Pieza> Piezas = new List<Pieza>();
            }
        }

        private sealed class PestanaPerezosa
        {
            public required Pestana Id { get; init; }
            public required XtraTabPage Pagina { get; init; }
            public required Func<XtraTabPage> Crear { get; init; }
            public bool Construida { get; set; }
        }
    }
}
