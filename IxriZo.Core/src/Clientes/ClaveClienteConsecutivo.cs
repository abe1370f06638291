using System.Globalization;

namespace IxriZo.Core.Clientes;

/// <summary>Resultado de planear la siguiente clave automática de cliente.</summary>
public sealed record ClaveClientePlan
{
    /// <summary>Clave completa ("01010023"), o null si no se puede generar.</summary>
    public string? Clave { get; init; }

    /// <summary>Prefijo de la serie ("0101"). Vacío cuando la tienda o la caja no caben en la clave.</summary>
    public string? Prefijo { get; init; } = "";

    /// <summary>Consecutivo asignado (1..9999). 0 cuando no hay clave.</summary>
    public int Consecutivo { get; init; }

    /// <summary>Mensaje al comprador cuando no se genera (serie llena, o IDs fuera de rango).</summary>
    public string Motivo { get; init; } = "";

    /// <summary>
    /// A plan counts as generated only when Clave has text; Motivo is the reason whenever it does
    /// not.
    /// </summary>
    public bool Generada => !string.IsNullOrEmpty(Clave);
}

/// <summary>
/// Consecutivo automático de cliente: TIENDA + CAJA + CLIENTE (requerimiento 5.7).
///
/// NACE EN `Core` Y NO SE QUEDA EN EL SHELL: otra pantalla arma la misma clave y
/// DEBEN salir las mismas claves, si no el mismo cliente tendría dos claves
/// distintas según la pantalla que lo capturó.
///
/// ─── FORMATO ──────────────────────────────────────────────────────────────────
/// `TTCCNNNN`, 8 caracteres, solo `0-9` (no lleva guion porque es referencia
/// interna, no folio fiscal).
///
/// ─── CONSECUTIVO: MAYOR + 1, NO CONTEO ────────────────────────────────────────
/// Se calcula desde la clave más grande ya usada en la serie, no contando cuántos
/// existen: así una clave que se haya vuelto a capturar a mano no arma un duplicado
/// por la vía automática. La lectura (`ConsecutivoDe`) ignora lo que no parezca
/// clave generada (cortas, con letras, prefijo ajeno) para no romper la serie con
/// datos mal capturados.
///
/// ─── TOPE Y BLOQUEO ───────────────────────────────────────────────────────────
/// La serie son 9999 por tienda+caja (5.7). Si llega a su tope se BLOQUEA: el
/// 10000 deformaría su propio prefijo y la serie entera dejaría de ser comparable.
/// La salida es capturar la clave a mano o usar otra caja.
/// </summary>
public static class ClaveClienteConsecutivo
{
    /// <summary>Dígitos asignados a la tienda dentro de la clave.</summary>
    public const int DigitosTienda = 2;

    /// <summary>Dígitos asignados a la caja dentro de la clave.</summary>
    public const int DigitosCaja = 2;

    /// <summary>Dígitos del consecutivo de cliente (0001..9999).</summary>
    public const int DigitosConsecutivo = 4;

    /// <summary>Longitud total de la clave (2 + 2 + 4).</summary>
    public const int LargoClave = DigitosTienda + DigitosCaja + DigitosConsecutivo;

    /// <summary>Número mayor de TIENDA que cabe en los 2 dígitos.</summary>
    public const int TiendaMaxima = 99;

    /// <summary>Número mayor de CAJA que cabe en los 2 dígitos.</summary>
    public const int CajaMaxima = 99;

    /// <summary>Consecutivo más alto de la serie (requerimiento 5.7: 9999).</summary>
    public const int ConsecutivoMaximo = 9999;

