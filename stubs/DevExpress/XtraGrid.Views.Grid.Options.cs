// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using DevExpress.Utils;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Views.Grid
{
    public partial class GridOptionsView
    {
        /// <summary>
        /// Every option in this file is a plain stored value, so setting it changes nothing on
        /// screen; in DevExpress the options classes raise a change notification that makes the
        /// owning view update its layout.
        /// </summary>
        public bool ShowGroupPanel { get; set; } = true;
        public bool ShowFooter { get; set; }
        public bool ShowIndicator { get; set; } = true;
        public bool ShowAutoFilterRow { get; set; }
        public bool ShowColumnHeaders { get; set; } = true;
        public DefaultBoolean ShowHorizontalLines { get; set; }
        public DefaultBoolean ShowVerticalLines { get; set; }
        public bool ShowViewCaption { get; set; }
        public bool ShowGroupedColumns { get; set; }
        public bool ShowPreview { get; set; }
        public bool ShowDetailButtons { get; set; } = true;
        public bool ShowChildrenInGroupPanel { get; set; }
        public bool ColumnAutoWidth { get; set; } = true;
        public DefaultBoolean ColumnHeaderAutoHeight { get; set; }
        public bool RowAutoHeight { get; set; }
        public bool EnableAppearanceEvenRow { get; set; }
        public bool EnableAppearanceOddRow { get; set; }
        public bool AllowCellMerge { get; set; }
        public bool AllowHtmlDrawHeaders { get; set; }
        public bool AllowHtmlDrawGroups { get; set; }
        /// <summary>
        /// A bool in this stub, while in DevExpress this option takes a ShowButtonModeEnum value.
        /// </summary>
        public bool ShowButtonMode { get; set; }
        public bool WaitAnimationOptions { get; set; }
        public int BestFitMaxRowCount { get; set; } = -1;
        public GridBestFitMode BestFitMode { get; set; }
        public NewItemRowPosition NewItemRowPosition { get; set; }
        public GroupFooterShowMode GroupFooterShowMode { get; set; }
        public ShowFilterPanelMode ShowFilterPanelMode { get; set; }
        public GridGroupPanelMode GroupPanelMode { get; set; }
        public DefaultBoolean ShowHorzLines { get; set; }
        public DefaultBoolean ShowVertLines { get; set; }
        public DefaultBoolean HeaderFilterButtonShowMode { get; set; }
        public DefaultBoolean ShowFilterPanel { get; set; }
    }

    public partial class GridOptionsBehavior : ColumnViewOptionsBehavior
    {
        public GridEditingMode EditingMode { get; set; }
        public bool AllowGroupExpandAnimation { get; set; }
        public bool AutoPopulateColumnsOnly { get; set; }
        public bool PopulateServiceColumns { get; set; }
        public bool AllowSortAnimation { get; set; }
        public bool CopyToClipboardWithColumnHeaders { get; set; } = true;
    }

    public partial class GridOptionsSelection : ColumnViewOptionsSelection
    {
        public GridMultiSelectMode MultiSelectMode { get; set; }
        public int CheckBoxSelectorColumnWidth { get; set; }
        public bool ShowCheckBoxSelectorInColumnHeader { get; set; } = true;
        public bool ShowCheckBoxSelectorInGroupRow { get; set; } = true;
        public bool ResetSelectionClickOutsideCheckboxSelector { get; set; }
        public bool UseIndicatorForSelection2 { get; set; }
    }

    public partial class GridOptionsCustomization
    {
        public bool AllowGroup { get; set; } = true;
        public bool AllowFilter { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public bool AllowColumnMoving { get; set; } = true;
        public bool AllowColumnResizing { get; set; } = true;
        public bool AllowQuickHideColumns { get; set; } = true;
        public bool AllowRowSizing { get; set; }
        public bool AllowDrag { get; set; }
        public bool AllowChangeColumnParent { get; set; }
    }

    public partial class GridOptionsMenu
    {
        public bool EnableColumnMenu { get; set; } = true;
        public bool EnableFooterMenu { get; set; } = true;
        public bool EnableGroupPanelMenu { get; set; } = true;
        public bool EnableGroupRowMenu { get; set; }
        public bool ShowAutoFilterRowItem { get; set; } = true;
        public bool ShowGroupSortSummaryItems { get; set; } = true;
        public bool ShowSplitItem { get; set; } = true;
        public bool ShowAddNewSummaryItem { get; set; }
        public bool ShowDateTimeGroupIntervalItems { get; set; } = true;
    }

    public partial class GridOptionsPrint
    {
        public bool ExpandAllGroups { get; set; } = true;
        public bool ExpandAllDetails { get; set; }
        public bool PrintDetails { get; set; }
        public bool PrintHeader { get; set; } = true;
        public bool PrintFooter { get; set; } = true;
        public bool PrintGroupFooter { get; set; } = true;
        public bool PrintHorzLines { get; set; } = true;
        public bool PrintVertLines { get; set; } = true;
        public bool PrintPreview { get; set; }
        public bool PrintSelectedRowsOnly { get; set; }
        public bool AutoWidth { get; set; } = true;
        public bool UsePrintStyles { get; set; } = true;
        public bool EnableAppearanceEvenRow { get; set; }
        public bool EnableAppearanceOddRow { get; set; }
    }

    public partial class GridOptionsClipboard
    {
        public DefaultBoolean AllowCopy { get; set; }
        public DefaultBoolean CopyColumnHeaders { get; set; }
        public DefaultBoolean AllowExcelFormat { get; set; }
        /// <summary>
        /// Typed as DefaultBoolean in this stub; in DevExpress PasteMode takes a paste-mode
        /// enumeration value, such as append or update.
        /// </summary>
        public DefaultBoolean PasteMode { get; set; }
    }

    public partial class GridOptionsNavigation
    {
        public bool EnterMoveNextColumn { get; set; }
        public bool AutoFocusNewRow { get; set; }
        public bool AutoMoveRowFocus { get; set; } = true;
        public bool UseTabKey { get; set; } = true;
        public bool UseOfficePageNavigation { get; set; } = true;
    }

    public partial class GridOptionsDetail
    {
        public bool ShowDetailTabs { get; set; } = true;
        public bool EnableMasterViewMode { get; set; } = true;
        public bool AllowZoomDetail { get; set; } = true;
        public bool SmartDetailExpand { get; set; } = true;
        public bool AllowExpandEmptyDetails { get; set; }
    }

    public partial class GridOptionsHint
    {
        public bool ShowCellHints { get; set; } = true;
        public bool ShowColumnHeaderHints { get; set; } = true;
        public bool ShowFooterHints { get; set; } = true;
    }

    /// <summary>Apariencias de las partes de la vista.</summary>
    public partial class GridViewAppearances
    {
        public AppearanceObject Row { get; } = new AppearanceObject();
        public AppearanceObject EvenRow { get; } = new AppearanceObject();
        public AppearanceObject OddRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedRow { get; } = new AppearanceObject();
        public AppearanceObject FocusedCell { get; } = new AppearanceObject();
        public AppearanceObject SelectedRow { get; } = new AppearanceObject();
        public AppearanceObject HideSelectionRow { get; } = new AppearanceObject();
        public AppearanceObject HeaderPanel { get; } = new AppearanceObject();
        public AppearanceObject FooterPanel { get; } = new AppearanceObject();
        public AppearanceObject GroupRow { get; } = new AppearanceObject();
        public AppearanceObject GroupFooter { get; } = new AppearanceObject();
        public AppearanceObject GroupPanel { get; } = new AppearanceObject();
        public AppearanceObject GroupText { get; } = new AppearanceObject();
        public AppearanceObject Group { get; } = new AppearanceObject();
        public AppearanceObject ViewCaption { get; } = new AppearanceObject();
        public AppearanceObject EmptySpace { get; } = new AppearanceObject();
        public AppearanceObject Empty { get; } = new AppearanceObject();
        public AppearanceObject Preview { get; } = new AppearanceObject();
        public AppearanceObject Lines { get; } = new AppearanceObject();
        public AppearanceObject HorzLine { get; } = new AppearanceObject();
        public AppearanceObject VertLine { get; } = new AppearanceObject();
        public AppearanceObject TopNewRow { get; } = new AppearanceObject();
        public AppearanceObject FilterPanel { get; } = new AppearanceObject();
        public AppearanceObject FixedLine { get; } = new AppearanceObject();
        public AppearanceObject RowSeparator { get; } = new AppearanceObject();
        public AppearanceObject DetailTip { get; } = new AppearanceObject();
    }
}
