// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraTab
{
    /// <summary>Control de pestañas sobre <see cref="TabControl"/>.</summary>
    public partial class XtraTabControl : TabControl, ISupportInitialize
    {
        XtraTabPage _anterior;

        public XtraTabControl() { TabPages = new XtraTabPageCollection(this); }

        public new XtraTabPageCollection TabPages { get; }

        public XtraTabPage SelectedTabPage
        {
            get => SelectedTab as XtraTabPage;
            set => SelectedTab = value;
        }

        public int SelectedTabPageIndex { get => SelectedIndex; set => SelectedIndex = value; }

        /// <summary>
        /// ShowTabHeader is stored but nothing reads it, so the headers always show, whereas in the
        /// library False hides them.
        /// </summary>
        public DefaultBoolean ShowTabHeader { get; set; }
        public DefaultBoolean MultiLine { get => Multiline ? DefaultBoolean.True : DefaultBoolean.Default; set => Multiline = value == DefaultBoolean.True; }

        public event TabPageChangedEventHandler SelectedPageChanged;
        public event TabPageChangingEventHandler SelectedPageChanging;

        protected override void OnSelecting(TabControlCancelEventArgs e)
        {
            base.OnSelecting(e);
            var a = new TabPageChangingEventArgs(_anterior, e.TabPage as XtraTabPage);
            SelectedPageChanging?.Invoke(this, a);
            e.Cancel = a.Cancel;
        }

        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            var prev = _anterior;
            _anterior = SelectedTabPage;
            SelectedPageChanged?.Invoke(this, new TabPageChangedEventArgs(prev, _anterior));
        }

        public void BeginInit() { }
        public void EndInit() { _anterior = SelectedTabPage; }

        internal TabPageCollection Base => base.TabPages;
    }

    /// <summary>Pestañas del control, tipadas.</summary>
    public partial class XtraTabPageCollection : IEnumerable<XtraTabPage>
    {
        readonly XtraTabControl _owner;
        internal XtraTabPageCollection(XtraTabControl owner) { _owner = owner; }
        public int Count => _owner.Base.Count;
        public XtraTabPage this[int index] => (XtraTabPage)_owner.Base[index];
        public void Add(XtraTabPage page) => _owner.Base.Add(page);
        public XtraTabPage Add(string text) { var p = new XtraTabPage { Text = text }; Add(p); return p; }
        public void AddRange(XtraTabPage[] pages) { foreach (var p in pages) Add(p); }
        public void Insert(int index, XtraTabPage page) => _owner.Base.Insert(index, page);
        public void Remove(XtraTabPage page)
        {
            _owner.Base.Remove(page);
            // El TabControl de Mono deja oculta la pestaña que queda seleccionada al quitar la que lo estaba.
            _owner.SelectedTab?.Show();
        }
        public void Clear() => _owner.Base.Clear();
        public bool Contains(XtraTabPage page) => _owner.Base.Contains(page);
        public int IndexOf(XtraTabPage page) => _owner.Base.IndexOf(page);
        public IEnumerator<XtraTabPage> GetEnumerator() => _owner.Base.OfType<XtraTabPage>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Pestaña sobre <see cref="TabPage"/>; oculta se quita de su control y vuelve al mostrarse.</summary>
    public partial class XtraTabPage : TabPage
    {
        XtraTabControl _duenio;
        int _indice;

        public bool PageVisible
        {
            get => _duenio == null;
            set
            {
                // Hiding a page removes it from TabPages, and showing it puts it back near its old
                // index, so Count and the indexes shift while it is hidden. In the library a
                // hidden page stays in TabPages and only its header disappears.
                if (!value && _duenio == null && Parent is XtraTabControl tc)
                {
                    _duenio = tc; _indice = tc.TabPages.IndexOf(this); tc.TabPages.Remove(this);
                }
                else if (value && _duenio != null)
                {
                    _duenio.TabPages.Insert(System.Math.Min(_indice, _duenio.TabPages.Count), this); _duenio = null;
                }
            }
        }

        public bool PageEnabled { get => Enabled; set => Enabled = value; }

        /// <summary>Control de pestañas que la contiene (o la tenía, si está oculta).</summary>
        public XtraTabControl TabControl => Parent as XtraTabControl ?? _duenio;
    }

    /// <summary>Cambio de pestaña hecho.</summary>
    public partial class TabPageChangedEventArgs : System.EventArgs
    {
        public TabPageChangedEventArgs(XtraTabPage prevPage, XtraTabPage page) { PrevPage = prevPage; Page = page; }
        public XtraTabPage PrevPage { get; }
        public XtraTabPage Page { get; }
    }

    /// <summary>Cambio de pestaña por hacer; se puede cancelar.</summary>
    public partial class TabPageChangingEventArgs : TabPageChangedEventArgs
    {
        public TabPageChangingEventArgs(XtraTabPage prevPage, XtraTabPage page) : base(prevPage, page) { }
        public bool Cancel { get; set; }
    }

    public delegate void TabPageChangedEventHandler(object sender, TabPageChangedEventArgs e);
    public delegate void TabPageChangingEventHandler(object sender, TabPageChangingEventArgs e);
}
