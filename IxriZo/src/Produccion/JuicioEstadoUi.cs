using DevExpress.XtraEditors;
using IxriZo.Core.Produccion;
using IxriZo.Helpers;

namespace IxriZo.Produccion;

/// <summary>
/// Pinta una etiqueta con el color del juicio del semáforo (verde/ámbar/rojo).
/// Al LabelControl sólo se le cambian colores y texto.
/// </summary>
internal static class JuicioEstadoUi
{
    /// <summary>Colores suaves (fondo, texto) del semáforo, vía ColorSemantico.</summary>
    public static (System.Drawing.Color Fondo, System.Drawing.Color Texto) Colores(JuicioEstado juicio)
    {
        // Any verdict outside the three known values falls back to the neutral colour, so a new
        // enum member still paints instead of throwing.
        var juicioColor = juicio switch
        {
            JuicioEstado.Bueno => ColorSemantico.Bueno,
            JuicioEstado.Alerta => ColorSemantico.Alerta,
            JuicioEstado.Malo => ColorSemantico.Malo,
            _ => ColorSemantico.Neutro,
        };
        return ColorSemantico.Suave(juicioColor);
    }

    /// <summary>Aplica texto y color a la etiqueta.</summary>
    public static void Pintar(LabelControl etiqueta, string texto, JuicioEstado juicio)
    {
        var (fondo, text) = Colores(juicio);
        etiqueta.Text = texto;
        etiqueta.Appearance.BackColor = fondo;
        etiqueta.Appearance.ForeColor = text;
        // Without the Use flags the appearance keeps the skin's colours and the assigned back and
        // fore colours are ignored.
        etiqueta.Appearance.Options.UseBackColor = true;
        etiqueta.Appearance.Options.UseForeColor = true;
    }
}
