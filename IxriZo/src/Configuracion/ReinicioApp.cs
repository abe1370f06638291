using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Los datos de la base se leen una sola vez, al abrirse el programa: cambiar los
    /// de la conexión (serverip/database/dbuser/dbpass) no alcanza con guardar el archivo,
    /// el programa ya arrancó contra la base anterior.
    /// </summary>
    internal static class ReinicioApp
    {
        internal static void Reiniciar(IWin32Window owner = null)
        {
            try
            {
                // On success this closes the process and opens a new one that reads the saved
                // connection. A failure only logs and tells the user to reopen the app by hand.
                Application.Restart();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ReinicioApp] no se pudo reiniciar IxriZo", ex);
                XtraMessageBox.Show(owner,
                    "No fue posible reiniciar IxriZo automáticamente. Ciérrelo y vuelva a abrirlo para trabajar con la caja y la conexión nuevas.",
                    "IxriZo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// La caja es del ini de esta computadora: con una base nueva no existe ninguna,
    /// y sin preguntarlo el usuario entra a una caja que no es suya.
    /// </summary>
    internal static class CajaTrasConexion
    {
        /// <summary>
        /// Returns the text to show the user. A failure in the probe, the picker or the ini read is
        /// logged and turned into a message, never rethrown.
        /// </summary>
        internal static string Ofrecer(IWin32Window owner, string cadena, Func<string, bool?> baseConCajas,
            Func<IWin32Window, ModoEleccionCaja, string?, bool> elegir)
        {
            bool? conCajas;
            // A probe exception counts the same as no answer (null).
            try { conCajas = baseConCajas(cadena); }
            catch (Exception ex) { AppLogger.Warn("[CajaTrasConexion] no se pudo sondear la base", ex); conCajas = null; }

            // Null means the database could not be reached. The choice is left for the next
            // startup.
            if (conCajas is null)
                return "La base de datos no respondió, así que la caja de esta computadora no se eligió ahora. " +
                       "Si la base no tiene una caja para esta computadora, se pedirá al abrir IxriZo.";
            // False means the server answered but dbo.Cajas does not exist yet.
            if (conCajas == false)
                return "La base de datos todavía no tiene las tablas del sistema: créela con «Crear Base de Datos». " +
                       "La caja de esta computadora se elegirá al abrir IxriZo con esa base.";

            try
            {
                // The picker runs against the new connection string, so the till is assigned in
                // that database.
                if (elegir(owner, ModoEleccionCaja.AntesDelLogin, cadena))
                    return "La caja de esta computadora quedó asignada en esa base.";
            }
            catch (Exception ex)
            {
                // Las fallas del selector se registran y la conexión queda guardada igual.
                AppLogger.Warn("[CajaTrasConexion] el selector de caja falló", ex);
                return "No fue posible abrir la elección de la caja; el detalle quedó en la bitácora. " +
                       "Si la base no tiene una caja para esta computadora, se pedirá al abrir IxriZo.";
            }

            // The user did not pick a till. The message reports whichever till the ini still
            // holds, if it can be read.
            int? idCaja = null;
            try { idCaja = ContextoCaja.IdCajaDelIni; }
            catch (Exception ex) { AppLogger.Warn("[CajaTrasConexion] no se leyó la caja", ex); }

            return idCaja is int id
                ? $"La caja de esta computadora no cambió: sigue asignada la caja {id}. Si la base no tiene una caja para esta computadora, se pedirá al abrir IxriZo."
                : "La caja de esta computadora no cambió: sigue sin caja asignada. Si la base no tiene una caja para esta computadora, se pedirá al abrir IxriZo.";
        }

        internal static bool? BaseConCajas(string cadena)
        {
            try
            {
                // An 8-second connect timeout keeps an unreachable server from stalling the
                // dialog.
                var csb = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cadena) { ConnectTimeout = 8 };
                using var sql = new Microsoft.Data.SqlClient.SqlConnection(csb.ConnectionString);
                sql.Open();
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(N'dbo.Cajas', N'U') IS NULL THEN 0 ELSE 1 END", sql);
                // 1 becomes true and 0 becomes false. A connection or query error falls through to
                // null.
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CajaTrasConexion] la base no respondió a la sonda del catálogo de cajas", ex);
                return null;
            }
        }
    }
}
