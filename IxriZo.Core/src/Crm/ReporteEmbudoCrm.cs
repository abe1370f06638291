using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Crm
{
    /// <summary>
    /// Reporte de embudo por etapa o por producto.
    ///
    /// <para>El cálculo de cada grupo se delega en
    /// <see cref="EmbudoCrm.Calcular"/>, de modo que el reporte y el embudo de
    /// ventas concilian entre sí.</para>
    /// </summary>
    public static class ReporteEmbudoCrm
    {
        /// <summary>Texto del grupo sin clave.</summary>
        public const string SinDato = "(sin dato)";

        /// <summary>Una oportunidad ya ligada a su clave de agrupación.</summary>
        public sealed record Entrada(
            int? Clave, string? Nombre, int? OrdenGrupo, EmbudoCrm.Oportunidad Oportunidad);

        /// <summary>Una fila del reporte.</summary>
        public sealed record Renglon(
            int? Clave,
            string? Nombre,
            int Oportunidades,
            int Abiertas,
            int Ganadas,
            int Perdidas,
            decimal MontoAbierto,
            decimal PonderadoExacto,
            decimal MontoGanado,
            decimal MontoPerdido,
            decimal? PorcentajeCierre)
        {
            /// <summary>Ponderado del renglón a dos decimales.</summary>
            public decimal Ponderado => EmbudoCrm.Redondear(PonderadoExacto);
        }

        /// <summary>
        /// Explota el <see cref="EmbudoCrm.Resumen"/> de cada grupo en un
        /// renglón. Un grupo sin clave (<see cref="SinDato"/>) se ordena al
        /// FINAL aunque tenga más monto; los grupos con clave se ordenan por
        /// su orden de grupo si alguno lo trae y, si no, por monto abierto
        /// descendente.
        /// </summary>
        public static IReadOnlyList<Renglon> Agrupar(
            IEnumerable<Entrada> entradas,
            IReadOnlyDictionary<int, EtapaDef> etapas)
        {
            // A null sequence is treated as empty, so the result is an empty list rather than an
            // exception; the list is materialized once because it is enumerated by the grouping.
            List<Entrada> lista = (entradas ?? Enumerable.Empty<Entrada>()).ToList();
            List<(Renglon Renglon, int? Orden)> marcados = new List<(Renglon, int?)>();

            // Entries with a null key fall into a single group, which becomes the "(sin dato)"
            // row.
            foreach (IGrouping<int?, Entrada> grupo in lista.GroupBy(e => e.Clave))
            {
                List<EmbudoCrm.Oportunidad> oportunidades =
                    grupo.Select(e => e.Oportunidad).ToList();
                // Delegating to EmbudoCrm.Calcular keeps the open, won and lost counts here equal
                // to the sales funnel's figures for the same opportunities.
                EmbudoCrm.Resumen resumen = EmbudoCrm.Calcular(oportunidades, etapas);

                // Montos de las oportunidades en etapa ganada o perdida.
                decimal montoGanado = 0m;
                decimal montoPerdido = 0m;
                foreach (EmbudoCrm.Oportunidad o in oportunidades)
                {
                    // An opportunity whose stage is not in the dictionary adds to neither the won
                    // nor the lost amount.
                    if (!etapas.TryGetValue(o.IdEtapa, out EtapaDef def))
                        continue;

                    // The same amount rule as the funnel is applied, so won plus lost amounts stay
                    // consistent with it.
                    decimal monto = EmbudoCrm.Monto(o.MontoEstimado, o.TotalCotizacion);
                    if (def.EsGanada) montoGanado += monto;
                    else if (def.EsPerdida) montoPerdido += monto;
                }

                // Solo las cerradas definitivas cuentan para la tasa de cierre.
                int cerradas = resumen.Ganadas + resumen.Perdidas;
                // Takes the first non-blank name in the group; if every name is blank the key is
                // shown, e.g. key 12 gives "#12".
                string nombre = grupo.Key.HasValue
                    ? grupo.Select(e => e.Nombre).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                        ?? $"#{grupo.Key}"
                    : SinDato;

                // Close rate is null when nothing is closed, to tell "no data" apart from 0%; 3
                // won and 1 lost gives 75.00.
                marcados.Add((new Renglon(
                    grupo.Key,
                    nombre,
                    oportunidades.Count,
                    resumen.Abiertas,
                    resumen.Ganadas,
                    resumen.Perdidas,
                    resumen.MontoAbierto,
                    resumen.PonderadoExacto,
                    montoGanado,
                    montoPerdido,
                    cerradas == 0
                        ? null
                        : EmbudoCrm.Redondear(
                            (decimal)resumen.Ganadas * 100m / cerradas)),
                grupo.Select(e => e.OrdenGrupo).FirstOrDefault()));
            }

            // If any group carries an order, every keyed group sorts by order, and those without
            // one go last through int.MaxValue; otherwise open amount decides.
            bool porOrden = marcados.Any(x => x.Orden.HasValue);
            // The keyless group always sorts after the keyed ones; name with ordinal comparison,
            // then key, break remaining ties so the order is stable.
            return marcados
                .OrderBy(x => x.Renglon.Clave.HasValue ? 0 : 1)
                .ThenBy(x => porOrden ? x.Orden ?? int.MaxValue : 0)
                .ThenByDescending(x => porOrden ? 0m : x.Renglon.MontoAbierto)
                .ThenBy(x => x.Renglon.Nombre, StringComparer.Ordinal)
                .ThenBy(x => x.Renglon.Clave)
                .Select(x => x.Renglon)
                .ToList();
        }
    }
}
