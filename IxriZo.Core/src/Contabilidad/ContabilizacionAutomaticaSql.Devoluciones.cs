namespace IxriZo.Core.Contabilidad;

public static partial class ContabilizacionAutomaticaSql {
    /// <summary>Ligas vigentes de las devoluciones del periodo.</summary>
    public const string LigasVigentesDeDevoluciones = """

SELECT pd.IdDocumento AS IdDocumento, pd.IdPoliza AS IdPoliza
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.movimientos_inventario mi ON mi.id = pd.IdDocumento
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
   AND CAST(mi.fecha AS DATE) BETWEEN @desde AND @hasta
""";

    /// <summary>Asientos vigentes de las devoluciones de la venta @v.</summary>
    public const string DevolucionesAsentadasDeVenta = """

SELECT pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.movimientos_inventario mi ON mi.id = pd.IdDocumento
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
   AND mi.origen_documento = N'Devolucion' AND mi.id_documento = @v
""";

    /// <summary>Piezas devueltas del periodo.</summary>
    public static string DevolucionesPiezas(OpcionesDevoluciones o)
        => PiezasDevueltas(o, "CAST(mi.fecha AS DATE) BETWEEN @desde AND @hasta");

    /// <summary>Piezas devueltas de LAS VENTAS dadas.</summary>
    public static string DevolucionesPiezasDeVentas(OpcionesDevoluciones o, string ventas)
        => PiezasDevueltas(o, "mi.id_documento IN (" + ventas + ")");

    /// <summary>
    /// Returned pieces always come out positive through ABS, whatever sign the kardex stores, and
    /// only entry movement codes count. The filter argument is inserted as raw SQL, so callers must
    /// build it from fixed text or numeric id lists.
    /// </summary>
    private static string PiezasDevueltas(OpcionesDevoluciones o, string filtro) => $"""

SELECT mi.id AS Id, mi.fecha AS Fecha, ISNULL(mi.folio, N'') AS Folio, mi.id_documento AS IdVenta,
       mi.id_articulo AS IdArticulo, {(o.Compuesto ? "mi.id_articulo_compuesto" : "CAST(NULL AS INT)")} AS IdCompuesto,
       ABS(ISNULL(mi.cantidad, 0)) AS Cantidad, mi.id_almacen AS IdAlmacen,
       {(o.CajaKardex ? "mi.id_caja" : "CAST(NULL AS INT)")} AS IdCaja,
       {(o.TiendaKardex ? "mi.id_tienda" : "CAST(NULL AS INT)")} AS IdTienda
  FROM dbo.movimientos_inventario mi
 WHERE mi.origen_documento = N'Devolucion' AND mi.tipo_movimiento IN {TiposEntrada}
   AND {filtro}
 ORDER BY mi.id
""";

    /// <summary>Encabezados de las ventas origen: fecha, tienda y caja ORIGINALES (que suele
    /// diferir de las del kárdex de la devolución). Las marcas indican si el ingreso y el
    /// costo original están en el libro.</summary>
    public static string VentasDevueltas(OpcionesDevoluciones o, string ventas)
        => $"""

SELECT v.IdVenta AS IdVenta, ISNULL(v.Folio, CAST(v.IdVenta AS NVARCHAR(20))) AS Folio, v.Fecha AS Fecha,
       CAST(ISNULL(v.Cancelada, 0) AS BIT) AS Cancelada,
       {(o.VentaTienda ? "v.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       {(o.VentaCaja ? "v.IdCaja" : "CAST(NULL AS INT)")} AS IdCaja,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @ti AND pd.IdDocumento = v.IdVenta AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS IngresoEnLibro,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @tc AND pd.IdDocumento = v.IdVenta AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS CostoEnLibro
  FROM dbo.Ventas v
 WHERE v.IdVenta IN ({ventas})
""";

