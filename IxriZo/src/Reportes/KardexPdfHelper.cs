using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Reportes;

/// <summary>
/// Impresión o exportación del kardex (<see cref="KardexService"/>) por el
/// <see cref="PrintingSystem"/> de DevExpress: PDF, Excel o impresora.
///
/// El kardex se recalcula cada vez, así que el documento nunca se guarda: se arma en
/// el momento con <see cref="MostrarKardex"/> o <see cref="Crear"/>.
/// <para>
/// La letra, el membrete, el logotipo, la marca de agua y los colores de cabecera salen
/// de la configuración de reportes.
/// </para>
/// <para>
/// Un encabezado (empresa de la configuración, título, periodo y filtros), un pie (tienda,
/// caja, usuario, fecha de impresión y página) y, por cada artículo y almacén, su titular,
/// el saldo inicial, el movimiento y el total del periodo, con un resumen por concepto.
/// Abajo, las notas sobre el costo con el que se valoró.
/// </para>
/// <para>
/// Las columnas de precio solo se arman si el <see cref="KardexService.DocumentoKardex"/>
/// trae <see cref="KardexValorizado.Documento.IncluyeValores"/>: sin permiso no quedan
/// en la página.
/// </para>
/// </summary>
internal static class KardexPdfHelper
{
    /// <summary>Lo que el kardex necesita del usuario: el título, el periodo y los filtros.</summary>
    /// <param name="Titulo">El nombre del reporte.</param>
    /// <param name="Filtro">Los filtros que quedaron aplicados (vacía si no hay ninguno).</param>
    internal sealed record Encabezado(string Titulo, string Filtro, DateTime Desde, DateTime Hasta);

    /// <summary>
    /// Peso is a relative weight, not a width; Posiciones turns the weights into positions on the
    /// page.
    /// </summary>
    private sealed record Columna(string Titulo, float Peso, TextAlignment Alineacion);

    /// <summary>
    /// The invariant culture fixes «,» for thousands and «.» for decimals, whatever the machine's
    /// regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Familia de letra (configuración → Opciones de impresión); «Segoe UI» si no.
    private static string _familia = "Segoe UI";

    /// <summary>Alto de cada renglón de movimiento de la tabla.</summary>
    private const float AltoRenglon = 15f;

    /// <summary>Manda el kardex a la Vista previa del <c>PrintingSystem</c> de DevExpress.</summary>
    public static void MostrarKardex(KardexService.DocumentoKardex doc, Encabezado enc)
    {
        using var ps = new PrintingSystem();
        // The PrintingSystem is disposed when the preview dialog closes, and that also releases
        // the logo.
        Crear(ps, doc, enc).ShowPreviewDialog();
    }

    /// <summary>Arma el kardex como un <c>Link</c> sin mostrarlo: PDF, Excel, impresora o vista previa.</summary>
    internal static Link Crear(PrintingSystem ps, KardexService.DocumentoKardex doc, Encabezado enc)
    {
        // Letra, membrete, logotipo y marca de agua salen de la configuración de reportes.
        ReporteConfig cfg = ReporteConfig.Cargar();
        // _familia is static and is read by Fuente while the handlers draw. It must be assigned
        // before CreateDocument, and it applies to whichever document is built next.
        _familia = EstiloImpreso.Familia(cfg, "Segoe UI");
        EstiloImpreso.Membrete membrete = EstiloImpreso.LeerMembrete(cfg);
        Image? logo = EstiloImpreso.Logo();

        var d = doc.Documento;
        List<Columna> cols = Columnas(d.IncluyeValores, d.HayTallas, doc.ACostoUltimo);
        string nombreCosto = doc.ACostoUltimo ? "último costo" : "costo promedio";

        // The 95-point top margin has to hold the letterhead, which reaches y = 68 with the filter
        // line.
        var link = new Link(ps) { Landscape = true, Margins = new System.Drawing.Printing.Margins(40, 40, 95, 45) };
        try
        { link.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Letter; }
        catch { /* papel que no se reconoce cae al carta por defecto del link */ }

        float anchoPagina = 0f;
        link.CreateMarginalHeaderArea += (_, e) =>
        {
            // The page width is taken from the header area and kept here. The footer then uses
            // whichever is larger, its own width or this one, so the page number lines up with the
            // header.
            anchoPagina = Ancho(e.Graph);
            Membrete(e.Graph, cfg, membrete, logo, enc, d.IncluyeValores, nombreCosto);
        };
        // Math.Max guards against a footer area that reports a smaller width than the header did.
        link.CreateMarginalFooterArea += (_, e) => Pie(e.Graph, cfg, Math.Max(anchoPagina, Ancho(e.Graph)));
        link.CreateDetailHeaderArea += (_, e) => TitulosColumna(e.Graph, cfg, cols);
        link.CreateDetailArea += (_, e) => Detalle(e.Graph, cfg, cols, doc, enc);
        link.CreateReportFooterArea += (_, e) => Notas(e.Graph, d, nombreCosto);

        EstiloImpreso.AplicarMarcaAgua(ps, cfg);
        // Pages are built synchronously, so the document is complete when Crear returns. Every
        // handler above has already run by then, including the ones that read _familia and the
        // captured cfg.
        link.CreateDocument(buildPagesInBackground: false);

        // The logo image is released only when the PrintingSystem is disposed. The returned link
        // can still be exported or previewed later and may need the image until then.
        if (logo is not null)
            ps.Disposed += (_, _) => logo.Dispose();
        return link;
    }

