namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Result of planning one purchase. A rejected plan carries no rows, zero totals and the reason in
/// Motivo; an accepted one carries the rows, their totals and explanatory notes.
/// </summary>
public sealed record PlanPolizaCompra(
    int                      IdCompra,
    string                   Folio,
    DateTime                 Fecha,
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal                  TotalCargos,
    decimal                  TotalAbonos,
    decimal                  IepsAlCosto,
    decimal                  IvaPendiente,
    string                   Motivo)
{
    /// <summary>
    /// El asiento se manda solo si tiene renglones; un plan rechazado llega sin partidas.
    /// </summary>
    public bool Emite => Partidas.Count > 0;

    /// <summary>
    /// Lo que le falta al asiento para estar parejo.
    /// </summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);

    /// <summary>
    /// Balanced means the difference rounds below half a cent, the same threshold Calcular uses
    /// before issuing.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;
}
