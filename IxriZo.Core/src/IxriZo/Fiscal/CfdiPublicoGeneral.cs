namespace IxriZo.Fiscal;

/// <summary>
/// Constantes SAT para CFDI 4.0 de público en general.
/// </summary>
public static class CfdiPublicoGeneral
{
    /// <summary>
    /// Generic RFCs for domestic and foreign public-general receivers.
    /// </summary>
    public const string RfcGenericoNacional = "XAXX010101000";
    public const string RfcGenericoExtranjero = "XEXX010101000";
    public const string NombreGenerico = "PUBLICO EN GENERAL";
    /// <summary>Régimen receptor genérico (SAT 616) para CFDI al público en general.</summary>
    public const string RegimenReceptor = "616";
    public const string UsoCfdiGlobal = "S01";
    public const string Exportacion = "01";
    /// <summary>
    /// Time window, in hours, for stamping a global invoice.
    /// </summary>
    public const int PlazoTimbradoGlobalHoras = 24;

    /// <summary>
    /// Comparison trims surrounding whitespace and ignores case. Null or blank input returns false.
    /// </summary>
    public static bool EsRfcGenerico(string? rfc)
    {
        var normalizado = (rfc ?? string.Empty).Trim();
        return string.Equals(normalizado, RfcGenericoNacional, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalizado, RfcGenericoExtranjero, StringComparison.OrdinalIgnoreCase);
    }
}
