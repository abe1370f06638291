using System.Globalization;
using System.Text;

namespace IxriZo.Core.Etiquetas;

/// <summary>Resultado de imprimir: si salió, los bytes listos para la impresora y los avisos.</summary>
public sealed class EtiquetaTrabajo
{
    public bool Ok { get; init; }
    /// <summary>Por qué no salió, si no salió.</summary>
    public string Motivo { get; init; } = string.Empty;
    /// <summary>Los comandos del lenguaje de la etiqueta, ya codificados para mandarse a la impresora.</summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public int Etiquetas { get; init; }
    /// <summary>Lo que no salió como lo pide la plantilla (un código que no cabe, un EAN-13 inválido…). Salió igual; es para que lo vea el cajero.</summary>
    public List<string> Avisos { get; init; } = new();

    internal static EtiquetaTrabajo Falla(string motivo) => new() { Ok = false, Motivo = motivo };
}

/// <summary>
/// Los comandos de EPL y ZPL para una etiqueta de plantilla. El texto y las imágenes se
/// rasterizan del lado de la PC en una <see cref="EtiquetaMapaBits"/> y se mandan con GW
/// o ^GFA; las líneas, los recuadros y los códigos van como comandos de la impresora.
/// </summary>
public static class EtiquetaComandos
{
    // EPL va en Latin-1; ZPL declara ^CI28 y va en UTF-8.
    static readonly Encoding Latin1 = Encoding.Latin1;
    static readonly Encoding Utf8 = new UTF8Encoding(false);  // sin BOM: el BOM sale como «ï»

