/*
 * Holds a read-only view of one production document: its header, its cancellation data and its
 * product lines. All values are set once through init accessors.
 */
using System;
using System.Collections.Generic;
using IxriZo.Core.Produccion;

namespace IxriZo.Produccion
{
    public sealed class DocumentoProduccionDetalle
    {
        public int IdDocumento { get; init; }
        public DateTime Fecha { get; init; }
        public DateTime? FechaCancelacion { get; init; }
        /// <summary>
        /// True only when Estado equals "Cancelado" exactly, case included; FechaCancelacion and
        /// CanceloPor play no part in this test.
        /// </summary>
        public bool Cancelado => Estado == "Cancelado";
        public string Folio { get; init; } = "";
        public string Estado { get; init; } = "";
        public string Tienda { get; init; } = "";
        public string Caja { get; init; } = "";
        public string AlmacenInsumos { get; init; } = "";
        public string AlmacenPT { get; init; } = "";
        public string Elaboro { get; init; } = "";
        public string Observaciones { get; init; } = "";
        public string CanceloPor { get; init; } = "";
        public string MotivoCancelacion { get; init; } = "";
        /// <summary>
        /// Starts as an empty array, so a document built without products has an empty list rather
        /// than null.
        /// </summary>
        public IReadOnlyList<ProductoDocumento> Productos { get; init; } = Array.Empty<ProductoDocumento>();
    }
}
