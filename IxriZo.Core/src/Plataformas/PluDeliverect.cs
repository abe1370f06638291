using System.Globalization;

namespace IxriZo.Core.Plataformas;

/// <summary>
/// Vocabulario PLU de un pedido de plataforma. Cada clave se construye como texto y se interpreta de
/// vuelta con <see cref="Interpretar"/>.
/// </summary>
public static class PluDeliverect
{
    /// <summary>Artículo de primer nivel.</summary>
    public static string Articulo(int idArticulo) => Numero(idArticulo);

    /// <summary>Artículo seleccionable dentro de un grupo de modificadores.</summary>
    public static string Modificador(int idModificador) => "M" + Numero(idModificador);

    /// <summary>Botón de «quitar» que superpone Deliverect sobre un artículo.</summary>
    public static string GrupoQuitar(int idArticulo) => "GQ" + Numero(idArticulo);

    /// <summary>Botón de «agregar» que superpone Deliverect sobre un artículo.</summary>
    public static string GrupoAgregar(int idArticulo) => "GA" + Numero(idArticulo);

    /// <summary>Ranura de un kit: el artículo que admite dentro del grupo. No es seleccionable.</summary>
    public static string RanuraKit(int idKitSlot) => "KS" + Numero(idKitSlot);

    /// <summary>Opción de una ranura de kit. La ranura y el artículo se separan con «-».</summary>
    public static string OpcionKit(int idKitSlot, int idArticulo) => "K" + Numero(idKitSlot) + "-" + Numero(idArticulo);

    /// <summary>
    /// Interpreta un PLU. Tolera cualquier texto, incluso nulo o vacío: lo que no reconoce lo
    /// devuelve como el valor por defecto.
    /// </summary>
    public static PluInterpretado Interpretar(string plu)
    {
        var clave = plu ?? string.Empty;
        if (clave.Length == 0) return default;

        // Una cadena hecha solo de dígitos es un artículo plano.
        if (Entero(clave, out int artplain)) return new(TipoPlu.Articulo, artplain, 0);

        // Prefixes are tested longest first: "GQ", "GA" and "KS" before "M" and "K", so that "KS5"
        // is read as a kit slot and not as a kit option.
        if (clave.StartsWith("GQ", StringComparison.Ordinal) && Entero(clave[2..], out int gq))
            return new(TipoPlu.GrupoQuitar, gq, 0);
        if (clave.StartsWith("GA", StringComparison.Ordinal) && Entero(clave[2..], out int ga))
            return new(TipoPlu.GrupoAgregar, ga, 0);

        if (clave.StartsWith("KS", StringComparison.Ordinal) && Entero(clave[2..], out int slot))
            return new(TipoPlu.RanuraKit, slot, 0);

        // "M" comes before the "K" branch, but no "M" key starts with "K", so the order between
        // the two does not matter.
        if (clave.StartsWith("M", StringComparison.Ordinal) && Entero(clave[1..], out int mod))
            return new(TipoPlu.Modificador, mod, 0);

        // K<slot>-<opción>. El guion separa. Un PLU sin simetría entre el separador y los dos
        // números (K11, K11-3-2, KA1-2) no es de este vocabulario y se considera basura.
        if (clave.StartsWith("K", StringComparison.Ordinal))
        {
            int guion = clave.IndexOf('-');
            // guion > 1 requires at least one digit between "K" and the hyphen. For example, "K-3"
            // is rejected and "K11-3" gives slot 11, option 3.
            if (guion > 1 &&
                Entero(clave[1..guion], out int idSlot) &&
                Entero(clave[(guion + 1)..], out int idOpcion))
            {
                // Only this kind fills IdArticulo. For every other kind it stays 0.
                return new(TipoPlu.OpcionKit, idSlot, idOpcion);
            }
        }

        // The default value has Tipo set to its zero value and Id set to 0. Every recognised key
        // has Id greater than 0, so callers can tell the two apart by Id.
        return default;
    }

    // Un PLU con un cero o un negativo sería una clave que Interpretar() no reconoce, así que no se
    // construye.
    private static string Numero(int n)
    {
        if (n <= 0) throw new ArgumentOutOfRangeException(nameof(n), "Una clave de IxriZo es un número positivo.");
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Número decimal, positivo y en su forma canónica: «+1», «01», «1x», los espacios y el
    /// desbordamiento se niegan porque formarían una clave distinta a la que se emite y no
    /// amarrarían con nada.
    /// </summary>
    private static bool Entero(string texto, out int n)
    {
        n = 0;
        // NumberStyles.None already rejects signs and spaces. The round-trip comparison also
        // rejects leading zeros, such as "01", which would parse to 1 but do not match
        // Articulo(1).
        return texto.Length > 0 &&
               int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out n) &&
               n > 0 &&
               string.Equals(n.ToString(CultureInfo.InvariantCulture), texto, StringComparison.Ordinal);
    }
}
