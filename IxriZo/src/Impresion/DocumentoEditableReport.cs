using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;
using Drawing = System.Drawing;
using Printing = System.Drawing.Printing;
using Parameter = DevExpress.XtraReports.Parameters.Parameter;

namespace IxriZo.Impresion;

/// <summary>
/// Base de un reporte editable: el reporte lleva los <b>datos como parámetros</b> y se pinta solo.
/// La pantalla sólo fija los parámetros. El tamaño de hoja y los márgenes salen del
/// <see cref="FormatoImpresion"/>; en el rollo angosto los campos se apilan en una columna.
/// </summary>
public abstract class DocumentoEditableReport : XtraReport
{
    protected const float AltoRenglon = 20f;
    /// <summary>
    /// Unidades del reporte (centésimas de pulgada) por punto tipográfico: 100/72.
    /// </summary>
    private const float UnidadesPorPunto = 1.3888888f;
    protected float Util { get; }
    protected FormatoImpresion Papel { get; }

    /// <summary>Rollo angosto (58 y 80mm): no se puede partir horizontalmente, va todo apilado.</summary>
    protected bool EsAngosto => Util < 400f;

    /// <summary>Inicio de la segunda columna. En el rollo angosto cada campo ocupa todo el ancho y se apila.</summary>
    protected float Col2 => EsAngosto ? 0f : Util * .52f;
    protected float AnchoColumna => EsAngosto ? Util : Util * .46f;
    protected float AnchoCaption => EsAngosto ? Util * .46f : 130f;

    /// <summary>
    /// Etiquetas cuyo texto puede ocupar más de un renglón, declaradas con <see cref="Encogible"/>.
    /// Su alto se ajusta al texto medido.
    /// </summary>
    private readonly HashSet<XRLabel> _encogibles = new();

    protected DocumentoEditableReport(FormatoImpresion formato)
    {
        // A null format falls back to the letter-size format.
        Papel = formato ?? FormatoImpresion.De(TipoFormatoImpresion.Carta);

        RequestParameters = false;
        PaperKind = Papel.PaperKind;
        // Only a thermal roll takes the width from the format; other paper uses the width of its
        // PaperKind.
        if (Papel.EsTermico)
            PageWidth = Papel.PageWidth;

        // On thermal paper the vertical margins are always 8, the same value AjustarAlturaDeRollo
        // adds back in.
        int m = Papel.EsTermico ? 8 : Papel.Margen;
        Margins = new Printing.Margins(Papel.MargenIzquierdo, Papel.MargenDerecho, m, m);
        Util = Papel.Util;
    }

    /// <summary>
    /// Declara un parámetro del reporte no visible. El valor se fija desde la pantalla por
    /// <c>SetParameterValues</c>; no se abre diálogo.
    /// </summary>
    protected Parameter Param(string nombre, Type tipo, object? valorInicial = null)
    {
        var p = new Parameter { Name = nombre, Type = tipo, Visible = false };
        // A null value leaves the parameter's default value in place.
        if (valorInicial != null) p.Value = valorInicial;
        Parameters.Add(p);
        return p;
    }

    // ════════════════════  Estiramiento de contenedores  ════════════════════

    /// <summary>
    /// En papel térmico ajusta el alto de la hoja al contenido más los márgenes y un renglón.
    /// </summary>
    protected void AjustarAlturaDeRollo(float altoContenido)
    {
        if (!Papel.EsTermico) return;

        const int margenVertical = 8;
        // Example: content of 300 gives 8·2 + 300 + 20 = 336 for the page height.
        PageHeight = (int)Math.Ceiling(margenVertical * 2 + altoContenido + AltoRenglon);
    }

    /// <summary>
    /// Mide cada contenedor con su texto real y le da el alto que necesita; después ajusta el
    /// alto del rollo a la suma de las bandas.
    /// </summary>
    public void AjustarAltoAlTextoReal()
    {
        try
        {
            // A 1×1 bitmap gives a Graphics object for measuring text without a printer; its unit
            // is set to points to match the conversion in UnidadesPorPunto.
            using var bmp = new Drawing.Bitmap(1, 1);
            using var g = Drawing.Graphics.FromImage(bmp);
            g.PageUnit = Drawing.GraphicsUnit.Point;

            float alto = 0f;
            foreach (Band banda in Bands)
            {
                // Only content bands are added up; the margins are added later in
                // AjustarAlturaDeRollo.
                if (banda is TopMarginBand || banda is BottomMarginBand) continue;
                EstirarContenedor(banda, g);
                alto += banda.HeightF;
            }

            AjustarAlturaDeRollo(alto);
        }
        catch (Exception ex)
        {
            // Si no se puede medir, queda el alto que ya trae el documento.
            AppLogger.Debug($"[DocumentoEditableReport] medir texto: {ex.Message}");
        }
    }