    // Las columnas de la tabla: fecha, concepto y documento; la talla si algún artículo
    // la maneja; entradas, salidas y saldo; y, si el documento incluye valores, el costo
    // del renglón y los importes de entradas, salidas y saldo.
    private static List<Columna> Columnas(bool valores, bool tallas, bool ultimo)
    {
        // Fecha, Concepto and Documento must stay at indices 0, 1 and 2, because Detalle writes
        // those cells by fixed index.
        var cols = new List<Columna>
        {
            new("Fecha", 7f, TextAlignment.MiddleLeft),
            new("Concepto", 12f, TextAlignment.MiddleLeft),
            new("Documento", 10.5f, TextAlignment.MiddleLeft),
        };
        if (tallas)
            cols.Add(new("Talla", 5f, TextAlignment.MiddleCenter));

        cols.Add(new("Entradas", 7.5f, TextAlignment.MiddleRight));
        cols.Add(new("Salidas", 7.5f, TextAlignment.MiddleRight));
        cols.Add(new("Saldo", 8.5f, TextAlignment.MiddleRight));

        if (valores)
        {
            // The cost heading follows the valuation method chosen for the document.
            cols.Add(new(ultimo ? "Costo últ." : "Costo prom.", 8f, TextAlignment.MiddleRight));
            cols.Add(new("Entradas $", 9f, TextAlignment.MiddleRight));
            cols.Add(new("Salidas $", 9f, TextAlignment.MiddleRight));
            cols.Add(new("Saldo $", 10f, TextAlignment.MiddleRight));
        }
        return cols;
    }

    // El ancho de cada columna sale de su peso; el último borde siempre cae al
    // margen derecho, de modo que la tabla no se sale de la página.
    private static float[] Posiciones(List<Columna> cols, float ancho)
    {
        float suma = cols.Sum(c => c.Peso);
        var xs = new float[cols.Count + 1];
        for (int i = 0; i < cols.Count; i++)
            xs[i + 1] = xs[i] + (ancho * cols[i].Peso / suma);
        return xs;
    }

