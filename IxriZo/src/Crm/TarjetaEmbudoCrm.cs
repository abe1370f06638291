/*
 * Paints one CRM funnel card and the empty-column message, scaling every pixel size by the DPI
 * relative to 96. Dibujar saves the graphics state and restores it in finally, so the clips that
 * DibujarDentro sets do not leak into later painting. DibujarDentro draws the frame and an
 * optional focus outline, then an optional colored strip on the left. It then stacks the name, the
 * amount or a placeholder, and a count/detail line, and ends with a footer anchored to the bottom
 * edge, either an alert chip or plain activity text. Chip and Texto are the shared text helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using IxriZo.Core.Crm;
using IxriZo.Helpers;
using IxriZo.Ventas;
using static IxriZo.Helpers.Diseno;
using static IxriZo.Helpers.Diseno.Paleta;
using static IxriZo.Helpers.Diseno.Tipo;

namespace IxriZo.Crm;

/// <summary>
/// Lo que el pintor del embudo dibuja dentro de UNA tarjeta, y el mensaje
/// de una columna vacía.
/// </summary>
internal static class TarjetaEmbudoCrm
{
    /// <summary>
    /// Una sola línea, sin relleno, cortada con puntos suspensivos.
    /// </summary>
    private const TextFormatFlags Linea = TextFormatFlags.EndEllipsis
                                        | TextFormatFlags.NoPadding
                                        | TextFormatFlags.NoPrefix
                                        | TextFormatFlags.SingleLine;

    public static void Dibujar(Graphics g, Rectangle r, TableroCrm.Tarjeta t,
                               EtapaDef etapa, string detalle, bool enfocada, bool encima)
    {
        // An empty rectangle draws nothing and leaves the graphics state untouched.
        if (r.Width <= 0 || r.Height <= 0) return;

        GraphicsState gs = g.Save();
        try { DibujarDentro(g, r, t, etapa, detalle, enfocada, encima); }
        // Si esto lanzara sin restaurar, las pintadas siguientes
        // trabajarían recortadas.
        finally { g.Restore(gs); }
    }

    private static void DibujarDentro(Graphics g, Rectangle r, TableroCrm.Tarjeta t,
                                      EtapaDef etapa, string detalle, bool enfocada, bool encima)
    {
        float k = g.DpiX / 96f;

        // At 144 DPI k is 1.5, so S(6) = 9 and S(12) = 18.
        int S(int px) => (int)Math.Round(px * k);

        int radio = S(6);

        // Focus wins over hover, and hover wins over the plain separator color.
        Color borde = enfocada ? TemaTouch.Acento : encima ? TextoTerciario : Separador;
        Tarjeta(g, r, radio, Paleta.Superficie, Elevacion.Ninguna, borde, false);

        if (enfocada)
        {
            // The pen is at least 2 px wide, and the path is inset 1 px and shrunk by 3 px with a
            // radius one smaller, minimum 1, so the stroke stays inside the card edge.
            using var pluma = new Pen(TemaTouch.Acento, Math.Max(2f, 2f * k));
            using GraphicsPath contorno = Camino(new Rectangle(r.X + 1, r.Y + 1, r.Width - 3, r.Height - 3),
                                                 Math.Max(1, radio - 1));
            g.DrawPath(pluma, contorno);
        }

        // Alert takes precedence over won, and won over lost; with a null etapa, only an alert
        // gives a strip.
        Color? estado = t.Alerta              ? ColorSemantico.Alerta
                      : etapa?.EsGanada  == true ? ColorSemantico.Bueno
                      : etapa?.EsPerdida == true ? ColorSemantico.Malo
                      : null;
        int franja = 0;
        if (estado is Color c)
        {
            franja = S(4);
            using GraphicsPath cam = Camino(r, radio);
            // Clipping to the rounded card path makes the strip follow the rounded left corners;
            // the saved state is restored so the intersect clip is gone before the text is drawn.
            GraphicsState esquina = g.Save();
            g.SetClip(cam, CombineMode.Intersect);
            using (var pincel = new SolidBrush(c))
                g.FillRectangle(pincel, r.X, r.Y, franja, r.Height);
            g.Restore(esquina);
        }

        int margen = S(12);
        // Text starts past the strip. With r.X = 0, width 200, k = 1 and a strip, x = 16 and ancho
        // = 200 − 12 − 16 = 172; a negative width becomes 0, which Texto skips.
        int x      = r.X + margen + franja;
        int ancho  = Math.Max(0, r.Right - margen - x);
        int y      = r.Y + S(10);

        Texto(g, t.Nombre, CuerpoFuerte, Paleta.Texto, x, y, ancho);
        y += CuerpoFuerte.Height + S(2);

        // A la izquierda el monto solito: la columna ya dice la etapa.
        if (t.OportunidadesEnEstado > 0)
            Texto(g, PresentacionCrm.Pesos(t.Monto), Cifra, Paleta.Texto, x, y, ancho);
        else
            Texto(g, "Sin oportunidad registrada", Nota, TextoSecundario, x, y + S(3), ancho);

        // The advance uses Cifra's height even when the smaller placeholder was drawn, so the
        // third line sits at the same height on every card.
        y += Cifra.Height + S(2);

        // Cuántas oportunidades lleva el prospecto van antes del detalle.
        string baja = PresentacionCrm.Conteo(t.OportunidadesEnEstado,
            "oportunidad", "oportunidades", "");
        // A count text "a" and a detail "b" give "a · b"; with an empty count only the detail
        // shows, and a null detail becomes empty, which Texto skips.
        string linea2 = !string.IsNullOrEmpty(baja)
            ? (string.IsNullOrEmpty(detalle) ? baja : baja + " · " + detalle)
            : (detalle ?? "");

        Texto(g, linea2, Nota, TextoSecundario, x, y, ancho);

        var (pie, senial) = PresentacionCrm.Actividad(t.DiasSinActividad, t.Alerta);
        int altoChip = S(18);
        // The footer is placed from the card bottom, not from y: with r.Bottom = 120 and k = 1,
        // yPie = 120 − 10 − 18 = 92.
        int yPie = r.Bottom - S(10) - altoChip;
        if (senial == SenalCrm.Alerta)
        {
            var (fondo, textoSemantico) = ColorSemantico.Suave(ColorSemantico.Alerta);
            GraphicsState cortar = g.Save();
            // The clip is the text column, one pixel taller than the chip, so a wide chip cannot
            // spill past the right margin; restoring it also brings back the smoothing mode that
            // Chip changes.
            g.SetClip(new Rectangle(x, yPie, ancho, altoChip + 1), CombineMode.Intersect);
            Chip(g, new Point(x, yPie),
                 SeguimientoCrm.TextoActividad(t.DiasSinActividad),
                 NotaFuerte, fondo, textoSemantico, altoChip);
            g.Restore(cortar);
        }
        else
            Texto(g, pie, Nota, TextoSecundario, x, yPie + (altoChip - Nota.Height) / 2, ancho);
    }

    /// <summary>Cuando no hay nada: un título y un cuerpo centrados.</summary>
    public static void DibujarVacio(Graphics g, Rectangle r, string titulo, string cuerpo)
    {
        float k = g.DpiX / 96f;
        // With k = 1, a 300 px area gives 252 and a 600 px area is capped at 460; a non-positive
        // width draws nothing.
        int ancho = Math.Min(r.Width - (int)(48 * k), (int)(460 * k));
        if (ancho <= 0) return;

        int x = r.X + (r.Width - ancho) / 2;
        // The title starts a third of the way down, but never closer than 48 scaled pixels to the
        // top.
        int y = r.Y + Math.Max((int)(48 * k), r.Height / 3);

        // Measuring with the same width and flags as the draw call gives the wrapped height, so
        // the body can be placed right below the title.
        Size he = TextRenderer.MeasureText(g, titulo, Titulo3, new Size(ancho, int.MaxValue),
                                           TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, titulo, Titulo3, new Rectangle(x, y, ancho, he.Height),
                              Paleta.Texto,
                              TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        y += he.Height + (int)(6 * k);

        Size hc = TextRenderer.MeasureText(g, cuerpo, Cuerpo, new Size(ancho, int.MaxValue),
                                           TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, cuerpo, Cuerpo, new Rectangle(x, y, ancho, hc.Height),
                              TextoSecundario,
                              TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }

    /// <summary>Una píldora de fondo <paramref name="fondo"/> con su texto, de alto fijo y ancho del texto.</summary>
    private static void Chip(Graphics g, Point p, string texto, Font fuente, Color fondo, Color letra, int alto)
    {
        // Adding the height to the text width leaves half a height of padding on each side, and a
        // radius of alto/2 makes the ends fully round.
        int ancho = TextRenderer.MeasureText(g, texto, fuente, Size.Empty, TextFormatFlags.NoPadding).Width + alto;
        var r = new Rectangle(p.X, p.Y, ancho, alto);
        using (var camino = Camino(r, alto / 2))
        using (var pincel = new SolidBrush(fondo))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(pincel, camino);
        }
        TextRenderer.DrawText(g, texto, fuente, r, letra, Linea | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Una línea de texto, con puntos suspensivos si no cabe.</summary>
    private static void Texto(Graphics g, string texto, Font fuente, Color color, int x, int y, int w)
    {
        // Null or empty text, or no width, draws nothing.
        if (string.IsNullOrEmpty(texto) || w <= 0) return;

        // The box is one font line plus 2 unscaled pixels tall; EndEllipsis cuts longer text to
        // fit w.
        TextRenderer.DrawText(g, texto, fuente, new Rectangle(x, y, w, fuente.Height + 2), color, Linea);
    }
}
