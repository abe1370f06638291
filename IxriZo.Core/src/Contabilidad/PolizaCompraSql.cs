namespace IxriZo.Core.Contabilidad;

/// <summary>
/// SQL de Compras para la póliza. Trae los encabezados y el detalle de un
/// rango de fechas en dos consultas y lee solo columnas que la sonda deja usar.
///
/// Las columnas de importación, cuando existen, viven en el encabezado.
/// </summary>
public static class PolizaCompraSql
{
    /// <summary>
    /// Dice qué tablas y columnas opcionales existen en la base.
    /// </summary>
    public const string Sonda =
        "\r\nSELECT CASE WHEN COL_LENGTH('dbo.Compras','Ieps')        IS NULL THEN 0 ELSE 1 END AS E,\r\n       CASE WHEN COL_LENGTH('dbo.DetalleCompras','Ieps') IS NULL THEN 0 ELSE 1 END AS D,\r\n       CASE WHEN OBJECT_ID('dbo.Proveedores','U')        IS NULL THEN 0 ELSE 1 END AS P,\r\n       CASE WHEN OBJECT_ID('dbo.Compras','U')            IS NULL THEN 0 ELSE 1 END AS C,\r\n       CASE WHEN OBJECT_ID('dbo.DetalleCompras','U')     IS NULL THEN 0 ELSE 1 END AS T,\r\n       CASE WHEN COL_LENGTH('dbo.Compras','IvaImportacion') IS NULL THEN 0 ELSE 1 END AS I";

    /// <summary>Encabezados del rango, cancelados o no.</summary>
    public static string Encabezados(Opcionales o)
    {
        // When the header has no Ieps column, a typed decimal zero stands in, so Impuestos is
        // always IVA plus IEPS with the same column shape.
        var ieps = o.IepsEncabezado ? "ISNULL(c.Ieps, 0)" : "CAST(0 AS DECIMAL(18,4))";
        // A LEFT JOIN keeps purchases whose supplier is missing or unmatched; those get an empty
        // name.
        var joinProv = o.TablaProveedores ? "LEFT JOIN dbo.Proveedores v ON v.IdProveedor = c.IdProveedor" : "";
        // The typed empty NVARCHAR(200) keeps the Proveedor column type the same whether or not
        // the suppliers table exists.
        var prov = o.TablaProveedores ? "ISNULL(v.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))";
        // Both branches return the same three column names, so the reader needs no check.
        // Pedimento may be NULL either way.
        var imp = o.Importacion
            ? "ISNULL(c.IvaImportacion, 0) AS IvaImportacion, ISNULL(c.ImpuestosImportacion, 0) AS ImpuestosImportacion, c.Pedimento AS Pedimento"
            : "CAST(0 AS DECIMAL(18,2)) AS IvaImportacion, CAST(0 AS DECIMAL(18,2)) AS ImpuestosImportacion, CAST(NULL AS NVARCHAR(21)) AS Pedimento";
        // Casting Fecha to DATE makes @hasta include its whole day. Ordering by IdCompra after
        // Fecha keeps purchases at the same instant in a fixed order.
        return
            $"\r\nSELECT c.IdCompra             AS IdCompra,\r\n       ISNULL(c.Folio, N'')   AS Folio,\r\n       c.Fecha                AS Fecha,\r\n       {prov}                 AS Proveedor,\r\n       ISNULL(c.Subtotal, 0)  AS Subtotal,\r\n       ISNULL(c.IVA, 0) + {ieps} AS Impuestos,\r\n       ISNULL(c.Total, 0)     AS Total,\r\n       CAST(CASE WHEN ISNULL(c.Cancelada, 0) = 0 THEN 0 ELSE 1 END AS BIT) AS Cancelada,\r\n       {imp}\r\n  FROM dbo.Compras c\r\n  {joinProv}\r\n WHERE CAST(c.Fecha AS DATE) BETWEEN @desde AND @hasta\r\n ORDER BY c.Fecha, c.IdCompra";
    }

    /// <summary>
    /// Partidas de las mismas compras; el IEPS cae a cero si la partida no
    /// tiene la columna.
    /// </summary>
    public static string Detalle(Opcionales o)
    {
        // A typed zero keeps the Ieps column present when the detail table lacks it.
        var ieps = o.IepsDetalle ? "ISNULL(d.Ieps, 0)" : "CAST(0 AS DECIMAL(18,4))";
        // The join filters lines by the header date, so they cover the same purchases as
        // Encabezados, cancelled ones included. Ordering by IdCompra, Linea keeps each purchase's
        // lines together.
        return
            "\r\nSELECT d.IdCompra            AS IdCompra,\r\n       ISNULL(d.IdArticulo, 0) AS IdArticulo,\r\n       ISNULL(d.Subtotal, 0) AS Subtotal,\r\n       ISNULL(d.IVA, 0)      AS Iva,\r\n       "
            + ieps
            + "                AS Ieps,\r\n       ISNULL(d.Total, 0)    AS Total\r\n  FROM dbo.DetalleCompras d\r\n INNER JOIN dbo.Compras c ON c.IdCompra = d.IdCompra\r\n WHERE CAST(c.Fecha AS DATE) BETWEEN @desde AND @hasta\r\n ORDER BY d.IdCompra, d.Linea";
    }

    /// <summary>
    /// Qué piezas opcionales existen en la base.
    /// </summary>
    public readonly record struct Opcionales(
        bool IepsEncabezado,
        bool IepsDetalle,
        bool TablaProveedores,
        bool Importacion = false);
}
