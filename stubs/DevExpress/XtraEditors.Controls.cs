// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
using System.Collections.ObjectModel;
using DevExpress.Utils;

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default = 0, NoBorder = 1, Simple = 2, Flat = 3, HotFlat = 4, UltraFlat = 5, Style3D = 6, Office2003 = 7 }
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

        public ButtonPredefines Kind { get; set; }
        public string Caption { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public object Tag { get; set; }
        public string ToolTip { get; set; }
        public SuperToolTip SuperTip { get; set; }
        public int Width { get; set; } = -1;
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

    /// <summary>Conversión del valor capturado o mostrado.</summary>
    public partial class ConvertEditValueEventArgs : EventArgs
    {
        public ConvertEditValueEventArgs(object value) { Value = value; }
        public object Value { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void ConvertEditValueEventHandler(object sender, ConvertEditValueEventArgs e);

    /// <summary>Texto que se muestra para un valor.</summary>
    public partial class CustomDisplayTextEventArgs : EventArgs
    {
        public CustomDisplayTextEventArgs(object value, string displayText) { Value = value; DisplayText = displayText; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }
    public delegate void CustomDisplayTextEventHandler(object sender, CustomDisplayTextEventArgs e);
}
