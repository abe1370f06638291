namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Partida DOBLE del día: debe sumar = haber. El descuadre se redondea a 4 decimales
/// y se tolera menos de medio centavo.
/// </summary>
public sealed record PlanPolizaIngresos(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos,
    IReadOnlyList<int> DocumentosAmparados,
    IReadOnlyList<DescarteIngreso> Descartes,
    string Motivo)
{
    public bool Emite => Partidas.Count > 0;

    /// <summary>
    /// Rounds with .NET's default banker's rounding, so 0.00005 becomes 0.0000 and 0.00015 becomes
    /// 0.0002.
    /// </summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);

    /// <summary>
    /// Strict bound: a 0.005 imbalance fails, 0.0049 passes.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;
}
