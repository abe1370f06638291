// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None = 0, Ascending = 1, Descending = 2 }
    public enum UnboundColumnType { Bound = 0, Integer = 1, Decimal = 2, DateTime = 3, String = 4, Boolean = 5, Object = 6 }
    public enum SummaryItemType { Sum = 0, Min = 1, Max = 2, Count = 3, Average = 4, Custom = 5, None = 6 }
    public enum CustomSummaryProcess { Start = 0, Calculate = 1, Finalize = 2 }

    /// <summary>Cálculo de un total a mano: Start, luego Calculate por renglón, luego Finalize.</summary>
    public partial class CustomSummaryEventArgs : EventArgs
    {
        public CustomSummaryEventArgs() { }
        public CustomSummaryEventArgs(int rowHandle, CustomSummaryProcess proceso, object item, object fieldValue)
        {
            RowHandle = rowHandle; SummaryProcess = proceso; Item = item; FieldValue = fieldValue;
        }

        public int RowHandle { get; set; }
        public CustomSummaryProcess SummaryProcess { get; set; }
        public object Item { get; set; }
        public object FieldValue { get; set; }
        public object TotalValue { get; set; }
        public int GroupRowHandle { get; set; }
        public object Row { get; set; }
    }
    public delegate void CustomSummaryEventHandler(object sender, CustomSummaryEventArgs e);

    /// <summary>Cambio en la selección de renglones.</summary>
    public partial class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs() : this(CollectionChangeAction.Refresh, -1) { }
        public SelectionChangedEventArgs(CollectionChangeAction action, int controllerRow) { Action = action; ControllerRow = controllerRow; }

        public CollectionChangeAction Action { get; }
        public int ControllerRow { get; }
    }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>Tramo resaltado de un texto: inicio y largo.</summary>
    public partial struct DisplayTextHighlightRange
    {
        public DisplayTextHighlightRange(int start, int length) { Start = start; Length = length; }
        public int Start { get; }
        public int Length { get; }
    }
}
