using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;

namespace IxriZo.Clientes
{
    public static class TipoClienteService
    {
        /// <summary>
        /// Indica si la columna TipoCliente existe en dbo.Clientes.
        /// Null si no se pudo consultar.
        /// </summary>
        public static bool? ColumnaDisponible()
        {
            // Any error, including a failed connection, is logged and returns null, so callers can
            // tell "could not check" apart from "column missing".
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ColumnaDisponible));
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo.Clientes");
                cmd.Parameters.AddWithValue("@c", "TipoCliente");
                // COL_LENGTH returns NULL when the table or column does not exist; the CASE turns
                // that into 0 or 1.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[TipoClienteService] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tipos de cliente en uso, con la fórmula SQL de
        /// IxriZo.Core.Clientes.TipoClienteNormalizador.SqlTiposUsados() y normalizados
        /// igual que al guardar. Vacía si la columna no existe o la consulta falla.
        /// </summary>
        public static List<string> ObtenerTiposUsados()
        {
            var lista = new List<string>();
            try
            {
                // Null (could not check) and false both return the empty list.
                if (ColumnaDisponible() != true)
                    return lista;
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerTiposUsados));
                // La misma fórmula SQL del Core.
                using var cmd = new SqlCommand(TipoClienteNormalizador.SqlTiposUsados("dbo.Clientes"), cnn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Null rows are skipped before normalization, and a value that normalizes to
                    // empty is not listed.
                    if (!rd.IsDBNull(0))
                    {
                        // Se normaliza igual que al guardar; un valor vacío no se lista.
                        var t = TipoClienteNormalizador.ParaGuardar(rd.GetString(0));
                        if (t.Length > 0) lista.Add(t);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through returns the types already read, not an empty list.
                Helpers.AppLogger.Debug("[TipoClienteService] " + ex.Message);
            }
            return lista;
        }
    }
}
