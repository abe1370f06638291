using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
///     El hallazgo del combo líder, en español plano, para el gerente.
/// </summary>
public static class HallazgoKits
{
	private const string SinCombos = "No hubo combos vendidos en el periodo.";

	/// <summary>
	///     Frase del punto clave: el combo líder y, si hay un hueco con elección, la opción líder de ese hueco.
	/// </summary>
	/// <remarks>
	///     Toda la redacción vive aquí, sin vistas: lo que se le muestra al gerente se lee y se prueba sin levantar el
	///     formulario ni a SQL Server.
	/// </remarks>
	public static string Redactar(string? comboLider, decimal participacionCombo, string? hueco, string? opcionLider, decimal participacionOpcion)
	{
		if (string.IsNullOrWhiteSpace(comboLider))
			return SinCombos;

		// La participación del combo se compara contra los demás combos del periodo, y la de la opción contra el
		// sub-total de su hueco, que son dos bases distintas.
		var frase = $"El combo más vendido es «{comboLider.Trim()}», con el {Porciento(participacionCombo)} de los combos vendidos.";
		// The choice sentence needs both the slot and its option; with either missing, only the
		// combo sentence is returned.
		if (string.IsNullOrWhiteSpace(hueco) || string.IsNullOrWhiteSpace(opcionLider))
			return frase;

		return frase + $" En el hueco «{hueco.Trim()}», la opción más elegida es «{opcionLider.Trim()}», con el {Porciento(participacionOpcion)}.";
	}

	private static string Porciento(decimal valor) =>
		valor.ToString("0.#", CultureInfo.InvariantCulture) + " %";
}
