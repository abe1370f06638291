namespace IxriZo.Core.Articulos;

/// <summary>La resolución de una fila, aparte de la base de datos.</summary>
public sealed record FilaResuelta(
    IReadOnlyDictionary<int, int> Asignar,
    IReadOnlyList<string> Avisos);

/// <summary>
/// El resultado de aplicar lo marcado en la tabla a los extendidos que el
/// artículo ya tenía (<see cref="FilasImportadas.ResolverAsignacion"/>):
/// el juego que quedará en <c>ArticuloCatalogoExtendido</c>, y aparte, la
/// lista de lo que se quita en esta edición.
/// </summary>
public sealed record AsignacionResuelta(
    IReadOnlyDictionary<int, int> Final,
    IReadOnlyList<KeyValuePair<int, int>> Quitados);

/// <summary>
/// El índice de valores existentes de los catálogos extendidos, por catálogo
/// y clave, y por Id. Lo que no está, se crea al guardar.
/// </summary>
public sealed class IndiceValoresExt
{
    /// <summary>
    /// Keyed by catalog Id plus the key normalized through CatalogosExtendidos.Llave, so lookups
    /// and stored entries must pass through the same normalization.
    /// </summary>
    private readonly Dictionary<(int, string), ValorExt> _porClave = new();
    private readonly Dictionary<int, ValorExt> _porId = new();

    internal IndiceValoresExt(IReadOnlyCollection<ValorExt> valores)
    {
        // A null collection builds an empty index; null entries are skipped.
        foreach (var v in valores ?? Array.Empty<ValorExt>())
        {
            if (v is null) continue;
            // TryAdd keeps the first value seen for a repeated (catalog, key) pair; later
            // duplicates are silently ignored, so input order decides which one wins.
            _porClave.TryAdd((v.IdCatalogo, CatalogosExtendidos.Llave(v.Clave)), v);
            _porId.TryAdd(v.Id, v);
        }
    }

    /// <summary>Los mismos valores indexados por su Id.</summary>
    public IReadOnlyDictionary<int, ValorExt> PorId => _porId;

    /// <summary>
    /// Returns null when the pair is missing, meaning the value is created on save.
    /// </summary>
    public ValorExt? Buscar(int idCatalogo, string clave) =>
        _porClave.TryGetValue((idCatalogo, CatalogosExtendidos.Llave(clave)), out var v) ? v : null;
}

/// <summary>
/// El veredicto por fila de una selección: <see langword="true"/> si el
/// artículo puede llevar el valor elegido, con el motivo en español simple
/// cuando no. Lo produce <see cref="Arbol.ValidarSeleccion"/>.
/// </summary>
public readonly record struct DictamenSeleccion(
    bool Valido,
    int IdCatalogo,
    string? Motivo);
