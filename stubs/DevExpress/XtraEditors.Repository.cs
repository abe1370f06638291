// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>Ajustes de un editor; sirve también como editor de celda en rejillas.</summary>
    public partial class RepositoryItem : Component, ISupportInitialize
    {
        private bool _soloLectura;

        /// <summary>Editor dueño de estos ajustes (null en una rejilla).</summary>
        public BaseEdit OwnerEdit { get; internal set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool ReadOnly { get => _soloLectura; set { _soloLectura = value; Cambio(); } }
        public bool AutoHeight { get; set; } = true;
        public bool AllowFocused { get; set; } = true;
        public string NullText { get; set; } = "";
        public BorderStyles BorderStyle { get; set; }
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo EditFormat { get; } = new FormatInfo();
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceReadOnly { get; } = new AppearanceObject();
        public AppearanceObject AppearanceDisabled { get; } = new AppearanceObject();

        public event EventHandler EditValueChanged;
        public event ChangingEventHandler EditValueChanging;

        internal void RaiseEditValueChanged(object editor) => EditValueChanged?.Invoke(editor, EventArgs.Empty);

        /// <summary>Avisa al editor dueño que un ajuste cambió.</summary>
        protected void Cambio() => OwnerEdit?.AplicarSinCapturar();

        /// <summary>Texto que mostraría el editor para un valor.</summary>
        public virtual string GetDisplayText(object editValue) =>
            editValue == null || editValue is DBNull ? NullText : DisplayFormat.GetDisplayText(editValue);

        public void BeginInit() { }
        public void EndInit() => Cambio();
    }

    /// <summary>Ajustes de la caja de texto.</summary>
    public partial class RepositoryItemTextEdit : RepositoryItem
    {
        private int _largo;
        private char _clave;
        private bool _claveSistema;
        private CharacterCasing _mayus;

        public int MaxLength { get => _largo; set { _largo = value; Cambio(); } }
        public char PasswordChar { get => _clave; set { _clave = value; Cambio(); } }
        public bool UseSystemPasswordChar { get => _claveSistema; set { _claveSistema = value; Cambio(); } }
        public CharacterCasing CharacterCasing { get => _mayus; set { _mayus = value; Cambio(); } }
        public RepositoryItemTextEdit() { MaskSettings = new DevExpress.Data.Mask.Internal.MaskSettings<MaskType>(Mask); }

        public MaskProperties Mask { get; } = new MaskProperties();
        public DevExpress.Data.Mask.Internal.MaskSettings<MaskType> MaskSettings { get; }
        public bool UseMaskAsDisplayFormat { get => Mask.UseMaskAsDisplayFormat; set => Mask.UseMaskAsDisplayFormat = value; }
        public string EditMask { get => Mask.EditMask; set => Mask.EditMask = value; }
        public string NullValuePrompt { get; set; }
        public bool NullValuePromptShowForEmptyValue { get; set; }
        public bool ShowNullValuePromptWhenFocused { get; set; }
        public DefaultBoolean AllowNullInput { get; set; }
        public HorzAlignment TextAlignment { get; set; }
    }

    /// <summary>Ajustes de la caja con botones.</summary>
    public partial class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        public RepositoryItemButtonEdit() { Buttons.CollectionChanged += (s, e) => Cambio(); }

        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
        public TextEditStyles TextEditStyle { get; set; }

        public event ButtonPressedEventHandler ButtonClick;
        public event ButtonPressedEventHandler ButtonPressed;

        /// <summary>
        /// This stub raises ButtonPressed and then ButtonClick from the same call. DevExpress
        /// raises ButtonPressed when the button is pressed down, and raises ButtonClick only when
        /// the click completes.
        /// </summary>
        internal void RaiseButtonClick(object editor, ButtonPressedEventArgs e)
        {
            ButtonPressed?.Invoke(editor, e);
            ButtonClick?.Invoke(editor, e);
        }
    }

    /// <summary>Ajustes de los editores con lista desplegable.</summary>
    public partial class RepositoryItemPopupBase : RepositoryItemButtonEdit
    {
        public ShowDropDown ShowDropDown { get; set; } = ShowDropDown.SingleClick;
        public int PopupWidth { get; set; }
        public Size PopupFormMinSize { get; set; }
        public Size PopupFormSize { get; set; }

        public event EventHandler Popup;
        public event EventHandler Closed;
        public event System.ComponentModel.CancelEventHandler QueryPopUp;

        internal void RaisePopup(object editor) => Popup?.Invoke(editor, EventArgs.Empty);
        internal void RaiseClosed(object editor) => Closed?.Invoke(editor, EventArgs.Empty);
    }

    /// <summary>Ajustes del combo de elementos.</summary>
    public partial class RepositoryItemComboBox : RepositoryItemPopupBase
    {
        public RepositoryItemComboBox() { Items.CollectionChanged += (s, e) => Cambio(); }

        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();
        public int DropDownRows { get; set; } = 7;
        public bool ImmediatePopup { get; set; }
        public bool Sorted { get; set; }
        public bool AutoComplete { get; set; } = true;

        public event EventHandler SelectedIndexChanged;

        internal void RaiseSelectedIndexChanged(object editor)
        {
            SelectedIndexChanged?.Invoke(editor, EventArgs.Empty);
        }
    }

    /// <summary>Ajustes del combo con imágenes.</summary>
    public partial class RepositoryItemImageComboBox : RepositoryItemPopupBase
    {
        public RepositoryItemImageComboBox() { Items.CollectionChanged += (s, e) => Cambio(); }

        public ImageComboBoxItemCollection Items { get; } = new ImageComboBoxItemCollection();
        public int DropDownRows { get; set; } = 7;

        public override string GetDisplayText(object editValue) =>
            Items.GetItem(editValue)?.Description ?? base.GetDisplayText(editValue);
    }

    /// <summary>Ajustes comunes de los editores que buscan en un origen de datos.</summary>
    public partial class RepositoryItemLookUpEditBase : RepositoryItemPopupBase
    {
        private object _origen;
        private string _valor = "", _texto = "";

        public object DataSource { get => _origen; set { _origen = value; Cambio(); } }
        public string ValueMember { get => _valor; set { _valor = value ?? ""; Cambio(); } }
        public string DisplayMember { get => _texto; set { _texto = value ?? ""; Cambio(); } }
        public int DropDownRows { get; set; } = 7;
        public BestFitMode BestFitMode { get; set; }
        public bool ImmediatePopup { get; set; }



        /// <summary>Renglones del origen de datos (DataTable, DataView, listas).</summary>
        public IList Filas() => _origen == null ? new object[0] : (ListBindingHelper.GetList(_origen) as IList ?? new object[0]);

        /// <summary>Valor de un campo de un renglón; sin nombre, el renglón mismo.</summary>
        public static object ValorDe(object fila, string campo)
        {
            if (fila == null || string.IsNullOrEmpty(campo)) return fila;
            var p = TypeDescriptor.GetProperties(fila)[campo];
            return p?.GetValue(fila);
        }

        /// <summary>Compara dos valores tolerando tipos numéricos distintos.</summary>
        public static bool MismoValor(object a, object b)
        {
            if (a is DBNull) a = null;
            if (b is DBNull) b = null;
            if (Equals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
                try { return Convert.ToDecimal(a) == Convert.ToDecimal(b); } catch { }
            return string.Equals(Convert.ToString(a), Convert.ToString(b));
        }

        public int IndiceDe(object valor)
        {
            var filas = Filas();
            for (int i = 0; i < filas.Count; i++)
                if (MismoValor(ValorDe(filas[i], ValueMember), valor)) return i;
            return -1;
        }

        public string TextoDeFila(object fila) => Convert.ToString(ValorDe(fila, DisplayMember)) ?? "";

        public object GetDataSourceRowByKeyValue(object keyValue) { int i = IndiceDe(keyValue); return i < 0 ? null : Filas()[i]; }
        public object GetDataSourceValue(string fieldName, int rowIndex) { var f = Filas(); return rowIndex >= 0 && rowIndex < f.Count ? ValorDe(f[rowIndex], fieldName) : null; }
        public object GetDataSourceValue(LookUpColumnInfo column, int rowIndex) => GetDataSourceValue(column.FieldName, rowIndex);
        public int GetDataSourceRowIndex(string fieldName, object value)
        {
            var filas = Filas();
            for (int i = 0; i < filas.Count; i++) if (MismoValor(ValorDe(filas[i], fieldName), value)) return i;
            return -1;
        }
        public object GetDisplayValueByKeyValue(object keyValue) { var f = GetDataSourceRowByKeyValue(keyValue); return f == null ? null : ValorDe(f, DisplayMember); }

        public override string GetDisplayText(object editValue)
        {
            var f = GetDataSourceRowByKeyValue(editValue);
            return f == null ? base.GetDisplayText(editValue) : TextoDeFila(f);
        }

        /// <summary>
        /// This method has an empty body in this stub. In DevExpress it forces the editor's pending
        /// initialization to finish at once.
        /// </summary>
        public void ForceInitialize() { }
    }

    /// <summary>Ajustes del LookUpEdit.</summary>
    public partial class RepositoryItemLookUpEdit : RepositoryItemLookUpEditBase
    {
        public RepositoryItemLookUpEdit() { Columns.CollectionChanged += (s, e) => Cambio(); }

        public LookUpColumnInfoCollection Columns { get; } = new LookUpColumnInfoCollection();
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        public bool ShowLines { get; set; } = true;
        public SearchMode SearchMode { get; set; }
        public int AutoSearchColumnIndex { get; set; }
        public PopupWidthMode PopupWidthMode { get; set; }
        public PopupFilterMode PopupFilterMode { get; set; }

        public void BeginUpdate() => Columns.BeginUpdate();
        public void EndUpdate() => Columns.EndUpdate();

        /// <summary>Una columna por cada campo del origen de datos.</summary>
        public void PopulateColumns()
        {
            Columns.Clear();
            foreach (PropertyDescriptor p in ListBindingHelper.GetListItemProperties(DataSource))
                Columns.Add(new LookUpColumnInfo(p.Name, p.Name));
        }
    }

    public enum PopupWidthMode { Default = 0, UseEditorWidth = 2 }

    /// <summary>Ajustes del GridLookUpEdit: busca en una rejilla (View).</summary>
    public partial class RepositoryItemGridLookUpEdit : RepositoryItemLookUpEditBase
    {
        public DevExpress.XtraGrid.Views.Grid.GridView View { get; set; } = new DevExpress.XtraGrid.Views.Grid.GridView();
        public DevExpress.XtraGrid.Views.Grid.GridView PopupView { get => View; set => View = value; }
        public SearchMode SearchMode { get; set; }
        public bool AutoComplete { get; set; }
        public PopupFilterMode PopupFilterMode { get; set; }
    }

    public enum PopupFilterMode { Default = 0, StartsWith = 1, Contains = 2 }

    /// <summary>Ajustes del SearchLookUpEdit.</summary>
    public partial class RepositoryItemSearchLookUpEdit : RepositoryItemGridLookUpEdit
    {
        public bool ShowAddNewButton { get; set; }
        public bool ShowFindButton { get; set; } = true;
        public DevExpress.Utils.DefaultBoolean SelectFirstRowOnEnterKey { get; set; }

        /// <summary>Una columna de la vista por cada campo del origen de datos.</summary>
        public void PopulateViewColumns() => View.PopulateColumns(DataSource);
    }

    /// <summary>Ajustes del editor numérico.</summary>
    public partial class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        private decimal _min, _max, _paso = 1;
        private bool _decimales;

        public decimal MinValue { get => _min; set { _min = value; Cambio(); } }
        public decimal MaxValue { get => _max; set { _max = value; Cambio(); } }
        public decimal Increment { get => _paso; set { _paso = value; Cambio(); } }
        public bool IsFloatValue { get => _decimales; set { _decimales = value; Cambio(); } }
    }


    /// <summary>Ajustes de la calculadora.</summary>
    public partial class RepositoryItemCalcEdit : RepositoryItemPopupBase
    {
        public int Precision { get; set; } = 6;
        public bool ShowCloseButton { get; set; }
    }

    /// <summary>Ajustes del editor de hora.</summary>
    public partial class RepositoryItemTimeEdit : RepositoryItemButtonEdit
    {
    }


    /// <summary>Ajustes del editor de fecha.</summary>
    public partial class RepositoryItemDateEdit : RepositoryItemPopupBase
    {
        public RepositoryItemTimeEdit CalendarTimeProperties { get; } = new RepositoryItemTimeEdit();
        public DateTime MinValue { get; set; }
        public DateTime MaxValue { get; set; }
        public DefaultBoolean CalendarTimeEditing { get; set; }
        public DefaultBoolean VistaDisplayMode { get; set; }
        public CalendarView CalendarView { get; set; }
    }

    /// <summary>Ajustes del texto de varias líneas.</summary>
    public partial class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        private ScrollBars _barras;
        private bool _partir = true;

        public ScrollBars ScrollBars { get => _barras; set { _barras = value; Cambio(); } }
        public bool WordWrap { get => _partir; set { _partir = value; Cambio(); } }
        public bool AcceptsTab { get; set; }
    }

    /// <summary>Ajustes de la casilla.</summary>
    public partial class RepositoryItemCheckEdit : RepositoryItem
    {
        private string _titulo = "";

        public string Caption { get => _titulo; set { _titulo = value; Cambio(); } }
        public object ValueChecked { get; set; } = true;
        public object ValueUnchecked { get; set; } = false;
        public object ValueGrayed { get; set; }
        public bool AllowGrayed { get; set; }
        public HorzAlignment GlyphAlignment { get; set; }
        public int RadioGroupIndex { get; set; } = -1;
        public bool AutoWidth { get; set; }
        public CheckBoxOptions CheckBoxOptions { get; } = new CheckBoxOptions();
        public StyleIndeterminate NullStyle { get; set; }

        public event EventHandler CheckedChanged;
        public event EventHandler CheckStateChanged;

        internal void RaiseCheckedChanged(object editor) { CheckedChanged?.Invoke(editor, EventArgs.Empty); CheckStateChanged?.Invoke(editor, EventArgs.Empty); }
    }

    /// <summary>Ajustes del grupo de opciones.</summary>
    public partial class RepositoryItemRadioGroup : RepositoryItem
    {
        private int _columnas;

        public RepositoryItemRadioGroup() { Items.CollectionChanged += (s, e) => Cambio(); }

        public RadioGroupItemCollection Items { get; } = new RadioGroupItemCollection();
        public int Columns { get => _columnas; set { _columnas = value; Cambio(); } }
        public RadioItemHorzAlignment ItemHorzAlignment { get; set; }
        public HorzAlignment GlyphAlignment { get; set; }

        public event EventHandler SelectedIndexChanged;

        internal void RaiseSelectedIndexChanged(object editor) => SelectedIndexChanged?.Invoke(editor, EventArgs.Empty);
    }


    /// <summary>Ajustes del editor de imagen.</summary>
    public partial class RepositoryItemPictureEdit : RepositoryItem
    {
        private PictureSizeMode _modo;

        public PictureSizeMode SizeMode { get => _modo; set { _modo = value; Cambio(); } }
        public bool ShowMenu { get; set; } = true;
        public CameraMenuItemVisibility ShowCameraMenuItem { get; set; }
        public double ZoomPercent { get; set; } = 100;
    }


    /// <summary>Ajustes del combo de casillas.</summary>
    public partial class RepositoryItemCheckedComboBoxEdit : RepositoryItemPopupBase
    {
        public RepositoryItemCheckedComboBoxEdit() { Items.CollectionChanged += (s, e) => Cambio(); }

        public CheckedListBoxItemCollection Items { get; } = new CheckedListBoxItemCollection();
        public object DataSource { get; set; }
        public string ValueMember { get; set; } = "";
        public string DisplayMember { get; set; } = "";
        public char SeparatorChar { get; set; } = ',';
        public bool SelectAllItemVisible { get; set; } = true;
        public string SelectAllItemCaption { get; set; }
        public bool ShowButtons { get; set; } = true;
        public int DropDownRows { get; set; } = 7;
        public bool IncrementalSearch { get; set; }
        public EditValueTypeCollection EditValueType { get; set; }
        /// <summary>Elementos con su marca: los de Items o, si hay DataSource, uno por renglón.</summary>
        public CheckedListBoxItemCollection GetItems() => (OwnerEdit as CheckedComboBoxEdit)?.ElementosMarcados() ?? Items;
    }

    public enum EditValueTypeCollection { CSV = 0, List = 1 }

    /// <summary>Ajustes del selector de color.</summary>
    public partial class RepositoryItemColorEdit : RepositoryItemPopupBase
    {
        public bool StoreColorAsInteger { get; set; }
        public bool ShowWebColors { get; set; } = true;
        public bool ShowSystemColors { get; set; } = true;
        public bool ShowCustomColors { get; set; } = true;
        public HorzAlignment ColorAlignment { get; set; }
    }

    /// <summary>Ajustes del selector de color con paleta.</summary>
    public partial class RepositoryItemColorPickEdit : RepositoryItemColorEdit { }

    public enum CalendarView { Default = 0, Vista = 2 }

    /// <summary>Botón de buscar de un SearchControl.</summary>
    public partial class SearchButton : EditorButton { public SearchButton() : base(ButtonPredefines.Search) { } }

    /// <summary>Botón de limpiar de un SearchControl.</summary>
    public partial class ClearButton : EditorButton { public ClearButton() : base(ButtonPredefines.Clear) { } }

    /// <summary>Ajustes del texto de varias líneas en ventana desplegable.</summary>
    public partial class RepositoryItemMemoExEdit : RepositoryItemMemoEdit
    {
        public bool ShowIcon { get; set; } = true;
        public Size PopupFormSize { get; set; }
    }
}
