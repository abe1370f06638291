using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;

namespace IxriZo.Reportes;

/// <summary>
/// Exportación y vista previa de las grids de los reportes a PDF/Excel/CSV.
///
/// Salida impresa:
///  * Genera UN PrintableComponentLink con márgenes propios (0.4" izq/der,
///    1" arriba, 0.5" abajo), papel carta y la orientación de la config.
///    Aplica la TIPOGRAFÍA configurada (RPT_FUENTE) al grid y añade
///    membrete + pie con paginación "Página x de y" + marca de agua.
///  * El mismo link lo abre ShowPreviewDialog(): así la vista previa muestra
///    EXACTAMENTE lo que saldrá impreso.
///
/// Excel/CSV siguen usando los métodos nativos del grid (ExportToXlsx /
/// ExportToCsv).
/// </summary>
internal static class PdfExportHelper
{
    /// <summary>
    /// Exporta la grid a PDF con membrete + marca de agua en una ruta
    /// elegida (CreateDocument + ExportToPdf — sin diálogos). Si el armado
    /// avanzado revienta, cae al export nativo del grid para NO dejar sin
    /// salida al usuario.
    /// </summary>
    public static void ExportarPdf(GridControl grid, string ruta, string titulo)
    {
        ReporteConfig cfg = ReporteConfig.Cargar();
        System.Drawing.Image? logo = EstiloImpreso.Logo();
        try
        {
            using PrintingSystem ps = new();
            PrintableComponentLink link = Armar(ps, grid, titulo, cfg, logo);
            // The document must be built before exporting; Armar only wires the link and its
            // callbacks.
            link.CreateDocument(buildPagesInBackground: false);
            ps.ExportToPdf(ruta);
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Warn("[PdfExportHelper] PDF sin membrete: " + ex.Message);
            // The fallback uses the grid's own export, so the PDF has no letterhead, footer or
            // watermark, but the user still gets a file.
            grid.ExportToPdf(ruta);
        }
        finally { logo?.Dispose(); }
    }

    /// <summary>
    /// Vista previa con el MISMO formato de impresión (membrete, marca de
    /// agua, paginación, tipografía). Si el armado avanzado falla, degrada
    /// a la vista previa nativa del grid (sigue funcionando).
    /// </summary>
    public static void MostrarVistaPrevia(GridControl grid, string titulo)
    {
        ReporteConfig cfg = ReporteConfig.Cargar();
        System.Drawing.Image? logo = EstiloImpreso.Logo();
        Exception? errInicial = null;
        try
        {
            using PrintingSystem ps = new();
            PrintableComponentLink link = Armar(ps, grid, titulo, cfg, logo);
            link.CreateDocument(buildPagesInBackground: false);
            link.ShowPreviewDialog();
            return;
        }
        catch (Exception ex)
        {
            errInicial = ex;
        }
        finally
        {
            // The logo is released before the fallback runs; the fallback never draws it, and
            // nulling the variable keeps it from being used after disposal.
            logo?.Dispose();
            logo = null;
        }

        // Fallback: preview nativa del grid.
        try
        {
            using PrintingSystem ps = new();
            // Only orientation is restored here; letterhead, margins, letter paper and printed
            // fonts are not applied, so this preview can differ from the printed output.
            if (string.Equals(cfg.Orientacion, "Horizontal", StringComparison.OrdinalIgnoreCase))
                ps.PageSettings.Landscape = true;
            PrintableComponentLink link = new(ps) { Component = grid };
            link.CreateDocument(buildPagesInBackground: false);
            link.ShowPreviewDialog();
        }
        catch (Exception ex)
        {
            // The inner exception prefers the first failure, so the root cause from the full
            // layout is kept even when the fallback also fails.
            throw new InvalidOperationException(
                "No fue posible generar la vista previa (" + ex.Message + ")",
                errInicial ?? ex);
        }
    }

