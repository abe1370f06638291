using System.Globalization;
using System.Text;

namespace IxriZo.Core.Catalogos;

/// <summary>
/// Huella determinista de un conjunto de datos capturados en un formulario.
///
/// La huella normaliza TODO VALOR ANTES DE COMPARAR: null, string vacía y
/// cualquier tipo. La cadena vacía es un valor capturado como vacío, contra el
/// cual se compara.
///
/// ES PURA: no toca BD ni UI.
/// </summary>
public static class HuellaCaptura
{
    /// <summary>Separa campos. El separador se retira del dato mismo
    /// (ver <see cref="Limpiar"/>), así que no hay ambigüedad posible.</summary>
    private const char SepCampo = (char)0x1F;

    /// <summary>
    /// Separates rows, as SepCampo separates fields; Limpiar also removes it from the data, so a
    /// value can never make a field look like a new row.
    /// </summary>
    private const char SepRenglon = (char)0x1E;

    // ------------------------------------------------------------ normalizar

    /// <summary>
    /// Devuelve la forma canónica de un valor.
    ///
    ///  - null y <see cref="DBNull"/> ⇒ cadena vacía.
    ///  - La cadena vacía se CONSERVA.
    ///  - Números: cultura invariante, sin ceros no significativos al final.
    ///  - Fechas: formato invariante con siete decimales de segundo.
    /// </summary>
    public static string Normalizar(object? valor)
    {
        // Null and DBNull both give the empty string, so a field that was never set and one
        // captured as empty have the same fingerprint.
        if (valor is null || valor is DBNull)
        {
            return string.Empty;
        }

        switch (valor)
        {
            case string s:
                // Leading and trailing spaces are dropped, so "abc " and "abc" count as the same
                // value and typing only spaces is not an edit.
                return Limpiar(s.Trim());
            case char c:
                return Limpiar(c.ToString().Trim());
            case bool b:
                return b ? "1" : "0";
            case decimal d:
                return Numero(d);
            case double f:
                return Flotante(f);
            case float g:
                return Flotante(g);
            case sbyte:
            case byte:
            case short:
            case ushort:
            case int:
            case uint:
            case long:
                // Entero: sin decimales posibles. Se lleva a decimal para que
                // 5 y 5.0 produzcan la misma huella.
                return Numero(Convert.ToDecimal(valor, CultureInfo.InvariantCulture));
            // ulong is kept out of the decimal path above: it is formatted directly because its
            // whole range does not need the conversion.
            case ulong u:
                return u.ToString(CultureInfo.InvariantCulture);
            case DateTime dt:
                // DateTimeKind is not part of this format, so the same clock value in Utc and
                // Local gives the same fingerprint.
                return dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            case DateTimeOffset dto:
                return dto.ToString("o", CultureInfo.InvariantCulture);
            case TimeSpan ts:
                return ts.ToString("c", CultureInfo.InvariantCulture);
            case Guid guid:
                return guid.ToString("D");
            case byte[] bytes:
                // Hash de longitud + contenido. Así un cambio en un byte medio
                // de una imagen también cuenta como cambio.
                return "b" + bytes.Length.ToString(CultureInfo.InvariantCulture) + ":" + Fnv1a(bytes).ToString("x16", CultureInfo.InvariantCulture);
            case Enum e:
                // An enum is recorded by its numeric value, so renaming a member does not change
                // the fingerprint, but renumbering it does.
                return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            // This sits after the specific cases, so it only catches formattable types not matched
            // above; it uses invariant culture so the result does not depend on the machine's
            // settings.
            case IFormattable f:
                return Limpiar((f.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty).Trim());
            default:
                return Limpiar((valor.ToString() ?? string.Empty).Trim());
        }
    }

