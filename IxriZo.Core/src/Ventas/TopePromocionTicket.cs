namespace IxriZo.Core.Ventas;

/// <summary>
/// El tope de una oferta dentro del ticket: lo que cabe en las unidades que le quedan se queda con
/// la oferta y el resto pasa a precio normal; cada unidad vendida con oferta cuenta contra el tope.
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

    /// <summary>Lo que una cantidad consume del tope: sus unidades; nada si no es positiva.</summary>
    public static decimal Consumo(decimal cantidad) => cantidad <= 0m ? 0m : Math.Round(cantidad, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reparte lo disponible de cada oferta (unidades por IdOferta) entre sus partidas, en orden. Una
    /// oferta sin entrada no tiene tope. Una partida que no se puede partir (combo) va completa con
    /// oferta o completa sin ella.
    /// </summary>
    public static IEnumerable<DecisionOferta> PlanearOfertas(IEnumerable<RenglonOferta> renglones,
        IReadOnlyDictionary<int, decimal> disponible)
    {
        var resta = new Dictionary<int, decimal>();
        foreach (var r in renglones.OrderBy(x => x.Indice))
        {
            if (!disponible.TryGetValue(r.IdOferta, out var d))
            {
                yield return new DecisionOferta(r.Indice, r.IdOferta, r.Cantidad, 0m);
                continue;
            }
            var queda = resta.TryGetValue(r.IdOferta, out var q) ? q : Math.Max(0m, d);
            var usos = Consumo(r.Cantidad);
            if (usos <= queda)
            {
                resta[r.IdOferta] = queda - usos;
                yield return new DecisionOferta(r.Indice, r.IdOferta, r.Cantidad, 0m);
                continue;
            }
            var conOferta = r.SePuedePartir ? Math.Min(r.Cantidad, queda) : 0m;
            resta[r.IdOferta] = queda - conOferta;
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