    /// <summary>Renglones que respaldan el IVA de la devolución: TODOS los de la venta
    /// más la tasa y la exención del artículo (expresiones dadas por el llamador).</summary>
    public static string RenglonesVenta(OpcionesDevoluciones o, string tasaArticulo, string ventas,
        string exentoArticulo = "CAST(0 AS BIT)") => $"""

SELECT d.IdVenta AS IdVenta, d.IdArticulo AS IdArticulo,
       ISNULL(d.Cantidad, 0) AS Cantidad, ISNULL(d.Subtotal, 0) AS Base, ISNULL(d.IVA, 0) AS Iva,
       {(o.IepsVenta ? "ISNULL(d.IEPS, 0)" : "CAST(0 AS DECIMAL(18,2))")} AS Ieps,
       {(o.CostoVenta ? "d.CostoUnitario" : "CAST(NULL AS DECIMAL(18,6))")} AS CostoUnitario,
       {tasaArticulo} AS TasaIvaArticulo,
       {exentoArticulo} AS ExentoArticulo
  FROM dbo.DetalleVentas d
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo
 WHERE d.IdVenta IN ({ventas})
""";

    /// <summary>Componentes vendidos por artículo compuesto de las ventas dadas. Salen
    /// de salidas del kárdex y se agregan en ABS.</summary>
    public static string ComponentesVendidos(string ventas) => $"""

SELECT mi.id_documento AS IdVenta, mi.id_articulo_compuesto AS IdCompuesto, mi.id_articulo AS IdArticulo,
       SUM(ABS(ISNULL(mi.cantidad, 0))) AS Cantidad
  FROM dbo.movimientos_inventario mi
 WHERE mi.origen_documento = N'NotaVenta' AND mi.id_articulo_compuesto IS NOT NULL
   AND mi.tipo_movimiento NOT IN {TiposEntrada} AND mi.id_documento IN ({ventas})
 GROUP BY mi.id_documento, mi.id_articulo_compuesto, mi.id_articulo
""";

    /// <summary>Reintegros en caja de las devoluciones de las ventas dadas.</summary>
    public static string ReintegrosCaja(string ventas) => @"
SELECT mc.id_documento AS IdVenta, mc.fecha AS Fecha, mc.id_forma_pago AS IdFormaPago, ISNULL(mc.monto, 0) AS Monto
  FROM dbo.movimientos_caja mc
 WHERE mc.tipo_movimiento = N'Devuelto' AND mc.origen_documento = N'Devolucion' AND mc.id_documento IN (" + ventas + ")";

    /// <summary>Reintegros a cuenta: abonos con el concepto exacto «Devolucion» de las ventas dadas.</summary>
    public static string ReintegrosCuenta(OpcionesDevoluciones o, string ventas) => $"""

SELECT mc.IdVenta AS IdVenta, mc.Fecha AS Fecha, ISNULL(mc.Monto, 0) AS Monto
  FROM dbo.MovimientosClientes mc
 WHERE mc.TipoMovimiento = N'Abono' AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'{PolizaDevolucionesPlan.Devolucion}'
   {(o.CuentaActivo ? "AND ISNULL(mc.Activo, 1) = 1" : "")} AND mc.IdVenta IN ({ventas})
""";

    /// <summary>Todos los cargos y abonos de cliente de las ventas dadas.</summary>
    public static string LibroDeVentas(OpcionesDevoluciones o, string ventas) => $"""

SELECT mc.IdVenta AS IdVenta, CAST(CASE WHEN mc.TipoMovimiento = N'Cargo' THEN 1 ELSE 0 END AS BIT) AS EsCargo,
       LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) AS Concepto, ISNULL(mc.Monto, 0) AS Monto, mc.Fecha AS Fecha
  FROM dbo.MovimientosClientes mc
 WHERE mc.TipoMovimiento IN (N'Cargo', N'Abono') {(o.CuentaActivo ? "AND ISNULL(mc.Activo, 1) = 1" : "")}
   AND mc.IdVenta IN ({ventas})
""";

