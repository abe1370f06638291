namespace IxriZo.Core.Restaurante;

/// <summary>
///     Opciones de acomodo automático de los agrupadores de comanda (secciones de categorías de la cuadrícula principal).
///     Con la cuadrícula en automático se decide cuántos agrupadores caben y dónde se dibujan; con valores capturados se
///     usa un tamaño fijo: Columnas × Filas por página.
/// </summary>
public readonly record struct OpcionesCuadriculaGrupos(
	int Columnas,
	int Filas,
	AjusteCuadriculaGrupos Ajuste)
{
	/// <summary>Todo en automático: las columnas y filas se calculan con la ventana y manda el ajuste «llenar área».</summary>
	public static OpcionesCuadriculaGrupos Automatica => new(0, 0, AjusteCuadriculaGrupos.LlenarArea);

	/// <summary>
	/// Automatic only when both are zero or negative; capturing just one of them already counts as
	/// a captured layout.
	/// </summary>
	public bool EsAutomatica => Columnas <= 0 && Filas <= 0;
}

/// <summary>Medidas de dibujo producidas por <see cref="CuadriculaGruposComanda.Calcular" />.</summary>
/// <param name="AnchoBoton">Ancho del agrupador (botón de categoría) en píxeles.</param>
/// <param name="AltoBoton">Alto del agrupador en píxeles; con un valor capturado puede deformarse respecto de la forma base 150 × 86.</param>
/// <param name="Columnas">Agrupadores por renglón.</param>
/// <param name="Filas">Renglones por página.</param>
/// <param name="AltoArea">Alto reservado a los agrupadores sumado el relleno.</param>
/// <param name="EscalaDibujo">Escala aplicada a las letras, íconos y rotación al dibujar, ya ajustada al tamaño real del botón.</param>
public readonly record struct MedidasCuadriculaGrupos(
	int AnchoBoton,
	int AltoBoton,
	int Columnas,
	int Filas,
	int AltoArea,
	float EscalaDibujo)
{
	/// <summary>Alto de cada renglón: el agrupador mas el margen entre él y el de abajo.</summary>
	public int AltoFila => AltoBoton + CuadriculaGruposComanda.MargenBoton;
}

/// <summary>
///     Cálculos del acomodo de los agrupadores de comanda (secciones de categorías de la cuadrícula principal): con la
///     cuadrícula en automático se decide, según la medida de la ventana del mesero, cuántos agrupadores caben y dónde
///     se dibujan; con valores capturados se usa el tamaño fijo indicado.
/// </summary>
public static class CuadriculaGruposComanda
{
	/// <summary>Máximo de agrupadores por renglón y de renglones por página.</summary>
	public const int MaxColumnas = 10;
	public const int MaxFilas = 10;
	/// <summary>Hueco entre agrupadores y entre el último y el área de artículos.</summary>
	public const int MargenBoton = 6;
	public const int RellenoArea = 4;
	/// <summary>Mínimo táctil con el que se dibuja cada agrupador (el dedo no alcanza líneas más chicas).</summary>
	public const int MinimoTactil = 48;
	/// <summary>Ancho, alto del agrupador y escala 1: la forma base de la sección, 150 × 86.</summary>
	public const int AnchoBase = 150;
	public const int AltoBase = 86;

