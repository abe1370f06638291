// Compat: stand-in for the .NET 5 System.Collections.Generic.ReferenceEqualityComparer, which net48 lacks.
using System.Runtime.CompilerServices;

namespace System.Collections.Generic;

/// <summary>Compara por identidad del objeto (no por su Equals).</summary>
public sealed class ReferenceEqualityComparer : IEqualityComparer<object>, IEqualityComparer
{
    private ReferenceEqualityComparer() { }

    /// <summary>La única instancia.</summary>
    public static ReferenceEqualityComparer Instance { get; } = new ReferenceEqualityComparer();

    public new bool Equals(object x, object y) => ReferenceEquals(x, y);

    public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
}
