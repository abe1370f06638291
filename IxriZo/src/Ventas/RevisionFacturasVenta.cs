using System;
using System.Collections.Generic;
using IxriZo.Core.Fiscal;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Si la venta tiene factura vigente: el motivo que bloquea la cancelación (null si no hay),
    /// el aviso de la marca de facturado sin factura y las facturas vigentes.
    /// </summary>
    public sealed record RevisionFacturasVenta(
        string? Motivo,
        string? AvisoMarca,
        IReadOnlyList<CancelacionVentaFacturada.Factura> Vigentes)
    {
        /// <summary>Sin factura vigente ni aviso.</summary>
        public static RevisionFacturasVenta Libre { get; } =
            new(null, null, Array.Empty<CancelacionVentaFacturada.Factura>());
    }
}
