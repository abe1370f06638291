using System;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Programador de los recordatorios automáticos de cobranza. Una vez al día, a partir de la hora
    /// configurada y si la opción está habilitada, envía por correo los recordatorios de saldos vencidos.
    /// </summary>
    public static class RecordatoriosCobranzaService
    {
        /// <summary>
        /// Both keys are read on every tick, so a configuration change applies on the next minute
        /// without restarting the scheduler.
        /// </summary>
        private const string KEY_HABILITADO = "RECORDATORIOS_COBRANZA_HABILITADO";
        private const string KEY_HORA = "RECORDATORIOS_COBRANZA_HORA";

        /// <summary>
        /// Only the date part matters. It allows at most one send per calendar day, and it lives in
        /// memory, so after a restart the app can send again on the same day.
        /// </summary>
        private static DateTime _ultimoEnvio = DateTime.MinValue; // fecha del último envío (día)
        private static Timer? _timer;
        private static Form? _owner;
        private static bool _ejecutando;

        /// <summary>Arranca el programador. <paramref name="ownerForm"/> se usa para anclar el envío al hilo de UI.</summary>
        public static void Start(Form ownerForm)
        {
            // Calling Start again is a no-op while a timer exists, so the owner form cannot be
            // swapped without calling Stop first.
            if (_timer != null) return;
            _owner = ownerForm;
            // This is the Windows Forms timer, so Tick runs on the UI thread. The _ejecutando and
            // _ultimoEnvio flags are read and written without locks for that reason.
            _timer = new Timer { Interval = 60000 }; // revisa cada minuto; el envío procede a partir de la hora configurada
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }

        /// <summary>Detiene el programador. Se llama al cerrar la aplicación.</summary>
        public static void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// async void is needed for the Tick handler. Every exception must be caught here, because
        /// one that escapes cannot be observed by any caller.
        /// </summary>
        private static async void Tick()
        {
            try
            {
                // Ticks keep arriving every minute while the await is pending, and this guard
                // keeps a second run from overlapping the first.
                if (_ejecutando) return; // un envío a la vez

                // Sin ventana viva no se envía: el guard evita enviar con la app cerrándose.
                var owner = _owner;
                if (owner == null || owner.IsDisposed) return;

                // Solo si los recordatorios automáticos están habilitados.
                if (!ConfigCache.GetBool(KEY_HABILITADO, false)) return;

                // Falls back to 09:00 when the key is empty or cannot be parsed.
                var hora = ParseHora(ConfigCache.Get(KEY_HORA), new TimeSpan(9, 0, 0));
                var ahora = HorarioSistema.Ahora();
                // Any tick from the configured hour until midnight qualifies. If the app opens at
                // 15:00 with the hour set to 09:00, it still sends that day.
                if (ahora.TimeOfDay < hora) return;            // todavía no es la hora del día
                if (_ultimoEnvio.Date == ahora.Date) return;    // ya se envió hoy

                _ejecutando = true;
                // Because the day is marked first, an invalid mail configuration or an exception
                // below also uses up the day's attempt. There is no retry until the next date.
                _ultimoEnvio = ahora.Date; // se marca ANTES de trabajar para no reintentar en bucle si algo falla

                var svc = new CobranzaService();
                if (!CorreoService.HayConfiguracionValida(out var motivo))
                {
                    AppLogger.Warn("Recordatorios de cobranza: " + motivo + " Se omite el envío.");
                    return;
                }
                // Falls back to a default ConfigCorreo when nothing is stored, because the
                // validity check above has already passed.
                var cfg = svc.ObtenerConfigCorreo() ?? new ConfigCorreo();

                var resultados = await svc.EnviarRecordatoriosVencidosAsync(cfg);
                int ok = 0, fallos = 0;
                foreach (var r in resultados)
                {
                    if (r.Enviado) ok++; else fallos++;
                }
                AppLogger.Info($"Recordatorios de cobranza (automático): {ok} enviado(s), {fallos} con error.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("RecordatoriosCobranzaService.Tick", ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns after _ejecutando was set,
                // so the flag never stays stuck.
                _ejecutando = false;
            }
        }

        /// <summary>Lee "hh:mm" o "hh:mm:ss"; si no se entiende, devuelve <paramref name="def"/>.</summary>
        private static TimeSpan ParseHora(string? valor, TimeSpan def)
        {
            if (string.IsNullOrWhiteSpace(valor)) return def;
            // InvariantCulture keeps the separator independent of the machine's regional settings.
            // For example, "18:30" gives 18:30:00.
            return TimeSpan.TryParse(valor.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : def;
        }
    }
}
