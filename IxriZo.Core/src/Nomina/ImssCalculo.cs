namespace IxriZo.Core.Nomina;

/// <summary>
/// Cálculo determinístico (sin BD) de la cuota obrera ante el IMSS por recibo. Es la suma de
/// cinco ramos sobre el salario base de cotización diario, capado a 25 UMA, por los días
/// cotizados. Los días cotizados son los días del periodo menos las faltas y las incapacidades.
/// </summary>
public static class ImssCalculo
{
    /// <summary>
    /// Desglose de la cuota obrera del seguro social por ramo. La suma de los cinco es el total
    /// a retener. Partido por ramo, una discrepancia contra el SUA se localiza de un vistazo.
    /// </summary>
    /// <param name="excedenteEyM">0.40% sobre el exceso de 3 UMA diarios.</param>
    /// <param name="prestDinero">0.25% sobre toda la base.</param>
    /// <param name="gastosMedPensionados">0.375%.</param>
    /// <param name="invalidezVida">0.625%.</param>
    /// <param name="cesantiaVejez">1.125%.</param>
    public readonly struct DesgloseCuotaObrera(
        decimal excedenteEyM, decimal prestDinero, decimal gastosMedPensionados,
        decimal invalidezVida, decimal cesantiaVejez)
    {
        public decimal ExcedenteEnfermedadMaternidad { get; } = excedenteEyM;
        public decimal PrestacionesEnDinero { get; } = prestDinero;
        public decimal GastosMedicosPensionados { get; } = gastosMedPensionados;
        public decimal InvalidezYVida { get; } = invalidezVida;
        public decimal CesantiaYVejez { get; } = cesantiaVejez;

        /// <summary>Suma de los cinco ramos, redondeada a centavos.</summary>
        public decimal Total { get; } = Math.Round(
            excedenteEyM + prestDinero + gastosMedPensionados + invalidezVida + cesantiaVejez,
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Excedente de 3 UMA de enfermedad y maternidad: 0.40%.</summary>
    public const decimal PctExcedenteEnfermedadMaternidad = 0.40m;
    /// <summary>Prestaciones en dinero: 0.25%.</summary>
    public const decimal PctPrestacionesEnDinero = 0.25m;
    /// <summary>Gastos médicos de pensionados: 0.375%.</summary>
    public const decimal PctGastosMedicosPensionados = 0.375m;
    /// <summary>Invalidez y vida: 0.625%.</summary>
    public const decimal PctInvalidezYVida = 0.625m;
    /// <summary>Cesantía y vejez: 1.125%.</summary>
    public const decimal PctCesantiaYVejez = 1.125m;
    /// <summary>El excedente de enfermedad y maternidad aplica sobre lo que exceda de 3 UMA.</summary>
    public const decimal MultiploUmaExcedenteEyM = 3m;

    /// <summary>
    /// Un periodo es extraordinario cuando no trae periodicidad de pago SAT (vacío) o
    /// trae "99".
    /// </summary>
    public static bool PeriodoExtraordinario(string? idPeriodicidadPago)
        => string.IsNullOrWhiteSpace(idPeriodicidadPago) || idPeriodicidadPago.Trim() == "99";

    /// <summary>
    /// Días cotizados de un recibo: días del periodo menos faltas y menos incapacidades,
    /// nunca negativo (la cuota se calcula por día cotizado).
    /// </summary>
    public static int DiasCotizados(int diasPeriodo, int diasNoPagados, int diasIncapacidad)
        => Math.Max(0, diasPeriodo - Math.Max(0, diasNoPagados) - Math.Max(0, diasIncapacidad));

    /// <summary>
    /// Días cotizados para la cuota obrera de un recibo. Un periodo extraordinario que no paga
    /// sueldo no cotiza días.
    /// </summary>
    public static int DiasCotizadosRecibo(bool extraordinario, bool pagaSueldo,
        int diasPeriodo, int diasNoPagados, int diasIncapacidad)
    {
        // An extraordinary period that pays no salary contributes zero days, even when diasPeriodo
        // is positive.
        if (extraordinario && !pagaSueldo) return 0;
        // Negative absences or disability days count as zero, and the result is never below zero.
        return DiasCotizados(diasPeriodo, diasNoPagados, diasIncapacidad);
    }

    /// <summary>
    /// Cuota obrera del seguro social, desglosada en cinco ramos: el excedente de enfermedad y
    /// maternidad sobre 3 UMA, las prestaciones en dinero, los gastos médicos de pensionados,
    /// invalidez y vida, y cesantía y vejez. El salario base se capa a 25 UMA diarios.
    /// </summary>
    /// <param name="sbcDiario">Salario base de cotización diario del empleado.</param>
    /// <param name="valorUma">UMA vigente a la fecha del recibo; 0 = sin tope.</param>
    /// <param name="diasCotizados">Días cotizados del periodo (ver DiasCotizados).</param>
    /// <returns>Desglose por ramo; <c>.Total</c> es la cuota redondeada a 2 decimales.</returns>
    public static DesgloseCuotaObrera CalcularCuotaObrera(decimal sbcDiario, decimal valorUma, int diasCotizados)
    {
        // Zero or negative SBC, or no contributed days, gives an all-zero breakdown.
        if (sbcDiario <= 0 || diasCotizados <= 0)
            return new DesgloseCuotaObrera(0m, 0m, 0m, 0m, 0m);

        // Sin UMA vigente no se puede aplicar el tope legal: se cotiza sobre el SBC completo y
        // sin excedente de E y M.
        var baseDiaria = valorUma > 0 ? Math.Min(sbcDiario, 25m * valorUma) : sbcDiario;

        // The constants are percentages, divided by 100 inside Pct. Example: base 500, UMA 100, 15
        // days gives (500 − 300) × 15 × 0.40 / 100 = 12.00. Without a UMA this branch is 0.
        var excedente = valorUma > 0
            ? Pct(Math.Max(0m, baseDiaria - MultiploUmaExcedenteEyM * valorUma), PctExcedenteEnfermedadMaternidad)
            : 0m;

        // Example: 500 × 15 × 0.25 / 100 = 18.75.
        var prestDinero = Pct(baseDiaria, PctPrestacionesEnDinero);
        var gastosMedPens = Pct(baseDiaria, PctGastosMedicosPensionados);
        var invalidezVida = Pct(baseDiaria, PctInvalidezYVida);
        var cesantiaVejez = Pct(baseDiaria, PctCesantiaYVejez);

        // Each branch is rounded before summing, so Total is the sum of rounded amounts. This can
        // differ by cents from rounding the unrounded sum.
        return new DesgloseCuotaObrera(excedente, prestDinero, gastosMedPens, invalidezVida, cesantiaVejez);

        // base x días x porcentaje / 100, redondeado por ramo.
        decimal Pct(decimal baseDiaria, decimal pct)
            => Math.Round(baseDiaria * diasCotizados * pct / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Total de la cuota obrera (ver <see cref="CalcularCuotaObrera"/>).</summary>
    public static decimal CalcularCuota(decimal sbcDiario, decimal valorUma, int diasCotizados)
        => CalcularCuotaObrera(sbcDiario, valorUma, diasCotizados).Total;
}
