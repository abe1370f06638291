using System;
using System.Collections.Generic;

namespace IxriZo.Core.Restaurante;

/// <summary>Un rectángulo entero, propio de Core: la disposición de sillas no es WinForms y
/// no depende de nada de la IU; quien pinta arma su Rectangle desde esto.</summary>
public readonly struct Caja
{
    public Caja(int x, int y, int ancho, int alto)
    { X = x; Y = y; Ancho = ancho; Alto = alto; }
    public int X { get; }
    public int Y { get; }
    public int Ancho { get; }
    public int Alto { get; }
    /// <summary>
    /// Right and bottom are exclusive edges, which is what Intersecta relies on when it treats
    /// touching edges as non-overlapping.
    /// </summary>
    public int Derecha => X + Ancho;
    public int Abajo => Y + Alto;

    /// <summary>¿Se solapan estos dos rectángulos? Coordenadas que se TOCAN por una arista (mesa y
    /// silla en la misma línea) NO cuentan — solo se pisan si comparten área.</summary>
    public bool Intersecta(Caja o) =>
        X < o.Derecha && o.X < Derecha && Y < o.Abajo && o.Y < Abajo;
    /// <summary>
    /// Containment includes the edges, so a chair flush with the panel border counts as inside.
    /// </summary>
    public bool DentroDe(Caja o) =>
        X >= o.X && Y >= o.Y && Derecha <= o.Derecha && Abajo <= o.Abajo;
}

/// <summary>Geometría resuelta de UNA mesa: dónde va su silueta y dónde sus sillas. Todo en
/// píxeles enteros, listo para <c>new Rectangle(silla.X, silla.Y, silla.Ancho, silla.Alto)</c>.</summary>
public readonly struct DisposicionMesa
{
    public DisposicionMesa(Caja mesa, IReadOnlyList<Caja> sillas, int sillasOmitidas)
    {
        Mesa = mesa;
        // A null list is stored as empty, so consumers can iterate without a null check.
        Sillas = sillas ?? Array.Empty<Caja>();
        SillasOmitidas = sillasOmitidas;
    }

    /// <summary>Silueta de la mesa, ya encogida para dejar los lados libres de las sillas.</summary>
    public Caja Mesa { get; }

    /// <summary>Una por silla colocada, en orden estable. Cada una cabe ENTERA dentro del panel y
    /// NO intersecta a ninguna otra silla.</summary>
    public IReadOnlyList<Caja> Sillas { get; }

    /// <summary>Cuántas sillas de la capacidad se dejaron de dibujar por no caber en el panel, por
    /// pisarse con otra silla, o porque se llegó a <see cref="MesaGeometria.MaxSillasDibujadas"/>.
    /// Cero = están todas. Es un aviso de presentación: la capacidad de la mesa no cambia.</summary>
    public int SillasOmitidas { get; }
}

/// <summary>Disposición FÍSICA de las sillas alrededor de una mesa. PURA:
/// nada de WinForms ni del reloj, y nunca lanza.</summary>
public static class MesaGeometria
{
    /// <summary>Tamaño BASE de una silla, en px del panel.</summary>
    public const int LadoSillaBase = 12;

    /// <summary>Por debajo de este tamaño la silla deja de ser legible a ojo de mesero (una hoja
    /// de pixel-art de 5px es un punto, no una silla). Es el mínimo BAJO PRESIÓN, no el normal:
    /// el de diseño es <see cref="LadoSillaBase"/>.</summary>
    public const int LadoSillaMinimo = 5;

    /// <summary>Más sillas que esto en un panel chico es ruido. Las sillas de más se cuentan en
    /// <see cref="DisposicionMesa.SillasOmitidas"/>.</summary>
    public const int MaxSillasDibujadas = 16;