    // Lo que se imprime arriba de cada página: nombre de la empresa, RFC y contacto,
    // el título y el periodo.
    private static void Membrete(BrickGraphics g, ReporteConfig cfg, EstiloImpreso.Membrete membrete, Image? logo, Encabezado enc, bool valores, string nombreCosto)
    {
        float ancho = Ancho(g);
        float x = 0f;

        // El logotipo de la configuración, si hay.
        if (logo is not null)
        {
            // The logo is scaled to a height of 44 and capped at 140 wide. Math.Max(1, …) avoids
            // dividing by zero for a zero-height image. Example: 300×100 → 132 wide, and the text
            // then starts at x = 144.
            float lw = Math.Min(140f, logo.Width * 44f / Math.Max(1, logo.Height));
            g.DefaultBrickStyle = Estilo(8f, FontStyle.Regular, System.Drawing.Color.Black, System.Drawing.Color.Transparent, TextAlignment.MiddleLeft);
            g.DrawImage(logo, new System.Drawing.RectangleF(0, 0, lw, 44f), DevExpress.XtraPrinting.BorderSide.None, System.Drawing.Color.Transparent);
            x = lw + 12f;
        }

        // Columna izquierda: empresa y sus datos.
        float w = (ancho * 0.55f) - x;
        Texto(g, membrete.Nombre, new System.Drawing.RectangleF(x, 0, w, 18f), 12.5f, FontStyle.Bold, System.Drawing.Color.Black);

        string datos = Unir("  ·  ",
            membrete.Rfc.Length > 0 ? "RFC: " + membrete.Rfc : null,
            membrete.Contacto);
        Texto(g, datos, new System.Drawing.RectangleF(x, 19f, w, 13f), 7.5f, FontStyle.Regular, System.Drawing.Color.DimGray);

        // Columna derecha: el título del reporte, la nota de unidades de venta y el
        // periodo; debajo, a todo lo ancho, el título y los filtros aplicados sobre una
        // línea del color de cabecera.
        float x2 = ancho * 0.55f;
        float w2 = ancho - x2;
        Texto(g, "KARDEX DE ALMACÉN", new System.Drawing.RectangleF(x2, 0, w2, 18f), 13f, FontStyle.Bold,
            cfg.ColorCabeceraFondo, TextAlignment.MiddleRight);
        Texto(g, valores ? $"A {nombreCosto} · en unidades de venta" : "En unidades de venta",
            new System.Drawing.RectangleF(x2, 19f, w2, 13f), 8f, FontStyle.Regular, System.Drawing.Color.DimGray, TextAlignment.MiddleRight);
        Texto(g, $"Del {FormatoFechaDocumento.SoloFecha(enc.Desde)} al {FormatoFechaDocumento.SoloFecha(enc.Hasta)}",
            new System.Drawing.RectangleF(x2, 33f, w2, 13f), 8.5f, FontStyle.Bold, System.Drawing.Color.Black, TextAlignment.MiddleRight);

        string filtro = Unir("   ·   ", enc.Titulo, enc.Filtro);
        g.DefaultBrickStyle = Estilo(8.5f, FontStyle.Regular, System.Drawing.Color.Black, System.Drawing.Color.Transparent, TextAlignment.MiddleLeft);
        // The header colour and the thicker border apply only to the bottom line under the title
        // and filters.
        g.DefaultBrickStyle.BorderColor = cfg.ColorCabeceraFondo;
        g.DefaultBrickStyle.BorderWidth = 1.5f;
        g.DrawString(filtro, System.Drawing.Color.Black,
            new System.Drawing.RectangleF(0, 52f, ancho, 16f), DevExpress.XtraPrinting.BorderSide.Bottom);
    }

    // La barra de nombres de columna que se repite arriba de cada página.
    private static void TitulosColumna(BrickGraphics g, ReporteConfig cfg, List<Columna> cols)
    {
        float ancho = Ancho(g);
        float[] xs = Posiciones(cols, ancho);
        for (int i = 0; i < cols.Count; i++)
        {
            Celda(g, cols[i].Titulo, xs[i], xs[i + 1], 2f, 18f, 8f, FontStyle.Bold,
                cfg.ColorCabeceraTexto,
                cfg.ColorCabeceraFondo, cols[i].Alineacion,
                DevExpress.XtraPrinting.BorderSide.None, cfg.ColorCabeceraFondo);
        }
    }

