namespace IxriZo.Core.Inventario;

/// <summary>
/// Renglón de valuación de una existencia: su valor al costo actual contra su valor al
/// costo de reposición.
/// </summary>
public readonly record struct ValuacionRenglon(
    decimal Existencia,
    decimal CostoActual,
    FuenteCosto FuenteActual,
    decimal CostoReposicion,
    FuenteCosto FuenteReposicion,
    decimal Valor,
    decimal ValorReposicion,
    decimal Diferencia,
    bool SinCosto,
    bool ExistenciaNegativa,
    string? Motivo);
