namespace IxriZo.Core.Impresion;

using System.Globalization;
using System.Text;

/// <summary>
/// Arma la hoja de lista de surtido de una orden de traspaso: la que acompaña a la orden mientras se
/// camina la bodega, se baja la mercancía del anaquel y se marca cada renglón. No mueve mercancía: el
/// traspaso se genera al presionar Surtir.
/// </summary>
/// <remarks>
/// La misma lista sale de dos formas con las mismas cifras: como renglones de texto plano
/// (<see cref="Armar"/>) y como papel estructurado (<see cref="Estructurado"/>).
/// </remarks>
public static class ListaSurtido
{
    /// <summary>Ubicación de quien todavía no se le capturó en la ruta de su bodega.</summary>
    public const string TextoSinUbicacion = "(sin ubicacion)";

    public const string Casilla = "[ ] ";

    /// <summary>Ancho mínimo de la hoja de texto, en columnas.</summary>
    public const int ColumnasMinimas = 20;

    private static readonly CultureInfo Cultura = CultureInfo.InvariantCulture;

    /// <summary>Una cantidad para la hoja: tres decimales y ningún cero de sobra. Cinco piezas salen
    /// «5» y una fracción sale «2.5».</summary>
    public static string Cantidad(decimal c)
    {
        // Rounds half away from zero before formatting, so 2.0005 prints "2.001" and 2.0004 prints
        // "2". The "0.###" pattern drops trailing zeros, so 5.000 prints "5".
        string s = Math.Round(c, 3, MidpointRounding.AwayFromZero).ToString("0.###", Cultura);
        // Guards the empty result of the format, so the sheet never shows a blank quantity.
        return s.Length == 0 ? "0" : s;
    }

    /// <summary>Parte un texto en renglones de a lo más <paramref name="ancho"/> columnas. Una palabra
    /// más larga que el ancho se corta en pedazos; un texto vacío o sin contenido no produce ningún
    /// renglón.</summary>
    public static IReadOnlyList<string> Envolver(string texto, int ancho)
    {
        List<string> linea = new();
        string t = (texto ?? string.Empty).Trim();
        if (t.Length == 0) return linea;
        // A width below one is raised to one, so the cutting loop always advances and never spins
        // on a zero-length slice.
        if (ancho < 1) ancho = 1;
        StringBuilder cur = new();
        foreach (string pal in t.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string rest = pal;
            // A word longer than the width is flushed onto lines of its own, each exactly ancho
            // wide. Only its tail joins the running line. With width 4, "ABCDEFGHIJ" gives "ABCD",
            // "EFGH" and keeps "IJ".
            while (rest.Length > ancho)
            {
                // Whatever is pending goes out first, so words keep their order around a cut word.
                if (cur.Length > 0) { linea.Add(cur.ToString()); cur.Clear(); }
                linea.Add(rest[..ancho]);
                rest = rest[ancho..];
            }
            if (cur.Length == 0) cur.Append(rest);
            else if (cur.Length + 1 + rest.Length <= ancho) cur.Append(' ').Append(rest);
            else { linea.Add(cur.ToString()); cur.Clear(); cur.Append(rest); }
        }
        if (cur.Length > 0) linea.Add(cur.ToString());
        return linea;
    }

    /// <summary>Un renglón del pedido a su <b>forma impresa</b>: la casilla con la ubicación y la
    /// cantidad que se manda, debajo la clave y la descripción, y la marca de falta o de corto cuando
    /// la hay.</summary>
    public static IReadOnlyList<string> Renglon(LineaSurtido l, int columnas)
    {
        // Below the minimum the layout would leave no room for the quantity and the four-column
        // indent, so narrow sheets are widened instead.
        if (columnas < ColumnasMinimas) columnas = ColumnasMinimas;
        List<string> r = new();
        string ubi = l.SinUbicacion ? TextoSinUbicacion : l.Ubicacion;
        string manda = Cantidad(l.Manda);
        string casilla = Casilla + ubi;
        // Location and quantity share one line only when at least one space separates them. For
        // example, with 20 columns, "[ ] A-01" and "5" give "[ ] A-01" padded to 19 plus "5".
        if (casilla.Length + 1 + manda.Length <= columnas)
            r.Add(casilla.PadRight(columnas - manda.Length) + manda);
        else
        {
            // El punto demasiado largo no se corta por la mitad de la columna de la cantidad: se parte
            // en renglones del ancho de la hoja y la columna queda al margen derecho.
            foreach (string pt in Envolver(casilla, columnas))
                r.Add(pt);
            // The quantity is right-aligned on its own line, so it stays in the same column as on
            // the short rows.
            r.Add(manda.PadLeft(columnas));
        }
        // A missing code leaves just the description, and a missing description leaves just the
        // code. Two spaces separate them when both are present. The same rule is repeated in
        // Estructurado so both outputs match.
        string cuerpo = string.IsNullOrEmpty(l.Clave) ? l.Descripcion
                      : (l.Descripcion.Length == 0 ? l.Clave : l.Clave + "  " + l.Descripcion);
        // Body and notes are wrapped four columns narrower to make room for the four-space indent.
        int tope = columnas - 4;
        foreach (string pt in Envolver(cuerpo, tope))
            r.Add("    " + pt);
        // El renglón que sale corto o sin nada se marca aparte a renglón completo, para el que revisa la
        // hoja contra el anaquel.
        if (l.SinNada && l.Pedido > 0)
            foreach (string pt in Envolver("! NO HAY - se pidieron " + Cantidad(l.Pedido), tope))
                r.Add("    " + pt);
        else if (l.Corto)
            foreach (string pt in Envolver("! SALE CORTO - faltan " + Cantidad(l.Pedido - l.Manda) + " de " + Cantidad(l.Pedido), tope))
                r.Add("    " + pt);
        return r;
    }

