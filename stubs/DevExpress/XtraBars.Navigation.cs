// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
// The accordion is a TreeView: groups are parent nodes, items are child nodes raising Click.
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace DevExpress.XtraBars.Navigation
{
    /// <summary>Menú de acordeón mostrado como árbol.</summary>
    public partial class AccordionControl : Control, System.ComponentModel.ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
        readonly TreeView _arbol = new TreeView { Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true, ShowLines = false };
        int _actualizando;

        public AccordionControl()
        {
            Elements = new AccordionControlElementCollection(this);
            OptionsMinimizing = new AccordionOptionsMinimizing(this);
            Controls.Add(_arbol);
            _arbol.NodeMouseClick += (s, e) => (e.Node.Tag as AccordionControlElement)?.AlClic();
            _arbol.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) (_arbol.SelectedNode?.Tag as AccordionControlElement)?.AlClic(); };
        }

        public AccordionControlElementCollection Elements { get; }
        public AccordionOptionsMinimizing OptionsMinimizing { get; }
        public bool AllowItemSelection { get; set; }
        public ScrollBarMode ScrollBarMode { get; set; }

        public event System.EventHandler StateChanged;
        internal void AlCambiarEstado() => StateChanged?.Invoke(this, System.EventArgs.Empty);

        public void BeginUpdate() => _actualizando++;
        public void EndUpdate() { if (--_actualizando <= 0) { _actualizando = 0; Armar(); } }

        /// <summary>Rehace el árbol con los elementos.</summary>
        internal void Armar()
        {
            if (_actualizando > 0) return;
            _arbol.BeginUpdate();
            _arbol.Nodes.Clear();
            foreach (var e in Elements) _arbol.Nodes.Add(e.Nodo());
            _arbol.EndUpdate();
        }
    }

    /// <summary>Elemento del acordeón: grupo o elemento.</summary>
    public partial class AccordionControlElement
    {
        public AccordionControlElement() { Elements = new AccordionControlElementCollection(null); }
        public AccordionControlElement(ElementStyle style) : this() { Style = style; }

        public ElementStyle Style { get; set; }
        public string Text { get; set; }
        public bool Expanded { get; set; }
        public bool Visible { get; set; } = true;
        public object Tag { get; set; }
        public AccordionControlElementCollection Elements { get; }

        public event System.EventHandler Click;
        internal void AlClic() => Click?.Invoke(this, System.EventArgs.Empty);

        internal TreeNode Nodo()
        {
            var n = new TreeNode(Text) { Tag = this };
            foreach (var e in Elements) if (e.Visible) n.Nodes.Add(e.Nodo());
            // Expanded is only read when the tree is rebuilt, so setting it afterwards does not
            // open or close the node here, unlike DevExpress, where changing it expands or
            // collapses the group at once.
            if (Expanded) n.Expand();
            return n;
        }
    }

    /// <summary>Elementos de un acordeón o de un grupo.</summary>
    public partial class AccordionControlElementCollection : Collection<AccordionControlElement>
    {
        readonly AccordionControl _owner;
        internal AccordionControlElementCollection(AccordionControl owner) { _owner = owner; }
        public void AddRange(AccordionControlElement[] elements) { foreach (var e in elements) Add(e); }
        protected override void InsertItem(int index, AccordionControlElement item) { base.InsertItem(index, item); _owner?.Armar(); }
        protected override void ClearItems() { base.ClearItems(); _owner?.Armar(); }
    }

    /// <summary>Estado minimizado del acordeón.</summary>
    public partial class AccordionOptionsMinimizing
    {
        readonly AccordionControl _owner;
        AccordionControlState _state;
        internal AccordionOptionsMinimizing(AccordionControl owner) { _owner = owner; }
        public AccordionControlState State
        {
            get => _state;
            // In this stub a new state only raises StateChanged and the tree keeps its full width,
            // whereas DevExpress shrinks a minimized accordion to a narrow strip.
            set { if (_state == value) return; _state = value; _owner.AlCambiarEstado(); }
        }
    }

    public enum AccordionControlState { Normal, Minimized }

    public enum ElementStyle { Group, Item }

    public enum ScrollBarMode { Touch }
}
