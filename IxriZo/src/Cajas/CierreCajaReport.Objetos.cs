using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport
    {
        /// <summary>Indica si el objeto (tabla o vista) existe en dbo; si la consulta falla, no existe.</summary>
        internal static bool ObjectIdExiste(SqlConnection cnn, string objeto)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@o", "dbo." + objeto);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                return false;
            }
        }
    }
}
