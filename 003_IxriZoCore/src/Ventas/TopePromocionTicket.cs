namespace IxriZo.Core.Ventas;

/// <summary>
/// El tope de usos de una oferta dentro del ticket: lo que cabe en lo disponible se queda con la
/// oferta y el resto pasa a precio normal; cada pieza vendida con oferta es un uso.
/// </summary>
public static class TopePromocionTicket
{
    /// <summary>Una partida con oferta; Indice es su posición, con la que vuelve la decisión.</summary>
    public readonly record struct RenglonOferta(int Indice, int IdOferta, decimal Cantidad, bool SePuedePartir);

    /// <summary>Cuánto de la partida se queda con la oferta y cuánto pasa a precio normal.</summary>
    public readonly record struct DecisionOferta(int Indice, int IdOferta, decimal ConOferta, decimal SinOferta)
    {
        /// <summary>Toda la partida cupo en el tope.</summary>
        public bool SinCambio => SinOferta <= 0m;
    }

    /// <summary>Una promoción AxB cuyos juegos recortó el tope.</summary>
    public readonly record struct DecisionAxB(int IdPromocion, int JuegosPedidos, int JuegosConcedidos);

    /// <summary>Los usos que consume una cantidad: cada pieza, y una fracción cuenta como pieza.</summary>
    public static int Consumo(decimal cantidad) => cantidad <= 0m ? 0 : (int)Math.Ceiling(cantidad);

    /// <summary>
    /// Reparte lo disponible de cada oferta (usos por IdOferta) entre sus partidas, en orden. Una
    /// oferta sin entrada no tiene tope. Una partida que no se puede partir (combo) va completa con
    /// oferta o completa sin ella.
    /// </summary>
    public static IEnumerable<DecisionOferta> PlanearOfertas(IEnumerable<RenglonOferta> renglones,
        IReadOnlyDictionary<int, int> disponible)
    {
        var resta = new Dictionary<int, int>();
        foreach (var r in renglones.OrderBy(x => x.Indice))
        {
            if (!disponible.TryGetValue(r.IdOferta, out var d))
            {
                yield return new DecisionOferta(r.Indice, r.IdOferta, r.Cantidad, 0m);
                continue;
            }
            var queda = resta.TryGetValue(r.IdOferta, out var q) ? q : Math.Max(0, d);
            var usos = Consumo(r.Cantidad);
            if (usos <= queda)
            {
                resta[r.IdOferta] = queda - usos;
                yield return new DecisionOferta(r.Indice, r.IdOferta, r.Cantidad, 0m);
                continue;
            }
            var conOferta = r.SePuedePartir ? Math.Min(r.Cantidad, queda) : 0m;
            resta[r.IdOferta] = conOferta > 0m ? 0 : queda;
            yield return new DecisionOferta(r.Indice, r.IdOferta, conOferta, r.Cantidad - conOferta);
        }
    }

    /// <summary>El aviso para el cajero de lo que recortó el tope; vacío si nada.</summary>
    public static string Aviso(IEnumerable<DecisionOferta> decisions, IEnumerable<DecisionAxB> decisionesAxB,
        Func<int, string> nombreOferta, Func<int, string> nombreAxB)
    {
        var renglones = new List<string>();
        foreach (var g in decisions.Where(x => !x.SinCambio).GroupBy(x => x.IdOferta))
        {
            var con = g.Sum(x => x.ConOferta);
            renglones.Add(con > 0m
                ? $"La oferta «{nombreOferta(g.Key)}» ya solo alcanzó para {con:0.###}; {g.Sum(x => x.SinOferta):0.###} van a precio normal."
                : $"La oferta «{nombreOferta(g.Key)}» llegó a su tope: {g.Sum(x => x.SinOferta):0.###} van a precio normal.");
        }
        foreach (var a in decisionesAxB.Where(x => x.JuegosConcedidos < x.JuegosPedidos))
            renglones.Add($"La promoción «{nombreAxB(a.IdPromocion)}» solo alcanzó para {a.JuegosConcedidos} de {a.JuegosPedidos} juego(s).");
        return string.Join("\n", renglones);
    }
}
