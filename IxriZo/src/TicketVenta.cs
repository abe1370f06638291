/*
 * Builds a DevExpress sales-ticket report entirely in code, sized to a thermal roll or a sheet
 * format, and then adjusts it with the business settings before printing. The constructor creates
 * the bands, the labels and the hidden parameters, with every column derived from the format's
 * usable width. It then turns labels with a conditional Visible into labels whose text shrinks to
 * nothing, and keeps separators on one line. Callers load the sale with SetDatos and can call
 * AplicarConfiguracionTicket, which reads System_Config and rearranges the header, the detail and
 * the footer. The static AplicarFormatoPagina sets the paper and scales widths on any report.
 * Controls and subbands are found by the names given in InitializeComponent and in the constants,
 * and a repeated configuration pass first removes what an earlier pass added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting.Drawing;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo
{
    /// <summary>
    /// The layout is built in InitializeComponent, so every named band, control and parameter
    /// already exists when the constructor returns, and the later adjustment methods depend on
    /// finding them by name.
    /// </summary>
    public class TicketVenta : DevExpress.XtraReports.UI.XtraReport
    {
        // La configuración se lee de System_Config. Claves reutilizadas del modo ticket:
        // TICKET_HEADER  -> encabezado, TICKET_FOOTER -> pie de página, TICKET_LOGO -> logo (Base64).
        private const string KEY_TICKET_HEADER = "TICKET_HEADER";
        private const string KEY_TICKET_FOOTER = "TICKET_FOOTER";
        private const string KEY_TICKET_LOGO = "TICKET_LOGO";
        /// <summary>
        /// Format fixed at construction: InitializeComponent sizes all columns from its Util width
        /// and its margins, and the header and footer line builders use its Columnas while
        /// AjusteDelPapel uses EsTermico.
        /// </summary>
        private readonly IxriZo.Impresion.FormatoImpresion _formato;

        // Nombres estables de los controles configurables: al aplicar la configuración se ubican
        // por nombre para quitarlos o volver a crearlos.
        private const string NombreObservaciones = "sbObservacionesConfig";
        private const string NombreLogo = "picLogoTicketConfig";
        private const string NombreLeyendaEncabezado = "lblLeyendaEncabezadoConfig";
        private const string NombreLeyendaPie = "lblLeyendaPieConfig";
        private const string NombreImagenPie = "picPieTicketConfig";
        /// <summary>
        /// Footer subband with the legend lines and the footer image; it is rebuilt on each
        /// configuration pass and placed after the remarks subband.
        /// </summary>
        private const string NombrePieFinal = "sbPieFinalConfig";

        private System.ComponentModel.IContainer components;
        private TopMarginBand TopMargin;
        private BottomMarginBand BottomMargin;
        private DetailBand Detail;
        private ReportHeaderBand ReportHeader;
        private ReportFooterBand ReportFooter;
        /// <summary>
        /// Each parameter field gets its Name in InitializeComponent, and the rest of the class
        /// reaches parameters only through Parameters["Name"] and the ?Name expressions bound to
        /// labels, so a name must stay identical in all three places.
        /// </summary>
        private Parameter paramFolio;
        private Parameter paramFecha;
        private Parameter paramCaja;
        private Parameter paramCajero;
        private Parameter paramSubtotal;
        private Parameter paramDescuento;
        private Parameter paramDescuentoVolumen;
        private Parameter paramDescuentoFormaPago;
        private Parameter paramImpuesto;
        private Parameter paramImpuestosNombres;
        private Parameter paramImpuestosMontos;
        private Parameter paramImpuestosMontosSigno;
        private Parameter paramPagosMontosSigno;
        private Parameter paramAhorroTexto;
        private Parameter paramTotal;
        private Parameter paramTotalLetras;
        private Parameter paramPagado;
        private Parameter paramCambio;
        private Parameter paramArticulos;
        private Parameter paramObservaciones;
        private Parameter paramFormaPago;
        private Parameter paramEncabezado;
        private Parameter paramPiePagina;
        private Parameter paramMostrarPU;
        private Parameter paramDesglosaImpuestos;
        private Parameter paramEmpresaNombre;
        private Parameter paramEmpresaRFC;
        private Parameter paramEmpresaDireccion;
        private Parameter paramEmpresaTelefono;
        private Parameter paramEmpresaCorreo;
        private Parameter paramEmpresaRegimen;
        private Parameter paramEmpresaCP;
        private Parameter paramEmisorBloque;
        private Parameter paramEmisorTitulo;
        private Parameter paramNombreTienda;
        private Parameter paramClaveTienda;
        private Parameter paramFechaCorta;
        private Parameter paramHora;
        private Parameter paramHoraCorta;
        private Parameter paramTasaIVA;
        private Parameter paramClienteNombre;
        private Parameter paramClienteRFC;
        private Parameter paramClienteDireccion;
        private Parameter paramClienteTelefono;
        private Parameter paramClienteClave;
        private Parameter paramClienteRazonSocial;
        private Parameter paramClienteEmail;
        private Parameter paramClienteUsoCFDI;
        private Parameter paramClienteRegimenFiscal;
        private Parameter paramClienteCP;
        private Parameter paramClienteLimiteCredito;
        private Parameter paramVentaId;
        private Parameter paramVentaEstado;
        private Parameter paramVentaMoneda;
        private Parameter paramVentaComentarios;
        private Parameter paramFormaPagoNombre;
        private Parameter paramVendedor;
        private Parameter paramPagosNombres;
        private Parameter paramPagosMontos;

        /// <summary>
        /// Uses the format registered under the FORMATO_IMPRESION_TICKET_VENTA key.
        /// </summary>
        public TicketVenta()
            : this(IxriZo.Impresion.FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA"))
        { }

        public TicketVenta(IxriZo.Impresion.FormatoImpresion formato)
        {
            // A null format falls back to the Termico80 format, so _formato is never null in the
            // rest of the class.
            _formato = formato ?? IxriZo.Impresion.FormatoImpresion.De(IxriZo.Impresion.TipoFormatoImpresion.Termico80);
            // InitializeComponent reads _formato for its widths and margins, so the field has to
            // be assigned before this call.
            InitializeComponent();
            // Has to run after InitializeComponent because it rewrites the expression bindings
            // created there; it only looks at labels placed directly in the header and the footer,
            // not at the Detail band.
            EncogerLoCondicional(ReportHeader);
            EncogerLoCondicional(ReportFooter);

            // Los separadores '---...' no deben partirse en dos renglones.
            SeparadoresSinPartir(ReportHeader);
            SeparadoresSinPartir(ReportFooter);
        }

        /// <summary>
        /// Encoge las etiquetas cuya línea es condicional y deja vacío su <c>Text</c> cuando su línea no aparece.
        /// Condicional = su <c>Visible</c> es una expresión (<c>?ImpuestosNombres &lt;&gt; ''</c>): la condición pasa
        /// a la expresión del texto, así la línea que no se imprime tampoco deja hueco.
        /// </summary>
        internal static int EncogerLoCondicional(DevExpress.XtraReports.UI.Band banda)
        {
            // Counts the labels that were rewritten. Labels without a Visible binding are skipped,
            // and each other label ends up with a single Text binding that already holds the
            // visibility condition.
            var encogidas = 0;
            foreach (var label in banda.Controls.OfType<XRLabel>())
            {
                var visibleCondicional = label.ExpressionBindings.Cast<ExpressionBinding>()
                    .FirstOrDefault(b => b.PropertyName == "Visible");
                if (visibleCondicional == null)
                {
                    continue; // siempre visible: no toca
                }

                var textoCondicional = label.ExpressionBindings.Cast<ExpressionBinding>()
                    .FirstOrDefault(b => b.PropertyName == "Text");

                // Texto de la línea cuando se imprime: su expresión si la tiene; si no, el valor FIJO que traía como Text
                var textoExpr = textoCondicional?.Expression
                    ?? "'" + (label.Text ?? string.Empty).Replace("'", "''") + "'";

                if (textoCondicional != null)
                {
                    label.ExpressionBindings.Remove(textoCondicional);
                }

                label.ExpressionBindings.Remove(visibleCondicional);
                // Example: Text "'Vendedor: ' + ?Vendedor" with Visible "?Vendedor <> ''" becomes
                // Iif(?Vendedor <> '', 'Vendedor: ' + ?Vendedor, ''). A fixed text such as
                // "Descuento:" is quoted first, with any apostrophe doubled so the expression
                // still parses.
                label.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text",
                    $"Iif({visibleCondicional.Expression}, {textoExpr}, '')"));
                // The label now always prints, so CanShrink is what lets its empty text collapse
                // to zero height instead of leaving a blank line.
                label.CanShrink = true;
                encogidas++;
            }

            return encogidas;
        }

        /// <summary>
        /// Evita que los separadores ('-----' o '=====') se partan en dos renglones: sin ajuste de línea,
        /// sin crecer y en una sola línea.
        /// </summary>
        internal static void SeparadoresSinPartir(DevExpress.XtraReports.UI.Band banda)
        {
            foreach (var label in banda.Controls.OfType<XRLabel>())
            {
                var t = (label.Text ?? string.Empty).Trim();
                // Because && binds tighter than ||, a label is skipped when its text is shorter
                // than 5 characters or is neither all dashes nor all equal signs. For example
                // "----" and "--==-" are skipped, while "=====" is kept.
                if (t.Length < 5
                    || !t.All(c => c == '-')
                    && !t.All(c => c == '='))
                {
                    continue;
                }

                // With no wrapping, no growth and a single line, a separator slightly wider than
                // its label is clipped rather than spilling onto a second line.
                label.WordWrap = false;
                label.CanGrow = false;
                label.Multiline = false;
            }
        }

        /// <summary>
        /// Encoge el ALTO de la banda al fondo de su contenido, para que la banda siguiente suba y no quede
        /// un hueco adentro. Nunca la agranda.
        /// </summary>
        internal static void AjustarBandaAlContenido(DevExpress.XtraReports.UI.Band banda)
        {
            // Finds the lowest bottom edge among the band's direct controls; a band with no
            // controls leaves this at 0 and is not changed.
            var bajoForzado = 0f;
            foreach (DevExpress.XtraReports.UI.XRControl c in banda.Controls)
            {
                bajoForzado = Math.Max(bajoForzado, c.TopF + c.HeightF);
            }

            // Example: controls ending at 120 in a band 150 high shrink the band to 121; a band
            // 121 high or less stays as it is.
            if (bajoForzado > 0f && banda.HeightF > bajoForzado + 1f)
            {
                banda.HeightF = bajoForzado + 1f;
            }
        }

        /// <summary>
        /// Carga los datos de la venta en los parámetros del reporte y el detalle como origen de datos.
        /// </summary>
        public void SetDatos(string folio, string fecha, string caja, string cajero,
            decimal subtotal, decimal descuento, decimal impuesto, decimal total,
            decimal pagado, decimal cambio, DataTable detalle, decimal descuentoVolumen = 0m)
        {
            // DescuentoVolumen va SEPARADO de Descuento
            Parameters["DescuentoVolumen"].Value = descuentoVolumen;

            // El descuento general no repite lo que ya se muestra como descuento por volumen
            if (descuentoVolumen > 0m)
            {
                // Example: descuento 50 and descuentoVolumen 30 leave 20 as the general discount;
                // descuentoVolumen 60 would give -10, which the next step turns into 0.
                descuento -= descuentoVolumen;
            }

            // A negative value would fail the ?Descuento > 0 test anyway; clamping it keeps the
            // stored parameter at zero.
            if (descuento < 0m)
            {
                descuento = 0m;
            }

            // These names must match the Name values set in InitializeComponent.
            Parameters["Folio"].Value = folio;
            Parameters["Fecha"].Value = fecha;
            Parameters["Caja"].Value = caja;
            Parameters["Cajero"].Value = cajero;
            Parameters["Subtotal"].Value = subtotal;
            Parameters["Descuento"].Value = descuento;
            Parameters["Impuesto"].Value = impuesto;
            Parameters["Total"].Value = total;
            Parameters["Pagado"].Value = pagado;
            Parameters["Cambio"].Value = cambio;
            // detalle must not be null, since its row count is read here; the count feeds the
            // "Artículos:" line in the footer.
            Parameters["Articulos"].Value = detalle.Rows.Count;

            // Each row of the table prints one Detail band, which binds to columns such as
            // Cantidad, Descripcion, det_clave, TotalVentaNeta, CalcLineaTicketPU and
            // ExtrasRenglonTicket.
            DataSource = detalle;
        }

        /// <summary>
        /// Personaliza el ticket con la configuración del negocio: precio unitario e identificador del
        /// renglón, logo, bloque del emisor, leyendas de encabezado y pie, imagen de pie y observaciones.
        /// Un error aquí no impide imprimir.
        /// </summary>
        internal void AplicarConfiguracionTicket()
        {
            // The outer catch swallows every exception, so a failure partway through leaves the
            // steps done so far in place and printing goes on.
            try
            {
                var cfg = new IxriZo.Configuracion.SystemConfigService();
                cfg.Load();

                // Precision layout first: the unit price and identifier steps change the Detail
                // band and column widths before the padding and separator steps measure them.
                AplicarPrecioUnitarioDetalle(LeerCfgBool(cfg, "POS_TICKET_IMPRIMIR_PRECIO_UNITARIO", false));
                AplicarIdentificadorDetalle(IdentificadorDelRenglon(cfg));
                SepararDescripcionDeCantidad();

                var header = cfg.Get(KEY_TICKET_HEADER);
                var footer = cfg.Get(KEY_TICKET_FOOTER);
                var logoBase64 = cfg.Get(KEY_TICKET_LOGO);
                // Usable width in report units; new labels and images span it from X = 0.
                var anchoUtil = PageWidth - Margins.Left - Margins.Right;
                var desplazamiento = 0f;
                // Purging first removes the images and legends of an earlier pass. The returned
                // height of the removed header images is used below to work out how far the
                // remaining header has to move.
                var huecoSuperior = PurgarConfigurables(header, footer);

                // Lo que ya traía el encabezado baja si arriba se agrega algo
                var originales = new List<XRControl>();
                // Snapshot taken after the purge and before anything is added, so only controls
                // that were already in the header get shifted down, never the new logo or legend.
                foreach (XRControl c in ReportHeader.Controls)
                {
                    originales.Add(c);
                }

                // The logo is only fetched when the ticket options enable it; an empty array means
                // no logo is added.
                var logo = OpcionesTicket.ImprimeLogo() ? ObtenerLogoBytes(cfg, logoBase64) : Array.Empty<byte>();
                var ajusteLogo = AjusteDelPapel(LogoEmpresa.AjusteLogo(cfg));
                var altoLogo = ajusteLogo.AltoCentesimas;
                // PrepararImagen may return null, and that is handled the same way as having no
                // logo.
                var imagenLogo = logo.Length != 0 ? LogoEmpresa.PrepararImagen(logo, ajusteLogo, anchoUtil, altoLogo) : null;
                if (imagenLogo != null)
                {
                    ReportHeader.Controls.Add(new XRPictureBox
                    {
                        Name = NombreLogo,
                        Sizing = ImageSizeMode.ZoomImage,
                        ImageSource = new ImageSource((DXImage)imagenLogo),
                        LocationF = new PointFloat(0f, 0f),
                        SizeF = new SizeF(anchoUtil, altoLogo),
                        Borders = BorderSide.None
                    });
                    // Example: a new logo 80 high after the purge freed 60 gives a shift of 20 for
                    // the existing header controls.
                    desplazamiento += altoLogo - huecoSuperior;
                }
                else
                {
                    // Without a new logo the shift is negative, and the shift step below only runs
                    // for positive values.
                    desplazamiento -= huecoSuperior;
                }

                // Combines the company identity (null if it could not be read) with the header
                // legend into the issuer data used for both the block and the title.
                var emisor = TicketPrintService.EmisorParaTicket(LeerIdentidadEmpresa(), null, header);
                var lineasEmisor = IxriZo.Core.Impresion.EncabezadoTicket.Cuerpo(emisor, _formato.Columnas);
                var paramBloque = Parameters["EmisorBloque"];
                if (paramBloque != null)
                {
                    // The issuer lines are joined with line breaks into the one parameter bound to
                    // lblEmisorBloque.
                    paramBloque.Value = string.Join(Environment.NewLine, lineasEmisor.Select(r => r.Texto));
                }

                var paramTitulo = Parameters["EmisorTitulo"];
                // With no trade name, EmisorTitulo keeps its value, and the title label falls back
                // to ?EmpresaNombre.
                if (paramTitulo != null && !string.IsNullOrWhiteSpace(emisor.NombreComercial))
                {
                    paramTitulo.Value = IxriZo.Core.Impresion.EncabezadoTicket.TituloTexto(emisor, _formato.Columnas);
                }

                // Sin bloque del emisor en el diseño, la leyenda del encabezado va como etiqueta propia
                if (ReportHeader.Controls["lblEmisorBloque"] == null && !string.IsNullOrWhiteSpace(header))
                {
                    // Placed at the current shift, 28 high, and the shift then grows by 28 so the
                    // original header controls move below it.
                    var leyenda = CreateLabel(header, 0f, desplazamiento, anchoUtil, 28f, new DXFont("Arial", 7f), TextAlignment.TopCenter);
                    leyenda.Name = NombreLeyendaEncabezado;
                    leyenda.Multiline = true;
                    leyenda.CanGrow = true;
                    ReportHeader.Controls.Add(leyenda);
                    desplazamiento += 28f;
                }

                // El bloque del emisor crece a sus renglones y empuja hacia abajo lo que tiene debajo
                var bloque = ReportHeader.Controls["lblEmisorBloque"];
                // Example: with a 7-point row height of h and 5 issuer lines, the block needs 5h;
                // any amount above its current height moves every control at or below its old
                // bottom edge and the band down by that amount.
                if (bloque != null && lineasEmisor.Count > 0)
                {
                    float altoBloque = IxriZo.Core.Impresion.TicketTexto.AltoRenglon(7d) * lineasEmisor.Count;
                    var crecimiento = altoBloque - bloque.HeightF;
                    if (crecimiento > 0f)
                    {
                        var bajoBloque = bloque.LocationF.Y + bloque.HeightF;
                        foreach (XRControl c in ReportHeader.Controls)
                        {
                            if (c != bloque && c.LocationF.Y >= bajoBloque)
                            {
                                c.LocationF = new PointFloat(c.LocationF.X, c.LocationF.Y + crecimiento);
                            }
                        }

                        bloque.HeightF = altoBloque;
                        ReportHeader.HeightF += crecimiento;
                    }
                }

                // Runs after the block growth, so the logo offset is added on top of the positions
                // already moved for the block.
                if (desplazamiento > 0f)
                {
                    foreach (var c in originales)
                    {
                        c.LocationF = new PointFloat(c.LocationF.X, c.LocationF.Y + desplazamiento);
                    }

                    ReportHeader.HeightF += desplazamiento;
                }

                // Shrinking both bands to their content closes gaps left by removed images and by
                // labels that collapsed.
                if (ReportHeader.Controls["lblEmisorBloque"] != null)
                {
                    AjustarBandaAlContenido(ReportHeader);
                    AjustarBandaAlContenido(ReportFooter);
                }

                // Reintento idempotente: quita el pie final anterior
                for (var i = ReportFooter.SubBands.Count - 1; i >= 0; i--)
                {
                    // Iterates backwards so RemoveAt does not skip the subband that follows a
                    // removed one.
                    if (ReportFooter.SubBands[i].Name == NombrePieFinal)
                    {
                        ReportFooter.SubBands.RemoveAt(i);
                    }
                }

                // The subband starts at height 0, and HeightF serves as the running Y position for
                // each element stacked inside it.
                var pieFinal = new SubBand { Name = NombrePieFinal, HeightF = 0f };
                var lineasPie = IxriZo.Core.Impresion.EncabezadoTicket.Pie(footer, _formato.Columnas, VersionImpresa.Actual);
                if (lineasPie.Count > 0)
                {
                    // Example: with a row height of 10 and 2 footer lines the legend gets 26, the
                    // floor, rather than 20; with 4 lines it gets 40.
                    var altoPie = Math.Max(26f, IxriZo.Core.Impresion.TicketTexto.AltoRenglon(7d) * lineasPie.Count);
                    var leyendaPie = CreateLabel(string.Join(Environment.NewLine, lineasPie.Select(r => r.Texto)),
                        0f, pieFinal.HeightF, anchoUtil, altoPie, new DXFont("Arial", 7f), TextAlignment.TopCenter);
                    leyendaPie.Name = NombreLeyendaPie;
                    leyendaPie.Multiline = true;
                    leyendaPie.CanGrow = true;
                    pieFinal.Controls.Add(leyendaPie);
                    pieFinal.HeightF += altoPie;
                }

                // A footer image that fails to load is only logged, so the legend lines above it
                // still print.
                var bytesPie = LogoEmpresa.ObtenerBytesPie(cfg);
                if (bytesPie.Length != 0)
                {
                    try
                    {
                        var ajustePie = AjusteDelPapel(LogoEmpresa.AjustePie(cfg));
                        var altoImagen = ajustePie.AltoCentesimas;
                        var imagenPie = LogoEmpresa.PrepararImagen(bytesPie, ajustePie, anchoUtil, altoImagen);
                        if (imagenPie != null)
                        {
                            pieFinal.Controls.Add(new XRPictureBox
                            {
                                Name = NombreImagenPie,
                                Sizing = ImageSizeMode.ZoomImage,
                                ImageSource = new ImageSource((DXImage)imagenPie),
                                LocationF = new PointFloat(0f, pieFinal.HeightF),
                                SizeF = new SizeF(anchoUtil, altoImagen),
                                Borders = BorderSide.None
                            });
                            pieFinal.HeightF += altoImagen;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Debug("[TicketVenta] imagen de pie no cargada: " + ex.Message);
                    }
                }

                // An empty subband is not attached, so a ticket with no footer legend and no
                // footer image gets no extra band.
                if (pieFinal.Controls.Count > 0)
                {
                    ReportFooter.SubBands.Add(pieFinal);
                }

                // Remarks are added after the final footer so that they can be inserted before it;
                // separators are filled last, once all widths are settled.
                AgregarObservacionesAlPie(anchoUtil);
                RellenarSeparadores(ReportHeader);
                RellenarSeparadores(ReportFooter);
                CantidadSinPartir();
                UnSoloAgradecimiento(footer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Estira cada separador ('-----' o '=====') a los caracteres que caben en el ancho de su etiqueta.
        /// </summary>
        internal static void RellenarSeparadores(DevExpress.XtraReports.UI.Band banda)
        {
            foreach (var label in banda.Controls.OfType<XRLabel>())
            {
                // The text is not trimmed here, so the same separator rule as in
                // SeparadoresSinPartir applies only to labels without surrounding spaces.
                var t = label.Text ?? string.Empty;
                if (t.Length < 5
                    || !t.All(c => c == '-')
                    && !t.All(c => c == '='))
                {
                    continue;
                }

                // With no font on the label, it is measured as 7-point Arial, the report's default
                // font.
                var cantidad = CaracteresQueCaben(t[0], label.Font?.Name ?? "Arial", label.Font?.Size ?? 7f, label.WidthF);
                // A 0 from the measurement leaves the designed separator unchanged.
                if (cantidad > 0)
                {
                    label.Text = new string(t[0], cantidad);
                }
            }
        }

        /// <summary>
        /// Cuántas veces cabe el carácter en el ancho dado (centésimas de pulgada) con la fuente indicada,
        /// dejando un pequeño margen. 0 si no se puede medir.
        /// </summary>
        internal static int CaracteresQueCaben(char c, string fuente, float puntos, float ancho)
        {
            try
            {
                // A 1x1 bitmap only provides a Graphics object for text measurement; nothing is
                // drawn.
                using (var lienzo = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(lienzo))
                {
                    // Measures in inches, and ancho is divided by 100 below because it is in
                    // hundredths of an inch.
                    g.PageUnit = GraphicsUnit.Inch;
                    using (var font = new System.Drawing.Font(fuente, puntos))
                    {
                        // Measuring 100 copies with GenericTypographic averages out the rounding
                        // of a single glyph and avoids the extra padding of the default format.
                        var anchoCien = g.MeasureString(new string(c, 100), font, int.MaxValue, StringFormat.GenericTypographic).Width;
                        if (anchoCien <= 0f)
                        {
                            return 0;
                        }

                        // Example: width 270 with 100 dashes measuring 4.0 inches gives 270 × 0.96
                        // / 100 = 2.592 in ÷ 0.04 in ≈ 64.8, so 64 characters. The 0.96 leaves a
                        // 4% margin, and the result is never below 1.
                        return Math.Max(1, (int)Math.Floor(ancho * 0.96f / 100f / (anchoCien / 100f)));
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// La cantidad del detalle siempre en un solo renglón.
        /// </summary>
        private void CantidadSinPartir()
        {
            // Searches nested controls too; if lblDetCant is not an XRLabel or is missing, nothing
            // changes.
            if (FindControl("lblDetCant", true) is XRLabel detCant)
            {
                detCant.WordWrap = false;
                detCant.CanGrow = false;
            }
        }

        /// <summary>
        /// Un solo agradecimiento por ticket: si la leyenda del pie ya trae uno, el fijo
        /// "¡Gracias por su compra!" del diseño se vacía.
        /// </summary>
        private void UnSoloAgradecimiento(string leyendaPie)
        {
            // When the footer legend has no thanks, the fixed label keeps its text.
            if (!AgradeceYa(leyendaPie))
            {
                return;
            }

            foreach (var label in ReportFooter.Controls.OfType<XRLabel>())
            {
                var texto = (label.Text ?? string.Empty).Trim();
                // Only an exact, case-sensitive match on the trimmed text is emptied; CanShrink
                // then removes its line.
                if (string.Equals(texto, "¡Gracias por su compra!", StringComparison.Ordinal))
                {
                    label.Text = string.Empty;
                    label.CanShrink = true;
                }
            }
        }

        internal static bool AgradeceYa(string leyenda)
        {
            // Case and accents are ignored, so "GRACÍAS" or "muchas gracias" both count; a null or
            // blank legend counts as no thanks.
            return !string.IsNullOrWhiteSpace(leyenda)
                && CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                    leyenda, "gracias", CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        }

        /// <summary>
        /// Observaciones de la venta en el pie del ticket, en una subbanda propia que solo se muestra
        /// cuando hay observaciones.
        /// </summary>
        internal void AgregarObservacionesAlPie(float anchoUtil)
        {
            try
            {
                // Reintento idempotente: quita la sección vieja (por nombre inequívoco)
                for (var i = ReportFooter.SubBands.Count - 1; i >= 0; i--)
                {
                    if (ReportFooter.SubBands[i].Name == NombreObservaciones)
                    {
                        ReportFooter.SubBands.RemoveAt(i);
                    }
                }

                // Si otro control ya pinta las observaciones, no se agregan de nuevo
                if (YaPintaObservaciones(this))
                {
                    // Returning here after the purge leaves no remarks subband at all, so remarks
                    // are not printed twice.
                    return;
                }

                var sb = new DevExpress.XtraReports.UI.SubBand
                {
                    Name = NombreObservaciones,   // para la purga idempotente
                    HeightF = 16f
                };

                // The binding is on the subband itself, so with empty remarks the whole section,
                // including its 16-unit height, is not printed.
                sb.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Visible",
                    "?Observaciones <> ''"));

                var lbl = CreateLabel(string.Empty, 0, 2, anchoUtil, 13, new DXFont("Arial", 7f),
                    TextAlignment.TopLeft);
                // This name is what YaPintaObservaciones skips, so the section's own label never
                // counts as another control printing remarks.
                lbl.Name = "sbObservacionesConfig_lbl";
                lbl.Multiline = true;
                lbl.WordWrap = true;
                lbl.CanGrow = true;
                lbl.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text",
                    "?Observaciones"));

                sb.Controls.Add(lbl);

                // Las observaciones van ANTES de la subbanda del pie final, si existe
                SubBand sbPieFinal = null;
                // The final footer subband is taken out and appended again after the new section,
                // so the order ends with the remarks and then the final footer.
                for (var i = ReportFooter.SubBands.Count - 1; i >= 0; i--)
                {
                    if (ReportFooter.SubBands[i].Name == NombrePieFinal)
                    {
                        sbPieFinal = ReportFooter.SubBands[i];
                        ReportFooter.SubBands.RemoveAt(i);
                    }
                }

                ReportFooter.SubBands.Add(sb);

                if (sbPieFinal != null)
                {
                    ReportFooter.SubBands.Add(sbPieFinal);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TicketVenta] observaciones: " + ex.Message);
            }
        }

        /// <summary>
        /// ¿Algún control (fuera de la sección propia de observaciones) ya tiene una expresión con ?Observaciones?
        /// Busca en los controles, sus subbandas y sus hijos.
        /// </summary>
        private static bool YaPintaObservaciones(DevExpress.XtraReports.UI.XRControl raiz)
        {
            // Walks the whole control tree from the report, treating a match at any depth as the
            // remarks already being printed.
            foreach (DevExpress.XtraReports.UI.XRControl control in raiz.Controls)
            {
                if (control.Name == "sbObservacionesConfig_lbl")
                {
                    continue;
                }

                foreach (ExpressionBinding eb in control.ExpressionBindings)
                {
                    // A plain case-insensitive substring match on the expression, so any binding
                    // that mentions the parameter counts, whatever the property.
                    if ((eb.Expression ?? string.Empty).IndexOf("?Observaciones", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                // Subbands are searched separately from Controls, and the remarks subband added by
                // this class is skipped by name.
                if (control is DevExpress.XtraReports.UI.Band banda)
                {
                    foreach (DevExpress.XtraReports.UI.SubBand sub in banda.SubBands)
                    {
                        if (sub.Name != NombreObservaciones && YaPintaObservaciones(sub))
                        {
                            return true;
                        }
                    }
                }

                if (YaPintaObservaciones(control))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deja un espacio mínimo a la izquierda de la descripción (encabezado y detalle) para que no
        /// quede pegada a la cantidad.
        /// </summary>
        private void SepararDescripcionDeCantidad()
        {
            try
            {
                // A missing band or control yields null, which fails the pattern test and is
                // skipped.
                foreach (var control in new[] { ReportHeader?.Controls["lblColDesc"], Detail?.Controls["lblDetDesc"] })
                {
                    if (control is XRLabel label && label.Padding.Left < 3)
                    {
                        // Only the left padding is raised to 3; the right, top and bottom padding
                        // and the DPI are kept.
                        label.Padding = new PaddingInfo(3f, label.Padding.Right, label.Padding.Top, label.Padding.Bottom, label.Padding.Dpi);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TicketVenta] separar descripción: " + ex.Message);
            }
        }

        /// <summary>
        /// Imprime en cada renglón del detalle su precio unitario, debajo de la descripción. La columna de
        /// cantidad se oculta y su ancho pasa a la descripción.
        /// </summary>
        internal void AplicarPrecioUnitarioDetalle(bool mostrarPrecioUnitario)
        {
            // The layout is only changed when the setting is on; otherwise the design stays as
            // built.
            if (!mostrarPrecioUnitario)
            {
                return;
            }

            try
            {
                // All five controls are checked before anything is changed, so a missing one
                // leaves the layout untouched.
                var colCant = ReportHeader.Controls["lblColCant"];
                if (colCant == null)
                {
                    return;
                }

                var colDesc = ReportHeader.Controls["lblColDesc"];
                if (colDesc == null)
                {
                    return;
                }

                var detCant = Detail.Controls["lblDetCant"];
                if (detCant == null)
                {
                    return;
                }

                var detDesc = Detail.Controls["lblDetDesc"];
                if (detDesc == null)
                {
                    return;
                }

                var detPU = Detail.Controls["lblDetPU"];
                if (detPU == null)
                {
                    return;
                }

                var altoPU = detPU.HeightF;
                detPU.Visible = true;
                // Example: Detail goes from 12 to 24 high; lblDetPU already sits at Y 12, and
                // lblDetExtras moves from 12 to 24 so it starts below the price line.
                Detail.HeightF += altoPU;                      // el Detail crece, los renglones se acomodan solos
                var extras = Detail.Controls["lblDetExtras"];  // los extras siguen al precio unitario
                if (extras != null)
                {
                    extras.LocationF = new PointFloat(extras.LocationF.X,
                        extras.LocationF.Y + altoPU);
                }

                // Example: on the 270-wide design the description moves from X 35 to X 0 and its
                // width goes from 150 to 185, taking over the hidden quantity column in both the
                // header and the detail.
                colDesc.LocationF = new PointFloat(colCant.LocationF.X, colDesc.LocationF.Y);
                colDesc.WidthF += colCant.WidthF;
                colCant.Visible = false;
                detDesc.LocationF = new PointFloat(detCant.LocationF.X, detDesc.LocationF.Y);
                detDesc.WidthF += detCant.WidthF;
                detCant.Visible = false;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TicketVenta] precio unitario: " + ex.Message);
            }
        }

        /// <summary>
        /// Con un identificador configurado, la descripción del detalle se imprime sola, sin la clave
        /// antepuesta del diseño. Sin configuración se conserva el diseño.
        /// </summary>
        internal void AplicarIdentificadorDetalle(IxriZo.Core.Impresion.IdentificadorRenglon identificador)
        {
            // Automatico keeps the design expression, which puts det_clave before the description
            // when it is present.
            if (identificador == IxriZo.Core.Impresion.IdentificadorRenglon.Automatico)
            {
                return;
            }

            try
            {
                var detDesc = Detail.Controls["lblDetDesc"];
                if (detDesc == null)
                {
                    return;
                }

                // Clave, Codigo and Ninguno all end up the same way here: every binding on the
                // label is cleared and only the plain description is bound.
                detDesc.ExpressionBindings.Clear();
                detDesc.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[Descripcion]"));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TicketVenta] identificador: " + ex.Message);
            }
        }

        /// <summary>
        /// Identificador del renglón según la configuración del negocio. Un valor vacío, desconocido o
        /// un error conservan el diseño.
        /// </summary>
        private static IxriZo.Core.Impresion.IdentificadorRenglon IdentificadorDelRenglon(
            IxriZo.Configuracion.SystemConfigService cfg)
        {
            try
            {
                // Trimmed and upper-cased, so " clave " selects Clave; a missing key becomes an
                // empty string and falls to Automatico.
                var identificador = (cfg.Get("POS_TICKET_IDENTIFICADOR")
                    ?? string.Empty).Trim().ToUpperInvariant();
                switch (identificador)
                {
                    case "CLAVE":
                        {
                            return IxriZo.Core.Impresion.IdentificadorRenglon.Clave;
                        }

                    case "CODIGO":
                        {
                            return IxriZo.Core.Impresion.IdentificadorRenglon.Codigo;
                        }

                    case "NINGUNO":
                        {
                            return IxriZo.Core.Impresion.IdentificadorRenglon.Ninguno;
                        }

                    default:
                        {
                            return IxriZo.Core.Impresion.IdentificadorRenglon.Automatico;
                        }
                }
            }
            catch
            {
                return IxriZo.Core.Impresion.IdentificadorRenglon.Automatico;
            }
        }

        /// <summary>
        /// Booleano de configuración: "1"/TRUE/SI/SÍ → true; vacío o ausente → el defecto; error → el defecto.
        /// </summary>
        private static bool LeerCfgBool(IxriZo.Configuracion.SystemConfigService cfg, string clave, bool defecto)
        {
            try
            {
                var v = (cfg.Get(clave) ?? string.Empty).Trim();
                if (v.Length == 0)
                {
                    return defecto;
                }

                // Any other non-empty value, such as "0" or "NO", returns false rather than the
                // default.
                return v == "1"
                    || v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return defecto;
            }
        }

        /// <summary>
        /// Quita del reporte lo configurable (logo, leyendas, imagen de pie) antes de volver a aplicarlo.
        /// Regresa el alto que ocupaban las imágenes del encabezado.
        /// </summary>
        private float PurgarConfigurables(string header, string footer)
        {
            var huecoSuperior = 0f;
            try
            {
                // Quitables returns a separate list, so controls can be removed from the band
                // while iterating over it.
                foreach (var c in Quitables(ReportHeader, NombreLogo, NombreLeyendaEncabezado, header))
                {
                    if (c is XRPictureBox)
                    {
                        // Only picture boxes add to the freed height; a removed header legend
                        // label does not.
                        huecoSuperior += c.HeightF;  // espacio que dejaba el logo
                    }

                    ReportHeader.Controls.Remove(c);
                }

                foreach (var c in Quitables(ReportFooter, NombreImagenPie, NombreLeyendaPie, footer))
                {
                    // Each removed footer control also reduces the band height by its own height,
                    // never below 0.
                    ReportFooter.Controls.Remove(c);

                    // compacta la banda (todo lo que va abajo sube)
                    ReportFooter.HeightF = Math.Max(0, ReportFooter.HeightF - c.HeightF);
                }

                if (huecoSuperior > 0)
                {
                    // The header shrinks by the freed image height once, after all removals;
                    // controls are not moved here.
                    ReportHeader.HeightF = Math.Max(0, ReportHeader.HeightF - huecoSuperior);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TicketVenta] purga: " + ex.Message);
            }

            return huecoSuperior;
        }

        /// <summary>
        /// Controles a quitar de una banda: los que llevan el nombre de la imagen o de la leyenda configurable,
        /// cualquier imagen y la etiqueta cuyo texto es exactamente la leyenda.
        /// </summary>
        internal static System.Collections.Generic.List<DevExpress.XtraReports.UI.XRControl> Quitables(
            DevExpress.XtraReports.UI.Band banda, string nombreImagen, string nombreLeyenda, string leyenda)
        {
            var quitables = new System.Collections.Generic.List<DevExpress.XtraReports.UI.XRControl>();
            // A blank legend never matches a label by text, so only names and images decide in
            // that case.
            var leyendaTrim = (leyenda ?? string.Empty).Trim();
            foreach (DevExpress.XtraReports.UI.XRControl c in banda.Controls)
            {
                if (c.Name == nombreImagen || c.Name == nombreLeyenda)
                {
                    quitables.Add(c);
                }
                else if (c is DevExpress.XtraReports.UI.XRPictureBox)
                {
                    // Every picture box in the band is removed, whatever its name.
                    quitables.Add(c);
                }
                else if (leyendaTrim.Length > 0
                    && c is DevExpress.XtraReports.UI.XRLabel l
                    && string.Equals((l.Text ?? string.Empty).Trim(), leyendaTrim, StringComparison.Ordinal))
                {
                    quitables.Add(c);
                }
            }

            return quitables;
        }

        /// <summary>
        /// Datos de identidad del emisor. Un error no impide imprimir.
        /// </summary>
        private static IxriZo.Configuracion.EmpresaIdentidad LeerIdentidadEmpresa()
        {
            try
            {
                return new IxriZo.Configuracion.EmpresaIdentidad();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[TicketVenta] identidad: " + ex.Message);
                // Null is passed on to EmisorParaTicket, which then builds the issuer without the
                // company identity.
                return null;
            }
        }

        /// <summary>
        /// En papel no térmico la imagen se imprime sin tratamiento; en térmico se conserva el ajuste.
        /// </summary>
        private IxriZo.Core.Impresion.AjusteImagen AjusteDelPapel(IxriZo.Core.Impresion.AjusteImagen ajuste)
        {
            if (!_formato.EsTermico)
            {
                var f = ajuste;
                // The with expression returns a copy, so the caller's adjustment value keeps its
                // own treatment.
                f = f with { Tratamiento = IxriZo.Core.Impresion.TratamientoImagen.Original };
                return f;
            }

            return ajuste;
        }

        internal static byte[] ObtenerLogoBytes(IxriZo.Configuracion.SystemConfigService cfg, string logoBase64)
        {
            // Logo priority: a valid Base64 TICKET_LOGO value first; a blank or invalid value
            // falls through to LogoEmpresa.ObtenerBytes.
            if (!string.IsNullOrWhiteSpace(logoBase64))
            {
                try { return Convert.FromBase64String(logoBase64); }
                catch { /* sigue con la prioridad */ }
            }

            return IxriZo.Impresion.LogoEmpresa.ObtenerBytes(cfg);
        }

        /// <summary>
        /// Aplica el formato del papel al reporte del ticket: tamaño de hoja, márgenes, rollo continuo y
        /// escalado horizontal del contenido al ancho útil.
        /// </summary>
        public static void AplicarFormatoPagina(DevExpress.XtraReports.UI.XtraReport report, IxriZo.Impresion.FormatoImpresion formato)
        {
            if (report == null)
            {
                return;
            }

            // Company parameters are applied even when no format is given; the early returns below
            // only skip paper and scaling.
            IxriZo.Impresion.ParametrosEmpresa.Aplicar(report);

            if (formato == null)
            {
                return;
            }

            // With an unconfigured format the company parameters are applied but the page, margins
            // and widths stay as designed.
            if (!formato.Configurado)
            {
                // Sin tamaño registrado: se conservan el papel y los márgenes del reporte
                return;
            }

            // Ancho de datos con el que se diseñó el reporte
            var anchoDato = report.PageWidth - report.Margins.Left - report.Margins.Right;

            // Thermal formats use a fixed 5-unit top and bottom margin, the same value
            // InitializeComponent gives the margin bands.
            var margen = formato.EsTermico ? 5 : formato.Margen;   // margen de cortesía en el térmico
            report.PaperKind = formato.PaperKind;
            // The width is forced only for thermal rolls; sheet formats take their size from
            // PaperKind.
            if (formato.EsTermico)
            {
                report.PageWidth = formato.PageWidth;
            }

            report.Margins = new DevExpress.Drawing.DXMargins(formato.MargenIzquierdo, formato.MargenDerecho, margen, margen);
            report.RollPaper = formato.EsTermico;

            // anchoDato was read before the page and margins changed, so it is the designed width;
            // a zero or negative value skips scaling.
            if (anchoDato <= 0f)
            {
                return;
            }

            // Example: a report designed 270 wide on a format with Util 190 gets a factor of about
            // 0.704; factors within 0.5% of 1 skip scaling.
            var factor = formato.Util / anchoDato;
            if (Math.Abs(factor - 1f) < 0.005f)
            {
                return;
            }

            // Subbands are not in the band's Controls, so each one is scaled explicitly.
            foreach (DevExpress.XtraReports.UI.Band banda in report.Bands)
            {
                EscalarAncho(banda, factor);
                foreach (DevExpress.XtraReports.UI.SubBand sub in banda.SubBands)
                {
                    EscalarAncho(sub, factor);
                }
            }
        }

        /// <summary>
        /// Escala la posición X y el ancho de cada control (y de sus hijos); los separadores se alargan o
        /// acortan en proporción.
        /// </summary>
        private static void EscalarAncho(DevExpress.XtraReports.UI.XRControl contenedor, float factor)
        {
            foreach (DevExpress.XtraReports.UI.XRControl control in contenedor.Controls)
            {
                // Only X and width are scaled; Y and heights stay, so rows keep their vertical
                // spacing.
                control.LocationF = new PointFloat(control.LocationF.X * factor, control.LocationF.Y);
                control.WidthF *= factor;
                if (control is XRLabel label)
                {
                    label.Text = EscalarSeparador(label.Text, factor);
                }

                // Recursing scales the children of containers too, measured in the container's own
                // coordinates.
                EscalarAncho(control, factor);
            }
        }

        /// <summary>
        /// Only text of at least 4 identical characters, all -, = or _, is treated as a separator;
        /// anything else is returned unchanged.
        /// </summary>
        private static string EscalarSeparador(string texto, float factor)
        {
            if (string.IsNullOrEmpty(texto) || texto.Length < 4)
            {
                return texto;
            }

            var caracter = texto[0];
            if (caracter != '-' && caracter != '=' && caracter != '_')
            {
                return texto;
            }

            foreach (var c in texto)
            {
                if (c != caracter)
                {
                    return texto;
                }
            }

            // Example: 48 dashes × 0.704 ≈ 33.8 round to 34; Math.Round uses round-half-to-even,
            // so 2.5 becomes 2, and the length never drops below 1.
            return new string(caracter, Math.Max(1, (int)Math.Round((double)(texto.Length * factor))));
        }

        /// <summary>
        /// ¿Se muestra la vista previa antes de imprimir? Sí si TICKET_PREVIEW está vacío, es TRUE, 1 o SI,
        /// y también si la configuración no se puede leer.
        /// </summary>
        public static bool DebeMostrarVistaPrevia()
        {
            try
            {
                var cfg = new IxriZo.Configuracion.SystemConfigService();
                cfg.Load();
                var valor = cfg.Get("TICKET_PREVIEW");
                // Blank or missing also means preview, while any other value such as "0" or "NO"
                // turns it off; a read error shows the preview.
                return string.Equals(valor, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(valor, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(valor, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(valor);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Every label starts with zero padding at 100 DPI and with CanShrink on, so an empty label
        /// collapses unless the caller turns that off.
        /// </summary>
        private static XRLabel CreateLabel(string text, float x, float y, float width, float height, DXFont font, TextAlignment alignment)
        {
            return new XRLabel
            {
                Text = text,
                LocationF = new PointFloat(x, y),
                SizeF = new SizeF(width, height),
                Font = font,
                TextAlignment = alignment,
                Borders = BorderSide.None,
                Padding = new PaddingInfo(0f, 0f, 0f, 0f, 100f),
                CanShrink = true
            };
        }

        /// <summary>
        /// Disposes the designer component container, if any, before the base report releases its
        /// bands and controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Measures come from a 270-unit design scaled to _formato.Util. With Util 190, Escala(35)
        /// = 25 and Escala(185) = 130, which gives a description 105 wide and an amount 60 wide.
        /// Each section stacks labels on a running Y that becomes the band height. Parameters are
        /// hidden and typed, with an empty, zero or false default. The names given to
        /// lblEmisorBloque, lblColCant, lblColDesc, lblDetCant, lblDetDesc, lblDetPU and
        /// lblDetExtras are the ones later methods look up.
        /// </summary>
        private void InitializeComponent()
        {
            TopMargin = new TopMarginBand();
            BottomMargin = new BottomMarginBand();
            Detail = new DetailBand();
            ReportHeader = new ReportHeaderBand();
            ReportFooter = new ReportFooterBand();
            paramFolio = new Parameter();
            paramFecha = new Parameter();
            paramCaja = new Parameter();
            paramCajero = new Parameter();
            paramSubtotal = new Parameter();
            paramDescuento = new Parameter();
            paramDescuentoVolumen = new Parameter();
            paramDescuentoFormaPago = new Parameter();
            paramImpuesto = new Parameter();
            paramImpuestosNombres = new Parameter();
            paramImpuestosMontos = new Parameter();
            paramImpuestosMontosSigno = new Parameter();
            paramPagosMontosSigno = new Parameter();
            paramAhorroTexto = new Parameter();
            paramTotal = new Parameter();
            paramTotalLetras = new Parameter();
            paramPagado = new Parameter();
            paramCambio = new Parameter();
            paramArticulos = new Parameter();
            paramObservaciones = new Parameter();
            paramFormaPago = new Parameter();
            paramEncabezado = new Parameter();
            paramPiePagina = new Parameter();
            paramMostrarPU = new Parameter();
            paramDesglosaImpuestos = new Parameter();
            paramEmpresaNombre = new Parameter();
            paramEmpresaRFC = new Parameter();
            paramEmpresaDireccion = new Parameter();
            paramEmpresaTelefono = new Parameter();
            paramEmpresaCorreo = new Parameter();
            paramEmpresaRegimen = new Parameter();
            paramEmpresaCP = new Parameter();
            paramEmisorBloque = new Parameter();
            paramEmisorTitulo = new Parameter();
            paramNombreTienda = new Parameter();
            paramClaveTienda = new Parameter();
            paramFechaCorta = new Parameter();
            paramHora = new Parameter();
            paramHoraCorta = new Parameter();
            paramTasaIVA = new Parameter();
            paramClienteNombre = new Parameter();
            paramClienteRFC = new Parameter();
            paramClienteDireccion = new Parameter();
            paramClienteTelefono = new Parameter();
            paramClienteClave = new Parameter();
            paramClienteRazonSocial = new Parameter();
            paramClienteEmail = new Parameter();
            paramClienteUsoCFDI = new Parameter();
            paramClienteRegimenFiscal = new Parameter();
            paramClienteCP = new Parameter();
            paramClienteLimiteCredito = new Parameter();
            paramVentaId = new Parameter();
            paramVentaEstado = new Parameter();
            paramVentaMoneda = new Parameter();
            paramVentaComentarios = new Parameter();
            paramFormaPagoNombre = new Parameter();
            paramVendedor = new Parameter();
            paramPagosNombres = new Parameter();
            paramPagosMontos = new Parameter();
            ((System.ComponentModel.ISupportInitialize)this).BeginInit();

            // Medidas del diseño base (270 unidades de ancho) escaladas al ancho útil del papel
            int anchoTicket = _formato.Util;
            int Escala(int medidaEn270) => (int)Math.Round(anchoTicket * medidaEn270 / 270d);
            var anchoCant = Escala(35);
            var inicioImporte = Escala(185);
            var anchoDesc = inicioImporte - anchoCant;
            var anchoImporte = anchoTicket - inicioImporte;
            var inicioMonto = Escala(140);
            var anchoMonto = anchoTicket - inicioMonto;
            var inicioPago = Escala(150);
            var anchoPago = anchoTicket - inicioPago;
            var guiones = Escala(48);
            var margen = _formato.EsTermico ? 5 : _formato.Margen;

            void Configurar(Parameter parametro, string nombre, Type tipo, object valor)
            {
                parametro.Name = nombre;
                parametro.Type = tipo;
                parametro.Value = valor;
                parametro.Visible = false;
            }

            void Enlazar(XRControl control, string propiedad, string expresion)
            {
                control.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", propiedad, expresion));
            }

            Configurar(paramFolio, "Folio", typeof(string), "");
            Configurar(paramFecha, "Fecha", typeof(string), "");
            Configurar(paramCaja, "Caja", typeof(string), "");
            Configurar(paramCajero, "Cajero", typeof(string), "");
            Configurar(paramSubtotal, "Subtotal", typeof(decimal), 0m);
            Configurar(paramDescuento, "Descuento", typeof(decimal), 0m);
            Configurar(paramDescuentoVolumen, "DescuentoVolumen", typeof(decimal), 0m);
            Configurar(paramDescuentoFormaPago, "DescuentoFormaPago", typeof(decimal), 0m);
            Configurar(paramImpuesto, "Impuesto", typeof(decimal), 0m);
            Configurar(paramImpuestosNombres, "ImpuestosNombres", typeof(string), "");
            Configurar(paramImpuestosMontos, "ImpuestosMontos", typeof(string), "");
            Configurar(paramImpuestosMontosSigno, "ImpuestosMontosSigno", typeof(string), "");
            Configurar(paramPagosMontosSigno, "PagosMontosSigno", typeof(string), "");
            Configurar(paramAhorroTexto, "AhorroTexto", typeof(string), "");
            Configurar(paramTotal, "Total", typeof(decimal), 0m);
            Configurar(paramTotalLetras, "TotalLetras", typeof(string), "");
            Configurar(paramPagado, "Pagado", typeof(decimal), 0m);
            Configurar(paramCambio, "Cambio", typeof(decimal), 0m);
            Configurar(paramArticulos, "Articulos", typeof(int), 0);
            Configurar(paramObservaciones, "Observaciones", typeof(string), "");
            Configurar(paramFormaPago, "FormaPago", typeof(string), "");
            Configurar(paramEncabezado, "Encabezado", typeof(string), "");
            Configurar(paramPiePagina, "PiePagina", typeof(string), "");
            Configurar(paramMostrarPU, "MostrarPrecioUnitario", typeof(bool), false);
            Configurar(paramDesglosaImpuestos, "DesglosaImpuestos", typeof(bool), true);
            Configurar(paramEmpresaNombre, "EmpresaNombre", typeof(string), "");
            Configurar(paramEmpresaRFC, "EmpresaRFC", typeof(string), "");
            Configurar(paramEmpresaDireccion, "EmpresaDireccion", typeof(string), "");
            Configurar(paramEmpresaTelefono, "EmpresaTelefono", typeof(string), "");
            Configurar(paramEmpresaCorreo, "EmpresaCorreo", typeof(string), "");
            Configurar(paramEmpresaRegimen, "EmpresaRegimen", typeof(string), "");
            Configurar(paramEmpresaCP, "EmpresaCP", typeof(string), "");
            Configurar(paramEmisorBloque, "EmisorBloque", typeof(string), "");
            Configurar(paramEmisorTitulo, "EmisorTitulo", typeof(string), "");
            Configurar(paramNombreTienda, "NombreTienda", typeof(string), "");
            Configurar(paramClaveTienda, "ClaveTienda", typeof(string), "");
            Configurar(paramFechaCorta, "FechaCorta", typeof(string), "");
            Configurar(paramHora, "Hora", typeof(string), "");
            Configurar(paramHoraCorta, "HoraCorta", typeof(string), "");
            Configurar(paramTasaIVA, "TasaIVA", typeof(string), "");
            Configurar(paramClienteNombre, "ClienteNombre", typeof(string), "");
            Configurar(paramClienteRFC, "ClienteRFC", typeof(string), "");
            Configurar(paramClienteDireccion, "ClienteDireccion", typeof(string), "");
            Configurar(paramClienteTelefono, "ClienteTelefono", typeof(string), "");
            Configurar(paramClienteClave, "ClienteClave", typeof(string), "");
            Configurar(paramClienteRazonSocial, "ClienteRazonSocial", typeof(string), "");
            Configurar(paramClienteEmail, "ClienteEmail", typeof(string), "");
            Configurar(paramClienteUsoCFDI, "ClienteUsoCFDI", typeof(string), "");
            Configurar(paramClienteRegimenFiscal, "ClienteRegimenFiscal", typeof(string), "");
            Configurar(paramClienteCP, "ClienteCP", typeof(string), "");
            Configurar(paramClienteLimiteCredito, "ClienteLimiteCredito", typeof(decimal), 0m);
            Configurar(paramVentaId, "VentaId", typeof(int), 0);
            Configurar(paramVentaEstado, "VentaEstado", typeof(string), "");
            Configurar(paramVentaMoneda, "VentaMoneda", typeof(string), "");
            Configurar(paramVentaComentarios, "VentaComentarios", typeof(string), "");
            Configurar(paramFormaPagoNombre, "FormaPagoNombre", typeof(string), "");
            Configurar(paramVendedor, "Vendedor", typeof(string), "");
            Configurar(paramPagosNombres, "PagosNombres", typeof(string), "");
            Configurar(paramPagosMontos, "PagosMontos", typeof(string), "");

            TopMargin.HeightF = margen;
            TopMargin.Name = "TopMargin";
            BottomMargin.HeightF = margen;
            BottomMargin.Name = "BottomMargin";

            // Encabezado
            var y = 0f;
            var lblTituloEmisor = CreateLabel("", 0f, y, anchoTicket, 18f, new DXFont("Arial", 10f, DXFontStyle.Bold), TextAlignment.TopCenter);
            lblTituloEmisor.Name = "lblTituloEmisor";
            lblTituloEmisor.Multiline = true;
            lblTituloEmisor.CanGrow = true;
            Enlazar(lblTituloEmisor, "Text", "Iif(?EmisorTitulo <> '', ?EmisorTitulo, ?EmpresaNombre)");
            y += 18f;

            var lblEmisorBloque = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopCenter);
            lblEmisorBloque.Name = "lblEmisorBloque";
            lblEmisorBloque.Multiline = true;
            lblEmisorBloque.CanGrow = true;
            lblEmisorBloque.CanShrink = true;
            Enlazar(lblEmisorBloque, "Text", "?EmisorBloque");
            Enlazar(lblEmisorBloque, "Visible", "?EmisorBloque <> ''");
            y += 12f;

            var sepEncabezado1 = CreateLabel(new string('-', guiones), 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            y += 12f;

            var lblFolio = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            Enlazar(lblFolio, "Text", "'Folio: ' + ?Folio");
            y += 12f;

            var lblFecha = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            Enlazar(lblFecha, "Text", "'Fecha: ' + ?Fecha");
            y += 12f;

            var lblCaja = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            Enlazar(lblCaja, "Text", "'Caja: ' + ?Caja + '    Cajero: ' + ?Cajero");
            y += 12f;

            var lblVendedor = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            Enlazar(lblVendedor, "Text", "'Vendedor: ' + ?Vendedor");
            Enlazar(lblVendedor, "Visible", "?Vendedor <> ''");
            y += 12f;

            var lblCliente = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            Enlazar(lblCliente, "Text", "'Cliente: ' + ?ClienteNombre");
            Enlazar(lblCliente, "Visible", "?ClienteNombre <> ''");
            y += 12f;

            var lblClienteRfc = CreateLabel("", 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            Enlazar(lblClienteRfc, "Text", "'RFC: ' + ?ClienteRFC");
            Enlazar(lblClienteRfc, "Visible", "?ClienteRFC <> ''");
            y += 14f;

            var lblClienteDireccion = CreateLabel("", 0f, y, anchoTicket, 14f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            lblClienteDireccion.Multiline = true;
            Enlazar(lblClienteDireccion, "Text", "?ClienteDireccion");
            Enlazar(lblClienteDireccion, "Visible", "?ClienteDireccion <> ''");
            y += 14f;

            var sepEncabezado2 = CreateLabel(new string('-', guiones), 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            y += 12f;

            var lblColCant = CreateLabel("Cant", 0f, y, anchoCant, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopLeft);
            lblColCant.Name = "lblColCant";
            var lblColDesc = CreateLabel("Descripción", anchoCant, y, anchoDesc, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopLeft);
            lblColDesc.Name = "lblColDesc";
            var lblColImporte = CreateLabel("Importe", inicioImporte, y, anchoImporte, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopRight);
            lblColImporte.Name = "lblColImporte";
            y += 12f;

            var sepEncabezado3 = CreateLabel(new string('-', guiones), 0f, y, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            y += 12f;

            ReportHeader.HeightF = y;
            ReportHeader.Name = "ReportHeader";
            ReportHeader.Controls.AddRange(new XRControl[]
            {
                lblTituloEmisor, lblEmisorBloque, sepEncabezado1, lblFolio, lblFecha, lblCaja, lblVendedor,
                lblCliente, lblClienteRfc, lblClienteDireccion, sepEncabezado2, lblColCant, lblColDesc,
                lblColImporte, sepEncabezado3
            });

            // Detalle
            var lblDetCant = CreateLabel("", 0f, 0f, anchoCant, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            lblDetCant.Name = "lblDetCant";
            Enlazar(lblDetCant, "Text", "FormatString('{0:' + ?FmtCantidad + '}', [Cantidad])");

            var lblDetDesc = CreateLabel("", anchoCant, 0f, anchoDesc, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            lblDetDesc.Name = "lblDetDesc";
            Enlazar(lblDetDesc, "Text", "Iif(IsNull([det_clave]) Or [det_clave] = '', [Descripcion], [det_clave] + ' ' + [Descripcion])");

            var lblDetTotal = CreateLabel("", inicioImporte, 0f, anchoImporte, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            lblDetTotal.Name = "lblDetTotal";
            Enlazar(lblDetTotal, "Text", "FormatString('{0:' + ?FmtMoneda + '}', [TotalVentaNeta])");

            var lblDetPU = CreateLabel("", 0f, 12f, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            lblDetPU.Name = "lblDetPU";
            lblDetPU.Visible = false;
            Enlazar(lblDetPU, "Text", "'   ' + [CalcLineaTicketPU]");

            var lblDetExtras = CreateLabel("", 0f, 12f, anchoTicket, 0f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            lblDetExtras.Name = "lblDetExtras";
            lblDetExtras.Multiline = true;
            lblDetExtras.WordWrap = true;
            lblDetExtras.CanGrow = true;
            lblDetExtras.CanShrink = true;
            Enlazar(lblDetExtras, "Text", "[ExtrasRenglonTicket]");

            Detail.HeightF = 12f;
            Detail.Name = "Detail";
            Detail.Controls.AddRange(new XRControl[] { lblDetCant, lblDetDesc, lblDetTotal, lblDetPU, lblDetExtras });

            // Pie
            var yPie = 0f;
            var sepPie1 = CreateLabel(new string('=', guiones), 0f, yPie, anchoTicket, 14f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            yPie += 14f;

            var lblSubtotal = CreateLabel("Subtotal:", 0f, yPie, inicioMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            var lblSubtotalValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblSubtotalValor, "Text", "'$' + FormatString('{0:' + ?FmtMoneda + '}', ?Subtotal)");
            Enlazar(lblSubtotal, "Visible", "?DesglosaImpuestos");
            Enlazar(lblSubtotalValor, "Visible", "?DesglosaImpuestos");
            yPie += 12f;

            var lblDescVolumen = CreateLabel("Descuento por volumen:", 0f, yPie, inicioMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblDescVolumen, "Visible", "?DescuentoVolumen > 0");
            var lblDescVolumenValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblDescVolumenValor, "Text", "'-$' + FormatString('{0:' + ?FmtMoneda + '}', ?DescuentoVolumen)");
            Enlazar(lblDescVolumenValor, "Visible", "?DescuentoVolumen > 0");
            yPie += 12f;

            var lblDescFormaPago = CreateLabel("Descuento por forma de pago:", 0f, yPie, inicioMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblDescFormaPago, "Visible", "?DescuentoFormaPago > 0");
            var lblDescFormaPagoValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblDescFormaPagoValor, "Text", "'-$' + FormatString('{0:' + ?FmtMoneda + '}', ?DescuentoFormaPago)");
            Enlazar(lblDescFormaPagoValor, "Visible", "?DescuentoFormaPago > 0");
            yPie += 12f;

            var lblDescuento = CreateLabel("Descuento:", 0f, yPie, inicioMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblDescuento, "Visible", "?Descuento > 0");
            var lblDescuentoValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            Enlazar(lblDescuentoValor, "Text", "'-$' + FormatString('{0:' + ?FmtMoneda + '}', ?Descuento)");
            Enlazar(lblDescuentoValor, "Visible", "?Descuento > 0");
            yPie += 12f;

            var lblImpuestos = CreateLabel("Impuesto:", 0f, yPie, inicioMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            lblImpuestos.CanGrow = true;
            lblImpuestos.CanShrink = false;
            lblImpuestos.WordWrap = false;
            lblImpuestos.Multiline = true;
            Enlazar(lblImpuestos, "Text", "?ImpuestosNombres");
            Enlazar(lblImpuestos, "Visible", "(?Impuesto > 0) And ?DesglosaImpuestos");
            var lblImpuestosValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            lblImpuestosValor.CanGrow = true;
            lblImpuestosValor.CanShrink = false;
            lblImpuestosValor.WordWrap = false;
            lblImpuestosValor.Multiline = true;
            Enlazar(lblImpuestosValor, "Text", "?ImpuestosMontosSigno");
            Enlazar(lblImpuestosValor, "Visible", "(?Impuesto > 0) And ?DesglosaImpuestos");
            yPie += 14f;

            var lblTotal = CreateLabel("TOTAL:", 0f, yPie, inicioMonto, 16f, new DXFont("Arial", 10f, DXFontStyle.Bold), TextAlignment.TopRight);
            var lblTotalValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 16f, new DXFont("Arial", 10f, DXFontStyle.Bold), TextAlignment.TopRight);
            Enlazar(lblTotalValor, "Text", "'$' + FormatString('{0:' + ?FmtMoneda + '}', ?Total)");
            yPie += 16f;

            var lblTotalLetras = CreateLabel("", 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f, DXFontStyle.Italic), TextAlignment.TopLeft);
            Enlazar(lblTotalLetras, "Text", "?TotalLetras");
            yPie += 12f;

            var lblAhorro = CreateLabel("", 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopLeft);
            lblAhorro.Name = "lblAhorro";
            lblAhorro.CanShrink = true;
            Enlazar(lblAhorro, "Text", "?AhorroTexto");
            yPie += 12f;

            var sepPie2 = CreateLabel(new string('-', guiones), 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            yPie += 12f;

            var lblFormasPago = CreateLabel("Formas de pago:", 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopLeft);
            Enlazar(lblFormasPago, "Visible", "?Pagado > 0");
            yPie += 12f;

            var lblPagosNombres = CreateLabel("", 0f, yPie, inicioPago, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            lblPagosNombres.CanGrow = true;
            lblPagosNombres.CanShrink = false;
            lblPagosNombres.WordWrap = false;
            lblPagosNombres.Multiline = true;
            Enlazar(lblPagosNombres, "Text", "?PagosNombres");
            var lblPagosMontos = CreateLabel("", inicioPago, yPie, anchoPago, 12f, new DXFont("Arial", 7f), TextAlignment.TopRight);
            lblPagosMontos.CanGrow = true;
            lblPagosMontos.CanShrink = false;
            lblPagosMontos.WordWrap = false;
            lblPagosMontos.Multiline = true;
            Enlazar(lblPagosMontos, "Text", "?PagosMontosSigno");
            yPie += 12f;

            var lblCambio = CreateLabel("Cambio:", 0f, yPie, inicioMonto, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopRight);
            var lblCambioValor = CreateLabel("", inicioMonto, yPie, anchoMonto, 12f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopRight);
            Enlazar(lblCambioValor, "Text", "'$' + FormatString('{0:' + ?FmtMoneda + '}', ?Cambio)");
            yPie += 16f;

            var sepPie3 = CreateLabel(new string('-', guiones), 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopLeft);
            yPie += 14f;

            var lblArticulos = CreateLabel("", 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopCenter);
            Enlazar(lblArticulos, "Text", "'Artículos: ' + FormatString('{0}', ?Articulos)");
            yPie += 16f;

            var lblGracias = CreateLabel("¡Gracias por su compra!", 0f, yPie, anchoTicket, 14f, new DXFont("Arial", 7f, DXFontStyle.Bold), TextAlignment.TopCenter);
            yPie += 14f;

            var lblConserve = CreateLabel("Conserve su ticket", 0f, yPie, anchoTicket, 12f, new DXFont("Arial", 7f), TextAlignment.TopCenter);
            yPie += 20f;

            ReportFooter.HeightF = yPie;
            ReportFooter.Name = "ReportFooter";
            ReportFooter.Controls.AddRange(new XRControl[]
            {
                sepPie1, lblSubtotal, lblSubtotalValor, lblDescVolumen, lblDescVolumenValor, lblDescFormaPago,
                lblDescFormaPagoValor, lblDescuento, lblDescuentoValor, lblImpuestos, lblImpuestosValor, lblTotal,
                lblTotalValor, lblTotalLetras, lblAhorro, sepPie2, lblFormasPago, lblPagosNombres, lblPagosMontos,
                lblCambio, lblCambioValor, sepPie3, lblArticulos, lblGracias, lblConserve
            });

            Bands.AddRange(new Band[] { TopMargin, ReportHeader, Detail, ReportFooter, BottomMargin });
            Parameters.AddRange(new Parameter[]
            {
                paramFolio, paramFecha, paramCaja, paramCajero, paramSubtotal, paramDescuento, paramDescuentoVolumen,
                paramDescuentoFormaPago, paramImpuesto, paramImpuestosNombres, paramImpuestosMontos,
                paramImpuestosMontosSigno, paramPagosMontosSigno, paramAhorroTexto, paramTotal, paramPagado,
                paramCambio, paramArticulos, paramObservaciones, paramFormaPago, paramEncabezado, paramPiePagina,
                paramMostrarPU, paramDesglosaImpuestos, paramEmpresaNombre, paramEmpresaRFC, paramEmpresaDireccion,
                paramEmpresaTelefono, paramEmpresaCorreo, paramEmpresaRegimen, paramEmpresaCP, paramEmisorBloque,
                paramEmisorTitulo, paramNombreTienda, paramClaveTienda, paramFechaCorta, paramHora, paramHoraCorta,
                paramTasaIVA, paramClienteNombre, paramClienteRFC, paramClienteDireccion, paramClienteTelefono,
                paramClienteClave, paramClienteRazonSocial, paramClienteEmail, paramClienteUsoCFDI,
                paramClienteRegimenFiscal, paramClienteCP, paramClienteLimiteCredito, paramVentaId, paramVentaEstado,
                paramVentaMoneda, paramVentaComentarios, paramFormaPagoNombre, paramVendedor, paramPagosNombres,
                paramPagosMontos, paramTotalLetras
            });

            PageWidth = _formato.PageWidth;
            Margins = new DXMargins(_formato.MargenIzquierdo, _formato.MargenDerecho, margen, margen);
            PaperKind = _formato.PaperKind;
            RollPaper = _formato.EsTermico;
            Font = new DXFont("Arial", 7f);
            Version = "25.2";
            ((System.ComponentModel.ISupportInitialize)this).EndInit();
        }
    }
}
