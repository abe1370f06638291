namespace IxriZo.Contabilidad;

/// <summary>
/// Sustituye en el mapa común de cuentas por rol las que pone la categoría de la tienda. Una
/// cuenta de categoría sin código no sustituye nada: se avisa y queda la común.
/// </summary>
public static class CuentaPorCategoriaTienda
{
    public sealed record Resultado(Dictionary<string, string> Cuentas, IReadOnlyList<string> Avisos);

    public static Resultado Resolver(IReadOnlyDictionary<string, string> comun, IEnumerable<CuentaDeCategoria> deCategoria)
    {
        var cuentas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in comun) cuentas[kv.Key] = kv.Value;
        var avisos = new List<string>();
        foreach (var c in deCategoria)
        {
            if (string.IsNullOrWhiteSpace(c.Rol)) continue;
            if (string.IsNullOrWhiteSpace(c.Codigo))
            {
                avisos.Add($"La categoría de la tienda tiene el rol {c.Rol} sin cuenta: se usa la común.");
                continue;
            }
            cuentas[c.Rol.Trim()] = c.Codigo.Trim();
        }
        return new Resultado(cuentas, avisos);
    }
}