    /// <summary>Cuántos renglones de la lista no tienen ubicación capturada en la ruta de su almacén.
    /// Son los que hay que salir a buscar a mano: se cuentan para que la hoja los nombre.</summary>
    public static int CuantosSinUbicacion(IEnumerable<LineaSurtido> lineas)
    {
        int n = 0;
        foreach (LineaSurtido l in lineas ?? Array.Empty<LineaSurtido>())
            if (l.SinUbicacion) n++;
        return n;
    }

    public static IReadOnlyList<string> Armar(DatosListaSurtido d)
    {
        List<string> r = new();
        if (d == null) return r;
        // Same widening as in Renglon, so separators and wrapped text share one width.
        int cols = d.Columnas < ColumnasMinimas ? ColumnasMinimas : d.Columnas;
        void L(string texto)
        {
            // Text that fits is added as is, keeping inner spacing that Envolver would collapse.
            if (texto.Length <= cols) { r.Add(texto); return; }
            foreach (string pt in Envolver(texto, cols))
                r.Add(pt);
        }
        IReadOnlyList<LineaSurtido> lineas = d.Lineas ?? Array.Empty<LineaSurtido>();

        L(string.IsNullOrWhiteSpace(d.Titulo) ? "LISTA DE SURTIDO" : d.Titulo.Trim());
        // Folio takes precedence, and the order number is printed only when there is no folio.
        // Estructurado applies the same rule.
        if (!string.IsNullOrWhiteSpace(d.Folio)) L("Documento: " + d.Folio.Trim());
        else if (d.IdOrden > 0) L("Orden: " + d.IdOrden.ToString(Cultura));
        // A default DateTime means no date was given, so the line is left out.
        if (d.Fecha != default) L("Fecha: " + FormatoFechaDocumento.FechaHora(d.Fecha));
        if (!string.IsNullOrWhiteSpace(d.AlmacenSurte)) L("Surte: " + d.AlmacenSurte.Trim());
        if (!string.IsNullOrWhiteSpace(d.AlmacenPide)) L("Para: " + d.AlmacenPide.Trim());
        if (!string.IsNullOrWhiteSpace(d.Usuario)) L("Imprimio: " + d.Usuario.Trim());

        r.Add(new string('-', cols));
        L(d.PorRecorrido
            ? "En el orden en que se camina la bodega."
            : "En el orden en que se pidio.");
        r.Add(new string('-', cols));

        decimal unidadesSurtidas = 0m;
        int cortos = 0, faltas = 0;
        foreach (LineaSurtido l in lineas)
        {
            foreach (string pt in Renglon(l, cols))
                r.Add(pt);
            // Negative quantities are not added, so the unit total never goes down.
            unidadesSurtidas += l.Manda > 0m ? l.Manda : 0m;
            // Counted with the same precedence as the marks in Renglon, so the footer totals agree
            // with the flags printed on each line.
            if (l.SinNada && l.Pedido > 0) faltas++;
            else if (l.Corto) cortos++;
        }
        if (lineas.Count == 0)
            L("Esta orden no tiene nada pendiente por surtir.");

        r.Add(new string('-', cols));
        L("Renglones: " + lineas.Count.ToString(Cultura));
        L("Unidades:  " + Cantidad(unidadesSurtidas));
        if (faltas > 0)
            L(faltas.ToString(Cultura) + " renglon(es) NO se pueden surtir por falta de existencia. Eso se arregla comprando.");
        if (cortos > 0)
            L(cortos.ToString(Cultura) + " renglon(es) salen CORTOS.");
        int sinUbi = CuantosSinUbicacion(lineas);
        if (sinUbi > 0)
            L(sinUbi.ToString(Cultura) + " renglon(es) no tienen ubicacion capturada: hay que buscarlos a mano. Se les captura su rack en Inventarios -> Ubicaciones del almacen.");
        r.Add(new string('-', cols));
        L("Esta hoja NO mueve mercancia: es la lista para bajarla del anaquel. El traspaso se genera al presionar Surtir.");
        return r;
    }

