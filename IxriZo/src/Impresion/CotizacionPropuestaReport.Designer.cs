using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

public sealed partial class CotizacionPropuestaReport : XtraReport
{
    public const string ColumnaImpuestos = "ImpuestosRenglon";
    public const string ColumnaImporteConImpuestos = "ImporteConImpuestos";

    private IContainer components = null;

    private TopMarginBand topMarginBand1;
    private BottomMarginBand bottomMarginBand1;
    private PageHeaderBand pageHeaderBand1;
    private ReportHeaderBand reportHeaderBand1;
    private GroupHeaderBand groupHeaderTabla;
    private GroupHeaderBand groupHeaderAgrupacion;
    private DetailBand detailBand1;
    private ReportFooterBand reportFooterBand1;
    private SubBand subBandTotales;
    private SubBand subBandObservaciones;
    private SubBand subBandCondiciones;
    private SubBand subBandTerminos;
    private SubBand subBandDespedida;
    private SubBand subBandFirma;
    private PageFooterBand pageFooterBand1;

    private XRPictureBox picLogoCotizacion;
    private XRLabel lblEmisorTitulo;
    private XRLabel lblMembrete;
    private XRLabel lblFechaLinea;
    private XRLabel lblFolioVigencia;
    private XRLabel lblVigencia;
    private XRLabel lblTituloPropuesta;
    private XRLabel lblClienteNombre;
    private XRLabel lblPresente;
    private XRLabel lblPresentacion;
    private XRPictureBox picLogoPagina;
    private XRLabel lblEmisorTituloPagina;
    private XRTable xrTablaEncabezado;
    private XRLabel lblFranjaGrupo;
    private XRTable xrTablaDetalle;
    private XRLabel lblNotaTabla;
    private XRLabel lblSubtotalRotulo;
    private XRLabel lblSubtotal;
    private XRLabel lblDescuentoRotulo;
    private XRLabel lblDescuento;
    private XRLabel lblImpuestosRotulo;
    private XRLabel lblImpuestos;
    private XRLabel lblTotalRotulo;
    private XRLabel lblTotal;
    private XRLabel lblImporteLetra;
    private XRLabel lblObservaciones;
    private XRLabel lblCondiciones;
    private XRLabel lblTerminos;
    private XRLabel lblDespedida;
    private XRLabel lblAtentamente;
    private XRLine lineaFirma;
    private XRLabel lblFirmaBloque;
    private XRPageInfo pageInfoPagina;
    private XRLabel lblFirmaSistema;
    private Parameter id_cotizacion;
    private Parameter EmpresaNombre;
    private Parameter Folio;
    private Parameter Fecha;
    private Parameter Vigencia;
    private Parameter Vendedor;
    private Parameter ClienteNombre;
    private Parameter Subtotal;
    private Parameter Descuento;
    private Parameter Impuestos;
    private Parameter ImpuestosDesglose;
    private Parameter Total;
    private Parameter Observaciones;
    private Parameter PropuestaFechaLinea;
    private Parameter PropuestaTitulo;
    private Parameter PropuestaPresentacion;
    private Parameter PropuestaNotaTabla;
    private Parameter PropuestaCondiciones;
    private Parameter PropuestaTerminos;
    private Parameter PropuestaDespedida;
    private Parameter PropuestaFirmaNombre;
    private Parameter PropuestaFirmaCargo;
    private Parameter PropuestaFirmaEmpresa;
    private Parameter PropuestaFirmaBloque;
    private Parameter PropuestaMembrete;
    private Parameter PropuestaVigenciaLinea;
    private Parameter ImpuestosRotulos;
    private Parameter ImpuestosMontos;
    private Parameter ImporteLetra;

    private static readonly Dictionary<string, float> AnchosConImpuestos = new()
    {
        ["Clave"] = 0.10f,
        ["Descripcion"] = 0.23f,
        ["Unidad"] = 0.08f,
        ["Cantidad"] = 0.09f,
        ["Precio"] = 0.13f,
        ["Descuento"] = 0.11f,
        ["Impuestos"] = 0.12f,
        ["Importe"] = 0.14f
    };

    public CotizacionPropuestaReport()
    {
        InitializeComponent();
        lblFirmaSistema.Text = FirmaProducto.Texto(VersionImpresa.Actual);
        DisplayName = "Propuesta economica";
        RequestParameters = false;
    }

