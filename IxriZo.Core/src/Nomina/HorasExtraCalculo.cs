namespace IxriZo.Core.Nomina;

/// <summary>
/// Cálculo determinístico (sin BD) del pago de horas extra. Las primeras 9 h de la semana se
/// pagan al doble y el resto al triple. Calcula también el importe exento (ISR art. 93 IX) y
/// el gravado.
/// </summary>
public static class HorasExtraCalculo
{
    /// <summary>Tope semanal de horas extra con factor doble.</summary>
    public const decimal LimiteHorasSemanaDoble = 9m;

    /// <summary>Resultado del cálculo del pago de horas extra.</summary>
    public readonly record struct Resultado(
        decimal MontoDoble,
        decimal MontoTriple,
        decimal MontoTotal,
        decimal ImporteExento,
        decimal ImporteGravado);

    /// <summary>
    /// Calcula el pago de horas extra de un trabajador.
    ///
    /// Las primeras 9 h por semana se pagan al doble y las que exceden, al triple.
    /// El doble queda exento íntegro mientras el salario diario no supere el salario mínimo de
    /// la zona del empleado. Por encima, queda exento el 50% del doble, con tope de 5 salarios
    /// mínimos (ISR art. 93 IX). Sin salario mínimo (0 o negativo) no hay exento.
    /// </summary>
    /// <param name="salarioDiario">Salario diario del trabajador.</param>
    /// <param name="horasExtraSemana">Total de horas extra de la semana (suma de los días registrados).</param>
    /// <param name="salarioMinimoAreaGeografica">Mínimo diario de la zona que aplica a este empleado.</param>
    /// <param name="horasJornada">Horas de la jornada tipo para el salario por hora; 8 por defecto.</param>
    public static Resultado Calcular(decimal salarioDiario, decimal horasExtraSemana,
        decimal salarioMinimoAreaGeografica, decimal horasJornada = 8m)
    {
        // Zero or negative salary or hours give all zeros, with no exempt part.
        if (salarioDiario <= 0 || horasExtraSemana <= 0)
            return new Resultado(0m, 0m, 0m, 0m, 0m);

        var salarioHora = CalcularSalarioPorHora(salarioDiario, horasJornada);
        var limite = LimiteHorasSemanaDoble;

        // Example: daily salary 400 with an 8 h shift gives 50 per hour. For 12 h, 9 h are double
        // (900) and 3 h are triple (450), for a total of 1350.
        var horasDoble = Math.Min(horasExtraSemana, limite);
        var horasTriple = Math.Max(0m, horasExtraSemana - limite);

        var montoDoble = Round(horasDoble * salarioHora * 2m);
        var montoTriple = Round(horasTriple * salarioHora * 3m);
        var montoTotal = montoDoble + montoTriple;

        decimal exento;
        if (salarioMinimoAreaGeografica <= 0)
        {
            exento = 0m;
        }
        else if (salarioDiario <= salarioMinimoAreaGeografica)
        {
            // Only the double amount can be exempt. The triple amount is always fully taxed.
            exento = montoDoble;
        }
        else
        {
            var tope5Minimos = 5m * salarioMinimoAreaGeografica;
            // Example: minimum wage 300 and salary 400 give min(900 × 0.5, 1500) = 450 exempt and
            // 900 taxed.
            exento = Math.Min(montoDoble * 0.5m, tope5Minimos);
        }
        // Rounding happens after the cap, so the taxed part below is exact to the cent against the
        // total.
        exento = Round(exento);

        var gravado = montoTotal - exento;
        return new Resultado(montoDoble, montoTriple, montoTotal, exento, gravado);
    }

    /// <summary>Salario por hora = salario diario / horas de la jornada tipo. Devuelve 0 si la jornada es inválida.</summary>
    public static decimal CalcularSalarioPorHora(decimal salarioDiario, decimal horasJornada = 8m)
        => horasJornada <= 0 ? 0m : salarioDiario / horasJornada;

    private static decimal Round(decimal v)
        => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
