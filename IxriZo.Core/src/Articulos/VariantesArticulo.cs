using System.Globalization;
using System.Text;

namespace IxriZo.Core.Articulos;

/// <summary>
/// Un eje de variante capturado: su nombre y sus valores en lista, sin rangos.
/// </summary>
public sealed record EjeVariante(string Nombre, IReadOnlyList<string> Valores);

/// <summary>
/// Una variante que se va a crear a partir de una combinación de valores.
/// </summary>
public sealed class VarianteArticulo
{
    /// <summary><c>clave_base</c> + sufijos, separados con guion. Sufijo = valor normalizado.</summary>
    public string Clave { get; init; } = string.Empty;

    /// <summary><c>nombre_base</c> + los valores con espacio.</summary>
    public string Nombre { get; init; } = string.Empty;

    /// <summary>Un valor por eje, con el nombre del eje como clave.</summary>
    public IReadOnlyDictionary<string, string> Valores { get; init; } = new Dictionary<string, string>();
}

/// <summary>Una combinación que no se va a crear y la razón.</summary>
public sealed record VarianteDescartada(string Clave, string Nombre, string Motivo);

/// <summary>
/// El plan completo para el aviso de confirmación.
/// <c>Bloqueado</c> = el guardado no puede seguir (demasiadas combinaciones o sin datos):
/// la UI no ofrece ni escribe nada.
/// </summary>
public sealed class PlanVariantes
{
    public bool Bloqueado { get; init; }
    public IReadOnlyList<VarianteArticulo> Crear { get; init; } = Array.Empty<VarianteArticulo>();
    public IReadOnlyList<VarianteDescartada> Descartadas { get; init; } = Array.Empty<VarianteDescartada>();
    public string Resumen { get; init; } = string.Empty;
}

/// <summary>
/// Genera las variantes de un artículo como producto de sus ejes.
/// </summary>
public static class VariantesArticulo
{
    /// <summary>Largo máximo de la clave del artículo.</summary>
    public const int LargoMaximoClave = 50;

    /// <summary>Largo máximo del nombre del artículo.</summary>
    public const int LargoMaximoNombre = 200;

    /// <summary>
    /// Número máximo de combinaciones que se permite generar de una vez.
    /// </summary>
    public const int TopeVariantes = 1000;

    /// <summary>Separador de la clave: «PTH-100-WH-32».</summary>
    public const string SeparadorClave = "-";

    public static PlanVariantes Planear(string claveBase, string nombreBase,
        IEnumerable<EjeVariante> ejes, IEnumerable<string> clavesExistentes)
    {
        string baseCve = (claveBase ?? string.Empty).Trim();
        string baseNom = (nombreBase ?? string.Empty).Trim();
        if (baseCve.Length == 0)
            return Bloqueo("Falta la clave del artículo base: es el prefijo de todas las que se van a generar.");

        // Los valores vacíos se ignoran, y también los ejes sin nombre o sin valores.
        var usables = new List<EjeVariante>();
        foreach (var eje in ejes ?? Array.Empty<EjeVariante>())
        {
            if (eje == null) continue;
            string nombre = (eje.Nombre ?? string.Empty).Trim();
            var valores = (eje.Valores ?? Array.Empty<string>())
                .Select(v => (v ?? string.Empty).Trim())
                .Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An axis without a name or without values drops out silently instead of blocking, so
            // it cannot zero out the product.
            if (nombre.Length == 0 || valores.Count == 0) continue;
            usables.Add(new EjeVariante(nombre, valores));
        }
        if (usables.Count == 0)
            return Bloqueo("No hay ningún eje con valores capturados: no hay nada que generar.");

        // Tope ANTES de generar: con varios ejes grandes se revientan estructuras y memoria
        // antes de llegar a la pregunta.
        long totalCrudo = 1;
        // The product is checked step by step and stops once past the limit; long keeps 1000 times
        // one axis count from overflowing.
        foreach (var e in usables)
        {
            totalCrudo *= e.Valores.Count;
            if (totalCrudo > TopeVariantes) break;
        }
        if (totalCrudo > TopeVariantes)
            return Bloqueo($"La selección produce más de {TopeVariantes:N0} artículos " +
                          $"({string.Join(" × ", usables.Select(e => e.Valores.Count))}). " +
                          "Genere por partes: borrar lo que sobra es de uno en uno, y el que ya se usó no se puede borrar.");

        // Existing keys are compared trimmed and case-insensitive, matching how new keys are
        // checked.
        var existentes = new HashSet<string>(
            (clavesExistentes ?? Array.Empty<string>()).Select(c => (c ?? string.Empty).Trim())
                .Where(c => c.Length > 0), StringComparer.OrdinalIgnoreCase);

        var crear = new List<VarianteArticulo>();
        var descartadas = new List<VarianteDescartada>();
        // Dos valores que normalizan a lo mismo pueden PRODUCIR LA MISMA CLAVE.
        var clavesNuevas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The checks run in order, so each combination carries a single reason: length, then name,
        // then repeated key, then existing key.
        foreach (var combo in Combinar(usables))
        {
            var cve = new StringBuilder(baseCve);
            var nom = new StringBuilder(baseNom);
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (ejeNombre, valor) in combo)
            {
                cve.Append(SeparadorClave).Append(NormalizarClave(valor));
                nom.Append(' ').Append(valor);
                valores[ejeNombre] = valor;
            }
            string clave = cve.ToString();
            string nombre = nom.ToString().Trim();

            // A key that is too long never enters clavesNuevas, so a later duplicate of it is
            // reported as too long again, not as repeated.
            if (clave.Length > LargoMaximoClave)
                descartadas.Add(new VarianteDescartada(clave, nombre,
                    $"La clave queda en {clave.Length} caracteres y solo caben {LargoMaximoClave}. " +
                    "Acorte la clave del artículo base o los valores."));
            else if (nombre.Length > LargoMaximoNombre)
                descartadas.Add(new VarianteDescartada(clave, nombre,
                    $"El nombre queda en {nombre.Length} caracteres y solo caben {LargoMaximoNombre}."));
            else if (!clavesNuevas.Add(clave))
                descartadas.Add(new VarianteDescartada(clave, nombre,
                    "Dos combinaciones producen la MISMA clave. Distinga los valores " +
                    "(por ejemplo «Rojo» y «Rosa» dan las dos «RO»)."));
            else if (existentes.Contains(clave))
                descartadas.Add(new VarianteDescartada(clave, nombre, "Ya existe un artículo con esa clave: se deja como está."));
            else
                crear.Add(new VarianteArticulo { Clave = clave, Nombre = nombre, Valores = valores });
        }