    /// <summary>Milímetros a puntos a la resolución de la etiqueta.</summary>
    public static int Puntos(float mm, int dpi)
    {
        // Zero, negative and NaN sizes all give 0 dots. For example, 50 mm at 203 dpi is
        // 50*203/25.4 = 399.6, which rounds to 400.
        if (mm <= 0 || float.IsNaN(mm)) return 0;
        int resolucion = DpiValido(dpi);
        return (int)Math.Round(mm * resolucion / 25.4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A resolution outside 100..1200 falls back to 203 instead of failing.
    /// </summary>
    public static int DpiValido(int dpi) => dpi is < 100 or > 1200 ? 203 : dpi;

    /// <summary>
    /// Los comandos de todas las etiquetas de la cola. La plantilla trae el ancho, el
    /// alto y la separación, así que basta con repetir los dibujos por copia.
    /// </summary>
    public static EtiquetaTrabajo Generar(EtiquetaPlantilla p, IReadOnlyList<EtiquetaDatos> cola,
        IEtiquetaRasterizador r)
    {
        // Es un metodo público: no se confía en que quien lo llame ya lo avisó.
        if (p is null) return EtiquetaTrabajo.Falla("No hay plantilla de etiqueta.");
        if (p.Lenguaje == EtiquetaLenguaje.WindowsDriver)
            return EtiquetaTrabajo.Falla(
                "La plantilla imprime por el driver de Windows; no lleva comandos de impresora.");
        // Los lenguajes de comandos son de rollo: una etiqueta por formato.
        if (p.ModoHoja)
            return EtiquetaTrabajo.Falla(
                $"Una plantilla de hoja (varias etiquetas por página) no se manda en {p.Lenguaje}: ese " +
                "lenguaje es de rollo. Quite «varias por hoja» o imprima por el driver de Windows.");
        if (cola is null || cola.Count == 0) return EtiquetaTrabajo.Falla("No hay etiquetas que imprimir.");
        if (r is null) return EtiquetaTrabajo.Falla("No hay con qué dibujar el texto de la etiqueta.");

        int dpi = DpiValido(p.Dpi);
        var avisos = new List<string>();
        var trabajo = new MemoryStream();
        bool zpl = p.Lenguaje == EtiquetaLenguaje.ZPL;

        // Las entradas seguidas que son el mismo objeto salen de un solo formato con su número de copias.
        int i = 0;
        while (i < cola.Count)
        {
            var datos = cola[i];
            int copias = 1;
            // Only consecutive entries that are the same reference are merged. Equal but distinct
            // objects, such as Clonar copies, each get their own format.
            while (i + copias < cola.Count && ReferenceEquals(cola[i + copias], datos))
                copias++;

            var f = new Formato(trabajo, zpl, avisos);
            // Every format resends the size and gap, so each one stands on its own.
            f.Abrir(Puntos(p.AnchoMm, dpi), Puntos(p.AltoMm, dpi), Puntos(p.SeparacionMm, dpi));
            foreach (var el in p.Dibujables())
                Elemento(f, p, el, datos, dpi, r);
            f.Cerrar(copias);
            i += copias;
        }

        // Etiquetas counts queue entries, not formats, so merged copies are counted individually.
        return new EtiquetaTrabajo
        {
            Ok = true, Bytes = trabajo.ToArray(), Etiquetas = cola.Count, Avisos = avisos,
        };
    }

    static void Elemento(Formato f, EtiquetaPlantilla p, EtiquetaElemento el, EtiquetaDatos d,
        int dpi, IEtiquetaRasterizador r)
    {
        // A negative element position is treated as 0. Puntos also turns a non-positive total into
        // 0, so coordinates are never negative.
        int x = Puntos(p.OffsetXMm + Math.Max(0f, el.XMm), dpi);
        int y = Puntos(p.OffsetYMm + Math.Max(0f, el.YMm), dpi);
        // A zero or negative size still yields a 1-dot area, so the centring math below has
        // something to work with.
        int w = Math.Max(1, Puntos(el.AnchoMm, dpi));
        int h = Math.Max(1, Puntos(el.AltoMm, dpi));
        int rot = Rotacion(el.Rotacion);
        bool cara = rot is 90 or 270;

        switch (el.Campo)
        {
            case EtiquetaCampo.Linea:
            {
                int grueso = Math.Max(1, Puntos(el.GrosorMm, dpi));
                // When rotated, the line's length and thickness swap, and the line stays centred
                // on the element box.
                if (cara) f.Caja(x + (w - grueso) / 2, y + (h - w) / 2, grueso, w, grueso);
                else f.Caja(x, y, w, grueso, grueso);
                return;
            }
            case EtiquetaCampo.Recuadro:
            {
                int borde = Math.Max(1, Puntos(el.GrosorMm, dpi));
                int lado = cara ? h : w, otro = cara ? w : h;
                // A rotated box swaps its sides around the same centre. Math.Max keeps each side
                // at least one border thick.
                f.Caja(x + (w - lado) / 2, y + (h - otro) / 2, Math.Max(borde, lado), Math.Max(borde, otro), borde);
                return;
            }
            case EtiquetaCampo.CodigoBarras:
            case EtiquetaCampo.CodigoQR:
                Codigo(f, el, d, dpi, x, y, w, h, rot);
                return;
        }

        var gris = r.Rasterizar(el, d, dpi);
        if (gris is null || gris.Ancho == 0 || gris.Alto == 0) return;
        // El logotipo y la firma de la empresa se difuminan; el texto no.
        bool gr = el.Campo is EtiquetaCampo.ImagenEmpresa or EtiquetaCampo.FirmaEmpresa;
        var g = EtiquetaMapaBits.Desde(gris, difuminar: gr);
        if (!g.TieneNegro) return;
        // The graphic is centred on the box but clamped to 0, because a graphic larger than its
        // box would otherwise get a negative origin.
        int gx = Math.Max(0, x + (w - g.Ancho) / 2), gy = Math.Max(0, y + (h - g.Alto) / 2);
        f.Grafico(gx, gy, g);
    }

    /// <summary>Los grados redondeados al cuarto de vuelta más cercano: 0, 90, 180 o 270.</summary>
    static int Rotacion(int grados)
    {
        // Angles are normalised to 0..359 first. For example, -45 becomes 315, which is 3.5
        // quarters, rounds away to 4, and gives 360, which the modulo turns into 0.
        int cuarto = (int)Math.Round((grados % 360 + 360) % 360 / 90.0, MidpointRounding.AwayFromZero) * 90;
        return cuarto % 360;
    }

    static void Codigo(Formato f, EtiquetaElemento el, EtiquetaDatos d, int dpi,
        int x, int y, int w, int h, int rot)
    {
        string dato = EtiquetaTexto.ContenidoCodigo(el, d);
        if (string.IsNullOrWhiteSpace(dato)) return;
        bool cara = rot is 90 or 270;

        if (el.Campo == EtiquetaCampo.CodigoQR || el.Simbologia == EtiquetaSimbologia.QR)
        {
            int lado = Math.Min(w, h);
            int modulos = ModulosQr(Utf8.GetByteCount(dato));
            // For example, 20 bytes gives 25 modules; in a 200-dot side that makes mag 8.
            int mag = lado / modulos;
            if (mag < 1) f.Avisar($"El QR «{Corto(dato)}» no cabe en {el.AnchoMm:0.#} mm: sale más grande que su recuadro.");
            // Entre 1 y 10 puntos por módulo.
            mag = Math.Clamp(mag, 1, 10);
            int usadoQr = modulos * mag;
            int dxQr = x + Desplazamiento(el.Alineacion, w, usadoQr);
            f.Qr(dxQr, y, rot, mag, dato);
            return;
        }

        // EAN-13 solo si el dato es un EAN-13 válido; si no, sale en Code 128.
        bool ean = EtiquetaTexto.EsEan13Valido(dato)
                   && el.Simbologia is EtiquetaSimbologia.Auto or EtiquetaSimbologia.EAN13;
        if (el.Simbologia == EtiquetaSimbologia.EAN13 && !ean)
            f.Avisar($"«{Corto(dato)}» no es un EAN-13 válido: sale en Code 128.");
        int largo = cara ? h : w, ancho = cara ? w : h;

        // Space is reserved for the human-readable line under the bars, at least 2.5 mm tall.
        int texto = el.MostrarTextoCodigo ? Puntos(Math.Max(2.5f, EtiquetaLayout.AltoLineaMm(el.FuentePts)), dpi) : 0;
        // The bars are never shorter than 2 mm, even when the text takes up the whole box.
        int alto = Math.Max(Puntos(2f, dpi), ancho - texto);

        // EAN-13 always has 95 modules, whatever its digits.
        int total = ean ? 95 : Modulos128(dato);
        // For example, "ABC" is 6 characters, giving 6*11+2 = 68 modules; in 400 dots that makes a
        // module width of 5.
        int mod = largo / total;
        if (mod < 1) f.Avisar($"El código «{Corto(dato)}» no cabe en {el.AnchoMm:0.#} mm: sale más ancho que su recuadro.");
        mod = Math.Clamp(mod, 1, 10);
        int usado = total * mod;

        int dx = Desplazamiento(el.Alineacion, largo, usado);
        int ox = cara ? x + (w - ancho) / 2 : x + dx;
        // When rotated, the alignment offset moves the code along the vertical axis instead of the
        // horizontal one.
        int oy = cara ? y + (h - largo) / 2 + dx : y;

        // Only the first 12 digits are sent. The 13th was already checked by EsEan13Valido.
        string sd = ean ? dato[..12] : dato;
        f.Barras(ox, oy, rot, mod, alto, el.MostrarTextoCodigo, ean, sd);
    }

    /// <summary>
    /// Cuántos puntos se corre un código dentro de su recuadro según su alineación.
    /// Cero salvo en Centro y Derecha; nunca es negativo.
    /// </summary>
    static int Desplazamiento(EtiquetaAlineacion a, int disponible, int usado) => a switch
    {
        EtiquetaAlineacion.Izquierda => 0,
        EtiquetaAlineacion.Centro => Math.Max(0, (disponible - usado) / 2),
        EtiquetaAlineacion.Derecha => Math.Max(0, disponible - usado),
        _ => 0,
    };

    /// <summary>
    /// Los módulos que ocupa un Code 128: 11 por carácter, contando el arranque, el
    /// chequeo y el stop, y 2 del remate. Con cuatro dígitos o más se cuentan dos
    /// dígitos por carácter.
    /// </summary>
    public static int Modulos128(string s)
    {
        s ??= string.Empty;
        // +3 arranque, chequeo y stop; +2 el remate.
        int caracteres = (s.Length >= 4 && s.All(char.IsAsciiDigit) ? (s.Length + 1) / 2 : s.Length) + 3;
        return caracteres * 11 + 2;
    }

    /// <summary>
    /// Los módulos por lado de un QR de nivel Q en modo octeto, de la versión 1 a la 20.
    /// <paramref name="bytes"/> es lo que se va a grabar en UTF-8. Lo que no cabe en la
    /// versión 20 se cuenta como 177.
    /// </summary>
    public static int ModulosQr(int bytes)
    {
        for (int l = 0; l < CapacidadQ.Length; l++)
            if (bytes <= CapacidadQ[l]) return 17 + 4 * (l + 1);
        return 177;
    }

    static readonly int[] CapacidadQ =
    {
        11, 20, 32, 46, 60, 74, 86, 108, 130, 151, 177, 203, 241, 258, 292, 322, 364, 394, 442, 482,
    };

    static string Corto(string s) => s.Length > 30 ? s[..30] + "…" : s;

    // ---- escapes ----

    /// <summary>
    /// Un dato para un ^FD con ^FH_: ^, ~ y _ van como '_' y su código hex y los
    /// caracteres de control se quitan, para que un dato no pueda cerrar el formato.
    /// </summary>
    public static string EscaparZpl(string s)
    {
        // Null is treated as an empty string.
        var sb = new StringBuilder((s ?? string.Empty).Length);
        foreach (var c in s ?? string.Empty)
        {
            // Under ^FH_ the underscore starts a hex escape, so a literal '_' has to be escaped
            // too.
            if (c == '^') sb.Append("_5E");
            else if (c == '~') sb.Append("_7E");
            else if (c == '_') sb.Append("_5F");
            else if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Un dato para metérselo entre comillas a un comando de EPL.</summary>
    public static string EscaparEpl(string s)
    {
        var sb = new StringBuilder((s ?? string.Empty).Length);
        foreach (var c in s ?? string.Empty)
        {
            // A quote or backslash in the data would otherwise end or alter the quoted EPL field.
            if (c is '"' or '\\') sb.Append('\\').Append(c);
            else if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    // ---- el formato que se va llenando: EPL o ZPL ----

    sealed class Formato
    {
        readonly Stream _s;
        readonly bool _zpl;
        readonly List<string> _avisos;

        public Formato(Stream s, bool zpl, List<string> avisos)
        {
            _s = s;
            _zpl = zpl;
            _avisos = avisos;
        }

        /// <summary>Agrega un aviso, sin repetirlo.</summary>
        public void Avisar(string aviso)
        {
            // The same message coming from many labels is shown only once.
            if (!_avisos.Contains(aviso)) _avisos.Add(aviso);
        }

        void T(string texto)
        {
            // The encoding must match what the format declares: UTF-8 for ZPL (^CI28) and Latin-1
            // for EPL.
            var bytes = (_zpl ? Utf8 : Latin1).GetBytes(texto);
            _s.Write(bytes, 0, bytes.Length);
        }

        public void Abrir(int ancho, int alto, int separacion)
        {
            if (_zpl) T($"^XA\n^CI28\n^PW{ancho}\n^LL{alto}\n^LH0,0\n");
            else T($"\nN\nq{ancho}\nQ{alto},{separacion}\n");
        }

        public void Cerrar(int copias)
        {
            if (_zpl) T($"^PQ{copias}\n^XZ\n");
            else T($"P{copias}\n");
        }

        /// <summary>
        /// Un rectángulo hueco de t puntos de grueso. ZPL lo hace con ^GB; en EPL una línea
        /// va con LO y un recuadro con X.
        /// </summary>
        public void Caja(int x, int y, int w, int h, int t)
        {
            if (_zpl)
            {
                T($"^FO{x},{y}^GB{w},{h},{t}^FS\n");
                return;
            }
            // A box whose height equals its thickness is sent as a horizontal line, and one whose
            // width equals its thickness as a vertical line. Only real rectangles use X.
            if (h == t) T($"LO{x},{y},{w},{t}\n");
            else if (w == t) T($"LO{x},{y},{t},{h}\n");
            else T($"X{x},{y},{t},{x + w},{y + h}\n");
        }

        public void Barras(int x, int y, int rot, int mod, int alto, bool texto, bool ean, string dato)
        {
            if (_zpl)
            {
                string o = OrientacionZpl(rot);
                string t = texto ? "Y" : "N";
                string code = ean ? $"^BE{o},{alto},{t},N" : $"^BC{o},{alto},{t},N,N,A";
                T($"^FO{x},{y}^BY{mod}{code}^FH_^FD{EscaparZpl(dato)}^FS\n");
                return;
            }
            string ri = ean ? "E30" : "1";
            // EPL takes rotation as 0..3 rather than degrees.
            T($"B{x},{y},{rot / 90},{ri},{mod},{mod},{alto},{(texto ? "B" : "N")},\"{EscaparEpl(dato)}\"\n");
        }

        public void Qr(int x, int y, int rot, int mag, string dato)
        {
            if (_zpl)
            {
                T($"^FO{x},{y}^BQ{OrientacionZpl(rot)},2,{mag}^FH_^FDQA,{EscaparZpl(dato)}^FS\n");
                return;
            }
            T($"b{x},{y},Q,m2,s{mag},eQ,\"{EscaparEpl(dato)}\"\n");
        }

        public void Grafico(int x, int y, EtiquetaMapaBits m)
        {
            if (_zpl)
            {
                // ^GFA: los bits en hexadecimal, sin compresión.
                var sb = new StringBuilder(m.Datos.Length * 2);
                foreach (var b in m.Datos) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                // The byte count is given twice because the data is uncompressed, so the total and
                // the field size are the same.
                T($"^FO{x},{y}^GFA,{m.Datos.Length},{m.Datos.Length},{m.BytesPorFila},{sb}^FS\n");
                return;
            }
            // En GW de EPL un bit 0 es negro: se invierte.
            T($"GW{x},{y},{m.BytesPorFila},{m.Alto},");
            // The inverted bits are written raw, not through T, because passing arbitrary byte
            // values through a text encoding would change them.
            var bits = new byte[m.Datos.Length];
            for (int i = 0; i < bits.Length; i++) bits[i] = (byte)~m.Datos[i];
            _s.Write(bits, 0, bits.Length);
            T("\n");
        }

        static string OrientacionZpl(int rot) => rot switch
        {
            90 => "R", 180 => "I", 270 => "B", _ => "N",
        };
    }
}
