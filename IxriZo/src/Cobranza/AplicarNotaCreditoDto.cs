using System.Collections.Generic;
using IxriZo.Cobranza;

namespace IxriZo.Cobranza
{
    /// <summary>Datos para crear y aplicar una nota de credito al saldo de un cliente.</summary>
    public sealed class AplicarNotaCreditoDto
    {
        /// <summary>
        /// Identifier of the credit note; when creating a new note the database assigns the real
        /// one.
        /// </summary>
        public int               IdNotaCredito { get; set; }
        public int               IdCliente     { get; set; }
        /// <summary>
        /// Matches the NotasCredito.SubTipo column, which defaults to AJUSTE when no value is
        /// given.
        /// </summary>
        public string            SubTipo       { get; set; } = "";   // DEVOLUCION | DESCUENTO | AJUSTE
        public string            Concepto      { get; set; } = "";
        public decimal           Importe       { get; set; }
        public string            UUID          { get; set; } = "";
        public string            Usuario       { get; set; } = "";
        /// <summary>
        /// Documents the note is applied against; starts empty, never null.
        /// </summary>
        public List<AplicacionDocumento> Aplicaciones { get; set; } = new();
    }
}
