using Dapper;
using IxriZo.Core.Inventario;
using IxriZo.Core.Estadisticas;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using IxriZo.Inventario;
using System.Data.Common;

namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// Consultas SQL de la página de ESTADÍSTICAS BI POR FECHA: costo y venta de cada renglón y
/// devoluciones por cliente, que se insertan en el SQL del reporte mediante marcadores.
/// </summary>
internal static class BiSql
{
    // ── Detección de columnas de DetalleVentas ───────────────────────────────

    private static bool? _tieneCosto;
    private static bool? _tieneSnapshot;

    /// <summary>
    /// ¿DetalleVentas guarda el COSTO al que se vendió ese renglón?
    ///
    /// Es la diferencia entre una utilidad fija al momento de la venta y una que cambia con el
    /// costo actual del catálogo. El resultado se detecta una vez y se guarda.
    /// </summary>
    private static bool TieneCostoLinea()
    {
        // The result is cached in a static field for the whole process. If the probe fails, false
        // is returned without caching, so it gets probed again on the next call.
        if ( _tieneCosto.HasValue ) return _tieneCosto.Value;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT COL_LENGTH('dbo.DetalleVentas','CostoUnitario')", cnn );
            object? r = cmd.ExecuteScalar();
            // COL_LENGTH returns NULL when the column does not exist, and ADO.NET hands that back
            // as DBNull.
            _tieneCosto = r != null && r != DBNull.Value;
        }
        catch { return false; }
        return _tieneCosto.Value;
    }

    /// <summary>
    /// ¿DetalleVentas guarda también los costos (PEPS, promedio, último) del momento de la venta?
    /// </summary>
    private static bool TieneSnapshot()
    {
        if ( _tieneSnapshot.HasValue ) return _tieneSnapshot.Value;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT COL_LENGTH('dbo.DetalleVentas','CostoPepsSnap')", cnn );
            object? r = cmd.ExecuteScalar();
            _tieneSnapshot = r != null && r != DBNull.Value;
        }
        catch { return false; }
        return _tieneSnapshot.Value;
    }

    /// <summary>
    /// Costo de la línea: AL QUE SE VENDIÓ, no al de hoy.
    ///
    /// Con snapshot se elige primero el del método de costeo actual, luego los otros dos, luego
    /// DetalleVentas.CostoUnitario. Sin snapshot se usa DetalleVentas.CostoUnitario. El catálogo
    /// queda como último recurso.
    /// </summary>
    private static string ExprCostoLinea()
    {
        if ( !TieneCostoLinea() ) return "a.Costo";
        if ( !TieneSnapshot() ) return "ISNULL(dv.CostoUnitario, a.Costo)";

        // The first choice is the snapshot of the current costing method. For PEPS and Último the
        // average comes next; for the default method the last cost comes next.
        var (unoDelModo, otroDelPromedio, restoDelUltimo) = IxriZo.Inventario.CosteoService.MetodoActual() switch
        {
            IxriZo.Core.Inventario.MetodoCosteo.Peps      => ("CostoPepsSnap",     "CostoPromedioSnap", "CostoUltimoSnap"),
            IxriZo.Core.Inventario.MetodoCosteo.Ultimo    => ("CostoUltimoSnap",   "CostoPromedioSnap", "CostoPepsSnap"),
            _                                              => ("CostoPromedioSnap", "CostoUltimoSnap",   "CostoPepsSnap"),
        };

        // NULLIF(…,0) trata el cero como "sin dato" para que el COALESCE pase al siguiente costo.
        return $"COALESCE(NULLIF(dv.{unoDelModo},0), NULLIF(dv.{otroDelPromedio},0), NULLIF(dv.{restoDelUltimo},0), NULLIF(dv.CostoUnitario,0), a.Costo)";
    }

    private static bool? _tieneTotalLinea;
    private static bool? _tieneIvaLinea;

    /// <summary>
    /// ¿Una columna de DetalleVentas existe? Se consulta una vez y se guarda en <paramref name="cache"/>.
    /// </summary>
    private static bool Columna( ref bool? cache, string columna )
    {
        if ( cache.HasValue ) return cache.Value;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand( "SELECT COL_LENGTH('dbo.DetalleVentas', @c)", cnn );
            cmd.Parameters.AddWithValue( "@c", columna );
            object? r = cmd.ExecuteScalar();
            // The column name goes in as a parameter, not concatenated. Each column needs its own
            // cache field, because the ref points to that field.
            cache = r != null && r != DBNull.Value;
        }
        catch { return false; }
        return cache.Value;
    }

    /// <summary>
    /// Monto de la línea SIN IVA. Usa el Total guardado del renglón si existe; si no,
    /// Cantidad × PrecioUnitario.
    /// </summary>
    internal static string ExprVentaLinea()
    {
        // A NULL Total falls back to quantity × price, and a NULL quantity or price counts as 0.
        string total = Columna( ref _tieneTotalLinea, "Total" )
            ? "ISNULL(dv.Total, ISNULL(dv.Cantidad,0) * ISNULL(dv.PrecioUnitario,0))"
            : "ISNULL(dv.Cantidad,0) * ISNULL(dv.PrecioUnitario,0)";
        // The stored VAT is subtracted from the total, so the line amount is taken without VAT.
        return Columna( ref _tieneIvaLinea, "IVA" )
            ? $"({total} - ISNULL(dv.IVA,0))"
            : $"({total})";
    }

    // ── DEVOLUCIONES ──────────────────────────────────────────────────────────
    //
    // Devoluciones por cliente, leídas de movimientos_inventario (tipo 'D', origen 'Devolucion').
    private static bool? _tieneMovInv;

    private static bool TieneMovimientosInventario()
    {
        if ( _tieneMovInv.HasValue ) return _tieneMovInv.Value;
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // Estas columnas no están en todas las instalaciones; sin ellas el SELECT falla.
            // Se detectan UNA sola vez y se guarda el resultado.
            using var cmd = new SqlCommand( @"
SELECT CASE WHEN COL_LENGTH('dbo.movimientos_inventario','tipo_movimiento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','id_articulo') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','cantidad') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','fecha') IS NOT NULL THEN 1 ELSE 0 END", cnn );
            // All six columns have to exist; if even one is missing, the devolution query is not
            // built.
            _tieneMovInv = Convert.ToInt32( cmd.ExecuteScalar() ) == 1;
        }
        catch { return false; }
        return _tieneMovInv.Value;
    }

    internal static string DevolucionesPorCliente()
    {
        // When there is no source, this returns a query with the same shape and no rows, so the
        // report's JOIN still compiles.
        if ( !TieneMovimientosInventario() )
            return "SELECT CAST(NULL AS INT) AS IdCliente, CAST(NULL AS decimal(18,2)) AS Devuelto, CAST(NULL AS decimal(18,2)) AS CostoDev WHERE 1 = 0";
        // {VENTALINEA} and {COSTOLINEA} stay as markers here. Con replaces them only after
        // inserting this text, so the order of the Replace calls is what resolves them.
        return @"
    SELECT v.IdCliente,
           CAST(SUM({VENTALINEA} * " + DevolucionRenglonSql.Factor( "md", "tkd" ) + @") AS decimal(18,2))      AS Devuelto,
           CAST(SUM(" + DevolucionRenglonSql.Cantidad( "dv", "md", "tkd", "Cantidad" ) + @" * {COSTOLINEA}) AS decimal(18,2)) AS CostoDev
    FROM dbo.movimientos_inventario md
    JOIN dbo.Ventas v         ON v.IdVenta = md.id_documento
    JOIN dbo.DetalleVentas dv ON dv.IdVenta = md.id_documento AND dv.IdArticulo = md.id_articulo
    JOIN dbo.Articulos a      ON a.IdArticulo = dv.IdArticulo
    " + DevolucionRenglonSql.Apply( "md", "tkd", "dbo.DetalleVentas", "IdVenta", "IdArticulo", "Cantidad" ) + @"
    WHERE md.tipo_movimiento = 'D' AND ISNULL(md.origen_documento,'') = 'Devolucion'
      AND md.fecha >= @FechaInicio AND md.fecha < @FechaFin
      AND (@IdTienda IS NULL OR v.IdTienda = @IdTienda) AND ISNULL(v.IdCliente,0) > 0
    GROUP BY v.IdCliente";
    }

    // ── Sustitución de marcadores ────────────────────────────────────────────

    /// <summary>
    /// Sustituye en el SQL los marcadores {DEVCLIENTE}, {COSTOLINEA} y {VENTALINEA}.
    /// </summary>
    public static string Con( string sql ) => sql
            .Replace( "{DEVCLIENTE}", DevolucionesPorCliente() )
            .Replace( "{COSTOLINEA}", ExprCostoLinea() )
            .Replace( "{VENTALINEA}", ExprVentaLinea() );
}
