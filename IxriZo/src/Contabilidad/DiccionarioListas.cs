namespace IxriZo.Contabilidad;

/// <summary>Diccionarios de listas de las lecturas por lotes.</summary>
internal static class DiccionarioListas
{
    /// <summary>La lista de la llave; si no la hay, la crea vacía y la guarda.</summary>
    internal static List<V> GetOrAdd<K, V>(this Dictionary<K, List<V>> d, K llave)
    {
        if (!d.TryGetValue(llave, out var lista)) d[llave] = lista = new List<V>();
        return lista;
    }
}
