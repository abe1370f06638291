using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;

namespace IxriZo.Reportes;

/// <summary>
/// Acciones de apoyo para los grids: copiar celda/renglón/selección en cualquier grid de sólo
/// lectura y doble clic sobre una fila.
///
/// Los grids de captura (editables) se dejan fuera para no interferir con la edición.
///
/// USO: llamar `Aplicar(gv)` (o `AplicarCopia(gv)` y `GridDobleClic.Aplicar(gv)`) al abrir la pantalla.
/// La copia es segura a repetir (idempotente por grid) y respeta el menú contextual propio
/// de la pantalla si ya trae uno.
/// </summary>
public static class GridAccionesHelper
{
    /// <summary>Aplica la copia al portapapeles y el doble clic.</summary>
    public static void Aplicar(GridView gv)
    {
        AplicarCopia(gv);
        GridDobleClic.Aplicar(gv);
    }

    /// <summary>Copiar celda/renglón/selección con Ctrl+C y menú contextual. Activa la multi-selección de celdas si el grid no la tenía.</summary>
    public static void AplicarCopia(GridView gv)
    {
        if (gv?.GridControl == null || EsGridDeCaptura(gv)) return;
        // Add returns false when the view is already registered, so a repeated call does not
        // attach a second MouseUp handler and open the menu twice.
        if (!_conCopia.Add(gv)) return; // ya aplicado
        // The static collections would otherwise keep disposed views and their menus alive; the
        // cached menu is disposed along with the view.
        gv.Disposed += (_, _) =>
        {
            _conCopia.Remove(gv);
            _conMenuExterno.Remove(gv);
            if (_menus.Remove(gv, out var cms)) cms.Dispose();
        };

        try
        {
            gv.OptionsClipboard.AllowCopy = DevExpress.Utils.DefaultBoolean.True;
            gv.OptionsClipboard.CopyColumnHeaders = DevExpress.Utils.DefaultBoolean.False;
            // Multi-selección real: el operador puede arrastrar/shift-clic y copiar el bloque con un solo Ctrl+C.
            if (!gv.OptionsSelection.MultiSelect)
            {
                // Settings change only when multi-selection was off, so a view that already has
                // its own selection mode keeps it.
                gv.OptionsSelection.MultiSelect = true;
                gv.OptionsSelection.MultiSelectMode = GridMultiSelectMode.CellSelect;
                // El renglón enfocado se resalta siempre, para que el usuario vea dónde está copiando.
                gv.OptionsSelection.EnableAppearanceFocusedRow = true;
            }
        }
        catch (Exception ex) { AppLogger.Debug($"[GridAcciones] copia: {ex.Message}"); }

        gv.GridControl.MouseUp += (_, e) =>
        {
            // Only a right click opens the menu. Left clicks keep the grid's normal selection
            // behavior.
            if (e.Button != MouseButtons.Right) return;
            try { MostrarMenu(gv, e.Location); }
            catch (Exception ex) { AppLogger.Debug($"[GridAcciones] menú: {ex.Message}"); }
        };
    }

    /// <summary>Marca el grid como dueño de su propio menú contextual: el helper ya no muestra el suyo.</summary>
    public static void MenuPropio(GridView gv) { if (gv != null) _conMenuExterno.Add(gv); }

    /// <summary>Ver <see cref="GridDobleClic.Propio"/>.</summary>
    public static void DobleClicPropio(this GridView gv) => GridDobleClic.Propio(gv);

    private static void MostrarMenu(GridView gv, Point punto)
    {
        var grid = gv.GridControl;
        if (grid == null) return;
        var hit = gv.CalcHitInfo(punto);
        if (hit.InRowCell && hit.RowHandle >= 0)
        {
            gv.FocusedRowHandle = hit.RowHandle;                     // el clic derecho también deja la celda activa
            if (hit.Column != null) gv.FocusedColumn = hit.Column;
        }
        // Focus moves before this check, so the clicked cell is active even when the screen's own
        // menu is the one that opens.
        if (_conMenuExterno.Contains(gv) || grid.ContextMenuStrip != null) return;   // el menú propio de la pantalla gana

        // One menu is built per view and reused on later right clicks; it is released only in the
        // Disposed handler.
        if (!_menus.TryGetValue(gv, out var cms))
        {
            cms = new ContextMenuStrip();
            AgregarCopiarAlMenu(cms, gv);
            _menus[gv] = cms;
        }
        cms.Show(grid, punto);
    }

    /// <summary>Agrega "Copiar celda / renglón / con encabezados" a un ContextMenuStrip existente.</summary>
    public static void AgregarCopiarAlMenu(ContextMenuStrip cms, GridView gv)
    {
        if (cms == null || gv == null) return;
        if (cms.Items.Count > 0) cms.Items.Add(new ToolStripSeparator());
        var mCelda = new ToolStripMenuItem("Copiar celda") { ShortcutKeyDisplayString = "Ctrl+C" };
        mCelda.Click += (_, _) => CopiarCelda(gv);
        var mRenglon = new ToolStripMenuItem("Copiar renglón");
        mRenglon.Click += (_, _) => CopiarRenglon(gv);
        var mSel = new ToolStripMenuItem("Copiar con encabezados");
        mSel.Click += (_, _) => CopiarSeleccion(gv, true);
        cms.Items.Add(mCelda); cms.Items.Add(mRenglon); cms.Items.Add(mSel);
    }

