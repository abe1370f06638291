// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;

namespace DevExpress.XtraGrid.Columns
{
    /// <summary>Columna de una vista: campo del origen, título, visibilidad, ancho y formato.</summary>
    public partial class GridColumn : Component
    {
        private int _visibleIndex = -1;
        private string _caption = string.Empty;
        private int _sortIndex = -1;
        private int _groupIndex = -1;
        private ColumnSortOrder _sortOrder;

        public string Name { get; set; } = string.Empty;
        public string FieldName { get; set; } = string.Empty;
        public string Caption { get => _caption; set => _caption = value ?? string.Empty; }
        public string CustomizationCaption { get; set; } = string.Empty;
        public string ToolTip { get; set; } = string.Empty;
        public int Width { get; set; } = 75;
        public int MinWidth { get; set; } = 20;
        public int MaxWidth { get; set; }
        /// <summary>Nivel de agrupación (-1 sin agrupar): la vista ordena primero por las agrupadas y, como no dibuja filas de grupo, las deja a la vista.</summary>
        public int GroupIndex { get => _groupIndex; set { _groupIndex = value; View?.FilasCambiadas(); } }
        /// <summary>Lugar de la columna entre las que ordenan la vista; al cambiar, la vista se reordena.</summary>
        public int SortIndex { get => _sortIndex; set { _sortIndex = value; View?.FilasCambiadas(); } }
        public ColumnSortOrder SortOrder { get => _sortOrder; set { _sortOrder = value; View?.FilasCambiadas(); } }
        public ColumnSortMode SortMode { get; set; }
        public ColumnGroupInterval GroupInterval { get; set; }
        /// <summary>Campo por el que se ordena y agrupa la columna en vez del suyo.</summary>
        public string FieldNameSortGroup { get; set; } = string.Empty;
        public FixedStyle Fixed { get; set; }
        public ShowButtonModeEnum ShowButtonMode { get; set; }
        public object? Tag { get; set; }
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
        public AppearanceObject AppearanceCell { get; } = new AppearanceObject();
        public AppearanceObject AppearanceHeader { get; } = new AppearanceObject();
        public RepositoryItem? ColumnEdit { get; set; }
        public RepositoryItem? RealColumnEdit => ColumnEdit;
        public UnboundColumnType UnboundType { get; set; }
        public string UnboundExpression { get; set; } = string.Empty;
        public GridColumnSummaryItemCollection Summary { get; } = new GridColumnSummaryItemCollection();
        public ColumnView? View { get; internal set; }
        public int AbsoluteIndex => View?.Columns.IndexOf(this) ?? -1;

        /// <summary>Tipo de dato de columna sin enlace, según su UnboundType.</summary>
        public Type UnboundDataType
        {
            get => UnboundType switch
            {
                UnboundColumnType.Integer => typeof(int),
                UnboundColumnType.Decimal => typeof(decimal),
                UnboundColumnType.DateTime => typeof(DateTime),
                UnboundColumnType.String => typeof(string),
                UnboundColumnType.Boolean => typeof(bool),
                _ => typeof(object),
            };
            set => UnboundType = value == typeof(int) ? UnboundColumnType.Integer
                : value == typeof(decimal) ? UnboundColumnType.Decimal
                : value == typeof(DateTime) ? UnboundColumnType.DateTime
                : value == typeof(string) ? UnboundColumnType.String
                : value == typeof(bool) ? UnboundColumnType.Boolean
                : UnboundColumnType.Object;
        }

        /// <summary>Tipo de los valores de la columna: el de su campo en el origen o el de columna sin enlace.</summary>
        public Type ColumnType => View?.TipoDeCampo(FieldName) ?? UnboundDataType;

        /// <summary>Primer resumen al pie (se crea si no hay).</summary>
        public GridColumnSummaryItem SummaryItem
        {
            get
            {
                if (Summary.Count == 0) Summary.Add(new GridColumnSummaryItem { FieldName = FieldName });
                return (GridColumnSummaryItem)Summary[0];
            }
        }

        /// <summary>Visible: al mostrarla toma la siguiente posición libre.</summary>
        public bool Visible
        {
            get => _visibleIndex >= 0;
            set
            {
                if (value == Visible) return;
                _visibleIndex = value ? (View?.VisibleColumns.Count ?? 0) : -1;
                View?.ColumnasCambiadas();
            }
        }

        /// <summary>Posición entre las columnas visibles; -1 la oculta.</summary>
        public int VisibleIndex
        {
            get => _visibleIndex;
            set { _visibleIndex = value < 0 ? -1 : value; View?.ColumnasCambiadas(); }
        }

        public int VisibleWidth => Visible ? Width : 0;

        /// <summary>Título a mostrar: el Caption o, si falta, el nombre del campo.</summary>
        public string GetCaption() => string.IsNullOrEmpty(Caption) ? FieldName : Caption;
        public string GetTextCaption() => GetCaption();
        public void BestFit() { }
        public void ClearFilter() { }

