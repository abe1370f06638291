using System;

namespace IxriZo.Core.Clientes;

/// <summary>
/// Identifica al cliente a partir de la lectura de un código de barras o de una tarjeta.
/// Es puro, como el resto de Core.Clientes: no consulta la BD ni conoce el término de búsqueda
/// de la consulta. Solo decide si un código leído es una *credencial* y, si lo es, qué *clave*
/// hay que buscar.
///
/// Una credencial es el código del cliente pintado en su plástico. A veces lleva delante un
/// prefijo fijo de la tienda. El prefijo es una cabecera, no parte de la clave.
///
/// Por qué existe <c>resolvioArticulo</c>: la lectora lee todo lo que se le ponga delante y no
/// distingue lo que se vende de la tarjeta del cliente. Si un código que identifica un
/// *artículo* acabara resolviéndose como cliente, el ticket se cobraría con la lista de precios
/// de otro comprador. Eso pasaría en silencio y afectaría a todas las líneas. Por eso el artículo
/// se busca siempre primero.
///
/// Un código se trata como credencial solo si:
///   - la caja tiene activa la identificación por tarjeta;
///   - el código trae el prefijo configurado;
///   - la clave restante mide lo que miden las credenciales de la tienda.
/// </summary>
public static class TarjetaCliente
{
    /// <param name="activo">Esta caja sí identifica al cliente por tarjeta.</param>
    /// <param name="codigo">El código tal como lo leyó la pistola.</param>
    /// <param name="prefijo">El prefijo de credencial de la tienda ("" si no hay).</param>
    /// <param name="longitud">Cuánto mide la clave (0 = no se comprueba).</param>
    /// <param name="resolvioArticulo">
    /// Si el código ya se resolvió como artículo, no se trata como cliente.
    /// </param>
    /// <returns>True y la clave a buscar, o false y el motivo de haberlo descartado.</returns>
    public static LecturaTarjeta Reconocer(bool activo, string codigo, string prefijo, int longitud, bool resolvioArticulo)
    {
        // The switch is checked before anything else, so a till with card identification off
        // rejects every code, even a valid credential.
        if (!activo)
            return new LecturaTarjeta(false, string.Empty,
                "Esta caja no identifica al cliente por tarjeta.");

        // This goes before any parsing: a code already resolved as an article never reaches prefix
        // or length checks, whatever it looks like.
        if (resolvioArticulo)
            return new LecturaTarjeta(false, string.Empty,
                "El código es de un artículo: se vende el artículo. Cambiar de cliente por " +
                "accidente repreciaría el ticket entero sin que nada se vea en pantalla.");

        // A null code is treated as empty, and surrounding blanks from the scanner are dropped
        // before any check.
        var codigoLeido = (codigo ?? string.Empty).Trim();
        if (codigoLeido.Length == 0)
            return new LecturaTarjeta(false, string.Empty, "No se leyó ningún código.");

        var pref = (prefijo ?? string.Empty).Trim();
        var clave = codigoLeido;

        // With no prefix configured, the whole trimmed code is the key and only the length rule
        // can reject it.
        if (pref.Length > 0)
        {
            // The prefix match ignores case, so a lowercase scan of an uppercase prefix still
            // counts as a credential.
            if (!codigoLeido.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                return new LecturaTarjeta(false, string.Empty,
                    $"El código no trae el prefijo de credencial («{pref}»): se trata como artículo.");

            // Example: prefix "CL" and code "CL-35289" leave "-35289" here; the separator trim
            // below turns it into "35289".
            clave = codigoLeido[pref.Length..].Trim();

            // Tras recortar el prefijo se quitan los separadores sobrantes, para que "*35289"
            // y "35289" sean la misma credencial.
            clave = clave.TrimStart('-', '*', '/', ' ');
            // A code that is only the prefix, or the prefix plus separators, is rejected rather
            // than searching for an empty key.
            if (clave.Length == 0)
                return new LecturaTarjeta(false, string.Empty,
                    "La credencial trae el prefijo pero no la clave del cliente.");
        }

        // Sin esta comprobación, un código de artículo que por casualidad empezara por el
        // prefijo se confundiría con una credencial.
        if (longitud > 0 && clave.Length != longitud)
            return new LecturaTarjeta(false, string.Empty,
                $"La clave leída mide {clave.Length} y las credenciales de esta tienda miden {longitud}: se trata como artículo.");

        // The returned key keeps its original case; only the prefix comparison ignores it.
        return new LecturaTarjeta(true, clave, $"Credencial de cliente: se busca la clave «{clave}».");
    }

    /// <summary>
    /// La línea exacta que se pinta en la credencial: prefijo + clave. Es la misma regla que
    /// <see cref="Reconocer"/>, pero a la inversa. Tiene que devolver exactamente el código que
    /// se le entrega a la lectora, o dejarán de coincidir.
    /// </summary>
    public static string CodigoDeCredencial(string claveCliente, string prefijo)
    {
        // An empty or null key yields an empty string, never a bare prefix that would read back as
        // a credential with no key.
        var clave = (claveCliente ?? string.Empty).Trim();
        if (clave.Length == 0) return string.Empty;

        var pref = (prefijo ?? string.Empty).Trim();
        // No separator is inserted, so Reconocer on this output gives back the same key as long as
        // the key does not itself begin with '-', '*', '/' or a space.
        return pref.Length == 0 ? clave : $"{pref}{clave}";
    }
}
