// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Utils.Drawing
{
    /// <summary>Graphics de un dibujo a mano, con ayudas para texto.</summary>
    public partial class GraphicsCache
    {
        public GraphicsCache(Graphics g) { Graphics = g; }
        public GraphicsCache(PaintEventArgs e) : this(e.Graphics) { }

        public Graphics Graphics { get; }

        public void DrawString(string texto, Font letra, Brush brocha, Rectangle area, StringFormat formato) => Graphics.DrawString(texto, letra, brocha, area, formato);
        public void DrawString(string texto, Font letra, Brush brocha, Rectangle area) => Graphics.DrawString(texto, letra, brocha, area);
        public void FillRectangle(Brush brocha, Rectangle area) => Graphics.FillRectangle(brocha, area);
        public void FillRectangle(Color color, Rectangle area) { using var b = new SolidBrush(color); Graphics.FillRectangle(b, area); }
    }
}
