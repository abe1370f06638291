/*
 * Holds one payment chosen for a purchase, with its form and amount, plus supplier credit folio,
 * movement id and approved credit amount.
 */
namespace IxriZo.Inventario
{
    internal sealed class PagoCompraSeleccionado
    {
        public int IdFormaPago { get; set; }
        public string FormaPago { get; set; } = string.Empty;
        public decimal Monto { get; set; }

        public string FolioCreditoProveedor { get; set; }
        public long IdMovimientoCredito { get; set; }
        public decimal MontoCreditoAprobado { get; set; }
    }
}