        return new PlanVariantes
        {
            Crear = crear,
            Descartadas = descartadas,
            Bloqueado = false,
            Resumen = Describir(crear.Count, descartadas.Count, usables),
        };
    }

    /// <summary>
    /// Normaliza una parte de la clave a UNA palabra: sin tildes, sin espacios ni puntuación,
    /// todo junto y en mayúsculas.
    /// </summary>
    public static string NormalizarClave(string? valor)
    {
        string s = (valor ?? string.Empty).Trim();
        if (s.Length == 0) return string.Empty;
        var sb = new StringBuilder(s.Length);
        // FormD splits "é" into "e" plus an accent mark, which the loop then drops: "Rojo Ñ"
        // becomes "ROJON".
        string descompuesto = s.Normalize(NormalizationForm.FormD);
        foreach (char c in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // quita tildes
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Producto cartesiano de los ejes, en orden de captura (el último varía más).</summary>
    private static IEnumerable<List<(string Eje, string Valor)>> Combinar(List<EjeVariante> ejes)
    {
        // Starts from one empty combination so the first axis multiplies into its own values; the
        // count always equals the product checked above.
        var salida = new List<List<(string, string)>> { new() };
        foreach (var eje in ejes)
        {
            var nuevas = new List<List<(string, string)>>();
            foreach (var previa in salida)
                foreach (var valor in eje.Valores)
                {
                    var nueva = new List<(string, string)>(previa) { (eje.Nombre, valor) };
                    nuevas.Add(nueva);
                }
            salida = nuevas;
        }
        return salida;
    }

    private static PlanVariantes Bloqueo(string motivo) => new()
    {
        Crear = Array.Empty<VarianteArticulo>(),
        Descartadas = Array.Empty<VarianteDescartada>(),
        Bloqueado = true,
        Resumen = motivo,
    };

    private static string Describir(int crear, int descartadas, List<EjeVariante> ejes)
    {
        string producto = string.Join(" × ", ejes.Select(e => $"{e.Valores.Count} {e.Nombre}"));
        string lineaCreacion = crear switch
        {
            0 => "Ningún artículo se va a crear.",
            1 => $"Se va a crear 1 artículo ({producto}).",
            _ => $"Se van a crear {crear} artículos ({producto}).",
        };
        // The leading spaces let this line join straight onto the creation line.
        string lineaNoCreacion = descartadas switch
        {
            0 => string.Empty,
            1 => "  1 combinación NO se va a crear (se detalla abajo).",
            _ => $"  {descartadas} combinaciones NO se van a crear (se detallan abajo).",
        };
        return lineaCreacion + lineaNoCreacion;
    }
}
