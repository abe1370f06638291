using System.Collections.Generic;

namespace IxriZo.Core.Compras
{
    /// <summary>Los movimientos de caja de una compra y los pagos que no se asentaron, con su motivo.</summary>
    public sealed class CompraCajaResultado
    {
        public List<MovimientoCompraCaja> Movimientos { get; } = new List<MovimientoCompraCaja>();

        public List<DescarteCompraCaja> Descartes { get; } = new List<DescarteCompraCaja>();

        /// <summary>Si algo se mueve en la caja.</summary>
        public bool AsientaCaja => Movimientos.Count > 0;
    }
}
