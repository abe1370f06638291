using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Compara el impuesto capturado de un artículo (objeto de impuesto y tasa) con el de su esquema
/// fiscal, y decide cuál rige en el comprobante.
///
/// Solo se compara lo que el esquema trae: si el esquema no trae objeto, no se revisa el objeto; si
/// no trae tasa, no se revisa la tasa. Lo que el esquema sí trae manda sobre lo capturado.
///
/// LA TASA. Puede llegar en porcentaje (16/8/0) o en fracción (0.16/0.08/0); siempre se compara en
/// fracción (ver <see cref="Fraccion"/>).
/// </summary>
public static class EsquemaImpuestoArticulo
{
    /// <summary>
    /// Tolerancia, en fracción, para decir "esta tasa coincide". 0.00005, no 0.005: con 0.005 un 4 %
    /// capturado y un 4.49 % del esquema se habrían dado por iguales.
    /// </summary>
    public const decimal Tolerancia = 0.00005m;

    /// <summary>La tasa en FRACCIÓN; tolera que llegue en PORCENTAJE.</summary>
    public static decimal? Fraccion(decimal? tasa)
        => tasa is { } t ? (t > 1m ? t / 100m : t) : (decimal?)null;

    /// <summary>
    /// El impuesto que rige: el objeto y la tasa del esquema cuando los trae; lo que falte se toma del
    /// artículo. La tasa va en fracción.
    /// </summary>
    public static (string? Objeto, decimal Tasa) Efectivo(string? objetoEsquema, decimal? tasaEsquema, string? objetoArticulo, decimal tasaArticulo)
    {
        // Blank values count as missing, so a blank scheme object falls back to the item's object.
        var objeto = Limpio(objetoEsquema) ?? Limpio(objetoArticulo);
        // The scheme rate wins even when it is zero; the final 0 is only reachable when the scheme
        // has no rate, since the item's rate is never null.
        var tasa = Fraccion(tasaEsquema) ?? Fraccion(tasaArticulo) ?? 0m;
        return (objeto, tasa);
    }

    /// <summary>
    /// ¿El artículo conserva su impuesto capturado? Sí cuando no hay <see cref="Motivo"/> para
    /// cambiarlo: lo que trae el esquema coincide con lo capturado.
    /// </summary>
    public static bool Conservar(string? objetoEsquema, decimal? tasaEsquema, string? objetoCapturado, decimal tasaCapturada)
        => Motivo(objetoEsquema, tasaEsquema, objetoCapturado, tasaCapturada) is null;

    /// <summary>
    /// Lo que llevó a NO conservar el impuesto capturado, en texto humano; <c>null</c> si se conserva.
    /// El objeto se compara sin distinguir mayúsculas y la tasa con <see cref="Tolerancia"/>.
    /// </summary>
    public static string? Motivo(string? objetoEsquema, decimal? tasaEsquema, string? objetoCapturado, decimal tasaCapturada)
    {
        var objE = Limpio(objetoEsquema);
        var objC = Limpio(objetoCapturado);
        // An object in the scheme against a blank capture counts as a mismatch; with no object in
        // the scheme, the object is not checked.
        if (objE is not null && !string.Equals(objE, objC, StringComparison.OrdinalIgnoreCase))
            return $"el esquema dice objeto {objE} y se capturó {(objC is null ? "(vacío)" : objC)}";

        var tasaE = Fraccion(tasaEsquema);
        // The captured rate goes through the same conversion, so a captured 16 and a scheme rate
        // of 0.16 compare equal.
        var tasaC = Fraccion(tasaCapturada) ?? 0m;
        // Example: a scheme rate of 0.16 and a captured rate of 0.1600 differ by 0, so the capture
        // is kept; 0.16 against 0.08 differs by 0.08, beyond the tolerance, so a reason is
        // returned.
        if (tasaE is { } te && Math.Abs(te - tasaC) > Tolerancia)
            return $"el esquema dice IVA {Pct(te)} y se capturó {Pct(tasaC)}";

        return null;
    }

    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Prints the fraction as a percentage with up to two decimals, so 0.16 reads "16 %" and 0.045
    /// reads "4.5 %".
    /// </summary>
    private static string Pct(decimal f) => (f * 100m).ToString("0.##", CultureInfo.InvariantCulture) + " %";
}
