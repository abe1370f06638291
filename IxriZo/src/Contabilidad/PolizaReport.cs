/*
 * Builds a DevExpress report that prints one or more accounting entries (pólizas) from data
 * already loaded. The constructor flattens every entry into a single DataTable in which each row
 * is one line item carrying copies of its entry's header, totals, notes and visibility flags.
 * Bands are then bound to that table's columns by expressions. Rows are grouped by IdPoliza at two
 * levels: the outer group starts each entry on a new page with its letterhead and data panel, and
 * the inner group repeats the column headings. The matching footers print the sums and the balance
 * check, then the fiscal receipts, notes and signatures as sub-bands that the boolean columns show
 * or hide.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using Margins = System.Drawing.Printing.Margins;

namespace IxriZo.Contabilidad;

/// <summary>
/// Reporte impreso de una o varias pólizas contables.
/// <para>
/// El membrete, el título y el identificador de la póliza, su fecha, periodo,
/// origen y estatus, las partidas con su cargo y su abono, las sumas y el
/// cuadre, los comprobantes fiscales que la amparan, las notas y las firmas.
/// </para>
/// </summary>
internal sealed class PolizaReport : XtraReport
{
    /// <summary>
    /// Printable width in report units: Letter is 850 hundredths of an inch wide, minus the 40 + 40
    /// side margins set in the constructor, which gives 770. Every band lays out its controls
    /// against this width.
    /// </summary>
    private const float Util = 770f;

    /// <summary>
    /// Column layout shared by the headings and the detail row. Each X equals the previous X plus
    /// its W (0+24=24, 24+92=116, up to 665+105=770), so the headings line up with the detail
    /// cells, which use only W. Sumas reads entries 4 and 5 by index, so reordering them moves the
    /// total boxes.
    /// </summary>
    private static readonly (string Encabezado, string Nombre, float X, float W, TextAlignment Alineacion)[] Columnas =
    [
        ("#",                  "Renglon",        0f,   24f,  TextAlignment.MiddleRight),
        ("Cuenta",             "Cuenta",         24f,  92f,  TextAlignment.MiddleLeft),
        ("Nombre de la cuenta","NombreCuenta",  116f, 178f, TextAlignment.MiddleLeft),
        ("Concepto",           "Concepto",       294f, 266f, TextAlignment.MiddleLeft),
        ("Cargo",              "Cargo",          560f, 105f, TextAlignment.MiddleRight),
        ("Abono",              "Abono",          665f, 105f, TextAlignment.MiddleRight)
    ];

    /// <summary>
    /// Font family used by every font that Dx builds.
    /// </summary>
    private readonly string _familia;
    private readonly ReporteConfig _cfg;

    /// <param name="polizas">
    /// Las pólizas a imprimir, ya cargadas: el reporte no abre ninguna conexión.
    /// </param>
    /// <param name="cfg">La configuración del reporte: letra, colores, pie y marca de agua.</param>
    /// <param name="logo">El membrete; el reporte lo libera al desecharse.</param>
    /// <param name="firmas">Los renglones de firma, según <c>FirmasDocumento</c>.</param>
    public PolizaReport(IReadOnlyList<PolizaImpresa> polizas, ReporteConfig cfg,
        System.Drawing.Image? logo, string firmas)
    {
        // The config is stored before any band is built because Encabezado, Titulos, Sumas, Cierre
        // and Pie read its colors and footer text.
        _cfg = cfg;
        _familia = EstiloImpreso.Familia(cfg, "Segoe UI");

        PaperKind = DXPaperKind.Letter;
        // These margins match the 40 and 36 heights given to the top and bottom margin bands
        // below.
        Margins = new Margins(40, 40, 40, 36);
        Font = Dx(8f);
        // A single entry names the document by its identifier; several entries name it by their
        // count, e.g. 3 entries give "Pólizas contables (3)".
        DisplayName = polizas.Count == 1
            ? $"Póliza {PolizaImpresion.Identificador(polizas[0].Encabezado)}"
            : $"Pólizas contables ({polizas.Count})";
        // The report takes no parameters, so the preview does not prompt for any.
        RequestParameters = false;
        // The data is built once, eagerly; every band below binds to its columns by name through
        // expressions.
        DataSource = ArmarDatos(polizas, cfg);

        // El gris de un renglón sí y otro no.
        StyleSheet.Add(new XRControlStyle { Name = "alterno", BackColor = Color.WhiteSmoke });

        var top = new TopMarginBand { HeightF = 40 };
        var bottom = new BottomMarginBand { HeightF = 36 };
        // The outer group header is kept in a variable because Pie uses it as the running band for
        // per-entry page numbers.
        var gh = Encabezado(logo);

        // Band order here is only the collection order; DevExpress places each band by its kind
        // and group level.
        Bands.AddRange([top, gh, Titulos(), Detalle(), Sumas(), Cierre(firmas), Pie(gh), bottom]);

        // The watermark text comes from all entry headers together; an empty result is passed as
        // null.
        string marca = PolizaImpresion.MarcaDelDocumento(polizas.Select(p => p.Encabezado));
        EstiloImpreso.AplicarMarcaAgua(this, cfg, marca.Length > 0 ? marca : null);
    }

    // ----- el motor ---------------------------------------------------------

    private static DataTable ArmarDatos(IReadOnlyList<PolizaImpresa> polizas, ReporteConfig cfg)
    {
        // Una sola tabla: la póliza, sus renglones y sus totales.
        var t = new DataTable("Renglones");

        // IdPoliza groups the rows and Orden numbers them. Both precede the string columns, which
        // therefore start at index 2, the offset that Fila uses to copy the shared values by
        // position.
        t.Columns.Add("IdPoliza", typeof(int));
        t.Columns.Add("Orden", typeof(int));
        // The first 25 names here must match, one for one and in order, the 25 values of comunes
        // below. Fila writes comunes[i] to column i + 2, so inserting or moving a name on either
        // side shifts every later value into the wrong column.
        foreach (string c in new[]
        {
            "Titulo", "Identificador", "Interno", "Fecha", "Periodo", "Concepto",
            "Origen", "Tienda", "RazonSocial", "Estatus", "Capturo", "Aprobo",
            "MembreteNombre", "MembreteRfc", "MembreteContacto",
            "SumaCargos", "SumaAbonos", "Cuadre", "ConLetra", "Notas", "Estampa",
            "Tono", "Partidas", "Cfdi", "CfdiLista",
            // La fila de la partida.
            "Renglon", "Cuenta", "NombreCuenta", "ConceptoPartida", "Cargo", "Abono"
        })
        {
            t.Columns.Add(c, typeof(string));
        }

        // Columnas de visibilidad.
        t.Columns.Add("Cuadra", typeof(bool));
        // These flags drive the Visible bindings of the balance labels and of the receipt and note
        // sub-bands.
        t.Columns.Add("HayCfdi", typeof(bool));
        t.Columns.Add("HayNotas", typeof(bool));

        // El membrete de la razón principal.
        var membrete = EstiloImpreso.LeerMembrete(cfg);

        // Orden keeps counting across entries, so it is unique in the whole table rather than per
        // entry.
        int orden = 0;
        foreach (var p in polizas)
        {
            var e = p.Encabezado;
            var tot = PolizaImpresion.Totales(p.Partidas);
            var (estampa, tono) = PolizaImpresion.Estampa(e);

            // The emitter shown in the letterhead defaults to the main company's letterhead; an
            // entry with its own razón social replaces the name and the RFC.
            string nombreEmisor = membrete.Nombre;
            string rfcEmisor = membrete.Rfc;
            string contactoEmisor = membrete.Contacto;
            if (e.RazonSocial.Length > 0)
            {
                // Los datos de contacto son del membrete de la principal: si la
                // razón tiene otro RFC, se omite el contacto.
                bool mismoRfc = e.Rfc.Length > 0 &&
                                string.Equals(e.Rfc, membrete.Rfc, StringComparison.OrdinalIgnoreCase);
                nombreEmisor = e.RazonSocial;
                rfcEmisor = e.Rfc;
                // Example: if the entry's RFC equals the letterhead RFC except for letter case,
                // the contact is kept. An empty entry RFC always clears it, since mismoRfc
                // requires a non-empty RFC.
                if (!mismoRfc) contactoEmisor = string.Empty;
            }

            // The entry's legends come before the warnings read from it. The joined list fills
            // Notas, and its count sets HayNotas.
            var notas = new List<string>();
            notas.AddRange(PolizaImpresion.Leyendas(e));
            notas.AddRange(PolizaImpresion.Avisos(p));

            string tonoTexto = tono.ToString();
            // The RazonSocial column receives the name and the RFC joined, e.g. "R · X". It is
            // empty when the entry has no razón social, which the header then prints as 'La
            // principal'.
            string contribuyente = e.RazonSocial.Length > 0 ? Unir(" · ", e.RazonSocial, e.Rfc) : string.Empty;
            // Capturo and Aprobo join the user and the formatted timestamp. Unir drops a missing
            // user or date, and when both are missing the result is an empty string.
            string capturado = Unir(" · ", e.CapturadaPor,
                e.FechaCaptura is { } c ? FormatoFechaDocumento.FechaHora(c) : null);
            string aprobada = Unir(" · ", e.AprobadaPor,
                e.FechaAprobacion is { } a ? FormatoFechaDocumento.FechaHora(a) : null);
            // One line per receipt: the upper-cased UUID, the RFC and the amount, separated by
            // four spaces. No receipts give an empty string and HayCfdi false.
            string cfdiLista = string.Join(Environment.NewLine,
                p.Comprobantes.Select(c => $"{c.Uuid.ToUpperInvariant()}    {c.Rfc}    {PolizaImpresion.Pesos(c.Monto)}"));

            // Los valores que comparten todos los renglones de la póliza.
            var comunes = new object[]
            {
                PolizaImpresion.Titulo(e.Tipo), PolizaImpresion.Identificador(e),
                Unir("  ·  ", $"Núm. interno {e.IdPoliza}", e.Folio.Length > 0 ? "Folio " + e.Folio : null),
                FormatoFechaDocumento.SoloFecha(e.Fecha), PolizaImpresion.Periodo(e.Fecha, e.EnAjuste),
                e.Concepto, PolizaImpresion.Origen(e), e.Tienda, contribuyente, PolizaImpresion.Estatus(e),
                capturado, aprobada,
                nombreEmisor, rfcEmisor.Length > 0 ? "RFC: " + rfcEmisor : string.Empty, contactoEmisor,
                PolizaImpresion.Pesos(tot.Cargos), PolizaImpresion.Pesos(tot.Abonos),
                tot.Cuadra ? "Sumas iguales: la póliza cuadra."
                           : "NO CUADRA: los cargos y los abonos difieren por " +
                             PolizaImpresion.Pesos(Math.Abs(tot.Diferencia)) + ".",
                "Son: " + NumerosALetras.Convertir(tot.Cargos, "pesos"),
                string.Join(Environment.NewLine, notas), estampa, tonoTexto,
                p.Partidas.Count == 1 ? "1 partida" : $"{p.Partidas.Count} partidas",
                p.Comprobantes.Count == 1 ? "1 comprobante fiscal" : $"{p.Comprobantes.Count} comprobantes fiscales",
                cfdiLista
            };

            // n numbers the partidas from 1 within this entry, written in invariant culture and
            // independent of Orden.
            int n = 0;
            foreach (var part in p.Partidas)
            {
                Fila(
                    (++n).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    part.Cuenta, part.NombreCuenta.Length > 0 ? part.NombreCuenta
                                                              : "(sin nombre en el catálogo)",
                    part.Concepto, PolizaImpresion.Importe(part.Cargo), PolizaImpresion.Importe(part.Abono));
            }

            // An entry with no partidas still gets one placeholder row; without it the entry would
            // have no rows, and its group header, sums and signatures would not print at all.
            if (p.Partidas.Count == 0)
            {
                Fila(string.Empty, string.Empty, string.Empty,
                    "(la póliza no tiene partidas en el libro)", string.Empty, string.Empty);
            }

            // Local function that captures e, p, tot, notas, comunes and orden of the current
            // iteration. It is declared after its calls, which C# allows for local functions.
            void Fila(string n0, string cuenta, string nombreCuenta, string concepto, string cargo, string abono)
            {
                var r = t.NewRow();
                r["IdPoliza"] = e.IdPoliza;
                r["Orden"] = orden++;
                // Positional copy into columns 2 to 26; the ordering rule is described at the
                // column list.
                for (int i = 0; i < comunes.Length; i++) r[i + 2] = comunes[i];
                r["Renglon"] = n0;
                r["Cuenta"] = cuenta;
                r["NombreCuenta"] = nombreCuenta;
                r["ConceptoPartida"] = concepto;
                r["Cargo"] = cargo;
                r["Abono"] = abono;
                // Cuadra is false for an entry without partidas even when the totals are equal, so
                // that entry's footer shows the label for the unbalanced case.
                r["Cuadra"] = tot.Cuadra && p.Partidas.Count > 0;
                r["HayCfdi"] = p.Comprobantes.Count > 0;
                r["HayNotas"] = notas.Count > 0;
                t.Rows.Add(r);
            }
        }

        return t;
    }

    // ----- El encabezado de la póliza --------------------------------------

    private GroupHeaderBand Encabezado(System.Drawing.Image? logo)
    {
        // Outer group (Level 1) on IdPoliza. The page break before the band starts each entry on a
        // new page, and RepeatEveryPage reprints the letterhead and the data when an entry runs
        // over several pages.
        var gh = new GroupHeaderBand
        {
            Name = "ghPoliza", Level = 1, RepeatEveryPage = true,
            PageBreak = PageBreak.BeforeBand, HeightF = 160
        };
        // SortOrder None keeps the rows in table order, so consecutive rows of one entry form one
        // group.
        gh.GroupFields.Add(new GroupField("IdPoliza", XRColumnSortOrder.None));

        // Izquierda: el logo y el membrete.
        float membreteX = 0;
        if (logo is not null)
        {
            const float altoLogo = 46f;
            // The logo is scaled to a height of 46, keeping its aspect ratio, and capped at 130
            // wide. E.g. a 200×100 logo gives a width of 92, so the letterhead starts at 104; a
            // 400×100 logo gives 184, capped to 130. Math.Max guards against a zero height.
            float anchoLogo = Math.Min(130f, logo.Width * altoLogo / Math.Max(1, logo.Height));
            gh.Controls.Add(new XRPictureBox
            {
                ImageSource = new ImageSource(logo),
                Sizing = ImageSizeMode.ZoomImage,
                BoundsF = new RectangleF(0, 0, anchoLogo, altoLogo)
            });
            // The report owns the logo and releases it when the report is disposed, so callers
            // must not dispose it while the report is in use.
            Disposed += (_, _) => logo.Dispose();
            membreteX = anchoLogo + 12f;
        }

        // The left block ends at 423.5, where the right block starts; the right block is therefore
        // 770 − 423.5 = 346.5 wide.
        float membreteW = 423.5f - membreteX;
        gh.Controls.Add(Campo("[MembreteNombre]", membreteX, 0, membreteW, 20, 12, true, Color.Black,
            align: TextAlignment.MiddleLeft));
        gh.Controls.Add(Campo("[MembreteRfc]", membreteX, 20, membreteW, 13, 7.5f, false, EstiloImpreso.Tenue,
            align: TextAlignment.MiddleLeft));
        var contacto = Campo("[MembreteContacto]", membreteX, 33, membreteW, 22, 7, false, EstiloImpreso.Tenue,
            align: TextAlignment.TopLeft);
        contacto.WordWrap = true;
        gh.Controls.Add(contacto);

        // Derecha: la naturaleza de la póliza y su identificador.
        float x2 = 423.5f;
        float w2 = Util - x2;
        var titulo = Campo("[Titulo]", x2, 0, w2, 20, 13, true, _cfg.ColorCabeceraFondo,
            align: TextAlignment.MiddleRight);
        titulo.Name = "lblTituloPoliza";
        gh.Controls.Add(titulo);
        gh.Controls.Add(Campo("[Identificador]", x2, 20, w2, 15, 9.5f, true, Color.Black,
            align: TextAlignment.MiddleRight));
        gh.Controls.Add(Campo("[Interno]", x2, 35, w2, 12, 7, false, EstiloImpreso.Tenue,
            align: TextAlignment.MiddleRight));

        // La estampa de la póliza: una etiqueta por tono, visible solo la del
        // tono que le corresponde.
        foreach (var (tono, color) in new[]
                 {
                     (TonoEstampa.Advertencia, ColorSemantico.Malo),
                     (TonoEstampa.Atencion, ColorSemantico.Alerta),
                     (TonoEstampa.Informativo, ColorSemantico.Neutro)
                 })
        {
            // Three labels share the same box at x 620–770. Each is visible only when Tono equals
            // its enum name, which is what tono.ToString() wrote into the Tono column, so at most
            // one prints; any other tone shows none.
            var (color2, suave) = ColorSemantico.Suave(color);
            var estampa = Campo("[Estampa]", 620f, 49, 150f, 13, 7.5f, true, suave,
                align: TextAlignment.MiddleCenter);
            estampa.BackColor = color2;
            estampa.Borders = BorderSide.All;
            estampa.BorderColor = suave;
            estampa.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                $"[Tono] == '{tono}'"));
            gh.Controls.Add(estampa);
        }

        gh.Controls.Add(new XRLine
        {
            BoundsF = new RectangleF(0, 65, Util, 4),
            ForeColor = _cfg.ColorCabeceraFondo, LineWidth = 2
        });

        // Los datos de la póliza, en dos columnas.
        const float ancho = 373f;
        // Two columns of label and value pairs start at x 8 and 389, each 373 wide (a 70 label
        // plus a 303 value), so the second column ends at 762, inside the 770 panel.
        float rx = 8;
        float rx2 = 389;
        var info = new XRPanel
        {
            BoundsF = new RectangleF(0, 73, Util, 66), BackColor = Color.WhiteSmoke, Borders = BorderSide.None
        };

        Dato(info, "Fecha", "[Fecha]", rx, 4, ancho);
        Dato(info, "Periodo", "[Periodo]", rx2, 4, ancho);
        Dato(info, "Origen", "[Origen]", rx, 18, ancho);
        Dato(info, "Estatus", "[Estatus]", rx2, 18, ancho);
        // Iif expressions replace empty values at print time, so the table keeps the empty
        // strings.
        Dato(info, "Tienda", "Iif([Tienda] == '', 'Toda la empresa', [Tienda])", rx, 32, ancho);
        Dato(info, "Capturó", "Iif([Capturo] == '', 'Proceso automático', [Capturo])", rx2, 32, ancho);
        Dato(info, "Razón social", "Iif([RazonSocial] == '', 'La principal', [RazonSocial])", rx, 46, ancho);
        Dato(info, "Aprobó", "Iif([Aprobo] == '', '—', [Aprobo])", rx2, 46, ancho);
        gh.Controls.Add(info);

        // El concepto, que crece si no cabe en una línea.
        gh.Controls.Add(Campo("'Concepto:'", 0, 144, 70, 14, 8, false, EstiloImpreso.Tenue, align: TextAlignment.TopLeft));
        var concepto = Campo("[Concepto]", 70, 144, 700, 14, 8.5f, true, Color.Black,
            align: TextAlignment.TopLeft);
        concepto.WordWrap = true;
        concepto.CanGrow = true;
        gh.Controls.Add(concepto);
        // The final height of 162 leaves room below the concept line, which ends at 144 + 14 =
        // 158; the concept can still grow past it.
        gh.HeightF = 162;
        return gh;
    }

    /// <summary>
    /// Adds a gray caption, quoted so that the expression yields the literal text, and a bold value
    /// bound to expr, placed 70 units to the caption's right.
    /// </summary>
    private void Dato(XRPanel panel, string etiqueta, string expr, float x, float y, float w)
    {
        panel.Controls.Add(Campo($"'{etiqueta}:'", x, y, 70, 13, 7.5f, false, EstiloImpreso.Tenue,
            align: TextAlignment.MiddleLeft));
        panel.Controls.Add(Campo(expr, x + 70, y, w - 70, 13, 7.5f, true, Color.Black,
            align: TextAlignment.MiddleLeft));
    }

    // ----- Los renglones ----------------------------------------------------

    private GroupHeaderBand Titulos()
    {
        // Inner group (Level 0) on the same key; it repeats the column headings on each page of an
        // entry, below the outer header.
        var gh = new GroupHeaderBand { Name = "ghTitulos", Level = 0, RepeatEveryPage = true, HeightF = 22 };
        gh.GroupFields.Add(new GroupField("IdPoliza", XRColumnSortOrder.None));

        foreach (var (encabezado, nombre, x, w, align) in Columnas)
        {
            var etiqueta = Etiqueta(encabezado, x, 2, w, 18, 7.5f, true, _cfg.ColorCabeceraTexto, align);
            etiqueta.Name = "col" + nombre;
            etiqueta.BackColor = _cfg.ColorCabeceraFondo;
            etiqueta.Padding = new PaddingInfo(4, 4, 0, 0);
            gh.Controls.Add(etiqueta);
        }

        return gh;
    }

    private DetailBand Detalle()
    {
        // Every other detail row uses the WhiteSmoke 'alterno' style registered in the
        // constructor.
        var detail = new DetailBand { HeightF = 16, EvenStyleName = "alterno" };
        var tabla = new XRTable { BoundsF = new RectangleF(0, 0, Util, 16), Borders = BorderSide.Bottom, BorderColor = EstiloImpreso.Raya };
        var fila = new XRTableRow { HeightF = 16 };

        // Cells are placed one after another by width alone, so the X values in Columnas are not
        // read here.
        foreach (var (_, nombre, _, w, align) in Columnas)
        {
            // Only the account name and the concept wrap and grow, which makes the whole row
            // taller for long text.
            bool largo = nombre is "NombreCuenta" or "Concepto";
            var celda = new XRTableCell
            {
                WidthF = w,
                Font = Dx(8, negrita: nombre == "Cuenta"),
                ForeColor = nombre == "Renglon" ? EstiloImpreso.Tenue : Color.Black,
                TextAlignment = align,
                Padding = new PaddingInfo(4, 4, 1, 1),
                WordWrap = largo,
                CanGrow = largo
            };
            // 'Concepto' es el nombre de la columna impresa; el dato de la partida es ConceptoPartida.
            string campo = nombre == "Concepto" ? "ConceptoPartida" : nombre;
            celda.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", $"[{campo}]"));
            fila.Cells.Add(celda);
        }

        tabla.Rows.Add(fila);
        detail.Controls.Add(tabla);
        return detail;
    }

    // ----- Las sumas, el cuadre y el resguardo ------------------------------

    private GroupFooterBand Sumas()
    {
        // Inner group footer that prints once after each entry's partidas; KeepTogether keeps it
        // from splitting across pages.
        var gf = new GroupFooterBand { Name = "gfSumas", Level = 0, HeightF = 58, KeepTogether = true };

        const float w = 105;          // La columna de los cargos y los abonos.
        const float h = 18;
        // The total boxes align with the Cargo and Abono columns through indexes 4 and 5 of
        // Columnas.
        float xCargo = Columnas[4].X;
        float xAbono = Columnas[5].X;

        // The caption fills 0 to 560, right-aligned up to the Cargo column.
        gf.Controls.Add(Campo("[Partidas] + '  ·  SUMAS IGUALES'", 0, 3, xCargo, h, 8, true, Color.Black,
            align: TextAlignment.MiddleRight));
        foreach (var (expr, x) in new[] { ("[SumaCargos]", xCargo), ("[SumaAbonos]", xAbono) })
        {
            var c = Campo(expr, x, 3, w, h, 8.5f, true, Color.Black, align: TextAlignment.MiddleRight);
            c.Borders = BorderSide.Top | BorderSide.Bottom;
            c.BorderColor = _cfg.ColorCabeceraFondo;
            c.BorderWidth = 1.5f;
            c.Padding = new PaddingInfo(4, 4, 0, 0);
            gf.Controls.Add(c);
        }

        // El cuadre: una etiqueta si cuadra y otra si no.
        foreach (var (cuadra, color) in new[]
                 { (true, ColorSemantico.Bueno), (false, ColorSemantico.Malo) })
        {
            var (color2, suave) = ColorSemantico.Suave(color);
            // Both balance labels span 360 to 770 (starting at 560 − 200, with width 200 + 2 ×
            // 105); Cuadra decides which one shows.
            var c = Campo("[Cuadre]", xCargo - 200, 24, 200 + w * 2, 14, 7.5f, true, suave,
                align: TextAlignment.MiddleCenter);
            c.BackColor = color2;
            c.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                cuadra ? "[Cuadra]" : "Not [Cuadra]"));
            gf.Controls.Add(c);
        }

        gf.Controls.Add(Campo("[ConLetra]", 0, 41, Util, 14, 7.5f, false, EstiloImpreso.Tenue,
            align: TextAlignment.MiddleLeft));
        return gf;
    }

    private GroupFooterBand Cierre(string firmas)
    {
        // Outer group footer, only 2 high itself. Its content sits in sub-bands printed in order
        // after it: receipts, then notes, then signatures.
        var gf = new GroupFooterBand { Name = "gfPoliza", Level = 1, HeightF = 2 };

        // Los comprobantes fiscales que amparan la póliza: UUID, RFC y monto.
        var cfdi = new SubBand { HeightF = 40 };
        // Hidden when the entry has no receipts.
        cfdi.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "[HayCfdi]"));
        var tituloCfdi = Campo("'Comprobantes fiscales que la amparan (' + [Cfdi] + '): UUID, RFC e importe'",
            0, 6, Util, 14, 7.5f, true, _cfg.ColorCabeceraFondo, align: TextAlignment.MiddleLeft);
        tituloCfdi.Borders = BorderSide.Bottom;
        tituloCfdi.BorderColor = EstiloImpreso.Raya;
        cfdi.Controls.Add(tituloCfdi);
        var listaCfdi = Campo("[CfdiLista]", 0, 22, Util, 14, 6.5f, false, Color.Black,
            align: TextAlignment.TopLeft);
        listaCfdi.Multiline = true;
        listaCfdi.WordWrap = true;
        listaCfdi.CanGrow = true;
        // The list grows with the receipt count and may split across pages instead of moving whole
        // to the next page.
        listaCfdi.KeepTogether = false;
        cfdi.Controls.Add(listaCfdi);
        gf.SubBands.Add(cfdi);

        // Las notas propias de la póliza y las incoherencias con que se leyó.
        var notas = new SubBand { HeightF = 26 };
        notas.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", "[HayNotas]"));
        var (avisoColor, avisoSuave) = ColorSemantico.Suave(ColorSemantico.Alerta);
        var nota = Campo("[Notas]", 0, 8, Util, 16, 7.5f, true, avisoSuave, align: TextAlignment.TopLeft);
        nota.BackColor = avisoColor;
        nota.Padding = new PaddingInfo(6, 6, 3, 3);
        nota.WordWrap = true;
        nota.Multiline = true;
        nota.CanGrow = true;
        notas.Controls.Add(nota);
        gf.SubBands.Add(notas);

        // Los renglones de firma: una línea y, debajo, su etiqueta.
        var blocks = FirmasDocumento.Bloques(firmas, (int)Util, 150);
        // When the signature text yields no blocks, no signature sub-band is added.
        if (blocks.Count > 0)
        {
            int filas = FirmasDocumento.Renglones(blocks);
            const float alto = 48f;
            // The band height is 34 plus 48 per row; e.g. two rows give 130, enough for the last
            // line at 40 + 48 = 88 and its caption, which ends at 105.
            var bandaFirmas = new SubBand { HeightF = 34 + filas * alto, KeepTogether = true };
            for (int fila = 0; fila < filas; fila++)
            {
                int del = FirmasDocumento.EnRenglon(blocks, fila);
                // A row with no blocks is skipped, which also keeps the division below from
                // dividing by zero.
                if (del <= 0) continue;
                // Each row splits the full width evenly among its blocks. With 3 blocks each slot
                // is 770 / 3 ≈ 256.7, and the line is inset 18 on each side, about 220.7 wide.
                float sello = Util / del;
                foreach (var b in blocks.Where(b => b.Renglon == fila))
                {
                    float x = b.Columna * sello;
                    float y = 40 + fila * alto;
                    // The signature line is an empty label 2 high whose top border draws the
                    // stroke.
                    var linea = Etiqueta(string.Empty, x + 18, y, sello - 36, 2, 7.5f, false, Color.Black,
                        align: TextAlignment.MiddleCenter);
                    linea.Borders = BorderSide.Top;
                    linea.BorderColor = Color.Black;
                    bandaFirmas.Controls.Add(linea);
                    bandaFirmas.Controls.Add(Etiqueta(b.Etiqueta, x + 18, y + 3, sello - 36, 14, 7.5f, true, Color.Black,
                        align: TextAlignment.MiddleCenter));
                }
            }
            gf.SubBands.Add(bandaFirmas);
        }

        return gf;
    }

    // ----- El pie de página -------------------------------------------------

    private PageFooterBand Pie(GroupHeaderBand gh)
    {
        var footer = new PageFooterBand { HeightF = 34 };
        const float left = 0;
        float y = 4;

        // La leyenda que el negocio fija (PiePagina) va arriba del resto del pie.
        if (!string.IsNullOrWhiteSpace(_cfg.PiePagina))
        {
            // The business legend goes first and pushes the rest of the footer down by 13.
            footer.Controls.Add(Etiqueta(_cfg.PiePagina.Trim(), left, y, Util, 12f, 6.5f, false, EstiloImpreso.Tenue,
                align: TextAlignment.MiddleCenter));
            y += 13f;
        }

        // La fecha de emisión y el identificador de la póliza.
        var impreso = Etiqueta(EstiloImpreso.TextoPie(_cfg, "Impreso"), 0, y, 470, 14, 6.5f, false, EstiloImpreso.Tenue,
            align: TextAlignment.MiddleLeft);
        impreso.Borders = BorderSide.Top;
        impreso.BorderColor = EstiloImpreso.Raya;
        footer.Controls.Add(impreso);
        // The identifier is read from the current row, so each entry's pages repeat that entry's
        // identifier.
        var identificador = Campo("[Identificador]", 470, y, 200, 14, 6.5f, false, EstiloImpreso.Tenue,
            align: TextAlignment.MiddleRight);
        identificador.Borders = BorderSide.Top;
        identificador.BorderColor = EstiloImpreso.Raya;
        footer.Controls.Add(identificador);
        // Setting RunningBand to the outer group header makes "Página {0} de {1}" count pages per
        // entry rather than over the whole document.
        footer.Controls.Add(new XRPageInfo
        {
            PageInfo = PageInfo.NumberOfTotal,
            TextFormatString = "Página {0} de {1}",
            RunningBand = gh,
            BoundsF = new RectangleF(670, y, 100, 14),
            Font = Dx(6.5f, negrita: true),
            ForeColor = EstiloImpreso.Tenue,
            TextAlignment = TextAlignment.MiddleRight,
            Borders = BorderSide.Top,
            BorderColor = EstiloImpreso.Raya
        });

        // La versión del producto en el pie.
        footer.Controls.Add(Etiqueta(FirmaProducto.Texto(VersionImpresa.Actual), 0, y + 15f, Util, 11f, 6f,
            false, EstiloImpreso.Tenue, align: TextAlignment.MiddleLeft));

        // The height follows y: 32 without the legend, 45 with it.
        footer.HeightF = y + 28f;
        return footer;
    }

    // ----- Helpers ----------------------------------------------------------

    private DevExpress.Drawing.DXFont Dx(float pt, bool negrita = false) =>
        EstiloImpreso.FuenteDx(_familia, pt, negrita);

    /// <summary>
    /// Base label builder with no borders, no wrapping and small side padding. The width is floored
    /// at 2, so derived widths such as sello − 36 never produce a label narrower than that.
    /// </summary>
    private XRLabel Etiqueta(string texto, float x, float y, float w, float h, float pt,
        bool negrita, Color color, TextAlignment align) => new()
        {
            Text = texto,
            BoundsF = new RectangleF(x, y, Math.Max(2, w), h),
            Font = Dx(pt, negrita),
            ForeColor = color,
            TextAlignment = align,
            Borders = BorderSide.None,
            WordWrap = false,
            Padding = new PaddingInfo(2, 2, 0, 0)
        };

    /// <summary>
    /// Label whose text is an expression evaluated per row before printing; literal text must be
    /// quoted, as in "'Concepto:'".
    /// </summary>
    private XRLabel Campo(string expresion, float x, float y, float w, float h, float pt,
        bool negrita, Color color, TextAlignment align)
    {
        var l = Etiqueta(string.Empty, x, y, w, h, pt, negrita, color, align);
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
        return l;
    }

    /// <summary>
    /// Drops null, empty and whitespace parts and trims the rest; e.g. Unir(" · ", " A ", null,
    /// "B") gives "A · B".
    /// </summary>
    private static string Unir(string sep, params string?[] partes) =>
        string.Join(sep, partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));
}
