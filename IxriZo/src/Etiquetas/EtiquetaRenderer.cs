using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using IxriZo.Core.Etiquetas;

namespace IxriZo.Etiquetas;

/// <summary>
/// Pinta una etiqueta de plantilla con GDI, en milímetros: la vista del diseño, la impresión por
/// el driver de Windows y (con <see cref="EtiquetaRasterizadorGdi"/>) el texto y las imágenes que
/// van como gráfico a la etiquetadora.
/// </summary>
internal static class EtiquetaRenderer
{
    // Imágenes ya abiertas, por su base64 o por los bytes de la foto; null si no abrió.
    private static readonly Dictionary<object, Image?> Cache = new();

    /// <summary>
    /// Pinta la etiqueta con su esquina en (<paramref name="xMm"/>, <paramref name="yMm"/>). La
    /// página debe estar en milímetros; la fuente va en unidades del mundo, así que sigue al zoom
    /// de la vista (<paramref name="escala"/> es la escala de página que ya trae <paramref name="g"/>).
    /// </summary>
    public static void Dibujar(Graphics g, float xMm, float yMm, EtiquetaPlantilla? p, EtiquetaDatos d, float escala)
    {
        if (p == null) return;
        if (p.MarcoEtiqueta)
            using (var marco = new Pen(Color.Black, 0f))
                g.DrawRectangle(marco, xMm, yMm, p.AnchoMm, p.AltoMm);
        foreach (var el in p.Dibujables())
        {
            var caja = new RectangleF(xMm + p.OffsetXMm + Math.Max(0f, el.XMm), yMm + p.OffsetYMm + Math.Max(0f, el.YMm),
                Math.Max(0.1f, el.AnchoMm), Math.Max(0.1f, el.AltoMm));
            DibujarElemento(g, el, d, caja);
        }
    }

