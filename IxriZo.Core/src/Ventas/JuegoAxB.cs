using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Juegos "NxM" — paquetes de A piezas por el precio de B (solo pagas las B más caras).
/// </summary>
public static class JuegoAxB
{
    /// <summary>
    /// One ticket line; Indice is its position, used for ordering and ties.
    /// </summary>
    public readonly record struct Renglon(
        int Indice, int IdPromocion, int IdArticulo,
        decimal Cantidad, decimal Precio, int A, int B);

    public readonly record struct Regalo(int Indice, int IdArticulo, decimal Piezas);

    public sealed record Plan(
        int IdPromocion, int A, int B,
        decimal PiezasEnJuego, int JuegosPedidos, int JuegosConcedidos,
        IReadOnlyList<Regalo> Regalos,
        IReadOnlyList<(int IdArticulo, int Usos)> UsosPorArticulo)
    {
        /// <summary>
        /// True only when the allowance cut bundles; Aviso reports exactly these plans.
        /// </summary>
        public bool Recortado => JuegosConcedidos < JuegosPedidos;

        public decimal PiezasRegalo => Regalos.Sum(r => r.Piezas);
    }

    /// <summary>
    /// Las piezas que cuentan para el juego son las <b>completas</b>.
    /// </summary>
    public static decimal PiezasQueCuentan(decimal cantidad)
        => cantidad <= 0m ? 0m : Math.Floor(cantidad);

    /// <summary>
    /// Calcula, por promoción, los juegos aplicables y qué piezas se regalan.
    /// </summary>
    public static IReadOnlyList<Plan> Planear(
        IEnumerable<Renglon> renglones,
        IReadOnlyDictionary<int, int>? disponible = null)
    {
        // Lines with A <= B would free no pieces or a negative count, so they never form a bundle.
        var rs = (renglones ?? Enumerable.Empty<Renglon>())
            .Where(r => r.IdPromocion > 0 && r.A > 0 && r.A > r.B && r.B >= 0)
            .ToList();
        var planes = new List<Plan>();

        // Plans come out in the order each promotion first appears on the ticket.
        foreach (var grupo in rs.GroupBy(r => r.IdPromocion).OrderBy(g => g.Min(x => x.Indice)))
        {
            var items = grupo.OrderBy(x => x.Indice).ToList();
            // A and B come from the first line of the group, so all lines of one promotion are
            // expected to share them.
            int a = items[0].A, b = items[0].B;

            decimal piezasEnJuego = items.Sum(x => PiezasQueCuentan(x.Cantidad));
            // Example: 7 whole pieces with A = 3 gives 2 bundles; the seventh piece is not in any
            // bundle.
            int juegosPedidos = (int)Math.Floor(piezasEnJuego / a);
            int juegosConcedidos = juegosPedidos;
            // A promotion missing from disponible has no cap; a negative allowance counts as zero
            // bundles.
            if (disponible is not null && disponible.TryGetValue(grupo.Key, out int quedan))
                juegosConcedidos = Math.Min(juegosPedidos, Math.Max(0, quedan));

            // Piezas a liberar: A − B por juego concedido.
            decimal porLiberar = juegosConcedidos * (a - b);

            // Primero las más baratas; a igual precio, el renglón que aparece primero.
            var regalos = new List<Regalo>();
            foreach (var r in items.OrderBy(x => x.Precio).ThenBy(x => x.Indice))
            {
                if (porLiberar <= 0m) break;
                // Only whole pieces can be given away, so a fractional remainder on a line is
                // always paid.
                decimal del = Math.Min(porLiberar, PiezasQueCuentan(r.Cantidad));
                if (del <= 0m) continue;
                regalos.Add(new Regalo(r.Indice, r.IdArticulo, del));
                porLiberar -= del;
            }
            // Gifts are chosen by price but returned in ticket order.
            regalos = regalos.OrderBy(r => r.Indice).ToList();

            planes.Add(new Plan(grupo.Key, a, b, piezasEnJuego,
                juegosPedidos, juegosConcedidos, regalos,
                RepartirUsos(regalos, juegosConcedidos, a - b)));
        }

        return planes;
    }

