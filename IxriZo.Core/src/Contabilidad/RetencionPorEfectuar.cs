namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Retención de una compra que aún está por efectuarse.
/// </summary>
/// <param name="CuentaTransitoria">Cuenta transitoria de la retención.</param>
/// <param name="ConceptoDestino">Leyenda de la partida.</param>
/// <param name="Importe">Importe retenido.</param>
public readonly record struct RetencionPorEfectuar(
    string? CuentaTransitoria,
    string ConceptoDestino,
    decimal Importe);
