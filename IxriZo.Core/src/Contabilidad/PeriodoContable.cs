namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un mes contable tal como lo ve el libro. Es la proyección de
/// <c>PeriodosContables</c> hacia la interfaz: ejercicio, mes y estado.
///
/// Precisión: al segundo. Fin = 23:59:59 del último día del mes.
/// El Mes 13 es el ejercicio Ajustado y se acomoda a 12/31.
/// </summary>
public sealed record PeriodoContable(int Ejercicio, int Mes, EstadoPeriodo Estado)
{
    /// <summary>
    /// Month 13 is the adjustment period and starts on December 31 of the same year.
    /// </summary>
    public DateTime Inicio => Mes < 13 ? new DateTime(Ejercicio, Mes, 1) : new DateTime(Ejercicio, 12, 31);

    /// <summary>
    /// Example: Ejercicio 2024, Mes 2 runs from 2024-02-01 00:00:00 to 2024-02-29 23:59:59.
    /// </summary>
    public DateTime Fin => Mes < 13
        ? Inicio.AddMonths(1).AddSeconds(-1)
        : new DateTime(Ejercicio, 12, 31, 23, 59, 59);

    /// <summary>
    /// Both ends are inclusive. A time with fractions after 23:59:59 on the last day falls outside.
    /// </summary>
    public bool Contiene(DateTime f) => f >= Inicio && f <= Fin;

    public override string ToString() => Mes < 13 ? $"{Ejercicio}-{Mes:00}" : $"{Ejercicio}-AJUSTE";
}
