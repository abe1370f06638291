using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
///     Un modificador de línea tal como lo captura el mesero al pedir un plato:
///     <c>Tipo</c>: 1 = SIN, 3 = AGREGAS; cualquier otro se imprime como indicación simple.
/// </summary>
public readonly record struct ModificadorCocina(byte Tipo, string Nombre, decimal Precio);

/// <summary>
///     Cómo se escriben las indicaciones del pedido en la comanda de cocina y sus copias.
/// </summary>
public static class IndicacionesCocina
{
	/// <summary>
	///     Rótulo del bloque de indicaciones de un paquete. Solo se imprime cuando el paquete trae indicaciones.
	/// </summary>
	public const string RotuloPaquete = "Del paquete:";

	/// <summary>
	///     El renglón de un modificador: «- SIN» lo que se quita, «+» lo que se agrega con su precio y «*» lo demás.
	/// </summary>
	public static string TextoModificador(ModificadorCocina m)
	{
		var nombre = (m.Nombre ?? string.Empty).Trim();
		return m.Tipo switch
		{
			1 => "- SIN " + nombre,
			// El precio va a la derecha del nombre.
			3 => "+ " + nombre + " (+" + m.Precio.ToString("0.00", CultureInfo.InvariantCulture) + ")",
			_ => "* " + nombre,
		};
	}

	/// <summary>
	///     Modificadores y notas en el orden en que se imprimen: primero los modificadores, después la nota fija del
	///     artículo y al final la del mesero.
	/// </summary>
	public static List<string> Renglones(IEnumerable<ModificadorCocina> modificadores, string? notaFija, string? notaMesero)
	{
		var lista = new List<string>();
		if (modificadores != null)
			foreach (var m in modificadores)
				lista.Add(TextoModificador(m));
		if (!string.IsNullOrWhiteSpace(notaFija)) lista.Add("> " + notaFija.Trim());
		if (!string.IsNullOrWhiteSpace(notaMesero)) lista.Add("! " + notaMesero.Trim());
		return lista;
	}

	/// <summary>
	///     El bloque de indicaciones de un paquete, con su rótulo <see cref="RotuloPaquete" /> y después cada
	///     renglón de <see cref="Renglones" />. <paramref name="sangria" /> es lo que se le antepone a cada renglón de
	///     adentro y <b>no al rótulo</b>.
	///     <br />
	///     Vacío cuando el paquete no trae modificadores ni notas.
	/// </summary>
	public static List<string> BloquePaquete(IEnumerable<ModificadorCocina> modificadores, string? notaFijaKit, string? notaMesero, string? sangria)
	{
		var items = Renglones(modificadores, notaFijaKit, notaMesero);
		// Capacity counts the label plus one line per item.
		var bloque = new List<string>(items.Count + 1);
		if (items.Count == 0)
			return bloque;
		bloque.Add(RotuloPaquete);
		foreach (var item in items)
			bloque.Add((sangria ?? string.Empty) + item);
		return bloque;
	}

	/// <summary>
	///     De cada kit de la corrida, cuál fila marca donde cierra su grupo de recuadro — donde va el código de barras.
	/// </summary>
	/// <remarks>
	///     Es la última fila trasera del kit en orden de impresión de cocina; las demás filas no se marcan.
	/// </remarks>
	/// <param name="filas">
	///     Una por renglón de la comanda, en orden de impresión: el kit de la fila y si es trasera.
	/// </param>
	public static bool[] UltimaDeCadaKit(IReadOnlyList<(int KitId, bool EsTrasera)> filas)
	{
		var marcas = new bool[filas.Count];
		var vistos = new HashSet<int>();
		// Walking backwards means the first rear row found per kit is its last in print order;
		// front rows are never marked.
		for (var i = filas.Count - 1; i >= 0; i--)
		{
			var (kitId, esTrasera) = filas[i];
			if (esTrasera && vistos.Add(kitId))
				marcas[i] = true;
		}
		return marcas;
	}

	/// <summary>
	///     Renglones de las notas de los platillos componentes de un kit: cada uno precedido con el nombre del
	///     platillo y un <c>:</c> para que no se confunda cuál nota es de cuál.
	/// </summary>
	public static List<string> NotasDeComponentes(IEnumerable<(string Platillo, string Notas)> componentes)
	{
		var lista = new List<string>();
		foreach (var (platillo, notas) in componentes)
			if (!string.IsNullOrWhiteSpace(notas)) lista.Add("> " + (platillo ?? string.Empty).Trim() + ": " + notas.Trim());
		return lista;
	}
}
