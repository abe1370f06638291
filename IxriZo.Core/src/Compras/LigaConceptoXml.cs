using IxriZo.Core.Articulos;

namespace IxriZo.Core.Compras;

/// <summary>
/// Decide, para un concepto del CFDI, qué artículo de catálogo le corresponde. Del artículo que se
/// elija depende lo que cuesta la compra: con el artículo mal ligado se compra con el costo de
/// unidades distintas.
///
/// Las vías se recorren en el orden de <see cref="Orden"/> y manda la primera que trae artículos
/// que se compran:
///   — Ligado: la vía trajo exactamente un artículo que se compra.
///   — RevisarFactor: ese único artículo llegó por código equivalente con factor distinto de uno.
///   — Varios: la misma vía trajo más de un artículo que se compra. No se elige uno.
///   — No se compra: ninguna vía trajo artículos que se compran, pero alguna trajo artículos que ya
///     no se compran.
///   — Código desactivado: lo único que hay es un código equivalente desactivado.
///   — Sin código: ninguna vía lo encontró, o el concepto no trae código.
/// </summary>
public static class LigaConceptoXml
{
    /// <summary>El orden en que se buscan las vías. Ver el comentario de la clase.</summary>
    public static readonly IReadOnlyList<CodigoOrdenCompra.Via> Orden =
    [
        CodigoOrdenCompra.Via.CodigoProveedor,
        CodigoOrdenCompra.Via.ClaveOCodigoBarras,
        CodigoOrdenCompra.Via.Talla,
        CodigoOrdenCompra.Via.CodigoEquivalente,
    ];

    /// <summary>
    /// Cuántos artículos se nombran. Decidir() no lo usa.
    /// </summary>
    public const int Nombrados = 3;

    public const string ElegidoAMano = "Elegido a mano";

    public const string DadoDeAlta = "Artículo dado de alta desde el XML";

    public const string PorDescripcion = "Parecido: la descripción";

    /// <summary>
    /// Un hallazgo: un artículo, y por cuál vía se llegó a él.
    /// </summary>
    public sealed class Hallazgo
    {
        /// <summary>La talla del artículo a la que apunta el código, cuando la hay.</summary>
        public int? IdArticuloTalla { get; init; }

        /// <summary>El artículo al que apuntaba el código.</summary>
        public CodigoOrdenCompra.Candidato Articulo { get; init; } = new();

        /// <summary>
        /// Cuántas piezas vende el código: 1 salvo un código equivalente de paquete, caja o display.
        /// </summary>
        public decimal Factor { get; init; } = 1m;

        /// <summary>
        /// false cuando la vía es el CÓDIGO EQUIVALENTE y ese código está desactivado: el código ya no
        /// es la liga válida. Siempre true en las demás vías.
        /// </summary>
        public bool CodigoActivo { get; init; } = true;

        /// <summary>El nombre de la talla, cuando la vía es la talla.</summary>
        public string Talla { get; init; } = "";
    }

    /// <summary>
    /// Lo que se decidió para un código.
    /// </summary>
    public sealed class Decision
    {
        public Resultado Resultado { get; init; }

        /// <summary>El artículo elegido, cuando Resultado es Ligado, RevisarFactor o CodigoDesactivado.</summary>
        public Hallazgo? Elegido { get; init; }

        /// <summary>
        /// Los que hay que escoger: en Varios, los artículos que se compran; en NoSeCompra, los que ya
        /// no se compran.
        /// </summary>
        public IReadOnlyList<Hallazgo> Opciones { get; init; } = Array.Empty<Hallazgo>();

        /// <summary>La frase para el aviso y el historial. Decidir() la arma completa.</summary>
        public string Explicacion { get; init; } = "";

        /// <summary>
        /// Solo cuando ninguna vía lo encontró se le pide una sugerencia a la IA.
        /// </summary>
        public bool PuedeIrALaIA => Resultado == Resultado.SinCodigo;

        /// <summary>
        /// false solo en RevisarFactor: un equivalente con un factor distinto de uno no aprende el
        /// código, le toca a quien lo ligó.
        /// </summary>
        public bool AprenderCodigo => Resultado != Resultado.RevisarFactor;
    }

    public enum Resultado
    {
        /// <summary>Ninguna vía lo encontró, o el concepto no trae código. Solo aquí se ofrece la IA.</summary>
        SinCodigo,

        /// <summary>Exactamente un artículo que se compra, y la vía no pide advertencia.</summary>
        Ligado,

        /// <summary>La misma vía trajo más de un artículo que se compra. No se elige uno.</summary>
        Varios,

        /// <summary>
        /// El código existe, pero solo en artículos que ya no se compran: el artículo sí está en el
        /// catálogo.
        /// </summary>
        NoSeCompra,

