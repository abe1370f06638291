// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
// Bars are plain ToolStrips on the form; items are ToolStrip buttons or menu items raising ItemClick.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraBars
{
    /// <summary>Administrador de barras: coloca cada barra como ToolStrip en el formulario.</summary>
    public partial class BarManager : Component, ISupportInitialize
    {
        Control _form;

        public BarManager() { }
        public BarManager(IContainer container) { container?.Add(this); }

        public BarCollection Bars { get; } = new BarCollection();
        public BarItems Items { get; } = new BarItems();
        public Collection<BarDockControl> DockControls { get; } = new Collection<BarDockControl>();
        public Collection<RepositoryItem> RepositoryItems { get; } = new Collection<RepositoryItem>();
        public int MaxItemId { get; set; }
        public Bar MainMenu { get; set; }
        public Bar StatusBar { get; set; }
        public bool AllowCustomization { get; set; } = true;
        public bool AllowQuickCustomization { get; set; } = true;
        public object Images { get; set; }
        public bool AllowMoveBarOnToolbar { get; set; } = true;
        /// <summary>
        /// This method does nothing in this stub. DevExpress holds back layout updates until
        /// EndUpdate; here EndUpdate only places bars that are not yet on the form.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() => Colocar();

        /// <summary>Formulario dueño; al fijarlo se colocan las barras ya agregadas.</summary>
        public Control Form
        {
            get => _form;
            set { _form = value; Colocar(); }
        }

        public event ItemClickEventHandler ItemClick;

        internal void AlClic(BarItem item, BarItemLink link) => ItemClick?.Invoke(this, new ItemClickEventArgs(item, link));

        void Colocar()
        {
            if (_form == null) return;
            foreach (Bar b in Bars)
            {
                b.Manager = this;
                if (b.Tira.Parent == _form) continue;
                // Only Bottom docks the strip at the bottom. Standalone and every other style
                // become a top ToolStrip, and DockCol, DockRow and OptionsBar are ignored.
                // DevExpress honours the dock style, row and column.
                b.Tira.Dock = b.DockStyle == BarDockStyle.Bottom ? DockStyle.Bottom : DockStyle.Top;
                _form.Controls.Add(b.Tira);
            }
        }

        public void BeginInit() { }
        public void EndInit() { Colocar(); }
    }

    /// <summary>Barras de un administrador.</summary>
    public partial class BarCollection : Collection<Bar>
    {
        public Bar this[string name] => this.FirstOrDefault(b => b.BarName == name);
        public void AddRange(Bar[] bars) { foreach (var b in bars) Add(b); }
    }

    /// <summary>Elementos de un administrador.</summary>
    public partial class BarItems : Collection<BarItem>
    {
        public BarItem this[string name] => this.FirstOrDefault(i => i.Name == name);
        public void AddRange(BarItem[] items) { foreach (var i in items) Add(i); }
    }

    /// <summary>Barra de herramientas, menú o estado: un ToolStrip con los links de sus elementos.</summary>
    public partial class Bar : Component
    {
        internal readonly ToolStrip Tira = new ToolStrip();

        public Bar() { }
        public Bar(BarManager manager) { Manager = manager; }
        public Bar(BarManager manager, string name) { Manager = manager; BarName = name; }

        public BarManager Manager { get; set; }
        public string BarName { get; set; }
        public string Text { get => Tira.Text; set => Tira.Text = value; }
        public BarDockStyle DockStyle { get; set; }
        public BarCanDockStyle CanDockStyle { get; set; }
        public int DockCol { get; set; }
        public int DockRow { get; set; }
        public bool Visible { get => Tira.Visible; set => Tira.Visible = value; }
        public BarOptions OptionsBar { get; } = new BarOptions();
        BarItemLinkCollection _links;
        public BarItemLinkCollection ItemLinks => _links ??= new BarItemLinkCollection(this);
        LinksInfo _persist;
        public LinksInfo LinksPersistInfo => _persist ??= new LinksInfo(this);

        /// <summary>Agrega el elemento al final de la barra.</summary>
        public BarItemLink AddItem(BarItem item) => ItemLinks.Add(item);

        public void RemoveLink(BarItemLink link) => ItemLinks.Remove(link);

    }

    /// <summary>Links de una barra, cada uno con su botón en el ToolStrip.</summary>
    public partial class BarItemLinkCollection : IEnumerable<BarItemLink>
    {
        readonly Bar _bar;
        readonly List<BarItemLink> _links = new List<BarItemLink>();
        internal BarItemLinkCollection(Bar bar) { _bar = bar; }
        public int Count => _links.Count;
        public BarItemLink this[int index] => _links[index];
        public BarItemLink Add(BarItem item)
        {
            var link = new BarItemLink(item, _bar, item.CrearParaBarra());
            _links.Add(link);
            _bar.Tira.Items.Add(link.Parte);
            return link;
        }
        public void Remove(BarItemLink link)
        {
            _links.Remove(link);
            int i = _bar.Tira.Items.IndexOf(link.Parte);
            if (i > 0 && link.BeginGroup && _bar.Tira.Items[i - 1] is ToolStripSeparator) _bar.Tira.Items.RemoveAt(i - 1);
            _bar.Tira.Items.Remove(link.Parte);
        }
        public void Clear() { _links.Clear(); _bar.Tira.Items.Clear(); }
        public IEnumerator<BarItemLink> GetEnumerator() => _links.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Links guardados del diseñador; se vuelven links de la barra.</summary>
    public partial class LinksInfo : Collection<LinkPersistInfo>
    {
        readonly Bar _bar;
        public LinksInfo(Bar bar) { _bar = bar; }
        public void AddRange(LinkPersistInfo[] items) { foreach (var i in items) Add(i); }
        protected override void InsertItem(int index, LinkPersistInfo item)
        {
            base.InsertItem(index, item);
            _bar.AddItem(item.Item).BeginGroup = item.BeginGroup;
        }
    }

    /// <summary>Link de diseñador: elemento y si abre grupo.</summary>
    public partial class LinkPersistInfo
    {
        public LinkPersistInfo(BarItem item) : this(item, false) { }
        public LinkPersistInfo(BarItem item, bool beginGroup) { Item = item; BeginGroup = beginGroup; }
        public BarItem Item { get; }
        public bool BeginGroup { get; }
    }

    /// <summary>Opciones de una barra.</summary>
    public partial class BarOptions
    {
        public bool UseWholeRow { get; set; }
        public bool MultiLine { get; set; }
        public bool DrawDragBorder { get; set; } = true;
        public bool AllowQuickCustomization { get; set; } = true;
        public bool DrawBorder { get; set; } = true;
        public bool DisableCustomization { get; set; }
        public bool DisableClose { get; set; }
    }

    /// <summary>Aparición de un elemento en una barra o menú.</summary>
    public partial class BarItemLink
    {
        internal BarItemLink(BarItem item, object owner, ToolStripItem parte) { Item = item; Owner = owner; Parte = parte; }
        internal readonly ToolStripItem Parte;
        public BarItem Item { get; }
        public object Owner { get; }
        bool _grupo;
        /// <summary>Pone un separador antes del link.</summary>
        public bool BeginGroup
        {
            get => _grupo;
            set
            {
                if (_grupo == value) return;
                _grupo = value;
                var items = Parte.Owner?.Items;
                if (items == null) return;
                int i = items.IndexOf(Parte);
                if (value) items.Insert(i, new ToolStripSeparator());
                else if (i > 0 && items[i - 1] is ToolStripSeparator) items.RemoveAt(i - 1);
            }
        }
    }

    /// <summary>Elemento de barra; al pulsarlo levanta <see cref="ItemClick"/>.</summary>
    public partial class BarItem : Component
    {
        string _caption;
        bool _enabled = true;
        BarItemVisibility _visibility;
        readonly List<ToolStripItem> _partes = new List<ToolStripItem>();

        public BarItem() { }

        public BarManager Manager { get; set; }
        public string Name { get; set; }
        public int Id { get; set; }
        public object Tag { get; set; }
        public string Hint { get; set; }
        public BarItemPaintStyle PaintStyle { get; set; }
        public BarItemLinkAlignment Alignment { get; set; }
        /// <summary>
        /// The shortcut is only stored, and no key handling here uses it. DevExpress raises the
        /// item's click when the shortcut is pressed.
        /// </summary>
        public BarShortcut ItemShortcut { get; set; }
        public DefaultBoolean ShowItemShortcut { get; set; }
        public BarItemImageOptions ImageOptions { get; } = new BarItemImageOptions();
        public bool CausesValidation { get; set; }
        public BarItemAppearances ItemAppearance { get; } = new BarItemAppearances();

        public string Caption
        {
            get => _caption;
            set { _caption = value; foreach (var p in _partes) p.Text = value; }
        }

        public bool Enabled
        {
            get => _enabled;
            set { _enabled = value; foreach (var p in _partes) p.Enabled = value; }
        }

        public BarItemVisibility Visibility
        {
            get => _visibility;
            set { _visibility = value; foreach (var p in _partes) p.Visible = value != BarItemVisibility.Never; }
        }

        public event ItemClickEventHandler ItemClick;

        /// <summary>Pulsa el elemento: levanta ItemClick aquí y en el administrador.</summary>
        public void PerformClick() => AlClic(null);

        internal virtual void AlClic(BarItemLink link)
        {
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, link));
            Manager?.AlClic(this, link);
        }

        /// <summary>Parte visible en una barra.</summary>
        internal virtual ToolStripItem CrearParaBarra() => Registrar(new ToolStripButton());

        /// <summary>Parte visible en un menú.</summary>
        internal virtual ToolStripItem CrearParaMenu() => Registrar(new ToolStripMenuItem());

        internal ToolStripItem Registrar(ToolStripItem p)
        {
            p.Text = _caption;
            p.Enabled = _enabled;
            p.Visible = _visibility != BarItemVisibility.Never;
            p.ToolTipText = Hint;
            p.Image = ImageOptions.Image;
            p.Click += (s, e) => AlClic(null);
            _partes.Add(p);
            return p;
        }

        internal void Alta(BarManager manager)
        {
            Manager = manager;
            if (manager != null && !manager.Items.Contains(this)) manager.Items.Add(this);
        }
    }

    /// <summary>Apariencias de un elemento por estado.</summary>
    public partial class BarItemAppearances
    {
        public AppearanceObject Normal { get; } = new AppearanceObject();
    }

    /// <summary>Imágenes de un elemento.</summary>
    public partial class BarItemImageOptions
    {
        public Image Image { get; set; }
        public Image LargeImage { get; set; }
        public DevExpress.Utils.Svg.SvgImage SvgImage { get; set; }
        public Size SvgImageSize { get; set; }
        public DefaultBoolean AllowGlyphSkinning { get; set; }
    }

    /// <summary>Botón.</summary>
    public partial class BarButtonItem : BarItem
    {
        public BarButtonItem() { }
        public BarButtonItem(BarManager manager, string caption) { Alta(manager); Caption = caption; }
        /// <summary>Texto del atajo que se muestra junto al título.</summary>
        public string ShortcutKeyDisplayString { get; set; }
        public bool Down { get; set; }
    }

    /// <summary>Casilla: alterna <see cref="Checked"/> al pulsarse.</summary>
    public partial class BarCheckItem : BarItem
    {
        bool _checked;
        readonly List<ToolStripItem> _marcas = new List<ToolStripItem>();

        public BarCheckItem() { }
        public BarCheckItem(BarManager manager) { Alta(manager); }
        public BarCheckItem(BarManager manager, bool check) { Alta(manager); _checked = check; }

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                foreach (var p in _marcas)
                    if (p is ToolStripButton b) b.Checked = value; else if (p is ToolStripMenuItem m) m.Checked = value;
                CheckedChanged?.Invoke(this, new ItemClickEventArgs(this, null));
            }
        }

        public event ItemClickEventHandler CheckedChanged;

        internal override void AlClic(BarItemLink link)
        {
            Checked = !Checked;
            base.AlClic(link);
        }

        internal override ToolStripItem CrearParaBarra() { var b = new ToolStripButton { Checked = _checked }; _marcas.Add(b); return Registrar(b); }
        internal override ToolStripItem CrearParaMenu() { var m = new ToolStripMenuItem { Checked = _checked }; _marcas.Add(m); return Registrar(m); }
    }

    /// <summary>Texto fijo de barra (estado).</summary>
    public partial class BarStaticItem : BarItem
    {
        public BarStaticItem() { }
        public BarStaticItem(BarManager manager, string caption) { Alta(manager); Caption = caption; }
        /// <summary>
        /// TextAlignment, AutoSize and Width are stored but never applied to the ToolStripLabel.
        /// DevExpress uses them to align the text and size the item.
        /// </summary>
        public StringAlignment TextAlignment { get; set; }
        public bool AutoSize { get; set; }
        public int Width { get; set; }
        internal override ToolStripItem CrearParaBarra() => Registrar(new ToolStripLabel());
    }

    /// <summary>Submenú con sus propios links.</summary>
    public partial class BarSubItem : BarItem
    {
        readonly List<BarItem> _hijos = new List<BarItem>();
        readonly List<BarItemLink> _links = new List<BarItemLink>();

        public BarSubItem() { }
        public BarSubItem(BarManager manager, string caption) { Alta(manager); Caption = caption; }

        public List<BarItemLink> ItemLinks => _links;

        /// <summary>
        /// Links added after a ToolStrip part of this submenu was built never appear in that part,
        /// because Armar copies the links only when the part is created. DevExpress shows links
        /// added at any time.
        /// </summary>
        public BarItemLink AddItem(BarItem item)
        {
            _hijos.Add(item);
            var link = new BarItemLink(item, this, null);
            _links.Add(link);
            return link;
        }

        ToolStripItem Armar(ToolStripDropDownItem d)
        {
            foreach (var l in _links)
            {
                if (l.BeginGroup) d.DropDownItems.Add(new ToolStripSeparator());
                d.DropDownItems.Add(l.Item.CrearParaMenu());
            }
            return Registrar(d);
        }

        internal override ToolStripItem CrearParaBarra() => Armar(new ToolStripDropDownButton());
        internal override ToolStripItem CrearParaMenu() => Armar(new ToolStripMenuItem());
    }

    /// <summary>Editor dentro de la barra; guarda su valor.</summary>
    public partial class BarEditItem : BarItem
    {
        object _valor;
        public BarEditItem() { }
        public BarEditItem(BarManager manager, RepositoryItem edit) { Alta(manager); Edit = edit; }
        /// <summary>
        /// No editor from Edit is placed in the bar: the item appears as the base ToolStripButton
        /// showing its caption, and EditValue changes only through code. DevExpress hosts the
        /// repository item's in-place editor there.
        /// </summary>
        public RepositoryItem Edit { get; set; }
        public int EditWidth { get; set; }
        public object EditValue
        {
            get => _valor;
            set { if (Equals(_valor, value)) return; _valor = value; EditValueChanged?.Invoke(this, System.EventArgs.Empty); }
        }
        public event System.EventHandler EditValueChanged;
    }

    /// <summary>Menú emergente: se muestra como ContextMenuStrip.</summary>
    public partial class PopupMenu : Component
    {
        readonly List<BarItemLink> _links = new List<BarItemLink>();

        public PopupMenu() { }
        public PopupMenu(BarManager manager) { Manager = manager; }
        public PopupMenu(IContainer container) { container?.Add(this); }

        public BarManager Manager { get; set; }
        public List<BarItemLink> ItemLinks => _links;

        public BarItemLink AddItem(BarItem item)
        {
            var link = new BarItemLink(item, this, null);
            _links.Add(link);
            return link;
        }


        public void ShowPopup(Point screenPoint)
        {
            var menu = new ContextMenuStrip();
            foreach (var l in _links)
            {
                if (l.BeginGroup) menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(l.Item.CrearParaMenu());
            }
            menu.Show(screenPoint);
        }
    }

    /// <summary>Zona del formulario donde se acoplan las barras.</summary>
    public partial class BarDockControl : Control
    {
        public BarManager Manager { get; set; }
    }

    /// <summary>Datos del clic en un elemento.</summary>
    public partial class ItemClickEventArgs : System.EventArgs
    {
        public ItemClickEventArgs(BarItem item, BarItemLink link) { Item = item; Link = link; }
        public BarItem Item { get; }
        public BarItemLink Link { get; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    /// <summary>Atajo de teclado de un elemento.</summary>
    public partial class BarShortcut
    {
        public BarShortcut(Keys key) { Key = key; }
        public Keys Key { get; }
    }

    public enum BarDockStyle { Top, Bottom, Standalone }

    public enum BarCanDockStyle { Bottom }

    public enum BarItemVisibility { Always, Never }

    public enum BarItemPaintStyle { Caption, CaptionInMenu, CaptionGlyph }

    public enum BarItemLinkAlignment { Default, Right }

    /// <summary>Contenedor que se abre como ventana emergente.</summary>
    public partial class PopupControlContainer : Panel
    {
        public BarManager Manager { get; set; }
        public bool ShowCloseButton { get; set; }
        public bool ShowSizeGrip { get; set; }
        /// <summary>
        /// The screen point is used as the panel's location inside its parent, and the panel is
        /// shown in place. DevExpress opens the container in its own popup window at that screen
        /// position.
        /// </summary>
        public void ShowPopup(Point screenPoint) { Location = screenPoint; Show(); BringToFront(); }
        public void HidePopup() => Hide();
    }
}
