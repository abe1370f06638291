using DevExpress.XtraEditors;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Helpers;

// ════ ARCHIVO: Helpers/UiReflujo.cs ════
/// <summary>
/// Disciplina para que los formularios se reajusten solos cuando una modalidad
/// cambia qué cajas son visibles.
///
/// La regla madre es esta: NADA se dimensiona con Location/Size fija. Cada banda
/// es un <see cref="FlowLayoutPanel"/> con <c>AutoSize = true</c> que empuja lo
/// de abajo, y cada grupo sigue el alto de su banda. Así, al ocultar una caja,
/// la siguiente sube sola y los grupos encogen hasta su alto real, sin que
/// nadie calcule a mano.
/// </summary>
public static class UiReflujo
{
    /// <summary>Ancho estándar de la columna de rótulo de un <see cref="CampoPanel"/>.</summary>
    public const int AnchoRotulo = 78;

    /// <summary>Alto estándar de una celda de formulario de una sola línea.</summary>
    public const int AltoCelda = 26;

    /// <summary>
    /// Celda de formulario (rótulo + editor) con margen uniforme. Los helpers que la
    /// crean la enganchan al alto de sus editores, para que un editor que crece no
    /// quede recortado por la celda.
    /// </summary>
    public sealed class CampoPanel : Panel
    {
        public CampoPanel()
        {
            Margin = new Padding(0, 3, 12, 3);
            Padding = new Padding(0);
        }
    }

    /// <summary>
    /// Celda de UN SOLO control sin rótulo propio, que aun así conserva el
    /// <see cref="CampoPanel"/> y su margen uniforme.
    ///
    /// Úsala en vez de incrustar el control crudo adentro de un
    /// <see cref="Banda"/>: un control suelto arrastra su propio margen. La celda
    /// le da a todos el mismo.
    /// </summary>
    public static CampoPanel CampoSuelto(Control control, int ancho = 0, int alto = AltoCelda)
    {
        if (control == null) throw new ArgumentNullException(nameof(control));
        if (ancho > 0) control.Width = ancho;

        var celda = new CampoPanel
        {
            Size   = new Size(control.Width + 4, Math.Max(alto, control.Height)),
            Margin = new Padding(0, 3, 12, 3)
        };
        // Centres the control vertically in the cell; if the control is taller than alto, the cell
        // already took its height, so top stays at 0.
        control.Location = new Point(0, Math.Max(0, (celda.Height - control.Height) / 2));
        celda.Controls.Add(control);
        SeguirAlEditor(celda, alto);
        return celda;
    }

    /// <summary>
    /// Crea un <see cref="CampoPanel"/> con su rótulo alineado a la izquierda y el
    /// editor centrado en la línea.
    /// <paramref name="anchoEditor"/> = 0 deja el ancho nativo del control.
    /// </summary>
    public static CampoPanel Campo(string rotulo, Control editor, int anchoEditor,
        int anchoRotulo = AnchoRotulo, int alto = AltoCelda)
    {
        if (editor == null) throw new ArgumentNullException(nameof(editor));

        var celda = new CampoPanel
        {
            Size   = new Size(anchoRotulo + (anchoEditor > 0 ? anchoEditor : editor.Width) + 8, alto),
            Margin = new Padding(0, 3, 12, 3)
        };

        if (!string.IsNullOrEmpty(rotulo))
        {
            var lbl = new LabelControl
            {
                Text         = rotulo,
                Location     = new Point(0, (alto - 16) / 2 + 1),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size         = new Size(anchoRotulo - 4, 16)
            };
            celda.Controls.Add(lbl);
        }

        // Without a label the editor starts at x = 0, so no empty label column is reserved.
        editor.Location = new Point(string.IsNullOrEmpty(rotulo) ? 0 : anchoRotulo,
                                    Math.Max(0, (alto - editor.Height) / 2));
        if (anchoEditor > 0) editor.Width = anchoEditor;
        celda.Controls.Add(editor);
        SeguirAlEditor(celda, alto);
        return celda;
    }

