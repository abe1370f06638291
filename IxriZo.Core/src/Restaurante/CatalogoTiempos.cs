namespace IxriZo.Core.Restaurante;

/// <summary>
/// Un tiempo de la orden: etiqueta que viaja a cocina para ordenar cuándo
/// sale cada cosa.
/// </summary>
public sealed record TiempoCatalogo(
    int Id,
    string Nombre,
    int Orden,
    bool SaleDeInmediato = false,
    bool Activo = true);

/// <summary>
/// El catálogo de tiempos de una corrida: los que la terminal ofrece al
/// meter una cuenta y la manera de volver de un id a su nombre y a su
/// rango.
///
/// <para>
/// Si el servidor no responde, <see cref="Predeterminado"/> deja los tres
/// tiempos de la base: "1er tiempo", "2º tiempo" y "3er tiempo".
/// </para>
/// </summary>
public sealed class CatalogoTiempos
{
    private readonly Dictionary<int, TiempoCatalogo> _porId;
    private readonly Dictionary<int, int> _rango;

    /// <summary>Todos los tiempos, por <see cref="TiempoCatalogo.Orden"/>:
    /// los inactivos se conservan porque una cuenta vieja puede traerlos y
    /// habrá que decir cómo se llaman.</summary>
    public IReadOnlyList<TiempoCatalogo> Todos { get; }

    /// <summary>Los que se ofrecen al meter una cuenta: los que la cocina
    /// todavía atiende.</summary>
    public IReadOnlyList<TiempoCatalogo> Activos { get; }

    /// <summary>El tiempo que se ofrece por defecto y al que cae un id que
    /// el catálogo no conoce.</summary>
    public TiempoCatalogo Primero { get; }

    /// <summary>
    /// Nulls and ids of zero or less are dropped, a repeated id keeps its first occurrence, and a
    /// blank name becomes "Tiempo &lt;id&gt;". Sorting is by Orden, then by Id.
    /// </summary>
    public CatalogoTiempos(IEnumerable<TiempoCatalogo> tiempos)
    {
        var lista = (tiempos ?? [])
            .Where(t => t is not null && t.Id > 0)
            .GroupBy(t => t.Id).Select(g => g.First())
            .Select(t => t with
            {
                Nombre = string.IsNullOrWhiteSpace(t.Nombre) ? $"Tiempo {t.Id}" : t.Nombre.Trim()
            })
            .OrderBy(t => t.Orden).ThenBy(t => t.Id).ToList();

        // Sin un solo tiempo la terminal no tiene con qué marcar nada: se
        // usan los de la base, que la orden siempre lleva un tiempo.
        if (lista.Count == 0) lista = [.. Base];

        Todos = lista;
        // This can be empty when every course is inactive; Primero then falls back to the first
        // course in the list.
        Activos = [.. lista.Where(t => t.Activo)];

        // Por defecto se ofrece el primer tiempo activo que NO saca sus
        // platillos de inmediato; si no hay, el primero activo, y si ninguno
        // está activo, el primero de la lista.
        Primero = Activos.FirstOrDefault(t => !t.SaleDeInmediato)
                  ?? (Activos.Count > 0 ? Activos[0] : lista[0]);

        // Ids are already unique after the grouping, so ToDictionary does not throw.
        _porId = lista.ToDictionary(t => t.Id);

        // El rango ES la posición (1, 2, 3 … del catálogo): así queda
        // amarrado a la orden.
        _rango = new Dictionary<int, int>();
        // The rank counts inactive courses as well: with courses at Orden 10, 20 and 30, the one
        // at 20 has rank 2 even if the one at 10 is disabled.
        for (int p = 0; p < lista.Count; p++)
            _rango[lista[p].Id] = p + 1;
    }

    /// <summary>El tiempo de un id, o null si el catálogo no lo conoce.</summary>
    public TiempoCatalogo? Buscar(int? id)
        => id is int i && _porId.TryGetValue(i, out TiempoCatalogo? t) ? t : null;

    /// <summary>El id de un tiempo, reducido a uno que existe: lo que queda
    /// cuando el catálogo trae una lista distinta de la cuenta.</summary>
    public int Normalizar(int? id) => Buscar(id)?.Id ?? Primero.Id;

    /// <summary>El rango de un id: su posición en el catálogo; un id que no
    /// conoce toma el rango de <see cref="Primero"/>.</summary>
    public int Rango(int? id) => _rango[Normalizar(id)];

    /// <summary>Nombre para pintar. Lo que no está toma el de
    /// <see cref="Primero"/>: no se cae ni se muestra vacío.</summary>
    public string Nombre(int? id) => _porId[Normalizar(id)].Nombre;

    /// <summary>
    /// An unknown id takes Primero's flag, just like Nombre and Rango.
    /// </summary>
    public bool SaleDeInmediato(int? id) => _porId[Normalizar(id)].SaleDeInmediato;

    /// <summary>Si el tiempo se le puede asignar a una cuenta ahora: existe y
    /// no está desactivado.</summary>
    public bool EsElegible(int? id) => Buscar(id) is { Activo: true };

    /// <summary>
    /// Base must be declared before Predeterminado: static initializers run in textual order, and
    /// new(Base) would otherwise receive null and fall back to an empty list.
    /// </summary>
    private static readonly TiempoCatalogo[] Base =
    [
        new(1, "1er tiempo", 10),
        new(2, "2º tiempo", 20),
        new(3, "3er tiempo", 30),
    ];

    /// <summary>
    /// Los tres tiempos de la base: ids 1, 2 y 3, «1er tiempo», «2º tiempo»
    /// y «3er tiempo». Es la defensa para una corrida sin acceso al
    /// catálogo.
    /// </summary>
    public static CatalogoTiempos Predeterminado { get; } = new(Base);
}
