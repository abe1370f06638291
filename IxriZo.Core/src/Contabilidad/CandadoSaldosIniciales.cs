using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El candado de los saldos iniciales del ejercicio: el saldo con que arranca el año está dentro de la balanza de cada
/// mes, así que no se mueve mientras haya algún mes de ese ejercicio cerrado.
///
/// La razón del bloqueo y el cómo desbloquearlo van en el mensaje: que el usuario sepa por qué está bloqueado y no
/// tenga que adivinar que primero tiene que reabrir el periodo.
/// </summary>
public static class CandadoSaldosIniciales
{
    /// <summary>
    /// El mensaje del candado, o <c>null</c> si no hay ningún periodo de <paramref name="ejercicio"/> cerrado.
    /// Solo cuentan los periodos del mismo ejercicio.
    /// </summary>
    public static string? Motivo(int ejercicio, IEnumerable<PeriodoContable> periodos, string queSeHace)
    {
        // A null list is taken as no periods, so the lock returns null instead of throwing.
        List<int> cerrados = (periodos ?? Enumerable.Empty<PeriodoContable>())
            .Where(p => p.Ejercicio == ejercicio && p.Estado == EstadoPeriodo.Cerrado)
            .Select(p => p.Mes)
            .Distinct()
            .OrderBy(m => m)
            .ToList();
        // No closed month in this year means the opening balances can be edited.
        if (cerrados.Count == 0) return null;

        string nombres = string.Join(", ", cerrados.Select(NombreMes));
        return $"No se puede {queSeHace} de {ejercicio.ToString(CultureInfo.InvariantCulture)}: " +
               (cerrados.Count == 1 ? "el mes " + nombres + " ya está cerrado" : "los meses " + nombres + " ya están cerrados") +
               ". El saldo con que arranca el año está dentro de la balanza de CADA mes, así que cambiarlo cambiaría " +
               "balanzas que ya se declararon. Reabra esos meses en Periodos contables (queda en la bitácora) o capture " +
               "el ajuste como póliza en un mes abierto.";
    }

    private static readonly string[] Meses =
        ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];

    /// <summary>
    /// Month 13 is named as the annual adjustment period; any other value outside 1–12 is shown as
    /// its plain number.
    /// </summary>
    private static string NombreMes(int mes)
        => mes >= 1 && mes <= 12 ? Meses[mes - 1] : mes == 13 ? "13 (ajuste anual)" : mes.ToString(CultureInfo.InvariantCulture);
}
