using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Contabilidad;

/// <summary>
/// Contenedor en banda para las pantallas contables. Dispone editores y botones
/// uno tras otro y se acomoda solo: lo que no cabe baja a otra fila en vez de
/// desbordarse.
/// </summary>
public sealed class BandaContable : FlowLayoutPanel
{
    public BandaContable()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Wrapping makes items that do not fit move to a new row instead of overflowing.
        WrapContents = true;
        FlowDirection = FlowDirection.LeftToRight;
        Padding = new Padding(8, 6, 8, 6);
    }

    /// <summary>Una etiqueta con su caja.</summary>
    public BandaContable Campo(string etiqueta, Control editor, int anchoEditor)
    {
        // AutoSize is off because width and height are set by hand below from the label and editor
        // sizes.
        var grupo = new Panel { AutoSize = false, Margin = new Padding(0, 0, 10, 4) };
        var lbl = new LabelControl { Text = etiqueta, Location = new Point(0, 5) };
        grupo.Controls.Add(lbl);

        // Uses the larger of preferred and current width so long labels are not clipped, plus 6
        // pixels of gap before the editor.
        int anchoEtiqueta = Math.Max(lbl.PreferredSize.Width, lbl.Width) + 6;
        editor.Location = new Point(anchoEtiqueta, 2);
        editor.Width = anchoEditor;
        grupo.Controls.Add(editor);

        grupo.Width = anchoEtiqueta + anchoEditor + 2;
        // Group is at least 26 pixels tall so the label at y=5 fits even with short editors;
        // taller editors get 4 pixels of slack.
        grupo.Height = Math.Max(editor.Height + 4, 26);
        Controls.Add(grupo);
        return this;
    }

    public BandaContable Boton(DevExpress.XtraEditors.SimpleButton b, int ancho = 96)
    {
        b.Width = ancho;
        b.Margin = new Padding(0, 2, 8, 4);
        Controls.Add(b);
        return this;
    }

    /// <summary>Un control suelto: texto de estado, leyenda, etc.</summary>
    public BandaContable Suelto(Control c, int ancho)
    {
        c.Width = ancho;
        c.Margin = new Padding(0, 2, 8, 4);
        Controls.Add(c);
        return this;
    }
}
