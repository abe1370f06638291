/*
 * Builds SQL text for the client and supplier movement ledgers. SondaLigasRenglon and Sonda return
 * a single row of 0/1 flags saying which tables, columns and functions exist in the database.
 * Movimientos and ReversasPendientes take booleans and emit only the fragments whose objects are
 * present. Where an object is absent, they substitute a typed NULL or an empty-string literal, so
 * each query keeps the same column names. Parameters such as @desde, @hasta, @t, @tr and @rz are
 * left for the caller to bind.
 */
using IxriZo.Core.Compras;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// SQL de la vista transversal sobre los movimientos de clientes y proveedores.
/// </summary>
public static class PolizaTercerosSql
{
    /// <summary>
    /// Qué existe para ligar renglones: <c>PolizaDocumentos.Asiento</c> (L) y la razón social de la
    /// póliza con su función de razón social principal (R).
    /// </summary>
    public const string SondaLigasRenglon = @"
SELECT CASE WHEN OBJECT_ID(N'dbo.PolizaDocumentos','U') IS NULL OR COL_LENGTH('dbo.PolizaDocumentos','Asiento') IS NULL
            THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL OR OBJECT_ID(N'dbo.fn_RazonSocialPrincipal') IS NULL
            THEN 0 ELSE 1 END AS R";

    /// <summary>
    /// Movimientos dados de baja (<c>Activo = 0</c>) cuya póliza registrada sigue vigente y sin
    /// contra-asiento, y que aún no tienen comprobante de reversa.
    /// </summary>
    public static string ReversasPendientes(LibroTercero libro, bool conRazonSocial, bool concepto)
    {
        var c = libro == LibroTercero.Clientes;
        // Any book other than Clientes falls through to the supplier table and key.
        var tabla = libro == LibroTercero.Clientes ? "MovimientosClientes" : "MovimientosProveedores";
        var llave = c ? "IdMovimientoCliente" : "IdMovimientoProveedor";
        // @t is the document type of the original posting and @tr the reversal type. A movement is
        // dropped once any vigente reversal row with the same IdDocumento exists. When
        // conRazonSocial is set, a null @rz falls back to fn_RazonSocialPrincipal(). With concepto
        // off, Concepto is a typed empty NVARCHAR(50).
        return $@"
SELECT pd.IdDocumento AS IdMov, ISNULL(pd.Asiento, N'') AS Asiento,
       {(concepto ? "LTRIM(RTRIM(ISNULL(m.Concepto, N'')))" : "CAST(N'' AS NVARCHAR(50))")} AS Concepto
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Polizas p ON p.IdPoliza = pd.IdPoliza
 INNER JOIN dbo.{tabla} m ON m.{llave} = pd.IdDocumento
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND ISNULL(m.Activo, 1) = 0
   AND p.Estatus = N'Registrada' AND {PolizaLibroSql.SinContraAsiento("p")}{(conRazonSocial ? "\r\n   AND p.IdRazonSocial = ISNULL(@rz, dbo.fn_RazonSocialPrincipal())" : "")}
   AND NOT EXISTS (SELECT 1 FROM dbo.PolizaDocumentos r
                    WHERE r.TipoDocumento = @tr AND r.IdDocumento = pd.IdDocumento AND r.Vigente = 1)
 ORDER BY pd.IdDocumento";
    }

    /// <param name="Concepto">el movimiento trae la columna <c>Concepto</c>.</param>
    /// <param name="Referencia">trae <c>Referencia</c>.</param>
    /// <param name="Activo">trae <c>Activo</c>.</param>
    /// <param name="TablaTercero">existe la tabla <c>Clientes</c>/<c>Proveedores</c>; sin ella el
    /// nombre sale vacío.</param>
    public readonly record struct Opcionales(bool Concepto, bool Referencia, bool Activo,
        bool TablaTercero, bool FormaPago = false, bool PagoLigado = false,
        bool DocumentoLigado = false, bool Ligas = false, bool Caja = false, bool Tienda = false,
        bool DocumentoOrigen = false, bool PropinaHabitacion = false,
        bool DescuentoPactado = false, bool RebajaCliente = false, bool NotaGasto = false,
        bool CargoIva = false, bool DevolucionProveedorCredito = false);