    /// <summary>
    /// Arma el PrintableComponentLink con el page-setup propio + callbacks
    /// de membrete y pie. NO crea el documento (eso lo hace el llamador).
    /// </summary>
    internal static PrintableComponentLink Armar(
        PrintingSystem ps, GridControl grid, string titulo, ReporteConfig cfg,
        System.Drawing.Image? logo)
    {
        bool horizontal = string.Equals(cfg.Orientacion, "Horizontal", StringComparison.OrdinalIgnoreCase);
        string familia = EstiloImpreso.Familia(cfg, "Segoe UI");

        // This writes the print appearance onto the grid's view itself, so it persists after the
        // export and also affects the grid's own fallback export.
        AplicarColoresImpresion(grid, cfg, familia);

        PrintableComponentLink link = new(ps)
        {
            Component = grid,
            // Landscape solo desde el componente: así la captura de layout
            // y el armado de páginas usan el MISMO sentido.
            Landscape = horizontal,
            // Izq/der 0.4", arriba 1" (membrete), abajo 0.5" (pie).
            Margins = new System.Drawing.Printing.Margins(40, 40, 100, 50)
        };
        // Some paper kinds may be unavailable; failing here leaves the margins and the default
        // page size in place instead of aborting the export.
        try { link.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Letter; }
        catch { /* sin kind disponible → papel por Margins */ }

        EstiloImpreso.Membrete membrete = EstiloImpreso.LeerMembrete(cfg);
        float anchoPagina = 0f;

        // ── Barra de membrete ──────────────────────────────────────────
        link.CreateMarginalHeaderArea += (_, e) =>
        {
            try
            {
                if (e?.Graph == null) return;
                // The header callback records the page width so the footer can use the larger of
                // it and its own width, keeping both bars aligned.
                anchoPagina = Ancho(e.Graph);
                DibujarEncabezado(e.Graph, cfg, membrete, familia, titulo, logo);
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PdfExportHelper] " + ex.Message); }
        };

        // ── Pie: paginación + texto ────────────────────────────────────
        link.CreateMarginalFooterArea += (_, e) =>
        {
            try
            {
                if (e?.Graph == null) return;
                DibujarPie(e.Graph, cfg, familia, Math.Max(anchoPagina, Ancho(e.Graph)));
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PdfExportHelper] " + ex.Message); }
        };

        // The watermark is attached to the printing system, not to the link, so it applies to
        // every page the link produces.
        EstiloImpreso.AplicarMarcaAgua(ps, cfg, null);
        return link;
    }

    // ── Excel / CSV ──────────────────────────────────────────────────────

    /// <summary>Exporta la grid a Excel con el encabezado coloreado de la config.</summary>
    public static void ExportarXlsx(GridControl grid, string ruta, string titulo)
    {
        ReporteConfig cfg = ReporteConfig.Cargar();
        AplicarColoresImpresion(grid, cfg, EstiloImpreso.Familia(cfg, "Segoe UI"));
        // Excel rejects sheet names longer than 31 characters, so the title is cut; a 40-character
        // title keeps only its first 31.
        string sheet = titulo.Length > 31 ? titulo[..31] : titulo;
        XlsxExportOptions opts = new()
        {
            SheetName = sheet,
            ShowGridLines = false
        };
        grid.ExportToXlsx(ruta, opts);
    }

    /// <summary>Exporta la grid a CSV (UTF-8, separador coma).</summary>
    public static void ExportarCsv(GridControl grid, string ruta)
    {
        CsvExportOptions opts = new()
        {
            Separator = ",",
            TextExportMode = TextExportMode.Value,
            Encoding = Encoding.UTF8
        };
        grid.ExportToCsv(ruta, opts);
    }

    // ── Helpers internos ─────────────────────────────────────────────────

    public static string? ResolverRutaExport(string filtro, string nombreSugerido)
    {
        // A configured, existing documents folder skips the dialog and writes straight there,
        // overwriting any file with the same name.
        string tienda = new IxriZo.Configuracion.ConfigService().Get("GEN_RUTA_DOCUMENTOS");
        if (!string.IsNullOrWhiteSpace(tienda) && System.IO.Directory.Exists(tienda))
            return System.IO.Path.Combine(tienda, nombreSugerido);

        using SaveFileDialog dlg = new() { Filter = filtro, FileName = nombreSugerido };
        // Null means the user cancelled; callers must treat it as "do not export".
        return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
    }

