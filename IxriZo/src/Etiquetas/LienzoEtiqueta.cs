using System.ComponentModel;
using IxriZo.Core.Etiquetas;

namespace IxriZo.Etiquetas;

/// <summary>
/// Lienzo del diseño: el tamaño REAL de la etiqueta a zoom, con los elementos colocados en
/// milímetros y marcas de selección. El pintado es el del backend
/// (<see cref="EtiquetaRenderer.Dibujar"/>), así que el editor no muestra un aproximado: muestra
/// la etiqueta que saldrá. El movimiento se apoya (imán de la rejilla; Alt suelta el imán) y, con
/// Ctrl, la rueda acerca o aleja; los elementos se mueven también con las flechas (Ctrl fino).
/// </summary>
internal sealed class LienzoEtiqueta : Control
{
    private enum Modo
    {
        Nada,
        Mover,
        Redimensionar
    }

    private Modo _modo = Modo.Nada;
    private PointF _agarreMm;
    private float _origenXPx;
    private float _origenYPx;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EtiquetaPlantilla? Plantilla { get; set; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EtiquetaDatos Datos { get; set; } = EtiquetaDatos.Ejemplo();

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public EtiquetaElemento? Seleccionado { get; private set; }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float Zoom { get; set; } = 5f;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Rejilla { get; set; } = true;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float PasoImanMm { get; set; } = 0.5f;

    /// <summary>La plantilla se MODIFICÓ (un elemento movido o redimensionado).</summary>
    public event EventHandler? PlantillaModificada;

    /// <summary>Cambió la selección — el panel de propiedades se repuebla.</summary>
    public event EventHandler? SeleccionCambiada;

    public LienzoEtiqueta()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = Color.FromArgb(105, 110, 118);
    }

    public void Seleccionar(EtiquetaElemento? el)
    {
        if (ReferenceEquals(Seleccionado, el)) return;
        Seleccionado = el;
        Invalidate();
        SeleccionCambiada?.Invoke(this, EventArgs.Empty);
    }

    /* •••••••••••••••••••••••••••••••••••••••••• PINTADO ••••••••••••••••••••••••••••••••••••••••• */

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (Plantilla is null || Plantilla.AnchoMm <= 0f || Plantilla.AltoMm <= 0f) return;

        float pxW = Plantilla.AnchoMm * Zoom;
        float pxH = Plantilla.AltoMm * Zoom;
        // The sheet is centred in the client area but never starts closer than 10 px to the edge;
        // when it is larger than the control it is anchored at 10 px. OnPaint stores this origin,
        // and AMilimetros reads it to map the mouse.
        _origenXPx = Math.Max(10f, (ClientSize.Width - pxW) / 2f);
        _origenYPx = Math.Max(10f, (ClientSize.Height - pxH) / 2f);

        // La "hoja" de la etiqueta: borde y sombra, y el renderer encima en milímetros.
        using (var sombra = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
            g.FillRectangle(sombra, _origenXPx + 3, _origenYPx + 3, pxW, pxH);
        g.FillRectangle(Brushes.White, _origenXPx, _origenYPx, pxW, pxH);

        DibujarRejilla(g, pxW, pxH);

        var estado = g.Save();
        try
        {
            // PageUnit=MM + PageScale (zoom a 25.4/dpi) hace que las unidades de la página sean
            // milímetros: el renderer coloca cada elemento justo donde caerá la caja en papel.
            float escala = Zoom * 25.4f / (g.DpiX > 0 ? g.DpiX : 96f);
            g.PageUnit = GraphicsUnit.Millimeter;
            g.PageScale = escala;
            // The translation is applied in page millimetres, so the pixel origin is divided by
            // Zoom. This matters because TranslateTransform runs after PageUnit and PageScale are
            // set.
            g.TranslateTransform(_origenXPx / Zoom, _origenYPx / Zoom);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            EtiquetaRenderer.Dibujar(g, 0f, 0f, Plantilla, Datos, escala);
            DibujarMarcas(g);
        }
        finally
        {
            // Restoring the state puts back pixel units and the original transform, so the closing
            // border below is drawn in pixels.
            g.Restore(estado);
        }

        g.DrawRectangle(Pens.DimGray, _origenXPx, _origenYPx, pxW, pxH);
    }

