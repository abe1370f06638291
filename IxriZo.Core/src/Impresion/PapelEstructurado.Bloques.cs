namespace IxriZo.Core.Impresion;

/// <summary>
/// Un renglón de tabla: sus celdas y, para el rollo, las mismas cifras como líneas.
/// </summary>
public sealed record RenglonPapel(
    IReadOnlyList<string> Celdas,
    IReadOnlyList<LineaRollo> Rollo,
    int Nivel = 0,
    bool Negrita = false,
    string Nota = "",
    bool Alerta = false);

/// <summary>
/// Una tabla con subtítulo, columnas y renglones.
/// </summary>
public sealed class TablaPapel : BloquePapel
{
    public string Subtitulo { get; init; } = string.Empty;
    public IReadOnlyList<ColumnaPapel> Columnas { get; init; } = Array.Empty<ColumnaPapel>();
    public IReadOnlyList<RenglonPapel> Renglones { get; init; } = Array.Empty<RenglonPapel>();

    /// <summary>Se imprime cuando la tabla no trae nada.</summary>
    public string SiVacia { get; init; } = string.Empty;

    /// <summary>
    /// Yields every non-empty text of the table in print order: title, subtitle, then each row's
    /// roll lines followed by its note. Cells are not yielded; the roll lines carry the same
    /// figures.
    /// </summary>
    public override IEnumerable<string> Textos()
    {
        if (Titulo.Length > 0) yield return Titulo;
        if (Subtitulo.Length > 0) yield return Subtitulo;
        // The empty-table text is yielded only when there are no rows at all; a table whose rows
        // carry no text still yields nothing in its place.
        if (Renglones.Count == 0 && SiVacia.Length > 0) yield return SiVacia;
        // Las líneas de rollo de cada renglón y su nota.
        foreach (var r in Renglones)
        {
            // Only non-empty sides are yielded, so a roll line with an empty right side (no cost)
            // adds just its left text.
            foreach (var l in r.Rollo)
            {
                if (l.Izquierda.Length > 0) yield return l.Izquierda;
                if (l.Derecha.Length > 0) yield return l.Derecha;
            }
            if (r.Nota.Length > 0) yield return r.Nota;
        }
    }
}

/// <summary>
/// Un par rotulado, o solo un valor.
/// </summary>
public readonly record struct ParPapel(
    string Etiqueta, string Valor, bool Fuerte = false, int Sangria = 0, bool Negrita = false);

/// <summary>Una lista de pares, como los totales.</summary>
public sealed class ParesPapel : BloquePapel
{
    public IReadOnlyList<ParPapel> Pares { get; init; } = Array.Empty<ParPapel>();

    /// <summary>
    /// Title first, then label and value of each pair; an empty label (value-only pair) yields just
    /// the value.
    /// </summary>
    public override IEnumerable<string> Textos()
    {
        if (Titulo.Length > 0) yield return Titulo;
        foreach (var p in Pares)
        {
            if (p.Etiqueta.Length > 0) yield return p.Etiqueta;
            if (p.Valor.Length > 0) yield return p.Valor;
        }
    }
}

/// <summary>
/// Un bloque de texto corrido con un rótulo encima, como «Observaciones».
/// </summary>
public sealed class NotaPapel : BloquePapel
{
    public string Rotulo { get; init; } = string.Empty;
    public string Texto { get; init; } = string.Empty;
    public EstiloNota Estilo { get; init; }

    public override IEnumerable<string> Textos()
    {
        if (Titulo.Length > 0) yield return Titulo;
        if (Rotulo.Length > 0) yield return Rotulo;
        if (Texto.Length > 0) yield return Texto;
    }
}
