namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un movimiento mapeado a su código agrupador SAT, con su Debe y su Haber.
/// </summary>
public readonly record struct MovimientoAgrupador(
    string CodigoAgrupador, decimal Debe, decimal Haber);
