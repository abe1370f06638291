// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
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
