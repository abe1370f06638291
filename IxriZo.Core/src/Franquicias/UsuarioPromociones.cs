namespace IxriZo.Core.Franquicias;

/// <summary>
/// ¿Cuáles tiendas y almacenes puede ver un usuario de Promociones? Sin
/// restricción ve todo.
/// </summary>
public sealed class UsuarioPromociones
{
    public bool Restringido { get; }
    public IReadOnlyCollection<int> Tiendas { get; }
    public IReadOnlyCollection<int> Almacenes { get; }

    /// <summary>
    /// El usuario no trae ningún permiso de lectura. Solo cuenta cuando está
    /// restringido.
    /// </summary>
    public bool SinLectura { get; }

    /// <summary>
    /// Null lists mean empty; ids of zero or below are dropped and duplicates collapse, so {3, 3,
    /// 0, -1} keeps only 3.
    /// </summary>
    public UsuarioPromociones(bool restringido, IEnumerable<int>? tiendas,
                              IEnumerable<int>? almacenes, bool sinLectura = false)
    {
        // Tiendas and Almacenes are kept even when not restricted; readers should check
        // Restringido before relying on them.
        Restringido = restringido;
        Tiendas    = new HashSet<int>((tiendas    ?? Enumerable.Empty<int>()).Where(i => i > 0));
        Almacenes  = new HashSet<int>((almacenes  ?? Enumerable.Empty<int>()).Where(i => i > 0));
        // Solo tiene sentido restringido: sin restricción no hay nada que acotar.
        SinLectura = restringido && sinLectura;
    }

    /// <summary>Sin restricción: ve todas las tiendas y almacenes.</summary>
    public static UsuarioPromociones SinRestriccion { get; } = new(false, null, null);
}
