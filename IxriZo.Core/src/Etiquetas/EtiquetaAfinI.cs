namespace IxriZo.Core.Etiquetas;

/// <summary>Imagen en escala de grises (0 negro, 255 blanco) de un elemento de la etiqueta.</summary>
public sealed class EtiquetaGrises
{
    /// <summary>
    /// Negative sizes are clamped to zero so that Desde never builds an array with a negative
    /// length.
    /// </summary>
    public EtiquetaGrises(int ancho, int alto, byte[] luz)
    {
        Ancho = Math.Max(0, ancho);
        Alto = Math.Max(0, alto);
        // Un punto sin datos cuenta como blanco al digitalizar.
        Luz = luz ?? Array.Empty<byte>();
    }

    public int Ancho { get; }
    public int Alto { get; }
    public byte[] Luz { get; }
}

/// <summary>
/// La imagen ya lista para una impresora de etiquetas: blanco y negro, un bit por punto,
/// como la piden EPL y ZPL. Los bits van en el orden en que la impresora los espera:
/// bit mayor a la izquierda, ancho/8 bytes redondeado hacia arriba por fila y filas de
/// arriba abajo.
/// </summary>
public sealed class EtiquetaMapaBits
{
    public EtiquetaMapaBits()
    { }

    /// <summary>Por debajo de este valor de gris (0..255) un punto sale negro.</summary>
    public const int Umbral = 128;

    /// <summary>Los puntos ya digitalizados, fila por fila: un bit 1 es negro, un bit 0 es blanco.</summary>
    public byte[] Datos { get; private init; } = Array.Empty<byte>();

    public int Ancho { get; private init; }
    public int Alto { get; private init; }

    /// <summary>Bytes por fila en la impresora: ancho/8 redondeado hacia arriba, el relleno al final son ceros.</summary>
    public int BytesPorFila => (Ancho + 7) / 8;

    /// <summary>Si un punto de la etiqueta sale negro. Fuera de los límites se cuenta como blanco.</summary>
    public bool Punto(int x, int y) => x >= 0 && y >= 0 && x < Ancho && y < Alto
                                       && (Datos[y * BytesPorFila + x / 8] & (0x80 >> x % 8)) != 0;

    /// <summary>Si hay algo que grabar: una imagen en blanco se omite en vez de mandar un comando vacío.</summary>
    public bool TieneNegro => Datos.Any(b => b != 0);

    /// <summary>
    /// Lo digitaliza. Con <paramref name="difuminar"/> reparte el error de cada punto a
    /// los de adelante con los pesos de Floyd-Steinberg, para las imágenes; sin él
    /// cada punto se decide solo contra el umbral, que es lo que se quiere en el texto.
    /// </summary>
    public static EtiquetaMapaBits Desde(EtiquetaGrises? g, bool difuminar)
    {
        int ancho = g?.Ancho ?? 0, alto = g?.Alto ?? 0;
        // Rows are padded to whole bytes. For example, a width of 10 gives 2 bytes per row, and
        // the last 6 bits stay zero (white).
        int fila = (ancho + 7) / 8;
        var datos = new byte[fila * alto];
        if (g is null || ancho == 0 || alto == 0)
            return new EtiquetaMapaBits { Ancho = ancho, Alto = alto, Datos = datos };

        // This buffer is int, not byte, so diffused error can push a value below 0 or above 255
        // without wrapping. If Luz is shorter than the image, the missing points are padded with
        // 255 (white).
        var acum = new int[ancho * alto];
        for (int i = 0; i < acum.Length; i++)
            acum[i] = i < g.Luz.Length ? g.Luz[i] : 255;

        for (int y = 0; y < alto; y++)
            for (int x = 0; x < ancho; x++)
            {
                int i = y * ancho + x;
                int luz = acum[i];
                // The comparison is strict, so a grey value of exactly 128 prints white.
                bool negro = luz < Umbral;
                if (negro)
                    datos[y * fila + x / 8] |= (byte)(0x80 >> x % 8);
                if (!difuminar) continue;

                // Floyd-Steinberg: el error de cada punto se reparte a los que vienen.
                int err = luz - (negro ? 0 : 255);
                // Error only flows to points not yet visited in the scan order, so each point's
                // value is final before it is read.
                if (x + 1 < ancho) acum[i + 1] += err * 7 / 16;
                if (y + 1 < alto)
                {
                    if (x > 0) acum[i + ancho - 1] += err * 3 / 16;
                    acum[i + ancho] += err * 5 / 16;
                    if (x + 1 < ancho) acum[i + ancho + 1] += err / 16;
                }
            }

        return new EtiquetaMapaBits { Ancho = ancho, Alto = alto, Datos = datos };
    }
}
