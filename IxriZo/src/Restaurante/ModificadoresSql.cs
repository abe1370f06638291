using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>SQL compartido de los modificadores de platillo.</summary>
internal static class ModificadoresSql
{
    /// <summary>
    /// Condición de que el modificador <paramref name="alias"/> aplica al artículo <c>@a</c>:
    /// asignado directo o por su categoría, y no excluido del artículo. Solo usa las tablas que
    /// existen en la base.
    /// </summary>
    internal static string CondicionAplicables(string alias, SqlConnection cn)
    {
        var asignado = new List<string>();
        if (Existe(cn, "ArticulosModificadores"))
            asignado.Add($"EXISTS (SELECT 1 FROM dbo.ArticulosModificadores am WHERE am.IdModificador = {alias}.IdModificador AND am.IdArticulo = @a)");
        if (Existe(cn, "CategoriasModificadores"))
            asignado.Add($"EXISTS (SELECT 1 FROM dbo.CategoriasModificadores cm INNER JOIN dbo.Articulos ac ON ac.IdCategoria = cm.IdCategoria WHERE cm.IdModificador = {alias}.IdModificador AND ac.IdArticulo = @a)");
        string condicion = asignado.Count == 0 ? "1 = 0" : "(" + string.Join(" OR ", asignado) + ")";
        if (Existe(cn, "ArticulosModificadoresExcluidos"))
            condicion += $" AND NOT EXISTS (SELECT 1 FROM dbo.ArticulosModificadoresExcluidos ax WHERE ax.IdModificador = {alias}.IdModificador AND ax.IdArticulo = @a)";
        return condicion;
    }

    private static bool Existe(SqlConnection cn, string tabla)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", cn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return (int)cmd.ExecuteScalar() == 1;
    }
}