    /// <summary>Copia la celda enfocada.</summary>
    public static void CopiarCelda(GridView gv)
    {
        if (gv == null || gv.FocusedRowHandle < 0 || gv.FocusedColumn == null) return;
        AlPortapapeles(Texto(gv, gv.FocusedRowHandle, gv.FocusedColumn));
    }

    /// <summary>Copia el renglón enfocado entero (todas las columnas, separadas por TAB).</summary>
    public static void CopiarRenglon(GridView gv)
    {
        if (gv == null || gv.FocusedRowHandle < 0) return;
        var cols = ColumnasVisibles(gv);
        AlPortapapeles(string.Join("\t", cols.Select(c => Texto(gv, gv.FocusedRowHandle, c))));
    }

    /// <summary>Copia el rectángulo de celdas seleccionadas (o los renglones seleccionados), con o sin encabezados (separado por TAB y saltos de línea).</summary>
    public static void CopiarSeleccion(GridView gv, bool conEncabezados)
    {
        if (gv == null) return;
        GridCell[] celdas = Array.Empty<GridCell>();
        try { celdas = gv.GetSelectedCells() ?? Array.Empty<GridCell>(); } catch (Exception ex) { AppLogger.Debug($"[GridAcciones] celdas: {ex.Message}"); }
        List<int> filas;
        List<GridColumn> cols;
        if (celdas.Length > 0)
        {
            // Rows and columns are combined, so a scattered selection copies their full rectangle.
            // For example, selecting (row 2, A) and (row 5, C) copies rows 2 and 5 across columns
            // A and C, which is 4 cells, 2 of them unselected. Negative handles, such as group
            // rows, are dropped.
            filas = celdas.Select(c => c.RowHandle).Where(h => h >= 0).Distinct().OrderBy(h => h).ToList();
            var usadas = celdas.Where(c => c.Column != null).Select(c => c.Column!).Distinct().ToHashSet();
            // Filtering the visible-column list keeps the on-screen column order instead of the
            // order in which cells were selected.
            cols = ColumnasVisibles(gv).Where(usadas.Contains).ToList();
            // If the selected cells all sit in hidden or null columns, every visible column is
            // copied instead.
            if (cols.Count == 0) cols = ColumnasVisibles(gv);
        }
        else
        {
            var rows = gv.GetSelectedRows() ?? Array.Empty<int>();
            filas = rows.Where(h => h >= 0).Distinct().OrderBy(h => h).ToList();
            cols = ColumnasVisibles(gv);
        }
        // With nothing selected, the focused row is copied, so the menu item still does something.
        if (filas.Count == 0 && gv.FocusedRowHandle >= 0) filas.Add(gv.FocusedRowHandle);
        if (filas.Count == 0 || cols.Count == 0) return;

        var sb = new System.Text.StringBuilder();
        if (conEncabezados) sb.AppendLine(string.Join("\t", cols.Select(c => Limpio(c.GetCaption()))));
        foreach (var h in filas) sb.AppendLine(string.Join("\t", cols.Select(c => Texto(gv, h, c))));
        // AppendLine leaves a trailing line break after the last row, which would add an empty row
        // when pasted into a spreadsheet.
        AlPortapapeles(sb.ToString().TrimEnd('\r', '\n'));
    }

    private static List<GridColumn> ColumnasVisibles(GridView gv)
        => gv.Columns.Cast<GridColumn>().Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();

    private static string Texto(GridView gv, int rowHandle, GridColumn col)
    {
        // A cell that fails to render yields empty text rather than aborting the whole copy.
        try { return Limpio(gv.GetRowCellDisplayText(rowHandle, col)); } catch { return string.Empty; }
    }

    /// <summary>
    /// Tabs and line breaks inside a value would shift columns or split rows in the tab-separated
    /// output, so they become spaces.
    /// </summary>
    private static string Limpio(string? s) => (s ?? string.Empty).Replace('\t', ' ').Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

    // copy: true deja el texto en el portapapeles aun después de cerrar la aplicación;
    // reintenta si el portapapeles está ocupado. Vacío: Clear.
    private static void AlPortapapeles(string texto)
    {
        try
        {
            // Empty text clears the clipboard instead of leaving the previous content there.
            if (string.IsNullOrEmpty(texto)) Clipboard.Clear();
            else Clipboard.SetDataObject(texto, copy: true, retryTimes: 5, retryDelay: 120);
        }
        catch (Exception ex) { AppLogger.Debug($"[GridAcciones] portapapeles: {ex.Message}"); }
    }

    /// <summary>Grids de captura: editables y con alguna columna editable. Se dejan fuera para no agregarles Ctrl+C / menú indeseado.</summary>
    public static bool EsGridDeCaptura(GridView? gv)
    {
        // A null view counts as a capture grid, so AplicarCopia skips it.
        if (gv == null) return true;
        // ReadOnly takes priority: a read-only view gets copying even if Editable is set.
        if (gv.OptionsBehavior.ReadOnly) return false;
        if (!gv.OptionsBehavior.Editable) return false;
        return gv.Columns.Cast<GridColumn>().Any(c => c.OptionsColumn.AllowEdit);
    }

    /// <summary>
    /// These are static and keyed by view. They are touched only from UI events, so they carry no
    /// locking.
    /// </summary>
    private static readonly HashSet<GridView> _conCopia = new();
    private static readonly HashSet<GridView> _conMenuExterno = new();
    private static readonly Dictionary<GridView, ContextMenuStrip> _menus = new();
}
