namespace IxriZo.Core.Contabilidad;

public static partial class ContabilizacionAutomaticaSql {
    /// <summary>Banderas de la sonda de notas de crédito.</summary>
    public readonly record struct OpcionesNotasCredito(bool Facturas, bool TipoComprobante, bool IdVenta, bool IdTienda,
        bool FechaTimbrado, bool Cancelada, bool FechaCancelacion, bool Relacion,
        bool ObservacionesCuenta, bool ActivoCuenta, bool ObservacionesKardex)
    {
        /// <summary>Sin la tabla de comprobantes no hay NC que leer.</summary>
        public bool Disponible => Facturas;
    }

    /// <summary>Sonda de las notas de crédito: una columna por bandera de OpcionesNotasCredito.</summary>
    public const string SondaNotasCredito = """

SELECT CASE WHEN OBJECT_ID('dbo.Facturas','U') IS NOT NULL AND COL_LENGTH('dbo.Facturas','UUID') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','Serie') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Total') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','IdCliente') IS NOT NULL
             AND OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL THEN 1 ELSE 0 END AS F,
       CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END AS TC,
       CASE WHEN COL_LENGTH('dbo.Facturas','IdVenta') IS NULL THEN 0 ELSE 1 END AS IV,
       CASE WHEN COL_LENGTH('dbo.Facturas','IdTienda') IS NULL THEN 0 ELSE 1 END AS IT,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaTimbrado') IS NULL THEN 0 ELSE 1 END AS FT,
       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END AS CA,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaCancelacion') IS NULL THEN 0 ELSE 1 END AS FC,
       CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL THEN 1 ELSE 0 END AS RE,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Observaciones') IS NULL THEN 0 ELSE 1 END AS OC,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS AC,
       CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','observaciones') IS NOT NULL THEN 1 ELSE 0 END AS OK
""";

    /// <summary>Documentos con liga vigente del tipo @t.</summary>
    public const string LigasVigentesDeNotas = """

SELECT pd.IdDocumento AS IdDocumento FROM dbo.PolizaDocumentos pd WHERE pd.TipoDocumento = @t AND pd.Vigente = 1
""";

    /// <summary>Filtro de los CFDI de egreso: tipo «E» o, sin tipo, serie que empieza por NC.</summary>
    private static string EsNotaCredito(OpcionesNotasCredito o, string a)
        => o.TipoComprobante
            ? $"({a}.TipoComprobante = 'E' OR (LTRIM(ISNULL({a}.TipoComprobante, '')) = '' AND UPPER(LTRIM(ISNULL({a}.Serie, ''))) LIKE 'NC%'))"
            : "UPPER(LTRIM(ISNULL(" + a + ".Serie, ''))) LIKE 'NC%'";

    /// <summary>Fecha de la nota: la del timbrado si la base la tiene.</summary>
    private static string FechaNota(OpcionesNotasCredito o, string a)
        => o.FechaTimbrado ? $"ISNULL({a}.FechaTimbrado, {a}.Fecha)" : a + ".Fecha";

    /// <summary>
    /// A note counts as cancelled by either its flag or a status that contains "cancel" anywhere;
    /// the LIKE ignores case only if the collation does. Without the Cancelada column, the status
    /// is the only test.
    /// </summary>
    private static string NotaCancelada(OpcionesNotasCredito o, string a)
        => (o.Cancelada ? "ISNULL(" + a + ".Cancelada, 0) = 1 OR " : "") + "ISNULL(" + a + ".Estatus, N'') LIKE N'%cancel%'";

    /// <summary>Notas de crédito timbradas del periodo, con su venta, tienda y factura de
    /// origen cuando la base las tiene.</summary>
    public static string NotasCredito(OpcionesNotasCredito o) => $"""

SELECT f.IdFactura AS IdFactura, ISNULL(f.Serie, N'') AS Serie, CAST(f.Folio AS NVARCHAR(30)) AS Folio, f.IdCliente AS IdCliente,
       {FechaNota(o, "f")} AS Fecha, ABS(ISNULL(f.Total, 0)) AS Total,
       {(o.IdVenta ? "f.IdVenta" : "CAST(NULL AS INT)")} AS IdVenta,
       {(o.IdTienda ? "f.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       CAST(CASE WHEN {NotaCancelada(o, "f")} THEN 1 ELSE 0 END AS BIT) AS Cancelada,
       {(o.Relacion ? "(SELECT MIN(r.IdFacturaOrigen) FROM dbo.RelacionCFDI r WHERE r.IdFacturaRelacionada = f.IdFactura)" : "CAST(NULL AS INT)")} AS IdOrigen
  FROM dbo.Facturas f
 WHERE {EsNotaCredito(o, "f")}
   AND LTRIM(ISNULL(f.UUID, N'')) <> N'' AND f.UUID NOT LIKE N'PEND-%'
   AND CAST({FechaNota(o, "f")} AS DATE) BETWEEN @desde AND @hasta
 ORDER BY {FechaNota(o, "f")}, f.IdFactura
""";

