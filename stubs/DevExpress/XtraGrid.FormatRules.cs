// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections.ObjectModel;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid
{
    /// <summary>Regla de formato condicional de una columna (se guarda, no se dibuja).</summary>
    public partial class GridFormatRule
    {
        public string Name { get; set; } = string.Empty;
        public GridColumn? Column { get; set; }
        public GridColumn? ColumnApplyTo { get; set; }
        public bool ApplyToRow { get; set; }
        public bool Enabled { get; set; } = true;
        public bool StopIfTrue { get; set; }
        public object? Rule { get; set; }
        public object? Tag { get; set; }
    }

    public partial class GridFormatRuleCollection : Collection<GridFormatRule>
    {
        public void AddRange(GridFormatRule[] rules) { foreach (var r in rules) Add(r); }
    }
}
