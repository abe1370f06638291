using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Juego puro de paquetes sobre el ticket: buscar combinaciones, armar juegos, recortar por
/// existencia y devolver lo que sigue. Sin base de datos, sin red, sin estado.
/// </summary>
public static class PaqueteJuego
{
	/// <summary>Tope de rondas buscar+aplicar.</summary>
	public const int MaxRondas = 5;

	/// <summary>
	/// El proceso completo sobre el estado del ticket vigente: cada ronda busca juegos con lo
	/// que DEJAN las anteriores, y la última devuelve lo que no alcanza/venció/quedó incompleto.
	/// Se detiene cuando un plan ya no trae acciones o al llegar al tope de rondas.
	/// </summary>
	public static IReadOnlyList<PlanPaquetes> Rondas(IReadOnlyList<LineaPaquete> lineas, IReadOnlyList<PaqueteVigente>? paquetes, bool enEstaCaja, bool consultaFallo, int maxRondas = MaxRondas)
	{
		var pasadas = new List<PlanPaquetes>();
		var vigente = lineas ?? Array.Empty<LineaPaquete>();
		// At least one round always runs, even when maxRondas is zero or negative.
		for (int r = 0; r < Math.Max(1, maxRondas); r++)
		{
			var plan = Planear(vigente, paquetes, enEstaCaja, consultaFallo);
			pasadas.Add(plan);
			// An empty plan means the state is stable, and repeating the round would give the same
			// result.
			if (plan.Acciones.Count == 0) break; // ya no hay nada que mover
			vigente = Aplicar(vigente, plan);
		}
		return pasadas;
	}

	/// <summary>
	/// Estado del ticket tras aplicar un plan (lo que ve la caja y la ronda siguiente): cada
	/// Soltar devuelve la partida a suelto, cada Aplicar la sube a su paquete elegido, cada
	/// Partir la divide en la cantidad exacta que forma el juego y el resto a suelto. Los
	/// índices se renumeran en el orden resultante.
	/// </summary>
	public static List<LineaPaquete> Aplicar(IReadOnlyList<LineaPaquete> lineas, PlanPaquetes plan)
	{
		var salida = new List<LineaPaquete>();
		foreach (var l in (lineas ?? Array.Empty<LineaPaquete>()).OrderBy(x => x.Indice))
		{
			var enPaquete = l;
			LineaPaquete? resto = null;
			foreach (var a in plan.Acciones.Where(a => a.Indice == l.Indice))
			{
				switch (a.Tipo)
				{
					case TipoAccionPaquete.Soltar:
							enPaquete.PaqueteId = 0;
							break;
					case TipoAccionPaquete.Aplicar:
							enPaquete.PaqueteId = a.IdPaquete;
							break;
					case TipoAccionPaquete.Partir:
							enPaquete.PaqueteId = a.IdPaquete;
							enPaquete.Cantidad = a.EnPaquete;
							// The remainder keeps the original line's data at normal price, with
							// the amount left outside the package.
							var fuera = l;
							fuera.PaqueteId = 0;
							fuera.Cantidad = a.Fuera;
							resto = fuera;
							break;
				}
			}
			salida.Add(enPaquete);
			if (resto is LineaPaquete rs) salida.Add(rs);
		}
		// Indices are renumbered 0..n-1 after splits, so the next round and the cashier see a
		// contiguous order.
		return salida.Select((x, i) => { x.Indice = i; return x; }).ToList();
	}

