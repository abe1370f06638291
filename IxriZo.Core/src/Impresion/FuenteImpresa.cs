#nullable enable

namespace IxriZo.Core.Impresion;

/// <summary>
/// La FUENTE en que se escriben la hoja y los reportes.
/// </summary>
public static class FuenteImpresa
{
    /// <summary>
    /// La clave de la configuración que guarda la fuente.
    /// </summary>
    public const string Clave = "RPT_FUENTE";

    /// <summary>
    /// Con lo que se escribe cuando no se dice con cuál.
    /// </summary>
    public const string PorOmision = "Segoe UI";

    /// <summary>Que de hecho se capturó una fuente.</summary>
    public static bool EstaCapturada(string? capturada) => !string.IsNullOrWhiteSpace(capturada);

    /// <summary>
    /// La fuente con la que se va a escribir y si la capturada no está instalada. Quien sabe qué fuentes hay
    /// instaladas las da, así que la regla queda comprobable.
    /// </summary>
    /// <remarks>
    /// Sin captura, la de omisión. Con captura, la instalada que se llame igual sin importar mayúsculas; si no hay
    /// ninguna, la de omisión y se avisa en <paramref name="noInstalada"/>.
    /// </remarks>
    public static string Resolver(string? capturada, IEnumerable<string>? instaladas, string? porOmision, out bool noInstalada)
    {
        noInstalada = false;
        // A blank fallback argument falls back again to "Segoe UI", so the result is never empty.
        var omision = string.IsNullOrWhiteSpace(porOmision) ? PorOmision : porOmision.Trim();
        if (!EstaCapturada(capturada))
        {
            return omision;
        }

        var nombre = capturada!.Trim();
        // Installed names are compared trimmed and case-insensitively, and the installed spelling
        // is what gets returned; null entries in the list are skipped by the comparison.
        var instalada = instaladas?.FirstOrDefault(f => string.Equals(f?.Trim(), nombre, StringComparison.OrdinalIgnoreCase));
        if (instalada != null)
        {
            return instalada.Trim();
        }

        // The flag is set only when a font was actually entered and not found; no entry is not
        // reported as missing.
        noInstalada = true;
        return omision;
    }
}
