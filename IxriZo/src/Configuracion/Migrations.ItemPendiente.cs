/*
 * Creates one menu entry in VistasPersonalizadas and then fills in its permission and subgroup,
 * running up to three parameterized commands on the caller's connection and transaction. Each
 * command first checks that the table or column exists, so it does nothing on a schema that lacks
 * them. An existing row is never recreated, and permission and subgroup are written only where
 * they are null or blank. This means repeated runs keep any values that were already set.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    internal static partial class Migrations
    {
        /// <summary>Registra un ítem del menú en VistasPersonalizadas y le asigna su permiso y su subgrupo.
        /// Idempotente: crea el ítem si falta y sólo rellena permiso y subgrupo si están vacíos.</summary>
#pragma warning disable CA1861
        private static void AsegurarItemPendiente(string modulo, string item, string vista, string tabla,
            int ordenModulo, int ordenItem, string formulario, string permiso, string subgrupo,
            SqlConnection c, SqlTransaction tx)
        {
            // The insert is skipped when a row with the same modulo and nombre_item already
            // exists, so a second call makes no duplicate. New rows get tipo_consulta CONSULTA,
            // activo 1 and a null edit form.
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.VistasPersonalizadas','U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.VistasPersonalizadas
                   WHERE modulo = @modulo AND nombre_item = @item)
    INSERT INTO dbo.VistasPersonalizadas
        (modulo,nombre_item,nombre_vista,tabla_origen,tipo_consulta,activo,orden_modulo,orden_item,
         formulario_consulta,formulario_edicion)
    VALUES (@modulo,@item,@vista,@tabla,N'CONSULTA',1,@ordenModulo,@ordenItem,@formulario,NULL);", c, tx))
            {
                cmd.Parameters.AddWithValue("@modulo", modulo);
                cmd.Parameters.AddWithValue("@item", item);
                cmd.Parameters.AddWithValue("@vista", vista);
                cmd.Parameters.AddWithValue("@tabla", tabla);
                cmd.Parameters.AddWithValue("@ordenModulo", ordenModulo);
                cmd.Parameters.AddWithValue("@ordenItem", ordenItem);
                cmd.Parameters.AddWithValue("@formulario", formulario);
                cmd.ExecuteNonQuery();
            }
            // The UPDATE runs through sp_executesql so that the outer batch still compiles when
            // the permiso column is missing. A direct reference to an absent column on an existing
            // table fails at compile time, before the COL_LENGTH check could skip it. Inside the
            // dynamic string, the doubled quotes form the empty-string literal, so a
            // whitespace-only value also counts as blank.
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','permiso') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET permiso = @permiso
     WHERE modulo = @modulo AND nombre_item = @item
       AND (permiso IS NULL OR LTRIM(RTRIM(permiso)) = N'''');',
        N'@permiso nvarchar(max), @modulo nvarchar(max), @item nvarchar(max)',
        @permiso, @modulo, @item;", c, tx))
            {
                cmd.Parameters.AddWithValue("@permiso", permiso);
                cmd.Parameters.AddWithValue("@modulo", modulo);
                cmd.Parameters.AddWithValue("@item", item);
                cmd.ExecuteNonQuery();
            }
            if (subgrupo == null) return;   // no clasificable: se queda genérico
            // This uses the same blank-only guard as the permission step. A row whose subgroup was
            // already set keeps it even if a different subgrupo is passed.
            using (var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.VistasPersonalizadas','subgrupo') IS NOT NULL
    EXEC sp_executesql N'UPDATE dbo.VistasPersonalizadas SET subgrupo = @subgrupo
     WHERE modulo = @modulo AND nombre_item = @item
       AND (subgrupo IS NULL OR LTRIM(RTRIM(subgrupo)) = N'''');',
        N'@subgrupo nvarchar(max), @modulo nvarchar(max), @item nvarchar(max)',
        @subgrupo, @modulo, @item;", c, tx))
            {
                cmd.Parameters.AddWithValue("@subgrupo", subgrupo);
                cmd.Parameters.AddWithValue("@modulo", modulo);
                cmd.Parameters.AddWithValue("@item", item);
                cmd.ExecuteNonQuery();
            }
        }

#pragma warning restore CA1861
    }
}