    private void EstirarContenedor(XRControl contenedor, Drawing.Graphics g)
    {
        var hijos = contenedor.Controls.Cast<XRControl>().ToList();

        foreach (var hijo in hijos)
        {
            // Children are stretched first, so a nested container already has its final height
            // before it is treated as a child here.
            if (hijo.Controls.Count > 0) EstirarContenedor(hijo, g);
        }

        // Las bandas se miden desde cero; los demás contenedores solo crecen.
        float inferior = contenedor is Band ? 0f : contenedor.HeightF;
        bool alguno = false;

        // Children are taken from top to bottom, so each shift is applied before the controls
        // lower down are measured.
        foreach (var hijo in hijos.OrderBy(c => c.TopF).ToList())
        {
            // Labels declared with Encogible are sized to the counted line total, so they can
            // shrink as well as grow; the height never falls below AltoRenglon.
            if (hijo is XRLabel encogible && _encogibles.Contains(encogible))
            {
                // Texto que se puede partir: compara el renglón con lo que cabe a lo ancho.
                float alto = Math.Max(AltoRenglon, AltoPorRenglones(encogible, g));
                float delta = alto - encogible.HeightF;
                // Differences of half a unit or less are ignored, so rounding in the measurement
                // does not shift the controls below.
                if (Math.Abs(delta) > 0.5f)
                {
                    float bajoEtiqueta = encogible.TopF + encogible.HeightF;
                    encogible.HeightF = alto;
                    // Only controls whose top sits at or below the old bottom edge of the label
                    // are moved, with half a unit of tolerance. Controls beside the label on the
                    // same row keep their place.
                    foreach (var otro in hijos)
                        if (otro != hijo && otro.TopF >= bajoEtiqueta - 0.5f)
                            otro.TopF += delta;

                    // A shrink is recorded because the later check only applies when the container
                    // grows; without this flag a band would keep its old, taller height.
                    alguno |= delta < 0f;
                }
            }
            else if (hijo is XRLabel div && div.Multiline)
            {
                // Etiqueta multilínea: solo crece, y empuja hacia abajo lo que queda debajo.
                float alto = AltoNecesario(div, g);
                float delta = alto - div.HeightF;
                if (delta > 0.5f)
                {
                    float bajoEtiqueta = div.TopF + div.HeightF;
                    div.HeightF = alto;
                    foreach (var otro in hijos)
                        if (otro != hijo && otro.TopF >= bajoEtiqueta - 0.5f)
                            otro.TopF += delta;
                }
            }

            inferior = Math.Max(inferior, hijo.TopF + hijo.HeightF);
        }

        // A band takes the new bottom edge when it grows or when a label in it shrank; any other
        // container only grows.
        if (inferior > contenedor.HeightF || (alguno && contenedor is Band))
            contenedor.HeightF = inferior;
    }

    /// <summary>
    /// Marca una etiqueta cuyo texto puede ocupar más de una línea; su alto se ajusta al número
    /// de renglones que ocupa el texto.
    /// </summary>
    protected XRLabel Encogible(XRLabel etiqueta)
    {
        _encogibles.Add(etiqueta);
        return etiqueta;
    }

    /// <summary>
    /// Alto para una etiqueta multilínea medida directamente desde el texto impreso; nunca menor
    /// que el alto de diseño.
    /// </summary>
    private static float AltoNecesario(XRLabel etiqueta, Drawing.Graphics g)
    {
        var texto = TextoResuelto(etiqueta);
        return texto.Length == 0 ? etiqueta.HeightF : Math.Max(etiqueta.HeightF, AltoMedido(etiqueta, g));
    }

    /// <summary>
    /// Alto ocupado por la etiqueta contando los renglones de cada párrafo, incluidas las líneas
    /// vacías.
    /// </summary>
    private static float AltoPorRenglones(XRLabel etiqueta, Drawing.Graphics g)
    {
        var texto = TextoResuelto(etiqueta);
        if (etiqueta.WidthF <= 1f) return etiqueta.HeightF;
        if (texto.Length == 0) return AltoRenglon;

        // The label width is in hundredths of an inch and the Graphics object measures in points.
        // For example, a width of 200 units is 200 / 1.3888888 = 144 points.
        float anchoPt = etiqueta.WidthF / UnidadesPorPunto;
        int lineas = 0;
        // Each paragraph is measured on its own line with no wrapping (int.MaxValue width) and
        // then divided by the available width. This gives the wrapped line count, blank lines
        // included.
        foreach (var parrafo in texto.Replace("\r\n", "\n").Split('\n'))
        {
            float ancho = parrafo.Length == 0
                ? 0f
                : g.MeasureString(parrafo.TrimEnd(), (Drawing.Font)etiqueta.Font, int.MaxValue, Drawing.StringFormat.GenericTypographic).Width;
            // The 0.03 taken off keeps a paragraph that fills the width almost exactly from
            // counting an extra line. An empty paragraph still counts as one line.
            lineas += Math.Max(1, (int)Math.Ceiling(ancho / Math.Max(1f, anchoPt) - 0.03f));
        }

        // The height of one line comes from "Ag", which has a letter above the line and one below
        // it. That value is converted back to report units, and 4 units of padding are added.
        float altoFuente = g.MeasureString("Ag", (Drawing.Font)etiqueta.Font).Height;
        return lineas * altoFuente * UnidadesPorPunto + 4f;
    }

