// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid.Views.Base
{
    /// <summary>Vista de una rejilla: presenta los datos de su GridControl.</summary>
    public partial class BaseView : Component, ISupportInitialize
    {
        private GridControl? _gridControl;
        private int _actualizando;

        /// <summary>Rejilla a la que pertenece; al asignarla la vista se registra en ella.</summary>
        public GridControl? GridControl
        {
            get => _gridControl;
            set
            {
                _gridControl = value;
                if (value == null) return;
                if (!value.ViewCollection.Contains(this)) value.ViewCollection.Add(this);
                value.AvisarVistaRegistrada(this);
                OrigenCambiado();
            }
        }

        public string Name { get; set; } = string.Empty;
        public object? Tag { get; set; }
        public string LevelName { get; set; } = string.Empty;
        public string ViewCaption { get; set; } = string.Empty;
        /// <summary>
        /// Always false in this stub, even between BeginInit and EndInit; in DevExpress it is true
        /// while the view is being initialized or loaded.
        /// </summary>
        public bool IsLoading => false;
        /// <summary>
        /// Fixed at false and null in this stub; in DevExpress a detail clone created for a master
        /// row reports true here and returns its parent view.
        /// </summary>
        public bool IsDetailView => false;
        public BaseView? ParentView => null;
        public bool Editable => !IsReadOnlyView();
        public bool IsUpdating => _actualizando > 0;

        /// <summary>Origen de datos de la vista: el de su rejilla.</summary>
        public object? DataSource => GridControl?.DataSource;

        public event EventHandler? DataSourceChanged;
        public event EventHandler? Click;
        public event EventHandler? DoubleClick;
        public event MouseEventHandler? MouseDown;
        public event MouseEventHandler? MouseUp;
        public event KeyEventHandler? KeyDown;
        public event KeyEventHandler? KeyUp;
        public event KeyPressEventHandler? KeyPress;
        public event EventHandler? GotFocus;
        public event EventHandler? LostFocus;
        public event EventHandler? Layout;

        /// <summary>
        /// Both do nothing in this stub, whereas DevExpress uses them to bracket initialization,
        /// which drives IsLoading and applies deferred settings at EndInit.
        /// </summary>
        public virtual void BeginInit() { }
        public virtual void EndInit() { }
        public void BeginUpdate() => _actualizando++;
        public void EndUpdate() { if (_actualizando > 0) _actualizando--; if (_actualizando == 0) RefreshData(); }
        public void CancelUpdate() { if (_actualizando > 0) _actualizando--; }
        public void BeginDataUpdate() => BeginUpdate();
        public void EndDataUpdate() => EndUpdate();
        /// <summary>
        /// Empty in this stub; in DevExpress these batch selection changes so that the selection
        /// change is reported once, at EndSelection.
        /// </summary>
        public void BeginSelection() { }
        public void EndSelection() { }
        public void Invalidate() => GridControl?.Rejilla.Invalidate();
        public void LayoutChanged() => Invalidate();
        public void Focus() => GridControl?.Focus();
        /// <summary>
        /// Always true in this stub; in DevExpress it is true only for the view that is the grid's
        /// FocusedView.
        /// </summary>
        public bool IsFocusedView => true;

        /// <summary>Vuelve a leer las filas del origen; como en la real, sin avisar DataSourceChanged.</summary>
        public virtual void RefreshData() { _releyendo = true; try { OrigenCambiado(); } finally { _releyendo = false; } }

        private bool _releyendo;

        /// <summary>
        /// These bodies are empty, so nothing is previewed or printed here, while DevExpress opens
        /// a print preview window or sends the view to the printer.
        /// </summary>
        public void ShowPrintPreview() { }
        public void ShowRibbonPrintPreview() { }
        public void Print() { }

        protected virtual bool IsReadOnlyView() => false;

        /// <summary>El origen de la rejilla cambió o se volvió a leer.</summary>
        internal virtual void OrigenCambiado() => AvisarOrigen();

        internal void AvisarOrigen() { if (!_releyendo) DataSourceChanged?.Invoke(this, EventArgs.Empty); }

        /// <summary>Reenvía un evento de ratón de la rejilla (0 abajo, 1 arriba, 2 clic, 3 doble clic).</summary>
        internal void AlRaton(EventArgs e, int tipo)
        {
            var me = e as MouseEventArgs;
            switch (tipo)
            {
                case 0: if (me != null) MouseDown?.Invoke(this, me); break;
                case 1: if (me != null) MouseUp?.Invoke(this, me); break;
                case 2: Click?.Invoke(this, me != null ? new DXMouseEventArgs(me.Button, me.Clicks, me.X, me.Y, me.Delta) : e); break;
                default: DoubleClick?.Invoke(this, me != null ? new DXMouseEventArgs(me.Button, me.Clicks, me.X, me.Y, me.Delta) : e); break;
            }
        }

        internal void AlPresionarTecla(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        internal void AlTeclear(KeyPressEventArgs e) => KeyPress?.Invoke(this, e);
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);
    public delegate void FocusedColumnChangedEventHandler(object sender, FocusedColumnChangedEventArgs e);
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);
    public delegate void RowCellCustomDrawEventHandler(object sender, RowCellCustomDrawEventArgs e);
    public delegate void CustomDrawEventHandler(object sender, CustomDrawEventArgs e);
    public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);
    public delegate void CustomColumnDataEventHandler(object sender, CustomColumnDataEventArgs e);
    public delegate void ValidateRowEventHandler(object sender, ValidateRowEventArgs e);
    public delegate void RowObjectEventHandler(object sender, RowObjectEventArgs e);
    public delegate void RowAllowEventHandler(object sender, RowAllowEventArgs e);
    public delegate void ViewOperationEventHandler(object sender, ViewOperationEventArgs e);
    public delegate void RowCellClickEventHandler(object sender, RowCellClickEventArgs e);

    /// <summary>La fila enfocada cambió de PrevFocusedRowHandle a FocusedRowHandle.</summary>
    public partial class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle)
        {
            PrevFocusedRowHandle = prevFocusedRowHandle;
            FocusedRowHandle = focusedRowHandle;
        }

        public int PrevFocusedRowHandle { get; }
        public int FocusedRowHandle { get; }
    }

    public partial class FocusedColumnChangedEventArgs : EventArgs
    {
        public FocusedColumnChangedEventArgs(GridColumn? prevFocusedColumn, GridColumn? focusedColumn)
        {
            PrevFocusedColumn = prevFocusedColumn;
            FocusedColumn = focusedColumn;
        }

        public GridColumn? PrevFocusedColumn { get; }
        public GridColumn? FocusedColumn { get; }
    }

    /// <summary>Una celda cambió (o está cambiando) de valor.</summary>
    public partial class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object? value)
        {
            RowHandle = rowHandle;
            Column = column;
            Value = value;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object? Value { get; }
    }

    /// <summary>Datos para dibujar un área; nadie dibuja en la suplente.</summary>
    public partial class CustomDrawEventArgs : EventArgs
    {
        public CustomDrawEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance)
        {
            Cache = cache;
            Bounds = bounds;
            Appearance = appearance;
        }

        public GraphicsCache Cache { get; }
        public Graphics Graphics => Cache.Graphics;
        public Rectangle Bounds { get; }
        public AppearanceObject Appearance { get; }
        public bool Handled { get; set; }
        /// <summary>
        /// Draws nothing in this stub; in DevExpress it paints the element with its default look,
        /// typically before a handler draws on top of it.
        /// </summary>
        public void DefaultDraw() { }
    }

    /// <summary>Datos para dibujar una celda.</summary>
    public partial class RowCellCustomDrawEventArgs : CustomDrawEventArgs
    {
        public RowCellCustomDrawEventArgs(GraphicsCache cache, Rectangle bounds, AppearanceObject appearance, int rowHandle, GridColumn column, object? cellValue, string displayText)
            : base(cache, bounds, appearance)
        {
            RowHandle = rowHandle;
            Column = column;
            CellValue = cellValue;
            DisplayText = displayText;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object? CellValue { get; }
        public string DisplayText { get; set; }
    }

    /// <summary>Permite cambiar el texto mostrado de un valor.</summary>
    public partial class CustomColumnDisplayTextEventArgs : EventArgs
    {
        public CustomColumnDisplayTextEventArgs(GridColumn column, object? value, string displayText, int listSourceRowIndex, int groupRowHandle = 0)
        {
            Column = column;
            Value = value;
            DisplayText = displayText;
            ListSourceRowIndex = listSourceRowIndex;
            GroupRowHandle = groupRowHandle;
        }

        public GridColumn Column { get; }
        public object? Value { get; }
        public string DisplayText { get; set; }
        public int ListSourceRowIndex { get; }
        public int GroupRowHandle { get; }
        public bool IsForGroupRow => GroupRowHandle < 0;
        /// <summary>El sustituto no tiene lista de filtro: el texto nunca es para ella.</summary>
        public bool IsForFilter => false;
    }

    /// <summary>Pide o entrega el valor de una columna sin enlace.</summary>
    public partial class CustomColumnDataEventArgs : EventArgs
    {
        public CustomColumnDataEventArgs(GridColumn column, int listSourceRowIndex, object? value, bool isGetData, object? row)
        {
            Column = column;
            ListSourceRowIndex = listSourceRowIndex;
            Value = value;
            IsGetData = isGetData;
            Row = row;
        }

        public GridColumn Column { get; }
        public int ListSourceRowIndex { get; }
        public object? Value { get; set; }
        public bool IsGetData { get; }
        public bool IsSetData => !IsGetData;
        public object? Row { get; }
    }

    /// <summary>Validación de una fila antes de dejarla.</summary>
    public partial class ValidateRowEventArgs : EventArgs
    {
        public ValidateRowEventArgs(int rowHandle, object? row)
        {
            RowHandle = rowHandle;
            Row = row;
        }

        public int RowHandle { get; }
        public object? Row { get; }
        public bool Valid { get; set; } = true;
        public string ErrorText { get; set; } = string.Empty;
    }

    public partial class RowObjectEventArgs : EventArgs
    {
        public RowObjectEventArgs(int rowHandle, object? row)
        {
            RowHandle = rowHandle;
            Row = row;
        }

        public int RowHandle { get; }
        public object? Row { get; }
    }

    public partial class RowAllowEventArgs : EventArgs
    {
        public RowAllowEventArgs(int rowHandle, bool allow)
        {
            RowHandle = rowHandle;
            Allow = allow;
        }

        public int RowHandle { get; }
        public bool Allow { get; set; }
    }

    public partial class ViewOperationEventArgs : EventArgs
    {
        public ViewOperationEventArgs(BaseView view) { View = view; }
        public BaseView View { get; }
    }

    /// <summary>Clic sobre una celda.</summary>
    public partial class RowCellClickEventArgs : MouseEventArgs
    {
        public RowCellClickEventArgs(MouseEventArgs e, int rowHandle, GridColumn? column, object? cellValue)
            : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            RowHandle = rowHandle;
            Column = column;
            CellValue = cellValue;
        }

        public int RowHandle { get; }
        public GridColumn? Column { get; }
        public object? CellValue { get; }
        public bool Handled { get; set; }
    }

    public enum ScrollVisibility { Never, Always, Auto }
    public enum ShowFilterPanelMode { Default, ShowAlways, Never }
    public enum ShowButtonModeEnum { Default, ShowAlways, ShowForFocusedRow, ShowForFocusedCell, ShowOnlyInEditor }
}
