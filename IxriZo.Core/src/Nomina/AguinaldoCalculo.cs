namespace IxriZo.Core.Nomina;

/// <summary>Cálculo del aguinaldo proporcional y su desglose fiscal.</summary>
public static class AguinaldoCalculo
{
    /// <summary>
    /// Aguinaldo proporcional a los días trabajados del año: días de aguinaldo × días trabajados / 365
    /// × salario diario. Exención fiscal: hasta 30 UMAs según el artículo 93 de la LISR.
    /// </summary>
    public static Resultado Calcular(decimal salarioDiario, int diasTrabajados, decimal valorUma, int diasAguinaldo)
    {
        decimal dias = Math.Max(0, diasAguinaldo) * Math.Min(365, Math.Max(0, diasTrabajados)) / 365m;
        if (salarioDiario <= 0 || dias <= 0)
            return new Resultado(dias, 0, 0, 0);

        decimal montoTotal = Math.Round(dias * salarioDiario, 2, MidpointRounding.AwayFromZero);
        decimal importeExento = Math.Min(montoTotal, Math.Max(0m, 30m * valorUma));
        return new Resultado(dias, montoTotal, importeExento, montoTotal - importeExento);
    }

    public readonly record struct Resultado(decimal Dias, decimal MontoTotal, decimal ImporteExento, decimal ImporteGravado);
}