    /// <summary>
    /// Alto ocupado por el texto al envolver al ancho de la etiqueta, medido en puntos.
    /// </summary>
    private static float AltoMedido(XRLabel etiqueta, Drawing.Graphics g)
    {
        var texto = TextoResuelto(etiqueta);
        if (etiqueta.WidthF <= 1f) return etiqueta.HeightF;
        if (texto.Length == 0) return AltoRenglon;

        float anchoPt = etiqueta.WidthF / UnidadesPorPunto;
        // With WordWrap on, the generic default format is used; without it, the typographic format
        // is used, which leaves out extra padding.
        var formato = etiqueta.WordWrap
            ? Drawing.StringFormat.GenericDefault
            : Drawing.StringFormat.GenericTypographic;
        return g.MeasureString(texto, (Drawing.Font)etiqueta.Font, new Drawing.SizeF(anchoPt, float.MaxValue), formato).Height * UnidadesPorPunto + 2f;
    }

    /// <summary>
    /// Texto que realmente imprime la etiqueta, reemplazando parámetros por su valor. La medición
    /// no debe usar una cadena vacía: los títulos se rellenan en <c>BeforePrint</c>.
    /// </summary>
    private static string TextoResuelto(XRLabel etiqueta)
    {
        foreach (ExpressionBinding b in etiqueta.ExpressionBindings)
        {
            if (!string.Equals(b.PropertyName, "Text", StringComparison.Ordinal)) continue;

            var expresion = (b.Expression ?? string.Empty).Trim();
            const string inicio = "[Parameters.", fin = "]";
            if (!expresion.StartsWith(inicio, StringComparison.Ordinal) || !expresion.EndsWith(fin, StringComparison.Ordinal))
                continue;

            // A simple expression such as "[Parameters.X]" is replaced by the value of X. An
            // indexed name or a name with spaces is not resolved, and the next binding is tried.
            var nombre = expresion[inicio.Length..^1];
            if (nombre.Contains('[') || nombre.Contains(' ')) continue;
            // An unknown parameter, a null value or a label with no report gives an empty string.
            return (etiqueta.Report as XtraReport)?.Parameters[nombre]?.Value?.ToString() ?? string.Empty;
        }

        // If no Text binding was resolved, the fixed text of the label is used.
        return etiqueta.Text ?? string.Empty;
    }

    /// <summary>Título enlazado al parámetro de la pantalla; el reporte no arma el título a mano.</summary>
    protected XRLabel Titulo(string expresion, float y, float ancho = 0f)
    {
        var l = new XRLabel
        {
            BoundsF = new Drawing.RectangleF(0, y, ancho > 0 ? ancho : Util, EsAngosto ? 22 : 28),
            Font = new DXFont(EsAngosto ? "Consolas" : "Segoe UI", EsAngosto ? 11f : 14f, DXFontStyle.Bold),
            TextAlignment = TextAlignment.MiddleCenter,
            ForeColor = EsAngosto ? Drawing.Color.Black : Drawing.Color.FromArgb(30, 56, 91)
        };
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
        return l;
    }

    // ════════════════════════  Campos editables  ════════════════════════

    /// <summary>Etiqueta enlazada a una expresión ([Parameters.X] o [campo]).</summary>
    protected XRLabel Texto(string expresion, float x, float y, float ancho,
                            float pt = 9, bool negrita = false, bool derecha = false, bool multilinea = false,
                            float alto = AltoRenglon, bool centrado = false)
    {
        // On a narrow roll the font is 1.5 points smaller, but never less than 6. For example, 9
        // becomes 7.5, and 7 becomes 6.
        var real = EsAngosto ? Math.Max(6f, pt - 1.5f) : pt;
        var l = new XRLabel
        {
            BoundsF = new Drawing.RectangleF(x, y, Math.Min(ancho, Util - x), alto),
            Font = new DXFont(EsAngosto ? "Consolas" : "Segoe UI", real, negrita ? DXFontStyle.Bold : DXFontStyle.Regular),
            TextAlignment = centrado ? (multilinea ? TextAlignment.TopCenter : TextAlignment.MiddleCenter)
                          : derecha ? (multilinea ? TextAlignment.TopRight : TextAlignment.MiddleRight)
                                    : (multilinea ? TextAlignment.TopLeft : TextAlignment.MiddleLeft),
            Multiline = multilinea, WordWrap = multilinea, CanGrow = multilinea
        };
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
        return l;
    }

