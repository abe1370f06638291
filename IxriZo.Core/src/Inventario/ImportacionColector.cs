using System.Globalization;
using System.Text;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Una línea leída del archivo del colector, todavía sin saber si el código existe en el catálogo.
/// </summary>
/// <param name="Encabezado">
/// Las columnas de la primera línea, uniéndolas con " / "; <c>null</c> si el archivo no traía
/// fila de encabezado. Se conserva intacto —sin minúsculas ni acentos— para mostrarlo tal cual.
/// </param>
/// <param name="Columnas">
/// Cómo se leyó cada columna —clave, cantidad, costo y detalle—, en lenguaje de persona y con el
/// nombre del encabezado cuando lo hay ("por encabezado: «Código del artículo» = clave…").
/// </param>
public readonly record struct LecturaColector(
    IReadOnlyList<RenglonColector> Renglones,
    IReadOnlyList<RechazoColector> Rechazos,
    string? Encabezado = null,
    string? Columnas = null)
{
    /// <summary>Renglones del archivo que no se pudieron leer.</summary>
    public int Descartadas => Rechazos.Count;

    /// <summary>Renglones que traen costo propio en el archivo.</summary>
    public int ConCosto => Renglones.Count(r => r.Costo.HasValue);

    /// <summary>Hay al menos un renglón con costo propio.</summary>
    public bool TraeCosto => ConCosto > 0;

    /// <summary>Renglones con detalle (color, talla, lote).</summary>
    public int ConDetalle => Renglones.Count(r => !string.IsNullOrWhiteSpace(r.Detalle));

    /// <summary>
    /// Hay al menos un renglón con detalle: la pregunta «¿el archivo trae talla, color o lote?»,
    /// igual que <see cref="TraeCosto"/> hace con el costo.
    /// </summary>
    public bool TraeDetalle => ConDetalle > 0;
}

/// <summary>
/// Importación del archivo plano del colector: un renglón por artículo, con su cantidad.
///
/// Este paso es sólo la primera mitad: leer el archivo. Saber si el código existe en el catálogo, en
/// qué presentación y bajo qué control —lote, talla o por rollo— es de la base, y se resuelve después
/// en <see cref="PlanImportacionMovimiento"/>.
/// </summary>
public static class ImportacionColector
{
    /// <summary>Aviso para un archivo con tercera columna (costo) en un movimiento que no la usa.</summary>
    public const string AvisoTerceraColumnaIgnorada = "El archivo trae una tercera columna (costo) que este movimiento no usa. Si sus cantidades llevan coma decimal, sepárelas con tabulador o punto y coma: con la coma como separador de columna, «12,5» son DOS columnas (12 y 5).";

    // Separadores de celda, en el orden en que se prueban: tabulador, punto y coma, barra vertical
    // y, al final, coma.
    private static readonly char[] Separadores = ['\t', ';', '|', ','];

    // Nombres de encabezado que se reconocen en vez de adivinar. Van ya pasados por Normalizar
    // (minúsculas, sin acentos ni signos ni espacios), así que es "clavedelarticulo" y no
    // "Clave del artículo".
    private static readonly string[] NombresClave =
    [
        "clave", "codigo", "cod", "sku", "articulo", "producto", "codigobarras",
        "codigodebarras",
        "ean", "upc", "claveart", "clavearticulo", "claveproducto", "codart",
        "codarticulo", "codproducto", "cveart", "cve", "cvearticulo", "clavedelarticulo"
    ];
    private static readonly string[] NombresCantidad =
    [
        "cantidad", "cant", "cantidadrecibida", "cantrecibida", "qty", "quantity", "piezas", "pzas", "pza",
        "unidades", "unid", "cantidadcomprada", "cantcomprada"
    ];
    private static readonly string[] NombresLote =
        ["lote", "lotes", "nolote", "numerolote", "numlote", "nlote", "batch", "lot", "caducidad", "pedimento"];
    private static readonly string[] NombresTalla =
        ["talla", "tallas", "size", "medida", "numero", "num"];
    private static readonly string[] NombresCosto =
        ["costo", "cost", "costounitario", "costounit", "costou", "unitcost", "costocompra",
         "costodecompra", "costoneto", "costoproveedor", "preciocompra", "preciodecompra"];
    private static readonly string[] NombresPrecio =
        ["precio", "preciounitario", "preciounit", "precioun", "pu"];

