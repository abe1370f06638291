// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Data.PivotGrid;
using DevExpress.Utils;
using DevExpress.XtraPivotGrid.Customization;
using DevExpress.XtraPivotGrid.Localization;

namespace DevExpress.XtraPivotGrid
{
    /// <summary>Tabla dinámica: agrupa las filas de su DataSource por los campos de renglón y de columna, resume en cada
    /// celda los campos de datos y muestra el resultado (con los totales de cada grupo y los generales) en una DataGridView.</summary>
    public partial class PivotGridControl : Control, ISupportInitialize
    {
        private object? _dataSource;
        private int _actualizando;
        private readonly DataGridView _tabla = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
        };
        /// <summary>Por celda de la tabla: el campo de datos, su valor y las filas del origen que la forman.</summary>
        private readonly Dictionary<(int Renglon, int Columna), (PivotGridField Campo, object? Valor, int[] Filas)> _celdas = new();
        /// <summary>Las filas del origen del último cálculo.</summary>
        private List<object> _filas = new();

        public PivotGridControl()
        {
            Fields = new PivotGridFieldCollection();
            Controls.Add(_tabla);
            _tabla.CellDoubleClick += (s, e) =>
            {
                // The args built here leave RowField, ColumnField, RowIndex and ColumnIndex unset
                // (null and 0), whereas DevExpress fills them with the cell's fields and position.
                if (_celdas.TryGetValue((e.RowIndex, e.ColumnIndex), out var c))
                    CellDoubleClick?.Invoke(this, new PivotCellEventArgs(c.Campo, c.Valor, Convert.ToString(_tabla[e.ColumnIndex, e.RowIndex].Value), c.Filas, _filas));
            };
        }

        /// <summary>Origen de las filas (una tabla se lee por su DefaultView); al asignarlo se vuelve a calcular.</summary>
        [DefaultValue(null)]
        public object? DataSource { get => _dataSource; set { _dataSource = value; Calcular(); } }
        public string DataMember { get; set; } = string.Empty;
        public PivotGridFieldCollection Fields { get; }
        public PivotGridOptionsView OptionsView { get; } = new PivotGridOptionsView();
        public PivotGridOptionsCustomization OptionsCustomization { get; } = new PivotGridOptionsCustomization();
        public object? MenuManager { get; set; }

        public event PivotCellEventHandler? CellDoubleClick;
        /// <summary>
        /// This stub never raises CellClick; only a double-click reaches handlers, through
        /// CellDoubleClick.
        /// </summary>
        public event PivotCellEventHandler? CellClick;
        public event PivotGridCustomSummaryEventHandler? CustomSummary;
        public event PivotFieldDisplayTextEventHandler? FieldValueDisplayText;
        public event PivotGridCustomFieldSortEventHandler? CustomFieldSort;

        public void BeginInit() { }
        public void EndInit() { }
        public void BeginUpdate() => _actualizando++;
        public void EndUpdate() { if (_actualizando > 0) _actualizando--; Calcular(); }
        public void RefreshData() => Calcular();
        /// <summary>
        /// Does nothing in this stub, whereas DevExpress resizes the pivot's columns to fit their
        /// contents.
        /// </summary>
        public void BestFit() { }
        /// <summary>Lista de los campos para mostrar u ocultar cada uno; la tabla se vuelve a calcular.</summary>
        public void FieldsCustomization() => ElegirColumnas.Abrir(this, "Campos", Fields.Where(f => f.Options.ShowInCustomizationForm), f => f.ToString(), f => f.Visible, (f, v) => { f.Visible = v; Calcular(); });
        /// <summary>
        /// Shows nothing in this stub, unlike the parameterless overload and unlike DevExpress,
        /// which shows the field list inside parentControl.
        /// </summary>
        public void FieldsCustomization(Control parentControl) { }
        public void DestroyCustomization() { }
        /// <summary>Libro de Excel con la tabla que muestra: encabezados, renglones y totales; las celdas con su valor resumido.</summary>
        public void ExportToXlsx(string filePath)
            => DevExpress.XtraGrid.Views.Base.ColumnView.EscribirXlsx(filePath, null, true,
                _tabla.Columns.Cast<DataGridViewColumn>().Select(c => (c.HeaderText, (c.Tag as PivotGridField)?.CellFormat.FormatString ?? string.Empty)).ToList(),
                _tabla.RowCount, (r, c) => _celdas.TryGetValue((r, c), out var celda) ? celda.Valor : null, (r, c) => Convert.ToString(_tabla[c, r].Value) ?? string.Empty);

