/*
 * Adjusts WinForms screens built from TableLayoutPanel and DevExpress editors.
 * AjustarRenglonesAlEditor walks a control tree and turns on AutoSize for editors in table cells
 * whose properties set AutoHeight, so their rows follow the editor height. RodarEnVezDeEncimar
 * makes a container scroll instead of squeezing a Fill-docked table with percent rows. It hooks
 * Layout on both table and container, works out the height the table needs and sets
 * AutoScrollMinSize only when the content does not fit. A control's own visible flag is read
 * through reflection, so a hidden parent does not make its children count as hidden.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using DevExpress.XtraEditors;

namespace IxriZo.Helpers;

public static class TablaAcomodo
{
    /// <summary>
    /// Returns how many editors were changed, summed over the whole subtree.
    /// </summary>
    public static int AjustarRenglonesAlEditor(Control? raiz)
    {
        if (raiz == null) return 0;
        int n = 0;

        if (raiz is TableLayoutPanel tabla)
        {
            foreach (Control c in tabla.Controls)
            {
                if (c is not BaseEdit editor) continue;
                // Editors already auto-sized are skipped, so repeated calls do not count them
                // again.
                if (editor.AutoSize) continue;
                if (!FijaSuAlto(editor)) continue;

                editor.AutoSize = true;
                n++;
            }
        }

        foreach (Control hijo in raiz.Controls)
            n += AjustarRenglonesAlEditor(hijo);

        return n;
    }

    private static bool FijaSuAlto(BaseEdit editor)
    {
        // MemoEdit and PictureEdit are never switched to AutoSize.
        if (editor is DevExpress.XtraEditors.MemoEdit) return false;

        if (editor is PictureEdit) return false;

        try
        {
            // Any failure reading Properties.AutoHeight counts as false.
            return editor.Properties.AutoHeight;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Records tables that already have handlers, so a repeat call does not hook them twice. The
    /// weak table does not keep disposed tables alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TableLayoutPanel, object> _queRuedan = new();
    private static readonly object _marca = new();

    /// <summary>
    /// The reflection handles are null when the members are not found, and SeQuiereVisible then
    /// falls back.
    /// </summary>
    private static readonly MethodInfo? _leerEstado =
        typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly object? _estadoVisible = LeerEstadoVisible();

    private static object? LeerEstadoVisible()
    {
        try
        {
            var tipo = typeof(Control).GetNestedType("States", BindingFlags.NonPublic);
            return tipo is null ? null : Enum.Parse(tipo, "Visible");
        }
        catch { return null; }
    }

    private static bool SeQuiereVisible(Control c)
    {
        if (c.Visible) return true;
        try
        {
            // GetState returns the control's own Visible bit, which stays true while only a parent
            // is hidden.
            if (_leerEstado != null && _estadoVisible != null)
                return (bool)_leerEstado.Invoke(c, new[] { _estadoVisible })!;
        }
        catch { }
        // When the state cannot be read, the control is treated as visible and included.
        return true;
    }

    public static int RodarEnVezDeEncimar(ScrollableControl? ventana)
    {
        if (ventana == null) return 0;
        int n = 0;

        foreach (Control ctrl in ventana.Controls)
        {
            if (ctrl is not TableLayoutPanel tabla) continue;
            // Only Fill-docked tables with at least one percent row can be squeezed this way.
            if (tabla.Dock != DockStyle.Fill) continue;
            if (!TieneRenglonDePorcentaje(tabla)) continue;
            if (_queRuedan.TryGetValue(tabla, out _)) continue;

            _queRuedan.Add(tabla, _marca);
            ventana.AutoScroll = true;

            // The guard is needed because setting AutoScrollMinSize raises Layout on the
            // container, which would call Acomoda again.
            bool Acomodando = false;

            void Acomoda()
            {
                if (Acomodando || tabla.IsDisposed || ventana.IsDisposed) return;
                Acomodando = true;
                try
                {
                    int altoArriba = 0, altoAbajo = 0;
                    foreach (Control c in ventana.Controls)
                    {
                        // Only Top- and Bottom-docked siblings that are meant to be visible take
                        // height away from the table.
                        if (c == tabla || !SeQuiereVisible(c)) continue;
                        if (c.Dock == DockStyle.Top) altoArriba += Math.Max(0, c.Height);
                        else if (c.Dock == DockStyle.Bottom) altoAbajo += Math.Max(0, c.Height);
                    }
                    int tablaPide = AltoNecesario(tabla);
                    // Example: no padding, 40 px docked top, 30 px docked bottom, the table needs
                    // 500 px and the client area is 520 px high. Since 570 is more than 520, the
                    // minimum becomes (0, 540). A 600 px client gives Size.Empty, which removes
                    // the scroll extent. The bottom strip is not added to the minimum size.
                    Size nuevo = (ventana.Padding.Vertical + altoArriba + altoAbajo + tablaPide
                                  <= ventana.ClientSize.Height)
                               ? Size.Empty
                               : new Size(0, ventana.Padding.Top + altoArriba + tablaPide);
                    // Assigning only on change avoids extra layout passes.
                    if (ventana.AutoScrollMinSize != nuevo) ventana.AutoScrollMinSize = nuevo;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[TablaAcomodo] {ventana.Name}: {ex.Message}");
                }
                finally { Acomodando = false; }
            }

            // Each pair of handlers captures its own table and its own guard flag from this
            // iteration.
            tabla.Layout  += (_, _) => Acomoda();
            ventana.Layout += (_, _) => Acomoda();

            n++;
        }
        return n;
    }

    /// <summary>
    /// Rows beyond the RowStyles list count as non-percent rows.
    /// </summary>
    private static bool EsDePorcentaje(TableLayoutPanel tabla, int renglon)
        => renglon < tabla.RowStyles.Count && tabla.RowStyles[renglon].SizeType == SizeType.Percent;

    private static bool TieneRenglonDePorcentaje(TableLayoutPanel tabla)
    {
        for (int i = 0; i < tabla.RowStyles.Count; i++)
            if (tabla.RowStyles[i].SizeType == SizeType.Percent) return true;
        return false;
    }

    private static int AltoNecesario(TableLayoutPanel tabla)
    {
        // Fixed and auto rows add their current height as it is. Only percent rows are recomputed.
        var alturas = tabla.GetRowHeights();
        if (alturas.Length == 0) return 0;

        float sumaP = 0f;
        for (int r = 0; r < alturas.Length; r++)
            if (EsDePorcentaje(tabla, r)) sumaP += tabla.RowStyles[r].Height;

        int total = tabla.Padding.Vertical;
        double maximo = 0;

        for (int r = 0; r < alturas.Length; r++)
        {
            if (!EsDePorcentaje(tabla, r)) { total += alturas[r]; continue; }

            float pct = tabla.RowStyles[r].Height;
            int minimo = MinimoDelRenglon(tabla, r);
            if (minimo <= 0 || pct <= 0 || sumaP <= 0) continue;

            // This is the percent area needed for the row to reach its minimum. With rows at 30%
            // and 70%, needing 90 px and 140 px, the candidates are 90×100/30 = 300 and 140×100/70
            // = 200, so 300 is added.
            maximo = Math.Max(maximo, (double)minimo * sumaP / pct);
        }
        return total + (int)Math.Ceiling(maximo);
    }

    /// <summary>
    /// Returns the largest height plus vertical margin among visible controls that occupy only this
    /// row. Controls spanning several rows are ignored.
    /// </summary>
    private static int MinimoDelRenglon(TableLayoutPanel tabla, int renglon)
    {
        int topeRenglon = 0;
        foreach (Control c in tabla.Controls)
        {
            var pos = tabla.GetPositionFromControl(c);
            if (pos.Row != renglon) continue;
            if (tabla.GetRowSpan(c) != 1) continue;

            if (!SeQuiereVisible(c)) continue;

            // A stretching control's current height only reflects the row it sits in, so its
            // MinimumSize height is used instead. A Fill control with no minimum adds nothing.
            bool estira = c.Dock is DockStyle.Fill or DockStyle.Left or DockStyle.Right
                       || (c.Dock == DockStyle.None
                           && c.Anchor.HasFlag(AnchorStyles.Top) && c.Anchor.HasFlag(AnchorStyles.Bottom));
            int altoPide = estira ? c.MinimumSize.Height : c.Height;

            if (altoPide <= 0) continue;
            topeRenglon = Math.Max(topeRenglon, altoPide + c.Margin.Vertical);
        }
        return topeRenglon;
    }
}
