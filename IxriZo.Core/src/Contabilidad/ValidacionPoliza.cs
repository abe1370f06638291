/*
 * Result of PolizaManualCalculo.Validar: its findings plus the rounded totals. Every other
 * property is recomputed from these on each access.
 */
namespace IxriZo.Core.Contabilidad;

public sealed record ValidacionPoliza(
    IReadOnlyList<HallazgoPoliza> Hallazgos,
    decimal TotalCargos,
    decimal TotalAbonos)
{
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 2);
    /// <summary>
    /// Uses the same half-cent threshold as Validar, so this agrees with whether a descuadre
    /// finding was added.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;
    public bool SePuedeGuardar => !Hallazgos.Any(h => h.Severidad == Severidad.Impide);

    public IReadOnlyList<HallazgoPoliza> Impedimentos =>
        Hallazgos.Where(h => h.Severidad == Severidad.Impide).ToList();
    public IReadOnlyList<HallazgoPoliza> Advertencias =>
        Hallazgos.Where(h => h.Severidad == Severidad.Advierte).ToList();
}
