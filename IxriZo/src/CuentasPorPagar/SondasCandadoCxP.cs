using Microsoft.Data.SqlClient;
using static IxriZo.Consultas.ReporteFiltros;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Sondas de existencia del cálculo de escritorio de CxP: revisan qué tablas,
/// columnas y dependencias de vistas tiene la base de datos conectada.
/// </summary>
internal static class SondasCandadoCxP
{
    /// <summary>
    /// El libro <c>MovimientosProveedores</c> lleva la columna
    /// <c>IdPagoProveedor</c>, de modo que el reporte puede enlazar el pago
    /// con su compra.
    /// </summary>
    public static bool LibroLigaPago(SqlConnection cnn) =>
        TablaExiste(cnn, "MovimientosProveedores")
        && ColExiste(cnn, "MovimientosProveedores", "IdPagoProveedor");

    /// <summary>
    /// Si el libro <c>MovimientosProveedores</c> trae el concepto del
    /// movimiento o hace falta armarlo en el reporte.
    /// </summary>
    public static bool LibroTraeConcepto(SqlConnection cnn) =>
        TablaExiste(cnn, "MovimientosProveedores")
        && ColExiste(cnn, "MovimientosProveedores", "Concepto");

    /// <summary>
    /// Si la vista indicada lee el libro mayor <c>MovimientosProveedores</c>.
    /// </summary>
    public static bool VistaLeeLibro(SqlConnection cnn, string vista)
    {
        // OBJECT_ID gives NULL for a view that does not exist, so no row matches and the probe
        // returns 0 instead of failing. Only references stored in the view's definition are found.
        const string sql = @"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM sys.sql_expression_dependencies d
                    WHERE d.referencing_id = OBJECT_ID(@vista)
                      AND d.referenced_entity_name = N'MovimientosProveedores') THEN 1 ELSE 0 END";
        using var cmd = new SqlCommand(sql, cnn);
        // The dbo schema is added here, so callers pass the bare view name without a schema.
        cmd.Parameters.AddWithValue("@vista", "dbo." + vista);
        // CASE always yields one row of 0 or 1, so the null fallback is only a guard.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
