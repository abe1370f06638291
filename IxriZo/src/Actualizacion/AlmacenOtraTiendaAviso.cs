using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Actualizacion;

/// <summary>
/// Aviso al supervisor cuando esta computadora tiene configurado un almacén de otra tienda
/// (según el aviso que entrega <c>ContextoCaja</c>).
///
/// Se muestra una sola vez por proceso y la consulta corre en un hilo de fondo: si falla, se
/// abandona sin bloquear el arranque. Mejor no avisar que tener el POS parado esperando un clic.
/// </summary>
internal static class AlmacenOtraTiendaAviso
{
    /// <summary>
    /// 0/1 flags changed with Interlocked; _mostrado is set only when the dialog is actually about
    /// to show.
    /// </summary>
    private static int _mostrado;   // una vez por proceso: no se vuelve a importunar
    private static int _enCurso;

    /// <summary>
    /// Lanza la verificación en fondo y, si esta máquina usa un almacén de otra tienda,
    /// avisa al supervisor una sola vez.
    /// </summary>
    internal static void VerificarEnSegundoPlano(Control owner)
    {
        if (Volatile.Read(ref _mostrado) == 1) return;
        // Only one check runs at a time; a call made meanwhile is dropped, not queued.
        if (Interlocked.Exchange(ref _enCurso, 1) == 1) return;

        _ = Task.Run(() =>
        {
            try
            {
                string aviso = ContextoCaja.Actual().Aviso;
                if (string.IsNullOrWhiteSpace(aviso)) return;          // no hay desajuste (o no hay caja)
                // BeginInvoke needs a created handle; without one the warning is skipped, and a
                // later call can try again because _mostrado stays 0.
                if (owner.IsDisposed || !owner.IsHandleCreated) return;

                owner.BeginInvoke(new Action(() => Mostrar(owner, aviso)));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[AlmacenOtraTiendaAviso] " + ex.Message);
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
            // Without the permission it returns before setting _mostrado, so the warning can still
            // appear later for a user who has it.
            if (!RoleGuard.HasPermission("FUNC_CFG_SISTEMA")) return;

            var activa = System.Windows.Forms.Form.ActiveForm ?? owner.FindForm();
            if (activa is null) return;
            // Marked as shown at the last moment, on the UI thread, so two queued calls cannot
            // both open the dialog.
            if (Interlocked.Exchange(ref _mostrado, 1) == 1) return;

            XtraMessageBox.Show(activa, texto, "Almacén de otra tienda",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[AlmacenOtraTiendaAviso.Mostrar] " + ex.Message);
        }
    }
}
