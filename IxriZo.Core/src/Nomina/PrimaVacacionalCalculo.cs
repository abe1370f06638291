namespace IxriZo.Core.Nomina;

/// <summary>Cálculo de días de vacaciones y prima vacacional.</summary>
public static class PrimaVacacionalCalculo
{
    /// <summary>Días de vacaciones según antigüedad por Ley Federal del Trabajo (LFT 2023).</summary>
    public static int DiasVacaciones(int aniosAntiguedad)
    {
        if (aniosAntiguedad <= 0)
            return 0;

        // Years 1–5: 12, 14, 16, 18, 20 days.
        if (aniosAntiguedad <= 5)
            return 10 + (2 * aniosAntiguedad);

        // After year 5, two days per started five-year block: years 6–10 give 22, 11–15 give 24.
        int ciclosQuinquenales = (int)Math.Ceiling((aniosAntiguedad - 5) / 5.0);
        return 20 + (2 * ciclosQuinquenales);
    }

    /// <summary>
    /// Calcula los días de prima vacacional del año y su desglose fiscal.
    /// <list type="bullet">
    /// <item><description>Exención fiscal: hasta 15 UMAs diarias según el artículo 93 de la LISR.</description></item>
    /// </list>
    /// </summary>
    public static Resultado Calcular(decimal salarioDiario, int aniosAntiguedad, decimal valorUma, decimal porcentajePrima = 25m)
    {
        int dias = DiasVacaciones(aniosAntiguedad);
        if (salarioDiario <= 0 || dias <= 0)
            return new Resultado(dias, 0, 0, 0);

        // Example: 10 days at 400 with 25% gives 1,000.00.
        decimal montoTotal = Math.Round(dias * salarioDiario * porcentajePrima / 100m, 2, MidpointRounding.AwayFromZero);

        // The exempt cap is fifteen times the UMA value; a nonpositive value leaves the whole
        // premium taxable.
        decimal topeExenciónAnual = 15m * valorUma;
        decimal importeExento = Math.Min(montoTotal, Math.Max(0m, topeExenciónAnual));
        decimal importeGravado = montoTotal - importeExento;

        return new Resultado(dias, montoTotal, importeExento, importeGravado);
    }

    public readonly struct Resultado
    {
        public int DiasVacaciones { get; }
        public decimal MontoTotal { get; }
        public decimal ImporteExento { get; }
        public decimal ImporteGravado { get; }

        public Resultado(int diasVacaciones, decimal montoTotal, decimal importeExento, decimal importeGravado)
        {
            DiasVacaciones = diasVacaciones;
            MontoTotal = montoTotal;
            ImporteExento = importeExento;
            ImporteGravado = importeGravado;
        }
    }
}
