// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
using System.Drawing;
using DevExpress.Drawing;

namespace DevExpress.XtraPrinting.Drawing
{
    /// <summary>Imagen de un control de informe.</summary>
    public partial class ImageSource
    {
        public ImageSource(DXImage image) { DXImage = image; }
        public DXImage DXImage { get; }
        public Image Image => DXImage?.Image;
    }

    public enum ImageViewMode { Clip, Zoom }
}
