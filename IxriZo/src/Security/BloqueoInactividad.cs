using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Security;

/// <summary>
/// Bloqueo por inactividad de la caja (V793). La inactividad se mide preguntándole al sistema
/// operativo cuándo entró el último mouse/teclado (<c>GetLastInputInfo</c>), no escuchando
/// eventos del formulario. Con un diálogo modal abierto no se bloquea —
/// <see cref="HayDialogoModalAbierto"/> lo excluye.
/// </summary>
public static class BloqueoInactividad
{
    /// <summary>Minutos de inactividad antes de bloquear. 0 = apagado.</summary>
    public const string Clave = "SESION_MINUTOS_INACTIVIDAD";

    private static System.Windows.Forms.Timer? _timer;
    private static bool _bloqueando;

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    /// <summary>Se llama una vez al entrar al POS. Si está apagado o no se puede leer, no hace nada.</summary>
    public static void Iniciar()
    {
        int minutos = MinutosConfigurados();
        if (minutos <= 0) return;   // apagado, o no se pudo leer: no bloquea a nadie por error

        _timer?.Dispose();
        // Checked every 15 seconds, so the lock can come up to about 15 seconds after the limit.
        _timer = new System.Windows.Forms.Timer { Interval = 15_000 };
        // The minutes are captured when the timer starts; a later settings change takes effect
        // only on the next Iniciar.
        _timer.Tick += (_, _) => Revisar(minutos);
        _timer.Start();
    }

    /// <summary>Detiene y libera el timer.</summary>
    public static void Detener()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private static void Revisar(int minutos)
    {
        // ShowDialog pumps messages, so Tick keeps firing while the lock dialog is open; this flag
        // stops a second dialog from stacking.
        if (_bloqueando) return;                    // el diálogo de bloqueo está abierto
        if (Program.UsuarioActual == null) return;  // nadie logueado
        if (HayDialogoModalAbierto()) return;       // con un modal abierto no es inactividad
        // Whole minutes are compared, so with a limit of 5 the lock comes after 5 full minutes
        // idle.
        if (MinutosInactivo() < minutos) return;

        // Cleared in finally, so even if the dialog fails the next check can still lock.
        _bloqueando = true;
        try { Bloquear(); }
        catch (Exception ex) { AppLogger.Warn($"[BloqueoInactividad] {ex.Message}"); }
        finally { _bloqueando = false; }
    }

    /// <summary>Minutos enteros desde el último mouse/teclado. 0 si no se puede leer.</summary>
    private static int MinutosInactivo()
    {
        long ms = MilisegundosInactivo();
        return ms < 0 ? 0 : (int)(ms / 60_000);
    }

    /// <summary>
    /// Milisegundos desde el último mouse/teclado, -1 si no se pudo leer. Si Windows no
    /// contesta, no se bloquea a nadie.
    /// </summary>
    internal static long MilisegundosInactivo()
    {
        try
        {
            // cbSize must be set before the call or Windows rejects the structure.
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return -1;

            // Se resta en 32 bits sin signo: así la vuelta de TickCount no da valores negativos.
            return unchecked((uint)Environment.TickCount - info.dwTime);
        }
        catch { return -1; }
    }

    /// <summary>
    /// ¿Está abierto un diálogo modal visible en todo el proceso? Se revisa Application.OpenForms.
    /// </summary>
    internal static bool HayDialogoModalAbierto()
    {
        try
        {
            // A failure while going through the forms counts as a modal being open, so the till is
            // not locked.
            foreach (Form f in Application.OpenForms)
                if (f.Modal && f.Visible) return true;
        }
        catch { return true; }   // si no se puede consultar, es MÁS seguro no bloquear
        return false;
    }

    private static void Bloquear()
    {
        string usuario = Program.UsuarioActual?.Usuario ?? "";
        using var dlg = new FrmSesionBloqueada(usuario);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Minutos de inactividad tolerados, o 0 si está apagado o no se pudo leer (que es lo mismo:
    /// nadie se bloquea solo). Solo lee la configuración.
    /// </summary>
    internal static int MinutosConfigurados()
    {
        try
        {
            string raw = (new ConfigService().Get(Clave) ?? "").Trim();
            // Blank, non-numeric, zero or negative values all mean the lock is off.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) && m > 0 ? m : 0;
        }
        catch { return 0; }
    }
}