	/// <summary>
	///     Las medidas de la cuadrícula de agrupadores. En automático: el acomodo por omisión de las secciones según la
	///     escala de la pantalla. Con columnas y filas capturadas manda lo capturado (Columnas × Filas por página), encogido
	///     si no llega al mínimo táctil; si el ajuste es «Conservar forma» el alto guarda las proporciones de la sección
	///     (150 × 86).
	/// </summary>
	/// <param name="op">Lo capturado en la función administrativa (todo en 0 = automático).</param>
	/// <param name="escala">La escala según la pantalla.</param>
	/// <param name="anchoUtil">Ancho disponible de la pantalla.</param>
	/// <param name="altoColumna">Alto de la columna completa: artículos + tiempos + agrupadores.</param>
	/// <param name="altoFueraDeArea">Alto que se lleva antes del área de agrupadores (artículos de acceso directo, pestañas…).</param>
	/// <param name="altoMinimoArticulos">
	///     Alto que se le reserva al área de artículos cuando las filas son capturadas y se conserva la forma.
	/// </param>
	public static MedidasCuadriculaGrupos Calcular(OpcionesCuadriculaGrupos op, float escala,
		int anchoUtil, int altoColumna, int altoFueraDeArea, int altoMinimoArticulos)
	{
		// Half the column height is the page for the groupers, less whatever sits above them.
		// Example: column 900, 60 above gives 390.
		var altoPagina = (int)(altoColumna * 0.5 - altoFueraDeArea);
		// Keeping the shape only applies with captured values; in automatic mode the default
		// layout always wins even if FORMA is stored.
		var forma = op.Ajuste == AjusteCuadriculaGrupos.ConservarForma && !op.EsAutomatica;

		// Columnas: el acomodo por omisión, o las capturadas (encaja a la fuerza: si no caben a ese ancho manda menos).
		int ancho, columnas;
		if (op.Columnas <= 0)
		{
			// Default layout: the width comes from the screen scale and as many columns fit as the
			// usable width allows, at least one.
			ancho = RepartoPantallaComanda.AnchoAgrupador(escala);
			columnas = Math.Max(1, anchoUtil / (ancho + MargenBoton));
		}
		else
		{
			columnas = Math.Min(op.Columnas, MaxColumnas);
			while (columnas > 1 && !CabeAncho(anchoUtil / columnas - MargenBoton, forma)) columnas--;
			// With one column left the width may still be under the minimum, so it is raised to 48
			// even if that overflows the usable width.
			ancho = Math.Max(MinimoTactil, anchoUtil / columnas - MargenBoton);
		}

		// Alto y renglones: con «conservar forma» el alto se deriva del ancho porque debe respetar las proporciones 150 × 86;
		// si no, el del acomodo por omisión.
		int alto, filas, altoArea;
		float escalaDibujo;
		if (forma)
		{
			// Automatic columns keep the default height; captured columns take the 150 × 86
			// proportion of their width, never under 48.
			alto = op.Columnas <= 0 ? RepartoPantallaComanda.AltoAgrupador(escala) : Math.Max(MinimoTactil, AltoDeForma(ancho));
			var altoFila = alto + MargenBoton;
			if (op.Filas <= 0)
			{
				// Automatic rows fill the half-column page with as many rows as fit, at least one.
				filas = Math.Max(1, altoPagina / altoFila);
			}
			else
			{
				// Capturadas: el área de artículos se queda con su reserva mínima.
				var disponible = altoColumna - altoFueraDeArea - altoMinimoArticulos - RellenoArea;
				// Captured rows are capped by 10 and by the height left after the item-area
				// reserve, but never below one row.
				filas = Math.Max(1, Math.Min(Math.Min(op.Filas, MaxFilas), disponible / altoFila));
			}
		}
		else if (op.Filas <= 0)
		{
			// Fill mode with automatic rows uses the default height from the scale.
			alto = RepartoPantallaComanda.AltoAgrupador(escala);
			filas = Math.Max(1, altoPagina / (alto + MargenBoton));
		}
		else
		{
			filas = Math.Min(op.Filas, MaxFilas);
			while (filas > 1 && altoPagina / filas - MargenBoton < MinimoTactil) filas--;
			// Height is the page split evenly; with one row still under 48 it is raised to 48.
			alto = Math.Max(MinimoTactil, altoPagina / filas - MargenBoton);
		}

		// El alto del área: las filas con su margen allí dentro y el relleno del marco.
		altoArea = filas * (alto + MargenBoton) + RellenoArea;

		// La escala de letras e íconos: la de la pantalla en automático; con valores capturados se ajusta a lo que encogió
		// o creció el agrupador respecto de su forma base sin pasar de 1.5.
		escalaDibujo = op.EsAutomatica ? escala : Math.Min(1.5f,
			Math.Max(escala, Math.Min(ancho / (float)AnchoBase, alto / (float)AltoBase)));

		// Example in automatic mode: buttons 150 × 86 with 3 rows give an area of 3 × 92 + 4 =
		// 280.
		return new MedidasCuadriculaGrupos(ancho, alto, columnas, filas, altoArea, escalaDibujo);
	}

	/// <summary>Alto que la forma base 150 × 86 dedica a un ancho (para conservar sus proporciones).</summary>
	public static int AltoDeForma(int ancho) =>
		(int)Math.Round(ancho * AltoBase / (double)AnchoBase, MidpointRounding.AwayFromZero);

	/// <summary>El agrupador cabe si llega al mínimo táctil y (con la forma guardada) el alto derivado tampoco se encoge de más.</summary>
	private static bool CabeAncho(int ancho, bool forma) =>
		ancho >= MinimoTactil && (!forma || AltoDeForma(ancho) >= MinimoTactil);

	/// <summary>Lee una cantidad capturada (columnas o filas): lo que no es número o es negativo vale 0 (automático).</summary>
	public static int LeerCantidad(string? valor)
	{
		// Blank, non-numeric or negative input reads as 0, meaning automatic.
		if (!int.TryParse((valor ?? "").Trim(), out var cantidad) || cantidad < 0) return 0;
		// Capped at the larger of the two maxima, so one reader serves both columns and rows;
		// Calcular caps them again on its own.
		return Math.Min(cantidad, Math.Max(MaxColumnas, MaxFilas));
	}

	/// <summary>Lee el ajuste guardado: «FORMA» conserva la forma; cualquier otro valor llena el área.</summary>
	public static AjusteCuadriculaGrupos LeerAjuste(string? valor) =>
		(valor ?? "").Trim().ToUpperInvariant() == "FORMA"
			? AjusteCuadriculaGrupos.ConservarForma
			: AjusteCuadriculaGrupos.LlenarArea;

	/// <summary>El texto con que se guarda el ajuste.</summary>
	public static string ATexto(AjusteCuadriculaGrupos ajuste) =>
		ajuste == AjusteCuadriculaGrupos.ConservarForma ? "FORMA" : "AREA";

	/// <summary>Lee el agrupador guardado; lo que no se reconoce agrupa por categorías.</summary>
	public static AgrupadorComanda LeerAgrupador(string? valor) =>
		(valor ?? "").Trim().ToUpperInvariant() switch
		{
			"FAMILIAS" => AgrupadorComanda.Familias,
			"SUBFAMILIAS" => AgrupadorComanda.Subfamilias,
			_ => AgrupadorComanda.Categorias,
		};

	/// <summary>El texto con que se guarda el agrupador.</summary>
	public static string ATexto(AgrupadorComanda agrupador) =>
		agrupador switch
		{
			AgrupadorComanda.Familias => "FAMILIAS",
			AgrupadorComanda.Subfamilias => "SUBFAMILIAS",
			_ => "CATEGORIAS",
		};
}