    // Por cada artículo el movimiento del periodo, con el saldo inicial arriba y el total abajo.
    private static void Detalle(BrickGraphics g, ReporteConfig cfg, List<Columna> cols, KardexService.DocumentoKardex doc, Encabezado enc)
    {
        KardexValorizado.Documento d = doc.Documento;
        float ancho = Ancho(g);
        float[] xs = Posiciones(cols, ancho);
        // Las columnas de cantidades y valores se ubican a partir de la de entradas.
        int ColEntradas = cols.FindIndex(c => c.Titulo == "Entradas");
        int ColTalla = cols.FindIndex(c => c.Titulo == "Talla");

        float y = 4f;

        // With no sections, a single message is drawn and the table has no rows.
        if (d.Secciones.Count == 0)
        {
            Texto(g, "No hay movimientos ni existencia en el periodo con los filtros elegidos.",
                new System.Drawing.RectangleF(0, y + 10f, ancho, 16f), 9f, FontStyle.Italic, System.Drawing.Color.DimGray);
            return;
        }

        (System.Drawing.Color fondoArt, System.Drawing.Color textoArt) = ColorSemantico.Suave(ColorSemantico.Neutro); // titular de artículo

        foreach (KardexValorizado.Seccion sec in d.Secciones)
        {
            // When the item has no registered unit, unidad stays null and the title omits the
            // parenthesis.
            doc.Unidades.TryGetValue(sec.IdArticulo, out string? unidad);
            string titular = sec.Articulo + (string.IsNullOrWhiteSpace(unidad) ? "" : "   (" + unidad + ")");
            Celda(g, titular, 0f, ancho * 0.62f, y, 20f, 9.5f, FontStyle.Bold, textoArt, fondoArt, TextAlignment.MiddleLeft,
                DevExpress.XtraPrinting.BorderSide.None, fondoArt);
            Celda(g, "Almacén: " + sec.Almacen, ancho * 0.62f, ancho, y, 20f, 9f, FontStyle.Bold, textoArt, fondoArt, TextAlignment.MiddleRight,
                DevExpress.XtraPrinting.BorderSide.None, fondoArt);
            y += 21f;

            // El inicial, como si fuera un movimiento más.
            var inicial = new string[cols.Count];
            // The opening row is dated at the start of the period.
            inicial[0] = FormatoFechaDocumento.SoloFecha(enc.Desde);
            inicial[1] = "Saldo inicial";
            // The initial-balance row and the total row locate their cells by offset from
            // «Entradas». This only works while Columnas keeps the order Entradas, Salidas, Saldo,
            // then Costo, Entradas $, Salidas $, Saldo $, back to back. With values, +2 is Saldo,
            // +3 the cost, +6 Saldo $. Inserting a column inside that block shifts every one of
            // them.
            inicial[ColEntradas + 2] = Cant(sec.InicialUnidades); // «Saldo», dos columnas después de las entradas
            if (d.IncluyeValores)
            {
                inicial[ColEntradas + 3] = sec.InicialCosto is decimal ini ? Costo(ini) : ""; // «Costo…», tres después
                inicial[ColEntradas + 6] = Pesos(sec.InicialValor) + (sec.InicialValorIncompleto ? " *" : ""); // «Saldo $», seis después
            }
            Fila(g, cols, xs, y, inicial, FontStyle.Italic, System.Drawing.Color.Black, System.Drawing.Color.WhiteSmoke);
            y += AltoRenglon;

            int zebra = 0;
            foreach (KardexValorizado.Renglon r in sec.Renglones)
            {
                var v = new string[cols.Count];
                v[0] = FormatoFechaDocumento.SoloFecha(r.Fecha);
                v[1] = r.Concepto;
                v[2] = r.Documento;
                if (ColTalla >= 0) v[ColTalla] = r.Talla;
                // A zero quantity leaves the cell empty rather than printing 0.00.
                v[ColEntradas] = r.Entrada == 0 ? "" : Cant(r.Entrada);
                v[ColEntradas + 1] = r.Salida == 0 ? "" : Cant(r.Salida);
                // ◆ marks a balance that does not follow from the previous balance plus this
                // movement.
                v[ColEntradas + 2] = Cant(r.Saldo) + (r.Brinco ? " ◆" : ""); // ◆ marca un saldo que no cuadra
                if (d.IncluyeValores)
                {
                    // A row without a cost shows «sin costo», and † marks a cost taken from today
                    // rather than from the movement's day.
                    v[ColEntradas + 3] = r.Costo is decimal co ? Costo(co) + (r.CostoDeHoy ? " †" : "") : "sin costo";
                    // An amount is shown only when the row also moved that quantity. A value with
                    // a zero quantity stays blank.
                    v[ColEntradas + 4] = r.ValorEntrada is decimal ve && r.Entrada != 0 ? Pesos(ve) : "";
                    v[ColEntradas + 5] = r.ValorSalida is decimal vs && r.Salida != 0 ? Pesos(vs) : "";
                    v[ColEntradas + 6] = Pesos(r.SaldoValor) + (r.SaldoValorIncompleto ? " *" : "");
                }
                // The zebra counter starts at 0, so the first movement is white. It then
                // alternates with WhiteSmoke, which means the WhiteSmoke initial row never touches
                // a WhiteSmoke row directly below it.
                Fila(g, cols, xs, y, v, FontStyle.Regular, System.Drawing.Color.Black, zebra++ % 2 == 1 ? System.Drawing.Color.WhiteSmoke : System.Drawing.Color.White);
                if (r.Brinco)
                {
                    (System.Drawing.Color fondoBrinco, System.Drawing.Color textoBrinco) = ColorSemantico.Suave(ColorSemantico.Alerta); // existencia que brincó de un movimiento al otro
                    // The balance cell is drawn again on top of the plain row, in alert colours
                    // and bold. It reuses the already formatted text with its ◆ mark.
                    Celda(g, v[ColEntradas + 2], xs[ColEntradas + 2], xs[ColEntradas + 3], y, AltoRenglon, 8f, FontStyle.Bold, textoBrinco, fondoBrinco, TextAlignment.MiddleRight,
                        DevExpress.XtraPrinting.BorderSide.None, fondoBrinco);
                }
                y += AltoRenglon;
            }

            // El total del periodo: mismo formato, con borde superior grueso.
            var tot = new string[cols.Count];
            tot[0] = "TOTAL";
            // The singular is used only for exactly one movement; zero and many use the plural
            // with thousands separators.
            tot[1] = sec.Renglones.Count == 1 ? "1 movimiento" : $"{sec.Renglones.Count:#,##0} movimientos";
            tot[ColEntradas] = Cant(sec.TotalEntradas);
            tot[ColEntradas + 1] = Cant(sec.TotalSalidas);
            tot[ColEntradas + 2] = Cant(sec.SaldoFinal);
            if (d.IncluyeValores)
            {
                tot[ColEntradas + 3] = sec.FinalCosto is decimal fc ? Costo(fc) : "";
                tot[ColEntradas + 4] = Pesos(sec.ValorEntradas);
                tot[ColEntradas + 5] = Pesos(sec.ValorSalidas);
                tot[ColEntradas + 6] = Pesos(sec.SaldoValorFinal) + (sec.SaldoValorIncompleto ? " *" : "");
            }
            for (int i = 0; i < cols.Count; i++)
            {
                // Columns the total row does not fill, such as Documento or Talla, are null in tot
                // and print empty.
                Celda(g, tot[i] ?? "", xs[i], xs[i + 1], y, 17f, 8.5f, FontStyle.Bold,
                    cfg.ColorCabeceraFondo, System.Drawing.Color.White,
                    // El número de movimientos va a la izquierda, en la columna del concepto.
                    i == 1 ? TextAlignment.MiddleLeft : cols[i].Alineacion,
                    DevExpress.XtraPrinting.BorderSide.Top, cfg.ColorCabeceraFondo, 1.2f);
            }
            // The extra space after the total separates it from the summary box.
            y += 22f;

            y = Resumen(g, sec, d.IncluyeValores, ancho, y);
            // Space between one item and the next.
            y += 16f;
        }
    }