    /// <summary>
    /// Hooks every non-label child of the cell so the cell's height follows its tallest editor,
    /// never dropping below altoMinimo. Labels are skipped: they have a fixed height and must not
    /// drive the cell's height.
    /// </summary>
    private static void SeguirAlEditor(CampoPanel celda, int altoMinimo)
    {
        void Reajustar()
        {
            int alto = altoMinimo;
            foreach (Control c in celda.Controls)
            {
                if (c is LabelControl) continue;
                alto = Math.Max(alto, c.Height);
            }
            if (celda.Height != alto) celda.Height = alto;
            // Encima del alto exigido el editor queda centrado; el rótulo, un
            // píxel más abajo, para asentarse sobre la línea base.
            foreach (Control c in celda.Controls)
            {
                // Example: alto = 30 with a 16-px label gives top 8 for the label; a 20-px editor
                // gets top 5.
                int top = c is LabelControl ? (alto - c.Height) / 2 + 1
                                            : Math.Max(0, (alto - c.Height) / 2);
                if (c.Top != top) c.Top = top;
            }
        }

        void Seguir(object? _, EventArgs __) => Reajustar();
        // ControlAdded also covers editors added after the helper runs, so a late editor still
        // resizes the cell.
        void Seguir2(object? _, ControlEventArgs e)
        {
            // Si entra un editor posterior a la construcción, engánchalo también.
            if (e.Control is not LabelControl) e.Control.SizeChanged += Seguir;
            Reajustar();
        }
        foreach (Control c in celda.Controls)
            if (c is not LabelControl) c.SizeChanged += Seguir;
        celda.ControlAdded += Seguir2;
        Reajustar();
    }

    /// <summary>
    /// Varios controles bajo un mismo rótulo de grupo (<c>RADICACIÓN:</c>,
    /// <c>VOLUMEN:</c>…). La altura de la celda es la del más alto entre
    /// <paramref name="controles"/>, para que ninguno quede recortado.
    /// Los controles conservan su ancho nativo y se separan con un espacio fijo.
    /// </summary>
    public static CampoPanel CampoMulti(string rotulo, int anchoRotulo, params Control[] controles)
    {
        if (controles == null || controles.Length == 0)
            throw new ArgumentException("Se requiere al menos un control.", nameof(controles));

        int alto = AltoCelda;
        foreach (var c in controles) alto = Math.Max(alto, c.Height);

        var celda = new CampoPanel { Margin = new Padding(0, 3, 12, 3) };
        int x = 0;
        if (!string.IsNullOrEmpty(rotulo))
        {
            var lbl = new LabelControl
            {
                Text         = rotulo,
                Location     = new Point(0, (alto - 16) / 2 + 1),
                AutoSizeMode = LabelAutoSizeMode.None,
                Size         = new Size(anchoRotulo - 4, 16)
            };
            celda.Controls.Add(lbl);
            x = anchoRotulo;
        }
        foreach (var c in controles)
        {
            c.Location = new Point(x, Math.Max(0, (alto - c.Height) / 2));
            celda.Controls.Add(c);
            x += c.Width + 6;
        }

        // The loop leaves x with one trailing 6-px gap; it is taken back out and 4 px of slack
        // added. Math.Max keeps the width at least 1.
        celda.Size = new Size(Math.Max(1, x - 6 + 4), alto);
        // The minimum is AltoCelda rather than alto, so the cell can shrink back if its tallest
        // control gets smaller later.
        SeguirAlEditor(celda, AltoCelda);
        return celda;
    }

    /// <summary>
    /// Banda de campos que reacomoda sus controles cuando los ocultas. La clave es
    /// <c>WrapContents = true</c> + <c>AutoSize</c>: ocultar un control no le deja
    /// un hueco, fluye el resto y la banda encoge o crece sola.
    /// </summary>
    public static FlowLayoutPanel Banda(params Control[] campos)
    {
        var banda = new FlowLayoutPanel
        {
            Dock          = DockStyle.Top,
            AutoSize      = true,
            AutoSizeMode  = AutoSizeMode.GrowAndShrink,
            WrapContents  = true,
            AutoScroll    = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding       = new Padding(6, 4, 6, 4)
        };

        if (campos != null && campos.Length > 0)
            banda.Controls.AddRange(campos);

        return banda;
    }

