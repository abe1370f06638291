using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using IxriZo.Configuracion;
using IxriZo.Properties;
using IxriZo.Ventas;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Logo tenue de fondo para las pantallas del sistema: el de IxriZo o el del
    /// negocio, apenas visible. Se dibuja con código, con la opacidad de
    /// <see cref="Alfa"/>.
    /// </summary>
    internal static class LogoDeFondo
    {
        /// <summary>Opacidad del logo de fondo.</summary>
        public const float Alfa = 0.25f;

        /// <summary>
        /// Logo de fondo de IxriZo, o null si no se pudo cargar.
        /// </summary>
        public static Image DeIxriZo()
        {
            // A missing or unreadable resource turns into null, so callers must handle a screen
            // with no logo.
            try { return Resources.LogoFondo; }
            catch { return null; }
        }

        /// <summary>El logo del negocio, o null si no tiene uno.</summary>
        public static Image DelNegocio()
        {
            // Any failure while building the business logo reads the same as having none.
            try { return PosMiniaturasService.LogoPersonalizadoAImagen(); }
            catch { return null; }
        }

        /// <summary>
        /// Segundos entre un logo y el siguiente en la miniatura de reposo: el valor
        /// de ART_MINIATURA_SEGUNDOS, topado a 30; 5 si no hay un valor válido.
        /// </summary>
        public static int Segundos()
        {
            try
            {
                // The setting is read on every call, so a change takes effect without restarting.
                var cs = new ConfigService();
                // Zero, negative or non-numeric values fall through to the default; for example
                // "90" gives 30.
                if (int.TryParse(cs.Get("ART_MINIATURA_SEGUNDOS"), out int s) && s >= 1)
                    return Math.Min(s, 30);
            }
            catch { /* siempre se puede mostrar */ }
            return 5;
        }

        /// <summary>
        /// Rectángulo del logo dentro de <paramref name="area"/>: el centro del
        /// área, manteniendo su proporción, con el lado mayor en
        /// <paramref name="fraccionLado"/> del menor lado del área.
        /// <see cref="Rectangle.Empty"/> si no cabe nada (área o logo vacíos).
        /// </summary>
        public static Rectangle Colocar(Rectangle area, Image logo, float fraccionLado = 0.55f)
        {
            // Guards both the area and the logo, so a zero-size image never reaches the divisions
            // below.
            if (area.Width <= 0 || area.Height <= 0 || logo.Width <= 0 || logo.Height <= 0)
                return Rectangle.Empty;

            float lorMax = Math.Min(area.Width, area.Height) * fraccionLado;
            // Fit by the tighter axis; for example an 800x400 area at 0.55 gives 220, and a
            // 200x100 logo scales by 1.1 to 220x121.
            float escala = Math.Min(lorMax / logo.Width, lorMax / logo.Height);
            int w = (int)(logo.Width * escala);
            int h = (int)(logo.Height * escala);
            // Truncation can collapse a very thin logo to zero pixels; that case also means
            // nothing to draw.
            if (w <= 0 || h <= 0) return Rectangle.Empty;

            return new Rectangle(
                area.X + ((area.Width - w) / 2),
                area.Y + ((area.Height - h) / 2),
                w, h);
        }

        /// <summary>
        /// Dibuja el logo al 25% de opacidad en <paramref name="destino"/>.
        /// </summary>
        public static void Dibujar(Graphics g, Rectangle destino, Image logo)
        {
            if (destino.Width <= 0 || destino.Height <= 0) return;
            using var ia = new ImageAttributes();
            // Matrix33 scales only the alpha channel, which leaves the colours untouched.
            ia.SetColorMatrix(new ColorMatrix { Matrix33 = Alfa });
            // The caller's interpolation mode is saved and put back, so other drawing on the same
            // Graphics is not affected.
            var modo = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(logo, destino, 0, 0, logo.Width, logo.Height,
                GraphicsUnit.Pixel, ia);
            g.InterpolationMode = modo;
        }
    }
}
