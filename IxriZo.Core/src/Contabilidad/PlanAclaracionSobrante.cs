namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Plan contable de la ACLARACIÓN de un sobrante de caja que quedó pendiente al
/// contabilizar el corte.
/// </summary>
/// <param name="Partidas">
/// Partidas de la póliza (vacío si no procede). Es el pasivo
/// (<see cref="CuentasAclaracionSobrante.PorAclarar"/>) contra la cuenta de destino
/// (<see cref="CuentasAclaracionSobrante.Aclarados"/>, la caja o la bóveda).
/// </param>
/// <param name="Motivo">Motivo claro cuando no se emite la póliza.</param>
public sealed record PlanAclaracionSobrante(
    IReadOnlyList<PartidaIngreso> Partidas,
    string? Motivo)
{
    /// <summary>Indica si se genera la póliza.</summary>
    public bool Emite => Partidas.Count > 0;
}
