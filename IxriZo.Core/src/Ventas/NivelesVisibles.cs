using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Qué niveles del Editor de precios mostrarle a un cliente o a un artículo, decidido en un solo sitio para
/// que el POS y el Portal no discrepen.
/// <para>Esto no es un permiso: ocultar columnas no protege ningún precio, solo acota lo que se muestra.</para>
/// </summary>
public static class NivelesVisibles
{
    /// <summary>
    /// Filtra una lista de niveles al máximo permitido. <paramref name="nivelMaximo"/> &lt;= 0 significa SIN
    /// límite (se devuelve la lista tal cual). El nivel propio del cliente
    /// (<paramref name="nivelDelCliente"/> &gt; 0) se conserva aunque quede por encima del máximo.
    /// </summary>
    public static IReadOnlyList<int> Filtrar(IEnumerable<int> niveles, int nivelMaximo, int nivelDelCliente = 0)
    {
        // A null list is treated as empty. Copying to a list means the input is enumerated only
        // once.
        var todos = (niveles ?? Enumerable.Empty<int>()).ToList();
        // Without a limit the full list is returned unfiltered. Example: levels 1–5, maximum 2 and
        // client level 4 gives 1, 2, 4.
        return nivelMaximo <= 0
            ? todos
            : todos.Where(n => n <= nivelMaximo || (nivelDelCliente > 0 && n == nivelDelCliente)).ToList();
    }

    /// <summary>Si un nivel concreto queda visible, con las mismas reglas que <see cref="Filtrar"/>.</summary>
    public static bool SeMuestra(int nivel, int nivelMaximo, int nivelDelCliente = 0) =>
        nivelMaximo <= 0 || nivel <= nivelMaximo || (nivelDelCliente > 0 && nivel == nivelDelCliente);

    /// <summary>
    /// Lee el límite desde el texto de configuración. Vacío, no numérico o no positivo = 0 = sin límite.
    /// </summary>
    public static int Leer(string? valor)
    {
        // Invariant culture with integer style: "3" gives 3, while "0", "-2", "abc" or blank all
        // give 0, meaning no limit.
        if (!int.TryParse((valor ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v <= 0)
            return 0;
        return v;
    }
}
