using DevExpress.XtraBars;
using DevExpress.XtraBars.Alerter;
using IxriZo.Helpers;

namespace IxriZo.Cajas;

/// <summary>
/// La pintura del aviso, aparte del reloj: el texto del botón y el globo que brinca. La ventana a la que apunta el globo y quién escucha sus clics
/// vienen por argumento.
/// </summary>
internal static class TraspasosAvisoUi
{
    /// <summary>Así llega el aviso a la barra: con el número y una tinta suave de alerta, visible solo cuando hay algo que responder.</summary>
    public static void PintarBoton(BarButtonItem boton, int total)
    {
        boton.Caption = TraspasosAviso.TextoBoton(total);
        // Singular or plural wording depending on the count.
        boton.Hint = total == 1
            ? "Un traspaso de otra caja espera que esta caja lo acepte o lo rechace. Haga clic para revisarlo."
            : "Traspasos de otras cajas esperan que esta caja los acepte o los rechace. Haga clic para revisarlos.";
        var (fondo, tinta) = ColorSemantico.Suave(ColorSemantico.Alerta);
        var normal = boton.ItemAppearance.Normal;
        normal.BackColor = fondo;
        normal.ForeColor = tinta;
        normal.Options.UseBackColor = true;
        normal.Options.UseForeColor = true;
        // The button is hidden at 0, so it only appears while something is waiting.
        boton.Visibility = total > 0 ? BarItemVisibility.Always : BarItemVisibility.Never;
    }

    /// <summary>
    /// El globo que brinca al llegar un traspaso. <paramref name="alHacerClic"/> lo pasa quien levantó el aviso; el globo no decide nada, solo lo llama.
    /// </summary>
    public static AlertControl CrearGlobo(Action alHacerClic)
    {
        // The balloon closes itself after 9 seconds. A failure inside the click action is logged
        // and does not reach the control.
        var el = new AlertControl { AutoFormDelay = 9000, FormShowingEffect = (AlertFormShowingEffect)7 };
        el.AlertClick += (_, _) =>
        {
            try { alHacerClic(); }
            catch (Exception ex) { AppLogger.Warn($"[TraspasosAviso] el clic en el globo falló: {ex.Message}"); }
        };
        return el;
    }

    public static void MostrarGlobo(AlertControl globo, Form dueño, TraspasosAviso aviso, TraspasoCajaService.Traspaso t)
    {
        // The transfer id travels in the Tag, so whoever handles the click can tell which transfer
        // it was. A failure to show the balloon is logged and never stops the notice.
        try { globo.Show(dueño, new AlertInfo(TraspasosAviso.TituloGlobo, aviso.TextoGlobo(t)) { Tag = t.IdTraspasoCaja }); }
        catch (Exception ex) { AppLogger.Warn($"[TraspasosAviso] no se pudo mostrar el globo del traspaso {t.Folio}: {ex.Message}"); }
    }
}
