using System.Text.RegularExpressions;

namespace IxriZo.Core.Licencias;

public sealed record AceptacionContrato(string? Version, string? Fecha, string? Usuario, string? Equipo, string? Modo);

/// <summary>
/// Lo que se lee del contrato de uso que se acepta al instalar IxriZo: su versión, sus huecos sin llenar y la
/// descripción del registro de la aceptación.
/// </summary>
public static class ContratoLicencia
{
    public const string NombreRecurso = "IxriZo.Legal.LICENCIA.txt";
    public const string LlaveRegistro = @"SOFTWARE\Zenlabex\IxriZo\ContratoLicencia";
    public const string ModoDesatendido = "desatendida";

    /// <summary>La versión del encabezado, o <c>null</c> si no se reconoce. Se busca en las primeras seis líneas.</summary>
    public static string? Version(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return null;

        // Carriage returns are removed so "\r\n" files split the same as "\n" files before taking
        // the first six lines.
        string cabecera = string.Join("\n", texto.Replace("\r", "").Split('\n').Take(6));
        // Multiline lets the ^ anchor match at the start of any of those six lines, not just the
        // first.
        var m = RxVersion.Match(cabecera);

        // Only the numeric part is returned, e.g. "Versión 2.1" gives "2.1".
        return m.Success ? m.Groups["v"].Value : null;
    }

    /// <summary>
    /// Todos los huecos del texto, único y sin repetir, en el orden en que aparecen.
    /// </summary>
    public static IReadOnlyList<string> Huecos(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
            return [];

        var vistos = new HashSet<string>(StringComparer.Ordinal);
        var huecos = new List<string>();

        foreach (Match m in RxHueco.Matches(texto))
        {
            // Ordinal comparison means "[Nombre]" and "[nombre]" count as different gaps; only the
            // first occurrence of each is kept.
            if (vistos.Add(m.Value))
                huecos.Add(m.Value);
        }

        return huecos;
    }

    /// <summary>
    /// La frase «versión … aceptada» que se le muestra a la operadora, o la que dice que NO hay registro.
    /// <c>versionVigente</c>, si se da, nombra la versión del texto que se muestra: si no es la aceptada, se dice.
    /// </summary>
    public static string DescribirAceptacion(AceptacionContrato? a, string? versionVigente)
    {
        // A record without a version is treated the same as no record at all, even if other fields
        // are filled.
        if (a is null || string.IsNullOrWhiteSpace(a.Version))
        {
            return "Esta computadora no tiene registro de la aceptación del contrato. Se registra al instalar IxriZo " +
                   "con el instalador; una instalación anterior a la publicación del contrato, o una que solo recibió " +
                   "actualizaciones automáticas, no lo tiene.";
        }

        var version = a.Version!.Trim();
        var fecha = FechaLegible(a.Fecha);
        var quien = string.IsNullOrWhiteSpace(a.Usuario) ? "(sin dato)" : a.Usuario!.Trim();
        var donde = string.IsNullOrWhiteSpace(a.Equipo) ? "" : " en el equipo " + a.Equipo!.Trim();
        // Only the exact mode "desatendida" (case-insensitive, trimmed) adds the
        // unattended-install note.
        var forma = string.Equals(a.Modo?.Trim(), ModoDesatendido, StringComparison.OrdinalIgnoreCase)
            ? " (instalación desatendida, con el parámetro /ACEPTARLICENCIA)"
            : "";

        var texto = $"Versión {version} aceptada al instalar el {fecha} por el usuario de Windows {quien}{donde}{forma}.";

        // Versions are compared ordinally after trimming, so "2.0" and "2" count as different.
        if (!string.IsNullOrWhiteSpace(versionVigente) && !string.Equals(versionVigente!.Trim(), version, StringComparison.Ordinal))
            texto += " El texto siguiente es la versión " + versionVigente!.Trim() + ", que en esta computadora no se ha aceptado.";

        return texto;
    }

    /// <summary>
    /// Una fecha <c>AAAA-MM-DD HH:MM:SS</c> (o sin segundos, o sin hora) en formato <c>dd/MM/yyyy</c>, con la hora
    /// si la trae. Si el valor no se reconoce, se muestra tal cual; no se inventa una fecha.
    /// </summary>
    public static string FechaLegible(string? fecha)
    {
        if (string.IsNullOrWhiteSpace(fecha))
            return "(fecha sin registrar)";

        var s = fecha!.Trim();
        string[] formatos = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"];

        if (DateTime.TryParseExact(s, formatos, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
        {
            // Midnight from a date-only value prints without time; "2024-05-01 00:00" keeps
            // "00:00" because its length exceeds ten.
            return d.TimeOfDay == TimeSpan.Zero && s.Length <= 10
                ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : d.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Unparseable values are returned as captured, so the user sees exactly what was recorded.
        return s;
    } 

    private static readonly Regex RxVersion = new(
        @"^\s*Versi[oó]n\s+(?<v>\d+(\.\d+)*)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline);

    // Un hueco: texto entre corchetes, en una sola línea, de hasta 120 caracteres.
    private static readonly Regex RxHueco = new(@"\[[^\]\r\n]{1,120}\]", RegexOptions.CultureInvariant);
}
