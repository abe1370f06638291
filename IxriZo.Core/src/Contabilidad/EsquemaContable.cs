using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Contabilidad;

/// <summary>Rasgos detectados en el esquema de la base que se usan para armar las
/// pólizas de ingresos.</summary>
public sealed record EsquemaContable(
    bool DetalleTieneIeps, bool DetalleTieneCosto, bool DetalleTieneAlmacen,
    bool VentasTieneIdTienda, bool ExisteFacturas, bool FacturasTieneIdVenta,
    bool ExisteFacturasVentas, string? ColumnaTasaIvaArticulo = null,
    EsquemaFacturacion? Facturacion = null,
    bool PagosTieneEsCobranza = false, bool CreditoEnLibroClientes = false,
    bool LibroClientesTieneActivo = false, bool VentasTieneIdCaja = false,
    bool ArticuloTieneExento = false);
