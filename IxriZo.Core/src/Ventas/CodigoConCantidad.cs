using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Resultado de leer un código pegado por el método clásico <c>cantidad*código</c>.
/// </summary>
/// <remarks>
/// Es un parseo <i>puro</i> del texto tecleado: no sabe nada del artículo que se busca.
/// <para>
/// <c>record struct</c> de sólo lectura, con <c>init</c> y <c>Deconstruct</c> para
/// desempaquetar con <c>var (Aplica, Cantidad, Clave, Motivo) = …</c>.
/// </para>
/// </remarks>
/// <param name="Aplica">
/// <c>true</c> si el texto llevaba el separador, un código detrás y la cantidad es válida.
/// </param>
/// <param name="Cantidad">La cantidad tecleada, mayor que cero. 0 si no aplica.</param>
/// <param name="Clave">
/// El código detrás de <c>*</c>. Puede venir lleno aun con Aplica en false, cuando lo que
/// falla es la cantidad.
/// </param>
/// <param name="Motivo">Por qué no aplica, en español de negocio (vacío si aplica).</param>
public readonly record struct CodigoConCantidad(
	bool Aplica,
	decimal Cantidad,
	string Clave,
	string Motivo)
{
	/// <summary>Respuesta neutra: no aplica, sin cantidad, sin clave ni motivo.</summary>
	public static CodigoConCantidad No => new(false, 0, string.Empty, string.Empty);
}

/// <summary>
/// Lectura del método de entrada clásico <c>cantidad*código</c>: la cantidad viaja <b>delante</b>
/// del artículo separada por asterisco.
/// </summary>
/// <remarks>
/// El cajero teclea <c>2.5*27780011</c> y eso equivale a escanear el código y luego
/// teclear 2.5 en vez de 1.
/// <para>
/// La función es <c>static</c>, sin estado ni textbox.
/// </para>
/// <para>
/// Pura y sin efectos: no lee reloj, teclado ni red. Cultura explícita.
/// </para>
/// </remarks>
public static class CantidadEnCodigo
{
	/// <summary>El carácter que separa la cantidad del código (<c>*</c>).</summary>
	public const char Separador = '*';

	/// <summary>
	/// Dígitos máximos antes del separador. Una cantidad con más dígitos enteros ya no es
	/// un <c>2.5* código</c>, es un código de barras.
	/// </summary>
	public const int MaxDigitosEnteros = 6;

	/// <summary>Decimales máximos de la cantidad.</summary>
	public const int MaxDecimales = 3;

	/// <param name="cultura">
	/// Con qué separador de decimales lee la cantidad (<c>2,5*</c> donde la coma es el
	/// decimal). Si se omite, la cultura del hilo.
	/// </param>
	public static CodigoConCantidad Leer(string texto, IFormatProvider? cultura = null)
	{
		// Null input is treated as empty, so it falls through to the no-separator case instead of
		// throwing.
		var limpio = (texto ?? string.Empty).Trim();
		var indice = limpio.IndexOf(Separador);
		// Index 0 means the text starts with "*": there is no quantity, so it is not this entry
		// method at all.
		if (indice <= 0)
		{
			return CodigoConCantidad.No; // sin separador, o nada antes de él
		}
		// Only the first "*" splits; any later asterisk stays inside the code on the right.
		var izquierda = limpio[..indice].Trim();
		var derecha = limpio[(indice + 1)..].Trim();

		// A non-number on the left means plain text, so the neutral No is returned without a
		// message.
		if (!EsNumero(izquierda, cultura, out var enteros, out var decimales))
		{
			return CodigoConCantidad.No; // lo de antes no es una cantidad
		}
		if (derecha.Length == 0)
		{
			// El cajero teclea «2*» y todavía tiene el artículo en la mano: no es un error,
			// es una cantidad a medio escribir.
			return new CodigoConCantidad(false, 0, string.Empty,
				$"Después de «{izquierda}{Separador}» falta el código del artículo: escanéelo o teclee su clave.");
		}
		// Digit count is checked before decimals, so "1234567.1234*x" reports a barcode, not too
		// many decimals.
		if (enteros > MaxDigitosEnteros || CapturaPartidaFranja.PareceCodigoDeBarras(izquierda))
		{
			// Una cantidad no mide tantos dígitos: lo de delante es un código escaneado
			// antes del separador.
			return new CodigoConCantidad(false, 0, derecha,
				$"«{izquierda}» parece un código de barras, no una cantidad. Teclee la cantidad, «{Separador}» y el código del artículo.");
		}
		if (decimales > MaxDecimales)
		{
			return new CodigoConCantidad(false, 0, derecha, $"La cantidad «{izquierda}» lleva más de {MaxDecimales} decimales.");
		}
		// EsNumero already limited the comma to decimal cultures, so swapping it for a dot and
		// parsing invariant gives the same value in any culture. Example: "2,5" becomes 2.5.
		if (!decimal.TryParse(izquierda.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
			CultureInfo.InvariantCulture, out var cantidad) || cantidad <= 0m)
		{
			return new CodigoConCantidad(false, 0, derecha, "La cantidad delante de «*» tiene que ser mayor que cero.");
		}
		return new CodigoConCantidad(true, cantidad, derecha, string.Empty);
	}

	/// <summary>
	/// ¿Es un número completo, y cuántos dígitos trae de cada lado?
	/// </summary>
	/// <remarks>
	/// No pasa por <c>decimal.TryParse</c> porque además de saber si es un número hace falta
	/// contar los dígitos enteros y decimales, y aceptar la coma sólo donde la cultura la usa.
	/// </remarks>
	private static bool EsNumero(string s, IFormatProvider? cultura, out int enteros, out int decimales)
	{
		enteros = decimales = 0;
		if (s.Length == 0)
		{
			return false;
		}
		// A null culture means the current thread culture, matching the Leer parameter docs.
		var acepta = NumberFormatInfo.GetInstance(cultura ?? CultureInfo.CurrentCulture);
		// Only a culture whose decimal separator is exactly "," unlocks the comma; the dot is
		// always accepted.
		var culturaDecimal = acepta.NumberDecimalSeparator == ",";
		var despuesDelPunto = false;
		foreach (var c in s)
		{
			if (c is >= '0' and <= '9')
			{
				// Cuenta por el lado del separador.
				if (despuesDelPunto)
				{
					decimales++;
				}
				else
				{
					enteros++;
				}
				continue;
			}
			// El punto siempre vale; la coma sólo si la cultura la usa de decimal. Un
			// segundo separador no se acepta.
			if (c is not ('.' or ',') || (c == ',' && !culturaDecimal) || despuesDelPunto)
			{
				return false;
			}
			despuesDelPunto = true;
		}
		// At least one integer digit is required: ".5" is rejected even though decimal.TryParse
		// would accept it.
		return enteros > 0;
	}
}
