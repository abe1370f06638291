using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;

namespace IxriZo.Restaurante;

/// <summary>Lectura del reporte del mesero.</summary>
internal static partial class ReporteMeseroService
{
    /// <summary>Hora del servidor (la de los cobros), para cerrar la ventana de un turno abierto.</summary>
    internal static DateTime AhoraServidor() => HorarioSistema.AhoraServidor();

    /// <summary>Primer valor de la consulta como entero; null o vacío cuenta como 0.</summary>
    internal static int Escalar(SqlConnection cnn, SqlTransaction? tx, string sql)
    {
        using var cmd = new SqlCommand(sql, cnn, tx);
        object? r = cmd.ExecuteScalar();
        return r == null || r == DBNull.Value ? 0 : Convert.ToInt32(r);
    }
}