    /// <summary>
    /// Composes one SELECT over the book's movement table from per-column fragments. Each optional
    /// feature is enabled only when its flags in o are set, and some features require several flags
    /// at once.
    /// </summary>
    public static string Movimientos(LibroTercero libro, Opcionales o)
    {
        var c = libro == LibroTercero.Clientes;
        var tabla = c ? "MovimientosClientes" : "MovimientosProveedores";
        var llave = c ? "IdMovimientoCliente" : "IdMovimientoProveedor";
        var tercero = c ? "IdCliente" : "IdProveedor";
        var tablaTercero = c ? "Clientes" : "Proveedores";

        // The typed empty literals keep each column's SQL type when the source column is missing.
        var conceptoCol = o.Concepto ? "ISNULL(m.Concepto, N'')" : "CAST(N'' AS NVARCHAR(50))";
        var refCol = o.Referencia ? "ISNULL(m.Referencia, N'')" : "CAST(N'' AS NVARCHAR(100))";
        // A NULL Activo counts as active. Without the flag, every movement is returned.
        var activo = o.Activo ? " AND ISNULL(m.Activo, 1) = 1" : "";
        var joinTercero = o.TablaTercero ? $"LEFT JOIN dbo.{tablaTercero} t ON t.{tercero} = m.{tercero}" : "";
        var nombreCol = o.TablaTercero ? "ISNULL(t.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))";

        // Proveedor trae la forma y la fecha de pago por el pago que lo liquidó.
        var pagoLigado = !c && o.PagoLigado ? "LEFT JOIN dbo.PagosProveedores pp ON pp.IdPagoProveedor = m.IdPagoProveedor" : string.Empty;
        // Clients always get NULL. Suppliers with FormaPago and PagoLigado prefer the movement's
        // own form and fall back to the linked payment's. With PagoLigado but no FormaPago the
        // result is still NULL.
        var formaCol = c || !o.FormaPago ? "CAST(NULL AS INT)"
            : o.PagoLigado ? "COALESCE(m.IdFormaPago, pp.IdFormaPago)" : "m.IdFormaPago";
        // pp only exists when the PagosProveedores join above was emitted, so both use the same
        // condition.
        var fechaPago = !c && o.PagoLigado ? "pp.Fecha" : "CAST(NULL AS DATETIME)";

        // The client-only WHEN branches need Concepto because they test m.Concepto. They are
        // concatenated into one CASE, where the first matching WHEN wins. A Descuento movement
        // listed in both FacturaDescuentoPactado and RebajasCliente therefore reports
        // DescuentoPactado.
        var pactado = c && o.DescuentoPactado && o.Concepto
            ? "WHEN m.Concepto = N'Descuento'\r\n                               AND EXISTS (SELECT 1 FROM dbo.FacturaDescuentoPactado dp WHERE dp.IdMovimientoCliente = m." + llave + ")\r\n                              THEN N'DescuentoPactado'"
            : "";
        var rebaja = c && o.RebajaCliente && o.Concepto
            ? " WHEN m.Concepto IN (N'Descuento', N'Bonificacion')\r\n                               AND EXISTS (SELECT 1 FROM dbo.RebajasCliente rb WHERE rb.IdMovimientoCliente = m." + llave + ")\r\n                              THEN N'RebajaCliente'"
            : "";
        // Applies to both books; ci.Libro is 'C' or 'P' according to the book.
        var iva = o.CargoIva && o.Concepto
            ? " WHEN m.Concepto IN (N'OtrosCargos', N'NotaDebito')\r\n                               AND EXISTS (SELECT 1 FROM dbo.CargosTerceroIva ci WHERE ci.Libro = '" + (c ? "C" : "P") + "' AND ci.IdMovimiento = m." + llave + ")\r\n                              THEN N'CargoIva'"
            : "";
        // La devolución a proveedor con crédito se cruza por la clave de almacén (Folio + CanalCredito),
        // armada con el mismo helper que la escribe.
        var dev = c || !o.DevolucionProveedorCredito || !o.Concepto || !o.Referencia ? ""
            : "dp.Folio = m.Referencia AND ISNULL(m.Referencia, N'') <> N''\r\n                                              AND dp.Concepto = N'DevolucionMercancia'\r\n                                              AND UPPER(LTRIM(RTRIM(dp.CanalCredito))) = N'"
            + CreditoDevolucionProveedor.LetraDe(CanalCreditoProveedor.FormaPago) + "'";
        // dev stays empty unless this is a supplier with DevolucionProveedorCredito, Concepto and
        // Referencia. An empty dev suppresses both this branch and ligaDevolucion.
        var devolucion = dev.Length == 0 ? ""
            : " WHEN m.Concepto IN (N'OtrosCargos', N'OtrosAbonos')\r\n                               AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores dp\r\n                                            WHERE " + dev + ")\r\n                              THEN N'DevolucionProveedor'";
        // For suppliers, pactado and rebaja are always empty, so evento holds at most the IVA and
        // devolution branches.
        var evento = pactado + rebaja + iva + devolucion;
        // Used only in the supplier CASE below. It is not part of evento, so it is absent from the
        // fallback CASE when DocumentoLigado is off.
        var notaGasto = o.NotaGasto
            ? "\r\n                              WHEN m.Concepto IN (N'OtrosCargos', N'OtrosAbonos')\r\n                               AND EXISTS (SELECT 1 FROM dbo.GastosNotasCredito ng\r\n                                            WHERE ng.Folio = m.Referencia AND ISNULL(m.Referencia, N'') <> N'')\r\n                              THEN N'NotaGasto'"
            : "";
        // El documento ligado: en cliente el traspaso de franquicia, en proveedor el gasto.
        var doc = c
            ? "CASE WHEN m.Concepto IN (N'OtrosCargos', N'OtrosAbonos')\r\n" +
              "                               AND EXISTS (SELECT 1 FROM dbo.TraspasosFranquicia tf\r\n" +
              "                                            WHERE tf.Folio = m.Referencia AND ISNULL(m.Referencia, N'') <> N'')\r\n" +
              "                              THEN N'Traspaso' " + evento + " END"
            : "CASE WHEN m.Concepto IN (N'OtrosCargos', N'OtrosAbonos')\r\n" +
              "                               AND EXISTS (SELECT 1 FROM dbo.Gastos g\r\n" +
              "                                            WHERE g.Folio = m.Referencia AND ISNULL(m.Referencia, N'') <> N'')\r\n" +
              "                              THEN N'Gasto'" + notaGasto + iva + devolucion + " END";
        // Without DocumentoLigado, Concepto and Referencia, only the event branches remain, and
        // with none of those the column is a typed NULL. A CASE with no matching WHEN and no ELSE
        // also yields NULL.
        var ligado = o.DocumentoLigado && o.Concepto && o.Referencia
            ? doc : evento.Length > 0 ? $"CASE {evento} END" : "CAST(NULL AS NVARCHAR(20))";

        // Supplier only. Flags an OtrosCargos movement whose matching devolution movement already
        // has a vigente DevolucionProveedor posting.
        var ligaDevolucion = dev.Length > 0 && o.Ligas
            ? "CAST(CASE WHEN m.Concepto = N'OtrosCargos'\r\n                                AND EXISTS (SELECT 1 FROM dbo.MovimientosProveedores dp\r\n                                             WHERE " + dev + "\r\n                                               AND EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd\r\n                                                            WHERE pd.TipoDocumento = N'DevolucionProveedor'\r\n                                                              AND pd.IdDocumento = dp.IdMovimientoProveedor AND pd.Vigente = 1))\r\n                          THEN 1 ELSE 0 END AS BIT)"
            : "";
        // Clients check for a vigente CobroCliente posting on this movement. Suppliers use
        // ligaDevolucion when built, and otherwise the column is a constant 0.
        var yaLigado = c && o.Ligas
            ? "CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd\r\n                                         WHERE pd.TipoDocumento = N'CobroCliente'\r\n                                           AND pd.IdDocumento = m." + llave + " AND pd.Vigente = 1)\r\n                          THEN 1 ELSE 0 END AS BIT)"
            : ligaDevolucion.Length > 0 ? ligaDevolucion : "CAST(0 AS BIT)";

        // Marks a client OtrosCargos tied to a sale paid with a habitacion payment form whose
        // positive tip equals the movement amount. For example, a tip of 50 with Monto 50 gives 1,
        // while Monto 49.99 gives 0.
        var propina = c && o.PropinaHabitacion && o.Concepto && o.DocumentoOrigen
            ? @"CAST(CASE WHEN m.Concepto = N'OtrosCargos' AND m.IdVenta IS NOT NULL
                               AND EXISTS (SELECT 1 FROM dbo.Pagos pg
                                            INNER JOIN dbo.FormasPago fh ON fh.IdFormaPago = pg.IdFormaPago
                                            WHERE pg.IdVenta = m.IdVenta AND ISNULL(fh.EsHabitacion, 0) = 1
                                              AND ISNULL(pg.Propina, 0) > 0 AND ISNULL(pg.Propina, 0) = ISNULL(m.Monto, 0))
                          THEN 1 ELSE 0 END AS BIT)"
            : "CAST(0 AS BIT)";
        var cargo = o.Caja ? "m.IdCaja" : "CAST(NULL AS INT)";
        var tienda = o.Tienda ? "m.IdTienda" : "CAST(NULL AS INT)";
        // The origin document is the sale for clients and the purchase for suppliers, when
        // DocumentoOrigen is set.
        var documento = c && o.DocumentoOrigen ? "m.IdVenta"
            : o.DocumentoOrigen ? "m.IdCompra" : "CAST(NULL AS INT)";