    /// <summary>Reparte las sillas de la mesa: parte el panel en la silueta de la mesa (al centro)
    /// más una banda de sillas a cada lado que la forma pide.
    ///
    /// <para>Qué garantiza:</para>
    /// <list type="bullet">
    /// <item><description>Ninguna silla se sale del panel ni queda medio dibujada: el lienzo recorta
    /// lo que pasa del borde, y una silla cortada se ve ROTA.</description></item>
    /// <item><description>Ninguna silla cae encima de otra (los lados de una mesa chica se juntan).</description></item>
    /// <item><description>Nunca lanza: con una capacidad imposible (≤0) o un panel más chico que una
    /// silla, devuelve la mesa SIN sillas —mejor sin la figura que una fuera del panel.</description></item>
    /// </list>
    ///
    /// <para>Sin escalar la silueta: si la capacidad no cabe, <see cref="DisposicionMesa.SillasOmitidas"/>
    /// lo cuenta.</para></summary>
    public static DisposicionMesa Calcular(Caja panel, FormaMesa forma, int capacidad)
    {
        // An empty or inverted panel returns the panel as the table with no chairs and nothing
        // counted as omitted.
        if (panel.Ancho <= 0 || panel.Alto <= 0)
            return new DisposicionMesa(panel, Array.Empty<Caja>(), 0);

        if (capacidad <= 0)
            return new DisposicionMesa(panel, Array.Empty<Caja>(), 0);

        int dibujadas = capacidad;
        int omitidas = 0;
        if (dibujadas > MaxSillasDibujadas)
        {
            // For example a capacity of 20 draws 16 chairs and starts with 4 omitted. Chairs
            // rejected later are added to that count.
            omitidas = dibujadas - MaxSillasDibujadas;
            dibujadas = MaxSillasDibujadas;
        }

        // El lado de la silla sale del panel, no de una escala mágica: una mesa de 4 px no se
        // dibuja con sillas de 12 px. Acotado arriba a la cuarta parte del lado menor para que el
        // centro NUNCA quede negativo.
        int lado = LadoSillaBase;
        int menor = Math.Min(panel.Ancho, panel.Alto);
        // Capping at a quarter of the shorter side keeps the table, which is 2*(lado+2) smaller on
        // each axis, from reaching zero. For example a 40-px panel gives lado 10.
        if (lado > menor / 4)
            lado = menor / 4;
        // Below 5 px no chair is drawn, and the whole capacity is reported as omitted.
        if (lado < LadoSillaMinimo)
            return new DisposicionMesa(panel, Array.Empty<Caja>(), capacidad);

        // La silueta se separa todo el grosor de una silla de cada arista del panel: ese hueco ES
        // donde quedan los asientos, parejo por los cuatro lados.
        int margen = lado + 2;
        var sillas = new List<Caja>(dibujadas);
        Caja mesa;

        switch (forma)
        {
            case FormaMesa.Redonda:
                mesa = Encoger(panel, margen);
                RepartirEnCirculo(sillas, dibujadas, panel, mesa, lado);
                break;

            case FormaMesa.Barra:
                // Barra/desayunador: una sola hilera de taburetes pegada al borde inferior,
                // mirando hacia la mesa.
                mesa = new Caja(panel.X, panel.Y, panel.Ancho, Math.Max(1, panel.Alto - margen));
                // The row sits one pixel below the table, so chairs do not share area with it.
                // Chairs that pass the bottom of the panel are discarded by the check below.
                RepartirEnLinea(sillas, dibujadas, panel.X, panel.Derecha, mesa.Abajo + 1, lado);
                break;

            default:
                mesa = Encoger(panel, margen);
                RepartirEnCuatroLados(sillas, dibujadas, panel, mesa, lado);
                break;
        }

        // Red de seguridad: nunca se devuelve una silla fuera del panel ni encima de otra silla.
        // Lo que no cabe, se cuenta como omitido.
        var validas = new List<Caja>(sillas.Count);
        foreach (var s in sillas)
        {
            // This check runs in list order, so when chairs overlap the earlier one is kept.
            if (!s.DentroDe(panel))
            {
                omitidas++;
                continue;
            }
            bool estorba = false;
            foreach (var ya in validas)
                if (s.Intersecta(ya)) { estorba = true; break; }
            if (estorba)
            {
                omitidas++;
                continue;
            }
            validas.Add(s);
        }

        return new DisposicionMesa(mesa, validas, omitidas);
    }

    private static Caja Encoger(Caja c, int d) =>
        new(c.X + d, c.Y + d, Math.Max(1, c.Ancho - 2 * d), Math.Max(1, c.Alto - 2 * d));

