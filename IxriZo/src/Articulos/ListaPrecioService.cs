using System.Linq;
using Microsoft.Data.SqlClient;

namespace IxriZo.Articulos;

/// <summary>
/// Columnas de <c>dbo.Articulos</c> que varían entre bases (IVA, IEPS, objeto de impuesto):
/// se comprueban con COL_LENGTH antes de escribirlas.
/// </summary>
public static class ListaPrecioService
{
    /// <summary>La primera columna de <c>dbo.Articulos</c> que exista entre los candidatos; null si ninguna.</summary>
    public static string? ResolverColumna(SqlConnection cnn, params string[] candidatos)
        => candidatos.FirstOrDefault(c => TieneColumna(cnn, c));

    /// <summary>Si <c>dbo.Articulos</c> tiene la columna.</summary>
    public static bool TieneColumna(SqlConnection cnn, string columna)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Articulos', @c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@c", columna);
        return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }
}
