using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace IxriZo.Impresion;

/// <summary>
/// Convierte un reporte de DevExpress a renglones de texto plano para la impresora de tickets, sin
/// pasar por el driver de DevExpress.
/// </summary>
internal static class ReporteATexto
{
    /// <summary>
    /// Los renglones del ticket, sin líneas en blanco al principio ni al final y sin dos en blanco
    /// seguidas.
    /// </summary>
    public static List<string> Convertir(XtraReport reporte)
    {
        if (reporte is null)
        {
            return new List<string>();
        }

        // Un reporte sin «CreateDocument» no tiene contenido que exportar.
        try
        {
            if (reporte.PrintingSystem.Document.PageCount == 0)
            {
                // If reading the page count throws, the document is generated anyway so that the
                // export always has pages to read.
                reporte.CreateDocument();
            }
        }
        catch
        {
            reporte.CreateDocument();
        }

        TextExportOptions opciones = new TextExportOptions
        {
            // Sin separador ni comillas entre columnas.
            Separator = string.Empty,
            QuoteStringsWithSeparators = false,

            TextExportMode = TextExportMode.Text,

            Encoding = Encoding.UTF8,
        };

        string texto;
        using (MemoryStream buffer = new MemoryStream())
        {
            reporte.ExportToText(buffer, opciones);
            texto = Encoding.UTF8.GetString(buffer.ToArray());
            // The UTF-8 export can start with a byte order mark, which would otherwise stay glued
            // to the first line of the ticket.
            texto = texto.TrimStart('\uFEFF');
        }

        return Limpiar(texto);
    }

    /// <summary>
    /// Ancho del papel en caracteres, según el «PageWidth» del reporte en centésimas de pulgada (si el
    /// reporte está en décimas de milímetro se convierte): hasta 58 mm son 32, hasta 80 mm son 48 y
    /// más ancho son 80. Sin ancho, 48.
    /// </summary>
    public static int Columnas(XtraReport reporte)
    {
        int ancho = reporte?.PageWidth ?? 0;
        if (reporte is not null && reporte.ReportUnit == ReportUnit.TenthsOfAMillimeter)
        {
            // PageWidth is in tenths of a millimetre here; dividing by 2.54 gives hundredths of an
            // inch, so 800 (80 mm) becomes 314 and falls in the 48-column band.
            ancho = (int)(ancho / 2.54);
        }

        if (ancho > 0)
        {
            // About 2.28 inches; a 58 mm roll is 228 hundredths, so it lands here with 32 columns.
            if (ancho <= 250) return 32;            // 58 mm
            if (ancho <= 340) return 48;            // 80 mm
            return 80;
        }

        return 48;
    }

    /// <summary>
    /// Parte los renglones para que cada uno quepa en <paramref name="columnas"/> caracteres: las rayas
    /// se recortan al ancho, el resto se parte por palabras y una palabra más larga que el ancho se
    /// parte a caracteres.
    /// </summary>
    public static List<string> Ajustar(IEnumerable<string> renglones, int columnas)
    {
        // Nunca se parte a un ancho imposible.
        int ancho = Math.Max(10, columnas);

        List<string> salida = new List<string>();
        foreach (string renglon in renglones ?? Enumerable.Empty<string>())
        {
            string actual = renglon ?? string.Empty;
            if (actual.Length <= ancho)
            {
                salida.Add(actual);
                continue;
            }

            // Una raya de un solo carácter se deja del ancho del papel.
            string tope = actual.Trim();
            // Only lines made entirely of one of these five characters count as rules; a line such
            // as "----x" is wrapped like any other text.
            if (tope.Length > 0 && tope.All(c => c == tope[0]) && "-=_*.".IndexOf(tope[0]) >= 0)
            {
                salida.Add(new string(tope[0], ancho));
                continue;
            }

            // Runs of three or more spaces shrink to two before wrapping, so column padding from
            // the export does not waste a whole line.
            string colapsado = Regex.Replace(actual.TrimEnd(), " {2,}", "  ");
            StringBuilder linea = new StringBuilder();
            // Splitting on single spaces keeps the doubled spaces as empty words, and each one
            // adds one space back when joined.
            foreach (string palabra in colapsado.Split(' '))
            {
                string pendiente = palabra;
                while (pendiente.Length > ancho)
                {
                    // Lo que se venía juntando sale antes de partir la palabra.
                    if (linea.Length > 0)
                    {
                        salida.Add(linea.ToString());
                        linea.Clear();
                    }

                    // A word longer than the width leaves in pieces of exactly the width; with 32
                    // columns, a 70-character word gives 32, 32 and then 6 that keeps collecting.
                    salida.Add(pendiente[..ancho]);
                    pendiente = pendiente[ancho..];
                }

                if (linea.Length == 0)
                {
                    linea.Append(pendiente);
                }
                else if (linea.Length + 1 + pendiente.Length <= ancho)
                {
                    linea.Append(' ').Append(pendiente);
                }
                else
                {
                    salida.Add(linea.ToString());
                    linea.Clear().Append(pendiente);
                }
            }

            if (linea.Length > 0)
            {
                salida.Add(linea.ToString());
            }
        }

        return salida;
    }

    /// <summary>
    /// Normaliza el texto exportado: tabuladores a espacios, sin caracteres de control ni espacios al
    /// final, sin líneas en blanco al principio, seguidas ni al final.
    /// </summary>
    internal static List<string> Limpiar(string texto)
    {
        List<string> salida = new List<string>();
        // Starting as true drops every blank line at the head of the text.
        bool ultimaVacia = true;
        foreach (string renglon in (texto ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Tabs become one space each before control characters are removed, so they are not
            // lost as controls.
            string limpio = new string(renglon.Replace('\t', ' ').Where(c => !char.IsControl(c)).ToArray()).TrimEnd();
            bool vacia = limpio.Length == 0;

            // Sin renglones en blanco pegados.
            if (vacia && ultimaVacia)
            {
                continue;
            }

            salida.Add(limpio);
            ultimaVacia = vacia;
        }

        // Nada de líneas vacías al final.
        while (salida.Count > 0 && salida[^1].Length == 0)
        {
            salida.RemoveAt(salida.Count - 1);
        }

        return salida;
    }
}