    /// <summary>
    /// Lo que el plan dice de una columna del archivo: por encabezado o por posición, y con qué
    /// nombre se reconoció.
    /// </summary>
    private sealed class Mapa
    {
        /// <summary>El mapa posicional por defecto —clave, cantidad, costo/precio y detalle en las columnas 1–4—, reutilizado sin nueva instancia por cada archivo sin reconocer.</summary>
        public static readonly Mapa Posicional = new();
        /// <summary>Columna de la clave en los renglones (base cero), por el encabezado cuando hay uno.</summary>
        public int IClave { get; private init; }
        /// <summary>Columna de la cantidad (base cero).</summary>
        public int ICantidad { get; private init; } = 1;
        /// <summary>Columna del costo o precio (base cero); <c>-1</c> si no trae.</summary>
        public int ICosto { get; private init; } = -1;
        /// <summary>Columna del detalle —lote o talla (base cero); <c>-1</c> si no trae.</summary>
        public int IDetalle { get; private init; } = -1;
        /// <summary>Si el mapa se aprendió del encabezado del archivo, no se adivinó por posición.</summary>
        public bool PorEncabezado { get; private init; }

        /// <summary>
        /// These are the header cells in their original spelling, used only to echo back to the
        /// user.
        /// </summary>
        private IReadOnlyList<string> _nombres = Array.Empty<string>();

        /// <summary>Aprende el mapa del encabezado; sin clave y cantidad en columnas distintas, se queda el posicional.</summary>
        public static Mapa DesdeEncabezado(List<string> partes)
        {
            // Names are matched after normalizing, so "Código del artículo" and
            // "CODIGO-DEL-ARTICULO" both become "codigodelarticulo".
            List<string> norm = partes.Select(Normalizar).ToList();
            int clave = Buscar(norm, NombresClave);
            int cantidad = Buscar(norm, NombresCantidad);
            int costo = Buscar(norm, NombresCosto);
            if (costo < 0) costo = Buscar(norm, NombresPrecio);
            // A cost name found on the same column as the key or the quantity is dropped, so one
            // cell is never read as two fields.
            if (costo == clave || costo == cantidad) costo = -1;
            int detalle = Buscar(norm, NombresLote);
            if (detalle < 0) detalle = Buscar(norm, NombresTalla);
            // The detail column likewise may not reuse the key, quantity or cost column.
            if (detalle == clave || detalle == cantidad || detalle == costo) detalle = -1;
            // Without both a key and a quantity on distinct columns, the header says too little.
            // The shared positional map is used instead, and the header text is still reported as
            // unrecognized.
            if (clave < 0 || cantidad < 0 || clave == cantidad) return Posicional;
            return new Mapa { IClave = clave, ICantidad = cantidad, ICosto = costo, IDetalle = detalle, PorEncabezado = true, _nombres = partes };
        }

        /// <summary>Cómo se leyeron las columnas, para mostrárselo al gerente: por encabezado o por posición, y con qué nombre.</summary>
        public string Describir(string? encabezado)
        {
            if (PorEncabezado)
            {
                string texto =
                    $"por encabezado: «{_nombres[IClave]}» = clave, «{_nombres[ICantidad]}» = cantidad";
                texto += ICosto >= 0 ? $", «{_nombres[ICosto]}» = costo" : ", sin columna de costo";
                texto += IDetalle >= 0 ? $", «{_nombres[IDetalle]}» = lote/talla" : "";
                // Key and quantity are always mapped, which is where the two comes from. Any
                // header cells beyond the mapped ones are reported as ignored.
                int usadas = 2 + (ICosto >= 0 ? 1 : 0) + (IDetalle >= 0 ? 1 : 0);
                if (_nombres.Count > usadas) texto += "; las demás columnas se ignoran";
                return texto;
            }
            if (encabezado is not null)
                return $"el encabezado «{encabezado}» no se reconoció: se leyó por posición (clave, cantidad, costo y lote/talla)";
            return "por posición: clave, cantidad, costo y lote/talla (los dos últimos, opcionales)";
        }

        private static int Buscar(List<string> norm, string[] nombres)
        {
            for (int i = 0; i < norm.Count; i++)
                if (Array.IndexOf(nombres, norm[i]) >= 0) return i;
            return -1;
        }
    }

