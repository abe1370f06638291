namespace IxriZo.Core.Ui;

/// <summary>Una celda de la banda superior: cuánto espacio <c>pide</c> por ancho y alto. El acomodo no
/// renombra ni reordena celdas: si una no cabe se recorta al ancho disponible y se avisa</summary>
public readonly record struct Celda(string Nombre, int Ancho, int Alto, bool Visible = true, int AnchoMinimo = 0);

/// <summary>Una celda ya colocada por <see cref="BandaFluida"/>. <c>X</c>/<c>Y</c> son relativos al área
/// del renglón (<c>X = 0</c> en el borde izquierdo); <c>Renglon</c> es 0-based</summary>
public readonly record struct CeldaColocada(string Nombre, int X, int Y, int Ancho, int Alto, int Renglon, bool Recortada);

/// <summary>Márgenes y separaciones de la banda fluida, en píxeles.</summary>
public sealed record MarcoBanda(int Izquierda = 8, int Arriba = 6, int Derecha = 8, int Abajo = 6, int SeparacionH = 10, int SeparacionV = 4)
{
    public static readonly MarcoBanda Estandar = new(8, 6, 8, 6, 10, 4);
}

/// <summary>El resultado de <see cref="BandaFluida.Acomodar"/>: las celdas colocadas, el alto total que
/// hace falta y los avisos de las que no cupieron del todo.</summary>
public sealed record Acomodo(IReadOnlyList<CeldaColocada> Celdas, int Alto, int Renglones, IReadOnlyList<string> Avisos);

public static class BandaFluida
{
    /// <summary>Acomoda las celdas en renglones de izquierda a derecha. Las ocultas (<c>Visible = false</c>)
    /// no ocupan espacio. Una celda que no cabe en el ancho disponible se recorta a ese ancho (y se avisa);
    /// una que no cabe en el renglón actual baja a uno nuevo. Devuelve también el alto que necesita la barra
    /// para que ningún renglón tape al de abajo.</summary>
    public static Acomodo Acomodar(IReadOnlyList<Celda> celdas, int anchoDisponible, MarcoBanda? marco = null)
    {
        marco ??= MarcoBanda.Estandar;
        var colocadas = new List<CeldaColocada>();
        var avisos = new List<string>();

        // Usable width excludes both margins. With the standard frame, 100 px available leaves 84
        // px for cells.
        int anchoUtil = anchoDisponible - marco.Izquierda - marco.Derecha;
        // Below one usable pixel no cell can be placed. The height then covers only the top and
        // bottom margins, with zero rows.
        if (anchoUtil < 1)
        {
            avisos.Add($"El ancho disponible ({anchoDisponible}) no alcanza ni para los márgenes.");
            return new Acomodo(colocadas, marco.Arriba + marco.Abajo, 0, avisos);
        }

        int x = marco.Izquierda;
        int yRenglon = marco.Arriba;
        int renglonActual = 0;
        int altoRenglon = 0;
        bool primeroDelRenglon = true;

        foreach (var celda in celdas ?? [])
        {
            if (!celda.Visible)
                continue;

            // Negative heights count as 0, so they never shrink the row height.
            int alto = Math.Max(0, celda.Alto);
            // Zero or negative widths still take 1 px plus a separation, so every visible cell
            // keeps its slot and order.
            int ancho = Math.Max(1, celda.Ancho);
            bool recortada = false;

            // Trimming to the usable width guarantees the cell fits alone on a fresh row, so a new
            // row is never opened for nothing.
            if (ancho > anchoUtil)
            {
                ancho = anchoUtil;
                recortada = true;
                avisos.Add($"«{celda.Nombre}» pide {celda.Ancho} px y solo hay {anchoUtil}: se recorta.");
                // The minimum width only adds a warning. The cell is still placed at the trimmed
                // width.
                if (celda.AnchoMinimo > 0 && anchoUtil < celda.AnchoMinimo)
                    avisos.Add($"«{celda.Nombre}» queda por debajo de su mínimo legible ({celda.AnchoMinimo} px).");
            }

            // ¿Cabe en el renglón actual? Si no (y ya hay algo ahí), baja uno nuevo
            if (!primeroDelRenglon && x + ancho > marco.Izquierda + anchoUtil)
            {
                // The next row starts below the tallest cell of the current one, so no row covers
                // the one beneath.
                yRenglon += altoRenglon + marco.SeparacionV;
                renglonActual++;
                x = marco.Izquierda;
                altoRenglon = 0;
                primeroDelRenglon = true;
            }

            colocadas.Add(new CeldaColocada(celda.Nombre, x, yRenglon, ancho, alto, renglonActual, recortada));
            // The trailing separation is added here but not checked on line 69. With usable width
            // 100 and cells of 50 and 40, x goes 8 then 68, and 68+40 = 108 still fits.
            x += ancho + marco.SeparacionH;
            altoRenglon = Math.Max(altoRenglon, alto);
            primeroDelRenglon = false;
        }

        // With cells, the total adds the last row's height and the bottom margin. Rows at y=6 then
        // 40 with a last height of 30 give 40+30+6 = 76.
        int altoTotal = colocadas.Count == 0
            ? marco.Arriba + marco.Abajo
            : yRenglon + altoRenglon + marco.Abajo;

        return new Acomodo(colocadas, altoTotal, colocadas.Count == 0 ? 0 : renglonActual + 1, avisos);
    }

    /// <summary>El ancho que hace falta para poner TODAS las celdas (visibles) en un solo renglón: la suma
    /// de anchos más márgenes. Sirve para decidir si en una ventana enorme conviene achicarla en vez de
    /// estirar la banda hasta morirse.</summary>
    public static int AnchoDeUnRenglon(IReadOnlyList<Celda> celdas, MarcoBanda? marco = null)
    {
        marco ??= MarcoBanda.Estandar;
        int suma = 0, n = 0;
        foreach (var c in celdas ?? [])
        {
            if (!c.Visible)
                continue;
            suma += Math.Max(1, c.Ancho);
            n++;
        }
        // This ignores the minimum width and any trimming. Widths 50 and 40 give 8+90+10+8 = 116.
        return n == 0 ? marco.Izquierda + marco.Derecha : marco.Izquierda + suma + marco.SeparacionH * (n - 1) + marco.Derecha;
    }
}
