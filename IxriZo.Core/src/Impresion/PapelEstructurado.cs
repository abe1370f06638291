namespace IxriZo.Core.Impresion;

/// <summary>
/// Un reporte declarado por bloques antes de decidir en qué papel se compone: título, folio, avisos,
/// campos, bloques y firmas. El render es el que parte lo que no cabe, porque es donde se sabe el
/// ancho.
/// </summary>
public sealed class PapelEstructurado
{
    public string Titulo { get; init; } = string.Empty;

    public string Folio { get; init; } = string.Empty;

    /// <summary>
    /// Default label, used when the builder does not choose one such as "Documento" or "Orden".
    /// </summary>
    public string RotuloFolio { get; init; } = "Folio";

    public string Aviso { get; init; } = string.Empty;

    public string AvisoDetalle { get; init; } = string.Empty;

    public System.Collections.Generic.IReadOnlyList<CampoPapel> Campos { get; init; } = System.Array.Empty<CampoPapel>();

    public System.Collections.Generic.IReadOnlyList<BloquePapel> Bloques { get; init; } = System.Array.Empty<BloquePapel>();

    public System.Collections.Generic.IReadOnlyList<string> Firmas { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// True by default, so builders that don't want a product signature must turn it off.
    /// </summary>
    public bool ConFirmaProducto { get; init; } = true;

    /// <summary>Los renglones LÓGICOS del reporte: el título, el folio, los avisos, los campos con
    /// valor, los bloques y las firmas, como texto plano.</summary>
    public System.Collections.Generic.IEnumerable<string> Textos()
    {
        // The title is always returned, even when empty. The other header parts are returned only
        // when non-empty.
        yield return Titulo;
        if (Folio.Length > 0) yield return Folio;
        if (Aviso.Length > 0) yield return Aviso;
        if (AvisoDetalle.Length > 0) yield return AvisoDetalle;

        // A field whose value is blank or only spaces is left out together with its label.
        // Otherwise label and value come out as two separate lines.
        foreach (var (rotulo, valor) in Campos)
            if (valor.Trim().Length > 0)
            {
                yield return rotulo;
                yield return valor;
            }

        // Blocks come out in list order, so the order of Bloques is the printed order.
        foreach (var bloque in Bloques)
            foreach (string linea in bloque.Textos())
                yield return linea;

        foreach (string firma in Firmas)
            yield return firma;
    }
}

/// <summary>
/// Un dato de la hoja —<c>Fecha</c>, <c>Surte</c>— ya separado de su valor.
/// </summary>
public readonly record struct CampoPapel(string Rotulo, string Valor);

/// <summary>
/// Una parte del reporte que se imprime como bloque y no como renglones sueltos.
/// </summary>
public abstract class BloquePapel
{
    /// <summary>
    /// Empty by default. The base Textos contract does not include it, and each block decides
    /// whether to emit it.
    /// </summary>
    public string Titulo { get; init; } = string.Empty;

    /// <summary>Los renglones LÓGICOS del bloque, sin partir al ancho.</summary>
    public abstract System.Collections.Generic.IEnumerable<string> Textos();
}

/// <summary>
/// Una columna de la tabla y cómo se reparte lo que sobra del ancho. <paramref name="Crece"/>
/// marca la que se estira: el nombre del artículo no mide lo mismo en dos ventas.
/// </summary>
public sealed record ColumnaPapel(string Titulo, float Peso, bool Derecha = false, bool Crece = false, bool Casilla = false);

/// <summary>
/// Un renglón de detalle al estilo del rollo: texto a la izquierda, valor a la derecha, negrita y
/// sangría.
/// </summary>
public readonly record struct LineaRollo(string Izquierda, string Derecha = "", bool Negrita = false, int Sangria = 0);