	/// <summary>
	/// El plan de paquetes para el ticket ya insertado en la caja: juegos greedy, paquete por
	/// paquete. Fuera de esta caja toda partida en paquete se suelta a su precio. Si la consulta
	/// falló o «paquetes» es null, el plan queda vacío y no se mueve nada.
	/// </summary>
	public static PlanPaquetes Planear(IReadOnlyList<LineaPaquete> lineas, IReadOnlyList<PaqueteVigente>? paquetes, bool enEstaCaja, bool consultaFallo)
	{
		var acciones = new List<AccionPaquete>();
		var juegos = new List<JuegoPaquete>();
		var asignado = new Dictionary<int, int>();
		var plan = new PlanPaquetes(acciones, juegos, asignado);
		if (lineas == null || lineas.Count == 0) return plan;

		var orden = lineas.OrderBy(l => l.Indice).ToList();
		if (!enEstaCaja)
		{
			// Outside this register, only lines that already carry a package are released. Nothing
			// new is assigned.
			foreach (var l in orden.Where(l => l.PaqueteId > 0))
				acciones.Add(new AccionPaquete(l.Indice, TipoAccionPaquete.Soltar, l.PaqueteId, 0m, l.Cantidad,
					"Esta caja no aplica promociones ni combos: la partida vuelve a su precio."));
			return plan;
		}
		// With a failed lookup or no package list, existing assignments are kept untouched rather
		// than released.
		if (consultaFallo || paquetes == null) return plan;

		// Lines already taken by an earlier package, which has a higher id, are not offered to
		// later packages.
		var ocupadas = new HashSet<int>();
		// This holds the packages that were evaluated. It picks the release message: incomplete
		// package versus package that no longer applies.
		var conscientes = new HashSet<int>();
		// Los paquetes se recorren por id descendente.
		foreach (var p in paquetes.Where(p => p != null && p.IdPaquete > 0).OrderByDescending(p => p.IdPaquete))
		{
			conscientes.Add(p.IdPaquete);
			var miembros = Agrupar(p.Miembros);
			if (miembros.Count == 0) continue;
			var candidatas = miembros.ToDictionary(m => m.IdArticulo,
				m => orden.Where(l => l.IdArticulo == m.IdArticulo && l.Cantidad > 0 && l.EsCandidata && !ocupadas.Contains(l.Indice))
					// Primero las que ya están en este paquete, luego por orden del ticket.
					.OrderBy(l => l.PaqueteId == p.IdPaquete ? 0 : 1).ThenBy(l => l.Indice).ToList());
			// Complete sets per member are the pieces available divided by the member quantity,
			// and the smallest of these wins. Example: member A needs 2 and has 5 pieces, member B
			// needs 1 and has 3 pieces, so min(2.5, 3) floors to 2 sets.
			int tope = (int)Math.Floor(miembros.Min(m => candidatas[m.IdArticulo].Sum(l => l.Cantidad) / m.Cantidad));
			int max = p.LimitePorTicket is int t && t > 0 ? Math.Min(tope, t) : tope;
			if (max <= 0) continue;

			// The requested count is also capped by the stock figure Disponible, with negative
			// stock treated as 0. When Disponible is null, only the per-ticket limit applies.
			int pedidos = consultaFallo || p.Disponible is not int disp ? max : Math.Min(max, Math.Max(0, disp));
			int armados = 0;
			List<(LineaPaquete l, decimal tomar)>? reparto = null;
			// Try the largest count first and step down. Lines that cannot be split can make an
			// exact allocation fail for k sets while a smaller k still works.
			for (int k = pedidos; k >= 1 && reparto == null; k--)
				if ((reparto = Asignar(miembros, candidatas, k)) != null) armados = k;

			juegos.Add(new JuegoPaquete(p.IdPaquete, max, pedidos, armados));
			if (reparto == null) continue;

			foreach (var (l, tomar) in reparto)
			{
				ocupadas.Add(l.Indice);
				asignado[l.Indice] = p.IdPaquete;
				// A partial take splits the line. A full take only produces an action if the line
				// was not already in this package, so lines that stay put are not touched again.
				if (tomar < l.Cantidad)
					acciones.Add(new AccionPaquete(l.Indice, TipoAccionPaquete.Partir, p.IdPaquete, tomar, l.Cantidad - tomar,
						$"El paquete «{p.Nombre}» alcanza a {Q(tomar)} de {Q(l.Cantidad)}: {Q(l.Cantidad - tomar)} van en su propio " +
						"renglón a precio normal."));
				else if (l.PaqueteId != p.IdPaquete)
					acciones.Add(new AccionPaquete(l.Indice, TipoAccionPaquete.Aplicar, p.IdPaquete, tomar, 0m,
						$"La partida entra al paquete «{p.Nombre}» ({Q(tomar)})."));
			}
		}

		// Lo que no entró a ningún juego (venció, se apagó, quedó fuera de su alcance):
		// vuelve a su precio.
		foreach (var l in orden.Where(l => l.PaqueteId > 0 && !asignado.ContainsKey(l.Indice)))
			acciones.Add(new AccionPaquete(l.Indice, TipoAccionPaquete.Soltar, l.PaqueteId, 0m, l.Cantidad,
				conscientes.Contains(l.PaqueteId) ? "El paquete ya no está completo en el ticket: la partida vuelve a su precio."
					: "El paquete ya no aplica —venció, se apagó o quedó fuera de su alcance—: la partida vuelve a su precio."));

		// For the same index, Soltar sorts before Aplicar and Partir, so a release never
		// overwrites a new assignment in Aplicar.
		acciones = acciones.OrderBy(a => a.Indice).ThenBy(a => a.Tipo != TipoAccionPaquete.Soltar ? 1 : 0).ToList();
		return new PlanPaquetes(acciones, juegos, asignado);
	}

