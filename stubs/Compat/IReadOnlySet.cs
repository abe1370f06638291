// Compat: stand-in for the .NET 5+ System.Collections.Generic.IReadOnlySet<T>, which net48 lacks.
// net48's HashSet<T> can't be made to implement a new interface, and callers assign HashSet<T> straight
// to IReadOnlySet<T>; so this is a read-only wrapper class with an implicit conversion from HashSet<T>.
using System.Collections;

namespace System.Collections.Generic;

/// <summary>Vista de sólo lectura de un conjunto, como el <c>IReadOnlySet&lt;T&gt;</c> de .NET 5.</summary>
public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
{
    private readonly ISet<T> _conjunto;

    private IReadOnlySet(ISet<T> conjunto) => _conjunto = conjunto;

    /// <summary>El conjunto sin copiarlo: sus cambios se ven aquí.</summary>
    public static implicit operator IReadOnlySet<T>?(HashSet<T>? conjunto) =>
        conjunto is null ? null : new IReadOnlySet<T>(conjunto);

    public int Count => _conjunto.Count;
    public bool Contains(T item) => _conjunto.Contains(item);
    public bool IsSubsetOf(IEnumerable<T> other) => _conjunto.IsSubsetOf(other);
    public bool IsSupersetOf(IEnumerable<T> other) => _conjunto.IsSupersetOf(other);
    public bool Overlaps(IEnumerable<T> other) => _conjunto.Overlaps(other);
    public bool SetEquals(IEnumerable<T> other) => _conjunto.SetEquals(other);

    public IEnumerator<T> GetEnumerator() => _conjunto.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
