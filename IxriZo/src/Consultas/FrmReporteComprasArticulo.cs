namespace IxriZo.Consultas;

/// <summary>«Compras por Artículo»: el reporte de compras abierto en su modo por artículo.</summary>
public sealed class FrmReporteComprasArticulo : FrmReporteCompras
{
    public FrmReporteComprasArticulo() : base(ModoArticulo) { }
}
