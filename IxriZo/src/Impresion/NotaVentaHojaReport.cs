/*
 * Builds a DevExpress sales-note report whose layout scales to the chosen print format: every
 * measurement written for a 770-wide letter page goes through Esc, which multiplies it by the
 * ratio of the format's usable width to 770. The constructor creates hidden parameters and then
 * the bands, and nearly every label gets its text and visibility from BeforePrint expressions over
 * those parameters or the detail row's fields. The caller fills the parameters and then calls
 * PonerTotales, which reads them to build the totals text and calls AcomodarTotales to resize the
 * totals panel. AplicarApariencia can later recolor, change the font and add a watermark from the
 * saved ReporteConfig.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Impresion;

/// <summary>
/// A sealed XtraReport whose bands and controls are all created in code; there is no designer
/// layout.
/// </summary>
public sealed class NotaVentaHojaReport : XtraReport
{
    // ========================== CONFIGURACIÓN ==========================

    private const float UtilCarta = 770f;

    // ========================== ESTADO ==========================

    private readonly float _w;
    /// <summary>
    /// Scale factor from letter-size measurements to the current format; Esc applies it.
    /// </summary>
    private readonly float _k;
    /// <summary>
    /// Base font size that the other sizes are offset from, such as _fs + 5 for the title.
    /// </summary>
    private readonly float _fs;
    /// <summary>
    /// Adds the "Desc." column to the header and detail rows when true.
    /// </summary>
    private readonly bool _conDescuento;

    // Color de marca (ReporteConfig), resuelto en la construcción para que la
    // cabecera sea corporativa y no un color fijo.
    private readonly Color _marca;
    /// <summary>
    /// Text color used on the brand-colored column header cells.
    /// </summary>
    private readonly Color _marcaTexto;

    /// <summary>
    /// Columna de la descripción impresa (no de catálogo), editable por producto.
    /// Si viene vacía, cae a la descripción de despliegue de unidades y, si tampoco hay,
    /// a la descripción del producto.
    /// </summary>
    internal const string ColumnaDescripcion = "DescripcionHoja";

    // ========================== CONSTRUCTOR ==========================

    public NotaVentaHojaReport(FormatoImpresion formato, bool mostrarDescuentoLinea)
    {
        // A null format falls back to letter size, so the report always has real dimensions.
        FormatoImpresion f = formato ?? FormatoImpresion.De(TipoFormatoImpresion.Carta);
        _w = f.Util;
        // With Util 770, _k is 1 and letter measurements are kept; with Util 385, _k is 0.5 and
        // Esc halves every measurement.
        _k = f.Util / UtilCarta;
        // Formats at least 700 wide use 8.5 pt and narrower ones use 7.5 pt.
        _fs = f.Util >= 700f ? 8.5f : 7.5f;
        _conDescuento = mostrarDescuentoLinea;
        // The brand colors are read once here and baked into the controls; a later change to
        // ReporteConfig only shows up through AplicarApariencia.
        var rc = new ReporteConfig();
        _marca = rc.ColorCabeceraFondo;
        _marcaTexto = rc.ColorCabeceraTexto;

        DisplayName = "Nota de venta";
        PaperKind = f.PaperKind;

        // Térmica: el ancho de página exacto, para que salga del tamaño de la bobina.
        if (f.EsTermico) PageWidth = f.PageWidth;

        // Top and bottom both use f.Margen. CrearBandas reads Margins.Top for the margin band
        // heights, so this must run before it.
        Margins = new Margins(f.MargenIzquierdo, f.MargenDerecho, f.Margen, f.Margen);

        Font = new DXFont("Tahoma", _fs);
        // Stops the preview from prompting for parameters; they are hidden and filled in code.
        RequestParameters = false;
        Version = "25.2";

        // Parameters come first so that the expressions created in CrearBandas refer to names that
        // already exist.
        CrearParametros();
        CrearBandas();
    }

    /// <summary>
    /// Rounds to whole report units with Math.Round's default banker's rounding. With _k = 0.5,
    /// Esc(85) is 42.5, which becomes 42, and Esc(105) is 52.5, which becomes 52.
    /// </summary>
    private float Esc(float medidaEnCarta) => (float)Math.Round(medidaEnCarta * _k);

    // ========================== PARÁMETROS ==========================
    // Valores ya listos para imprimir; la expresión no aporta lógica de negocio.

    private void CrearParametros()
    {
        // Local helper that adds a hidden parameter with its type and default value.
        void P(string nombre, Type tipo, object valor) => Parameters.Add(
            new Parameter { Name = nombre, Type = tipo, Value = valor, Visible = false });

        // .NET format strings that the expressions splice into "{0:...}". N2 gives two decimals
        // with group separators.
        P("FmtMoneda", typeof(string), "N2");
        // Quantities always show three decimals and up to six more, but only when they are
        // significant.
        P("FmtCantidad", typeof(string), "0.000######");
        P("Folio", typeof(string), "");
        P("Fecha", typeof(string), "");
        P("Caja", typeof(string), "");
        P("Cajero", typeof(string), "");
        P("Vendedor", typeof(string), "");
        P("Articulos", typeof(int), 0);
        P("Observaciones", typeof(string), "");

        P("EmpresaNombre", typeof(string), "");
        P("EmisorTitular", typeof(string), "");
        P("EmisorRazonSocialDebajo", typeof(string), "");
        P("EmpresaRFC", typeof(string), "");
        P("EmpresaDireccion", typeof(string), "");
        P("EmpresaTelefono", typeof(string), "");
        P("EmpresaCorreo", typeof(string), "");
        P("NombreTienda", typeof(string), "");
        P("Encabezado", typeof(string), "");

        // Pie de página (mensaje de despedida).
        P("PiePagina", typeof(string), "");

        P("ClienteNombre", typeof(string), "");
        P("ClienteRFC", typeof(string), "");
        P("ClienteDireccion", typeof(string), "");
        P("ClienteTelefono", typeof(string), "");

        P("Subtotal", typeof(decimal), 0m);
        P("Descuento", typeof(decimal), 0m);
        P("DescuentoVolumen", typeof(decimal), 0m);
        P("DescuentoFormaPago", typeof(decimal), 0m);
        P("AhorroTexto", typeof(string), "");
        // Both parameters are written by PonerTotales from the amounts below, not by the caller.
        P("TotalesHojaEtiquetas", typeof(string), "");
        P("TotalesHojaImportes", typeof(string), "");
        P("Impuesto", typeof(decimal), 0m);
        P("ImpuestosNombres", typeof(string), "");
        P("ImpuestosMontos", typeof(string), "");
        P("ImpuestosMontosSigno", typeof(string), "");
        // The default is true, and PonerTotales also treats a missing or non-boolean value as
        // true.
        P("DesglosaImpuestos", typeof(bool), true);
        P("Total", typeof(decimal), 0m);
        P("TotalLetras", typeof(string), "");
        P("Pagado", typeof(decimal), 0m);
        P("Cambio", typeof(decimal), 0m);
        P("PagosNombres", typeof(string), "");
        P("PagosMontos", typeof(string), "");
        P("PagosMontosSigno", typeof(string), "");
    }

    // ========================== BANDAS ==========================

    private void CrearBandas()
    {
        // Both margin bands take the top margin's height, which equals the bottom margin because
        // the constructor sets both from f.Margen.
        float margenVertical = Margins.Top;

        // These heights are placeholders; each Armar method sets the final height from its own
        // layout.
        var encabezado = new ReportHeaderBand { HeightF = 10f };
        var tabla = new PageHeaderBand { HeightF = 20f };
        var detalle = new DetailBand { HeightF = 16f };
        var pie = new ReportFooterBand { HeightF = 10f };
        var piePagina = new PageFooterBand { HeightF = 30f };

        // The order in the collection matches the vertical order of the page, from the top margin
        // down to the bottom margin.
        Bands.AddRange(new Band[]
        {
            new TopMarginBand { HeightF = margenVertical },
            encabezado, tabla, detalle, pie, piePagina,
            new BottomMarginBand { HeightF = margenVertical }
        });

        ArmarEncabezado(encabezado);
        ArmarTabla(tabla);
        ArmarDetalle(detalle);
        ArmarPie(pie);
        ArmarPiePagina(piePagina);
    }

    // -------------------------- ENCABEZADO --------------------------

    private void ArmarEncabezado(Band band)
    {
        // The right block is 250 wide at letter scale and the left block takes the rest, less a 10
        // gap. At 770: wDer is 250, wIzq is 520 and izqAncho is 510.
        float wDer = Esc(250f);
        float wIzq = _w - wDer;

        float izqInicio = 0f;
        float izqAncho = wIzq - Esc(10f);

        // An empty array means no logo, so the text starts at x 0.
        byte[] logo = LogoConfigurado();
        if (logo.Length > 0)
        {
            float wLogo = Esc(140f);
            float hLogo = Esc(58f);
            var pic = new XRPictureBox
            {
                Sizing = ImageSizeMode.ZoomImage,
                BoundsF = new RectangleF(0f, 0f, wLogo, hLogo),
                Borders = DevExpress.XtraPrinting.BorderSide.None
            };
            // The left text only moves right when the image actually decodes. At letter size
            // izqInicio becomes 140 + 12 = 152 and izqAncho becomes 520 - 152 - 10 = 358.
            if (AsignarImagen(pic, logo))
            {
                band.Controls.Add(pic);
                izqInicio = wLogo + Esc(12f);
                izqAncho = wIzq - izqInicio - Esc(10f);
            }
        }

        float y = 0f;
        // Shows the issuer holder's name when it is filled in, and otherwise the company name.
        band.Controls.Add(Crece(Bind(
            Lbl("", izqInicio, y, izqAncho, 20f, negrita: true, tam: _fs + 3f,
                alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft),
            "Iif(?EmisorTitular <> '', ?EmisorTitular, ?EmpresaNombre)")));
        y += 20f;

        var razonSocial = Crece(Bind(Lbl("", izqInicio, y, izqAncho, 15f, negrita: true, tam: _fs + 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft),
            "?EmisorRazonSocialDebajo"));
        // CanShrink lets an empty legal name collapse at print time instead of leaving a 15-high
        // gap.
        razonSocial.CanShrink = true;
        band.Controls.Add(razonSocial);
        y += 15f;

        // The label is hidden when there is no RFC, so a bare "RFC: " never prints.
        band.Controls.Add(Vis(Bind(Lbl("", izqInicio, y, izqAncho, 14f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft),
            "'RFC: ' + ?EmpresaRFC"), "?EmpresaRFC <> ''"));
        y += 14f;

        band.Controls.Add(Crece(Vis(Bind(Lbl("", izqInicio, y, izqAncho, 26f, tam: _fs - 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft),
            "?EmpresaDireccion"), "?EmpresaDireccion <> ''")));
        y += 26f;

        band.Controls.Add(Vis(Bind(Lbl("", izqInicio, y, izqAncho, 14f, tam: _fs - 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft),
            "'Tel: ' + ?EmpresaTelefono + Iif(?EmpresaCorreo <> '', '   ·   ' + ?EmpresaCorreo, '')"),
            "?EmpresaTelefono <> '' Or ?EmpresaCorreo <> ''"));
        // Advances 16 for a 14-high label, which leaves a 2 gap before the lower block.
        y += 16f;

        // ---- Bloque derecho: título, folio, fecha, sucursal.
        float titulo = 0f;
        // The right block keeps its own running y, titulo, and starts again at the top of the
        // band.
        var lblTitulo = Lbl("NOTA DE VENTA", _w - wDer, titulo, wDer, 22f, negrita: true,
            tam: _fs + 5f, alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.ForeColor = _marca;
        band.Controls.Add(lblTitulo);
        titulo += 24f;

        band.Controls.Add(Bind(Lbl("", _w - wDer, titulo, wDer, 16f, negrita: true, tam: _fs + 1.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight), "'Folio: ' + ?Folio"));
        titulo += 18f;

        band.Controls.Add(Bind(Lbl("", _w - wDer, titulo, wDer, 14f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight), "'Fecha: ' + ?Fecha"));
        titulo += 16f;

        var sucursal = Crece(Bind(Lbl("", _w - wDer, titulo, wDer, 14f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopRight),
            "Iif(?NombreTienda <> '', 'Sucursal: ' + ?NombreTienda, '')"));
        sucursal.CanShrink = true;
        band.Controls.Add(sucursal);
        titulo += 16f;

        // The shared block starts below whichever column is taller. Without a logo the left column
        // ends at 91 and the right at 74, so yBloque is 93.
        float yBloque = Math.Max(y, titulo) + 2f;

        band.Controls.Add(Crece(Vis(Bind(Lbl("", 0f, yBloque, _w, 14f, tam: _fs - 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopCenter), "?Encabezado"),
            "?Encabezado <> ''")));
        yBloque += 16f;

        band.Controls.Add(Raya(yBloque, _w));
        yBloque += 6f;

        // ---- Datos del cliente y de la venta, en dos columnas.
        float wCliente = Esc(260f);
        // Customer data runs on the left up to lineaCliente and sale data is right-aligned in the
        // last wCliente. At 770 the right column starts at 510 and the left one ends at 500.
        float izqCliente = _w - wCliente;
        float lineaCliente = izqCliente - Esc(10f);

        // The customer's RFC and phone are appended on the same line only when they are not empty.
        band.Controls.Add(Crece(Bind(Lbl("", 0f, yBloque, lineaCliente, 15f, negrita: true, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft),
            "'Cliente: ' + ?ClienteNombre + Iif(?ClienteRFC <> '', '   ·   RFC: ' + ?ClienteRFC, '') + " +
            "Iif(?ClienteTelefono <> '', '   ·   Tel: ' + ?ClienteTelefono, '')")));

        band.Controls.Add(Bind(Lbl("", izqCliente, yBloque, wCliente, 15f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight),
            "'Caja: ' + ?Caja + '   Cajero: ' + ?Cajero"));
        yBloque += 15f;

        band.Controls.Add(Crece(Vis(Bind(Lbl("", 0f, yBloque, lineaCliente, 15f, tam: _fs - 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft),
            "'Dirección: ' + ?ClienteDireccion"), "?ClienteDireccion <> ''")));

        band.Controls.Add(Vis(Bind(Lbl("", izqCliente, yBloque, wCliente, 15f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight),
            "'Vendedor: ' + ?Vendedor"), "?Vendedor <> ''"));
        yBloque += 17f;

        // This is the design height; labels marked CanGrow can still stretch the band when it
        // prints.
        band.HeightF = yBloque;
    }

    // -------------------------- TABLA --------------------------

    private void ArmarTabla(Band band)
    {
        // Uses the same Columnas() as the detail rows, so the header cells line up exactly with
        // the data.
        foreach (var c in Columnas())
        {
            var lbl = Lbl(c.Cap, c.X, 1f, c.W, 16f, negrita: true, tam: _fs,
                alineacion: c.Al == DevExpress.XtraPrinting.TextAlignment.TopLeft
                    ? DevExpress.XtraPrinting.TextAlignment.MiddleLeft : c.Al);
            // Builds the control name by stripping dots and spaces, so "P. unitario" becomes
            // "colPunitario" and "Cant." becomes "colCant".
            lbl.Name = "col" + c.Cap.Replace(".", "").Replace(" ", "");
            lbl.BackColor = _marca;          // marca corporativa
            lbl.ForeColor = _marcaTexto;
            band.Controls.Add(lbl);
        }
        band.HeightF = 19f;
    }

    // -------------------------- DETALLE --------------------------

    private void ArmarDetalle(Band band)
    {
        foreach (var c in Columnas())
        {
            // Each cell evaluates its column's expression against the current detail row.
            var lbl = Bind(Lbl("", c.X, 0f, c.W, 15f, tam: _fs, alineacion: c.Al), c.Expr);
            // Only the description wraps and grows the row; the other columns shrink their text to
            // fit on one line.
            lbl.WordWrap = c.Ajusta;
            lbl.CanGrow = c.Ajusta;
            if (!c.Ajusta) lbl.TextFitMode = TextFitMode.ShrinkOnly;
            band.Controls.Add(lbl);
        }

        // A separator under each row, drawn at y 15 just below the 15-high cells in a 17-high
        // band.
        var linea = new XRLine
        {
            // Color único de la plantilla.
            BoundsF = new RectangleF(0f, 15f, _w, 1f),
            ForeColor = EstiloImpreso.Raya,
            LineWidth = 1f
        };
        band.Controls.Add(linea);
        band.HeightF = 17f;
    }

    // -------------------------- PIE --------------------------

    private void ArmarPie(Band band)
    {
        // Right block width is the larger of Esc(320) and the smaller of 55% of the width and 300.
        // At 770: max(320, min(423.5, 300)) = 320. At 385: max(160, min(211.75, 300)) = 211.75.
        float wDer = Math.Max(Esc(320f), Math.Min(_w * 0.55f, 300f));
        float wIzq = _w - wDer;

        // At 770, wEtiqueta is 140 and wValor is 180. The label column is wValor wide and starts
        // at wIzq (450); the 140-wide amount column ends exactly at 770.
        float wEtiqueta = Math.Max(Esc(140f), 80f);
        float wValor = wDer - wEtiqueta;

        float y = 8f;

        // Desglose de totales en dos etiquetas alineadas que admiten una línea por renglón.
        var lblDes = Multilinea(Bind(Lbl("", wIzq, y, wValor, 15f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopRight),
            "?TotalesHojaEtiquetas"));
        // AcomodarTotales finds both labels by these names, so renaming them turns off its
        // resizing.
        lblDes.Name = "lblTotalesEtiquetas";

        var lblDesVal = Multilinea(Bind(Lbl("", wIzq + wValor, y, wEtiqueta, 15f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopRight),
            "?TotalesHojaImportes"));
        lblDesVal.Name = "lblTotalesImportes";
        band.Controls.Add(lblDes);
        band.Controls.Add(lblDesVal);
        // Advances for a single line; when the totals need more lines, AcomodarTotales moves down
        // whatever sits below.
        y += 17f;

        // El TOTAL resalta a tamaño grande con el color de la marca.
        y = Total(band, y, wIzq, wValor, wEtiqueta, "TOTAL:", "FormatString('${0:' + ?FmtMoneda + '}', ?Total)",
            null, fuerte: true, marca: true);
        // Received and change rows are hidden when their amounts are not positive, but they still
        // reserve their design space. Each Total call returns the next y: +19 for bold rows and
        // +16 for the others.
        y = Total(band, y, wIzq, wValor, wEtiqueta, "Recibido:", "FormatString('${0:' + ?FmtMoneda + '}', ?Pagado)",
            "?Pagado > 0", fuerte: false);
        y = Total(band, y, wIzq, wValor, wEtiqueta, "Cambio:", "FormatString('${0:' + ?FmtMoneda + '}', ?Cambio)",
            "?Cambio > 0", fuerte: true);

        // ---- Totales en letras y observaciones, a lo ancho.
        float wAncho = wIzq - Esc(10f);
        // The left column keeps its own y2 and starts level with the totals panel.
        float y2 = 8f;

        var letras = Crece(Bind(Lbl("", 0f, y2, wAncho, 28f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft), "?TotalLetras"));
        // Replaces the font set by Lbl so the amount in words prints in italics.
        letras.Font = new DXFont("Tahoma", _fs, DXFontStyle.Italic);
        band.Controls.Add(letras);
        y2 += 30f;

        // Fixed width of 220 at letter scale; AcomodarTotales uses this narrow width to keep it in
        // the left column.
        band.Controls.Add(Bind(Lbl("", 0f, y2, Esc(220f), 15f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft),
            "'Artículos: ' + FormatString('{0}', ?Articulos)"));
        y2 += 17f;

        var ahorro = Crece(Bind(Lbl("", 0f, y2, wAncho, 15f, negrita: true, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft), "?AhorroTexto"));
        // An empty savings text collapses at print time.
        ahorro.CanShrink = true;
        ahorro.ForeColor = _marca;  // aviso de ahorro en la marca corporativa
        band.Controls.Add(ahorro);
        y2 += 17f;

        // At 770 the totals end at 79 and the left column at 72, so the rule goes at 83.
        // AcomodarTotales treats this first line below the totals panel as the point from which
        // everything moves down.
        float yBase = Math.Max(y, y2) + 4f;
        band.Controls.Add(Raya(yBase, _w));
        yBase += 6f;

        // ---- Formas de pago.
        float wEtPagos = wAncho * 0.6f;
        // The "Formas de pago" heading only appears when there is at least one payment method.
        band.Controls.Add(Vis(Lbl("Formas de pago", 0f, yBase, wEtPagos, 15f, negrita: true,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft), "?PagosNombres <> ''"));
        yBase += 16f;

        // Multilinea: una línea por forma de pago.
        band.Controls.Add(Multilinea(Bind(Lbl("", 0f, yBase, wEtPagos, 15f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft), "?PagosNombres")));
        // Amounts are right-aligned beside the names, one line per payment; the text comes already
        // signed in PagosMontosSigno.
        band.Controls.Add(Multilinea(Bind(Lbl("", wEtPagos, yBase, wAncho - wEtPagos, 15f, tam: _fs,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight), "?PagosMontosSigno")));
        yBase += 18f;

        // Uses the full width because it comes after the separator line and there are no columns
        // at this point.
        band.Controls.Add(Crece(Vis(Bind(Lbl("", 0f, yBase, _w, 15f, tam: _fs - 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopLeft),
            "'Observaciones: ' + ?Observaciones"), "?Observaciones <> ''")));
        yBase += 18f;

        band.Controls.Add(Crece(Vis(Bind(Lbl("", 0f, yBase, _w, 15f, tam: _fs - 0.5f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.TopCenter), "?PiePagina"),
            "?PiePagina <> ''")));
        yBase += 18f;

        // This is the design height; AcomodarTotales can still change it by the panel's growth.
        band.HeightF = yBase;
    }

    // -------------------------- PIE DE PÁGINA --------------------------

    private void ArmarPiePagina(Band band)
    {
        // Repeats the folio at the bottom of every page.
        band.Controls.Add(Bind(Lbl("", 0f, 2f, Esc(400f), 12f, tam: _fs - 1f,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft), "'Folio: ' + ?Folio"));

        // Prints "Página n de m" aligned to the right edge.
        band.Controls.Add(new XRPageInfo
        {
            PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal,
            Format = "Página {0} de {1}",
            BoundsF = new RectangleF(_w - Esc(200f), 2f, Esc(200f), 12f),
            Font = new DXFont("Tahoma", _fs - 1f),
            TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight,
            ForeColor = Color.DimGray
        });

        // The alignment given to Lbl is overridden just below, so the product signature prints
        // centered across the full width.
        var pie = Lbl(Core.Impresion.FirmaProducto.Texto(VersionImpresa.Actual), 0f, 16f, _w, 12f,
            tam: _fs - 1.5f, alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleLeft);
        pie.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
        pie.ForeColor = Color.DimGray;
        band.Controls.Add(pie);
    }

    /// <summary>
    /// Escribe los totales como parámetros ya formateados (la expresión no aporta
    /// lógica de negocio; solo acomoda el texto ya calculado en <see cref="Core.Impresion.TotalesNotaImpresa"/>).
    /// </summary>
    internal static void PonerTotales(XtraReport report)
    {
        // A missing parameter counts as 0, and a value that will not convert to decimal also gives
        // 0 instead of an exception.
        decimal Dec(string n)
        {
            try { return Convert.ToDecimal(report.Parameters[n]?.Value ?? 0m); }
            catch { return 0m; }
        }
        // Anything that is not a string, including a missing parameter, becomes an empty string.
        string Txt(string n) => report.Parameters[n]?.Value as string ?? string.Empty;

        // Only an explicit false turns off the tax breakdown; a missing or non-boolean value
        // counts as true.
        bool desglosa = report.Parameters["DesglosaImpuestos"]?.Value is not bool b || b;
        // Taxes are only passed on as present when Impuesto is greater than 0, and a blank
        // currency format falls back to N2.
        var renglones = Core.Impresion.TotalesNotaImpresa.Renglones(
            desglosa,
            Dec("Subtotal"), Dec("DescuentoVolumen"), Dec("DescuentoFormaPago"), Dec("Descuento"),
            Dec("Impuesto") > 0m, Txt("ImpuestosNombres"), Txt("ImpuestosMontosSigno"),
            string.IsNullOrWhiteSpace(Txt("FmtMoneda")) ? "N2" : Txt("FmtMoneda"));

        // Fijar creates the parameter if it does not exist, so this also works on reports without
        // these parameters.
        Fijar(report, "TotalesHojaEtiquetas", Core.Impresion.TotalesNotaImpresa.Etiquetas(renglones));
        Fijar(report, "TotalesHojaImportes", Core.Impresion.TotalesNotaImpresa.Importes(renglones));

        // Con varios impuestos las etiquetas hacen varias líneas; acomoda la banda para
        // que no se recorten.
        AcomodarTotales(report, renglones.Count);
    }

    /// <summary>
    /// Ajusta el alto del panel de totales al número de renglones y recorre hacia abajo
    /// lo que queda después de él, junto con la banda.
    /// </summary>
    private static void AcomodarTotales(XtraReport report, int renglones)
    {
        XRControl etiquetas = null;
        XRControl importes = null;
        Band banda = null;
        foreach (Band b in report.Bands)
            foreach (XRControl c in b.Controls)
            {
                // Searches every band; the band that holds the labels column is the one that will
                // be resized and shifted.
                if (c.Name == "lblTotalesEtiquetas") { etiquetas = c; banda = b; }
                else if (c.Name == "lblTotalesImportes") importes = c;
            }
        // If either label is missing, for example on a report not built by this class, the layout
        // is left as it is.
        if (etiquetas == null || importes == null || banda == null) return;

        // Row height is the font size times 1.75, rounded up. At 8.5 pt, 14.875 rounds up to 15,
        // so three rows give 3 × 15 + 2 = 47.
        float altRenglon = (float)Math.Ceiling((etiquetas.Font?.Size ?? 8.5f) * 1.75f);
        // Zero rows is treated as one, so the panel never collapses to the 2 padding.
        float nuevo = Math.Max(1, renglones) * altRenglon + 2f;

        // The original bottom edge is taken before resizing. At 770 it is 8 + 15 = 23, and with
        // three rows delta is 47 - 15 = 32.
        float baseInferior = etiquetas.BottomF;
        float delta = nuevo - etiquetas.HeightF;
        etiquetas.HeightF = nuevo;
        importes.HeightF = nuevo;
        // The heights are already updated; an adjustment under half a unit moves nothing else.
        if (Math.Abs(delta) < 0.5f) return;

        // Solo lo que va debajo del panel de totales.
        float topeBajo = float.MaxValue;
        foreach (XRControl c in banda.Controls)
        {
            // Finds the topmost line at or below the panel's original bottom; in ArmarPie this is
            // the rule at yBase.
            if (c is XRLine && c.TopF >= baseInferior - 0.5f && c.TopF < topeBajo) topeBajo = c.TopF;
        }
        foreach (XRControl c in banda.Controls)
        {
            if (ReferenceEquals(c, etiquetas) || ReferenceEquals(c, importes)) continue;
            // Controls that start above the panel's original bottom stay put.
            if (c.TopF < baseInferior - 0.5f) continue;
            bool enColumnaDerecha = c.LeftF + c.WidthF > etiquetas.LeftF + 0.5f;
            bool bajoDeLasLineas = c.TopF >= topeBajo - 0.5f;
            // Moves a control if it reaches into the totals column, as TOTAL and Cambio do, or if
            // it sits at or below the rule. "Artículos" at 38 is only 220 wide and lies above the
            // rule at 83, so it does not move.
            if (enColumnaDerecha || bajoDeLasLineas) c.TopF += delta;
        }
        // The band grows or shrinks by the same amount; one row gives 17 - 15, which grows it by
        // 2.
        banda.HeightF += delta;
    }

    /// <summary>
    /// Creates the parameter as a hidden string if it does not exist yet, then sets its value.
    /// </summary>
    private static void Fijar(XtraReport report, string nombre, string valor)
    {
        Parameter p = report.Parameters[nombre];
        if (p == null) { p = new Parameter { Name = nombre, Type = typeof(string), Visible = false }; report.Parameters.Add(p); }
        p.Value = valor;
    }

    /// <summary>
    /// Apariencia corporativa aplicada al regenerar: color de marca, fuente y marca de agua de <see cref="ReporteConfig"/>.
    /// </summary>
    internal void AplicarApariencia()
    {
        // If the configuration cannot be loaded, the change is logged and the report keeps the
        // look it was built with.
        ReporteConfig rc;
        try
        {
            rc = ReporteConfig.Cargar();
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[NotaVentaHoja] apariencia: {ex.Message}");
            return;
        }

        // The empty color array is passed as the third argument to the recolor.
        EstiloImpreso.RecolorearMarca(this, rc, Array.Empty<Color>());
        // The font family only changes when the configured font is marked as captured; otherwise
        // Tahoma stays.
        if (Core.Impresion.FuenteImpresa.EstaCapturada(rc.Fuente))
            EstiloImpreso.CambiarFamilia(this, EstiloImpreso.Familia(rc, "Tahoma"));
        EstiloImpreso.AplicarMarcaAgua(this, rc, null);
    }

    // ========================== COLUMNAS ==========================

    private readonly record struct Columna(string Cap, float X, float W, DevExpress.XtraPrinting.TextAlignment Al, string Expr, bool Ajusta);

    /// <summary>
    /// Fixed widths scale with Esc and the description takes whatever remains, so the columns fill
    /// the width exactly.
    /// </summary>
    private Columna[] Columnas()
    {
        float wCant = Esc(60f);
        float wClave = Esc(85f);
        float wUnit = Esc(105f);
        float wDesc = _conDescuento ? Esc(85f) : 0f;
        float wImp = Esc(120f);

        float xCant = 0f;
        float xClave = wCant;
        float xDesc = xClave + wClave;
        // At 770 with discount: 770 - 145 - 105 - 85 - 120 = 315 for the description; without
        // discount, 400.
        float wDescripcion = _w - xDesc - wUnit - wDesc - wImp;

        float xUnit = xDesc + wDescripcion;
        float xDescImp = xUnit + wUnit;
        // Without discount wDesc is 0, so Importe follows P. unitario directly.
        float xImp = xDescImp + wDesc;

        var cols = new List<Columna>
        {
            new("Cant.", xCant, wCant, DevExpress.XtraPrinting.TextAlignment.MiddleRight,
                "FormatString('{0:' + ?FmtCantidad + '}', [det_cantidad])", false),
            new("Clave", xClave, wClave, DevExpress.XtraPrinting.TextAlignment.MiddleLeft,
                "[det_clave]", false),
            // Descripción de impresión editable por producto por renglón
            // (DescripcionHoja); sin capturar cae a la de despliegue de unidades
            // y, si tampoco hay, a la descripción base del producto.
            new("Descripción", xDesc, wDescripcion, DevExpress.XtraPrinting.TextAlignment.TopLeft,
                "Iif(Not IsNullOrEmpty([DescripcionHoja]), [DescripcionHoja], " +
                "Iif(IsNull([DescripcionUnidades]) Or [DescripcionUnidades] = '', [Descripcion], " +
                "[DescripcionUnidades]))", true),
            new("P. unitario", xUnit, wUnit, DevExpress.XtraPrinting.TextAlignment.MiddleRight,
                "FormatString('{0:' + ?FmtMoneda + '}', [PrecioUnitarioNeto])", false)
        };

        // The discount column is blank on rows whose discount is not positive.
        if (_conDescuento)
            cols.Add(new("Desc.", xDescImp, wDesc, DevExpress.XtraPrinting.TextAlignment.MiddleRight,
                "Iif([Descuento] > 0, FormatString('{0:' + ?FmtMoneda + '}', [Descuento]), '')", false));

        cols.Add(new("Importe", xImp, wImp, DevExpress.XtraPrinting.TextAlignment.MiddleRight,
            "FormatString('{0:' + ?FmtMoneda + '}', [TotalVentaNeta])", false));

        return cols.ToArray();
    }

    // ========================== HELPERS ==========================

    private XRLabel Lbl(string texto, float x, float y, float w, float h, bool negrita = false, float? tam = null,
        DevExpress.XtraPrinting.TextAlignment alineacion = DevExpress.XtraPrinting.TextAlignment.MiddleLeft)
        => new()
        {
            Text = texto,
            BoundsF = new RectangleF(x, y, w, h),
            Font = new DXFont("Tahoma", tam ?? _fs, negrita ? DXFontStyle.Bold : DXFontStyle.Regular),
            TextAlignment = alineacion,
            Borders = DevExpress.XtraPrinting.BorderSide.None,
            Padding = new PaddingInfo(3f, 3f, 0f, 0f, 96f),
            Multiline = true,
            WordWrap = false
        };

    /// <summary>
    /// The expression is evaluated in BeforePrint and replaces the label's Text every time it
    /// prints.
    /// </summary>
    private static XRLabel Bind(XRLabel l, string expresion)
    {
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
        return l;
    }

    /// <summary>
    /// Same mechanism as Bind, but the expression's result sets Visible.
    /// </summary>
    private static XRLabel Vis(XRLabel l, string expresion)
    {
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", expresion));
        return l;
    }

    /// <summary>
    /// Wraps long text and lets the label grow downward instead of clipping it.
    /// </summary>
    private static XRLabel Crece(XRLabel l)
    {
        l.WordWrap = true;
        l.CanGrow = true;
        return l;
    }

    /// <summary>
    /// Permite varias líneas y crecer hacia abajo sin cortarlas.
    /// Necesario para listas de longitud variable.
    /// </summary>
    private static XRLabel Multilinea(XRLabel l)
    {
        l.CanGrow = true;
        l.CanShrink = false;
        l.WordWrap = false;
        l.Multiline = true;
        return l;
    }

    /// <summary>Línea horizontal a lo ancho indicado.</summary>
    private static XRLine Raya(float y, float ancho) => new()
    {
        BoundsF = new RectangleF(0f, y, ancho, 2f),
        ForeColor = EstiloImpreso.Raya,
        LineWidth = 1f
    };

    /// <summary>
    /// Draws a label and amount pair on one row and returns the y for the next row, so the caller
    /// can chain the calls.
    /// </summary>
    private float Total(Band band, float y, float x, float wEt, float wVal,
        string etiqueta, string expresion, string visible, bool fuerte, bool marca = false)
    {
        // Total y cambio en tamaño grande.
        float tam = fuerte ? _fs + 1.5f : _fs;
        var et = Lbl(etiqueta, x, y, wEt, 16f, negrita: fuerte, tam: tam,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight);
        var val = Bind(Lbl("", x + wEt, y, wVal, 16f, negrita: fuerte, tam: tam,
            alineacion: DevExpress.XtraPrinting.TextAlignment.MiddleRight), expresion);
        // El TOTAL lleva el color de la marca y una raya superior.
        if (marca)
        {
            // Both cells get the brand color and a top border, which draws a rule above the TOTAL
            // row.
            foreach (var lbl in new[] { et, val })
            {
                lbl.ForeColor = _marca;
                lbl.Borders = DevExpress.XtraPrinting.BorderSide.Top;
                lbl.BorderColor = _marca;
            }
        }

        // With a null condition the row is always visible.
        if (visible != null) { Vis(et, visible); Vis(val, visible); }
        band.Controls.Add(et);
        band.Controls.Add(val);
        return y + (fuerte ? 19f : 16f);
    }

    // ---------- Logo ----------

    /// <summary>Logo configurado del ticket de venta (<see cref="OpcionesDocumento"/>); vacío si la opción está apagada o no hay.</summary>
    private static byte[] LogoConfigurado()
    {
        // The logo option defaults to on when it has no explicit setting.
        if (!OpcionesDocumento.Bandera("TICKET_VENTA", "LOGO", true))
            return Array.Empty<byte>();
        try
        {
            // Loads the system configuration on every call; any error while reading or decoding it
            // only means there is no logo.
            var cfg = new Configuracion.SystemConfigService();
            cfg.Load();
            return TicketVenta.ObtenerLogoBytes(cfg, cfg.Get("TICKET_LOGO"));
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[NotaVentaHoja] logo: {ex.Message}");
            return Array.Empty<byte>();
        }
    }

    /// <summary>Normaliza a PNG (32bpp) y asigna; así el render siempre resuelve un formato rasterizable.</summary>
    private static bool AsignarImagen(XRPictureBox pic, byte[] bytes)
    {
        try
        {
            // Decodes the bytes and redraws them at their original pixel size onto a 32-bit ARGB
            // bitmap.
            using var ms = new System.IO.MemoryStream(bytes);
            using var orig = System.Drawing.Image.FromStream(ms);
            var norm = new Bitmap(orig.Width, orig.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(norm)) g.DrawImage(orig, 0, 0, orig.Width, orig.Height);
            pic.ImageSource = new ImageSource((DevExpress.Drawing.DXImage)(System.Drawing.Image)norm);
            return true;
        }
        catch (Exception ex)
        {
            // On an invalid image it returns false, and the header keeps the text column at full
            // width without a picture.
            AppLogger.Debug($"[NotaVentaHoja] logo inválido: {ex.Message}");
            return false;
        }
    }
}
