using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using IxriZo.Security;

namespace IxriZo.Actualizacion;

/// <summary>
/// Aviso único: informa que la tienda y el almacén con que opera la caja <b>salen de la ficha
/// de esa caja</b>, cuando la configuración anterior de esta computadora asignaba otros.
///
/// La señal es la fila «DiferenciaIniCaja» de <c>dbo.AuditLog</c> registrada para este equipo
/// en los últimos <see cref="Dias"/> días.
///
/// Una vez por proceso, en un hilo de fondo como <see cref="CajasRepetidasAviso"/>.
/// </summary>
internal static class CajaIniDiferenciaAviso
{
    /// <summary>
    /// Ventana de consulta, en días.
    /// </summary>
    internal const int Dias = 7;

    private static int _mostrado;   // una vez por proceso: no se vuelve a importunar
    private static int _enCurso;

    /// <summary>La fila más reciente de «DiferenciaIniCaja» de este equipo, o null si no la hay.</summary>
    internal static string? UltimaDiferencia(SqlConnection cnn, SqlTransaction? tx,
                                             string equipo, int dias = Dias)
    {
        // Tabla opcional: si no existe dbo.AuditLog no hay nada que avisar.
        const string auditExiste = "SELECT CASE WHEN OBJECT_ID(N'dbo.AuditLog', N'U') IS NULL THEN 0 ELSE 1 END";
        // The check runs on the same transaction as the query, so it can be called inside an open
        // transaction.
        using (var chk = new SqlCommand(auditExiste, cnn, tx))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return null;

        // The time limit uses the server clock from HorarioSistema.SqlAhora(), not the local one;
        // with Dias = 7, only rows from the last 7 days count.
        string sql = @"
SELECT TOP 1 Detalle
  FROM dbo.AuditLog
 WHERE Accion = @acc AND EntidadTipo = N'Caja' AND EntidadId = @eq
   AND Fecha >= DATEADD(DAY, -@dias, " + HorarioSistema.SqlAhora() + @")
 ORDER BY Fecha DESC, Id DESC;";

        using var cmd = new SqlCommand(sql, cnn, tx);
        cmd.Parameters.Add(new SqlParameter("@acc", System.Data.SqlDbType.NVarChar, 120) { Value = "DiferenciaIniCaja" });
        cmd.Parameters.Add(new SqlParameter("@eq", System.Data.SqlDbType.NVarChar, 120) { Value = equipo ?? string.Empty });
        cmd.Parameters.Add(new SqlParameter("@dias", System.Data.SqlDbType.Int) { Value = dias });
        var v = cmd.ExecuteScalar();
        // Returns null both when there is no row and when Detalle is NULL in the database.
        return v is null || v is DBNull ? null : v.ToString();
    }

    /// <summary>
    /// The detail is inserted trimmed between two fixed sentences; an empty detail never reaches
    /// here because the caller filters it out.
    /// </summary>
    internal static string Texto(string detalle) =>
        $"La configuración anterior de esta computadora asignaba una tienda o un almacén distintos de los " +
        $"de la ficha de su caja. Desde esta versión la tienda y el almacén salen de la ficha de la caja. " +
        $"{detalle.Trim()} Conviene revisar la ficha en Catálogos → Cajas y las existencias del almacén " +
        $"con que se estuvo operando.";

    internal static void VerificarEnSegundoPlano(Control owner)
    {
        // Ya se mostró, o ya hay otra verificación en curso.
        if (Volatile.Read(ref _mostrado) == 1) return;
        if (Interlocked.Exchange(ref _enCurso, 1) == 1) return;

        _ = Task.Run(() =>
        {
            try
            {
                // In local mode the central server is not queried, so the check is skipped and can
                // run again later.
                if (IxriZo.Sincronizacion.ConexionRouter.EnModoLocal) return;

                // Matches EntidadId, which holds the machine name; the trim keeps stray spaces
                // from blocking the match.
                string equipo = Environment.MachineName.Trim();
                string? detalle;
                using (var cnn = SqlConnectionFactory.OpenNew())
                    detalle = UltimaDiferencia(cnn, null, equipo);
                if (string.IsNullOrWhiteSpace(detalle)) return;

                string texto = Texto(detalle);

                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                owner.BeginInvoke(new Action(() => Mostrar(owner, texto)));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaIniDiferenciaAviso] " + ex.Message);
            }
            finally
            {
                Volatile.Write(ref _enCurso, 0);
            }
        });
    }

    private static void Mostrar(Control owner, string texto)
    {
        try
        {
            if (owner.IsDisposed) return;
            if (!RoleGuard.HasPermission("FUNC_CFG_SISTEMA")) return;

            var activa = System.Windows.Forms.Form.ActiveForm ?? owner.FindForm();
            if (activa is null) return;
            if (Interlocked.Exchange(ref _mostrado, 1) == 1) return;

            XtraMessageBox.Show(activa, texto, "Tienda y almacén de esta computadora",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CajaIniDiferenciaAviso.Mostrar] " + ex.Message);
        }
    }
}
