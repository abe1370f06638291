using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Helpers
{
    public static class ControlesUi
    {
        /// <summary>
        /// Quita todos los controles hijos de un contenedor y los libera de forma segura.
        /// <para>
        /// Se toma una copia de la colección, se vacía el contenedor con <c>Clear</c> y el
        /// <c>Dispose</c> corre después sobre la copia, de modo que nunca se recorre la
        /// colección viva mientras se liberan sus elementos.
        /// </para>
        /// <para>
        /// Si <paramref name="dueno"/> tiene manija y no está liberado, el desecho se
        /// difiere con <c>BeginInvoke</c>; si no, se hace en el acto.
        /// </para>
        /// </summary>
        public static void VaciarYLiberar(Control contenedor, Control dueno)
        {
            // Both arguments must be non-null. An empty container returns at once and disposes
            // nothing.
            if (contenedor.Controls.Count == 0) return;

            // Copia: a partir de aquí nadie recorre la colección viva.
            var quitados = contenedor.Controls.Cast<Control>().ToArray();
            contenedor.Controls.Clear();

            // BeginInvoke queues the disposal on the owner's UI thread, so it runs after the
            // current handler returns. Without a live handle, disposal happens immediately on the
            // calling thread.
            if (dueno.IsHandleCreated && !dueno.IsDisposed)
                dueno.BeginInvoke(() =>
                {
                    foreach (var control in quitados)
                        control.Dispose();
                });
            else
                foreach (var control in quitados)
                    control.Dispose();
        }
    }
}
