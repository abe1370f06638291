using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils; // AppearanceObject / VertAlignment — medir y centrar la letra
using DevExpress.XtraEditors;
using IxriZo.Helpers; // ColorSemantico — cambio "falta" en /COMPRA

namespace IxriZo.Ventas;

/// <summary>
/// Caja de cabecera del POS de ventas y compras: una SOLA caja muestra, de arriba a
/// abajo, Subtotal • Descuento • IVA • IEPS, y luego Total / Pagado • Cambio|Falta.
///
/// Muestra de SOLO-LECTURA espejo: cada formulario conserva sus propios sumatorios y
/// solo le pasa los montos ya calculados a <see cref="Refrescar"/>.
/// </summary>
public sealed class PagosHeaderTotales
{
    public TableLayoutPanel Control { get; }

    public bool ModoCompra { get; set; }

    private readonly LabelControl _valSubtotal;
    private readonly LabelControl _valDescuento;
    private readonly LabelControl _valIva;
    private readonly LabelControl _valIeps;
    private readonly LabelControl _valTotal;
    private readonly LabelControl _valPagado;
    private readonly LabelControl _valCambio;
    private readonly LabelControl _capCambio;
    private readonly FlowLayoutPanel _terminoIva;
    private readonly FlowLayoutPanel _terminoIeps;
    private (bool hayIva, bool hayIeps) _visible = (true, true);

    // Los valores de ancho fijo guardan su letra máxima; si el texto no cabe en la celda
    // se encoge SOLO la letra del valor (ver AjustarFuentes).
    private readonly Dictionary<LabelControl, float> _ptMax = new();
    private readonly Dictionary<LabelControl, (string texto, int ancho, float pt)> _ptAplicado = new();

    private static readonly Dictionary<(float pt, bool bold), Font> _fuentes = new();

    /// <summary>
    /// Fonts are cached per (size, bold) in a static dictionary shared by every instance and are
    /// never disposed, so repeated resizes reuse the same Font objects. Because the size is a float
    /// key, only the exact sizes produced by the 0.5 pt steps are reused.
    /// </summary>
    private static Font FuentePt(float pt, bool bold) =>
        _fuentes.TryGetValue((pt, bold), out var f) ? f : _fuentes[(pt, bold)] = TemaTouch.Fuente(pt, bold);

    /// Alto de una fila: el mayor entre el alto de diseño y el alto medido de una línea
    /// de esa letra ("$0,Ág") más 4 px.
    private static float AltoParaLetra(int altoDiseno, float pt, bool bold)
    {
        // The sample text mixes a capital with an accent and a descender so the measured height
        // covers the tallest and lowest glyphs. The extra 4 px leave a margin around the line.
        int real = TextRenderer.MeasureText("$0,Ág", FuentePt(pt, bold)).Height + 4;
        return Math.Max(altoDiseno, real);
    }

