using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>
        /// Da de alta un ítem del acordeón en dbo.VistasPersonalizadas si aún no existe otro con
        /// el mismo módulo y nombre. Permiso y subgrupo sólo se escriben donde siguen vacíos (y la
        /// columna existe), para que lo que el administrador cambió sobreviva a cada arranque.
        /// </summary>
        private static void SembrarItemMenu(SqlConnection c, SqlTransaction tx,
            string modulo, string item, string vista, string tablaOrigen, int ordenModulo, int ordenItem,
            string formulario, string permiso, string subgrupo)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas WHERE modulo = @modulo AND nombre_item = @item)
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (@modulo,@item,@vista,@tabla,N'CONSULTA',1,@ordenModulo,@ordenItem,@form,NULL);", c, tx))
            {
                cmd.Parameters.AddWithValue("@modulo", modulo);
                cmd.Parameters.AddWithValue("@item", item);
                cmd.Parameters.AddWithValue("@vista", vista ?? string.Empty);
                cmd.Parameters.AddWithValue("@tabla", string.IsNullOrEmpty(tablaOrigen) ? (object)System.DBNull.Value : tablaOrigen);
                cmd.Parameters.AddWithValue("@ordenModulo", ordenModulo);
                cmd.Parameters.AddWithValue("@ordenItem", ordenItem);
                cmd.Parameters.AddWithValue("@form", formulario);
                cmd.ExecuteNonQuery();
            }
            LlenarSiVacio(c, tx, "permiso", permiso, modulo, item);
            LlenarSiVacio(c, tx, "subgrupo", subgrupo, modulo, item);
        }

        /// <summary>Escribe <paramref name="columna"/> del ítem sólo si está vacía y la columna existe.</summary>
        private static void LlenarSiVacio(SqlConnection c, SqlTransaction tx, string columna, string valor,
            string modulo, string item)
        {
            if (string.IsNullOrEmpty(valor)) return;
            using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas', @col) IS NOT NULL
BEGIN
    DECLARE @sql NVARCHAR(MAX) = N'UPDATE dbo.VistasPersonalizadas SET ' + QUOTENAME(@col) + N' = @v
        WHERE modulo = @m AND nombre_item = @i AND (' + QUOTENAME(@col) + N' IS NULL OR LTRIM(RTRIM(' + QUOTENAME(@col) + N')) = N'''')';
    EXEC sp_executesql @sql, N'@v NVARCHAR(150), @m NVARCHAR(200), @i NVARCHAR(200)', @v = @valor, @m = @modulo, @i = @item;
END", c, tx);
            cmd.Parameters.AddWithValue("@col", columna);
            cmd.Parameters.AddWithValue("@valor", valor);
            cmd.Parameters.AddWithValue("@modulo", modulo);
            cmd.Parameters.AddWithValue("@item", item);
            cmd.ExecuteNonQuery();
        }
    }
}