    /// <summary>
    /// Aplica los colores de cabecera de la config a la vista de impresión
    /// (sin tocar la UI). La TIPOGRAFÍA de filas, grupos y pies se aplica
    /// SOLO si el usuario capturó un RPT_FUENTE válido.
    /// </summary>
    private static void AplicarColoresImpresion(GridControl grid, ReporteConfig cfg, string familia)
    {
        try
        {
            if (grid.MainView is GridView view)
            {
                view.AppearancePrint.HeaderPanel.BackColor = cfg.ColorCabeceraFondo;
                view.AppearancePrint.HeaderPanel.ForeColor = cfg.ColorCabeceraTexto;
                view.AppearancePrint.HeaderPanel.Font = EstiloImpreso.Fuente(familia, 9f, FontStyle.Bold);
                view.AppearancePrint.HeaderPanel.Options.UseBackColor = true;
                view.AppearancePrint.HeaderPanel.Options.UseForeColor = true;
                view.AppearancePrint.HeaderPanel.Options.UseFont = true;

                // Cebra tenue para legibilidad al imprimir.
                view.OptionsPrint.EnableAppearanceEvenRow = true;
                view.AppearancePrint.EvenRow.BackColor = System.Drawing.Color.WhiteSmoke;
                view.AppearancePrint.EvenRow.Options.UseBackColor = true;

                // Row, group and footer fonts are replaced only when the user set a font, so grid
                // defaults stay untouched otherwise.
                if (IxriZo.Core.Impresion.FuenteImpresa.EstaCapturada(cfg.Fuente))
                {
                    // Solo con fuente explícita del usuario: reemplaza la
                    // familia conservando el tamaño/estilo de cada apariencia.
                    foreach (DevExpress.Utils.AppearanceObject app in new[]
                    {
                        view.AppearancePrint.Row, view.AppearancePrint.EvenRow,
                        view.AppearancePrint.OddRow, view.AppearancePrint.FooterPanel,
                        view.AppearancePrint.GroupRow, view.AppearancePrint.GroupFooter
                    })
                    {
                        // Size and style are kept only when the appearance already uses its own
                        // font; otherwise 8.25 pt regular is used.
                        float size = app.Options.UseFont && app.Font != null ? app.Font.Size : 8.25f;
                        FontStyle fs = app.Options.UseFont && app.Font != null ? app.Font.Style : FontStyle.Regular;
                        app.Font = EstiloImpreso.Fuente(familia, size, fs);
                        app.Options.UseFont = true;
                    }
                }
            }
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PdfExportHelper] " + ex.Message); }
    }

    /// <summary>
    /// Barra de membrete: LOGO + nombre + RFC + contacto a la izquierda;
    /// derecha = título del reporte con el color corporativo. Sin fondo de
    /// color: barra blanca limpia + filete inferior.
    /// </summary>
    private static void DibujarEncabezado(
        BrickGraphics g, ReporteConfig cfg, EstiloImpreso.Membrete membrete,
        string familia, string titulo, System.Drawing.Image? logoImg)
    {
        float w = Ancho(g);

        // ── Logo a la izquierda (alto fijo 44 dxf, ratio preservado) ──
        float textoX = 0f;
        if (logoImg != null)
        {
            try
            {
                const float LOGO_H = 44f;
                // The width follows the aspect ratio at 44 high and is capped at 130; a 400x100
                // logo gives 176, which is cut to 130. Math.Max guards against a zero height.
                float logoW = Math.Min(130f, logoImg.Width * LOGO_H / Math.Max(1, logoImg.Height));
                g.DefaultBrickStyle = Estilo(familia, 8f, FontStyle.Regular, System.Drawing.Color.Black, TextAlignment.MiddleLeft);
                g.DrawImage(logoImg, new System.Drawing.RectangleF(0, 0, logoW, LOGO_H),
                    BorderSide.None, System.Drawing.Color.Transparent);
                textoX = logoW + 12;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PdfExportHelper] " + ex.Message); }
        }

        // The left block takes 56% of the width minus the logo; the 100 minimum can make it
        // overlap the title on very narrow pages.
        float izqW = Math.Max(100f, w * 0.56f - textoX);

        // ── Izquierda: RAZÓN SOCIAL + RFC + contacto (bloque único) ──
        Texto(g, membrete.Nombre, new System.Drawing.RectangleF(textoX, 0, izqW, 18),
            familia, 12.5f, FontStyle.Bold, System.Drawing.Color.Black, TextAlignment.MiddleLeft);
        // Lines stack downward: the name is 0–18, then each optional 12-high line moves y2 on, so
        // a missing RFC pulls the contact line up.
        float y2 = 19;
        if (membrete.Rfc.Length > 0)
        {
            Texto(g, "RFC: " + membrete.Rfc, new System.Drawing.RectangleF(textoX, y2, izqW, 12),
                familia, 7.5f, FontStyle.Regular, EstiloImpreso.Tenue, TextAlignment.MiddleLeft);
            y2 += 12;
        }
        string contacto = membrete.Contacto;
        if (!string.IsNullOrWhiteSpace(cfg.Subtitulo))
        {
            contacto = string.IsNullOrEmpty(contacto)
                ? cfg.Subtitulo.Trim() : cfg.Subtitulo.Trim() + "  ·  " + contacto;
        }
        if (contacto.Length > 0)
        {
            Texto(g, contacto, new System.Drawing.RectangleF(textoX, y2, izqW, 12),
                familia, 7.5f, FontStyle.Regular, EstiloImpreso.Tenue, TextAlignment.MiddleLeft);
        }

        // ── Derecha: título del reporte con el color corporativo ──
        float derX = w * 0.56f;
        float derW = w - derX;
        Texto(g, (titulo ?? string.Empty).ToUpperInvariant(), new System.Drawing.RectangleF(derX, 0, derW, 18),
            familia, 12.5f, FontStyle.Bold, cfg.ColorCabeceraFondo, TextAlignment.MiddleRight);

        // ── Filete de marca en el borde inferior de la barra ──
        try
        {
            // An empty string with only a bottom border draws a 2-wide line at y 50 in the header
            // colour.
            g.DefaultBrickStyle = Estilo(familia, 2f, FontStyle.Regular,
                cfg.ColorCabeceraFondo, TextAlignment.MiddleLeft);
            g.DefaultBrickStyle.BorderColor = cfg.ColorCabeceraFondo;
            g.DefaultBrickStyle.BorderWidth = 2;
            // The explicit border settings overwrite the defaults Estilo sets, which are a 0.5
            // width and no sides.
            g.DrawString(string.Empty, cfg.ColorCabeceraFondo,
                new System.Drawing.RectangleF(0, 50, w, 4), BorderSide.Bottom);
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PdfExportHelper] " + ex.Message); }
    }