    public PagosHeaderTotales(LabelControl valorTotal, LabelControl valorCambio, Color fondo,
        float ptCaption, float ptGrande, float ptChico, int altoCaption, bool totalArriba = false)
    {
        // totalArriba sube el Total a pagar a su propia fila, arriba del par
        // pagado/cambio; en ese caso la caja usa dos columnas en vez de tres.
        _valTotal = valorTotal;
        _valCambio = valorCambio;
        int columnas = totalArriba ? 2 : 3;

        float ptCaption0 = ptCaption;

        Control = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = columnas,
            RowCount = 3,
            BackColor = fondo,
            Padding = new Padding(6),
        };
        for (int col = 0; col < columnas; col++)
            Control.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columnas));
        Control.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (totalArriba)
        {
            // Alto FIJO por fila, calculado de la letra que lleva cada una.
            Control.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoParaLetra((int)Math.Ceiling(ptGrande * 1.8), ptGrande, true)));
            Control.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoParaLetra((int)Math.Ceiling(ptChico * 2), ptChico, true)));
        }
        else
        {
            // Px FIJOS: caption chico (ptCaption0) y valores grandes (ptGrande × 2).
            Control.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoParaLetra(altoCaption, ptCaption0, false)));
            Control.RowStyles.Add(new RowStyle(SizeType.Absolute, AltoParaLetra((int)Math.Ceiling(ptGrande * 2), ptGrande, true)));
        }

        LabelControl Caption(string texto)
        {
            var l = new LabelControl { Text = texto, Dock = DockStyle.Fill };
            l.Appearance.Font = FuentePt(ptCaption0, false);
            l.Appearance.ForeColor = TemaTouch.TextoTenue;
            l.Appearance.Options.UseFont = true;
            l.Appearance.Options.UseForeColor = true;
            l.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            return l;
        }

        LabelControl Celda(LabelControl l, Color color, float pt, bool anchoFijo)
        {
            l.Appearance.Font = FuentePt(pt, true);
            l.Appearance.ForeColor = color;
            l.Appearance.Options.UseFont = true;
            l.Appearance.Options.UseForeColor = true;
            l.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            if (anchoFijo)
            {
                l.Dock = DockStyle.Fill;
                l.AutoSizeMode = LabelAutoSizeMode.None;
                // Only fixed-width cells are registered here; auto-sized values grow with their
                // text and are never shrunk.
                _ptMax[l] = pt;
            }
            else
            {
                // Auto-sized values must not be docked, or the flow panel could not size them to
                // their text.
                l.Dock = DockStyle.None;
                l.AutoSizeMode = LabelAutoSizeMode.Default;
                l.Margin = new Padding(0);
            }
            return l;
        }

        _valSubtotal = Celda(new LabelControl { Text = "$0.00" }, ColorSubtotal, ptChico, false);
        _valDescuento = Celda(new LabelControl { Text = "$0.00" }, ColorSubtotal, ptChico, false);
        _valIva = Celda(new LabelControl { Text = "$0.00" }, ColorImpuesto, ptChico, false);
        _valIeps = Celda(new LabelControl { Text = "$0.00" }, ColorImpuesto, ptChico, false);

        // Cada término (caption + valor) va en su propio FlowLayoutPanel; IVA e IEPS se
        // guardan para poder ocultarlos cuando no aplican.
        _terminoIva = Termino(Caption("+ IVA"), _valIva);
        _terminoIeps = Termino(Caption("+ IEPS"), _valIeps);

        // Fila 0: el renglón del desglose, a todo lo ancho (Subtotal • − Descuento • + IVA
        // • + IEPS).
        var renglon = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 2),
        };
        renglon.Controls.Add(Termino(Caption("Subtotal"), _valSubtotal));
        renglon.Controls.Add(Termino(Caption("− Descuento"), _valDescuento));
        renglon.Controls.Add(_terminoIva);
        renglon.Controls.Add(_terminoIeps);
        Control.Controls.Add(renglon, 0, 0);
        Control.SetColumnSpan(renglon, columnas);

        _capCambio = Caption("Cambio");

        if (totalArriba)
        {
            // Fila 1: "Total a pagar" + su VALOR a todo el ancho de la caja: la etiqueta en
            // su columna angosta y el valor estirado (Fill) en la ancha.
            var filaTotal = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
            };
            filaTotal.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filaTotal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            filaTotal.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var capTotal = Caption("Total a pagar");
            capTotal.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            capTotal.Margin = new Padding(0, 0, 10, 0);

            Celda(_valTotal, ColorTotal, ptGrande, true);
            // Without a margin, the Fill dock stretches the value to the cell edge on both sides.
            _valTotal.Margin = new Padding(0); // que el Fill la pegue al borde derecho

            filaTotal.Controls.Add(capTotal, 0, 0);
            filaTotal.Controls.Add(_valTotal, 1, 0);
            Control.Controls.Add(filaTotal, 0, 1);
            Control.SetColumnSpan(filaTotal, 2);

            // Fila 2: Pagado (izq) y Cambio/Falta (der), cada término en su propio
            // FlowLayoutPanel.
            _valPagado = Celda(new LabelControl { Text = "$0.00" }, ColorPagado, ptChico, false);
            Celda(_valCambio, ColorCambio, ptChico, false);
            var filaPagos = Termino(Caption("Pagado"), _valPagado);
            var filaCambio = Termino(_capCambio, _valCambio);
            filaPagos.Anchor = AnchorStyles.Left;
            filaCambio.Anchor = AnchorStyles.Left;
            // Unlike the three-column layout, pagado and cambio here stay in the small font and
            // are auto-sized, so they are never shrunk.
            Control.Controls.Add(filaPagos, 0, 2);
            Control.Controls.Add(filaCambio, 1, 2);
        }
        else
        {
            // Fila 1: caption de los tres.
            Control.Controls.Add(Caption("Total a pagar"), 0, 1);
            Control.Controls.Add(Caption("Pagado"), 1, 1);
            Control.Controls.Add(_capCambio, 2, 1);

            // Fila 2: valores en letra grande, alineados bajo sus captions respectivos
            // (total y pagado bajo su caption; cambio/falta bajo "Cambio").
            _valPagado = Celda(new LabelControl { Text = "$0.00" }, ColorPagado, ptGrande, true);
            Celda(_valTotal, ColorTotal, ptGrande, true);
            Celda(_valCambio, ColorCambio, ptGrande, true);
            Control.Controls.Add(_valTotal, 0, 2);
            Control.Controls.Add(_valPagado, 1, 2);
            Control.Controls.Add(_valCambio, 2, 2);
        }

        // Any size change of the box may change the cell widths, so the fonts are checked again;
        // the cache keeps this cheap when the widths stay the same.
        Control.Resize += (_, _) => AjustarFuentes();
    }

    // Un sub-FlowLayoutPanel (autosize, wrap apagado) por término caption+valor.
    private static FlowLayoutPanel Termino(LabelControl caption, LabelControl valor)
    {
        caption.Dock = DockStyle.None;
        caption.AutoSizeMode = LabelAutoSizeMode.Default;
        caption.Margin = new Padding(0, 3, 5, 0);
        return new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 18, 0),
            BackColor = Color.Transparent,
            Controls = { caption, valor },
        };
    }

    // El subtotal va en el mismo gris que los captions; el descuento se pinta de color
    // solo cuando hay descuento.
    public static readonly Color ColorSubtotal = TemaTouch.TextoTenue;
    public static readonly Color ColorDescuento = TemaTouch.Naranja;
    public static readonly Color ColorImpuesto = TemaTouch.Violeta;
    public static readonly Color ColorTotal = TemaTouch.AzulFuerte;
    public static readonly Color ColorPagado = TemaTouch.Texto;
    public static readonly Color ColorCambio = ColorSemantico.Bueno;
    public static readonly Color ColorFalta = ColorSemantico.Malo;
    public static readonly Color ColorACredito = ColorSemantico.Neutro; // compra: lo que falta queda a crédito

    /// <summary>
    /// El espejo de montos desde los sumatorios del formulario que ya los calculó.
    /// Cambio o Falta según el signo del saldo redondeado; en modo compra lo que falta
    /// queda a crédito.
    /// </summary>
    public void Refrescar(decimal subtotal, decimal descuento, decimal iva, decimal ieps, decimal total, decimal pagado, decimal cambio)
    {
        _valSubtotal.Text = $"${subtotal:N2}";
        _valTotal.Text = $"${total:N2}";
        _valPagado.Text = $"${pagado:N2}";

        // The discount is always shown, but it only takes its own color above half a cent; zero or
        // negative discounts stay in the subtotal gray.
        bool hayDescuento = descuento > 0.005m;
        _valDescuento.Text = $"${descuento:N2}";
        _valDescuento.Appearance.ForeColor = hayDescuento ? ColorDescuento : ColorSubtotal;

        // IVA e IEPS se ocultan cuando son cero.
        _valIva.Text = $"${iva:N2}";
        _valIeps.Text = $"${ieps:N2}";
        // The check is exact against zero: any nonzero amount, even one that formats as $0.00 or
        // is negative, keeps its term visible.
        AplicarVisibilidad(iva != 0, ieps != 0);

        // Se redondea antes de comparar para no marcar "Falta" por residuos decimales.
        decimal falta = Math.Round(total - pagado, 2);
        if (falta > 0.005m)
        {
            // In purchase mode a shortfall is not an error: it is shown in the neutral color as
            // bought on credit.
            _capCambio.Text = ModoCompra ? "Queda a crédito" : "Falta";
            _valCambio.Text = $"${falta:N2}";
            _valCambio.Appearance.ForeColor = ModoCompra ? ColorACredito : ColorFalta;
        }
        else
        {
            _capCambio.Text = ModoCompra ? "Pagado de más" : "Cambio";
            // When nothing is owed, this shows the cambio passed in by the form and does not
            // compute it from total − pagado, so the two are only consistent if the caller keeps
            // them so.
            _valCambio.Text = $"${cambio:N2}";
            _valCambio.Appearance.ForeColor = ColorCambio;
        }
        // The fonts are fitted after the texts are set, because the new amounts may be longer than
        // the ones that were measured before.
        AjustarFuentes();
    }

    // Re-layout solo en CAMBIO del estado de los términos (Visible=false/true), no en
    // cada Refrescar.
    private void AplicarVisibilidad(bool hayIva, bool hayIeps)
    {
        // The last state is kept so that Visible is only set when it really changes, which avoids
        // a flow re-layout on every refresh. It starts as (true, true), matching the terms being
        // visible when created.
        if (_visible == (hayIva, hayIeps))
            return;
        _visible = (hayIva, hayIeps);
        _terminoIva.Visible = hayIva;
        _terminoIeps.Visible = hayIeps;
    }

    // Para cada label de ancho fijo: si su texto no entra al ancho real de la celda con
    // su letra máxima, baja de 0.5 en 0.5 hasta la más grande que cabe, con piso en el
    // mayor entre 7 pt y el 55 % del máximo. Cada valor guarda el (texto, ancho, pt) ya
    // medido: sin cambio de texto ni de ancho no se remide.
    private void AjustarFuentes()
    {
        foreach (var entry in _ptMax)
        {
            var l = entry.Key;
            float ptMax = entry.Value;
            // This skips labels that are gone or not laid out yet. A width of 4 px or less means
            // the cell has no real size, and measuring against it would always fall to the floor.
            if (l == null || l.IsDisposed || l.Width <= 4)
                continue;
            string txt = l.Text ?? string.Empty;
            int anchoLbl = l.Width;
            // The cache key is the text plus the real cell width, so a new amount or a resize both
            // force a new measurement; a repeat call with the same text and width keeps the size
            // chosen before.
            if (_ptAplicado.TryGetValue(l, out var apl) && apl.texto == txt && apl.ancho == anchoLbl)
                continue;
            // The floor is the larger of 7 pt and 55 % of the maximum. For a maximum of 20 pt the
            // floor is 11 pt; for a maximum of 10 pt it is 7 pt, since 5.5 pt would be below the
            // fixed minimum.
            float ptMin = Math.Max(7f, ptMax * 0.55f);
            float pt = ptMin; // si nunca entra ni a ptMin, se queda con el piso
            // The loop tries sizes from the largest down in 0.5 pt steps and keeps the first one
            // that fits. For 20 pt it tries 20, 19.5, 19 and so on down to 11, so at most 19
            // measurements are made.
            for (float cand = ptMax; cand >= ptMin; cand -= 0.5f)
            {
                if (TextRenderer.MeasureText(txt, FuentePt(cand, true)).Width <= anchoLbl)
                {
                    pt = cand;
                    break;
                }
            }
            l.Appearance.Font = FuentePt(pt, true);
            _ptAplicado[l] = (txt, anchoLbl, pt);
        }
    }
}