        /// <summary>
        /// El código llegó por CÓDIGO EQUIVALENTE, pero ese código está desactivado: ya no es la liga
        /// válida. Nunca se liga.
        /// </summary>
        CodigoDesactivado,

        /// <summary>
        /// Exactamente un artículo, pero la vía es un equivalente con factor distinto de uno: el
        /// código lo venden por paquete, caja o display y, por el camino común, se capturarían sus
        /// piezas sueltas. Se avisa para que la cantidad y el precio se queden donde deben.
        /// </summary>
        RevisarFactor,
    }

    /// <summary>
    /// Decide a qué artículo se liga el código, recorriendo las vías en el orden de <see cref="Orden"/>.
    /// </summary>
    public static Decision Decidir(string codigo, IEnumerable<Hallazgo> hallazgos)
    {
        // A blank or null code short-circuits before any lookup, so a concept without a code never
        // reaches the catalog search and is always offered to the AI.
        codigo = (codigo ?? "").Trim();
        if (codigo.Length == 0)
            return new Decision { Resultado = Resultado.SinCodigo, Explicacion = "El concepto no trae código." };

        // Findings with no article or an article id of zero or less are dropped here, so every
        // later step can read h.Articulo without a null check.
        var validos = (hallazgos ?? Enumerable.Empty<Hallazgo>())
            .Where(h => h?.Articulo is not null && h.Articulo.IdArticulo > 0)
            .ToList();
        // Accumulates across all routes: an article that is no longer bought on an earlier route
        // is kept even if a later route finds nothing.
        var noSeCompran = new List<Hallazgo>();

        foreach (var via in Orden)
        {
            // Disabled equivalent codes are excluded from every route here; they only surface
            // after the loop, when nothing else was found.
            var deLaVia = Unicos(validos.Where(h => h.Articulo.Via == via && h.CodigoActivo));
            var seCompran = deLaVia.Where(h => h.Articulo.SeCompra).ToList();

            // Ambiguity stops the search at the first route that has it; later routes are not
            // consulted, even if one of them would give a single article.
            if (seCompran.Count > 1)
                return new Decision
                {
                    Resultado = Resultado.Varios,
                    Opciones = seCompran,
                    Explicacion = TextoVarios(codigo, via, seCompran),
                };

            // The first route with exactly one purchasable article wins, so route order in Orden
            // decides between, say, a supplier code and a barcode that point to different
            // articles.
            if (seCompran.Count == 1)
            {
                var elegido = seCompran[0];
                // A pack, box or display equivalent would make the imported quantity count as
                // loose pieces; for example factor 12 with quantity 2 in the XML means 24 pieces,
                // so it is flagged instead of linked.
                if (via == CodigoOrdenCompra.Via.CodigoEquivalente && elegido.Factor != 1m)
                    return new Decision
                    {
                        Resultado = Resultado.RevisarFactor,
                        Elegido = elegido,
                        Explicacion = TextoFactor(codigo, elegido),
                    };
                return new Decision
                {
                    Resultado = Resultado.Ligado,
                    Elegido = elegido,
                    Explicacion = ComoSeLigo(codigo, elegido),
                };
            }

            // Only reached when this route had no purchasable article; deduplicated by article id
            // alone, ignoring size, so two sizes of the same article appear once.
            foreach (var h in deLaVia)
                if (noSeCompran.All(n => n.Articulo.IdArticulo != h.Articulo.IdArticulo))
                    noSeCompran.Add(h);
        }

        // Articles that are no longer bought take priority over a disabled equivalent code,
        // because the code does match a catalog article.
        if (noSeCompran.Count > 0)
            return new Decision
            {
                Resultado = Resultado.NoSeCompra,
                Opciones = noSeCompran,
                Explicacion = TextoNoSeCompra(codigo, noSeCompran),
            };

        // Only the first disabled equivalent is reported, in the order the findings arrived.
        var desactivado = validos.FirstOrDefault(h =>
            h.Articulo.Via == CodigoOrdenCompra.Via.CodigoEquivalente && !h.CodigoActivo);
        if (desactivado is not null)
            return new Decision
            {
                Resultado = Resultado.CodigoDesactivado,
                Elegido = desactivado,
                Explicacion = CodigoEquivalente.AvisoDesactivado(codigo, desactivado.Articulo.Clave, desactivado.Articulo.Nombre, true)
                              + " Asígnelo a mano.",
            };

        // Reached when no route found anything usable and no disabled equivalent exists; only this
        // outcome and the empty code allow the AI.
        return new Decision { Resultado = Resultado.SinCodigo, Explicacion = $"El código «{codigo}» no está en el catálogo." };
    }