    private static void DibujarPie(
        BrickGraphics g, ReporteConfig cfg, string familia, float w)
    {
        float y = 4;

        if (!string.IsNullOrWhiteSpace(cfg.PiePagina))
        {
            Texto(g, cfg.PiePagina.Trim(), new System.Drawing.RectangleF(0, y, w, 12),
                familia, 7f, FontStyle.Regular, EstiloImpreso.Tenue, TextAlignment.MiddleCenter);
            // The optional footer text pushes the separator line and page number down by 13.
            y += 13;
        }

        // Explícitos: si no, DrawString reaprovecha StringFormat/borde/fuente
        // del brick anterior.
        g.DefaultBrickStyle = Estilo(familia, 7.5f, FontStyle.Regular, EstiloImpreso.Tenue, TextAlignment.MiddleLeft);
        g.DefaultBrickStyle.BorderColor = EstiloImpreso.Raya;
        // The footer splits 74%/26%: the text on the left and "Página x de y" on the right share
        // the same top line.
        g.DrawString(EstiloImpreso.TextoPie(cfg, "Exportado"), EstiloImpreso.Tenue,
            new System.Drawing.RectangleF(0, y, w * 0.74f, 14), BorderSide.Top);

        try
        {
            g.DefaultBrickStyle = Estilo(familia, 7.5f, FontStyle.Bold, EstiloImpreso.Tenue, TextAlignment.MiddleRight);
            g.DefaultBrickStyle.BorderColor = EstiloImpreso.Raya;
            PageInfoBrick pi = g.DrawPageInfo(PageInfo.NumberOfTotal, "Página {0} de {1}",
                EstiloImpreso.Tenue, new System.Drawing.RectangleF(w * 0.74f, y, w * 0.26f, 14), BorderSide.Top);
            if (pi != null) pi.Alignment = BrickAlignment.Far;
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[PdfExportHelper] página: " + ex.Message); }
    }

    private static void Texto(
        BrickGraphics g, string? texto, System.Drawing.RectangleF r, string familia,
        float pt, FontStyle fs, System.Drawing.Color color, TextAlignment al)
    {
        g.DefaultBrickStyle = Estilo(familia, pt, fs, color, al);
        g.DrawString(texto ?? string.Empty, color, r, BorderSide.None);
    }

    private static BrickStyle Estilo(string familia, float size, FontStyle fs, System.Drawing.Color color, TextAlignment align) => new BrickStyle
    {
        Font        = EstiloImpreso.Fuente(familia, size, fs),
        ForeColor   = color,
        BackColor   = System.Drawing.Color.Transparent,
        BorderColor = color,
        Sides       = BorderSide.None,
        BorderWidth = 0.5f,
        StringFormat = BrickStringFormat.Create(align, false)
    };

    /// <summary>Ancho útil de la zona de marginales (dxf ≈ puntos).</summary>
    private static float Ancho(BrickGraphics g)
    {
        float w = g.ClientPageSize.Width;
        // A width of zero or less falls back to 720, which is letter width minus the 0.4" side
        // margins.
        return w > 0 ? w : 720;
    }
}