    /// <summary>Abonos a cuenta por consumo de notas de crédito de los clientes dados.</summary>
    public static string AbonosDeNotas(OpcionesNotasCredito o, string clientes) => $"""

SELECT mc.IdCliente AS IdCliente, ISNULL(mc.Monto, 0) AS Monto, mc.Fecha AS Fecha, ISNULL(mc.Observaciones, N'') AS Observaciones
  FROM dbo.MovimientosClientes mc
 WHERE mc.TipoMovimiento = N'Abono' AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'NotaCredito'
   {(o.ActivoCuenta ? "AND ISNULL(mc.Activo, 1) = 1" : "")}
   AND mc.Observaciones LIKE N'Abono por nota de cr_dito #%' AND mc.IdCliente IN ({clientes})
""";

    /// <summary>Entradas de mercancía que una nota de crédito reincorporó al kárdex, de las
    /// ventas dadas.</summary>
    public static string MercanciaDeNotas(OpcionesDevoluciones o, string ventas) => $"""

SELECT mi.id AS Id, mi.id_documento AS IdVenta, mi.id_articulo AS IdArticulo,
       {(o.Compuesto ? "mi.id_articulo_compuesto" : "CAST(NULL AS INT)")} AS IdCompuesto,
       ABS(ISNULL(mi.cantidad, 0)) AS Cantidad, mi.id_almacen AS IdAlmacen, ISNULL(mi.observaciones, N'') AS Observaciones
  FROM dbo.movimientos_inventario mi
 WHERE mi.origen_documento = N'NotaCredito' AND mi.tipo_movimiento IN {TiposEntrada}
   AND mi.observaciones LIKE N'Entrada por nota de cr_dito #%' AND mi.id_documento IN ({ventas})
""";

    /// <summary>Notas canceladas con liga vigente y sin póliza de reversa vigente, con su
    /// asiento de costo si existe.</summary>
    public static string NotasCanceladasPorRevertir(OpcionesNotasCredito o)
        => $"""

SELECT pd.IdDocumento AS IdFactura, ISNULL(pd.Folio, N'') AS Folio, pd.Asiento AS Asiento, pd.Importe AS Importe,
       (SELECT TOP 1 c.Asiento FROM dbo.PolizaDocumentos c
         WHERE c.TipoDocumento = @tc AND c.IdDocumento = pd.IdDocumento AND c.Vigente = 1) AS AsientoCosto,
       {(o.FechaCancelacion ? "f.FechaCancelacion" : "CAST(NULL AS DATETIME)")} AS FechaCancelacion,
       {FechaNota(o, "f")} AS FechaNota, p0.IdTienda AS IdTienda
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Facturas f  ON f.IdFactura = pd.IdDocumento
 INNER JOIN dbo.Polizas  p0 ON p0.IdPoliza = pd.IdPoliza
 WHERE pd.TipoDocumento = @ti AND pd.Vigente = 1 AND ({NotaCancelada(o, "f")})
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = pd.IdDocumento
                      AND {PolizaLibroSql.SinContraAsiento("p")})
""";

    /// <summary>Sonda de las rebajas de cliente.</summary>
    public const string SondaRebajasCliente = """

SELECT CASE WHEN OBJECT_ID(N'dbo.RebajasCliente', N'U') IS NULL THEN 0 ELSE 1 END AS R,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes', 'Activo') IS NULL THEN 0 ELSE 1 END AS A
""";

    /// <summary>
    /// Rebajas de cliente del periodo, con su movimiento de cuenta, la venta y el saldo
    /// pendiente reducido.
    /// </summary>
    public static string RebajasCliente(bool activo) => $"""

SELECT m.IdMovimientoCliente AS IdMov, LTRIM(RTRIM(ISNULL(m.Concepto, N''))) AS Concepto, ISNULL(m.Monto, 0) AS Monto,
       m.Fecha AS Fecha, {(activo ? "CAST(ISNULL(m.Activo, 1) AS BIT)" : "CAST(1 AS BIT)")} AS Activo,
       r.IdVenta AS IdVenta, ISNULL(r.SaldoPendienteReducido, 0) AS Reducido
  FROM dbo.RebajasCliente r
 INNER JOIN dbo.MovimientosClientes m ON m.IdMovimientoCliente = r.IdMovimientoCliente
 WHERE CAST(m.Fecha AS DATE) BETWEEN @desde AND @hasta
 ORDER BY m.Fecha, m.IdMovimientoCliente
""";