    /// <summary>
    /// Cómo se ligó el código, para el aviso y el historial: la vía y el código, o la talla cuando
    /// la vía es la talla.
    /// </summary>
    public static string ComoSeLigo(string codigo, Hallazgo? h)
    {
        codigo = (codigo ?? "").Trim();
        if (h is null)
            return "";
        // A size route with a blank size name falls back to the generic route text.
        return h.Articulo.Via == CodigoOrdenCompra.Via.Talla && !string.IsNullOrWhiteSpace(h.Talla)
            ? $"Código de la talla {h.Talla.Trim()} «{codigo}»"
            : $"{CodigoOrdenCompra.TextoVia(h.Articulo.Via)} «{codigo}»";
    }

    /// <summary>La etiqueta de una liga sugerida por la IA, con su razón cuando la trae.</summary>
    public static string SugerenciaIA(string razon)
    {
        razon = (razon ?? "").Trim();
        return razon.Length == 0 ? "Sugerencia de la IA" : $"Sugerencia de la IA: {razon}";
    }

    /// <summary>
    /// La etiqueta cuando el artículo vino por su CLAVE SAT: es el único artículo con esa clave.
    /// </summary>
    public static string PorClaveSat(string claveSat) =>
        $"Parecido: único artículo con la clave SAT {(claveSat ?? "").Trim()}";

    /// <summary>
    /// Two findings are duplicates only when both article id and size id match, so different sizes
    /// of one article stay separate options; the first occurrence is kept.
    /// </summary>
    private static List<Hallazgo> Unicos(IEnumerable<Hallazgo> hallazgos)
    {
        var lista = new List<Hallazgo>();
        foreach (var h in hallazgos)
            if (lista.All(u => u.Articulo.IdArticulo != h.Articulo.IdArticulo || u.IdArticuloTalla != h.IdArticuloTalla))
                lista.Add(h);
        return lista;
    }

    private static string TextoVarios(string codigo, CodigoOrdenCompra.Via via, IReadOnlyList<Hallazgo> opciones)
    {
        // ClaveOCodigoBarras and any other route share the default wording.
        var que = via switch
        {
            CodigoOrdenCompra.Via.CodigoProveedor => "es el código de este proveedor para",
            CodigoOrdenCompra.Via.Talla => "es el código de una talla de",
            CodigoOrdenCompra.Via.CodigoEquivalente => "es código equivalente de",
            _ => "es la clave o el código de barras de",
        };
        return $"El código «{codigo}» {que} {opciones.Count} artículos: {Lista(opciones.Select(DescribirConTalla).ToList())}. "
            + "Elija a mano el que corresponde.";
    }

    /// <summary>
    /// The 0.#### format drops trailing zeros, so a factor of 12.0000 reads as 12.
    /// </summary>
    private static string TextoFactor(string codigo, Hallazgo h) =>
        $"El código «{codigo}» es el equivalente de {h.Factor:0.####} piezas de {Describir(h.Articulo)}: "
        + "la importación tomaría la cantidad del XML como piezas sueltas. Asígnelo a mano y revise la cantidad.";

    private static string TextoNoSeCompra(string codigo, IReadOnlyList<Hallazgo> hallazgos)
    {
        // A single article gets its reason inline and a hint to fix its status; several are listed
        // with the reason next to each.
        if (hallazgos.Count == 1)
            return
                $"El código «{codigo}» es del artículo {Describir(hallazgos[0].Articulo)}, que {CodigoOrdenCompra.MotivoNoSeCompra(hallazgos[0].Articulo)}. "
                + "Asígnelo a mano o corrija su estado en la ficha.";
        return $"El código «{codigo}» es de artículos que no se compran: "
               + Lista(hallazgos.Select(h => $"{Describir(h.Articulo)} ({CodigoOrdenCompra.MotivoNoSeCompra(h.Articulo)})")
                               .ToList())
               + ". Asígnelo a mano.";
    }

    /// <summary>Hasta tres textos separados por comas, y del resto solo cuántos son.</summary>
    public static string Lista(IReadOnlyList<string> textos)
    {
        if (textos is null || textos.Count == 0)
            return "";
        // For example, five texts give "a, b, c y 2 más".
        return textos.Count <= 3
            ? string.Join(", ", textos)
            : $"{string.Join(", ", textos.Take(3))} y {textos.Count - 3} más";
    }

    private static string DescribirConTalla(Hallazgo h) =>
        h.Articulo.Via == CodigoOrdenCompra.Via.Talla && !string.IsNullOrWhiteSpace(h.Talla)
            ? $"{Describir(h.Articulo)} (talla {h.Talla.Trim()})"
            : Describir(h.Articulo);

    private static string Describir(CodigoOrdenCompra.Candidato c) => CodigoEquivalente.Describir(c.Clave, c.Nombre);
}
