using System.Linq;

namespace IxriZo.Core.Clientes;

/// <summary>
/// Qué <b>tipos de cliente</b> generan puntos, para los programas de LEALTAD (siempre) y también para las bonificaciones
/// POR VENTA ($ gastado o cantidad comprada; decisión 2026-05-19: «a los programitas de velocidad les
/// podríamos agregar que también a qué tipo de cliente tienen que pertenecer»). Cuenta CADA uso, no la suma de un
/// periodo: la bonificación por venta premia la venta EN SÍ.
/// </summary>
/// <remarks>
/// <para>
/// <b>Vacía = cualquiera genera</b>, que es el comportamiento por defecto: nadie tenía que activar nada para que sus
/// promos siguieran igual.
/// </para>
/// <para>
/// La lista se parte por coma, punto y coma o salto de línea; cada tipo se normaliza y los vacíos se descartan.
/// </para>
/// </remarks>
public static class PuntosPorTipoCliente
{
    /// <summary>Clave de <c>promo_bonificacion_bandera</c>: lista de tipos de cliente, separados por coma.</summary>
    public const string Clave = "PUNTOS_TIPOS_CLIENTE";

    /// <summary>
    /// Lista → conjunto de tipos YA NORMALIZADOS (para comparar contra <c>Venta.TipoCliente</c>, que pasa por el mismo
    /// <see cref="TipoClienteNormalizador"/> al guardarse): «Menudeo» en el catálogo y «menudeo» capturado en la promo
    /// tienen que coincidir. Vacío/nulo = el conjunto vacío.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> Tipos(string? lista)
    {
        // Ordinal comparison is enough because both the list and the sale's type go through the
        // same normalizer first.
        var hs = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(lista)) return hs;
        // "\r" and "\n" are both separators, so a CRLF line break leaves an empty piece, and
        // RemoveEmptyEntries drops it.
        foreach (var crudo in lista.Split(new[] { ',', ';', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var norm = TipoClienteNormalizador.Normalizar(crudo);
            // Pieces that normalize to empty are dropped, so a list of only separators or spaces
            // yields an empty set, meaning everyone earns.
            if (norm.Length > 0) hs.Add(norm);
        }
        return hs;
    }

    /// <summary>
    /// ¿La venta con este tipo de cliente genera puntos? Sin tipos en la lista → siempre sí (compatibilidad). El tipo
    /// se normaliza igual que la lista, para que «Menudeo» y «menudeo» coincidan; un tipo vacío no acumula.
    /// </summary>
    public static bool Acumula(string? tipoCliente, string? lista)
    {
        var tipos = Tipos(lista);
        // An empty set lets every sale earn, including sales whose customer has no type.
        if (tipos.Count == 0) return true;
        var norm = TipoClienteNormalizador.Normalizar(tipoCliente);
        // Once a list exists, a sale with a blank customer type never earns.
        return norm.Length > 0 && tipos.Contains(norm);
    }
}