	/// <summary>
	/// Cuántos juegos completos caben en las piezas dadas por artículo: el mismo criterio del
	/// armado. 0 si no alcanza para ninguno.
	/// </summary>
	public static int JuegosArmados(IReadOnlyList<MiembroPaquete> miembros, IReadOnlyDictionary<int, decimal> piezasConPaquete)
	{
		var m = Agrupar(miembros);
		if (m.Count == 0 || piezasConPaquete == null) return 0;
		// Missing or negative piece counts count as zero, so one absent member makes the result 0.
		int tope = (int)Math.Floor(m.Min(x => (piezasConPaquete.TryGetValue(x.IdArticulo, out var q) ? Math.Max(0m, q) : 0m) / x.Cantidad));
		return Math.Max(0, tope);
	}

	/// <summary>
	/// Usos de un paquete que regresan tras una devolución: los usos se consumen por el paquete
	/// COMPLETO, así que cuenta el menor, por miembro, de lo devuelto que excede lo vendido fuera
	/// de los usos (tope: los usos consumidos). devueltoAcumulado: del paquete, en piezas.
	/// </summary>
	public static int UsosQueRegresan(int usosConsumidos, IReadOnlyList<MiembroPaquete> miembros, IReadOnlyDictionary<int, decimal> vendido, IReadOnlyDictionary<int, decimal> devueltoAcumulado)
	{
		var m = Agrupar(miembros);
		if (usosConsumidos <= 0 || m.Count == 0) return 0;
		int uso = int.MaxValue;
		foreach (var x in m)
		{
			decimal v = vendido != null && vendido.TryGetValue(x.IdArticulo, out var q) ? Math.Max(0m, q) : 0m;
			decimal yaDev = devueltoAcumulado != null && devueltoAcumulado.TryGetValue(x.IdArticulo, out var d) ? Math.Max(0m, d) : 0m;
			// This is what was sold beyond the consumed uses. Returns first cover this surplus
			// before any use comes back. Example: 2 uses consumed, member quantity 1, 5 sold and 4
			// returned gives consumir 3, resto 1, so 1 use returns.
			decimal consumir = Math.Max(0m, v - (usosConsumidos * x.Cantidad));
			decimal resto = Math.Max(0m, yaDev - consumir);
			uso = Math.Min(uso, (int)Math.Floor(resto / x.Cantidad));
		}
		// The result never exceeds the uses actually consumed. When every member is at its maximum
		// it stays at 0.
		return Math.Max(0, Math.Min(usosConsumidos, uso));
	}

