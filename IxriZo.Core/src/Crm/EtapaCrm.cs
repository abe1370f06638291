using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Crm
{
    /// <summary>
    /// El movimiento de una oportunidad del embudo: el catálogo de etapas, lo que hay que decir al pasarla
    /// por cierto, cuál etapa abierta la representa a ella sola y la puerta automática que abre una
    /// cotización. Toda la validación de «qué se le exige al mover una oportunidad» vive aquí,
    /// en el cálculo, para que las pantallas la apliquen sin volver a decidirla.
    ///
    /// OJO: «cerrada» aquí no lo da el código sino las marcas esGanada / esPerdida de cada etapa,
    /// para no asumir nada sobre cómo se llama una etapa cerrada: el código se puede cambiar.
    /// </summary>
    public static class EtapaCrm
    {
        /// <summary>Lo que puede salir al mover una oportunidad; el que no sea Procede deja la oportunidad donde estaba.</summary>
        public enum Resultado
        {
            Procede,
            SinCambio,
            EtapaInexistente,
            EtapaInactiva,
            FaltaMotivo,
            FaltaCliente
        }

        /// <summary>
        /// Una oportunidad con el catálogo en la mano: la etapa del embudo en la que está. Es lo único que hace
        /// falta para decidir dónde va el prospecto —id en vez del código del catálogo—, y por eso el mismo
        /// cálculo sirve a todas las pantallas sin arrastrar la definición de cada una.
        /// </summary>
        public sealed record OportunidadEtapa(int IdOportunidad, int IdEtapa);

        /// <summary>El resultado de mover una oportunidad: si procede, la probabilidad, el cierre y el motivo que quedan.</summary>
        public sealed record Movimiento(Resultado Resultado, string Motivo, decimal Probabilidad, DateTime? FechaCierreReal, int? IdMotivoPerdida, bool Reabre)
        {
            public bool Procede => Resultado == EtapaCrm.Resultado.Procede;
        }

        /// <summary>Una etapa está cerrada si está marcada como ganada o como perdida.</summary>
        public static bool EsCerrada(EtapaDef e) => e.EsGanada || e.EsPerdida;

        /// <summary>
        /// La etapa del embudo en la que aparece el prospecto. No se guarda en ningún sitio: sale de sus
        /// oportunidades, para que el prospecto esté donde están sus tratos y no en dos lados que se
        /// desincronizan. Si no tiene oportunidades aparece donde lo pusieron a mano; si no, sin etapa.
        /// </summary>
        public static int? EtapaDelProspecto(
            IEnumerable<OportunidadEtapa>? oportunidades,
            int? etapaManual,
            IReadOnlyDictionary<int, EtapaDef> etapas)
        {
            OportunidadEtapa? representante = Representante(oportunidades, etapas);
            if (representante is not null) return representante.IdEtapa;
            // A manual stage of zero or less is treated as having no stage. It is used only when
            // no deal with a known stage exists, even if every deal is closed.
            return etapaManual is > 0 ? etapaManual : null;
        }

        /// <summary>
        /// La oportunidad que dice en qué etapa está el prospecto. Un prospecto tuvo trato más de una vez:
        /// se queda con el trato VIGENTE (abierto) más avanzado, que es en el que se está trabajando ahora; si no
        /// hay ninguno abierto, con el primero que se ganó; y si tampoco, con el primero de los perdidos.
        /// </summary>
        public static OportunidadEtapa? Representante(
            IEnumerable<OportunidadEtapa>? oportunidades,
            IReadOnlyDictionary<int, EtapaDef> etapas)
        {
            // Deals whose stage is missing from the catalogue are dropped before any ranking, so a
            // deal pointing at a deleted stage cannot represent the prospect.
            var opp = (oportunidades ?? Enumerable.Empty<OportunidadEtapa>()).Where(o => etapas.ContainsKey(o.IdEtapa)).Select(o => (x: o, e: etapas[o.IdEtapa])).ToList();
            if (opp.Count == 0) return null;

            var abierta = opp.Where(x => !EsCerrada(x.e)).ToList();
            // Among the open deals, the highest Orden wins, and ties go to the lowest
            // IdOportunidad. For example, deals 7 and 3, both at Orden 4, give deal 3.
            if (abierta.Count > 0) return abierta.OrderByDescending(x => x.e.Orden).ThenBy(x => x.x.IdOportunidad).First().x;

            var ganada = opp.Where(x => x.e.EsGanada).ToList();
            if (ganada.Count > 0) return ganada.OrderBy(x => x.x.IdOportunidad).First().x;

            // At this point no deal is open and none is won. Every remaining deal sits in a lost
            // stage, and the lowest id is picked.
            return opp.OrderBy(x => x.x.IdOportunidad).First().x;
        }

        /// <summary>
        /// El movimiento de una oportunidad a otra etapa, con todo lo que hay que exigirle. Si no procede,
        /// la oportunidad queda donde estaba.
        ///
        /// Que la ganada y la perdida se reconozcan por su marca y no por su nombre es lo que deja renombrar
        /// esas columnas sin que al programa se le mueva la cuenta: lo que cuenta es lo marcado, no el nombre.
        /// </summary>
        public static Movimiento Mover(EtapaDef? actual, EtapaDef? destino, decimal probabilidadActual, int? idMotivoPerdida, bool prospectoConvertido, DateTime hoy)
        {
            if (destino == null)
                return No(Resultado.EtapaInexistente, "La etapa elegida ya no existe en el catálogo.", probabilidadActual);
            if (!destino.Activo)
                return No(Resultado.EtapaInactiva, "La etapa «" + destino.Nombre + "» está desactivada en el catálogo del embudo; actívela o elija otra.", probabilidadActual);
            if (actual != null && actual.Id == destino.Id)
                return No(Resultado.SinCambio, "La oportunidad ya está en «" + destino.Nombre + "».", probabilidadActual);

            // The loss reason is demanded only for a lost stage; zero or a negative id counts as
            // missing, just like null.
            if (destino.EsPerdida && !(idMotivoPerdida is > 0))
                return No(Resultado.FaltaMotivo, "Para pasarla a «" + destino.Nombre + "» hay que decir el motivo de la pérdida: sin él, el reporte de motivos de pérdida no puede decir por qué se van las ventas.", probabilidadActual);

            // Una venta ganada es una venta a un cliente: si el prospecto no se ha convertido, el trato no se puede cerrar.
            if (destino.EsGanada && !prospectoConvertido)
                return No(Resultado.FaltaCliente, "Para pasarla a «" + destino.Nombre + "» el prospecto tiene que ser cliente: una venta ganada se factura y se cobra a un cliente. Use «Convertir en cliente» en la ficha del prospecto.", probabilidadActual);

            bool destinoCerrada = EsCerrada(destino);
            // Reopening needs a known current stage that is closed and a destination that is open.
            // Moving from won to lost, or from lost to won, is a move between closed stages and is
            // not a reopening.
            bool reabre = actual != null && EsCerrada(actual) && !destinoCerrada;

            // The probability always comes from the destination's default, clamped to 0–100, and
            // never carries over from the old stage. For example, a default of 120 gives 100, and
            // -5 gives 0. The close date is set only when entering a closed stage, so reopening
            // clears it.
            return new Movimiento(
                Resultado.Procede,
                reabre ? "Se reabre la oportunidad en «" + destino.Nombre + "»." : "Pasa a «" + destino.Nombre + "».",
                Acotar(destino.ProbabilidadDefault),
                destinoCerrada ? hoy.Date : null,
                destino.EsPerdida ? idMotivoPerdida : null,
                reabre);
        }

        /// <summary>
        /// La puerta automática del embudo: la etapa abierta a la que se avanza en cuanto al prospecto se le hace
        /// una cotización. Es la etapa activa marcada «avanza al cotizar», que se AVANZA: nunca retrocede. Si ya
        /// está ahí o más adelante, o está cerrada, no sale nada: una cotización se manda también cuando se está
        /// negociando o cuando no hay trato por ahora, y eso no puede llevárselo ni de vuelta a la propuesta ni
        /// adonde no toca.
        /// </summary>
        public static EtapaDef? DestinoAlCotizar(EtapaDef? actual, IEnumerable<EtapaDef> etapas)
        {
            // If several active open stages are marked, the one with the lowest Orden is the gate,
            // with the lowest Id breaking ties; ValidarCatalogo reports that case.
            EtapaDef? destino = (etapas ?? Enumerable.Empty<EtapaDef>()).Where(e => e.Activo && e.AvanzaAlCotizar && !EsCerrada(e)).OrderBy(e => e.Orden).ThenBy(e => e.Id).FirstOrDefault();
            if (destino is null) return null;
            // A deal with no known current stage always moves forward to the gate.
            if (actual is null) return destino;
            if (EsCerrada(actual)) return null;
            // If the gate has the same Orden as the current stage, nothing happens: the deal only
            // moves to a strictly later position.
            if (destino.Orden <= actual.Orden) return null;
            return destino;
        }

        /// <summary>La probabilidad es un porcentaje: un catálogo mal dado de alta no da probabilidades imposibles.</summary>
        public static string? ValidarProbabilidad(decimal probabilidad)
        {
            if (probabilidad < 0m || probabilidad > 100m)
                return "La probabilidad es un porcentaje: tiene que ir de 0 a 100.";
            return null;
        }

        /// <summary>
        /// Que el catálogo del embudo se pueda usar: eso solo se sabe si hay al menos una etapa abierta y
        /// exactamente una etapa marcada como ganada y una como perdida. Se mira solo el catálogo activo,
        /// porque es lo único que se ofrece.
        /// </summary>
        public static IReadOnlyList<string> ValidarCatalogo(IEnumerable<EtapaDef> etapas)
        {
            var activas = (etapas ?? Enumerable.Empty<EtapaDef>()).Where(e => e.Activo).ToList();
            var problemas = new List<string>();

            // Only active stages count here, so a catalogue whose only open stage is inactive is
            // still reported as unusable.
            if (activas.Count(e => !EsCerrada(e)) == 0)
                problemas.Add("Falta al menos una etapa abierta (ni ganada ni perdida): sin ella no hay dónde poner una oportunidad nueva.");

            int ganadas = activas.Count(e => e.EsGanada);
            if (ganadas != 1)
                problemas.Add(ganadas == 0
                    ? "Falta la etapa ganada (marque «Es ganada» en una): sin ella ninguna oportunidad se puede cerrar como venta."
                    : "Hay más de una etapa ganada activa: solo una puede serlo, o el reporte del embudo las contaría por separado.");

            int perdidas = activas.Count(e => e.EsPerdida);
            if (perdidas != 1)
                problemas.Add(perdidas == 0
                    ? "Falta la etapa perdida (marque «Es perdida» en una): sin ella ninguna oportunidad se puede dar por perdida."
                    : "Hay más de una etapa perdida activa: solo una puede serlo.");

            // A stage flagged both won and lost also adds to both counts above, so it can trigger
            // the duplicate won or duplicate lost messages as well as this one.
            foreach (EtapaDef e in activas.Where(e => e.EsGanada && e.EsPerdida))
                problemas.Add("«" + e.Nombre + "» está marcada como ganada Y como perdida a la vez.");

            foreach (EtapaDef e in activas.Where(e => e.AvanzaAlCotizar && EsCerrada(e)))
                problemas.Add("«" + e.Nombre + "» es cerrada y está marcada como la etapa a la que se avanza al cotizar; esa marca va en una etapa abierta.");

            // This count includes closed stages that are marked, so a marked closed stage can be
            // reported both here and in the loop above.
            if (activas.Count(e => e.AvanzaAlCotizar) > 1)
                problemas.Add("Hay más de una etapa marcada como «al cotizar pasa aquí»: solo una puede serlo.");

            foreach (EtapaDef e in activas.Where(e => ValidarProbabilidad(e.ProbabilidadDefault) != null))
                problemas.Add("«" + e.Nombre + "» tiene una probabilidad fuera de 0 a 100.");

            // An empty list means the catalogue is usable. A null or empty catalogue yields the
            // missing-open, missing-won and missing-lost problems.
            return problemas;
        }

        private static decimal Acotar(decimal p) => p < 0m ? 0m : (p > 100m ? 100m : p);
        /// <summary>
        /// A refusal hands back the current probability unchanged, with no close date, no loss
        /// reason and no reopening, so callers can store it without changing the deal.
        /// </summary>
        private static Movimiento No(Resultado r, string motivo, decimal probabilidadActual) =>
            new Movimiento(r, motivo, probabilidadActual, null, null, false);
    }
}
