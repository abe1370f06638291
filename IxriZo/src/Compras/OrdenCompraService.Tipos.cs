/*
 * Plain data holders for a purchase order's header and its lines, carried between the database and
 * the screens.
 */
using System;

namespace IxriZo.Compras
{
    public sealed class OrdenCompraLinea
    {
        public int    IdArticulo         { get; set; }
        public string Clave              { get; set; } = string.Empty;
        public string Nombre             { get; set; } = string.Empty;
        public decimal CantidadSolicitada { get; set; }
        public decimal CantidadRecibida   { get; set; }
        public decimal PrecioUnitario     { get; set; }
        /// <summary>
        /// Subtotal is computed, never stored on the object. It uses Math.Round on a decimal with
        /// its default mode, which rounds midpoints to the even digit. For example, 2 × 1.1725 =
        /// 2.345 gives 2.34, not 2.35.
        /// </summary>
        public decimal Subtotal           => Math.Round(CantidadSolicitada * PrecioUnitario, 2);
    }

    public sealed class OrdenCompraEncabezado
    {
        public int      IdOrdenCompra { get; set; }
        public string   Folio         { get; set; } = string.Empty;
        public DateTime Fecha         { get; set; }
        public int      IdProveedor   { get; set; }
        public string   Proveedor     { get; set; } = string.Empty;
        public string   EmailProveedor { get; set; } = string.Empty;
        public int      IdAlmacen     { get; set; }
        public string   Almacen       { get; set; } = string.Empty;
        /// <summary>
        /// Starts as "Borrador", the same value the Estatus column takes by default in the
        /// database.
        /// </summary>
        public string   Estatus       { get; set; } = "Borrador";
        public string   Observaciones { get; set; } = string.Empty;
        public decimal  Total         { get; set; }
    }
}
