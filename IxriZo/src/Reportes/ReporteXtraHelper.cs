using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Reportes;
using IxriZo.Helpers;

namespace IxriZo.Reportes;

/// <summary>
/// Genera un reporte <see cref="XtraReport"/> de forma dinámica a partir de
/// un <see cref="DataTable"/>. Cada columna se vincula por binding al DataTable
/// (estilo <c>&lt;Binding FieldName="..." /&gt;</c>) y el formato se resuelve con
/// <see cref="FormatoColumna"/>.
/// </summary>
internal static class ReporteXtraHelper
{
    private const string SeparadorTitulo = "  ·  ";

    /// <summary>
    /// Construye un reporte y abre la vista de impresión. La orientación,
    /// colores y membrete salen de la configuración de reportes.
    /// </summary>
    public static void MostrarReporte(DataTable datos, string titulo)
    {
        MostrarReporte(datos, titulo, null);
    }

    public static void MostrarReporte(DataTable datos, string titulo, string? subtitulo)
    {
        // An empty or null table opens nothing, because the report has no column to bind.
        if (datos is null || datos.Columns.Count == 0) return;

        ReporteConfig cfg = ReporteConfig.Cargar();
        XtraReport report = Construir(datos, titulo, subtitulo, cfg);

        try
        {
            // The document is built before the preview opens, so page numbers and the row count
            // are already resolved when the dialog shows.
            report.CreateDocument();
            using var vista = new ReportPrintTool(report, autoShowParametersPanel: false);
            vista.ShowPreviewDialog();
        }
        catch
        {
            report.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Arma el reporte sin abrirlo.
    /// </summary>
    internal static XtraReport Construir(DataTable datos, string? titulo, string? subtitulo, ReporteConfig cfg)
    {
        var (tituloLimpio, subColapsado) = PartirTitulo(titulo, subtitulo);

        bool horizontal = string.Equals(cfg.Orientacion, "Horizontal", StringComparison.OrdinalIgnoreCase);
        string? familia = EstiloImpreso.Familia(cfg, "Segoe UI");

        var report = new XtraReport
        {
            DataSource = datos,
            PaperKind = DXPaperKind.Letter,
            Landscape = horizontal,
            Margins = (DevExpress.Drawing.DXMargins)new System.Drawing.Printing.Margins(40, 40, 40, 40),
            DisplayName = tituloLimpio,
            Font = EstiloImpreso.FuenteDx(familia, 8f)
        };

        // Letter paper is 850 by 1100 in hundredths of an inch. The 80 subtracted is the two 40
        // margins set above.
        float usableW = (horizontal ? 1100f : 850f) - 80f;
        float[] anchos = Anchos(datos, usableW);

        var rayado = new XRControlStyle { Name = "renglonAlterno", BackColor = Color.WhiteSmoke };
        report.StyleSheet.Add(rayado);

        AgregarEncabezadoPagina(report, cfg, familia, tituloLimpio, subColapsado, usableW, anchos, datos);
        AgregarDetalle(report, datos, familia, anchos, rayado.Name);
        AgregarResumen(report, familia, usableW, datos.Rows.Count);
        AgregarPiePagina(report, cfg, familia, usableW);
        EstiloImpreso.AplicarMarcaAgua(report, cfg);

        return report;
    }

    /// <summary>
    /// Los títulos pueden entrar como "Título  ·  periodo": el título queda solo
    /// y el periodo baja como subtítulo, un renglón por parte. Si quien llama ya
    /// separó los dos, se usan tal cual. El título alimenta
    /// <c>Report.DisplayName</c>, que es el nombre del archivo al guardar.
    /// </summary>
    internal static (string Titulo, string? Sub) PartirTitulo(string? titulo, string? subtitulo)
    {
        string t = (titulo ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(subtitulo))
            return (t, subtitulo.Trim());

        // Splits on the same separator as SeparadorTitulo, so "Ventas  ·  enero  ·  caja 2" gives
        // title "Ventas" and a two-line subtitle.
        string[] partes = t.Split(new[] { SeparadorTitulo }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (partes.Length <= 1)
            return (t, string.Empty);

        return (partes[0], string.Join(Environment.NewLine, partes.Skip(1)));
    }

    /// <summary>
    /// Reparte el ancho útil entre las columnas por lo que traen dentro, no en
    /// partes iguales: a una de trece letras le toca más que a un monto, y a un
    /// monto le toca lo suyo. Sin columnas de texto, el sobrante se reparte parejo.
    /// </summary>
    private static float[] Anchos(DataTable datos, float usableW)
    {
        int n = datos.Columns.Count;
        var w = new float[n];
        if (n == 0) return w;

        // Only the first 400 rows are measured, so width calculation stays bounded on large
        // tables.
        int muestra = Math.Min(datos.Rows.Count, 400);
        var numericos = new bool[n];
        var pesoTexto = new float[n];
        float reservaNumerica = 0f;

        for (int c = 0; c < n; c++)
        {
            DataColumn col = datos.Columns[c];
            string titulo = col.Caption ?? col.ColumnName;
            numericos[c] = FormatoColumna.EsNumerico(col.DataType) || col.DataType == typeof(DateTime);
            var largos = new List<int>(muestra);
            string mascara = ObtenerFormato(col);
            for (int i = 0; i < muestra; i++)
            {
                object v = datos.Rows[i][c];
                if (v is null || v == DBNull.Value) continue;
                string txt;
                // The sample is formatted with the same mask the cell will print with, so the
                // length matches what appears on paper. If the mask does not fit the value, plain
                // ToString is used instead.
                try { txt = string.Format(CultureInfo.CurrentCulture, mascara, v); }
                catch { txt = v.ToString() ?? string.Empty; }
                largos.Add(txt.Length);
            }
            largos.Sort();

            if (numericos[c])
            {
                // Números, fechas y horas se leen a la derecha: caben en lo que
                // miden, y el sobrante vuelve entre las columnas de texto.
                int maximo = largos.Count == 0 ? 4 : largos[^1];
                int cabeza = (int)Math.Ceiling(titulo.Length / 2.0);
                // Numeric and date columns get a fixed width: 6.4 units per character plus 14 of
                // padding, at least 5 characters. A 10-character date gives 10 * 6.4 + 14 = 78.
                w[c] = (int)Math.Max(Math.Max(maximo, cabeza), 5) * 6.4f + 14f;
                reservaNumerica += w[c];
                continue;
            }

            // Texto: se le da lo que mide el valor más largo de las filas normales,
            // recortado para no dejar a una celda comiéndose sola todo el ancho.
            int mediana = largos.Count == 0 ? 6 : largos[(int)Math.Min(largos.Count - 1, Math.Floor(largos.Count * 0.9))];
            int palabra = titulo.Split(' ').Select(x => x.Length).DefaultIfEmpty(4).Max();
            // Text weight is the larger of that length and the longest word of the caption, held
            // between 4 and 48 characters.
            pesoTexto[c] = Math.Clamp(Math.Max(mediana, palabra), 4, 48);
        }

        float totalPeso = pesoTexto.Sum();
        float resto = usableW - reservaNumerica;

        // Falls back to proportional sharing when what is left after the numeric columns is under
        // 60, or under 40 per text column. Three text columns need at least 120.
        if (resto < Math.Max(60f, totalPeso > 0f ? 40f * pesoTexto.Count(p => p > 0f) : 0f))
        {
            // El contenido se sale del papel aun en horizontal: se reparte a prorrata
            // respetando el minimo legible de cada columna.
            float[] pedido = Enumerable.Range(0, n)
                .Select(i => numericos[i] ? w[i] : pesoTexto[i] * 6.4f)
                .ToArray();
            float sum = pedido.Sum();
            for (int c = 0; c < n; c++)
                w[c] = usableW * pedido[c] / Math.Max(1f, sum);
            return w;
        }

        if (totalPeso <= 0f)
        {
            // Nada que mirar ni texto: los números ya tienen su sitio, el resto se reparte parejo.
            float extra = resto / n;
            for (int c = 0; c < n; c++) w[c] += extra;
            return w;
        }

        for (int c = 0; c < n; c++)
            if (!numericos[c]) w[c] = resto * pesoTexto[c] / totalPeso;
        return w;
    }

    // ────────────────────── Bandas ──────────────────────

    private static void AgregarEncabezadoPagina(XtraReport report, ReporteConfig cfg, string? familia,
        string titulo, string? subtitulo, float usableW, float[] anchos, DataTable datos)
    {
        const float Franja = 4f;
        const float AltoNombre = 20f;
        const float AltoRfc = 13f;
        const float AltoContacto = 24f;      // dos renglones para la dirección
        const float AltoTitulo = 20f;
        const float AltoPeriodo = 30f;
        const float YMarca = 54f;
        const float YColumnas = 64f;

        var band = new PageHeaderBand { HeightF = 100f };
        report.Bands.Add(band);

        EstiloImpreso.Membrete m = EstiloImpreso.LeerMembrete(cfg);
        var colorTitulo = cfg.ColorCabeceraFondo;

        // El logo a 46 de alto y el largo que salga de su proporción, hasta 130.
        float margenLogo = 0f;
        var logo = EstiloImpreso.Logo();
        if (logo is not null)
        {
            const float AltoLogo = 46f;
            float largoLogo = Math.Min(130f,
                logo.Width * AltoLogo / Math.Max(1, logo.Height));
            band.Controls.Add(new XRPictureBox
            {
                Name = "picLogo",
                ImageSource = new ImageSource(logo),
                Sizing = ImageSizeMode.ZoomImage,
                LocationF = new PointF(0f, 0f),
                SizeF = new SizeF(largoLogo, AltoLogo)
            });
            // La imagen se pinta a demanda: soltarla antes de que el documento
            // esté impreso la deja en blanco.
            report.Disposed += (_, _) => logo.Dispose();
            margenLogo = largoLogo + 12f;
        }

        // The letterhead block takes the left 56% of the width minus the logo. The title and
        // period take the remaining 44% on the right.
        float datosW = usableW * 0.56f - margenLogo;
        band.Controls.Add(Etiqueta(m.Nombre, margenLogo, 0f, datosW, AltoNombre, familia, 12.5f, true, Color.Black));
        float y = AltoNombre;

        if (m.Rfc.Length > 0)
        {
            band.Controls.Add(Etiqueta("RFC: " + m.Rfc, margenLogo, y, datosW, AltoRfc, familia, 7.5f, false, EstiloImpreso.Tenue));
            y += AltoRfc;
        }

        string contacto = m.Contacto;
        if (!string.IsNullOrWhiteSpace(cfg.Subtitulo))
            contacto = string.IsNullOrEmpty(contacto) ? cfg.Subtitulo.Trim() : cfg.Subtitulo.Trim() + SeparadorTitulo + contacto;
        if (contacto.Length > 0)
        {
            var ctLabel = Etiqueta(contacto, margenLogo, y, datosW, AltoContacto, familia, 7.5f, false, EstiloImpreso.Tenue,
                TextAlignment.TopLeft);
            ctLabel.WordWrap = true;
            ctLabel.Multiline = true;
            band.Controls.Add(ctLabel);
        }

        float derechaX = usableW * 0.56f;
        float derW = usableW - derechaX;
        band.Controls.Add(Etiqueta(titulo.ToUpperInvariant(), derechaX, 0f, derW, AltoTitulo,
            familia, 12.5f, true, colorTitulo, TextAlignment.MiddleRight));

        if (subtitulo!.Length > 0)
        {
            var periodo = Etiqueta(subtitulo, derechaX, AltoTitulo + 1f, derW, AltoPeriodo,
                familia, 8f, true, Color.Black, TextAlignment.TopRight);
            periodo.Multiline = true;                           // "02/07/2026\n06/07/2026\n10:00:00 - 18:59:59"
            periodo.WordWrap = true;
            band.Controls.Add(periodo);
        }

        band.Controls.Add(new XRLine
        {
            Name = "linMarca",
            LocationF = new PointF(0f, YMarca),
            SizeF = new SizeF(usableW, Franja),
            ForeColor = colorTitulo,
            LineWidth = Franja / 2f
        });

        // ── encabezados de columna, repetidos en cada página ──
        float x = 0f, yt = YColumnas;
        float altoCab = 26f;
        for (int c = 0; c < datos.Columns.Count; c++)
        {
            DataColumn dc = datos.Columns[c];
            // Headers align right only for numeric types, while cells also align right for
            // DateTime. A date header stays left-aligned over right-aligned values.
            bool derecha = FormatoColumna.EsNumerico(dc.DataType);
            var head = Etiqueta(dc.Caption ?? dc.ColumnName, x, yt, anchos[c], altoCab,
                familia, 7.5f, true, cfg.ColorCabeceraTexto, derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft);
            head.BackColor = cfg.ColorCabeceraFondo;
            head.Multiline = true;
            head.WordWrap = true;
            head.Padding = new PaddingInfo(4, 4, 1, 1, 96);
            band.Controls.Add(head);
            x += anchos[c];
        }
        // The band grows to fit the column headers. The 100 set at creation is only a starting
        // value.
        band.HeightF = yt + altoCab + 2f;
    }

    private static void AgregarDetalle(XtraReport report, DataTable datos, string? familia, float[] anchos, string estiloAlterno)
    {
        // EvenStyleName shades alternate rows with the WhiteSmoke style registered in Construir.
        var band = new DetailBand { HeightF = 16f, EvenStyleName = estiloAlterno };
        report.Bands.Add(band);

        var tabla = new XRTable
        {
            LocationF = new PointF(0f, 0f),
            SizeF = new SizeF(anchos.Sum(), 16f),
            Borders = BorderSide.Bottom,
            BorderColor = EstiloImpreso.Raya
        };
        var renglon = new XRTableRow { HeightF = 16f };

        for (int c = 0; c < datos.Columns.Count; c++)
        {
            DataColumn col = datos.Columns[c];
            bool derecha = FormatoColumna.EsNumerico(col.DataType) || col.DataType == typeof(DateTime);
            var celda = new XRTableCell
            {
                WidthF = anchos[c],
                Font = EstiloImpreso.FuenteDx(familia, 8f),
                Padding = new PaddingInfo(4, 4, 1, 1, 96),
                WordWrap = !derecha,
                CanGrow = !derecha,                  // número y fecha nunca bajan
                TextAlignment = derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft
            };
            string mascara = ObtenerFormato(col);
            // Binding uses ColumnName, and the caption is only for display. The mask is resolved
            // the same way as in Anchos, so the measured widths and the printed text agree.
            celda.DataBindings.Add("Text", null, col.ColumnName, mascara);
            renglon.Cells.Add(celda);
        }

        tabla.Rows.Add(renglon);
        band.Controls.Add(tabla);
    }

    private static void AgregarResumen(XtraReport report, string? familia, float usableW, int renglones)
    {
        const float Alto = 22f;
        var band = new ReportFooterBand { HeightF = Alto };
        report.Bands.Add(band);

        // "1 renglón." is singular. Any other count, including zero, uses the plural with
        // thousands grouping.
        string texto = renglones == 1 ? "1 renglón." : $"{renglones:#,##0} renglones.";
        band.Controls.Add(Etiqueta(texto, 0f, 6f, usableW, 14f, familia, 7.5f, false, EstiloImpreso.Tenue));
    }

    private static void AgregarPiePagina(XtraReport report, ReporteConfig cfg, string? familia, float usableW)
    {
        const float Alto = 34f;
        var band = new PageFooterBand { HeightF = Alto };
        report.Bands.Add(band);

        float y = 2f;
        if (!string.IsNullOrWhiteSpace(cfg.PiePagina))
        {
            var libre = Etiqueta(cfg.PiePagina.Trim(), 0f, y, usableW, 13f, familia, 7f, false, EstiloImpreso.Tenue);
            libre.TextAlignment = TextAlignment.MiddleCenter;
            band.Controls.Add(libre);
            // A free-text footer pushes the generated line and the page number one row down. The
            // band height follows y.
            y += 14f;
        }

        var izquierda = Etiqueta(EstiloImpreso.TextoPie(cfg, "Generado"), 0f, y, usableW - 110f, 15f,
            familia, 7f, false, EstiloImpreso.Tenue);
        izquierda.Borders = BorderSide.Top;
        izquierda.BorderColor = EstiloImpreso.Raya;
        band.Controls.Add(izquierda);

        var paginacion = new XRPageInfo
        {
            PageInfo = PageInfo.NumberOfTotal,
            TextFormatString = "Página {0} de {1}",
            LocationF = new PointF(usableW - 110f, y),
            SizeF = new SizeF(110f, 15f),
            Font = EstiloImpreso.FuenteDx(familia, 7f, true),
            TextAlignment = TextAlignment.MiddleRight,
            ForeColor = EstiloImpreso.Tenue,
            Borders = BorderSide.Top,
            BorderColor = EstiloImpreso.Raya
        };
        band.Controls.Add(paginacion);

        band.HeightF = y + 18f;
    }

    // ────────────────────── Helpers ──────────────────────

    private static XRLabel Etiqueta(string text, float x, float y, float w, float h, string? familia,
        float pt, bool negrita, System.Drawing.Color color,
        TextAlignment align = TextAlignment.MiddleLeft)
    {
        return new XRLabel
        {
            Text = text ?? string.Empty,
            LocationF = new PointF(x, y),
            SizeF = new SizeF(Math.Max(4f, w), h),
            Font = EstiloImpreso.FuenteDx(familia, pt, negrita),
            ForeColor = color,
            TextAlignment = align,
            Borders = BorderSide.None,
            WordWrap = false,
            Padding = new PaddingInfo(2, 2, 0, 0, 96)
        };
    }

    /// <summary>
    /// Formato de la columna: con el formato de reportes activo se detecta por
    /// nombre, título y tipo de la columna; si está apagado, o la detección
    /// falla, sale del tipo CLR.
    /// </summary>
    private static string ObtenerFormato(DataColumn col)
    {
        try
        {
            if (!FormatoReporteConfig.Activo) return ObtenerFormatoPorTipo(col.DataType);
            return FormatoColumna.FormatoCompuesto(
                FormatoColumna.Detectar(col.ColumnName, col.Caption, col.DataType),
                col.DataType);
        }
        catch (Exception ex)
        {
            // A detection failure is only logged. The column still prints, using the format for
            // its CLR type.
            AppLogger.Debug("[ReporteXtraHelper] " + ex.Message);
            return ObtenerFormatoPorTipo(col.DataType);
        }
    }

    private static string ObtenerFormatoPorTipo(Type t)
    {
        if (t == typeof(decimal) || t == typeof(double) || t == typeof(float)) return "{0:N2}";
        if (t == typeof(int) || t == typeof(long) || t == typeof(short)) return "{0:N0}";
        // The DateTime fallback shows only the date, so the time of day is not printed.
        if (t == typeof(DateTime)) return "{0:dd/MM/yyyy}";
        return "{0}";
    }
}
