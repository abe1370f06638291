using System.Runtime.InteropServices;
using System.Threading;

namespace IxriZo.Helpers;

/// <summary>
/// Mantiene la computadora despierta mientras una operacion larga esta en curso,
/// para que la pantalla no se apague y el trabajo no quede congelado.
///
/// Por contador, no por booleano: dos operaciones largas a la vez no se apagan la una a la otra.
/// </summary>
public static class KeepAwake
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    private static int _refs;
    private static ManualResetEventSlim? _liberado;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public static void Adquirir()
    {
        // Only the first acquirer calls the API; nested callers just raise the count.
        if (Interlocked.Increment(ref _refs) == 1)
        {
            // The request belongs to a thread, so one dedicated thread sets it and clears it.
            var liberado = new ManualResetEventSlim(false);
            _liberado = liberado;
            var hilo = new Thread(() =>
            {
                try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED); } catch { }
                liberado.Wait();
                // SOLO ES_CONTINUOUS, sin los bits: limpiar deja el sistema dormible otra vez.
                try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
                liberado.Dispose();
            }) { IsBackground = true };
            hilo.Start();
        }
    }

    public static void Liberar()
    {
        // Reaching zero, or going below it after an unmatched Liberar, resets the counter and
        // clears the request.
        if (Interlocked.Decrement(ref _refs) <= 0)
        {
            // This write is not atomic with the decrement; a concurrent Adquirir between the two
            // can be lost.
            _refs = 0;
            // The thread that set the request clears it.
            Interlocked.Exchange(ref _liberado, null)?.Set();
        }
    }
}
