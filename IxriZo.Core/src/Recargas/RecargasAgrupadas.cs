namespace IxriZo.Core.Recargas;

#pragma warning disable EPC08

/// <summary>Una <c>GrupoRecargas</c> reúne las recargas y los pagos de un mismo origen.</summary>
/// <param name="Recargas">Nº de recargas.</param>
/// <param name="MontoRecargas">Importe de las recargas.</param>
/// <param name="Pagos">Nº de pagos.</param>
/// <param name="MontoPagos">Importe de los pagos.</param>
/// <param name="Asentado">Lo que ya hemos pasado a Conta para el mismo origen.</param>
public readonly record struct GrupoRecargas(
	OrigenAsientoRecargas Origen,
	int Recargas, decimal MontoRecargas,
	int Pagos, decimal MontoPagos,
	decimal Asentado)
{
	/// <summary>Lo total de recargas y pagos aprobados.</summary>
	public decimal Aprobado => MontoRecargas + MontoPagos;

	/// <summary>El total de recargas y pagos aprobados (<c><see cref="Recargas"/> + <see cref="Pagos"/></c>).</summary>
	public int Cuantas => Recargas + Pagos;

	/// <summary>Lo pendiente por asentar.</summary>
	public decimal SinAsentar => Aprobado - Asentado;
}

/// <summary>De dónde sale un grupo de recargas.</summary>
public enum OrigenAsientoRecargas
{
	/// <summary>Una recarga en el POS.</summary>
	Recarga,
	/// <summary>Un pago de servicio.</summary>
	PagoServicio,
	/// <summary>Una carga manual.</summary>
	CargaManual,
	/// <summary>Ligadas a un ticket cuya póliza ya se contabilizó.</summary>
	TicketContabilizado,
	/// <summary>Ligadas a una venta de un periodo ya asentado.</summary>
	PeriodoContabilizado,
	/// <summary>Ligadas a una venta vigente que todavía no se contabiliza.</summary>
	TicketSinContabilizar,
	/// <summary>Cobradas sin venta a la cual imputarlas.</summary>
	SinTicket,
	/// <summary>Ligadas a una venta que se canceló sin contabilizarse.</summary>
	TicketCancelado
}

/// <summary>El desglose de las recargas por origen.</summary>
public sealed record RecargasAgrupadas(
	IReadOnlyList<GrupoRecargas> Grupos,
	int EnDudaCuantas, decimal EnDuda, int EnCurso);

/// <summary>Cuánta parte de un periodo está asentada ya.</summary>
public readonly record struct PeriodoAsentado(int IdPoliza, DateTime Desde, DateTime Hasta, decimal Asentado);
