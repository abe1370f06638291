namespace IxriZo.Core.Nomina;

/// <summary>
/// Ajuste anual de ISR para quien termina el ejercicio: se recalcula el ISR anual con el total
/// gravado de todo el año y se compara contra lo que ya se retuvo.
/// La tarifa y el subsidio que se reciben son los ANUALES del ejercicio.
/// </summary>
public static class AjusteAnualCalculo
{
    /// <summary>Tope anual de ingresos para el ajuste.</summary>
    public static readonly decimal LimiteIngresosAnuales = 400_000m;

    /// <summary>
    /// Si al empleado se le debe hacer el cálculo de ajuste anual.
    /// </summary>
    public static bool AplicaCalculoAnual(
        DateTime fechaIngreso,
        DateTime? fechaBaja,
        int ejercicio,
        decimal totalIngresosAnuales,
        bool comunicoDeclaracionPropia)
    {
        // Both bounds fall at midnight. A hire date of 1 January with a time of day later than
        // midnight counts as after the start of the year and fails this check.
        var inicioAnio = new DateTime(ejercicio, 1, 1);
        var inicioDiciembre = new DateTime(ejercicio, 12, 1);

        // El ajuste anual calcula todo el ejercicio: requiere haber trabajado desde el inicio del año...
        if (fechaIngreso > inicioAnio)
            return false;

        // ...y, si hubo baja, que sea en diciembre. Una baja antes no alcanza para ver el año completo.
        if (fechaBaja.HasValue && fechaBaja.Value < inicioDiciembre)
            return false;

        // The limit is inclusive: exactly 400,000 still qualifies. Only amounts strictly above it
        // are excluded.
        if (totalIngresosAnuales > LimiteIngresosAnuales)
            return false;

        if (comunicoDeclaracionPropia)
            return false;

        return true;
    }

    /// <summary>
    /// Cálculo del ajuste. <paramref name="tarifaAnual"/> y, si aplica, el subsidio son los del
    /// ejercicio. La diferencia es lo que decide si se devuelve o se cobra al trabajador.
    /// </summary>
    public static Resultado Calcular(
        decimal totalGravado,
        decimal isrRetenidoAcumulado,
        IEnumerable<IsrCalculo.Rango> tarifaAnual,
        IEnumerable<IsrCalculo.RangoSubsidio>? subsidioAnual = null)
    {
        // A null annual subsidy is passed on unchanged. Whether it applies is decided inside the
        // withholding calculation, not here.
        var isrAnualCausado = IsrCalculo.CalcularRetencion(totalGravado, tarifaAnual, subsidioAnual);

        // The difference is rounded to cents with half away from zero in both directions. For
        // example, 1,234.565 becomes 1,234.57 and -1,234.565 becomes -1,234.57.
        var diferencia = Math.Round(
            isrAnualCausado - isrRetenidoAcumulado,
            2,
            MidpointRounding.AwayFromZero);

        // Positive means the worker owes and negative means a refund. A difference of exactly zero
        // leaves both flags false, so callers must handle a third "no balance" case.
        return new Resultado(
            totalGravado,
            isrRetenidoAcumulado,
            isrAnualCausado,
            diferencia,
            EsACargo: diferencia > 0m,
            EsAFavor: diferencia < 0m);
    }

    /// <summary>
    /// Resultado del ajuste anual. <c>EsAFavor</c> / <c>EsACargo</c> son los sentidos de la
    /// diferencia.
    /// </summary>
    public readonly record struct Resultado(
        decimal TotalGravado,
        decimal IsrRetenidoAcumulado,
        decimal IsrAnualCausado,
        decimal Diferencia,
        bool EsACargo,
        bool EsAFavor);
}
