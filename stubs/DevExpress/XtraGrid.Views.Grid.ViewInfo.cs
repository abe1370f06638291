// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    /// <summary>Qué parte de la vista hay bajo un punto.</summary>
    public partial class GridHitInfo
    {
        public GridHitTest HitTest { get; set; } = GridHitTest.None;
        public int RowHandle { get; set; } = GridControl.InvalidRowHandle;
        public GridColumn? Column { get; set; }
        public Point HitPoint { get; set; }
        public BaseView? View { get; set; }
        public bool InRow => HitTest == GridHitTest.RowCell || HitTest == GridHitTest.Row || HitTest == GridHitTest.RowIndicator;
        public bool InRowCell => HitTest == GridHitTest.RowCell;
        public bool InColumn => HitTest == GridHitTest.Column;
        public bool InColumnPanel => HitTest == GridHitTest.Column || HitTest == GridHitTest.ColumnPanel;
        public bool InGroupRow => HitTest == GridHitTest.GroupRow;
        public bool InGroupPanel => HitTest == GridHitTest.GroupPanel;
        public bool InFooter => HitTest == GridHitTest.Footer;
        public bool InFilterPanel => HitTest == GridHitTest.FilterPanel;
        public bool IsValid => View != null;
    }

    public enum GridHitTest { None, ColumnButton, ColumnEdge, ColumnFilterButton, Column, ColumnPanel, RowCell, RowIndicator, RowEdge, Row, RowPreview, GroupPanel, GroupRow, Footer, FilterPanel, EmptyRow, RowFooter, VScrollBar, HScrollBar, Caption }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    /// <summary>Geometría calculada de la vista: filas y celdas visibles de la DataGridView que la muestra.</summary>
    public partial class GridViewInfo
    {
        private readonly GridView _view;
        internal GridViewInfo(GridView view) { _view = view; }

        /// <summary>
        /// Rebuilt on each read from the DataGridView rows with a non-empty display rectangle, so
        /// row handles are DataGridView row indices and no group rows appear, unlike DevExpress; it
        /// is empty when the grid has no columns.
        /// </summary>
        public List<GridRowInfo> RowsInfo
        {
            get
            {
                var g = _view.GridControl?.Rejilla;
                var filas = new List<GridRowInfo>();
                if (g == null || g.Columns.Count == 0) return filas;
                for (int i = 0; i < g.RowCount; i++)
                {
                    var r = g.GetRowDisplayRectangle(i, true);
                    if (!r.IsEmpty) filas.Add(new GridRowInfo(i, r));
                }
                return filas;
            }
        }

        public GridCellInfo? GetGridCellInfo(int rowHandle, Columns.GridColumn column)
        {
            var g = _view.GridControl?.Rejilla;
            if (g == null || rowHandle < 0 || rowHandle >= g.RowCount) return null;
            for (int c = 0; c < g.Columns.Count; c++)
                if (ReferenceEquals(g.Columns[c].Tag, column)) return new GridCellInfo(rowHandle, column, g.GetCellDisplayRectangle(c, rowHandle, true));
            return null;
        }
    }

    public partial class GridRowInfo
    {
        public GridRowInfo(int rowHandle, Rectangle bounds) { RowHandle = rowHandle; Bounds = bounds; }
        public int RowHandle { get; }
        public Rectangle Bounds { get; }
    }

    public partial class GridCellInfo
    {
        public GridCellInfo(int rowHandle, Columns.GridColumn column, Rectangle bounds) { RowHandle = rowHandle; Column = column; Bounds = bounds; }
        public int RowHandle { get; }
        public Columns.GridColumn Column { get; }
        public Rectangle Bounds { get; }
    }
}
