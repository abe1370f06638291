namespace IxriZo.Restaurante;

/// <summary>SQL del reporte del mesero armado según el esquema de la base.</summary>
internal static class ReporteMeseroSql
{
    /// <summary>
    /// Pagos de las cuentas cerradas con su propina (IdVenta, IdFormaPago, Forma, IdTienda,
    /// IdMesero, Monto, Propina y, si la base la tiene, PorForma), con los filtros de la barra
    /// (<paramref name="where"/> empieza con « AND ») y solo ventas vivas.
    /// </summary>
    internal static string PropinasGrid(EsquemaReporteMesero esquema, string where)
    {
        string tienda = esquema.HayTienda ? "ISNULL(mc.IdTienda, 0)" : "0";
        string porForma = esquema.HayPropinaPorForma ? ", ISNULL(p.PropinaPorForma, 0) AS PorForma" : "";
        string liga = esquema.LigaPorComanda
            ? "(mc.IdVenta = p.IdVenta OR (mc.IdVenta IS NULL AND EXISTS (SELECT 1 FROM dbo.Ventas vl WHERE vl.IdVenta = p.IdVenta AND vl.IdComanda = mc.IdComanda)))"
            : "mc.IdVenta = p.IdVenta";
        string tipo = esquema.HayTipoPago ? " AND ISNULL(p.Tipo, 'Pago') = 'Pago'" : "";
        return $@"SELECT p.IdVenta, p.IdFormaPago, ISNULL(fp.Nombre, '') AS Forma, {tienda} AS IdTienda,
       ISNULL(mc.IdMesero, 0) AS IdMesero, ISNULL(p.{esquema.ColMonto}, 0) AS Monto, ISNULL(p.Propina, 0) AS Propina{porForma}
FROM dbo.Pagos p
INNER JOIN dbo.MaestroComandas mc ON {liga}
LEFT JOIN dbo.FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
WHERE 1 = 1{where}{ReportesRestauranteFrm.CondicionVentaViva(esquema.LigaPorComanda, esquema.HayCancelada)}{tipo}";
    }

    /// <summary>La comisión devengada al mesero @m por sus ventas; cada venta va como parámetro (@v0, @v1…) de <paramref name="cmd"/>.</summary>
    internal static string Comision(Microsoft.Data.SqlClient.SqlCommand cmd, IEnumerable<int> ventas)
        => "SELECT SUM(Importe) FROM dbo.ComisionesDevengadas WHERE Activo = 1 AND IdMesero = @m AND OrigenDocumento = N'Venta' AND IdDocumento IN ("
           + string.Join(",", ventas.Distinct().Select((id, i) => { cmd.Parameters.AddWithValue("@v" + i, id); return "@v" + i; })) + ")";
}
