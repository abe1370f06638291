using System.Globalization;

namespace IxriZo.Core.Inventario;

/// <summary>
/// El aviso de "el almacén que surte se quedó corto": compara lo que se mueve en total contra
/// lo que el almacén de origen tiene libre, ya descontado lo comprometido en otras órdenes.
/// Si la existencia no se pudo leer, no se inventa un faltante ni se avisa nada.
/// </summary>
public static class DisponibilidadOrigen
{
    public readonly record struct Veredicto(bool Sabido, decimal Disponible, decimal Faltante, bool Alcanza, string Motivo)
    {
        /// <summary>
        /// No es lo mismo "no se sabe" que "no hay". Si no se pudo leer, se dice que no se
        /// pudo leer, sin inventar un faltante ni avisar de nada.
        /// </summary>
        public bool Sabido { get; init; } = Sabido;
        /// <summary>Lo que el almacén que surte tiene libre, ya descontado lo comprometido en otras órdenes.</summary>
        public decimal Disponible { get; init; } = Disponible;
        /// <summary>Cuánto de lo pedido se sale de ese almacén. Cero si alcanza.</summary>
        public decimal Faltante { get; init; } = Faltante;
        /// <summary>Si el almacén que surte cubre todo lo que se está moviendo.</summary>
        public bool Alcanza { get; init; } = Alcanza;
        /// <summary>El texto del aviso, ya armado, para no repetir la frase en cada vista.</summary>
        public string Motivo { get; init; } = Motivo;

        /// <summary>
        /// A warning is raised only for a known shortage; an unreadable stock never warns.
        /// </summary>
        public bool HayAviso => Sabido && !Alcanza;
    }

    /// <param name="pedido">Lo que se va a mover en TOTAL: la suma de los renglones, no el de uno.</param>
    /// <param name="existenciaOrigen">Todo lo que el almacén que surte tiene, comprometido incluido.</param>
    /// <param name="comprometidoOrigen">Lo que de eso ya está prometido en otras órdenes abiertas.</param>
    /// <param name="sabido">Falso si la existencia del origen no se pudo leer.</param>
    public static Veredicto Revisar(decimal pedido, decimal existenciaOrigen, decimal comprometidoOrigen, bool sabido = true)
    {
        if (!sabido)
        {
            // Alcanza is true here so a caller that checks only Alcanza does not block on an
            // unknown stock.
            return new Veredicto(false, decimal.Zero, decimal.Zero, true,
                "No se pudo leer la existencia del almacén que surte. No es que no haya: es que no " +
                "se sabe, y por eso no se avisa nada.");
        }

        // Negative stock or commitments are treated as zero so that a negative value cannot
        // inflate what is available.
        decimal existencia = existenciaOrigen > decimal.Zero ? existenciaOrigen : decimal.Zero;
        decimal comprometido = comprometidoOrigen > decimal.Zero ? comprometidoOrigen : decimal.Zero;
        decimal disponible = existencia - comprometido;
        // Commitments larger than stock leave nothing available instead of a negative amount. E.g.
        // stock 10, committed 12 gives 0.
        if (disponible < decimal.Zero) disponible = decimal.Zero;
        disponible = CantidadInventario.Redondear(disponible);

        // A zero or negative request is never a shortage; it only reports what is available.
        decimal pedidoUtil = pedido > decimal.Zero ? CantidadInventario.Redondear(pedido) : decimal.Zero;
        if (pedidoUtil <= decimal.Zero)
        {
            return new Veredicto(true, disponible, decimal.Zero, true,
                "El almacén que surte tiene " + Fmt(disponible) + " disponible(s).");
        }

        if (pedidoUtil <= disponible)
        {
            return new Veredicto(true, disponible, decimal.Zero, true,
                $"Alcanza: el almacén que surte tiene {Fmt(disponible)} y se piden {Fmt(pedidoUtil)}.");
        }

        // E.g. stock 10, committed 4, request 9: available 6, shortage 3.
        decimal faltante = CantidadInventario.Redondear(pedidoUtil - disponible);
        string detalle = comprometido > decimal.Zero
            ? $"tiene {Fmt(existencia)}, con {Fmt(comprometido)} ya prometido(s) a otras órdenes"
            : "tiene " + Fmt(existencia);

        // The shortage does not block; the text says the order can still be registered.
        return new Veredicto(true, disponible, faltante, false,
            $"El almacén que surte {detalle}: de {Fmt(pedidoUtil)} podría mandar {Fmt(disponible)} y " +
            $"quedarían {Fmt(faltante)} sin surtir. El pedido se puede registrar igual — es " +
            "demanda que hay que dejar anotada.");
    }

    private static string Fmt(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
