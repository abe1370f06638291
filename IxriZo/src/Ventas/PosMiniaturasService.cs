using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using IxriZo.Articulos;
using IxriZo.Configuracion;

namespace IxriZo.Ventas;

/// <summary>
/// Logos del punto de venta: el de IxriZo pintado por código y el personalizado
/// del negocio (guardado en la configuración como base64).
/// </summary>
public static class PosMiniaturasService
{
    private const string ClaveLogo = "POS_LOGO_PERSONALIZADO";

    /// <summary>Pinta el logo de IxriZo del tamaño pedido.</summary>
    public static Image CrearLogoIxriZo(int ancho, int alto)
    {
        var bmp = new Bitmap(Math.Max(1, ancho), Math.Max(1, alto));
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);
        using var fuente = new Font("Tahoma", Math.Max(6f, alto * 0.35f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var pincel = new SolidBrush(TemaTouch.Acento);
        using var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("IxriZo", fuente, pincel, new RectangleF(0, 0, bmp.Width, bmp.Height), formato);
        return bmp;
    }

    /// <summary>Los bytes del logo personalizado, o null si no hay uno.</summary>
    public static byte[]? CargarLogoPersonalizado()
    {
        var b64 = (new ConfigService().Get(ClaveLogo) ?? string.Empty).Trim();
        if (b64.Length == 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(b64);
            return bytes.Length == 0 ? null : bytes;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>El logo personalizado como imagen, o null si no hay uno.</summary>
    public static Image? LogoPersonalizadoAImagen() => ArticulosImagenesService.AImage(CargarLogoPersonalizado());

    /// <summary>Guarda el logo personalizado del POS.</summary>
    public static void GuardarLogoPersonalizado(byte[] bytes)
        => new ConfigService().Set(ClaveLogo, Convert.ToBase64String(bytes ?? Array.Empty<byte>()));
}
