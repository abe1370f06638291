/*
 * Adds an empty-string DEFAULT to dbo.MovimientosCaja.TipoMovimiento when that column has no
 * default. It opens its own connection, and any error is swallowed.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Asegura que dbo.MovimientosCaja tenga el DEFAULT correcto en TipoMovimiento.
    /// </summary>
    internal static class MovimientosCajaSchemaHelper
    {
        /// <summary>
        /// The T-SQL does nothing if the table or column is missing, or if the column already has a
        /// default of any value. This makes repeated calls harmless.
        /// </summary>
        public static void AsegurarTipoMovimientoNoNulo()
        {
            try
            {
                using var cnn = Helpers.SqlConnectionFactory.OpenNew("AsegurarTipoMovimientoNoNulo");

                // Si la columna no tiene DEFAULT, se le agrega DEFAULT('')
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.MovimientosCaja', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.MovimientosCaja', 'TipoMovimiento') IS NOT NULL
   AND NOT EXISTS (
        SELECT 1
        FROM sys.default_constraints dc
        INNER JOIN sys.columns c
            ON c.object_id = dc.parent_object_id
           AND c.column_id = dc.parent_column_id
        WHERE dc.parent_object_id = OBJECT_ID('dbo.MovimientosCaja')
          AND c.name = 'TipoMovimiento'
   )
BEGIN
    ALTER TABLE dbo.MovimientosCaja
    ADD CONSTRAINT DF_MovimientosCaja_TipoMovimiento DEFAULT ('') FOR TipoMovimiento;
END", cnn);
                // Any exception, from opening the connection to the ALTER, is caught and
                // discarded, so the caller never learns whether the default was added.
                cmd.ExecuteNonQuery();
            }
            catch { /* silencioso */ }
        }
    }
}
