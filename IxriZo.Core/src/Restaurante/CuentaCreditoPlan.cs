using IxriZo.Core.Cobranza;

namespace IxriZo.Core.Restaurante;

/// <summary>
///     Cobrar una mesa a crédito asienta la venta contra el saldo del cliente y el resto de los pagos contra la caja.
/// </summary>
/// <remarks>
///     Lo pagado a crédito se asienta como venta a crédito contra el saldo del cliente y el resto como pagos. Sin
///     cliente identificado no se permite fiar, y fiar más que el total de la cuenta tampoco. La regla vive aquí, sin
///     SQL, para leerse y probarse sin levantar el punto de venta.
/// </remarks>
public static class CuentaCreditoPlan
{
	/// <summary>Una línea del desglose de cobro, antes de asentarse.</summary>
	public readonly struct LineaCobro
	{
		/// <summary>
		/// Payment method applied to the line; it is copied onto the payment entry.
		/// </summary>
		public int IdFormaPago { get; }
		public decimal Monto { get; }

		/// <summary>Cargado al estado de cuenta del cliente (forma de crédito pura o mixta).</summary>
		public bool EsCredito { get; }

		/// <summary>Cuenta del huésped (forma HABITACION): no se suma a lo fiado aunque venga marcada a crédito; se asienta como pago.</summary>
		public bool EsHabitacion { get; }

		public LineaCobro(int idFormaPago, decimal monto, bool esCredito = false, bool esHabitacion = false)
		{
			IdFormaPago = idFormaPago;
			Monto = monto;
			EsCredito = esCredito;
			EsHabitacion = esHabitacion;
		}
	}

	/// <summary>
	///     Un asiento de la venta: primero el que abre la entrada con el total y después los pagos.
	/// </summary>
	public readonly struct Asiento
	{
		/// <summary><c>Venta</c>, <c>VentaContado</c>, <c>Pago</c> o <c>PagoContado</c>.</summary>
		public string Concepto { get; }

		public decimal Monto { get; }

		/// <summary>Forma de pago del cobro. Solo viene en los pagos; el asiento que abre la entrada va sin forma.</summary>
		public int IdFormaPago { get; }

		public Asiento(string concepto, decimal monto, int idFormaPago = 0)
		{
			Concepto = concepto ?? string.Empty;
			Monto = monto;
			IdFormaPago = idFormaPago;
		}
	}

	/// <summary>Causa que le prohíbe al mesero cobrar.</summary>
	public enum Impedimento
	{
		Ninguno,
		CreditoSinCliente,
		CreditoExcedeTotal,
	}

	/// <summary>
	///     Lo que asentará el cobro y el motivo si no se permite. <see cref="Asientos" /> ya viene con el cobro a crédito
	///     previsto, así que no hay un segundo plan de asentamiento que pueda divergir del de diagnóstico.
	/// </summary>
	public readonly struct Plan
	{
		/// <summary>Monto que se fía. 0 cuando se cobró completo al momento.</summary>
		public decimal Credito { get; }

		/// <summary>La venta y los pagos, en el orden en que se asentan.</summary>
		public IReadOnlyList<Asiento> Asientos { get; }

		/// <summary>Causa por la que <see cref="SePuede" /> es <c>false</c>; <see cref="Impedimento.Ninguno" /> cuando se puede.</summary>
		public Impedimento Impedimento { get; }

		/// <summary>La regla, en español plano.</summary>
		public string Motivo { get; }

		/// <summary>La venta queda fiada al cliente en vez de cobrada al momento.</summary>
		public bool EsCredito => Credito > 0m;

		public bool SePuede => Impedimento == Impedimento.Ninguno;

		public Plan(decimal credito, IReadOnlyList<Asiento> asientos, Impedimento impedimento, string motivo)
		{
			Credito = credito;
			Asientos = asientos ?? Array.Empty<Asiento>();
			Impedimento = impedimento;
			Motivo = motivo ?? string.Empty;
		}
	}