    // El resumen del cierre, el mismo de la pantalla: qué conceptos sumaron qué
    // renglones, y cómo queda la conciliación.
    private static float Resumen(BrickGraphics g, KardexValorizado.Seccion sec, bool valores, float ancho, float y)
    {
        // With no summary lines and no unexplained difference there is nothing to reconcile, and y
        // is returned unchanged.
        if (sec.Resumen.Count == 0 && sec.DiferenciaNoExplicada == 0)
            return y;

        // El cuadro ocupa el 60 % derecho del ancho de la página.
        float desde = ancho * 0.4f;
        float cuanto = ancho - desde;
        // The fractions are positions inside the right 60 % of the page. Example: ancho 1000 gives
        // desde 400 and cuanto 600, so without values the edges are 400, 712, 784, 892, 1000.
        float[] xs = (valores ? new[] { 0f, .36f, .46f, .58f, .70f, .85f, 1f } : new[] { 0f, .52f, .64f, .82f, 1f })
            .Select(f => desde + (f * cuanto)).ToArray();
        string[] heads = valores
            ? ["Resumen por concepto", "Movs.", "Entradas", "Salidas", "Entradas $", "Salidas $"]
            : ["Resumen por concepto", "Movs.", "Entradas", "Salidas"];
        for (int i = 0; i < heads.Length; i++)
            Celda(g, heads[i], xs[i], xs[i + 1], y, 14f, 7.5f, FontStyle.Bold,
                System.Drawing.Color.DimGray, System.Drawing.Color.White,
                i == 0 ? TextAlignment.MiddleLeft : TextAlignment.MiddleRight,
                DevExpress.XtraPrinting.BorderSide.Bottom, System.Drawing.Color.Gainsboro);
        y += AltoRenglon;

        foreach (KardexValorizado.LineaResumen l in sec.Resumen)
        {
            var t = valores
                ? new[] { l.Concepto, l.Movimientos.ToString("#,##0", Inv), Cero(l.Entradas, Cant), Cero(l.Salidas, Cant), Cero(l.ValorEntradas, Pesos), Cero(l.ValorSalidas, Pesos) }
                : new[] { l.Concepto, l.Movimientos.ToString("#,##0", Inv), Cero(l.Entradas, Cant), Cero(l.Salidas, Cant) };
            for (int i = 0; i < t.Length; i++)
                Celda(g, t[i], xs[i], xs[i + 1], y, 13f, 7.5f, FontStyle.Regular,
                    System.Drawing.Color.Black, System.Drawing.Color.White,
                    i == 0 ? TextAlignment.MiddleLeft : TextAlignment.MiddleRight,
                    DevExpress.XtraPrinting.BorderSide.None, System.Drawing.Color.White);
            y += 13f;
        }
        y += 3f;

        bool cuadra = sec.DiferenciaNoExplicada == 0;
        // The computed balance is opening + entries − exits. The check mark appears only when the
        // service reports no unexplained difference.
        string linea = $"Unidades:  {Cant(sec.InicialUnidades)} inicial + {Cant(sec.TotalEntradas)} − {Cant(sec.TotalSalidas)} = {Cant(sec.InicialUnidades + sec.TotalEntradas - sec.TotalSalidas)}"
                     + (cuadra ? "   ✓ cuadra con el libro" : "");
        Texto(g, linea, new System.Drawing.RectangleF(desde, y, cuanto, 12f), 7.5f, FontStyle.Regular, System.Drawing.Color.DimGray);
        y += 13f;

        if (!cuadra)
        {
            (System.Drawing.Color fondoAlerta, System.Drawing.Color textoAlerta) = ColorSemantico.Suave(ColorSemantico.Alerta);
            // Only a positive difference gets an explicit «+». Cant already writes negatives with
            // the − sign.
            string dif = (sec.DiferenciaNoExplicada > 0 ? "+" : "") + Cant(sec.DiferenciaNoExplicada);
            Celda(g, $"◆ El libro registra {Cant(sec.SaldoFinal)}: {dif} que ningún movimiento explica (renglones marcados ◆).",
                desde, ancho, y, 14f, 7.5f, FontStyle.Bold,
                textoAlerta, fondoAlerta, TextAlignment.MiddleLeft,
                DevExpress.XtraPrinting.BorderSide.None, fondoAlerta);
            y += AltoRenglon;
        }

        if (valores)
        {
            // A null VariacionPorCosto means the value cannot be reconciled. In that case the
            // formula line is replaced by the explanation.
            string val = sec.VariacionPorCosto is not decimal varCosto
                ? "Valor: no se puede conciliar, hay movimientos o existencias sin costo («sin costo» o «*»)."
                : $"Valor:  {Pesos(sec.InicialValor)} inicial + {Pesos(sec.ValorEntradas)} − {Pesos(sec.ValorSalidas)}"
                  + (sec.ValorNoExplicado == 0 ? "" : $" {(sec.ValorNoExplicado > 0 ? "+" : "−")} {Pesos(Math.Abs(sec.ValorNoExplicado))} no explicado ◆")
                  + (varCosto == 0 ? "" : $" {(varCosto > 0 ? "+" : "−")} {Pesos(Math.Abs(varCosto))} por cambio de costo")
                  + $" = {Pesos(sec.SaldoValorFinal)}";
            Texto(g, val, new System.Drawing.RectangleF(desde, y, cuanto, 12f), 7.5f, FontStyle.Regular, System.Drawing.Color.DimGray);
            y += 13f;
        }
        return y;
    }

