// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using DevExpress.Utils.Svg;

namespace DevExpress.Images
{
    /// <summary>Imágenes de la galería de DevExpress por ruta; aquí no viene ninguna, así que no encuentra nada.</summary>
    public partial class ImageResourceCache
    {
        public static ImageResourceCache Default { get; } = new ImageResourceCache();

        public SvgImage GetSvgImage(string ruta) => null;
    }
}
