using System;

namespace IxriZo.Inventario
{
	/// <summary>
	/// Centraliza los cálculos de costo.
	/// </summary>
	public static class CalculosCosto
	{
		/// <summary>
		/// Promedio simple: (Promedio anterior × N + Costo nuevo) ÷ (N + 1)
		/// </summary>
		/// <param name="promedioAnterior">Costo promedio actual del artículo EN ESE ALMACÉN</param>
		/// <param name="numCostosAnterior">Número de compras anteriores (NumCostos)</param>
		/// <param name="costoNuevo">Costo unitario de la compra nueva</param>
		/// <returns>Nuevo costo promedio a 4 decimales</returns>
		public static decimal PromedioSimple(decimal promedioAnterior, int numCostosAnterior, decimal costoNuevo)
		{
			// With zero or fewer prior costs the new cost is returned as-is, without the 4-decimal
			// rounding.
			if (numCostosAnterior <= 0)
				return costoNuevo;

			// Example: average 10, N=2, new 13 gives (20+13)/3 = 11.0000; 10.00005 would round to
			// 10.0001.
			decimal nuevoPromedio = Math.Round(
				(promedioAnterior * numCostosAnterior + costoNuevo) / (numCostosAnterior + 1),
				4,
				MidpointRounding.AwayFromZero
			);

			return nuevoPromedio;
		}
	}
}