    // La nota bajo el último artículo: qué significa cada precio y cada marca.
    // Va al pie del reporte, no al de página, para que quepan todas las líneas.
    private static void Notas(BrickGraphics g, KardexValorizado.Documento d, string nombreCosto)
    {
        float ancho = Ancho(g);
        var notas = new List<string>();
        if (d.IncluyeValores)
        {
            notas.Add($"Valuado a {nombreCosto}, el que el almacén tenía al registrarse cada movimiento: entradas y salidas a ese costo; saldo en valor = existencia × costo.");
            notas.Add("«Por cambio de costo» es lo que el valor del saldo cambió porque el costo se movió (normalmente, por una compra).");
            if (d.RenglonesCostoDeHoy > 0)
                notas.Add($"† {d.RenglonesCostoDeHoy:#,##0} movimiento(s) no guardaron el costo de su día y se valuaron con el costo de hoy.");
            if (d.RenglonesSinCosto > 0)
                notas.Add($"{d.RenglonesSinCosto:#,##0} movimiento(s) sin costo: no suman dinero. * El saldo en valor no incluye existencias sin costo.");
        }
        else
        {
            // Without the cost permission the document carries no values, so only this note
            // explains why the amounts are missing.
            notas.Add("Sin importes: ver costos requiere el permiso «Ver costos» (FUNC_INV_COSTOS).");
        }
        notas.Add("Saldo = la existencia que el sistema registró en cada movimiento, sumada por talla.");
        // The ◆ note appears only if at least one section has an unexplained difference.
        if (d.Secciones.Any(s => s.DiferenciaNoExplicada != 0))
            notas.Add("◆ El libro no cuadra en ese renglón: su existencia no es la anterior más lo que se movió (un ajuste directo o un movimiento sin renglón).");

        float y = 8f;
        foreach (string nota in notas)
        {
            Texto(g, nota, new System.Drawing.RectangleF(0, y, ancho, 12f), 7f, FontStyle.Italic, System.Drawing.Color.DimGray);
            y += 12f;
        }
    }

