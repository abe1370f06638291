// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections.ObjectModel;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid.Views.BandedGrid
{
    /// <summary>Vista de tabla con bandas (grupos de columnas bajo un título común).</summary>
    public partial class BandedGridView : GridView
    {
        public BandedGridView() { }
        public BandedGridView(GridControl ownerGrid) : base(ownerGrid) { }
        public GridBandCollection Bands { get; } = new GridBandCollection();
        public new BandedGridOptionsView OptionsView => (BandedGridOptionsView)base.OptionsView;
        protected override GridOptionsView CrearOptionsView() => new BandedGridOptionsView();
    }

    public partial class BandedGridOptionsView : GridOptionsView
    {
        public bool ShowBands { get; set; } = true;
    }

    public partial class AdvBandedGridView : BandedGridView
    {
    }

    /// <summary>Banda: título sobre un grupo de columnas.</summary>
    public partial class GridBand : System.ComponentModel.Component
    {
        public string Name { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public int Width { get; set; } = 75;
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; }
        public FixedStyle Fixed { get; set; }
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        /// <summary>
        /// Columns and Children are plain collections: adding a column here does not set its
        /// OwnerBand, and setting OwnerBand does not add the column here, whereas in DevExpress the
        /// band's columns and each column's OwnerBand stay in step.
        /// </summary>
        public GridBandColumnCollection Columns { get; } = new GridBandColumnCollection();
        public GridBandCollection Children { get; } = new GridBandCollection();
    }

    public partial class GridBandCollection : Collection<GridBand>
    {
        public void AddRange(GridBand[] bands) { foreach (var b in bands) Add(b); }
    }

    public partial class GridBandColumnCollection : Collection<GridColumn>
    {
    }

    /// <summary>Columna de una vista con bandas.</summary>
    public partial class BandedGridColumn : GridColumn
    {
        public GridBand? OwnerBand { get; set; }
        public int RowIndex { get; set; }
        public int ColVIndex { get; set; }
    }
}

namespace DevExpress.XtraGrid.Views.Layout
{
    /// <summary>Vista de tarjetas con campos dispuestos libremente.</summary>
    public partial class LayoutView : ColumnView
    {
        public LayoutViewOptionsView OptionsView { get; } = new LayoutViewOptionsView();
        public Size CardMinSize { get; set; }
        public string CardCaptionFormat { get; set; } = string.Empty;
        public new LayoutViewColumnCollection Columns => (LayoutViewColumnCollection)base.Columns;
        protected override GridColumnCollection CrearColumnas() => new LayoutViewColumnCollection(this);
    }

    /// <summary>Columnas de una vista de tarjetas.</summary>
    public partial class LayoutViewColumnCollection : GridColumnCollection
    {
        public LayoutViewColumnCollection(ColumnView view) : base(view) { }
        public new LayoutViewColumn? this[string fieldName] => ColumnByFieldName(fieldName) as LayoutViewColumn;
        protected override GridColumn CrearColumna() => new LayoutViewColumn();
    }

    public partial class LayoutViewOptionsView
    {
        public bool ShowCardCaption { get; set; } = true;
        public bool ShowCardExpandButton { get; set; } = true;
        public bool ShowHeaderPanel { get; set; } = true;
        public LayoutViewMode ViewMode { get; set; }
    }

    public enum LayoutViewMode { SingleRecord, Row, Column, MultiRow, MultiColumn, Carousel }

    /// <summary>Columna de una vista de tarjetas, con el elemento que la coloca.</summary>
    public partial class LayoutViewColumn : GridColumn
    {
        public LayoutViewField LayoutViewField { get; set; } = new LayoutViewField();
    }

    /// <summary>Elemento de la tarjeta que muestra una columna.</summary>
    public partial class LayoutViewField : XtraLayout.LayoutControlItem
    {
    }
}

namespace DevExpress.XtraGrid.Views.Tile
{
    /// <summary>Vista de mosaicos (tablero kanban): cada fila es un mosaico.</summary>
    public partial class TileView : ColumnView
    {
        public TileViewColumns ColumnSet { get; } = new TileViewColumns();
        public List<TileViewItemElement> TileTemplate { get; } = new List<TileViewItemElement>();
        public TileViewOptionsTiles OptionsTiles { get; } = new TileViewOptionsTiles();
        public TileViewOptionsKanban OptionsKanban { get; } = new TileViewOptionsKanban();
        public TileViewOptionsDragDrop OptionsDragDrop { get; } = new TileViewOptionsDragDrop();
        public GridViewAppearances Appearance { get; } = new GridViewAppearances();

