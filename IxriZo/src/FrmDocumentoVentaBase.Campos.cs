using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>
        /// Agrega la columna y su parámetro al INSERT solo si la tabla real la tiene;
        /// un valor nulo viaja como DBNull.
        /// </summary>
        private static void AgregarCampo(string columna, string parametro, object valor,
            List<string> nombres, List<string> parametros, SqlCommand cmd)
        {
            if (columna == null) return;
            nombres.Add($"[{columna}]");
            parametros.Add(parametro);
            cmd.Parameters.AddWithValue(parametro, valor ?? DBNull.Value);
        }
    }
}