    /// <summary>
    /// Acopla una <see cref="FlowLayoutPanel"/> a su contenedor y hace que este
    /// reajuste su alto al de la banda.
    ///
    /// Un contenedor puede colapsarse a mano con <see cref="BandaAcoplada.Plegado"/>.
    ///
    /// Las orillas (el título del grupo, la línea) varían de un tema a otro. No se
    /// recalculan: la holgura que había la primera vez que se midió se conserva.
    /// </summary>
    public static BandaAcoplada EnContenedor(Control contenedor, FlowLayoutPanel banda)
    {
        if (contenedor == null) throw new ArgumentNullException(nameof(contenedor));
        if (banda == null) throw new ArgumentNullException(nameof(banda));

        var grupo    = contenedor;
        grupo.Controls.Add(banda);
        var acoplada = new BandaAcoplada(banda);

        // The border is the gap between the container's height and its display area, which is the
        // title and frame. It is measured on the first pass with a usable width and then kept, so
        // later theme changes do not move it.
        int marco    = -1;        // se toma una sola vez
        bool ajustando = false;

        void Reajustar()
        {
            // Setting grupo.Height raises the container's SizeChanged, which calls back into
            // Reajustar; this flag stops that call from recursing.
            if (ajustando) return;
            // Until the band has a width, its wrapped height has no meaning, and measuring the
            // border too early would fix it at a wrong value.
            if (banda.Width <= 0) return;  // todavía no hay ancho del cual medir el alto
            if (marco < 0)
            {
                marco = grupo.Height - grupo.DisplayRectangle.Height;
                if (marco < 0) marco = 0;
            }
            // When folded, the container keeps only its border (at least 1 px), so the title stays
            // visible.
            int deseado = acoplada.Plegado ? Math.Max(1, marco)
                                           : banda.Height + marco;
            // A difference of 1 px or less is ignored, so rounding between layout passes does not
            // start a resize loop.
            if (Math.Abs(grupo.Height - deseado) <= 1) return;
            ajustando = true;
            try { grupo.Height = Math.Max(1, deseado); }
            finally { ajustando = false; }
        }

        acoplada.Reajustar = Reajustar;

        banda.SizeChanged += (_, _) => Reajustar();
        // Hiding or showing a child changes the band's layout without always raising SizeChanged,
        // so Layout also triggers the resize.
        banda.Layout      += (_, _) => Reajustar();  // Visible no avisa por SizeChanged
        grupo.SizeChanged += (_, _) => Reajustar();
        grupo.HandleCreated += (_, _) => Reajustar();

        return acoplada;
    }

    /// <summary>Banda acoplada a su contenedor, que puede plegarse.</summary>
    public sealed class BandaAcoplada
    {
        private readonly FlowLayoutPanel _banda;
        private bool _plegado;

        internal BandaAcoplada(FlowLayoutPanel banda) => _banda = banda;

        internal Action? Reajustar { get; set; }

        /// <summary>Dobla o despliega la banda sin deformar el contenedor.</summary>
        public bool Plegado
        {
            get => _plegado;
            set
            {
                if (_plegado == value) return;
                _plegado      = value;
                // The band is hidden before the resize so that the container shrinks to its border
                // alone.
                _banda.Visible = !value;
                Reajustar?.Invoke();
            }
        }
    }

    /// <summary>
    /// Activa el scroll de la ventana sólo cuando las bandas fijas (arriba y abajo)
    /// más el alto mínimo del cuerpo no caben en el área cliente.
    /// </summary>
    public static void ScrollCuandoNoCabe(Form ventana, int altoMinimoCuerpo = 180)
    {
        if (ventana == null) throw new ArgumentNullException(nameof(ventana));

        ventana.AutoScroll = true;
        bool ajustando = false;

        void Reajustar()
        {
            if (ajustando) return;
            int arriba = 0;
            int abajo  = 0;
            foreach (Control c in ventana.Controls)
            {
                // Only Top and Bottom docked children count as the fixed bands. Fill or undocked
                // controls are the body, which altoMinimoCuerpo stands in for.
                if (c.Dock == DockStyle.Top) arriba += Math.Max(0, c.Height);
                else if (c.Dock == DockStyle.Bottom) abajo += Math.Max(0, c.Height);
            }
            int necesario = ventana.Padding.Vertical + arriba + abajo + altoMinimoCuerpo;
            // When everything fits, a zero minimum turns scrolling off. Otherwise the scroll area
            // covers the padding, the top and bottom bands and the minimum body.
            var minimo = new Size(0, necesario <= ventana.ClientSize.Height
                                     ? 0
                                     : necesario);
            // Setting AutoScrollMinSize triggers layout again, which calls back into this method;
            // the equality check and the flag stop the loop.
            if (ventana.AutoScrollMinSize == minimo) return;
            ajustando = true;
            try { ventana.AutoScrollMinSize = minimo; }
            finally { ajustando = false; }
        }

        ventana.Layout      += (_, _) => Reajustar();
        ventana.SizeChanged += (_, _) => Reajustar();
        ventana.Shown       += (_, _) => Reajustar();
    }

    /// <summary>
    /// Muestra u oculta la celda (<see cref="CampoPanel"/>) que contiene al control;
    /// si no está dentro de una celda, el control mismo.
    /// </summary>
    public static void MostrarCampo(Control control, bool visible)
    {
        if (control == null) return;

        Control? celda = control;
        // Walks up the parents to the nearest cell, so the label and margin are hidden together
        // with the editor. Hiding only the editor would leave a gap in the band.
        while (celda != null && celda is not CampoPanel)
            celda = celda.Parent;

        (celda ?? control).Visible = visible;
    }
}