    /// <summary>n sillas repartidas por igual sobre el intervalo [x0,x1], a la altura y dada.</summary>
    private static void RepartirEnLinea(List<Caja> destino, int n, int x0, int x1, int y, int lado)
    {
        if (n <= 0) return;
        double paso = (x1 - x0) / (double)(n + 1);
        for (int i = 1; i <= n; i++)
        {
            int cx = x0 + (int)Math.Round(paso * i);
            destino.Add(new Caja(cx - lado / 2, y, lado, lado));
        }
    }

    /// <summary>n sillas alrededor de la mesa a distancia uniforme, arrancando arriba y en
    /// sentido de las manecillas, sobre una elipse que rodea la silueta a media silla.</summary>
    private static void RepartirEnCirculo(List<Caja> destino, int n, Caja panel, Caja mesa, int lado)
    {
        double cx = panel.X + panel.Ancho / 2.0;
        double cy = panel.Y + panel.Alto / 2.0;
        // The radius is half a chair beyond the table edge, so chair centres fall in the margin
        // band around the table.
        double rx = mesa.Ancho / 2.0 + lado / 2.0;
        double ry = mesa.Alto / 2.0 + lado / 2.0;

        for (int i = 0; i < n; i++)
        {
            // The angle starts at -π/2, which is the top. Because screen Y points down, increasing
            // the angle runs clockwise.
            double t = -Math.PI / 2.0 + (2.0 * Math.PI * i) / n;
            int px = (int)Math.Round(cx + rx * Math.Cos(t) - lado / 2.0);
            int py = (int)Math.Round(cy + ry * Math.Sin(t) - lado / 2.0);
            destino.Add(new Caja(px, py, lado, lado));
        }
    }

    /// <summary>Comensales repartidos en los cuatro costados: asignación por «siguiente lado más
    /// libre s_i/(n_i+1)», arriba→abajo→izq→der; los lados largos reciben más sillas.</summary>
    private static void RepartirEnCuatroLados(List<Caja> destino, int n, Caja panel, Caja mesa, int lado)
    {
        int[] porSide = new int[4];
        //Arriba, abajo, izquierda, derecha; s_i = ancho (arriba/abajo) o alto (izq./der.).
        int[] lados = new int[] { mesa.Ancho, mesa.Ancho, mesa.Alto, mesa.Alto };
        for (int i = 0; i < n; i++)
        {
            int mejor = 0;
            double mejorS = -1;
            for (int s = 0; s < 4; s++)
            {
                // Each side's length is divided by its seat count plus one. Each seat goes to the
                // side that would leave the most space per chair.
                double sNs = (double)lados[s] / (porSide[s] + 1);
                if (sNs > mejorS) { mejorS = sNs; mejor = s; }
            }
            porSide[mejor]++;
        }
        // Top chairs sit at the panel edge and bottom chairs one pixel below the table, filling
        // the two margin bands.
        RepartirEnLinea(destino, porSide[0], mesa.X, mesa.Derecha, panel.Y, lado);
        RepartirEnLinea(destino, porSide[1], mesa.X, mesa.Derecha, mesa.Abajo + 1, lado);
        RepartirEnColumna(destino, porSide[2], mesa.Y, mesa.Abajo, panel.X, lado);
        RepartirEnColumna(destino, porSide[3], mesa.Y, mesa.Abajo, mesa.Derecha + 1, lado);
    }

    private static void RepartirEnColumna(List<Caja> destino, int n, int y0, int y1, int x, int lado)
    {
        if (n <= 0) return;
        // Chairs are spaced across n+1 gaps, so none sits exactly at a corner of the table.
        double paso = (y1 - y0) / (double)(n + 1);
        for (int i = 1; i <= n; i++)
        {
            int cy = y0 + (int)Math.Round(paso * i);
            destino.Add(new Caja(x, cy - lado / 2, lado, lado));
        }
    }

    /// <summary>Nombre CORTO de una forma para mostrar.</summary>
    public static string Nombre(FormaMesa f) => f switch
    {
        FormaMesa.Redonda => "Redonda",
        FormaMesa.Cuadrada => "Cuadrada",
        FormaMesa.Barra => "Barra / desayunador",
        _ => "Rectangular",
    };

    /// <summary>Conversión segura del entero guardado — cualquier valor desconocido cae a
    /// Rectangular.</summary>
    public static FormaMesa Desde(int valor) => valor switch
    {
        2 => FormaMesa.Redonda, 3 => FormaMesa.Cuadrada, 4 => FormaMesa.Barra, _ => FormaMesa.Rectangular,
    };
}
