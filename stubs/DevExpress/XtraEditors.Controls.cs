// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections.ObjectModel;
using DevExpress.Utils;

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default = 0, NoBorder = 1, Simple = 2, Flat = 3, HotFlat = 4 }
    public enum TextEditStyles { Standard = 0, DisableTextEditor = 1, HideTextEditor = 2 }
    public enum ButtonPredefines
    {
        Glyph = 0, Close = 1, Right = 2, Left = 3, Up = 4, Down = 5, Ellipsis = 6, Combo = 7, SpinUp = 8, SpinDown = 9,
        SpinRight = 10, SpinLeft = 11, Minus = 12, Plus = 13, OK = 14, Delete = 15, Undo = 16, Redo = 17, Search = 18, Clear = 19,
        Separator = 20, DropDown = 21
    }

    /// <summary>Botón dentro de un editor.</summary>
    public partial class EditorButton
    {
        public EditorButton() { }
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        public EditorButton(ButtonPredefines kind, string caption) { Kind = kind; Caption = caption; }
        /// <summary>
        /// The imageLocation argument is dropped in this stub and the button has no property for
        /// it, while DevExpress keeps it to place the button's image relative to its caption.
        /// </summary>
        public EditorButton(ButtonPredefines kind, string caption, int width, bool enabled, bool visible, bool isLeft, DevExpress.XtraEditors.ImageLocation imageLocation, Image image)
        {
            Kind = kind; Caption = caption; Width = width; Enabled = enabled; Visible = visible; IsLeft = isLeft; Image = image;
        }

        public ButtonPredefines Kind { get; set; }
        public string Caption { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public object Tag { get; set; }
        public string ToolTip { get; set; }
        public int Width { get; set; } = -1;
        public Image Image { get; set; }
        public bool IsLeft { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public int Index { get; internal set; }
    }

    /// <summary>Botones de un editor.</summary>
    public partial class EditorButtonCollection : Collection<EditorButton>
    {
        public event EventHandler CollectionChanged;

        public void AddRange(EditorButton[] botones) { foreach (var b in botones) Add(b); }

        protected override void InsertItem(int index, EditorButton item) { base.InsertItem(index, item); Reindexar(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Reindexar(); }
        protected override void ClearItems() { base.ClearItems(); Reindexar(); }

        private void Reindexar()
        {
            for (int i = 0; i < Count; i++) this[i].Index = i;
            CollectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Botón oprimido en un editor.</summary>
    public partial class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button) { Button = button; }
        public EditorButton Button { get; }
    }
    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    /// <summary>Cambio de valor que se puede cancelar.</summary>
    public partial class ChangingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public ChangingEventArgs(object oldValue, object newValue) { OldValue = oldValue; NewValue = newValue; }
        public object OldValue { get; }
        public object NewValue { get; set; }
    }
    public delegate void ChangingEventHandler(object sender, ChangingEventArgs e);



    public enum SearchMode { Default = 0, OnlyInPopup = 1, AutoComplete = 2, AutoFilter = 3, AutoSearch = 4 }
    public enum ShowDropDown { Never = 0, SingleClick = 1, DoubleClick = 2 }
    public enum BestFitMode { None = 0, BestFit = 1, BestFitResizePopup = 2 }
    public enum PictureSizeMode { Clip = 0, Stretch = 1, Zoom = 2, Squeeze = 3 }

    /// <summary>Lista con aviso de cambio y actualización por lotes.</summary>
    public partial class ItemCollectionBase<T> : Collection<T>
    {
        private int _lote;

        public event EventHandler CollectionChanged;

        public void AddRange(params T[] items) { BeginUpdate(); foreach (var i in items) Add(i); EndUpdate(); }
        public void AddRange(IEnumerable<T> items) => AddRange(items.ToArray());
        public void BeginUpdate() => _lote++;
        public void EndUpdate() { if (--_lote <= 0) { _lote = 0; Avisar(); } }

        protected void Avisar() { if (_lote == 0) CollectionChanged?.Invoke(this, EventArgs.Empty); }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Avisar(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Avisar(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); Avisar(); }
        protected override void ClearItems() { base.ClearItems(); Avisar(); }
    }

    /// <summary>Elementos de un ComboBoxEdit.</summary>
    public partial class ComboBoxItemCollection : ItemCollectionBase<object>
    {
        /// <summary>Agrega un elemento y devuelve su índice.</summary>
        public new int Add(object item) { base.Add(item); return Count - 1; }
    }

    /// <summary>Columna que muestra la lista de un LookUpEdit.</summary>
    public partial class LookUpColumnInfo
    {
        public LookUpColumnInfo() { }
        public LookUpColumnInfo(string fieldName) { FieldName = fieldName; Caption = fieldName; }
        public LookUpColumnInfo(string fieldName, int width) : this(fieldName) { Width = width; }
        public LookUpColumnInfo(string fieldName, string caption) { FieldName = fieldName; Caption = caption; }
        public LookUpColumnInfo(string fieldName, string caption, int width) : this(fieldName, caption) { Width = width; }

        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; } = 20;
        public bool Visible { get; set; } = true;
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; }
        public HorzAlignment Alignment { get; set; }
        public DevExpress.Data.ColumnSortOrder SortOrder { get; set; }
    }

    /// <summary>Columnas de un LookUpEdit, también por nombre de campo.</summary>
    public partial class LookUpColumnInfoCollection : ItemCollectionBase<LookUpColumnInfo>
    {
        public LookUpColumnInfo this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);
    }

    /// <summary>Opción de un RadioGroup: valor y texto.</summary>
    public partial class RadioGroupItem
    {
        public RadioGroupItem() { }
        public RadioGroupItem(object value, string description) { Value = value; Description = description; }
        public RadioGroupItem(object value, string description, bool enabled) : this(value, description) { Enabled = enabled; }

        public object Value { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public object Tag { get; set; }
        public override string ToString() => Description;
    }
    public partial class RadioGroupItemCollection : ItemCollectionBase<RadioGroupItem>
    {
    }

    /// <summary>Elemento con casilla de una lista o combo de casillas.</summary>
    public partial class CheckedListBoxItem : ListBoxItem
    {
        public CheckedListBoxItem() { }
        public CheckedListBoxItem(object value) { Value = value; }
        public CheckedListBoxItem(object value, bool isChecked) { Value = value; CheckState = isChecked ? CheckState.Checked : CheckState.Unchecked; }
        public CheckedListBoxItem(object value, string description) { Value = value; Description = description; }
        public CheckedListBoxItem(object value, string description, CheckState checkState) : this(value, description) { CheckState = checkState; }
        public CheckedListBoxItem(object value, string description, CheckState checkState, bool enabled) : this(value, description, checkState) { Enabled = enabled; }

        public string Description { get; set; }
        public CheckState CheckState { get; set; }
        public bool Enabled { get; set; } = true;
        public object Tag { get; set; }
        public bool Checked { get => CheckState == CheckState.Checked; set => CheckState = value ? CheckState.Checked : CheckState.Unchecked; }
        public override string ToString() => Description ?? Convert.ToString(Value);
    }
    public partial class CheckedListBoxItemCollection : ItemCollectionBase<CheckedListBoxItem>
    {
        /// <summary>Agrega el elemento, o uno nuevo con ese valor.</summary>
        public void Add(object value) => base.Add(value as CheckedListBoxItem ?? new CheckedListBoxItem(value));
        public void Add(object value, string description) => base.Add(new CheckedListBoxItem(value, description));
        public void Add(object value, bool isChecked) => base.Add(new CheckedListBoxItem(value, isChecked));
        public void Add(object value, string description, CheckState checkState, bool enabled) => base.Add(new CheckedListBoxItem(value, description, checkState, enabled));
        public new CheckedListBoxItem this[int index] { get => base[index]; set => base[index] = value; }
        /// <summary>Elemento con ese valor.</summary>
        public CheckedListBoxItem this[object value] => this.FirstOrDefault(i => Equals(i.Value, value));
    }

    /// <summary>Elemento con imagen de un ImageComboBoxEdit.</summary>
    public partial class ImageComboBoxItem
    {
        public ImageComboBoxItem() { }
        public ImageComboBoxItem(object value) { Value = value; Description = Convert.ToString(value); }
        public ImageComboBoxItem(string description, object value) { Description = description; Value = value; }
        public ImageComboBoxItem(string description, object value, int imageIndex) : this(description, value) { ImageIndex = imageIndex; }

        public string Description { get; set; }
        public object Value { get; set; }
        public int ImageIndex { get; set; } = -1;
        public override string ToString() => Description;
    }
    public partial class ImageComboBoxItemCollection : ItemCollectionBase<ImageComboBoxItem>
    {
        public void Add(string description, object value, int imageIndex) => Add(new ImageComboBoxItem(description, value, imageIndex));
        public ImageComboBoxItem GetItem(object value) => this.FirstOrDefault(i => Equals(i.Value, value));
    }

    /// <summary>Casilla marcada o desmarcada en una lista.</summary>
    public partial class ItemCheckEventArgs : EventArgs
    {
        public ItemCheckEventArgs(int index, CheckState state) { Index = index; State = state; }
        public int Index { get; }
        public CheckState State { get; }
    }
    public delegate void ItemCheckEventHandler(object sender, ItemCheckEventArgs e);


    /// <summary>Validación del valor de un editor en una rejilla.</summary>
    public partial class BaseContainerValidateEditorEventArgs : EventArgs
    {
        public BaseContainerValidateEditorEventArgs(object value) { Value = value; }
        public object Value { get; set; }
        public bool Valid { get; set; } = true;
        public string ErrorText { get; set; }
    }
    public delegate void BaseContainerValidateEditorEventHandler(object sender, BaseContainerValidateEditorEventArgs e);



    public enum ExceptionMode { ThrowException = 1, Ignore = 3 }

    /// <summary>Valor inválido en un editor de rejilla: qué hacer con el error.</summary>
    public partial class InvalidValueExceptionEventArgs : EventArgs
    {
        public InvalidValueExceptionEventArgs(string errorText, object value) { ErrorText = errorText; Value = value; }
        public string ErrorText { get; set; }
        public object Value { get; }
        public Exception Exception { get; set; }
        public ExceptionMode ExceptionMode { get; set; }
    }
    public delegate void InvalidValueExceptionEventHandler(object sender, InvalidValueExceptionEventArgs e);

    public enum CameraMenuItemVisibility { Auto = 0, Always = 1, Never = 2 }

    public enum CheckBoxStyle { Default = 0, Check = 1, Radio = 2 }
    public enum StyleIndeterminate { Unchecked = 0, Inactive = 2 }

    /// <summary>Elemento de una lista: su valor.</summary>
    public partial class ListBoxItem
    {
        public ListBoxItem() { }
        public ListBoxItem(object value) { Value = value; }
        public object Value { get; set; }
        public override string ToString() => Convert.ToString(Value);
    }

    /// <summary>Estilo de la casilla.</summary>
    public partial class CheckBoxOptions
    {
        public CheckBoxStyle Style { get; set; }
    }

    /// <summary>Giro del editor numérico; Handled lo detiene.</summary>
    public partial class SpinEventArgs : System.ComponentModel.HandledEventArgs
    {
        public SpinEventArgs(bool isSpinUp) { IsSpinUp = isSpinUp; }
        public bool IsSpinUp { get; }
    }
    public delegate void SpinEventHandler(object sender, SpinEventArgs e);

    /// <summary>Identificadores de los textos de los editores que el programa traduce.</summary>
    public enum StringId { ApplyButtonText, Cancel, CheckChecked, CheckedListBoxSelectAllItem, DataEmpty, DateEditClear, DateEditToday, FilterClauseAnyOf, FilterClauseBeginsWith, FilterClauseBetween, FilterClauseBetweenAnd, FilterClauseContains, FilterClauseDoesNotContain, FilterClauseDoesNotEqual, FilterClauseEndsWith, FilterClauseEquals, FilterClauseGreater, FilterClauseGreaterOrEqual, FilterClauseIsNotNull, FilterClauseIsNotNullOrEmpty, FilterClauseIsNull, FilterClauseIsNullOrEmpty, FilterClauseLess, FilterClauseLessOrEqual, FilterClauseLike, FilterClauseNoneOf, FilterClauseNotBetween, FilterClauseNotLike, FilterCriteriaToStringBinaryOperatorLike, FilterCriteriaToStringGroupOperatorAnd, FilterCriteriaToStringGroupOperatorOr, FilterCriteriaToStringUnaryOperatorIsNull, FilterCriteriaToStringUnaryOperatorNot, FilterEditorTabText, FilterEditorTabVisual, FilterEmptyEnter, FilterEmptyValue, FilterGroupAnd, FilterGroupNotAnd, FilterGroupNotOr, FilterGroupOr, FilterMenuClearAll, FilterMenuConditionAdd, FilterMenuGroupAdd, FilterMenuRowRemove, FilterToolTipNodeAction, FilterToolTipNodeAdd, FilterToolTipNodeRemove, ImagePopupEmpty, InvalidValueText, Loading, LoadingData, LookUpColumnDefaultName, LookUpEditDefaultNullText, LookUpEditValueIsNull, NavigatorAppendButtonHint, NavigatorEditButtonHint, NavigatorFirstButtonHint, NavigatorLastButtonHint, NavigatorNextButtonHint, NavigatorPreviousButtonHint, NavigatorRemoveButtonHint, NavigatorTextStringFormat, OK, PictureEditMenuCopy, PictureEditMenuCut, PictureEditMenuDelete, PictureEditMenuLoad, PictureEditMenuPaste, PictureEditMenuSave, PictureEditOpenFileError, PictureEditOpenFileErrorCaption, PictureEditOpenFileTitle, PictureEditSaveFileTitle, PopupEditFindButtonCaption, TabHeaderButtonClose, TabHeaderButtonNext, TabHeaderButtonPrev, TabHeaderSelectorButton, TextEditMenuCopy, TextEditMenuCut, TextEditMenuDelete, TextEditMenuPaste, TextEditMenuSelectAll, TextEditMenuUndo, XtraMessageBoxAbortButtonText, XtraMessageBoxCancelButtonText, XtraMessageBoxDoNotShowAgainCheckBoxText, XtraMessageBoxIgnoreButtonText, XtraMessageBoxNoButtonText, XtraMessageBoxOkButtonText, XtraMessageBoxRetryButtonText, XtraMessageBoxYesButtonText }

    /// <summary>Textos de los editores; el programa pone el suyo en Active.</summary>
    public partial class Localizer
    {
        public static Localizer Active { get; set; } = new Localizer();

        /// <summary>Texto de un identificador: el del botón del cuadro de mensaje, o el nombre del identificador.</summary>
        public virtual string GetLocalizedString(StringId id)
        {
            // Message-box button identifiers become an ampersand plus the word between the prefix
            // and "ButtonText", so XtraMessageBoxYesButtonText gives "&Yes" and
            // XtraMessageBoxOkButtonText gives "&Ok". Every other identifier comes back as its own
            // enum name, such as "DateEditToday", whereas the DevExpress localizer returns
            // readable English text.
            var m = System.Text.RegularExpressions.Regex.Match(id.ToString(), "^XtraMessageBox(\\w+)ButtonText$");
            return m.Success ? "&" + m.Groups[1].Value : id.ToString();
        }
    }
}
