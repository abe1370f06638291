namespace IxriZo.Estacionamiento;

/// <summary>Los SQL del panel de Control de estacionamiento (la tabla de boletos y la gráfica de
/// cobrado). Cada boleto sale de <c>dbo.EstBoletos</c>, con tienda, vehículo, entrada, salida,
/// tiempo e importe —de tiempo y de conceptos por separado—, quién lo recibió y quién lo cobró;
/// la gráfica suma el importe de los cobrados ya VENDIDOS, por día, por hora de salida, por
/// cajero o por tarifa, y cuenta los extraviados.</summary>
public static class EstacionamientoConsultaSql
{
    /// <summary>Columnas a las que el servicio le pone el filtro del panel: los boletos se filtran
    /// por su entrada, los cobrados por su salida.</summary>
    public static IxriZo.Consultas.FiltroMovimientosColumnas ColumnasBoletos => new()
    { ColFecha = "b.FechaEntrada", ColTienda = "b.IdTienda", ColCaja = "b.IdCaja", ColCajero = "b.IdUsuarioEntrada" };

    /// <summary>
    /// The collection view has no cash-register column, so no register filter is applied to
    /// charges.
    /// </summary>
    public static IxriZo.Consultas.FiltroMovimientosColumnas ColumnasCobro => new()
    { ColFecha = "b.FechaSalida", ColTienda = "b.IdTienda", ColCajero = "b.IdUsuarioSalida" };

    /// <summary>Los servicios (artículos extra) de un boleto: suma las líneas activas de
    /// <c>dbo.EstBoletoConceptos</c>.</summary>
    private const string ServiciosDelBoleto =
        "ISNULL((SELECT SUM(k.Cantidad * k.PrecioUnitario) FROM dbo.EstBoletoConceptos k WHERE k.IdBoleto = b.IdBoleto AND k.Activo = 1), 0)";

    /// <summary>Los boletos del panel (los más recientes arriba), filtrados.</summary>
    public static string Boletos(string filtro) => $@"
SELECT b.IdBoleto,
       b.Folio,
       CASE WHEN b.FechaSalida IS NULL THEN N'Adentro'
            WHEN b.IdVenta IS NULL     THEN N'Salió sin venta'
            ELSE N'Cobrado' END                           AS Estatus,
       ISNULL(t.Nombre, N'')                              AS Tienda,
       CASE WHEN b.SinPlaca = 1 THEN N'(sin placa)' ELSE b.Placas END AS Placas,
       ISNULL(b.Modelo, N'')                              AS Modelo,
       ISNULL(b.Color, N'')                               AS Color,
       ISNULL(b.TipoVehiculo, N'')                        AS TipoVehiculo,
       b.FechaEntrada,
       b.FechaSalida,
       b.NombreTarifa,
       b.MinutosCobrados,
       b.ImporteTiempo,
       {ServiciosDelBoleto}                               AS ImporteServicios,
       b.ImporteTiempo + {ServiciosDelBoleto}             AS Total,
       b.BoletoExtraviado,
       b.IdVenta,
       ISNULL(ue.Nombre, N'')                             AS Recibio,
       ISNULL(us.Nombre, N'')                             AS Cobro
  FROM dbo.EstBoletos b
  LEFT JOIN dbo.Tiendas  t  ON t.IdTienda   = b.IdTienda
  LEFT JOIN dbo.Usuarios ue ON ue.IdUsuario = b.IdUsuarioEntrada
  LEFT JOIN dbo.Usuarios us ON us.IdUsuario = b.IdUsuarioSalida
 WHERE b.Activo = 1{filtro}
 ORDER BY b.FechaEntrada DESC, b.IdBoleto DESC;";

    /// <summary>Los boletos cobrados ya VENDIDOS agrupados por el eje elegido: el Grupo lo
    /// clasifica la subconsulta (día, hora de salida, cajero o tarifa) y la de afuera suma el
    /// importe (tiempo aparte y conceptos aparte) y cuenta los boletos, los extraviados y el
    /// promedio de minutos.</summary>
    public static string Cobrado(string filtro, EjeCobroEstacionamiento eje)
    {
        // Every branch yields text. The hour is padded to "08:00" and the day uses style 23,
        // yyyy-mm-dd, so ORDER BY Grupo sorts them in chronological order.
        string grupo = eje switch
        {
            EjeCobroEstacionamiento.Hora => "RIGHT(N'0' + CAST(DATEPART(HOUR, b.FechaSalida) AS NVARCHAR(2)), 2) + N':00'",
            EjeCobroEstacionamiento.Cajero => "ISNULL(us.Nombre, N'(sin cajero)')",
            EjeCobroEstacionamiento.Tarifa => "CASE WHEN b.NombreTarifa = N'' THEN N'(sin tarifa)' ELSE b.NombreTarifa END",
            _ => "CONVERT(NVARCHAR(10), CAST(b.FechaSalida AS DATE), 23)",
        };
        return $@"
SELECT g.Grupo,
       COUNT(*)                                           AS Boletos,
       SUM(CASE WHEN g.BoletoExtraviado = 1 THEN 1 ELSE 0 END) AS Extraviados,
       CAST(AVG(CAST(g.MinutosCobrados AS DECIMAL(18,2))) AS DECIMAL(18,1)) AS MinutosPromedio,
       SUM(g.ImporteTiempo)                               AS ImporteTiempo,
       SUM(g.ImporteServicios)                            AS ImporteServicios,
       SUM(g.ImporteTiempo + g.ImporteServicios)          AS Total
  FROM (
        SELECT {grupo} AS Grupo,
               b.BoletoExtraviado, b.MinutosCobrados, b.ImporteTiempo,
               {ServiciosDelBoleto} AS ImporteServicios
          FROM dbo.EstBoletos b
          LEFT JOIN dbo.Usuarios us ON us.IdUsuario = b.IdUsuarioSalida
         WHERE b.Activo = 1 AND b.IdVenta IS NOT NULL AND b.FechaSalida IS NOT NULL{filtro}
       ) g
 GROUP BY g.Grupo
 ORDER BY g.Grupo;";
    }

    /// <summary>El título de la gráfica (el rubro del eje elegido).</summary>
    public static string RotuloEje(EjeCobroEstacionamiento eje) => eje switch
    {
        EjeCobroEstacionamiento.Hora => "Hora de salida",
        EjeCobroEstacionamiento.Cajero => "Cobró",
        EjeCobroEstacionamiento.Tarifa => "Tarifa",
        _ => "Día",
    };
}
