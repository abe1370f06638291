namespace IxriZo.Core.Ventas;

/// <summary>
/// Reglas de la captura de formas de pago que no dependen de un formulario: qué renglón
/// cuenta como pago adicional y cuánto basta para no seguir pidiendo.
/// </summary>
/// <remarks>
/// <para>
/// Reglas puras: sin la BD, sin <c>Controls</c>, sin estado de la ventana. Los renglones
/// entran como valores.
/// </para>
/// </remarks>
public static class CapturaFormaPago
{
	/// <summary>
	/// Holgura, en moneda, que un sobrante pequeño puede traer sin convertirse en un pago
	/// de más.
	/// </summary>
	public const decimal Tolerancia = 0.005M;

	/// <summary>
	/// Si un renglón ya presente en la captura es un <b>pago adicional</b> respecto del que
	/// el operador está confirmando ahora: con monto, de otra forma de pago, y con algo
	/// todavía por cubrir por encima de la tolerancia.
	/// </summary>
	/// <param name="montoRenglon">Monto del renglón que se está mirando.</param>
	/// <param name="formaRenglon">Su forma de pago.</param>
	/// <param name="formaElegida">La forma que el operador acaba de confirmar.</param>
	/// <param name="faltaPorPagar">Cuánto se debe entre todos los pagos.</param>
	public static bool EsPagoAdicional(decimal montoRenglon, int formaRenglon, int formaElegida, decimal faltaPorPagar) =>
		// Monto positivo, otra forma, y que quede algo por cubrir.
		montoRenglon > 0m && formaRenglon != formaElegida && faltaPorPagar > Tolerancia;
}
