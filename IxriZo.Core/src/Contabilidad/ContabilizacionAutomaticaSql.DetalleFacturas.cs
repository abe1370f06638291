namespace IxriZo.Core.Contabilidad;

public static partial class ContabilizacionAutomaticaSql {
    /// <summary>Salidas de kárdex de las facturas directas dadas, con tienda del almacén y
    /// costos congelados cuando la base los tiene.</summary>
    public static string KardexDeFacturas(OpcionesFacturasDirectas o, string facturas)
    {
        // Only exits with code 'F' tagged FacturaDirecta are read; an empty string means there is
        // no kardex.
        if (!o.Kardex) return "";
        // Quantities are returned as ABS, so exits read as positive amounts.
        return $"""

SELECT mi.id_documento AS IdFactura, mi.id_articulo AS IdArticulo, mi.id_almacen AS IdAlmacen,
       {(o.KardexTiendaAlmacen ? "al.IdTienda" : "CAST(NULL AS INT)")} AS IdTienda, ABS(ISNULL(mi.cantidad, 0)) AS Cantidad,
       {(o.KardexCostos ? "mi.CostoPromedioSnap" : "CAST(NULL AS DECIMAL(18,6))")} AS CostoPromedio,
       {(o.KardexCostos ? "mi.CostoUltimoSnap" : "CAST(NULL AS DECIMAL(18,6))")} AS CostoUltimo
  FROM dbo.movimientos_inventario mi{(o.KardexTiendaAlmacen ? "\r\n  LEFT JOIN dbo.Almacenes al ON al.IdAlmacen = mi.id_almacen" : "")}
 WHERE mi.origen_documento = N'FacturaDirecta' AND mi.tipo_movimiento = 'F' AND mi.id_documento IN ({facturas})
""";
    }

    /// <summary>Mercancía reincorporada por nota de crédito de las facturas dadas.</summary>
    public static string MercanciaDeNotasDeFacturas(OpcionesFacturasDirectas o, string facturas)
        => o.Kardex ? $"""

SELECT mi.id_documento AS IdFactura, mi.id_articulo AS IdArticulo, ABS(ISNULL(mi.cantidad, 0)) AS Cantidad, mi.id_almacen AS IdAlmacen,
       ISNULL(mi.observaciones, N'') AS Observaciones
  FROM dbo.movimientos_inventario mi
 WHERE mi.origen_documento = N'NotaCredito' AND mi.tipo_movimiento IN {TiposEntrada}
   AND mi.observaciones LIKE N'Entrada por nota de cr_dito #%' AND mi.id_documento IN ({facturas})
""" : "";

    /// <summary>Facturas directas de origen de las notas, con su asiento vigente de ingreso
    /// y si tienen liga de costo.</summary>
    public static string FacturasOrigenDeNotas(OpcionesFacturasDirectas o, string facturas) => o.Disponible ? $"""

SELECT f.IdFactura AS IdFactura, ISNULL(f.Serie, N'') + CAST(f.Folio AS NVARCHAR(30)) AS Folio, f.Fecha AS Fecha,
       CAST(CASE WHEN {FacturaCancelada(o, "f")} THEN 1 ELSE 0 END AS BIT) AS Cancelada,
       (SELECT TOP 1 pd.Asiento FROM dbo.PolizaDocumentos pd
         WHERE pd.TipoDocumento = @ti AND pd.IdDocumento = f.IdFactura AND pd.Vigente = 1) AS Asiento,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @tc AND pd.IdDocumento = f.IdFactura AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS ConCosto
  FROM dbo.Facturas f
 WHERE f.IdFactura IN ({facturas}) AND {EsFacturaDirecta(o, "f")}
""" : "";

    /// <summary>Abonos a cuenta (complemento de pago o nota de crédito) que refieren una
    /// factura, de los clientes dados.</summary>
    public static string AbonosDeFacturas(OpcionesNotasCredito o, string clientes) => o.ObservacionesCuenta ? $"""

SELECT mc.IdCliente AS IdCliente, ISNULL(mc.Monto, 0) AS Monto, mc.Fecha AS Fecha, ISNULL(mc.Observaciones, N'') AS Observaciones
  FROM dbo.MovimientosClientes mc
 WHERE mc.TipoMovimiento = N'Abono' AND LTRIM(RTRIM(ISNULL(mc.Concepto, N''))) IN (N'ComplementoPago', N'NotaCredito')
   {(o.ActivoCuenta ? "AND ISNULL(mc.Activo, 1) = 1" : "")}
   AND mc.Observaciones LIKE N'%(factura %' AND mc.IdCliente IN ({clientes})
""" : "";

