// Sql del wizard CFDI de pago de compras. Una compra pagada sale del MovimientosProveedores con Concepto CompraContado.
// La sonda va APARTE: indica que tablas y columnas opcionales existen.
namespace IxriZo.Core.Compras;

/// <summary>
/// Builds the SQL for the purchase-payment CFDI wizard. Sonda runs first, and its seven 0/1 columns
/// fill Opcionales in the same order. Censo then uses those flags to assemble a listing of
/// purchases that are not cancelled and have an active CompraContado movement. Each flag either
/// adds an exclusion or computed column, or puts a typed constant in its place, so the result shape
/// never changes.
/// </summary>
public static class PagoCompraCfdiSql
{
    /// <summary>
    /// COL_LENGTH yields NULL for a missing column, and OBJECT_ID with 'U' yields NULL unless a
    /// user table exists. Each CASE therefore gives 1 only when the object is present.
    /// </summary>
    public const string Sonda = """

        SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL THEN 0 ELSE 1 END AS C,
               CASE WHEN OBJECT_ID('dbo.PagosProveedoresAplicaciones','U')    IS NULL THEN 0 ELSE 1 END AS A,
               CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCompra')         IS NULL THEN 0 ELSE 1 END AS I,
               CASE WHEN OBJECT_ID('dbo.ImportacionesCFDI','U')               IS NULL THEN 0 ELSE 1 END AS X,
               CASE WHEN OBJECT_ID('dbo.Polizas','U')                         IS NULL THEN 0 ELSE 1 END AS P,
               CASE WHEN COL_LENGTH('dbo.Compras','IdFormaPago')              IS NULL THEN 0 ELSE 1 END AS F,
               CASE WHEN COL_LENGTH('dbo.Compras','IdTienda')                 IS NULL THEN 0 ELSE 1 END AS T
        """;

    /// <summary>
    /// FormaCompra and TiendaCompra default to false, so a five-argument construction leaves
    /// IdFormaPago and IdTienda as typed NULLs.
    /// </summary>
    public readonly record struct Opcionales(bool Concepto, bool Aplicaciones, bool PagoIdCompra, bool Importaciones, bool Polizas,
                                              bool FormaCompra = false, bool TiendaCompra = false);

    public static string Censo(Opcionales o)
    {
        // Without Concepto the CompraContado filter cannot be written. The query instead returns
        // the same nine columns with matching types, and WHERE 1 = 0 makes the result empty.
        if (!o.Concepto)
            return "SELECT CAST(NULL AS INT) AS IdCompra, CAST(NULL AS DATE) AS Fecha, CAST(0 AS DECIMAL(18,2)) AS Total, CAST(0 AS BIT) AS DelXml, "
                 + "CAST(0 AS BIT) AS ConPoliza, CAST(NULL AS INT) AS IdProveedor, CAST(N'' AS NVARCHAR(50)) AS Folio, CAST(NULL AS INT) AS IdFormaPago, "
                 + "CAST(NULL AS INT) AS IdTienda WHERE 1 = 0";
        // La forma de pago y la tienda salen de la compra, al lado de Total. Se excluyen las compras ya aplicadas a un pago
        // o con un pago directo.
        var excl = o.Aplicaciones
            ? "\r\n   AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedoresAplicaciones a\r\n                    WHERE a.TipoDocumento = N'COMPRA' AND a.IdDocumento = c.IdCompra)"
            : "";
        // These are the only exclusions of paid purchases. With Aplicaciones and PagoIdCompra both
        // false, already paid purchases stay listed.
        var exclPagoIdCompra = o.PagoIdCompra
            ? "\r\n   AND NOT EXISTS (SELECT 1 FROM dbo.PagosProveedores p WHERE p.IdCompra = c.IdCompra)"
            : "";
        // DelXml is 1 when any ImportacionesCFDI row points at the purchase.
        var del = o.Importaciones
            ? "CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.ImportacionesCFDI i WHERE i.IdCompra = c.IdCompra) THEN 1 ELSE 0 END AS BIT)"
            : "CAST(0 AS BIT)";
        // La poliza de la compra: Modulo y Origen por parametro, IdDocumento=IdCompra, sin contraasiento.
        var polizasSql = IxriZo.Core.Contabilidad.PolizaLibroSql.SinContraAsiento("x");
        // When Polizas is true the command needs @mC and @oC parameters. The alias "x" passed to
        // SinContraAsiento must match the Polizas alias here.
        var conPoliza = o.Polizas
            ? $"CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.Polizas x\r\n" +
              $"                                 WHERE x.Modulo = @mC AND x.Origen = @oC AND x.IdDocumento = c.IdCompra\r\n" +
              $"                                   AND {polizasSql}) THEN 1 ELSE 0 END AS BIT)"
            : "CAST(0 AS BIT)";
        // A typed NULL keeps IdFormaPago an INT column whether or not Compras has it.
        var forma = o.FormaCompra ? "c.IdFormaPago" : "CAST(NULL AS INT)";
        var tienda = o.TiendaCompra ? "c.IdTienda" : "CAST(NULL AS INT)";
        // A null Cancelada counts as not cancelled and a null Activo counts as active. Sorting by
        // IdCompra after Fecha gives same-day purchases a fixed order.
        return $"""

            SELECT c.IdCompra                 AS IdCompra,
                   CAST(c.Fecha AS DATE)      AS Fecha,
                   ISNULL(c.Total, 0)         AS Total,
                   {del}                   AS DelXml,
                   {conPoliza}                AS ConPoliza,
                   c.IdProveedor              AS IdProveedor,
                   ISNULL(c.Folio, N'')       AS Folio,
                   {forma}                    AS IdFormaPago,
                   {tienda}                   AS IdTienda
              FROM dbo.Compras c
             WHERE ISNULL(c.Cancelada, 0) = 0
               AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores m
                            WHERE m.IdCompra = c.IdCompra AND m.Concepto = N'{IxriZo.Core.Compras.TipoMovimientoProveedor.CompraContado}'
                              AND ISNULL(m.Activo, 1) = 1){excl}{exclPagoIdCompra}
             ORDER BY c.Fecha, c.IdCompra
            """;
    }
}
