/*
 * Supplies the company logo to reports and prepares logo images for printing. Logo bytes come from
 * configuration: a base64 value is tried first, then one or more file path keys. Those bytes are
 * decoded into a new bitmap and assigned to a picture box, which is found by name through a
 * recursive search of the report's bands. Separate helpers scale an image into a box at 203 dpi
 * and run the chosen pixel treatment over its raw ARGB buffer. Any entry point called without a
 * config service creates and loads its own, and most failures are logged at debug level and
 * returned as null, empty or default results.
 */
using System;
using System.IO;
using DevExpress.XtraPrinting.Drawing;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Logo de Configuraci\u00f3n de la empresa para aplicarlo a un reporte. El dato se guarda como
    /// base64 en la clave TICKET_LOGO, junto con la ruta original en TICKET_LOGO_PATH.
    /// Por compatibilidad cae a la ruta RPT_LOGO_PATH de reportes configurada en instalaciones
    /// anteriores.
    /// </summary>
    public static class LogoEmpresa
    {
        /// <summary>
        /// Leer checks the base64 key first; the path keys are read only when it is blank or does
        /// not decode.
        /// </summary>
        public const string ClaveBase64 = "TICKET_LOGO";
        public const string ClaveRutaTicket = "TICKET_LOGO_PATH";

        /// <summary>Ruta de logo de reportes definida en instalaciones anteriores.</summary>
        public const string ClaveRuta = "RPT_LOGO_PATH";

        // Logo del pie (reportes): mismo modelo que el principal, pie independiente.
        public const string ClavePieBase64 = "TICKET_LOGO_PIE";
        public const string ClavePieRuta = "TICKET_LOGO_PIE_PATH";

        /// <summary>
        /// Raw strings under these keys go to AjusteImagen.Leer, one trio for the main logo and one
        /// for the footer logo.
        /// </summary>
        public const string ClaveLogoTratamiento = "TICKET_LOGO_TRATAMIENTO";
        public const string ClaveLogoNivel = "TICKET_LOGO_NIVEL";
        public const string ClaveLogoAltoMm = "TICKET_LOGO_ALTO_MM";
        public const string ClavePieTratamiento = "TICKET_LOGO_PIE_TRATAMIENTO";
        public const string ClavePieNivel = "TICKET_LOGO_PIE_NIVEL";
        public const string ClavePieAltoMm = "TICKET_LOGO_PIE_ALTO_MM";

        // ------- Tratamiento de imagen -------
        public static AjusteImagen AjusteLogo(SystemConfigService cfg = null)
            => LeerAjuste(cfg, ClaveLogoTratamiento, ClaveLogoNivel, ClaveLogoAltoMm);

        /// <summary>
        /// Reads the footer trio and returns AjusteImagen.Omision on any error, the same as
        /// AjusteLogo.
        /// </summary>
        public static AjusteImagen AjustePie(SystemConfigService cfg = null)
            => LeerAjuste(cfg, ClavePieTratamiento, ClavePieNivel, ClavePieAltoMm);

        private static AjusteImagen LeerAjuste(SystemConfigService cfg, string claveTratamiento,
                                               string claveNivel, string claveAlto)
        {
            try
            {
                // Without a caller-supplied service, a new one is built and loaded on each call,
                // so repeated calls reload the configuration.
                var c = cfg ?? CargarConfig();
                // Get may return null for an unset key; the parsing of the three values is left
                // entirely to AjusteImagen.Leer.
                return AjusteImagen.Leer(c.Get(claveTratamiento), c.Get(claveNivel), c.Get(claveAlto));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LogoEmpresa] ajuste de imagen: " + ex.Message);
                // Any failure, including one while loading the configuration, falls back to the
                // default adjustment so printing can continue.
                return AjusteImagen.Omision;
            }
        }

        /// <summary>Vista previa del tratamiento: la imagen a 203 dpi tal como se imprimir\u00e1.</summary>
        public static System.Drawing.Bitmap PrepararImagen(
            byte[] datos, AjusteImagen ajuste, float anchoCajaCentesimas, float altoCajaCentesimas)
        {
            // Null or empty input returns null without logging; unreadable bytes are logged below
            // and also return null.
            if (datos == null || datos.Length == 0) return null;
            try
            {
                // GDI+ needs the stream open for as long as the decoded image is used, which is
                // why both stay alive until the overload below has produced its own bitmap.
                using var ms = new System.IO.MemoryStream(datos);
                using var img = System.Drawing.Image.FromStream(ms);
                return PrepararImagen(img, ajuste, anchoCajaCentesimas, altoCajaCentesimas);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LogoEmpresa] imagen ilegible: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Imagen lista para imprimir: escalada contain a 203 dpi y pasada por el tratamiento
        /// elegido. Con Omisi\u00f3n devuelve una copia intacta de la imagen.
        /// </summary>
        public static System.Drawing.Bitmap PrepararImagen(
            System.Drawing.Image origen, AjusteImagen ajuste,
            float anchoCajaCentesimas, float altoCajaCentesimas)
        {
            if (origen == null) return null;
            try
            {
                // The Original treatment ignores the box size and the 203 dpi target, and it sets
                // no resolution; it returns a same-size 32bpp copy with no pixel processing.
                if (ajuste.Tratamiento == TratamientoImagen.Original)
                {
                    // Comportamiento original: intacta, al tama\u00f1o de la caja en el reporte.
                    var intacta = new System.Drawing.Bitmap(
                        origen.Width, origen.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var gi = System.Drawing.Graphics.FromImage(intacta))
                        gi.DrawImage(origen, 0, 0, origen.Width, origen.Height);
                    return intacta;
                }

                // ImagenTermica.TamanoDestino turns the box size and 203 dpi into the output size
                // in pixels.
                var (ancho, alto) = ImagenTermica.TamanoDestino(
                    origen.Width, origen.Height, anchoCajaCentesimas, altoCajaCentesimas, 203);

                var bmp = new System.Drawing.Bitmap(ancho, alto,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // Setting 203 dpi ties the bitmap's pixel count to its physical size, so the
                // printed logo matches the box.
                bmp.SetResolution(203f, 203f);

                using (var g = System.Drawing.Graphics.FromImage(bmp))
                using (var attr = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Starting from transparent keeps any area the drawn image does not cover
                    // transparent.
                    g.Clear(System.Drawing.Color.Transparent);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // SourceCopy writes the source pixels, alpha included, directly instead of
                    // blending them over the cleared background.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    // TileFlipXY mirrors the image at its edges for bicubic sampling, which avoids
                    // a faded border along the outermost pixels.
                    attr.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(origen, new System.Drawing.Rectangle(0, 0, ancho, alto),
                        0, 0, origen.Width, origen.Height, System.Drawing.GraphicsUnit.Pixel, attr);
                }

                var rect = new System.Drawing.Rectangle(0, 0, ancho, alto);
                // Locking as Format32bppArgb gives 4 bytes per pixel, stored in blue, green, red,
                // alpha order in memory.
                var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // With a non-positive stride (a bottom-up layout), the treatment is skipped
                    // and the bitmap is returned scaled but untreated.
                    if (data.Stride > 0)
                    {
                        // Stride already includes any row padding; for example, a stride of 1200
                        // bytes (a 300-pixel-wide row) and a height of 100 give a 120000-byte
                        // copy.
                        int largo = data.Stride * alto;
                        var buffer = new byte[largo];
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, largo);
                        ImagenTermica.Aplicar(buffer, ancho, alto, data.Stride,
                            ajuste.Tratamiento, ajuste.Nivel);
                        // The buffer is written back into the locked bits, so changes that Aplicar
                        // makes to it reach the bitmap before UnlockBits.
                        System.Runtime.InteropServices.Marshal.Copy(buffer, 0, data.Scan0, largo);
                    }
                }
                finally { bmp.UnlockBits(data); }
                return bmp;
            }
            catch (Exception ex)
            {
                // An exception after the bitmap is created returns null rather than a partly
                // processed image.
                AppLogger.Debug("[LogoEmpresa] preparar imagen: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Bytes de la imagen ya tratada (PNG).
        /// Omisi\u00f3n devuelve los bytes intactos.
        /// </summary>
        public static byte[] PrepararBytes(byte[] datos, AjusteImagen ajuste, float anchoCajaCentesimas)
        {
            // The Original treatment, like empty input, returns the input bytes unchanged, and
            // null becomes an empty array; this avoids re-encoding an image that needs no
            // processing.
            if (datos == null || datos.Length == 0 || ajuste.Tratamiento == TratamientoImagen.Original)
                return datos ?? Array.Empty<byte>();
            // A fixed box height of 1100 is used in place of a caller value, so only the width
            // comes from the caller.
            using var bmp = PrepararImagen(datos, ajuste, anchoCajaCentesimas, 1100);
            // If the image cannot be decoded or treated, the caller still gets the original bytes.
            if (bmp == null) return datos;
            try
            {
                using var ms = new System.IO.MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LogoEmpresa] PNG del logo: " + ex.Message);
                return datos;
            }
        }

        /// <summary>Logo del pie: base64 \u2192 ruta. Vac\u00edo si no hay configurado.</summary>
        public static byte[] ObtenerBytesPie(SystemConfigService cfg = null)
            => Leer(cfg, ClavePieBase64, ClavePieRuta);

        /// <summary>
        /// The main logo tries the ticket path before the older report path key; the footer logo
        /// has only its own path key.
        /// </summary>
        public static byte[] ObtenerBytes(SystemConfigService cfg = null)
            => Leer(cfg, ClaveBase64, ClaveRutaTicket, ClaveRuta);

        private static byte[] Leer(SystemConfigService cfg, string claveBase64, params string[] clavesRuta)
        {
            try
            {
                var c = cfg ?? CargarConfig();
                // A null service means there is no configuration to read, so the result is an
                // empty logo.
                if (c == null) return Array.Empty<byte>();
                string b64 = c.Get(claveBase64) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(b64))
                {
                    // An invalid base64 value is logged and ignored, and lookup continues with the
                    // paths.
                    try { return Convert.FromBase64String(b64); }
                    catch (FormatException) { AppLogger.Debug($"[LogoEmpresa] {claveBase64} no es base64 válido; se usa la ruta."); }
                }
                foreach (var clave in clavesRuta)
                {
                    string path = (c.Get(clave) ?? string.Empty).Trim();
                    // The paths are tried in the order given; a blank path or a missing file moves
                    // on to the next key, and the first file that exists wins.
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        return File.ReadAllBytes(path);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[LogoEmpresa] " + ex.Message); }
            // Callers get an empty array, never null, whenever no source yields bytes or reading
            // throws.
            return Array.Empty<byte>();
        }

        /// <summary>Imagen lista para asignar a un PictureBox de reporte: siempre un Bitmap propio
        /// del consumidor (no se comparte con la config). Null si no hay logo configurado.</summary>
        public static System.Drawing.Image ObtenerImagen(SystemConfigService cfg = null)
        {
            // An empty byte array means no logo is configured, so the result is null with nothing
            // logged.
            var bytes = ObtenerBytes(cfg);
            if (bytes.Length == 0) return null;
            try
            {
                using var ms = new MemoryStream(bytes);
                using var src = System.Drawing.Image.FromStream(ms);
                // Drawing into a new 32bpp bitmap makes the result independent of the stream and
                // the decoded image that are disposed here; the caller owns it and must dispose
                // it.
                var copia = new System.Drawing.Bitmap(src.Width, src.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var g = System.Drawing.Graphics.FromImage(copia);
                g.DrawImage(src, 0, 0, src.Width, src.Height);
                return copia;
            }
            catch (Exception ex) { AppLogger.Debug("[LogoEmpresa] imagen ilegible: " + ex.Message); return null; }
        }

        /// <summary>Asigna el logo al PictureBox del reporte si est\u00e1 configurado; si no hay,
        /// no toca nada (se queda el valor de dise\u00f1o).</summary>
        public static void AplicarA(DevExpress.XtraReports.UI.XtraReport report, string nombreControl,
                                    SystemConfigService cfg = null)
        {
            // A missing report or control name is ignored silently.
            if (report == null || string.IsNullOrWhiteSpace(nombreControl)) return;
            try
            {
                var pb = BuscarControl<DevExpress.XtraReports.UI.XRPictureBox>(report, nombreControl);
                if (pb == null) return;
                var img = ObtenerImagen(cfg);
                // When no logo is configured, or its bytes cannot be decoded, the image set in the
                // designer is left untouched.
                if (img == null) return;
                pb.ImageSource = new ImageSource((DevExpress.Drawing.DXImage)img);
            }
            catch (Exception ex) { AppLogger.Debug("[LogoEmpresa.AplicarA] " + ex.Message); }
        }

        /// <summary>
        /// Every call returns a new service that has already been loaded; nothing is cached between
        /// calls.
        /// </summary>
        private static SystemConfigService CargarConfig()
        {
            var c = new SystemConfigService();
            c.Load();
            return c;
        }

        /// <summary>
        /// Bands are searched in order, and the first matching control found is returned.
        /// </summary>
        private static T BuscarControl<T>(DevExpress.XtraReports.UI.XtraReport report, string nombre)
            where T : DevExpress.XtraReports.UI.XRControl
        {
            foreach (DevExpress.XtraReports.UI.Band banda in report.Bands)
            {
                var hit = BuscarEn<T>(banda, nombre);
                if (hit != null) return hit;
            }
            return null;
        }

        private static T BuscarEn<T>(DevExpress.XtraReports.UI.XRControl contenedor, string nombre)
            where T : DevExpress.XtraReports.UI.XRControl
        {
            foreach (DevExpress.XtraReports.UI.XRControl hijo in contenedor.Controls)
            {
                // Names match case-insensitively, and the control must also be of type T; a
                // control with the right name but a different type is skipped, though its children
                // are still searched.
                if (hijo is T t && string.Equals(hijo.Name, nombre, StringComparison.OrdinalIgnoreCase))
                    return t;
                // The search is depth-first, so a match nested inside an earlier sibling's
                // children wins over a later sibling.
                var anidado = BuscarEn<T>(hijo, nombre);
                if (anidado != null) return anidado;
            }
            return null;
        }
    }
}
