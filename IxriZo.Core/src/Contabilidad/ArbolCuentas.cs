namespace IxriZo.Core.Contabilidad;

/// <summary>El catálogo de cuentas armado como jerarquía: cada cuenta con su nivel y su cuenta mayor.</summary>
public sealed record ArbolCuentas(IReadOnlyList<CuentaEnArbol> Cuentas)
{
    /// <summary>Las cuentas de detalle: las únicas que reciben movimientos.</summary>
    public IReadOnlyList<CuentaEnArbol> Afectables => Cuentas.Where(c => c.Afectable).ToList();

    /// <summary>
    /// Lo que está mal en la jerarquía: una subcuenta cuya cuenta mayor inmediata no está en el
    /// catálogo, o cuya naturaleza es contraria a la de su mayor.
    /// </summary>
    public IReadOnlyList<ProblemaCatalogo> Problemas
    {
        get
        {
            var porCodigo = new Dictionary<string, CuentaEnArbol>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in Cuentas) porCodigo[c.Codigo] = c;
            var problemas = new List<ProblemaCatalogo>();
            foreach (var c in Cuentas)
            {
                var padre = CuentaJerarquia.PadreDe(c.Codigo);
                if (padre is not null && !porCodigo.ContainsKey(padre))
                    problemas.Add(new ProblemaCatalogo(c.Codigo, $"Falta su cuenta de mayor {padre} en el catálogo"));
                if (c.Padre is not null && porCodigo.TryGetValue(c.Padre, out var mayor) && mayor.Naturaleza != c.Naturaleza)
                    problemas.Add(new ProblemaCatalogo(c.Codigo,
                        $"Es {c.Naturaleza.ToString().ToLowerInvariant()} y su cuenta de mayor {mayor.Codigo} es {mayor.Naturaleza.ToString().ToLowerInvariant()}"));
            }
            return problemas;
        }
    }
}