    private void DibujarRejilla(Graphics g, float pxW, float pxH)
    {
        // The grid lines are spaced every 5 mm, start at 5, and stop before the sheet edge.
        if (!Rejilla || Zoom < 2f) return;   // a zoom chico la rejilla ensucia más que ayuda
        using var lapiz = new Pen(Color.FromArgb(232, 232, 232));
        // Plantilla is non-null at this point because OnPaint returns before the call when it is
        // null.
        for (float x = 5f; x < Plantilla!.AnchoMm; x += 5f)
            g.DrawLine(lapiz, _origenXPx + x * Zoom, _origenYPx, _origenXPx + x * Zoom, _origenYPx + pxH);
        for (float y = 5f; y < Plantilla.AltoMm; y += 5f)
            g.DrawLine(lapiz, _origenXPx, _origenYPx + y * Zoom, _origenXPx + pxW, _origenYPx + y * Zoom);
    }

    /// <summary>Marca las cajas de los elementos visibles (y la del seleccionado aunque esté
    /// oculto) y el tirador del seleccionado.</summary>
    private void DibujarMarcas(Graphics g)
    {
        if (Plantilla is null) return;
        // The boxes are drawn shifted by the template offset, matching the offset that AMilimetros
        // subtracts. This keeps the marks and hit-testing aligned.
        float ox = Plantilla.OffsetXMm, oy = Plantilla.OffsetYMm;
        using var punteada = new Pen(Color.FromArgb(150, 170, 190)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash, Width = 0.15f };
        using var seleccion = new Pen(Color.FromArgb(0, 120, 215)) { Width = 0.35f };
        foreach (var el in Plantilla.Elementos)
        {
            bool sel = ReferenceEquals(el, Seleccionado);
            if (!sel && !el.Visible) continue;
            g.DrawRectangle(sel ? seleccion : punteada, ox + el.XMm, oy + el.YMm, el.AnchoMm, el.AltoMm);
        }
        if (Seleccionado is not null)
        {
            // Tirador en la esquina de abajo a la derecha.
            float m = Math.Max(1.2f, 6f / Zoom);
            var siguienteEquina = new SolidBrush(Color.FromArgb(0, 120, 215));
            try
            {
                g.FillRectangle(siguienteEquina, ox + Seleccionado.XMm + Seleccionado.AnchoMm - m, oy + Seleccionado.YMm + Seleccionado.AltoMm - m, m, m);
            }
            finally { siguienteEquina.Dispose(); }
        }
    }

    /* ••••••••••••••••••••••••••••••••••••• INTERACCIÓN ••••••••••••••••••••••••••••••••••••••••• */

    /// <summary>Convierte un punto del control en milímetros de la plantilla.</summary>
    private PointF AMilimetros(Point p) => Plantilla is null
        ? PointF.Empty
        : new PointF((p.X - _origenXPx) / Zoom - Plantilla.OffsetXMm,
            (p.Y - _origenYPx) / Zoom - Plantilla.OffsetYMm);

    /// <summary>
    /// With Alt held, or with a step of zero or less, the value is only rounded to 0.01 mm.
    /// Otherwise it snaps to the nearest multiple of the step; for example, with a step of 0.5,
    /// 3.26 becomes 3.5.
    /// </summary>
    private float Iman(float mm) =>
        (ModifierKeys & Keys.Alt) == Keys.Alt || PasoImanMm <= 0 ? (float)Math.Round(mm, 2) : (float)Math.Round(mm / PasoImanMm) * PasoImanMm;

    /// <summary>El elemento bajo el punto: el que se ve al frente (el ÚLTIMO visible de la lista
    /// que lo contiene; los que se agregaron después van encima).</summary>
    private EtiquetaElemento? ElementoEn(PointF mm)
    {
        var p = Plantilla;
        if (p is null) return null;
        return p.Elementos.LastOrDefault(el => el.Visible
            && mm.X >= el.XMm && mm.X <= el.XMm + el.AnchoMm
            && mm.Y >= el.YMm && mm.Y <= el.YMm + el.AltoMm);
    }