    // El pie de página: tienda, caja, usuario de sesión y fecha de impresión, según la
    // configuración, y el número de página.
    private static void Pie(BrickGraphics g, ReporteConfig cfg, float w)
    {
        var partes = new List<string>();
        // Store and register names appear only if the configuration enables them and the session
        // has them.
        if (cfg.IncluirCajaTienda)
        {
            if (!string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreTienda)) partes.Add("Tienda: " + Program.UsuarioActual!.NombreTienda);
            if (!string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCaja)) partes.Add("Caja: " + Program.UsuarioActual!.NombreCaja);
        }
        if (cfg.IncluirUsuario && !string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCompleto))
            partes.Add("Emitió: " + Program.UsuarioActual!.NombreCompleto);
        if (cfg.IncluirFecha)
            partes.Add("Impreso: " + FormatoFechaDocumento.FechaHora(HorarioSistema.Ahora()));

        g.DefaultBrickStyle = Estilo(7.5f, FontStyle.Regular, System.Drawing.Color.DimGray, System.Drawing.Color.Transparent, TextAlignment.MiddleLeft);
        g.DefaultBrickStyle.BorderColor = System.Drawing.Color.Gainsboro;
        g.DrawString(string.Join("     ", partes), System.Drawing.Color.DimGray,
            new System.Drawing.RectangleF(0, 6f, w * 0.72f, 14f), DevExpress.XtraPrinting.BorderSide.Top);

        // A failure while drawing the page counter leaves the footer text already drawn above.
        try
        {
            // The right-aligned style must be set before DrawPageInfo, because the brick takes the
            // style current at that moment.
            g.DefaultBrickStyle = Estilo(7.5f, FontStyle.Regular, System.Drawing.Color.DimGray, System.Drawing.Color.Transparent, TextAlignment.MiddleRight);
            g.DefaultBrickStyle.BorderColor = System.Drawing.Color.Gainsboro;
            DevExpress.XtraPrinting.PageInfoBrick? pi = g.DrawPageInfo(DevExpress.XtraPrinting.PageInfo.NumberOfTotal, "Página {0} de {1}",
                System.Drawing.Color.DimGray, new System.Drawing.RectangleF(w * 0.72f, 6f, w * 0.28f, 14f), DevExpress.XtraPrinting.BorderSide.Top);
            if (pi is not null)
            {
                DevExpress.XtraPrinting.PageInfoBrick info = pi;
                info.Alignment = DevExpress.XtraPrinting.BrickAlignment.Far;
            }
        }
        catch { /* el pie de página debe quedar aunque no se pueda contar las páginas */ }
    }

    // —— auxiliares ——

    // Dibuja un renglón completo —varias celdas a la misma altura— reusando la
    // geometría del kardex, cada celda con la receta del cuerpo de la tabla.
    private static void Fila(BrickGraphics g, List<Columna> cols, float[] xs, float y, string[] v, FontStyle fs, System.Drawing.Color texto, System.Drawing.Color fondo)
    {
        for (int i = 0; i < cols.Count; i++)
            Celda(g, v[i] ?? "", xs[i], xs[i + 1], y, AltoRenglon, 8f, fs, texto, fondo, cols[i].Alineacion,
                DevExpress.XtraPrinting.BorderSide.None, fondo);
    }

    /// <summary>
    /// Una celda de la tabla: el texto en su rectángulo, con su letra, colores, bordes y
    /// alineación; no se parte entre páginas.
    /// </summary>
    private static void Celda(BrickGraphics g, string texto, float x0, float x1, float y, float h, float pt, FontStyle fs,
        System.Drawing.Color color, System.Drawing.Color fondo, TextAlignment al, DevExpress.XtraPrinting.BorderSide lados, System.Drawing.Color borde, float grueso = 0.5f)
    {
        BrickStyle st = Estilo(pt, fs, color, fondo, al);
        st.BorderColor = borde;
        st.BorderWidth = grueso;
        g.DefaultBrickStyle = st;
        NoPartir(g.DrawString(texto, color, new System.Drawing.RectangleF(x0, y, Math.Max(4f, x1 - x0), h), lados));
    }

    /// <summary>
    /// Texto suelto, sin bordes ni fondo. <paramref name="envolver"/> parte en líneas lo que
    /// no cabe en el ancho; si no, queda en un solo renglón.
    /// </summary>
    private static void Texto(BrickGraphics g, string texto, System.Drawing.RectangleF r, float pt, FontStyle fs, System.Drawing.Color color,
        TextAlignment al = TextAlignment.MiddleLeft, bool envolver = false)
    {
        g.DefaultBrickStyle = Estilo(pt, fs, color, System.Drawing.Color.Transparent, al, envolver);
        NoPartir(g.DrawString(texto ?? "", color, r, DevExpress.XtraPrinting.BorderSide.None));
    }

    private static void NoPartir(DevExpress.XtraPrinting.Brick b)
    {
        // Marking a brick as not separable keeps a row from being split across two pages. Bricks
        // that are not VisualBrick are left as they are.
        if (b is VisualBrick vb) try { vb.SeparableVert = false; } catch { }
    }

    private static BrickStyle Estilo(float pt, FontStyle fs, System.Drawing.Color color, System.Drawing.Color fondo, TextAlignment al, bool envolver = false) => new()
    {
        Font = Fuente(pt, fs),
        ForeColor = color,
        BackColor = fondo,
        BorderColor = color,
        Sides = DevExpress.XtraPrinting.BorderSide.None,
        BorderWidth = 0.5f,
        Padding = new PaddingInfo(4f, 4f, 0f, 0f, 96f),
        StringFormat = BrickStringFormat.Create(al, envolver)
    };

    // Letra de la configuración (Familia), o Segoe UI. La trae el
    // <see cref="EstiloImpreso.Fuente"/>.
    private static Font Fuente(float pt, FontStyle fs) => EstiloImpreso.Fuente(_familia, pt, fs);

    // El ancho útil de la página, sacado del área donde se está dibujando.
    private static float Ancho(BrickGraphics g)
    {
        float w = g.ClientPageSize.Width;
        // A non-positive client width falls back to 1000, so the width-based positions never
        // collapse to zero.
        return w > 0 ? w : 1000f;
    }

    // Dos decimales como mínimo y hasta cuatro: «1,234.50», «1.2575».
    private static string Cant(decimal d) => d.ToString("#,##0.00##;−#,##0.00##;0.00", Inv);

    /// <summary>
    /// Unit costs keep up to four decimals, as in «$12.3456».
    /// </summary>
    private static string Costo(decimal d) => "$" + d.ToString("#,##0.00##", Inv);

    /// <summary>
    /// The sign goes before the currency symbol: −1234.5 → «−$1,234.50».
    /// </summary>
    private static string Pesos(decimal d) => (d < 0 ? "−$" : "$") + Math.Abs(d).ToString("#,##0.00", Inv);

    // Una celda sin valor queda vacía, no con un cero que parece que ahí pasó algo.
    private static string Cero(decimal d, Func<decimal, string> f) => d == 0 ? "" : f(d);

    private static string Unir(string sep, params string?[] partes)
        => string.Join(sep, partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
}
