namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Depreciación de UN activo fijo en UN mes — el resultado de
/// <see cref="DepreciacionCalculo.Contable"/>.
/// </summary>
/// <param name="IdActivo">El activo.</param>
/// <param name="Importe">Lo que se depreció ese mes.</param>
/// <param name="MesesTranscurridos">Meses completos de uso al cierre del mes calculado.</param>
/// <param name="AcumuladaAlCierre">Acumulado al cierre del mes calculado.</param>
/// <param name="Motivo">El cálculo, para que el contador lo VEA en pantalla.</param>
public readonly record struct DepreciacionMensual(
    int IdActivo, decimal Importe, int MesesTranscurridos, decimal AcumuladaAlCierre, string Motivo)
{
    /// <summary>
    /// True only for a positive amount; PolizaDelMes skips rows where this is false, so a zero or
    /// negative amount never reaches the journal entry.
    /// </summary>
    public bool Deprecia => Importe > 0m;
}
