using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    /// <summary>
    /// Pantallita para elegir qué hacer con la orden al recibirla: esperar el resto,
    /// cerrar la orden o no guardar.
    /// </summary>
    internal static class RecepcionOrdenCompraUi
    {
        /// <summary>Pone los textos en español a los botones.</summary>
        private static void RenombrarBotones(object? sender, XtraMessageShowingArgs e)
        {
            ((System.Windows.Forms.Control)e.Buttons[System.Windows.Forms.DialogResult.Yes]).Text = "Esperar el resto";
            ((System.Windows.Forms.Control)e.Buttons[System.Windows.Forms.DialogResult.No]).Text = "Cerrar la orden";
            ((System.Windows.Forms.Control)e.Buttons[System.Windows.Forms.DialogResult.Cancel]).Text = "No guardar";
        }

        /// <summary>Arma el mensaje de resumen que se le muestra al usuario.</summary>
        public static string Resumen(IReadOnlyList<RecepcionOrdenCompraService.ResultadoOrden> resultados)
        {
            // Empty or null input yields an empty string, so the caller can test the result for
            // length before showing anything.
            if (resultados is null || resultados.Count == 0) return string.Empty;
            // One line per order, in the order given; the texts are joined with a bare newline.
            return string.Join("\n", resultados.Select(r => r.Texto));
        }
    }
}
