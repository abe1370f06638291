// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
// The layout places each item's control (and a label with its text) as plain child controls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraLayout.Utils;

namespace DevExpress.XtraLayout
{
    /// <summary>Contenedor que acomoda sus elementos: cada control con su etiqueta.</summary>
    public partial class LayoutControl : Panel, ISupportInitialize
    {
        int _actualizando;
        LayoutControlGroup _root;

        public LayoutControl() { Root = new LayoutControlGroup { Name = "Root", GroupBordersVisible = false }; }

        public LayoutControlGroup Root
        {
            get => _root;
            set { _root = value; if (value != null) value.Owner = this; Acomodar(); }
        }

        public bool AllowCustomization { get; set; } = true;

        public LayoutControlItem AddItem(string text, Control control) => Root.AddItem(text, control);

        /// <summary>Todos los elementos, a cualquier profundidad.</summary>
        public List<BaseLayoutItem> Items
        {
            get
            {
                var l = new List<BaseLayoutItem>();
                void Rec(LayoutControlGroup g) { foreach (var i in g.Items) { l.Add(i); if (i is LayoutControlGroup h) Rec(h); } }
                if (_root != null) Rec(_root);
                return l;
            }
        }

        public LayoutControlItem GetItemByControl(Control control) => Items.OfType<LayoutControlItem>().FirstOrDefault(i => i.Control == control);
        public LayoutControlGroup AddGroup(string text) => Root.AddGroup(text);

        public void BeginUpdate() => _actualizando++;
        public void EndUpdate() { if (--_actualizando <= 0) { _actualizando = 0; Acomodar(); } }
        public void BeginInit() => BeginUpdate();
        public void EndInit() => EndUpdate();

        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Acomodar(); }

