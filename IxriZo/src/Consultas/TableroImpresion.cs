using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraCharts;
using DevExpress.XtraGrid;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using IxriZo.Consultas.Estadisticas;
using static IxriZo.Helpers.Diseno;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Armado del documento impreso del tablero de consultas: un
    /// <see cref="DevExpress.XtraPrintingLinks.CompositeLink"/> con el
    /// encabezado del reporte (título + hallazgo), la captura de la banda
    /// resumen vigente, la gráfica y el detalle, en papel horizontal.
    ///
    /// Los links y las capturas creadas se guardan en una lista de desechables
    /// que se libera cuando se libera el propio <c>CompositeLink</c>.
    /// </summary>
    internal static class TableroImpresion
    {
        /// <summary>
        /// Arma el link compuesto del reporte actual. <paramref name="banda"/>
        /// es la banda resumen vigente o null si el reporte no la tiene;
        /// <paramref name="grafica"/> y <paramref name="detalle"/> son los que
        /// muestra la pestaña visible del panel de consultas.
        /// </summary>
        /// <param name="banda">El <see cref="Control"/> de la banda resumen vigente
        /// (se captura como <see cref="Bitmap"/>), o null.</param>
        /// <param name="grafica">La gráfica de la pestaña visible (puede ser null o
        /// no tener series — se omite entonces).</param>
        /// <param name="detalle">El grid de detalle de la pestaña visible (puede ser
        /// null).</param>
        /// <returns>El link compuesto ya listo para <c>CreateDocument</c>.</returns>
        internal static CompositeLink Armar(string titulo, string hallazgo, Control banda,
            ChartControl grafica, GridControl detalle)
        {
            // Los links y bitmaps creados aquí se registran para liberarlos
            // junto con el link compuesto.
            var ps     = new PrintingSystem();
            // El papel se declara horizontal desde el inicio.
            var link   = new CompositeLink(ps) { Landscape = true };
            // Every link and captured bitmap is registered here so that disposing the composite
            // link releases them too; bitmaps captured while the document is built are added
            // later, from inside CreateDetailArea.
            var desechables = new List<IDisposable>();
            link.Disposed += (_, _) =>
            {
                // A disposal that throws is swallowed so the remaining items and the
                // PrintingSystem are still released.
                foreach (var d in desechables)
                    try { d.Dispose(); } catch { }
                desechables.Clear();
                // The PrintingSystem is disposed last, after every link that was built on it.
                ps.Dispose();
            };

            // Encabezado: título y hallazgo.
            var encabezado = new Link(ps);
            // The handler runs when the document is created, not now, so the title and finding are
            // read when CreateDocument is called.
            encabezado.CreateDetailArea += (_, e) =>
                PintarEncabezado(e.Graph, titulo, hallazgo);
            // The order in which links are added is the page order: header, summary band, chart,
            // detail.
            link.Links.Add(encabezado);
            desechables.Add(encabezado);

            // Banda resumen capturada como imagen.
            if (banda != null)
            {
                Link bandaLink = new Link(ps);
                bandaLink.CreateDetailArea += (_, e) =>
                {
                    // The capture happens on every document build, and each new bitmap joins the
                    // disposal list, so repeated builds keep their bitmaps alive until the link is
                    // disposed.
                    var img = PintarControl(e.Graph, banda);
                    if (img != null) desechables.Add(img);
                };
                link.Links.Add(bandaLink);
                desechables.Add(bandaLink);
            }

            // Gráfica (omitida si no tiene series).
            if (grafica != null && grafica.Series.Count > 0)
            {
                // A chart with no series is left out entirely rather than printed empty;
                // EnviarCorreoAsync applies the same test to report whether the PDF carries a
                // chart.
                var linkGrafica = new PrintableComponentLink(ps)
                {
                    Component = grafica
                };
                link.Links.Add(linkGrafica);
                desechables.Add(linkGrafica);
            }

            // Detalle: el grid completo.
            if (detalle != null)
            {
                var linkDetalle = new PrintableComponentLink(ps)
                {
                    Component = detalle
                };
                link.Links.Add(linkDetalle);
                desechables.Add(linkDetalle);
            }

            return link;
        }

        /// <summary>Arma el Documento y lo exporta a PDF (<paramref name="ruta"/>).</summary>
        internal static void ExportarPdf(CompositeLink link, string ruta)
        {
            // CreateDocument must run before the export, because the links only draw their content
            // while the document is being built.
            link.CreateDocument();
            link.PrintingSystemBase.ExportToPdf(ruta);
        }

        /// <summary>
        /// Envía el reporte actual por correo (PDF armado por <see cref="Armar"/>).
        /// Reutiliza <see cref="EstadisticasEmailHelper.EnviarReporteAsync"/>.
        /// </summary>
        internal static Task EnviarCorreoAsync(string titulo, string nombreBase,
            string hallazgo, Control banda, ChartControl grafica, GridControl detalle,
            DevExpress.XtraGrid.Views.Grid.GridView vista, Action<string> actualizarStatus = null)
        {
            // The title is passed twice, as the subject and as the heading. The finding is
            // HTML-encoded for the mail body and sent as null when it is blank.
            return EstadisticasEmailHelper.EnviarReporteAsync(
                titulo,
                nombreBase,
                titulo,
                vista,
                detalle,
                grafica != null ? new[] { grafica } : null,
                string.IsNullOrWhiteSpace(hallazgo) ? null : System.Net.WebUtility.HtmlEncode(hallazgo),
                actualizarStatus,
                // Recibe la ruta del PDF a escribir y devuelve si el reporte
                // lleva gráfica con series.
                rutaPdf =>
                {
                    // The link is built and disposed inside the callback, so the PDF is written
                    // and every capture is freed before the mail helper goes on.
                    using var link = Armar(titulo, hallazgo, banda, grafica, detalle);
                    ExportarPdf(link, rutaPdf);
                    // The returned flag uses the same no-series rule as Armar, so it matches
                    // whether the chart really appears in the PDF.
                    return grafica != null && grafica.Series.Count > 0;
                });
        }

        // ---- Helpers privados para dibujar en la página ----

        /// <summary>
        /// Título del reporte + hallazgo en el mismo bloque, sobre el color de
        /// superficie de la paleta.
        /// </summary>
        static void PintarEncabezado(BrickGraphics g, string titulo, string hallazgo)
        {
            // Pixel units are set so the measured heights and the width of ClientPageSize share
            // one scale.
            g.PageUnit = DevExpress.Drawing.DXGraphicsUnit.Pixel;
            float ancho = g.ClientPageSize.Width;
            float y     = 0f;

            g.BackColor  = Paleta.Superficie;
            g.BorderWidth = 0f;

            // Título.
            g.Font = Tipo.Titulo2;

            // Height is measured with word wrap at the full page width, so a long title gets as
            // many lines as it needs. A null title prints as empty text.
            float hTitulo = g.MeasureString(titulo ?? "", (int)ancho).Height;
            g.DrawString(
                titulo ?? "",
                Paleta.Texto,
                new RectangleF(0, y, ancho, hTitulo),
                BorderSide.None);
            // An 8-pixel gap separates the title from the finding.
            y += hTitulo + 8f;

            // Hallazgo en cuerpo normal, debajo del título.
            if (!string.IsNullOrWhiteSpace(hallazgo))
            {
                g.Font = Tipo.Cuerpo;

                float hHall = g.MeasureString(hallazgo, (int)ancho).Height;
                g.DrawString(
                    hallazgo,
                    Paleta.Texto,
                    new RectangleF(0, y, ancho, hHall),
                    BorderSide.None);
                y += hHall;
            }

            // Espacio final con el mismo fondo, debajo del bloque.
            g.DrawString(" ", Paleta.Texto,
                new RectangleF(0, y, ancho, 16f),
                BorderSide.None);
        }

        /// <summary>
        /// Captura <paramref name="control"/> en un <see cref="Bitmap"/> y lo
        /// imprime en la página actual (escalado al ancho si excede lo
        /// disponible). Devuelve el bitmap para que el llamador decida si
        /// conservarlo (<see cref="Armar"/> los libera con el link).
        /// </summary>
        static Bitmap PintarControl(BrickGraphics g, Control control)
        {
            // A control with zero size cannot be turned into a Bitmap, so nothing is printed and
            // null is returned.
            if (control.Width <= 0 || control.Height <= 0) return null;

            // Se asegura que el control tenga handle antes de capturarlo.
            if (!control.IsHandleCreated) { var _ = control.Handle; }

            var img = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(img, new Rectangle(Point.Empty, img.Size));

            g.PageUnit = DevExpress.Drawing.DXGraphicsUnit.Pixel;
            // Example: on a page 1000 px wide, a 1250 px capture gets scale 0.8 and prints 1000 px
            // wide; a 600 px capture stays at scale 1.
            float ancho = g.ClientPageSize.Width;
            // nunca se estira para llenar la página, solo se reduce
            float escala = Math.Min(1f, ancho / img.Width);
            // Se dibuja sobre el color de superficie, igual que el encabezado.
            g.DrawImage(
                img,
                new RectangleF(0, 0, img.Width * escala, img.Height * escala),
                BorderSide.None,
                Paleta.Superficie);
            // The caller owns the bitmap and must dispose it; Armar adds it to its disposal list.
            return img;
        }
    }
}
