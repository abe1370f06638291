// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text;
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using OfficeOpenXml;

namespace DevExpress.XtraGrid.Views.Base
{
    /// <summary>Vista con columnas: cada fila del origen es un "row handle" (su posición entre las filas que pasan el filtro).</summary>
    public partial class ColumnView : BaseView
    {
        private int _focusedRowHandle = GridControl.InvalidRowHandle;
        private GridColumn? _focusedColumn;
        private CriteriaOperator? _criterio;
        private string _filtroTexto = string.Empty;
        private IList? _lista;
        private IBindingList? _listaAvisos;
        private List<object>? _filas;
        private Dictionary<object, int>? _indices;
        private readonly SortedSet<int> _seleccion = new SortedSet<int>();
        private bool _sincronizando;

        public ColumnView()
        {
            Columns = CrearColumnas();
            SortInfo.Cambio = FilasCambiadas;
            OptionsFind.Cambio = RefrescarRejilla;
        }

        protected virtual GridColumnCollection CrearColumnas() => new GridColumnCollection(this);

        public GridColumnCollection Columns { get; }
        public GridColumnSortInfoCollection SortInfo { get; } = new GridColumnSortInfoCollection();
        public GridFormatRuleCollection FormatRules { get; } = new GridFormatRuleCollection();
        private ColumnViewOptionsBehavior? _optionsBehavior;
        private ColumnViewOptionsSelection? _optionsSelection;
        public ColumnViewOptionsBehavior OptionsBehavior => _optionsBehavior ??= CrearOptionsBehavior();
        public ColumnViewOptionsSelection OptionsSelection => _optionsSelection ??= CrearOptionsSelection();
        protected virtual ColumnViewOptionsBehavior CrearOptionsBehavior() => new ColumnViewOptionsBehavior();
        protected virtual ColumnViewOptionsSelection CrearOptionsSelection() => new ColumnViewOptionsSelection();
        public ColumnViewOptionsFind OptionsFind { get; } = new ColumnViewOptionsFind();
        public ColumnViewOptionsLayout OptionsLayout { get; } = new ColumnViewOptionsLayout();
        public ColumnViewOptionsFilter OptionsFilter { get; } = new ColumnViewOptionsFilter();
        /// <summary>
        /// ActiveEditor is always null and IsEditing is always false here, even while a
        /// DataGridView cell is in edit mode. DevExpress instead returns the open in-place editor,
        /// and true, while one is shown.
        /// </summary>
        public BaseEdit? ActiveEditor => null;
        public bool IsEditing => false;
        public string FindFilterText { get; private set; } = string.Empty;
        public bool ActiveFilterEnabled { get; set; } = true;
        public ColumnViewFilter ActiveFilter => new ColumnViewFilter(this);

        public event FocusedRowChangedEventHandler? FocusedRowChanged;
        public event FocusedColumnChangedEventHandler? FocusedColumnChanged;
        public event CellValueChangedEventHandler? CellValueChanged;
        public event CellValueChangedEventHandler? CellValueChanging;
        public event CustomColumnDisplayTextEventHandler? CustomColumnDisplayText;
        public event CustomColumnDataEventHandler? CustomUnboundColumnData;
        public event CancelEventHandler? ShowingEditor;
        public event EventHandler? ShownEditor;
        public event EventHandler? HiddenEditor;
        public event BaseContainerValidateEditorEventHandler? ValidatingEditor;
        public event InvalidValueExceptionEventHandler? InvalidValueException;
        public event ValidateRowEventHandler? ValidateRow;
        public event RowObjectEventHandler? RowUpdated;
        public event RowAllowEventHandler? BeforeLeaveRow;
        public event InitNewRowEventHandler? InitNewRow;
        public event SelectionChangedEventHandler? SelectionChanged;
        public event EventHandler? ColumnFilterChanged;
        public event EventHandler? RowCountChanged;
        public event EventHandler? ColumnPositionChanged;
        public event EventHandler? ColumnWidthChanged;
        public event EventHandler? EndSorting;

        /// <summary>Filtro activo: solo las filas que lo cumplen tienen row handle.</summary>
        public CriteriaOperator? ActiveFilterCriteria
        {
            get => _criterio;
            set { _criterio = value; _filtroTexto = value?.ToString() ?? string.Empty; FiltroCambiado(); }
        }

        /// <summary>Filtro como texto; con un DataTable de origen se aplica con la sintaxis de DataView.RowFilter.</summary>
        public string ActiveFilterString
        {
            get => _filtroTexto;
            set { _filtroTexto = value ?? string.Empty; _criterio = null; FiltroCambiado(); }
        }

        public void ClearColumnsFilter() => ActiveFilterString = string.Empty;

        /// <summary>Filas visibles (tras el filtro).</summary>
        public int RowCount => Filas().Count;
        /// <summary>Filas de datos (igual a RowCount: la suplente no dibuja filas de grupo).</summary>
        public int DataRowCount => Filas().Count;
        public int SelectedRowsCount => GetSelectedRows().Length;

        public bool IsValidRowHandle(int rowHandle) => rowHandle >= 0 && rowHandle < RowCount;
        public bool IsDataRow(int rowHandle) => IsValidRowHandle(rowHandle);
        public bool IsNewItemRow(int rowHandle) => rowHandle == GridControl.NewItemRowHandle;
        public bool IsFirstRow => FocusedRowHandle == 0;
        public bool IsLastRow => FocusedRowHandle == RowCount - 1;

        /// <summary>Fila enfocada; se ajusta a la última si se pasa y avisa con FocusedRowChanged.</summary>
        public int FocusedRowHandle
        {
            get => _focusedRowHandle;
            set
            {
                int n = RowCount;
                if (value >= n) value = n > 0 ? n - 1 : GridControl.InvalidRowHandle;
                if (value == _focusedRowHandle) return;
                int previo = _focusedRowHandle;
                _focusedRowHandle = value;
                MoverCursorDeRejilla();
                FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(previo, value));
            }
        }