        public event EventHandler<TileViewItemCustomDrawEventArgs>? CustomDrawTile;
        public event CustomDrawEventHandler? CustomDrawEmptyForeground;
        public event TileViewItemClickEventHandler? ItemClick;
        public event TileViewItemClickEventHandler? ItemDoubleClick;
        public event TileViewItemDropEventHandler? ItemDrop;
        public event GroupFooterButtonClickEventHandler? GroupFooterButtonClick;
    }

    public partial class TileViewColumns
    {
        public GridColumn? GroupColumn { get; set; }
        public GridColumn? CheckedColumn { get; set; }
        public GridColumn? BackgroundImageColumn { get; set; }
    }

    /// <summary>Elemento de la plantilla de mosaico: muestra una columna.</summary>
    public partial class TileViewItemElement
    {
        public GridColumn? Column { get; set; }
        public string Text { get; set; } = string.Empty;
        public TileItemContentAlignment TextAlignment { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }

    public enum TileItemContentAlignment { Default, TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight, Manual }
    public enum TileViewLayoutMode { Default, List, Kanban }

    public partial class TileViewOptionsTiles
    {
        public bool AllowPressAnimation { get; set; } = true;
        public bool HighlightFocusedTileOnGridLoad { get; set; }
        public int IndentBetweenGroups { get; set; }
        public int IndentBetweenItems { get; set; }
        public Size ItemSize { get; set; }
        public TileViewLayoutMode LayoutMode { get; set; }
        public Orientation Orientation { get; set; }
    }

    public partial class TileViewOptionsKanban
    {
        public List<KanbanGroup> Groups { get; } = new List<KanbanGroup>();
        public DefaultBoolean ShowGroupBackground { get; set; }
    }

    /// <summary>Columna del tablero kanban: agrupa los mosaicos con un valor.</summary>
    public partial class KanbanGroup
    {
        public object? GroupValue { get; set; }
        public string Caption { get; set; } = string.Empty;
        public KanbanGroupFooterButton FooterButton { get; } = new KanbanGroupFooterButton();
    }

    public partial class KanbanGroupFooterButton
    {
        public DefaultBoolean Visible { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    public partial class TileViewOptionsDragDrop
    {
        public bool AllowDrag { get; set; }
    }

    public delegate void TileViewItemClickEventHandler(object sender, TileViewItemClickEventArgs e);
    public delegate void TileViewItemDropEventHandler(object sender, ItemDropEventArgs e);
    public delegate void GroupFooterButtonClickEventHandler(object sender, GroupFooterButtonClickEventArgs e);

    /// <summary>Mosaico de una fila.</summary>
    public partial class TileViewItem
    {
        public TileViewItem(int rowHandle) { RowHandle = rowHandle; }
        public int RowHandle { get; }
    }

    public partial class TileViewItemClickEventArgs : EventArgs
    {
        public TileViewItemClickEventArgs(TileViewItem item) { Item = item; }
        public TileViewItem Item { get; }
    }

    public partial class TileViewItemCustomDrawEventArgs : EventArgs
    {
        public TileViewItemCustomDrawEventArgs(Utils.Drawing.GraphicsCache cache, Rectangle bounds, TileViewItem item)
        {
            Cache = cache;
            Bounds = bounds;
            Item = item;
        }

        public Utils.Drawing.GraphicsCache Cache { get; }
        public Rectangle Bounds { get; }
        public TileViewItem Item { get; }
        public int RowHandle => Item.RowHandle;
        public bool IsSelected { get; set; }
        public bool IsFocused { get; set; }
        public bool IsHovered { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>Se soltó un mosaico en otro grupo.</summary>
    public partial class ItemDropEventArgs : EventArgs
    {
        public ItemDropEventArgs(int rowHandle, object? groupColumnValue)
        {
            RowHandle = rowHandle;
            GroupColumnValue = groupColumnValue;
        }

        public int RowHandle { get; }
        public object? GroupColumnValue { get; }
    }

    public partial class GroupFooterButtonClickEventArgs : EventArgs
    {
        public GroupFooterButtonClickEventArgs(object? groupValue) { GroupValue = groupValue; }
        public object? GroupValue { get; }
    }
}

namespace DevExpress.XtraGrid.Views.Card
{
    /// <summary>Vista de tarjetas.</summary>
    public partial class CardView : ColumnView
    {
    }
}

namespace DevExpress.XtraGrid.Views.WinExplorer
{
    /// <summary>Vista al estilo del explorador de Windows.</summary>
    public partial class WinExplorerView : ColumnView
    {
    }
}
