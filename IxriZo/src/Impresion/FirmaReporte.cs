using System.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Reportes;

namespace IxriZo.Impresion;

/// <summary>
/// Garantiza la firma «Emitido desde Zaltanex Software — versión Zaltanex X.Y.ZZZ.W» en la última banda
/// del reporte, escrita desde el valor común de <see cref="FirmaProducto"/>.<br/>
/// Si el label ya existe, se reescribe con la versión instalada. Como última banda se usa el
/// margen inferior de página; si el reporte no lo tiene, el pie de página y después el pie del
/// reporte.
///
/// El texto se parte en renglones cuando no cabe en el ancho del label.
/// </summary>
internal static class FirmaReporte
{
    /// <summary>Nombre del label de la firma.</summary>
    public const string Nombre = "lblFirmaSistema";

    /// <summary>Nombre del label de la firma que ya traen los layouts de facturas.</summary>
    private const string NombreFactura = "lblEmitidoPorIxriZo";

    /// <summary>Ancho de rollo; más angosto que esto el reporte se trata como ticket.</summary>
    private const float AnchoRollo = 350f;

    /// <summary>
    /// Devuelve el label de la firma, creándolo si el reporte no lo trae, con su versión al día.
    /// </summary>
    public static XRLabel Asegurar(XtraReport report) => Asegurar(report, VersionImpresa.Actual);

    /// <summary>Igual que <see cref="Asegurar(XtraReport)"/> pero con la versión dada.</summary>
    internal static XRLabel? Asegurar(XtraReport report, string version)
    {
        // A null report returns null and nothing is added.
        if (report == null) return null;

        XRLabel? firma = null;
        var yaLaTrae = false;
        // Every label that matches by name or text is rewritten, but only the first one found is
        // returned.
        foreach (var etiqueta in Etiquetas(report))
        {
            var texto = etiqueta.Text ?? string.Empty;
            // Se reconoce por el nombre del label o por su texto.
            if (string.Equals(etiqueta.Name, Nombre, System.StringComparison.Ordinal)
                || string.Equals(etiqueta.Name, NombreFactura, System.StringComparison.Ordinal)
                || FirmaProducto.EsFirma(texto))
            {
                // The scale is taken from the report's unit for every rewrite, so the column count
                // is measured in hundredths of an inch whatever the unit.
                Escribir(etiqueta, version, Factor(report));
                firma ??= etiqueta;
            }
            else if (FirmaProducto.YaLaTrae(texto))
            {
                // A label that only contains the signature inside other text is left untouched,
                // but it still stops a second signature from being added.
                yaLaTrae = true;
            }
        }
        // If the signature was found only inside another label's text, this returns null and adds
        // nothing.
        if (firma != null || yaLaTrae) return firma;

        // The signature is added only when no label already carries it.
        return Agregar(report, version);
    }

    /// <summary>Todos los labels del reporte, sin pasar por PDF ni por PrintingSystem.</summary>
    internal static IEnumerable<XRLabel> Etiquetas(XtraReport report)
    {
        var res = new List<XRLabel>();
        foreach (Band c in report.Bands) EnBanda(c);
        return res;

        void EnBanda(Band c)
        {
            // Sub-bands are walked too, so a signature inside one is still found and not
            // duplicated.
            EnControl(c);
            foreach (SubBand sb in c.SubBands) EnBanda(sb);
        }
        void EnControl(XRControl padre)
        {
            foreach (XRControl hijo in padre.Controls)
            {
                if (hijo is XRLabel l) res.Add(l);
                // Labels nested inside containers such as panels or tables are included.
                if (hijo.Controls.Count > 0) EnControl(hijo);
            }
        }
    }

