namespace IxriZo.Core.Contabilidad;

public static partial class ContabilizacionAutomaticaSql {
    /// <summary>Sonda de puntos: la tienda y la caja salen de la venta.</summary>
    public const string SondaPuntos = """

SELECT CASE WHEN OBJECT_ID('dbo.PuntosClientes','U') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','IdPuntoCliente') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','IdVenta') IS NOT NULL
             AND COL_LENGTH('dbo.PuntosClientes','Referencia') IS NOT NULL THEN 1 ELSE 0 END AS PC,
       CASE WHEN COL_LENGTH('dbo.PuntosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdTienda') IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END AS C
""";

    /// <summary>Indica si hubo movimientos de puntos en el ejercicio (1 de enero de @anio hasta @hasta).</summary>
    public const string HayPuntosEnEjercicio = """

SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.PuntosClientes
                          WHERE Fecha >= DATEFROMPARTS(@anio, 1, 1) AND CAST(Fecha AS DATE) <= @hasta) THEN 1 ELSE 0 END
""";

    /// <summary>
    /// Sonda de cortes de caja: una columna por bandera de OpcionesCortes, con su mismo nombre.
    /// </summary>
    public const string SondaCortes = """

SELECT CASE WHEN OBJECT_ID('dbo.CorteCaja','U') IS NOT NULL AND OBJECT_ID('dbo.movimientos_caja','U') IS NOT NULL
             AND COL_LENGTH('dbo.CorteCaja','EfectivoReal') IS NOT NULL AND COL_LENGTH('dbo.CorteCaja','EfectivoEsperado') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','apertura_id') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','origen_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_caja','id_forma_pago') IS NOT NULL THEN 1 ELSE 0 END AS Disponible,
       CASE WHEN COL_LENGTH('dbo.CorteCaja','FechaCierreReal') IS NULL THEN 0 ELSE 1 END AS FechaCierreReal,
       CASE WHEN COL_LENGTH('dbo.CorteCaja','RequiereArqueo') IS NULL THEN 0 ELSE 1 END AS RequiereArqueo,
       CASE WHEN COL_LENGTH('dbo.CorteCaja','IdFormaPagoFondo') IS NULL THEN 0 ELSE 1 END AS FormaFondo,
       CASE WHEN COL_LENGTH('dbo.CorteCaja','Folio') IS NULL THEN 0 ELSE 1 END AS Folio,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','id_repartidor') IS NULL THEN 0 ELSE 1 END AS Repartidor,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','es_cobranza') IS NULL THEN 0 ELSE 1 END AS EsCobranza,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','es_anticipo') IS NULL THEN 0 ELSE 1 END AS EsAnticipo,
       CASE WHEN COL_LENGTH('dbo.movimientos_caja','es_monedero') IS NULL THEN 0 ELSE 1 END AS EsMonedero,
       CASE WHEN COL_LENGTH('dbo.Gastos','IdMovimientoCaja') IS NULL THEN 0 ELSE 1 END AS GastoLiga,
       CASE WHEN OBJECT_ID('dbo.TraspasosCaja','U') IS NULL OR COL_LENGTH('dbo.movimientos_caja','id_documento') IS NULL
                 OR OBJECT_ID('dbo.PolizaDocumentos','U') IS NULL THEN 0 ELSE 1 END AS Traspasos,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL
                 OR COL_LENGTH('dbo.movimientos_caja','id_documento') IS NULL
                 OR OBJECT_ID('dbo.PolizaDocumentos','U') IS NULL THEN 0 ELSE 1 END AS DevolucionProveedor
""";

    /// <summary>Sonda de la tabla de traspasos de caja.</summary>
    public const string SondaTraspasosCaja = "SELECT CASE WHEN OBJECT_ID('dbo.TraspasosCaja','U') IS NULL THEN 0 ELSE 1 END";

    /// <summary>Traspasos de caja con el estatus @e resueltos en el periodo.</summary>
    public const string TraspasosAceptados = """

SELECT t.IdTraspasoCaja AS Id, t.Folio AS Folio, t.FechaResolucion AS Fecha,
       t.IdCajaOrigen AS IdCajaOrigen, t.IdTiendaOrigen AS IdTiendaOrigen, t.IdCajaDestino AS IdCajaDestino, t.IdTiendaDestino AS IdTiendaDestino,
       t.IdFormaPago AS IdFormaPago, t.Monto AS Monto,
       CAST(CASE WHEN EXISTS (SELECT 1 FROM dbo.PolizaDocumentos pd
                               WHERE pd.TipoDocumento = @t AND pd.IdDocumento = t.IdTraspasoCaja AND pd.Vigente = 1) THEN 1 ELSE 0 END AS BIT) AS Ya
  FROM dbo.TraspasosCaja t
 WHERE t.Estatus = @e AND t.FechaResolucion IS NOT NULL AND CAST(t.FechaResolucion AS DATE) BETWEEN @desde AND @hasta
 ORDER BY t.FechaResolucion, t.IdTraspasoCaja
""";

    /// <summary>Traspasos entre cajas de distinta tienda con el estatus @e, resueltos desde
    /// @desde (y antes de @hasta si se da), todavía sin liga propia, cuyo corte de origen o
    /// destino ya tiene liga vigente.</summary>
    public const string TraspasosSinPolizaConCorte = """

SELECT t.IdTraspasoCaja AS Id, t.Folio AS Folio, t.FechaResolucion AS Fecha, t.IdFormaPago AS IdFormaPago,
       t.IdTiendaOrigen AS IdTiendaOrigen, t.IdTiendaDestino AS IdTiendaDestino,
       c.IdCorteCaja AS IdCorte, ISNULL(c.Folio, N'') AS FolioCorte, pd.IdPoliza AS IdPoliza
  FROM dbo.TraspasosCaja t
  JOIN dbo.CorteCaja c ON c.IdCorteCaja IN (t.IdTurnoOrigen, t.IdTurnoDestino)
  JOIN dbo.PolizaDocumentos pd ON pd.TipoDocumento = @tc AND pd.IdDocumento = c.IdCorteCaja AND pd.Vigente = 1
 WHERE t.Estatus = @e AND t.FechaResolucion IS NOT NULL
   AND CAST(t.FechaResolucion AS DATE) >= @desde
   AND (@hasta IS NULL OR CAST(t.FechaResolucion AS DATE) < @hasta)
   AND t.IdTiendaOrigen <> t.IdTiendaDestino
   AND NOT EXISTS (SELECT 1 FROM dbo.PolizaDocumentos px
                    WHERE px.TipoDocumento = @tt AND px.IdDocumento = t.IdTraspasoCaja AND px.Vigente = 1)
 ORDER BY t.FechaResolucion, t.IdTraspasoCaja, c.IdCorteCaja
""";

    /// <summary>Sonda de las tablas de traspasos de caja y de ligas.</summary>
    public const string SondaTraspasosSinPolizaConCorte = "SELECT CASE WHEN OBJECT_ID('dbo.TraspasosCaja','U') IS NULL OR OBJECT_ID('dbo.PolizaDocumentos','U') IS NULL THEN 0 ELSE 1 END";
}
