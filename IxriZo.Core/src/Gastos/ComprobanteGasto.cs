namespace IxriZo.Core.Gastos;

/// Importes y datos tributarios de un comprobante de gasto.
public sealed record ComprobanteGasto(
    string TipoComprobante,
    string Moneda,
    decimal SubTotal,
    decimal Descuento,
    decimal Total,
    decimal IvaTrasladado,
    decimal IepsTrasladado,
    decimal IvaRetenido,
    decimal IsrRetenido,
    decimal IepsRetenido,
    bool ImpuestosLocales,
    string MetodoPago,
    decimal? TipoCambio = null,
    decimal LocalesTrasladados = 0m,
    decimal LocalesRetenidos = 0m);