        /// <summary>Coloca cada elemento: en su rectángulo si lo tiene, si no debajo del anterior.</summary>
        internal void Acomodar()
        {
            if (_actualizando > 0 || _root == null) return;
            _root.Colocar(this, new Point(0, 0), ClientSize.Width);
        }
    }

    /// <summary>Elemento del layout: posición, tamaño, texto y visibilidad.</summary>
    public partial class BaseLayoutItem : Component, ISupportInitialize
    {
        // El diseñador encierra cada elemento en BeginInit/EndInit; el sustituto no difiere nada.
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
        LayoutVisibility _visibility;
        string _text;

        public string Name { get; set; }
        public string CustomizationFormText { get; set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
        /// <summary>
        /// MinSize, MaxSize, SizeConstraintsType, Padding and Spacing are only stored. Placement in
        /// this stub ignores them, while DevExpress applies them when it sizes items.
        /// </summary>
        public Size MinSize { get; set; }
        public Size MaxSize { get; set; }
        public SizeConstraintsType SizeConstraintsType { get; set; }
        public Utils.Padding Padding { get; set; }
        public Utils.Padding Spacing { get; set; }
        public bool TextVisible { get; set; } = true;
        public Size TextSize { get; set; }
        public Locations TextLocation { get; set; }
        public LayoutControlGroup Parent { get; internal set; }
        public LayoutControl Owner { get; internal set; }
        public object Tag { get; set; }
        public bool AllowHotTrack { get; set; } = true;

        public virtual string Text { get => _text; set { _text = value; Owner?.Acomodar(); } }

        public LayoutVisibility Visibility
        {
            get => _visibility;
            set { _visibility = value; AlCambiarVisibilidad(); Owner?.Acomodar(); }
        }

        /// <summary>
        /// OnlyInCustomization and OnlyInRuntime both count as visible in this stub, whereas
        /// DevExpress hides an OnlyInCustomization item at runtime.
        /// </summary>
        internal bool Visible => _visibility != LayoutVisibility.Never && (Parent == null || Parent.Visible);

        internal virtual void AlCambiarVisibilidad() { }

        /// <summary>Mueve el elemento junto a otro, en su mismo grupo.</summary>
        public void Move(BaseLayoutItem baseItem, InsertType insertType)
        {
            var grupo = baseItem.Parent;
            if (grupo == null) return;
            Parent?.Items.Remove(this);
            int i = grupo.Items.IndexOf(baseItem);
            // The item always goes right after baseItem in the group's list, whatever insertType
            // is, and is then stacked below it. DevExpress puts it to the right of or below
            // baseItem as asked.
            grupo.Items.Insert(i + 1, this);
            Size = Size.Empty; Location = Point.Empty;
            grupo.Owner?.Acomodar();
        }

        /// <summary>Coloca el elemento y devuelve la Y donde termina.</summary>
        internal virtual int Colocar(LayoutControl lc, Point origen, int ancho) => origen.Y + (Size.IsEmpty ? 0 : Size.Height);
    }

    /// <summary>Elemento con un control.</summary>
    public partial class LayoutControlItem : BaseLayoutItem
    {
        Control _control;
        Label _etiqueta;

        public LayoutControlItem() { }
        public LayoutControlItem(LayoutControl layoutControl, Control control) { Control = control; layoutControl.Root.Items.Add(this); }

        public Control Control
        {
            get => _control;
            set { _control = value; AlCambiarVisibilidad(); Owner?.Acomodar(); }
        }

        internal override void AlCambiarVisibilidad()
        {
            if (_control != null) _control.Visible = Visible;
            if (_etiqueta != null) _etiqueta.Visible = Visible && TextVisible;
        }

        internal override int Colocar(LayoutControl lc, Point origen, int ancho)
        {
            Rectangle r = Size.IsEmpty
                ? new Rectangle(origen.X, origen.Y, ancho, (_control?.Height ?? 20) + 4)
                : new Rectangle(origen.X + Location.X, origen.Y + Location.Y, Size.Width, Size.Height);
            if (_control == null) return r.Bottom;
            if (_control.Parent != lc) lc.Controls.Add(_control);
            bool conTexto = TextVisible && !string.IsNullOrEmpty(Text);
            if (conTexto && _etiqueta == null) { _etiqueta = new Label { AutoSize = false }; lc.Controls.Add(_etiqueta); }
            if (_etiqueta != null) { _etiqueta.Text = Text; _etiqueta.Visible = conTexto && Visible; }
            _control.Visible = Visible;
            // Only Top puts the label above the control. Every other TextLocation, including Right
            // and Bottom, puts it on the left in this stub, unlike DevExpress.
            if (conTexto && TextLocation == Locations.Top)
            {
                _etiqueta.SetBounds(r.X + 2, r.Y + 2, r.Width - 4, 16);
                _control.SetBounds(r.X + 2, r.Y + 20, r.Width - 4, System.Math.Max(r.Height - 22, _control.Height));
            }
            else
            {
                int ancEt = conTexto ? (TextSize.Width > 0 ? TextSize.Width : 100) + 5 : 0;
                if (conTexto) _etiqueta.SetBounds(r.X + 2, r.Y + 2, ancEt - 5, 18);
                _control.SetBounds(r.X + 2 + ancEt, r.Y + 2, System.Math.Max(10, r.Width - 4 - ancEt), Size.IsEmpty ? _control.Height : r.Height - 4);
            }
            return Visible ? r.Bottom : origen.Y;
        }
    }

    /// <summary>Espacio vacío.</summary>
    public partial class EmptySpaceItem : BaseLayoutItem
    {
        public EmptySpaceItem() { TextVisible = false; }
        public EmptySpaceItem(LayoutControlGroup parent) : this() { parent.Items.Add(this); }
    }

    /// <summary>Grupo de elementos; con bordes se muestra como recuadro con título.</summary>
    public partial class LayoutControlGroup : BaseLayoutItem, System.ComponentModel.ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
        LayoutControl _owner;

        public LayoutControlGroup() { Items = new LayoutGroupItemCollection(this); }

        public LayoutGroupItemCollection Items { get; }
        public bool GroupBordersVisible { get; set; } = true;
        public DefaultBoolean EnableIndentsWithoutBorders { get; set; }

        internal new LayoutControl Owner
        {
            get => _owner;
            set { _owner = value; base.Owner = value; foreach (var i in Items) Asignar(i, value); }
        }

        internal static void Asignar(BaseLayoutItem i, LayoutControl lc)
        {
            if (i is LayoutControlGroup g) g.Owner = lc; else i.Owner = lc;
        }

        public LayoutControlItem AddItem(string text, Control control)
        {
            var it = new LayoutControlItem { Text = text, Control = control, Name = control?.Name };
            Items.Add(it);
            return it;
        }

        public LayoutControlItem AddItem() { var it = new LayoutControlItem(); Items.Add(it); return it; }
        public BaseLayoutItem AddItem(BaseLayoutItem item) { Items.Add(item); return item; }
        public void Add(BaseLayoutItem item) => Items.Add(item);

        public LayoutControlGroup AddGroup() => AddGroup(string.Empty);
        public LayoutControlGroup AddGroup(string text)
        {
            var g = new LayoutControlGroup { Text = text };
            Items.Add(g);
            return g;
        }

        public void Clear() => Items.Clear();

        internal override void AlCambiarVisibilidad() { foreach (var i in Items) i.AlCambiarVisibilidad(); }

        internal override int Colocar(LayoutControl lc, Point origen, int ancho)
        {
            bool fijo = !Size.IsEmpty && Parent != null;
            var o = fijo ? new Point(origen.X + Location.X, origen.Y + Location.Y) : origen;
            int anc = fijo ? Size.Width : ancho;
            // Borders only reserve room: 20 pixels on top and 5 at each side. This stub draws no
            // frame or caption, unlike DevExpress.
            int borde = GroupBordersVisible ? 20 : 0;
            var interior = new Point(o.X + (GroupBordersVisible ? 5 : 0), o.Y + borde);
            int y = interior.Y;
            foreach (var i in Items)
            {
                int fin = i.Size.IsEmpty
                    ? i.Colocar(lc, new Point(interior.X, y), anc - (GroupBordersVisible ? 10 : 0))
                    : i.Colocar(lc, interior, anc - (GroupBordersVisible ? 10 : 0));
                if (i.Visible) y = System.Math.Max(y, fin);
            }
            return fijo ? o.Y + Size.Height : y + (GroupBordersVisible ? 5 : 0);
        }
    }

    /// <summary>Elementos de un grupo.</summary>
    public partial class LayoutGroupItemCollection : Collection<BaseLayoutItem>
    {
        readonly LayoutControlGroup _grupo;
        public LayoutGroupItemCollection(LayoutControlGroup grupo) { _grupo = grupo; }
        public void AddRange(BaseLayoutItem[] items) { foreach (var i in items) Add(i); }
        public void BeginUpdate() { }
        public void EndUpdate() => _grupo.Owner?.Acomodar();

        protected override void InsertItem(int index, BaseLayoutItem item)
        {
            base.InsertItem(index, item);
            item.Parent = _grupo;
            LayoutControlGroup.Asignar(item, _grupo.Owner);
            _grupo.Owner?.Acomodar();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
            _grupo.Owner?.Acomodar();
        }
    }

    public enum SizeConstraintsType { Default, Custom }
}
