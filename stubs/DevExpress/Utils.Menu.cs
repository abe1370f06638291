// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Utils.Menu
{
    /// <summary>Opción de un menú emergente.</summary>
    public partial class DXMenuItem
    {
        public DXMenuItem() { }
        public DXMenuItem(string caption) { Caption = caption; }
        public DXMenuItem(string caption, EventHandler click) : this(caption) { if (click != null) Click += click; }
        public DXMenuItem(string caption, EventHandler click, Image image) : this(caption, click) { Image = image; }

        public string Caption { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool BeginGroup { get; set; }
        public Image Image { get; set; }
        public object Tag { get; set; }

        public event EventHandler Click;

        /// <summary>Opción equivalente de Windows Forms, que avisa a Click.</summary>
        public virtual ToolStripItem CrearItem()
        {
            var i = new ToolStripMenuItem(Caption, Image) { Enabled = Enabled, Visible = Visible, Tag = Tag };
            i.Click += (s, e) => Click?.Invoke(this, e);
            return i;
        }
    }

    /// <summary>Opción con casilla.</summary>
    public partial class DXMenuCheckItem : DXMenuItem
    {
        public DXMenuCheckItem() { }
        public DXMenuCheckItem(string caption) : base(caption) { }
        public DXMenuCheckItem(string caption, bool check) : base(caption) { Checked = check; }

        public bool Checked { get; set; }
        public event EventHandler CheckedChanged;

        public override ToolStripItem CrearItem()
        {
            var i = (ToolStripMenuItem)base.CrearItem();
            i.Checked = Checked;
            i.Click += (s, e) => { Checked = !Checked; CheckedChanged?.Invoke(this, e); };
            return i;
        }
    }

    /// <summary>Submenú con sus opciones.</summary>
    public partial class DXSubMenuItem : DXMenuItem
    {
        public DXSubMenuItem() { }
        public DXSubMenuItem(string caption) : base(caption) { }

        public List<DXMenuItem> Items { get; } = new List<DXMenuItem>();

        public void AddItem(DXMenuItem item) => Items.Add(item);

        public override ToolStripItem CrearItem()
        {
            var i = (ToolStripMenuItem)base.CrearItem();
            foreach (var s in Items) { if (s.BeginGroup) i.DropDownItems.Add(new ToolStripSeparator()); i.DropDownItems.Add(s.CrearItem()); }
            return i;
        }
    }

    /// <summary>Menú emergente; se muestra como ContextMenuStrip.</summary>
    public partial class DXPopupMenu : DXSubMenuItem
    {
        public DXPopupMenu() { }

        /// <summary>Muestra el menú en el control, en la posición dada.</summary>
        public void ShowPopup(Control control, Point posicion)
        {
            var m = new ContextMenuStrip();
            foreach (var s in Items) { if (s.BeginGroup) m.Items.Add(new ToolStripSeparator()); m.Items.Add(s.CrearItem()); }
            m.Show(control, posicion);
        }
    }

    /// <summary>Quien administra los menús emergentes.</summary>
    public interface IDXMenuManager { }

    /// <summary>Muestra menús emergentes.</summary>
    public static partial class MenuManagerHelper
    {
        /// <summary>
        /// In this stub the lookAndFeel and manager arguments are ignored and the menu always
        /// appears as a plain Windows Forms ContextMenuStrip, whereas DevExpress shows it through
        /// the given menu manager and its skin.
        /// </summary>
        public static void ShowMenu(DXPopupMenu menu, DevExpress.LookAndFeel.UserLookAndFeel lookAndFeel, IDXMenuManager manager, Control control, Point pos) => menu.ShowPopup(control, pos);
    }
}
