namespace IxriZo.Core.Restaurante;

/// <summary>
///     Las decisiones del envío de la cuenta a cocina al terminarla y del aviso que se le da a la caja.
/// </summary>
/// <remarks>
///     Las reglas se leen y se prueban sin levantar el formulario: qué cuenta cuando algunos platos se retienen, en
///     qué orden se mandan y qué se le dice a la caja (mensaje e intención, sin WinForms).
/// </remarks>
public static class EnvioCocinaAutomatico
{
	/// <summary>
	///     Cuántos platillos pendientes se mandan y cuántos se retienen: los de un tiempo que todavía no le toca.
	/// </summary>
	public static (int Llamados, int Retenidos) ContarAlTerminar(CatalogoTiempos cat,
		IEnumerable<int?> tiemposPendientes, bool tiemposActivos, int? tiempoLlamado)
	{
		var llamados = 0;
		var retenidos = 0;
		// A null list counts as nothing pending, giving zero sent and zero held.
		foreach (var tiempo in tiemposPendientes ?? Array.Empty<int?>())
		{
			// A dish with no course, or with courses off, is left to SeEnvia; each dish counts
			// once in exactly one bucket.
			if (TiemposOrdenado.SeEnvia(cat, tiemposActivos, tiempo, tiempoLlamado)) llamados++;
			else retenidos++;
		}
		return (llamados, retenidos);
	}

	/// <summary>
	///     Qué le toca a <c>F5</c> con lo que queda pendiente: o se le pregunta a caja si manda todos los tiempos
	///     retenidos, o se le ofrece mandar lo llamado.
	/// </summary>
	/// <remarks>
	///     Lo retenido gana: se le pregunta con o sin platos llamados. Sin nada pendiente no hay nada que decidir.
	/// </remarks>
	public static DecisionTerminar Decidir(int llamados, int retenidos) =>
		retenidos > 0 ? DecisionTerminar.PreguntarEnviarTodosLosTiempos
		: llamados > 0 ? DecisionTerminar.PreguntarEnviarPendientes
		: DecisionTerminar.Nada;

	/// <summary>
	///     El texto que le pregunta a caja qué hacer cuando hay platos RETENIDOS de tiempos que todavía no se
	///     mandaban. El «No» mantiene la comanda abierta.
	/// </summary>
	/// <remarks>
	///     Vive en la biblioteca, sin WinForms, para que el mensaje, el conteo y el orden en que se ofrece se lean sin
	///     levantar el formulario.
	/// </remarks>
	public static string PreguntaTodosLosTiempos(int llamados, int retenidos, string siguienteTiempo)
	{
		var sb = new System.Text.StringBuilder();
		// Singular and plural wording are chosen by count; a count of zero still uses the plural
		// form.
		sb.Append(retenidos == 1
			? "Hay 1 platillo RETENIDO de un tiempo que todavía no se manda"
			: $"Hay {retenidos} platillos RETENIDOS de tiempos que todavía no se mandan");
		// Course name is optional; blank or whitespace omits the parenthesis.
		if (!string.IsNullOrWhiteSpace(siguienteTiempo))
			sb.Append($" (el siguiente es «{siguienteTiempo.Trim()}»)");
		sb.Append('.');
		if (llamados > 0)
			sb.Append(llamados == 1 ? " Además, 1 partida sin enviar." : $" Además, {llamados} partidas sin enviar.");
		sb.AppendLine();
		sb.AppendLine();
		sb.AppendLine("Terminar deja la cuenta lista para cobrar: lo que no se mande a cocina se cobraría sin prepararse.");
		sb.AppendLine();
		sb.AppendLine("Sí: se mandan a cocina TODOS los tiempos ahora y se termina la cuenta.");
		sb.Append("No: no se termina (regresa a la comanda para mandar los tiempos cuando la mesa esté lista).");
		return sb.ToString();
	}

	/// <summary>
	///     Reparte, en orden, los candidatos entre los que se mandan y los que se detienen. El orden es el del teclado:
	///     si la existencia alcanza para los platillos de arriba y no para los de abajo, se mandan los de arriba.
	/// </summary>
	/// <param name="cabe">
	///     Recibe lo que ya quedó apartado y cada candidato, en orden; <c>false</c> retiene, <c>true</c> y <c>null</c>
	///     mandan.
	/// </param>
	public static (List<T> Mandar, List<T> Retener) Repartir<T>(IEnumerable<T> candidatos,
		Func<IReadOnlyList<T>, T, bool?> cabe)
	{
		// Checked before reading the candidates, so a null rule throws even with no candidates.
		if (cabe == null) throw new ArgumentNullException(nameof(cabe));
		var mandar = new List<T>();
		var retener = new List<T>();
		foreach (var candidato in candidatos ?? Array.Empty<T>())
		{
			// Solo un false explícito retiene; null manda.
			if (cabe(mandar, candidato) == false) retener.Add(candidato);
			else mandar.Add(candidato);
		}
		return (mandar, retener);
	}

	/// <summary>
	///     El aviso que se le da a la caja de lo que se retuvo: los platillos, el momento y, si <paramref name="detalleExistencia" />
	///     viene lleno, el texto del cálculo de existencia con que se explica por qué no alcanza. Vacío si no hubo
	///     platillos que mostrar.
	/// </summary>
	public static string AvisoRetenidos(IReadOnlyList<string> platillos, string cuando, string detalleExistencia)
	{
		// Names are trimmed and blanks dropped before counting, so a list of only blanks gives an
		// empty notice.
		var nombres = (platillos ?? Array.Empty<string>()).Select(p => (p ?? string.Empty).Trim())
			.Where(p => p.Length > 0).ToList();
		if (nombres.Count == 0) return string.Empty;

		var momento = string.IsNullOrWhiteSpace(cuando) ? "" : " " + cuando.Trim();
		var sb = new System.Text.StringBuilder();
		sb.AppendLine(nombres.Count == 1
			? $"No se mandó a cocina{momento}: «{nombres[0]}». No hay existencia suficiente y esta caja no vende sin existencia."
			: $"No se mandaron a cocina{momento} {nombres.Count} platillos: {string.Join(", ", nombres.Select(n => "«" + n + "»"))}. " +
				"No hay existencia suficiente y esta caja no vende sin existencia.");
		sb.AppendLine("Lo demás sí se envió.");
		if (!string.IsNullOrWhiteSpace(detalleExistencia))
		{
			sb.AppendLine();
			sb.AppendLine(detalleExistencia.Trim());
		}
		sb.AppendLine();
		sb.Append("Lo detenido sigue en la comanda sin enviar: cámbielo o cancélelo con el cliente, o registre la entrada al almacén y mándelo con «Enviar a cocina».");
		return sb.ToString();
	}
}
