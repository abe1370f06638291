// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using DevExpress.Utils.Menu;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid.Menu
{
    /// <summary>Menú contextual de una vista.</summary>
    public partial class GridViewMenu : DXPopupMenu
    {
        public GridViewMenu(GridView view) { View = view; }
        public GridView View { get; }
    }
}
