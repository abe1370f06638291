namespace IxriZo.Core.Articulos;

/// <summary>
/// Reglas de Unidad de entrada: conversión de cantidades y precios, etiquetas y
/// banderas de política. Sin estado y sin dependencias.
///
/// El cajero teclea en Unidad de entrada; lo que se graba va siempre en unidad de
/// inventario. Este archivo es la única fuente de la conversión.
/// </summary>
public static class UnidadEntradaCalculo
{
    /// <summary>Precios al mostrar en la unidad de entrada.</summary>
    public const int DecimalesPrecio = 2;

    /// <summary>Costos: precisión interna. No se redondea a 2.</summary>
    public const int DecimalesCosto = 4;

    /// <summary>
    /// Factor saneado: 1 o menos equivale a 1 (sin conversión). Aquí no se lanza ninguna
    /// excepción a media captura.
    /// </summary>
    public static decimal SanearFactor(decimal factor) => factor > 1m ? factor : 1m;

    /// <summary>
    /// ¿Esta línea Unidad de entrada está en juego? Con factor 1 o sin nombre, NO.
    /// </summary>
    public static bool HayEntrada(decimal factor, string? nombreEntrada)
        => SanearFactor(factor) > 1 && !string.IsNullOrWhiteSpace(nombreEntrada);

    /// <summary>
    /// «Caja x12» / «x12». Un factor entero se muestra sin decimales.
    /// </summary>
    public static string Etiqueta(string? nombre, decimal factor)
    {
        string n = (nombre ?? string.Empty).Trim();
        decimal f = SanearFactor(factor);
        if (f <= 1m) return n;
        // A whole factor prints as "12" rather than "12.0000"; a fractional one keeps up to four
        // decimals, so 2.5 prints as "x2.5".
        string cant = f == Math.Truncate(f) ? f.ToString("0") : f.ToString("0.####");
        return n.Length > 0 ? $"{n} x{cant}" : $"x{cant}";
    }

    /// <summary>Cantidad capturada en unidad de entrada → cantidad en inventario.</summary>
    public static decimal ACantidadBase(decimal cantidad, decimal factor, bool esEntrada)
        => esEntrada ? cantidad * SanearFactor(factor) : cantidad;

    /// <summary>Cantidad en inventario → en la unidad de entrada.</summary>
    public static decimal ACantidadUnidad(decimal cantidadBase, decimal factor, bool esEntrada)
        => esEntrada ? cantidadBase / SanearFactor(factor) : cantidadBase;
    /// <summary>Precio de inventario (base) → precio de la unidad de entrada, a 2 decimales.</summary>
    public static decimal PrecioDeUnidad(decimal precioBase, decimal factor, bool esEntrada)
        => esEntrada
            ? Math.Round(precioBase * SanearFactor(factor), DecimalesPrecio, MidpointRounding.AwayFromZero)
            : precioBase;

    /// <summary>Precio en la unidad de entrada → precio base, a 2 decimales.</summary>
    public static decimal PrecioABase(decimal precioUnidad, decimal factor, bool esEntrada)
        => esEntrada
            ? Math.Round(precioUnidad / SanearFactor(factor), DecimalesPrecio, MidpointRounding.AwayFromZero)
            : precioUnidad;

    /// <summary>
    /// Costo capturado en la unidad de entrada → base, con precisión interna de costos.
    /// Redondear a 2 decimales sembraría un error de valuación en cada artículo con unidad
    /// de entrada.
    /// </summary>
    public static decimal CostoABase(decimal costoUnidad, decimal factor, bool esEntrada)
        => esEntrada
            ? Math.Round(costoUnidad / SanearFactor(factor), DecimalesCosto, MidpointRounding.AwayFromZero)
            : costoUnidad;

    /// <summary>Costo base → costo de la unidad de entrada, a 2 decimales.</summary>
    public static decimal CostoDeUnidad(decimal costoBase, decimal factor, bool esEntrada)
        => esEntrada
            ? Math.Round(costoBase * SanearFactor(factor), DecimalesPrecio, MidpointRounding.AwayFromZero)
            : costoBase;

