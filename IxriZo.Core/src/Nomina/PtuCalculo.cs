namespace IxriZo.Core.Nomina;

/// <summary>Cálculo de PTU (Reparto de Utilidades).</summary>
public static class PtuCalculo
{
    /// <summary>
    /// Reparte un monto total de utilidades entre N empleados con redondeo exacto (residuo decimal 0).
    /// 50% por días trabajados y 50% por salario.
    /// </summary>
    public static List<Resultado> Repartir(decimal montoTotalARepartir, IReadOnlyList<EmpleadoPtuInput> empleados)
    {
        var resultados = new List<Resultado>();
        if (montoTotalARepartir <= 0 || empleados == null || empleados.Count == 0)
            return resultados;

        // Both halves stay unrounded so the leftover taken by the last employee carries all
        // rounding difference.
        decimal mitadPorDias = montoTotalARepartir / 2m;
        decimal mitadPorSalario = montoTotalARepartir / 2m;

        // Negative days or salaries count as zero in both the totals and each share.
        decimal totalDias = empleados.Sum(e => Math.Max(0, e.DiasTrabajadosEjercicio));
        decimal totalSalario = empleados.Sum(e => Math.Max(0m, e.SalarioDevengadoEjercicio));

        decimal acumuladoDias = 0m;
        decimal acumuladoSalario = 0m;

        for (int i = 0; i < empleados.Count; i++)
        {
            var emp = empleados[i];
            decimal montoDias, montoSalario;

            // The last employee in list order receives the remainder of each half, so the shares
            // sum exactly to the amount; that employee can get slightly more or less than a
            // proportional share.
            if (i == empleados.Count - 1)
            {
                // Último empleado recibe el restante para cuadrar exactamente a centavos
                montoDias = Math.Round(mitadPorDias - acumuladoDias, 2, MidpointRounding.AwayFromZero);
                montoSalario = Math.Round(mitadPorSalario - acumuladoSalario, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // When every employee has zero days (or zero salary), that half goes entirely to
                // the last employee through the remainder.
                montoDias = totalDias > 0 ? Math.Round(mitadPorDias * Math.Max(0, emp.DiasTrabajadosEjercicio) / totalDias, 2, MidpointRounding.AwayFromZero) : 0m;
                montoSalario = totalSalario > 0 ? Math.Round(mitadPorSalario * Math.Max(0m, emp.SalarioDevengadoEjercicio) / totalSalario, 2, MidpointRounding.AwayFromZero) : 0m;

                acumuladoDias += montoDias;
                acumuladoSalario += montoSalario;
            }

            resultados.Add(new Resultado(emp.IdEmpleado, montoDias, montoSalario, montoDias + montoSalario));
        }

        return resultados;
    }

    /// <summary>
    /// Calcula el tope máximo legal de PTU: 3 meses de salario (90 días) según el artículo 127 fracción VI de la LFT.
    /// </summary>
    public static decimal CalcularTopeTresMeses(decimal salarioDiario)
    {
        // Example: daily salary 350 gives a cap of 31,500.00; negative salary gives 0.
        return Math.Round(Math.Max(0m, salarioDiario) * 90m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Aplica el tope de PTU: un empleado recibe el menor entre la participación calculada y el tope de 3 meses.
    /// </summary>
    public static decimal AplicarTope(decimal montoCalculado, decimal tope)
    {
        return Math.Min(Math.Max(0m, montoCalculado), Math.Max(0m, tope));
    }

    /// <summary>Entrada de un empleado para el cálculo de reparto de PTU.</summary>
    public sealed class EmpleadoPtuInput
    {
        public int IdEmpleado { get; set; }
        public int DiasTrabajadosEjercicio { get; set; }
        public decimal SalarioDevengadoEjercicio { get; set; }
    }

    /// <summary>Resultado del reparto de PTU para un empleado.</summary>
    public readonly record struct Resultado(int IdEmpleado, decimal MontoPorDias, decimal MontoPorSalario, decimal MontoTotal);
}
