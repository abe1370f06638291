using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// Qué tablas, columnas e índices tiene la base para las consultas de kits (<see cref="VentasKitsSql"/>):
/// lo que falta se sustituye en el SQL en lugar de fallar.
/// </summary>
internal sealed class EsquemaKits
{
    /// <summary>
    /// Every flag defaults to false. Only Completo and Leer set them.
    /// </summary>
    public bool HayHora { get; init; }
    public bool HayCancelada { get; init; }
    public bool HayFolioVenta { get; init; }
    public bool HayTotalVenta { get; init; }
    public bool HayTotalRenglon { get; init; }
    public bool HaySubtotalRenglon { get; init; }
    public bool HayIvaRenglon { get; init; }
    public bool HayLinea { get; init; }
    public bool HayEsKit { get; init; }
    /// <summary>Las comandas guardan la venta con que se cobraron (<c>MaestroComandas.IdVenta</c>).</summary>
    public bool LigaComanda { get; init; }
    public bool HayTipoServicio { get; init; }
    /// <summary>
    /// True only when MaestroComandas.IdPlataformaDelivery and the PlataformasDelivery table both
    /// exist.
    /// </summary>
    public bool HayPlataforma { get; init; }
    /// <summary>
    /// True only when MaestroComandas.IdMesero and the Meseros table both exist.
    /// </summary>
    public bool HayMesero { get; init; }
    public bool HayApellidosMesero { get; init; }
    /// <summary>Componentes de kits vendidos en mostrador (<c>DetalleVentasKitItems</c>).</summary>
    public bool HayKitMostrador { get; init; }
    /// <summary>Componentes de kits vendidos en comanda (<c>DetalleComandaKitItems</c>).</summary>
    public bool HayRestaurante { get; init; }
    /// <summary>Huecos con artículo fijo (<c>KitSlots.IdArticuloFijo</c> e <c>IdKitSlot</c> en los componentes).</summary>
    public bool HayHuecoFijo { get; init; }
    /// <summary>
    /// True when some index on DetalleVentas has IdVenta as its first key column. Included columns
    /// have key_ordinal 0 and do not count.
    /// </summary>
    public bool HayIndiceDetalleVenta { get; init; }
    /// <summary>
    /// The same test as the one above, applied to MaestroComandas.
    /// </summary>
    public bool HayIndiceComandaVenta { get; init; }

    /// <summary>El esquema con todo: el que se supone cuando no se dice otro.</summary>
    public static EsquemaKits Completo { get; } = new()
    {
        HayHora = true, HayCancelada = true, HayFolioVenta = true, HayTotalVenta = true,
        HayTotalRenglon = true, HaySubtotalRenglon = true, HayIvaRenglon = true, HayLinea = true,
        HayEsKit = true, LigaComanda = true, HayTipoServicio = true, HayPlataforma = true,
        HayMesero = true, HayApellidosMesero = true, HayKitMostrador = true, HayRestaurante = true,
        HayHuecoFijo = true, HayIndiceDetalleVenta = true, HayIndiceComandaVenta = true,
    };

    /// <summary>Lee el esquema de la base en una sola consulta.</summary>
    public static EsquemaKits Leer(SqlConnection cnn, SqlTransaction? tx = null)
    {
        // The column order of this SELECT must match the B(i) indices below, so a new check goes
        // at the same position in both. HayRestaurante also needs MaestroComandas.IdVenta and
        // DetalleComandas.Linea. HayHuecoFijo needs IdKitSlot only in the item tables that exist,
        // so a missing item table does not turn it off.
        const string sql = @"
SELECT CASE WHEN COL_LENGTH('dbo.Ventas','Hora') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','Cancelada') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','Folio') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Ventas','Total') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.DetalleVentas','Total') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.DetalleVentas','Subtotal') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.DetalleVentas','IVA') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.DetalleVentas','Linea') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Articulos','EsKit') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MaestroComandas','IdVenta') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MaestroComandas','TipoServicio') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MaestroComandas','IdPlataformaDelivery') IS NULL OR OBJECT_ID('dbo.PlataformasDelivery','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.MaestroComandas','IdMesero') IS NULL OR OBJECT_ID('dbo.Meseros','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Meseros','Apellidos') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.DetalleVentasKitItems','U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN OBJECT_ID('dbo.DetalleComandaKitItems','U') IS NULL OR COL_LENGTH('dbo.MaestroComandas','IdVenta') IS NULL
                 OR COL_LENGTH('dbo.DetalleComandas','Linea') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.KitSlots','IdArticuloFijo') IS NULL
                 OR (OBJECT_ID('dbo.DetalleVentasKitItems','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentasKitItems','IdKitSlot') IS NULL)
                 OR (OBJECT_ID('dbo.DetalleComandaKitItems','U') IS NOT NULL AND COL_LENGTH('dbo.DetalleComandaKitItems','IdKitSlot') IS NULL) THEN 0 ELSE 1 END,
       CASE WHEN EXISTS (SELECT 1 FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                          WHERE ic.object_id = OBJECT_ID('dbo.DetalleVentas') AND ic.key_ordinal = 1 AND c.name = 'IdVenta') THEN 1 ELSE 0 END,
       CASE WHEN EXISTS (SELECT 1 FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                          WHERE ic.object_id = OBJECT_ID('dbo.MaestroComandas') AND ic.key_ordinal = 1 AND c.name = 'IdVenta') THEN 1 ELSE 0 END";
        // Pass tx when the connection has a pending transaction, because SqlClient requires it on
        // the command.
        using var cmd = new SqlCommand(sql, cnn, tx);
        using var r = cmd.ExecuteReader();
        // The result of Read is not checked. The SELECT has no FROM, so it always yields exactly
        // one row.
        r.Read();
        // Any value other than 1 reads as false.
        bool B(int i) => Convert.ToInt32(r.GetValue(i)) == 1;
        return new EsquemaKits
        {
            HayHora = B(0), HayCancelada = B(1), HayFolioVenta = B(2), HayTotalVenta = B(3),
            HayTotalRenglon = B(4), HaySubtotalRenglon = B(5), HayIvaRenglon = B(6), HayLinea = B(7),
            HayEsKit = B(8), LigaComanda = B(9), HayTipoServicio = B(10), HayPlataforma = B(11),
            HayMesero = B(12), HayApellidosMesero = B(13), HayKitMostrador = B(14), HayRestaurante = B(15),
            HayHuecoFijo = B(16), HayIndiceDetalleVenta = B(17), HayIndiceComandaVenta = B(18),
        };
    }
}
