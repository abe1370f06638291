using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad
{
    /// <summary>
    /// El plan contable completo de un corte: las partidas de ingreso del período, el descarte por
    /// cada movimiento de caja que la conciliación deja sin contraparte real, y el motivo de la corrida.
    ///
    /// Este tipo no describe una póliza a emitir: describe la corrida completa. El consumidor decide
    /// si emitir algo de esto según <see cref="Emite"/>.
    /// </summary>
    public sealed record PlanPolizaCorte(
        IReadOnlyList<PartidaIngreso> Partidas,
        IReadOnlyList<DescarteCaja> Descartes,
        string Motivo,
        bool NadaQueAsentar = false)
    {
        /// <summary>sí corresponde emitir: hay partidas y no hay ningún motivo registrado para omitir la emisión.</summary>
        public bool Emite => Partidas.Count > 0 && Motivo.Length == 0;
    }
}
