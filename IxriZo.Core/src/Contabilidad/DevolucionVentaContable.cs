using System.Text.Json.Nodes;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una devolución de venta (<c>EntradaSalida.Tipo = -1</c> apuntando al documento de la venta)
/// en la forma que consume la contabilidad: lo devuelto, y de la venta revertida lo vendido
/// y lo cobrado, ligados por folio.<para/>
///
/// <see cref="Venta"/> y <see cref="Reintegros"/> van en el <strong>orden exacto</strong> que
/// registró la venta. <em>Nunca</em> se agrupa por línea.
/// </summary>
/// <param name="IdDocumento">El <c>EntradaSalida.Id</c> de la devolución.</param>
/// <param name="Folio">El folio visible de la devolución.</param>
/// <param name="IdVenta">El <c>EntradaSalida.Id</c> de la venta revertida.</param>
/// <param name="FolioVenta">El folio visible de esa venta.</param>
/// <param name="Fecha">La fecha capturada de la devolución.</param>
/// <param name="IdTienda">De la <strong>devolución</strong>.</param>
/// <param name="IdCaja">De la devolución.</param>
/// <param name="Piezas">Lo DEVUELTO (<c>PiezasDevueltas</c>), en orden de captura.</param>
/// <param name="Venta">Lo VENDIDO (<c>DocumentoDetalle</c>), en el <strong>orden exacto del
/// documento</strong>.</param>
/// <param name="ComponentesVendidos">Los COMPONENTES descontados con la venta (<c>DocumentoDetalleC</c>).</param>
/// <param name="Reintegros">Lo COBRADO (<c>Efectivo</c>/<c>CobroCancelacionDetalle</c>), en el
/// <strong>orden exacto del pago</strong>.</param>
/// <param name="IdAlmacen">El almacén de la devolución, o <c>null</c> si no se indicó.</param>
/// <param name="CreditoVivo">El crédito de la venta revertida que sobrevive después de esta
/// devolución; cero cuando la venta no consumió crédito.</param>
public sealed record DevolucionVentaContable(
	int IdDocumento,
	string? Folio,
	int IdVenta,
	string? FolioVenta,
	DateTime Fecha,
	int? IdTienda,
	int? IdCaja,
	IReadOnlyList<PiezaDevuelta> Piezas,
	IReadOnlyList<RenglonVendido> Venta,
	IReadOnlyList<ComponenteVendido> ComponentesVendidos,
	IReadOnlyList<Cobro> Reintegros,
	int? IdAlmacen = null,
	decimal CreditoVivo = 0m);

/// <summary>
/// Un movimiento de cuenta de la venta: un cargo o un abono por concepto.
/// </summary>
/// <param name="EsCargo"><c>true</c> cargo / <c>false</c> abono — el indicador de dirección,
/// <strong>nunca</strong> el signo de un monto.</param>
/// <param name="Concepto">El nombre del concepto.</param>
/// <param name="Monto">El monto del movimiento.</param>
/// <param name="Fecha">La fecha del movimiento contable.</param>
public readonly record struct MovimientoCuentaVenta(bool EsCargo, string Concepto, decimal Monto, DateTime Fecha);

/// <summary>
/// <strong>EL PLAN</strong> de la devolución de venta: las partidas de ingreso y de costo.
/// <see cref="Motivo"/> vacío = emite; si no, no se emite y el motivo queda <em>nombrado</em>.
/// </summary>
public sealed record PlanPolizaDevolucion(
	IReadOnlyList<PartidaIngreso> Ingreso,
	IReadOnlyList<PartidaIngreso> Costo,
	string Motivo,
	IReadOnlyList<string> Avisos)
{
	/// <summary>
	/// Built anew on each read: income entries first, then cost entries, each list keeping its own
	/// order. Callers that read it several times should hold the result once.
	/// </summary>
	public IReadOnlyList<PartidaIngreso> Partidas => Ingreso.Concat(Costo).ToList();

	/// <summary>
	/// Emits only when no reason is named and there is at least one entry; a plan with both lists
	/// empty does not emit even with an empty reason.
	/// </summary>
	public bool Emite => Motivo.Length == 0 && Partidas.Count > 0;

	/// <summary>
	/// Sums every entry's debit before rounding to two decimals, so per-entry rounding differences
	/// do not accumulate. Example: 10.005 + 0.004 sums to 10.009 and rounds to 10.01.
	/// </summary>
	public decimal TotalCargos => Math.Round(Partidas.Sum(p => p.Cargo), 2);

	/// <summary>
	/// Rounded the same way as the debit total, so the two can be compared directly to check that
	/// the journal balances.
	/// </summary>
	public decimal TotalAbonos => Math.Round(Partidas.Sum(p => p.Abono), 2);
}
