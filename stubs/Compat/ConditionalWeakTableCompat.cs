// Compat: stand-in for the .NET Core ConditionalWeakTable.AddOrUpdate, which net48 lacks.
namespace System.Runtime.CompilerServices;

/// <summary>Miembros de <see cref="ConditionalWeakTable{TKey, TValue}"/> de .NET Core.</summary>
public static class ConditionalWeakTableCompat
{
    /// <summary>Pone el valor de la llave, reemplazando el que hubiera.</summary>
    public static void AddOrUpdate<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> tabla, TKey key, TValue value)
        where TKey : class where TValue : class
    {
        lock (tabla)
        {
            tabla.Remove(key);
            tabla.Add(key, value);
        }
    }
}
