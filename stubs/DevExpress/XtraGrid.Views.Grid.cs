// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Menu;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid.Views.Grid
{
    /// <summary>Vista de tabla: filas y columnas, con resúmenes de grupo y de pie.</summary>
    public partial class GridView : ColumnView
    {
        public GridView() { }
        public GridView(GridControl ownerGrid) { GridControl = ownerGrid; }

        private GridOptionsView? _optionsView;
        public GridOptionsView OptionsView => _optionsView ??= CrearOptionsView();
        protected virtual GridOptionsView CrearOptionsView() => new GridOptionsView();
        public new GridOptionsBehavior OptionsBehavior => (GridOptionsBehavior)base.OptionsBehavior;
        public new GridOptionsSelection OptionsSelection => (GridOptionsSelection)base.OptionsSelection;
        protected override ColumnViewOptionsBehavior CrearOptionsBehavior() => new GridOptionsBehavior();
        protected override ColumnViewOptionsSelection CrearOptionsSelection() => new GridOptionsSelection();
        public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();
        public GridOptionsMenu OptionsMenu { get; } = new GridOptionsMenu();
        public GridOptionsPrint OptionsPrint { get; } = new GridOptionsPrint();
        public GridOptionsClipboard OptionsClipboard { get; } = new GridOptionsClipboard();
        public GridOptionsNavigation OptionsNavigation { get; } = new GridOptionsNavigation();
        public GridOptionsDetail OptionsDetail { get; } = new GridOptionsDetail();
        public GridOptionsHint OptionsHint { get; } = new GridOptionsHint();
        public GridViewAppearances Appearance { get; } = new GridViewAppearances();
        /// <summary>
        /// Returns Appearance itself, whereas in DevExpress the paint appearances are combined from
        /// the view's appearances and the skin.
        /// </summary>
        public GridViewAppearances PaintAppearance => Appearance;
        public GridViewAppearances AppearancePrint { get; } = new GridViewAppearances();
        public GridGroupSummaryItemCollection GroupSummary { get; } = new GridGroupSummaryItemCollection();
        public GroupSummarySortInfoCollection GroupSummarySortInfo { get; } = new GroupSummarySortInfoCollection();
        public DrawFocusRectStyle FocusRectStyle { get; set; }
        public ScrollVisibility HorzScrollVisibility { get; set; }
        public ScrollVisibility VertScrollVisibility { get; set; }
        public ScrollStyleFlags ScrollStyle { get; set; }
        public bool ForceDoubleClick { get; set; }
        public GroupFooterShowMode GroupFooterShowMode { get; set; }
        public string GroupFormat { get; set; } = "{0}: [#image]{1} {2}";
        public string NewItemRowText { get; set; } = string.Empty;
        public int RowHeight { get; set; } = -1;
        public int ColumnPanelRowHeight { get; set; } = -1;
        public int FooterPanelHeight { get; set; } = -1;
        public int GroupRowHeight { get; set; } = -1;
        public int IndicatorWidth { get; set; } = -1;
        public int HorzScrollStep { get; set; }
        public int LevelIndent { get; set; } = -1;
        public int PreviewIndent { get; set; } = -1;
        public int TopRowIndex { get; set; }
        public int ViewCaptionHeight { get; set; } = -1;
        public int GroupCount => SortInfo.GroupCount;
        public string PreviewFieldName { get; set; } = string.Empty;
        /// <summary>
        /// Follows only OptionsFind.AlwaysVisible, so a find panel that the user opens is not
        /// reported here, unlike DevExpress.
        /// </summary>
        public bool IsFindPanelVisible => OptionsFind.AlwaysVisible;

        public event RowCellCustomDrawEventHandler? CustomDrawCell;
        public event RowCellCustomDrawEventHandler? CustomDrawFooterCell;
        public event RowCellCustomDrawEventHandler? CustomDrawGroupRow;
        public event RowIndicatorCustomDrawEventHandler? CustomDrawRowIndicator;
        public event ColumnHeaderCustomDrawEventHandler? CustomDrawColumnHeader;
        public event CustomDrawEventHandler? CustomDrawEmptyForeground;
        public event CustomDrawEventHandler? CustomDrawFooter;
        public event RowStyleEventHandler? RowStyle;
        public event RowCellStyleEventHandler? RowCellStyle;
        public event RowClickEventHandler? RowClick;
        public event RowCellClickEventHandler? RowCellClick;
        public event PopupMenuShowingEventHandler? PopupMenuShowing;
        public event CustomSummaryEventHandler? CustomSummaryCalculate;
        public event CustomRowCellEditEventHandler? CustomRowCellEdit;
        public event CustomRowCellEditEventHandler? CustomRowCellEditForEditing;
        public event CalcRowHeightEventHandler? CalcRowHeight;
        public event RowObjectEventHandler? MasterRowExpanded;
        public event EventHandler? TopRowChanged;
        public event EventHandler? ColumnWidthChangedEvent;

        /// <summary>Qué hay bajo el punto dado (coordenadas de la rejilla).</summary>
        public GridHitInfo CalcHitInfo(Point pt)
        {
            var hi = new GridHitInfo { HitPoint = pt, View = this };
            var g = GridControl?.Rejilla;
            // Only the grid's main view is hit-tested here; any other view gets HitTest None and
            // an invalid row handle, while DevExpress also tests detail views.
            if (g == null || GridControl!.MainView != this) return hi;
            var h = g.HitTest(pt.X, pt.Y);
            hi.RowHandle = h.RowIndex >= 0 ? h.RowIndex : GridControl.InvalidRowHandle;
            if (h.ColumnIndex >= 0) hi.Column = g.Columns[h.ColumnIndex].Tag as GridColumn;
            // Only cells, column headers and row headers are told apart; every other area becomes
            // EmptyRow, so InFooter, InGroupPanel and InFilterPanel are never true from this
            // method, unlike DevExpress.
            hi.HitTest = h.Type switch
            {
                DataGridViewHitTestType.Cell => GridHitTest.RowCell,
                DataGridViewHitTestType.ColumnHeader => GridHitTest.Column,
                DataGridViewHitTestType.RowHeader => GridHitTest.RowIndicator,
                _ => GridHitTest.EmptyRow,
            };
            return hi;
        }

        public GridHitInfo CalcHitInfo(int x, int y) => CalcHitInfo(new Point(x, y));
        public GridViewInfo GetViewInfo() => new GridViewInfo(this);

        public bool IsGroupRow(int rowHandle) => rowHandle < 0 && rowHandle != GridControl.InvalidRowHandle && rowHandle != GridControl.NewItemRowHandle && rowHandle != GridControl.AutoFilterRowHandle;
        public bool IsRowVisible(int rowHandle) => IsValidRowHandle(rowHandle);
        /// <summary>
        /// Grouping and master-detail are not built here: no child rows, invalid parent and child
        /// handles, level 0, groups reported expanded, master rows collapsed, and the expand or
        /// collapse calls do nothing, while DevExpress acts on real group and detail rows.
        /// </summary>
        public int GetChildRowCount(int rowHandle) => 0;
        public int GetChildRowHandle(int rowHandle, int childIndex) => GridControl.InvalidRowHandle;
        public int GetParentRowHandle(int rowHandle) => GridControl.InvalidRowHandle;
        public int GetRowLevel(int rowHandle) => 0;
        public bool GetRowExpanded(int rowHandle) => true;
        public void SetRowExpanded(int rowHandle, bool expanded) { }
        public void SetMasterRowExpanded(int rowHandle, bool expand) { }
        public bool GetMasterRowExpanded(int rowHandle) => false;
        public void ExpandAllGroups() { }
        public void CollapseAllGroups() { }
        public void ExpandMasterRow(int rowHandle) { }
        public void CollapseMasterRow(int rowHandle) { }
        public void ClearGrouping() { foreach (var c in Columns) c.GroupIndex = -1; }
        public void UpdateTotalSummary() => ActualizarPie();
        public void UpdateGroupSummary() { }
        /// <summary>
        /// UpdateGroupSummary and UpdateSummary do nothing here, unlike DevExpress, which
        /// recalculates the summaries; only UpdateTotalSummary refreshes the footer line.
        /// </summary>
        public void UpdateSummary() { }
        public void InvalidateRow(int rowHandle) => RefreshRow(rowHandle);
        /// <summary>
        /// Refreshes the whole row instead of the one cell.
        /// </summary>
        public void InvalidateRowCell(int rowHandle, GridColumn column) => RefreshRow(rowHandle);
        /// <summary>
        /// The footer is not invalidated and no column chooser form is shown or closed here, unlike
        /// DevExpress.
        /// </summary>
        public void InvalidateFooter() { }
        public void ShowColumnChooser() { }
        public void DestroyCustomization() { }
        /// <summary>
        /// Returns the current width instead of measuring the cell contents as DevExpress does.
        /// </summary>
        public int CalcColumnBestWidth(GridColumn column) => column.Width;
        public void ShowFooter() => OptionsView.ShowFooter = true;
        /// <summary>
        /// Cell selection falls back to selecting or unselecting whole rows; the column arguments
        /// are ignored.
        /// </summary>
        public void SelectCell(int rowHandle, GridColumn column) => SelectRow(rowHandle);
        public void UnselectCell(int rowHandle, GridColumn column) => UnselectRow(rowHandle);
        public void SelectCells(int startRowHandle, GridColumn startColumn, int endRowHandle, GridColumn endColumn) => SelectRows(startRowHandle, endRowHandle);

        /// <summary>Celdas seleccionadas: cada columna visible de cada fila seleccionada.</summary>
        public GridCell[] GetSelectedCells()
            => GetSelectedRows().SelectMany(h => VisibleColumns.Select(c => new GridCell(h, c))).ToArray();

        public GridCell[] GetSelectedCells(int rowHandle) => VisibleColumns.Select(c => new GridCell(rowHandle, c)).ToArray();

        /// <summary>
        /// Group rows have no text or value here: empty strings and null, unlike DevExpress.
        /// </summary>
        public string GetGroupSummaryText(int rowHandle) => string.Empty;
        public string GetGroupRowDisplayText(int rowHandle) => string.Empty;
        public object? GetGroupRowValue(int rowHandle) => null;
        public object? GetGroupRowValue(int rowHandle, GridColumn column) => null;

        /// <summary>Calcula los resúmenes al pie de las columnas visibles sobre las filas visibles (tras la búsqueda y el filtro)
        /// y, con ShowFooter, los muestra en una línea bajo la rejilla.</summary>
        internal override void ActualizarPie()
        {
            if (GridControl == null || GridControl.MainView != this) return;
            var textos = new List<string>();
            if (OptionsView.ShowFooter)
                foreach (var c in VisibleColumns)
                    foreach (var s in c.Summary.Where(s => s.SummaryType != SummaryItemType.None))
                    {
                        s.SummaryValue = Resumir(s, s.FieldName.Length > 0 ? s.FieldName : c.FieldName);
                        textos.Add(c.GetCaption() + ": " + s.GetDisplayText(s.SummaryValue));
                    }
            GridControl.Pie.Text = string.Join("   ·   ", textos);
            GridControl.Pie.Visible = textos.Count > 0;
        }

        /// <summary>Suma, cuenta, promedio o máximo del campo; el Custom lo da CustomSummaryCalculate (Start, Calculate por fila, Finalize).</summary>
        private object? Resumir(GridSummaryItem s, string campo)
        {
            if (s.SummaryType == SummaryItemType.Custom)
            {
                var e = new CustomSummaryEventArgs(GridControl.InvalidRowHandle, CustomSummaryProcess.Start, s, null);
                CustomSummaryCalculate?.Invoke(this, e);
                for (int h = 0; h < RowCount; h++)
                {
                    e.SummaryProcess = CustomSummaryProcess.Calculate; e.RowHandle = h; e.Row = GetRow(h); e.FieldValue = GetRowCellValue(h, campo);
                    CustomSummaryCalculate?.Invoke(this, e);
                }
                e.SummaryProcess = CustomSummaryProcess.Finalize;
                CustomSummaryCalculate?.Invoke(this, e);
                return e.TotalValue;
            }
            var valores = Enumerable.Range(0, RowCount).Select(h => GetRowCellValue(h, campo)).Where(v => v != null && v is not DBNull).ToList();
            // Min, and any other type not listed, gives null here, while DevExpress computes the
            // minimum.
            return s.SummaryType switch
            {
                SummaryItemType.Sum => valores.Sum(v => Convert.ToDecimal(v)),
                SummaryItemType.Count => RowCount,
                SummaryItemType.Average => valores.Count > 0 ? valores.Average(v => Convert.ToDecimal(v)) : null,
                SummaryItemType.Max => valores.OrderBy(v => v, Comparer<object?>.Create(CompararValores)).LastOrDefault(),
                _ => null,
            };
        }

        internal override void ClicEnCelda(DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0) return;
            var me = new MouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta);
            var hi = CalcHitInfo(GridControl!.Rejilla.PointToClient(Control.MousePosition));
            var rc = new RowClickEventArgs(me, e.RowIndex) { HitInfo = hi };
            RowClick?.Invoke(this, rc);
            var col = e.ColumnIndex >= 0 ? GridControl.Rejilla.Columns[e.ColumnIndex].Tag as GridColumn : null;
            RowCellClick?.Invoke(this, new RowCellClickEventArgs(me, e.RowIndex, col, col != null ? GetRowCellValue(e.RowIndex, col) : null));
            if (e.Button == MouseButtons.Right)
            {
                // The event is raised with menu type Row, but no menu is shown afterwards and
                // Allow is not read, whereas DevExpress shows the menu unless a handler sets Allow
                // to false.
                var pm = new PopupMenuShowingEventArgs(GridMenuType.Row, new GridViewMenu(this), hi, me.Location);
                PopupMenuShowing?.Invoke(this, pm);
            }
        }
    }

    public delegate void RowStyleEventHandler(object sender, RowStyleEventArgs e);
    public delegate void RowCellStyleEventHandler(object sender, RowCellStyleEventArgs e);
    public delegate void RowClickEventHandler(object sender, RowClickEventArgs e);
    public delegate void PopupMenuShowingEventHandler(object sender, PopupMenuShowingEventArgs e);
    public delegate void CustomRowCellEditEventHandler(object sender, CustomRowCellEditEventArgs e);
    public delegate void RowIndicatorCustomDrawEventHandler(object sender, RowIndicatorCustomDrawEventArgs e);
    public delegate void ColumnHeaderCustomDrawEventHandler(object sender, ColumnHeaderCustomDrawEventArgs e);
    public delegate void CalcRowHeightEventHandler(object sender, RowHeightEventArgs e);

    /// <summary>Apariencia de una fila (nadie la pide en la suplente).</summary>
    public partial class RowStyleEventArgs : EventArgs
    {
        public RowStyleEventArgs(int rowHandle, AppearanceObject appearance, GridRowCellState state)
        {
            RowHandle = rowHandle;
            Appearance = appearance;
            State = state;
        }

        public int RowHandle { get; }
        public AppearanceObject Appearance { get; }
        public GridRowCellState State { get; }
        public bool HighPriority { get; set; }
    }

    /// <summary>Apariencia de una celda.</summary>
    public partial class RowCellStyleEventArgs : EventArgs
    {
        public RowCellStyleEventArgs(int rowHandle, GridColumn column, AppearanceObject appearance, object? cellValue, GridRowCellState state)
        {
            RowHandle = rowHandle;
            Column = column;
            Appearance = appearance;
            CellValue = cellValue;
            State = state;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
        public AppearanceObject Appearance { get; }
        public object? CellValue { get; }
        public GridRowCellState State { get; }
    }

    /// <summary>Clic sobre una fila.</summary>
    public partial class RowClickEventArgs : DXMouseEventArgs
    {
        public RowClickEventArgs(MouseEventArgs e, int rowHandle) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            RowHandle = rowHandle;
        }

        public int RowHandle { get; }
        public GridHitInfo? HitInfo { get; set; }
    }

    /// <summary>Antes de mostrar el menú contextual de la vista.</summary>
    public partial class PopupMenuShowingEventArgs : EventArgs
    {
        public PopupMenuShowingEventArgs(GridMenuType menuType, GridViewMenu menu, GridHitInfo hitInfo, Point point)
        {
            MenuType = menuType;
            Menu = menu;
            HitInfo = hitInfo;
            Point = point;
        }

        public GridMenuType MenuType { get; }
        public GridViewMenu Menu { get; set; }
        public GridHitInfo HitInfo { get; }
        public Point Point { get; }
        public bool Allow { get; set; } = true;
    }

    /// <summary>Editor a usar en una celda.</summary>
    public partial class CustomRowCellEditEventArgs : EventArgs
    {
        public CustomRowCellEditEventArgs(int rowHandle, GridColumn column, RepositoryItem? repositoryItem)
        {
            RowHandle = rowHandle;
            Column = column;
            RepositoryItem = repositoryItem;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
        public RepositoryItem? RepositoryItem { get; set; }
    }

    public partial class RowIndicatorCustomDrawEventArgs : Views.Base.CustomDrawEventArgs
    {
        public RowIndicatorCustomDrawEventArgs(Utils.Drawing.GraphicsCache cache, Rectangle bounds, AppearanceObject appearance, int rowHandle)
            : base(cache, bounds, appearance) { RowHandle = rowHandle; }

        public int RowHandle { get; }
    }

    public partial class ColumnHeaderCustomDrawEventArgs : Views.Base.CustomDrawEventArgs
    {
        public ColumnHeaderCustomDrawEventArgs(Utils.Drawing.GraphicsCache cache, Rectangle bounds, AppearanceObject appearance, GridColumn? column)
            : base(cache, bounds, appearance) { Column = column; }

        public GridColumn? Column { get; }
    }

    public partial class RowHeightEventArgs : EventArgs
    {
        public RowHeightEventArgs(int rowHandle, int rowHeight)
        {
            RowHandle = rowHandle;
            RowHeight = rowHeight;
        }

        public int RowHandle { get; }
        public int RowHeight { get; set; }
    }

    /// <summary>Celda (fila y columna).</summary>
    public partial class GridCell
    {
        public GridCell(int rowHandle, GridColumn column)
        {
            RowHandle = rowHandle;
            Column = column;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
    }

    /// <summary>Orden de los grupos por un resumen.</summary>
    public partial class GroupSummarySortInfo
    {
        public GroupSummarySortInfo(GridSummaryItem summaryItem, GridColumn groupColumn, ColumnSortOrder sortOrder)
        {
            SummaryItem = summaryItem;
            GroupColumn = groupColumn;
            SortOrder = sortOrder;
        }

        public GridSummaryItem SummaryItem { get; }
        public GridColumn GroupColumn { get; }
        public ColumnSortOrder SortOrder { get; }
    }

    public partial class GroupSummarySortInfoCollection : System.Collections.ObjectModel.Collection<GroupSummarySortInfo>
    {
        public GroupSummarySortInfo Add(GridSummaryItem summaryItem, ColumnSortOrder sortOrder, GridColumn groupColumn)
        {
            var s = new GroupSummarySortInfo(summaryItem, groupColumn, sortOrder);
            Add(s);
            return s;
        }

        public GroupSummarySortInfo Add(GridSummaryItem summaryItem, ColumnSortOrder sortOrder) => Add(summaryItem, sortOrder, null!);
    }

    [Flags]
    public enum GridRowCellState { Default = 0, Focused = 1, Selected = 2, GridFocused = 4, FocusedCell = 8, Dirty = 16, Even = 32, Odd = 64, FocusedAndGridFocused = 5 }

    public enum DrawFocusRectStyle { None, CellFocus, RowFocus, RowFullFocus }
    public enum GridMultiSelectMode { RowSelect, CellSelect, CheckBoxRowSelect }
    public enum NewItemRowPosition { None, Top, Bottom }
    public enum GroupFooterShowMode { Hidden, VisibleIfExpanded, VisibleAlways }
    public enum GridEditingMode { Default, Inplace, EditForm, EditFormInplace, EditFormInplaceHideCurrentRow }
    public enum GridMenuType { User, Summary, Column, Group, Row }
    public enum GridBestFitMode { Default, Fast, Full }
    public enum GridGroupPanelMode { Default, Visible, Hidden }

    [Flags]
    public enum ScrollStyleFlags { None = 0, LiveVertScroll = 1, LiveHorzScroll = 2 }
}
