namespace IxriZo.Core.Nomina;

/// <summary>
/// Calculadora pura del cálculo de pagos (amortizaciones) de un préstamo.
/// Ejemplo: monto + número de parcialidades → Tabla de pagos esperados.
/// </summary>
public static class PrestamoCalculo
{
    /// <summary>Redondeo a dos decimales con redondeo a la mitad (MidpointRounding.AwayFromZero).</summary>
    public static decimal CalcularMontoParcialidad(decimal montoTotal, int numeroParcialidades)
    {
        if (montoTotal <= 0 || numeroParcialidades <= 0)
            return 0m;

        // Example: 1,000 in 3 payments gives 333.33 each.
        return Math.Round(montoTotal / numeroParcialidades, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Genera la tabla de amortización (calendario): N-1 pagos iguales redondeados
    /// y el último ajustado para que la suma sea exacta al monto total.
    /// </summary>
    public static List<decimal> GenerarTabla(decimal montoTotal, int numeroParcialidades)
    {
        var tabla = new List<decimal>();
        if (montoTotal <= 0 || numeroParcialidades <= 0)
            return tabla;

        decimal pago = CalcularMontoParcialidad(montoTotal, numeroParcialidades);
        decimal acumulado = 0m;

        // Runs N−1 times; the last payment is computed separately so the schedule sums to the
        // total.
        for (int i = 1; i < numeroParcialidades; i++)
        {
            tabla.Add(pago);
            acumulado += pago;
        }

        // Absorbs rounding drift: 1,000 in 3 ends with 333.34, and 100 in 6 ends with 16.65 after
        // five payments of 16.67.
        decimal ultimo = Math.Round(montoTotal - acumulado, 2, MidpointRounding.AwayFromZero);
        tabla.Add(ultimo);

        return tabla;
    }

    /// <summary>
    /// Escenario flexible: no se bloquea por unos pocos centavos. Si la parcialidad
    /// completa el saldo (Saldo - Parcialidad &lt;= 0), se abona el saldo pendiente entero y se liquida.
    /// </summary>
    public static decimal CalcularMontoAplicar(decimal saldoPendiente, decimal montoParcialidad)
    {
        if (saldoPendiente <= 0)
            return 0m;

        // Caps the payment at the remaining balance so it is never overpaid; a negative
        // installment applies nothing.
        return Math.Min(saldoPendiente, Math.Max(0m, montoParcialidad));
    }
}