        // Casting Fecha to DATE makes both @desde and @hasta inclusive whole days regardless of
        // time of day. Ordering by the key after Fecha fixes the order of same-timestamp rows.
        return $@"
SELECT m.{llave}          AS IdMov,
       m.{tercero}          AS IdTercero,
       {nombreCol}        AS NombreTercero,
       m.Fecha            AS Fecha,
       {conceptoCol}      AS Concepto,
       m.TipoMovimiento   AS TipoMovimiento,
       ISNULL(m.Monto, 0) AS Monto,
       {refCol}           AS Referencia,
       {formaCol}         AS IdFormaPago,
       {fechaPago}      AS FechaPago,
       {ligado}      AS AsentadoPor,
       {yaLigado}        AS YaLigado,
       {cargo}          AS IdCaja,
       {tienda}        AS IdTienda,
       {documento}       AS IdDocumentoOrigen,
       {propina}       AS EsPropinaHabitacion
  FROM dbo.{tabla} m
  {joinTercero}
  {pagoLigado}
 WHERE CAST(m.Fecha AS DATE) BETWEEN @desde AND @hasta{activo}
 ORDER BY m.Fecha, m.{llave}";
    }

    /// <summary>
    /// Qué columnas y tablas opcionales existen para el libro, para armar <see cref="Movimientos"/>.
    /// </summary>
    public static string Sonda(LibroTercero libro)
    {
        // Client-only probes PH, DP and RB use "1 = 1" for suppliers and so always report 0 there.
        // NG and DV use the same device in reverse for clients. L checks that the movement table
        // itself exists, and P needs all three payment-link columns.
        var c = libro == LibroTercero.Clientes;
        var tabla = c ? "MovimientosClientes" : "MovimientosProveedores";
        var tablaTercero = c ? "Clientes" : "Proveedores";
        return $@"
SELECT CASE WHEN COL_LENGTH('dbo.{tabla}','Concepto')   IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.{tabla}','Referencia') IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.{tabla}','Activo')     IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID('dbo.{tablaTercero}','U')           IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN OBJECT_ID('dbo.{tabla}','U')           IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN COL_LENGTH('dbo.{tabla}','IdFormaPago') IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.{tabla}','IdPagoProveedor') IS NULL
              OR COL_LENGTH('dbo.PagosProveedores','IdFormaPago') IS NULL
              OR COL_LENGTH('dbo.PagosProveedores','Fecha') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN {(c ? "COL_LENGTH('dbo.TraspasosFranquicia','Folio')" : "COL_LENGTH('dbo.Gastos','Folio')")}
                 IS NULL THEN 0 ELSE 1 END AS D,
       CASE WHEN OBJECT_ID('dbo.PolizaDocumentos','U') IS NULL THEN 0 ELSE 1 END AS PD,
       CASE WHEN COL_LENGTH('dbo.{tabla}','IdCaja')   IS NULL THEN 0 ELSE 1 END AS CJ,
       CASE WHEN COL_LENGTH('dbo.{tabla}','IdTienda') IS NULL THEN 0 ELSE 1 END AS TD,
       CASE WHEN COL_LENGTH('dbo.{tabla}','{(c ? "IdVenta" : "IdCompra")}') IS NULL THEN 0 ELSE 1 END AS DO,
       CASE WHEN {(c ? "COL_LENGTH('dbo.Pagos','Propina') IS NULL OR COL_LENGTH('dbo.Pagos','IdVenta') IS NULL OR COL_LENGTH('dbo.Pagos','IdFormaPago') IS NULL OR COL_LENGTH('dbo.FormasPago','EsHabitacion') IS NULL" : "1 = 1")} THEN 0 ELSE 1 END AS PH,
       CASE WHEN {(c ? "OBJECT_ID('dbo.FacturaDescuentoPactado','U') IS NULL" : "1 = 1")} THEN 0 ELSE 1 END AS DP,
       CASE WHEN {(c ? "OBJECT_ID('dbo.RebajasCliente','U') IS NULL" : "1 = 1")} THEN 0 ELSE 1 END AS RB,
       CASE WHEN {(c ? "1 = 1" : "COL_LENGTH('dbo.GastosNotasCredito','Folio') IS NULL")} THEN 0 ELSE 1 END AS NG,
       CASE WHEN OBJECT_ID('dbo.CargosTerceroIva','U') IS NULL THEN 0 ELSE 1 END AS CI,
       CASE WHEN {(c ? "1 = 1" : "COL_LENGTH('dbo.MovimientosProveedores','Folio') IS NULL OR COL_LENGTH('dbo.MovimientosProveedores','CanalCredito') IS NULL")} THEN 0 ELSE 1 END AS DV";
    }
}
