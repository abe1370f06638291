using System;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Candado anti doble clic en botones: un segundo clic sobre la misma key
    /// dentro de VentanaDefault se descarta.
    /// TryEnter es thread-safe (ConcurrentDictionary). Exit baja el candado sólo
    /// para la key del caller.
    /// </summary>
    public static class AntiDoubleClickGuard
    {
        // Ventana anti-doble-clic manual.
        public static TimeSpan VentanaDefault { get; set; } = TimeSpan.FromMilliseconds(1500);

        private static readonly ConcurrentDictionary<string, DateTime> _inFlight = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Intenta entrar. true si no hay entrada previa dentro de la ventana
        /// -> run. false si la key está ocupada -> doble clic (descartar).
        /// </summary>
        public static bool TryEnter(string key, TimeSpan? ventana = null)
        {
            var v = ventana ?? VentanaDefault;
            var ahora = DateTime.UtcNow;
            // A key whose timestamp is older than the window is overwritten with the current time.
            // A key still inside the window is busy.
            // Only the caller whose TryAdd or TryUpdate succeeds passes, so two callers that
            // arrive in the same tick cannot both pass.
            while (true)
            {
                if (_inFlight.TryAdd(key, ahora)) return true;
                if (!_inFlight.TryGetValue(key, out var prev)) continue;
                if ((ahora - prev) < v) return false;
                if (_inFlight.TryUpdate(key, ahora, prev)) return true;
            }
        }

        /// <summary>Baja el candado para la key (al terminar acción OK o error).</summary>
        public static void Exit(string key)
        {
            // Removing the key lets the next click run immediately, even inside the window. The
            // window only matters while an action is running or after an Exit is missed.
            _inFlight.TryRemove(key, out _);
        }

        /// <summary>
        /// Ejecuta la acción de un botón: deshabilita el botón, pone
        /// Cursor=WaitCursor, drena eventos, invoca la acción y restaura
        /// el estado en el finally.
        /// Key default: "{form.Name}.{boton.Name}".
        /// </summary>
        public static void Run(Control boton, Action accion, string keyOverride = null)
        {
            if (boton == null || accion == null) return;
            var formName = boton.FindForm()?.Name ?? "Form";
            var key = keyOverride ?? (formName + "." + boton.Name);

            // Si ya hay entrada dentro de la ventana, descartar el segundo clic
            if (!TryEnter(key)) return;

            var prevEnabled = boton.Enabled;
            try
            {
                boton.Enabled = false;
                boton.Cursor = Cursors.WaitCursor;
                // DoEvents lets the disabled state and the cursor repaint before the action runs.
                // It also processes queued clicks, and TryEnter rejects those.
                Application.DoEvents();
                accion();
            }
            finally
            {
                // Each restore step is guarded separately so a disposed control cannot stop Exit
                // from releasing the key.
                try { boton.Enabled = prevEnabled; } catch { }
                try { boton.Cursor = Cursors.Default; } catch { }
                Exit(key);
            }
        }
    }
}
