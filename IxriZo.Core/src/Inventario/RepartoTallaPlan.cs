namespace IxriZo.Core.Inventario;

// Reparto de la existencia que se sube SIN TALLA: se escoge a qué talla se va
// cada parte (p. ej. 1 a una talla, 2 a otra).
//
// Esta clase es el cálculo puro y verificable del MOVIMIENTO: del remanente
// sin talla se reparte lo capturado a las tallas, sin tocar el total del
// producto.
//
// Convenciones:
//   - Cantidades REDONDEADAS a 4 decimales (MidpointRounding.AwayFromZero).
//   - Cantidad 0 en una talla = no se captura ni se mueve.
//   - Cantidad negativa o talla repetida = se descarta y se informa.
//   - Nada se redistribuye en silencio: la capturada queda EXACTA en cada
//     talla y el sobrante queda en el remanente "sin talla".
//   - Si lo capturado excede lo que hay por repartir, se rechaza.
public static class RepartoTallaPlan
{
    public const int Decimales = 4;

    /// <summary>
    /// Calcula el reparto de UN artículo: del <paramref name="existenciaEnArticulo"/>
    /// (la porción SIN talla en ese almacén) se mueve a cada talla lo capturado.
    /// </summary>
    public static RepartoTallaResultado Planear(
        decimal existenciaEnArticulo,
        IEnumerable<RepartoTallaCaptura> capturado)
    {
        // Skipped lines are collected here and returned even when the plan succeeds, so the caller
        // can show why a size was ignored.
        var descartes = new List<RepartoTallaDescarte>();
        var entradas = new List<RepartoTallaLinea>();

        // Zero stock returns early with Rechazado left false and no lines, so it is reported as
        // nothing to do rather than as an error.
        if (existenciaEnArticulo == 0)
        {
            return new RepartoTallaResultado
            {
                Motivo = "Este artículo no tiene existencia pendiente de repartir en este almacén."
            };
        }

        if (existenciaEnArticulo < 0)
        {
            // Una existencia a nivel artículo negativa NO es mercancía que
            // repartir sino un descuadre: se manda a corregir, no se mueve.
            return new RepartoTallaResultado
            {
                Rechazado = true,
                RemanenteEnArticulo = existenciaEnArticulo,
                Motivo = $"La existencia a nivel artículo está en NEGATIVO ({existenciaEnArticulo:N4}). " +
                         "Eso no es mercancía que repartir sino un descuadre: corríjalo con un ajuste de inventario y vuelva a intentarlo."
            };
        }

        decimal totalCapturado = 0m;
        var codigosVistos = new HashSet<int>();

        // A null capture list is treated as empty and ends in the "nothing captured" result, not
        // an exception.
        foreach (RepartoTallaCaptura linea in capturado ?? Enumerable.Empty<RepartoTallaCaptura>())
        {
            // Redondeo ANTES de la prueba de 0: lo capturado tiene que caber en
            // la MISMA base en que queda guardado.
            decimal cantidad = Math.Round(linea.Cantidad, Decimales, MidpointRounding.AwayFromZero);
            // A value such as 0.00004 rounds to 0 and is silently skipped here instead of being
            // moved as a fraction too small to store.
            if (cantidad == 0)
            {
                // Renglón sin cantidad: se ignora y no estorba a los demás.
                continue;
            }

            if (cantidad < 0)
            {
                descartes.Add(new RepartoTallaDescarte(linea.IdArticuloTalla, linea.Talla, cantidad,
                    "Cantidad negativa: el reparto sólo puede MOVER piezas de un renglón a otro, nunca sacarlas. " +
                    "Para sacar mercancía se captura un ajuste de salida."));
                continue;
            }

            // The duplicate check runs after the zero and negative checks, so a skipped zero row
            // never claims the size and a later valid row for it still counts.
            if (!codigosVistos.Add(linea.IdArticuloTalla))
            {
                descartes.Add(new RepartoTallaDescarte(linea.IdArticuloTalla, linea.Talla, cantidad,
                    "La talla viene repetida en la captura; sólo se toma el primer renglón."));
                continue;
            }

            entradas.Add(new RepartoTallaLinea(linea.IdArticuloTalla, linea.Talla, cantidad));
            totalCapturado += cantidad;
        }

        // Only discards or zeros: the stock stays whole and the result is not marked as rejected.
        if (entradas.Count == 0)
        {
            return new RepartoTallaResultado
            {
                RemanenteEnArticulo = existenciaEnArticulo,
                Descartes = descartes,
                Motivo = "No se capturó ninguna cantidad: no hay nada que repartir."
            };
        }

        // Comparison uses rounded amounts, so capturing 2.00004 against 2 passes because both
        // sides are 2.0000.
        if (totalCapturado > existenciaEnArticulo)
        {
            // El remanente "sin talla" NO puede salir negativo. Si lo
            // capturado excede lo que hay, no es algo que repartir.
            return new RepartoTallaResultado
            {
                Rechazado = true,
                RemanenteEnArticulo = existenciaEnArticulo,
                Descartes = descartes,
                Motivo = $"Está repartiendo {totalCapturado:N4} y sólo hay {existenciaEnArticulo:N4} por repartir " +
                         $"(se pasa por {totalCapturado - existenciaEnArticulo:N4}). El reparto mueve las piezas " +
                         "de un renglón a otro; para que entren MÁS piezas se captura una entrada de inventario."
            };
        }

        // Example: 5 without size, 1 and 2 captured, gives an outflow of 3 and a remainder of 2
        // that stays without size.
        decimal remanente = existenciaEnArticulo - totalCapturado;
        return new RepartoTallaResultado
        {
            SalidaDeArticulo = totalCapturado,
            Entradas = entradas,
            RemanenteEnArticulo = remanente,
            Descartes = descartes,
            Motivo = remanente > 0
                ? $"Reparto PARCIAL: quedan {remanente:N4} sin talla en este almacén. Mientras sigan ahí, " +
                  "no aparecen en los reportes por talla y no se pueden vender."
                : ""
        };
    }
}
