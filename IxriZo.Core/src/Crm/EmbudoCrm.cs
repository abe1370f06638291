using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Crm;

/// <summary>
/// El cálculo del embudo de oportunidades del CRM, sin tocar la base.
///
/// El ponderado se acumula con fracciones EXACTAS y se redondea una sola vez, al mostrarse.
/// Redondear cada oportunidad y sumar las redondeadas acumula un error de centavos que crece
/// con el número de filas.
/// </summary>
public static class EmbudoCrm
{
    /// <summary>Lo que vale una oportunidad en el embudo.</summary>
    /// <remarks>
    /// La cotización manda cuando existe; el monto estimado a mano sirve mientras no. Un valor
    /// negativo se lee como 0 para no restar.
    /// </remarks>
    public static decimal Monto(decimal montoEstimado, decimal? totalCotizacion)
    {
        // A total of 0 counts as an existing quote and overrides the estimate; only null falls
        // back to the manual amount.
        var m = totalCotizacion ?? montoEstimado;
        return m < 0 ? 0m : m;
    }

    /// <summary>
    /// Monto × probabilidad SIN redondear. La probabilidad se acota a 0..100 y un monto
    /// negativo cuenta como 0.
    /// </summary>
    public static decimal PonderadoExacto(decimal monto, decimal probabilidad)
    {
        // Example: probability 150 is treated as 100, and -5 as 0.
        var p = probabilidad < 0m ? 0m : (probabilidad > 100m ? 100m : probabilidad);
        // Multiplying before dividing keeps the decimal exact. For example, 100.01 × 33 / 100 =
        // 33.0033, with no rounding.
        return (monto < 0m ? 0m : monto) * p / 100m;
    }

    /// <summary>
    /// Redondeo de plata a 2 decimales, AwayFromZero.
    /// </summary>
    public static decimal Redondear(decimal valor)
        => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    public static Resumen Calcular(
        IEnumerable<Oportunidad> oportunidades, IReadOnlyDictionary<int, EtapaDef> etapas)
    {
        var todas = (oportunidades ?? Enumerable.Empty<Oportunidad>()).ToList();
        decimal montoAbierto = 0m, ponderadoExacto = 0m;
        int abiertas = 0, ganadas = 0, perdidas = 0, sinEtapa = 0;
        var porEtapa = new Dictionary<int, (int Filas, decimal Monto, decimal Exacto)>();

        foreach (var op in todas)
        {
            var monto = Monto(op.MontoEstimado, op.TotalCotizacion);
            // IdEtapa is not validated beforehand. An opportunity with an unknown stage does not
            // enter the totals or any column; it only increments SinEtapa.
            if (!etapas.TryGetValue(op.IdEtapa, out var etapa))
            {
                sinEtapa++; // se cuenta, no se descarta en silencio
                continue;
            }
            var exacto = PonderadoExacto(monto, op.Probabilidad);

            // When the key is missing, acc is the default tuple (0, 0, 0), so the first
            // opportunity of a stage starts from zero.
            porEtapa.TryGetValue(etapa.Id, out var acc);
            porEtapa[etapa.Id] = (
                acc.Filas + 1,
                acc.Monto + monto,
                // Una cerrada no proyecta: no acumula ponderado, pero sí entra al monto de su
                // columna.
                acc.Exacto + (EtapaCrm.EsCerrada(etapa) ? 0m : exacto));

            // Won takes priority over lost if a stage is marked as both. Only open stages add to
            // montoAbierto and the total weighted amount.
            if (etapa.EsGanada) ganadas++;
            else if (etapa.EsPerdida) perdidas++;
            else
            {
                abiertas++;
                montoAbierto += monto;
                ponderadoExacto += exacto;
            }
        }

        // Columnas: activas siempre; la inactiva solo si todavía tiene oportunidades, y al final.
        var filas = etapas.Values
            .Where(e => e.Activo || porEtapa.ContainsKey(e.Id))
            .OrderBy(e => e.Activo ? 0 : 1)
            .ThenBy(e => e.Orden)
            .ThenBy(e => e.Id)
            .Select(e =>
            {
                // An active stage with no opportunities shows up with a zeroed column.
                porEtapa.TryGetValue(e.Id, out var acc);
                return new Columna(e.Id, acc.Filas, acc.Monto, acc.Exacto);
            })
            .ToList();

        return new Resumen(montoAbierto, ponderadoExacto, abiertas, ganadas, perdidas, sinEtapa, filas);
    }

    public sealed record Oportunidad(
        int IdOportunidad, int IdEtapa, decimal MontoEstimado, decimal? TotalCotizacion, decimal Probabilidad);

    public sealed record Columna(int IdEtapa, int Oportunidades, decimal Monto, decimal PonderadoExacto);

    public sealed record Resumen(
        decimal MontoAbierto,
        decimal PonderadoExacto,
        int Abiertas,
        int Ganadas,
        int Perdidas,
        int SinEtapa,
        IReadOnlyList<Columna> PorEtapa)
    {
        /// <summary>El ponderado redondeado, una sola vez.</summary>
        public decimal Ponderado => Redondear(PonderadoExacto);
    }
}
