using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using IxriZo.Security;

namespace IxriZo.Actualizacion;

/// <summary>
/// Aviso único: dos o más computadoras trabajan con la <b>misma tienda y la misma caja</b>.
///
/// Cuenta los equipos por la tabla <c>dbo.CajasVersion</c> (último arranque dentro de la
/// ventana de días) y deja un rastro en el log una sola vez por proceso.
///
/// Una vez por proceso, en un hilo de fondo como <see cref="AlmacenOtraTiendaAviso"/> y
/// <see cref="CajaIniDiferenciaAviso"/>.
/// </summary>
internal static class CajasRepetidasAviso
{
    private static int _mostrado;
    private static int _enCurso;
    /// <summary>
    /// Separate from _mostrado: the log entry is written even when the dialog never shows (closed
    /// window or no permission), and only once.
    /// </summary>
    private static int _registrado;

    /// <summary>
    /// Otros equipos que se registraron con esta misma caja de esta misma tienda en los
    /// últimos <paramref name="dias"/>. Excluye a este equipo, que también figura en
    /// <c>CajasVersion</c>: sin la exclusión se avisaría de estar repetida con uno mismo.
    /// </summary>
    internal static IReadOnlyList<string> OtrosEquipos(SqlConnection cnn, int idTienda, int idCaja,
                                                       string equipo, int dias = 7)
    {
        var v = new List<string>();

        // Tabla opcional: si no existe, no hay otros equipos que reportar.
        const string existe = "SELECT CASE WHEN OBJECT_ID(N'dbo.CajasVersion', N'U') IS NULL THEN 0 ELSE 1 END";
        using (var chk = new SqlCommand(existe, cnn))
            if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 0) return v;

        // Equipo <> @eq leaves this computer out of its own list.
        string sql = @"
SELECT DISTINCT Equipo
  FROM dbo.CajasVersion
 WHERE IdTienda = @tie AND IdCaja = @caj
   AND Equipo <> @eq
   AND UltimoArranque >= DATEADD(DAY, -@dias, " + HorarioSistema.SqlAhora() + @")
 ORDER BY Equipo;";

        using var cmd = new SqlCommand(sql, cnn);
        cmd.Parameters.Add(new SqlParameter("@tie", System.Data.SqlDbType.Int) { Value = idTienda });
        cmd.Parameters.Add(new SqlParameter("@caj", System.Data.SqlDbType.Int) { Value = idCaja });
        cmd.Parameters.Add(new SqlParameter("@eq", System.Data.SqlDbType.NVarChar, 128) { Value = equipo ?? string.Empty });
        cmd.Parameters.Add(new SqlParameter("@dias", System.Data.SqlDbType.Int) { Value = dias });

        using var rd = cmd.ExecuteReader();
        while (rd.Read()) v.Add(rd.GetString(0));
        return v;
    }

    internal static string Texto(string equipo, IReadOnlyList<string> otros,
                                 string caja, string tienda)
    {
        // One name gives "A"; three give "A, B y C". Callers never pass an empty list, because
        // otros[^1] would fail on one.
        string lista = otros.Count == 1
            ? otros[0]
            : string.Join(", ", otros.Take(otros.Count - 1)) + " y " + otros[^1];

        return $"Esta computadora ({equipo}) y {lista} trabajan como la {caja} de {tienda}. " +
               $"Comparten configuración, contador de folios y turno de caja. " +
               $"Debe asignarse a cada computadora su propia caja en Configuración → Generales → Caja de esta computadora.";
    }

    internal static void VerificarEnSegundoPlano(Control owner)
    {
        if (Volatile.Read(ref _mostrado) == 1) return;
        if (Interlocked.Exchange(ref _enCurso, 1) == 1) return;

        _ = Task.Run(() =>
        {
            try
            {
                if (IxriZo.Sincronizacion.ConexionRouter.EnModoLocal) return;

                // Caja y tienda configuradas en esta computadora.
                if (!Configuracion.AppConfig.TryGetContextoCajaIni(out int caja, out int tie, out int? almacen, out string? _))
                    return;
                // Zero or negative means no register or store is assigned, so there is nothing to
                // compare.
                if (caja <= 0 || tie <= 0) return;

                string equipo = Environment.MachineName.Trim();
                IReadOnlyList<string> otros;
                string nombreCaja;
                string nombreTienda;
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    otros = OtrosEquipos(cnn, tie, caja, equipo);
                    // Returns before the name lookups, so the common case with no repetition costs
                    // a single query.
                    if (otros.Count == 0) return;

                    // El nombre de la caja, no su clave: el supervisor no tiene por qué saber
                    // qué número de caja ve cada uno.
                    var fic = IxriZo.Cajas.CatalogoCajas.Buscar(cnn, null, caja, out _);
                    // Without a record the fallback is "Caja 3"; an empty store name likewise
                    // gives "la tienda 2".
                    nombreCaja = fic?.Nombre ?? $"Caja {caja}";
                    string nomTienda = MesasTiendaService.NombreTienda(cnn, null, tie);
                    nombreTienda = nomTienda.Length > 0 ? nomTienda : $"la tienda {tie}";
                }

                string texto = Texto(equipo, otros, nombreCaja, nombreTienda);

                // Rastro en el log, una sola vez por proceso.
                if (Interlocked.Exchange(ref _registrado, 1) == 0)
                    AppLogger.Warn("[CajasRepetidas] " + texto);

                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                owner.BeginInvoke(new Action(() => Mostrar(owner, texto)));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajasRepetidasAviso] " + ex.Message);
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

            XtraMessageBox.Show(activa, texto, "Dos computadoras con la misma caja",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CajasRepetidasAviso.Mostrar] " + ex.Message);
        }
    }
}