    /// <summary>Rebajas inactivas con liga vigente y sin reversa vigente, sin filtrar por rango.</summary>
    public static string RebajasCanceladasPorRevertir
        => @"
SELECT pd.IdDocumento AS IdMov, ISNULL(pd.Folio, N'') AS Folio, pd.Asiento AS Asiento, pd.Importe AS Importe,
       m.Fecha AS Fecha, p0.IdTienda AS IdTienda
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.MovimientosClientes m ON m.IdMovimientoCliente = pd.IdDocumento
 INNER JOIN dbo.Polizas p0 ON p0.IdPoliza = pd.IdPoliza
 WHERE pd.TipoDocumento = @ti AND pd.Vigente = 1 AND ISNULL(m.Activo, 1) = 0
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = pd.IdDocumento
                      AND " + PolizaLibroSql.SinContraAsiento("p") + ")";

    /// <summary>Sonda de la tabla de descuentos pactados.</summary>
    public const string SondaDescuentoPactado = "SELECT CASE WHEN OBJECT_ID(N'dbo.FacturaDescuentoPactado', N'U') IS NULL THEN 0 ELSE 1 END";

    /// <summary>Facturas timbradas del periodo con descuento pactado.</summary>
    public static string DescuentosPactados(OpcionesNotasCredito o)
        => $"""

SELECT f.IdFactura AS IdFactura, ISNULL(f.Serie, N'') AS Serie, CAST(f.Folio AS NVARCHAR(30)) AS Folio,
       {FechaNota(o, "f")} AS Fecha,
       {(o.IdTienda ? "f.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda,
       CAST(CASE WHEN {NotaCancelada(o, "f")} THEN 1 ELSE 0 END AS BIT) AS Cancelada
  FROM dbo.Facturas f
 WHERE EXISTS (SELECT 1 FROM dbo.FacturaDescuentoPactado d WHERE d.IdFactura = f.IdFactura)
   AND LTRIM(ISNULL(f.UUID, N'')) <> N'' AND f.UUID NOT LIKE N'PEND-%'
   AND CAST({FechaNota(o, "f")} AS DATE) BETWEEN @desde AND @hasta
 ORDER BY {FechaNota(o, "f")}, f.IdFactura
""";

    /// <summary>
    /// Renglones de descuento pactado de las facturas dadas. Activo indica si su movimiento
    /// de cuenta existe (y, con la bandera, sigue activo).
    /// </summary>
    public static string RenglonesDescuentoPactado(OpcionesNotasCredito o, string facturas)
        => $"""

SELECT d.IdFactura AS IdFactura, d.IdVenta AS IdVenta, d.TasaIva AS TasaIva, d.Base AS Base, d.Iva AS Iva,
       d.SaldoPendienteReducido AS Reducido,
       CAST(CASE WHEN mc.IdMovimientoCliente IS NOT NULL {(o.ActivoCuenta ? "AND ISNULL(mc.Activo, 1) = 1" : "")} THEN 1 ELSE 0 END AS BIT) AS Activo
  FROM dbo.FacturaDescuentoPactado d
  LEFT JOIN dbo.MovimientosClientes mc ON mc.IdMovimientoCliente = d.IdMovimientoCliente
 WHERE d.IdFactura IN ({facturas})
""";

    /// <summary>
    /// Facturas con descuento pactado canceladas que conservan su liga vigente y aún
    /// no tienen reversa vigente.
    /// </summary>
    public static string DescuentosCanceladosPorRevertir(OpcionesNotasCredito o)
        => $"""

SELECT pd.IdDocumento AS IdFactura, ISNULL(pd.Folio, N'') AS Folio, pd.Asiento AS Asiento, pd.Importe AS Importe,
       {(o.FechaCancelacion ? "f.FechaCancelacion" : "CAST(NULL AS DATETIME)")} AS FechaCancelacion,
       {FechaNota(o, "f")} AS FechaFactura, p0.IdTienda AS IdTienda
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Facturas f  ON f.IdFactura = pd.IdDocumento
 INNER JOIN dbo.Polizas  p0 ON p0.IdPoliza = pd.IdPoliza
 WHERE pd.TipoDocumento = @ti AND pd.Vigente = 1 AND ({NotaCancelada(o, "f")})
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = pd.IdDocumento
                      AND {PolizaLibroSql.SinContraAsiento("p")})
""";

    /// <summary>
    /// Asientos vigentes de las notas de la venta @v que no tienen póliza de cancelación vigente.
    /// </summary>
    public static string NotasAsentadasDeVenta(OpcionesNotasCredito o)
        => o.IdVenta
            ? $"""

SELECT pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Facturas f ON f.IdFactura = pd.IdDocumento
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND f.IdVenta = @v
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = N'Ingresos' AND p.Origen = N'CancelacionNotaCreditoCliente'
                      AND p.IdDocumento = pd.IdDocumento AND {PolizaLibroSql.SinContraAsiento("p")})
"""
            : "";

    /// <summary>Devoluciones de saldo a favor con liga vigente.</summary>
    public const string DevolucionesSaldoEnLibro = """

SELECT pd.IdDocumento AS IdMov
  FROM dbo.PolizaDocumentos pd
 WHERE pd.TipoDocumento = N'DevolucionSaldoCliente' AND pd.Vigente = 1
""";

    /// <summary>Devoluciones de saldo a favor de cliente del periodo (cargos con referencia
    /// de devolución) y sus cancelaciones (abonos con referencia de cancelación).</summary>
    public static string DevolucionesSaldoFavor(OpcionesCobros o)
    {
        // Refund requests are identified by their Referencia text, so without that column there is
        // no way to recognise them and the method returns an empty string.
        if (!o.Disponible || !o.Referencia) return "";
        // The fallbacks below keep the column set fixed regardless of which optional columns
        // exist.
        string forma = o.FormaPago ? "mc.IdFormaPago" : "CAST(NULL AS INT)";
        // A missing store becomes NULL instead of a default store.
        string tienda = o.Tienda ? "mc.IdTienda" : "CAST(NULL AS INT)";
        // A missing register becomes NULL in the same way.
        string caja = o.Caja ? "mc.IdCaja" : "CAST(NULL AS INT)";
        // A client row may be missing without the movement being dropped.
        string cliente = o.TablaClientes ? "LEFT JOIN dbo.Clientes c ON c.IdCliente = mc.IdCliente" : "";
        // Without the Clientes table, the name is a typed empty string.
        string nombre = o.TablaClientes ? "ISNULL(c.Nombre, N'')" : "CAST(N'' AS NVARCHAR(200))";
        // The active filter applies to both the charges and their cancelling credits.
        string filtroAbonos = o.Activo ? " AND ISNULL(mc.Activo, 1) = 1" : "";

        // One query returns the refunds and their cancellations together. Ya checks both document
        // types, so each kind is taken as covered by a link of either type.
        return $"""

SELECT mc.IdMovimientoCliente AS IdMov,
       mc.IdCliente            AS IdCliente,
       {nombre}                AS Cliente,
       mc.Fecha                AS Fecha,
       LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) AS Concepto,
       ISNULL(mc.Monto, 0)     AS Monto,
       {forma}                 AS IdFormaPago,
       LTRIM(RTRIM(ISNULL(mc.Referencia, N''))) AS Referencia,
       {tienda}                AS IdTienda,
       {caja}                  AS IdCaja,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento IN (N'{PolizaDocumentoPlan.DevolucionSaldoCliente}',
                                                          N'{PolizaDocumentoPlan.CancelacionDevolucionSaldo}')
                                 AND pd.IdDocumento = mc.IdMovimientoCliente AND pd.Vigente = 1)
                 THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.MovimientosClientes mc
  {cliente}
 WHERE CAST(mc.Fecha AS DATE) BETWEEN @desde AND @hasta{filtroAbonos}
   AND ((LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'{PolizaDevolucionesPlan.OtrosCargos}'
         AND LTRIM(RTRIM(ISNULL(mc.Referencia, N''))) IN (N'DEVOLUCION SALDO A FAVOR',
                                                        N'DEVOLUCION SALDO A FAVOR (FUERA DE CAJA)'))
     OR (LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) = N'{PolizaDevolucionesPlan.OtrosAbonos}'
         AND LTRIM(ISNULL(mc.Referencia, N'')) LIKE N'CANCELA DEVOLUCION SALDO%'))
 ORDER BY mc.Fecha, mc.IdMovimientoCliente
""";
    }
}
