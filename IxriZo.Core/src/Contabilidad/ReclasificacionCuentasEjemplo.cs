using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Plan de la reclasificación de las cuentas de ejemplo: lo que está acumulado en ellas se
/// reubica, por razón social y sucursal, a la cuenta real del rol que le corresponde, para que
/// el corte no lleve cuentas que el SAT rechaza. Lo que no se puede reubicar se anota como
/// pendiente con su razón.
/// </summary>
public static class ReclasificacionCuentasEjemplo
{
    /// <summary>Término que el plan pone en cada partida.</summary>
    public const string Concepto = "Reclasificación de la cuenta de ejemplo";

    /// <summary>
    /// Rol del catálogo contable que corresponde a cada cuenta de ejemplo. La cuenta real de
    /// destino se pide por ese rol y por la sucursal donde quedó el saldo.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RolDe { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["1160-INVFAB"] = "INVENTARIOS",
        ["1161-INVTDA"] = "INVENTARIOS",
        ["1120-CXCFRA"] = "CLIENTES",
        ["2110-CXPFAB"] = "PROVEEDORES",
        ["4100-VENTAS"] = "VENTAS",
        ["5100-COSTOV"] = "COSTO_VENTAS",
    };

    /// <summary>
    /// Cuentas de ejemplo <b>que no se tocan</b>, con la razón que se anota en los pendientes.
    /// </summary>
    public static IReadOnlyDictionary<string, string> NoSeReclasifican { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["2170-IVATRA"] = "es IVA trasladado y la tasa de lo que ampara no se sabe: el contador lo reclasifica a la cuenta de su tasa",
        ["4190-VTARES"] = "es de las consignaciones del modelo anterior: su liquidación todavía la usa",
        ["2190-UTIDIF"] = "es de las consignaciones del modelo anterior: su liquidación todavía la usa",
    };

    /// <summary>
    /// Todas las cuentas de ejemplo: las que se reclasifican y las que no.
    /// </summary>
    public static IReadOnlyList<string> Todas { get; } = [.. RolDe.Keys.Concat(NoSeReclasifican.Keys)];

    /// <summary>
    /// Builds one plan per (company, store) pair, ordered by those ids with null sorting as 0; a
    /// pair appears only if it produced entries or pending notes. cuentaDe gets the store id and
    /// role and returns the real account, or null/empty when the catalogue lacks it.
    /// </summary>
    public static IReadOnlyList<PlanReclasificacionEjemplo> Construir(
        System.Collections.Generic.IEnumerable<SaldoCuentaEjemplo> saldos,
        Func<int?, string, string> cuentaDe)
    {
        if (cuentaDe is null) throw new ArgumentNullException(nameof(cuentaDe));

        var planes = new List<PlanReclasificacionEjemplo>();

        // A null saldos is treated as empty, so the result is an empty list rather than an
        // exception.
        foreach (var grupo in (saldos ?? []).GroupBy(s => (s.IdRazonSocial, s.IdTienda))
                                            .OrderBy(g => g.Key.IdRazonSocial ?? 0)
                                            .ThenBy(g => g.Key.IdTienda ?? 0))
        {
            var partidas = new List<PartidaIngreso>();
            var pendientes = new List<string>();

            // Account codes are trimmed and grouped case-insensitively, so " 1160-invfab" and
            // "1160-INVFAB" net together; ordinal ordering keeps the output stable between runs.
            foreach (var renglon in grupo.GroupBy(s => s.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
                                         .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Net balance is Debe minus Haber rounded to cents, e.g. 100.005 debit and 0
                // credit becomes 100.01; a positive value is a debit balance.
                decimal saldo = Math.Round(renglon.Sum(s => s.Debe - s.Haber), 2, MidpointRounding.AwayFromZero);
                if (saldo == 0m) continue;                       // movió, pero neteó en el periodo: no hay nada que tocar

                // Accounts that are neither reclassified nor known samples still land in pending,
                // so nothing with a balance is silently dropped.
                if (!RolDe.TryGetValue(renglon.Key, out var rol))
                {
                    // La cuenta sí movió, pero no se reclasifica: se dice en los pendientes para
                    // que el dictamen la nombre.
                    var razon = NoSeReclasifican.TryGetValue(renglon.Key, out var por)
                        ? por
                        : "no es una cuenta de ejemplo";
                    pendientes.Add($"{renglon.Key} ({M(saldo)}): {razon}");
                    continue;
                }

                // The destination is looked up only by store, not company; null and whitespace
                // results both count as missing after trimming.
                var destino = cuentaDe(grupo.Key.IdTienda, rol)?.Trim();
                if (string.IsNullOrEmpty(destino))
                {
                    pendientes.Add($"{renglon.Key} ({M(saldo)}): el catálogo no tiene la cuenta del rol {rol}");
                    continue;
                }

                // Si la cuenta del rol es a su vez una cuenta de ejemplo, reclasificar no sacaría
                // el saldo de las cuentas de ejemplo.
                if (Todas.Contains(destino, StringComparer.OrdinalIgnoreCase))
                {
                    pendientes.Add($"{renglon.Key} ({M(saldo)}): la cuenta del rol {rol} es otra cuenta de ejemplo ({destino})");
                    continue;
                }

                // Both entries share one description, so the pair can be matched up later.
                string leyenda = $"{Concepto} {renglon.Key} a {destino}";

                // Positivo = sobra en Debe: la cuenta de ejemplo guardó Debe y quedó con saldo
                // deudor. Se le mete el Haber justo para dejarla en cero, y se abre la real
                // con el Debe. Negativo, a la inversa: crédito sobrante → Debe sobre la ejemplo.
                decimal importe = Math.Abs(saldo);
                // Each pair balances: e.g. saldo 250.00 gives Debe 250 on the destination and
                // Haber 250 on the sample, leaving the sample at zero; saldo -250.00 mirrors it.
                if (saldo > 0m)
                {
                    partidas.Add(new PartidaIngreso(destino, leyenda, importe, 0m));
                    partidas.Add(new PartidaIngreso(renglon.Key, leyenda, 0m, importe));
                }
                else
                {
                    partidas.Add(new PartidaIngreso(renglon.Key, leyenda, importe, 0m));
                    partidas.Add(new PartidaIngreso(destino, leyenda, 0m, importe));
                }
            }

            if (partidas.Count > 0 || pendientes.Count > 0)
                planes.Add(new PlanReclasificacionEjemplo(grupo.Key.IdRazonSocial, grupo.Key.IdTienda, partidas, pendientes));
        }

        return planes;
    }

    /// <summary>
    /// Invariant culture keeps the pending text the same on any machine, e.g. -1234.5 renders as
    /// "-$1,234.50".
    /// </summary>
    private static string M(decimal v) => v.ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture);
}
