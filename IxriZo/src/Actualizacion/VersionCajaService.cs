using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Actualizacion;

/// <summary>
/// Versión instalada por equipo cajero (<c>dbo.CajasVersion</c>, V480): cada arranque deja la
/// fila de este equipo, tienda y caja con la versión y la hora; los traspasos entre cajas la leen
/// para ofrecer sólo las cajas con una versión que los acepta.
/// </summary>
internal static class VersionCajaService
{
    private const string Existe = "SELECT CASE WHEN OBJECT_ID(N'dbo.CajasVersion', N'U') IS NULL THEN 0 ELSE 1 END";

    /// <summary>Registra este arranque en un hilo de fondo; un fallo sólo queda en el log.</summary>
    internal static void RegistrarEnSegundoPlano()
    {
        int? idTienda = ContextoCaja.IdTienda;
        int? idCaja = ContextoCaja.IdCaja;
        string version = Program.VersionLicencia();
        Task.Run(() =>
        {
            try { Registrar(idTienda, idCaja, version); }
            catch (Exception ex) { AppLogger.Debug("[VersionCaja] " + ex.Message); }
        });
    }

    private static void Registrar(int? idTienda, int? idCaja, string version)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using (var chk = new SqlCommand(Existe, cnn))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return;

        string ahora = HorarioSistema.SqlAhora();
        using var cmd = new SqlCommand(@"
UPDATE dbo.CajasVersion
   SET [Version] = @ver, UltimoArranque = " + ahora + @", UsuarioWindows = @usr
 WHERE Equipo = @eq AND ISNULL(IdTienda, -1) = ISNULL(@tie, -1) AND ISNULL(IdCaja, -1) = ISNULL(@caj, -1);
IF @@ROWCOUNT = 0
    INSERT INTO dbo.CajasVersion (Equipo, IdTienda, IdCaja, [Version], UltimoArranque, PrimerArranque, UsuarioWindows)
    VALUES (@eq, @tie, @caj, @ver, " + ahora + ", " + ahora + ", @usr);", cnn);
        cmd.Parameters.Add("@eq", System.Data.SqlDbType.NVarChar, 128).Value = Environment.MachineName;
        cmd.Parameters.Add("@tie", System.Data.SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
        cmd.Parameters.Add("@caj", System.Data.SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
        cmd.Parameters.Add("@ver", System.Data.SqlDbType.NVarChar, 20).Value = version;
        cmd.Parameters.Add("@usr", System.Data.SqlDbType.NVarChar, 64).Value = Environment.UserName;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Las cajas cuya versión, la del equipo que arrancó con ella más recientemente, cumple
    /// <paramref name="acepta"/>. Sin la tabla, ninguna.
    /// </summary>
    internal static HashSet<int> CajasConVersion(SqlConnection cnn, SqlTransaction? tx, Func<string, bool> acepta)
    {
        var cajas = new HashSet<int>();
        using (var chk = new SqlCommand(Existe, cnn, tx))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return cajas;

        var vistas = new HashSet<int>();
        using var cmd = new SqlCommand(@"
SELECT IdCaja, [Version]
  FROM dbo.CajasVersion
 WHERE IdCaja IS NOT NULL
 ORDER BY IdCaja, UltimoArranque DESC;", cnn, tx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            int idCaja = rd.GetInt32(0);
            if (!vistas.Add(idCaja)) continue;
            if (acepta(rd.IsDBNull(1) ? string.Empty : rd.GetString(1))) cajas.Add(idCaja);
        }
        return cajas;
    }
}