    /// <summary>Pinta un elemento dentro de su recuadro, girado sobre su centro.</summary>
    internal static void DibujarElemento(Graphics g, EtiquetaElemento el, EtiquetaDatos d, RectangleF caja)
    {
        // Al cuarto de vuelta más cercano, como los comandos de la etiquetadora.
        int rot = (int)Math.Round((el.Rotacion % 360 + 360) % 360 / 90.0, MidpointRounding.AwayFromZero) * 90 % 360;
        bool cara = rot is 90 or 270;
        var estado = g.Save();
        try
        {
            g.TranslateTransform(caja.X + caja.Width / 2, caja.Y + caja.Height / 2);
            if (rot != 0) g.RotateTransform(rot);
            // Texto, códigos e imágenes corren a lo largo del lado girado.
            float w = cara ? caja.Height : caja.Width, h = cara ? caja.Width : caja.Height;
            var r = new RectangleF(-w / 2, -h / 2, w, h);
            switch (el.Campo)
            {
                case EtiquetaCampo.Linea:
                    g.FillRectangle(Brushes.Black, r.X, r.Y, r.Width, Math.Max(0.1f, el.GrosorMm));
                    break;
                case EtiquetaCampo.Recuadro:
                    using (var pluma = new Pen(Color.Black, Math.Max(0.1f, el.GrosorMm)) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset })
                        g.DrawRectangle(pluma, r.X, r.Y, r.Width, r.Height);
                    break;
                case EtiquetaCampo.CodigoBarras:
                case EtiquetaCampo.CodigoQR:
                    Codigo(g, el, d, r);
                    break;
                case EtiquetaCampo.Foto:
                case EtiquetaCampo.ImagenFija:
                case EtiquetaCampo.ImagenEmpresa:
                case EtiquetaCampo.FirmaEmpresa:
                    object? llave = el.Campo == EtiquetaCampo.Foto && d?.Foto is { Length: > 0 } foto ? foto
                        : string.IsNullOrEmpty(el.ImagenBase64) ? null : el.ImagenBase64;
                    if (llave != null && Imagen(llave) is { } img) Ajustada(g, img, r);
                    break;
                default:
                    Texto(g, el, d, r);
                    break;
            }
        }
        finally
        {
            g.Restore(estado);
        }
    }

    /// <summary>Abre una imagen de sus bytes; null si no es una imagen.</summary>
    public static Image? AbrirImagen(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            // La copia ya no depende del flujo, que se cierra aquí.
            return new Bitmap(img);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>La imagen en PNG, reducida para que su lado mayor no pase de <paramref name="maximo"/> puntos.</summary>
    public static byte[] ImagenReducida(Image img, int maximo)
    {
        float f = Math.Min(1f, (float)maximo / Math.Max(img.Width, img.Height));
        int w = Math.Max(1, (int)Math.Round(img.Width * f)), h = Math.Max(1, (int)Math.Round(img.Height * f));
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>Suelta las imágenes abiertas.</summary>
    public static void LimpiarCache()
    {
        lock (Cache)
        {
            foreach (var img in Cache.Values) img?.Dispose();
            Cache.Clear();
        }
    }

    private static Image? Imagen(object llave)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(llave, out var img))
            {
                byte[]? bytes = llave as byte[];
                if (bytes == null)
                {
                    try { bytes = Convert.FromBase64String((string)llave); }
                    catch (FormatException) { }
                }
                Cache[llave] = img = bytes == null ? null : AbrirImagen(bytes);
            }
            return img;
        }
    }

    // La imagen entera dentro del recuadro, centrada y sin deformarla.
    private static void Ajustada(Graphics g, Image img, RectangleF r)
    {
        float f = Math.Min(r.Width / img.Width, r.Height / img.Height);
        float w = img.Width * f, h = img.Height * f;
        g.DrawImage(img, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }

    private static Font Fuente(EtiquetaElemento el, float pts)
    {
        var estilo = (el.Negrita ? FontStyle.Bold : FontStyle.Regular) | (el.Cursiva ? FontStyle.Italic : FontStyle.Regular);
        // En milímetros del mundo: sigue la escala de la página.
        return new Font(string.IsNullOrWhiteSpace(el.Fuente) ? "Arial" : el.Fuente, Math.Max(1f, pts) * 25.4f / 72f, estilo, GraphicsUnit.World);
    }

    private static StringFormat Formato(EtiquetaAlineacion a) => new(StringFormat.GenericTypographic)
    {
        Alignment = a switch
        {
            EtiquetaAlineacion.Centro => StringAlignment.Center,
            EtiquetaAlineacion.Derecha => StringAlignment.Far,
            _ => StringAlignment.Near,
        },
        FormatFlags = StringFormatFlags.NoWrap,
        Trimming = StringTrimming.None,
    };

    private static void Texto(Graphics g, EtiquetaElemento el, EtiquetaDatos d, RectangleF r)
    {
        var lineas = EtiquetaTexto.Lineas(el, d);
        if (lineas.Count == 0) return;
        using var sf = Formato(el.Alineacion);
        float pts = el.FuentePts;
        if (el.AjustarTexto)
        {
            // Se achica la fuente para que la línea más larga quepa en el ancho.
            using var f0 = Fuente(el, pts);
            float necesario = lineas.Max(l => g.MeasureString(l, f0, PointF.Empty, sf).Width);
            pts = EtiquetaLayout.PuntosAjustados(pts, necesario, r.Width);
        }
        using var f = Fuente(el, pts);
        float alto = EtiquetaLayout.AltoLineaMm(pts);
        for (int i = 0; i < lineas.Count; i++)
            g.DrawString(lineas[i], f, Brushes.Black, new RectangleF(r.X, r.Y + i * alto, r.Width, alto), sf);
    }

    private static void Codigo(Graphics g, EtiquetaElemento el, EtiquetaDatos d, RectangleF r)
    {
        string dato = EtiquetaTexto.ContenidoCodigo(el, d);
        if (string.IsNullOrWhiteSpace(dato)) return;
        using var sf = Formato(EtiquetaAlineacion.Centro);
        using var f = Fuente(el, el.FuentePts);

        if (el.Campo == EtiquetaCampo.CodigoQR || el.Simbologia == EtiquetaSimbologia.QR)
        {
            // No hay codificador de QR en el programa: se marca su lugar con el dato.
            float lado = Math.Min(r.Width, r.Height);
            var q = new RectangleF(r.X + (r.Width - lado) / 2, r.Y, lado, lado);
            using (var pluma = new Pen(Color.Black, lado / 20f) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset })
                g.DrawRectangle(pluma, q.X, q.Y, q.Width, q.Height);
            g.DrawString("QR\n" + dato, f, Brushes.Black, q, new StringFormat(sf) { FormatFlags = 0, LineAlignment = StringAlignment.Center });
            return;
        }

        // EAN-13 solo si el dato lo es; si no, Code 128 (igual que los comandos de la etiquetadora).
        bool ean = EtiquetaTexto.EsEan13Valido(dato) && el.Simbologia is EtiquetaSimbologia.Auto or EtiquetaSimbologia.EAN13;
        string barras = ean ? Ean13(dato) : Code128(dato);
        float texto = el.MostrarTextoCodigo ? Math.Max(2.5f, EtiquetaLayout.AltoLineaMm(el.FuentePts)) : 0f;
        float alto = Math.Max(2f, r.Height - texto);
        float modulo = r.Width / barras.Length;
        for (int i = 0; i < barras.Length; i++)
            if (barras[i] == '1')
                g.FillRectangle(Brushes.Black, r.X + i * modulo, r.Y, modulo, alto);
        if (el.MostrarTextoCodigo)
            g.DrawString(ean && dato.Length == 12 ? dato + DigitoEan(dato) : dato, f, Brushes.Black,
                new RectangleF(r.X, r.Y + alto, r.Width, texto), sf);
    }

    // ---- códigos de barras como módulos: '1' barra, '0' espacio ----

    private static readonly string[] Patrones128 =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    /// <summary>Code 128: juego C para cuatro dígitos o más (en pares), si no juego B.</summary>
    private static string Code128(string s)
    {
        var valores = new List<int>();
        if (s.Length >= 4 && s.All(char.IsDigit))
        {
            valores.Add(105);
            int i = 0;
            for (; i + 1 < s.Length; i += 2) valores.Add((s[i] - '0') * 10 + s[i + 1] - '0');
            // El dígito suelto del final va en juego B.
            if (i < s.Length) { valores.Add(100); valores.Add(s[i] - ' '); }
        }
        else
        {
            valores.Add(104);
            // Lo que no está en el juego B sale como '?'.
            foreach (char c in s) valores.Add(c is >= ' ' and <= '\u007f' ? c - ' ' : '?' - ' ');
        }
        int suma = valores[0];
        for (int i = 1; i < valores.Count; i++) suma += i * valores[i];
        valores.Add(suma % 103);
        valores.Add(106);

        var sb = new System.Text.StringBuilder();
        foreach (int v in valores)
        {
            bool barra = true;
            foreach (char w in Patrones128[v])
            {
                sb.Append(barra ? '1' : '0', w - '0');
                barra = !barra;
            }
        }
        return sb.ToString();
    }

    private static readonly string[] EanL =
        { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };

    private static readonly string[] ParidadEan =
        { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    private static char DigitoEan(string doce)
    {
        int suma = 0;
        for (int i = 0; i < 12; i++) suma += (doce[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (char)('0' + (10 - suma % 10) % 10);
    }

    /// <summary>EAN-13 de 13 dígitos (o 12 y se le calcula el verificador).</summary>
    private static string Ean13(string s)
    {
        if (s.Length == 12) s += DigitoEan(s);
        var sb = new System.Text.StringBuilder("101");
        string paridad = ParidadEan[s[0] - '0'];
        for (int i = 1; i <= 6; i++)
        {
            string l = EanL[s[i] - '0'];
            // G es R al revés; R es L invertido.
            sb.Append(paridad[i - 1] == 'L' ? l : new string(Invertido(l).Reverse().ToArray()));
        }
        sb.Append("01010");
        for (int i = 7; i <= 12; i++) sb.Append(Invertido(EanL[s[i] - '0']));
        sb.Append("101");
        return sb.ToString();
    }

    private static string Invertido(string m) => new(m.Select(c => c == '1' ? '0' : '1').ToArray());
}
