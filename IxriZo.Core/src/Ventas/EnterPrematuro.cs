using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// <c>Enter</c> que no quiso decir nada: el que llega a un campo que acaba de pedir dato,
/// antes de que nadie haya podido teclear. <b>Un <c>Enter</c> que llega antes del umbral
/// y sin tecleo de por medio se ignora.</b>
/// </summary>
/// <remarks>
/// <para>
/// Pura y sin estado: el reloj lo lee el llamador y entra como <c>long</c>; esta clase no
/// pregunta la hora. Cultura explícita donde haya números.
/// </para>
/// </remarks>
public static class EnterPrematuro
{
	/// <summary>
	/// Milisegundos durante los que un <c>Enter</c> sin tecleo se considera prematuro.
	/// </summary>
	public const int UmbralMs = 250;

	/// <summary>
	/// El campo recibió el <c>Enter</c> hace menos de <see cref="UmbralMs"/> milisegundos, y
	/// el cajero no había tecleado nada (el llamador pregunta aparte con
	/// <see cref="SeTecleoAlgo"/>).
	/// </summary>
	/// <param name="msDesdeQueSePregunto">
	/// Milisegundos desde que el campo pidió dato hasta que recibe este <c>Enter</c>. Con
	/// reloj monotónico; un valor negativo nunca se ignora.
	/// </param>
	public static bool SeIgnora(long msDesdeQueSePregunto, bool seTecleoAlgo) =>
		!seTecleoAlgo && msDesdeQueSePregunto >= 0 && msDesdeQueSePregunto < UmbralMs;

	/// <summary>
	/// ¿Hay tecleo humano de por medio? Compara el texto actual con el que tenía el campo
	/// al enfocarse. Si los dos son números en la cultura dada, compara sus valores; si no,
	/// compara el texto.
	/// </summary>
	/// <remarks>
	/// <b>Texto no numérico</b> (el código de barras): se compara con
	/// <see cref="StringComparison.Ordinal"/>.
	/// </remarks>
	public static bool SeTecleoAlgo(string? alEnfocar, string? ahora, IFormatProvider? cultura = null)
	{
		var enfoque = (alEnfocar ?? string.Empty).Trim();
		var actual = (ahora ?? string.Empty).Trim();
		var formato = cultura ?? CultureInfo.CurrentCulture;
		// Both sides must parse as numbers for numeric comparison, so "1.0" and "1" count as no
		// typing; if either side is not a number, the texts are compared.
		if (decimal.TryParse(enfoque, NumberStyles.Number, formato, out var a)
			&& decimal.TryParse(actual, NumberStyles.Number, formato, out var b))
		{
			return a != b;
		}
		// Whitespace was trimmed first, so adding only spaces never counts as typing.
		return !string.Equals(enfoque, actual, StringComparison.Ordinal);
	}
}
