using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Inventario
{
    /// <summary>Una pieza de número para la corrección de almacén.</summary>
    public readonly struct PiezaParaCorregir
    {
        /// <summary>Lote de la pieza.</summary>
        public int IdLote { get; }

        /// <summary>Artículo al que pertenece.</summary>
        public int IdArticulo { get; }

        /// <summary>Su número o serie, tal como figura.</summary>
        public string Numero { get; }

        /// <summary>Nombre del almacén donde está ahora; en blanco si está suelta.</summary>
        public string AlmacenActual { get; }

        /// <summary>Id de ese almacén, cuando lo hay.</summary>
        public int? IdAlmacenActual { get; }

        public PiezaParaCorregir(int idLote, int idArticulo, string? numero, string? almacenActual, int? idAlmacenActual)
        {
            IdLote = idLote;
            IdArticulo = idArticulo;
            // Only spaces are trimmed and the case is kept as captured. Every comparison goes
            // through Norm, so "ab1 " and "AB1" count as the same number.
            Numero = (numero ?? string.Empty).Trim();
            AlmacenActual = (almacenActual ?? string.Empty).Trim();
            IdAlmacenActual = idAlmacenActual;
        }
    }

    /// <summary>Lo que se decide con cada pieza al pasarla de almacén.</summary>
    public readonly struct DecisionCorreccion
    {
        /// <summary>Lote de la pieza.</summary>
        public int IdLote { get; }

        /// <summary>Artículo al que pertenece.</summary>
        public int IdArticulo { get; }

        /// <summary>Su número o serie.</summary>
        public string Numero { get; }

        /// <summary>Almacén donde está ahora.</summary>
        public string AlmacenActual { get; }

        /// <summary>Qué le pasa al llegar al almacén destino.</summary>
        public VeredictoCorreccion Veredicto { get; }

        /// <summary>Por qué.</summary>
        public string Motivo { get; }

        /// <summary>True cuando el veredicto es pasar a almacén.</summary>
        public bool SeMueve => Veredicto == VeredictoCorreccion.SeMueve;

        public DecisionCorreccion(int idLote, int idArticulo, string numero, string almacenActual,
            VeredictoCorreccion veredicto, string motivo)
        {
            IdLote = idLote;
            IdArticulo = idArticulo;
            Numero = numero ?? string.Empty;
            AlmacenActual = almacenActual ?? string.Empty;
            Veredicto = veredicto;
            Motivo = motivo ?? string.Empty;
        }
    }

    /// <summary>El resultado de planear el paso de piezas a un almacén.</summary>
    public readonly struct PlanCorreccionAlmacen
    {
        /// <summary>Una decisión por pieza marcada, en el orden en que se marcaron.</summary>
        public IReadOnlyList<DecisionCorreccion> Decisiones { get; }

        /// <summary>Almacén destino.</summary>
        public int IdAlmacenDestino { get; }
        public string NombreDestino { get; }

        /// <summary>Motivo de la corrección.</summary>
        public string Motivo { get; }

        /// <summary>True si ni siquiera se puede planear: no se marcó nada, no se eligió destino o falta el motivo.</summary>
        public bool Rechazado { get; }
        public string MotivoRechazo { get; }

        /// <summary>Resumen del plan.</summary>
        public string Resumen { get; }

        /// <summary>Cuántas pasan de almacén.</summary>
        public int SeMueven => Decisiones.Count(d => d.SeMueve);

        /// <summary>Cuántas se quedan donde están.</summary>
        public int NoSeMueven => Decisiones.Count(d => !d.SeMueve);

        /// <summary>Los lotes que pasan de almacén.</summary>
        public IEnumerable<int> IdsQueSeMueven => Decisiones.Where(d => d.SeMueve).Select(d => d.IdLote);

        public PlanCorreccionAlmacen(IReadOnlyList<DecisionCorreccion> decisiones, int idAlmacenDestino,
            string? nombreDestino, string? motivo, bool rechazado, string? motivoRechazo, string? resumen)
        {
            Decisiones = decisiones ?? Array.Empty<DecisionCorreccion>();
            IdAlmacenDestino = idAlmacenDestino;
            NombreDestino = nombreDestino ?? string.Empty;
            Motivo = motivo ?? string.Empty;
            Rechazado = rechazado;
            MotivoRechazo = motivoRechazo ?? string.Empty;
            Resumen = resumen ?? string.Empty;
        }
    }

    /// <summary>
    /// Reparte, pieza por pieza, el paso a un almacén de las piezas marcadas al capturar inventario.
    /// </summary>
    public static class CorreccionAlmacenPieza
    {
        /// <summary>
        /// Lo que pasa con cada pieza al llegar al almacén destino.
        /// </summary>
        /// <param name="piezas">Lo que se marcó, en el orden en que se marcó.</param>
        /// <param name="idAlmacenDestino">Almacén al que pasan.</param>
        /// <param name="nombreDestino">Su nombre, para los motivos.</param>
        /// <param name="ocupadosEnDestino">Parejas artículo + número que ya están en el almacén destino, tal como figuran.</param>
        /// <param name="motivo">Por qué pasan de almacén. Obligatorio.</param>
        public static PlanCorreccionAlmacen Planear(
            IReadOnlyList<PiezaParaCorregir> piezas,
            int idAlmacenDestino,
            string? nombreDestino,
            IReadOnlyCollection<(int IdArticulo, string Numero)> ocupadosEnDestino,
            string? motivo)
        {
            var destino = (nombreDestino ?? string.Empty).Trim();
            var razon = (motivo ?? string.Empty).Trim();
            var lista = piezas ?? Array.Empty<PiezaParaCorregir>();

            // The checks run in this order: destination, then reason, then pieces. A rejected plan
            // carries no decisions, and its message is used both as the reason and as the summary.
            if (idAlmacenDestino <= 0 || destino.Length == 0)
                return Rechazo(idAlmacenDestino, destino, razon, "Elija el almacén al que pasan las piezas.");

            if (razon.Length == 0)
                return Rechazo(idAlmacenDestino, destino, razon,
                    "Escriba el motivo: una pieza que cambia de almacén sin explicación no se distingue " +
                    "de un traspaso que nadie registró.");

            if (lista.Count == 0)
                return Rechazo(idAlmacenDestino, destino, razon, "No hay piezas marcadas.");

            // Keys are normalized here and in every lookup, so a number captured in a different
            // case or with spaces still counts as taken.
            var ocupados = new HashSet<(int, string)>(
                (ocupadosEnDestino ?? Array.Empty<(int, string)>()).Select(o => (o.IdArticulo, Norm(o.Numero))));

            // Qué números quedan ya puestos DURANTE el pase: las que ya están en destino y las que se mueven.
            foreach (var p in lista)
            {
                // Pieces already in the destination reserve their number before the decision loop.
                // A moving piece listed before them still collides, so the result does not depend
                // on the marking order.
                if (EstaEnDestino(p, idAlmacenDestino, destino) && Norm(p.Numero).Length > 0)
                    ocupados.Add((p.IdArticulo, Norm(p.Numero)));
            }

            // There is at most one decision per distinct lot. Because of line 227, Decisiones can
            // be shorter than piezas.
            var decisiones = new List<DecisionCorreccion>(lista.Count);
            var vistos = new HashSet<int>();
            foreach (var p in lista)
            {
                // Only the first appearance of a lot decides. Repeats are dropped silently and do
                // not count in the summary.
                if (!vistos.Add(p.IdLote)) continue; // el mismo lote marcado dos veces

                var numero = Norm(p.Numero);

                // This check comes before the destination check. An unnumbered piece already in
                // the destination is therefore reported as Rechazada, not YaEstaAhi.
                if (numero.Length == 0)
                {
                    // Sin número no se sabe cuál ES la pieza: si hubiera otra igual en el destino, serían dos
                    // y una no se distingue de la otra. Antes de mover hay que ponerle número o serie.
                    decisiones.Add(new DecisionCorreccion(p.IdLote, p.IdArticulo, p.Numero, p.AlmacenActual,
                        VeredictoCorreccion.Rechazada,
                        "La pieza no tiene número: no se puede saber cuál es en el destino."));
                    continue;
                }

                // A piece already in the destination that has a number had its key reserved above,
                // so it does not collide with itself here.
                if (EstaEnDestino(p, idAlmacenDestino, destino))
                {
                    decisiones.Add(new DecisionCorreccion(p.IdLote, p.IdArticulo, p.Numero, p.AlmacenActual,
                        VeredictoCorreccion.YaEstaAhi,
                        $"La pieza {p.Numero} ya está en «{destino}»."));
                    continue;
                }

                // Add both tests and reserves the key. When two moving pieces share article and
                // number, the first one moves and the second one gets Colision.
                if (!ocupados.Add((p.IdArticulo, numero)))
                {
                    decisiones.Add(new DecisionCorreccion(p.IdLote, p.IdArticulo, p.Numero, p.AlmacenActual,
                        VeredictoCorreccion.Colision,
                        $"En «{destino}» ya existe la pieza {p.Numero} de este artículo: capture otro número o " +
                        "corrija primero aquélla."));
                    continue;
                }

                // A blank current warehouse is shown as "sin almacén" only in the reason text. The
                // stored AlmacenActual stays blank.
                decisiones.Add(new DecisionCorreccion(p.IdLote, p.IdArticulo, p.Numero, p.AlmacenActual,
                    VeredictoCorreccion.SeMueve,
                    $"Pasa de «{(p.AlmacenActual.Length == 0 ? "sin almacén" : p.AlmacenActual)}» a «{destino}»."));
            }

            var seMueven = decisiones.Count(d => d.SeMueve);
            var noSeMueven = decisiones.Count - seMueven;
            // With 5 decisions of which 3 move, the summary reads "3 pieza(s) pasan a «X»; 2 se
            // quedan donde están.". With 0 moving out of 5, it reads "Ninguna de las 5 pieza(s)…".
            var resumen = seMueven == 0
                ? $"Ninguna de las {decisiones.Count} pieza(s) pasa a «{destino}»."
                : $"{seMueven} pieza(s) pasan a «{destino}»" + (noSeMueven > 0 ? $"; {noSeMueven} se quedan donde están." : ".");

            // A plan that is not rejected can still move nothing. Callers must check SeMueven, not
            // only Rechazado.
            return new PlanCorreccionAlmacen(decisiones, idAlmacenDestino, destino, razon, false, string.Empty, resumen);
        }

        private static PlanCorreccionAlmacen Rechazo(int id, string destino, string motivo, string porQue)
            => new PlanCorreccionAlmacen(Array.Empty<DecisionCorreccion>(), id, destino, motivo, true, porQue, porQue);

        /// <summary>
        /// Either a matching id or a matching normalized name is enough. A piece with no id is
        /// still recognized by its captured name, and a blank name never equals the destination
        /// because line 202 requires one.
        /// </summary>
        private static bool EstaEnDestino(PiezaParaCorregir p, int idDestino, string nombreDestino)
            => (p.IdAlmacenActual.HasValue && p.IdAlmacenActual.Value == idDestino) || Norm(p.AlmacenActual) == Norm(nombreDestino);

        // El almacén de la pieza se guarda tal cual lo capturaron; para compararlo contra el elegido no puede
        // fallar por un espacio o por mayúsculas.
        private static string Norm(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant();
    }
}
