/*
 * Builds one board card per prospect from its opportunities and the stage definitions.
 * Opportunities are grouped by prospect once; for each prospect, EtapaCrm.Representante picks a
 * representative whose stage becomes the card's stage, falling back to a manual stage. Only
 * opportunities in the same state as the representative feed the amount and weighted amount, and
 * closed stages are left out of the weighted sum. Inactivity days and the alert come from
 * SeguimientoCrm.
 */
namespace IxriZo.Core.Crm;

public static class TableroCrm
{
    public sealed record Prospecto(
        int IdProspecto,
        string Nombre,
        int? IdEtapaManual,
        DateTime FechaAlta,
        DateTime? FechaUltimaActividad);

    public sealed record Oportunidad(
        int IdOportunidad,
        int IdProspecto,
        int IdEtapa,
        decimal MontoEstimado,
        decimal? TotalCotizacion,
        decimal Probabilidad);

    public sealed record Tarjeta(
        int IdProspecto,
        string Nombre,
        int? IdEtapa,
        int? IdOportunidadRepresentante,
        int OportunidadesEnEstado,
        decimal Monto,
        decimal PonderadoExacto,
        int DiasSinActividad,
        bool Alerta);

    public static IReadOnlyList<Tarjeta> Armar(
        IEnumerable<Prospecto> prospectos,
        IEnumerable<Oportunidad> oportunidades,
        IReadOnlyDictionary<int, EtapaDef> etapas,
        int umbralDiasAlerta,
        DateTime ahora)
    {
        // Agrupar oportunidades por prospecto (una sola pasada sobre la lista cruda).
        var porProspecto = (oportunidades ?? Enumerable.Empty<Oportunidad>())
            .GroupBy(o => o.IdProspecto)
            .ToDictionary(g => g.Key, g => g.ToList());

        var tarjetas = new List<Tarjeta>();
        foreach (var p in prospectos ?? Enumerable.Empty<Prospecto>())
        {
            porProspecto.TryGetValue(p.IdProspecto, out var ops);
            ops ??= new List<Oportunidad>();

            var rep = EtapaCrm.Representante(
                ops.Select(o => new EtapaCrm.OportunidadEtapa(o.IdOportunidad, o.IdEtapa)), etapas);

            // The manual stage is used only when there is no representative, it is above zero and
            // it exists in etapas; for example, IdEtapaManual 0 gives a null stage.
            int? idEtapa = rep?.IdEtapa ?? (p.IdEtapaManual is { } m && m > 0 && etapas.ContainsKey(m) ? m : (int?)null);

            var enEstado = new List<Oportunidad>();
            if (rep is not null)
            {
                var etRep = etapas[rep.IdEtapa];
                // Opportunities whose stage is missing from etapas are dropped here, which is why
                // the etapas indexer on the next lines finds each remaining stage.
                enEstado = ops.Where(o => etapas.TryGetValue(o.IdEtapa, out var e) &&
                                          MismoEstado(e, etRep)).ToList();
            }

            decimal monto = enEstado.Sum(o => EmbudoCrm.Monto(o.MontoEstimado, o.TotalCotizacion));
            decimal ponderado = enEstado.Where(o => !EtapaCrm.EsCerrada(etapas[o.IdEtapa]))
                .Sum(o => EmbudoCrm.PonderadoExacto(EmbudoCrm.Monto(o.MontoEstimado, o.TotalCotizacion), o.Probabilidad));

            // A prospect with no stage counts as open, so it can still raise an alert.
            bool abierta = idEtapa is null || !EtapaCrm.EsCerrada(etapas[idEtapa.Value]);
            int dias = SeguimientoCrm.DiasSinActividad(p.FechaUltimaActividad, p.FechaAlta, ahora);

            tarjetas.Add(new Tarjeta(
                p.IdProspecto, p.Nombre ?? string.Empty, idEtapa, rep?.IdOportunidad,
                enEstado.Count, monto, ponderado, dias,
                SeguimientoCrm.Alerta(dias, umbralDiasAlerta, abierta)));
        }

        // Descending on a bool puts alerted cards first; the id breaks ties in amount so the order
        // is stable.
        return tarjetas.OrderByDescending(t => t.Alerta).ThenByDescending(t => t.Monto)
                       .ThenBy(t => t.IdProspecto).ToList();
    }

    // Dos etapas representan "el mismo estado" si ninguna está cerrada o
    // si comparten terminalidad (ganada con ganada, perdida con perdida).
    private static bool MismoEstado(EtapaDef a, EtapaDef b) =>
        (a.EsGanada && b.EsGanada) || (a.EsPerdida && b.EsPerdida) ||
        (!EtapaCrm.EsCerrada(a) && !EtapaCrm.EsCerrada(b));
}
