namespace IxriZo.Core.Inventario;

/// <summary>
/// Qué hacer con un renglón recién agregado a un movimiento de inventario,
/// según la captura rápida.
/// </summary>
public enum AccionCaptura
{
    /// <summary>Mostrar el diálogo como hasta ahora.</summary>
    Preguntar,
    /// <summary>Agregar el renglón ya y seguir con el siguiente código.</summary>
    Agregar,
    /// <summary>En una compra la cantidad ya viene → el cursor va al COSTO,
    /// no al código.</summary>
    PedirCosto,
}

public readonly record struct DecisionCaptura(AccionCaptura Accion, decimal Cantidad, string Motivo)
{
    public bool AgregarSolo => Accion == AccionCaptura.Agregar;
}

public static class CapturaRapidaMovimiento
{
    /// <summary>La cantidad que se agrega cuando el código no trae cantidad y el
    /// artículo no se vende por peso.</summary>
    public static readonly decimal CantidadPorOmision = 1m;

    /// <param name="politicaActiva">Si la captura rápida está prendida; apagada, siempre
    /// se pregunta.</param>
    /// <param name="esCompra">Si el movimiento es una compra: ahí el costo se pide aparte.</param>
    /// <param name="cantidadEmbebida">Las unidades que trae el código, si las trae.</param>
    /// <param name="esPesable">El artículo se vende por peso. Si el código no trae cantidad y el
    /// artículo se pesa, NO se agrega: registraría un peso que nadie capturó.</param>
    /// <param name="costoCapturado">El costo de la línea que quedó en pantalla. En una
    /// compra, un costo no positivo manda el cursor al costo.</param>
    /// <param name="costoTecleado">Si el costo de la línea lo escribió el operador en esta
    /// captura; si no, en una compra se le vuelve a preguntar.</param>
    public static DecisionCaptura Decidir(bool politicaActiva, bool esCompra, decimal? cantidadEmbebida, bool esPesable, decimal costoCapturado)
        => Decidir(politicaActiva, esCompra, cantidadEmbebida, esPesable, costoCapturado, costoTecleado: true);

    /// <summary>
    /// Rules are checked in order: policy off, then quantity, then purchase cost. Only a sale, or a
    /// purchase whose cost was typed and is positive, is added without asking.
    /// </summary>
    public static DecisionCaptura Decidir(bool politicaActiva, bool esCompra, decimal? cantidadEmbebida, bool esPesable, decimal costoCapturado, bool costoTecleado)
    {
        if (!politicaActiva)
            return new DecisionCaptura(AccionCaptura.Preguntar, 0m,
                "La captura rápida está apagada en esta caja: se sigue preguntando la cantidad, como siempre.");

        decimal cantidad;
        if (cantidadEmbebida is decimal q)
        {
            // A zero or negative embedded quantity asks rather than falling through to the default
            // of one.
            if (q <= 0) return Pregunta("El código traía una cantidad que no se puede usar: se pregunta en vez de agregar una inventada.");
            cantidad = q;
        }
        else if (esPesable)
        {
            return Pregunta("El artículo se vende por peso y no hay peso capturado: hay que pesarlo o teclearlo. Agregar «1» registraría un peso que nadie midió.");
        }
        else
        {
            cantidad = CantidadPorOmision;
        }

        // This check comes before the typed-cost check, so a non-positive cost always sends the
        // cursor to the cost even if it was typed.
        if (esCompra && costoCapturado <= 0)
            return new DecisionCaptura(AccionCaptura.PedirCosto, cantidad,
                "Es una compra: la cantidad queda puesta y el cursor va al COSTO. Sin costo, el renglón tomaría el que el artículo traía de antes y la utilidad saldría mejor de lo real.");

        // The five-argument overload passes costoTecleado as true, so callers of that overload
        // never reach this branch.
        if (esCompra && !costoTecleado)
            return new DecisionCaptura(AccionCaptura.PedirCosto, cantidad,
                "Es una compra y el costo del renglón es el PRECARGADO —el último conocido—, no uno tecleado: el cursor va al costo para confirmarlo con Enter o corregirlo. Agregarlo solo guardaría un costo que nadie revisó, y si la mercancía subió la utilidad saldría mejor de lo real.");

        return new DecisionCaptura(AccionCaptura.Agregar, cantidad,
            esCompra ? "Se agrega con el costo capturado: escanear otra vez suma el siguiente renglón."
                     : "Se agrega sin preguntar: escanear otra vez suma el siguiente renglón.");
    }

    /// <summary>
    /// Asking carries a zero quantity because the operator supplies it in the dialog.
    /// </summary>
    private static DecisionCaptura Pregunta(string motivo) => new(AccionCaptura.Preguntar, 0m, motivo);
}
