using System;
using System.Collections.Generic;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Impresion;

/// <summary>
/// La decoración de un ticket por-documento (cotización, nota remota):
/// lo que lo distingue de una impresión del mismo PDF. Juego puro.
///
/// Los renglones del cuerpo que pasan del ancho en columnas se envuelven;
/// los demás pasan tal cual.
///
/// No toca los datos del documento: solo agrega presentación
/// (<c>AVISO</c> centrado, leyendas de encabezado y pie,
/// firma al estilo catálogo, compacto) y deja el cuerpo intacto. La
/// comparte todo lo que hace ticket por documento, para que el aviso,
/// el compacto y la firma sean uno solo.
/// </summary>
public static class PapelTexto
{
    /// <summary>
    /// Tope de las líneas en blanco al final. Arriba de esto ya no es
    /// compensar la cinta: es alimentar papel de más, así que es tope de
    /// cordura, no de impresora.
    /// </summary>
    public const int MaxLineasFinales = 20;

    /// <summary>
    /// Arma un ticket por-documento: el cuerpo del molde con lo que la
    /// decoración añada -aviso, leyendas, firma y compensación de
    /// alimentación.
    /// </summary>
    public static List<string> Decorar(
        IReadOnlyList<string> cuerpo, OpcionesPapelTexto opciones, int columnas)
    {
        ArgumentNullException.ThrowIfNull(cuerpo);
        OpcionesPapelTexto o = opciones ?? OpcionesPapelTexto.Ninguna;
        // Widths below one are raised to one so separators and centring always have at least one
        // column.
        if (columnas < 1) columnas = 1;

        List<string> filas = new(cuerpo.Count + 8);

        if (!string.IsNullOrWhiteSpace(o.Aviso))
        {
            foreach (string segmento in TicketTexto.Envolver(o.Aviso.Trim(), columnas))
            {
                filas.Add(Centrar(segmento, columnas));
            }
            // The notice is closed by a full-width rule of '=' so it stands apart from the header
            // legend.
            filas.Add(new string('=', columnas));
        }
        if (!string.IsNullOrWhiteSpace(o.LeyendaEncabezado))
        {
            filas.AddRange(TicketTexto.Envolver(o.LeyendaEncabezado.Trim(), columnas));
        }

        foreach (string renglon in cuerpo)
        {
            // Compact mode drops blank and whitespace-only body lines; null lines also count as
            // blank here.
            if (o.Compacto && string.IsNullOrWhiteSpace(renglon)) continue;
            // El renglón más ancho que las columnas se envuelve; el resto
            // pasa tal cual.
            if ((renglon ?? string.Empty).Length > columnas)
            {
                filas.AddRange(TicketTexto.Envolver(renglon, columnas));
            }
            else
            {
                filas.Add(renglon ?? string.Empty);
            }
        }

        if (!string.IsNullOrWhiteSpace(o.LeyendaPie))
        {
            // The footer legend gets a '-' rule only when it has text; the rule is full width.
            filas.Add(new string('-', columnas));
            filas.AddRange(TicketTexto.Envolver(o.LeyendaPie.Trim(), columnas));
        }
        // The signature is skipped when the footer legend already carries it, so it never prints
        // twice; an empty or null list adds nothing.
        if (o.Firma is { Count: > 0 } firma && !FirmaProducto.YaLaTrae(o.LeyendaPie))
        {
            if (!o.Compacto)
            {
                filas.Add(string.Empty);
            }
            foreach (string linea in o.Firma)
            {
                foreach (string segmento in TicketTexto.Envolver(linea ?? string.Empty, columnas))
                {
                    filas.Add(Centrar(segmento, columnas));
                }
            }
        }
        // LineasFinales se acota al tope: pedir más ya no compensa la
        // cinta, solo alimenta papel.
        int lineasFinales = Math.Clamp(o.LineasFinales, 0, MaxLineasFinales);
        for (int i = 0; i < lineasFinales; i++)
        {
            filas.Add(string.Empty);
        }
        return filas;
    }

    /// <summary>
    /// Arma el aviso de un ticket por-documento con la reimpresión, el
    /// estado (en mayúsculas) y lo que su dueño le añada (por ejemplo, la
    /// vigencia de la cotización), unidos por un separador. Sin ninguno de
    /// los tres, devuelve <c>null</c>.
    /// </summary>
    public static string? Aviso(string? reimpresion, string? estado, string? extra)
    {
        List<string> partes = new(3);
        if (!string.IsNullOrWhiteSpace(reimpresion)) partes.Add(reimpresion.Trim());
        if (!string.IsNullOrWhiteSpace(estado)) partes.Add(estado.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(extra)) partes.Add(extra.Trim());
        // Parts keep the order reprint, status, extra; with only the status "vigente" the result
        // is "VIGENTE".
        return partes.Count == 0 ? null : string.Join("  ·  ", partes);
    }

    private static string Centrar(string s, int columnas)
    {
        s ??= string.Empty;
        // Text as wide as the line or wider is returned unpadded.
        if (s.Length >= columnas) return s;
        // Left padding only, half the spare width rounded down: "ABC" in 10 columns gets 3 spaces
        // and no right padding.
        return new string(' ', (columnas - s.Length) / 2) + s;
    }
}
