using System.Globalization;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// La parte de la configuración de caja que decide su hora: «Servidor Azure», su diferencia horaria, la
/// diferencia fija en minutos y la zona horaria de la tienda.
/// </summary>
public sealed record HoraCajaConfig(bool AzureHabilitado, int AzureHoras, int? OffsetMinutos, string ZonaId)
{
    /// <summary>«TRUE» cuando «Servidor Azure» está marcado.</summary>
    public const string ClaveAzure = "AZURE_SERVIDOR_HABILITADO";

    /// <summary>Diferencia horaria de «Servidor Azure», en horas.</summary>
    public const string ClaveHoras = "AZURE_OFFSET_HORAS";

    /// <summary>Diferencia fija en minutos.</summary>
    public const string ClaveMinutos = "TimeOffsetMinutes";

    /// <summary>
    /// Store time zone id.
    /// </summary>
    public const string ClaveZona = "TimeZoneId";

    /// <summary>Las claves de arriba, en el orden en que se leen.</summary>
    public static readonly IReadOnlyList<string> Claves =
        [ClaveAzure, ClaveHoras, ClaveMinutos, ClaveZona];

    /// <summary>
    /// La configuración vacía: «Servidor Azure» desmarcado, 0 horas, sin diferencia fija y sin zona.
    /// </summary>
    public static readonly HoraCajaConfig SinConfigurar = new(false, 0, null, string.Empty);

    /// <summary>
    /// Arma la configuración a partir de lo que trae la base: <paramref name="leer"/> devuelve el valor de cada
    /// clave (<see cref="Claves"/>) o null si no lo hay.
    /// </summary>
    public static HoraCajaConfig Desde(Func<string, string?> leer)
    {
        // Each key is read once, in the order of Claves.
        if (leer is null) throw new ArgumentNullException(nameof(leer));

        var marca = leer(ClaveAzure) ?? string.Empty;
        var horas = leer(ClaveHoras) ?? string.Empty;
        // Only the minutes and the zone are trimmed. The hours are parsed as they come, so spaces
        // around them make them fall back to 0.
        var offset = (leer(ClaveMinutos) ?? string.Empty).Trim();
        var zona = (leer(ClaveZona) ?? string.Empty).Trim();

        // Solo «TRUE» (sin distinguir mayúsculas) marca Azure; cualquier otro valor lo deja apagado.
        var azure = string.Equals(marca, "TRUE", StringComparison.OrdinalIgnoreCase);

        // Un valor que no es entero no rompe la lectura: deja 0 horas.
        var horasAzure = int.TryParse(horas, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

        // Sin un entero válido no hay diferencia fija: queda null.
        int? minutos = int.TryParse(offset, NumberStyles.Integer, CultureInfo.InvariantCulture, out var min) ? min : null;

        // A missing or empty zone stays an empty string, never null.
        return new HoraCajaConfig(azure, horasAzure, minutos, zona);
    }
}