    /// <summary>Facturas directas canceladas con liga vigente y sin reversa vigente.</summary>
    public static string FacturasDirectasCanceladasPorRevertir(OpcionesFacturasDirectas o)
        => o.Disponible ? $"""

SELECT pd.IdDocumento AS IdFactura, ISNULL(pd.Folio, N'') AS Folio, pd.Asiento AS Asiento, pd.Importe AS Importe,
       (SELECT TOP 1 c.Asiento FROM dbo.PolizaDocumentos c
         WHERE c.TipoDocumento = @tc AND c.IdDocumento = pd.IdDocumento AND c.Vigente = 1) AS AsientoCosto,
       {(o.FechaCancelacion ? "f.FechaCancelacion" : "CAST(NULL AS DATETIME)")} AS FechaCancelacion,
       f.Fecha AS FechaFactura, p0.IdTienda AS IdTienda
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.Facturas f  ON f.IdFactura = pd.IdDocumento
 INNER JOIN dbo.Polizas  p0 ON p0.IdPoliza = pd.IdPoliza
 WHERE pd.TipoDocumento = @ti AND pd.Vigente = 1 AND ({FacturaCancelada(o, "f")})
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento = pd.IdDocumento
                      AND {PolizaLibroSql.SinContraAsiento("p")})
""" : "";

    /// <summary>Asientos vigentes de las notas relacionadas con la factura @f que no tienen
    /// póliza de cancelación vigente.</summary>
    public static string NotasAsentadasDeFactura(OpcionesFacturasDirectas o)
        => o.Relacion ? $"""

SELECT pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 WHERE pd.TipoDocumento IN (@tn, @tnc) AND pd.Vigente = 1
   AND EXISTS (SELECT 1 FROM dbo.RelacionCFDI r WHERE r.IdFacturaRelacionada = pd.IdDocumento AND r.IdFacturaOrigen = @f)
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas p
                    WHERE p.Modulo = N'Ingresos' AND p.Origen = N'CancelacionNotaCreditoCliente'
                      AND p.IdDocumento = pd.IdDocumento AND {PolizaLibroSql.SinContraAsiento("p")})
""" : "";

    /// <summary>Datos de las facturas directas dadas.</summary>
    public static string FacturasDirectasPorId(OpcionesFacturasDirectas o, string facturas)
        => o.Disponible ? $"""

SELECT f.IdFactura AS IdFactura, ISNULL(f.Serie, N'') AS Serie, CAST(f.Folio AS NVARCHAR(30)) AS Folio, f.Fecha AS Fecha,
       CAST(CASE WHEN {FacturaCancelada(o, "f")} THEN 1 ELSE 0 END AS BIT) AS Cancelada
  FROM dbo.Facturas f
 WHERE f.IdFactura IN ({facturas}) AND {EsFacturaDirecta(o, "f")}
""" : "";

    /// <summary>Asientos vigentes del tipo @t de las facturas dadas.</summary>
    public static string InstantaneasDeFacturas(string facturas)
        => $"""

SELECT pd.IdDocumento AS IdFactura, pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 WHERE pd.TipoDocumento = @t AND pd.Vigente = 1 AND pd.IdDocumento IN ({facturas})
""";

    /// <summary>
    /// Complementos de pago con liga vigente que refieren una factura en Observaciones.
    /// </summary>
    public static string CobrosAsentadosDeFacturas(OpcionesCobros o) => o.Observaciones ? $"""

SELECT ISNULL(x.Observaciones, N'') AS Observaciones, ISNULL(x.Monto, 0) AS Monto, pd.Asiento AS Asiento
  FROM dbo.PolizaDocumentos pd
 INNER JOIN dbo.MovimientosClientes x ON x.IdMovimientoCliente = pd.IdDocumento
 WHERE pd.TipoDocumento = N'{PolizaDocumentoPlan.CobroCliente}' AND pd.Vigente = 1
   {(o.Venta ? "AND x.IdVenta IS NULL" : "")}
   AND LTRIM(RTRIM(ISNULL(x.Concepto, N''))) = N'ComplementoPago'
   AND x.Observaciones LIKE N'%(factura %'
""" : "";
}
