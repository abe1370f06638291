namespace IxriZo.Helpers;

using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Trabajo pesado en un hilo de FONDO y, al volver, la respuesta en el hilo de
/// la ventana.
/// </summary>
/// <remarks>
/// <para>Si la ventana todavía no tiene handle, la respuesta queda en cola y se
/// entrega al crearse el handle o al desecharse la ventana. Si la ventana ya se
/// cerró, el resultado va a <c>sinVentana</c> y una falla se anota en el log.</para>
/// </remarks>
internal sealed class SegundoPlanoUi
{
    private readonly Control _ventana;
    private readonly ConcurrentQueue<Action> _pendientes = new ConcurrentQueue<Action>();

    public SegundoPlanoUi(Control ventana)
    {
        // The handlers below are attached once per instance, so one instance should serve a window
        // for its whole life.
        _ventana = ventana ?? throw new ArgumentNullException(nameof(ventana));
        // El trabajo terminó antes de que la ventana tuviera handle: al crearse
        // se entrega lo que quedó en cola.
        _ventana.HandleCreated += (_, _) =>
        {
            if (!_pendientes.IsEmpty)
            {
                // BeginInvoke posts Recoger to the window thread; it can throw if the handle is
                // destroyed in between.
                try { _ventana.BeginInvoke(new Action(Recoger)); }
                catch (InvalidOperationException) { }
            }
        };
        // Al desecharse la ventana se vacía la cola para que ninguna tarea quede
        // sin terminar.
        _ventana.Disposed += (_, _) => Recoger();
    }

    /// <summary>Ejecuta en el hilo actual todas las entregas que quedaron en cola.</summary>
    public void Recoger()
    {
        // Deliveries run on the calling thread, so only the window thread or the Disposed handler
        // should call this.
        while (_pendientes.TryDequeue(out var entrega))
            entrega();
    }

    /// <summary>
    /// <paramref name="trabajo"/> corre en segundo plano y <paramref name="alTerminar"/>
    /// vuelve al hilo de la ventana — también cuando <paramref name="trabajo"/>
    /// se cayó. Si la ventana ya se cerró, <paramref name="sinVentana"/> recibe el
    /// resultado en lugar de <paramref name="alTerminar"/>, y una falla del
    /// trabajo se anota en el log. Puede ser null.
    /// </summary>
    /// <returns>
    /// Una tarea que termina siempre, después de entregar el resultado a
    /// <paramref name="alTerminar"/> o a <paramref name="sinVentana"/>.
    /// </returns>
    public Task Correr<T>(
        Func<T> trabajo,
        Action<Task<T>> alTerminar,
        Action<T>? sinVentana = null)
    {
        if (trabajo == null) throw new ArgumentNullException(nameof(trabajo));
        if (alTerminar == null) throw new ArgumentNullException(nameof(alTerminar));

        var fin = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The continuation runs on the thread pool whether the work succeeded, failed or was
        // cancelled.
        Task.Run(trabajo).ContinueWith(t =>
        {
            // Solo uno de los dos finales llega a ejecutarse.
            int ultimoHecho = 0;

            try
            {
                // A closed window can no longer take BeginInvoke, so the result goes straight to
                // AlVacio.
                if (_ventana.IsDisposed)
                {
                    AlVacio("la ventana ya se cerró");
                    return;
                }
                if (_ventana.IsHandleCreated)
                {
                    // Queued first, so the Disposed handler can still deliver it if the posted call is dropped.
                    _pendientes.Enqueue(StepUno);
                    _ventana.BeginInvoke(new Action(Recoger));
                    return;
                }
            }
            catch (InvalidOperationException) when (!_ventana.IsDisposed)
            {
                // El handle se perdió sin cerrar la ventana: la entrega va a la cola.
            }
            catch (InvalidOperationException)
            {
                // La ventana se cerró mientras se entregaba.
                AlVacio("la ventana se cerró al entregar");
                return;
            }

            // The delivery is queued first and then re-checked, in case the handle was created or
            // the window disposed just before.
            _pendientes.Enqueue(StepUno);
            try
            {
                // If the window closed in this gap, draining here lets StepUno route the result to
                // AlVacio.
                if (_ventana.IsDisposed) Recoger();
                else if (_ventana.IsHandleCreated) _ventana.BeginInvoke(new Action(Recoger));
            }
            catch (InvalidOperationException) { }

            // En el hilo de la ventana: entrega el resultado a alTerminar.
            void StepUno()
            {
                // Checked before taking the flag, so AlVacio can still claim the result when the
                // window is closing.
                if (_ventana.IsDisposed || _ventana.Disposing)
                {
                    AlVacio("la ventana ya se cerró");
                    return;
                }
                if (Interlocked.Exchange(ref ultimoHecho, 1) != 0) return;

                try
                {
                    alTerminar(t);
                }
                finally
                {
                    // The returned task completes even if alTerminar throws; that exception stays
                    // on the window thread.
                    fin.TrySetResult();
                }
            }

            // Sin ventana: anota la falla o entrega el resultado a sinVentana.
            void AlVacio(string porque)
            {
                if (Interlocked.Exchange(ref ultimoHecho, 1) != 0) return;

                try
                {
                    // A failure with no window is only logged; sinVentana receives successful
                    // results only.
                    if (t.IsFaulted || t.IsCanceled)
                        IxriZo.Helpers.AppLogger.Error(
                            $"[SegundoPlanoUi] {_ventana.GetType().Name}: {porque}; la falla del trabajo en segundo plano no se pudo decir en pantalla.",
                            Falla(t));
                    else sinVentana?.Invoke(t.Result);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[SegundoPlanoUi] {_ventana.GetType().Name}: lo que no se entregó tampoco se pudo anotar: {ex.Message}");
                }
                finally
                {
                    fin.TrySetResult();
                }
            }
        }, TaskScheduler.Default);
        // Completes only after one of the two endings has run.
        return fin.Task;
    }

    /// <summary>
    /// Igual que el otro, con el resultado y la falla ya separados: quien solo
    /// muestra un error no tiene que desempaquetar nada.
    /// </summary>
    public Task Correr<T>(
        Func<T> trabajo,
        Action<T> listo,
        Action<Exception> fallo,
        Action<T>? sinVentana = null)
        => Correr(trabajo, tarea =>
        {
            // Cancellation also goes to fallo, as a TaskCanceledException.
            if (tarea.IsFaulted || tarea.IsCanceled) fallo(Falla(tarea));
            else listo(tarea.Result);
        }, sinVentana);

    /// <summary>
    /// La excepción de la tarea sin el <c>AggregateException</c> que la envuelve
    /// cuando es una sola; una <c>TaskCanceledException</c> si la tarea se canceló.
    /// </summary>
    private static Exception Falla(Task t)
    {
        var todas = t.Exception;
        // A cancelled task has no Exception, so a cancellation exception is built for it.
        if (todas == null) return new TaskCanceledException(t);
        // A single inner exception is unwrapped; several stay inside the AggregateException.
        return todas.InnerExceptions.Count == 1 ? todas.InnerExceptions[0] : todas;
    }
}
