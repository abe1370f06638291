// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Collections;
using System.ComponentModel;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True = 0, False = 1, Default = 2 }
    public enum HorzAlignment { Default = 0, Near = 1, Center = 2, Far = 3 }
    public enum VertAlignment { Default = 0, Top = 1, Center = 2, Bottom = 3 }
    public enum WordWrap { Default = 0, Wrap = 1, NoWrap = 2 }
    public enum Trimming { Default = 0, None = 1, Word = 3, EllipsisCharacter = 4, EllipsisWord = 5 }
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
    }

    /// <summary>Alineación, ajuste y recorte del texto.</summary>
    public partial class TextOptions
    {
        private HorzAlignment _h;
        private VertAlignment _v;

        /// <summary>Se llama al cambiar la alineación.</summary>
        internal Action Cambio;

        public HorzAlignment HAlignment { get => _h; set { _h = value; Cambio?.Invoke(); } }
        public VertAlignment VAlignment { get => _v; set { _v = value; Cambio?.Invoke(); } }
        public WordWrap WordWrap { get; set; }
        public Trimming Trimming { get; set; }
    }

    /// <summary>Apariencia (colores, letra, texto); si pertenece a un control, le pasa colores y letra.</summary>
    public partial class AppearanceObject
    {
        private Control _dueno;
        private Color _fore, _back, _border;
        private Font _font;
        private int _delta;

        public AppearanceObject() { TextOptions.Cambio = Alinear; }
        public AppearanceObject(Control dueno) : this() { _dueno = dueno; }

        /// <summary>Pasa esta apariencia (la ya puesta y la que se ponga) a un control.</summary>
        public void Enlazar(Control dueno)
        {
            _dueno = dueno;
            if (!_fore.IsEmpty) dueno.ForeColor = _fore;
            if (!_back.IsEmpty) dueno.BackColor = _back;
            if (_font != null) dueno.Font = _font;
            Alinear();
        }

        /// <summary>Lleva la alineación del texto a etiquetas, cajas y botones.</summary>
        private void Alinear()
        {
            var h = TextOptions.HAlignment;
            var v = TextOptions.VAlignment;
            if (_dueno is TextBox t && h != HorzAlignment.Default)
                t.TextAlign = h == HorzAlignment.Center ? HorizontalAlignment.Center : h == HorzAlignment.Far ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            else if ((_dueno is Label || _dueno is ButtonBase) && (h != HorzAlignment.Default || v != VertAlignment.Default))
            {
                int col = h == HorzAlignment.Center ? 1 : h == HorzAlignment.Far ? 2 : 0;
                int fila = v == VertAlignment.Center ? 1 : v == VertAlignment.Bottom ? 2 : v == VertAlignment.Top ? 0 : (_dueno is Label ? 0 : 1);
                var a = (ContentAlignment)(1 << (fila * 4 + col));
                if (_dueno is Label l) l.TextAlign = a; else ((ButtonBase)_dueno).TextAlign = a;
            }
        }

        public AppearanceOptions Options { get; } = new AppearanceOptions();
        public TextOptions TextOptions { get; } = new TextOptions();
        public Color ForeColor { get => _fore; set { _fore = value; Options.UseForeColor = true; if (_dueno != null) _dueno.ForeColor = value; } }
        public Color BackColor { get => _back; set { _back = value; Options.UseBackColor = true; if (_dueno != null) _dueno.BackColor = value; } }
        public Color BorderColor { get => _border; set { _border = value; Options.UseBorderColor = true; } }
        public Font Font
        {
            get => _font ?? _dueno?.Font ?? Control.DefaultFont;
            set { _font = value; Options.UseFont = true; if (_dueno != null && value != null) _dueno.Font = value; }
        }
        public FontStyle FontStyleDelta { get => Font.Style; set => Font = new Font(Font, value); }
        /// <summary>Puntos que se suman al tamaño de la letra.</summary>
        public int FontSizeDelta { get => _delta; set { var f = Font; Font = new Font(f.FontFamily, Math.Max(1f, f.Size - _delta + value), f.Style); _delta = value; } }
        public Image Image { get; set; }

        public Font GetFont() => Font;

        /// <summary>Escribe el texto en el área con la letra, el color y la alineación de esta apariencia.</summary>
        public void DrawString(DevExpress.Utils.Drawing.GraphicsCache cache, string texto, Rectangle area)
        {
            using var b = new SolidBrush(_fore.IsEmpty ? SystemColors.ControlText : _fore);
            using var f = new StringFormat
            {
                Alignment = TextOptions.HAlignment == HorzAlignment.Center ? StringAlignment.Center : TextOptions.HAlignment == HorzAlignment.Far ? StringAlignment.Far : StringAlignment.Near,
                LineAlignment = TextOptions.VAlignment == VertAlignment.Top ? StringAlignment.Near : TextOptions.VAlignment == VertAlignment.Bottom ? StringAlignment.Far : StringAlignment.Center,
            };
            if (TextOptions.WordWrap == WordWrap.NoWrap) f.FormatFlags |= StringFormatFlags.NoWrap;
            cache.Graphics.DrawString(texto, Font, b, area, f);
        }

        /// <summary>Rellena el área con el color de fondo.</summary>
        public void FillRectangle(DevExpress.Utils.Drawing.GraphicsCache cache, Rectangle area) => cache.FillRectangle(_back.IsEmpty ? SystemColors.Window : _back, area);

        public void Assign(AppearanceObject otra)
        {
            _fore = otra._fore; _back = otra._back; _border = otra._border; _font = otra._font;
        }
    }

    /// <summary>Muestra ayudas emergentes sobre un ToolTip de Windows Forms.</summary>
    public partial class ToolTipController : Component
    {
        private readonly ToolTip _tip = new ToolTip();

        /// <summary>El que muestra la propiedad ToolTip de los controles.</summary>
        public static ToolTipController DefaultController { get; } = new ToolTipController();

        public ToolTipController() { }
        public ToolTipController(IContainer contenedor) { contenedor?.Add(this); }



        public event ToolTipControllerGetActiveObjectInfoEventHandler GetActiveObjectInfo;

        /// <summary>Pone el texto de ayuda a un control y a los que contiene.</summary>
        public void SetToolTip(Control control, string texto)
        {
            _tip.SetToolTip(control, texto);
            foreach (Control c in control.Controls) SetToolTip(c, texto);
        }

        /// <summary>Muestra el texto en un punto de la pantalla.</summary>
        public void ShowHint(string texto, Point puntoPantalla) => ShowHint(texto, null, puntoPantalla);
        public void ShowHint(string texto, string titulo, Point puntoPantalla)
        {
            var f = Form.ActiveForm;
            if (f == null) return;
            _tip.ToolTipTitle = titulo ?? "";
            _tip.Show(texto, f, f.PointToClient(puntoPantalla), 5000);
        }
        public void HideHint() => _tip.Hide(Form.ActiveForm ?? new Form());
    }

    /// <summary>Argumentos de ratón con bandera de manejado.</summary>
    public partial class DXMouseEventArgs : MouseEventArgs
    {
        public DXMouseEventArgs(MouseButtons buttons, int clicks, int x, int y, int delta) : base(buttons, clicks, x, y, delta) { }

        public bool Handled { get; set; }

    }

    /// <summary>Lista de imágenes de un tamaño.</summary>
    public partial class ImageCollection : Component, ISupportInitialize
    {
        public ImageCollection() { }
        public ImageCollection(IContainer contenedor) { contenedor?.Add(this); }

        public List<Image> Images { get; } = new List<Image>();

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

        public static implicit operator PointF(PointFloat p) => new PointF(p.X, p.Y);
        public static implicit operator PointFloat(PointF p) => new PointFloat(p.X, p.Y);
    }

    /// <summary>Clases y ensamblados de confianza al leer datos guardados.</summary>
    public static partial class DeserializationSettings
    {
        public static HashSet<string> Confiables { get; } = new HashSet<string>();
        public static void RegisterTrustedClass(Type tipo) => Confiables.Add(tipo.FullName);
        public static void RegisterTrustedAssembly(string ensamblado) => Confiables.Add(ensamblado);
    }

    /// <summary>Ayuda que corresponde a un objeto bajo el ratón.</summary>
    public partial class ToolTipControlInfo
    {
        public ToolTipControlInfo(object obj, string text) { Object = obj; Text = text; }
        public ToolTipControlInfo(object obj, string text, string title) : this(obj, text) { Title = title; }
        public object Object { get; }
        public string Text { get; set; }
        public string Title { get; set; }
    }

    /// <summary>Control y posición por los que se pide la ayuda.</summary>
    public partial class ToolTipControllerGetActiveObjectInfoEventArgs : EventArgs
    {
        public ToolTipControllerGetActiveObjectInfoEventArgs(Control control, Point posicion) { SelectedControl = control; ControlMousePosition = posicion; }
        public Control SelectedControl { get; }
        public Point ControlMousePosition { get; }
        public ToolTipControlInfo Info { get; set; }
    }
    public delegate void ToolTipControllerGetActiveObjectInfoEventHandler(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e);

    /// <summary>Imagen de un control: mapa de bits o SVG; la imagen se pasa al dueño.</summary>
    public partial class ImageOptions
    {
        private readonly Action<Image> _aplicar;
        private Image _imagen;

        public ImageOptions() { }
        public ImageOptions(Action<Image> aplicar) { _aplicar = aplicar; }

        public Image Image { get => _imagen; set { _imagen = value; _aplicar?.Invoke(value); } }
        public DevExpress.Utils.Svg.SvgImage SvgImage { get; set; }
        public Size SvgImageSize { get; set; }
        public object Images { get; set; }
        public DevExpress.XtraEditors.ImageAlignToText ImageToTextAlignment { get; set; }
        public int ImageToTextIndent { get; set; }
    }
}