        public override string ToString() => GetCaption();
    }

    /// <summary>Columnas de una vista, por posición o por nombre de campo.</summary>
    public partial class GridColumnCollection : Collection<GridColumn>
    {
        private readonly ColumnView? _view;

        public GridColumnCollection() { }
        public GridColumnCollection(ColumnView view) { _view = view; }

        /// <summary>La columna que crean AddField y AddVisible (cada vista la suya).</summary>
        protected virtual GridColumn CrearColumna() => new GridColumn();

        public GridColumn? this[string fieldName] => ColumnByFieldName(fieldName);

        public GridColumn? ColumnByFieldName(string fieldName)
            => this.FirstOrDefault(c => string.Equals(c.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));

        public GridColumn? ColumnByName(string columnName) => this.FirstOrDefault(c => c.Name == columnName);

        public GridColumn AddField(string fieldName)
        {
            var c = CrearColumna();
            c.FieldName = fieldName; c.Name = "col" + fieldName;
            Add(c);
            return c;
        }

        public GridColumn AddVisible(string fieldName) => AddVisible(fieldName, fieldName);

        public GridColumn AddVisible(string fieldName, string caption)
        {
            var c = AddField(fieldName);
            c.Caption = caption;
            c.Visible = true;
            return c;
        }

        public void AddRange(GridColumn[] columns) { foreach (var c in columns) Add(c); }

        protected override void InsertItem(int index, GridColumn item)
        {
            base.InsertItem(index, item);
            item.View = _view;
            _view?.ColumnasCambiadas();
        }

        protected override void RemoveItem(int index)
        {
            this[index].View = null;
            base.RemoveItem(index);
            _view?.ColumnasCambiadas();
        }

        protected override void ClearItems()
        {
            foreach (var c in this) c.View = null;
            base.ClearItems();
            _view?.ColumnasCambiadas();
        }
    }

    /// <summary>Columnas visibles, en su orden de presentación.</summary>
    public partial class GridColumnReadOnlyCollection : ReadOnlyCollection<GridColumn>
    {
        public GridColumnReadOnlyCollection(IList<GridColumn> list) : base(list) { }
        public GridColumn? this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);
    }

    /// <summary>Opciones de la columna.</summary>
    public partial class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool AllowFocus { get; set; } = true;
        public bool ReadOnly { get; set; }
        public DefaultBoolean AllowGroup { get; set; }
        public DefaultBoolean AllowSort { get; set; }
        public bool AllowSize { get; set; } = true;
        public bool AllowMove { get; set; } = true;
        public bool AllowShowHide { get; set; } = true;
        public bool FixedWidth { get; set; }
        public bool ShowCaption { get; set; } = true;
        public bool ShowInCustomizationForm { get; set; } = true;
        public bool ShowInExpressionEditor { get; set; } = true;
        public bool TabStop { get; set; } = true;
        public bool Printable { get; set; } = true;
        public DefaultBoolean AllowMerge { get; set; }
    }

    public partial class OptionsColumnFilter
    {
        public bool AllowFilter { get; set; } = true;
        public bool AllowAutoFilter { get; set; } = true;
        public DefaultBoolean AllowFilterModeChanging { get; set; }
    }

    /// <summary>Columna fija a un lado al desplazar.</summary>
    public enum FixedStyle { None, Left, Right }

    /// <summary>Orden por una columna.</summary>
    public partial class GridColumnSortInfo
    {
        public GridColumnSortInfo(GridColumn column, ColumnSortOrder sortOrder)
        {
            Column = column;
            SortOrder = sortOrder;
        }

        public GridColumn Column { get; }
        public ColumnSortOrder SortOrder { get; set; }
    }

    /// <summary>Órdenes de la vista; las primeras GroupCount agrupan.</summary>
    public partial class GridColumnSortInfoCollection : Collection<GridColumnSortInfo>
    {
        /// <summary>Lo llama la vista dueña para reordenar sus filas cuando cambian los órdenes.</summary>
        internal Action? Cambio;

        public int GroupCount { get; private set; }

        protected override void InsertItem(int index, GridColumnSortInfo item) { base.InsertItem(index, item); Cambio?.Invoke(); }
        protected override void SetItem(int index, GridColumnSortInfo item) { base.SetItem(index, item); Cambio?.Invoke(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Cambio?.Invoke(); }
        protected override void ClearItems() { base.ClearItems(); Cambio?.Invoke(); }

        public void ClearAndAddRange(GridColumnSortInfo[] sortInfos) => ClearAndAddRange(sortInfos, 0);

        public void ClearAndAddRange(GridColumnSortInfo[] sortInfos, int groupCount)
        {
            Clear();
            foreach (var s in sortInfos) Add(s);
            GroupCount = groupCount;
        }

        public GridColumnSortInfo Add(GridColumn column, ColumnSortOrder sortOrder)
        {
            var s = new GridColumnSortInfo(column, sortOrder);
            Add(s);
            return s;
        }
    }
}
