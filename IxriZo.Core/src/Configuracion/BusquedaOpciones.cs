using IxriZo.Core.Datos;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// La lógica de la búsqueda dentro de Configuración, separada del formulario para poderla probar.
/// </summary>
public static class BusquedaOpciones
{
    /// <summary>
    /// Desde cuántas letras se busca.
    /// </summary>
    public const int LargoMinimo = 2;

    /// <summary>
    /// Si el texto amerita buscar.
    /// </summary>
    public static bool HayQueBuscar(string? termino)
    {
        // Letters are summed across all parts, so two one-letter words ("a b") reach the minimum
        // of 2 just like one two-letter word.
        var letras = 0;
        foreach (var parte in TextoBusqueda.Partes(termino))
        {
            // Se cuentan las letras de cada parte ya normalizada, sin espacios.
            letras += TextoBusqueda.Normalizar(parte).Trim().Length;
        }
        return letras >= LargoMinimo;
    }

    /// <summary>
    /// Coincidencia simple.
    ///
    /// Se prueba dos veces: con el texto como está y luego partido por las mayúsculas, para que un
    /// texto escrito junto («DíasDeRetiros») también se encuentre por cada una de sus palabras.
    /// </summary>
    public static bool Coincide(string? textoPantalla, string? termino) =>
        !string.IsNullOrWhiteSpace(textoPantalla)
        && HayQueBuscar(termino)
        && (TextoBusqueda.Coincide(textoPantalla, termino)
            || TextoBusqueda.Coincide(Legible(textoPantalla), termino));

    /// <summary>
    /// El texto como se lee: con un espacio antes de cada palabra que empieza en mayúscula si está
    /// escrito junto.
    /// </summary>
    public static string Legible(string? texto)
    {
        // Null and empty both give an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(texto)) return string.Empty;

        // The extra 8 is room for the inserted spaces and only sizes the buffer; longer results
        // still grow.
        var sb = new System.Text.StringBuilder(texto.Length + 8);
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];
            // The first character never gets a space before it, even if it is uppercase.
            if (i > 0 && char.IsUpper(c))
            {
                var anterior = texto[i - 1];
                // Separa en las dos formas reales: «SistemaOK» (mayúscula sigue a minúscula) y
                // «OKNegra» (un bloque de mayúsculas termina cuando empieza la palabra común).
                var sigueOtraPalabra = i + 1 < texto.Length && char.IsLower(texto[i + 1]);
                // "DíasDeRetiros" gives "Días De Retiros" and "OKNegra" gives "OK Negra", while
                // "SistemaOK" gives "Sistema OK" and a trailing block like "OK" stays together.
                if (char.IsLower(anterior) || (char.IsUpper(anterior) && sigueOtraPalabra))
                    sb.Append(' ');
            }
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>Si es la misma búsqueda de antes con distinto uso de mayúsculas.</summary>
    public static bool MismaBusqueda(string? anterior, string? actual) =>
        HayQueBuscar(anterior) && HayQueBuscar(actual)
        && string.Equals(TextoBusqueda.Normalizar(anterior).Trim(),
            TextoBusqueda.Normalizar(actual).Trim(), System.StringComparison.Ordinal);

    /// <summary>
    /// El siguiente índice en redondo. Sin nada enfocado o al final, se vuelve a la primera.
    /// </summary>
    public static int Siguiente(int actual, int cantidad)
    {
        // With no matches it returns -1, which Aviso turns into an empty text.
        if (cantidad <= 0) return -1;
        // Wraps around: with 3 matches, 2 goes to 0 and -1 goes to 0.
        return actual < 0 || actual >= cantidad - 1 ? 0 : actual + 1;
    }

    /// <summary>
    /// Lo que se le dice al cajero entre una coincidencia y la otra.
    /// </summary>
    public static string Aviso(int indice, int cantidad)
    {
        // An out-of-range index shows nothing instead of a wrong count.
        if (cantidad <= 0 || indice < 0 || indice >= cantidad) return string.Empty;
        // With one match, "F3: la siguiente" is left out because there is nowhere else to go.
        return cantidad == 1
            ? "1 de 1"
            : $"{indice + 1} de {cantidad} · F3: la siguiente";
    }
}
