namespace IxriZo.Core.Inventario;

// Un reporte de mermas de abril no puede recalcularse con los precios de junio.
// El detalle guarda los tres costos y el informe resuelve con el del día del
// movimiento.
public readonly struct CostoSnapshot
{
    public CostoSnapshot(decimal ultimo, decimal promedio, decimal peps, bool deReceta = false)
    {
        Ultimo = ultimo;
        Promedio = promedio;
        Peps = peps;
        DeReceta = deReceta;
    }

    public decimal Ultimo { get; }
    public decimal Promedio { get; }
    public decimal Peps { get; }

    /// <summary>
    /// El artículo es un platillo compuesto.
    /// </summary>
    public bool DeReceta { get; }

    /// <summary>
    /// True if any of the three saved costs is positive. A snapshot with all zeros means nothing
    /// was saved when the movement was recorded.
    /// </summary>
    public bool Hay => Ultimo > 0m || Promedio > 0m || Peps > 0m;

    /// <summary>El costo de este artículo para el método configurado.</summary>
    public decimal Por(MetodoCosteo metodo)
    {
        // Each method falls back in a fixed order. Ultimo goes to Promedio then Peps, Peps goes to
        // Promedio then Ultimo, and any other method starts from Promedio.
        return metodo switch
        {
            MetodoCosteo.Ultimo => Elegir(Ultimo, Promedio, Peps),
            MetodoCosteo.Peps => Elegir(Peps, Promedio, Ultimo),
            _ => Elegir(Promedio, Ultimo, Peps),
        };
    }

    // Si el método pedido no tiene dato, la caja prefiere cualquier costo antes que
    // escribir ceros: un reporte en cero parece regalía total.
    private static decimal Elegir(decimal preferido, decimal a, decimal b)
        => preferido > 0m ? preferido : a > 0m ? a : b > 0m ? b : 0m;
}
