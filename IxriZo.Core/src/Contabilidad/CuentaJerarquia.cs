namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La jerarquía del catálogo la decide el guion del código: «102-01-003» es de nivel 3 y cuelga
/// de «102-01», que cuelga de «102».
/// </summary>
public static class CuentaJerarquia
{
    /// <summary>Cuántos tramos separados por guion tiene el código.</summary>
    public static int NivelDe(string? codigo)
        => (codigo ?? "").Split('-').Count(t => t.Trim().Length > 0);

    /// <summary>El código de la cuenta mayor: todo antes del último guion; null en primer nivel.</summary>
    public static string? PadreDe(string? codigo)
    {
        var c = (codigo ?? "").Trim().TrimEnd('-');
        int i = c.LastIndexOf('-');
        return i <= 0 ? null : c.Substring(0, i).Trim();
    }

    /// <summary>Las cuentas mayores del código, de la más cercana a la de primer nivel.</summary>
    public static IEnumerable<string> AncestrosDe(string? codigo)
    {
        for (var p = PadreDe(codigo); p is not null; p = PadreDe(p))
            yield return p;
    }

    /// <summary>
    /// Arma el árbol del catálogo: cada cuenta con su nivel, su mayor (la más cercana que esté en el
    /// catálogo), cuántas subcuentas tiene, y afectable si no es de título ni tiene subcuentas.
    /// </summary>
    public static ArbolCuentas Construir(IEnumerable<CuentaCatalogo> cuentas)
    {
        var lista = (cuentas ?? Enumerable.Empty<CuentaCatalogo>())
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Codigo)).ToList();
        var codigos = new HashSet<string>(lista.Select(c => c.Codigo.Trim()), StringComparer.OrdinalIgnoreCase);
        string? Mayor(string codigo) => AncestrosDe(codigo).FirstOrDefault(codigos.Contains);
        var hijas = lista.Select(c => Mayor(c.Codigo.Trim())).Where(p => p is not null)
            .GroupBy(p => p!, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        return new ArbolCuentas(lista.Select(c =>
        {
            var codigo = c.Codigo.Trim();
            int n = hijas.TryGetValue(codigo, out var h) ? h : 0;
            return new CuentaEnArbol(codigo, c.Nombre, c.Naturaleza, c.CodigoAgrupador, NivelDe(codigo),
                Mayor(codigo), !c.DeTitulo && n == 0, n, c.DeTitulo);
        }).ToList());
    }
}