    public void SinColumnaDescuento()
    {
        try
        {
            QuitarCelda("celEncDescuento", "celEncDescripcion");
            QuitarCelda("celDetDescuento", "celDetDescripcion");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Propuesta] sin columna de descuento: " + ex.Message);
        }
    }

    public void ConColumnaImpuestos()
    {
        try
        {
            if (EncontrarCelda("celEncImpuestos") is not null) return;

            var encImporte = EncontrarCelda("celEncImporte");
            var detImporte = EncontrarCelda("celDetImporte");
            if (encImporte?.Row is not { } filaEncabezado || detImporte?.Row is not { } filaDetalle) return;

            var encImpuestos = new XRTableCell
            {
                Name = "celEncImpuestos",
                Text = "IMPUESTOS",
                Multiline = true,
                TextAlignment = encImporte.TextAlignment
            };
            encImporte.Text = "IMPORTE\n(con impuestos)";

            var detImpuestos = new XRTableCell
            {
                Name = "celDetImpuestos",
                Multiline = true,
                CanGrow = true,
                TextAlignment = detImporte.TextAlignment,
                Padding = detImporte.Padding
            };
            detImpuestos.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint", "Text", "FormatString('${0:N2}', [ImpuestosRenglon])"));
            detImporte.ExpressionBindings.Clear();
            detImporte.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint", "Text", "FormatString('${0:N2}', [ImporteConImpuestos])"));

            Reacomodar(filaEncabezado, encImporte, encImpuestos, "celEnc");
            Reacomodar(filaDetalle, detImporte, detImpuestos, "celDet");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Propuesta] columna de impuestos: " + ex.Message);
        }
    }

    private XRTableCell EncontrarCelda(string nombre)
        => AllControls<XRTableCell>().FirstOrDefault(c => c.Name == nombre);

    private static void Reacomodar(XRTableRow fila, XRTableCell antesDe, XRTableCell nueva, string prefijo)
    {
        float anchoFila = fila.Cells.Cast<XRTableCell>().Sum(c => c.WidthF);

        float Anchura(XRTableCell c)
            => AnchosConImpuestos.TryGetValue(c.Name.StartsWith(prefijo)
                   ? c.Name[prefijo.Length..] : c.Name,
                   out var ancho)
                ? ancho
                : c.WidthF / anchoFila;

        var celdas = new List<XRTableCell>();
        foreach (XRTableCell c in fila.Cells)
        {
            if (c == antesDe) celdas.Add(nueva);
            celdas.Add(c);
        }
        float total = celdas.Sum(Anchura);

        foreach (var c in celdas.ToList())
        {
            if (c != nueva) fila.Cells.Remove(c);
        }
        foreach (var celda in celdas)
        {
            celda.Weight = Anchura(celda) / total;
            fila.Cells.Add(celda);
        }
        for (var i = 0; i < celdas.Count - 1; i++)
        {
            celdas[i].WidthF = anchoFila * Anchura(celdas[i]) / total;
        }
    }

    public void AplicarColorEncabezado(Color fondo, Color texto)
    {
        if (fondo.A == 0) return;

        try
        {
            var blanco = Color.White;
            var letraTabla = Diseno.Contraste(fondo, texto) >= 4.5
                ? texto
                : (Diseno.Contraste(fondo, blanco) >= Diseno.Contraste(fondo, Color.Black)
                    ? blanco
                    : Color.Black);
            var colorTitulo = Diseno.Contraste(fondo, blanco) >= 4.5
                ? fondo
                : Color.FromArgb(30, 56, 91);

            foreach (var tabla in AllControls<XRTable>())
            {
                if (tabla.Name == "xrTablaEncabezado")
                {
                    tabla.BackColor = fondo;
                    tabla.ForeColor = letraTabla;
                }
            }
            foreach (var nombre in new[] { "lblEmisorTitulo", "lblEmisorTituloPagina" })
            {
                if (RenglonesVacios.Buscar(this, nombre) is XRLabel etiqueta)
                    etiqueta.ForeColor = colorTitulo;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Propuesta] color de encabezado: " + ex.Message);
        }
    }

    private void QuitarCelda(string nombre, string recibe)
    {
        XRTableCell celda = null;
        XRTableCell destino = null;
        foreach (var c in AllControls<XRTableCell>())
        {
            if (c.Name == nombre) celda = c;
            else if (c.Name == recibe) destino = c;
        }
        if (celda?.Row is not { } fila || destino is null || destino.Row != fila) return;

        float ancho = celda.WidthF;
        var restantes = fila.Cells.Cast<XRTableCell>().Where(c => c != celda)
            .Select(c => (c, (float)(c == destino ? c.WidthF + ancho : c.WidthF))).ToList();
        fila.Cells.Remove(celda);
        for (var i = 0; i < restantes.Count - 1; i++)
        {
            restantes[i].c.WidthF = restantes[i].Item2;
        }
    }

    private void DespedidaConLaFirma()
    {
        try
        {
            if (RenglonesVacios.Buscar(this, "lblDespedida") is not XRLabel despedida) return;
            if (despedida.Parent is not SubBand banda || banda.Name != "subBandDespedida"
                || !banda.Visible || !despedida.Visible) return;
            if (RenglonesVacios.Buscar(this, "lblAtentamente")?.Parent is not SubBand firma) return;

            var altura = banda.HeightF;
            foreach (XRControl control in firma.Controls) control.TopF += altura;
            banda.Controls.Remove(despedida);
            firma.Controls.Add(despedida);
            firma.HeightF += altura;
            banda.HeightF = 0;
            banda.Visible = false;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[Propuesta] despedida con la firma: " + ex.Message);
        }
    }

    private static bool SinImagen(XRPictureBox pic)
        => pic.ImageSource is null && string.IsNullOrWhiteSpace(pic.ImageUrl)
           && !pic.ExpressionBindings.Cast<ExpressionBinding>().Any(b =>
               b.PropertyName == "ImageSource" || b.PropertyName == "ImageUrl");

    protected override void OnBeforePrint(CancelEventArgs e)
    {
        base.OnBeforePrint(e);
        var vacios = new List<XRControl>();
        var debajoDelDescuento = new[] { "lblImpuestosRotulo", "lblImpuestos", "lblTotalRotulo", "lblTotal", "lblImporteLetra" };

        if (MontoVacio("Descuento") && RenglonesVacios.Buscar(this, "lblDescuento") is XRLabel descuento
            && descuento.Visible)
        {
            var alto = descuento.HeightF;
            var tope = descuento.TopF;
            foreach (var nombre in new[] { "lblDescuentoRotulo", "lblDescuento" })
            {
                if (RenglonesVacios.Buscar(this, nombre) is { } control)
                {
                    control.Visible = false;
                    control.TopF = 0;
                    control.HeightF = 1;
                }
            }
            foreach (var nombre in debajoDelDescuento)
            {
                if (RenglonesVacios.Buscar(this, nombre) is { } control && control.TopF > tope)
                {
                    control.TopF -= alto;
                }
            }
            if (descuento.Parent is Band banda)
            {
                banda.HeightF = Math.Max(1, banda.HeightF - alto);
            }
        }

        var lineasImpuestos = TextoParametro("ImpuestosMontos").Split('\n').Length;
        if (lineasImpuestos > 1
            && RenglonesVacios.Buscar(this, "lblImpuestos") is XRLabel impuestos
            && impuestos.Tag as string != "crecido")
        {
            var extra = (lineasImpuestos - 1) * 17f;
            var tope = impuestos.TopF;
            foreach (var nombre in new[] { "lblImpuestosRotulo", "lblImpuestos" })
            {
                if (RenglonesVacios.Buscar(this, nombre) is { } control) control.HeightF += extra;
            }
            foreach (var nombre in new[] { "lblTotalRotulo", "lblTotal", "lblImporteLetra" })
            {
                if (RenglonesVacios.Buscar(this, nombre) is { } control && control.TopF > tope)
                {
                    control.TopF += extra;
                }
            }
            if (impuestos.Parent is Band banda)
            {
                banda.HeightF += extra;
            }
            impuestos.Tag = "crecido";
        }

        if (TextoParametro("ClienteNombre").Length == 0)
        {
            vacios.Add(RenglonesVacios.Buscar(this, "lblClienteNombre"));
            vacios.Add(RenglonesVacios.Buscar(this, "lblPresente"));
        }
        if (TextoParametro("PropuestaTitulo").Length == 0)
            vacios.Add(RenglonesVacios.Buscar(this, "lblTituloPropuesta"));
        if (TextoParametro("PropuestaMembrete").Length == 0)
            vacios.Add(RenglonesVacios.Buscar(this, "lblMembrete"));
        if (TextoParametro("PropuestaVigenciaLinea").Length == 0)
            vacios.Add(RenglonesVacios.Buscar(this, "lblVigencia"));
        foreach (var nombre in new[] { "picLogoCotizacion", "picLogoPagina" })
        {
            if (RenglonesVacios.Buscar(this, nombre) is XRPictureBox pic && SinImagen(pic))
            {
                vacios.Add(pic);
            }
        }
        RenglonesVacios.Quitar(vacios);

        DespedidaConLaFirma();

        if (RenglonesVacios.Buscar(this, "lblFirmaSistema") is XRLabel firma)
        {
            firma.Text = FirmaProducto.Texto(VersionImpresa.Actual);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private static void Rotulo(XRLabel l, string nombre, string texto, float y)
    {
        l.Font = new Font("Segoe UI", 9f);
        l.LocationFloat = new DevExpress.Utils.PointFloat(640F, y);
        l.Name = nombre;
        l.SizeF = new System.Drawing.SizeF(170F, 18F);
        l.TextAlignment = TextAlignment.MiddleRight;
        if (texto != null) l.Text = texto;
    }

    private static void Monto(XRLabel l, string nombre, string expresion, float y)
    {
        l.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
        l.Font = new Font("Segoe UI", 9f);
        l.LocationFloat = new DevExpress.Utils.PointFloat(810F, y);
        l.Name = nombre;
        l.SizeF = new System.Drawing.SizeF(130F, 18F);
        l.TextAlignment = TextAlignment.MiddleRight;
    }

    private static XRTableCell CrearCeldaDetalle(string nombre, string campo,
        TextAlignment alineacion, double peso, string formato = "")
    {
        var expresion = formato.Length == 0 ? "[" + campo + "]" : "FormatString('" + formato + "', [" + campo + "])";
        return CrearCeldaDetalleExpresion(nombre, expresion, alineacion, peso);
    }

    private static XRTableCell CrearCeldaDetalleExpresion(string nombre, string expresion,
        TextAlignment alineacion, double peso)
    {
        var celda = new XRTableCell
        {
            Name = nombre,
            Weight = peso,
            TextAlignment = alineacion,
            Multiline = true,
            CanGrow = true,
            Padding = new PaddingInfo(4, 4, 2, 2, 100)
        };
        celda.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", expresion));
        return celda;
    }

    private static XRTable CrearEncabezadoTabla(string nombre, float top)
    {
        XRTableCell Encabezado(string c, string texto, double peso)
            => new()
            {
                Name = c,
                Text = texto,
                Weight = peso,
                Multiline = true,
                TextAlignment = TextAlignment.MiddleCenter
            };

        var tabla = new XRTable
        {
            BackColor = Color.FromArgb(30, 56, 91),
            BorderColor = Color.White,
            Borders = BorderSide.All,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.White,
            LocationFloat = new DevExpress.Utils.PointFloat(80F, top),
            Name = nombre,
            SizeF = new System.Drawing.SizeF(860F, 36F)
        };

        var fila = new XRTableRow();
        fila.Cells.AddRange(new[]
        {
            Encabezado("celEncClave", "CLAVE", 0.10),
            Encabezado("celEncDescripcion", "DESCRIPCIÓN", 0.30),
            Encabezado("celEncUnidad", "UNIDAD", 0.08),
            Encabezado("celEncCantidad", "CANTIDAD", 0.09),
            Encabezado("celEncPrecio", "P. UNITARIO\n(sin impuestos)", 0.14),
            Encabezado("celEncDescuento", "DESCUENTO", 0.13),
            Encabezado("celEncImporte", "IMPORTE", 0.16)
        });
        tabla.Rows.Add(fila);
        return tabla;
    }

    #region Diseñador

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        topMarginBand1 = new TopMarginBand();
        bottomMarginBand1 = new BottomMarginBand();
        pageHeaderBand1 = new PageHeaderBand();
        reportHeaderBand1 = new ReportHeaderBand();
        groupHeaderTabla = new GroupHeaderBand();
        groupHeaderAgrupacion = new GroupHeaderBand();
        detailBand1 = new DetailBand();
        reportFooterBand1 = new ReportFooterBand();
        subBandTotales = new SubBand();
        subBandObservaciones = new SubBand();
        subBandCondiciones = new SubBand();
        subBandTerminos = new SubBand();
        subBandDespedida = new SubBand();
        subBandFirma = new SubBand();
        pageFooterBand1 = new PageFooterBand();
        picLogoCotizacion = new XRPictureBox();
        lblEmisorTitulo = new XRLabel();
        lblMembrete = new XRLabel();
        lblFechaLinea = new XRLabel();
        lblFolioVigencia = new XRLabel();
        lblVigencia = new XRLabel();
        lblTituloPropuesta = new XRLabel();
        lblClienteNombre = new XRLabel();
        lblPresente = new XRLabel();
        lblPresentacion = new XRLabel();
        picLogoPagina = new XRPictureBox();
        lblEmisorTituloPagina = new XRLabel();
        xrTablaEncabezado = CrearEncabezadoTabla("xrTablaEncabezado", 4F);
        lblFranjaGrupo = new XRLabel();
        xrTablaDetalle = new XRTable();
        lblNotaTabla = new XRLabel();
        lblSubtotalRotulo = new XRLabel();
        lblSubtotal = new XRLabel();
        lblDescuentoRotulo = new XRLabel();
        lblDescuento = new XRLabel();
        lblImpuestosRotulo = new XRLabel();
        lblImpuestos = new XRLabel();
        lblTotalRotulo = new XRLabel();
        lblTotal = new XRLabel();
        lblImporteLetra = new XRLabel();
        lblObservaciones = new XRLabel();
        lblCondiciones = new XRLabel();
        lblTerminos = new XRLabel();
        lblDespedida = new XRLabel();
        lblAtentamente = new XRLabel();
        lineaFirma = new XRLine();
        lblFirmaBloque = new XRLabel();
        pageInfoPagina = new XRPageInfo();
        lblFirmaSistema = new XRLabel();

        // Parámetros
        id_cotizacion = new Parameter { Name = "id_cotizacion", Type = typeof(int), Visible = false };
        EmpresaNombre = new Parameter { Name = "EmpresaNombre", Type = typeof(string), Visible = false };
        Folio = new Parameter { Name = "Folio", Type = typeof(string), Visible = false };
        Fecha = new Parameter { Name = "Fecha", Type = typeof(string), Visible = false };
        Vigencia = new Parameter { Name = "Vigencia", Type = typeof(string), Visible = false };
        Vendedor = new Parameter { Name = "Vendedor", Type = typeof(string), Visible = false };
        ClienteNombre = new Parameter { Name = "ClienteNombre", Type = typeof(string), Visible = false };
        Subtotal = new Parameter { Name = "Subtotal", Type = typeof(decimal), Visible = false };
        Descuento = new Parameter { Name = "Descuento", Type = typeof(decimal), Visible = false };
        Impuestos = new Parameter { Name = "Impuestos", Type = typeof(decimal), Visible = false };
        ImpuestosDesglose = new Parameter { Name = "ImpuestosDesglose", Type = typeof(string), Visible = false };
        Total = new Parameter { Name = "Total", Type = typeof(decimal), Visible = false };
        Observaciones = new Parameter { Name = "Observaciones", Type = typeof(string), Visible = false };
        PropuestaFechaLinea = new Parameter { Name = "PropuestaFechaLinea", Type = typeof(string), Visible = false };
        PropuestaTitulo = new Parameter { Name = "PropuestaTitulo", Type = typeof(string), Visible = false };
        PropuestaPresentacion = new Parameter { Name = "PropuestaPresentacion", Type = typeof(string), Visible = false };
        PropuestaNotaTabla = new Parameter { Name = "PropuestaNotaTabla", Type = typeof(string), Visible = false };
        PropuestaCondiciones = new Parameter { Name = "PropuestaCondiciones", Type = typeof(string), Visible = false };
        PropuestaTerminos = new Parameter { Name = "PropuestaTerminos", Type = typeof(string), Visible = false };
        PropuestaDespedida = new Parameter { Name = "PropuestaDespedida", Type = typeof(string), Visible = false };
        PropuestaFirmaNombre = new Parameter { Name = "PropuestaFirmaNombre", Type = typeof(string), Visible = false };
        PropuestaFirmaCargo = new Parameter { Name = "PropuestaFirmaCargo", Type = typeof(string), Visible = false };
        PropuestaFirmaEmpresa = new Parameter { Name = "PropuestaFirmaEmpresa", Type = typeof(string), Visible = false };
        PropuestaFirmaBloque = new Parameter { Name = "PropuestaFirmaBloque", Type = typeof(string), Visible = false };
        PropuestaMembrete = new Parameter { Name = "PropuestaMembrete", Type = typeof(string), Visible = false };
        PropuestaVigenciaLinea = new Parameter { Name = "PropuestaVigenciaLinea", Type = typeof(string), Visible = false };
        ImpuestosRotulos = new Parameter { Name = "ImpuestosRotulos", Type = typeof(string), Visible = false };
        ImpuestosMontos = new Parameter { Name = "ImpuestosMontos", Type = typeof(string), Visible = false };
        ImporteLetra = new Parameter { Name = "ImporteLetra", Type = typeof(string), Visible = false };

        // TopMarginBand1
        topMarginBand1.HeightF = 30F;
        topMarginBand1.Name = "topMarginBand1";

        // BottomMarginBand1
        bottomMarginBand1.HeightF = 30F;
        bottomMarginBand1.Name = "bottomMarginBand1";

        // PageHeaderBand1 (logo + nombre de la empresa en las páginas siguientes)
        pageHeaderBand1.Controls.AddRange(new XRControl[] { picLogoPagina, lblEmisorTituloPagina });
        pageHeaderBand1.HeightF = 80F;
        pageHeaderBand1.Name = "pageHeaderBand1";
        pageHeaderBand1.PrintOn = PrintOnPages.NotOnFirstPage;

        // ReportHeaderBand1 (membrete y datos de la cotización)
        reportHeaderBand1.Controls.AddRange(new XRControl[] {
            picLogoCotizacion, lblEmisorTitulo, lblMembrete, lblFechaLinea, lblFolioVigencia,
            lblVigencia, lblTituloPropuesta, lblClienteNombre, lblPresente, lblPresentacion });
        reportHeaderBand1.HeightF = 344F;
        reportHeaderBand1.Name = "reportHeaderBand1";

        // groupHeaderTabla (nivel 1: cabecera de la tabla, se repite si cambia de página)
        groupHeaderTabla.Controls.AddRange(new XRControl[] { xrTablaEncabezado });
        groupHeaderTabla.HeightF = 44F;
        groupHeaderTabla.Level = 1;
        groupHeaderTabla.Name = "groupHeaderTabla";
        groupHeaderTabla.RepeatEveryPage = true;

        // groupHeaderAgrupacion (nivel 0)
        groupHeaderAgrupacion.Controls.AddRange(new XRControl[] { lblFranjaGrupo });
        groupHeaderAgrupacion.GroupFields.Add(new GroupField("Agrupacion", DevExpress.XtraReports.UI.XRColumnSortOrder.None));
        groupHeaderAgrupacion.HeightF = 24F;
        groupHeaderAgrupacion.Level = 0;
        groupHeaderAgrupacion.Name = "groupHeaderAgrupacion";
        groupHeaderAgrupacion.RepeatEveryPage = true;

        // DetailBand1
        detailBand1.Controls.AddRange(new XRControl[] { xrTablaDetalle });
        detailBand1.HeightF = 22F;
        detailBand1.Name = "detailBand1";

        // ReportFooterBand1 y sus subbandas
        reportFooterBand1.HeightF = 0F;
        reportFooterBand1.Name = "reportFooterBand1";
        reportFooterBand1.SubBands.AddRange(new SubBand[] {
            subBandTotales, subBandObservaciones, subBandCondiciones, subBandTerminos,
            subBandDespedida, subBandFirma });

        subBandTotales.Controls.AddRange(new XRControl[] {
            lblNotaTabla, lblSubtotalRotulo, lblSubtotal, lblDescuentoRotulo, lblDescuento,
            lblImpuestosRotulo, lblImpuestos, lblTotalRotulo, lblTotal, lblImporteLetra });
        subBandTotales.HeightF = 120F;
        subBandTotales.KeepTogether = true;
        subBandTotales.Name = "subBandTotales";

        subBandObservaciones.Controls.AddRange(new XRControl[] { lblObservaciones });
        subBandObservaciones.HeightF = 30F;
        subBandObservaciones.Name = "subBandObservaciones";

        subBandCondiciones.Controls.AddRange(new XRControl[] { lblCondiciones });
        subBandCondiciones.HeightF = 64F;
        subBandCondiciones.KeepTogether = true;
        subBandCondiciones.Name = "subBandCondiciones";

        subBandTerminos.Controls.AddRange(new XRControl[] { lblTerminos });
        subBandTerminos.HeightF = 80F;
        subBandTerminos.KeepTogether = true;
        subBandTerminos.Name = "subBandTerminos";

        subBandDespedida.Controls.AddRange(new XRControl[] { lblDespedida });
        subBandDespedida.HeightF = 56F;
        subBandDespedida.KeepTogether = true;
        subBandDespedida.Name = "subBandDespedida";

        subBandFirma.Controls.AddRange(new XRControl[] { lblAtentamente, lineaFirma, lblFirmaBloque });
        subBandFirma.HeightF = 150F;
        subBandFirma.KeepTogether = true;
        subBandFirma.Name = "subBandFirma";

        // PageFooterBand1 (página + identificación de versión)
        pageFooterBand1.Controls.AddRange(new XRControl[] { pageInfoPagina, lblFirmaSistema });
        pageFooterBand1.HeightF = 30F;
        pageFooterBand1.Name = "pageFooterBand1";

        // picLogoCotizacion
        picLogoCotizacion.LocationFloat = new DevExpress.Utils.PointFloat(410F, 2F);
        picLogoCotizacion.Name = "picLogoCotizacion";
        picLogoCotizacion.SizeF = new System.Drawing.SizeF(200F, 66F);
        picLogoCotizacion.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;

        // lblEmisorTitulo
        lblEmisorTitulo.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?EmpresaNombre"));
        lblEmisorTitulo.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        lblEmisorTitulo.ForeColor = Color.FromArgb(30, 56, 91);
        lblEmisorTitulo.LocationFloat = new DevExpress.Utils.PointFloat(0F, 72F);
        lblEmisorTitulo.Name = "lblEmisorTitulo";
        lblEmisorTitulo.SizeF = new System.Drawing.SizeF(1020F, 26F);
        lblEmisorTitulo.TextAlignment = TextAlignment.MiddleCenter;

        // lblMembrete
        lblMembrete.CanGrow = true;
        lblMembrete.CanShrink = true;
        lblMembrete.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaMembrete"));
        lblMembrete.Font = new Font("Segoe UI", 8.5F);
        lblMembrete.ForeColor = Color.FromArgb(64, 64, 64);
        lblMembrete.LocationFloat = new DevExpress.Utils.PointFloat(0F, 98F);
        lblMembrete.Multiline = true;
        lblMembrete.Name = "lblMembrete";
        lblMembrete.SizeF = new System.Drawing.SizeF(1020F, 30F);
        lblMembrete.TextAlignment = TextAlignment.TopCenter;

        // lblFechaLinea
        lblFechaLinea.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaFechaLinea"));
        lblFechaLinea.Font = new Font("Segoe UI", 10F);
        lblFechaLinea.LocationFloat = new DevExpress.Utils.PointFloat(520F, 134F);
        lblFechaLinea.Name = "lblFechaLinea";
        lblFechaLinea.SizeF = new System.Drawing.SizeF(500F, 20F);
        lblFechaLinea.TextAlignment = TextAlignment.MiddleRight;

        // lblFolioVigencia
        lblFolioVigencia.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "'Folio: ' + ?Folio"));
        lblFolioVigencia.Font = new Font("Segoe UI", 8F);
        lblFolioVigencia.ForeColor = Color.DimGray;
        lblFolioVigencia.LocationFloat = new DevExpress.Utils.PointFloat(520F, 154F);
        lblFolioVigencia.Name = "lblFolioVigencia";
        lblFolioVigencia.SizeF = new System.Drawing.SizeF(500F, 16F);
        lblFolioVigencia.TextAlignment = TextAlignment.MiddleRight;

        // lblVigencia
        lblVigencia.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaVigenciaLinea"));
        lblVigencia.Font = new Font("Segoe UI", 9.5F);
        lblVigencia.LocationFloat = new DevExpress.Utils.PointFloat(420F, 172F);
        lblVigencia.Name = "lblVigencia";
        lblVigencia.SizeF = new System.Drawing.SizeF(600F, 18F);
        lblVigencia.TextAlignment = TextAlignment.MiddleRight;

        // lblTituloPropuesta
        lblTituloPropuesta.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaTitulo"));
        lblTituloPropuesta.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
        lblTituloPropuesta.LocationFloat = new DevExpress.Utils.PointFloat(0F, 196F);
        lblTituloPropuesta.Name = "lblTituloPropuesta";
        lblTituloPropuesta.SizeF = new System.Drawing.SizeF(1020F, 28F);
        lblTituloPropuesta.TextAlignment = TextAlignment.MiddleCenter;

        // lblClienteNombre (línea del cliente; se oculta si no hay nombre)
        lblClienteNombre.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?ClienteNombre"));
        lblClienteNombre.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblClienteNombre.LocationFloat = new DevExpress.Utils.PointFloat(0F, 232F);
        lblClienteNombre.Name = "lblClienteNombre";
        lblClienteNombre.SizeF = new System.Drawing.SizeF(700F, 22F);

        // lblPresente (encabezado fijo de la línea del cliente)
        lblPresente.Font = new Font("Segoe UI", 10F);
        lblPresente.LocationFloat = new DevExpress.Utils.PointFloat(0F, 254F);
        lblPresente.Name = "lblPresente";
        lblPresente.SizeF = new System.Drawing.SizeF(700F, 18F);
        lblPresente.Text = "PRESENTE:";

        // lblPresentacion
        lblPresentacion.CanGrow = true;
        lblPresentacion.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaPresentacion"));
        lblPresentacion.Font = new Font("Segoe UI", 9.5F);
        lblPresentacion.LocationFloat = new DevExpress.Utils.PointFloat(0F, 282F);
        lblPresentacion.Multiline = true;
        lblPresentacion.Name = "lblPresentacion";
        lblPresentacion.SizeF = new System.Drawing.SizeF(1020F, 58F);
        lblPresentacion.TextAlignment = TextAlignment.TopJustify;

        // picLogoPagina
        picLogoPagina.LocationFloat = new DevExpress.Utils.PointFloat(410F, 2F);
        picLogoPagina.Name = "picLogoPagina";
        picLogoPagina.SizeF = new System.Drawing.SizeF(200F, 46F);
        picLogoPagina.Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage;

        // lblEmisorTituloPagina
        lblEmisorTituloPagina.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?EmpresaNombre"));
        lblEmisorTituloPagina.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblEmisorTituloPagina.ForeColor = Color.FromArgb(30, 56, 91);
        lblEmisorTituloPagina.LocationFloat = new DevExpress.Utils.PointFloat(0F, 52F);
        lblEmisorTituloPagina.Name = "lblEmisorTituloPagina";
        lblEmisorTituloPagina.SizeF = new System.Drawing.SizeF(1020F, 24F);
        lblEmisorTituloPagina.TextAlignment = TextAlignment.MiddleCenter;

        // lblFranjaGrupo
        lblFranjaGrupo.BackColor = Color.FromArgb(217, 217, 217);
        lblFranjaGrupo.BorderColor = Color.Gray;
        lblFranjaGrupo.Borders = BorderSide.All;
        lblFranjaGrupo.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[Agrupacion]"));
        lblFranjaGrupo.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblFranjaGrupo.LocationFloat = new DevExpress.Utils.PointFloat(80F, 2F);
        lblFranjaGrupo.Name = "lblFranjaGrupo";
        lblFranjaGrupo.Padding = new PaddingInfo(6, 4, 0, 0, 100);
        lblFranjaGrupo.SizeF = new System.Drawing.SizeF(860F, 20F);

        // xrTablaDetalle
        xrTablaDetalle.BorderColor = Color.Silver;
        xrTablaDetalle.Borders = BorderSide.All;
        xrTablaDetalle.Font = new Font("Segoe UI", 9F);
        xrTablaDetalle.LocationFloat = new DevExpress.Utils.PointFloat(80F, 0F);
        xrTablaDetalle.Name = "xrTablaDetalle";
        var filaDetalle = new XRTableRow();
        filaDetalle.Cells.AddRange(new XRTableCell[] {
            CrearCeldaDetalle("celDetClave", "SKU", TextAlignment.MiddleCenter, 0.10),
            CrearCeldaDetalle("celDetDescripcion", "Descripcion", TextAlignment.MiddleLeft, 0.30),
            CrearCeldaDetalle("celDetUnidad", "Unidad", TextAlignment.MiddleCenter, 0.08),
            CrearCeldaDetalle("celDetCantidad", "Cantidad", TextAlignment.MiddleRight, 0.09, "{0:#,##0.###}"),
            CrearCeldaDetalle("celDetPrecio", "PrecioUnitario", TextAlignment.MiddleRight, 0.14, "${0:N2}"),
            CrearCeldaDetalleExpresion("celDetDescuento",
                "Iif([Descuento] > 0, FormatString('-${0:N2}', [Descuento]), '')", TextAlignment.MiddleRight, 0.13),
            CrearCeldaDetalle("celDetImporte", "Total", TextAlignment.MiddleRight, 0.16, "${0:N2}")
        });
        xrTablaDetalle.Rows.Add(filaDetalle);
        xrTablaDetalle.SizeF = new System.Drawing.SizeF(860F, 22F);

        // lblNotaTabla
        lblNotaTabla.CanGrow = true;
        lblNotaTabla.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaNotaTabla"));
        lblNotaTabla.Font = new Font("Segoe UI", 8F, FontStyle.Italic);
        lblNotaTabla.LocationFloat = new DevExpress.Utils.PointFloat(80F, 10F);
        lblNotaTabla.Multiline = true;
        lblNotaTabla.Name = "lblNotaTabla";
        lblNotaTabla.SizeF = new System.Drawing.SizeF(500F, 30F);

        // Bloque de pie con montos a la derecha
        Rotulo(lblSubtotalRotulo, "lblSubtotalRotulo", "Subtotal:", 8F);
        Monto(lblSubtotal, "lblSubtotal", "FormatString('${0:N2}', ?Subtotal)", 8F);
        Rotulo(lblDescuentoRotulo, "lblDescuentoRotulo", "Descuento:", 26F);
        Monto(lblDescuento, "lblDescuento", "FormatString('-${0:N2}', ?Descuento)", 26F);
        Rotulo(lblImpuestosRotulo, "lblImpuestosRotulo", null, 44F);
        lblImpuestosRotulo.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?ImpuestosRotulos"));
        Monto(lblImpuestos, "lblImpuestos", "?ImpuestosMontos", 44F);
        foreach (var l in new[] { lblImpuestosRotulo, lblImpuestos })
        {
            l.CanGrow = true;
            l.Multiline = true;
        }
        Rotulo(lblTotalRotulo, "lblTotalRotulo", "TOTAL:", 68F);
        Monto(lblTotal, "lblTotal", "FormatString('${0:N2}', ?Total)", 68F);
        foreach (var l in new[] { lblTotalRotulo, lblTotal })
        {
            l.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            l.SizeF = new System.Drawing.SizeF(l.WidthF, 24F);
        }
        lblImporteLetra.CanGrow = true;
        lblImporteLetra.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?ImporteLetra"));
        lblImporteLetra.Font = new Font("Segoe UI", 8.5F);
        lblImporteLetra.LocationFloat = new DevExpress.Utils.PointFloat(590F, 96F);
        lblImporteLetra.Multiline = true;
        lblImporteLetra.Name = "lblImporteLetra";
        lblImporteLetra.SizeF = new System.Drawing.SizeF(350F, 18F);
        lblImporteLetra.TextAlignment = TextAlignment.MiddleRight;

        // lblObservaciones (banda independiente)
        lblObservaciones.CanGrow = true;
        lblObservaciones.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?Observaciones"));
        lblObservaciones.Font = new Font("Segoe UI", 9F);
        lblObservaciones.LocationFloat = new DevExpress.Utils.PointFloat(80F, 6F);
        lblObservaciones.Multiline = true;
        lblObservaciones.Name = "lblObservaciones";
        lblObservaciones.SizeF = new System.Drawing.SizeF(860F, 20F);

        // lblCondiciones (banda independiente)
        lblCondiciones.CanGrow = true;
        lblCondiciones.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaCondiciones"));
        lblCondiciones.Font = new Font("Segoe UI", 9.5F);
        lblCondiciones.LocationFloat = new DevExpress.Utils.PointFloat(80F, 10F);
        lblCondiciones.Multiline = true;
        lblCondiciones.Name = "lblCondiciones";
        lblCondiciones.SizeF = new System.Drawing.SizeF(860F, 50F);

        // lblTerminos
        lblTerminos.CanGrow = true;
        lblTerminos.BorderColor = Color.Gray;
        lblTerminos.Borders = BorderSide.All;
        lblTerminos.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaTerminos"));
        lblTerminos.Font = new Font("Segoe UI", 8.5F);
        lblTerminos.LocationFloat = new DevExpress.Utils.PointFloat(80F, 12F);
        lblTerminos.Multiline = true;
        lblTerminos.Name = "lblTerminos";
        lblTerminos.Padding = new PaddingInfo(6, 6, 4, 4, 100);
        lblTerminos.SizeF = new System.Drawing.SizeF(860F, 62F);

        // lblDespedida
        lblDespedida.CanGrow = true;
        lblDespedida.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaDespedida"));
        lblDespedida.Font = new Font("Segoe UI", 9.5F);
        lblDespedida.LocationFloat = new DevExpress.Utils.PointFloat(80F, 16F);
        lblDespedida.Multiline = true;
        lblDespedida.Name = "lblDespedida";
        lblDespedida.SizeF = new System.Drawing.SizeF(860F, 38F);
        lblDespedida.TextAlignment = TextAlignment.TopJustify;

        // lblAtentamente
        lblAtentamente.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblAtentamente.LocationFloat = new DevExpress.Utils.PointFloat(80F, 16F);
        lblAtentamente.Name = "lblAtentamente";
        lblAtentamente.SizeF = new System.Drawing.SizeF(860F, 22F);
        lblAtentamente.Text = "A T E N T A M E N T E";
        lblAtentamente.TextAlignment = TextAlignment.MiddleCenter;

        // lineaFirma
        lineaFirma.LineWidth = 1F;
        lineaFirma.LocationFloat = new DevExpress.Utils.PointFloat(350F, 84F);
        lineaFirma.Name = "lineaFirma";
        lineaFirma.SizeF = new System.Drawing.SizeF(320F, 2F);

        // lblFirmaBloque
        lblFirmaBloque.CanGrow = true;
        lblFirmaBloque.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "?PropuestaFirmaBloque"));
        lblFirmaBloque.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        lblFirmaBloque.LocationFloat = new DevExpress.Utils.PointFloat(260F, 88F);
        lblFirmaBloque.Multiline = true;
        lblFirmaBloque.Name = "lblFirmaBloque";
        lblFirmaBloque.SizeF = new System.Drawing.SizeF(500F, 48F);
        lblFirmaBloque.TextAlignment = TextAlignment.TopCenter;

        // pageInfoPagina
        pageInfoPagina.Font = new Font("Segoe UI", 8F);
        pageInfoPagina.ForeColor = Color.DimGray;
        pageInfoPagina.LocationFloat = new DevExpress.Utils.PointFloat(720F, 6F);
        pageInfoPagina.Name = "pageInfoPagina";
        pageInfoPagina.SizeF = new System.Drawing.SizeF(300F, 16F);
        pageInfoPagina.TextAlignment = TextAlignment.MiddleRight;
        pageInfoPagina.TextFormatString = "Página {0} de {1}";

        // lblFirmaSistema
        lblFirmaSistema.Font = new Font("Segoe UI", 7F);
        lblFirmaSistema.ForeColor = Color.DimGray;
        lblFirmaSistema.LocationFloat = new DevExpress.Utils.PointFloat(0F, 6F);
        lblFirmaSistema.Name = "lblFirmaSistema";
        lblFirmaSistema.SizeF = new System.Drawing.SizeF(700F, 16F);

        // CotizacionPropuestaReport (raíz)
        Bands.AddRange(new Band[] {
            topMarginBand1, pageHeaderBand1, reportHeaderBand1, groupHeaderTabla, groupHeaderAgrupacion,
            detailBand1, reportFooterBand1, pageFooterBand1, bottomMarginBand1 });
        Parameters.AddRange(new Parameter[] {
            id_cotizacion, EmpresaNombre, Folio, Fecha, Vigencia, Vendedor, ClienteNombre,
            Subtotal, Descuento, Impuestos, ImpuestosDesglose, ImpuestosRotulos, ImpuestosMontos,
            Total, ImporteLetra,
            PropuestaMembrete, PropuestaVigenciaLinea, Observaciones, PropuestaFechaLinea, PropuestaTitulo,
            PropuestaPresentacion, PropuestaNotaTabla, PropuestaCondiciones, PropuestaTerminos,
            PropuestaDespedida, PropuestaFirmaNombre, PropuestaFirmaCargo, PropuestaFirmaEmpresa,
            PropuestaFirmaBloque });
        PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Letter;
        Landscape = true;
        Margins = new System.Drawing.Printing.Margins(40, 40, 30, 30);
        Version = "23.2";
    }

    #endregion
}
