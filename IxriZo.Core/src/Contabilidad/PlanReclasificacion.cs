namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un saldo de cuenta de una razón social, en forma de ejemplo escrito a mano.
/// </summary>
public sealed record SaldoCuentaEjemplo(int? IdRazonSocial, int? IdTienda, string Cuenta, decimal Debe, decimal Haber)
{
    /// <summary>
    /// Rounded to cents with halves away from zero: 10.005 debit against 0 credit gives 10.01.
    /// </summary>
    public decimal Neto => Math.Round(Debe - Haber, 2, MidpointRounding.AwayFromZero);
}
/// <summary>
/// Plan de reclasificación de ejemplo de una razón social y una tienda: sus partidas y los motivos.
/// </summary>
public sealed record PlanReclasificacionEjemplo(
    int? IdRazonSocial,
    int? IdTienda,
    IReadOnlyList<PartidaIngreso> Partidas,
    IReadOnlyList<string> Motivos)
{
    /// <summary>
    /// Only debits are summed; a plan that does not balance still reports its total.
    /// </summary>
    public decimal Total => Partidas.Sum(p => p.Cargo);

    /// <summary>
    /// Emite póliza cuando no está vacío y cuadra (cargos contra abonos, a menos de medio centavo).
    /// </summary>
    public bool Emite => Partidas.Count > 0 && Math.Abs(Partidas.Sum(p => p.Cargo) - Partidas.Sum(p => p.Abono)) < 0.005m;
}
