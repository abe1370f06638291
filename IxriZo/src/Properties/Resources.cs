using DevExpress.Utils.Svg;

namespace IxriZo.Properties
{
    /// <summary>
    /// Recursos del programa (iconos e imágenes de las ventanas). Las imágenes originales no
    /// vienen en el repositorio: cada una es un marcador en blanco del tamaño que su nombre indica.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Icono => new Bitmap(32, 32);

        internal static Bitmap LogoFondo => new Bitmap(256, 256);

        internal static Bitmap fill_16x161 => new Bitmap(16, 16);

        internal static Bitmap fill_32x321 => new Bitmap(32, 32);

        internal static SvgImage actions_question1 => new SvgImage();

        internal static SvgImage close => new SvgImage();

        internal static SvgImage save => new SvgImage();
    }
}
