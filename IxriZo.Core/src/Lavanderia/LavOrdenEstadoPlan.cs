namespace IxriZo.Core.Lavanderia;

/// <summary>
/// Decide qué pasa cuando se le cambia el estatus a una orden de lavandería:
/// qué cambios son seguros, cuáles dejan llevar a cobrar y cuáles solo van
/// con la gerencia.
/// </summary>
public static class LavOrdenEstadoPlan {
	public const string MotivoYaEnEseEstatus = "La orden ya está en ese estatus";
	public const string MotivoYaEntregada = "La orden ya se entregó";
	public const string MotivoCancelada = "La orden está cancelada";
	public const string MotivoRetroceso = "Regresar la orden a un paso anterior";
	public const string MotivoSaltarListo = "Entregar ropa que no se marcó como lista";
	public const string MotivoFia = "Entregar con saldo pendiente";

	// Aquí también cuenta cuándo SÍ se abre el cobro: no basta que no haya
	// venta, también debe quedar saldo pendiente.
	public static TransicionPlan Planear(EstadoOrden actual, EstadoOrden destino, ContextoOrden ctx) {
		// Checked first, so re-delivering a delivered order reports the same-status reason.
		if (actual.Id == destino.Id) return TransicionPlan.Nada(MotivoYaEnEseEstatus);
		if (actual.EsEntregado) return TransicionPlan.No(MotivoYaEntregada);
		if (actual.EsCancelado) return TransicionPlan.No(MotivoCancelada);

		if (destino.EsEntregado) {
			// An existing sale skips collection whatever the balance, but delivery still requires
			// the order marked ready.
			if (ctx.TieneVenta) return EntregaSinCobro(actual);
			// Only a positive balance opens collection; where credit is allowed it needs
			// management instead.
			if (ctx.SaldoPendiente > 0m)
				return ctx.PermiteEntregaConSaldo
					? TransicionPlan.ConAutorizacion(MotivoFia)
					: TransicionPlan.Cobrando();
			return EntregaSinCobro(actual);
		}

		// Only strictly earlier steps need authorization; equal Orden passes.
		if (destino.Orden < actual.Orden) return TransicionPlan.ConAutorizacion(MotivoRetroceso);

		return TransicionPlan.Ok();
	}

	private static TransicionPlan EntregaSinCobro(EstadoOrden actual) {
		if (!actual.EsListo) return TransicionPlan.ConAutorizacion(MotivoSaltarListo);
		return TransicionPlan.Ok();
	}
}
