// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Data.PivotGrid;
using DevExpress.Utils;
using DevExpress.XtraPivotGrid.Customization;

namespace DevExpress.XtraPivotGrid
{
    /// <summary>Tabla dinámica: guarda su origen y sus campos; no calcula ni dibuja nada.</summary>
    public partial class PivotGridControl : Control, ISupportInitialize
    {
        public PivotGridControl() { Fields = new PivotGridFieldCollection(); }

        [DefaultValue(null)]
        public object? DataSource { get; set; }
        public string DataMember { get; set; } = string.Empty;
        public PivotGridFieldCollection Fields { get; }
        public PivotGridOptionsView OptionsView { get; } = new PivotGridOptionsView();
        public PivotGridOptionsCustomization OptionsCustomization { get; } = new PivotGridOptionsCustomization();
        public object? MenuManager { get; set; }

        public event PivotCellEventHandler? CellDoubleClick;
        public event PivotCellEventHandler? CellClick;
        public event PivotGridCustomSummaryEventHandler? CustomSummary;
        public event PivotFieldDisplayTextEventHandler? FieldValueDisplayText;
        public event PivotGridCustomFieldSortEventHandler? CustomFieldSort;

        public void BeginInit() { }
        public void EndInit() { }
        public void BeginUpdate() { }
        public void EndUpdate() { }
        public void RefreshData() { }
        public void BestFit() { }
        public void FieldsCustomization() { }
        public void FieldsCustomization(Control parentControl) { }
        public void DestroyCustomization() { }
        public void ExportToXlsx(string filePath) { }
        public void ExportToPdf(string filePath) { }
        public void ShowRibbonPrintPreview() { }
        public void ShowPrintPreview() { }
    }

    /// <summary>Campo de la tabla dinámica: en qué área va, cómo se resume y agrupa.</summary>
    public partial class PivotGridField : Component
    {
        public PivotGridField() { }
        public PivotGridField(string fieldName, PivotArea area) { FieldName = fieldName; Area = area; }

        public string Name { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public string DisplayFolder { get; set; } = string.Empty;
        public PivotArea Area { get; set; }
        public int AreaIndex { get; set; } = -1;
        public bool Visible { get; set; } = true;
        public int Width { get; set; } = 100;
        public PivotSummaryType SummaryType { get; set; }
        public PivotSummaryDisplayType SummaryDisplayType { get; set; }
        public PivotGroupInterval GroupInterval { get; set; }
        public PivotSortMode SortMode { get; set; }
        public PivotSortOrder SortOrder { get; set; }
        public FormatInfo ValueFormat { get; } = new FormatInfo();
        public FormatInfo CellFormat { get; } = new FormatInfo();
        public FormatInfo TotalValueFormat { get; } = new FormatInfo();
        public FormatInfo GrandTotalCellFormat { get; } = new FormatInfo();
        public PivotGridFieldOptions Options { get; } = new PivotGridFieldOptions();
        public PivotGridFieldToolTips ToolTips { get; } = new PivotGridFieldToolTips();
        public object? Tag { get; set; }
        public override string ToString() => string.IsNullOrEmpty(Caption) ? FieldName : Caption;
    }

    /// <summary>Textos de ayuda de un campo (se guardan, no se muestran).</summary>
    public partial class PivotGridFieldToolTips
    {
        public string HeaderText { get; set; } = string.Empty;
    }

    public partial class PivotGridFieldCollection : Collection<PivotGridField>
    {
        public void AddRange(PivotGridField[] fields) { foreach (var f in fields) Add(f); }
        public PivotGridField? this[string fieldName] => this.FirstOrDefault(f => f.FieldName == fieldName);

        public PivotGridField Add(string fieldName, PivotArea area)
        {
            var f = new PivotGridField(fieldName, area);
            Add(f);
            return f;
        }
    }

    public partial class PivotGridFieldOptions
    {
        public bool ShowInCustomizationForm { get; set; } = true;
        public bool AllowDrag { get; set; } = true;
        public bool AllowFilter { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public bool ShowGrandTotal { get; set; } = true;
        public bool ShowTotals { get; set; } = true;
    }

    public partial class PivotGridOptionsView
    {
        public bool ShowColumnGrandTotals { get; set; } = true;
        public bool ShowRowGrandTotals { get; set; } = true;
        public bool ShowColumnTotals { get; set; } = true;
        public bool ShowRowTotals { get; set; } = true;
        public bool ShowDataHeaders { get; set; } = true;
        public bool ShowFilterHeaders { get; set; } = true;
        public bool ShowColumnHeaders { get; set; } = true;
        public bool ShowRowHeaders { get; set; } = true;
    }

    public partial class PivotGridOptionsCustomization
    {
        public bool AllowDrag { get; set; } = true;
        public bool AllowFilter { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public Customization.CustomizationFormStyle CustomizationFormStyle { get; set; }
    }

    /// <summary>Filas del origen que forman una celda.</summary>
    public partial class PivotDrillDownDataSource
    {
        private readonly List<PivotDrillDownDataRow> _filas;
        public PivotDrillDownDataSource(IEnumerable<int> listSourceRowIndexes) { _filas = listSourceRowIndexes.Select(i => new PivotDrillDownDataRow(i)).ToList(); }
        public int RowCount => _filas.Count;
        public PivotDrillDownDataRow this[int index] => _filas[index];
    }

