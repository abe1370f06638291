using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraSplashScreen;
using IxriZo.Core.Bancario;

namespace IxriZo.Pagos.NetPay;

/// <summary>
/// Lo que la venta comparte para cobrarle una devolución a la tarjeta por la terminal: pedir el
/// motivo, esperar a la terminal (con pantalla) y describir el resultado.
/// </summary>
internal static class NetPayDevolucionUi
{
    public const string Titulo = "Devolución con tarjeta";

    /// <summary>
    /// Espera a la terminal SIN congelar la venta: la operación corre en segundo plano y hay
    /// pantalla de espera que se cierra sola en cualquier salida.
    /// </summary>
    public static T Esperar<T>(System.Func<Task<T>> operacion, string mensaje)
    {
        // Tracks whether the wait form actually opened, so the finally block only closes a form
        // this call showed.
        bool mostrado = false;
        try
        {
            try
            {
                SplashScreenManager.ShowDefaultWaitForm(Titulo, mensaje);
                mostrado = true;
            }
            catch
            {
                // Sin pantalla no se detiene la devolución.
            }

            // Task.Run keeps the operation's continuations off the UI thread, so blocking here on
            // GetResult cannot deadlock on the Forms synchronization context; exceptions from the
            // operation propagate unwrapped.
            return Task.Run(operacion).GetAwaiter().GetResult();
        }
        finally
        {
            if (mostrado)
            {
                // A failure closing the wait form is swallowed so it never hides the operation's
                // result or its exception.
                try { SplashScreenManager.CloseDefaultWaitForm(); } catch { }
            }
        }
    }

    /// <summary>Pide el motivo libre; null si la cajera se arrepiente.</summary>
    public static string PedirMotivo(IWin32Window owner, string pregunta, string sugerido = "")
    {
        var motivo = XtraInputBox.Show(owner, pregunta, Titulo, sugerido);
        motivo = NetPayDevolucion.NormalizarMotivo(motivo);
        // An empty or cancelled input box, after normalization, becomes null so callers treat it
        // as the cashier backing out.
        return motivo.Length == 0 ? null : motivo;
    }

    /// <summary>Lo que se le dice a la cajera según cómo terminó el intento.</summary>
    public static string Describir(ResultadoDevolucionNetPay r)
    {
        // The order matters: an unregistered request is reported first, then approval, then the
        // unconfirmed case, and anything else falls back to the service message.
        if (!r.Registrada)
            return $"{r.Monto:C2}: no se registró la solicitud. {r.Mensaje}";

        if (r.Aprobada)
            return $"{r.Monto:C2}: NetPay los devolvió a la tarjeta (código {r.Codigo})." +
                   (r.Asentada || string.IsNullOrEmpty(r.AvisoAsiento)
                        ? string.Empty
                        : " No se asentaron en el corte (" + r.AvisoAsiento +
                          "): se asientan desde «Devoluciones con tarjeta».");

        // Unconfirmed means the money may already be back on the card, so the cashier is told to
        // check before refunding another way to avoid paying twice.
        if (r.Estatus == "SIN_CONFIRMAR")
            return $"{r.Monto:C2}: NetPay no contestó y no se sabe si los devolvió. Revise el portal de NetPay ANTES de regresar " +
                   "el dinero de otra manera; queda en «Devoluciones con tarjeta».";

        return $"{r.Monto:C2}: {r.Mensaje}";
    }
}
