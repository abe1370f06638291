namespace IxriZo.Core.Inventario;

// El costo de un platillo compuesto a partir de su receta.
//
// Reglas, en el orden en que se aplican:
//
//  1. El recálculo está activo y el artículo tiene receta válida
//     (no explotó → es un platillo sin receta, y su costo es el suyo).
//  2. La cantidad vendida ES positiva. Repartir entre cero es dividir
//     entre cero.
//  3. Se pudo leer el costo de algún insumo y la receta costeó más que
//     cero. Los insumos que quedaron sin costo se listan en `SinCosto`.
//  4. Con la receta completa gana el costo derivado. Con una receta
//     incompleta el costo real es ese o más: el derivado sólo se aplica
//     si queda por encima del costo actual (`RecetaIncompleta`); si no,
//     se conserva el costo que el artículo ya tenía.
public readonly struct CostoPlatillo
{
    /// <summary>Costo unitario final.</summary>
    public decimal CostoUnitario { get; }

    /// <summary>De dónde sale el costo unitario final.</summary>
    public OrigenCostoPlatillo Origen { get; }

    /// <summary>
    /// Insumos de la receta sin costo en esta explosión. Siempre una lista, jamás nulo.
    /// </summary>
    public IReadOnlyList<int> SinCosto { get; }

    /// <summary>
    /// Lo que la receta PUEDE explicar, aunque la columna mande: el costo unitario si la
    /// explosión se costeara sola.
    /// </summary>
    public decimal CostoDerivado { get; }

    public string Motivo { get; }

    public CostoPlatillo(decimal costoUnitario, OrigenCostoPlatillo origen,
        IReadOnlyList<int>? sinCosto, decimal costoDerivado, string motivo)
    {
        CostoUnitario = costoUnitario;
        Origen = origen;
        SinCosto = sinCosto ?? Array.Empty<int>();
        CostoDerivado = costoDerivado;
        Motivo = motivo ?? string.Empty;
    }

    /// <summary>
    /// Both recipe origins count as derived; only the stored column does not.
    /// </summary>
    public bool SeDerivo => Origen != OrigenCostoPlatillo.Columna;
}

public static class CostoRecetaVenta
{
    public const int DecimalesCosto = 4;

    public static CostoPlatillo Resolver(
        decimal costoActual,
        PlanExplosion plan,
        decimal cantidadVendida,
        IReadOnlyDictionary<int, decimal> costoUnitarioInsumo,
        bool activo)
    {
        // A negative stored cost is treated as zero, so every fallback below returns zero or more
        // and the comparison against the derived cost never favours a negative value.
        var actual = costoActual > 0 ? costoActual : 0m;

        if (!activo)
            return Columna(actual, "El recálculo del costo por receta está apagado en esta caja.");

        if (!plan.Exploto)
            return Columna(actual, "El artículo no tiene receta: su costo es el suyo.");

        // Checked before costing, because the lot cost is divided by this quantity; zero would
        // throw and a negative would flip the sign.
        if (cantidadVendida <= 0)
            return Columna(actual, "No se puede repartir el costo entre una cantidad que no es positiva.");

        if (costoUnitarioInsumo == null || costoUnitarioInsumo.Count == 0)
            return Columna(actual, "No se pudo leer el costo de ningún insumo de la receta: se conserva el costo que el artículo ya tenía.");

        var (costoLote, sinCosto) = RecetaExplosion.Costear(plan, costoUnitarioInsumo);

        // Dividir y RECIÉN ENTONCES redondear a 4 decimales.
        var derivado = Math.Round(costoLote / cantidadVendida, DecimalesCosto, MidpointRounding.AwayFromZero);

        var sinCostoLista = (sinCosto ?? Array.Empty<int>()).ToList();
        sinCostoLista.Sort();
        // A recipe counts as complete only when every input had a cost and the explosion was not
        // stopped by the node limit; either gap makes the derived cost a lower bound.
        var receta = sinCostoLista.Count == 0 && !plan.PegoTopeNodos;

        // This runs before the complete/incomplete split, so even a fully costed recipe that adds
        // up to zero keeps the stored cost.
        if (derivado <= 0)
        {
            return Columna(actual,
                "La receta no alcanzó a costear ni un peso —ningún insumo tiene costo " +
                "capturado—, así que se conserva el costo que el artículo ya tenía. Un " +
                "costo en cero sería una utilidad del 100 %.");
        }

        if (receta)
        {
            return new CostoPlatillo(derivado, OrigenCostoPlatillo.RecetaCompleta, sinCostoLista,
                derivado, $"Costo derivado de la receta: {Dec(derivado)} por unidad, con todos sus insumos costeados.");
        }

        var falta = plan.PegoTopeNodos
            ? "la receta es tan grande que la explosión se detuvo antes de terminarla"
            : $"{sinCostoLista.Count} insumo(s) de la receta no tienen costo capturado";

        // With an incomplete recipe the true cost is at least the derived one. Example: stored
        // 12.0000 and derived 15.5000 applies 15.5000; derived 9.0000 keeps 12.0000.
        if (derivado > actual)
        {
            return new CostoPlatillo(derivado, OrigenCostoPlatillo.RecetaIncompleta, sinCostoLista,
                derivado,
                $"Costo derivado de la receta: {Dec(derivado)} por unidad, pero {falta}, así " +
                $"que el costo real es ESE O MÁS. Se aplica porque queda por encima del que " +
                $"tenía ({Dec(actual)}).");
        }

        // The derived value is still returned so the report can show what the recipe explains,
        // while the origin stays as the stored column.
        return new CostoPlatillo(actual, OrigenCostoPlatillo.Columna, sinCostoLista,
            derivado,
            $"La receta sólo alcanza a costear {Dec(derivado)} por unidad porque {falta}, así " +
            $"que queda por debajo del costo que el artículo ya tenía ({Dec(actual)}). Se " +
            $"conserva el mayor: una receta a medias no puede ABARATAR el platillo.");
    }

    /// <summary>
    /// Every early exit reports a derived cost of zero and an empty missing list, because no
    /// explosion was costed.
    /// </summary>
    private static CostoPlatillo Columna(decimal actual, string motivo)
        => new(actual, OrigenCostoPlatillo.Columna, Array.Empty<int>(), 0m, motivo);

    /// <summary>Cuatro decimales en invariante: la unidad exacta del mensaje, no la cultura local.</summary>
    private static string Dec(decimal d) => d.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
}