    /// <summary>
    /// Huella de una GRILLA completa, dependiente del ORDEN de las filas:
    /// reordenar la grilla produce otra huella.
    /// </summary>
    public static string DeRenglones(IEnumerable<IReadOnlyList<object?>>? renglones)
    {
        if (renglones is null)
        {
            // Null gives "0#", the same as an empty sequence, so "no grid" and "grid with no rows"
            // are not told apart.
            return "0#";
        }

        var sb = new StringBuilder();
        var cuenta = 0;
        foreach (IReadOnlyList<object?> fila in renglones)
        {
            // The count goes up whether or not the row has fields, so an empty row still adds a
            // separator and still counts.
            if (cuenta++ > 0)
            {
                sb.Append(SepRenglon);
            }

            for (var i = 0; i < fila.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(SepCampo);
                }

                sb.Append(Normalizar(fila[i]));
            }
        }

        // El número de renglones entra en la huella: dos grillas con la misma
        // cola pero distinta cantidad de filas deben diferir.
        return cuenta.ToString(CultureInfo.InvariantCulture) + "#" + sb;
    }

    // ------------------------------------------------------------- comparar

    /// <summary>
    /// Lista los campos cuya huella cambió ENTRE DOS INSTANTÁNEAS.
    ///
    /// Un campo que no está en la instantánea anterior se compara contra la
    /// cadena vacía: solo cuenta como cambio si el valor actual no es vacío.
    /// </summary>
    public static List<TClave> Diferencias<TClave>(
        IReadOnlyDictionary<TClave, string>? antes,
        IReadOnlyDictionary<TClave, string>? ahora) where TClave : notnull
    {
        var cambiados = new List<TClave>();
        if (ahora is null)
        {
            return cambiados;
        }

        foreach (KeyValuePair<TClave, string> par in ahora)
        {
            string previa;
            // Only keys in ahora are checked; a key that is only in antes is never reported, so a
            // removed field is not a difference.
            if (antes is null || !antes.TryGetValue(par.Key, out string? guardada))
            {
                // No lo conocíamos: se parte de VACÍO y se compara contra el
                // valor actual.
                previa = string.Empty;
            }
            else
            {
                previa = guardada ?? string.Empty;
            }

            // Ordinal comparison: "A" and "a" differ, because the values are expected to be
            // normalised already.
            if (!string.Equals(previa, par.Value ?? string.Empty, StringComparison.Ordinal))
            {
                cambiados.Add(par.Key);
            }
        }

        return cambiados;
    }

    /// <summary>¿Hay al menos un campo cambiado?</summary>
    public static bool HayDiferencias<TClave>(
        IReadOnlyDictionary<TClave, string>? antes,
        IReadOnlyDictionary<TClave, string>? ahora) where TClave : notnull
        => Diferencias(antes, ahora).Count > 0;

    // -------------------------------------------------------------- auxiliares

    private static string Numero(decimal d)
    {
        if (d == 0m)
        {
            return "0";
        }

        // Example: 5.50m gives "5.5" and 5.0m gives "5"; the 28 '#' cover decimal's full scale.
        return d.ToString("0.############################", CultureInfo.InvariantCulture);
    }

    private static string Flotante(double f)
    {
        if (double.IsNaN(f) || double.IsInfinity(f))
        {
            return f.ToString(CultureInfo.InvariantCulture);
        }

        // decimal sólo cubre ±7.9E+28. Fuera de ese rango se cae al formato
        // ida-y-vuelta exacto de double.
        if (Math.Abs(f) < 7.9E+27)
        {
            try
            {
                // The cast to decimal keeps about 15 significant digits, so 0.1 gives "0.1" and
                // not the full binary expansion that "R" would show.
                return Numero((decimal)f);
            }
            catch (OverflowException)
            {
                // se cae al formato ida-y-vuelta
            }
        }

        return f.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string Limpiar(string s)
    {
        // Si un dato trae estos caracteres los sustituimos por un espacio antes
        // de unir, para que dos campos o renglones no se fundan.
        return s.IndexOf(SepCampo) >= 0 || s.IndexOf(SepRenglon) >= 0
            ? s.Replace(SepCampo, ' ').Replace(SepRenglon, ' ')
            : s;
    }

    private static ulong Fnv1a(byte[] datos)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong primo = 1099511628211UL;
        ulong hash = offset;
        foreach (byte b in datos)
        {
            // FNV-1a 64-bit: XOR the byte first, then multiply; the multiplication wraps around
            // modulo 2^64.
            hash = (hash ^ b) * primo;
        }

        return hash;
    }
}
