// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections.ObjectModel;
using DevExpress.Data;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid
{
    /// <summary>Resumen (suma, cuenta, promedio...) de un campo, con su formato de texto.</summary>
    public partial class GridSummaryItem
    {
        public GridSummaryItem() { }
        public GridSummaryItem(SummaryItemType summaryType, string fieldName, string displayFormat)
        {
            SummaryType = summaryType;
            FieldName = fieldName;
            DisplayFormat = displayFormat;
        }

        public SummaryItemType SummaryType { get; set; }
        public string FieldName { get; set; } = string.Empty;
        public string DisplayFormat { get; set; } = string.Empty;
        public string Tag2 { get; set; } = string.Empty;
        public object? Tag { get; set; }
        /// <summary>
        /// Nothing in this stub computes SummaryValue. It is a plain property that holds only what
        /// callers assign, and is null otherwise. In DevExpress the grid calculates it from the
        /// rows it summarizes.
        /// </summary>
        public object? SummaryValue { get; set; }

        /// <summary>Texto del resumen con su formato.</summary>
        public string GetDisplayText(object? value)
            => string.IsNullOrEmpty(DisplayFormat) ? Convert.ToString(value) ?? string.Empty : string.Format(DisplayFormat, value);
    }

    /// <summary>Resumen al pie de una columna.</summary>
    public partial class GridColumnSummaryItem : GridSummaryItem
    {
        public GridColumnSummaryItem() { }
        public GridColumnSummaryItem(SummaryItemType summaryType) { SummaryType = summaryType; }
        public GridColumnSummaryItem(SummaryItemType summaryType, string fieldName, string displayFormat)
            : base(summaryType, fieldName, displayFormat) { }
        public GridColumnSummaryItem(SummaryItemType summaryType, string fieldName, string displayFormat, object? tag)
            : base(summaryType, fieldName, displayFormat) { Tag = tag; }
    }

    /// <summary>Resumen de cada grupo de filas.</summary>
    public partial class GridGroupSummaryItem : GridSummaryItem
    {
        public GridGroupSummaryItem() { }
        public GridGroupSummaryItem(SummaryItemType summaryType, string fieldName, GridColumn? showInGroupColumnFooter, string displayFormat)
            : base(summaryType, fieldName, displayFormat) { ShowInGroupColumnFooter = showInGroupColumnFooter; }

        public GridColumn? ShowInGroupColumnFooter { get; set; }
        public string ShowInGroupColumnFooterName { get; set; } = string.Empty;
    }

    public partial class GridSummaryItemCollection : Collection<GridSummaryItem>
    {
        public void AddRange(GridSummaryItem[] items) { foreach (var i in items) Add(i); }
    }

    public partial class GridColumnSummaryItemCollection : Collection<GridSummaryItem>
    {
        public GridColumnSummaryItem Add(SummaryItemType summaryType, string fieldName, string displayFormat)
        {
            var item = new GridColumnSummaryItem(summaryType, fieldName, displayFormat);
            Add(item);
            return item;
        }

        public GridColumnSummaryItem Add(SummaryItemType summaryType)
        {
            var item = new GridColumnSummaryItem(summaryType);
            Add(item);
            return item;
        }

        public void AddRange(GridSummaryItem[] items) { foreach (var i in items) Add(i); }
    }

    public partial class GridGroupSummaryItemCollection : Collection<GridSummaryItem>
    {
        public GridGroupSummaryItem Add(SummaryItemType summaryType, string fieldName, GridColumn? showInGroupColumnFooter, string displayFormat)
        {
            var item = new GridGroupSummaryItem(summaryType, fieldName, showInGroupColumnFooter, displayFormat);
            Add(item);
            return item;
        }

        public void AddRange(GridSummaryItem[] items) { foreach (var i in items) Add(i); }
    }
}