    /// <summary>
    /// Importe de una línea. Lleva SIEMPRE <c>MidpointRounding.AwayFromZero</c>: <c>Math.Round</c>
    /// redondea el punto medio hacia el par (16.665 → 16.66), y se habría cobrado medio centavo
    /// menos que el que muestra la pantalla.
    /// </summary>
    public static decimal Importe(decimal cantidadBase, decimal precioBase)
        => Math.Round(cantidadBase * precioBase, DecimalesPrecio, MidpointRounding.AwayFromZero);

    /// <summary>Resultado del cálculo de una línea en Unidad de entrada.</summary>
    public static LineaUnidad Resolver(decimal cantidadCapturada, bool esEntrada, decimal factor,
        decimal precioBaseActual, Func<decimal, decimal>? precioPorCantidadBase, int decimalesUnitario = DecimalesPrecio)
    {
        // Sanitising first means a factor of 0 or below is treated as 1, so the division in the
        // manual path can never divide by zero.
        decimal f = SanearFactor(factor);
        // An entry line with factor 1 is downgraded to a plain line, so the stored flag matches
        // the conversion that was actually applied.
        bool entrada = esEntrada && f > 1m;
        decimal cantBase = ACantidadBase(cantidadCapturada, f, entrada);

        decimal precioBase = precioBaseActual;
        // The price-by-quantity callback sees the base quantity, so tiered levels are judged in
        // stock units and not in packs.
        if (precioPorCantidadBase != null)
        {
            decimal p = precioPorCantidadBase(cantBase);
            // A callback result of zero or below is ignored and the current base price stays.
            if (p > 0) precioBase = p;
        }

        // The base price is rounded before the amount is computed, so Importe uses the same unit
        // price that is stored.
        precioBase = Math.Round(precioBase, decimalesUnitario, MidpointRounding.AwayFromZero);
        return Armar(cantidadCapturada, entrada, f, cantBase, precioBase);
    }

    /// <summary>
    /// Variante del carrito: el precio ya viene en la unidad de entrada (el cajero pudo
    /// tocarlo) y solo se convierte a base.
    /// </summary>
    public static LineaUnidad ResolverPrecioManual(decimal cantidadCapturada, bool esEntrada, decimal factor,
        decimal precioEnLaUnidad, int decimalesUnitario = DecimalesPrecio)
    {
        decimal f = SanearFactor(factor);
        bool entrada = esEntrada && f > 1m;
        decimal cantBase = ACantidadBase(cantidadCapturada, f, entrada);
        // Example: 100.00 per box of 12 becomes 8.33 per unit; rebuilding it in Armar gives 99.96,
        // not 100.00.
        decimal precioBase = entrada
            ? Math.Round(precioEnLaUnidad / f, decimalesUnitario, MidpointRounding.AwayFromZero)
            : precioEnLaUnidad;
        return Armar(cantidadCapturada, entrada, f, cantBase, precioBase);
    }

    /// <summary>
    /// Both resolvers finish here so that the unit price and the amount always come from the
    /// rounded base price.
    /// </summary>
    private static LineaUnidad Armar(decimal cantidadCapturada, bool entrada, decimal factor,
        decimal cantBase, decimal precioBase)
        => new()
        {
            CantidadCapturada = cantidadCapturada,
            Factor = factor,
            EsEntrada = entrada,
            CantidadBase = cantBase,
            PrecioBase = precioBase,
            PrecioUnidad = PrecioDeUnidad(precioBase, factor, entrada),
            Importe = Importe(cantBase, precioBase),
        };
}

/// <summary>Resultado de resolver una línea Unidad de entrada.</summary>
public readonly struct LineaUnidad
{
    public decimal CantidadCapturada { get; init; }
    public decimal Factor { get; init; }
    public bool EsEntrada { get; init; }

    /// <summary>Cantidad en unidad de inventario.</summary>
    public decimal CantidadBase { get; init; }

    /// <summary>Precio en unidad de inventario.</summary>
    public decimal PrecioBase { get; init; }

    /// <summary>Precio en la unidad de entrada (a 2 decimales).</summary>
    public decimal PrecioUnidad { get; init; }

    public decimal Importe { get; init; }

    /// <summary>
    /// Factor is 1 so an empty line reads as "no conversion" instead of a zero factor.
    /// </summary>
    public static LineaUnidad Vacia => new() { Factor = 1m };
}