    /// <summary>
    /// Prefijo de la serie (<c>TTCC</c>), o null si TIENDA o CAJA no caben en sus
    /// 2 dígitos. NO se recorta: recortar pondría TIENDA 100 igual que TIENDA 10 y
    /// dos cajas compartirían serie — un cliente nuevo tomaría una clave de otra
    /// caja y las claves ya no serían únicas. Se rellena con ceros a la izquierda,
    /// que además deja a la clave ordenando igual que sus números:
    /// 0101 va antes que 0102 y que 0110, como 1 antes que 2 antes que 10.
    /// </summary>
    public static string? Prefijo(int idTienda, int idCaja)
    {
        // Zero is accepted and gives "00"; only negatives and values above 99 are refused.
        if (idTienda < 0 || idTienda > TiendaMaxima) return null;
        if (idCaja < 0 || idCaja > CajaMaxima) return null;

        // Example: tienda 1, caja 10 gives "0110".
        return
            idTienda.ToString("D" + DigitosTienda, CultureInfo.InvariantCulture) +
            idCaja.ToString("D" + DigitosCaja, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Patrón LIKE de SQL Server que abarca TODA la serie de UNA tienda+caja y
    /// nada más (no debe contar la clave de otra caja).
    /// </summary>
    public static string PatronLike(string prefijo)
    {
        // A null prefix gives a pattern of just the four digit classes, which would match
        // four-digit keys of any series.
        var patron = new System.Text.StringBuilder(prefijo ?? string.Empty);
        for (var i = 0; i < DigitosConsecutivo; i++) patron.Append("[0-9]");
        return patron.ToString();
    }

    /// <summary>
    /// Consecutivo de una clave existente, o 0 si esa clave NO pertenece a la
    /// serie o no tiene el formato generado. Solo ese "0" evita que una clave
    /// capturada a mano rompa el consecutivo siguiente.
    /// </summary>
    public static int ConsecutivoDe(string? clave, string? prefijo)
    {
        if (string.IsNullOrWhiteSpace(clave) || string.IsNullOrEmpty(prefijo)) return 0;

        var limpia = clave.Trim();
        // A key of the wrong length is ignored even when it starts with the prefix, so "010123" or
        // "010100231" never count.
        if (limpia.Length != LargoClave) return 0;

        // The digit check runs before the prefix check, so a key with letters is dropped even if
        // it begins with the right prefix.
        for (var i = 0; i < limpia.Length; i++)
            if (limpia[i] is < '0' or > '9') return 0; // letras o guion: capturada a mano.

        if (!limpia.StartsWith(prefijo, StringComparison.Ordinal)) return 0;

        // NumberStyles.None accepts only digits, which the loop above already guarantees. Example:
        // "01010023" with prefix "0101" gives 23.
        return int.TryParse(
            limpia.AsSpan(prefijo.Length),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var n) ? n : 0;
    }

    /// <summary>Mayor consecutivo de la serie entre las claves ya usadas (0 = ninguna).</summary>
    public static int MayorConsecutivo(IEnumerable<string?> clavesExistentes, string prefijo)
    {
        var mayor = 0;
        // A null list behaves like an empty series, so the next key starts at 0001.
        if (clavesExistentes is null) return mayor;

        foreach (var c in clavesExistentes)
        {
            var n = ConsecutivoDe(c, prefijo);
            if (n > mayor) mayor = n;
        }
        return mayor;
    }

    /// <summary>Próxima clave: consecutivo = MAYOR + 1, o se bloquea si la serie está llena.</summary>
    public static ClaveClientePlan Planear(int idTienda, int idCaja, int mayorConsecutivoUsado)
    {
        // The prefix is rebuilt from the IDs here rather than trusted from the caller.
        var prefijo = Prefijo(idTienda, idCaja);
        if (prefijo is null)
        {
            // Aquí los IDs VIENEN de la sesión: si se recortaran, dos cajas
            // compartirían serie.
            var quien = idTienda is < 0 or > TiendaMaxima
                ? $"La tienda {idTienda}"
                : $"La caja {idCaja}";
            // Both maxima are 99, and DigitosTienda equals DigitosCaja, so the same "2 dígitos"
            // wording fits whether the tienda or the caja is too large.
            var cuantos = idTienda is < 0 or > TiendaMaxima ? TiendaMaxima : CajaMaxima;

            return new ClaveClientePlan
            {
                Motivo =
                    $"{quien} no cabe en los {DigitosTienda} dígitos de la clave automática " +
                    $"(máximo {cuantos}). No se recorta a propósito: recortada compartiría serie " +
                    $"con otra y las claves se repetirían. Capture la clave a mano."
            };
        }

        // A negative highest value counts as 0, so the series starts at 1. Example: highest 23
        // gives 24; highest 9999 gives 10000, which is blocked below.
        var siguiente = (mayorConsecutivoUsado > 0 ? mayorConsecutivoUsado : 0) + 1;
        if (siguiente > ConsecutivoMaximo)
        {
            return new ClaveClientePlan
            {
                Prefijo = prefijo,
                Motivo =
                    $"La serie {prefijo} llegó a su tope de {ConsecutivoMaximo} clientes. " +
                    "Capture la clave a mano o use otra caja."
            };
        }

        // D4 pads to four digits. Example: prefix "0101" and 24 give "01010024".
        var siguienteForma = prefijo +
            siguiente.ToString("D" + DigitosConsecutivo, CultureInfo.InvariantCulture);

        return new ClaveClientePlan
        {
            Prefijo = prefijo,
            Consecutivo = siguiente,
            Clave = siguienteForma
        };
    }

    /// <summary>
    /// Lo que usa la pantalla: deduce la serie y su mayor consecutivo de las
    /// claves ya existentes y calcula la siguiente.
    /// </summary>
    public static ClaveClientePlan PlanearDesde(
        int idTienda,
        int idCaja,
        IEnumerable<string?> clavesExistentes)
    {
        var prefijo = Prefijo(idTienda, idCaja);
        // With an invalid prefix the keys are not scanned; Planear then reports the out-of-range
        // ID.
        var mayor = prefijo is null ? 0 : MayorConsecutivo(clavesExistentes, prefijo);
        return Planear(idTienda, idCaja, mayor);
    }
}
