using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraTab;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Lectura del texto visible de cada control de un formulario, junto con el control que lo
    /// muestra, sin modificar la UI.
    /// </summary>
    internal static class TextosDePantalla
    {
        internal readonly record struct Texto(string Valor, Control Destino);

        /// <summary>
        /// Recorre el formulario y devuelve cada texto visible con el control al que pertenece.
        /// Grids y memos se omiten: su contenido no es texto de la pantalla.
        /// </summary>
        public static List<Texto> Leer(Control raiz)
        {
            var salida = new List<Texto>();
            Recorrer(raiz, salida);
            return salida;
        }

        /// <summary>Devuelve el control de la <paramref name="ocurrencia"/>-ésima aparición de un
        /// texto, en orden de recorrido (0 la primera), o null si no la hay.</summary>
        public static Control Buscar(Control raiz, string valor, int ocurrencia)
        {
            var vistos = 0;
            foreach (var (v, destino) in Leer(raiz))
                if (string.Equals(v, valor, StringComparison.Ordinal) && vistos++ == ocurrencia)
                    return destino;
            return null;
        }

        /// <summary>Selecciona las hojas de tab que contienen al destino y, cuando se puede,
        /// le da el foco a él o al siguiente control seleccionable.</summary>
        public static void Enfocar(Control destino)
        {
            // Every enclosing tab page is selected, from the inside out, so nested tabs all end up
            // showing the target.
            for (Control c = destino; c != null; c = c.Parent)
            {
                if (c is XtraTabPage xt && xt.TabControl != null) xt.TabControl.SelectedTabPage = xt;
                else if (c is TabPage t && t.Parent is System.Windows.Forms.TabControl tc) tc.SelectedTab = t;
            }
            try
            {
                // Las hojas de tab y los layouts ya quedan a la vista al seleccionarlos: no se enfocan.
                if (destino is XtraTabPage or TabPage or LayoutControl) return;
                if (!destino.Visible) return;
                if (destino.CanSelect) { destino.Focus(); return; }
                // A container that cannot take focus hands it to its first selectable child;
                // failing that, the parent moves focus to the next control after it.
                if (destino.HasChildren && destino.SelectNextControl(null, true, true, true, false)) return;
                destino.Parent?.SelectNextControl(destino, true, true, true, false);
            }
            catch (Exception ex)
            {
                // A focus failure is only logged: selecting the tabs has already made the target
                // visible.
                IxriZo.Helpers.AppLogger.Debug("[TextosDePantalla] enfocar: " + ex.Message);
            }
        }

        private static void Recorrer(Control c, List<Texto> salida)
        {
            switch (c)
            {
                // Las CELDAS van fuera: no son texto de la pantalla sino contenido.
                case GridControl:
                case DevExpress.XtraEditors.MemoEdit:
                    return;
                case LayoutControl lc:
                    foreach (BaseLayoutItem it in lc.Items)
                        if (it.Visibility != LayoutVisibility.Never && it.TextVisible)
                            Agregar(salida, it.Text, (it as LayoutControlItem)?.Control ?? lc);
                    break;
                case XtraTabPage xtp:
                    Agregar(salida, xtp.Text, xtp);
                    break;
                case TabPage tp:
                    Agregar(salida, tp.Text, tp);
                    break;
                case CheckEdit ce:
                    Agregar(salida, ce.Properties.Caption, ce);
                    // For editors this returns without visiting children, so their inner controls
                    // are not read as screen text.
                    return;
                case RadioGroup rg:
                    foreach (DevExpress.XtraEditors.Controls.RadioGroupItem it in rg.Properties.Items)
                        Agregar(salida, it.Description, rg);
                    return;
                case ComboBoxEdit cb:
                    foreach (var it in cb.Properties.Items)
                        Agregar(salida, it?.ToString(), cb);
                    return;
                // Any other editor shows user data, not a label, so it is skipped entirely.
                case BaseEdit:
                    return;
                // Etiquetas, grupos y botones llevan su propio Text.
                case LabelControl or Label or GroupControl or GroupBox or SimpleButton or System.Windows.Forms.ButtonBase:
                    Agregar(salida, c.Text, c);
                    break;
            }
            foreach (Control ch in c.Controls) Recorrer(ch, salida);
        }

        private static void Agregar(List<Texto> salida, string valor, Control destino)
        {
            if (!string.IsNullOrWhiteSpace(valor))
                salida.Add(new Texto(valor.Trim(), destino));
        }
    }
}
