namespace IxriZo.Core.Gastos;

/// <summary>Los importes de un gasto que se toman de su factura (CFDI .xml).</summary>
/// <param name="Procede">True si la factura se pudo llevar a un gasto; si no, <paramref name="Motivo"/> trae la razón.</param>
/// <param name="Motivo">Lo que el cliente debe atender —factura no vigente, impuestos que el gasto no maneja...— cuando no procede.</param>
/// <param name="Total">El importe del gasto: el subtotal menos el descuento más los impuestos trasladados, ya en pesos.</param>
/// <param name="Iva">El IVA que la factura traslada (<c>cfdi:Impuestos/cfdi:Traslados</c>), ya en pesos.</param>
/// <param name="IvaRetenido">El IVA que la factura retiene de ese mismo total; sale del efectivo.</param>
/// <param name="Pagado">Lo que el gasto saca de la caja o la empresa debe: el Total menos las retenciones (IVA, ISR y locales).</param>
/// <param name="Aviso">Lo que conviene saber, siendo válido el gasto: IEPS en el importe, crédito que el XML sugiere...</param>
/// <param name="SugiereCredito">True si el XML es un pago en parcialidades o diferido (PPD), que suele ser a crédito.</param>
/// <param name="IsrRetenido">El ISR que la factura retiene; sale del efectivo como el del IVA, y la cuenta del ISR la decide el
/// tipo de operación de la categoría (honorarios / renta / otros pagos).</param>
/// <param name="Moneda">La moneda de la factura, ISO 4217: MXN está en pesos y los demás (el USD sobre todo) se llevan a pesos al tipo de
/// cambio. Todo lo de arriba va ya en pesos.</param>
/// <param name="TipoCambio">El tipo de cambio en que se llevaron a pesos, de dentro del XML (<c>cfdi:Comprobante@TipoCambio</c>) o, cuando el
/// XML no lo trae, el del catálogo de tipos de cambio para su fecha; null si la factura ya está en pesos.</param>
/// <param name="FuenteTipoCambio">De dónde salió el tipo de cambio («el del XML» / «el del catálogo de tipos de cambio»).</param>
/// <param name="LocalRetenido">Los impuestos locales que la tesorería retiene (ISH...), del complemento de impuestos locales del XML: no se
/// le pagan al proveedor, se enteran a la tesorería local, y como el ISR el gasto los registra solo si se pagan en el momento.</param>
public sealed partial record ImportesGasto(
    bool Procede,
    string Motivo,
    decimal Total,
    decimal Iva,
    decimal IvaRetenido,
    decimal Pagado,
    string Aviso,
    bool SugiereCredito,
    decimal IsrRetenido = 0,
    string Moneda = "MXN",
    decimal? TipoCambio = null,
    string FuenteTipoCambio = "",
    decimal LocalRetenido = 0);