    /// <summary>Reintegros a monedero del cliente (recargas) de las ventas dadas.</summary>
    public static string ReintegrosVale(string ventas) => @"
SELECT mm.IdVenta AS IdVenta, mm.Fecha AS Fecha, ISNULL(mm.Importe, 0) AS Monto
  FROM dbo.MovimientosMonedero mm
 WHERE mm.Concepto = N'Recarga' AND mm.IdVenta IN (" + ventas + ")";

    /// <summary>Renglones del kárdex de devolución del periodo SIN ticket de origen, con el
    /// precio y los costos del kárdex cuando la base los tiene.</summary>
    public static string RenglonesSinTicket(OpcionesDevoluciones o)
        => $"""

SELECT mi.id AS Id, mi.fecha AS Fecha, ISNULL(mi.folio, N'') AS Folio, CAST(NULL AS INT) AS IdVenta,
       mi.id_articulo AS IdArticulo, {(o.Compuesto ? "mi.id_articulo_compuesto" : "CAST(NULL AS INT)")} AS IdCompuesto,
       ABS(ISNULL(mi.cantidad, 0)) AS Cantidad, mi.id_almacen AS IdAlmacen,
       {(o.CajaKardex ? "mi.id_caja" : "CAST(NULL AS INT)")} AS IdCaja,
       {(o.TiendaKardex ? "mi.id_tienda" : "CAST(NULL AS INT)")} AS IdTienda,
       {(o.PrecioKardex ? "mi.precio_venta" : "CAST(NULL AS DECIMAL(18,4))")} AS PrecioVenta,
       {(o.CostosKardex ? "mi.CostoPromedioSnap" : "CAST(NULL AS DECIMAL(18,6))")} AS CostoPromedio,
       {(o.CostosKardex ? "mi.CostoUltimoSnap" : "CAST(NULL AS DECIMAL(18,6))")} AS CostoUltimo
  FROM dbo.movimientos_inventario mi
 WHERE mi.origen_documento = N'Devolucion' AND mi.tipo_movimiento IN {TiposEntrada}
   AND (mi.id_documento IS NULL OR mi.id_documento <= 0)
   AND CAST(mi.fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY mi.id
""";

    /// <summary>Reintegros en caja de devoluciones SIN ticket (IdDocumento guarda el id de
    /// la propia devolución).</summary>
    public static string ReintegrosCajaSinTicket(string claves)
        => $"""

SELECT mc.id_documento AS IdDevolucion, mc.fecha AS Fecha, mc.id_forma_pago AS IdFormaPago, ISNULL(mc.monto, 0) AS Monto
  FROM dbo.movimientos_caja mc
 WHERE mc.tipo_movimiento = N'Devuelto' AND mc.origen_documento = N'{PolizaDevolucionesPlan.DevolucionSinTicket}'
   AND mc.id_documento IN ({claves})
""";

    /// <summary>Reintegros a cuenta de devoluciones sin ticket: abono con el concepto
    /// exacto «Devolucion» e IdDevolucion de las devoluciones dadas.</summary>
    public static string ReintegrosCuentaSinTicket(OpcionesDevoluciones o, string claves)
        => $"""

SELECT mc.IdDevolucion AS IdDevolucion, mc.Fecha AS Fecha, ISNULL(mc.Monto, 0) AS Monto
  FROM dbo.MovimientosClientes mc
 WHERE mc.TipoMovimiento = N'Abono' AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'{PolizaDevolucionesPlan.Devolucion}'
   {(o.CuentaActivo ? "AND ISNULL(mc.Activo, 1) = 1" : "")} AND mc.IdDevolucion IN ({claves})
""";

    /// <summary>Reintegros a monedero de devoluciones sin ticket (recarga amarrada por
    /// IdDevolucion).</summary>
    public static string ReintegrosValeSinTicket(string claves)
        => "\r\nSELECT mm.IdDevolucion AS IdDevolucion, mm.Fecha AS Fecha, ISNULL(mm.Importe, 0) AS Monto\r\n  FROM dbo.MovimientosMonedero mm\r\n WHERE mm.Concepto = N'Recarga' AND mm.IdDevolucion IN (" + claves + ")";
}
