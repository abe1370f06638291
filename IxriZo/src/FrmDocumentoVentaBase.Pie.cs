using System.Drawing;
using DevExpress.XtraEditors;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>Deja la etiqueta de totales sin fondo propio, al frente del gradiente del pie.</summary>
        private static void Preparar(LabelControl lbl)
        {
            if (lbl == null) return;
            lbl.BackColor = Color.Transparent;
            lbl.Appearance.BackColor = Color.Transparent;
            lbl.Appearance.Options.UseBackColor = true;
            lbl.BringToFront();
        }

        /// <summary>Pinta la etiqueta de totales con el color del pie táctil.</summary>
        private static void PrepararEnFooter(LabelControl lbl, Color color)
        {
            if (lbl == null) return;
            lbl.Appearance.ForeColor = color;
            lbl.Appearance.Options.UseForeColor = true;
        }
    }
}