        public GridColumn? FocusedColumn
        {
            get => _focusedColumn;
            set
            {
                if (value == _focusedColumn) return;
                var previa = _focusedColumn;
                _focusedColumn = value;
                FocusedColumnChanged?.Invoke(this, new FocusedColumnChangedEventArgs(previa, value));
            }
        }

        public GridColumnReadOnlyCollection VisibleColumns
            => new GridColumnReadOnlyCollection(Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList());

        public object? GetRow(int rowHandle)
        {
            var filas = Filas();
            return rowHandle >= 0 && rowHandle < filas.Count ? filas[rowHandle] : null;
        }

        public object? GetFocusedRow() => GetRow(FocusedRowHandle);

        /// <summary>DataRow de la fila, cuando el origen es una tabla.</summary>
        public DataRow? GetDataRow(int rowHandle) => GetRow(rowHandle) switch
        {
            DataRowView drv => drv.Row,
            DataRow dr => dr,
            _ => null,
        };

        public DataRow? GetFocusedDataRow() => GetDataRow(FocusedRowHandle);
        public int GetFocusedDataSourceRowIndex() => GetDataSourceRowIndex(FocusedRowHandle);
        /// <summary>Fila de la vista maestra de la que cuelga esta vista de detalle (la suplente no tiene detalles).</summary>
        public int SourceRowHandle => GridControl.InvalidRowHandle;

        public object? GetRowCellValue(int rowHandle, string fieldName)
        {
            var col = Columns.ColumnByFieldName(fieldName);
            return col != null ? GetRowCellValue(rowHandle, col) : ValorDeCampo(GetRow(rowHandle), fieldName);
        }

        /// <summary>Valor de la celda: del origen, o de CustomUnboundColumnData si el campo no está en él.</summary>
        public object? GetRowCellValue(int rowHandle, GridColumn column)
        {
            var fila = GetRow(rowHandle);
            return fila == null ? null : ValorDeFila(fila, column);
        }

        private object? ValorDeFila(object fila, GridColumn column)
        {
            if (TieneCampo(fila, column.FieldName)) return ValorDeCampo(fila, column.FieldName);
            var e = new CustomColumnDataEventArgs(column, IndiceEnOrigen(fila), null, true, fila);
            CustomUnboundColumnData?.Invoke(this, e);
            return e.Value;
        }

        public object? GetFocusedRowCellValue(string fieldName) => GetRowCellValue(FocusedRowHandle, fieldName);
        public object? GetFocusedRowCellValue(GridColumn column) => GetRowCellValue(FocusedRowHandle, column);

        public object? GetListSourceRowCellValue(int listSourceRowIndex, string fieldName)
        {
            var lista = Lista();
            return lista != null && listSourceRowIndex >= 0 && listSourceRowIndex < lista.Count
                ? ValorDeCampo(lista[listSourceRowIndex], fieldName) : null;
        }

        public object? GetListSourceRowCellValue(int listSourceRowIndex, GridColumn column)
            => GetListSourceRowCellValue(listSourceRowIndex, column.FieldName);

        public void SetRowCellValue(int rowHandle, string fieldName, object? value)
        {
            var col = Columns.ColumnByFieldName(fieldName) ?? new GridColumn { FieldName = fieldName };
            SetRowCellValue(rowHandle, col, value);
        }