    /// <summary>
    /// Cuántos usos de cada artículo consumen las piezas regaladas.
    /// </summary>
    public static IReadOnlyList<(int IdArticulo, int Usos)> RepartirUsos(
        IEnumerable<Regalo> regalos, int usos, int piezasPorUso)
    {
        if (usos <= 0 || piezasPorUso <= 0)
            return Array.Empty<(int, int)>();

        var piezas = (regalos ?? Enumerable.Empty<Regalo>())
            .GroupBy(r => r.IdArticulo)
            .Select(g => (IdArticulo: g.Key, Piezas: g.Sum(x => x.Piezas)))
            .OrderBy(x => x.IdArticulo)
            .ToList();
        if (piezas.Count == 0)
            return Array.Empty<(int, int)>();

        var asignado = piezas.ToDictionary(
            x => x.IdArticulo, x => (int)Math.Floor(x.Piezas / piezasPorUso));
        // Flooring each item separately can land under usos when one use's pieces are split across
        // items; restan is the shortfall to hand out, or the excess if negative.
        int restan = usos - asignado.Values.Sum();

        // Los usos que faltan van al artículo con más piezas sobrantes.
        var restante = piezas.ToDictionary(
            x => x.IdArticulo, x => x.Piezas - asignado[x.IdArticulo] * piezasPorUso);
        for (; restan > 0; restan--)
        {
            // Takes the item with the largest leftover pieces, ties to the lower IdArticulo.
            // Example: usos 3, piezasPorUso 2, items 10 with 3 pieces and 20 with 3 → floor gives
            // 1 and 1, restan 1, both leftovers are 1, so item 10 gets the extra use.
            var i = restante.OrderByDescending(k => k.Value).ThenBy(k => k.Key).First().Key;
            asignado[i]++;
            restante[i] -= piezasPorUso;
        }
        // Si sobran usos asignados, se quitan al artículo que tiene menos.
        for (; restan < 0; restan++)
        {
            // Removes from the item holding the fewest uses, ties to the higher IdArticulo; only
            // items with a use left are candidates, so counts never go below zero.
            var i = asignado.Where(k => k.Value > 0)
                .OrderBy(k => k.Value).ThenByDescending(k => k.Key).First().Key;
            asignado[i]--;
        }

        return asignado
            .Where(k => k.Value > 0)
            .OrderBy(k => k.Key)
            .Select(k => (k.Key, k.Value))
            .ToList();
    }

    /// <summary>
    /// Leyenda del regalo, para la impresión y para la pantalla.
    /// </summary>
    public static string Leyenda(int a, int b, string? nombrePromocion)
    {
        string n = (nombrePromocion ?? string.Empty)
            .Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Invariant culture keeps the digits the same for printing and screen whatever the
        // terminal's locale.
        string str = $"{a.ToString(CultureInfo.InvariantCulture)}x{b.ToString(CultureInfo.InvariantCulture)}";
        return n.Length == 0 ? $"REGALO · {str}" : $"REGALO · {str} {n}";
    }

    /// <summary>Aviso cuando el tope de la promoción recortó juegos.</summary>
    public static string Aviso(IEnumerable<Plan> planes, Func<int, string> nombre)
    {
        var recortados = (planes ?? Enumerable.Empty<Plan>())
            .Where(p => p.Recortado)
            .Select(p => $"«{nombre(p.IdPromocion)}» solo alcanza para {p.JuegosConcedidos} de {p.JuegosPedidos} "
                       + $"promoción(es) en este ticket: se regalan {p.PiezasRegalo.ToString("0", CultureInfo.InvariantCulture)} pieza(s).")
            .ToList();

        return recortados.Count == 0
            ? string.Empty
            : "El tope de la promoción se alcanzó:\n\n• " + string.Join("\n• ", recortados);
    }
}
