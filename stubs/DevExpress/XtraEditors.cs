// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.ComponentModel;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode { Default = 0, None = 1, Horizontal = 2, Vertical = 3 }

    /// <summary>Base de los controles con apariencia, ayuda emergente y estilo.</summary>
    public partial class BaseControl : Control
    {
        public BaseControl() { Appearance = new AppearanceObject(this); }

        public AppearanceObject Appearance { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        private string _ayuda;
        /// <summary>Texto de ayuda al pasar el ratón.</summary>
        public string ToolTip { get => _ayuda; set { _ayuda = value; ToolTipController.DefaultController.SetToolTip(this, value); } }
        public ToolTipController ToolTipController { get; set; }
        public BorderStyles BorderStyle { get; set; }
        public IStyleController StyleController { get; set; }
        public bool EnterMoveNextControl { get; set; }
        public bool AutoSizeInLayoutControl { get; set; }

        /// <summary>Tamaño que pide el contenido con la letra actual.</summary>
        public Size CalcBestSize() => new Size(Width, Font.Height + 8);
    }

    /// <summary>Editor con valor (EditValue) y propiedades (Properties); muestra un control nativo dentro.</summary>
    public partial class BaseEdit : BaseControl, ISupportInitialize
    {
        private object _valor;
        private bool _pintando, _capturando;

        public BaseEdit()
        {
            Properties = CrearPropiedades();
            Properties.OwnerEdit = this;
            Interno = CrearInterno();
            if (Interno != null)
            {
                Interno.Dock = DockStyle.Fill;
                Interno.KeyDown += (s, e) =>
                {
                    OnKeyDown(e);
                    if (!e.Handled && EnterMoveNextControl && e.KeyCode == Keys.Enter && Parent != null)
                    {
                        Parent.SelectNextControl(this, true, true, false, true);
                        e.Handled = e.SuppressKeyPress = true;
                    }
                };
                Interno.KeyUp += (s, e) => OnKeyUp(e);
                Interno.KeyPress += (s, e) => OnKeyPress(e);
                Interno.Click += (s, e) => OnClick(e);
                Interno.DoubleClick += (s, e) => OnDoubleClick(e);
                Interno.MouseDown += (s, e) => OnMouseDown(e);
                Interno.MouseUp += (s, e) => OnMouseUp(e);
                Interno.PreviewKeyDown += (s, e) => OnPreviewKeyDown(e);
                Controls.Add(Interno);
                Appearance.Enlazar(Interno);
                Properties.Appearance.Enlazar(Interno);
            }
            Size = new Size(100, 20);
        }

        /// <summary>Control nativo que muestra y captura el valor.</summary>
        protected Control Interno { get; }
        protected virtual RepositoryItem CrearPropiedades() => new RepositoryItem();
        protected virtual Control CrearInterno() => null;

        public RepositoryItem Properties { get; }
        public bool IsModified { get; set; }
        public string ErrorText { get; set; }
        public bool ReadOnly { get => Properties.ReadOnly; set => Properties.ReadOnly = value; }
        public new bool Focused => ContainsFocus;
        public override string Text { get => Interno != null ? Interno.Text : base.Text; set => EditValue = value; }

        public event ChangingEventHandler EditValueChanging;
        public event EventHandler EditValueChanged;
        public event EventHandler Modified;

        /// <summary>Valor del editor; al cambiar avisa antes (cancelable) y después.</summary>
        public virtual object EditValue
        {
            get => _valor;
            set
            {
                if (Equals(_valor, value)) { MostrarValor(); return; }
                var a = new ChangingEventArgs(_valor, value);
                EditValueChanging?.Invoke(this, a);
                if (a.Cancel) { MostrarValor(); return; }
                _valor = a.NewValue;
                MostrarValor();
                OnEditValueChanged();
            }
        }

        protected virtual void OnEditValueChanged()
        {
            Properties.RaiseEditValueChanged(this);
            EditValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Pone el valor que el usuario capturó en el control nativo.</summary>
        protected void ValorCapturado(object valor)
        {
            if (_pintando) return;
            IsModified = true;
            Modified?.Invoke(this, EventArgs.Empty);
            _capturando = true;
            try { EditValue = valor; } finally { _capturando = false; }
        }

        /// <summary>Texto para mostrar el valor, con el formato.</summary>
        public virtual string TextoDe(object valor) => (valor == null || valor is DBNull) ? "" : Properties.DisplayFormat.GetDisplayText(valor);

        private void MostrarValor()
        {
            if (_capturando) return;
            bool antes = _pintando;
            _pintando = true;
            try { PintarValor(); } finally { _pintando = antes; }
        }

        /// <summary>Lleva el valor actual al control nativo.</summary>
        protected virtual void PintarValor() { if (Interno != null) Interno.Text = TextoDe(_valor); }

        /// <summary>Aplica las propiedades sin tomar como captura lo que cambie en el control nativo.</summary>
        public void AplicarSinCapturar()
        {
            bool antes = _pintando;
            _pintando = true;
            try { AplicarPropiedades(); } finally { _pintando = antes; }
        }

        /// <summary>Aplica al control nativo las propiedades que cambiaron.</summary>
        public virtual void AplicarPropiedades() { if (Interno != null) Interno.Enabled = Enabled; }

        public new bool Focus() => Interno != null ? Interno.Focus() : base.Focus();

        /// <summary>El foco pasa al control nativo, donde se escribe.</summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Interno?.Focus(); }
        public virtual void SelectAll() { }
        public void Reset() => EditValue = null;
        public bool DoValidate() { var e = new CancelEventArgs(); OnValidating(e); if (!e.Cancel) OnValidated(EventArgs.Empty); return !e.Cancel; }
        public virtual void BeginInit() { }
        public virtual void EndInit() => AplicarSinCapturar();
        public void RefreshEditValue() => MostrarValor();
    }

    /// <summary>Caja de texto: el valor es el texto de un TextBox interno.</summary>
    public partial class TextEdit : BaseEdit
    {
        public TextEdit()
        {
            Interno.TextChanged += (s, e) => ValorCapturado(ValorDelInterno());
            if (MaskBox != null) MaskBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        }

        protected override Control CrearInterno() => new TextBox();
        protected override RepositoryItem CrearPropiedades() => new RepositoryItemTextEdit();
        /// <summary>Valor que el usuario dejó en el control nativo.</summary>
        protected virtual object ValorDelInterno() => Interno.Text;

        public new RepositoryItemTextEdit Properties => (RepositoryItemTextEdit)base.Properties;
        /// <summary>TextBox interno donde se escribe (null si el nativo es otro control).</summary>
        public TextBox MaskBox => Interno as TextBox;
        public int SelectionStart
        {
            get => Interno is TextBoxBase t ? t.SelectionStart : Interno is ComboBox c ? c.SelectionStart : 0;
            set { if (Interno is TextBoxBase t) t.SelectionStart = value; else if (Interno is ComboBox c) c.SelectionStart = value; }
        }
        public int SelectionLength
        {
            get => Interno is TextBoxBase t ? t.SelectionLength : Interno is ComboBox c ? c.SelectionLength : 0;
            set { if (Interno is TextBoxBase t) t.SelectionLength = value; else if (Interno is ComboBox c) c.SelectionLength = value; }
        }
        public string SelectedText
        {
            get => Interno is TextBoxBase t ? t.SelectedText : Interno is ComboBox c ? c.SelectedText : "";
            set { if (Interno is TextBoxBase t) t.SelectedText = value; else if (Interno is ComboBox c) c.SelectedText = value; }
        }
        public int MaxLength { get => Properties.MaxLength; set => Properties.MaxLength = value; }

        public override void SelectAll() => Select(0, Interno.Text.Length);
        public void Select(int inicio, int largo)
        {
            if (Interno is TextBoxBase t) t.Select(inicio, largo);
            else if (Interno is ComboBox c) c.Select(inicio, largo);
            else if (Interno is UpDownBase u) u.Select(inicio, largo);
        }
        public void ScrollToCaret() => MaskBox?.ScrollToCaret();

        public override void AplicarPropiedades()
        {
            var p = Properties;
            if (MaskBox == null) return;
            MaskBox.ReadOnly = p.ReadOnly;
            // This stub turns a MaxLength of zero into 32767, the WinForms TextBox default limit.
            // DevExpress reads zero as no length limit.
            MaskBox.MaxLength = p.MaxLength > 0 ? p.MaxLength : 32767;
            MaskBox.CharacterCasing = p.CharacterCasing;
            MaskBox.UseSystemPasswordChar = p.UseSystemPasswordChar;
            if (p.PasswordChar != '\0') MaskBox.PasswordChar = p.PasswordChar;
        }
    }

    /// <summary>Formulario base.</summary>
    public partial class XtraForm : Form
    {
        public XtraForm()
        {
            Appearance = new AppearanceObject(this);
            IconOptions = new ImageOptions(i => { if (i is Bitmap b) Icon = Icon.FromHandle(b.GetHicon()); });
        }

        /// <summary>Ícono de la ventana.</summary>
        public ImageOptions IconOptions { get; }

        public AppearanceObject Appearance { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();

        /// <summary>Puntos por pulgada de la pantalla (el Control.DeviceDpi de .NET 4.7, que Mono no trae).</summary>
        public new int DeviceDpi { get { try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); } catch { return 96; } } }

        /// <summary>Píxeles de diseño (96 ppp) a los ppp de la pantalla (el Control.LogicalToDeviceUnits de .NET 4.7, que Mono no trae).</summary>
        public new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceDpi / 96.0);
    }

    /// <summary>Control de usuario base.</summary>
    public partial class XtraUserControl : UserControl
    {
        public XtraUserControl() { Appearance = new AppearanceObject(this); }

        public AppearanceObject Appearance { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }

    /// <summary>Panel con borde al estilo DevExpress.</summary>
    public partial class PanelControl : Panel, ISupportInitialize
    {
        public PanelControl() { Appearance = new AppearanceObject(this); base.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle; }

        public AppearanceObject Appearance { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public new BorderStyles BorderStyle
        {
            get => base.BorderStyle == System.Windows.Forms.BorderStyle.None ? BorderStyles.NoBorder : BorderStyles.Default;
            set => base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle;
        }
        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>Marco con título.</summary>
    public partial class GroupControl : GroupBox, ISupportInitialize
    {
        public GroupControl() { Appearance = new AppearanceObject(this); AppearanceCaption = new AppearanceObject(); }

        public AppearanceObject Appearance { get; }
        public AppearanceObject AppearanceCaption { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public BorderStyles BorderStyle { get; set; }

        private string _titulo = "";
        private bool _conTitulo = true;

        /// <summary>Título del marco; no se dibuja si ShowCaption es false.</summary>
        public override string Text { get => _titulo; set { _titulo = value ?? ""; base.Text = _conTitulo ? _titulo : ""; } }
        public bool ShowCaption { get => _conTitulo; set { _conTitulo = value; Text = _titulo; } }
        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>Etiqueta.</summary>
    public partial class LabelControl : Label
    {
        private LabelAutoSizeMode _modo;

        public LabelControl() { Appearance = new AppearanceObject(this); AutoSize = true; ImageOptions = new ImageOptions(i => Image = i); }

        public ImageOptions ImageOptions { get; }
        public Size CalcBestSize() => GetPreferredSize(Size.Empty);

        public AppearanceObject Appearance { get; }
        public bool AllowHtmlString { get; set; }
        /// <summary>None: tamaño fijo; Horizontal: crece a lo ancho; Vertical: ancho fijo, el texto se parte.</summary>
        public LabelAutoSizeMode AutoSizeMode
        {
            get => _modo;
            set { _modo = value; AutoSize = value == LabelAutoSizeMode.Default || value == LabelAutoSizeMode.Horizontal; }
        }
        public bool LineVisible { get; set; }
        public LineLocation LineLocation { get; set; }
        public ImageAlignToText ImageAlignToText { get; set; }
        public int IndentBetweenImageAndText { get; set; }
        public IStyleController StyleController { get; set; }
        public ToolTipController ToolTipController { get; set; }
        private string _ayuda;
        /// <summary>Texto de ayuda al pasar el ratón.</summary>
        public string ToolTip { get => _ayuda; set { _ayuda = value; ToolTipController.DefaultController.SetToolTip(this, value); } }
    }

    /// <summary>Botón.</summary>
    public partial class SimpleButton : Button
    {
        public SimpleButton() { Appearance = new AppearanceObject(this); ImageOptions = new ImageOptions(i => Image = i); }

        public ImageOptions ImageOptions { get; }
        public bool AutoWidthInLayoutControl { get; set; }

        public AppearanceObject Appearance { get; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public bool AllowFocus { get; set; } = true;
        public DefaultBoolean AllowHtmlDraw { get; set; }
        public IStyleController StyleController { get; set; }
        private string _ayuda;
        /// <summary>Texto de ayuda al pasar el ratón.</summary>
        public string ToolTip { get => _ayuda; set { _ayuda = value; ToolTipController.DefaultController.SetToolTip(this, value); } }
        public ToolTipController ToolTipController { get; set; }
    }

    public enum FindMode { Default = 0, Always = 1 }

    public enum FormatConditionValueType { Automatic = 0, Number = 1, Percent = 2 }

    /// <summary>Escala de dos colores de una regla de formato (se guarda, no se dibuja).</summary>
    public partial class FormatConditionRule2ColorScale
    {
        public FormatConditionValueType MinimumType { get; set; }
        public decimal Minimum { get; set; }
        public FormatConditionValueType MaximumType { get; set; }
        public decimal Maximum { get; set; }
        public Color MinimumColor { get; set; }
        public Color MaximumColor { get; set; }
    }

    public enum RadioItemHorzAlignment { Near = 0, Center = 1, Far = 2 }
    public enum ImageLocation { Default = 0, TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    /// <summary>Ajustes de toda la aplicación.</summary>
    public static partial class WindowsFormsSettings
    {
        public static Font DefaultFont { get; set; } = Control.DefaultFont;
        public static UserLookAndFeel DefaultLookAndFeel => UserLookAndFeel.Default;
    }
}
