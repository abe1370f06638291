/*
 * Holds a date, a decimal amount and a flag, with no behaviour of its own.
 */
using IxriZo.Helpers;

namespace IxriZo.Mantenimiento;

public sealed class MovArrastre
{
    public DateTime Fecha { get; set; }
    public decimal Efecto { get; set; }
    public bool EsApertura { get; set; }
}