	/// <summary>
	/// Validación del paquete del catálogo antes de guardarlo: el motivo del rechazo (null si
	/// aprueba). nombreArticulo es opcional y da el nombre del artículo en los mensajes;
	/// sinDescuento, también opcional, rechaza artículos que no admiten descuento.
	/// </summary>
	public static string? MotivoParaGuardar(string nombre, IReadOnlyList<MiembroPaquete> miembros, bool tieneVigencia, DateTime? inicio, DateTime? fin, Func<int, string>? nombreArticulo = null, Func<int, bool>? sinDescuento = null)
	{
		string Cual(int id) => nombreArticulo == null ? "un artículo de la lista" : $"«{nombreArticulo(id)}»";
		if (string.IsNullOrWhiteSpace(nombre)) return "Capture el nombre del paquete.";
		if (miembros == null || miembros.Count < 2) return "El paquete necesita al menos dos artículos: con uno solo es una oferta (Gestión de Ofertas).";
		foreach (var m in miembros)
		{
			if (m.Cantidad <= 0m) return $"Capture una cantidad mayor que cero para {Cual(m.IdArticulo)}.";
			if (m.PrecioConImpuestos <= 0m) return $"Capture el precio en el paquete de {Cual(m.IdArticulo)}: tiene que ser mayor que cero.";
		}
		// Duplicates are rejected here even though Agrupar would merge them when planning.
		var repetido = miembros.GroupBy(m => m.IdArticulo).FirstOrDefault(g => g.Count() > 1);
		if (repetido != null) return $"{Cual(repetido.Key)} está dos veces en el paquete: cada artículo va una sola vez, con su cantidad.";
		if (tieneVigencia)
		{
			if (inicio == null || fin == null) return "Capture las dos fechas de la vigencia, o desmarque «Tiene vigencia».";
			// Only the date parts are compared, so a validity that starts and ends on the same day
			// is accepted.
			if (fin.Value.Date < inicio.Value.Date) return "La fecha final de la vigencia es anterior a la inicial.";
		}
		if (sinDescuento != null)
		{
			foreach (var m in miembros)
				if (sinDescuento(m.IdArticulo))
					return $"{Cual(m.IdArticulo)} tiene marcado «No permite descuento» en su ficha, así que la caja no lo mete en ningún paquete y éste nunca se armaría. Quite ese artículo del paquete o desmarque la casilla en su ficha.";
		}
		return null;
	}

	/// <summary>
	/// Aviso de los paquetes recortados por su tope: una línea por paquete; vacío si no se
	/// recortó nada.
	/// </summary>
	public static string Aviso(PlanPaquetes plan, Func<int, string> nombre)
	{
		if (plan == null) return string.Empty;
		return string.Join("\n", plan.Juegos.Where(j => j.Recortado)
			.Select(j => $"El paquete «{nombre(j.IdPaquete)}»: solo alcanzan {j.Concedidos} de {j.Pedidos} paquete(s) por su tope."));
	}

	// Reparto greedy exacto para k juegos: porción del miembro i = k × qty_i; las piezas
	// candidatas se consumen en orden. Una partida mayor que lo que falta sólo entra si se
	// puede partir; si la porción no se completa, el juego no se arma (null).
	private static List<(LineaPaquete l, decimal tomar)>? Asignar(IReadOnlyList<MiembroPaquete> miembros, IReadOnlyDictionary<int, List<LineaPaquete>> candidatas, int k)
	{
		var reparto = new List<(LineaPaquete l, decimal tomar)>();
		foreach (var m in miembros)
		{
			decimal porcion = k * m.Cantidad;
			foreach (var l in candidatas[m.IdArticulo])
			{
				if (porcion <= 0) break;
				// An unsplittable line larger than the remaining portion is skipped, and the next
				// candidate is tried.
				if (l.Cantidad <= porcion) { reparto.Add((l, l.Cantidad)); porcion -= l.Cantidad; }
				else if (l.SePuedePartir) { reparto.Add((l, porcion)); porcion = 0m; }
			}
			if (porcion > 0) return null;
		}
		return reparto;
	}

	// Un miembro por artículo: si el catálogo trae el mismo id dos veces se suman las
	// cantidades y queda el precio del primero.
	private static List<MiembroPaquete> Agrupar(IReadOnlyList<MiembroPaquete> miembros)
		=> (miembros ?? Array.Empty<MiembroPaquete>())
			.Where(m => m.IdArticulo > 0 && m.Cantidad > 0)
			.GroupBy(m => m.IdArticulo)
			.Select(g => new MiembroPaquete(g.Key, g.Sum(x => x.Cantidad), g.First().PrecioConImpuestos))
			.ToList();

	/// <summary>
	/// Invariant culture with up to four decimals keeps quantities like 2.5 readable regardless of
	/// the machine's locale.
	/// </summary>
	private static string Q(decimal q) => q.ToString("0.####", CultureInfo.InvariantCulture);
}
