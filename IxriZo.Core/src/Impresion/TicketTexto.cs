/*
 * Lays out plain text for a fixed-width ticket from a font size in points. Columnas turns the
 * usable width into characters per line through AnchoCaracter, and AltoTexto multiplies the line
 * count from Envolver by AltoRenglon to size a block. DosColumnas uses Recortar to fit a left
 * label beside a right-aligned value. No state is kept.
 */
namespace IxriZo.Core.Impresion;

using System;
using System.Collections.Generic;

public static class TicketTexto
{
    public const double AnchoCaracterPorPunto = 0.76375;

    public static double AnchoCaracter(double puntos) =>
        puntos <= 0 ? 0 : puntos * AnchoCaracterPorPunto;

    public static int Columnas(int anchoUtil, double puntos)
    {
        double ancho = AnchoCaracter(puntos);
        if (ancho <= 0 || anchoUtil <= 0)
        {
            return 1;
        }

        // Example: width 200 at 10 points gives a character width of 7.6375, so 200 / 7.6375 =
        // 26.18, floored to 26 columns; the result is never below 1.
        return Math.Max(1, (int)Math.Floor(anchoUtil / ancho));
    }

    public static float AltoRenglon(double puntos) =>
        (float)Math.Ceiling(puntos * 1.389 * 1.25);

    public static List<string> Envolver(string? texto, int columnas)
    {
        List<string> lineas = new List<string>();
        if (string.IsNullOrEmpty(texto))
        {
            return lineas;
        }

        if (columnas < 1)
        {
            columnas = 1;
        }

        // Each line break, whether CRLF, CR or LF, starts a new paragraph, and an empty paragraph
        // keeps an empty line.
        foreach (string parrafo in texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (parrafo.Length == 0)
            {
                lineas.Add(string.Empty);
                continue;
            }

            var actual = new System.Text.StringBuilder();
            // Runs of spaces give empty words, which are skipped, so they collapse into one space.
            foreach (string palabraOriginal in parrafo.Split(' '))
            {
                string palabra = palabraOriginal;
                // A word wider than the line is cut into full-width pieces, each on its own line;
                // the remainder then flows on. With 4 columns, "abcdefghij" gives "abcd" and
                // "efgh", and "ij" continues.
                while (palabra.Length > columnas)
                {
                    if (actual.Length > 0)
                    {
                        lineas.Add(actual.ToString());
                        actual.Clear();
                    }

                    lineas.Add(palabra.Substring(0, columnas));
                    palabra = palabra.Substring(columnas);
                }

                if (palabra.Length == 0)
                {
                    continue;
                }

                int necesario = actual.Length == 0 ? palabra.Length : actual.Length + 1 + palabra.Length;
                if (necesario > columnas)
                {
                    lineas.Add(actual.ToString());
                    actual.Clear();
                    actual.Append(palabra);
                }
                else
                {
                    if (actual.Length > 0)
                    {
                        actual.Append(' ');
                    }

                    actual.Append(palabra);
                }
            }

            lineas.Add(actual.ToString());
        }

        return lineas;
    }

    public static int RenglonesEnvuelto(string? texto, int columnas) =>
        string.IsNullOrEmpty(texto) ? 0 : Envolver(texto, columnas).Count;

    public static float AltoTexto(string? texto, int columnas, double puntos) =>
        RenglonesEnvuelto(texto, columnas) * AltoRenglon(puntos);

    public static string Recortar(string? texto, int columnas)
    {
        texto ??= string.Empty;
        if (columnas < 1)
        {
            return string.Empty;
        }

        if (texto.Length <= columnas)
        {
            return texto;
        }

        // With 5 columns, "abcdefgh" becomes "ab..."; at 3 columns or fewer the text is cut with
        // no dots.
        return columnas <= 3
            ? texto.Substring(0, columnas)
            : texto.Substring(0, columnas - 3) + "...";
    }

    public static string DosColumnas(string? izquierda, string? derecha, int columnas)
    {
        string l = izquierda ?? string.Empty;
        string r = derecha ?? string.Empty;
        if (columnas < 1)
        {
            return string.Empty;
        }

        // The right text has priority: if it does not fit, only its last characters are kept.
        if (r.Length >= columnas)
        {
            return r.Substring(r.Length - columnas);
        }

        int disponible = columnas - r.Length - 1;
        if (disponible < 0)
        {
            disponible = 0;
        }

        if (l.Length > disponible)
        {
            // With 10 columns, "Total" and "$12.00" leave 3 characters, so the label becomes "Tot"
            // and the result is "Tot $12.00".
            l = Recortar(l, disponible);
        }

        return l.PadRight(columnas - r.Length) + r;
    }
}
