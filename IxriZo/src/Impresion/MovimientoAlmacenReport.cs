/*
 * Builds a DevExpress report for a warehouse movement entirely in code. The constructor scales
 * every measure laid out for a Carta page to the chosen format, declares the hidden parameters and
 * creates the bands. The caller then fills the parameters and data source and may call
 * AcomodarTotales, AplicarEstilo and AgregarFirmas. At print time, OnBeforePrint hides empty
 * auxiliary and discount columns, reflows the layout for narrow pages, folds away header fields
 * that have no value, and refreshes the system legend. All later adjustments find controls by
 * name, so the names given during construction must keep the prefixes "col", "det", "et" and "val"
 * and match the name constants and field lists.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using DevExpress.Drawing;
using IxriZo.Reportes;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;

namespace IxriZo.Impresion;

/// <summary>
/// Reporte del movimiento de almacén armado por código, sin diseñador.
/// </summary>
/// <remarks>
/// Cabecera con datos de la operación (caja, fecha, hora, folio, usuario, almacén, proveedor
/// en su caso, referencia), tabla del detalle (cantidad, unidad, clave, artículo, auxiliar,
/// costo, descuento, total) y totales.
/// </remarks>
public sealed class MovimientoAlmacenReport : XtraReport
{
    /// <summary>
    /// Usable width, in report units, that all hard-coded measures assume. Esc scales them by _k;
    /// for example, a format with Util 385 gives _k = 0.5, so Esc(120) = 60.
    /// </summary>
    private const float UtilCarta = 770F;
    /// <summary>
    /// Usable width of the chosen format. Elements that span the whole page or a share of it (such
    /// as 62 % or 38 %) use this directly instead of Esc.
    /// </summary>
    private readonly float _w;
    /// <summary>
    /// Ratio of usable width to Carta. Any value below 0.8 is treated as a narrow sheet: smaller
    /// table and title fonts, and the folio on its own row.
    /// </summary>
    private readonly float _k;
    /// <summary>
    /// Vertical step shared by header fields, detail rows and totals rows. Labels are 15 high, so
    /// consecutive rows leave a 1-unit gap.
    /// </summary>
    public const float RenglonTotales = 16F;
    /// <summary>
    /// Kept as a fallback for AcomodarTotales in case the lookup by name finds nothing.
    /// </summary>
    private XRLabel? _lblTotEtiquetas;
    private XRLabel? _lblTotImportes;
    private XRLabel? _lblTotalEtiqueta;
    private XRLabel? _lblTotalImporte;

    /// <summary>
    /// A parameterless report is laid out for Carta.
    /// </summary>
    public MovimientoAlmacenReport() : this(FormatoImpresion.De(TipoFormatoImpresion.Carta)) { }

    public MovimientoAlmacenReport(FormatoImpresion formato)
    {
        // A null format also falls back to Carta, so _w and _k are always defined.
        var f = formato ?? FormatoImpresion.De(TipoFormatoImpresion.Carta);
        _w = f.Util;
        // For Carta this is 1, and Esc returns the measures unchanged.
        _k = f.Util / UtilCarta;
        DisplayName = "Movimiento de Almacén";
        PaperKind = f.PaperKind;
        // Only thermal formats set PageWidth explicitly; other formats keep the width that comes
        // with their PaperKind.
        if (f.EsTermico)
            PageWidth = f.PageWidth;
        Margins = new Margins(f.MargenIzquierdo, f.MargenDerecho, f.Margen, f.Margen);
        Font = new DXFont("Tahoma", 8.5F);
        // Every parameter is also created with Visible = false, so the viewer never prompts for
        // values; the caller sets them in code.
        RequestParameters = false;
        Version = "25.2";
        CrearParametros();
        CrearBandas();
    }

    // ---- medidas -----------------------------------------------------------

    private float Esc(float medidaEnCarta) => (float)Math.Round(medidaEnCarta * _k);

    /// <summary>Tamaño de la tabla y de los totales, mínimo legible.</summary>
    private float PtTabla => _k < 0.8F ? 7.5F : 8.5F;

    // ---- parámetros --------------------------------------------------------

    private void CrearParametros()
    {
        // Each parameter starts as an empty string or 0M. Valor() trims the value and treats an
        // empty result as "not captured", so an unset field is folded away by Compactar.
        void P(string name, Type t, object val) => Parameters.Add(
            new Parameter { Name = name, Type = t, Value = val, Visible = false });
        P("Titulo", typeof(string), "MOVIMIENTO DE ALMACÉN");
        P("Caja", typeof(string), "");
        P("Fecha", typeof(string), "");
        P("Hora", typeof(string), "");
        P("Folio", typeof(string), "");
        P("Usuario", typeof(string), "");
        P("Almacen", typeof(string), "");
        P("AlmacenDestino", typeof(string), "");
        P("Tienda", typeof(string), "");
        P("DireccionTienda", typeof(string), "");
        P("ProvClave", typeof(string), "");
        P("ProvRFC", typeof(string), "");
        P("ProvNombre", typeof(string), "");
        P("ProvRazon", typeof(string), "");
        P("ProvDireccion", typeof(string), "");
        P("ProvCorreo", typeof(string), "");
        // Totals labels and amounts arrive as two multiline strings printed side by side.
        // AcomodarTotales needs their line count to place the TOTAL row.
        P("TotalesEtiquetas", typeof(string), "");
        P("TotalesImportes", typeof(string), "");
        P("Subtotal", typeof(decimal), 0M);
        P("Descuentos", typeof(decimal), 0M);
        P("Impuestos", typeof(decimal), 0M);
        P("Total", typeof(decimal), 0M);
        // Payment names and amounts work the same way: two parallel multiline strings in adjacent
        // labels.
        P("PagosNombres", typeof(string), "");
        P("PagosMontos", typeof(string), "");
        P("Encabezado", typeof(string), "");
        P("PiePagina", typeof(string), "");
        P("Observaciones", typeof(string), "");
        P("Referencia", typeof(string), "");
        P("AvisoUbicaciones", typeof(string), "");
        P("Uuid", typeof(string), "");
        P("OrdenCompra", typeof(string), "");
        P("EmisorNombre", typeof(string), "");
        P("EmisorDatos", typeof(string), "");
        P("Resumen", typeof(string), "");
        P("PieImpresion", typeof(string), "");
    }

    // ---- bloques -----------------------------------------------------------

    private static XRLabel Lbl(string text, float x, float y, float w, float h, bool bold, float size,
                               TextAlignment align) => new()
    {
        Text = text,
        BoundsF = new RectangleF(x, y, w, h),
        Font = new DXFont("Tahoma", size, bold ? DXFontStyle.Bold : DXFontStyle.Regular),
        TextAlignment = align,
        Borders = BorderSide.None,
        Multiline = true
    };

    /// <summary>
    /// Attaches a BeforePrint Text binding and returns the same label, so it can be nested around
    /// Lbl when building a control.
    /// </summary>
    private static XRLabel Bind(XRLabel l, string expr)
    {
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expr));
        return l;
    }

    /// <summary>
    /// Renglón "etiqueta: valor". Con una expresión de visibilidad, el par se muestra solo
    /// cuando ésta se cumple.
    /// </summary>
    private float Campo(Band band, string etiqueta, string paramExpr, float x, float y, float w,
                        bool visibleExpr = false, string? vis = null)
    {
        // The caption width scales with the format, and the value takes the rest of w. For Carta
        // with colW = 378, the caption is 120 wide and the value 258.
        float etW = Esc(120);
        var et = Lbl(etiqueta + ":", x, y, etW, 15F, false, 8F, TextAlignment.MiddleLeft);
        var val = Bind(Lbl("", x + etW, y, w - etW, 15F, true, 8F, TextAlignment.MiddleLeft),
                       paramExpr);
        // The control names "et"/"val" + parameter name are what Compactar and Ocultar look up.
        // This only works when paramExpr is a plain "?Name" matching an entry in CamposIzquierda
        // or CamposProveedor.
        var clave = paramExpr.TrimStart('?');
        et.Name = "et" + clave;
        val.Name = "val" + clave;
        val.CanGrow = true;
        val.WordWrap = true;
        // The visibility binding is added only when the flag is set and an expression is given.
        // Both labels share it, so caption and value appear or disappear together.
        if (visibleExpr && vis is not null)
        {
            et.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", vis));
            val.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible", vis));
        }
        band.Controls.Add(et);
        band.Controls.Add(val);
        // Returns the y of the next row, which lets callers chain consecutive fields.
        return y + RenglonTotales;
    }

    /// <summary>
    /// Arma las bandas: encabezado, columnas, detalle, totales y pie de página.
    /// </summary>
    private void CrearBandas()
    {
        // The top and bottom margin bands have zero height; the page margins come only from
        // Margins.
        var top = new TopMarginBand { HeightF = 0F };
        var encabezado = new ReportHeaderBand { HeightF = 215F };
        var detalleEnc = new PageHeaderBand { HeightF = 20F };
        var detalle = new DetailBand { HeightF = RenglonTotales };
        // The report footer has a fixed height of 156. The observations, notice and free footer
        // text below are positioned to fit within it.
        const int AltoTot = 156;
        var totales = new ReportFooterBand { HeightF = AltoTot };
        Bands.AddRange(new Band[] { top, encabezado, detalleEnc, detalle, totales,
                                    new BottomMarginBand { HeightF = 0F } });

        // Default configuration colours are used at build time only. AplicarEstilo repaints the
        // same controls with the caller's configuration.
        var cfg = new Reportes.ReporteConfig();

        // Encabezado de la hoja: logo, emisor y texto libre.
        encabezado.Controls.Add(new XRPictureBox
        {
            Name = NombreLogo,
            BoundsF = new RectangleF(0, 0, Esc(120), 44),
            Sizing = ImageSizeMode.ZoomImage
        });
        // Issuer text starts Esc(10) right of the logo and ends at 62 % of the width, where the
        // free header text begins. For Carta: x 130, width 477.4 − 130 = 347.4.
        float emisorX = Esc(130);
        float emisorW = _w * 0.62F - emisorX;
        var emisorNombre = Bind(Lbl("", emisorX, 0, emisorW, 18,
                                    bold: true, size: 10.5F, align: TextAlignment.MiddleLeft), "?EmisorNombre");
        emisorNombre.Name = "lblEmisorNombre";
        emisorNombre.WordWrap = false;
        encabezado.Controls.Add(emisorNombre);
        var emisorDatos = Bind(Lbl("", emisorX, 18, emisorW, 26,
                                   bold: false, size: 7F, align: TextAlignment.TopLeft), "?EmisorDatos");
        emisorDatos.Name = "lblEmisorDatos";
        emisorDatos.ForeColor = Color.DimGray;
        emisorDatos.WordWrap = true;
        encabezado.Controls.Add(emisorDatos);
        // Free header text occupies the right 38 % of the width and is top-right aligned next to
        // the issuer block.
        var encabLibre = Bind(Lbl("", _w * 0.62F, 0, _w * 0.38F, 44,
                                  bold: true, size: 8F, align: TextAlignment.TopRight), "?Encabezado");
        encabLibre.Name = "lblEncabezadoLibre";
        encabLibre.WordWrap = true;
        encabezado.Controls.Add(encabLibre);

        // _k < 0.8 means a usable width under 616 (0.8 × 770). AcomodarHojaAngosta uses the same
        // threshold at print time.
        bool angosta = _k < 0.8F;
        float sizeTit = angosta ? 11F : 13F;
        // On a narrow sheet the folio spans the full width on its own row at y 72, below the title
        // at y 50. On a wide sheet it sits in the right Esc(230) on the same row as the title.
        float wFolio = angosta ? _w : Esc(230);
        var lblTitulo = Bind(Lbl("", 0, 50, angosta ? _w : _w - wFolio, 22,
                                 bold: true, size: sizeTit, align: TextAlignment.MiddleLeft), "?Titulo");
        lblTitulo.Name = "lblTitulo";
        lblTitulo.ForeColor = cfg.ColorCabeceraFondo;
        encabezado.Controls.Add(lblTitulo);
        var lblFolio = Bind(Lbl("", _w - wFolio, angosta ? 72 : 50, wFolio, 20,
                                bold: true, size: sizeTit - 1F,
                                align: TextAlignment.MiddleRight), "'Folio: ' + ?Folio");
        lblFolio.WordWrap = false;
        lblFolio.Name = "lblFolio";
        encabezado.Controls.Add(lblFolio);
        // The rule is drawn lower on narrow sheets so that it clears the extra folio row.
        float yLin = angosta ? 96F : 76F;
        encabezado.Controls.Add(new XRLine
        {
            Name = "linEncabezado",
            BoundsF = new RectangleF(0, yLin, _w, 4),
            LineWidth = 2,
            ForeColor = cfg.ColorCabeceraFondo
        });
        float yBloques = yLin + 10;

        // Dos bloques de datos: a la izquierda la operación, a la derecha el proveedor.
        float gap = Esc(14);
        // Two columns separated by a scaled gap. For Carta: gap 14, colW (770 − 14) / 2 = 378, and
        // the provider column starts at x 392.
        float colW = (_w - gap) / 2F;
        float xProv = colW + gap;
        float yi = yBloques;
        yi = Campo(encabezado, "Caja", "?Caja", 0, yi, colW);
        yi = Campo(encabezado, "Fecha", "?Fecha", 0, yi, colW);
        yi = Campo(encabezado, "Hora", "?Hora", 0, yi, colW);
        yi = Campo(encabezado, "Folio", "?Folio", 0, yi, colW);
        yi = Campo(encabezado, "Usuario", "?Usuario", 0, yi, colW);
        yi = Campo(encabezado, "Almacén", "?Almacen", 0, yi, colW);
        yi = Campo(encabezado, "Almacén dest.", "?AlmacenDestino", 0, yi, colW,
                   visibleExpr: true, vis: "?AlmacenDestino <> ''");
        yi = Campo(encabezado, "Tienda", "?Tienda", 0, yi, colW);
        yi = Campo(encabezado, "Dirección", "?DireccionTienda", 0, yi, colW);
        var lblTitProv = Lbl("PROVEEDOR", xProv, yBloques, colW, 15F,
                                bold: true, size: 8.5F, align: TextAlignment.MiddleLeft);
        lblTitProv.Name = "lblTituloProveedor";
        encabezado.Controls.Add(lblTitProv);
        float yd = yBloques + RenglonTotales;
        yd = Campo(encabezado, "Clave", "?ProvClave", xProv, yd, colW);
        yd = Campo(encabezado, "RFC", "?ProvRFC", xProv, yd, colW);
        yd = Campo(encabezado, "Nombre", "?ProvNombre", xProv, yd, colW);
        yd = Campo(encabezado, "Razón social", "?ProvRazon", xProv, yd, colW);
        yd = Campo(encabezado, "Dirección", "?ProvDireccion", xProv, yd, colW);
        yd = Campo(encabezado, "Correo", "?ProvCorreo", xProv, yd, colW);
        yd = Campo(encabezado, "Referencia", "?Referencia", xProv, yd, colW,
                   visibleExpr: true, vis: "?Referencia <> ''");
        yd = Campo(encabezado, "Orden de compra", "?OrdenCompra", xProv, yd, colW,
                   visibleExpr: true, vis: "?OrdenCompra <> ''");
        yd = Campo(encabezado, "UUID CFDI", "?Uuid", xProv, yd, colW,
                   visibleExpr: true, vis: "?Uuid <> ''");
        // The band height is the lower of the two column bottoms plus 6. For Carta: yBloques 86,
        // left column ends at 86 + 9 × 16 = 230, right column ends at 102 + 9 × 16 = 246, giving a
        // height of 252.
        encabezado.HeightF = Math.Max(yi, yd) + 6;

        // La cabecera de columnas lleva el color del encabezado.
        foreach (var (caption, x, w, al) in Columnas())
        {
            // Header cells are named "col" plus the letters of the caption, for example "Cant.
            // aux." → "colCantaux". RepartirColumnas and QuitarColumnasAuxiliaresVacias depend on
            // these exact names.
            var colHdr = Lbl(caption, x, 2, w, 17F,
                             bold: true, size: PtTabla, align: al);
            colHdr.Borders = BorderSide.None;
            colHdr.BackColor = cfg.ColorCabeceraFondo;
            colHdr.ForeColor = cfg.ColorCabeceraTexto;
            colHdr.Padding = new PaddingInfo(3, 3, 0, 0, 100);
            colHdr.Multiline = false;
            colHdr.WordWrap = false;
            colHdr.Name = "col" + NombreColumna(caption);
            detalleEnc.Controls.Add(colHdr);
        }
        (string caption, float x, float w, TextAlignment al)[] columnas = Columnas();
        // CantidadAuxiliar and Descuento print blank when not greater than 0; the other numeric
        // fields always print with two decimals.
        string[] fields =
        {
            "FormatString('{0:N2}', [Cantidad])",
            "[Unidad]",
            "[Clave]",
            "[Nombre]",
            "Iif([CantidadAuxiliar] > 0, FormatString('{0:N2}', [CantidadAuxiliar]), '')",
            "[UnidadAuxiliar]",
            "FormatString('{0:N2}', [CostoUnitario])",
            "Iif([Descuento] > 0, FormatString('{0:N2}', [Descuento]), '')",
            "FormatString('{0:N2}', [Total])"
        };
        for (int i = 0; i < columnas.Length; i++)
            AddDet(detalle, fields[i], columnas[i].x, columnas[i].w, columnas[i].al,
                   "det" + NombreColumna(columnas[i].caption));

        // Franja de datos extra del detalle, bajo el artículo.
        var lblExtra = Lbl("", Esc(225), RenglonTotales - 1, _w - Esc(225), 13F,
                           bold: false, size: 7.5F, align: TextAlignment.TopLeft);
        // The extra strip starts at the x of the Artículo column and sits just below the 15-high
        // cells. CanShrink collapses it when [ExtraRenglon] is empty, while CanGrow lets the
        // detail band grow when it has text.
        lblExtra.Name = "lblExtraAlmacen";
        lblExtra.Multiline = true;
        lblExtra.CanGrow = true;
        lblExtra.CanShrink = true;
        lblExtra.ExpressionBindings.Add(
            new ExpressionBinding("BeforePrint", "Text", "[ExtraRenglon]"));
        detalle.Controls.Add(lblExtra);
        detalle.HeightF = RenglonTotales - 1;
        detalle.CanGrow = true;

        // --- Totales (pie del reporte)
        // Columna derecha: etiquetas e importes de los totales y, debajo, el TOTAL
        // (AcomodarTotales lo recoloca según los renglones).
        float totW = Esc(320);
        // The totals block is right-aligned and Esc(320) wide, split evenly between labels and
        // amounts. For Carta, x0 = 450.
        float x0 = _w - totW;
        float yt = 6;
        float wEtq = Esc(160), wImp = Esc(160);
        _lblTotEtiquetas = Bind(Lbl("", x0, yt, wEtq, RenglonTotales, false, PtTabla,
                                    TextAlignment.MiddleRight), "?TotalesEtiquetas");
        _lblTotEtiquetas.CanGrow = true;
        _lblTotEtiquetas.WordWrap = false;
        _lblTotEtiquetas.Multiline = true;
        totales.Controls.Add(_lblTotEtiquetas);
        _lblTotImportes = Bind(Lbl("", x0 + wEtq, yt, wImp, RenglonTotales, false, PtTabla,
                                   TextAlignment.MiddleRight), "?TotalesImportes");
        _lblTotImportes.CanGrow = true;
        _lblTotImportes.WordWrap = false;
        _lblTotImportes.Multiline = true;
        totales.Controls.Add(_lblTotImportes);
        // The TOTAL row starts at 6 + 16 + 32 = 54. AcomodarTotales moves it according to the
        // actual number of totals rows.
        yt += RenglonTotales + 32;
        float sizeTotal = _k < 0.8F ? 9F : 10F;
        _lblTotalEtiqueta = Lbl("TOTAL:", x0, yt, wEtq, 18, bold: true,
                                size: sizeTotal, align: TextAlignment.MiddleRight);
        _lblTotalImporte = Bind(Lbl("", x0 + wEtq, yt, wImp, 18, bold: true, size: sizeTotal,
                                    align: TextAlignment.MiddleRight), "FormatString('$ {0:N2}', ?Total)");
        // These names are how AcomodarTotales finds the totals controls again.
        _lblTotalImporte.Name = NombreTotalImporte;
        _lblTotalEtiqueta.Name = NombreTotalEtiqueta;
        _lblTotEtiquetas.Name = NombreTotEtiquetas;
        _lblTotImportes.Name = NombreTotImportes;
        _lblTotalImporte.WordWrap = false;
        _lblTotalEtiqueta.WordWrap = false;
        totales.Controls.Add(_lblTotalEtiqueta);
        totales.Controls.Add(_lblTotalImporte);

        // Resumen, a la izquierda del bloque de totales.
        var lblResumen = Bind(Lbl("", 0, 6, x0 - Esc(10), 15F,
                                  bold: true, size: 8F, align: TextAlignment.MiddleLeft), "?Resumen");
        lblResumen.Name = "lblResumen";
        lblResumen.WordWrap = true;
        lblResumen.CanGrow = true;
        totales.Controls.Add(lblResumen);

        // The payment block starts at y 26: a title row, then names and amounts side by side from
        // y 42.
        float yPago = 26;
        var lblTitPago = Lbl("Forma de pago", 0, yPago, Esc(200), RenglonTotales, bold: true,
                             size: 8.5F, align: TextAlignment.MiddleLeft);
        lblTitPago.Name = "lblTituloFormaPago";
        // The title shows only when there is non-blank payment text, so a movement without
        // payments leaves no caption.
        lblTitPago.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                                          "Len(Trim(?PagosNombres)) > 0"));
        totales.Controls.Add(lblTitPago);
        yPago += RenglonTotales;
        var lblPagoNombres = Bind(Lbl("", 0, yPago, Esc(220), RenglonTotales - 2, false, 8.5F,
                                      TextAlignment.MiddleLeft), "?PagosNombres");
        lblPagoNombres.CanGrow = true;
        lblPagoNombres.WordWrap = false;
        lblPagoNombres.Multiline = true;
        totales.Controls.Add(lblPagoNombres);
        var lblPagoMontos = Bind(Lbl("", Esc(220), yPago, Esc(150), RenglonTotales - 2, false, 8.5F,
                                     TextAlignment.MiddleRight), "?PagosMontos");
        lblPagoMontos.CanGrow = true;
        lblPagoMontos.WordWrap = false;
        lblPagoMontos.Multiline = true;
        totales.Controls.Add(lblPagoMontos);

        // Fixed positions inside the 156-high footer: notice at 104, observations at 120, free
        // footer text at 138. The last one ends at 152.
        float yObs = 120;
        var lblObs = Bind(Lbl("", 0, yObs, _w, RenglonTotales,
                              bold: false, size: 8F, align: TextAlignment.MiddleLeft),
                          "Iif(Len(Trim(?Observaciones)) > 0, 'Observaciones: ' + ?Observaciones, '')");
        lblObs.Name = "lblObservaciones";
        lblObs.WordWrap = true;
        lblObs.CanGrow = true;
        totales.Controls.Add(lblObs);
        var lblAviso = Bind(Lbl("", 0, yObs - 16, _w, RenglonTotales - 2,
                                bold: false, size: 7.5F, align: TextAlignment.MiddleLeft), "?AvisoUbicaciones");
        lblAviso.Name = "lblAvisoUbicaciones";
        lblAviso.CanShrink = true;
        totales.Controls.Add(lblAviso);
        // Texto libre del pie del documento.
        totales.Controls.Add(Bind(Lbl("", 0, yObs + 18, _w, RenglonTotales - 2, bold: false,
                                      size: 7.5F, align: TextAlignment.MiddleCenter), "?PiePagina"));
        totales.HeightF = AltoTot;

        // Pie de página: leyenda de impresión, folio y número de página.
        var pie = new PageFooterBand { HeightF = 30, Name = "pfAcuse" };
        // Each footer row splits the width 55 / 25 / 20 between the print legend, the folio and
        // "page X of Y", all with a light top border.
        var piePag = Bind(Lbl("", 0, 2, _w * 0.55F, 13, bold: false, 6.5F, TextAlignment.MiddleLeft),
                          "?PieImpresion");
        piePag.Name = "lblPieImpresion";
        piePag.ForeColor = Color.DimGray;
        piePag.Borders = BorderSide.Top;
        piePag.BorderColor = Color.Gainsboro;
        pie.Controls.Add(piePag);
        var pieFolio = Bind(Lbl("", _w * 0.55F, 2, _w * 0.25F, 13, bold: true, 6.5F,
                                TextAlignment.MiddleRight), "'Folio: ' + ?Folio");
        pieFolio.Name = "lblPieFolio";
        pieFolio.ForeColor = Color.DimGray;
        pieFolio.Borders = BorderSide.Top;
        pieFolio.BorderColor = Color.Gainsboro;
        pie.Controls.Add(pieFolio);
        pie.Controls.Add(new XRPageInfo
        {
            Name = "lblPagina",
            PageInfo = PageInfo.NumberOfTotal,
            TextFormatString = "Página {0} de {1}",
            BoundsF = new RectangleF(_w * 0.8F, 2, _w * 0.2F, 13),
            Font = new DXFont("Tahoma", 6.5F, DXFontStyle.Bold),
            ForeColor = Color.DimGray,
            TextAlignment = TextAlignment.MiddleRight,
            Borders = BorderSide.Top,
            BorderColor = Color.Gainsboro
        });
        // Leyenda del sistema; su texto se pone al día en cada impresión (OnBeforePrint).
        var sistema = Lbl(Core.Impresion.FirmaProducto.Texto(VersionImpresa.Actual),
                          0, RenglonTotales, _w, 11,
                          bold: false, 6F, TextAlignment.MiddleLeft);
        sistema.ForeColor = Color.Gray;
        sistema.Name = NombreFirmaSistema;
        pie.Controls.Add(sistema);
        Bands.Add(pie);
    }

    /// <summary>
    /// Recoloca el TOTAL debajo de los renglones de totales. El número de renglones lo sabe
    /// el llamador.
    /// </summary>
    public void AcomodarTotales(int renglonesArriba)
    {
        // Each control is looked up by name first and falls back to the field captured at build
        // time. If either is missing, nothing is moved.
        var etq = BuscarEnBandas(NombreTotEtiquetas) ?? _lblTotEtiquetas;
        var etqTot = BuscarEnBandas(NombreTotalEtiqueta) ?? _lblTotalEtiqueta;
        var impTot = BuscarEnBandas(NombreTotalImporte) ?? _lblTotalImporte;
        if (etq is null || etqTot is null || impTot is null) return;

        // Negative counts are treated as 0.
        int n = renglonesArriba < 0 ? 0 : renglonesArriba;
        // The base uses etq.TopF, which this method never changes, so repeated calls give the same
        // result. Example: TopF 6 and 3 rows → TOTAL at 54 and a label block 48 high; 0 rows →
        // TOTAL at 6 and a block 16 high.
        float baseY = etq.TopF + (n * RenglonTotales);
        float altoBloque = Math.Max(RenglonTotales, n * RenglonTotales);
        etq.HeightF = altoBloque;
        // The amounts label gets the same height as the labels so both columns stay aligned. It is
        // looked up only by name.
        var impt = BuscarEnBandas(NombreTotImportes);
        if (impt is not null) impt.HeightF = altoBloque;
        etqTot.TopF = baseY;
        impTot.TopF = baseY;
    }

    /// <summary>
    /// Any exception is logged at debug level and swallowed, which can leave the style only partly
    /// applied.
    /// </summary>
    internal void AplicarEstilo(ReporteConfig cfg, System.Drawing.Image? logo)
    {
        try
        {
            // Logo del negocio.
            if (Bands.Cast<Band>().FirstOrDefault(b => b is ReportHeaderBand) is { } hdr
                && Buscar(hdr, NombreLogo) is XRPictureBox logoBox)
            {
                if (logo is not null)
                {
                    // The report takes ownership of the image and disposes of it when the report
                    // itself is disposed.
                    logoBox.ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource((DXImage)logo);
                    Disposed += (_, _) => logo.Dispose();
                }
                else
                {
                    // Sin logo: se oculta y el texto del emisor toma el ancho completo.
                    float hueco = logoBox.LeftF + logoBox.WidthF;
                    Esconder(logoBox);
                    foreach (string n in new[] { "lblEmisorNombre", "lblEmisorDatos" })
                    {
                        if (Buscar(hdr, n) is { } t && t.LeftF >= hueco - 1F)
                        {
                            float fin = t.LeftF + t.WidthF;
                            t.LeftF = 0F;
                            t.WidthF = fin;
                        }
                    }
                }
            }
            // Color sólido de la línea del título y la fila de columnas.
            foreach (Band b in Bands)
            {
                if (Buscar(b, "lblTitulo") is { } titulo) titulo.ForeColor = cfg.ColorCabeceraFondo;
                if (Buscar(b, "linEncabezado") is XRLine linEnc) linEnc.ForeColor = cfg.ColorCabeceraFondo;
                if (b is PageHeaderBand)
                {
                    foreach (XRControl ctl in b.Controls)
                    {
                        // Every label in the page header whose name starts with "col" is a column
                        // header, so all of them get the header colours.
                        if (ctl.Name.StartsWith("col", StringComparison.Ordinal) && ctl is XRLabel)
                        {
                            ctl.BackColor = cfg.ColorCabeceraFondo;
                            ctl.ForeColor = cfg.ColorCabeceraTexto;
                        }
                    }
                }
            }

            // Letra del reporte: la de la configuración, si se capturó; y la marca de agua.
            if (Core.Impresion.FuenteImpresa.EstaCapturada(cfg.Fuente))
                EstiloImpreso.CambiarFamilia(this, EstiloImpreso.Familia(cfg, Font?.Name ?? "Tahoma"));
            // Called regardless of whether the font changed.
            EstiloImpreso.AplicarMarcaAgua(this, cfg);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[MovimientoAlmacenReport] estilo: " + ex.Message); }
    }

    /// <summary>
    /// Firmas abajo: una raya y un rótulo por firma, en un <c>SubBand</c> del pie para no
    /// chocar con los controles de la banda.
    /// </summary>
    public void AgregarFirmas(string? rotulos)
    {
        // Failures are logged at debug level and swallowed, so the report still prints without
        // signatures.
        try
        {
            // Signatures are attached to the report footer; without one, nothing is added.
            if (Bands.Cast<Band>().FirstOrDefault(b => b is ReportFooterBand) is not { } foot)
                return;

            // Limpiar firmas previas — el informe se reutiliza entre impresiones, y
            // sin esto el pie acumularía una copia por cada vuelta.
            foreach (var vieja in foot.SubBands.Cast<SubBand>()
                .Where(s => s.Name == NombreFirmas).ToList())
                foot.SubBands.Remove(vieja);

            // Uses the actual page width minus margins rather than _w, so signatures follow any
            // later change to PageWidth.
            float util = PageWidth - Margins.Left - Margins.Right;
            var bloques = Core.Impresion.FirmasDocumento.Bloques(rotulos, (int)util, 150);
            if (bloques.Count == 0) return;

            int filas = Core.Impresion.FirmasDocumento.Renglones(bloques);
            // La primera raya va a 30 pt; cada renglón de firmas mide 46 pt.
            var pie = new SubBand
            {
                Name = NombreFirmas,
                HeightF = 22F + filas * 46F,
                KeepTogether = true
            };
            string fuenteFamilia = Font?.Name ?? "Tahoma";
            for (int fila = 0; fila < filas; fila++)
            {
                int enFila = Core.Impresion.FirmasDocumento.EnRenglon(bloques, fila);
                if (enFila <= 0) continue;
                float celda = util / enFila;
                float yRaya = 30F + (fila * 46F);
                foreach (var f in bloques.Where(b => b.Renglon == fila))
                {
                    float cx = f.Columna * celda;
                    pie.Controls.Add(new XRLabel
                    {
                        BoundsF = new RectangleF(cx + 14, yRaya, celda - 28, 2),
                        Borders = BorderSide.Top,
                        BorderColor = Color.Black
                    });
                    // The caption sits 3 units below its line, centred in the same width, and uses
                    // the report's current font family.
                    pie.Controls.Add(new XRLabel
                    {
                        Text = f.Etiqueta,
                        BoundsF = new RectangleF(cx + 14, yRaya + 3, celda - 28, 14),
                        Font = new DXFont(fuenteFamilia, 7.5F, DXFontStyle.Bold),
                        TextAlignment = TextAlignment.MiddleCenter,
                        WordWrap = false
                    });
                }
            }
            foot.SubBands.Add(pie);
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[MovimientoAlmacenReport] firmas: " + ex.Message); }
    }

    /// <summary>
    /// Nombres de los controles que se buscan después de construir el informe.
    /// </summary>
    private const string NombreTotalEtiqueta    = "lblTotalEtiqueta";
    private const string NombreTotalImporte     = "lblTotalImporte";
    private const string NombreTotEtiquetas    = "lblTotalesEtiquetas";
    private const string NombreTotImportes     = "lblTotalesImportes";
    private const string NombreFirmas = "sbFirmas";
    private const string NombreFirmaSistema = "lblFirmaSistema";
    const string NombreLogo = "picLogo";

    /// <summary>Busca un control por nombre en todas las bandas.</summary>
    private XRControl? BuscarEnBandas(string nombre)
    {
        // Bands are searched in order, and the first control with that name wins.
        foreach (Band banda in Bands)
        {
            var ctl = Buscar(banda, nombre);
            if (ctl is not null) return ctl;
        }
        return null;
    }

    /// <summary>Agrega una celda del detalle ligada a su expresión.</summary>
    private void AddDet(Band detail, string expr, float x, float w, TextAlignment al, string nombre)
    {
        // Detail cells are 15 high at y 0 and use the same 3-unit side padding as the column
        // headers, so text lines up under each caption.
        var celda = Lbl("", x, 0, w, 15F, false, PtTabla, al);
        celda.Padding = new PaddingInfo(3, 3, 0, 0, 100);
        celda.Name = nombre;
        Bind(celda, expr);
        detail.Controls.Add(celda);
    }

    /// <summary>Nombre de control a partir del título de la columna: solo letras ASCII.</summary>
    private static string NombreColumna(string caption)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus a combining mark. The mark is at
        // or above 128 and is dropped, along with dots and spaces. So "Artículo" → "Articulo" and
        // "Costo unit." → "Costounit".
        string normalizado = caption.Normalize(NormalizationForm.FormD);
        foreach (char ch in normalizado)
        {
            if (ch < 128 && char.IsLetter(ch))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Compacta la cabecera izquierda (campos que no siempre llevan valor) y la de
    /// proveedor, y ajusta el alto del encabezado para que nada se encime.
    /// </summary>
    protected override void OnBeforePrint(System.ComponentModel.CancelEventArgs e)
    {
        // The base handler runs first, then the layout is adjusted for this print.
        base.OnBeforePrint(e);
        try
        {
            var encabezado = Bands.Cast<Band>().FirstOrDefault(b => b is ReportHeaderBand);
            // Quitar antes las columnas auxiliares que no traen datos.
            QuitarColumnasAuxiliaresVacias();
            // Hoja angosta (térmica): el folio va en su renglón y las columnas se reparten.
            AcomodarHojaAngosta(encabezado);
            if (encabezado is not null)
            {
                // Campos que no siempre llevan valor: se quitan los renglones vacíos
                // corriendo el resto hacia arriba (Esconder no libera hueco).
                float fin = Compactar(encabezado, CamposIzquierda, null);
                // The provider block is shown if any of its nine parameters has text, including
                // Referencia, OrdenCompra and Uuid.
                bool provCapturado = CamposProveedor.Any(c => Valor(c).Length > 0);
                var lblProv = Buscar(encabezado, "lblTituloProveedor");
                if (!provCapturado)
                {
                    if (lblProv is not null) Esconder(lblProv);
                    foreach (string campo in CamposProveedor)
                        Ocultar(encabezado, campo);
                }
                else
                {
                    fin = Math.Max(fin, Compactar(encabezado, CamposProveedor, lblProv));
                }
                // If no left-side field has text and the provider block is hidden, fin stays 0 and
                // the band keeps its current height.
                if (fin > 0F) encabezado.HeightF = fin + 6;
            }

            // Leyenda del sistema, al día en cada impresión.
            foreach (Band b in Bands)
            {
                // The legend is rebuilt on every print so it shows the current value of
                // VersionImpresa.Actual.
                if (Buscar(b, NombreFirmaSistema) is not XRLabel firma) continue;
                ((XRControl)firma).Text = Core.Impresion.FirmaProducto.Texto(VersionImpresa.Actual);
            }
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[MovimientoAlmacenReport] acomodo: " + ex.Message); }
    }

    /// <summary>
    /// En hoja angosta el folio baja a su propio renglón bajo el título, la letra de la
    /// tabla y los totales se reduce y las columnas del detalle se reparten en proporción al
    /// ancho real de la hoja.
    /// </summary>
    private void AcomodarHojaAngosta(Band? encabezado)
    {
        float util = PageWidth - Margins.Left - Margins.Right;
        // 616 = 0.8 × 770. Sheets at least that wide keep the Carta-style layout untouched.
        if (util >= 616F) return;

        if (encabezado is not null)
        {
            // Título + folio en hoja angosta van separados, cada uno en su renglón.
            if (Buscar(encabezado, "lblTitulo") is XRLabel tituloLbl
                && Buscar(encabezado, "lblFolio") is XRLabel folioLbl
                && Math.Abs(folioLbl.TopF - tituloLbl.TopF) < 1F)
            {
                // Everything starting at or below the title's bottom (1-unit tolerance) moves down
                // by the folio height + 2 = 22, and the band grows by the same amount to make room
                // for the folio row.
                float extra = folioLbl.HeightF + 2;
                float corteTop = tituloLbl.TopF + tituloLbl.HeightF - 1F;
                foreach (XRControl ctl in encabezado.Controls)
                {
                    if (ReferenceEquals(ctl, folioLbl)) continue;
                    if (ctl.TopF >= corteTop) ctl.TopF += extra;
                }
                encabezado.HeightF += extra;
                tituloLbl.WidthF = util;
                tituloLbl.LeftF = 0F;
                tituloLbl.Font = new DXFont(tituloLbl.Font.Name, 11F, tituloLbl.Font.Style);
                folioLbl.LeftF = 0F;
                folioLbl.WidthF = util;
                folioLbl.TopF = tituloLbl.TopF + tituloLbl.HeightF;
                folioLbl.Font = new DXFont(folioLbl.Font.Name, 10F, folioLbl.Font.Style);
            }
        }

        // Letra de 7.5 pt en las columnas, el detalle y la franja de totales.
        foreach (Band b in Bands)
        {
            foreach (XRControl ctl in b.Controls)
            {
                if (ctl is not XRLabel lbl) continue;
                // Covers column headers, detail cells and the two multiline totals labels (names
                // starting "lblTotales"). The TOTAL row and the extra detail strip are not
                // included.
                if (lbl.Name.StartsWith("col") || lbl.Name.StartsWith("det")
                    || lbl.Name.StartsWith("lblTotales"))
                {
                    lbl.Font = new DXFont(lbl.Font.Name, 7.5F, lbl.Font.Style);
                }
            }
        }
        RepartirColumnas(util);
    }

    /// <summary>
    /// In both the header and the detail band, the visible columns are laid out left to right from
    /// x 0 in PartesAngosta order. This keeps header and cells aligned.
    /// </summary>
    private void RepartirColumnas(float util)
    {
        var ph = Bands.Cast<Band>().FirstOrDefault(b => b is PageHeaderBand);
        var det = Bands.Cast<Band>().FirstOrDefault(b => b is DetailBand);
        if (ph is null || det is null) return;
        foreach (var (banda, prefijo) in new[] { (ph, "col"), (det, "det") })
        {
            var cols = PartesAngosta
                .Select(p => (parte: p.parte, ctrl: Buscar(banda, prefijo + p.nombre)))
                .Where(x => x.ctrl is not null && x.ctrl.Visible)
                .ToList();
            if (cols.Count == 0) continue;
            // Reflow happens only when some visible column has part 0. Here that is only Articulo,
            // which is never hidden.
            if (!cols.All(x => x.parte > 0F))
            {
                // Las columnas con parte fija toman esa fracción del ancho; la de ancho
                // libre (el artículo) se queda con el sobrante, mínimo el 20%.
                float totalClaseadaPct = cols.Sum(x => x.parte * util);
                float escala = 1F;
                float sobrante = Math.Max(util * 0.2F, util - totalClaseadaPct);
                if (totalClaseadaPct > 0F && totalClaseadaPct + sobrante > util)
                    escala = (util - sobrante) / totalClaseadaPct;
                float xx = 0;
                foreach (var (parte, ctrl) in cols)
                {
                    float wPct = parte > 0 ? parte * util * escala : sobrante;
                    ctrl!.LeftF = xx;
                    ctrl.WidthF = wPct;
                    // Solo la clave parte renglón; las demás columnas fijas van en una línea.
                    if (ctrl is XRLabel cl && parte > 0F)
                    {
                        // Among fixed columns, only Clave may wrap and grow the row. The rest stay
                        // on one line in their share of the width.
                        bool izq = ctrl.Name.EndsWith("Clave", StringComparison.Ordinal);
                        cl.WordWrap = izq;
                        if (izq) cl.CanGrow = true;
                    }
                    xx += wPct;
                }

                // La franja extra del detalle arranca en la X del artículo.
                if (prefijo == "det")
                {
                    // The extra strip follows the moved Artículo cell, with at least 10 units of
                    // width.
                    var extra = Buscar(banda, "lblExtraAlmacen");
                    var art = Buscar(banda, "detArticulo");
                    if (extra is not null && art is not null)
                    {
                        extra.LeftF = art.LeftF;
                        extra.WidthF = Math.Max(10F, util - art.LeftF);
                    }
                }
            }
        }
    }

    /// <summary>Lee el valor capturado de un parámetro del reporte.</summary>
    private string Valor(string parametro)
        => Parameters[parametro]?.Value?.ToString()?.Trim() ?? string.Empty;

    /// <summary>Busca un control por nombre dentro de un control padre (recursivo).</summary>
    private static XRControl? Buscar(XRControl padre, string nombre)
    {
        // Depth-first search; the first match wins, using an ordinal, case-sensitive comparison.
        foreach (XRControl ctl in padre.Controls)
        {
            if (ctl.Name == nombre) return ctl;
            var hijo = Buscar(ctl, nombre);
            if (hijo is not null) return hijo;
        }
        return null;
    }

    /// <summary>Oculta el par etiqueta + valor de un campo (renglón vacío = no se muestra).</summary>
    private static void Ocultar(Band banda, string campo)
    {
        if (Buscar(banda, "et" + campo) is { } et) Esconder(et);
        if (Buscar(banda, "val" + campo) is { } val) Esconder(val);
    }

    /// <summary>
    /// "Esconder" en un reporte no libera hueco: la banda conserva su alto y los
    /// controles visibles se quedan donde están. Por eso además se pliegan los
    /// renglones vacíos (<see cref="Compactar"/>).
    /// </summary>
    private static void Esconder(XRControl c)
    {
        // Parks the control at the top of the band with at most 1 unit of height, so its old
        // position no longer reaches down the band or is shifted by AcomodarHojaAngosta.
        c.Visible = false;
        c.TopF = 0F;
        c.HeightF = Math.Min(c.HeightF, 1F);
    }

    /// <summary>
    /// Pliega los pares etiqueta+valor que NO tienen texto capturado: los que sí
    /// lo tienen van subiendo renglón a renglón, y los vacíos quedan ocultos (en
    /// vez de dejar un hueco en blanco). Devuelve el fondo del último renglón visible.
    /// </summary>
    private float Compactar(Band banda, IEnumerable<string> campos, XRControl? alTitulo)
    {
        // With a visible title, the first row starts 1 unit below it (provider: 86 + 15 + 1 =
        // 102). Otherwise it starts at the first field found, keeping its build-time position.
        float? y = alTitulo?.Visible == true ? alTitulo.TopF + alTitulo.HeightF + 1 : null;
        float baseOriginal = alTitulo?.BottomF ?? 0F;
        float fin = baseOriginal;
        foreach (string campo in campos)
        {
            var et = Buscar(banda, "et" + campo);
            var val = Buscar(banda, "val" + campo);
            if (et is null || val is null) continue;
            // The first field found fixes the starting row. Empty fields do not advance y, so
            // later filled fields move up; for example, with Caja empty, Fecha takes Caja's row.
            float yr = y ?? et.TopF;
            y ??= yr;
            if (Valor(campo).Length == 0)
            {
                Esconder(et);
                Esconder(val);
                continue;
            }
            // Visibility and height are restored because the same report may have been hidden by
            // Esconder in an earlier print.
            et.Visible = true;
            val.Visible = true;
            et.HeightF = 15F;
            val.HeightF = 15F;
            et.TopF = y.Value;
            val.TopF = y.Value;
            y += RenglonTotales;
            fin = Math.Max(fin, val.BottomF);
        }
        return fin;
    }

    /// <summary>
    /// Quita las columnas auxiliares (cantidad y unidad auxiliares) y la de descuento del
    /// detalle cuando en la captura no llevan NINGÚN dato. Si solo algunos renglones la traen,
    /// se conserva. El ancho de las auxiliares pasa al artículo; el del descuento, al costo
    /// unitario.
    /// </summary>
    private void QuitarColumnasAuxiliaresVacias()
    {
        // Empty-column detection works only for a DataTable or for a DataSet with a valid
        // DataMember. For any other source, all columns stay.
        System.Data.DataTable? dt = DataSource switch
        {
            System.Data.DataSet ds when !string.IsNullOrEmpty(DataMember)
                                        && ds.Tables.Contains(DataMember) => ds.Tables[DataMember],
            System.Data.DataTable t => t,
            _ => null
        };
        if (dt is null) return;

        // A missing column counts as having data, so nothing is hidden. Any nonzero decimal
        // CantidadAuxiliar or any non-blank UnidadAuxiliar keeps both auxiliary columns; values
        // that are not decimal do not count.
        bool hayCantAux = !dt.Columns.Contains("CantidadAuxiliar")
            || dt.Rows.Cast<System.Data.DataRow>().Any(r =>
                (r["CantidadAuxiliar"] is decimal d && d != 0m)
                || (dt.Columns.Contains("UnidadAuxiliar")
                    && !string.IsNullOrWhiteSpace(r["UnidadAuxiliar"]?.ToString())));
        // Same rule for Descuento: only a nonzero decimal keeps the column.
        bool hayDesc = !dt.Columns.Contains("Descuento")
            || dt.Rows.Cast<System.Data.DataRow>().Any(r
            => r["Descuento"] is decimal d && d != 0m);

        var ph = Bands.Cast<Band>().FirstOrDefault(b => b is PageHeaderBand);
        var det = Bands.Cast<Band>().FirstOrDefault(b => b is DetailBand);
        if (ph is null || det is null) return;
        foreach (var (banda, prefijo) in new[] { (ph, "col"), (det, "det") })
        {
            var artLbl = Buscar(banda, prefijo + "Articulo");
            if (artLbl is null) continue;
            var aQuitar = new List<XRControl>();
            // The visibility checks prevent a second print from adding the same width again to
            // Articulo or Costounit.
            if (!hayCantAux)
            {
                if (Buscar(banda, prefijo + "Cantaux") is { } ctl1 && ctl1.Visible) aQuitar.Add(ctl1);
                if (Buscar(banda, prefijo + "Unidadaux") is { } ctl2 && ctl2.Visible) aQuitar.Add(ctl2);
            }
            if (!hayDesc && Buscar(banda, prefijo + "Desc") is { } ctl3 && ctl3.Visible)
            {
                ctl3.Visible = false;
                if (Buscar(banda, prefijo + "Costounit") is { } c) c.WidthF += ctl3.WidthF;
            }
            foreach (var c in aQuitar)
            {
                c.Visible = false;
                artLbl.WidthF += c.WidthF;
            }
        }
    }

    /// <summary>Columnas del detalle: título, X, ancho y alineación, medidas en Carta.</summary>
    private (string caption, float x, float w, TextAlignment al)[] Columnas() => new[]
    {
        ("Cant.", 0F, Esc(65), TextAlignment.MiddleRight),
        ("Unidad", Esc(65), Esc(60), TextAlignment.MiddleLeft),
        ("Clave", Esc(125), Esc(100), TextAlignment.MiddleLeft),
        ("Artículo", Esc(225), Esc(145), TextAlignment.MiddleLeft),
        ("Cant. aux.", Esc(370), Esc(60), TextAlignment.MiddleRight),
        ("Unidad aux.", Esc(430), Esc(65), TextAlignment.MiddleLeft),
        ("Costo unit.", Esc(495), Esc(85), TextAlignment.MiddleRight),
        ("Desc.", Esc(580), Esc(70), TextAlignment.MiddleRight),
        ("Total", Esc(650), Esc(120), TextAlignment.MiddleRight)
    };

    /// <summary>
    /// The order here is the top-to-bottom order Compactar uses. Each entry must equal the
    /// parameter name bound by Campo.
    /// </summary>
    private static readonly string[] CamposIzquierda =
    {
        "Caja", "Fecha", "Hora", "Folio", "Usuario", "Almacen", "AlmacenDestino", "Tienda", "DireccionTienda"
    };

    /// <summary>
    /// Provider fields in display order. Any non-empty one makes the whole provider block visible.
    /// </summary>
    private static readonly string[] CamposProveedor =
    {
        "ProvClave", "ProvRFC", "ProvNombre", "ProvRazon", "ProvDireccion", "ProvCorreo",
        "Referencia", "OrdenCompra", "Uuid"
    };

    /// <summary>Fracción del ancho de cada columna en hoja angosta; 0 = ancho libre.</summary>
    private static readonly (string nombre, float parte)[] PartesAngosta =
    {
        ("Cant", 0.11F),
        ("Unidad", 0.1F),
        ("Clave", 0.17F),
        ("Articulo", 0F),
        ("Cantaux", 0.1F),
        ("Unidadaux", 0.1F),
        ("Costounit", 0.14F),
        ("Desc", 0.1F),
        ("Total", 0.17F)
    };
}
