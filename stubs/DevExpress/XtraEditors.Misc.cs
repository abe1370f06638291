// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public enum SplitFixedPanel { None = 0, Panel1 = 1, Panel2 = 2 }
    public enum SplitPanelVisibility { Both = 0, Panel1 = 1, Panel2 = 2 }
    public enum SplitCollapsePanel { None = 0, Panel1 = 1, Panel2 = 2 }
    public enum LineLocation { Default = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Center = 5 }
    public enum ImageAlignToText { None = 0, LeftCenter = 2, TopCenter = 8 }

    /// <summary>Quien da estilo a varios controles (un LayoutControl, por ejemplo).</summary>
    public interface IStyleController { }

    /// <summary>Panel de un SplitContainerControl.</summary>
    public partial class SplitGroupPanel : Panel, ISupportInitialize
    {
        private readonly SplitterPanel _panel;
        private readonly Action<int> _minimo;

        public SplitGroupPanel(SplitterPanel panel, Action<int> minimo) { _panel = panel; _minimo = minimo; Dock = DockStyle.Fill; panel.Controls.Add(this); }

        public bool ShowCaption { get; set; }
        /// <summary>Ancho (o alto) mínimo del panel.</summary>
        public int MinSize { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
        internal void AplicarMinimo() { try { _minimo(MinSize); } catch (InvalidOperationException) { } catch (ArgumentOutOfRangeException) { } }
    }

    /// <summary>Dos paneles con divisor, sobre un SplitContainer.</summary>
    public partial class SplitContainerControl : SplitContainer
    {
        private int _posicion = -1;

        public SplitContainerControl()
        {
            Panel1 = new SplitGroupPanel(base.Panel1, n => Panel1MinSize = n);
            Panel2 = new SplitGroupPanel(base.Panel2, n => Panel2MinSize = n);
            Orientation = Orientation.Vertical;
        }

        public new SplitGroupPanel Panel1 { get; }
        public new SplitGroupPanel Panel2 { get; }
        /// <summary>Paneles lado a lado (true) o uno sobre otro (false).</summary>
        public bool Horizontal { get => Orientation == Orientation.Vertical; set => Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
        /// <summary>Posición del divisor; se guarda y se aplica cuando el tamaño la admite.</summary>
        public int SplitterPosition { get => _posicion < 0 ? SplitterDistance : _posicion; set { _posicion = value; AplicarPosicion(); } }
        public new SplitFixedPanel FixedPanel { get => (SplitFixedPanel)(int)base.FixedPanel; set => base.FixedPanel = (FixedPanel)(int)value; }
        public SplitPanelVisibility PanelVisibility
        {
            get => Panel1Collapsed ? SplitPanelVisibility.Panel2 : Panel2Collapsed ? SplitPanelVisibility.Panel1 : SplitPanelVisibility.Both;
            set { Panel1Collapsed = value == SplitPanelVisibility.Panel2; Panel2Collapsed = value == SplitPanelVisibility.Panel1; }
        }
        /// <summary>
        /// CollapsePanel and ShowSplitGlyph are only stored in this stub and change nothing on
        /// screen. In DevExpress they add a collapse button or glyph to the splitter.
        /// </summary>
        public SplitCollapsePanel CollapsePanel { get; set; }
        public DefaultBoolean ShowSplitGlyph { get; set; }

        private void AplicarPosicion()
        {
            Panel1.AplicarMinimo();
            Panel2.AplicarMinimo();
            int total = Orientation == Orientation.Vertical ? Width : Height;
            if (_posicion >= 0 && _posicion < total - SplitterWidth) try { SplitterDistance = _posicion; } catch (InvalidOperationException) { } catch (ArgumentOutOfRangeException) { }
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); AplicarPosicion(); }
    }

    /// <summary>Lista de elementos.</summary>
    public partial class ListBoxControl : ListBox, System.ComponentModel.ISupportInitialize
    {
        public ListBoxControl() { Appearance = new AppearanceObject(this); }

        public void BeginInit() { }
        public void EndInit() { }

        public AppearanceObject Appearance { get; }
        public int ItemCount => Items.Count;
        /// <summary>
        /// This stub only stores HotTrackItems and never highlights the item under the mouse, as
        /// DevExpress does when it is true.
        /// </summary>
        public bool HotTrackItems { get; set; }
        public object GetItem(int index) => Items[index];
        public object GetItemValue(int index) => string.IsNullOrEmpty(ValueMember) ? Items[index] : FilterItemOnProperty(Items[index], ValueMember);
    }

    /// <summary>Elemento con imagen de una lista.</summary>
    public partial class ImageListBoxItem : ListBoxItem
    {
        public ImageListBoxItem() { }
        public ImageListBoxItem(object value, string description) { Value = value; Description = description; }
        public ImageListBoxItem(object value, int imageIndex) { Value = value; ImageIndex = imageIndex; }

        public string Description { get; set; }
        public int ImageIndex { get; set; } = -1;
        public ImageOptions ImageOptions { get; } = new ImageOptions();
        public override string ToString() => Description ?? Convert.ToString(Value);
    }

    /// <summary>Lista con imágenes.</summary>
    public partial class ImageListBoxControl : ListBoxControl
    {
        public ImageListBoxControl() { Items = new ImageListBoxItemCollection(base.Items); }

        public new ImageListBoxItemCollection Items { get; }
    }

    /// <summary>Lista de casillas: Items son CheckedListBoxItem que guardan su estado.</summary>
    public partial class CheckedListBoxControl : CheckedListBox, System.ComponentModel.ISupportInitialize
    {
        private bool _llenando;

        public void BeginInit() { }
        public void EndInit() { }

        public CheckedListBoxControl()
        {
            Items.CollectionChanged += (s, e) => Llenar();
            CheckOnClick = true;
        }

        public new CheckedListBoxItemCollection Items { get; } = new CheckedListBoxItemCollection();
        public int ItemCount => Items.Count;

        public new event DevExpress.XtraEditors.Controls.ItemCheckEventHandler ItemCheck;

        public CheckedListBoxItem GetItem(int index) => Items[index];
        public object GetItemValue(int index) => Items[index].Value;
        public new CheckState GetItemCheckState(int index) => Items[index].CheckState;
        public new void SetItemChecked(int index, bool value) => base.SetItemChecked(index, value);

        /// <summary>Copia los elementos a la lista nativa.</summary>
        private void Llenar()
        {
            _llenando = true;
            base.Items.Clear();
            foreach (var i in Items) base.Items.Add(i, i.CheckState);
            _llenando = false;
        }

        /// <summary>Guarda el estado nuevo en el elemento y avisa.</summary>
        protected override void OnItemCheck(System.Windows.Forms.ItemCheckEventArgs ice)
        {
            base.OnItemCheck(ice);
            if (_llenando || ice.Index >= Items.Count) return;
            Items[ice.Index].CheckState = ice.NewValue;
            ItemCheck?.Invoke(this, new DevExpress.XtraEditors.Controls.ItemCheckEventArgs(ice.Index, ice.NewValue));
        }
    }

    /// <summary>Caja de búsqueda.</summary>
    public partial class SearchControl : ButtonEdit
    {
        /// <summary>
        /// This stub only stores Client and never filters that control's data from the typed text.
        /// DevExpress's SearchControl filters its client as the user types.
        /// </summary>
        public Control Client { get; set; }
    }

    /// <summary>Panel con desplazamiento.</summary>
    public partial class XtraScrollableControl : ScrollableControl
    {
        public XtraScrollableControl() { AutoScroll = true; }
    }

    /// <summary>Interruptor encendido/apagado.</summary>
    public partial class ToggleSwitch : CheckEdit
    {
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemToggleSwitch();
        public new RepositoryItemToggleSwitch Properties => (RepositoryItemToggleSwitch)base.Properties;

        public bool IsOn { get => Checked; set => Checked = value; }
        public event EventHandler Toggled;

        protected override void OnEditValueChanged() { base.OnEditValueChanged(); Toggled?.Invoke(this, EventArgs.Empty); }
        public override void AplicarPropiedades() { base.AplicarPropiedades(); if (Interno is CheckBox c) c.Text = IsOn ? Properties.OnText : Properties.OffText; }
        protected override void PintarValor() { base.PintarValor(); AplicarPropiedades(); }
    }

    /// <summary>Botón que se queda oprimido.</summary>
    public partial class CheckButton : CheckBox
    {
        public CheckButton() { base.Appearance = System.Windows.Forms.Appearance.Button; Appearance = new AppearanceObject(this); }

        public new AppearanceObject Appearance { get; }

        /// <summary>Botones del mismo grupo (distinto de 0): sólo uno queda oprimido.</summary>
        public int GroupIndex { get; set; }

        protected override void OnCheckedChanged(EventArgs e)
        {
            if (Checked && GroupIndex != 0 && Parent != null)
                foreach (var b in Parent.Controls.OfType<CheckButton>()) if (b != this && b.GroupIndex == GroupIndex) b.Checked = false;
            base.OnCheckedChanged(e);
        }
    }

    /// <summary>Editor de lapso de tiempo.</summary>
    public partial class TimeSpanEdit : ButtonEdit
    {
        public TimeSpan TimeSpan { get => EditValue is TimeSpan t ? t : TimeSpan.TryParse(Convert.ToString(EditValue), out var p) ? p : TimeSpan.Zero; set => EditValue = value; }
    }

    /// <summary>Etiqueta con liga.</summary>
    public partial class HyperlinkLabelControl : LabelControl { }

    /// <summary>Barra de avance.</summary>
    public partial class ProgressBarControl : BaseEdit
    {
        protected override Control CrearInterno() => new ProgressBar();
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemProgressBar();
        public new RepositoryItemProgressBar Properties => (RepositoryItemProgressBar)base.Properties;
        private ProgressBar Barra => (ProgressBar)Interno;

        public int Position { get => Barra.Value; set => EditValue = value; }

        protected override void PintarValor() { int v = EditValue == null ? 0 : Convert.ToInt32(EditValue); Barra.Value = Math.Max(Barra.Minimum, Math.Min(Barra.Maximum, v)); }
        public override void AplicarPropiedades() { Barra.Minimum = Properties.Minimum; Barra.Maximum = Properties.Maximum; }
        public void Increment(int paso) => Position += paso;
    }

    /// <summary>Barra de avance continua (marquesina).</summary>
    public partial class MarqueeProgressBarControl : BaseEdit
    {
        protected override Control CrearInterno() => new ProgressBar { Style = ProgressBarStyle.Marquee };
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemMarqueeProgressBar();
        public new RepositoryItemMarqueeProgressBar Properties => (RepositoryItemMarqueeProgressBar)base.Properties;

        public override void AplicarPropiedades() => ((ProgressBar)Interno).MarqueeAnimationSpeed = Properties.Stopped ? 0 : 100;
    }

    /// <summary>Línea separadora.</summary>
    public partial class SeparatorControl : Control, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>Dibuja una línea horizontal a media altura.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // This stub always draws a single horizontal line across the middle in a system color.
            // DevExpress's SeparatorControl can also draw the line vertically and lets you set its
            // color and padding.
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, Height / 2, Width, Height / 2);
        }
    }

    /// <summary>Botón con menú desplegable.</summary>
    public partial class DropDownButton : SimpleButton
    {
        /// <summary>
        /// DropDownControl and ActAsDropDown are only stored in this stub, so clicking the button
        /// never opens a popup. DevExpress opens the attached menu or popup control.
        /// </summary>
        public object DropDownControl { get; set; }
        public bool ActAsDropDown { get; set; }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>Ajustes del interruptor.</summary>
    public partial class RepositoryItemToggleSwitch : RepositoryItemCheckEdit
    {
        public string OnText { get; set; } = "On";
        public string OffText { get; set; } = "Off";
    }

    /// <summary>Ajustes de la barra de avance.</summary>
    public partial class RepositoryItemProgressBar : RepositoryItem
    {
        private int _min, _max = 100;
        public int Minimum { get => _min; set { _min = value; Cambio(); } }
        public int Maximum { get => _max; set { _max = value; Cambio(); } }
        public int Step { get; set; } = 10;
        /// <summary>
        /// This stub stores ShowTitle and ProgressViewStyle, but the native bar ignores them.
        /// DevExpress can draw the position as text on the bar and draw it as broken blocks.
        /// </summary>
        public bool ShowTitle { get; set; }
        public ProgressViewStyle ProgressViewStyle { get; set; }
    }

    /// <summary>Ajustes de la barra continua.</summary>
    public partial class RepositoryItemMarqueeProgressBar : RepositoryItemProgressBar
    {
        private bool _detenida;
        public bool Stopped { get => _detenida; set { _detenida = value; Cambio(); } }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum ProgressViewStyle { Solid = 0, Broken = 1 }

    /// <summary>Elementos de una lista con imágenes, guardados en la lista de Windows Forms.</summary>
    public partial class ImageListBoxItemCollection
    {
        private readonly ListBox.ObjectCollection _lista;
        public ImageListBoxItemCollection(ListBox.ObjectCollection lista) { _lista = lista; }

        public ImageListBoxItem this[int index] => (ImageListBoxItem)_lista[index];
        public int Count => _lista.Count;
        public int Add(ImageListBoxItem item) => _lista.Add(item);
    }
}

namespace DevExpress.XtraLayout
{
    /// <summary>El LayoutControl da estilo a los controles que coloca.</summary>
    public partial class LayoutControl : DevExpress.XtraEditors.IStyleController { }
}