        /// <summary>
        /// Writes no file, unlike DevExpress, which exports the pivot grid to PDF. The print
        /// preview methods below open no window either.
        /// </summary>
        public void ExportToPdf(string filePath) { }
        public void ShowRibbonPrintPreview() { }
        public void ShowPrintPreview() { }

        /// <summary>Arma la tabla: un renglón por combinación de los campos de renglón y una columna por combinación de los de
        /// columna y cada campo de datos; al cerrar cada grupo exterior, su total, y al final los totales generales.</summary>
        private void Calcular()
        {
            if (_actualizando > 0) return;
            _tabla.Rows.Clear();
            _tabla.Columns.Clear();
            _celdas.Clear();
            var lista = DevExpress.XtraGrid.GridControl.ListaDe(_dataSource, DataMember);
            if (lista == null) return;

            List<PivotGridField> Area(PivotArea area) => Fields.Where(f => f.Visible && f.Area == area)
                .OrderBy(f => f.AreaIndex < 0 ? int.MaxValue : f.AreaIndex).ToList();
            var renglones = Area(PivotArea.RowArea);
            var columnas = Area(PivotArea.ColumnArea);
            var datos = Area(PivotArea.DataArea);
            var filas = _filas = lista.Cast<object>().ToList();
            var claveR = filas.Select(f => renglones.Select(c => ValorAgrupado(c, f)).ToArray()).ToList();
            var claveC = filas.Select(f => columnas.Select(c => ValorAgrupado(c, f)).ToArray()).ToList();
            var ejeR = Eje(renglones, claveR, OptionsView.ShowRowTotals, OptionsView.ShowRowGrandTotals);
            var ejeC = Eje(columnas, claveC, OptionsView.ShowColumnTotals, OptionsView.ShowColumnGrandTotals);
            var posR = Posiciones(ejeR);
            var posC = Posiciones(ejeC);

            // Cada fila del origen entra en su celda y en las de los totales que la abarcan; el renglón -1 junta las de cada columna.
            var celdas = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < filas.Count; i++)
                foreach (int r in Prefijos(claveR[i], posR).Append(-1))
                    foreach (int c in Prefijos(claveC[i], posC))
                    {
                        if (!celdas.TryGetValue((r, c), out var enCelda)) celdas[(r, c)] = enCelda = new List<int>();
                        enCelda.Add(i);
                    }