        /// <summary>Escribe el valor en el origen y avisa con CellValueChanged.</summary>
        public void SetRowCellValue(int rowHandle, GridColumn column, object? value)
        {
            var fila = GetRow(rowHandle);
            if (fila == null) return;
            if (TieneCampo(fila, column.FieldName)) EscribirCampo(fila, column.FieldName, value);
            else CustomUnboundColumnData?.Invoke(this, new CustomColumnDataEventArgs(column, IndiceEnOrigen(fila), value, false, fila));
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(rowHandle, column, value));
            RefreshRow(rowHandle);
        }

        public void SetFocusedRowCellValue(string fieldName, object? value) => SetRowCellValue(FocusedRowHandle, fieldName, value);
        public void SetFocusedRowCellValue(GridColumn column, object? value) => SetRowCellValue(FocusedRowHandle, column, value);

        /// <summary>Texto de la celda con el formato de la columna (y CustomColumnDisplayText).</summary>
        public string GetRowCellDisplayText(int rowHandle, GridColumn column) => TextoDeFila(GetRow(rowHandle), column);

        private string TextoDeFila(object? fila, GridColumn column)
        {
            var valor = fila == null ? null : ValorDeFila(fila, column);
            var e = new CustomColumnDisplayTextEventArgs(column, valor, Formatear(valor, column), fila != null ? IndiceEnOrigen(fila) : -1);
            CustomColumnDisplayText?.Invoke(this, e);
            return e.DisplayText;
        }

        public string GetRowCellDisplayText(int rowHandle, string fieldName)
        {
            var col = Columns.ColumnByFieldName(fieldName);
            return col != null ? GetRowCellDisplayText(rowHandle, col) : Convert.ToString(GetRowCellValue(rowHandle, fieldName), CultureInfo.CurrentCulture) ?? string.Empty;
        }

        public string GetFocusedRowCellDisplayText(GridColumn column) => GetRowCellDisplayText(FocusedRowHandle, column);
        public string GetFocusedRowCellDisplayText(string fieldName) => GetRowCellDisplayText(FocusedRowHandle, fieldName);
        public string GetFocusedDisplayText() => FocusedColumn != null ? GetFocusedRowCellDisplayText(FocusedColumn) : string.Empty;
        public object? GetFocusedValue() => FocusedColumn != null ? GetFocusedRowCellValue(FocusedColumn) : null;

        /// <summary>Row handle de la fila en la posición dada del origen (InvalidRowHandle si el filtro la oculta).</summary>
        public int GetRowHandle(int dataSourceIndex)
        {
            var lista = Lista();
            if (lista == null || dataSourceIndex < 0 || dataSourceIndex >= lista.Count) return GridControl.InvalidRowHandle;
            int h = Filas().IndexOf(lista[dataSourceIndex]!);
            return h >= 0 ? h : GridControl.InvalidRowHandle;
        }

        public int GetDataSourceRowIndex(int rowHandle)
        {
            var fila = GetRow(rowHandle);
            return fila != null ? IndiceEnOrigen(fila) : -1;
        }

        /// <summary>
        /// The handle comes back unchanged, valid or not, because this stub draws no group rows. In
        /// DevExpress, group rows have their own negative handles and take visible indices, so the
        /// two numbers differ once the view is grouped.
        /// </summary>
        public int GetVisibleIndex(int rowHandle) => rowHandle;
        public int GetVisibleRowHandle(int rowVisibleIndex) => IsValidRowHandle(rowVisibleIndex) ? rowVisibleIndex : GridControl.InvalidRowHandle;

        /// <summary>Primera fila cuyo campo vale lo dado; InvalidRowHandle si ninguna.</summary>
        public int LocateByValue(string fieldName, object? value)
        {
            var filas = Filas();
            for (int i = 0; i < filas.Count; i++)
                if (MismoValor(ValorDeCampo(filas[i], fieldName), value)) return i;
            return GridControl.InvalidRowHandle;
        }

        public int LocateByValue(int startRowHandle, GridColumn column, object? value)
        {
            var filas = Filas();
            for (int i = Math.Max(0, startRowHandle); i < filas.Count; i++)
                if (MismoValor(GetRowCellValue(i, column), value)) return i;
            return GridControl.InvalidRowHandle;
        }

        public int LocateByDisplayText(int startRowHandle, GridColumn column, string text)
        {
            for (int i = Math.Max(0, startRowHandle); i < RowCount; i++)
                if (GetRowCellDisplayText(i, column) == text) return i;
            return GridControl.InvalidRowHandle;
        }

        // --- selección ---

        /// <summary>Filas seleccionadas; sin selección múltiple, la enfocada.</summary>
        public int[] GetSelectedRows()
        {
            if (_seleccion.Count == 0)
                return IsValidRowHandle(FocusedRowHandle) && !OptionsSelection.MultiSelect ? new[] { FocusedRowHandle } : Array.Empty<int>();
            return _seleccion.Where(IsValidRowHandle).ToArray();
        }

        public bool IsRowSelected(int rowHandle) => _seleccion.Contains(rowHandle) || (_seleccion.Count == 0 && !OptionsSelection.MultiSelect && rowHandle == FocusedRowHandle);

        public void SelectRow(int rowHandle)
        {
            if (!IsValidRowHandle(rowHandle) || !_seleccion.Add(rowHandle)) return;
            SeleccionCambiada(CollectionChangeAction.Add, rowHandle);
        }

        public void UnselectRow(int rowHandle)
        {
            if (!_seleccion.Remove(rowHandle)) return;
            SeleccionCambiada(CollectionChangeAction.Remove, rowHandle);
        }

        public void SelectRows(int startRowHandle, int endRowHandle)
        {
            for (int i = Math.Min(startRowHandle, endRowHandle); i <= Math.Max(startRowHandle, endRowHandle); i++)
                if (IsValidRowHandle(i)) _seleccion.Add(i);
            SeleccionCambiada(CollectionChangeAction.Refresh, GridControl.InvalidRowHandle);
        }

        public void SelectAll()
        {
            for (int i = 0; i < RowCount; i++) _seleccion.Add(i);
            SeleccionCambiada(CollectionChangeAction.Refresh, GridControl.InvalidRowHandle);
        }

        public void ClearSelection()
        {
            _seleccion.Clear();
            SeleccionCambiada(CollectionChangeAction.Refresh, GridControl.InvalidRowHandle);
        }

        // --- filas ---

        /// <summary>Borra la fila del origen.</summary>
        public void DeleteRow(int rowHandle)
        {
            var fila = GetRow(rowHandle);
            if (fila is DataRowView drv) drv.Delete();
            else if (fila != null && Lista() is IList l && !l.IsReadOnly && !l.IsFixedSize) l.Remove(fila);
            else return;
            _seleccion.Remove(rowHandle);
            FilasCambiadas();
        }

        public void DeleteSelectedRows()
        {
            foreach (var h in GetSelectedRows().OrderByDescending(h => h)) DeleteRow(h);
            ClearSelection();
        }

        /// <summary>Agrega una fila nueva al origen, la enfoca y avisa con InitNewRow.</summary>
        public void AddNewRow()
        {
            // The new row is committed to the source at once by EndEdit and focused by its
            // ordinary handle. IsNewItemRow is therefore false for it, and InitNewRow gets that
            // handle, or InvalidRowHandle when the list cannot add. DevExpress instead focuses the
            // new item row (NewItemRowHandle) and commits it on UpdateCurrentRow.
            var lista = Lista();
            object? nueva = lista is IBindingList bl && bl.AllowNew ? bl.AddNew() : null;
            if (nueva is DataRowView drv) drv.EndEdit();
            FilasCambiadas();
            int h = nueva != null ? Filas().IndexOf(nueva) : GridControl.InvalidRowHandle;
            FocusedRowHandle = h;
            InitNewRow?.Invoke(this, new InitNewRowEventArgs(h));
        }

        public bool UpdateCurrentRow()
        {
            var e = new ValidateRowEventArgs(FocusedRowHandle, GetFocusedRow());
            ValidateRow?.Invoke(this, e);
            if (!e.Valid) return false;
            if (e.Row is DataRowView drv && drv.IsEdit) drv.EndEdit();
            RowUpdated?.Invoke(this, new RowObjectEventArgs(e.RowHandle, e.Row));
            return true;
        }

        public void CancelUpdateCurrentRow()
        {
            if (GetFocusedRow() is DataRowView drv && drv.IsEdit) drv.CancelEdit();
        }

        public void RefreshRow(int rowHandle)
        {
            if (GridControl != null && rowHandle >= 0 && rowHandle < GridControl.Rejilla.RowCount) GridControl.Rejilla.InvalidateRow(rowHandle);
        }

        public void MoveFirst() => FocusedRowHandle = 0;
        public void MoveLast() => FocusedRowHandle = RowCount - 1;
        public void MoveNext() => FocusedRowHandle = FocusedRowHandle + 1;
        public void MovePrev() { if (FocusedRowHandle > 0) FocusedRowHandle = FocusedRowHandle - 1; }
        public void MoveBy(int delta) => FocusedRowHandle = Math.Max(0, FocusedRowHandle + delta);

        // --- editor (la suplente edita en la DataGridView) ---

        public void ShowEditor() => GridControl?.Rejilla.BeginEdit(true);
        public void HideEditor() => GridControl?.Rejilla.CancelEdit();
        public bool CloseEditor() => GridControl?.Rejilla.EndEdit() ?? true;
        public bool PostEditor() => GridControl?.Rejilla.EndEdit() ?? true;
        public void ShowEditorByMouse() => ShowEditor();

        // --- columnas ---

        /// <summary>Crea una columna visible por cada campo del origen.</summary>
        public void PopulateColumns()
        {
            Columns.Clear();
            foreach (PropertyDescriptor campo in Campos()) Columns.AddVisible(campo.Name, campo.Name).Caption = campo.DisplayName;
        }

        /// <summary>
        /// The dataSource argument is ignored, so columns come from the view's own bound source.
        /// DevExpress builds them from the fields of the object passed in.
        /// </summary>
        public void PopulateColumns(object dataSource) => PopulateColumns();
        public void ClearSorting()
        {
            SortInfo.Clear();
            foreach (var c in Columns) c.SortOrder = ColumnSortOrder.None;
        }
        public void ClearColumnErrors() { }
        /// <summary>
        /// SetColumnError discards its text and GetColumnError always gives an empty string in this
        /// stub. DevExpress stores the error for the column's cell in the focused row and gives it
        /// back from GetColumnError.
        /// </summary>
        public void SetColumnError(GridColumn? column, string errorText) { }
        public string GetColumnError(GridColumn? column) => string.Empty;
        /// <summary>
        /// Both BestFitColumns overloads do nothing here, so column widths stay as set. DevExpress
        /// resizes each column to fit its contents.
        /// </summary>
        public void BestFitColumns() { }
        public void BestFitColumns(bool useRowsLimit) { }

        /// <summary>Texto de la caja de búsqueda: quedan las filas que traen cada palabra en alguna columna visible.</summary>
        public void ApplyFindFilter(string filter)
        {
            filter ??= string.Empty;
            if (filter == FindFilterText) return;
            FindFilterText = filter;
            if (GridControl != null && GridControl.MainView == this) GridControl.Buscador.Text = filter;
            FiltroCambiado();
        }

        public void ShowFindPanel() => OptionsFind.AlwaysVisible = true;
        /// <summary>
        /// HideFindPanel does nothing in this stub. After ShowFindPanel sets AlwaysVisible, the
        /// search box stays shown until AlwaysVisible is set back to false, whereas DevExpress
        /// hides the panel.
        /// </summary>
        public void HideFindPanel() { }
        /// <summary>
        /// Both MakeRowVisible overloads do nothing here. DevExpress scrolls the grid so that the
        /// given row can be seen.
        /// </summary>
        public void MakeRowVisible(int rowHandle) { }
        public void MakeRowVisible(int rowHandle, bool invalidate) { }
        /// <summary>
        /// ShowCustomization and HideCustomization do nothing here. DevExpress opens and closes its
        /// Customization Form listing hidden columns.
        /// </summary>
        public void ShowCustomization() { }
        public void HideCustomization() { }
        /// <summary>Lista de las columnas para mostrar u ocultar cada una.</summary>
        public void OpenColumnChanger() => ElegirColumnas.Abrir(GridControl, "Columnas", Columns.Where(c => c.OptionsColumn.ShowInCustomizationForm), c => c.GetCaption(), c => c.Visible, (c, v) => c.Visible = v);
        /// <summary>
        /// ShowFilterEditor and ShowFilterPopup do nothing here. DevExpress opens the filter editor
        /// dialog and the column's filter dropdown.
        /// </summary>
        public void ShowFilterEditor(GridColumn? defaultColumn) { }
        public void ShowFilterPopup(GridColumn? column) { }

        internal void ColumnasCambiadas()
        {
            ColumnPositionChanged?.Invoke(this, EventArgs.Empty);
            RefrescarRejilla();
        }

        // --- exportación y layout ---

        public void ExportToXlsx(string filePath) => ExportarXlsx(filePath, null, true);

        /// <summary>El PDF lo arma el motor de impresión (un renderizador), que el sustituto no tiene: se rehúsa.</summary>
        public void ExportToPdf(string filePath)
            => throw new NotSupportedException("La exportación a PDF de la rejilla es del motor de impresión, que no está en esta instalación.");

        /// <summary>Libro de Excel con las columnas visibles y las filas que muestra la vista, en su orden.</summary>
        internal void ExportarXlsx(string ruta, string? hoja, bool lineas)
        {
            var columnas = VisibleColumns;
            EscribirXlsx(ruta, hoja, lineas, columnas.Select(c => (c.GetCaption(), c.DisplayFormat.FormatString ?? string.Empty)).ToList(), RowCount,
                (h, c) => GetRowCellValue(h, columnas[c]), (h, c) => GetRowCellDisplayText(h, columnas[c]));
        }

        /// <summary>Libro de Excel (EPPlus) de la rejilla, el árbol o la tabla dinámica: los títulos en negritas y un renglón por fila;
        /// números, fechas y casillas como valores (con el formato de su columna), lo demás con su texto mostrado.</summary>
        internal static void EscribirXlsx(string ruta, string? hoja, bool lineas, IList<(string Titulo, string Formato)> columnas, int filas,
            Func<int, int, object?> valorDe, Func<int, int, string> textoDe)
        {
            using var libro = new ExcelPackage();
            // Excel no admite : \ / ? * [ ] en el nombre de una hoja.
            var ws = libro.Workbook.Worksheets.Add(string.IsNullOrWhiteSpace(hoja) ? "Hoja1" : string.Concat(hoja.Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? '_' : ch)));
            ws.View.ShowGridLines = lineas;
            for (int c = 0; c < columnas.Count; c++)
            {
                ws.Cells[1, c + 1].Value = columnas[c].Titulo;
                ws.Cells[1, c + 1].Style.Font.Bold = true;
                string? formato = FormatoExcel(columnas[c].Formato);
                if (formato != null && filas > 0) ws.Cells[2, c + 1, filas + 1, c + 1].Style.Numberformat.Format = formato;
                for (int h = 0; h < filas; h++)
                {
                    object? valor = valorDe(h, c);
                    if (valor is DateTime fecha && formato == null)
                        ws.Cells[h + 2, c + 1].Style.Numberformat.Format = fecha.TimeOfDay == TimeSpan.Zero ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
                    else if (valor is not (DateTime or bool or sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal))
                        valor = textoDe(h, c);
                    ws.Cells[h + 2, c + 1].Value = valor;
                }
            }
            File.WriteAllBytes(ruta, libro.GetAsByteArray());
        }

        /// <summary>Formato de Excel de un formato de .NET: los personalizados valen tal cual; «c» y «n» (con sus decimales) se traducen.</summary>
        private static string? FormatoExcel(string f)
        {
            if (f.Length == 0 || f.Contains("{")) return null;
            if (f.Length > 3 || !char.IsLetter(f[0])) return f;
            int decimales = f.Length > 1 && int.TryParse(f.Substring(1), out int d) ? d : 2;
            string cifras = "#,##0" + (decimales > 0 ? "." + new string('0', decimales) : string.Empty);
            return char.ToLowerInvariant(f[0]) switch { 'c' => "$" + cifras, 'n' => cifras, _ => null };
        }

        /// <summary>Texto separado: títulos de las columnas visibles y una línea por fila; por valor o con el texto mostrado.</summary>
        internal void ExportarCsv(string ruta, string separador, Encoding codificacion, bool porValor)
        {
            var columnas = VisibleColumns;
            string Campo(string t) => t.Contains(separador) || t.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t;
            var texto = new StringBuilder().AppendLine(string.Join(separador, columnas.Select(c => Campo(c.GetCaption()))));
            for (int h = 0; h < RowCount; h++)
                texto.AppendLine(string.Join(separador, columnas.Select(c => Campo(porValor ? TextoDeValor(GetRowCellValue(h, c)) : GetRowCellDisplayText(h, c)))));
            File.WriteAllText(ruta, texto.ToString(), codificacion);
        }

        private static string TextoDeValor(object? valor) => valor switch
        {
            null or DBNull => string.Empty,
            DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => valor.ToString() ?? string.Empty,
        };

        /// <summary>Guarda el orden, el ancho y la visibilidad de cada columna.</summary>
        public void SaveLayoutToStream(Stream stream)
            => DisposicionColumnas.Guardar(stream, Columns.Select(c => (c.Name, c.FieldName, c.VisibleIndex, c.Width)));

        /// <summary>Devuelve a cada columna del layout su orden, ancho y visibilidad.</summary>
        public void RestoreLayoutFromStream(Stream stream)
            => DisposicionColumnas.Restaurar(stream, Columns.ColumnByName, Columns.ColumnByFieldName, (c, indice, ancho) => { c.Width = ancho; c.VisibleIndex = indice; });

        // --- datos ---

        internal override void OrigenCambiado()
        {
            if (_listaAvisos != null) _listaAvisos.ListChanged -= ListaCambiada;
            _lista = GridControl?.ListaDeDatos();
            _listaAvisos = _lista as IBindingList;
            if (_listaAvisos != null) _listaAvisos.ListChanged += ListaCambiada;
            if (OptionsBehavior.AutoPopulateColumns && Columns.Count == 0 && _lista != null) PopulateColumns();
            _seleccion.Clear();
            FilasCambiadas();
            _focusedRowHandle = GridControl.InvalidRowHandle;
            FocusedRowHandle = RowCount > 0 ? 0 : GridControl.InvalidRowHandle;
            AvisarOrigen();
        }

        private void ListaCambiada(object? sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemChanged) { RefrescarRejilla(); return; }
            FilasCambiadas();
        }

        private void FiltroCambiado()
        {
            FilasCambiadas();
            ColumnFilterChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Se vuelven a calcular las filas (también al cambiar el orden de una columna); el foco se queda en rango.</summary>
        internal void FilasCambiadas()
        {
            int antes = _filas?.Count ?? -1;
            _filas = null;
            _indices = null;
            int n = RowCount;
            if (n != antes) RowCountChanged?.Invoke(this, EventArgs.Empty);
            if (_focusedRowHandle >= n || (_focusedRowHandle == GridControl.InvalidRowHandle && n > 0 && antes >= 0))
                FocusedRowHandle = n > 0 ? Math.Min(Math.Max(_focusedRowHandle, 0), n - 1) : GridControl.InvalidRowHandle;
            RefrescarRejilla();
        }

        private IList? Lista() => _lista ??= GridControl?.ListaDeDatos();

        /// <summary>Filas del origen que pasan el filtro activo y la búsqueda, en el orden de las columnas agrupadas, de SortInfo y de las ordenadas.</summary>
        private List<object> Filas()
        {
            if (_filas != null) return _filas;
            var lista = Lista();
            var filas = lista == null ? new List<object>() : lista.Cast<object>().ToList();
            // A filter set only as a string hides rows just when the list is a DataView, using
            // DataView.RowFilter syntax. For any other list the string is kept but filters
            // nothing, unlike DevExpress, which parses it as criteria for any source.
            if (ActiveFilterEnabled && _criterio != null)
                filas = filas.Where(f => _criterio.Cumple(c => ValorDeCampo(f, c))).ToList();
            else if (ActiveFilterEnabled && _filtroTexto.Length > 0 && lista is DataView dv)
                filas = FiltrarConRowFilter(dv, filas);
            // Un manejador de texto o de columna sin enlace que pida filas mientras tanto ve estas, sin volver a calcular.
            _filas = filas;
            var palabras = FindFilterText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (palabras.Length > 0)
            {
                var visibles = VisibleColumns;
                var comparar = CultureInfo.CurrentCulture.CompareInfo;
                filas = filas.Where(f => palabras.All(p => visibles.Any(c => comparar.IndexOf(TextoDeFila(f, c), p, CompareOptions.IgnoreCase) >= 0))).ToList();
            }
            IOrderedEnumerable<object>? orden = null;
            var comparador = Comparer<object?>.Create(CompararValores);
            foreach (var (col, sentido) in Orden())
            {
                Func<object, object?> clave = f => col.SortMode == ColumnSortMode.DisplayText ? TextoDeFila(f, col)
                    : col.FieldNameSortGroup.Length > 0 ? ValorDeCampo(f, col.FieldNameSortGroup) : ValorDeFila(f, col);
                orden = sentido == ColumnSortOrder.Descending
                    ? (orden == null ? filas.OrderByDescending(clave, comparador) : orden.ThenByDescending(clave, comparador))
                    : (orden == null ? filas.OrderBy(clave, comparador) : orden.ThenBy(clave, comparador));
            }
            return _filas = orden?.ToList() ?? filas;
        }

        /// <summary>Por qué columnas se ordena: las agrupadas por su GroupIndex, las de SortInfo y luego las que tienen SortOrder, por su SortIndex.</summary>
        private List<(GridColumn Columna, ColumnSortOrder Sentido)> Orden()
        {
            var orden = Columns.Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex)
                .Select(c => (c, c.SortOrder == ColumnSortOrder.Descending ? c.SortOrder : ColumnSortOrder.Ascending)).ToList();
            orden.AddRange(SortInfo.Where(s => s.Column != null && s.SortOrder != ColumnSortOrder.None && orden.All(o => o.Item1 != s.Column)).Select(s => (s.Column, s.SortOrder)));
            orden.AddRange(Columns.Where(c => c.SortOrder != ColumnSortOrder.None && orden.All(o => o.Item1 != c))
                .OrderBy(c => c.SortIndex).Select(c => (c, c.SortOrder)));
            return orden;
        }

        /// <summary>Compara dos valores para ordenar: vacíos primero, números entre sí, lo demás como texto.</summary>
        internal static int CompararValores(object? a, object? b)
        {
            if (a is DBNull) a = null;
            if (b is DBNull) b = null;
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
            if (a is IConvertible && b is IConvertible && a is not string && b is not string)
            {
                try { return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture)); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { }
            }
            return string.Compare(Convert.ToString(a, CultureInfo.CurrentCulture), Convert.ToString(b, CultureInfo.CurrentCulture), StringComparison.CurrentCulture);
        }

        private List<object> FiltrarConRowFilter(DataView dv, List<object> filas)
        {
            try
            {
                var pasan = new HashSet<DataRow>(new DataView(dv.Table, _filtroTexto, string.Empty, dv.RowStateFilter).Cast<DataRowView>().Select(r => r.Row));
                return filas.Where(f => f is DataRowView r && pasan.Contains(r.Row)).ToList();
            }
            catch (Exception ex) when (ex is EvaluateException || ex is SyntaxErrorException)
            {
                // Expresión que DataView no entiende (p. ej. funciones propias de DevExpress): no filtra.
                return filas;
            }
        }

        /// <summary>Posición de la fila en el origen (de un índice que se arma una vez por lectura de las filas).</summary>
        private int IndiceEnOrigen(object fila)
        {
            if (_indices == null)
            {
                _indices = new Dictionary<object, int>();
                var lista = Lista();
                for (int i = 0; i < (lista?.Count ?? 0); i++)
                    if (lista![i] != null && !_indices.ContainsKey(lista[i]!)) _indices[lista[i]!] = i;
            }
            return _indices.TryGetValue(fila, out int indice) ? indice : Lista()?.IndexOf(fila) ?? -1;
        }

        internal Type? TipoDeCampo(string fieldName)
        {
            var p = Campos().Find(fieldName, true);
            return p?.PropertyType;
        }

        private PropertyDescriptorCollection Campos()
        {
            var lista = Lista();
            if (lista is ITypedList tl) return tl.GetItemProperties(null);
            if (lista != null && lista.Count > 0 && lista[0] != null) return TypeDescriptor.GetProperties(lista[0]!);
            return new PropertyDescriptorCollection(null);
        }

        private static bool TieneCampo(object fila, string campo) => fila switch
        {
            DataRowView drv => drv.Row.Table.Columns.Contains(campo),
            DataRow dr => dr.Table.Columns.Contains(campo),
            _ => TypeDescriptor.GetProperties(fila).Find(campo, true) != null,
        };

        internal static object? ValorDeCampo(object? fila, string campo) => fila switch
        {
            null => null,
            DataRowView drv => drv.Row.Table.Columns.Contains(campo) ? drv[campo] : null,
            DataRow dr => dr.Table.Columns.Contains(campo) ? dr[campo] : null,
            _ => TypeDescriptor.GetProperties(fila).Find(campo, true)?.GetValue(fila),
        };

        private static void EscribirCampo(object fila, string campo, object? valor)
        {
            switch (fila)
            {
                case DataRowView drv: drv[campo] = valor ?? DBNull.Value; break;
                case DataRow dr: dr[campo] = valor ?? DBNull.Value; break;
                default: TypeDescriptor.GetProperties(fila).Find(campo, true)?.SetValue(fila, valor); break;
            }
        }

        private static bool MismoValor(object? a, object? b)
        {
            if (a is DBNull) a = null;
            if (b is DBNull) b = null;
            if (a == null || b == null) return a == null && b == null;
            if (a.Equals(b)) return true;
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
            {
                try { return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return false; }
            }
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        /// <summary>Texto del valor con el FormatString de la columna.</summary>
        private static string Formatear(object? valor, GridColumn col)
        {
            if (valor == null || valor is DBNull) return string.Empty;
            string f = col.DisplayFormat.FormatString ?? string.Empty;
            if (f.Length == 0) return Convert.ToString(valor, CultureInfo.CurrentCulture) ?? string.Empty;
            if (f.Contains("{0")) return string.Format(CultureInfo.CurrentCulture, f, valor);
            return valor is IFormattable fm ? fm.ToString(f, CultureInfo.CurrentCulture) : valor.ToString() ?? string.Empty;
        }

        private void SeleccionCambiada(CollectionChangeAction accion, int rowHandle)
        {
            SincronizarSeleccionDeRejilla();
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(accion, rowHandle));
        }

        // --- enlace con la DataGridView de la rejilla ---

        private void RefrescarRejilla()
        {
            var g = GridControl?.Rejilla;
            if (g == null || GridControl!.MainView != this || IsUpdating) return;
            _sincronizando = true;
            try
            {
                var visibles = VisibleColumns;
                if (g.Columns.Count != visibles.Count || visibles.Where((c, i) => !ReferenceEquals(g.Columns[i].Tag, c)).Any())
                {
                    g.Rows.Clear();
                    g.Columns.Clear();
                    foreach (var c in visibles)
                        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.GetCaption(), Width = Math.Max(c.Width, 5), Tag = c, Name = c.Name });
                }
                foreach (DataGridViewColumn gc in g.Columns)
                {
                    gc.HeaderText = ((GridColumn)gc.Tag).GetCaption();
                    gc.Width = Math.Max(((GridColumn)gc.Tag).Width, 5);
                }
                GridControl.Buscador.Visible = OptionsFind.AlwaysVisible;
                int n = g.Columns.Count > 0 ? RowCount : 0;
                if (g.RowCount != n) { g.Rows.Clear(); g.RowCount = n; }
                g.ReadOnly = !OptionsBehavior.Editable || OptionsBehavior.ReadOnly;
                g.MultiSelect = OptionsSelection.MultiSelect;
                g.Invalidate();
            }
            finally { _sincronizando = false; }
            MoverCursorDeRejilla();
        }

        private void MoverCursorDeRejilla()
        {
            var g = GridControl?.Rejilla;
            if (g == null || GridControl!.MainView != this || _sincronizando) return;
            int h = _focusedRowHandle;
            if (h < 0 || h >= g.RowCount || g.Columns.Count == 0) return;
            if (g.CurrentCell != null && g.CurrentCell.RowIndex == h) return;
            _sincronizando = true;
            try
            {
                int col = g.CurrentCell?.ColumnIndex ?? 0;
                g.CurrentCell = g.Rows[h].Cells[Math.Max(0, Math.Min(col, g.Columns.Count - 1))];
            }
            catch (InvalidOperationException) { }
            finally { _sincronizando = false; }
        }

        private void SincronizarSeleccionDeRejilla()
        {
            var g = GridControl?.Rejilla;
            if (g == null || GridControl!.MainView != this || !g.MultiSelect) return;
            _sincronizando = true;
            try { foreach (DataGridViewRow r in g.Rows) r.Selected = _seleccion.Contains(r.Index); }
            finally { _sincronizando = false; }
        }

        internal void ValorParaCelda(DataGridViewCellValueEventArgs e)
        {
            if (GridControl?.Rejilla.Columns[e.ColumnIndex].Tag is GridColumn c) e.Value = GetRowCellDisplayText(e.RowIndex, c);
        }

        internal void ValorDesdeCelda(DataGridViewCellValueEventArgs e)
        {
            if (GridControl?.Rejilla.Columns[e.ColumnIndex].Tag is not GridColumn c) return;
            object? valor = e.Value;
            var tipo = Nullable.GetUnderlyingType(c.ColumnType) ?? c.ColumnType;
            if (valor is string s && tipo != typeof(string) && tipo != typeof(object))
                valor = s.Length == 0 ? null : Convert.ChangeType(s, tipo, CultureInfo.CurrentCulture);
            var v = new BaseContainerValidateEditorEventArgs(valor);
            ValidatingEditor?.Invoke(this, v);
            if (!v.Valid)
            {
                var inv = new InvalidValueExceptionEventArgs(v.ErrorText, v.Value);
                InvalidValueException?.Invoke(this, inv);
                return;
            }
            CellValueChanging?.Invoke(this, new CellValueChangedEventArgs(e.RowIndex, c, v.Value));
            SetRowCellValue(e.RowIndex, c, v.Value);
        }

        internal void AntesDeEditar(DataGridViewCellCancelEventArgs e)
        {
            if (GridControl?.Rejilla.Columns[e.ColumnIndex].Tag is GridColumn c)
            {
                FocusedColumn = c;
                if (!c.OptionsColumn.AllowEdit || c.OptionsColumn.ReadOnly) { e.Cancel = true; return; }
            }
            var ce = new CancelEventArgs();
            ShowingEditor?.Invoke(this, ce);
            e.Cancel = ce.Cancel;
            if (!e.Cancel) ShownEditor?.Invoke(this, EventArgs.Empty);
        }

        internal void CeldaActualCambiada()
        {
            var g = GridControl?.Rejilla;
            if (g == null || _sincronizando || g.CurrentCell == null) return;
            if (g.Columns[g.CurrentCell.ColumnIndex].Tag is GridColumn c) FocusedColumn = c;
            int h = g.CurrentCell.RowIndex;
            if (h == _focusedRowHandle) return;
            var salir = new RowAllowEventArgs(_focusedRowHandle, true);
            BeforeLeaveRow?.Invoke(this, salir);
            if (salir.Allow) FocusedRowHandle = h; else MoverCursorDeRejilla();
        }

        internal void SeleccionDeRejillaCambiada()
        {
            var g = GridControl?.Rejilla;
            if (g == null || _sincronizando || !OptionsSelection.MultiSelect) return;
            _seleccion.Clear();
            foreach (DataGridViewRow r in g.SelectedRows) _seleccion.Add(r.Index);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(CollectionChangeAction.Refresh, GridControl.InvalidRowHandle));
        }

        internal virtual void ClicEnCelda(DataGridViewCellMouseEventArgs e) { }

        /// <summary>Resúmenes al pie (los calcula y muestra la vista de tabla).</summary>
        internal virtual void ActualizarPie() { }

        /// <summary>El usuario cambió el ancho de una columna en la rejilla.</summary>
        internal void AnchoCambiado(DataGridViewColumnEventArgs e)
        {
            if (!_sincronizando && e.Column.Tag is GridColumn c) c.Width = e.Column.Width;
        }

        protected override bool IsReadOnlyView() => !OptionsBehavior.Editable || OptionsBehavior.ReadOnly;
    }

    /// <summary>Filtro activo de una vista.</summary>
    public partial class ColumnViewFilter
    {
        private readonly ColumnView _view;
        internal ColumnViewFilter(ColumnView view) { _view = view; }
        public bool IsEmpty => _view.ActiveFilterCriteria is null && _view.ActiveFilterString.Length == 0;
        public void Clear() => _view.ActiveFilterString = string.Empty;
    }

    public delegate void InitNewRowEventHandler(object sender, InitNewRowEventArgs e);

    /// <summary>Se agregó una fila nueva.</summary>
    public partial class InitNewRowEventArgs : EventArgs
    {
        public InitNewRowEventArgs(int rowHandle) { RowHandle = rowHandle; }
        public int RowHandle { get; }
    }

    public partial class ColumnViewOptionsBehavior
    {
        public bool Editable { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool AutoPopulateColumns { get; set; } = true;
        public DefaultBoolean AllowAddRows { get; set; }
        public DefaultBoolean AllowDeleteRows { get; set; }
        public bool AutoExpandAllGroups { get; set; }
        public bool AllowIncrementalSearch { get; set; }
        public bool CacheValuesOnRowUpdating { get; set; }
        public bool ImmediateUpdateRowPosition { get; set; } = true;
        public bool FocusLeaveOnTab { get; set; }
        public bool KeepFocusedRowOnUpdate { get; set; } = true;
        public bool AutoSelectAllInEditor { get; set; } = true;
        public bool AllowPixelScrolling { get; set; }
        public bool AutoUpdateTotalSummary { get; set; } = true;
        public bool AllowFixedGroups { get; set; }
        public bool SmartVertScrollBar { get; set; } = true;
        public bool AllowPartialGroups { get; set; }
        public bool AllowValidationErrors { get; set; }
        public EditorShowMode EditorShowMode { get; set; }
    }

    public partial class ColumnViewOptionsSelection
    {
        public bool MultiSelect { get; set; }
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public bool EnableAppearanceFocusedRow { get; set; } = true;
        public bool EnableAppearanceHideSelection { get; set; } = true;
        public bool EnableAppearanceHotTrackedRow { get; set; }
        public bool InvertSelection { get; set; }
        public bool UseIndicatorForSelection { get; set; } = true;
    }

    public partial class ColumnViewOptionsFind
    {
        private bool _alwaysVisible;
        internal Action? Cambio;

        /// <summary>Caja de búsqueda siempre a la vista sobre la rejilla.</summary>
        public bool AlwaysVisible { get => _alwaysVisible; set { _alwaysVisible = value; Cambio?.Invoke(); } }
        public bool AllowFindPanel { get; set; } = true;
        public bool HighlightFindResults { get; set; } = true;
        public bool ShowCloseButton { get; set; } = true;
        public bool ShowFindButton { get; set; } = true;
        public bool ShowClearButton { get; set; } = true;
        public bool ClearFindOnClose { get; set; } = true;
        public string FindNullPrompt { get; set; } = string.Empty;
        /// <summary>
        /// FindFilterColumns is only stored in this stub. The search always looks in every visible
        /// column, unlike DevExpress, which limits it to the columns listed here.
        /// </summary>
        public string FindFilterColumns { get; set; } = "*";
        public int FindDelay { get; set; } = 1000;
        public FindMode FindMode { get; set; }
        public FilterCondition Condition { get; set; }
    }

    public partial class ColumnViewOptionsLayout
    {
        /// <summary>
        /// SaveLayoutToStream and RestoreLayoutFromStream in this stub read none of these options.
        /// They always write and restore only each column's order, width and visibility, whereas in
        /// DevExpress these options choose what a layout holds and how columns are added or removed
        /// on restore.
        /// </summary>
        public bool StoreAllOptions { get; set; }
        public bool StoreDataSettings { get; set; } = true;
        public bool StoreVisualOptions { get; set; } = true;
        public bool StoreAppearance { get; set; }
        public OptionsLayoutColumns Columns { get; } = new OptionsLayoutColumns();
    }

    public partial class OptionsLayoutColumns
    {
        public bool AddNewColumns { get; set; } = true;
        public bool RemoveOldColumns { get; set; } = true;
        public bool StoreAllOptions { get; set; }
        public bool StoreAppearance { get; set; }
        public bool StoreLayout { get; set; } = true;
    }

    public partial class ColumnViewOptionsFilter
    {
        public bool AllowFilterEditor { get; set; } = true;
        public bool AllowMRUFilterList { get; set; } = true;
        public bool AllowColumnMRUFilterList { get; set; } = true;
        public bool ShowAllTableValuesInFilterPopup { get; set; }
        public bool UseNewCustomFilterDialog { get; set; }
        public DefaultBoolean ShowCustomFunctions { get; set; }
    }
}
