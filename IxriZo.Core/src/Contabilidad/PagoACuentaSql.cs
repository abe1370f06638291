/*
 * Holds the tool's SQL as text and builds the queries whose shape depends on the database. Sonda
 * returns five 0/1 flags, and Opciones.DeSonda reads them into a record. That record decides which
 * optional column expressions are spliced into ComprasDelProveedor and NotasDelProveedor, and the
 * Cancelada filter in ComprasDelProveedor, so the sonda has to run before those two are built.
 * PagadoDeCompras and RepartidoAComprasDelRango take PolizaPagoProveedorSql.Opcionales instead and
 * embed its QueCompraPago query as the CTE ap. Several queries count only pólizas that
 * PolizaLibroSql.SinContraAsiento accepts for alias x.
 */
using System.Data;
using System.Data.Common;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El SQL de la herramienta, sin la conexión.
/// </summary>
public static class PagoACuentaSql
{
    // Cada bandera se sondea por SEPARADO: una base a medias no apaga las consultas que
    // no dependen de lo que le falta.
    public const string Sonda = """

        SELECT CASE WHEN OBJECT_ID(N'dbo.PagosACuentaAplicados', N'U') IS NULL OR OBJECT_ID(N'dbo.Polizas', N'U') IS NULL
                      OR COL_LENGTH('dbo.PagosProveedores', 'IdProveedor') IS NULL OR COL_LENGTH('dbo.Compras', 'IdProveedor') IS NULL
                      OR COL_LENGTH('dbo.Polizas', 'Estatus') IS NULL THEN 0 ELSE 1 END AS A,
               CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL OR OBJECT_ID(N'dbo.PolizaDocumentos', N'U') IS NULL
                      OR COL_LENGTH('dbo.MovimientosProveedores', 'Activo') IS NULL OR COL_LENGTH('dbo.MovimientosProveedores', 'Referencia') IS NULL
                      THEN 0 ELSE 1 END AS N,
               CASE WHEN COL_LENGTH('dbo.Compras', 'Moneda') IS NULL THEN 0 ELSE 1 END AS M,
               CASE WHEN COL_LENGTH('dbo.Compras', 'Cancelada') IS NULL THEN 0 ELSE 1 END AS K,
               CASE WHEN COL_LENGTH('dbo.Polizas', 'IdRazonSocial') IS NULL THEN 0 ELSE 1 END AS RS
        """;

    public const string ProveedorDePagos = """

        SELECT p.IdPagoProveedor AS IdPago, p.IdProveedor AS IdProveedor
          FROM dbo.PagosProveedores p
         WHERE CAST(p.Fecha AS DATE) BETWEEN @desde AND @hasta AND p.IdProveedor IS NOT NULL
        """;

    public const string Insertar = """

        INSERT INTO dbo.PagosACuentaAplicados (IdPagoProveedor, TipoDocumento, IdDocumento, IdPoliza, Monto)
        VALUES (@pg, @td, @d, @p, @i);
        """;

    /// <summary>
    /// Lo que la sonda encontró en la base: Disponible (las tablas del reparto), Notas
    /// (el flujo de las notas), Moneda, Cancelada y RazonSocial (columnas opcionales).
    /// </summary>
    public readonly record struct Opciones(
        bool Disponible, bool Notas, bool Moneda, bool Cancelada, bool RazonSocial)
    {
        /// <summary>
        /// Lee las cinco columnas de la sonda, en su orden.
        /// </summary>
        public static Opciones DeSonda(IDataRecord rd)
        {
            // The sonda's CASE expressions yield only 0 or 1, so any other value reads as false.
            bool B(int i) => Convert.ToInt32(rd.GetValue(i)) == 1;
            // The positions must follow the sonda's column order A, N, M, K, RS. For example, if
            // Compras has no Moneda column, M is 0 and Moneda is false.
            return new(B(0), B(1), B(2), B(3), B(4));
        }
    }

    public static string ComprasDelProveedor(Opciones o) => $"""

        SELECT c.IdCompra AS IdCompra, ISNULL(c.Folio, N'') AS Folio, c.Fecha AS Fecha, ISNULL(c.Total, 0) AS Total,
               {(o.Moneda ? "CAST(CASE WHEN ISNULL(NULLIF(LTRIM(RTRIM(c.Moneda)), N''), N'MXN') <> N'MXN' THEN 1 ELSE 0 END AS BIT)" : "CAST(0 AS BIT)")} AS EnOtraMoneda,
               pc.IdPoliza AS IdPoliza,
               {(o.RazonSocial ? "pc.IdRazonSocial" : "CAST(NULL AS INT)")} AS IdRazonSocial,
               (SELECT SUM(d.Cargo - d.Abono) FROM dbo.PolizaPartidas d
                 WHERE d.IdPoliza = pc.IdPoliza AND d.Concepto = @cIva) AS IvaPendiente,
               (SELECT TOP 1 d.Cuenta FROM dbo.PolizaPartidas d
                 WHERE d.IdPoliza = pc.IdPoliza AND d.Concepto = @cIva ORDER BY d.IdPartida) AS CuentaPendiente
          FROM dbo.Compras c
         OUTER APPLY (SELECT TOP 1 x.IdPoliza{(o.RazonSocial ? ", x.IdRazonSocial" : "")} FROM dbo.Polizas x
                       WHERE x.Modulo = @mC AND x.Origen = @oC AND x.IdDocumento = c.IdCompra
                         AND {PolizaLibroSql.SinContraAsiento("x")}
                       ORDER BY x.IdPoliza DESC) pc
         WHERE c.IdProveedor = @prov AND CAST(c.Fecha AS DATE) <= @hasta{(o.Cancelada ? " AND ISNULL(c.Cancelada, 0) = 0" : "")}
         ORDER BY c.Fecha, c.IdCompra
        """;

