using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using IxriZo.Core.Etiquetas;

namespace IxriZo.Etiquetas;

/// <summary>
/// Dibuja con GDI (<see cref="EtiquetaRenderer"/>) el texto y las imágenes de un elemento, a la
/// resolución de la etiquetadora, para mandarlos como gráfico.
/// </summary>
internal sealed class EtiquetaRasterizadorGdi : IEtiquetaRasterizador
{
    public EtiquetaGrises? Rasterizar(EtiquetaElemento el, EtiquetaDatos d, int dpi)
    {
        dpi = EtiquetaComandos.DpiValido(dpi);
        int w = Math.Max(1, EtiquetaComandos.Puntos(el.AnchoMm, dpi));
        int h = Math.Max(1, EtiquetaComandos.Puntos(el.AltoMm, dpi));
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        bmp.SetResolution(dpi, dpi);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Millimeter;
            // Sin suavizado: la etiquetadora solo imprime blanco o negro.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            EtiquetaRenderer.DibujarElemento(g, el, d, new RectangleF(0f, 0f, el.AnchoMm, el.AltoMm));
        }

        var datos = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var fila = new byte[datos.Stride];
        var luz = new byte[w * h];
        try
        {
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(datos.Scan0 + y * datos.Stride, fila, 0, datos.Stride);
                // BGR: el gris con los pesos de la luminancia.
                for (int x = 0; x < w; x++)
                    luz[y * w + x] = (byte)((fila[x * 3] * 114 + fila[x * 3 + 1] * 587 + fila[x * 3 + 2] * 299) / 1000);
            }
        }
        finally
        {
            bmp.UnlockBits(datos);
        }
        return new EtiquetaGrises(w, h, luz);
    }
}
