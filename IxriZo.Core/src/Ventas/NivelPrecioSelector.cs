namespace IxriZo.Core.Ventas;

/// <summary>
/// Escoge con qué nivel disponible cotizar cuando el nivel solicitado no está presente, decidido en un solo
/// sitio.
/// </summary>
public static class NivelPrecioSelector
{
    /// <summary>
    /// De los niveles realmente presentes en UNA fila del Editor (<paramref name="nivelesDisponibles"/>),
    /// el mayor que no pase de <paramref name="nivelSolicitado"/>. <c>null</c> cuando el nivel solicitado no
    /// es positivo, no hay lista o ningún nivel disponible queda en o por debajo de lo pedido.
    /// </summary>
    public static int? MasCercanoAbajo(int nivelSolicitado, IEnumerable<int> nivelesDisponibles)
    {
        // A null list returns null rather than throwing; duplicates and unordered input are fine
        // because only the maximum is kept.
        if (nivelSolicitado <= 0 || nivelesDisponibles is null) return null;

        int? mejor = null;
        foreach (int n in nivelesDisponibles)
        {
            // Example: requested 3, available 1, 2, 5 gives 2; requested 3, available 4, 5 gives
            // null.
            if (n > nivelSolicitado) continue;             // por encima de lo pedido: no le toca
            if (mejor is null || n > mejor.Value) mejor = n; // el mayor de los que sí le tocan
        }

        return mejor;
    }
}