            for (int k = 0; k < Math.Max(1, renglones.Count); k++)
                _tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = k < renglones.Count ? renglones[k].ToString() : string.Empty, SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 1 });
            foreach (var c in ejeC)
            {
                var partes = Textos(columnas, c, true).Where(t => t.Length > 0).ToList();
                foreach (var d in datos)
                {
                    var titulo = datos.Count > 1 || partes.Count == 0 ? partes.Append(d.ToString()) : partes;
                    _tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = string.Join(" · ", titulo), SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 1, Tag = d });
                }
            }

            foreach (var r in ejeR)
            {
                var textos = Textos(renglones, r, false);
                var valores = new object?[_tabla.Columns.Count];
                for (int k = 0; k < textos.Count; k++) valores[k] = textos[k];
                int renglon = _tabla.Rows.Add(valores);
                int columna = Math.Max(1, renglones.Count);
                foreach (var c in ejeC)
                    foreach (var d in datos)
                    {
                        if (celdas.TryGetValue((posR[r], posC[c]), out var indices))
                        {
                            var campoR = r.Length > 0 ? renglones[r.Length - 1] : null;
                            var campoC = c.Length > 0 ? columnas[c.Length - 1] : null;
                            // PercentOfColumn is the only SummaryDisplayType computed here. The
                            // others, such as PercentOfRow, PercentOfGrandTotal or the rankings,
                            // show the plain summary, unlike DevExpress.
                            object? valor = Resumir(d, filas, indices, campoR, campoC);
                            // Porcentaje de su columna: la fracción del total de la columna.
                            if (d.SummaryDisplayType == PivotSummaryDisplayType.PercentOfColumn && valor != null)
                            {
                                decimal total = Convert.ToDecimal(Resumir(d, filas, celdas[(-1, posC[c])], null, campoC));
                                valor = total == 0 ? null : Convert.ToDecimal(valor) / total;
                            }
                            // Every cell, totals and grand totals included, uses the data field's
                            // CellFormat. TotalValueFormat and GrandTotalCellFormat are stored on
                            // the field but unused in this stub.
                            _tabla[columna, renglon].Value = d.CellFormat.GetDisplayText(valor);
                            _celdas[(renglon, columna)] = (d, valor, indices.ToArray());
                        }
                        columna++;
                    }
            }
        }

        /// <summary>Valor de un campo en una fila, agrupado por su intervalo (año, trimestre, mes, día o día de la semana).</summary>
        private static object? ValorAgrupado(PivotGridField campo, object fila)
        {
            object? v = DevExpress.XtraGrid.Views.Base.ColumnView.ValorDeCampo(fila, campo.FieldName);
            if (v is DBNull) return null;
            if (v is not DateTime d) return v;
            // Only these five intervals group a date; any other, such as DateMonthYear,
            // DateQuarterYear or DateHour, leaves the date as it is, unlike DevExpress. Non-date
            // values are never grouped, so Alphabetical and Numeric have no effect here.
            return campo.GroupInterval switch
            {
                PivotGroupInterval.DateYear => d.Year,
                PivotGroupInterval.DateQuarter => (d.Month + 2) / 3,
                PivotGroupInterval.DateMonth => d.Month,
                PivotGroupInterval.Date => d.Date,
                PivotGroupInterval.DateDayOfWeek => d.DayOfWeek,
                _ => v,
            };
        }

        /// <summary>Las claves del eje en orden; tras el último de cada grupo exterior va su total (la clave más corta) y al final
        /// el total general (la clave vacía), si se muestran. Sin campos el eje es una sola clave vacía.</summary>
        private List<object?[]> Eje(List<PivotGridField> campos, List<object?[]> claves, bool totales, bool granTotal)
        {
            var orden = claves.Distinct(new ComparadorClaves()).OrderBy(k => k, Comparer<object?[]>.Create((a, b) => CompararClaves(campos, a, b))).ToList();
            if (campos.Count == 0) return new List<object?[]> { Array.Empty<object?>() };
            var eje = new List<object?[]>();
            for (int i = 0; i < orden.Count; i++)
            {
                eje.Add(orden[i]);
                for (int k = campos.Count - 1; totales && k >= 1; k--)
                    if (campos[k - 1].Options.ShowTotals && (i == orden.Count - 1 || CompararClaves(campos.Take(k).ToList(), orden[i], orden[i + 1]) != 0))
                        eje.Add(orden[i].Take(k).ToArray());
            }
            // The grand total depends only on the OptionsView flag. Each field's
            // Options.ShowGrandTotal is stored but not read in this stub, unlike DevExpress.
            if (granTotal) eje.Add(Array.Empty<object?>());
            return eje;
        }

        private static Dictionary<object?[], int> Posiciones(List<object?[]> eje)
        {
            var pos = new Dictionary<object?[], int>(new ComparadorClaves());
            for (int i = 0; i < eje.Count; i++) pos[eje[i]] = i;
            return pos;
        }

        /// <summary>Las posiciones del eje que abarcan la clave: ella misma y los totales de sus grupos exteriores.</summary>
        private static IEnumerable<int> Prefijos(object?[] clave, Dictionary<object?[], int> pos)
        {
            for (int k = clave.Length; k >= 0; k--)
                if (pos.TryGetValue(k == clave.Length ? clave : clave.Take(k).ToArray(), out int i)) yield return i;
        }

        private int CompararClaves(List<PivotGridField> campos, object?[] a, object?[] b)
        {
            for (int k = 0; k < campos.Count && k < a.Length && k < b.Length; k++)
            {
                var f = campos[k];
                var e = new PivotGridCustomFieldSortEventArgs(f, a[k], b[k], f.SortOrder);
                if (f.SortMode == PivotSortMode.Custom) CustomFieldSort?.Invoke(this, e);
                // Apart from Custom, every SortMode, DisplayText included, compares the raw values
                // here, whereas DevExpress compares the shown text for DisplayText.
                int c = e.Handled ? e.Result : DevExpress.XtraGrid.Views.Base.ColumnView.CompararValores(a[k], b[k]);
                if (c != 0) return f.SortOrder == PivotSortOrder.Descending ? -c : c;
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>Textos de los encabezados de una clave: el valor de cada campo; en un total, «Total …» del último, y en el
        /// general, «Total general».</summary>
        private List<string> Textos(List<PivotGridField> campos, object?[] clave, bool columna)
        {
            var textos = new List<string>();
            for (int k = 0; k < clave.Length; k++)
            {
                bool total = clave.Length < campos.Count && k == clave.Length - 1;
                string texto = campos[k].ValueFormat.GetDisplayText(clave[k]);
                if (total) texto = Localizado(PivotGridStringId.TotalFormat, texto);
                var e = new PivotFieldDisplayTextEventArgs(campos[k], clave[k], texto, total ? PivotGridValueType.Total : PivotGridValueType.Value) { IsColumn = columna };
                FieldValueDisplayText?.Invoke(this, e);
                textos.Add(e.DisplayText);
            }
            // The grand total header is added without raising FieldValueDisplayText, so handlers
            // never get PivotGridValueType.GrandTotal here, though DevExpress raises the event for
            // it.
            if (clave.Length == 0 && campos.Count > 0) textos.Add(Localizado(PivotGridStringId.GrandTotal, string.Empty));
            return textos;
        }

        private static string Localizado(PivotGridStringId id, string valor)
        {
            string texto = PivotGridLocalizer.Active.GetLocalizedString(id);
            return texto.Contains("{0}") ? string.Format(texto, valor) : (valor + " " + texto).Trim();
        }

        /// <summary>Resumen de un campo de datos sobre las filas de una celda; Custom lo da el evento CustomSummary.</summary>
        private object? Resumir(PivotGridField campo, List<object> filas, List<int> indices, PivotGridField? campoR, PivotGridField? campoC)
        {
            if (campo.SummaryType == PivotSummaryType.Custom)
            {
                var e = new PivotGridCustomSummaryEventArgs(campo, indices.ToArray(), filas) { RowField = campoR, ColumnField = campoC };
                CustomSummary?.Invoke(this, e);
                return e.CustomValue;
            }
            var valores = indices.Select(i => DevExpress.XtraGrid.Views.Base.ColumnView.ValorDeCampo(filas[i], campo.FieldName)).Where(v => v != null && v is not DBNull).ToList();
            if (campo.SummaryType == PivotSummaryType.Count) return valores.Count;
            var numeros = valores.Select(v => Convert.ToDecimal(v)).ToList();
            if (numeros.Count == 0) return null;
            // StdDev, StdDevp, Var and Varp fall to the default arm and give the sum in this stub,
            // whereas DevExpress computes the standard deviation or variance.
            return campo.SummaryType switch
            {
                PivotSummaryType.Average => numeros.Average(),
                PivotSummaryType.Min => numeros.Min(),
                PivotSummaryType.Max => numeros.Max(),
                _ => numeros.Sum(),
            };
        }

        /// <summary>Igualdad de claves valor por valor.</summary>
        private sealed class ComparadorClaves : IEqualityComparer<object?[]>
        {
            public bool Equals(object?[]? a, object?[]? b) => a!.Length == b!.Length && a.Zip(b, (x, y) => Equals(x, y)).All(v => v);
            public int GetHashCode(object?[] clave) => clave.Aggregate(clave.Length, (h, v) => h * 31 + (v?.GetHashCode() ?? 0));
        }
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
        /// <summary>
        /// Width is stored only; this stub does not apply it to the table's columns.
        /// </summary>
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
        /// <summary>
        /// ShowDataHeaders, ShowFilterHeaders, ShowColumnHeaders and ShowRowHeaders are only
        /// stored. This stub draws no field header areas whatever their values, unlike DevExpress.
        /// </summary>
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

    /// <summary>Filas del origen que forman una celda; como origen de datos (de una rejilla) da esas mismas filas.</summary>
    public partial class PivotDrillDownDataSource : IListSource
    {
        private readonly List<PivotDrillDownDataRow> _filas;
        private readonly List<object> _origen;

        public PivotDrillDownDataSource(IList<object> listSource, IEnumerable<int> listSourceRowIndexes)
        {
            _filas = listSourceRowIndexes.Select(i => new PivotDrillDownDataRow(i)).ToList();
            _origen = _filas.Select(f => listSource[f.ListSourceRowIndex]).ToList();
        }

        public int RowCount => _filas.Count;
        public PivotDrillDownDataRow this[int index] => _filas[index];
        bool IListSource.ContainsListCollection => false;
        IList IListSource.GetList() => _origen;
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
        private readonly IList<object> _origen;

        public PivotCellEventArgs(PivotGridField? dataField, object? value, string displayText, int[] listSourceRowIndexes, IList<object> listSource)
        {
            _origen = listSource;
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
        public PivotDrillDownDataSource CreateDrillDownDataSource() => new PivotDrillDownDataSource(_origen, _filas);
    }

    /// <summary>Resumen propio de un campo de datos: CustomValue es el resultado.</summary>
    public partial class PivotGridCustomSummaryEventArgs : EventArgs
    {
        private readonly int[] _filas;
        private readonly IList<object> _origen;

        public PivotGridCustomSummaryEventArgs(PivotGridField dataField, int[] listSourceRowIndexes, IList<object> listSource)
        {
            _origen = listSource;
            DataField = dataField;
            _filas = listSourceRowIndexes;
        }

        public PivotGridField DataField { get; }
        public string FieldName => DataField.FieldName;
        public object? CustomValue { get; set; }
        public PivotGridField? ColumnField { get; set; }
        public PivotGridField? RowField { get; set; }
        public PivotDrillDownDataSource CreateDrillDownDataSource() => new PivotDrillDownDataSource(_origen, _filas);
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
