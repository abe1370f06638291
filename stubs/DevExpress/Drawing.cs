// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Drawing
{
    [Flags]
    public enum DXFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }
    public enum DXGraphicsUnit { World = 0, Display = 1, Pixel = 2, Point = 3, Inch = 4, Document = 5, Millimeter = 6 }

    /// <summary>Letra de los reportes: familia, tamaño y estilo.</summary>
    public partial class DXFont
    {
        public DXFont(string familyName, float size) : this(familyName, size, DXFontStyle.Regular) { }
        public DXFont(string familyName, float size, DXFontStyle style) : this(familyName, size, style, DXGraphicsUnit.Point) { }
        public DXFont(string familyName, float size, DXFontStyle style, DXGraphicsUnit unit) { Name = familyName; Size = size; Style = style; Unit = unit; }
        public DXFont(DXFont prototype, DXFontStyle style) : this(prototype.Name, prototype.Size, style, prototype.Unit) { }

        public string Name { get; }
        public float Size { get; }
        public DXFontStyle Style { get; }
        public DXGraphicsUnit Unit { get; }
        public bool Bold => (Style & DXFontStyle.Bold) != 0;
        public bool Italic => (Style & DXFontStyle.Italic) != 0;

        public static implicit operator DXFont(Font f) => f == null ? null : new DXFont(f.Name, f.Size, (DXFontStyle)(int)f.Style, (DXGraphicsUnit)(int)f.Unit);
        public static implicit operator Font(DXFont f) => f == null ? null : new Font(f.Name, f.Size, (FontStyle)(int)f.Style, (GraphicsUnit)(int)f.Unit);
    }

    /// <summary>Márgenes de página.</summary>
    public partial class DXMargins
    {
        public DXMargins() { }
        public DXMargins(float left, float right, float top, float bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }

        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }

        public static implicit operator DXMargins(System.Drawing.Printing.Margins m) => m == null ? null : new DXMargins(m.Left, m.Right, m.Top, m.Bottom);
    }

    /// <summary>Imagen de los reportes sobre una imagen de System.Drawing.</summary>
    public partial class DXImage
    {
        public DXImage(Image imagen) { Image = imagen; }

        public Image Image { get; }
        public int Width => Image?.Width ?? 0;
        public int Height => Image?.Height ?? 0;

        public static implicit operator DXImage(Image imagen) => imagen == null ? null : new DXImage(imagen);
        public static implicit operator Image(DXImage imagen) => imagen?.Image;
    }

    /// <summary>Formato para guardar una imagen.</summary>
    public partial class DXImageFormat
    {
        private DXImageFormat(System.Drawing.Imaging.ImageFormat formato) { Formato = formato; }
        public System.Drawing.Imaging.ImageFormat Formato { get; }
        public static DXImageFormat Png { get; } = new DXImageFormat(System.Drawing.Imaging.ImageFormat.Png);
        public static DXImageFormat Jpeg { get; } = new DXImageFormat(System.Drawing.Imaging.ImageFormat.Jpeg);

        public static implicit operator System.Drawing.Imaging.ImageFormat(DXImageFormat f) => f?.Formato;
    }
}

namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind { Custom = 0, Letter = 1, Legal = 5, Statement = 6, A4 = 9, A5 = 11 }
}
