using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Desfase del reloj Windows de esta computadora respecto de la hora del servidor SQL.
    /// </summary>
    internal static class HoraCajaAviso
    {
        /// <summary>
        /// Se evalúa solo la primera vez en este proceso.
        /// </summary>
        private static int _yaVerificado;

        /// <summary>Lanza la comprobación en un hilo aparte si todavía no se ha hecho en este proceso.</summary>
        internal static void VerificarEnSegundoPlano(Control owner)
        {
            // Exchange returns the previous value, so only the first caller sees 0 and runs the
            // check; later calls in the process return at once, even if the first check failed.
            if (Interlocked.Exchange(ref _yaVerificado, 1) == 1) return;
            Task.Run(() =>
            {
                try
                {
                    var r = Evaluar();
                    if (!r.HayQueAvisar) return;
                    string caja = Program.IdCaja is int i ? i.ToString() : "sin configurar";
                    AppLogger.Warn($"[HoraCaja] La hora de esta caja no coincide con la de la base de datos (computadora {Environment.MachineName}, caja {caja}): {r.Texto} {r.Motivo}");
                    // The check runs off the UI thread; BeginInvoke needs a live handle, so a form
                    // that closed or never showed gets the log entry but no dialog.
                    if (owner.IsDisposed || !owner.IsHandleCreated) return;
                    owner.BeginInvoke(new Action(() => Mostrar(owner, r)));
                }
                catch (Exception ex)
                {
                    // Any failure here, database included, is logged at debug level only, so
                    // startup is never interrupted by this check.
                    AppLogger.Debug("[HoraCajaAviso] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Mide el desfase entre la hora de esta computadora y la del servidor SQL y la compara con la
        /// configuración. Consulta a la base de datos; llámalo desde un hilo aparte, no en el hilo
        /// de la interfaz.
        /// </summary>
        internal static HoraCajaBase.Resultado Evaluar()
        {
            bool enLocal = ConexionRouter.EnModoLocal;
            int azureHoras;
            bool azureHabilitado = HorarioSistema.ServidorAzure(out azureHoras);
            // Offset of the business time in whole minutes, rounded away from zero; for example -5
            // h gives -300.
            int offsetCaja = (int)Math.Round(HorarioSistema.AhoraOffset().Offset.TotalMinutes,
                MidpointRounding.AwayFromZero);

            // In local mode the SQL server is not queried; Evaluar receives null minutes together
            // with enLocal set.
            int? minutosServidor = enLocal ? null : HorarioSistema.MinutosDelServidorSql();

            return HoraCajaBase.Evaluar(
                minutosServidor,
                azureHabilitado,
                azureHoras,
                offsetCaja,
                enLocal,
                null);
        }

        private static void Mostrar(Control owner, HoraCajaBase.Resultado r)
        {
            try
            {
                if (owner.IsDisposed) return;
                // The active form is preferred so the warning appears over whatever window the
                // user is on; the owner's form is the fallback.
                Form? dueno = Form.ActiveForm;
                if (dueno is null)
                {
                    dueno = owner.FindForm();
                    if (dueno is null) return;
                }

                bool puedeConfigurar = Security.RoleGuard.HasPermission("FUNC_CFG_SISTEMA");
                string pregunta = puedeConfigurar
                    ? "¿Desea abrir la configuración ahora?"
                    : "La configuración se puede abrir ahora con la autorización de un administrador. ¿Desea abrirla?";
                var res = XtraMessageBox.Show(dueno, HoraCajaBase.AvisoAlIniciar(r) + "\n\n" + pregunta,
                    "La hora de esta caja no coincide con la de la base de datos",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res != DialogResult.Yes) return;

                // Permission is checked again after the user answers yes, so a user without the
                // role can still go ahead with an administrator's authorization.
                if (!Security.RoleGuard.RequirePermission(dueno, "FUNC_CFG_SISTEMA",
                        "Configuración de sistema")) return;

                // Se abre la configuración del sistema directamente en la hora de la caja.
                using var frm = new FrmConfigurarSistema();
                frm.AbrirEnLaHora();
                frm.ShowDialog(dueno);

                // Al cerrar la ventana se vuelve a evaluar la hora en segundo plano.
                Task.Run(() =>
                {
                    try
                    {
                        // Re-evaluation happens on another thread because Evaluar queries the
                        // database; confirmation is shown only when the case is no longer
                        // Desconfigurada.
                        if (Evaluar().Caso != HoraCajaBase.Caso.Coinciden) return;
                        // The form may have closed while the query was running; BeginInvoke on a
                        // disposed form would throw.
                        if (dueno.IsDisposed) return;
                        AppLogger.Info($"[HoraCaja] la hora de esta caja ya coincide con la de la base de datos ({Environment.MachineName}).");
                        dueno.BeginInvoke(new Action(() => XtraMessageBox.Show(
                            Form.ActiveForm ?? dueno,
                            "La hora de esta caja ya coincide con la de la base de datos.",
                            "Hora de la caja",
                            MessageBoxButtons.OK, MessageBoxIcon.Information)));
                    }
                    catch (Exception ex) { AppLogger.Debug("[HoraCajaAviso] confirmar: " + ex.Message); }
                });
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[HoraCajaAviso.Mostrar] " + ex.Message);
            }
        }
    }
}
