// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.IO;

namespace DevExpress.Utils.Svg
{
    /// <summary>Imagen SVG: guarda sus bytes, no la dibuja.</summary>
    public partial class SvgImage
    {
        public SvgImage() { }
        public SvgImage(Stream st) { using var ms = new MemoryStream(); st.CopyTo(ms); Bytes = ms.ToArray(); }

        public byte[] Bytes { get; private set; } = new byte[0];
        public double Width { get; set; }
        public double Height { get; set; }

        public static SvgImage FromStream(Stream st) => new SvgImage(st);
        public static SvgImage FromFile(string ruta) { using var st = File.OpenRead(ruta); return new SvgImage(st); }
        public static implicit operator SvgImage(byte[] datos) => datos == null ? null : new SvgImage(new MemoryStream(datos));
    }
}