	/// <summary>
	///     El desglose manda: las líneas marcadas a crédito se fían y el resto de monto positivo se cobra. Las líneas
	///     sin monto se omiten (la UI ya las filtra, pero el plan es la regla y no depende de quién lo llame).
	/// </summary>
	public static Plan Planear(decimal total, IReadOnlyList<LineaCobro> lineas, bool clienteIdentificado)
	{
		var asientos = new List<Asiento>();

		// Zero or negative total yields an allowed plan with no entries, so SaldoNeto gives 0.
		if (total <= 0m)
			return new Plan(0m, asientos, Impedimento.Ninguno,
				"la cuenta no tiene importe: no hay nada que asentar");

		var credito = 0m;
		if (lineas != null)
			foreach (var l in lineas)
			{
				// Lines with zero or negative amounts never count toward credit or payments.
				if (l.Monto <= 0m) continue;
				// Room charges are settled as payments even when marked as credit, so they never
				// add to what is owed.
				if (l.EsCredito && !l.EsHabitacion) credito += l.Monto;
			}
		// Excess credit is checked before the client check, so it is reported first when both
		// apply.
		if (credito > total)
			return new Plan(0m, asientos, Impedimento.CreditoExcedeTotal,
				$"se está fiando {credito:N2} en una cuenta de {total:N2}");

		// Any credit amount needs an identified client; blocked plans carry no entries.
		if (credito > 0m && !clienteIdentificado)
			return new Plan(0m, asientos, Impedimento.CreditoSinCliente,
				"se está cobrando a crédito sin cliente identificado");

		// The opening entry always carries the full total; credit only changes its concept to
		// Venta.
		asientos.Add(new Asiento(credito > 0m ? "Venta" : "VentaContado", total));

		if (lineas != null)
			foreach (var l in lineas)
			{
				if (l.Monto <= 0m) continue;
				// El crédito ya quedó asentado con la venta de arriba; la cuenta del huésped lleva su pago.
				if (l.EsCredito && !l.EsHabitacion) continue;
				// Example: total 500, credit 300, cash 200 gives Venta 500 then Pago 200, so 300
				// stays owed. Cash lines are not checked against the total.
				asientos.Add(new Asiento(credito > 0m ? "Pago" : "PagoContado", l.Monto, l.IdFormaPago));
			}

		var motivo = credito > 0m
			? $"se fían {credito:N2} de {total:N2}"
			: "cuenta pagada al momento";
		return new Plan(credito, asientos, Impedimento.Ninguno, motivo);
	}

	/// <summary>
	///     Saldo con el que terminará el cliente si el plan se asienta: debe más si se fió y 0 si se cobró completo.
	///     Lo saca <see cref="CobranzaSaldoCalculo" /> sobre los mismos <see cref="Asiento" />.
	/// </summary>
	public static decimal SaldoNeto(Plan plan)
	{
		var saldo = 0m;
		foreach (var a in plan.Asientos)
			saldo = CobranzaSaldoCalculo.NuevoSaldo(saldo, a.Concepto, a.Monto);
		return saldo;
	}

	/// <summary>
	///     Mensaje para el mesero: explica el problema y la siguiente acción, sin jerga ni códigos.
	/// </summary>
	public static string Describir(Impedimento i) =>
		i switch
		{
			Impedimento.CreditoSinCliente =>
				"Esta cuenta se está cobrando a CRÉDITO y no tiene cliente identificado.\n\n" +
				"El cargo se asienta en el estado de cuenta de alguien, y a Público en general no se le puede cobrar después.\n\n" +
				"Identifique al cliente en la comanda y vuelva a cobrar, o cobre con otra forma de pago.",
			Impedimento.CreditoExcedeTotal =>
				"Se está fiando más de lo que vale la cuenta.\n\n" +
				"Revise el desglose de pagos: el importe a crédito no puede pasar del total.",
			_ => string.Empty,
		};
}
