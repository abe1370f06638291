using DevExpress.XtraEditors;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using System.Drawing;
using static IxriZo.Core.Compras.RecepcionOrdenCompra;

namespace IxriZo.Compras;

/// <summary>
/// Pinta el "pill" de estatus de una orden de compra. Un estatus desconocido se muestra
/// igual, con los colores neutros.
/// </summary>
internal static class EstatusOrdenCompraUi
{
    /// <summary>
    /// Maps the status verdict to a semantic color and takes its soft variant. Any verdict other
    /// than good, warning or bad, including a null status, falls to neutral.
    /// </summary>
    public static (Color Fondo, Color Texto) Colores(string? estatus) =>
        ColorSemantico.Suave(Juicio(estatus) switch
        {
            JuicioEstatus.Bueno => ColorSemantico.Bueno,
            JuicioEstatus.Alerta => ColorSemantico.Alerta,
            JuicioEstatus.Malo => ColorSemantico.Malo,
            _ => ColorSemantico.Neutro,
        });

    public static void Pintar(LabelControl etiqueta, string? estatus)
    {
        var (fondo, texto) = Colores(estatus);
        // A null status shows as empty text.
        etiqueta.Text = estatus ?? string.Empty;
        etiqueta.Appearance.BackColor = fondo;
        etiqueta.Appearance.ForeColor = texto;
        // Without these flags DevExpress ignores the assigned colors and keeps the skin defaults.
        etiqueta.Appearance.Options.UseBackColor = true;
        etiqueta.Appearance.Options.UseForeColor = true;
    }
}
