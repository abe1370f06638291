namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Las cuentas de la póliza de ingresos: ventas, impuestos trasladados por tasa y la cuenta
/// de cada destino de cobro. Las opcionales sin cuenta van nulas.
/// </summary>
public sealed record CuentasIngresos(
    string Ventas,
    IReadOnlyDictionary<decimal, string> IvaTrasladadoPorTasa,
    string Caja,
    string Bancos,
    string TpvPorCobrar,
    string Clientes,
    string PlataformaExterna,
    IReadOnlyDictionary<decimal, string>? IepsTrasladadoPorTasa = null,
    string? DescuentosSobreVentas = null,
    string? AjustePorRedondeo = null,
    IReadOnlyDictionary<decimal, string>? IvaNoCobradoPorTasa = null,
    string? AnticiposClientes = null,
    string? MonederoClientes = null,
    string? PuntosCanjeados = null,
    string? PuntosPorRedimir = null,
    string? SaldoRecargas = null,
    string? PropinasPorPagar = null,
    string? VentasTasa0 = null,
    string? VentasExentas = null);
