using System;
using System.Threading;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Registro GLOBAL de operaciones críticas en curso (venta o cierre de día).
    /// Cada marca se cuenta con un contador seguro entre hilos y se libera con
    /// Dispose.
    /// </summary>
    public static class OperacionEnCurso
    {
        /// <summary>
        /// Counters rather than flags, so nested or overlapping marks only clear when all are
        /// released.
        /// </summary>
        private static int _ventaEnCurso;
        private static int _cierreEnCurso;

        /// <summary>Hay una venta a medio cobrar.</summary>
        public static bool HayVentaEnCurso
        {
            // CompareExchange with 0/0 is an atomic read that never changes the value.
            get => Interlocked.CompareExchange(ref _ventaEnCurso, 0, 0) > 0;
        }

        /// <summary>Hay un cierre de día en curso.</summary>
        public static bool HayCierreEnCurso
        {
            get => Interlocked.CompareExchange(ref _cierreEnCurso, 0, 0) > 0;
        }

        /// <summary>Hay una operación crítica en curso (venta o cierre).</summary>
        public static bool HayOperacionCritica
        {
            get => HayVentaEnCurso || HayCierreEnCurso;
        }

        /// <summary>Marca una venta en curso. Dispose al terminarla (o al abandonarla).</summary>
        public static IDisposable MarcarVenta(string? motivo = null)
        {
            Interlocked.Increment(ref _ventaEnCurso);
            // The n shown is read after the increment and may already include other threads.
            AppLogger.Trace($"VentaEnCurso++ {motivo ?? ""} (n={_ventaEnCurso})");
            return new Token(() =>
            {
                Interlocked.Decrement(ref _ventaEnCurso);
                AppLogger.Trace($"VentaEnCurso-- {motivo ?? ""} (n={_ventaEnCurso})");
            });
        }

        /// <summary>Marca un cierre en curso. Dispose al terminarlo.</summary>
        public static IDisposable MarcarCierre(string? motivo = null)
        {
            Interlocked.Increment(ref _cierreEnCurso);
            // Unlike sales, closings are not traced in the log.
            return new Token(() => Interlocked.Decrement(ref _cierreEnCurso));
        }

        private sealed class Token : IDisposable
        {
            private Action? _release;
            public Token(Action release) { _release = release; }
            public void Dispose()
            {
                // Clearing the action makes a second Dispose do nothing, so a counter is never
                // decremented twice.
                _release?.Invoke();
                _release = null;
            }
        }
    }
}
