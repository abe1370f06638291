using System;
using System.Diagnostics;
using IxriZo.Configuracion;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Cronómetro ligero de DIAGNÓSTICO para medir cuánto tarda una operación
    /// (apertura del POS, evaluación de promos, etc.). Escribe el resultado con
    /// <see cref="AppLogger.Debug"/> solo cuando <c>PERF_TELEMETRIA</c> está en
    /// TRUE (o 1) y la operación tardó al menos el umbral pedido; si no, es un
    /// no-op.
    /// </summary>
    /// <remarks>
    /// Uso:
    /// <code>
    /// using (PerfTimer.Medir("POS.CargarTodo"))
    /// {
    ///     // ... la operación ...
    /// }
    /// </code>
    /// </remarks>
    public sealed class PerfTimer : IDisposable
    {
        /// <summary>
        /// Cached after the first read; Reset clears it. Not synchronised, so two threads may both
        /// read the setting, which is harmless.
        /// </summary>
        private static bool? _habilitado;
        private readonly string _operacion;
        private readonly long _umbralMs;
        private readonly Stopwatch _sw;

        private PerfTimer(string operacion, long umbralMs)
        {
            _operacion = operacion;
            _umbralMs = umbralMs;
            _sw = Stopwatch.StartNew();
        }

        /// <summary>
        /// Inicia la medición de una operación con nombre. Dispose al final del
        /// bloque escribe el tiempo transcurrido al log DEBUG si alcanza
        /// <paramref name="umbralMs"/>.
        /// </summary>
        public static IDisposable Medir(string operacion, long umbralMs = 0) =>
            Habilitado ? new PerfTimer(operacion, umbralMs) : NoOp.Instancia;

        public void Dispose()
        {
            _sw.Stop();
            // With the default threshold of 0, every measurement is logged.
            if (_sw.ElapsedMilliseconds >= _umbralMs)
                AppLogger.Debug($"[PERF] {_operacion}: {_sw.ElapsedMilliseconds} ms");
        }

        /// <summary>Lee una sola vez PERF_TELEMETRIA de la configuración de la caja.</summary>
        private static bool Habilitado
        {
            get
            {
                // A read failure is also cached as false, so a broken setting does not slow down
                // every call.
                if (_habilitado.HasValue) return _habilitado.Value;
                try
                {
                    // Only "TRUE" in any case or "1" turns it on; any other value leaves it off.
                    string valor = (ConfigCaja.Get("PERF_TELEMETRIA", "FALSE") ?? string.Empty).Trim();
                    _habilitado = string.Equals(valor, "TRUE", StringComparison.OrdinalIgnoreCase) || valor == "1";
                }
                catch
                {
                    _habilitado = false;
                }
                return _habilitado.Value;
            }
        }

        /// <summary>Olvida el valor leído para que se vuelva a consultar.</summary>
        public static void Reset() => _habilitado = null;

        /// <summary>Timer desechado cuando la telemetría está desactivada.</summary>
        private sealed class NoOp : IDisposable
        {
            public static readonly NoOp Instancia = new NoOp();
            public void Dispose() { }
        }
    }
}