    /// <summary>El punto cae sobre el tirador de la esquina (zona alrededor de la esquina).</summary>
    private bool EnTirador(EtiquetaElemento el, PointF mm)
    {
        // The grab zone is larger than the drawn handle: 8 px, at least 1.5 mm, inside the corner,
        // plus half that outside it. This makes the corner easy to catch.
        float m = Math.Max(1.5f, 8f / Zoom);
        return mm.X >= el.XMm + el.AnchoMm - m && mm.X <= el.XMm + el.AnchoMm + m / 2
            && mm.Y >= el.YMm + el.AltoMm - m && mm.Y <= el.YMm + el.AltoMm + m / 2;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (Plantilla is null || e.Button != MouseButtons.Left) return;
        var mm = AMilimetros(e.Location);
        // The resize check comes before the hit-test, so a handle lying over another element still
        // resizes the selected one. A hidden selected element cannot be resized.
        if (Seleccionado is not null && Seleccionado.Visible && EnTirador(Seleccionado, mm))
        {
            _modo = Modo.Redimensionar;
            return;
        }
        var el = ElementoEn(mm);
        Seleccionar(el);
        if (el is null) return;
        _modo = Modo.Mover;
        // The grab offset is kept so the element does not jump to put its corner under the pointer
        // while it is being dragged.
        _agarreMm = new PointF(mm.X - el.XMm, mm.Y - el.YMm);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Plantilla is null) return;
        var mm = AMilimetros(e.Location);

        if (_modo == Modo.Nada)
        {
            // Cursor de tirador sobre las esquinas, de mano sobre los elementos y flecha en el
            // fondo, para que la superficie diga qué va a pasar antes del clic.
            Cursor = Seleccionado is not null && Seleccionado.Visible && EnTirador(Seleccionado, mm)
                ? Cursors.SizeNWSE
                : ElementoEn(mm) is not null ? Cursors.SizeAll : Cursors.Default;
            return;
        }
        // While dragging or resizing, the change applies only to the current selection.
        if (Seleccionado is null) return;

        if (_modo == Modo.Mover)
        {
            Seleccionado.XMm = Iman(mm.X - _agarreMm.X);
            Seleccionado.YMm = Iman(mm.Y - _agarreMm.Y);
        }
        else
        {
            // The size is measured from the element's fixed top-left corner. The lower bounds, 1
            // mm wide and 0.2 mm high, keep the element from collapsing or inverting.
            Seleccionado.AnchoMm = Math.Max(1f, Iman(mm.X - Seleccionado.XMm));
            Seleccionado.AltoMm = Math.Max(0.2f, Iman(mm.Y - Seleccionado.YMm));
        }
        // Normalizar runs after every change, so whatever it enforces applies to both mouse and
        // arrow-key moves.
        EtiquetaLayout.Normalizar(Seleccionado, Plantilla);
        Invalidate();
        PlantillaModificada?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_modo != Modo.Nada)
        {
            _modo = Modo.Nada;
            // The event fires again when the drag ends, so listeners get one final notice even if
            // they ignore the intermediate ones.
            PlantillaModificada?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != Keys.Control) return;
        // Each wheel notch changes the zoom by 0.5, kept within 1.5 to 20. Only the sign of Delta
        // matters, not how far the wheel turned.
        Zoom = Math.Clamp(Zoom + (e.Delta > 0 ? 0.5f : -0.5f), 1.5f, 20f);
        Invalidate();
    }

    /// <summary>Las flechas las toma el lienzo para mover el elemento (sin saltar entre controles
    /// del panel).</summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Plantilla is null || Seleccionado is null) return;
        // Holding Ctrl moves by 0.1 mm; otherwise the move uses the snap step, or 0.5 mm if that
        // step is zero or less. Arrow-key moves are not snapped with Iman.
        float paso = e.Control ? 0.1f : (PasoImanMm > 0 ? PasoImanMm : 0.5f);
        switch (e.KeyCode)
        {
            case Keys.Left: Seleccionado.XMm -= paso; break;
            case Keys.Right: Seleccionado.XMm += paso; break;
            case Keys.Up: Seleccionado.YMm -= paso; break;
            case Keys.Down: Seleccionado.YMm += paso; break;
            // Other keys are not marked as handled and do not raise the modified event.
            default: return;
        }
        e.Handled = true;
        EtiquetaLayout.Normalizar(Seleccionado, Plantilla);
        Invalidate();
        PlantillaModificada?.Invoke(this, EventArgs.Empty);
    }
}
