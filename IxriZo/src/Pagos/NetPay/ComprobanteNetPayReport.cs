using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Bancario;
using IxriZo.Impresion;
using IxriZo.Reportes;
using System.Drawing.Printing;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Construye, sin mostrar ni imprimir, el comprobante de una operación de NetPay como
/// <see cref="XtraReport"/>.
///
/// Por qué: el aspecto del comprobante depende sólo del formato y de las líneas que arma el Core.
/// Lo que <see cref="ComprobanteNetPayPrinter"/> hace se separa en dos pasos: esto arma el
/// documento y la impresión real solo lo manda a la impresora.
/// </summary>
internal static class ComprobanteNetPayReport
{
    /// <summary>
    /// Cuánto más grande va el renglón del total frente al del cuerpo del ticket, medido en puntos de
    /// letra y no como factor (<c>LineaComprobanteNetPay.Fuerte</c>).
    /// </summary>
    internal const float PuntosDeMasDelTotal = 1.5f;

    public static XtraReport Crear(IReadOnlyList<LineaComprobanteNetPay> lineas, FormatoImpresion formato, System.Drawing.Image logo, float altoLogo = 56f)
    {
        if (lineas == null) throw new ArgumentNullException(nameof(lineas));
        if (formato == null) throw new ArgumentNullException(nameof(formato));

        bool termico = formato.EsTermico;
        float util = formato.Util;
        // Body font size in points: 7 on 58 mm paper, 7.5 on other thermal paper, 9 on sheet
        // paper.
        float tamano = termico
            ? (formato.Tipo == TipoFormatoImpresion.Termico58 ? 7f : 7.5f)
            : 9f;
        int margen = termico ? 8 : 30;

        XtraReport reporte = new()
        {
            DisplayName = "Comprobante de pago con tarjeta",
            Name = nameof(ComprobanteNetPayReport),
            PaperKind = formato.PaperKind,
            Landscape = formato.Landscape,
            RequestParameters = false,
            Font = Letra(tamano, false),
        };
        // Page width and roll paper apply only to thermal formats; sheet paper keeps the size of
        // its PaperKind.
        if (termico) reporte.PageWidth = formato.PageWidth;
        reporte.Margins = new Margins(formato.MargenIzquierdo, formato.MargenDerecho, margen, margen);
        if (termico) reporte.RollPaper = true;

        // Bands start at zero height and grow only by what is added, so no blank space is left
        // when there is no logo.
        ReportHeaderBand encabezado = new() { HeightF = 0f };
        DetailBand cuerpo = new() { HeightF = 0f };
        reporte.Bands.AddRange(new Band[] { new TopMarginBand { HeightF = margen }, encabezado, cuerpo, new BottomMarginBand { HeightF = margen } });

        if (logo != null)
        {
            // The logo is copied so the report owns its own image, and that copy is disposed along
            // with the report.
            Bitmap copia = new(logo);
            // The logo is at least 20 units tall even if a smaller height is passed.
            float altoImagen = Math.Max(20f, altoLogo);
            encabezado.Controls.Add(new XRPictureBox
            {
                Name = "picLogo",
                ImageSource = new ImageSource(copia),
                Sizing = ImageSizeMode.ZoomImage,
                ImageAlignment = ImageAlignment.MiddleCenter,
                BoundsF = new RectangleF(0, 0, util, altoImagen)
            });
            reporte.Disposed += (_, _) => copia.Dispose();
            encabezado.HeightF = altoImagen + 4f;
        }

        XRTable tabla = new()
        {
            LocationF = new DevExpress.Utils.PointFloat(0, 0),
            WidthF = util
        };
        tabla.BeginInit();
        foreach (LineaComprobanteNetPay linea in lineas)
        {
            // Un texto largo necesita más de un renglón: la celda crece si no cabe.
            float espacio = linea.Fuerte ? tamano + PuntosDeMasDelTotal : tamano;
            // Row height turns points into hundredths of an inch, with 35 % line spacing and 2
            // more. For example 7.5 pt gives ceil(7.5*100/72*1.35) + 2 = 15 + 2 = 17.
            XRTableRow fila = new() { HeightF = (float)Math.Ceiling(espacio * 100f / 72f * 1.35f) + 2f };
            fila.Cells.Add(new XRTableCell
            {
                Text = linea.Texto,
                WidthF = util,
                Font = Letra(espacio, linea.Fuerte),
                ForeColor = System.Drawing.Color.Black,
                TextAlignment = linea.Centrada ? TextAlignment.TopCenter : TextAlignment.TopLeft,
                Padding = new PaddingInfo(2f, 2f, 1f, 1f, 96f),
                Borders = BorderSide.None,
                WordWrap = true,
                CanGrow = true,
                Multiline = true
            });
            tabla.Rows.Add(fila);
        }
        tabla.EndInit();
        // The table height is the sum of the starting row heights; cells that wrap still grow when
        // the report is printed.
        tabla.HeightF = tabla.Rows.Cast<XRTableRow>().Sum(f => f.HeightF);

        cuerpo.Controls.Add(tabla);
        // Four units of space are left under the table.
        cuerpo.HeightF = tabla.HeightF + 4f;

        return reporte;
    }

    private static DXFont Letra(float pt, bool negrita) => EstiloImpreso.FuenteDx("Arial", pt, negrita);
}
