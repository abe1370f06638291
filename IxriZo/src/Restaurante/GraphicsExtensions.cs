/*
 * Extension methods on Graphics fill or outline a rectangle with rounded corners; both build the
 * path through RoundedPath and dispose it after drawing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace IxriZo.Restaurante
{
    internal static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics g, Brush b, Rectangle r, int radius)
        { using GraphicsPath p = RoundedPath(r, radius); g.FillPath(b, p); }

        public static void DrawRoundedRectangle(this Graphics g, Pen p, Rectangle r, int radius)
        { using GraphicsPath gp = RoundedPath(r, radius); g.DrawPath(p, gp); }

        /// <summary>
        /// Adds four quarter arcs clockwise from the top-left, each in a square of side rad*2 at a
        /// corner. For r=(0,0,100,40) and rad 8, the squares sit at (0,0), (84,0), (84,24) and
        /// (0,24), each 16 wide. CloseFigure joins the last arc back to the first, and the caller
        /// disposes the path.
        /// </summary>
        private static GraphicsPath RoundedPath(Rectangle r, int rad)
        {
            GraphicsPath p = new GraphicsPath();
            p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
