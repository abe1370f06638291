namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>Nota que se captura en la forma.</summary>
        private enum VentaTipoDocumento
        {
            NotaVenta,
            NotaCompra,
            NotaInventario
        }
    }
}