    /// <summary>Etiqueta fija (caption/leyenda estática).</summary>
    protected XRLabel Fijo(string texto, float x, float y, float ancho,
                           float pt = 9, bool negrita = false, bool derecha = false)
    {
        var real = EsAngosto ? Math.Max(6f, pt - 1.5f) : pt;
        return new XRLabel
        {
            Text = texto,
            BoundsF = new Drawing.RectangleF(x, y, Math.Min(ancho, Util - x), AltoRenglon),
            Font = new DXFont(EsAngosto ? "Consolas" : "Segoe UI", real, negrita ? DXFontStyle.Bold : DXFontStyle.Regular),
            TextAlignment = derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft
        };
    }

    /// <summary>Par caption + valor enlazado. Devuelve {caption, valor}.</summary>
    protected XRControl[] Par(string caption, string expresion, float x, float y,
                              float anchoTotal = 0f, bool negrita = false, bool derecha = false)
    {
        float anchoC = anchoTotal > 0 ? anchoTotal : AnchoColumna;
        // The caption takes at most 55% of the pair width. The value gets the rest, but never less
        // than 50.
        float anchoCap = Math.Min(AnchoCaption, anchoC * .55f);
        return new XRControl[]
        {
            Fijo(caption, x, y, anchoCap, 9, negrita: true),
            Texto(expresion, x + anchoCap, y, Math.Max(50, anchoC - anchoCap), 9, negrita: negrita, derecha: derecha)
        };
    }

    /// <summary>Línea divisoria gris clara (separador visible entre bloques en todos los formatos).</summary>
    protected XRLine Linea(float y) => new()
    {
        BoundsF = new Drawing.RectangleF(0, y, Util, 2),
        LineWidth = 1f, ForeColor = Drawing.Color.Gainsboro
    };

    /// <summary>Espacio para firma (línea con leyenda debajo).</summary>
    protected XRControl[] Firma(string leyenda, float x, float y, float ancho)
    {
        var w = Math.Min(ancho, Util - x);
        return new XRControl[]
        {
            new XRLine { BoundsF = new Drawing.RectangleF(x, y, w, 2), LineWidth = 1f, ForeColor = Drawing.Color.Black },
            new XRLabel { Text = leyenda, BoundsF = new Drawing.RectangleF(x, y + 4, w, 16), Font = new DXFont(EsAngosto ? "Consolas" : "Segoe UI", EsAngosto ? 6.5f : 8), TextAlignment = TextAlignment.MiddleCenter }
        };
    }

    // ════════════════════════  Pie de página  ════════════════════════

    /// <summary>
    /// Tira fija con el nombre del producto y la versión que generó el documento. No va como
    /// parámetro: toma la versión impresa actual.
    /// </summary>
    protected XRLabel PieSistema(float y)
    {
        float pt = EsAngosto ? 6f : 7.5f;
        // The number of columns is the usable width divided by the estimated width of one
        // character (0.55 of the font size, converted from points to hundredths of an inch). For
        // example, at 6 pt one character is about 4.58 units, so 280 units holds 61 columns. A
        // value of 0 means the line is not split.
        int columnas = EsAngosto ? (int)(Util / (pt * .55f / 72f * 100f)) : 0;
        var lineas = IxriZo.Core.Impresion.FirmaProducto.Lineas(VersionImpresa.Actual, columnas);
        bool parteada = lineas.Count > 1;
        // A split footer takes 9 units per line on a narrow roll and 12 on wider paper; a footer
        // on one line takes 16.
        float alto = parteada ? lineas.Count * (EsAngosto ? 9f : 12f) : 16f;
        return new XRLabel
        {
            Name = "lblFirmaSistema",
            Text = string.Join(Environment.NewLine, lineas),
            BoundsF = new Drawing.RectangleF(0, y, Util, alto),
            Font = new DXFont(EsAngosto ? "Consolas" : "Segoe UI", pt),
            TextAlignment = TextAlignment.MiddleCenter,
            ForeColor = Drawing.Color.Gray,
            // Solo es multilínea cuando la firma se parte en varios renglones.
            Multiline = parteada
        };
    }
}
