/*
 * Records carrying a reconciliation's inputs (provider balance, optional ledger balance, grouped
 * top-ups, pending and doubtful purchase counts and amounts) and its outcome: rows, expected
 * balance, difference and conclusion.
 */
using IxriZo.Core.Recargas;

namespace IxriZo.Core.Recargas;

public sealed record EntradaConciliacion(decimal SaldoProveedor, decimal? SaldoLibro, IReadOnlyList<GrupoRecargas> Grupos, int ComprasSinPolizaCuantas, decimal ComprasSinPoliza, int EnDudaCuantas, decimal EnDuda, int EnCurso, decimal PreliminaresPendientes, int CuentasProveedor, int CuentasIlegibles);

public sealed record RenglonConciliacion(string Concepto, int? Cuantos, decimal Importe, TipoRenglonConciliacion Tipo);

public sealed record ResultadoConciliacion(IReadOnlyList<RenglonConciliacion> Renglones, decimal? SaldoEsperado, decimal? Diferencia, bool Concluyente, string Conclusion, decimal AjusteSugerido = 0m)
{
    /// <summary>
    /// AjusteSugerido defaults to zero, so a result built without one never offers a policy, even
    /// when conclusive.
    /// </summary>
    public bool PuedeProponerPoliza => Concluyente && AjusteSugerido != 0;
}
