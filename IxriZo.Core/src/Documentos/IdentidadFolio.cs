using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using static System.StringComparer;

namespace IxriZo.Core.Documentos;

/// <summary>
/// Folio en la convención estándar: serie de una o dos letras, caja a dos dígitos y
/// consecutivo a ocho.
/// </summary>
public sealed record FolioEstandar(string Serie, int Caja, long Consecutivo);

/// <summary>
/// Lo que el usuario buscó: serie y folio, o el UUID de la factura.
/// </summary>
public sealed record FacturaBuscada(string? Serie, int? Folio, Guid? Uuid);

/// <summary>
/// Parses what a clerk types as a folio. Every entry point goes through Normalizar first, so the
/// patterns below only ever see trimmed, upper-case text.
/// </summary>
public static class FolioBuscado
{
    /// <summary>
    /// La convención de corte: <c>CC-…</c> o <c>CCL-…</c>, dos números y una secuencia
    /// opcional.
    /// </summary>
    private static readonly Regex Corte = new(
        @"^(CCL?)-(\d+)-(\d+)(?:-(\d+))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly one or two letters, two digits and eight digits; for example "AB0100000123" gives
    /// caja 1 and consecutivo 123.
    /// </summary>
    private static readonly Regex Estandar_ = new(
        @"^([A-Z]{1,2})(\d{2})(\d{8})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// La serie de una a diez letras y el folio de uno a diez dígitos, pegados o con
    /// espacios o guion entre ellos. El anclaje es de los dos lados a propósito: un texto
    /// con más palabras delante o detrás no pasa.
    /// </summary>
    private static readonly Regex SerieFolio = new(
        @"^([A-Z]{1,10})[\s\-]*(\d{1,10})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lo que el usuario escribe, sin espacios al borde y en mayúsculas. Un folio de corte
    /// sale con su último número a seis dígitos; lo que no le cabe al patrón vuelve intacto.
    /// </summary>
    public static string Normalizar(string? texto)
    {
        // Only spaces, tabs and line breaks are trimmed, and null becomes an empty string, so
        // callers never see null back.
        var t = (texto ?? "").Trim(' ', '\t', '\r', '\n').ToUpperInvariant();
        var m = Corte.Match(t);
        if (!m.Success) return t;
        var prefijo = m.Groups[1].Value;
        var corte = m.Groups[2].Value;
        // Only the last number is padded: "cc-5-12-7" becomes "CC-5-12-000007", and "CC-5-12"
        // becomes "CC-5-000012".
        return m.Groups[4].Success
            ? $"{prefijo}-{corte}-{m.Groups[3].Value}-{Seis(m.Groups[4].Value)}"
            : $"{prefijo}-{corte}-{Seis(m.Groups[3].Value)}";
    }

    /// <summary>
    /// El folio en la convención estándar, siempre que su serie sea una de las dadas;
    /// si no, <c>null</c>.
    /// </summary>
    public static FolioEstandar? Estandar(string? folio, IReadOnlyCollection<string> series)
    {
        var m = Estandar_.Match(folio ?? "");
        if (!m.Success) return null;
        var serie = m.Groups[1].Value;
        // The series comparison is ordinal, so it only matches list entries already written in
        // upper case.
        if (!series.Contains(serie, Ordinal)) return null;
        return new FolioEstandar(
            serie,
            int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            long.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Lo que el usuario trae escrito como folio: un UUID, o la serie y el folio.
    /// </summary>
    public static FacturaBuscada? Factura(string? texto)
    {
        // Normalizing first lets a lower-case UUID or series pass, since all later checks assume
        // upper case.
        var t = Normalizar(texto);
        if (t.Length == 0) return null;

        // El UUID entra solo con sus 36 caracteres y los guiones en su lugar.
        if (t.Length == 36
            && Guid.TryParseExact(t, "D", out var guid))
            return new FacturaBuscada(null, null, guid);

        // Serie de letras seguida del folio, pegados o separados.
        var compacto = SerieFolio.Match(t);
        if (!compacto.Success) return null;
        var serieC = compacto.Groups[1].Value;
        // Ten digits can exceed int; in that case the parse fails and the whole search returns
        // null rather than a truncated folio.
        if (!int.TryParse(compacto.Groups[2].Value,
                NumberStyles.None, CultureInfo.InvariantCulture, out var numeroC))
            return null;
        return new FacturaBuscada(serieC, numeroC, null);
    }

    /// <summary>El número con al menos seis dígitos, rellenado con ceros.</summary>
    private static string Seis(string consecutivo) =>
        long.Parse(consecutivo, CultureInfo.InvariantCulture).ToString("D6", CultureInfo.InvariantCulture);
}