    /// <summary>Label nuevo de firma al fondo de la última banda del reporte.</summary>
    private static XRLabel? Agregar(XtraReport report, string version)
    {
        // The bottom page margin is preferred. After it comes the page footer, then the report
        // footer, taking the first of each kind in band order.
        var ultima = Primera<BottomMarginBand>(report)
                     ?? (Band?)Primera<PageFooterBand>(report)
                     ?? Primera<ReportFooterBand>(report);
        if (ultima == null)
        {
            // The new band starts at height 0 and is grown to fit the label below.
            ultima = new ReportFooterBand { HeightF = 0 };
            report.Bands.Add(ultima);
        }

        var escala = Factor(report);
        // The width is kept at least 1 so the column count and the ticket test never work on zero
        // or negative widths.
        var ancho = System.Math.Max(1f, report.PageWidth - report.Margins.Left - report.Margins.Right);
        // The width is compared in hundredths of an inch. For example, 700 tenths of a millimetre
        // divided by 2.54 is about 276, which is under 350, so the report is treated as a ticket.
        var ticket = ancho / escala < AnchoRollo;

        // Va debajo de los controles que ya tenga la banda, para no encimarse con los totales.
        var yLibre = 0f;
        foreach (XRControl c in ultima.Controls) yLibre = System.Math.Max(yLibre, c.BottomF);
        // The label starts 2 hundredths of an inch below the lowest existing control, scaled to
        // the report unit.
        yLibre += 2f * escala;

        var firma = new XRLabel
        {
            Name = Nombre,
            Font = EstiloImpreso.FuenteDx(ticket ? "Consolas" : "Segoe UI", ticket ? 6f : 7f, false),
            ForeColor = EstiloImpreso.Tenue,
            TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter,
            CanGrow = true,
            WordWrap = false,
        };
        ultima.Controls.Add(firma);
        firma.LocationF = new PointF(0, yLibre);
        firma.SizeF = new SizeF(ancho, 12f * escala);

        // The label is written only after it has its final width, because that width sets how many
        // columns fit.
        Escribir(firma, version, escala);
        // Sin esto la banda queda del alto del resto y la firma se monta sobre el pie del documento.
        ultima.HeightF = System.Math.Max(ultima.HeightF, firma.BottomF + 2f * escala);
        return firma;
    }

    /// <summary>
    /// Escribe el texto de la firma partido en renglones según el ancho que tiene el label, para
    /// que no se salga de la página. Si no se puede partir, se escribe entero con ajuste de línea.
    /// </summary>
    private static void Escribir(XRLabel l, string version, float factor)
    {
        var punto = l.Font?.Size ?? 7f;
        // This is the width of one character in hundredths of an inch, taken as 0.55 of the point
        // size. At 7 pt that is 7 × 0.55 / 72 × 100 ≈ 5.35. The 0.1 floor keeps the next division
        // away from zero.
        var porColumna = System.Math.Max(0.1f, punto * 0.55f / 72f * 100f);
        // For example, a 264-wide label at 7 pt gives 264 / 5.35 = 49 columns.
        var columnas = (int)(l.WidthF / factor / porColumna);
        var lineas = FirmaProducto.Lineas(version, columnas);
        // Muy angosta: se escribe el texto entero y se deja que el label lo parta.
        if (lineas.Count == 0) { l.Text = FirmaProducto.Texto(version); l.Multiline = true; l.WordWrap = true; l.CanGrow = true; return; }
        // A single line that fits keeps the label's current height.
        l.Text = string.Join(System.Environment.NewLine, lineas);
        if (lineas.Count > 1)
        {
            // Se le da el alto que ocupan todos los renglones.
            l.Multiline = true;
            l.CanGrow = true;
            // Each line takes its point size plus 3 pt. For example, 3 lines at 7 pt take 3 × 10 /
            // 72 × 100 ≈ 41.7 hundredths of an inch, which is then converted to the report unit.
            // The label never shrinks here.
            l.HeightF = System.Math.Max(l.HeightF, lineas.Count * (punto + 3f) / 72f * 100f * factor);
        }
    }

    /// <summary>Escala de la unidad del reporte respecto a centésimas de pulgada.</summary>
    private static float Factor(XtraReport report) => report.ReportUnit switch
    {
        ReportUnit.TenthsOfAMillimeter => 2.54f,
        ReportUnit.Pixels => 0.96f,
        _ => 1f
    };

    /// <summary>
    /// Returns the first band of the type in collection order, or null if there is none.
    /// </summary>
    private static T? Primera<T>(XtraReport report) where T : Band
    {
        foreach (var c in report.Bands)
            if (c is T t) return t;
        return null;
    }
}