    /// <summary>
    /// Lee el texto del archivo y le da a cada renglón su forma.
    ///
    /// No necesita saber si la clave existe ni qué control maneja: eso es de la base. Aquí sólo se
    /// separa el renglón y se toma la cantidad, para que <c>IxriZo.Core</c> siga sin tocar SQL.
    ///
    /// <para><b>Clave y cantidad</b>: por nombre de encabezado cuando el archivo lo trae, y si no por
    /// posición: primera columna la clave, segunda la cantidad. El mapa del encabezado sólo se
    /// aplica si hay clave y cantidad en columnas distintas.</para>
    ///
    /// <para><b>Separador</b>: tabulador, punto y coma, barra vertical o coma.</para>
    ///
    /// <para><b>Tercera columna</b>: costo unitario; <b>cuarta</b>: lote o talla. Ambas opcionales:
    /// sin ellas el renglón se lee con el costo y el detalle vacíos.</para>
    /// </summary>
    public static LecturaColector Leer(IEnumerable<string> lineas)
    {
        var aceptados = new List<RenglonColector>();
        var descartados = new List<RechazoColector>();
        string? encabezado = null;
        Mapa mapa = Mapa.Posicional;
        bool cabecera = true;
        int n = 0;

        // A null sequence reads as an empty file, and a null line counts as a blank one. Both
        // still advance the line number.
        foreach (string crudo in lineas ?? Array.Empty<string>())
        {
            // The number is counted before blank lines are skipped, so rejection messages give the
            // physical line in the file.
            n++;
            string linea = (crudo ?? string.Empty).Trim();
            // Un archivo UTF-8 con BOM trae un carácter invisible al principio; sin quitarlo,
            // el encabezado no se reconocería.
            if (n == 1 && linea.Length > 0 && linea[0] == '\uFEFF') linea = linea[1..].Trim();
            if (linea.Length == 0) continue;

            var (partes, separacion) = Partir(linea);
            if (cabecera)
            {
                cabecera = false;
                // Only the first non-blank line can be a header. A header-like row anywhere later
                // is parsed as data and rejected on its quantity.
                if (partes is not null && EsEncabezado(partes))
                {
                    encabezado = string.Join(" / ", partes);
                    mapa = Mapa.DesdeEncabezado(partes);
                    continue;
                }
            }
            // A line that could not be split is still allowed to be the header check's first line.
            // Here it becomes a rejection carrying the splitter's reason.
            if (partes is null)
            {
                descartados.Add(new RechazoColector(n, linea, separacion));
                continue;
            }
            var (renglon, razon) = Interpretar(n, partes, mapa);
            if (razon is not null) descartados.Add(new RechazoColector(n, linea, razon));
            else aceptados.Add(renglon);
        }
        return new LecturaColector(aceptados, descartados, encabezado, mapa.Describir(encabezado));
    }

    // Una fila de encabezado: al menos dos columnas y letras en la segunda, donde iría la cantidad.
    private static bool EsEncabezado(List<string> partes) =>
        partes.Count >= 2 && partes[1].Any(char.IsLetter);

