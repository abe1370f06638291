namespace IxriZo.Ventas
{
    /// <summary>Lo que se reintegra (o se reintegraría) a caja por una forma de pago al cancelar una venta.</summary>
    public sealed class CancelacionVentaReintegro
    {
        public int IdFormaPago { get; set; }
        public string FormaPago { get; set; } = string.Empty;
        public decimal Monto { get; set; }
    }
}
