using System.Drawing;
using System.Drawing.Text;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Impresion;
using Image = System.Drawing.Image;

namespace IxriZo.Reportes;

internal static class EstiloImpreso
{
    /// <summary>
    /// Fonts already warned about, compared without case, so each missing font is logged once per
    /// process.
    /// </summary>
    private static readonly HashSet<string> _avisadas = new(StringComparer.OrdinalIgnoreCase);

    private static string[]? _instaladas;
    public static Color ColorMarcaAgua => Color.Silver;

    public static Color Tenue => Color.DimGray;
    public static Color FondoSuave => Helpers.ColorSemantico.Suave(Helpers.ColorSemantico.Neutro).Fondo;
    public static Color Raya => Color.Gainsboro;
    public static IReadOnlyList<string> FamiliasInstaladas()
    {
        // The installed list is read once and cached. Fonts installed later are not seen until
        // restart, and if reading fails the empty list is cached too.
        if (_instaladas != null) return _instaladas;
        try
        {
            using var fonts = new InstalledFontCollection();
            _instaladas = fonts.Families.Select(f => f.Name)
                               .Where(n => !string.IsNullOrWhiteSpace(n))
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                               .ToArray();
        }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] familias: " + ex.Message); _instaladas = Array.Empty<string>(); }
        return _instaladas;
    }
    public static string Familia(ReporteConfig cfg, string porOmision = "Segoe UI")
    {
        // faltante means the configured font is not installed, so fam holds the fallback.
        string fam = FuenteImpresa.Resolver(cfg.Fuente, FamiliasInstaladas(), porOmision, out bool faltante);
        if (faltante)
        {
            // Sólo aviso el primero (en vez de uno por cada encabezado del documento).
            bool nuevo;
            // The lock is needed because documents can be built on several threads; Add returns
            // false for a font already warned about.
            lock (_avisadas) nuevo = _avisadas.Add(cfg.Fuente.Trim());
            if (nuevo) AppLogger.Warn($"[EstiloImpreso] La letra «{cfg.Fuente.Trim()}» capturada en Encabezados " +
                                      $"Reportes no está instalada en esta computadora; los documentos salen con «{fam}».");
        }
        return fam;
    }
    /// <summary>
    /// Cache of Font objects by family, size and style. They are shared and never disposed, so
    /// callers must not dispose what Fuente returns.
    /// </summary>
    private static readonly Dictionary<(string Fam, float Pt, FontStyle Estilo), Font> _fuentes = new();
    public static Font Fuente(string familia, float pt, FontStyle estilo = FontStyle.Regular)
    {
        lock (_fuentes)
        {
            var clave = (familia, pt, estilo);
            // The new Font is created and stored under the lock, so two threads asking for the
            // same key get the same object.
            if (!_fuentes.TryGetValue(clave, out var f)) _fuentes[clave] = f = new Font(familia, pt, estilo);
            return f;
        }
    }
    /// <summary>
    /// Unlike Fuente, this makes a new DXFont on every call with no cache.
    /// </summary>
    public static DXFont FuenteDx(string familia, float pt, bool negrita = false)
        => new(familia, pt, negrita ? DevExpress.Drawing.DXFontStyle.Bold : DevExpress.Drawing.DXFontStyle.Regular);
    /// <summary>
    /// Pone a toda la fábrica de un informe (controles y títulos) la letra que el usuario
    /// capturó, conservando el tamaño (y el estilo negrita) de cada uno.
    /// </summary>
    public static void CambiarFamilia(XtraReport report, string familia)
    {
        // An empty family leaves the report unchanged instead of making fonts with no name.
        if (string.IsNullOrWhiteSpace(familia)) return;
        try
        {
            if (report.Font != null) report.Font = new DXFont(familia, report.Font.Size, report.Font.Style);
            foreach (Band b in report.Bands) CambiarFamilia(b, familia);
        }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] familia: " + ex.Message); }
    }

    private static void CambiarFamilia(XRControl padre, string familia)
    {
        foreach (XRControl c in padre.Controls)
        {
            // Only the family changes; size and style are kept. Controls already in that family
            // are not replaced.
            if (c.Font != null && !string.Equals(c.Font.Name, familia, StringComparison.OrdinalIgnoreCase))
                c.Font = new DXFont(familia, c.Font.Size, c.Font.Style);
            CambiarFamilia(c, familia);
        }

        // Los informes agrupados (p. ej. las etiquetas) meten sus controles en una banda anidada.
        if (padre is DetailReportBand drb)
            foreach (Band b in drb.Bands) CambiarFamilia(b, familia);
    }
    /// <summary>
    /// Pone el tema de color que el usuario capturó en Reportes → Tema de color a las cabeceras
    /// de TODAS las tablas de un documento. Los informes se construyen una vez y se guardan en
    /// caché, así que sin esto el color fijado en la primera corrida se quedaría para siempre
    /// aunque el usuario cambie el matiz después.
    ///
    /// Sólo se toca lo que sigue siendo el color de fábrica: un usuario que entró y le cambió el
    /// color a una banda en particular, no le compite lo que configuró Reportes.
    /// </summary>
    public static void RecolorearMarca(XtraReport report, ReporteConfig cfg, params Color[] fabricaAnterior)
    {
        try
        {
            // Los colores viejos: el de cada informe cuando todavía se fabricaba con el tema
            // fijo, y el de ahora mismo (por si se pulsa «Vista previa» y vuelve a correrse
            // sin haber cambiado el estilo de impresión).
            var defecto = new ReporteConfig();
            // If the configured header colors equal the defaults, nothing needs recoloring, so
            // return early.
            if (cfg.ColorCabeceraFondo.ToArgb() == defecto.ColorCabeceraFondo.ToArgb() &&
                cfg.ColorCabeceraTexto.ToArgb() == defecto.ColorCabeceraTexto.ToArgb()) return;

            // ARGB integers are used because Color.Equals treats named and unnamed colors with the
            // same value as different.
            var deFabrica = new HashSet<int> { defecto.ColorCabeceraFondo.ToArgb() };
            foreach (var c in fabricaAnterior) deFabrica.Add(c.ToArgb());
            int textoFabrica = defecto.ColorCabeceraTexto.ToArgb();

            foreach (Band b in report.Bands)
            {
                Recolorear(b, cfg, deFabrica, textoFabrica);
                // Sub-bands are not in report.Bands, so they are walked separately.
                foreach (Band hijo in b.SubBands) Recolorear(hijo, cfg, deFabrica, textoFabrica);
            }
        }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] color de la marca: " + ex.Message); }
    }

    private static void Recolorear(XRControl padre, ReporteConfig cfg, HashSet<int> deFabrica, int textoFabrica)
    {
        foreach (XRControl c in padre.Controls)
        {
            // A control with the factory background is a header cell: it gets the new background,
            // and its text is changed only if it still has the factory text color. A control whose
            // text is the factory background color gets the new header color as its text.
            if (deFabrica.Contains(c.BackColor.ToArgb()))
            {
                c.BackColor = cfg.ColorCabeceraFondo;
                if (c.ForeColor.ToArgb() == textoFabrica) c.ForeColor = cfg.ColorCabeceraTexto;
            }
            else if (deFabrica.Contains(c.ForeColor.ToArgb()))
            {
                c.ForeColor = cfg.ColorCabeceraFondo;
            }

            // Borders are checked on their own, so a control can get both a new fill and a new
            // border.
            if (deFabrica.Contains(c.BorderColor.ToArgb())) c.BorderColor = cfg.ColorCabeceraFondo;

            Recolorear(c, cfg, deFabrica, textoFabrica);
        }
    }
    public static Image? Logo()
    {
        try { return LogoEmpresa.ObtenerImagen(null); }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] logo: " + ex.Message); return null; }
    }
    /// <summary>
    /// Los datos de la empresa para el encabezado de los documentos impresos.
    ///
    /// Los toma de Catálogos → Empresa, que es la identidad de la que depende el SAT en la
    /// factura electrónica — el RFC de ahí sale del mismo dato, así no puede haber uno con
    /// guion y otro sin él. De la ficha de reporte quedan de respaldo, por si la identidad
    /// está vacía.
    /// </summary>
    internal sealed record Membrete(string Nombre, string Rfc, string Contacto);

    public static Membrete LeerMembrete(ReporteConfig cfg)
    {
        string nombre = "", rfc = "", direccion = "", telefono = "", razon = "";
        try
        {
            var emp = new EmpresaIdentidad();
            nombre = (emp.NombreComercial ?? "").Trim();
            razon = (emp.RazonSocial ?? "").Trim();
            // The legal name stands in when there is no trade name. Line 233 then drops it from
            // the contact line so it is not printed twice.
            if (nombre.Length == 0) nombre = razon;
            rfc = (emp.RFC ?? "").Trim();
            direccion = (emp.Direccion ?? "").Trim();
            telefono = (emp.Telefono ?? "").Trim();
        }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] identidad: " + ex.Message); }

        // Report settings are only a fallback for empty fields. RFC has no fallback.
        if (nombre.Length == 0) nombre = (cfg.NombreEmpresa ?? "").Trim();
        if (direccion.Length == 0) direccion = (cfg.Direccion ?? "").Trim();
        if (telefono.Length == 0) telefono = (cfg.Telefono ?? "").Trim();

        // La razón social (si no es la misma que el nombre comercial), la dirección y el
        // teléfono van en la línea de contacto; lo que no esté capturado no aparece.
        var partes = new List<string>();
        if (razon.Length > 0 && !string.Equals(razon, nombre, StringComparison.OrdinalIgnoreCase)) partes.Add(razon);
        if (direccion.Length > 0) partes.Add(direccion);
        if (telefono.Length > 0) partes.Add("Tel. " + telefono);

        // Example: legal name "A SA", address "Centro", phone "555" gives "A SA  ·  Centro  ·
        // Tel. 555".
        return new Membrete(nombre, rfc, string.Join("  ·  ", partes));
    }
    /// <summary>
    /// Decide cuál marca de agua saldría, el estado ya ganó si hay uno.
    ///
    /// El logotipo de la empresa sólo se lee cuando no hay estado y el tipo elegido es el
    /// logotipo. Si el usuario prefiere la imagen pero aún no ha capturado
    /// un logotipo, queda el texto, no un documento sin marca.
    /// </summary>
    public static MarcaAguaDecidida DecidirMarca(ReporteConfig cfg, string estado, out Image? logo)
    {
        logo = null;
        // The logo is loaded only when it could win, which avoids reading an image that would be
        // thrown away.
        if (string.IsNullOrWhiteSpace(estado) &&
            MarcaAguaImpresa.LeerTipo(cfg.MarcaAguaTipo) == TipoMarcaAgua.Logo) logo = Logo();

        var decidida = MarcaAguaImpresa.Decidir(cfg.MarcaAguaTipo, cfg.MarcaAguaTexto,
                                                cfg.MarcaAguaIntensidad, logo != null, estado);
        // A loaded logo that did not win is disposed here, so the caller owns logo only when Tipo
        // is Logotipo.
        if (decidida.Tipo != TipoMarcaAgua.Logo && logo != null) { logo.Dispose(); logo = null; }
        return decidida;
    }
    // ---- Marca de agua ------------------------------------------------------
    /// <summary>
    /// Marca de agua de los informes FORMALES: texto muy tenue en diagonal, o el LOGOTIPO de
    /// la empresa (lo capturaron en Encabezados → Identidad de la empresa).
    ///
    /// El TEXTO sale de Reportes → Encabezados y pies, donde lo arma el usuario solito con
    /// palabras; sólo si está vacío queda la palabra fija del documento. EL LOGOTIPO sale
    /// detrás del contenido, ajustado a la página.
    ///
    /// Respeta el estado: un documento ya terminado sale con su marca (TICKET RE-IMPRESO,
    /// VENTA CANCELADA), no con la palabra genérica del documento.
    /// </summary>
    public static void AplicarMarcaAgua(PrintingSystemBase ps, ReporteConfig cfg, string estado = null)
    {
        try
        {
            Image logo;
            var decidida = DecidirMarca(cfg, estado, out logo);
            if (!decidida.Hay) return;

            var wm = ps.Watermark;
            // ShowBehind keeps the watermark under the content so it does not hide printed data.
            wm.ShowBehind = true;

            if (decidida.Tipo == TipoMarcaAgua.Logo && logo != null)
            {
                wm.ImageSource = new ImageSource(logo);
                wm.ImageViewMode = ImageViewMode.Zoom;
                wm.ImageTransparency = decidida.Transparencia;
                // El logotipo se libera con el documento.
                ps.Disposed += (_, _) => logo.Dispose();
                return;
            }

            wm.Text = decidida.Texto;
            wm.TextTransparency = decidida.Transparencia;
            wm.ForeColor = ColorMarcaAgua;
            wm.Font = new DevExpress.Drawing.DXFont(Familia(cfg), TamanoMarca(decidida.Texto), DevExpress.Drawing.DXFontStyle.Bold);
            wm.TextDirection = DirectionMode.ForwardDiagonal;
        }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] marca de agua: " + ex.Message); }
    }

    /// <summary>Para los informes de layout fijo, que piensan en páginas.</summary>
    public static void AplicarMarcaAgua(XtraReport report, ReporteConfig cfg, string estado = null)
    {
        try
        {
            // Roll paper such as tickets has no fixed page to hold a diagonal watermark.
            if (report.RollPaper) return;

            // Si el informe ya trae su propia marca (p. ej. la página de prueba), queda como está.
            if (string.IsNullOrWhiteSpace(estado) && !string.IsNullOrWhiteSpace(report.Watermark.Text)) return;

            Image logo;
            var decidida = DecidirMarca(cfg, estado, out logo);
            if (!decidida.Hay) return;

            var wm = report.Watermark;
            wm.ShowBehind = true;

            if (decidida.Tipo == TipoMarcaAgua.Logo && logo != null)
            {
                wm.ImageSource = new ImageSource(logo);
                wm.ImageViewMode = ImageViewMode.Zoom;
                wm.ImageTransparency = decidida.Transparencia;
                // Same ownership as the PrintingSystemBase overload: the report disposes the logo.
                report.Disposed += (_, _) => logo.Dispose();
                return;
            }

            wm.Text = decidida.Texto;
            wm.TextTransparency = decidida.Transparencia;
            wm.ForeColor = ColorMarcaAgua;
            wm.Font = new DevExpress.Drawing.DXFont(Familia(cfg), TamanoMarca(decidida.Texto), DevExpress.Drawing.DXFontStyle.Bold);
            wm.TextDirection = DirectionMode.ForwardDiagonal;
        }
        catch (Exception ex) { AppLogger.Debug("[EstiloImpreso] marca de agua: " + ex.Message); }
    }

    /// <summary>
    /// La marca tiene que caber en diagonal sobre la hoja: cuanto más largo el texto,
    /// más chica la letra.
    /// </summary>
    private static float TamanoMarca(string? texto)
    {
        int n = texto?.Length ?? 0;
        // Example: "CANCELADA" has 9 characters, so 44 pt; a null text counts as 0 characters, so
        // 60 pt.
        return n <= 8 ? 60f : n <= 14 ? 44f : n <= 22 ? 34f : 26f;
    }

    // ---- Pie de página ------------------------------------------------------

    /// <summary>Línea de impresión del documento: tienda, caja, quién y cuándo.</summary>
    public static string TextoPie(ReporteConfig cfg, string verbo = "Impreso")
    {
        // UsuarioActual may be null, for example before login. Each part is then left out, not
        // printed empty.
        var u = Program.UsuarioActual;
        var partes = new List<string>();
        if (cfg.IncluirCajaTienda)
        {
            if (!string.IsNullOrWhiteSpace(u?.NombreTienda)) partes.Add("Tienda: " + u!.NombreTienda);
            if (!string.IsNullOrWhiteSpace(u?.NombreCaja)) partes.Add("Caja: " + u!.NombreCaja);
        }
        if (cfg.IncluirUsuario)
        {
            if (!string.IsNullOrWhiteSpace(u?.NombreCompleto)) partes.Add("Emitió: " + u!.NombreCompleto);
        }

        // verbo lets callers say, for example, "Reimpreso" in place of "Impreso".
        if (cfg.IncluirFecha) partes.Add($"{verbo}: {FormatoFechaDocumento.FechaHora(HorarioSistema.Ahora())}");

        return string.Join("   ·   ", partes);
    }
}
