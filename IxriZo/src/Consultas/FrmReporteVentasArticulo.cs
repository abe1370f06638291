namespace IxriZo.Consultas
{
    /// <summary>«Ventas por Artículo»: el reporte de ventas abierto en su modo por artículo.</summary>
    public sealed class FrmReporteVentasArticulo : FrmReporteVentas
    {
        public FrmReporteVentasArticulo() : base(ModoArticulo) { }
    }
}
