namespace IxriZo.Core.Restaurante;

/// <summary>
/// Reparto del non-cash tip pool (the card tips collected by the cashier)
/// among the crew. Pure: no DB access; rounding via
/// <see cref="RedondearCentavo"/>.
/// </summary>
public static class RepartoPropinaCalculo
{
    public const string ModoPorPuesto = "PorPuesto";
    public const string ModoIgualitario = "Igualitario";

    public readonly struct Presente
    {
        public int IdUsuario { get; }
        public int? IdPuesto { get; }
        public Presente(int idUsuario, int? idPuesto)
        {
            IdUsuario = idUsuario;
            IdPuesto = idPuesto;
        }
    }

    public readonly struct ReglaPuesto
    {
        public int IdPuesto { get; }
        public decimal Porcentaje { get; }
        public ReglaPuesto(int idPuesto, decimal porcentaje)
        {
            IdPuesto = idPuesto;
            Porcentaje = porcentaje;
        }
    }

    public readonly struct ImportePorEmpleado
    {
        public int IdUsuario { get; }
        public decimal Importe { get; }
        public ImportePorEmpleado(int idUsuario, decimal importe)
        {
            IdUsuario = idUsuario;
            Importe = importe;
        }
    }

    public sealed class Resultado
    {
        public List<ImportePorEmpleado> Importes { get; } = [];

        /// <summary>
        /// Bolsa para la que no había a quién darle nada (un puesto sin
        /// presentes o el sobrante de los porcentajes configurados).
        /// </summary>
        public decimal SinRepartir { get; internal set; }
    }

    public static Resultado Calcular(
        decimal totalPropina, string modo,
        IEnumerable<Presente> presentes,
        IEnumerable<ReglaPuesto>? reglas = null)
    {
        var resultado = new Resultado();
        var lista = (presentes ?? []).ToList();
        // A zero or negative total, or nobody present, returns no amounts and SinRepartir of 0.
        if (totalPropina <= 0 || lista.Count == 0)
        {
            return resultado;
        }

        // Any other mode, including null or an unknown value, splits equally among everyone
        // present.
        if (string.Equals(modo, ModoPorPuesto, StringComparison.OrdinalIgnoreCase))
        {
            var listaReglas = (reglas ?? []).ToList();
            var sumaPct = listaReglas.Sum(r => r.Porcentaje);
            // Rules summing over 100 are clamped to no leftover bucket, so the last rule becomes
            // the residual bucket and its own percentage is ignored. With rules of 60 and 50 on
            // 100.00, the buckets are 60.00 and 40.00.
            var sobrante = Math.Max(0m, 100m - sumaPct);
            var incluyeSobrante = sobrante > 0;

            // Si los porcentajes no suman 100, el último "cubo" es el del
            // sobrante (no le toca a ningún puesto configurado).
            var totalCubos = listaReglas.Count + (incluyeSobrante ? 1 : 0);
            var bolsas = new decimal[totalCubos];
            var asignadoAnterior = 0m;
            for (var i = 0; i < totalCubos; i++)
            {
                // With no rules, the single bucket is the leftover, so the whole total ends up in
                // SinRepartir.
                if (i == totalCubos - 1)
                {
                    // Cubo residual exacto: absorbe los redondeos acumulados
                    // en los anteriores.
                    bolsas[i] = totalPropina - asignadoAnterior;
                }
                else
                {
                    var pct = listaReglas[i].Porcentaje;
                    bolsas[i] = Math.Min(
                        RedondearCentavo(totalPropina * pct / 100m), totalPropina - asignadoAnterior);
                    asignadoAnterior += bolsas[i];
                }
            }

            // Reparte la bolsa de cada puesto entre los que tienen ese puesto.
            for (var i = 0; i < listaReglas.Count; i++)
            {
                // A present person with a null IdPuesto never matches a rule and gets nothing in
                // this mode. A post repeated in the rules gets one bag per rule, so its people
                // appear once per rule.
                var delPuesto = lista.Where(p => p.IdPuesto == listaReglas[i].IdPuesto).ToList();
                if (delPuesto.Count == 0)
                {
                    // No one holds this post, so its whole bag counts as undistributed.
                    resultado.SinRepartir += bolsas[i];
                    continue;
                }
                RepartirEntre(bolsas[i], delPuesto, resultado.Importes);
            }

            if (incluyeSobrante)
            {
                resultado.SinRepartir += bolsas[totalCubos - 1];
            }
        }
        else
        {
            RepartirEntre(totalPropina, lista, resultado.Importes);
        }

        return resultado;
    }

    // Reparto igual entre los elegibles, con el redondeo AL PISO a 2 decimales
    // y el remanente al último.
    private static void RepartirEntre(
        decimal bolsa, List<Presente> presentes, List<ImportePorEmpleado> destino)
    {
        if (bolsa <= 0 || presentes.Count == 0)
        {
            return;
        }
        // Flooring keeps the earlier shares from overshooting the bag, so the last share is never
        // below the others. For example, 100.00 among 3 gives 33.33, 33.33 and 33.34.
        var porCabeza = Math.Floor(bolsa / presentes.Count * 100m) / 100m;
        var acumulado = 0m;
        for (var i = 0; i < presentes.Count; i++)
        {
            // The last person takes the exact remainder, so the shares always add up to the bag.
            var importe = i == presentes.Count - 1 ? bolsa - acumulado : porCabeza;
            acumulado += importe;
            destino.Add(new ImportePorEmpleado(presentes[i].IdUsuario, importe));
        }
    }

    private static decimal RedondearCentavo(decimal valor)
        => Math.Round(valor, 2, MidpointRounding.AwayFromZero);
}