    /// <summary>
    /// Cuánto de cada pago del proveedor se aplicó a cada compra, si el pago está
    /// cancelado y si tiene una póliza vigente.
    /// </summary>
    public static string PagadoDeCompras(PolizaPagoProveedorSql.Opcionales op) => $"""

        WITH ap AS ({PolizaPagoProveedorSql.QueCompraPago(op)})
        SELECT ap.IdPagoProveedor AS IdPago, ap.IdCompra AS IdCompra, ap.Aplicado AS Aplicado, p.Fecha AS Fecha,
               {(op.Cancelado ? "CAST(ISNULL(p.Cancelado, 0) AS BIT)" : "CAST(0 AS BIT)")} AS Cancelado,
               CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.Polizas x
                                       WHERE x.Modulo = @mP AND x.Origen = @oP AND x.IdDocumento = p.IdPagoProveedor
                                         AND {PolizaLibroSql.SinContraAsiento("x")}) THEN 1 ELSE 0 END AS BIT) AS ConPoliza
          FROM ap
         INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = ap.IdPagoProveedor
         INNER JOIN dbo.Compras c ON c.IdCompra = ap.IdCompra
         WHERE c.IdProveedor = @prov
        """;

    public static string NotasDelProveedor(Opciones o) => $"""

        SELECT m.IdMovimientoProveedor AS IdMov, m.Fecha AS Fecha, ISNULL(m.Monto, 0) AS Monto, ci.Iva AS Iva,
               ISNULL(m.Referencia, N'') AS Referencia, pd.IdPoliza AS IdPoliza,
               {(o.RazonSocial ? "x.IdRazonSocial" : "CAST(NULL AS INT)")} AS IdRazonSocial,
               (SELECT SUM(d.Cargo - d.Abono) FROM dbo.PolizaPartidas d
                 WHERE d.IdPoliza = pd.IdPoliza AND d.Concepto = @cIva) AS IvaPendiente,
               (SELECT TOP 1 d.Cuenta FROM dbo.PolizaPartidas d
                 WHERE d.IdPoliza = pd.IdPoliza AND d.Concepto = @cIva ORDER BY d.IdPartida) AS CuentaPendiente
          FROM dbo.CargosTerceroIva ci
         INNER JOIN dbo.MovimientosProveedores m ON m.IdMovimientoProveedor = ci.IdMovimiento
          LEFT JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tn AND pd.IdDocumento = m.IdMovimientoProveedor AND pd.Vigente = 1
          LEFT JOIN dbo.Polizas x ON x.IdPoliza = pd.IdPoliza
         WHERE ci.Libro = 'P' AND m.IdProveedor = @prov AND ISNULL(m.Activo, 1) = 1 AND CAST(m.Fecha AS DATE) <= @hasta
         ORDER BY m.Fecha, m.IdMovimientoProveedor
        """;

    /// <summary>
    /// Repartos count only when their póliza is 'Registrada' and passes SinContraAsiento. Rows tied
    /// to any other póliza do not lower what a document still owes. It is interpolated only to
    /// splice in SinContraAsiento and takes no options.
    /// </summary>
    public static string RepartidoDelProveedor => $"""

        SELECT a.IdPagoProveedor AS IdPago, a.TipoDocumento AS Tipo, a.IdDocumento AS IdDocumento, a.Monto AS Monto
          FROM dbo.PagosACuentaAplicados a
         INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
         INNER JOIN dbo.Polizas x ON x.IdPoliza = a.IdPoliza
         WHERE p.IdProveedor = @prov AND x.Estatus = N'Registrada' AND {PolizaLibroSql.SinContraAsiento("x")}
        """;

    // Lo repartido a compras que tienen algún pago dentro del rango.
    public static string RepartidoAComprasDelRango(PolizaPagoProveedorSql.Opcionales op) => $"""

        WITH ap AS ({PolizaPagoProveedorSql.QueCompraPago(op)})
        SELECT a.IdPagoProveedor AS IdPago, a.IdDocumento AS IdCompra, a.Monto AS Monto
          FROM dbo.PagosACuentaAplicados a
         INNER JOIN dbo.Polizas x ON x.IdPoliza = a.IdPoliza
         WHERE a.TipoDocumento = @tc AND x.Estatus = N'Registrada' AND {PolizaLibroSql.SinContraAsiento("x")}
           AND a.IdDocumento IN (SELECT ap2.IdCompra FROM ap ap2
                                  INNER JOIN dbo.PagosProveedores p2 ON p2.IdPagoProveedor = ap2.IdPagoProveedor
                                  WHERE CAST(p2.Fecha AS DATE) BETWEEN @desde AND @hasta)
        """;
}