    /// <summary>La misma hoja a <b>datos</b>, para el papel estructurado. Cada renglón lleva las
    /// columnas crudas, para que una tabla lo ordene y la ubicación viaje entera, y el motivo por el
    /// que el renglón salió corto o sin nada va aparte, resaltado.</summary>
    public static PapelEstructurado Estructurado(DatosListaSurtido d)
    {
        // Unlike Armar, which returns an empty sheet for null, this throws.
        if (d is null) throw new ArgumentNullException(nameof(d));
        IReadOnlyList<LineaSurtido> lineas = d.Lineas ?? Array.Empty<LineaSurtido>();
        List<RenglonPapel> renglones = new();
        decimal unidades = 0m;
        int cortos = 0, incompletos = 0;
        foreach (LineaSurtido l in lineas)
        {
            // Same placeholder as TextoSinUbicacion but with an accent, because the structured
            // page is not limited to plain text.
            string ubi = l.SinUbicacion ? "(sin ubicación)" : l.Ubicacion;
            string manda = Cantidad(l.Manda);
            string cuerpo = string.IsNullOrEmpty(l.Clave) ? l.Descripcion
                          : (l.Descripcion.Length == 0 ? l.Clave : l.Clave + "  " + l.Descripcion);
            string nota = string.Empty;
            if (l.SinNada && l.Pedido > 0)
            {
                nota = "NO HAY: se pidieron " + Cantidad(l.Pedido);
                incompletos++;
            }
            else if (l.Corto)
            {
                nota = "SALE CORTO: faltan " + Cantidad(l.Pedido - l.Manda) + " de " + Cantidad(l.Pedido);
                cortos++;
            }
            unidades += l.Manda > 0m ? l.Manda : 0m;
            LineaRollo[] detalle =
            {
                new(Casilla + ubi, manda, Negrita: true),
                new(cuerpo, Sangria: 2),
            };
            // The first column is left empty for the checkbox column "Listo". The last two
            // arguments carry the note and whether to highlight it, which happens only when a note
            // exists.
            renglones.Add(new RenglonPapel(new[] { string.Empty, ubi, l.Clave, l.Descripcion, manda }, detalle, 0, false, nota, nota.Length > 0));
        }

        List<BloquePapel> bloques = new()
        {
            new NotaPapel
            {
                Texto = d.PorRecorrido ? "En el orden en que se camina la bodega." : "En el orden en que se pidió.",
                Estilo = EstiloNota.Tenue,
            },
            new TablaPapel
            {
                Columnas = new[]
                {
                    new ColumnaPapel("Listo", 45, Casilla: true),
                    new ColumnaPapel("Ubicación", 120),
                    new ColumnaPapel("Clave", 110),
                    new ColumnaPapel("Artículo", 395, Crece: true),
                    new ColumnaPapel("Se manda", 100, Derecha: true),
                },
                Renglones = renglones,
                SiVacia = "Esta orden no tiene nada pendiente por surtir.",
            },
            new ParesPapel
            {
                Pares = new[]
                {
                    new ParPapel("Renglones", lineas.Count.ToString(Cultura)),
                    new ParPapel("Unidades", Cantidad(unidades), Fuerte: true),
                },
            },
        };
        if (incompletos > 0)
            bloques.Add(new NotaPapel
            {
                Texto = incompletos.ToString(Cultura) + " renglón(es) NO se pueden surtir por falta de existencia. Eso se arregla comprando.",
                Estilo = EstiloNota.Alerta,
            });
        if (cortos > 0)
            bloques.Add(new NotaPapel
            {
                Texto = cortos.ToString(Cultura) + " renglón(es) salen CORTOS.",
                Estilo = EstiloNota.Alerta,
            });
        int sinUbi = CuantosSinUbicacion(lineas);
        if (sinUbi > 0)
            bloques.Add(new NotaPapel
            {
                Texto = sinUbi.ToString(Cultura) + " renglón(es) no tienen ubicación capturada: hay que buscarlos a mano. Se les captura su rack en Inventarios → Ubicaciones del almacén.",
                Estilo = EstiloNota.Alerta,
            });
        bloques.Add(new NotaPapel
        {
            Texto = "Esta hoja NO mueve mercancía: es la lista para bajarla del anaquel. El traspaso se genera al presionar Surtir.",
            Estilo = EstiloNota.Tenue,
        });

        // The label follows the same choice as Folio, so "Documento" appears only next to a real
        // folio.
        bool conFolio = !string.IsNullOrWhiteSpace(d.Folio);
        return new PapelEstructurado
        {
            Titulo = string.IsNullOrWhiteSpace(d.Titulo) ? "LISTA DE SURTIDO" : d.Titulo.Trim(),
            Folio = conFolio ? d.Folio.Trim() : (d.IdOrden > 0 ? d.IdOrden.ToString(Cultura) : string.Empty),
            RotuloFolio = conFolio ? "Documento" : "Orden",
            Campos = new[]
            {
                new CampoPapel("Fecha", d.Fecha != default ? FormatoFechaDocumento.FechaHora(d.Fecha) : string.Empty),
                new CampoPapel("Surte", (d.AlmacenSurte ?? string.Empty).Trim()),
                new CampoPapel("Para", (d.AlmacenPide ?? string.Empty).Trim()),
                new CampoPapel("Imprimió", (d.Usuario ?? string.Empty).Trim()),
            },
            Bloques = bloques,
            ConFirmaProducto = false,
        };
    }
}
