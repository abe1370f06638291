using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>Valor por mesa. <see cref="De"/> elige cuál de los tres se pinta.</summary>
public sealed record MesaPlano(MesaCalor Mesa, decimal Venta, decimal Comensales, decimal Cuentas)
{
	/// <summary>
	/// Any measure other than diners or rotation paints sales, so new values fall back to sales.
	/// </summary>
	public decimal De(MedidaCalor medida) => medida switch
	{
		MedidaCalor.Comensales => Comensales,
		MedidaCalor.Cuentas => Cuentas,
		_ => Venta,
	};
}
