using System.Drawing;
using System.Drawing.Printing;
using IxriZo.Core.Etiquetas;
using IxriZo.Helpers;

namespace IxriZo.Etiquetas
{
    /// <summary>
    /// Imprime etiquetas con una <see cref="EtiquetaPlantilla"/>.
    ///
    /// <para><b>Por qué existe aparte:</b> la pantalla imprimía con <c>Process.Start(imagen)</c>,
    /// que abre el visor de Windows, y éste escalaba la imagen y la cortaba a la derecha.</para>
    ///
    /// <para><b>Lo correcto</b> es mandar a la impresora la página, no la imagen:
    /// <c>PrintDocument</c> la imprime a tamańo real, con el papel de la medida de la
    /// etiqueta y márgenes en cero. Exactamente como lo hace ConectorPOS.
    /// </para>
    ///
    /// <para>El nombre de la impresora se resuelve con <see cref="PrinterResolver.ResolverImpresora"/>,
    /// único punto para ambos casos.
    /// </para>
    /// </summary>
    public static class EtiquetaPrintService
    {
        /// <summary>
        /// Imprime en la impresora elegida.
        /// </summary>
        /// <param name="plantilla">Diseńo de la etiqueta.</param>
        /// <param name="cola">Lo que se debe imprimir.</param>
        /// <param name="impresora">Nombre elegido por el cajero (o vacío = predeterminada).</param>
        /// <param name="error">Motivo si no se pudo imprimir.</param>
        /// <param name="avisos">
        /// Avisos no bloqueantes que la impresión haya generado al traducir el diseńo
        /// a comandos. Fail-soft.
        /// </param>
        public static bool Imprimir(EtiquetaPlantilla plantilla, IReadOnlyList<EtiquetaDatos> cola,
                                    string impresora, out string error, List<string> avisos = null)
        {
            error = string.Empty;
            if (plantilla == null) { error = "No hay plantilla de etiqueta."; return false; }
            if (cola == null || cola.Count == 0) { error = "No hay etiquetas que imprimir."; return false; }

            // Enrutar al lenguaje de la plantilla. Si es comandos, NO se usa
            // PrintDocument: se manda por la MISMA cola RAW que los tickets.
            if (plantilla.Lenguaje != EtiquetaLenguaje.WindowsDriver)
            {
                // Command-language templates skip page drawing; their bytes go to the printer
                // unchanged.
                EtiquetaTrabajo tb = EtiquetaComandos.Generar(plantilla, cola, new EtiquetaRasterizadorGdi());
                if (!tb.Ok) { error = tb.Motivo; return false; }
                // Lo que el lenguaje de comandos omite se expone como aviso
                // en vez de omitirlo en silencio.
                avisos?.AddRange(tb.Avisos);
                // An empty printer name is passed straight to the raw sender here, without
                // PrinterResolver.
                if (!IxriZo.Restaurante.RawPrinterHelper.SendBytesToPrinter(
                        impresora, tb.Bytes, "IxriZo etiquetas (" + plantilla.Nombre + ")", out string errRaw))
                {
                    error = errRaw;
                    return false;
                }
                return true;
            }

            // Tamańo y origen del PRIMER papel.
            int cols, rows;
            float anchoPap, altoPap, origenX, origenY, pasoX, pasoY;

            if (plantilla.ModoHoja)
            {
                // Cantidad de etiquetas calculada con los márgenes reales.
                (cols, rows) = plantilla.CalcularColumnasFilas();

                // El papel es la hoja completa.
                (float wPap, float hPap) = plantilla.TamanoHojaMm();
                anchoPap = wPap;
                altoPap = hPap;

                origenX = plantilla.MargenIzqMm;
                origenY = plantilla.MargenSupMm;
                // Step between cells is label size plus gap, e.g. a 60 mm label with a 2 mm gap
                // puts columns 62 mm apart.
                pasoX = plantilla.AnchoMm + plantilla.EspacioHMm;
                pasoY = plantilla.AltoMm + plantilla.EspacioVMm;
            }
            else
            {
                cols = 1; rows = 1;
                anchoPap = plantilla.AnchoMm;
                altoPap = plantilla.AltoMm;
                origenX = 0; origenY = 0;
                pasoX = plantilla.AnchoMm;
                pasoY = plantilla.AltoMm;
            }

            // Shared by every PrintPage call, so each page continues where the previous one
            // stopped.
            int i = 0;
            PrintDocument doc = new PrintDocument();
            try
            {
                doc.PrinterSettings.PrinterName = PrinterResolver.ResolverImpresora(impresora);
                doc.DefaultPageSettings.PaperSize = SeleccionarPaperSize(doc, anchoPap, altoPap);
                // Zero margins with millimeter units put coordinate (0,0) at the paper corner,
                // which the offsets above assume.
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                doc.DefaultPageSettings.Landscape = false;

                doc.PrintPage += (s, ev) =>
                {
                    if (i >= cola.Count) { ev.HasMorePages = false; return; }

                    Graphics g = ev.Graphics;
                    g.PageUnit = GraphicsUnit.Millimeter;

                    // Coloca en cada celda de la hoja y se DETIENE al agotar la cola:
                    // sin esto una sola etiqueta salía repetida en las demás celdas.
                    for (int fila = 0; fila < rows && i < cola.Count; fila++)
                        for (int col = 0; col < cols && i < cola.Count; col++)
                        {
                            EtiquetaRenderer.Dibujar(g,
                                origenX + col * pasoX,
                                origenY + fila * pasoY,
                                plantilla, cola[i], 1f);
                            i++;
                        }

                    // Extra pages are requested only while labels remain, so a partial last sheet
                    // ends the job.
                    ev.HasMorePages = i < cola.Count;
                };
                doc.Print();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[EtiquetaPrintService] " + ex.Message);
                error = "No se pudo imprimir: " + ex.Message;
                return false;
            }
            finally
            {
                doc?.Dispose();
            }
        }

        /// <summary>
        /// Busca entre los tamańos de papel de la impresora el más cercano al que pide la
        /// plantilla (tolerancia total de 16 centésimas de pulgada). Si no hay uno parecido,
        /// se pide un papel con exactamente esas dimensiones.
        /// </summary>
        private static PaperSize SeleccionarPaperSize(PrintDocument doc, float anchoMm, float altoMm)
        {
            // Converts to hundredths of an inch, e.g. 60 mm gives 236 and 30 mm gives 118.
            int w = (int)Math.Round(anchoMm / 25.4f * 100); // centésimas de pulgada
            int h = (int)Math.Round(altoMm / 25.4f * 100);

            PaperSize mejor = null;
            int mejorDif = int.MaxValue;

            foreach (PaperSize ps in doc.PrinterSettings.PaperSizes)
            {
                // The difference adds width and height gaps, so the 16 limit is shared by both
                // sides.
                int dif = Math.Abs(ps.Width - w) + Math.Abs(ps.Height - h);
                if (dif < mejorDif)
                {
                    mejorDif = dif;
                    mejor = ps;
                }
            }

            if (mejor != null && mejorDif <= 16) return mejor; // hasta 0,16 pulgadas de diferencia total

            // El controlador no ofrece ese tamańo: se pide una página con exactamente esas medidas.
            // RawKind = 256 es DMPAPER_USER ("tamańo definido por el usuario").
            return new PaperSize("Etiqueta", w, h) { RawKind = 256 };
        }
    }
}