    public partial class PivotDrillDownDataRow
    {
        public PivotDrillDownDataRow(int listSourceRowIndex) { ListSourceRowIndex = listSourceRowIndex; }
        public int ListSourceRowIndex { get; }
    }

    public delegate void PivotCellEventHandler(object sender, PivotCellEventArgs e);
    public delegate void PivotGridCustomSummaryEventHandler(object sender, PivotGridCustomSummaryEventArgs e);
    public delegate void PivotFieldDisplayTextEventHandler(object sender, PivotFieldDisplayTextEventArgs e);
    public delegate void PivotGridCustomFieldSortEventHandler(object sender, PivotGridCustomFieldSortEventArgs e);

    /// <summary>Celda de la tabla dinámica y las filas del origen que la forman.</summary>
    public partial class PivotCellEventArgs : EventArgs
    {
        private readonly int[] _filas;

        public PivotCellEventArgs(PivotGridField? dataField, object? value, string displayText, int[] listSourceRowIndexes)
        {
            DataField = dataField;
            Value = value;
            DisplayText = displayText;
            _filas = listSourceRowIndexes;
        }

        public PivotGridField? DataField { get; }
        public PivotGridField? ColumnField { get; set; }
        public PivotGridField? RowField { get; set; }
        public object? Value { get; }
        public string DisplayText { get; }
        public int ColumnIndex { get; set; }
        public int RowIndex { get; set; }
        public PivotDrillDownDataSource CreateDrillDownDataSource() => new PivotDrillDownDataSource(_filas);
    }

    /// <summary>Resumen propio de un campo de datos: CustomValue es el resultado.</summary>
    public partial class PivotGridCustomSummaryEventArgs : EventArgs
    {
        private readonly int[] _filas;

        public PivotGridCustomSummaryEventArgs(PivotGridField dataField, int[] listSourceRowIndexes)
        {
            DataField = dataField;
            _filas = listSourceRowIndexes;
        }

        public PivotGridField DataField { get; }
        public string FieldName => DataField.FieldName;
        public object? CustomValue { get; set; }
        public PivotGridField? ColumnField { get; set; }
        public PivotGridField? RowField { get; set; }
        public PivotDrillDownDataSource CreateDrillDownDataSource() => new PivotDrillDownDataSource(_filas);
    }

    /// <summary>Texto de un valor de campo (encabezado de fila/columna).</summary>
    public partial class PivotFieldDisplayTextEventArgs : EventArgs
    {
        public PivotFieldDisplayTextEventArgs(PivotGridField field, object? value, string displayText, PivotGridValueType valueType)
        {
            Field = field;
            Value = value;
            DisplayText = displayText;
            ValueType = valueType;
        }

        public PivotGridField Field { get; }
        public object? Value { get; }
        public string DisplayText { get; set; }
        public PivotGridValueType ValueType { get; }
        public bool IsColumn { get; set; }
    }

    /// <summary>Orden propio de dos valores de un campo.</summary>
    public partial class PivotGridCustomFieldSortEventArgs : EventArgs
    {
        public PivotGridCustomFieldSortEventArgs(PivotGridField field, object? value1, object? value2, PivotSortOrder sortOrder)
        {
            Field = field;
            Value1 = value1;
            Value2 = value2;
            SortOrder = sortOrder;
        }

        public PivotGridField Field { get; }
        public object? Value1 { get; }
        public object? Value2 { get; }
        public PivotSortOrder SortOrder { get; }
        public int Result { get; set; }
        public bool Handled { get; set; }
    }

    public enum PivotGridValueType { Value, Total, GrandTotal, CustomTotal }
}

namespace DevExpress.XtraPivotGrid.Customization
{
    public enum CustomizationFormStyle { Simple, Excel2007 }
}

namespace DevExpress.XtraPivotGrid.Selection
{
    /// <summary>Espacio de nombres de selección de celdas de la tabla dinámica.</summary>
    internal static class EspacioSeleccion { }
}

namespace DevExpress.Data.PivotGrid
{
    public enum PivotArea { RowArea, ColumnArea, FilterArea, DataArea }
    public enum PivotSummaryType { Count, Sum, Min, Max, Average, StdDev, StdDevp, Var, Varp, Custom }
    public enum PivotSummaryDisplayType { Default, AbsoluteVariation, PercentVariation, PercentOfColumn, PercentOfRow, PercentOfColumnGrandTotal, PercentOfRowGrandTotal, PercentOfGrandTotal, RankInColumnSmallestToLargest, RankInColumnLargestToSmallest, RankInRowSmallestToLargest, RankInRowLargestToSmallest, Index }
    public enum PivotGroupInterval { Default, Date, DateDay, DateDayOfWeek, DateDayOfYear, DateWeekOfMonth, DateWeekOfYear, DateMonth, DateQuarter, DateYear, YearAge, MonthAge, WeekAge, DayAge, Alphabetical, Numeric, Hour, DateMonthYear, DateQuarterYear, DateHour, Custom }
    public enum PivotSortMode { Default, Value, DisplayText, Custom, Key, DimensionAttribute, None }
    public enum PivotSortOrder { Ascending, Descending }
}
