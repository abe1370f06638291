/*
 * Holds the SQL text for applying a customer's on-account payments to its sales. The probe returns
 * 1 only when dbo.CobrosACuentaAplicados exists and dbo.Ventas has IdCliente and Cancelada,
 * otherwise 0. The other queries list candidate sales, record applications and total what each
 * sale has already collected.
 */
namespace IxriZo.Core.Contabilidad;

// SQL del repartidor: qué cobro a cuenta cubre qué venta.
public static class CobroACuentaSql
{
    // Sonda de esquema: la tabla y las columnas que el repartidor referencia.
    public const string Sonda =
        "\r\nSELECT CASE WHEN OBJECT_ID(N'dbo.CobrosACuentaAplicados', N'U') IS NULL OR COL_LENGTH('dbo.Ventas', 'IdCliente') IS NULL\r\n              OR COL_LENGTH('dbo.Ventas', 'Cancelada') IS NULL THEN 0 ELSE 1 END";
    public const string VentasDelCliente =
        "\r\nSELECT v.IdVenta AS IdVenta, v.Fecha AS Fecha, pd.Asiento AS Asiento\r\n  FROM dbo.Ventas v\r\n INNER JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tv AND pd.IdDocumento = v.IdVenta AND pd.Vigente = 1\r\n WHERE v.IdCliente = @cli AND ISNULL(v.Cancelada, 0) = 0 AND CAST(v.Fecha AS DATE) <= @hasta\r\n ORDER BY v.Fecha, v.IdVenta";
    public const string Insertar =
        "\r\nINSERT INTO dbo.CobrosACuentaAplicados (IdMovimientoCliente, TipoDocumento, IdDocumento, IdPoliza, Monto, Asiento)\r\nVALUES (@m, @td, @v, @p, @i, @a);";
    public static string CobradoDeVentas(string ventas)
        => "\r\nSELECT x.IdVenta AS IdVenta, ISNULL(x.Monto, 0) AS Monto, pd.Asiento AS Asiento\r\n  FROM dbo.PolizaDocumentos pd\r\n INNER JOIN dbo.MovimientosClientes x ON x.IdMovimientoCliente = pd.IdDocumento\r\n WHERE pd.TipoDocumento = @tc AND pd.Vigente = 1 AND x.IdVenta IN (" + ventas + ")\r\nUNION ALL\r\nSELECT a.IdDocumento AS IdVenta, a.Monto AS Monto, a.Asiento AS Asiento\r\n  FROM dbo.CobrosACuentaAplicados a\r\n INNER JOIN dbo.Polizas p ON p.IdPoliza = a.IdPoliza\r\n WHERE a.TipoDocumento = @tv AND a.IdDocumento IN (" + ventas + ") AND p.Estatus = N'Registrada' AND " + PolizaLibroSql.SinContraAsiento("p");
    // Lo repartido a cuenta sobre las ventas dadas, sólo de pólizas registradas
    // y sin contraasiento.
    public static string RepartidoAVentas(string ventas)
        => "\r\nSELECT a.IdDocumento AS IdVenta, a.Monto AS Monto, a.Asiento AS Asiento\r\n  FROM dbo.CobrosACuentaAplicados a\r\n INNER JOIN dbo.Polizas p ON p.IdPoliza = a.IdPoliza\r\n WHERE a.TipoDocumento = @tv AND a.IdDocumento IN (" + ventas + ") AND p.Estatus = N'Registrada' AND " + PolizaLibroSql.SinContraAsiento("p");
}