    private static string Normalizar(string texto)
    {
        var sb = new StringBuilder();
        foreach (char c in (texto ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            // After decomposition, accents become separate marks that are skipped here. "Código"
            // becomes "codigo".
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Spaces, punctuation and symbols are dropped, so "Cod. Art" matches "codart".
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Interpreta las celdas de un renglón según el mapa: clave, cantidad, costo y detalle, o la
    /// razón por la que el renglón no se puede leer.
    /// </summary>
    private static (RenglonColector Renglon, string? Razon) Interpretar(int n, List<string> partes, Mapa mapa)
    {
        // Sin un encabezado que diga cómo vienen las columnas, más de cuatro no se pueden leer por
        // posición. Con encabezado, las de más se ignoran.
        if (!mapa.PorEncabezado && partes.Count > 4)
            return (default,
                $"La línea trae {partes.Count} columnas y sin un encabezado que las " +
                "nombre no se sabe cuál es cuál: se esperan clave, cantidad, costo y lote/talla, o un encabezado con esos nombres.");
        // With a header, the quantity column may lie beyond a short row. Without one, the quantity
        // is always column 2, so only a lone key reaches this point.
        if (mapa.ICantidad >= partes.Count)
            return (default, mapa.PorEncabezado
                ? $"Falta la cantidad: la línea trae {partes.Count} columna(s) y el encabezado la " +
                  $"pone en la {mapa.ICantidad + 1}."
                : "Falta la cantidad: la línea trae la clave y nada más.");
        string clave = mapa.IClave < partes.Count ? partes[mapa.IClave] : string.Empty;
        if (clave.Length == 0) return (default, "La clave viene vacía: no hay a qué artículo aplicarle la cantidad.");
        var (cantidad, razon) = Cantidad(partes[mapa.ICantidad]);
        if (razon is not null) return (default, razon);

        // Por encabezado, la columna de costo y la de detalle las nombra el encabezado; sin él,
        // el costo va en la tercera columna y el detalle en la cuarta.
        decimal? costo = null;
        // Positionally, the third column is the cost and the fourth the detail, used only if the
        // row actually has them.
        int i = mapa.PorEncabezado ? mapa.ICosto : (partes.Count >= 3 ? 2 : -1);
        if (i >= 0 && i < partes.Count)
        {
            var (c, falla) = Costo(partes[i]);
            if (falla is not null) return (default, falla);
            costo = c;
        }

        int d = mapa.PorEncabezado ? mapa.IDetalle : (partes.Count >= 4 ? 3 : -1);
        string? detalle = null;
        if (d >= 0 && d < partes.Count)
        {
            string lote = partes[d].Trim();
            if (lote.Length > 0) detalle = lote;
        }
        return (new RenglonColector(n, clave, cantidad, costo, detalle), null);
    }

    private static (List<string>? Partes, string? Falla) Partir(string linea)
    {
        string? falla = null;
        // Separators are tried in order, and the first one that yields two or more cells decides.
        // "A;1,5" splits on ';' into "A" and "1,5" before the comma is ever tried.
        foreach (char sep in Separadores)
        {
            if (linea.IndexOf(sep) < 0) continue;
            // Comillas soportadas: CSV de Excel las usa cuando la clave lleva el separador.
            var partes = PartirConComillas(linea, sep);
            // Separadores al final sin nada detrás: artefacto de exportar, no una segunda columna.
            while (partes.Count > 0 && partes[^1].Length == 0) partes.RemoveAt(partes.Count - 1);
            if (partes.Count >= 2) return (partes, null);
            // A lone key followed only by a separator is remembered as a missing quantity. The
            // other separators are still tried before giving up.
            if (partes.Count == 1 && partes[0].Length > 0) falla = "Falta la cantidad: la línea trae la clave y nada más.";
        }
        return (null, falla ?? "No se pudo separar la clave de la cantidad. Se esperan de DOS a CUATRO columnas —clave, cantidad, costo y lote/talla— separadas por tabulador, punto y coma, barra vertical o coma.");
    }

    private static List<string> PartirConComillas(string linea, char sep)
    {
        var partes = new List<string>();
        int i = 0, n = linea.Length;
        while (true)
        {
            int inicio = i;
            while (i < n && linea[i] == ' ') i++;
            // A quoted cell may contain the separator. Two quotes in a row stand for one quote,
            // and any text between the closing quote and the next separator is discarded.
            if (i < n && linea[i] == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < n)
                {
                    if (linea[i] == '"')
                    {
                        if (i + 1 < n && linea[i + 1] == '"') { sb.Append('"'); i += 2; }
                        else { i++; break; }
                    }
                    else sb.Append(linea[i++]);
                }
                while (i < n && linea[i] != sep) i++;
                partes.Add(sb.ToString().Trim());
            }
            else
            {
                int fin = linea.IndexOf(sep, i);
                if (fin < 0) fin = n;
                // An unquoted cell runs from the cell start to the next separator and is trimmed.
                // Leading spaces therefore never reach the value.
                partes.Add(linea[inicio..fin].Trim());
                i = fin;
            }
            if (i >= n) break;
            i++; // cruza el separador: si la línea termina en él, queda una celda vacía
            // A trailing separator leaves an empty final cell. Partir then removes it.
            if (i >= n) { partes.Add(string.Empty); break; }
        }
        return partes;
    }

    /// <summary>
    /// Cantidad de una línea. La cantidad negativa se acepta y el signo se conserva.
    /// </summary>
    /// <param name="texto">La celda cruda tal como la trae el archivo.</param>
    public static (decimal Cantidad, string? Falla) Cantidad(string texto) => Numero(texto, esCosto: false);

    /// <summary>
    /// Costo unitario. <c>null</c> si la línea no lo trae o es cero: es sin costo, no un renglón
    /// descartado. El costo negativo se rechaza.
    /// </summary>
    public static (decimal? Costo, string? Falla) Costo(string texto)
    {
        string s = (texto ?? string.Empty).Trim();
        if (s.Length == 0) return (null, null);
        // Only a cost may carry a leading '$'. A cell holding "$" alone is treated as having no
        // cost.
        if (s.StartsWith('$')) s = s[1..].Trim();
        if (s.Length == 0) return (null, null);
        var (valor, falla) = Numero(s, esCosto: true);
        if (falla is not null) return (null, falla);
        if (valor < 0)
            return (null, $"El costo «{texto.Trim()}» es negativo, y un costo negativo no existe. Si el renglón es una devolución o una bonificación, captúrelo a mano.");
        // A zero cost counts as "no cost", not as a free item. The plan then takes the cost from
        // another source.
        return (valor == 0 ? null : valor, null);
    }

    // Números de archivo: punto o coma como decimal. Si sólo aparece una separadora y hay tres
    // dígitos tras ella, es ambiguo —12,500 no es 12,5— y se rechaza en vez de adivinar.
    // Con punto y coma juntos, la última es la decimal y la otra el agrupador.
    private static (decimal Valor, string? Falla) Numero(string texto, bool esCosto)
    {
        string que = esCosto ? "un costo" : "una cantidad";
        string s = (texto ?? string.Empty).Trim();
        if (s.Length == 0) return (0m, esCosto ? "Costo vacío." : "Cantidad vacía.");
        bool negativo = s.StartsWith('-');
        if (negativo || s.StartsWith('+')) s = s[1..].Trim();
        if (s.Length == 0) return (0m, esCosto ? "Costo vacío." : "Cantidad vacía.");
        // Only digits and the two marks may remain once the sign is removed. Spaces, letters,
        // exponents and currency signs all reject the cell, so TryParse below never sees them.
        if (s.Any(c => !char.IsDigit(c) && c != '.' && c != ','))
            return (0m, $"«{texto.Trim()}» no es {que}: trae caracteres que no son números.");

        int puntos = s.Count(c => c == '.'), comas = s.Count(c => c == ',');
        string norm;
        // When both marks appear, the one that comes last is the decimal and the other is removed
        // as a grouping mark. "1.234,5" becomes 1234.5, and "1,234.5" becomes 1234.5 as well.
        if (puntos > 0 && comas > 0)
        {
            // La última separadora es la decimal; el agrupador se quita.
            int ultPunto = s.LastIndexOf('.');
            int ultComa = s.LastIndexOf(',');
            char dec = ultPunto > ultComa ? '.' : ',';
            char agrup = dec == '.' ? ',' : '.';
            norm = s.Replace(agrup.ToString(), string.Empty).Replace(dec, '.');
        }
        else if (puntos + comas == 0)
        {
            norm = s;
        }
        else
        {
            char sep = puntos > 0 ? '.' : ',';
            int total = puntos + comas;
            int ultimo = s.LastIndexOf(sep);
            string decs = s[(ultimo + 1)..];
            // With two or more of the same mark, it can only be thousands grouping. The first
            // group holds one to three digits and every later group holds exactly three.
            // "1,234,567" becomes 1234567, while "12.34.5" is rejected.
            if (total > 1)
            {
                // Con más de una separadora todas van en grupos de tres: «12.34.5» no es nada.
                string[] grupos = s.Split(sep);
                bool cuadra = grupos.Length > 1 && grupos[0].Length is >= 1 and <= 3
                              && grupos.Skip(1).All(g => g.Length == 3);
                if (!cuadra)
                    return (0m, $"«{texto.Trim()}» no es {que}: tiene varios separadores " +
                        "y no forman grupos de miles.");
                norm = s.Replace(sep.ToString(), string.Empty);
            }
            else
            {
                // One separator followed by exactly three digits is read either way, so it is
                // rejected instead of guessed. "12,500" could be 12500 or 12.5. A leading zero
                // settles it: "0,500" can only be 0.5 and falls through to the decimal reading.
                if (decs.Length == 3 && ultimo > 0 && s[0] != '0')
                {
                    if (ultimo != 1 || s[0] != '0')
                    {
                        string miles = s.Replace(sep.ToString(), string.Empty);
                        string dec = s.Replace(sep, '.');
                        return (0m, $"«{texto.Trim()}» es ambiguo: puede ser {miles} (separador de miles) o {dec} (decimal), y la diferencia es de mil veces. Corrija el " +
                                    "archivo — el sistema no lo adivina.");
                    }
                }
                // A single separator with other than three digits after it is the decimal. "12,5"
                // and "12.50" both read as 12.5.
                norm = s.Replace(sep, '.');
            }
        }

        // The normalized text uses '.' as its only decimal mark. The invariant culture keeps the
        // machine's regional settings from changing how it is read.
        if (!decimal.TryParse(norm, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v))
            return (0m, $"«{texto.Trim()}» no se pudo leer como {(esCosto ? "costo" : "cantidad")}.");
        // The sign is taken off before parsing and put back here. "-1.234,5" gives -1234.5.
        return (negativo ? -v : v, null);
    }
}
