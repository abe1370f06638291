// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
using System.Collections;
using System.ComponentModel;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True = 0, False = 1, Default = 2 }
    public enum HorzAlignment { Default = 0, Near = 1, Center = 2, Far = 3 }
    public enum VertAlignment { Default = 0, Top = 1, Center = 2, Bottom = 3 }
    public enum WordWrap { Default = 0, Wrap = 1, NoWrap = 2 }
    public enum Trimming { Default = 0, None = 1, Character = 2, Word = 3, EllipsisCharacter = 4, EllipsisWord = 5, EllipsisPath = 6 }
    public enum FormatType { None = 0, Numeric = 1, DateTime = 2, Custom = 3 }

    /// <summary>Formato de despliegue: tipo y cadena de formato.</summary>
    public partial class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = "";
        public IFormatProvider Format { get; set; }

        /// <summary>Aplica el formato al valor; sin formato devuelve su texto.</summary>
        public virtual string GetDisplayText(object val)
        {
            if (val == null || val is DBNull) return "";
            if (FormatType != FormatType.None && FormatString.Length > 0 && val is IFormattable f)
                return FormatString.Contains("{") ? string.Format(Format, FormatString, val) : f.ToString(FormatString, Format);
            return Convert.ToString(val);
        }
    }

    /// <summary>Qué propiedades de la apariencia se usan.</summary>
    public partial class AppearanceOptions
    {
        public bool UseFont { get; set; }
        public bool UseForeColor { get; set; }
        public bool UseBackColor { get; set; }
        public bool UseTextOptions { get; set; }
        public bool UseBorderColor { get; set; }
        public bool UseImage { get; set; }
    }

    /// <summary>Alineación, ajuste y recorte del texto.</summary>
    public partial class TextOptions
    {
        public HorzAlignment HAlignment { get; set; }
        public VertAlignment VAlignment { get; set; }
        public WordWrap WordWrap { get; set; }
        public Trimming Trimming { get; set; }
    }

    /// <summary>Apariencia (colores, letra, texto); si pertenece a un control, le pasa colores y letra.</summary>
    public partial class AppearanceObject
    {
        private readonly Control _dueno;
        private Color _fore, _back, _border;
        private Font _font;

        public AppearanceObject() { }
        public AppearanceObject(Control dueno) { _dueno = dueno; }

        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; } = new TextOptions();
        public Color ForeColor { get => _fore; set { _fore = value; Options.UseForeColor = true; if (_dueno != null) _dueno.ForeColor = value; } }
        public Color BackColor { get => _back; set { _back = value; Options.UseBackColor = true; if (_dueno != null) _dueno.BackColor = value; } }
        public Color BackColor2 { get; set; }
        public Color BorderColor { get => _border; set { _border = value; Options.UseBorderColor = true; } }
        public Font Font
        {
            get => _font ?? _dueno?.Font ?? Control.DefaultFont;
            set { _font = value; Options.UseFont = true; if (_dueno != null && value != null) _dueno.Font = value; }
        }
        public FontStyle FontStyleDelta { get => Font.Style; set => Font = new Font(Font, value); }
        public int FontSizeDelta { get; set; }
        public Image Image { get; set; }
        public System.Drawing.Drawing2D.LinearGradientMode GradientMode { get; set; }

        public void Assign(AppearanceObject otra)
        {
            _fore = otra._fore; _back = otra._back; _border = otra._border; _font = otra._font;
        }
    }

    /// <summary>Una línea de texto de la ayuda emergente.</summary>
    public partial class ToolTipItem
    {
        public string Text { get; set; }
    }

    /// <summary>Título de la ayuda emergente.</summary>
    public partial class ToolTipTitleItem : ToolTipItem { }

    /// <summary>Ayuda emergente con título y líneas.</summary>
    public partial class SuperToolTip
    {
        public List<ToolTipItem> Items { get; } = new List<ToolTipItem>();

        /// <summary>Texto de todas las líneas, una por renglón.</summary>
        public override string ToString() => string.Join(Environment.NewLine, Items.Select(i => i.Text));
    }

    /// <summary>Muestra ayudas emergentes sobre un ToolTip de Windows Forms.</summary>
    public partial class ToolTipController : Component
    {
        private readonly ToolTip _tip = new ToolTip();

        public ToolTipController() { }
        public ToolTipController(IContainer contenedor) { contenedor?.Add(this); }

        public int InitialDelay { get => _tip.InitialDelay; set => _tip.InitialDelay = value; }
        public int AutoPopDelay { get => _tip.AutoPopDelay; set => _tip.AutoPopDelay = value; }

        public void SetToolTip(Control control, string texto) => _tip.SetToolTip(control, texto);
        public void SetSuperTip(Control control, SuperToolTip tip) => _tip.SetToolTip(control, tip?.ToString());
        public void HideHint() => _tip.Hide(Form.ActiveForm ?? new Form());
    }

    /// <summary>Argumentos de ratón con bandera de manejado.</summary>
    public partial class DXMouseEventArgs : MouseEventArgs
    {
        public DXMouseEventArgs(MouseButtons buttons, int clicks, int x, int y, int delta) : base(buttons, clicks, x, y, delta) { }

        public bool Handled { get; set; }

        /// <summary>Devuelve los mismos argumentos si ya son DXMouseEventArgs, o una copia.</summary>
        public static DXMouseEventArgs GetMouseArgs(MouseEventArgs e) =>
            e as DXMouseEventArgs ?? new DXMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta);
    }

    /// <summary>Lista de imágenes de un tamaño.</summary>
    public partial class ImageCollection : Component, ISupportInitialize
    {
        public ImageCollection() { }
        public ImageCollection(IContainer contenedor) { contenedor?.Add(this); }

        public List<Image> Images { get; } = new List<Image>();
        public Size ImageSize { get; set; } = new Size(16, 16);
        public object ImageStream { get; set; }

        public void AddImage(Image imagen) => Images.Add(imagen);
        public void BeginInit() { }
        public void EndInit() { }
    }

    public enum Locations { Default = 0, Top = 1, Bottom = 2, Left = 3, Right = 4 }
    public enum EditorShowMode { Default = 0, MouseDown = 1, MouseUp = 2, Click = 3, MouseDownFocused = 4, DoubleClick = 5 }

    /// <summary>Punto con coordenadas de punto flotante.</summary>
    public partial struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    /// <summary>Clases y ensamblados de confianza al leer datos guardados.</summary>
    public static partial class DeserializationSettings
    {
        public static HashSet<string> Confiables { get; } = new HashSet<string>();
        public static void RegisterTrustedClass(Type tipo) => Confiables.Add(tipo.FullName);
        public static void RegisterTrustedAssembly(string ensamblado) => Confiables.Add(ensamblado);
    }
}
